/*
 * Turns command-line arguments into one command run and returns its process exit code. Output goes
 * either to the console as text or to standard output as indented JSON. RunAsync hooks Ctrl+C to
 * the shared cancellation source and sets up console encoding and localization. It then parses
 * tokens with either the `<command> [options]` grammar or the flag-only legacy grammar and sends
 * the resulting invocation to DispatchAsync, which picks a single Run or Write method. The
 * convert, batch and job-file paths share feature-access checks, output-target validation, the
 * conversion runner and best-effort history recording. Help text is assembled from the command and
 * option registries. Every handler reports through WriteCommandResult or WriteError, which choose
 * between JSON and text, so _cts must be assigned by RunAsync before any handler reads its token.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Selmelia.Modules;
using Selmelia.Shared.Workflow;
using Selmelia.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;

namespace Selmelia.CLI;

/// <summary>
/// The only state is _cts. Each call to RunAsync replaces the token source and subscribes one more
/// Ctrl+C handler. Every handler reads the static field, so a press always cancels the most recent
/// source.
/// </summary>
internal static class ReleaseCliHandler
{
    /// <summary>
    /// Holds the cancellation token passed to conversions, job-file reads, metadata probes, tool
    /// extraction and module installs. It starts as null! and is assigned at the top of RunAsync,
    /// so any handler that reads _cts.Token without going through RunAsync would dereference null.
    /// </summary>
    private static CancellationTokenSource _cts = null!;

    /// <summary>
    /// Short alias for the localization lookup. The keys passed throughout this class are English
    /// sentences with composite-format placeholders, and args fill those placeholders after
    /// translation.
    /// </summary>
    private static string T(string key, params object[] args)
    {
        return CliLocalization.T(key, args);
    }

    public static async Task<int> RunAsync(string[] args)
    {
        _cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive after Ctrl+C. In-flight work then observes the
        // cancelled token, and the OperationCanceledException catch below can still emit a normal
        // result with the Cancelled exit code instead of the process being killed.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            _cts.Cancel();
            CliConsole.WriteStdErrLine(T("Cancellation requested..."));
        };

        // The timer starts before parsing and license validation. The TotalElapsedMs reported by
        // convert, batch, job and tool results therefore includes that start-up time, not only the
        // conversion itself.
        var workflowTimer = Stopwatch.StartNew();
        // Declared outside the try so both catch blocks can reuse its CommandText and OutputMode.
        // It is still null when ParseArgs itself throws.
        CliInvocation? invocation = null;

        try
        {
            // The language is pulled from the raw arguments before full parsing. Messages raised
            // during parsing, such as the ArgumentException from a malformed --set, are then
            // already produced in the chosen language.
            InitializeRuntime(TryExtractLanguageArg(args));
            invocation = ParseArgs(args);
            var version = GetVersion();

            // Help returns before the license manager is created, so help, unknown commands and
            // --save-help never touch license validation. An unknown command gets the overview
            // help, because BuildHelpText(null) resolves to the overview, and exits with
            // UsageError.
            if (invocation.Command == CliCommandKind.Help)
            {
                if (!string.IsNullOrWhiteSpace(invocation.UnknownCommand))
                {
                    var unknownHelpText = T("Unknown command: {0}", invocation.UnknownCommand) + Environment.NewLine + Environment.NewLine + BuildHelpText(null);
                    return WriteError(unknownHelpText, CliExitCode.UsageError, version, null, invocation.UnknownCommand, invocation.OutputMode);
                }

                // When --save-help is present, the full help file is written and 0 is returned
                // even if saving failed. Nothing is printed as JSON, even with --json.
                if (!string.IsNullOrWhiteSpace(invocation.SaveHelpPath))
                {
                    SaveHelp(invocation.SaveHelpPath!);
                    return 0;
                }

                return WriteHelp(invocation, version);
            }

            // Every non-help command validates the license first. InitializeLicenseAsync turns a
            // validation failure into a stderr warning rather than an error, so commands still run
            // under the fallback tier.
            var licenseManager = new LicenseManager();
            await InitializeLicenseAsync(licenseManager);

            var warnings = new List<string>();
            // BuildExecutionOptions disables retry whenever repair is off. This warning tells the
            // user that their retry setting had no effect in that combination.
            if (invocation.RetryMode != CliRetryMode.Off && invocation.RepairMode == CliRepairMode.Off)
            {
                warnings.Add(T("`--repair off` currently disables the retry flow and uses direct conversion."));
            }
            if (invocation.LegacyMode)
            {
                warnings.Add(T("Legacy CLI syntax is still supported, but `{0} ...` is the public syntax.", GetPreferredCliCommandPrefix()));
            }

            // The warnings list is shared with the chosen handler, which may append more. Each
            // handler copies it into its result only when it is non-empty.
            return await DispatchAsync(invocation, licenseManager, version, workflowTimer, warnings);
        }
        catch (OperationCanceledException)
        {
            return WriteError(T("Operation cancelled by user."), CliExitCode.Cancelled, GetVersion(), null, invocation?.CommandText, invocation?.OutputMode ?? CliOutputMode.Human);
        }
        catch (Exception ex)
        {
            // Any unexpected failure, including invalid --set or --params input, is reported as a
            // usage error rather than a crash. Those throw while parsing, before the invocation
            // exists, so --json is then looked for in the raw arguments.
            return WriteError(ex.Message, CliExitCode.UsageError, GetVersion(), null, invocation?.CommandText,
                invocation?.OutputMode ?? (args?.Contains("--json", StringComparer.OrdinalIgnoreCase) == true ? CliOutputMode.Json : CliOutputMode.Human));
        }
    }

    /// <summary>
    /// The modern grammar is parsed in three steps: strip an optional prefix, read a command (and
    /// sub-command) with ParseCommand, then read options with ParseOptions. For example,
    /// ["cli","convert","-i","a.png","-f","jpg"] becomes Convert with Inputs=[a.png] and
    /// OutputFormat=jpg. A null args array is treated as empty and yields overview help.
    /// </summary>
    private static CliInvocation ParseArgs(string[] args)
    {
        var invocation = new CliInvocation();
        var tokens = new List<string>(args ?? Array.Empty<string>());

        // `--dev-cli` must be the very first token. It is removed so the remaining tokens go
        // through ParseLegacyArgs, and it causes the legacy-syntax warning in RunAsync.
        if (tokens.Count > 0 && string.Equals(tokens[0], "--dev-cli", StringComparison.OrdinalIgnoreCase))
        {
            invocation.LegacyMode = true;
            tokens.RemoveAt(0);
        }
        else if (tokens.Count > 0)
        {
            // Strip a leading "cli" prefix so subcommands/flags parse correctly.
            if (string.Equals(tokens[0], "cli", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tokens[0], "--cli", StringComparison.OrdinalIgnoreCase))
            {
                tokens.RemoveAt(0);
            }
        }

        // No tokens, or only a prefix token, means overview help rather than an error.
        if (tokens.Count == 0)
        {
            invocation.Command = CliCommandKind.Help;
            invocation.HelpTopic = "overview";
            return invocation;
        }

        // A first token starting with `--` also selects the legacy grammar without `--dev-cli`, so
        // `--input a.png --output-format jpg` runs a conversion. A single-dash first token such as
        // `-i` is not legacy: ParseCommand lower-cases it, finds no case and records it as an
        // unknown command.
        if (invocation.LegacyMode || (tokens.Count > 0 && tokens[0].StartsWith("--", StringComparison.Ordinal)))
        {
            return ParseLegacyArgs(tokens, invocation);
        }

        var index = 0;
        invocation.Command = ParseCommand(tokens, ref index, invocation);

        ParseOptions(tokens, index, invocation);

        // --save-help turns any command into help, because RunAsync only honours SaveHelpPath
        // inside the Help branch.
        if (!string.IsNullOrWhiteSpace(invocation.SaveHelpPath))
        {
            invocation.Command = CliCommandKind.Help;
        }

        // Sub-commands that ParseCommand mapped to Help without choosing a topic, such as `tools
        // bogus`, have their command text used as the help topic. `help` and `legacy` are excluded
        // because neither is a topic.
        if (invocation.Command == CliCommandKind.Help)
        {
            if (string.IsNullOrWhiteSpace(invocation.HelpTopic) &&
                !string.IsNullOrWhiteSpace(invocation.CommandText) &&
                !string.Equals(invocation.CommandText, "help", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(invocation.CommandText, "legacy", StringComparison.OrdinalIgnoreCase))
            {
                invocation.HelpTopic = invocation.CommandText;
            }
        }

        return invocation;
    }

    /// <summary>
    /// The command is chosen by scanning every token for marker flags in a fixed precedence: help,
    /// then full help, list-formats, list-modules, diagnose and job, with Convert as the default.
    /// ParseOptions then runs from index 0 and can override that choice. For example, `--help --job
    /// j.json` first picks Help, then ParseOptions applies --help and afterwards --job, so the
    /// final command is Batch.
    /// </summary>
    private static CliInvocation ParseLegacyArgs(IReadOnlyList<string> tokens, CliInvocation invocation)
    {
        invocation.Command = CliCommandKind.Convert;
        // `legacy` as command text lets ParseOptions and ParseArgs recognise legacy mode when
        // choosing help topics. It is also the command reported in error payloads.
        invocation.CommandText = "legacy";

        if (tokens.Any(token => token.Equals("--help", StringComparison.OrdinalIgnoreCase) ||
                                token.Equals("-h", StringComparison.OrdinalIgnoreCase) ||
                                token.Equals("/?", StringComparison.OrdinalIgnoreCase)))
        {
            invocation.Command = CliCommandKind.Help;
            invocation.HelpTopic = "guide";
        }
        else if (tokens.Any(token => token.Equals("--help-full", StringComparison.OrdinalIgnoreCase) ||
                                     token.Equals("--help-all", StringComparison.OrdinalIgnoreCase)))
        {
            invocation.Command = CliCommandKind.Help;
            invocation.HelpTopic = "all";
        }
        else if (tokens.Any(token => token.Equals("--list-formats", StringComparison.OrdinalIgnoreCase)))
        {
            invocation.Command = CliCommandKind.FormatsList;
        }
        else if (tokens.Any(token => token.Equals("--list-modules", StringComparison.OrdinalIgnoreCase)))
        {
            invocation.Command = CliCommandKind.ModulesList;
        }
        else if (tokens.Any(token => token.Equals("--diagnose", StringComparison.OrdinalIgnoreCase)))
        {
            invocation.Command = CliCommandKind.Inspect;
        }
        else if (tokens.Any(token => token.Equals("--job", StringComparison.OrdinalIgnoreCase)))
        {
            invocation.Command = CliCommandKind.Batch;
        }

        ParseOptions(tokens, 0, invocation);
        return invocation;
    }

    /// <summary>
    /// Reads the command token and at most one sub-command token, advancing index by reference so
    /// ParseOptions starts right after them. A sub-command is taken only when the next token does
    /// not start with `-`. Unrecognised sub-commands map to Help while keeping their text in
    /// CommandText, which ParseArgs later uses as the topic.
    /// </summary>
    private static CliCommandKind ParseCommand(IReadOnlyList<string> tokens, ref int index, CliInvocation invocation)
    {
        var commandToken = tokens[index].ToLowerInvariant();
        index++;

        switch (commandToken)
        {
            case "help":
                invocation.CommandText = "help";
                // `help video` sets the topic to `video`. `help` alone or `help --json` falls back
                // to the guide topic.
                if (index < tokens.Count && !tokens[index].StartsWith("-", StringComparison.Ordinal))
                {
                    invocation.HelpTopic = tokens[index++];
                }
                else
                {
                    invocation.HelpTopic = "guide";
                }
                return CliCommandKind.Help;

            case "convert":
                invocation.CommandText = "convert";
                return CliCommandKind.Convert;

            case "batch":
                invocation.CommandText = "batch";
                return CliCommandKind.Batch;

            case "inspect":
            // `diagnose` is an alias that is reported as `inspect`, so results and help lookups
            // use the single name.
            case "diagnose":
                invocation.CommandText = "inspect";
                return CliCommandKind.Inspect;

            // A bare `license` shows the combined license help and leaves CommandText unset.
            // `license <sub>` records the lower-cased sub-command, and any sub-command other than
            // status, activate or validate becomes help for `license <sub>`.
            case "license":
                if (index < tokens.Count && !tokens[index].StartsWith("-", StringComparison.Ordinal))
                {
                    var licenseSub = tokens[index++].ToLowerInvariant();
                    invocation.CommandText = $"license {licenseSub}";
                    return licenseSub switch
                    {
                        "status" => CliCommandKind.LicenseStatus,
                        "activate" => CliCommandKind.LicenseActivate,
                        "validate" => CliCommandKind.LicenseValidate,
                        _ => CliCommandKind.Help
                    };
                }

                invocation.HelpTopic = "license";
                return CliCommandKind.Help;

            case "tools":
                if (index < tokens.Count && !tokens[index].StartsWith("-", StringComparison.Ordinal))
                {
                    var toolsSub = tokens[index++].ToLowerInvariant();
                    // CommandText keeps the lower-cased word as typed, so `tools barcode` and
                    // `tools qr` both run the code generator but report different command names.
                    invocation.CommandText = $"tools {toolsSub}";
                    return toolsSub switch
                    {
                        "identify" => CliCommandKind.ToolsIdentify,
                        "metadata" => CliCommandKind.ToolsMetadata,
                        "hash" => CliCommandKind.ToolsHash,
                        "rename" => CliCommandKind.ToolsRename,
                        "qr" or "barcode" => CliCommandKind.ToolsQr,
                        _ => CliCommandKind.Help
                    };
                }

                invocation.CommandText = "tools";
                invocation.HelpTopic = "guide";
                return CliCommandKind.Help;

            case "formats":
                // The word `list` is optional. `formats` alone and `formats list` are the same,
                // and any other following token is left for ParseOptions.
                if (index < tokens.Count && string.Equals(tokens[index], "list", StringComparison.OrdinalIgnoreCase))
                {
                    index++;
                }

                invocation.CommandText = "formats list";
                return CliCommandKind.FormatsList;

            case "modules":
                // Only the sub-command is consumed here. Module names after it, as in `modules
                // install ocr rembg`, reach HandlePositionalToken as positional tokens and are
                // collected into ModuleNames.
                if (index < tokens.Count && !tokens[index].StartsWith("-", StringComparison.Ordinal))
                {
                    var moduleSub = tokens[index++].ToLowerInvariant();
                    invocation.CommandText = $"modules {moduleSub}";
                    return moduleSub switch
                    {
                        "list" => CliCommandKind.ModulesList,
                        "prepare" => CliCommandKind.ModulesPrepare,
                        "install" => CliCommandKind.ModulesInstall,
                        _ => CliCommandKind.Help
                    };
                }

                invocation.HelpTopic = "modules";
                return CliCommandKind.Help;

            default:
                // The raw lower-cased token is kept both as the unknown command, which makes
                // RunAsync report a usage error, and as a help topic.
                invocation.UnknownCommand = commandToken;
                invocation.HelpTopic = commandToken;
                return CliCommandKind.Help;
        }
    }

    /// <summary>
    /// Parses in a single left-to-right pass, matching flags case-insensitively. A flag that takes
    /// a value peeks at the next token and consumes it only when HasValue accepts it. Values
    /// therefore cannot start with `-`: in `--number-step -1` the flag is skipped and `-1` is
    /// processed as a flag of its own on the next iteration. Repeated single-value flags keep the
    /// last value; list flags accumulate.
    /// </summary>
    private static void ParseOptions(IReadOnlyList<string> tokens, int startIndex, CliInvocation invocation)
    {
        for (var i = startIndex; i < tokens.Count; i++)
        {
            var token = tokens[i];
            var next = i + 1 < tokens.Count ? tokens[i + 1] : null;

            // Tokens without a leading dash are positional. Their meaning depends on the command
            // already chosen, which is why the command is parsed before options.
            if (!token.StartsWith("-", StringComparison.Ordinal))
            {
                HandlePositionalToken(token, invocation);
                continue;
            }

            switch (token.ToLowerInvariant())
            {
                case "--json":
                    invocation.OutputMode = CliOutputMode.Json;
                    break;
                case "--quiet":
                case "-q":
                    invocation.Quiet = true;
                    break;
                case "--verbose":
                    invocation.Verbose = true;
                    break;
                case "--no-progress":
                    invocation.NoProgress = true;
                    break;
                case "--yes":
                    invocation.AssumeYes = true;
                    break;
                case "--lang":
                case "--language":
                    // Only records the language. The active localization was already initialised
                    // from TryExtractLanguageArg, which keeps the first `--lang` with a value,
                    // while this keeps the last one.
                    if (HasValue(next))
                    {
                        invocation.Language = next!;
                        i++;
                    }
                    break;
                case "--help":
                case "-h":
                case "/?":
                    invocation.Command = CliCommandKind.Help;
                    // `--help` after a command shows that command's help. For example, `tools hash
                    // --help` uses the topic `tools hash`, while `--help` in legacy mode or after
                    // `help` shows the guide.
                    invocation.HelpTopic = string.IsNullOrWhiteSpace(invocation.CommandText) || string.Equals(invocation.CommandText, "help", StringComparison.OrdinalIgnoreCase) || string.Equals(invocation.CommandText, "legacy", StringComparison.OrdinalIgnoreCase)
                        ? "guide"
                        : invocation.CommandText;
                    break;
                case "--help-all":
                case "--help-full":
                    invocation.Command = CliCommandKind.Help;
                    invocation.HelpTopic = "all";
                    break;
                case "--save-help":
                    invocation.Command = CliCommandKind.Help;
                    invocation.HelpTopic = "all";
                    // Without a path, help is saved as selmelia-cli-help.txt in the caller's
                    // working directory, which SELMELIA_CLI_CWD can override.
                    invocation.SaveHelpPath = HasValue(next) ? next : Path.Combine(GetCliInvocationWorkingDirectory(), "selmelia-cli-help.txt");
                    if (HasValue(next))
                    {
                        i++;
                    }
                    break;
                case "--input":
                case "-i":
                    // `-i` may repeat. More than one input makes RunConvertAsync hand over to
                    // RunBatchAsync, and tool commands use only the first input.
                    if (HasValue(next))
                    {
                        invocation.Inputs.Add(next!);
                        i++;
                    }
                    break;
                case "--input-dir":
                    if (HasValue(next))
                    {
                        invocation.InputDirectory = next!;
                        i++;
                    }
                    break;
                case "--text":
                    if (HasValue(next))
                    {
                        invocation.Text = next!;
                        i++;
                    }
                    break;
                case "--strip":
                case "--clear":
                    // Both spellings set the same flag that the metadata tool uses to write a
                    // stripped copy.
                    invocation.StripMetadata = true;
                    break;
                case "--overwrite-original":
                    invocation.OverwriteOriginal = true;
                    break;
                case "--suffix":
                    if (HasValue(next))
                    {
                        invocation.CopySuffix = next!;
                        i++;
                    }
                    break;
                case "--apply":
                    invocation.ApplyChanges = true;
                    break;
                case "--algorithm":
                case "--algorithms":
                    if (HasValue(next))
                    {
                        // Accepts comma- or semicolon-separated lists and repeats. For example,
                        // `--algorithm "sha256, md5;"` followed by `--algorithm crc32` yields
                        // sha256, md5 and crc32, with blank entries dropped and each part trimmed.
                        var parts = next!.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var part in parts)
                        {
                            var normalized = part.Trim();
                            if (normalized.Length > 0)
                            {
                                invocation.HashAlgorithms.Add(normalized);
                            }
                        }
                        i++;
                    }
                    break;
                case "--verify":
                    if (HasValue(next))
                    {
                        invocation.VerifyHash = next!;
                        i++;
                    }
                    break;
                case "--pattern":
                    if (HasValue(next))
                    {
                        invocation.RenamePattern = next!;
                        i++;
                    }
                    break;
                case "--find":
                    if (HasValue(next))
                    {
                        invocation.FindText = next!;
                        i++;
                    }
                    break;
                case "--replace":
                    if (HasValue(next))
                    {
                        invocation.ReplaceText = next!;
                        i++;
                    }
                    break;
                case "--regex":
                    invocation.UseRegex = true;
                    break;
                case "--case-sensitive":
                    invocation.CaseSensitive = true;
                    break;
                case "--number-start":
                    // Integer flags consume their value only if it parses as an invariant-culture
                    // integer. With `--number-start abc`, the flag is ignored and `abc` is treated
                    // as a positional token on the next iteration.
                    if (HasValue(next) && int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numberStart))
                    {
                        invocation.NumberStart = numberStart;
                        i++;
                    }
                    break;
                case "--number-step":
                    if (HasValue(next) && int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numberStep))
                    {
                        invocation.NumberStep = numberStep;
                        i++;
                    }
                    break;
                case "--padding":
                    if (HasValue(next) && int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out var padding))
                    {
                        invocation.NumberPadding = padding;
                        i++;
                    }
                    break;
                case "--case":
                    if (HasValue(next))
                    {
                        invocation.CaseTransform = next!;
                        i++;
                    }
                    break;
                case "--lowercase-extension":
                    invocation.LowercaseExtension = true;
                    break;
                case "--content":
                    if (HasValue(next))
                    {
                        // `--content` shares the Text field with `--text`, so whichever appears
                        // last wins. The same text serves as QR content and as hash input.
                        invocation.Text = next!;
                        i++;
                    }
                    break;
                case "--code-format":
                    if (HasValue(next))
                    {
                        invocation.CodeFormat = next!;
                        i++;
                    }
                    break;
                case "--size":
                    if (HasValue(next) && int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out var codeSize))
                    {
                        invocation.CodeSize = codeSize;
                        i++;
                    }
                    break;
                case "--foreground":
                    if (HasValue(next))
                    {
                        invocation.ForegroundColor = next!;
                        i++;
                    }
                    break;
                case "--background":
                    if (HasValue(next))
                    {
                        invocation.BackgroundColor = next!;
                        i++;
                    }
                    break;
                case "--transparent":
                    // This is an optional boolean. `--transparent false` consumes the value and
                    // sets false. A bare `--transparent`, or one followed by a non-boolean such as
                    // a file path, sets true and leaves the next token in place.
                    if (TryConsumeBooleanValue(next, out var transparent))
                    {
                        invocation.TransparentBackground = transparent;
                        i++;
                    }
                    else
                    {
                        invocation.TransparentBackground = true;
                    }
                    break;
                case "--opaque":
                    invocation.TransparentBackground = false;
                    break;
                case "-f":
                case "--output-format":
                    if (HasValue(next))
                    {
                        invocation.OutputFormat = next!;
                        i++;
                    }
                    break;
                case "-o":
                case "--output-path":
                case "--output":
                    if (HasValue(next))
                    {
                        invocation.OutputPath = next!;
                        i++;
                    }
                    break;
                case "--output-dir":
                    if (HasValue(next))
                    {
                        invocation.OutputDir = next!;
                        i++;
                    }
                    break;
                case "--recursive":
                    if (TryConsumeBooleanValue(next, out var recursive))
                    {
                        invocation.Recursive = recursive;
                        i++;
                    }
                    else
                    {
                        invocation.Recursive = true;
                    }
                    break;
                case "--include-pattern":
                    if (HasValue(next))
                    {
                        invocation.IncludePatterns.Add(next!);
                        i++;
                    }
                    break;
                case "--exclude-pattern":
                    if (HasValue(next))
                    {
                        invocation.ExcludePatterns.Add(next!);
                        i++;
                    }
                    break;
                case "--category":
                    if (HasValue(next))
                    {
                        invocation.Category = next!;
                        i++;
                    }
                    break;
                case "--max-files":
                    // Only positive counts are accepted. `--max-files 0` leaves `0` unconsumed as
                    // a positional token, and MaxFiles stays unset, which means unlimited
                    // discovery.
                    if (HasValue(next) && int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxFiles) && maxFiles > 0)
                    {
                        invocation.MaxFiles = maxFiles;
                        i++;
                    }
                    break;
                case "--preserve-structure":
                    if (TryConsumeBooleanValue(next, out var preserveStructure))
                    {
                        invocation.PreserveStructure = preserveStructure;
                        i++;
                    }
                    else
                    {
                        invocation.PreserveStructure = true;
                    }
                    break;
                case "--tool":
                    if (HasValue(next))
                    {
                        invocation.Tool = next!;
                        i++;
                    }
                    break;
                case "--overwrite":
                    invocation.Overwrite = true;
                    break;
                case "--retry":
                    if (HasValue(next))
                    {
                        // Any value other than `off` (case-insensitive) selects the balanced mode,
                        // so `--retry none` still enables retry.
                        invocation.RetryMode = next!.Equals("off", StringComparison.OrdinalIgnoreCase) ? CliRetryMode.Off : CliRetryMode.Balanced;
                        i++;
                    }
                    break;
                case "--repair":
                    if (HasValue(next))
                    {
                        invocation.RepairMode = next!.Equals("off", StringComparison.OrdinalIgnoreCase) ? CliRepairMode.Off : CliRepairMode.Balanced;
                        i++;
                    }
                    break;
                case "--on-error":
                case "--error-strategy":
                    if (HasValue(next))
                    {
                        invocation.ErrorStrategy = next!;
                        i++;
                    }
                    break;
                case "--job":
                    // `--job` forces batch mode even after another command, so `convert --job
                    // j.json` runs the job file. Its path value is optional here, but
                    // RunBatchAsync only switches to the job file when a path was given.
                    invocation.Command = CliCommandKind.Batch;
                    if (HasValue(next))
                    {
                        invocation.JobFilePath = next!;
                        i++;
                    }
                    break;
                case "--diagnose":
                    // `--diagnose` switches to inspect regardless of the parsed command. Its
                    // optional value becomes the file to inspect.
                    invocation.Command = CliCommandKind.Inspect;
                    if (HasValue(next))
                    {
                        invocation.InspectPath = next!;
                        i++;
                    }
                    break;
                case "--mode":
                    if (HasValue(next))
                    {
                        invocation.InspectMode = next!;
                        i++;
                    }
                    break;
                case "--key":
                    if (HasValue(next))
                    {
                        invocation.LicenseKey = next!;
                        i++;
                    }
                    break;
                case "--set":
                    if (HasValue(next))
                    {
                        // `--set` may repeat. A later key, after normalisation, overwrites an
                        // earlier one, including keys set by `--params` or named flags.
                        ApplySet(invocation, next!);
                        i++;
                    }
                    break;
                case "--params":
                    if (HasValue(next))
                    {
                        // `--params` merges a JSON object into the same parameter map. Order
                        // relative to `--set` and named flags decides which value wins.
                        ApplyParamsJson(invocation, next!);
                        i++;
                    }
                    break;
                case "--module":
                    if (HasValue(next))
                    {
                        invocation.ModuleNames.Add(next!);
                        i++;
                    }
                    break;
                default:
                    // Any unrecognised dash token becomes a conversion parameter instead of an
                    // error. This is how UI option names such as `--vector-dpi` pass through, and
                    // it also means misspelt flags are silently stored.
                    ApplyAdvancedFlag(invocation, token, next, ref i);
                    break;
            }
        }
    }

    /// <summary>
    /// A positional token is used only for commands that accept one. For help, inspect and license
    /// activate, the first one is kept. For module commands, all of them are collected. For convert
    /// and batch, the first one that names an existing file is kept. Positional tokens for every
    /// other command, including the tools sub-commands and the list commands, are dropped without
    /// error.
    /// </summary>
    private static void HandlePositionalToken(string token, CliInvocation invocation)
    {
        switch (invocation.Command)
        {
            case CliCommandKind.Help:
                invocation.HelpTopic ??= token;
                break;
            case CliCommandKind.Inspect:
                invocation.InspectPath ??= token;
                break;
            case CliCommandKind.ModulesPrepare:
            case CliCommandKind.ModulesInstall:
                invocation.ModuleNames.Add(token);
                break;
            case CliCommandKind.LicenseActivate:
                invocation.LicenseKey ??= token;
                break;
            case CliCommandKind.Convert:
            case CliCommandKind.Batch:
                // A path that does not exist is dropped here instead of being recorded. It
                // therefore never reaches the not-found check in RunConvertAsync, and the command
                // reports a missing input instead.
                if (invocation.Inputs.Count == 0 && File.Exists(token))
                {
                    invocation.Inputs.Add(token);
                }
                break;
        }
    }

    /// <summary>
    /// Splits at the first `=` only, so the value may itself contain `=`. For example, `title=a=b`
    /// stores `a=b`. `crf=23` stores the int 23, and `x=` stores the empty string. A missing or
    /// leading `=`, as in `abc` or `=5`, throws, and RunAsync reports that as a usage error.
    /// </summary>
    private static void ApplySet(CliInvocation invocation, string pair)
    {
        var separatorIndex = pair.IndexOf('=');
        if (separatorIndex <= 0)
        {
            throw new ArgumentException(T("Invalid --set value '{0}'. Expected key=value.", pair));
        }

        var key = pair.Substring(0, separatorIndex);
        var rawValue = pair[(separatorIndex + 1)..];
        invocation.Parameters[CliCommandRegistry.NormalizeOptionName(key)] = ParseScalar(rawValue);
    }

    /// <summary>
    /// A JSON `null` document deserialises to null and adds nothing. Malformed JSON throws, which
    /// ends as a usage error. Nested arrays and objects stay as JSON tokens. Unlike `--set`, JSON
    /// whole numbers deserialised into object arrive as long rather than int.
    /// </summary>
    private static void ApplyParamsJson(CliInvocation invocation, string json)
    {
        var jsonParams = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
        if (jsonParams == null)
        {
            return;
        }

        foreach (var pair in jsonParams)
        {
            invocation.Parameters[CliCommandRegistry.NormalizeOptionName(pair.Key)] = UnwrapJsonValue(pair.Value);
        }
    }

    /// <summary>
    /// Supports three forms: `--name=value`, `--name value` and a bare `--name` meaning true. For
    /// example, `--compress=82` stores 82 under the normalised name, `--use-ocr true` stores the
    /// boolean true, and `--pdf-linearize` alone stores true. An empty inline value, as in
    /// `--name=`, falls back to consuming the next token.
    /// </summary>
    private static void ApplyAdvancedFlag(
        CliInvocation invocation,
        string token,
        string? next,
        ref int index)
    {
        var optionName = token;
        string? inlineValue = null;

        var separatorIndex = token.IndexOf('=');
        if (separatorIndex >= 0)
        {
            optionName = token[..separatorIndex];
            inlineValue = token[(separatorIndex + 1)..];
        }

        var normalized = CliCommandRegistry.NormalizeOptionName(optionName);
        // A name that normalises to blank is ignored, and its following token is not consumed.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        if (!string.IsNullOrEmpty(inlineValue))
        {
            invocation.Parameters[normalized] = ParseScalar(inlineValue);
            return;
        }

        if (HasValue(next))
        {
            invocation.Parameters[normalized] = ParseScalar(next!);
            index++;
        }
        else
        {
            invocation.Parameters[normalized] = true;
        }
    }

    /// <summary>
    /// A value token is non-blank and does not start with `-`. This is the single rule deciding
    /// whether any flag consumes the token after it.
    /// </summary>
    private static bool HasValue(string? token)
    {
        return !string.IsNullOrWhiteSpace(token) && !token.StartsWith("-", StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts `true` or `false` in any casing through bool.TryParse. When it returns false,
    /// callers treat the flag as present-and-true and leave the token for the next iteration.
    /// </summary>
    private static bool TryConsumeBooleanValue(string? token, out bool value)
    {
        if (HasValue(token) && bool.TryParse(token, out value))
        {
            return true;
        }

        value = false;
        return false;
    }

    /// <summary>
    /// Tries the types in order bool, int, long, double, then falls back to the raw string. For
    /// example, `true` becomes bool, `42` becomes int, `3000000000` becomes long, and `1.5` or
    /// `1e3` becomes double. `1,000` fails the integer parses but becomes 1000.0 because of
    /// AllowThousands, and `h264` stays a string. Parsing uses the invariant culture, so a comma is
    /// never a decimal separator.
    /// </summary>
    private static object? ParseScalar(string value)
    {
        if (bool.TryParse(value, out var boolValue))
        {
            return boolValue;
        }

        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
        {
            return intValue;
        }

        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var longValue))
        {
            return longValue;
        }

        if (double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var doubleValue))
        {
            return doubleValue;
        }

        return value;
    }

    private static object? UnwrapJsonValue(object? value)
    {
        // Newtonsoft may wrap primitive values in JValue. Unwrapping stores the plain CLR value so
        // parameters from `--params` look like those from `--set`.
        return value is not JValue jsonValue ? value : jsonValue.Value;
    }

    /// <summary>
    /// Scans raw arguments before parsing and returns the first `--lang` or `--language` that is
    /// followed by a value token. With `--lang de --lang fr`, messages are localized in `de`.
    /// </summary>
    private static string? TryExtractLanguageArg(string[] args)
    {
        if (args == null)
        {
            return null;
        }

        for (var index = 0; index < args.Length; index++)
        {
            var token = args[index];
            if (string.Equals(token, "--language", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "--lang", StringComparison.OrdinalIgnoreCase))
            {
                if (index + 1 < args.Length && HasValue(args[index + 1]))
                {
                    return args[index + 1];
                }
            }
        }

        return null;
    }

    private static void InitializeRuntime(string? explicitLanguageCode)
    {
        // Registers the code-page encodings, which .NET Core does not load by default, so legacy
        // encodings are available to later text handling.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ConfigureConsoleEncoding();
        CliLocalization.Initialize(explicitLanguageCode);
        CliLocalizationAnchor.Touch();
        // A failure to register the native resolver is ignored so that commands not needing it
        // still start.
        try { Utilities.LibHeifSharpDllImportResolver.Register(); }
        catch { }
    }

    /// <summary>
    /// Uses UTF-8 without a byte order mark, so redirected output, especially JSON consumed by
    /// other programs, does not begin with BOM bytes. Each step has its own empty catch so that one
    /// failure, for example when no console is attached, does not skip the others.
    /// </summary>
    private static void ConfigureConsoleEncoding()
    {
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        try
        {
            Console.OutputEncoding = utf8;
        }
        catch
        {
        }

        try
        {
            Console.InputEncoding = utf8;
        }
        catch
        {
        }

        try
        {
            // The standard streams are replaced with AutoFlush writers, so stdout results and
            // stderr progress or warnings are flushed line by line.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError(), utf8) { AutoFlush = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// A validation exception becomes a stderr warning even in JSON mode, and the tier falls back
    /// to `Free`. The tier is captured in a closure at this moment, so LicenseGuard does not see
    /// later changes until activate or validate initialises it again.
    /// </summary>
    private static async Task InitializeLicenseAsync(LicenseManager licenseManager)
    {
        try
        {
            await licenseManager.ValidateCurrentLicense();
        }
        catch (Exception ex)
        {
            CliConsole.WriteStdErrLine(T("License validation warning: {0}", ex.Message));
        }

        var licenseType = licenseManager.CurrentLicense?.LicenseType ?? "Free";
        LicenseGuard.Initialize(() => licenseType);
    }

    /// <summary>
    /// In JSON mode, help is wrapped in a success payload whose topic is `general` when none was
    /// given. In text mode it is printed to stdout. Both return Success.
    /// </summary>
    private static int WriteHelp(CliInvocation invocation, string version)
    {
        var help = BuildHelpText(invocation.HelpTopic);

        if (invocation.OutputMode == CliOutputMode.Json)
        {
            var payload = new CliResult
            {
                Command = "help",
                Success = true,
                ExitCode = 0,
                Version = version,
                LicenseType = LicenseGuard.GetCurrentTier(),
                Data = new
                {
                    topic = string.IsNullOrWhiteSpace(invocation.HelpTopic) ? "general" : invocation.HelpTopic,
                    text = help
                }
            };

            CliConsole.WriteStdOutLine(JsonConvert.SerializeObject(payload, Formatting.Indented));
            return (int)CliExitCode.Success;
        }

        WriteText(help);
        return (int)CliExitCode.Success;
    }

    /// <summary>
    /// Retry needs both retry and repair to be on, while AllowRepair depends only on repair. For
    /// example, `--retry balanced --repair off` gives UseRetry=false and AllowRepair=false.
    /// Progress is hidden by either `--no-progress` or `--quiet`.
    /// </summary>
    private static CliExecutionOptions BuildExecutionOptions(CliInvocation invocation)
    {
        var useRetry = invocation.RetryMode != CliRetryMode.Off && invocation.RepairMode != CliRepairMode.Off;
        return new CliExecutionOptions
        {
            Quiet = invocation.Quiet,
            ShowProgress = !invocation.NoProgress && !invocation.Quiet,
            UseRetry = useRetry,
            AllowRepair = invocation.RepairMode != CliRepairMode.Off,
            OverwriteExisting = invocation.Overwrite
        };
    }

    private static async Task<int> DispatchAsync(
        CliInvocation invocation,
        LicenseManager licenseManager,
        string version,
        Stopwatch workflowTimer,
        List<string> warnings)
    {
        // Help never reaches this switch because RunAsync returns for it earlier. Any kind without
        // a case ends as a usage error.
        return invocation.Command switch
        {
            CliCommandKind.FormatsList => WriteFormatsList(invocation, version, warnings),
            CliCommandKind.ModulesList => WriteModuleList(invocation, version, warnings),
            CliCommandKind.ModulesPrepare => await RunModulesPrepareAsync(invocation, version, warnings),
            CliCommandKind.ModulesInstall => await RunModulesInstallAsync(invocation, version, warnings),
            CliCommandKind.Inspect => await RunInspectAsync(invocation, version, warnings),
            CliCommandKind.LicenseStatus => await RunLicenseStatusAsync(invocation, licenseManager, version, warnings),
            CliCommandKind.LicenseActivate => await RunLicenseActivateAsync(invocation, licenseManager, version, warnings),
            CliCommandKind.LicenseValidate => await RunLicenseValidateAsync(invocation, licenseManager, version, warnings),
            CliCommandKind.Batch => await RunBatchAsync(invocation, version, workflowTimer, warnings),
            CliCommandKind.Convert => await RunConvertAsync(invocation, version, workflowTimer, warnings),
            CliCommandKind.ToolsIdentify or CliCommandKind.ToolsMetadata or CliCommandKind.ToolsHash
                or CliCommandKind.ToolsRename or CliCommandKind.ToolsQr
                => await RunToolAsync(invocation, version, workflowTimer, warnings),
            _ => WriteUsageError(T("Unknown command."), invocation, version)
        };
    }

    /// <summary>
    /// Uses the first `--input`, falling back to InspectPath. Identify, metadata and file hashing
    /// require an existing file. Hashing `--text` needs no file, and rename and code generation
    /// skip the file checks. Any exception from the tool runner becomes an error whose exit code is
    /// inferred from its message text.
    /// </summary>
    private static async Task<int> RunToolAsync(
        CliInvocation invocation, string version, Stopwatch timer, List<string> warnings)
    {
        var commandText = invocation.CommandText ?? "tools";
        var input = invocation.Inputs.Count > 0 ? invocation.Inputs[0] : invocation.InspectPath;

        // `tools hash --text hello` hashes the text and skips the input checks below. With no
        // text, hashing needs a file like identify and metadata do.
        var inputOptional = invocation.Command == CliCommandKind.ToolsHash && !string.IsNullOrEmpty(invocation.Text);
        if (invocation.Command is CliCommandKind.ToolsIdentify or CliCommandKind.ToolsMetadata
            || (invocation.Command == CliCommandKind.ToolsHash && !inputOptional))
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return WriteUsageError(T("`{0}` requires `--input <file>`.", commandText), invocation, version);
            }
            if (!File.Exists(input))
            {
                return WriteError(T("Input file not found: {0}", input), CliExitCode.MissingInputToolOrModule,
                    version, warnings, commandText, invocation.OutputMode);
            }
        }

        // Rename may work on several files, so only the other tools warn that extra inputs are
        // ignored.
        if (invocation.Inputs.Count > 1 && invocation.Command != CliCommandKind.ToolsRename)
        {
            warnings.Add(T("`{0}` handles one file at a time; using the first input.", commandText));
        }

        try
        {
            object? data = invocation.Command switch
            {
                CliCommandKind.ToolsIdentify => await CliToolRunner.IdentifyAsync(input!),
                CliCommandKind.ToolsMetadata => await CliToolRunner.MetadataAsync(invocation, input!),
                CliCommandKind.ToolsHash => await CliToolRunner.HashAsync(invocation, input),
                CliCommandKind.ToolsRename => await CliToolRunner.RenameAsync(invocation),
                CliCommandKind.ToolsQr => CliToolRunner.GenerateCode(invocation),
                _ => null
            };

            // Tool results are always reported as successful. Failures can only surface as
            // exceptions caught below.
            return WriteCommandResult(invocation, new CliResult
            {
                Command = commandText,
                Success = true,
                ExitCode = 0,
                Version = version,
                LicenseType = LicenseGuard.GetCurrentTier(),
                Warnings = warnings.Count > 0 ? warnings : null,
                Data = data,
                TotalElapsedMs = timer.Elapsed.TotalMilliseconds
            });
        }
        catch (Exception ex)
        {
            return WriteError(ex.Message, InferExitCode(ex.Message), version, warnings, commandText, invocation.OutputMode);
        }
    }

    /// <summary>
    /// The checks run in a fixed order: input given, several inputs handed to batch, input exists,
    /// target chosen, feature access, output target, conversion, history, result. Every check
    /// before the conversion returns early, so nothing is converted or recorded after a failed
    /// check.
    /// </summary>
    private static async Task<int> RunConvertAsync(
        CliInvocation invocation,
        string version,
        Stopwatch timer,
        List<string> warnings)
    {
        if (!invocation.HasConversionInputs)
        {
            return WriteUsageError(T("`convert` requires `--input <file>`."), invocation, version);
        }

        if (invocation.Inputs.Count > 1)
        {
            // With two or more inputs, the same options run as a batch, and the reported command
            // becomes `batch`.
            return await RunBatchAsync(invocation, version, timer, warnings);
        }

        var input = invocation.Inputs[0];
        // The compress tools take a folder as well as a file.
        if (!File.Exists(input) && !(Directory.Exists(input) && invocation.Tool?.StartsWith("compress-", StringComparison.OrdinalIgnoreCase) == true))
        {
            return WriteError(T("Input file not found: {0}", input), CliExitCode.MissingInputToolOrModule, version, warnings, outputMode: invocation.OutputMode);
        }

        // At least one of output format, output path or tool must say what to produce. An output
        // path alone is enough, presumably letting its extension decide.
        if (string.IsNullOrWhiteSpace(invocation.OutputFormat) && string.IsNullOrWhiteSpace(invocation.OutputPath) && string.IsNullOrWhiteSpace(invocation.Tool))
        {
            return WriteUsageError(T("`convert` requires `--output-format`, `--output`, or `--tool`."), invocation, version);
        }

        // The feature check gets the file category, or the tool's category, and a file count of 1.
        // Any violation stops the run with LicenseDenied before conversion.
        var featureViolations = FeatureAccessPolicy.EvaluateCliConversionAccess(
            ResolveCategory(input, invocation.Tool),
            invocation.OutputFormat,
            invocation.Tool,
            invocation.Parameters,
            1).ToList();
        if (featureViolations.Count > 0)
        {
            return WriteFeatureDenied(featureViolations, invocation, version, warnings);
        }

        // The output target is resolved once up front and the result is discarded. If that call
        // throws, the exception propagates to RunAsync's general catch and is reported as a usage
        // error before any conversion starts.
        ValidateOverwriteForSingle(invocation, input);

        var taskResult = await CliConversionRunner.ConvertAsync(
            input,
            invocation.OutputFormat,
            invocation.OutputPath,
            invocation.OutputDir,
            invocation.Tool,
            invocation.Parameters,
            BuildExecutionOptions(invocation),
            _cts.Token);

        // History is written only for successful conversions and never changes the outcome.
        TryWriteCliHistory(input, invocation.OutputFormat, invocation.Tool, taskResult);

        timer.Stop();
        var result = new CliResult
        {
            Command = "convert",
            Success = taskResult.Success,
            ExitCode = taskResult.Success ? (int)CliExitCode.Success : (int)(taskResult.SuggestedExitCode ?? InferExitCode(taskResult.Error)),
            Version = version,
            LicenseType = LicenseGuard.GetCurrentTier(),
            Warnings = warnings.Count > 0 ? warnings : null,
            Errors = taskResult.Success ? null : new List<string> { taskResult.Error! },
            Results = new List<CliTaskResult> { taskResult },
            TotalElapsedMs = timer.Elapsed.TotalMilliseconds
        };

        return WriteCommandResult(invocation, result);
    }

    /// <summary>
    /// A job file takes precedence over all other inputs. Otherwise exactly one of `--input` or
    /// `--input-dir` is required. A folder run also needs `--output-dir` and rejects `--output`,
    /// since one output path cannot hold many results.
    /// </summary>
    private static async Task<int> RunBatchAsync(
        CliInvocation invocation,
        string version,
        Stopwatch timer,
        List<string> warnings)
    {
        if (!string.IsNullOrWhiteSpace(invocation.JobFilePath))
        {
            return await RunJobFileAsync(invocation, version, timer, warnings);
        }

        if (invocation.Inputs.Count > 0 && !string.IsNullOrWhiteSpace(invocation.InputDirectory))
        {
            return WriteUsageError(T("`batch` accepts either `--input` or `--input-dir`, but not both."), invocation, version);
        }

        if (invocation.Inputs.Count == 0 && string.IsNullOrWhiteSpace(invocation.InputDirectory))
        {
            return WriteUsageError(T("`batch` requires `--input`, `--input-dir`, or `--job`."), invocation, version);
        }

        // The category filter is validated before any disk access, so an unsupported value fails
        // as a usage error even when the inputs exist.
        if (!WorkflowFileDiscovery.IsSupportedCategory(invocation.Category))
        {
            return WriteUsageError(T("Unsupported category: {0}", invocation.Category!), invocation, version);
        }

        if (!string.IsNullOrWhiteSpace(invocation.InputDirectory))
        {
            if (string.IsNullOrWhiteSpace(invocation.OutputDir))
            {
                return WriteUsageError(T("`batch` requires `--output-dir` when `--input-dir` is used."), invocation, version);
            }

            if (!string.IsNullOrWhiteSpace(invocation.OutputPath))
            {
                return WriteUsageError(T("`batch` does not support `--output` when `--input-dir` is used. Use `--output-dir`."), invocation, version);
            }
        }

        List<BatchInputWorkItem> inputItems;
        if (!string.IsNullOrWhiteSpace(invocation.InputDirectory))
        {
            if (!Directory.Exists(invocation.InputDirectory))
            {
                return WriteError(T("Input directory not found: {0}", invocation.InputDirectory!), CliExitCode.MissingInputToolOrModule, version, warnings, outputMode: invocation.OutputMode);
            }

            WorkflowFileDiscoveryResult discovery;
            try
            {
                // MaxFiles maps to the discovery limit, with unset meaning int.MaxValue.
                // Directories are excluded. Each path's tab is resolved the same way as elsewhere:
                // the router first, then the extension table.
                discovery = WorkflowFileDiscovery.Discover(new WorkflowFileDiscoveryRequest
                {
                    Path = invocation.InputDirectory!,
                    Recursive = invocation.Recursive,
                    IncludePatterns = invocation.IncludePatterns,
                    ExcludePatterns = invocation.ExcludePatterns,
                    Category = invocation.Category,
                    MaxResults = invocation.MaxFiles ?? int.MaxValue,
                    IncludeDirectories = false,
                    TabResolver = path =>
                        FileTypeRouter.GetTargetTab(path, string.Empty) ?? GuessTabFromExtension(Path.GetExtension(path))
                });
            }
            catch (Exception ex) when (ex is ArgumentException or DirectoryNotFoundException)
            {
                return WriteError(ex.Message, CliExitCode.UsageError, version, warnings, outputMode: invocation.OutputMode);
            }

            // Discovery warnings are merged without duplicates, compared case-insensitively
            // against warnings already collected.
            AddDistinctMessages(warnings, discovery.Warnings);

            // The truncation note appears only when the user set a limit and discovery reported it
            // had more matches. The count shown is the number of files actually kept.
            if (invocation.MaxFiles is > 0 && discovery.Truncated)
            {
                warnings.Add(T("Batch discovery limited to the first {0} matching file(s).", discovery.Items.Count));
            }

            if (discovery.Items.Count == 0)
            {
                return WriteError(T("No matching files found."), CliExitCode.MissingInputToolOrModule, version, warnings, outputMode: invocation.OutputMode);
            }

            // With preserve-structure on, each file's relative folder is mirrored under the output
            // directory. For example, base `out` and relative `trip/x.jpg` give `out/trip`, while
            // a top-level file goes straight to `out`.
            inputItems = discovery.Items
                .Select(item => new BatchInputWorkItem
                {
                    InputPath = item.Path,
                    OutputDir = ResolveBatchOutputDirectory(invocation.OutputDir, item.RelativePath, invocation.PreserveStructure)
                })
                .ToList();
        }
        else
        {
            // Every listed input is checked before any conversion runs. The first missing one
            // stops the whole batch with MissingInputToolOrModule.
            var missing = invocation.Inputs.FirstOrDefault(path => !File.Exists(path));
            if (missing is not null)
            {
                return WriteError(T("Input file not found: {0}", missing), CliExitCode.MissingInputToolOrModule, version, warnings, outputMode: invocation.OutputMode);
            }

            inputItems = invocation.Inputs
                .Select(path => new BatchInputWorkItem
                {
                    InputPath = Path.GetFullPath(path),
                    OutputDir = invocation.OutputDir
                })
                .ToList();
        }

        // Access is checked once for the whole batch, using the first item's category and the
        // total item count. A batch mixing categories is therefore judged by its first file.
        var featureViolations = FeatureAccessPolicy.EvaluateCliConversionAccess(
            ResolveCategory(inputItems[0].InputPath, invocation.Tool),
            invocation.OutputFormat,
            invocation.Tool,
            invocation.Parameters,
            inputItems.Count).ToList();
        if (featureViolations.Count > 0)
        {
            return WriteFeatureDenied(featureViolations, invocation, version, warnings);
        }

        var results = new List<CliTaskResult>();
        var aggregateErrors = new List<string>();
        var anyFailed = false;
        var exitCode = CliExitCode.Success;

        // Each item checks cancellation first, then validates its output target. A throw there
        // ends the whole batch through RunAsync's catch. The conversion itself runs with the
        // item's own output directory.
        foreach (var item in inputItems)
        {
            _cts.Token.ThrowIfCancellationRequested();
            ValidateOverwriteForSingle(invocation, item.InputPath, item.OutputDir);
            var taskResult = await CliConversionRunner.ConvertAsync(
                item.InputPath,
                invocation.OutputFormat,
                invocation.OutputPath,
                item.OutputDir,
                invocation.Tool,
                invocation.Parameters,
                BuildExecutionOptions(invocation),
                _cts.Token);

            results.Add(taskResult);
            TryWriteCliHistory(item.InputPath, invocation.OutputFormat, invocation.Tool, taskResult);

            if (!taskResult.Success)
            {
                anyFailed = true;
                aggregateErrors.Add(taskResult.Error!);
                // The reported exit code is that of the most recent failure. With `--on-error
                // continue`, a later failure overwrites an earlier one's code.
                exitCode = taskResult.SuggestedExitCode ?? InferExitCode(taskResult.Error);
                // Any strategy other than `continue` stops after the first failed item. Items
                // already converted stay converted and are included in Results.
                if (!invocation.ErrorStrategy.Equals("continue", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
        }

        timer.Stop();
        var results2 = new CliResult
        {
            Command = "batch",
            Success = !anyFailed,
            ExitCode = anyFailed ? (int)exitCode : (int)CliExitCode.Success,
            Version = version,
            LicenseType = LicenseGuard.GetCurrentTier(),
            Warnings = warnings.Count > 0 ? warnings : null,
            Errors = aggregateErrors.Count > 0 ? aggregateErrors : null,
            Results = results,
            TotalElapsedMs = timer.Elapsed.TotalMilliseconds
        };

        return WriteCommandResult(invocation, results2);
    }

    /// <summary>
    /// Returns the base directory unchanged when structure is not preserved, when no base is set,
    /// or when the file sits at the discovery root. For example, relative `a/b/c.png` under base
    /// `out` gives `out/a/b`.
    /// </summary>
    private static string? ResolveBatchOutputDirectory(string? baseOutputDir, string? relativePath, bool preserveStructure)
    {
        if (!preserveStructure || string.IsNullOrWhiteSpace(baseOutputDir))
        {
            return baseOutputDir;
        }

        var relativeDirectory = Path.GetDirectoryName(relativePath);
        if (string.IsNullOrWhiteSpace(relativeDirectory))
        {
            return baseOutputDir;
        }

        return Path.Combine(baseOutputDir, relativeDirectory);
    }

    /// <summary>
    /// Compares case-insensitively against what is already in the target and against earlier new
    /// values, and drops blanks. For example, target [`A`] with values [`a`,`B`,`B`,` `] only adds
    /// `B`. Either argument being null makes it a no-op.
    /// </summary>
    private static void AddDistinctMessages(List<string> target, IEnumerable<string> values)
    {
        if (target == null || values == null)
        {
            return;
        }

        var existing = new HashSet<string>(
            target.Where(value => !string.IsNullOrWhiteSpace(value)),
            StringComparer.OrdinalIgnoreCase);

        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value) && existing.Add(value))
            {
                target.Add(value);
            }
        }
    }

    /// <summary>
    /// Each task in the JSON job supplies its own input, output format, output path, output
    /// directory, tool and parameters. The execution options (quiet, progress, retry, repair,
    /// overwrite) still come from the command line. A command-line error strategy overrides the
    /// job's. Missing inputs and license denials are recorded as failed task results and obey the
    /// same continue-or-stop rule as conversion failures.
    /// </summary>
    private static async Task<int> RunJobFileAsync(
        CliInvocation invocation,
        string version,
        Stopwatch timer,
        List<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(invocation.JobFilePath) || !File.Exists(invocation.JobFilePath))
        {
            return WriteError(T("Job file not found: {0}", invocation.JobFilePath!), CliExitCode.MissingInputToolOrModule, version, warnings, outputMode: invocation.OutputMode);
        }

        CliJob? job;
        try
        {
            job = JsonConvert.DeserializeObject<CliJob>(await File.ReadAllTextAsync(invocation.JobFilePath, _cts.Token));
        }
        catch (Exception ex)
        {
            // Read and deserialise errors both end here as a usage error, and no task runs.
            return WriteError(T("Failed to parse job file: {0}", ex.Message), CliExitCode.UsageError, version, warnings, outputMode: invocation.OutputMode);
        }

        // A document containing only `null` deserialises to a null job and is treated the same as
        // an empty task list.
        if (job?.Tasks is null || job.Tasks.Length == 0)
        {
            return WriteError(T("Job file contains no tasks."), CliExitCode.UsageError, version, warnings, outputMode: invocation.OutputMode);
        }

        var results = new List<CliTaskResult>();
        var aggregateErrors = new List<string>();
        var anyFailed = false;
        var exitCode = CliExitCode.Success;
        var errorStrategy = string.IsNullOrWhiteSpace(invocation.ErrorStrategy) ? job.ErrorStrategy : invocation.ErrorStrategy;
        var batchCount = job.Tasks.Length;
        // Jobs with several tasks are checked once against the batch count, using the first task's
        // settings, before anything runs. Each task is then checked again individually with a
        // count of 1.
        if (batchCount > 1)
        {
            var firstTask = job.Tasks[0];
            var firstViolations = FeatureAccessPolicy.EvaluateCliConversionAccess(
                ResolveCategory(firstTask.Input, firstTask.Tool),
                firstTask.OutputFormat,
                firstTask.Tool,
                firstTask.Params ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase),
                batchCount).ToList();
            if (firstViolations.Count > 0)
            {
                return WriteFeatureDenied(firstViolations, invocation, version, warnings);
            }
        }

        foreach (var task in job.Tasks)
        {
            _cts.Token.ThrowIfCancellationRequested();

            // A task with a blank or missing input does not throw. It becomes a failed result with
            // its own exit code, so one bad entry does not stop a continue-mode job.
            if (string.IsNullOrWhiteSpace(task.Input) || !File.Exists(task.Input))
            {
                var missingInputError = T("Input file not found: {0}", task.Input);
                results.Add(new CliTaskResult
                {
                    Input = task.Input,
                    Success = false,
                    Error = missingInputError,
                    SuggestedExitCode = CliExitCode.MissingInputToolOrModule
                });
                aggregateErrors.Add(missingInputError);
                anyFailed = true;
                exitCode = CliExitCode.MissingInputToolOrModule;
                if (errorStrategy.Equals("continue", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                break;
            }

            var violations = FeatureAccessPolicy.EvaluateCliConversionAccess(
                ResolveCategory(task.Input, task.Tool),
                task.OutputFormat,
                task.Tool,
                task.Params ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase),
                1).ToList();
            if (violations.Count > 0)
            {
                // All violation reasons for the task are joined into one error string, one reason
                // per line.
                var licenseError = string.Join(Environment.NewLine, violations.Select(v => v.Reason));
                results.Add(new CliTaskResult
                {
                    Input = task.Input,
                    Success = false,
                    Error = licenseError,
                    SuggestedExitCode = CliExitCode.LicenseDenied
                });
                aggregateErrors.Add(licenseError);
                anyFailed = true;
                exitCode = CliExitCode.LicenseDenied;
                if (errorStrategy.Equals("continue", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                break;
            }

            var taskResult = await CliConversionRunner.ConvertAsync(
                task.Input,
                task.OutputFormat,
                task.OutputPath,
                task.OutputDir,
                task.Tool,
                task.Params ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase),
                BuildExecutionOptions(invocation),
                _cts.Token);

            results.Add(taskResult);
            TryWriteCliHistory(task.Input, task.OutputFormat, task.Tool, taskResult);
            if (!taskResult.Success)
            {
                anyFailed = true;
                aggregateErrors.Add(taskResult.Error!);
                exitCode = taskResult.SuggestedExitCode ?? InferExitCode(taskResult.Error);
                if (!errorStrategy.Equals("continue", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
        }

        timer.Stop();
        return WriteCommandResult(invocation, new CliResult
        {
            Command = "batch",
            Success = !anyFailed,
            ExitCode = anyFailed ? (int)exitCode : (int)CliExitCode.Success,
            Version = version,
            LicenseType = LicenseGuard.GetCurrentTier(),
            Warnings = warnings.Count > 0 ? warnings : null,
            Errors = aggregateErrors.Count > 0 ? aggregateErrors : null,
            Results = results,
            TotalElapsedMs = timer.Elapsed.TotalMilliseconds
        });
    }

    private static async Task<int> RunInspectAsync(CliInvocation invocation, string version, List<string> warnings)
    {
        // `--diagnose <path>` or a positional path is preferred, then the first `--input`. A
        // missing file is rejected before the mode is validated.
        var filePath = invocation.InspectPath ?? invocation.Inputs.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return WriteError(T("File not found: {0}", filePath ?? string.Empty), CliExitCode.MissingInputToolOrModule, version, warnings, outputMode: invocation.OutputMode);
        }

        // The mode is trimmed and lower-cased, and defaults to `basic`. Only `planning` adds the
        // list of supported operations.
        var inspectMode = string.IsNullOrWhiteSpace(invocation.InspectMode)
            ? "basic"
            : invocation.InspectMode.Trim().ToLowerInvariant();
        if (inspectMode is not ("basic" or "planning"))
        {
            return WriteUsageError(T("`inspect --mode` must be `basic` or `planning`."), invocation, version);
        }

        var info = new FileInfo(filePath);
        // The router decides the tab first. The extension table is consulted only when the router
        // returns null, and an unmatched extension yields the `unknown` category.
        var tabName = FileTypeRouter.GetTargetTab(filePath, string.Empty);
        if (tabName is null)
        {
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            tabName = GuessTabFromExtension(ext);
        }

        var category = TabToCategory(tabName);
        // Runs before the result is built, so a just-extracted bundled tool already shows as ready
        // in RelevantToolAvailability and the metadata probe below can use it.
        await EnsureInspectDependenciesAsync(category);

        var diagnose = new DiagnoseResult
        {
            FilePath = info.FullName,
            FileName = info.Name,
            FileExtension = info.Extension,
            FileSizeBytes = info.Length,
            LastWriteTimeUtc = info.LastWriteTimeUtc,
            FileCategory = category,
            DetectedTab = tabName ?? "Unknown",
            SupportedOutputFormats = GetOutputFormatsForCategory(category),
            RelevantToolAvailability = BuildRelevantToolAvailability(category),
            SupportedOperations = inspectMode == "planning"
                ? BuildSupportedOperations(category)
                : null
        };

        // Metadata is best-effort. A probe failure becomes a warning and inspect still reports
        // success with Metadata left null.
        if (category is "video" or "audio")
        {
            try
            {
                var metadata = await VideoProcessor.GetVideoMetadataAsync(filePath, _cts.Token);
                diagnose.Metadata = new Dictionary<string, object?>
                {
                    ["duration"] = metadata.Duration,
                    ["width"] = metadata.Width,
                    ["height"] = metadata.Height,
                    ["videoCodec"] = metadata.VideoCodec,
                    ["audioCodec"] = metadata.AudioCodec,
                    ["frameRate"] = metadata.FrameRate,
                    ["bitrate"] = metadata.Bitrate,
                    ["pixelFormat"] = metadata.PixelFormat,
                    ["isHDR"] = metadata.IsHDR
                };
            }
            catch (Exception ex)
            {
                warnings.Add(T("FFprobe metadata unavailable: {0}", ex.Message));
            }
        }
        else if (category == "image")
        {
            try
            {
                // Identify reads only the image header through ImageSharp, so width and height are
                // available without decoding pixels.
                var imageInfo = Image.Identify(filePath);
                if (imageInfo is not null)
                {
                    diagnose.Metadata = new Dictionary<string, object?>
                    {
                        ["width"] = imageInfo.Width,
                        ["height"] = imageInfo.Height
                    };
                }
            }
            catch (Exception ex)
            {
                warnings.Add(T("Image metadata unavailable: {0}", ex.Message));
            }
        }

        return WriteCommandResult(invocation, new CliResult
        {
            Command = "inspect",
            Success = true,
            ExitCode = (int)CliExitCode.Success,
            Version = version,
            LicenseType = LicenseGuard.GetCurrentTier(),
            Warnings = warnings.Count > 0 ? warnings : null,
            Data = diagnose
        });
    }

    /// <summary>
    /// Only video and audio inspection need a bundled tool, which is extracted on demand with the
    /// shared cancellation token. Other categories do nothing here.
    /// </summary>
    private static async Task EnsureInspectDependenciesAsync(string category)
    {
        switch (category)
        {
            case "video":
            case "audio":
                await ToolExtractionService.EnsureExtractedAsync(
                    ToolExtractionService.BundledTool.FFmpeg,
                    _cts.Token);
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Uses the license already loaded at start-up and validates again only when none is present. A
    /// failure becomes a warning, and the command still exits with Success. The guard's tier is not
    /// refreshed here, unlike activate and validate.
    /// </summary>
    private static async Task<int> RunLicenseStatusAsync(
        CliInvocation invocation,
        LicenseManager manager,
        string version,
        List<string> warnings)
    {
        var license = manager.CurrentLicense;
        if (license is null)
        {
            try
            {
                license = await manager.ValidateCurrentLicense();
            }
            catch (Exception ex)
            {
                warnings.Add(ex.Message);
            }
        }

        return WriteCommandResult(invocation, new CliResult
        {
            Command = "license status",
            Success = true,
            ExitCode = (int)CliExitCode.Success,
            Version = version,
            LicenseType = LicenseGuard.GetCurrentTier(),
            Warnings = warnings.Count > 0 ? warnings : null,
            Data = BuildLicenseStatus(license)
        });
    }

    private static async Task<int> RunLicenseActivateAsync(
        CliInvocation invocation,
        LicenseManager manager,
        string version,
        List<string> warnings)
    {
        // The key comes from `--key` or the positional token first. Only when both are absent is
        // the console read.
        var licenseKey = invocation.LicenseKey;
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            // With redirected input, no prompt is written and one line is read, so a script can
            // pipe the key in. Interactive use prompts and then ends the masked line with a
            // newline.
            if (Console.IsInputRedirected)
            {
                licenseKey = ReadSecretFromConsole();
            }
            else
            {
                CliConsole.WriteStdOut(T("Enter license key: "));
                licenseKey = ReadSecretFromConsole();
                CliConsole.WriteStdOutLine(string.Empty);
            }

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return WriteError(T("No license key was provided."), CliExitCode.LicenseCommandFailed, version, warnings, outputMode: invocation.OutputMode);
            }
        }

        // An exception from activation is not caught here. It reaches RunAsync's general catch and
        // is reported as a usage error rather than LicenseCommandFailed.
        var license = await manager.ActivateLicense(licenseKey);
        var refreshedTier = license?.LicenseType ?? "Free";
        // The guard is initialised again with the new tier so that LicenseType in this result, and
        // any later checks, reflect the activation.
        LicenseGuard.Initialize(() => refreshedTier);

        return WriteCommandResult(invocation, new CliResult
        {
            Command = "license activate",
            Success = license?.IsValid ?? false,
            ExitCode = license?.IsValid == true ? (int)CliExitCode.Success : (int)CliExitCode.LicenseCommandFailed,
            Version = version,
            LicenseType = LicenseGuard.GetCurrentTier(),
            Warnings = warnings.Count > 0 ? warnings : null,
            Errors = license?.IsValid == true || string.IsNullOrWhiteSpace(license?.ErrorMessage) ? null : new List<string> { license!.ErrorMessage! },
            Data = BuildLicenseStatus(license)
        });
    }

    private static async Task<int> RunLicenseValidateAsync(
        CliInvocation invocation,
        LicenseManager manager,
        string version,
        List<string> warnings)
    {
        // Unlike status, an exception here fails the command with LicenseCommandFailed.
        LicenseManager.LicenseInfo? license;
        try
        {
            license = await manager.ValidateCurrentLicense();
        }
        catch (Exception ex)
        {
            return WriteError(ex.Message, CliExitCode.LicenseCommandFailed, version, warnings, outputMode: invocation.OutputMode);
        }

        var refreshedTier = license?.LicenseType ?? "Free";
        LicenseGuard.Initialize(() => refreshedTier);

        return WriteCommandResult(invocation, new CliResult
        {
            Command = "license validate",
            Success = license?.IsValid ?? false,
            ExitCode = license?.IsValid == true ? (int)CliExitCode.Success : (int)CliExitCode.LicenseCommandFailed,
            Version = version,
            LicenseType = LicenseGuard.GetCurrentTier(),
            Warnings = warnings.Count > 0 ? warnings : null,
            Errors = license?.IsValid == true || string.IsNullOrWhiteSpace(license?.ErrorMessage) ? null : new List<string> { license!.ErrorMessage! },
            Data = BuildLicenseStatus(license)
        });
    }

    private static int WriteFormatsList(CliInvocation invocation, string version, List<string> warnings)
    {
        return WriteCommandResult(invocation, new CliResult
        {
            Command = "formats list",
            Success = true,
            ExitCode = (int)CliExitCode.Success,
            Version = version,
            LicenseType = LicenseGuard.GetCurrentTier(),
            Warnings = warnings.Count > 0 ? warnings : null,
            Data = GetFormatsPayload()
        });
    }

    private static int WriteModuleList(CliInvocation invocation, string version, List<string> warnings)
    {
        // Lists every value of the module enum, not only installed ones, sorted by category name
        // and then by module name.
        var modules = Enum.GetValues<ModuleManager.ModuleType>()
            .Select(BuildModuleStatus)
            .OrderBy(module => module.Category)
            .ThenBy(module => module.Name)
            .ToList();

        return WriteCommandResult(invocation, new CliResult
        {
            Command = "modules list",
            Success = true,
            ExitCode = (int)CliExitCode.Success,
            Version = version,
            LicenseType = LicenseGuard.GetCurrentTier(),
            Warnings = warnings.Count > 0 ? warnings : null,
            Data = new ModuleStatusResult()
            {
                Modules = modules
            }
        });
    }

    /// <summary>
    /// Each named module is handled independently, and a failure does not stop the loop. Unknown
    /// names fail. Installed modules are reported ready without work. Modules without a bundled
    /// archive fail and point to `modules install`. The rest are extracted. Any failure makes the
    /// whole command exit with ConversionFailed.
    /// </summary>
    private static async Task<int> RunModulesPrepareAsync(CliInvocation invocation, string version, List<string> warnings)
    {
        if (invocation.ModuleNames.Count == 0)
        {
            return WriteUsageError(T("`modules prepare` requires one or more module names."), invocation, version);
        }

        var results = new List<object>();
        var errors = new List<string>();
        var allSucceeded = true;

        foreach (var moduleName in invocation.ModuleNames)
        {
            var module = TryResolveModule(moduleName);
            if (module is null)
            {
                allSucceeded = false;
                var error = T("Unknown module: {0}", moduleName);
                errors.Add(error);
                results.Add(new
                {
                    id = moduleName,
                    name = moduleName,
                    ready = false,
                    error
                });
                continue;
            }

            var moduleStatus = BuildModuleStatus(module.Value);
            if (ModuleManager.IsModuleInstalled(module.Value))
            {
                results.Add(new
                {
                    id = moduleStatus.Id,
                    name = moduleStatus.Name,
                    ready = true,
                    installed = true,
                    bundled = moduleStatus.Bundled,
                    downloadable = moduleStatus.Downloadable,
                    availability = moduleStatus.Availability,
                    path = moduleStatus.Path
                });
                continue;
            }

            if (!HeadlessModuleExtractor.HasBundledArchive(module.Value))
            {
                allSucceeded = false;
                var error = T("{0} is not bundled with this build. Use `modules install` for downloadable modules.", moduleStatus.Name);
                errors.Add(error);
                results.Add(new
                {
                    id = moduleStatus.Id,
                    name = moduleStatus.Name,
                    ready = false,
                    bundled = false,
                    downloadable = moduleStatus.Downloadable,
                    availability = moduleStatus.Availability,
                    error
                });
                continue;
            }

            var success = await HeadlessModuleExtractor.TryExtractBundledModuleAsync(module.Value, _cts.Token);
            allSucceeded &= success;
            // The status is read again after extraction so that the reported availability and path
            // reflect the new state rather than the pre-extraction snapshot.
            moduleStatus = BuildModuleStatus(module.Value);
            var message = success
                ? null
                : T("Failed to prepare {0}.", moduleStatus.Name);

            if (!success)
            {
                errors.Add(message!);
            }

            results.Add(new
            {
                id = moduleStatus.Id,
                name = moduleStatus.Name,
                ready = success,
                installed = ModuleManager.IsModuleInstalled(module.Value),
                bundled = true,
                downloadable = moduleStatus.Downloadable,
                availability = moduleStatus.Availability,
                path = moduleStatus.Path,
                error = message
            });
        }

        return WriteCommandResult(invocation, new CliResult
        {
            Command = "modules prepare",
            Success = allSucceeded,
            ExitCode = allSucceeded ? (int)CliExitCode.Success : (int)CliExitCode.ConversionFailed,
            Version = version,
            LicenseType = LicenseGuard.GetCurrentTier(),
            Warnings = warnings.Count > 0 ? warnings : null,
            Errors = errors.Count > 0 ? errors : null,
            Data = results
        });
    }

    /// <summary>
    /// A null license is shown as an invalid, non-lifetime `Free` tier with no dates. The machine
    /// ID is always shortened before display.
    /// </summary>
    private static LicenseStatusResult BuildLicenseStatus(LicenseManager.LicenseInfo? license)
    {
        return new LicenseStatusResult
        {
            IsValid = license?.IsValid ?? false,
            Tier = license?.LicenseType ?? "Free",
            IsLifetime = license?.IsLifetime ?? false,
            ActivationDate = license?.ActivationDate,
            ExpirationDate = license?.ExpirationDate,
            MachineIdPreview = ShortenMachineId(license?.MachineId),
            LastValidatedUtc = license?.LastValidatedUtc,
            Error = license?.ErrorMessage
        };
    }

    /// <summary>
    /// Uses an item's output directory when one is given, otherwise the command-line
    /// `--output-dir`, and forwards everything to the target resolver.
    /// </summary>
    private static void ValidateOverwriteForSingle(
        CliInvocation invocation,
        string inputPath,
        string? outputDirOverride = null)
    {
        ValidateOverwriteForSingle(
            inputPath,
            invocation.OutputFormat,
            invocation.OutputPath,
            outputDirOverride ?? invocation.OutputDir,
            invocation.Tool,
            invocation.Overwrite);
    }

    private static void ValidateOverwriteForSingle(
        string inputPath,
        string? outputFormat,
        string? outputPath,
        string? outputDir,
        string? tool,
        bool overwrite)
    {
        // Called only for its side effect of checking the output target. Whether that check throws
        // depends on CliConversionRunner.
        CliConversionRunner.ResolveOutputTarget(
            inputPath,
            outputFormat,
            outputPath,
            outputDir,
            tool,
            overwrite);
    }

    private static int WriteFeatureDenied(
        IEnumerable<FeatureRequirement> violations,
        CliInvocation invocation,
        string version,
        List<string> warnings)
    {
        // Duplicate reasons are removed before joining, so a rule violated by several inputs is
        // shown once.
        var messages = violations.Select(v => v.Reason).Distinct().ToList();
        return WriteError(
            string.Join(Environment.NewLine, messages),
            CliExitCode.LicenseDenied,
            version,
            warnings,
            invocation.CommandText,
            invocation.OutputMode);
    }

    private static int WriteUsageError(string error, CliInvocation invocation, string version)
    {
        // Appends the help for the current command, so a usage mistake is followed by the correct
        // syntax. The text goes into the single error entry in JSON mode as well.
        return WriteError(error + Environment.NewLine + Environment.NewLine + BuildHelpText(invocation.CommandText), CliExitCode.UsageError, version, null, invocation.CommandText, invocation.OutputMode);
    }

    /// <summary>
    /// In JSON mode, the whole payload, including warnings, goes to stdout as one document. In text
    /// mode, each warning and then the error go to stderr, so stdout stays empty on failure.
    /// </summary>
    private static int WriteError(
        string error,
        CliExitCode exitCode,
        string version,
        List<string>? warnings = null,
        string? command = null,
        CliOutputMode outputMode = CliOutputMode.Human)
    {
        var payload = new CliResult
        {
            Command = command,
            Success = false,
            ExitCode = (int)exitCode,
            Version = version,
            LicenseType = LicenseGuard.GetCurrentTier(),
            Warnings = warnings is { Count: > 0 } ? warnings : null,
            Errors = new List<string> { error }
        };

        if (outputMode == CliOutputMode.Json)
        {
            CliConsole.WriteStdOutLine(JsonConvert.SerializeObject(payload, Formatting.Indented));
            return (int)exitCode;
        }

        if (warnings is not null)
        {
            foreach (var warning in warnings)
            {
                CliConsole.WriteStdErrLine(T("Warning: {0}", warning));
            }
        }

        CliConsole.WriteStdErrLine(error);
        return (int)exitCode;
    }

    /// <summary>
    /// JSON mode serialises the full result to stdout. In text mode, a failed result with errors
    /// prints only those errors to stderr and skips WriteHumanResult. A `--on-error continue` batch
    /// with failures therefore does not list its successful items in text. Either way, the return
    /// value is the result's own exit code.
    /// </summary>
    private static int WriteCommandResult(CliInvocation invocation, CliResult result)
    {
        if (invocation.OutputMode == CliOutputMode.Json)
        {
            CliConsole.WriteStdOutLine(JsonConvert.SerializeObject(result, Formatting.Indented));
            return result.ExitCode;
        }

        if (result.Warnings is not null)
        {
            foreach (var warning in result.Warnings)
            {
                CliConsole.WriteStdErrLine(T("Warning: {0}", warning));
            }
        }

        if (!result.Success && result.Errors is not null)
        {
            foreach (var error in result.Errors)
            {
                CliConsole.WriteStdErrLine(error);
            }

            return result.ExitCode;
        }

        WriteHumanResult(result);
        return result.ExitCode;
    }

    /// <summary>
    /// Text rendering is chosen by the command string stored in the result, not by the parsed
    /// command kind. Any command string without a case prints its Data as indented JSON.
    /// </summary>
    private static void WriteHumanResult(CliResult result)
    {
        switch (result.Command)
        {
            case "convert":
            case "batch":
                foreach (var taskResult in result.Results ?? Enumerable.Empty<CliTaskResult>())
                {
                    if (taskResult.Success)
                    {
                        WriteText(string.IsNullOrWhiteSpace(taskResult.Output)
                            ? T("Succeeded: {0}", taskResult.Input)
                            : T("Converted: {0} -> {1}", taskResult.Input, taskResult.Output));

                        // The disposition line appears only for the three recognised values.
                        // Anything else maps to null and is skipped.
                        var dispositionText = DescribeOutputDisposition(taskResult.OutputDisposition);
                        if (!string.IsNullOrWhiteSpace(dispositionText))
                        {
                            WriteText(T("Output status") + ": " + dispositionText);
                        }

                        // Shown when the runner wrote somewhere other than requested, for example
                        // after an auto-rename. Paths are compared case-insensitively.
                        if (!string.IsNullOrWhiteSpace(taskResult.RequestedOutput)
                            && !string.IsNullOrWhiteSpace(taskResult.Output)
                            && !string.Equals(taskResult.RequestedOutput, taskResult.Output, StringComparison.OrdinalIgnoreCase))
                        {
                            WriteText(T("Requested output") + ": " + taskResult.RequestedOutput);
                        }

                        if (!string.IsNullOrWhiteSpace(taskResult.Output) && taskResult.OutputSizeBytes > 0)
                        {
                            WriteText($"{T("Output size")}: {FormatFileSize(taskResult.OutputSizeBytes)} ({taskResult.OutputSizeBytes:N0} {T("bytes")})");
                        }

                        // The summary is built in layers. First the attempt counts. Then the
                        // strategy, unless it is `original`. Then one suffix, where repaired input
                        // wins over tool recovery and tool recovery wins over fallback. For
                        // example, attempts 2/3 with strategy `remux` and a repaired input read
                        // `attempts 2/3, strategy `remux`, repaired input`.
                        if (taskResult.Retry?.UsedRetryFlow == true)
                        {
                            var retrySummary = T("Retry summary: attempts {0}/{1}", taskResult.Retry.AttemptsTried, taskResult.Retry.AttemptsTotal);
                            if (!string.IsNullOrWhiteSpace(taskResult.Retry.SuccessfulStrategy)
                                && !string.Equals(taskResult.Retry.SuccessfulStrategy, "original", StringComparison.OrdinalIgnoreCase))
                            {
                                retrySummary = T("Retry summary: attempts {0}/{1}, strategy `{2}`", taskResult.Retry.AttemptsTried, taskResult.Retry.AttemptsTotal, taskResult.Retry.SuccessfulStrategy!);
                            }

                            if (taskResult.Retry.InputWasRepaired)
                            {
                                retrySummary = T("{0}, repaired input", retrySummary);
                            }
                            else if (taskResult.Retry.ToolRecovered)
                            {
                                retrySummary = T("{0}, recovered tool", retrySummary);
                            }
                            else if (taskResult.Retry.UsedFallback)
                            {
                                retrySummary = T("{0}, fallback used", retrySummary);
                            }

                            WriteText(retrySummary);

                            var outcomeText = DescribeRetryOutcome(taskResult.Retry);
                            if (!string.IsNullOrWhiteSpace(outcomeText))
                            {
                                WriteText(outcomeText);
                            }

                            if (!string.IsNullOrWhiteSpace(taskResult.Retry.FallbackReason))
                            {
                                WriteText(T("Fallback reason") + ": " + taskResult.Retry.FallbackReason);
                            }
                        }
                    }
                    else
                    {
                        CliConsole.WriteStdErrLine(T("Failed: {0}", taskResult.Input));
                        if (!string.IsNullOrWhiteSpace(taskResult.Error))
                        {
                            CliConsole.WriteStdErrLine(taskResult.Error!);
                        }
                    }
                }
                break;

            case "inspect":
                if (result.Data is DiagnoseResult diagnose)
                {
                    WriteText(T("File") + ": " + diagnose.FilePath);
                    WriteText(T("File name") + ": " + diagnose.FileName);
                    if (!string.IsNullOrWhiteSpace(diagnose.FileExtension))
                    {
                        WriteText(T("Extension") + ": " + diagnose.FileExtension);
                    }

                    // Dimensions are printed here only when both width and height exist, which is
                    // why WriteInspectMetadata does not print them.
                    if (diagnose.Metadata is not null &&
                        diagnose.Metadata.TryGetValue("width", out var diagWidth) &&
                        diagnose.Metadata.TryGetValue("height", out var diagHeight))
                    {
                        WriteText($"{T("Dimensions")}: {diagWidth} x {diagHeight}");
                    }

                    WriteText($"{T("File size")}: {FormatFileSize(diagnose.FileSizeBytes)} ({diagnose.FileSizeBytes:N0} {T("bytes")})");
                    WriteText(T("Category") + ": " + CliLocalization.TranslateAdvancedCategory(diagnose.FileCategory));
                    WriteText(T("Detected tab") + ": " + diagnose.DetectedTab);
                    // The timestamp is stored in UTC and shown in local time with the current
                    // culture's short general date-time pattern.
                    WriteText(T("Last modified") + ": " + diagnose.LastWriteTimeUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
                    WriteText(T("Supported output formats") + ": " + string.Join(", ", diagnose.SupportedOutputFormats ?? Array.Empty<string>()));
                    if (diagnose.SupportedOperations is { Count: > 0 })
                    {
                        WriteText(T("Supported operations") + ": " + string.Join(", ", diagnose.SupportedOperations.Select(operation => operation.Id)));
                    }
                    WriteInspectMetadata(diagnose.Metadata);
                }
                break;

            case "license status":
            case "license activate":
            case "license validate":
                if (result.Data is LicenseStatusResult status)
                {
                    WriteText(T("Tier") + ": " + CliLocalization.TranslateTierName(status.Tier));
                    WriteText(T("Valid") + ": " + CliLocalization.TranslateBoolean(status.IsValid));
                    WriteText(T("Lifetime") + ": " + CliLocalization.TranslateBoolean(status.IsLifetime));
                    if (status.ActivationDate.HasValue)
                    {
                        WriteText(T("Activated") + ": " + status.ActivationDate.Value.ToString("d", CultureInfo.CurrentCulture));
                    }

                    // The expiry date is hidden for lifetime licenses even when one is stored.
                    if (status.ExpirationDate.HasValue && !status.IsLifetime)
                    {
                        WriteText(T("Expires") + ": " + status.ExpirationDate.Value.ToString("d", CultureInfo.CurrentCulture));
                    }

                    if (!string.IsNullOrWhiteSpace(status.MachineIdPreview))
                    {
                        WriteText(T("Machine ID") + ": " + status.MachineIdPreview);
                    }

                    if (!string.IsNullOrWhiteSpace(status.Error))
                    {
                        CliConsole.WriteStdErrLine(status.Error!);
                    }
                }
                break;

            case "formats list":
                // The payload is converted to a JSON object so each category property can be read
                // generically. Categories are printed in the order their properties come out, and
                // missing input or output arrays are skipped.
                var formats = Newtonsoft.Json.Linq.JObject.FromObject(result.Data ?? new { });
                foreach (var categoryProperty in formats.Properties())
                {
                    WriteText(CliLocalization.TranslateAdvancedCategory(categoryProperty.Name) + ":");
                    if (categoryProperty.Value["input"] is Newtonsoft.Json.Linq.JArray input)
                    {
                        WriteText("  " + T("Input") + ": " + string.Join(", ", input.Select(v => (string)v!)));
                    }

                    if (categoryProperty.Value["output"] is Newtonsoft.Json.Linq.JArray output)
                    {
                        WriteText("  " + T("Output") + ": " + string.Join(", ", output.Select(v => (string)v!)));
                    }
                }
                break;

            case "modules list":
                foreach (var module in (result.Data as ModuleStatusResult)?.Modules ?? new List<ModuleStatus>())
                {
                    // Each module prints as one line with a translated category and yes/no values.
                    // The install path is printed on a second line only when known.
                    WriteText($"{module.Name} [{T(module.Category)}] - {T("Installed").ToLower(CultureInfo.CurrentCulture)}: {CliLocalization.TranslateBoolean(module.Installed)}, {T("Bundled").ToLower(CultureInfo.CurrentCulture)}: {CliLocalization.TranslateBoolean(module.Bundled)}");
                    if (!string.IsNullOrWhiteSpace(module.Path))
                    {
                        WriteText("  " + T("Path") + ": " + module.Path);
                    }
                }
                break;

            case "modules prepare":
                // Module preparation results are anonymous objects with differing fields, so they
                // are printed as JSON even in text mode. Module install falls to the default
                // branch and is printed the same way.
                WriteText(JsonConvert.SerializeObject(result.Data, Formatting.Indented));
                break;

            case "tools identify":
            case "tools metadata":
            case "tools rename":
            case "tools hash":
            case "tools qr":
                WriteToolResult(result);
                break;

            default:
                if (result.Data is not null)
                {
                    WriteText(JsonConvert.SerializeObject(result.Data, Formatting.Indented));
                }
                break;
        }
    }

    /// <summary>
    /// The data is converted to a JSON object and read by camelCase keys. The Text helper returns
    /// null for a missing key, which concatenates as empty, so absent fields print as blanks rather
    /// than throwing.
    /// </summary>
    private static void WriteToolResult(CliResult result)
    {
        if (result.Data is null)
        {
            return;
        }

        var data = Newtonsoft.Json.Linq.JObject.FromObject(result.Data);
        string? Text(string key) => data[key]?.ToString();

        switch (result.Command)
        {
            case "tools identify":
                {
                    WriteText(T("File") + ": " + Text("fileName"));
                    WriteText(T("Detected") + ": " + Text("detectedFormat")
                        + (string.IsNullOrWhiteSpace(Text("mimeType")) ? "" : " (" + Text("mimeType") + ")"));
                    WriteText(T("Size") + ": " + Text("size"));
                    // This value is tri-state. Only a real JSON boolean counts as a match or
                    // mismatch. A missing or null value means no extension mapping was known.
                    var extMatches = data["extensionMatches"]?.Type == JTokenType.Boolean
                        ? data["extensionMatches"]!.Value<bool>()
                        : (bool?)null;
                    var matchText = extMatches switch
                    {
                        true => T("matches content"),
                        false => T("DOES NOT match content"),
                        null => T("no extension mapping"),
                    };
                    WriteText($"{T("Extension")}: {Text("extension")} - {matchText}");
                    if (data["isText"]?.Value<bool>() == true)
                    {
                        WriteText(T("Encoding") + ": " + Text("textEncoding"));
                    }
                    WriteText($"{T("Entropy")}: {Text("entropy")} ({Text("entropyNote")})");
                }
                break;

            case "tools metadata":
                {
                    WriteText($"{T("File")}: {Text("file")} [{Text("fileType")}]");
                    WriteText(T("{0} entries, {1} strippable, {2} privacy-sensitive",
                        Text("entryCount"), Text("strippableCount"), Text("sensitiveCount")));
                    if (data["entries"] is Newtonsoft.Json.Linq.JArray entries)
                    {
                        // Metadata entries are grouped by category, with `Other` when the category
                        // is absent. Groups appear in the order their first entry occurs. Names
                        // are padded to 24 characters but not truncated, and sensitive entries are
                        // marked `(!)`.
                        foreach (var group in entries.GroupBy(e => e["category"]?.ToString() ?? "Other"))
                        {
                            WriteText(string.Empty);
                            WriteText(group.Key + ":");
                            foreach (var entry in group)
                            {
                                var marker = entry["sensitive"]?.Value<bool>() == true ? " (!)" : string.Empty;
                                var name = (entry["name"]?.ToString() ?? string.Empty).PadRight(24);
                                WriteText($"  {name}{entry["value"]}{marker}");
                            }
                        }
                    }
                    if (data["stripped"]?.Value<bool>() == true)
                    {
                        WriteText(string.Empty);
                        WriteText(T("Stripped to") + ": " + Text("output"));
                        WriteText(T("Strippable entries: {0} -> {1}", Text("strippableCount"), Text("strippableCountAfter")));
                    }
                }
                break;

            case "tools hash":
                {
                    WriteText(T("Source") + ": " + Text("source"));
                    if (data["hashes"] is Newtonsoft.Json.Linq.JObject hashes)
                    {
                        foreach (var hash in hashes.Properties())
                        {
                            // Algorithm names are padded to 10 characters so that the checksums
                            // line up.
                            WriteText($"  {hash.Name.PadRight(10)}{hash.Value}");
                        }
                    }
                    if (data["verify"] is Newtonsoft.Json.Linq.JObject verify)
                    {
                        var matched = verify["matched"]?.Value<bool>() == true;
                        WriteText(string.Empty);
                        WriteText(matched
                            ? $"{T("Verify: MATCH")} ({verify["algorithm"]})"
                            : T("Verify: NO MATCH against any computed checksum."));
                    }
                }
                break;

            case "tools rename":
                {
                    WriteText(T("{0} files, {1} conflicts", Text("fileCount"), Text("conflictCount")));
                    if (data["items"] is Newtonsoft.Json.Linq.JArray items)
                    {
                        foreach (var item in items)
                        {
                            // Rows that would collide with another name are marked `!`. Original
                            // names are padded to 38 characters for alignment.
                            var marker = item["conflict"]?.Value<bool>() == true ? "!" : " ";
                            var original = (item["original"]?.ToString() ?? string.Empty).PadRight(38);
                            WriteText($" {marker} {original} ->  {item["new"]}");
                        }
                    }
                    WriteText(string.Empty);
                    // Applied renames report a count. A preview prints the runner's note instead.
                    if (data["applied"]?.Value<bool>() == true)
                    {
                        WriteText(T("Renamed {0} files.", Text("renamedCount")));
                    }
                    else
                    {
                        WriteText(Text("note"));
                    }
                }
                break;

            case "tools qr":
                {
                    WriteText(T("Format") + ": " + Text("format"));
                    WriteText(T("Content") + ": " + Text("content"));
                    WriteText(T("Output") + ": " + Text("output"));
                    WriteText($"{T("Image")}: {Text("width")} x {Text("height")}, "
                        + FormatFileSize(data["sizeBytes"]?.Value<long>() ?? 0));
                }
                break;
        }
    }

    /// <summary>
    /// Prints the known keys in a fixed order and skips absent, null or blank values. The HDR value
    /// is converted to a boolean with the invariant culture before translation.
    /// </summary>
    private static void WriteInspectMetadata(Dictionary<string, object?>? metadata)
    {
        if (metadata is null || metadata.Count == 0)
        {
            return;
        }

        if (metadata.TryGetValue("duration", out var duration) && duration is not null)
        {
            WriteText($"{T("Duration")}: {duration}");
        }

        if (metadata.TryGetValue("videoCodec", out var videoCodec) && !string.IsNullOrWhiteSpace(videoCodec?.ToString()))
        {
            WriteText($"{T("Video codec")}: {videoCodec}");
        }

        if (metadata.TryGetValue("audioCodec", out var audioCodec) && !string.IsNullOrWhiteSpace(audioCodec?.ToString()))
        {
            WriteText($"{T("Audio codec")}: {audioCodec}");
        }

        if (metadata.TryGetValue("frameRate", out var frameRate) && frameRate is not null)
        {
            WriteText($"{T("Frame rate")}: {frameRate}");
        }

        if (metadata.TryGetValue("bitrate", out var bitrate) && bitrate is not null)
        {
            WriteText($"{T("Bitrate")}: {bitrate}");
        }

        if (metadata.TryGetValue("pixelFormat", out var pixelFormat) && !string.IsNullOrWhiteSpace(pixelFormat?.ToString()))
        {
            WriteText($"{T("Pixel format")}: {pixelFormat}");
        }

        if (metadata.TryGetValue("isHDR", out var isHdr) && isHdr is not null)
        {
            WriteText(T("HDR") + ": " + CliLocalization.TranslateBoolean(Convert.ToBoolean(isHdr, CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Matches case-insensitively. A null or unrecognised disposition yields null so the caller
    /// prints nothing.
    /// </summary>
    private static string? DescribeOutputDisposition(string? disposition)
    {
        return disposition?.ToLowerInvariant() switch
        {
            "new" => T("new file"),
            "renamed" => T("auto-renamed"),
            "overwritten" => T("overwritten"),
            _ => null
        };
    }

    private static string? DescribeRetryOutcome(CliRetryInfo? retry)
    {
        if (retry is null || string.IsNullOrWhiteSpace(retry.OutcomeKind))
        {
            return null;
        }

        // The outcome kinds are matched case-sensitively. An unrecognised kind is shown verbatim
        // in the generic message.
        var baseText = retry.OutcomeKind switch
        {
            "Exact" => T("Retry outcome: exact target"),
            "Bridge" => T("Retry outcome: bridge conversion"),
            "Repaired" => T("Retry outcome: repaired/salvaged"),
            "ClosestValid" => T("Retry outcome: closest valid fallback"),
            _ => T("Retry outcome: {0}", retry.OutcomeKind)
        };

        // The target extensions are added only when both are present and differ
        // case-insensitively. For example, a requested `webm` emitted as `mp4` reads `(webm
        // requested, emitted mp4)`.
        if (!string.IsNullOrWhiteSpace(retry.RequestedTargetExtension)
            && !string.IsNullOrWhiteSpace(retry.ResolvedTargetExtension)
            && !string.Equals(retry.RequestedTargetExtension, retry.ResolvedTargetExtension, StringComparison.OrdinalIgnoreCase))
        {
            baseText = T("{0} ({1} requested, emitted {2})", baseText, retry.RequestedTargetExtension, retry.ResolvedTargetExtension);
        }

        return baseText;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is TB. Bytes show no decimals, and
    /// larger units show one, with separators from the current culture. For example, 512 gives `512
    /// B`, 1536 gives `1.5 KB` and 5368709120 gives `5.0 GB`. Negative values stay in bytes.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        var suffixes = new[] { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        var index = 0;

        while (size >= 1024 && index < suffixes.Length - 1)
        {
            size /= 1024;
            index++;
        }

        return index == 0
            ? $"{size:N0} {suffixes[index]}"
            : $"{size:N1} {suffixes[index]}";
    }

    /// <summary>
    /// Lists the tools whose availability equals the installed argument, sorted case-insensitively.
    /// Returns `None` when no tool matches and `Unknown` when there is no availability data.
    /// </summary>
    private static string FormatToolList(Dictionary<string, bool>? toolAvailability, bool installed)
    {
        if (toolAvailability is null || toolAvailability.Count == 0)
        {
            return T("Unknown");
        }

        var tools = toolAvailability
            .Where(kvp => kvp.Value == installed)
            .Select(kvp => kvp.Key)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return tools.Length == 0 ? T("None") : string.Join(", ", tools);
    }

    /// <summary>
    /// Every tool is probed regardless of category, and then only the names relevant to the
    /// category are kept. An unknown category returns an empty map after all probes have run.
    /// </summary>
    private static Dictionary<string, bool> GetRelevantToolAvailability(string category)
    {
        var allTools = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            ["ffmpeg"] = !string.IsNullOrEmpty(VideoProcessor.FindFFmpegPath()),
            ["ffprobe"] = !string.IsNullOrEmpty(VideoProcessor.FindFFprobePath()),
            ["libreoffice"] = LibreOfficeUtility.IsLibreOfficeInstalled(),
            ["inkscape"] = InkscapeUtility.IsInkscapeInstalled(),
            ["potrace"] = PotraceUtility.IsPotraceInstalled(),
            ["calibre"] = EbookConverterUtility.IsEbookConverterInstalled(),
            ["upscaler"] = UpscalerUtility.IsUpscalerInstalled(),
            ["rembg"] = RemoveBackgroundUtility.IsRemoveBackgroundInstalled(),
            ["demucs"] = DemucsUtility.IsDemucsInstalled(),
            ["rife"] = RifeProcessor.IsRifeAvailable()
        };

        var relevant = category switch
        {
            "video" => new[] { "ffmpeg", "ffprobe", "rife" },
            "audio" => new[] { "ffmpeg", "ffprobe", "demucs" },
            "image" => new[] { "ffmpeg", "ffprobe", "inkscape", "potrace", "upscaler", "rembg" },
            "document" => new[] { "libreoffice" },
            "ebook" => new[] { "calibre" },
            "subtitle" => new[] { "ffmpeg", "ffprobe" },
            _ => Array.Empty<string>()
        };

        return relevant.ToDictionary(
            name => name,
            name => allTools[name],
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Topics are resolved in order: overview (blank, `overview`, `general`), guide (`guide`,
    /// `help`), full (`all`, `full`), the combined license and module helps, a catalog topic, then
    /// a registered command. Anything left over shows the overview. Matching is done after trimming
    /// and lower-casing.
    /// </summary>
    private static string BuildHelpText(string? topic)
    {
        topic = topic?.Trim()?.ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(topic) || topic == "overview" || topic == "general")
        {
            return BuildOverviewHelp();
        }

        if (topic == "guide" || topic == "help")
        {
            return BuildGuideHelp();
        }

        if (topic == "all" || topic == "full")
        {
            return BuildFullHelp();
        }

        if (topic == "license")
        {
            return BuildCommandHelp("license status")
                + Environment.NewLine + Environment.NewLine
                + BuildCommandHelp("license activate")
                + Environment.NewLine + Environment.NewLine
                + BuildCommandHelp("license validate");
        }

        if (topic == "modules")
        {
            return BuildCommandHelp("modules list")
                + Environment.NewLine + Environment.NewLine
                + BuildCommandHelp("modules prepare");
        }

        if (CliOptionCatalog.TryGetTopic(topic, out _))
        {
            return BuildCategoryHelp(topic);
        }

        // Removing `--` lets a flag-style topic such as `--batch` find the `batch` command.
        var command = CliCommandRegistry.FindCommand(topic.Replace("--", string.Empty));
        return command is not null
            ? BuildCommandHelp(command.Path)
            : BuildOverviewHelp();
    }

    private static string BuildOverviewHelp()
    {
        var builder = new StringBuilder();
        var commandName = GetPreferredCliCommandPrefix();

        AppendHelpBanner(builder);
        builder.AppendLine();
        builder.AppendLine(T("Syntax:"));
        builder.AppendLine($"  {commandName} <command> [options]");
        builder.AppendLine();
        builder.AppendLine(T("Commands:"));
        foreach (var command in CliCommandRegistry.GetCommands())
        {
            // The command path is left-aligned in an 18-character column. Longer paths push the
            // summary right instead of being cut.
            builder.AppendLine($"  {command.Path,-18} {command.Summary}");
        }

        builder.AppendLine();
        builder.AppendLine(T("Quick start:"));
        builder.AppendLine($"  {commandName} help");
        builder.AppendLine($"  {commandName} help image");
        builder.AppendLine($"  {commandName} convert --input \"C:\\Media\\photo.png\" --output-format jpg --compress 82");
        builder.AppendLine($"  {commandName} inspect --input \"C:\\Docs\\report.pdf\"");

        return builder.ToString().TrimEnd();
    }

    private static string BuildGuideHelp()
    {
        var builder = new StringBuilder();
        var commandName = GetPreferredCliCommandPrefix();

        AppendHelpBanner(builder);
        builder.AppendLine();
        builder.AppendLine(T("Overview:"));
        builder.AppendLine($"  {commandName} <command> [options]");
        builder.AppendLine();
        builder.AppendLine(T("Commands:"));
        foreach (var command in CliCommandRegistry.GetCommands())
        {
            builder.AppendLine($"  {command.Path,-18} {command.Summary}");
        }

        builder.AppendLine();
        builder.AppendLine(T("Global options:"));
        foreach (var option in CliCommandRegistry.GetGlobalOptions())
        {
            var flagName = CliCommandRegistry.ToFlagName(option.CanonicalName);
            var valueHint = string.IsNullOrWhiteSpace(option.ValueHint) ? string.Empty : $" {option.ValueHint}";
            // Flag and value hint are padded together to 24 characters, for example `--lang
            // <code>` followed by the description.
            builder.AppendLine($"  {flagName + valueHint,-24} {option.Description}");
        }

        builder.AppendLine();
        builder.AppendLine(T("Format-specific help topics:"));
        foreach (var topic in CliOptionCatalog.GetTopics())
        {
            builder.AppendLine($"  {topic.Key,-12} {topic.Summary}");
        }

        builder.AppendLine();
        builder.AppendLine(T("Notes:"));
        builder.AppendLine("  " + T("Use `help <topic>` for details, for example: `help video`, `help image`, or `help document`."));
        builder.AppendLine("  " + T("Most UI-backed conversion options are accepted as named flags using kebab-case, for example `--preserve-metadata`, `--pdf-linearize`, or `--vector-dpi`."));
        builder.AppendLine("  " + T("For destination handling in the CLI, prefer `--output`, `--output-dir`, and `--overwrite`."));

        builder.AppendLine();
        builder.AppendLine(T("Examples:"));
        builder.AppendLine($"  {commandName} convert --input \"C:\\Media\\photo.png\" --output-format jpg --compress 85");
        builder.AppendLine($"  {commandName} convert --input \"C:\\Media\\clip.mov\" --output-format mp4 --video-codec h264 --resolution fullhd");
        builder.AppendLine($"  {commandName} convert --input \"C:\\Docs\\scan.pdf\" --output-format docx --use-ocr true --ocr-language-group english");
        builder.AppendLine($"  {commandName} help convert");
        builder.AppendLine($"  {commandName} help archive");

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Concatenates the guide, each command's help and each catalog topic's help, then the legacy
    /// notes. Each section repeats its banner. This is the text that --save-help writes.
    /// </summary>
    private static string BuildFullHelp()
    {
        var builder = new StringBuilder();
        builder.AppendLine(BuildGuideHelp());
        builder.AppendLine();

        foreach (var command in CliCommandRegistry.GetCommands())
        {
            builder.AppendLine();
            builder.AppendLine(BuildCommandHelp(command.Path));
        }

        foreach (var topic in CliOptionCatalog.GetTopics())
        {
            builder.AppendLine();
            builder.AppendLine(BuildCategoryHelp(topic.Key));
        }

        builder.AppendLine();
        builder.AppendLine(T("Legacy compatibility:"));
        builder.AppendLine("  " + T("--dev-cli, --job, --diagnose, --list-formats, --list-modules, --save-help, and --params remain supported."));
        builder.AppendLine("  " + T("Any legacy JSON option can also be passed as a named flag using kebab-case or camelCase."));
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// An unknown path falls back to the overview. Extra sections are added by path: conversion
    /// options for convert and batch, discovery options for batch, inspect options, tool options
    /// for every `tools ` path, and known module names for module preparation and installation.
    /// Registered examples come last.
    /// </summary>
    private static string BuildCommandHelp(string commandPath)
    {
        var command = CliCommandRegistry.FindCommand(commandPath);
        if (command is null)
        {
            return BuildOverviewHelp();
        }

        var builder = new StringBuilder();
        AppendHelpBanner(builder);
        builder.AppendLine();
        builder.AppendLine(command.Path);
        builder.AppendLine(command.Summary);
        builder.AppendLine();
        builder.AppendLine(T("Usage:"));
        builder.AppendLine($"  {command.Usage}");

        if (command.Path is "convert" or "batch")
        {
            builder.AppendLine();
            builder.AppendLine(T("Common conversion options:"));
            AppendOptionList(builder, CliCommandRegistry.GetCommonConversionOptions(), width: 26);
            builder.AppendLine();
            builder.AppendLine(T("Category topics:"));
            foreach (var topic in CliOptionCatalog.GetTopics())
            {
                builder.AppendLine($"  help {topic.Key,-8} {topic.Summary}");
            }

            builder.AppendLine();
            builder.AppendLine(T("Popular examples:"));
            builder.AppendLine("  Selmelia-CLI.exe convert --input \"photo.png\" --output-format webp --compress 82");
            builder.AppendLine("  Selmelia-CLI.exe convert --input \"clip.mov\" --output-format mp4 --resolution fullhd --video-codec h264");
            builder.AppendLine("  Selmelia-CLI.exe convert --input \"scan.pdf\" --output-format docx --use-ocr true --ocr-language-group english");
        }


        if (command.Path == "batch")
        {
            builder.AppendLine();
            builder.AppendLine(T("Folder discovery options:"));
            AppendOptionList(builder, CliCommandRegistry.GetBatchDiscoveryOptions(), width: 30);
            builder.AppendLine();
            builder.AppendLine(T("Batch tips:"));
            builder.AppendLine("  " + T("Repeat `--input` to apply one option set to multiple files."));
            builder.AppendLine("  " + T("Use `--input-dir` with `--output-dir` to process a folder with optional filters."));
            builder.AppendLine("  " + T("Discovered folders are preserved under the output directory unless `--preserve-structure false` is set."));
            builder.AppendLine("  " + T("Use `--on-error continue` to keep processing after failures."));
            builder.AppendLine("  " + T("Use `--job <path>` to run a legacy JSON job file."));
        }

        if (command.Path == "inspect")
        {
            builder.AppendLine();
            builder.AppendLine(T("Inspect options:"));
            AppendOptionList(builder, CliCommandRegistry.GetInspectOptions(), width: 30);
        }

        if (command.Path.StartsWith("tools ", StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine();
            builder.AppendLine(T("Tool options:"));
            AppendOptionList(builder, CliCommandRegistry.GetToolsOptions(), width: 30);

            if (command.Path == "tools rename")
            {
                builder.AppendLine();
                builder.AppendLine(T("Renaming previews by default and changes nothing until you pass --apply."));
            }
            else if (command.Path == "tools metadata")
            {
                builder.AppendLine();
                builder.AppendLine(T("Metadata is only reported unless you pass --clear, which writes a clean copy by default."));
            }
        }

        if (command.Path is "modules prepare" or "modules install")
        {
            builder.AppendLine();
            builder.AppendLine(T("Known module names:"));
            builder.AppendLine("  libreoffice, upscaler, ebook-converter, ocr, inkscape, whisper, rembg, stems");
        }

        if (command.Examples.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine(T("Examples:"));
            foreach (var example in command.Examples)
            {
                builder.AppendLine($"  {example}");
            }
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Options keep their catalog order and are split into essential and additional groups by
    /// canonical name, compared case-insensitively. An empty group is omitted.
    /// </summary>
    private static string BuildCategoryHelp(string topicKey)
    {
        if (!CliOptionCatalog.TryGetTopic(topicKey, out var topic))
        {
            return BuildOverviewHelp();
        }

        var commandName = GetPreferredCliCommandPrefix();
        var descriptors = CliOptionCatalog.GetDescriptors(topic.Key);
        var essentialNames = new HashSet<string>(topic.EssentialOptionNames, StringComparer.OrdinalIgnoreCase);
        var essentialOptions = descriptors
            .Where(descriptor => essentialNames.Contains(descriptor.CanonicalName))
            .ToArray();
        var additionalOptions = descriptors
            .Where(descriptor => !essentialNames.Contains(descriptor.CanonicalName))
            .ToArray();
        var builder = new StringBuilder();
        AppendHelpBanner(builder);
        builder.AppendLine();
        builder.AppendLine($"{topic.DisplayName} options");
        builder.AppendLine(topic.Summary);
        builder.AppendLine();
        builder.AppendLine(T("Usage:"));
        builder.AppendLine($"  {commandName} convert --input \"<file>\" --output-format <format> [options]");
        builder.AppendLine();
        builder.AppendLine(T("Notes:"));
        builder.AppendLine("  " + T("These options are backed by the same conversion option models used by the UI."));
        builder.AppendLine("  " + T("Support still depends on the chosen source format, target format, and installed optional modules."));
        builder.AppendLine("  " + T("Use `--output`, `--output-dir`, and `--overwrite` for CLI destination control."));

        if (essentialOptions.Length > 0)
        {
            builder.AppendLine();
            builder.AppendLine(T("Essential options:"));
            AppendOptionList(builder, essentialOptions);
        }

        if (additionalOptions.Length > 0)
        {
            builder.AppendLine();
            builder.AppendLine(T("More available options:"));
            AppendOptionList(builder, additionalOptions);
        }

        if (topic.Examples.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine(T("Examples:"));
            foreach (var example in topic.Examples)
            {
                builder.AppendLine($"  {example}");
            }
        }

        return builder.ToString().TrimEnd();
    }

    private static void AppendOptionList(StringBuilder builder, IReadOnlyList<CliOptionDescriptor> options, int width = 30)
    {
        foreach (var option in options)
        {
            var flagName = CliCommandRegistry.ToFlagName(option.CanonicalName);
            var valueHint = string.IsNullOrWhiteSpace(option.ValueHint) ? string.Empty : $" {option.ValueHint}";
            var aliases = option.Aliases.Count > 0
                ? $" Aliases: {string.Join(", ", option.Aliases.Select(alias => CliCommandRegistry.ToFlagName(alias)))}."
                : string.Empty;
            // PadRight never truncates, so a flag longer than the width runs straight into its
            // description after one space. Aliases are rendered as flags and appended after the
            // description.
            builder.AppendLine($"  {(flagName + valueHint).PadRight(width)} {option.Description}{aliases}");
        }
    }

    private static void AppendHelpBanner(StringBuilder builder)
    {
        builder.AppendLine(T("Selmelia {0}", GetVersion()));
    }

    private static string GetPreferredCliCommandPrefix()
    {
        return "Selmelia-CLI.exe";
    }

    /// <summary>
    /// A non-blank override from the environment wins. A whitespace-only value is ignored in favour
    /// of the process's current directory.
    /// </summary>
    private static string GetCliInvocationWorkingDirectory()
    {
        var bridgedDirectory = Environment.GetEnvironmentVariable("SELMELIA_CLI_CWD");
        if (!string.IsNullOrWhiteSpace(bridgedDirectory))
        {
            return bridgedDirectory!;
        }

        return Environment.CurrentDirectory;
    }

    /// <summary>
    /// Always writes the full help, whatever topic was parsed. A write failure is printed to
    /// stderr, but RunAsync still returns 0 after calling this.
    /// </summary>
    private static void SaveHelp(string path)
    {
        try
        {
            File.WriteAllText(path, BuildHelpText("all"));
            CliConsole.WriteStdOutLine(T("Help saved to: {0}", Path.GetFullPath(path)));
        }
        catch (Exception ex)
        {
            CliConsole.WriteStdErrLine(T("Failed to save help: {0}", ex.Message));
        }
    }

    /// <summary>
    /// Redirected input is read as one line without masking. Interactive input echoes `*` per
    /// printable key. Backspace removes the last character and erases its star with `\b \b`. Other
    /// control keys are ignored, and Enter ends the input.
    /// </summary>
    private static string ReadSecretFromConsole()
    {
        if (Console.IsInputRedirected)
        {
            return Console.ReadLine() ?? string.Empty;
        }

        var builder = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                break;
            }

            if (key.Key == ConsoleKey.Backspace)
            {
                if (builder.Length > 0)
                {
                    builder.Length -= 1;
                    CliConsole.WriteStdOut("\b \b");
                }
                continue;
            }

            if (!char.IsControl(key.KeyChar))
            {
                builder.Append(key.KeyChar);
                CliConsole.WriteStdOut("*");
            }
        }

        return builder.ToString();
    }

    private static void WriteText(string text)
    {
        CliConsole.WriteStdOutLine(text);
    }

    /// <summary>
    /// IDs of up to 12 characters are shown whole. Longer ones keep the first 8 characters followed
    /// by `...`, so a 32-character ID prints as 11 characters.
    /// </summary>
    private static string? ShortenMachineId(string? machineId)
    {
        if (string.IsNullOrWhiteSpace(machineId))
        {
            return null;
        }

        return machineId.Length <= 12
            ? machineId
            : machineId[..8] + "...";
    }

    /// <summary>
    /// Guesses from message substrings in a fixed order. The license phrases are checked first, so
    /// `Module requires a pro license` gives LicenseDenied even though it mentions a module. After
    /// that, any message containing `not found`, `not installed` or `module` anywhere gives
    /// MissingInputToolOrModule. A blank or unmatched message gives ConversionFailed.
    /// </summary>
    private static CliExitCode InferExitCode(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return CliExitCode.ConversionFailed;
        }

        var lower = error.ToLowerInvariant();
        if (lower.Contains("requires a basic") || lower.Contains("requires a pro"))
        {
            return CliExitCode.LicenseDenied;
        }
        if (lower.Contains("not found") || lower.Contains("not installed") || lower.Contains("module"))
        {
            return CliExitCode.MissingInputToolOrModule;
        }

        return CliExitCode.ConversionFailed;
    }

    private static ModuleManager.ModuleType? TryResolveModule(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // A name the module manager cannot resolve, or a blank name, yields null, which callers
        // report as an unknown module.
        return ModuleManager.TryResolveModuleReference(name, out var resolved)
            ? resolved
            : null;
    }

    /// <summary>
    /// Records only successful conversions that have an output path and a known category. Tools
    /// whose category resolves to null, such as the compress tools, are therefore not recorded.
    /// </summary>
    private static void TryWriteCliHistory(
        string inputPath,
        string? outputFormat,
        string? tool,
        CliTaskResult? taskResult)
    {
        if (taskResult?.Success != true || string.IsNullOrWhiteSpace(inputPath))
        {
            return;
        }

        try
        {
            var outputPath = GetPrimaryHistoryOutputPath(taskResult);
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                return;
            }

            var category = ResolveCategory(inputPath, tool);
            if (string.IsNullOrWhiteSpace(category) || string.Equals(category, "unknown", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var fullInputPath = Path.GetFullPath(inputPath);
            var fullOutputPath = Path.GetFullPath(outputPath!);
            var originalSize = File.Exists(fullInputPath) ? new FileInfo(fullInputPath).Length : 0;
            var newSize = GetHistoryOutputSize(taskResult, fullOutputPath);
            var fromFormat = NormalizeHistoryFormat(Path.GetExtension(fullInputPath));
            var toFormat = ResolveHistoryTargetFormat(tool, outputFormat, fullOutputPath, taskResult);
            var conversionType = ResolveHistoryConversionType(category);
            var operationType = ResolveHistoryOperationType(tool);
            // One local timestamp is taken and written to both timestamp fields so they cannot
            // differ.
            var timestamp = DateTime.Now;

            ConversionHistory.AddHistoryItem(new ConversionHistoryItem
            {
                FileName = Path.GetFileName(fullInputPath),
                OriginalPath = fullInputPath,
                TargetPath = fullOutputPath,
                OutputPath = fullOutputPath,
                OriginalSize = originalSize,
                NewSize = newSize,
                TimeStamp = timestamp,
                Timestamp = timestamp,
                ConversionType = conversionType,
                FromFormat = fromFormat,
                ToFormat = toFormat,
                WasReplaced = string.Equals(taskResult.OutputDisposition, "overwritten", StringComparison.OrdinalIgnoreCase),
                Status = "Success",
                OperationType = operationType
            });
        }
        catch
        {
            // Best-effort history persistence should never break the CLI workflow.
        }
    }

    /// <summary>
    /// Prefers the first non-blank entry of Outputs, which multi-output tools fill, and falls back
    /// to the single Output. Returns null when neither is set.
    /// </summary>
    private static string? GetPrimaryHistoryOutputPath(CliTaskResult taskResult)
    {
        var primaryPath = taskResult?.Outputs?.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
        if (!string.IsNullOrWhiteSpace(primaryPath))
        {
            return primaryPath;
        }

        return string.IsNullOrWhiteSpace(taskResult?.Output) ? null : taskResult!.Output;
    }

    /// <summary>
    /// Sums the sizes of every listed output that exists, so a tool producing several files is
    /// recorded with their total. When that total is zero, it uses the primary file's size, and
    /// then the size reported by the runner.
    /// </summary>
    private static long GetHistoryOutputSize(CliTaskResult taskResult, string? primaryOutput)
    {
        if (taskResult is null)
        {
            return 0;
        }

        if (taskResult.Outputs is { Count: > 0 })
        {
            var summedSize = taskResult.Outputs
                .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                .Sum(path => new FileInfo(path).Length);

            if (summedSize > 0)
            {
                return summedSize;
            }
        }

        if (!string.IsNullOrWhiteSpace(primaryOutput) && File.Exists(primaryOutput))
        {
            return new FileInfo(primaryOutput).Length;
        }

        return taskResult.OutputSizeBytes;
    }

    /// <summary>
    /// An explicit output format wins. Next come the tool-specific fixed formats. After that, the
    /// extension of the first listed output, and finally that of the primary output path. Every
    /// result is normalised, for example `.mp4` to `MP4`.
    /// </summary>
    private static string ResolveHistoryTargetFormat(string? tool, string? outputFormat, string outputPath, CliTaskResult taskResult)
    {
        if (!string.IsNullOrWhiteSpace(outputFormat))
        {
            return NormalizeHistoryFormat(outputFormat);
        }

        var normalizedTool = tool?.Trim().ToLowerInvariant();
        if (normalizedTool == "demucs")
        {
            return "WAV";
        }

        if (normalizedTool == "compress-targz")
        {
            return "TAR.GZ";
        }

        if (normalizedTool == "compress-zip")
        {
            return "ZIP";
        }

        if (normalizedTool == "compress-7z")
        {
            return "7Z";
        }

        var firstOutputPath = taskResult?.Outputs?.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));

        if (!string.IsNullOrWhiteSpace(firstOutputPath))
        {
            return NormalizeHistoryFormat(Path.GetExtension(firstOutputPath));
        }

        return NormalizeHistoryFormat(Path.GetExtension(outputPath));
    }

    /// <summary>
    /// Maps a category to its display label. Unknown categories, including `unknown`, return null.
    /// </summary>
    private static string? ResolveHistoryConversionType(string category)
    {
        return category?.ToLowerInvariant() switch
        {
            "video" => "Video",
            "audio" => "Audio",
            "image" => "Image",
            "document" => "Document",
            "ebook" => "eBook",
            "archive" => "Archive",
            "font" => "Font",
            "model" => "Model",
            "subtitle" => "Subtitle",
            _ => null
        };
    }

    private static string? ResolveHistoryOperationType(string? tool)
    {
        return tool?.Trim().ToLowerInvariant() switch
        {
            "upscale" => "Upscale",
            "video-upscale" => "Upscale",
            "rembg" => "Background Removal",
            "demucs" => "Stem Split",
            "rife" => "Interpolation",
            _ => null
        };
    }

    /// <summary>
    /// Trims spaces and leading dots and upper-cases the rest. For example, ` .tar.gz ` gives
    /// `TAR.GZ`, and `.` or blank gives an empty string.
    /// </summary>
    private static string NormalizeHistoryFormat(string? format)
    {
        if (string.IsNullOrWhiteSpace(format))
        {
            return string.Empty;
        }

        var normalized = format.Trim().TrimStart('.').ToUpperInvariant();
        return string.IsNullOrWhiteSpace(normalized) ? string.Empty : normalized;
    }

    /// <summary>
    /// A tool name decides the category before the file does. The upscale and background tools are
    /// image, video upscale and interpolation are video, and stem split is audio. Any other tool
    /// yields null without looking at the file. With no tool, the router and then the extension
    /// table decide, and unmatched files become `unknown`.
    /// </summary>
    private static string ResolveCategory(string inputPath, string? tool)
    {
        if (!string.IsNullOrWhiteSpace(tool))
        {
            return tool.ToLowerInvariant() switch
            {
                "upscale" or "rembg" => "image",
                "video-upscale" => "video",
                "demucs" => "audio",
                "rife" => "video",
                _ => null
            };
        }

        return TabToCategory(FileTypeRouter.GetTargetTab(inputPath, string.Empty) ?? GuessTabFromExtension(Path.GetExtension(inputPath)));
    }

    private static string? GuessTabFromExtension(string? ext)
    {
        if (string.IsNullOrWhiteSpace(ext))
        {
            return null;
        }

        // Accepts the extension with or without a dot and in any case, so `MP4`, `mp4` and `.Mp4`
        // all map to the video tab. `.gif` and `.apng` are treated as video here.
        var normalized = ext.StartsWith('.') ? ext.ToLowerInvariant() : "." + ext.ToLowerInvariant();
        return normalized switch
        {
            ".mp4" or ".avi" or ".webm" or ".mkv" or ".mov" or ".wmv" or ".flv" or
            ".mpg" or ".mpeg" or ".mxf" or ".ogv" or ".3gp" or ".m4v" or ".ts" or
            ".asf" or ".vob" or ".divx" or ".apng" or ".gif" or ".rmvb" or ".f4v" or
            ".mts" or ".m2ts" or ".rm" or ".ogm" or ".dv" or ".3g2" or ".y4m"
                => "VideoConversion",
            ".mp3" or ".wav" or ".aac" or ".flac" or ".ogg" or ".wma" or ".m4a" or
            ".opus" or ".aiff" or ".aif" or ".ape" or ".wv" or ".amr" or ".ac3" or
            ".mka" or ".dts" or ".tta" or ".mpc" or ".ra" or ".au" or ".mid" or
            ".midi" or ".dff" or ".dsf"
                => "AudioConversion",
            ".jpg" or ".jpeg" or ".png" or ".bmp" or ".tiff" or ".tif" or ".webp" or
            ".svg" or ".avif" or ".heic" or ".heif" or ".ico" or ".cur" or ".hdr" or
            ".exr" or ".tga" or ".psd" or ".eps" or ".jxl" or
            ".cr2" or ".nef" or ".arw" or ".dng" or ".orf" or ".rw2" or
            ".jp2" or ".j2k"
                => "ImageConversion",
            ".pdf" or ".docx" or ".doc" or ".xlsx" or ".xls" or ".pptx" or ".ppt" or
            ".odt" or ".ods" or ".odp" or ".rtf" or ".txt" or ".html" or ".htm" or
            ".md" or ".csv" or ".json" or ".xml" or ".yaml" or ".yml" or ".toml" or
            ".ini" or ".cfg" or ".log" or ".tex" or ".latex" or ".vcf" or ".ics" or
            ".kml" or ".geojson" or ".dxf" or ".dotx" or ".xltx" or ".potx" or
            ".djvu" or ".djv"
                => "DocumentConversion",
            ".epub" or ".mobi" or ".azw" or ".azw3" or ".fb2" or
            ".lit" or ".lrf" or ".pdb" or ".cbr" or ".cbz"
                => "eBookConversion",
            ".zip" or ".rar" or ".7z" or ".tar" or ".gz" or ".bz2" or ".xz" or
            ".zst" or ".lz4" or ".br" or ".iso" or ".cab" or ".wim"
                => "ArchiveConversion",
            ".ttf" or ".otf" or ".woff" or ".woff2"
                => "FontConversion",
            ".obj" or ".fbx" or ".stl" or ".ply" or ".glb" or ".gltf" or
            ".dae" or ".3ds" or ".3mf" or ".x3d" or ".usd" or ".usdz"
                => "ModelConversion",
            ".srt" or ".vtt" or ".ass" or ".ssa" or ".sub" or ".ttml" or ".dfxp"
                => "SubtitleConversion",
            _ => null
        };
    }

    /// <summary>
    /// Converts a tab name into a lower-case category. Null or unrecognised tabs map to `unknown`,
    /// which the other category switches treat as having no formats, tools or operations.
    /// </summary>
    private static string TabToCategory(string? tabName)
    {
        return tabName switch
        {
            "VideoConversion" => "video",
            "AudioConversion" => "audio",
            "ImageConversion" => "image",
            "DocumentConversion" => "document",
            "eBookConversion" => "ebook",
            "ArchiveConversion" => "archive",
            "FontConversion" => "font",
            "ModelConversion" => "model",
            "SubtitleConversion" => "subtitle",
            _ => "unknown"
        };
    }

    /// <summary>
    /// These lists match the output lists in GetFormatsPayload. Inspect and `formats list` agree
    /// only while both are edited together.
    /// </summary>
    private static string[] GetOutputFormatsForCategory(string category)
    {
        return category switch
        {
            "video" => new[] { "mp4", "mkv", "avi", "mov", "webm", "wmv", "flv", "gif", "apng", "ogv", "3gp", "m4v", "ts", "asf", "vob", "ogm", "webp" },
            "audio" => new[] { "mp3", "wav", "aac", "flac", "ogg", "wma", "alac", "m4a", "opus", "aiff", "ape", "wv", "amr", "ac3", "mka", "dts", "tta", "mpc", "ra", "au" },
            "image" => new[] { "png", "apng", "webp", "jpg", "jpeg", "jxl", "avif", "heic", "heif", "gif", "ico", "cur", "bmp", "tiff", "tga", "jp2", "j2k", "exr", "hdr", "html", "svg" },
            "document" => new[] { "pdf", "docx", "xlsx", "pptx", "txt", "html", "md", "csv", "tsv", "json", "xml", "yaml", "toml", "rtf", "odt", "ods", "odp", "tex", "latex" },
            "ebook" => new[] { "epub", "mobi", "azw3", "pdf", "txt", "docx", "html", "htmlz", "fb2", "pdb", "rtf", "pml", "rb", "snb", "tcr", "txtz" },
            "archive" => new[] { "zip", "7z", "tar.gz" },
            "font" => new[] { "woff", "woff2", "ttf", "otf" },
            "model" => new[] { "glb", "gltf", "obj", "fbx", "stl", "dae", "ply", "usdz" },
            "subtitle" => new[] { "srt", "vtt", "ass", "ssa", "sub", "ttml", "dfxp" },
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// Static table of accepted input and output extensions per category, shown by `formats list`.
    /// The keys are the lower-case category names used throughout this class.
    /// </summary>
    private static object GetFormatsPayload()
    {
        return new Dictionary<string, object>
        {
            ["video"] = new
            {
                input = new[] { "mp4", "avi", "webm", "mkv", "mov", "wmv", "flv", "mpg", "mpeg", "mxf", "ogv", "3gp", "m4v", "ts", "asf", "vob", "divx", "apng", "gif", "rmvb", "f4v", "mts", "m2ts", "rm", "ogm", "dv", "3g2", "y4m" },
                output = new[] { "mp4", "mkv", "avi", "mov", "webm", "wmv", "flv", "gif", "apng", "ogv", "3gp", "m4v", "ts", "asf", "vob", "ogm", "webp" }
            },
            ["audio"] = new
            {
                input = new[] { "mp3", "wav", "aac", "flac", "ogg", "wma", "m4a", "opus", "aiff", "aif", "ape", "wv", "amr", "ac3", "mka", "dts", "tta", "mpc", "ra", "au", "mid", "midi", "dff", "dsf" },
                output = new[] { "mp3", "wav", "aac", "flac", "ogg", "wma", "alac", "m4a", "opus", "aiff", "ape", "wv", "amr", "ac3", "mka", "dts", "tta", "mpc", "ra", "au" }
            },
            ["image"] = new
            {
                input = new[] { "jpg", "jpeg", "png", "bmp", "gif", "apng", "tiff", "tif", "webp", "svg", "avif", "heic", "heif", "ico", "cur", "hdr", "exr", "tga", "psd", "eps", "jxl", "cr2", "nef", "arw", "dng", "orf", "rw2", "jp2", "j2k", "djvu", "djv" },
                output = new[] { "png", "apng", "webp", "jpg", "jpeg", "jxl", "avif", "heic", "heif", "gif", "ico", "cur", "bmp", "tiff", "tga", "jp2", "j2k", "exr", "hdr", "html", "svg" }
            },
            ["document"] = new
            {
                input = new[] { "pdf", "docx", "doc", "xlsx", "xls", "pptx", "ppt", "odt", "ods", "odp", "rtf", "txt", "html", "htm", "md", "csv", "tsv", "json", "xml", "yaml", "yml", "toml", "ini", "cfg", "log", "tex", "latex", "vcf", "ics", "kml", "geojson", "dxf", "pages", "numbers", "key", "djvu", "djv" },
                output = new[] { "pdf", "docx", "xlsx", "pptx", "txt", "html", "md", "csv", "tsv", "json", "xml", "yaml", "toml", "rtf", "odt", "ods", "odp", "tex", "latex" }
            },
            ["ebook"] = new
            {
                input = new[] { "epub", "mobi", "azw", "azw3", "azw4", "pdb", "prc", "fb2", "lit", "lrf", "djvu", "cbr", "cbz", "cb7", "chm", "docx", "doc", "odt", "rtf", "html", "txt", "md" },
                output = new[] { "epub", "mobi", "azw3", "pdf", "txt", "docx", "html", "htmlz", "fb2", "pdb", "rtf", "pml", "rb", "snb", "tcr", "txtz" }
            },
            ["archive"] = new
            {
                input = new[] { "zip", "rar", "7z", "tar", "gz", "bz2", "xz", "zst", "lz4", "br", "iso", "cab", "wim" },
                output = new[] { "zip", "7z", "tar.gz" }
            },
            ["font"] = new
            {
                input = new[] { "ttf", "otf", "woff", "woff2" },
                output = new[] { "woff", "woff2", "ttf", "otf" }
            },
            ["model"] = new
            {
                input = new[] { "obj", "fbx", "stl", "ply", "glb", "gltf", "dae", "3ds", "3mf", "x3d", "usd", "usdz" },
                output = new[] { "glb", "gltf", "obj", "fbx", "stl", "dae", "ply", "usdz" }
            },
            ["subtitle"] = new
            {
                input = new[] { "srt", "vtt", "ass", "ssa", "sub", "ttml", "dfxp" },
                output = new[] { "srt", "vtt", "ass", "ssa", "sub", "ttml", "dfxp" }
            }
        };
    }

    private static string GetVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        if (version == null)
        {
            return "unknown";
        }

        return version.Build < 0
            ? $"{version.Major}.{version.Minor}"
            : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Installs each named module in turn and does not stop on failure. Unknown names and failed
    /// installs are recorded with an error, and any failure makes the command exit with
    /// ConversionFailed. The installer's own error message is preferred over the generic one.
    /// </summary>
    private static async Task<int> RunModulesInstallAsync(CliInvocation invocation, string version, List<string> warnings)
    {
        if (invocation.ModuleNames.Count == 0)
        {
            return WriteUsageError(T("`modules install` requires one or more module names."), invocation, version);
        }

        var results = new List<object>();
        var errors = new List<string>();
        var allSucceeded = true;

        foreach (var moduleName in invocation.ModuleNames)
        {
            var module = TryResolveModule(moduleName);
            if (module is null)
            {
                var error = T("Unknown module: {0}", moduleName);
                errors.Add(error);
                results.Add(new
                {
                    id = moduleName,
                    name = moduleName,
                    ready = false,
                    error
                });
                allSucceeded = false;
                continue;
            }

            // Starts at -1 for each module so that a first report of 0% is printed. Progress lines
            // go to stderr so that JSON on stdout stays parseable. Progress<T> posts its callbacks
            // instead of running them inline, so they run apart from the awaiting code.
            var lastProgress = -1;
            var result = await ModuleInstallService.InstallAsync(
                module.Value,
                new Progress<ModuleInstallProgress>(update =>
                {
                    if (update.Percent != lastProgress)
                    {
                        lastProgress = update.Percent;
                        CliConsole.WriteStdErrLine($"Progress: {update.Percent}%");
                    }
                }),
                _cts.Token);

            var moduleStatus = BuildModuleStatus(module.Value);
            if (!result.Success)
            {
                var error = result.ErrorMessage ?? T("Failed to install {0}.", moduleStatus.Name);
                errors.Add(error);
                results.Add(new
                {
                    id = moduleStatus.Id,
                    name = moduleStatus.Name,
                    ready = false,
                    availability = moduleStatus.Availability,
                    error
                });
                allSucceeded = false;
                continue;
            }

            results.Add(new
            {
                id = moduleStatus.Id,
                name = moduleStatus.Name,
                ready = true,
                installed = true,
                bundled = moduleStatus.Bundled,
                downloadable = moduleStatus.Downloadable,
                availability = moduleStatus.Availability,
                path = moduleStatus.Path
            });
        }

        return WriteCommandResult(invocation, new CliResult
        {
            Command = "modules install",
            Success = allSucceeded,
            ExitCode = allSucceeded ? (int)CliExitCode.Success : (int)CliExitCode.ConversionFailed,
            Version = version,
            LicenseType = LicenseGuard.GetCurrentTier(),
            Warnings = warnings.Count > 0 ? warnings : null,
            Errors = errors.Count > 0 ? errors : null,
            Data = results
        });
    }

    /// <summary>
    /// Combines several module queries into one status. Aliases are de-duplicated
    /// case-insensitively, and the availability enum is turned into a short lower-case token.
    /// </summary>
    private static ModuleStatus BuildModuleStatus(ModuleManager.ModuleType module)
    {
        var availability = ModuleInstallService.GetAvailability(module);
        return new ModuleStatus
        {
            Id = ModuleManager.GetModuleId(module),
            Name = ModuleManager.GetModuleName(module),
            Aliases = ModuleManager.GetModuleAliases(module).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Installed = ModuleManager.IsModuleInstalled(module),
            Bundled = HeadlessModuleExtractor.HasBundledArchive(module),
            Downloadable = ModuleInstallService.IsDownloadable(module),
            Availability = ToAvailabilityToken(availability),
            Description = ModuleManager.GetModuleDescription(module),
            Category = ModuleManager.GetCategoryName(ModuleManager.GetModuleCategory(module)),
            Path = ModuleManager.GetModuleInstallPath(module)
        };
    }

    /// <summary>
    /// Lists the bundled tools and modules that matter for a category. The archive, font, model and
    /// unknown categories have no dependencies and return an empty list.
    /// </summary>
    private static List<CliDependencyAvailability> BuildRelevantToolAvailability(string category)
    {
        var dependencies = new List<CliDependencyAvailability>();

        switch (category)
        {
            case "video":
                dependencies.Add(BuildBundledToolAvailability("ffmpeg", "FFmpeg", VideoProcessor.TryFindFFmpegPath, ToolExtractionService.BundledTool.FFmpeg));
                dependencies.Add(BuildBundledToolAvailability("ffprobe", "FFprobe", VideoProcessor.TryFindFFprobePath, ToolExtractionService.BundledTool.FFmpeg));
                dependencies.Add(BuildBundledToolAvailability("rife", "RIFE", TryResolveRifePath, ToolExtractionService.BundledTool.Rife));
                break;

            case "audio":
                dependencies.Add(BuildBundledToolAvailability("ffmpeg", "FFmpeg", VideoProcessor.TryFindFFmpegPath, ToolExtractionService.BundledTool.FFmpeg));
                dependencies.Add(BuildBundledToolAvailability("ffprobe", "FFprobe", VideoProcessor.TryFindFFprobePath, ToolExtractionService.BundledTool.FFmpeg));
                dependencies.Add(BuildModuleDependency(ModuleManager.ModuleType.Demucs));
                break;

            case "image":
                dependencies.Add(BuildBundledToolAvailability("ffmpeg", "FFmpeg", VideoProcessor.TryFindFFmpegPath, ToolExtractionService.BundledTool.FFmpeg));
                dependencies.Add(BuildBundledToolAvailability("ffprobe", "FFprobe", VideoProcessor.TryFindFFprobePath, ToolExtractionService.BundledTool.FFmpeg));
                dependencies.Add(BuildModuleDependency(ModuleManager.ModuleType.Inkscape));
                dependencies.Add(BuildBundledToolAvailability("potrace", "Potrace", TryResolvePotracePath, ToolExtractionService.BundledTool.Potrace));
                dependencies.Add(BuildModuleDependency(ModuleManager.ModuleType.Upscaler));
                dependencies.Add(BuildModuleDependency(ModuleManager.ModuleType.RemoveBackground));
                break;

            case "document":
                dependencies.Add(BuildModuleDependency(ModuleManager.ModuleType.LibreOffice));
                break;

            case "ebook":
                dependencies.Add(BuildModuleDependency(ModuleManager.ModuleType.EbookConverter));
                break;

            case "subtitle":
                dependencies.Add(BuildBundledToolAvailability("ffmpeg", "FFmpeg", VideoProcessor.TryFindFFmpegPath, ToolExtractionService.BundledTool.FFmpeg));
                dependencies.Add(BuildBundledToolAvailability("ffprobe", "FFprobe", VideoProcessor.TryFindFFprobePath, ToolExtractionService.BundledTool.FFmpeg));
                break;
        }

        return dependencies;
    }

    private static List<CliSupportedOperation> BuildSupportedOperations(string category)
    {
        var operations = new List<CliSupportedOperation>();
        // Convert is always listed first and needs an output format. Tool operations are added per
        // category, and the three compress operations are added for every known category but not
        // for `unknown`.
        operations.Add(new CliSupportedOperation
        {
            Kind = "convert",
            Id = "convert",
            DisplayName = "Convert",
            RequiresOutputFormat = true
        });

        switch (category)
        {
            case "image":
                operations.Add(new CliSupportedOperation
                {
                    Kind = "tool",
                    Id = "upscale",
                    DisplayName = "Upscale",
                    RequiresOutputFormat = false
                });
                operations.Add(new CliSupportedOperation
                {
                    Kind = "tool",
                    Id = "rembg",
                    DisplayName = "Remove Background",
                    RequiresOutputFormat = false
                });
                break;

            case "video":
                operations.Add(new CliSupportedOperation
                {
                    Kind = "tool",
                    Id = "video-upscale",
                    DisplayName = "Video Upscale",
                    RequiresOutputFormat = false
                });
                operations.Add(new CliSupportedOperation
                {
                    Kind = "tool",
                    Id = "rife",
                    DisplayName = "Frame Interpolation",
                    RequiresOutputFormat = false
                });
                break;

            case "audio":
                operations.Add(new CliSupportedOperation
                {
                    Kind = "tool",
                    Id = "demucs",
                    DisplayName = "Split Audio Stems",
                    RequiresOutputFormat = false,
                    Notes = "Final-step only when building MCP pipelines because it produces multiple outputs."
                });
                break;
        }

        if (category is "image" or "video" or "audio" or "ebook" or "model" or "document" or "subtitle" or "archive" or "font")
        {
            operations.Add(new CliSupportedOperation
            {
                Kind = "tool",
                Id = "compress-zip",
                DisplayName = "Compress to ZIP",
                RequiresOutputFormat = false
            });
            operations.Add(new CliSupportedOperation
            {
                Kind = "tool",
                Id = "compress-7z",
                DisplayName = "Compress to 7Z",
                RequiresOutputFormat = false
            });
            operations.Add(new CliSupportedOperation
            {
                Kind = "tool",
                Id = "compress-targz",
                DisplayName = "Compress to TAR.GZ",
                RequiresOutputFormat = false
            });
        }

        return operations;
    }

    /// <summary>
    /// A module counts as ready only when installed. When not installed, a recovery action is
    /// suggested from its availability: bundled modules are prepared on use, downloadable ones are
    /// installed on use, and others get no action.
    /// </summary>
    private static CliDependencyAvailability BuildModuleDependency(ModuleManager.ModuleType module)
    {
        var status = BuildModuleStatus(module);
        return new CliDependencyAvailability
        {
            Id = status.Id,
            Name = status.Name,
            Type = "module",
            Ready = status.Installed,
            Availability = status.Availability,
            Action = status.Installed ? null : GetRecoveryAction(status.Availability),
            Path = status.Path
        };
    }

    /// <summary>
    /// Availability is chosen in precedence order: ready when the path resolves, else bundled when
    /// an archive ships with the build, else missing. Every tool that is not ready gets the same
    /// auto-prepare action, even when missing.
    /// </summary>
    private static CliDependencyAvailability BuildBundledToolAvailability(
        string id,
        string name,
        TryResolvePath tryResolvePath,
        ToolExtractionService.BundledTool bundledTool)
    {
        var ready = tryResolvePath(out var path);
        var bundled = ToolExtractionService.HasBundledArchive(bundledTool);
        return new CliDependencyAvailability
        {
            Id = id,
            Name = name,
            Type = "tool",
            Ready = ready,
            Availability = ready ? "ready" : bundled ? "bundled" : "missing",
            Action = ready ? null : "auto_prepare_on_inspect_or_use",
            Path = path
        };
    }

    /// <summary>
    /// Any state other than the three named ones maps to `missing`.
    /// </summary>
    private static string ToAvailabilityToken(ModuleAvailabilityState availability)
    {
        return availability switch
        {
            ModuleAvailabilityState.Ready => "ready",
            ModuleAvailabilityState.Bundled => "bundled",
            ModuleAvailabilityState.Downloadable => "downloadable",
            _ => "missing"
        };
    }

    private static string? GetRecoveryAction(string availability)
    {
        return availability switch
        {
            "bundled" => "auto_prepare_on_use",
            "downloadable" => "auto_install_on_use",
            _ => null
        };
    }

    /// <summary>
    /// Returns false with a null path when the tool is not installed or its path is blank.
    /// </summary>
    private static bool TryResolvePotracePath(out string path)
    {
        path = PotraceUtility.IsPotraceInstalled() ? PotraceUtility.GetPotracePath() : null!;
        return !string.IsNullOrWhiteSpace(path);
    }

    /// <summary>
    /// Counts as available only once the bundled archive has been extracted. The path is then the
    /// extraction directory.
    /// </summary>
    private static bool TryResolveRifePath(out string path)
    {
        path = ToolExtractionService.IsExtracted(ToolExtractionService.BundledTool.Rife)
            ? ToolExtractionService.GetExtractedDirectory(ToolExtractionService.BundledTool.Rife)
            : null!;
        return !string.IsNullOrWhiteSpace(path);
    }

    /// <summary>
    /// Pairs one batch input with the output directory it should write to, after any
    /// structure-preserving adjustment.
    /// </summary>
    private sealed class BatchInputWorkItem
    {
        public string InputPath { get; init; } = string.Empty;
        public string? OutputDir { get; init; }
    }

    /// <summary>
    /// Matches the `bool (out string)` shape of the path lookups passed to
    /// BuildBundledToolAvailability, so both library methods and local resolvers can be passed as
    /// method groups.
    /// </summary>
    private delegate bool TryResolvePath(out string path);
}
