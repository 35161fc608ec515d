/*
 * Builds a single FFmpeg command line from an input path, an output path, input options and a
 * free-form string of extra arguments. The extra arguments are split into flag/value pairs. Each
 * Try/Ensure method lets a user-supplied flag win over the default it is given, and records that
 * flag as used. Build then writes the chosen settings in a fixed order, appends every unused extra
 * pair in its original order, and ends with the quoted output path. The quality, NVENC and
 * audio-bitrate setters read what the codec setters stored, so the codecs must be set first.
 */
namespace Selmelia.Modules;

/// <summary>
/// FFmpeg 命令行参数构建器
/// </summary>
internal class FFmpegArgumentBuilder
{
    private readonly string _inputPath;
    private readonly string _outputPath;
    private readonly string _inputOptions;
    /// <summary>
    /// Holds the last value per key, matched case-insensitively. The setters use it for lookups.
    /// </summary>
    private readonly Dictionary<string, string> _extraArgsDict;
    /// <summary>
    /// Holds every parsed pair in input order, repeats included. Build's pass-through reads only
    /// this list.
    /// </summary>
    private readonly List<KeyValuePair<string, string>> _extraArgsList = new();
    /// <summary>
    /// Keys already written by a setter or by Build. Build skips these in the pass-through so they
    /// are not emitted twice.
    /// </summary>
    private readonly HashSet<string> _usedExtraArgsKeys;

    /// <summary>
    /// Each of these holds a complete argument fragment such as "-c:v libx264", or stays null until
    /// a setter assigns it. Build skips null or empty fragments.
    /// </summary>
    private string _videoCodec;
    private string _videoQuality;
    private string _nvencPreset;
    private string _nvencTune;
    private string _pixelFormat;
    private string _audioCodec;
    private string _audioBitrate;
    private bool _mapAllStreams;
    private bool _movFlagsFastStart;
    /// <summary>
    /// Filter text without the "-vf" prefix. Only TrySetPixelFormat assigns it, with a "format=..."
    /// filter.
    /// </summary>
    private string _vfArgs;

    /// <summary>
    /// 将路径转换为 FFmpeg 过滤器可用的形式（正斜杠，转义单引号）
    /// </summary>
    private static string EscapePathForFFmpeg(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        return path.Replace("\\", "/").Replace("'", "'\\''");
    }

