/*
 * Maps OCR language groups to ONNX model files on disk and downloads missing models as zip
 * packages that are extracted into place. A static table gives each group its folder name and the
 * detection model generation it pairs with. Path helpers build every location from BasePath, and
 * the install checks test those paths for files. Each download fetches one zip per detection
 * generation or recognition group into a temp file and extracts it over the target folder.
 * Progress is reported as fractions that EnsureDefaultModelsAsync rescales into halves of its own
 * range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Locates and downloads the ONNX OCR models. Layout under the OCR module folder
    /// ({module root}/models/PaddleOCR):
    ///   det/{v3|v5}/det.onnx                  text detection, per model generation
    ///   rec/{group folder}/rec.onnx, dict.txt  recognition model and dictionary per language group
    ///   preprocessing/{name}.onnx              optional orientation and unwarping models
    /// The default install is the V5 detection model with the English recognition model.
    /// </summary>
    public sealed class OcrModelManager
    {
        private const string ModelDownloadBaseUrl = "https://downloads.modulehost.example/ocr/";
        private const string DetectionModelFileName = "det.onnx";
        private const string RecognitionModelFileName = "rec.onnx";
        private const string DictionaryFileName = "dict.txt";
        private const OcrLanguageGroup DefaultLanguageGroup = OcrLanguageGroup.English;

        private static readonly string[] PreprocessingModelNames = { "doc-orientation", "doc-unwarping", "textline-orientation" };

        /// <summary>
        /// Lazy creates one instance on first access in a thread-safe way, and the private
        /// constructor keeps it the only instance.
        /// </summary>
        private static readonly Lazy<OcrModelManager> _instance = new(() => new OcrModelManager());

        /// <summary>
        /// The long timeout suits whole model archives going through this client; it applies per
        /// request.
        /// </summary>
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(15) };

        public static OcrModelManager Instance => _instance.Value;

        /// <summary>
        /// One row per OcrLanguageGroup member, and GetLanguageInfo throws for a group without a
        /// row. FolderName is both the rec subfolder and the zip name, so Latin maps to rec/latin
        /// and rec-latin.zip, and its V3 detection model maps to det/v3 and det-v3.zip.
        /// </summary>
        public static IReadOnlyList<OcrLanguageInfo> LanguageGroups { get; } = new List<OcrLanguageInfo>
        {
            Info(OcrLanguageGroup.English, "english", "English", "English", OcrDetectionVersion.V5, "~8 MB"),
            Info(OcrLanguageGroup.Latin, "latin", "Latin", "French, German, Spanish, Italian, Portuguese, ...", OcrDetectionVersion.V3, "~8 MB"),
            Info(OcrLanguageGroup.Chinese, "chinese", "Chinese (Simplified)", "Chinese, English", OcrDetectionVersion.V5, "~16 MB"),
            Info(OcrLanguageGroup.ChineseTraditional, "chinese_cht", "Chinese (Traditional)", "Traditional Chinese, English", OcrDetectionVersion.V3, "~12 MB"),
            Info(OcrLanguageGroup.Japanese, "japan", "Japanese", "Japanese, English", OcrDetectionVersion.V5, "~10 MB"),
            Info(OcrLanguageGroup.Korean, "korean", "Korean", "Korean, English", OcrDetectionVersion.V3, "~10 MB"),
            Info(OcrLanguageGroup.Cyrillic, "cyrillic", "Cyrillic", "Russian, Ukrainian, Bulgarian, Serbian, ...", OcrDetectionVersion.V3, "~8 MB"),
            Info(OcrLanguageGroup.Arabic, "arabic", "Arabic", "Arabic, Persian, Urdu", OcrDetectionVersion.V3, "~8 MB"),
            Info(OcrLanguageGroup.Devanagari, "devanagari", "Devanagari", "Hindi, Marathi, Nepali", OcrDetectionVersion.V3, "~8 MB"),
            Info(OcrLanguageGroup.Thai, "thai", "Thai", "Thai", OcrDetectionVersion.V3, "~8 MB"),
            Info(OcrLanguageGroup.Greek, "greek", "Greek", "Greek", OcrDetectionVersion.V3, "~8 MB")
        };

        private OcrModelManager()
        {
        }

        /// <summary>
        /// The OCR module folder: an existing one under any resource root, else the one under the
        /// writable module root.
        /// </summary>
        public string BasePath
        {
            get
            {
                // Each call rescans the roots, so a folder created by a download is picked up on
                // the next call without a restart.
                string folderName = ModuleManager.GetModuleFolderName(ModuleManager.ModuleType.OCR);
                foreach (string root in ResourcePathResolver.GetResourceRoots())
                {
                    string candidate = Path.Combine(root, "models", folderName);
                    // The first existing candidate wins in root order, and downloads then go there
                    // as well. Only when none exists does the path fall back to the writable
                    // module root, which may not exist yet.
                    if (Directory.Exists(candidate))
                    {
                        return candidate;
                    }
                }

                return Path.Combine(ResourcePathResolver.GetEffectiveModuleRoot(), "models", folderName);
            }
        }

        public string GetInstallPath() => BasePath;

        public static OcrLanguageInfo GetLanguageInfo(OcrLanguageGroup group)
        {
            // First throws InvalidOperationException when no row matches, rather than returning
            // null.
            return LanguageGroups.First(info => info.Group == group);
        }

        public static OcrDetectionVersion GetDetectionVersionForGroup(OcrLanguageGroup group)
        {
            return GetLanguageInfo(group).DetectionVersion;
        }

        public static string GetDownloadSizeDescription()
        {
            // Divides the module size in bytes by 1024*1024 to express it in megabytes.
            return $"~{ModuleManager.GetModuleSize(ModuleManager.ModuleType.OCR) / (1024 * 1024)} MB";
        }

        /// <summary>
        /// Accepts an enum name ("ChineseTraditional"), a display name ("Chinese (Traditional)")
        /// or a locale code. Anything unknown gives English.
        /// </summary>
        public static OcrLanguageGroup GetLanguageGroupFromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return DefaultLanguageGroup;
            }

            string trimmed = name.Trim();
            // TryParse also accepts numbers, so "3" parses. IsDefined rejects numbers outside the
            // enum, such as "99", which then go on to the name and locale lookups.
            if (Enum.TryParse<OcrLanguageGroup>(trimmed, ignoreCase: true, out var parsed) &&
                Enum.IsDefined(typeof(OcrLanguageGroup), parsed))
            {
                return parsed;
            }

            // Matches either the display name or the folder name, so "Chinese (Traditional)" and
            // "japan" both resolve. Anything left is treated as a locale, which falls back to
            // English.
            var byDisplayName = LanguageGroups.FirstOrDefault(info =>
                string.Equals(info.DisplayName, trimmed, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(info.FolderName, trimmed, StringComparison.OrdinalIgnoreCase));
            return byDisplayName?.Group ?? GetLanguageGroupForLocale(trimmed);
        }

        /// <summary>
        /// Maps a locale such as "zh-Hans", "zh-TW", "ja" or "ru-RU" to its group; unknown locales
        /// give English.
        /// </summary>
        public static OcrLanguageGroup GetLanguageGroupForLocale(string locale)
        {
            // Null becomes empty and underscores become hyphens, so "zh_TW" is handled like
            // "zh-tw", and an empty string ends at English.
            string code = (locale ?? string.Empty).Trim().ToLowerInvariant().Replace('_', '-');
            // Traditional Chinese is checked first because those codes also start with "zh", which
            // the switch below maps to Simplified; "zh-Hant-HK" is caught by the prefix.
            if (code.StartsWith("zh-hant") || code is "zh-tw" or "zh-hk" or "zh-mo")
            {
                return OcrLanguageGroup.ChineseTraditional;
            }

            // Only the first subtag decides: "pt-BR" gives Latin and "sr-Latn" gives Cyrillic.
            string language = code.Split('-')[0];
            return language switch
            {
                "zh" => OcrLanguageGroup.Chinese,
                "ja" => OcrLanguageGroup.Japanese,
                "ko" => OcrLanguageGroup.Korean,
                "ru" or "uk" or "be" or "bg" or "sr" or "mk" or "kk" => OcrLanguageGroup.Cyrillic,
                "ar" or "fa" or "ur" => OcrLanguageGroup.Arabic,
                "hi" or "mr" or "ne" => OcrLanguageGroup.Devanagari,
                "th" => OcrLanguageGroup.Thai,
                "el" => OcrLanguageGroup.Greek,
                "fr" or "de" or "es" or "it" or "pt" or "nl" or "pl" or "cs" or "sk" or "sv" or "da" or "no" or "nb" or
                    "fi" or "hu" or "ro" or "tr" or "vi" or "id" or "ms" or "hr" or "sl" or "et" or "lv" or "lt" or "ca" => OcrLanguageGroup.Latin,
                _ => DefaultLanguageGroup
            };
        }

        public string GetDetectionModelPath(OcrDetectionVersion version)
        {
            return Path.Combine(BasePath, "det", GetVersionFolder(version), DetectionModelFileName);
        }

        public string GetLanguagePath(OcrLanguageGroup group)
        {
            return Path.Combine(BasePath, "rec", GetLanguageInfo(group).FolderName);
        }

        public string GetRecognitionModelPath(OcrLanguageGroup group)
        {
            return Path.Combine(GetLanguagePath(group), RecognitionModelFileName);
        }

        public string GetDictionaryPath(OcrLanguageGroup group)
        {
            return Path.Combine(GetLanguagePath(group), DictionaryFileName);
        }

        public string GetPreprocessingModelPath(string modelName)
        {
            return Path.Combine(BasePath, "preprocessing", modelName + ".onnx");
        }

        public bool IsDetectionModelInstalled(OcrDetectionVersion version)
        {
            return File.Exists(GetDetectionModelPath(version));
        }

        public bool IsLanguageModelInstalled(OcrLanguageGroup group)
        {
            // Both files are needed; a recognition model without its dictionary counts as not
            // installed.
            return File.Exists(GetRecognitionModelPath(group)) && File.Exists(GetDictionaryPath(group));
        }

        /// <summary>
        /// Ready when the group's recognition model and the detection model it needs are present.
        /// </summary>
        public bool IsReadyForLanguage(OcrLanguageGroup group)
        {
            // For example, Korean needs rec/korean plus det/v3/det.onnx, while English needs
            // det/v5/det.onnx.
            return IsLanguageModelInstalled(group) && IsDetectionModelInstalled(GetDetectionVersionForGroup(group));
        }

        public bool IsDefaultModelInstalled()
        {
            return IsReadyForLanguage(DefaultLanguageGroup);
        }

        public bool IsPreprocessingInstalled()
        {
            // All three files must exist; if any one is missing, the result is false.
            return PreprocessingModelNames.All(name => File.Exists(GetPreprocessingModelPath(name)));
        }

        /// <summary>
        /// Downloads whatever of the default models is missing. Progress is a fraction from 0 to 1
        /// with a status text.
        /// </summary>
        public async Task EnsureDefaultModelsAsync(
            IProgress<(double, string)>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Parts that are already installed are skipped, so progress can jump straight to 0.5
            // or to 1.0.
            var detectionVersion = GetDetectionVersionForGroup(DefaultLanguageGroup);
            if (!IsDetectionModelInstalled(detectionVersion))
            {
                // Detection fills 0 to 0.5 of the caller's range and recognition fills 0.5 to 1.
                // An inner 0.9 during the recognition download is reported as 0.5 + 0.5 × 0.9 =
                // 0.95.
                await DownloadDetectionModelAsync(detectionVersion, Scale(progress, 0.0, 0.5), cancellationToken);
            }

            if (!IsLanguageModelInstalled(DefaultLanguageGroup))
            {
                await DownloadLanguageModelAsync(DefaultLanguageGroup, Scale(progress, 0.5, 1.0), cancellationToken);
            }

            progress?.Report((1.0, "Installed"));
        }

        public Task DownloadDetectionModelAsync(
            OcrDetectionVersion version,
            IProgress<(double, string)>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // The zip is extracted straight into det/{v3|v5}, so det.onnx has to sit at the
            // archive root for IsDetectionModelInstalled to find it.
            string target = Path.GetDirectoryName(GetDetectionModelPath(version))!;
            return DownloadAndExtractAsync($"det-{GetVersionFolder(version)}.zip", target, "text detection model", progress, cancellationToken);
        }

        public Task DownloadLanguageModelAsync(
            OcrLanguageGroup group,
            IProgress<(double, string)>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var info = GetLanguageInfo(group);
            // The same rule applies here: rec.onnx and dict.txt must be at the root of
            // rec-{folder}.zip.
            return DownloadAndExtractAsync($"rec-{info.FolderName}.zip", GetLanguagePath(group), info.DisplayName + " language model", progress, cancellationToken);
        }

        private static OcrLanguageInfo Info(OcrLanguageGroup group, string folderName, string displayName, string languages, OcrDetectionVersion detectionVersion, string approxSize)
        {
            return new OcrLanguageInfo
            {
                Group = group,
                FolderName = folderName,
                DisplayName = displayName,
                Languages = languages,
                DetectionVersion = detectionVersion,
                ApproxSize = approxSize
            };
        }

        private static string GetVersionFolder(OcrDetectionVersion version)
        {
            // Every value other than V3 maps to "v5"; PPOCRv5 has the same value as V5.
            return version == OcrDetectionVersion.V3 ? "v3" : "v5";
        }

        private static IProgress<(double, string)>? Scale(IProgress<(double, string)>? progress, double from, double to)
        {
            if (progress == null)
            {
                return null;
            }

            // Maps an inner fraction f to from + (to - from) × f and passes the status text
            // through unchanged.
            return new InlineProgress(update => progress.Report((from + (to - from) * update.Item1, update.Item2)));
        }

        /// <summary>
        /// Downloads a zip of model files into a temp file and extracts it over the target folder.
        /// Failures throw, so the caller's download flow reports them.
        /// </summary>
        private static async Task DownloadAndExtractAsync(
            string packageName,
            string targetDirectory,
            string description,
            IProgress<(double, string)>? progress,
            CancellationToken cancellationToken)
        {
            // A GUID in the name keeps concurrent downloads from sharing a temp file.
            string tempFile = Path.Combine(Path.GetTempPath(), $"selmelia_ocr_{Guid.NewGuid():N}.zip");
            try
            {
                progress?.Report((0.0, $"Downloading {description}..."));
                // The download callback fills 0 to 0.9 of the range and shows a whole-number
                // percentage; the rest of the range is left for extraction.
                await HttpFileDownload.DownloadAsync(_httpClient, ModelDownloadBaseUrl + packageName, tempFile,
                    (read, total) => progress?.Report((0.9 * read / total, $"Downloading {description}... {read * 100 / total}%")),
                    cancellationToken);

                progress?.Report((0.9, $"Installing {description}..."));
                Directory.CreateDirectory(targetDirectory);
                // overwriteFiles replaces older model files in place, while files in the folder
                // that the archive lacks stay. The token is passed only to Task.Run, so it can
                // stop extraction from starting but cannot interrupt it once running.
                await Task.Run(() => ZipFile.ExtractToDirectory(tempFile, targetDirectory, overwriteFiles: true), cancellationToken);
                progress?.Report((1.0, $"Installed {description}"));
            }
            finally
            {
                // Runs after success, failure or cancellation; exceptions from the download or
                // extraction still propagate after this cleanup.
                try
                {
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
                catch (Exception)
                {
                    // A leftover temp file is harmless.
                }
            }
        }

        /// <summary>
        /// Reports synchronously, so scaled progress keeps the order of the underlying reports.
        /// </summary>
        private sealed class InlineProgress : IProgress<(double, string)>
        {
            /// <summary>
            /// Unlike Progress&lt;T&gt;, which posts reports through the captured
            /// SynchronizationContext, this calls the handler right away on the reporting thread.
            /// </summary>
            private readonly Action<(double, string)> _handler;

            public InlineProgress(Action<(double, string)> handler) => _handler = handler;

            public void Report((double, string) value) => _handler(value);
        }
    }
}