    /// <summary>
    /// 初始化 FFmpeg 参数构建器
    /// </summary>
    /// <param name="inputPath">输入文件路径</param>
    /// <param name="outputPath">输出文件路径</param>
    /// <param name="inputOptions">输入选项字符串</param>
    /// <param name="extraArgs">额外参数字符串</param>
    public FFmpegArgumentBuilder(string inputPath, string outputPath, string inputOptions, string extraArgs)
    {
        _inputPath = inputPath ?? throw new ArgumentNullException(nameof(inputPath));
        _outputPath = outputPath ?? throw new ArgumentNullException(nameof(outputPath));
        _inputOptions = inputOptions?.Trim() ?? "";
        // The parser fills _extraArgsList as a side effect while it returns the lookup dictionary.
        _extraArgsDict = ParseExtraArgs(extraArgs, _extraArgsList);
        _usedExtraArgsKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 解析额外参数字符串为键值对字典
    /// </summary>
    private static Dictionary<string, string> ParseExtraArgs(string extraArgs, List<KeyValuePair<string, string>> allArgs)
    {
        // Keys are compared case-insensitively, so "-C:V" matches "-c:v". If a key is repeated,
        // the last value wins here; allArgs keeps every occurrence in order for the pass-through.
        var parsedArgs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Null or blank input gives an empty dictionary, and the ordered list stays empty.
        if (string.IsNullOrWhiteSpace(extraArgs)) return parsedArgs;

        // 手动逐字符扫描，正确保留引号内的空格
        var args = new List<string>();
        var currentArg = new System.Text.StringBuilder();
        bool inQuote = false;
        char quoteChar = '"';

        for (int i = 0; i < extraArgs.Length; i++)
        {
            char c = extraArgs[i];
            // Quote characters are dropped from the token. A quote of the other kind inside an
            // open quote is kept literally, so '-metadata title="a b"' yields the tokens -metadata
            // and title=a b.
            if (c == '"' || c == '\'')
            {
                if (!inQuote)
                {
                    inQuote = true;
                    quoteChar = c;
                }
                else if (c == quoteChar)
                {
                    inQuote = false;
                }
                else
                {
                    currentArg.Append(c);
                }
            }
            else if (c == ' ' && !inQuote)
            {
                // Only the space character separates tokens, and runs of spaces never produce
                // empty tokens.
                if (currentArg.Length > 0)
                {
                    args.Add(currentArg.ToString());
                    currentArg.Clear();
                }
            }
            else
            {
                currentArg.Append(c);
            }
        }

        // Flushes the last token. An unclosed quote makes everything after it part of this one
        // token.
        if (currentArg.Length > 0)
        {
            args.Add(currentArg.ToString());
        }

        // 将连续的参数解析为 FFmpeg 键值对
        for (int i = 0; i < args.Count; i++)
        {
            // A dash token takes the next token as its value unless that token also starts with a
            // dash. For example, "-an -crf 20 x" gives -an with an empty value and -crf with 20,
            // and the stray x is dropped. A value such as -1 is read as a separate flag.
            if (args[i].StartsWith('-') && i + 1 < args.Count && !args[i + 1].StartsWith('-'))
            {
                parsedArgs[args[i]] = args[i + 1];
                allArgs.Add(new(args[i], args[i + 1]));
                i++;
            }
            else if (args[i].StartsWith('-'))
            {
                parsedArgs[args[i]] = string.Empty;
                allArgs.Add(new(args[i], string.Empty));
            }
        }

        return parsedArgs;
    }

    /// <summary>
    /// 设置视频编码器参数。若 extraArgs 中存在 -c:v，则强制覆盖默认编码器。
    /// </summary>
    public void TrySetVideoCodec(string defaultCodec)
    {
        // A user -c:v always wins over the default. A blank default with no user codec leaves
        // _videoCodec null.
        if (_extraArgsDict.TryGetValue("-c:v", out var customCodec))
        {
            _videoCodec = $"-c:v {customCodec}";
            _usedExtraArgsKeys.Add("-c:v");
        }
        else if (!string.IsNullOrWhiteSpace(defaultCodec))
        {
            _videoCodec = $"-c:v {defaultCodec}";
        }
    }

    /// <summary>
    /// 强制设置视频编码器参数（如换编码器后需覆盖 extraArgs 中的参数）。
    /// </summary>
    public void ForceSetVideoCodec(string codec)
    {
        // A blank codec is ignored and the previous codec is kept. Marking -c:v as used stops a
        // user -c:v from being passed through as well.
        if (string.IsNullOrWhiteSpace(codec)) return;
        _videoCodec = $"-c:v {codec}";
        _usedExtraArgsKeys.Add("-c:v");
    }

    /// <summary>
    /// 设置视频质量（CRF/Bitrate）参数
    /// </summary>
    public void TrySetVideoQuality(string defaultGpuQuality, string defaultCpuQuality)
    {
        // Priority is -b:v, then -crf, then -cq, and only the first one found is consumed. With
        // both -b:v 5M and -crf 23, the -crf pair stays unused and Build appends it later.
        if (_extraArgsDict.TryGetValue("-b:v", out var customBitrate))
        {
            _videoQuality = $"-b:v {customBitrate}";
            _usedExtraArgsKeys.Add("-b:v");
        }
        else if (_extraArgsDict.TryGetValue("-crf", out var customCrf))
        {
            _videoQuality = $"-crf {customCrf}";
            _usedExtraArgsKeys.Add("-crf");
        }
        else if (_extraArgsDict.TryGetValue("-cq", out var customCq))
        {
            _videoQuality = $"-cq {customCq}";
            _usedExtraArgsKeys.Add("-cq");
        }
        else
        {
            // The defaults are used verbatim as full fragments, not given a prefix. The choice
            // depends on _videoCodec, so TrySetVideoCodec or ForceSetVideoCodec must run first.
            bool isHwCodec = IsHardwareEncoder(_videoCodec);
            _videoQuality = isHwCodec ? defaultGpuQuality : defaultCpuQuality;
        }
    }

    /// <summary>
    /// 设置 NVENC 编码器特定参数（preset 和 tune）
    /// </summary>
    public void TrySetNvencPreset(string defaultPreset, string defaultTune)
    {
        // The check is case-sensitive. For a codec without "nvenc", a user -preset or -tune is not
        // consumed, so Build passes it through unchanged.
        if (_videoCodec?.Contains("nvenc") != true) return;

        if (_extraArgsDict.TryGetValue("-preset", out var customPreset))
        {
            _nvencPreset = $"-preset {customPreset}";
            _usedExtraArgsKeys.Add("-preset");
        }
        else if (!string.IsNullOrEmpty(defaultPreset))
        {
            _nvencPreset = $"-preset {defaultPreset}";
        }

        if (_extraArgsDict.TryGetValue("-tune", out var customTune))
        {
            _nvencTune = $"-tune {customTune}";
            _usedExtraArgsKeys.Add("-tune");
        }
        else if (!string.IsNullOrEmpty(defaultTune))
        {
            _nvencTune = $"-tune {defaultTune}";
        }
    }

    /// <summary>
    /// 设置视频像素格式
    /// </summary>
    public void TrySetPixelFormat(string defaultFormat)
    {
        if (_extraArgsDict.TryGetValue("-pix_fmt", out var customPixFmt))
        {
            _pixelFormat = $"-pix_fmt {customPixFmt}";
            _usedExtraArgsKeys.Add("-pix_fmt");
        }
        else if (_extraArgsDict.TryGetValue("-vf", out var customVf) && customVf.Contains("format="))
        {
            // A user filter that already contains format= takes precedence. Nothing is stored
            // here, and Build writes the user's filter as given.
            _usedExtraArgsKeys.Add("-vf");
        }
        else if (!string.IsNullOrEmpty(defaultFormat))
        {
            // The default pixel format goes in as a filter, not as -pix_fmt. Build places it
            // before any user -vf text.
            _vfArgs = $"format={defaultFormat}";
        }
    }

    /// <summary>
    /// 设置音频编码器参数
    /// </summary>
    public void TrySetAudioCodec(string defaultCodec)
    {
        if (_extraArgsDict.TryGetValue("-c:a", out var customCodec))
        {
            _audioCodec = $"-c:a {customCodec}";
            _usedExtraArgsKeys.Add("-c:a");

            // 如果使用了自定义音频编码拷贝，则不应用比特率
            if (customCodec == "copy")
            {
                // The comparison is exact and case-sensitive. A bitrate set earlier is cleared so
                // Build omits it.
                _audioBitrate = "";
            }
        }
        else if (!string.IsNullOrEmpty(defaultCodec))
        {
            _audioCodec = $"-c:a {defaultCodec}";
        }
    }

    /// <summary>
    /// 设置音频比特率
    /// </summary>
    public void TrySetAudioBitrate(string defaultBitrate)
    {
        // This must run after TrySetAudioCodec. Any codec fragment containing "copy", user or
        // default, skips the bitrate.
        if (_audioCodec?.Contains("copy") == true) return;

        if (_extraArgsDict.TryGetValue("-b:a", out var customBitrate))
        {
            _audioBitrate = $"-b:a {customBitrate}";
            _usedExtraArgsKeys.Add("-b:a");
        }
        else if (!string.IsNullOrEmpty(defaultBitrate))
        {
            _audioBitrate = $"-b:a {defaultBitrate}";
        }
    }

    /// <summary>
    /// 确保包含全部媒体流的映射
    /// </summary>
    public void EnsureMapAllStreams()
    {
        // If the user supplied -map, the default mapping is dropped entirely, so the user's maps
        // (passed through by Build) are the only ones.
        if (!_extraArgsDict.ContainsKey("-map"))
        {
            _mapAllStreams = true;
        }
    }

    /// <summary>
    /// 确保启用 MP4 流式传输优化
    /// </summary>
    public void EnsureMovFlagsFastStart()
    {
        // When the user gives -movflags, it is passed through as written instead of adding
        // +faststart.
        if (!_extraArgsDict.ContainsKey("-movflags"))
        {
            _movFlagsFastStart = true;
        }
    }

    /// <summary>
    /// 构建并返回最终的 FFmpeg 命令行参数
    /// </summary>
    public string Build()
    {
        var sb = new System.Text.StringBuilder();

        // 输入选项
        if (!string.IsNullOrWhiteSpace(_inputOptions))
        {
            // Options placed before -i apply to the input, not the output.
            sb.Append(_inputOptions).Append(' ');
        }
        sb.Append($"-i \"{_inputPath}\" ");

        // 映射全部流
        if (_mapAllStreams)
        {
            // The trailing ? makes each map optional, so an input lacking, say, subtitles does not
            // make FFmpeg fail.
            sb.Append("-map 0:v? -map 0:a? -map 0:s? -map 0:t? ");
        }

        // 视频编码器
        if (!string.IsNullOrEmpty(_videoCodec)) sb.Append(_videoCodec).Append(' ');

        // 视频比特率或 CRF
        if (!string.IsNullOrEmpty(_videoQuality)) sb.Append(_videoQuality).Append(' ');

        // NVENC 特定预设/调优
        if (!string.IsNullOrEmpty(_nvencPreset)) sb.Append(_nvencPreset).Append(' ');
        if (!string.IsNullOrEmpty(_nvencTune)) sb.Append(_nvencTune).Append(' ');

        // 视频过滤器
        string userVf = _extraArgsDict.TryGetValue("-vf", out var vfVal) ? vfVal : null;
        // The two filters are merged into one -vf. With default yuv420p and user "scale=1280:-1",
        // the result is -vf "format=yuv420p,scale=1280:-1". If the user filter contains format=,
        // only the user filter is written.
        if (!string.IsNullOrEmpty(_vfArgs) || !string.IsNullOrEmpty(userVf))
        {
            sb.Append("-vf \"");
            if (!string.IsNullOrEmpty(_vfArgs))
            {
                if (userVf?.Contains("format=") != true)
                {
                    sb.Append(_vfArgs);
                    if (!string.IsNullOrEmpty(userVf)) sb.Append(',');
                }
            }
            if (!string.IsNullOrEmpty(userVf))
            {
                sb.Append(userVf);
            }
            sb.Append("\" ");
            // Marking -vf here stops the pass-through loop below from emitting the user's filter a
            // second time.
            _usedExtraArgsKeys.Add("-vf");
        }

        // 视频像素格式
        if (!string.IsNullOrEmpty(_pixelFormat) && !_usedExtraArgsKeys.Contains("-pix_fmt") && _pixelFormat.StartsWith("-pix_fmt"))
        {
            sb.Append(_pixelFormat).Append(' ');
            _usedExtraArgsKeys.Add("-pix_fmt");
        }
        else if (!string.IsNullOrEmpty(_pixelFormat) && _usedExtraArgsKeys.Contains("-pix_fmt"))
        {
            // TrySetPixelFormat assigns _pixelFormat only from a user -pix_fmt and marks that key
            // used at the same time. That makes this the branch that writes it.
            sb.Append(_pixelFormat).Append(' ');
        }

        // 音频
        if (!string.IsNullOrEmpty(_audioCodec)) sb.Append(_audioCodec).Append(' ');
        if (!string.IsNullOrEmpty(_audioBitrate)) sb.Append(_audioBitrate).Append(' ');

        // 其他额外参数
        foreach (var kvp in _extraArgsList)
        {
            // Every occurrence of a used key is skipped. For example, "-c:v a -c:v b" with -c:v
            // consumed writes only "-c:v b" from the setter, and neither list entry is written.
            if (!_usedExtraArgsKeys.Contains(kvp.Key))
            {
                sb.Append(kvp.Key);
                // A value that held spaces inside quotes is quoted again, so it stays one argument.
                if (!string.IsNullOrEmpty(kvp.Value)) sb.Append(' ').Append(kvp.Value.Contains(' ') ? $"\"{kvp.Value}\"" : kvp.Value);
                sb.Append(' ');
            }
        }

        // faststart
        if (_movFlagsFastStart)
        {
            // faststart comes after the pass-through arguments, just before the output path.
            sb.Append("-movflags +faststart ");
        }

        // 输出文件
        sb.Append($"\"{_outputPath}\"");

        // Trim removes any stray spaces at the ends. The output path is always the last token.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// 判断是否为硬件编码器
    /// </summary>
    /// <param name="codecArgument">编码器参数字符串</param>
    /// <returns>是否为硬件编码器</returns>
    private static bool IsHardwareEncoder(string codecArgument)
    {
        // A null codec means no codec was set, which yields false and selects the CPU quality
        // default.
        if (string.IsNullOrWhiteSpace(codecArgument)) return false;
        string lowerCodec = codecArgument.ToLowerInvariant();
        // For example, "-c:v HEVC_QSV" becomes "-c:v hevc_qsv" and matches, while "-c:v libx264"
        // does not.
        return lowerCodec.Contains("nvenc") || lowerCodec.Contains("_qsv") || lowerCodec.Contains("_amf");
    }
}
