/*
 * Converts office documents by running a LibreOffice executable headlessly, after finding that
 * executable among several candidate folders and caching the result for 30 minutes. ConvertAsync
 * checks the request against two static tables: input extension to document family, then family to
 * allowed output formats and export filter names. It then resolves the executable and runs one
 * attempt in a throwaway profile and temp environment, with one Safe Mode retry when the failure
 * looks like a crash or DLL startup error. A separate group of helpers maps app language codes to
 * LibreOffice language folders and ensures a language pack exists. It first checks for the folder,
 * then extracts a local .7z archive, then downloads an archive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Manages LibreOffice for document conversions via a bundled module.
    /// </summary>
    public static class LibreOfficeUtility
    {
        /// <summary>Coarse document family used to choose valid LibreOffice export filters.</summary>
        public enum LibreOfficeDocumentFamily
        {
            /// <summary>
            /// Default value of the enum, so TryGetDocumentFamily leaves this in its out parameter
            /// when an extension has no entry; no export filter table exists for it.
            /// </summary>
            Unknown,
            Writer,
            WriterWeb,
            Calc,
            Impress,
            Draw
        }

        /// <summary>
        /// Outcome of a single LibreOffice process run, which ConvertAsync inspects to decide
        /// between success, a Safe Mode retry or a specific error message.
        /// </summary>
        private sealed class LibreOfficeExecutionResult
        {
            public bool Success { get; init; }
            /// <summary>
            /// The real process exit code. When the process could not be started at all, this is
            /// instead LibreOfficeDllInitExitCode or int.MinValue, and int.MinValue matches none of
            /// the retry codes.
            /// </summary>
            public int ExitCode { get; init; }
            public string StdOutput { get; init; } = string.Empty;
            public string StdError { get; init; } = string.Empty;
            public string ErrorMessage { get; init; } = string.Empty;
            /// <summary>
            /// Set on the Safe Mode run so that ShouldRetryInSafeMode refuses a second retry, which
            /// keeps each conversion to at most two process launches.
            /// </summary>
            public bool UsedSafeMode { get; init; }
        }

        /// <summary>
        /// Folder name used for the module directory under each resource root and as the key passed
        /// to ResourcePathResolver.
        /// </summary>
        private const string LibreOfficeFolder = "libreoffice";
        /// <summary>
        /// Checked first among the candidates in GetExecutablePathFromInstallRoot. Path.Combine
        /// keeps the forward slash, which Windows file APIs accept.
        /// </summary>
        private const string ExecutableRelativePath = @"program/soffice.com";
        /// <summary>
        /// Each language pack is a subfolder here named with a LibreOffice code such as pt_BR,
        /// which is how IsLanguagePackInstalled and EnsureLanguagePackAsync detect it.
        /// </summary>
        private const string ResourceFolderRelativePath = @"program/resource";

        // Windows exceptions that indicate LibreOffice crashed or could not start due to a native DLL issue.
        private const int LibreOfficeCrashExitCode = unchecked((int)0xE06D7363);
        /// <summary>
        /// These three codes count both as a retry trigger and as a DLL startup failure. The crash
        /// code above only triggers the Safe Mode retry.
        /// </summary>
        private const int LibreOfficeDllInitExitCode = unchecked((int)0xC0000142);
        private const int LibreOfficeDllNotFoundExitCode = unchecked((int)0xC0000135);
        private const int LibreOfficeBadImageExitCode = unchecked((int)0xC000007B);

        // ── Readiness cache ──────────────────────────────────────────────────
        private static bool?    _cachedInstalled        = null;
        /// <summary>
        /// A positive result is stored as this path; a negative one as _cachedInstalled false plus
        /// _cachedFailureReason. Both expire together at _cacheExpiry.
        /// </summary>
        private static string?  _cachedExecutablePath   = null;
        private static string?  _cachedFailureReason    = null;
        /// <summary>
        /// DateTime.MinValue means already expired, so every cache check falls through to a fresh
        /// probe.
        /// </summary>
        private static DateTime _cacheExpiry            = DateTime.MinValue;
        /// <summary>
        /// Lifetime applied to both positive and negative answers, so a newly installed module can
        /// stay undetected for up to 30 minutes unless InvalidateCache is called.
        /// </summary>
        private static readonly TimeSpan CacheLifetime  = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Keys include the leading dot and compare case-insensitively, matching
        /// NormalizeInputExtension output such as ".docx". Note that .pdf input maps to Draw, so a
        /// PDF can only be exported to .odg, .otg or .pdf.
        /// </summary>
        private static readonly Dictionary<string, LibreOfficeDocumentFamily> InputFamilyByExtension =
            new Dictionary<string, LibreOfficeDocumentFamily>(StringComparer.OrdinalIgnoreCase)
            {
                [".doc"] = LibreOfficeDocumentFamily.Writer,
                [".docm"] = LibreOfficeDocumentFamily.Writer,
                [".docx"] = LibreOfficeDocumentFamily.Writer,
                [".dot"] = LibreOfficeDocumentFamily.Writer,
                [".dotm"] = LibreOfficeDocumentFamily.Writer,
                [".dotx"] = LibreOfficeDocumentFamily.Writer,
                [".epub"] = LibreOfficeDocumentFamily.Writer,
                [".fodt"] = LibreOfficeDocumentFamily.Writer,
                [".md"] = LibreOfficeDocumentFamily.Writer,
                [".markdown"] = LibreOfficeDocumentFamily.Writer,
                [".odt"] = LibreOfficeDocumentFamily.Writer,
                [".ott"] = LibreOfficeDocumentFamily.Writer,
                [".rtf"] = LibreOfficeDocumentFamily.Writer,
                [".text"] = LibreOfficeDocumentFamily.Writer,
                [".txt"] = LibreOfficeDocumentFamily.Writer,
                [".wps"] = LibreOfficeDocumentFamily.Writer,
                [".wpt"] = LibreOfficeDocumentFamily.Writer,
                [".htm"] = LibreOfficeDocumentFamily.WriterWeb,
                [".html"] = LibreOfficeDocumentFamily.WriterWeb,
                [".oth"] = LibreOfficeDocumentFamily.WriterWeb,
                [".sxw"] = LibreOfficeDocumentFamily.WriterWeb,
                [".xhtml"] = LibreOfficeDocumentFamily.WriterWeb,
                [".csv"] = LibreOfficeDocumentFamily.Calc,
                [".dbf"] = LibreOfficeDocumentFamily.Calc,
                [".dif"] = LibreOfficeDocumentFamily.Calc,
                [".et"] = LibreOfficeDocumentFamily.Calc,
                [".ett"] = LibreOfficeDocumentFamily.Calc,
                [".fods"] = LibreOfficeDocumentFamily.Calc,
                [".ods"] = LibreOfficeDocumentFamily.Calc,
                [".ots"] = LibreOfficeDocumentFamily.Calc,
                [".slk"] = LibreOfficeDocumentFamily.Calc,
                [".sylk"] = LibreOfficeDocumentFamily.Calc,
                [".tab"] = LibreOfficeDocumentFamily.Calc,
                [".tsv"] = LibreOfficeDocumentFamily.Calc,
                [".xlc"] = LibreOfficeDocumentFamily.Calc,
                [".xlk"] = LibreOfficeDocumentFamily.Calc,
                [".xlm"] = LibreOfficeDocumentFamily.Calc,
                [".xls"] = LibreOfficeDocumentFamily.Calc,
                [".xlsm"] = LibreOfficeDocumentFamily.Calc,
                [".xlsx"] = LibreOfficeDocumentFamily.Calc,
                [".xlt"] = LibreOfficeDocumentFamily.Calc,
                [".xltm"] = LibreOfficeDocumentFamily.Calc,
                [".xltx"] = LibreOfficeDocumentFamily.Calc,
                [".xlw"] = LibreOfficeDocumentFamily.Calc,
                [".dps"] = LibreOfficeDocumentFamily.Impress,
                [".dpt"] = LibreOfficeDocumentFamily.Impress,
                [".fodp"] = LibreOfficeDocumentFamily.Impress,
                [".odp"] = LibreOfficeDocumentFamily.Impress,
                [".otp"] = LibreOfficeDocumentFamily.Impress,
                [".pot"] = LibreOfficeDocumentFamily.Impress,
                [".potm"] = LibreOfficeDocumentFamily.Impress,
                [".potx"] = LibreOfficeDocumentFamily.Impress,
                [".pps"] = LibreOfficeDocumentFamily.Impress,
                [".ppsx"] = LibreOfficeDocumentFamily.Impress,
                [".ppt"] = LibreOfficeDocumentFamily.Impress,
                [".pptm"] = LibreOfficeDocumentFamily.Impress,
                [".pptx"] = LibreOfficeDocumentFamily.Impress,
                [".fodg"] = LibreOfficeDocumentFamily.Draw,
                [".odg"] = LibreOfficeDocumentFamily.Draw,
                [".otg"] = LibreOfficeDocumentFamily.Draw,
                [".pdf"] = LibreOfficeDocumentFamily.Draw,
            };

        /// <summary>
        /// Outer key is the family from InputFamilyByExtension. Inner keys are output formats
        /// without a dot, matching NormalizeFormatOrExtension. Values are LibreOffice export filter
        /// names handed to LibreOfficeFilterBuilder. A format missing from a family's table makes
        /// CanConvert reject the request.
        /// </summary>
        private static readonly IReadOnlyDictionary<LibreOfficeDocumentFamily, IReadOnlyDictionary<string, string>> ExportFiltersByFamily =
            new Dictionary<LibreOfficeDocumentFamily, IReadOnlyDictionary<string, string>>
            {
                [LibreOfficeDocumentFamily.Writer] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["csv"] = "Text (encoded)",
                    ["doc"] = "MS Word 97",
                    ["docx"] = "MS Word 2007 XML",
                    ["dotx"] = "MS Word 2007 XML Template",
                    ["epub"] = "EPUB",
                    ["htm"] = "HTML (StarWriter)",
                    ["html"] = "HTML (StarWriter)",
                    ["markdown"] = "Markdown",
                    ["md"] = "Markdown",
                    ["odt"] = "writer8",
                    ["ott"] = "writer8_template",
                    ["pdf"] = "writer_pdf_Export",
                    ["rtf"] = "Rich Text Format",
                    ["tab"] = "Text (encoded)",
                    ["tsv"] = "Text (encoded)",
                    ["txt"] = "Text (encoded)",
                    ["xhtml"] = "HTML (StarWriter)",
                },
                [LibreOfficeDocumentFamily.WriterWeb] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["csv"] = "Text (encoded) (StarWriter/Web)",
                    ["htm"] = "HTML",
                    ["html"] = "HTML",
                    ["odt"] = "writerweb8_writer",
                    ["pdf"] = "writer_web_pdf_Export",
                    ["tab"] = "Text (encoded) (StarWriter/Web)",
                    ["tsv"] = "Text (encoded) (StarWriter/Web)",
                    ["txt"] = "Text (encoded) (StarWriter/Web)",
                    ["xhtml"] = "HTML",
                },
                [LibreOfficeDocumentFamily.Calc] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["csv"] = "Text - txt - csv (StarCalc)",
                    ["htm"] = "HTML (StarCalc)",
                    ["html"] = "HTML (StarCalc)",
                    ["ods"] = "calc8",
                    ["ots"] = "calc8_template",
                    ["pdf"] = "calc_pdf_Export",
                    ["tab"] = "Text - txt - csv (StarCalc)",
                    ["tsv"] = "Text - txt - csv (StarCalc)",
                    ["txt"] = "Text - txt - csv (StarCalc)",
                    ["xhtml"] = "HTML (StarCalc)",
                    ["xls"] = "MS Excel 97",
                    ["xlsx"] = "Calc MS Excel 2007 XML",
                    ["xltx"] = "Calc MS Excel 2007 XML Template",
                },
                [LibreOfficeDocumentFamily.Impress] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["odp"] = "impress8",
                    ["otp"] = "impress8_template",
                    ["pdf"] = "impress_pdf_Export",
                    ["ppt"] = "MS PowerPoint 97",
                    ["pptx"] = "Impress MS PowerPoint 2007 XML",
                    ["potx"] = "Impress MS PowerPoint 2007 XML Template",
                },
                [LibreOfficeDocumentFamily.Draw] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["odg"] = "draw8",
                    ["otg"] = "draw8_template",
                    ["pdf"] = "draw_pdf_Export",
                }
            };

        /// <summary>
        /// Clears every readiness field and expires the cache, so the next resolve call probes the
        /// disk again instead of reusing a cached answer.
        /// </summary>
        public static void InvalidateCache()
        {
            _cachedInstalled      = null;
            _cachedExecutablePath = null;
            _cachedFailureReason  = null;
            _cacheExpiry          = DateTime.MinValue;
        }

        public static bool IsLibreOfficeInstalled()
        {
            // Answers from the cache while it is valid, positive or negative, without touching the
            // disk.
            if (_cachedInstalled.HasValue && DateTime.Now < _cacheExpiry)
                return _cachedInstalled.Value;
            // On a miss the full resolve runs, which also refreshes the cache for later callers.
            return TryResolveLibreOfficeExecutable(out _, out _);
        }

        /// <summary>
        /// Returns the LibreOffice install root, falling back to the resolved tool path.
        /// </summary>
        public static string GetLibreOfficeInstallPath()
        {
            // Prefers the folder that actually holds the executable, so a custom or system install
            // is reported correctly.
            if (TryResolveLibreOfficeExecutable(out var executablePath, out _))
            {
                // For example, ...\libreoffice\program\soffice.com yields ...\libreoffice, because
                // a parent folder named program is stepped over.
                var installRoot = GetInstallRootFromExecutable(executablePath);
                if (!string.IsNullOrEmpty(installRoot))
                    return installRoot;
            }
            // Used when nothing resolves or no root can be derived; the returned path may not
            // exist.
            return ResourcePathResolver.ResolveToolOrModelPath(LibreOfficeFolder);
        }

        // ─── Language pack helpers ────────────────────────────────────────────

        /// <summary>
        /// Returns the LibreOffice language file directory.
        /// </summary>
        public static string GetLanguageResourcePath()
        {
            // Roots are searched in the order ResourcePathResolver gives them, and the first
            // existing resource folder wins.
            foreach (var root in ResourcePathResolver.GetResourceRoots())
            {
                // Check tools/libreoffice/program/resource first
                var toolPath = Path.Combine(root, "tools", LibreOfficeFolder, ResourceFolderRelativePath);
                if (Directory.Exists(toolPath)) return toolPath;

                // Fallback checking directly inside libreoffice folder (some custom builds might not use tools/)
                var fallbackPath = Path.Combine(root, LibreOfficeFolder, ResourceFolderRelativePath);
                if (Directory.Exists(fallbackPath)) return fallbackPath;
            }
            // Reached only when no root contains the folder, so the returned path can point to a
            // directory that does not exist yet.
            return ResourcePathResolver.ResolveResourcePath(LibreOfficeFolder, ResourceFolderRelativePath);
        }

        public static bool IsLanguagePackInstalled(string languageCode)
        {
            // Null or empty codes are rejected here, because combining an empty code would test
            // the resource folder itself.
            if (string.IsNullOrEmpty(languageCode)) return false;
            var resPath = GetLanguageResourcePath();
            // A pack counts as installed by folder presence alone; its contents are not checked.
            return Directory.Exists(Path.Combine(resPath, languageCode));
        }

        /// <summary>
        /// Translates an app language code (like pt-BR) to a LibreOffice language folder name (pt_BR).
        /// </summary>
        public static string SelmeliaToLibreOfficeLanguageCode(string selmeliaLanguage)
        {
            // Empty or null input falls back to en_US.
            if (string.IsNullOrEmpty(selmeliaLanguage)) return "en_US";
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "en-US", "en_US" }, { "en-GB", "en_GB" }, { "en-ZA", "en_ZA" },
                { "pt-BR", "pt_BR" }, { "zh-CN", "zh_CN" }, { "zh-TW", "zh_TW" },
                { "bn-IN", "bn_IN" }, { "pa-IN", "pa_IN" }, { "sa-IN", "sa_IN" }, { "sw-TZ", "sw_TZ" },
                { "nb-NO", "nb" }, { "nn-NO", "nn" }, { "ca-ES-valencia", "ca@valencia" },
                { "kmr-Latn", "kmr@latin" }, { "sr-Latn", "sr@latin" }, { "sat-Olck", "sat_Olck" }
            };
            // Unmapped codes only have hyphens swapped for underscores, for example "es-MX"
            // becomes "es_MX" and "fr" stays "fr". Mapped ones can change shape, for example
            // "nb-NO" becomes "nb".
            return map.TryGetValue(selmeliaLanguage, out var code) ? code : selmeliaLanguage.Replace("-", "_");
        }

        /// <summary>
        /// Returns the list of standard language packs (installed along with module).
        /// </summary>
        public static HashSet<string> GetBaseLanguages()
        {
            // A new set is built on every call, so callers may modify it freely.
            // EnsureLanguagePackAsync uses it to avoid downloading these codes.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ar", "common", "de", "en_GB", "en_US", "en_ZA", "en_AU", "en_CA", "en_NZ",
                "es", "fr", "it", "ja", "ko", "pt", "pt_BR", "ru", "zh_CN", "zh_TW"
            };
        }

        public static string GetFriendlyLanguageName(string languageCode)
        {
            // Lookup is case-insensitive on LibreOffice folder codes. An unknown code, such as
            // "en_AU", is returned unchanged as its own display name.
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "ar", "Arabic" }, { "de", "German" }, { "en_GB", "English (UK)" }, { "en_ZA", "English (South Africa)" },
                { "es", "Spanish" }, { "fr", "French" }, { "it", "Italian" }, { "ja", "Japanese" }, { "ko", "Korean" },
                { "pt", "Portuguese" }, { "pt_BR", "Portuguese (Brazil)" }, { "ru", "Russian" }, { "zh_CN", "Chinese (Simplified)" }, { "zh_TW", "Chinese (Traditional)" },
                { "af", "Afrikaans" }, { "am", "Amharic" }, { "bg", "Bulgarian" }, { "bn", "Bengali" }, { "ca", "Catalan" },
                { "cs", "Czech" }, { "da", "Danish" }, { "el", "Greek" }, { "fi", "Finnish" }, { "he", "Hebrew" },
                { "hi", "Hindi" }, { "hr", "Croatian" }, { "hu", "Hungarian" }, { "id", "Indonesian" }, { "is", "Icelandic" },
                { "ka", "Georgian" }, { "kk", "Kazakh" }, { "km", "Khmer" }, { "kn", "Kannada" }, { "lo", "Lao" },
                { "lt", "Lithuanian" }, { "lv", "Latvian" }, { "mk", "Macedonian" }, { "ml", "Malayalam" }, { "mn", "Mongolian" },
                { "mr", "Marathi" }, { "my", "Burmese" }, { "nb", "Norwegian (Bokmål)" }, { "ne", "Nepali" }, { "nl", "Dutch" },
                { "nn", "Norwegian (Nynorsk)" }, { "pl", "Polish" }, { "ro", "Romanian" }, { "si", "Sinhala" }, { "sk", "Slovak" },
                { "sl", "Slovenian" }, { "sq", "Albanian" }, { "sr", "Serbian" }, { "sv", "Swedish" }, { "ta", "Tamil" },
                { "te", "Telugu" }, { "th", "Thai" }, { "tr", "Turkish" }, { "uk", "Ukrainian" }, { "vi", "Vietnamese" },
                { "zu", "Zulu" }
            };
            return names.TryGetValue(languageCode, out var name) ? name : languageCode;
        }
        /// <summary>
        /// Resolves soffice.com from any folder supplied inside the libreoffice module.
        /// </summary>
        public static bool TryResolveLibreOfficeExecutable(out string executablePath, out string failureReason)
        {
            // Cache hit — valid positive or definitive negative
            if (_cachedExecutablePath != null && DateTime.Now < _cacheExpiry && File.Exists(_cachedExecutablePath))
            {
                executablePath = _cachedExecutablePath;
                failureReason = string.Empty;
                return true;
            }
            // A cached negative answer is returned with its stored reason until expiry. If a
            // cached positive path has vanished, _cachedInstalled is still true, so this check is
            // skipped and the full probe below runs again.
            if (_cachedInstalled == false && DateTime.Now < _cacheExpiry)
            {
                executablePath = string.Empty;
                failureReason = _cachedFailureReason ?? "Not found";
                return false;
            }

            // Candidate folders come lazily from EnumerateLibreOfficeDirectories, and
            // IsValidLibreOfficeDirectory is the test each candidate must pass to be chosen as the
            // install root.
            if (ModuleInstallResolver.TryResolveModuleDirectory(
                ModuleManager.ModuleType.LibreOffice,
                EnumerateLibreOfficeDirectories(),
                IsValidLibreOfficeDirectory,
                out var resolvedInstallRoot))
            {
                // The root is checked again here, so a root that ModuleInstallResolver returns
                // without a usable executable still ends in the negative path below.
                var resolvedExecutable = GetExecutablePathFromInstallRoot(resolvedInstallRoot!);
                if (!string.IsNullOrEmpty(resolvedExecutable) && File.Exists(resolvedExecutable))
                {
                    executablePath = resolvedExecutable;
                    failureReason = string.Empty;
                    _cachedExecutablePath = resolvedExecutable;
                    _cachedInstalled = true;
                    _cacheExpiry = DateTime.Now + CacheLifetime;
                    return true;
                }
            }

            // Any failure caches a negative result for CacheLifetime, so repeated calls stop
            // re-scanning the disk.
            executablePath = string.Empty;
            failureReason = "LibreOffice (soffice.com) not found";
            _cachedExecutablePath = null;
            _cachedInstalled = false;
            _cachedFailureReason = failureReason;
            _cacheExpiry = DateTime.Now + CacheLifetime;
            return false;
        }

        /// <summary>
        /// Iterator producing candidate install roots in priority order: custom module path, each
        /// resource root, the app's folder under local application data, then Program Files and
        /// Program Files (x86). Each of the first two sources offers a tools\libreoffice and a
        /// plain libreoffice variant.
        /// </summary>
        private static IEnumerable<string> EnumerateLibreOfficeDirectories()
        {
            // Settings load only when enumeration starts, because the body of an iterator runs
            // lazily.
            var settings = UserSettings.LoadSettings();
            if (!string.IsNullOrEmpty(settings?.CustomModuleInstallPath))
            {
                yield return Path.Combine(settings.CustomModuleInstallPath!, "tools", LibreOfficeFolder);
                yield return Path.Combine(settings.CustomModuleInstallPath!, LibreOfficeFolder);
            }

            foreach (var root in ResourcePathResolver.GetResourceRoots())
            {
                yield return Path.Combine(root, "tools", LibreOfficeFolder);
                yield return Path.Combine(root, LibreOfficeFolder);
            }

            // Special folder lookups can return an empty string, so each system location is
            // yielded only when present.
            var localAppDataCacheRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppDataCacheRoot))
            {
                yield return Path.Combine(localAppDataCacheRoot, "Selmelia", "Resources", LibreOfficeFolder);
            }

            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (!string.IsNullOrEmpty(programFiles))
            {
                yield return Path.Combine(programFiles, "LibreOffice");
            }

            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            if (!string.IsNullOrEmpty(programFilesX86))
            {
                yield return Path.Combine(programFilesX86, "LibreOffice");
            }
        }

        /// <summary>
        /// A folder is valid only when one of the executable candidates exists inside it.
        /// </summary>
        private static bool IsValidLibreOfficeDirectory(string installRoot)
        {
            var executablePath = GetExecutablePathFromInstallRoot(installRoot);
            return !string.IsNullOrEmpty(executablePath) && File.Exists(executablePath);
        }

        private static string? GetExecutablePathFromInstallRoot(string installRoot)
        {
            if (string.IsNullOrWhiteSpace(installRoot))
                return null;

            // Relative roots are made absolute against the current directory, so the returned
            // executable path is always absolute.
            var normalizedRoot = Path.GetFullPath(installRoot);
            // Candidates are tried in order, so with root D:\lo, D:\lo\program/soffice.com beats
            // D:\lo\program\soffice.exe, which beats D:\lo\soffice.com and then D:\lo\soffice.exe.
            // The result is null when none exists.
            return new[]
            {
                Path.Combine(normalizedRoot, ExecutableRelativePath),
                Path.Combine(normalizedRoot, "program", "soffice.exe"),
                Path.Combine(normalizedRoot, "soffice.com"),
                Path.Combine(normalizedRoot, "soffice.exe"),
            }.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Inverse of GetExecutablePathFromInstallRoot. D:\lo\program\soffice.exe gives D:\lo,
        /// while D:\lo\soffice.exe gives D:\lo unchanged.
        /// </summary>
        private static string? GetInstallRootFromExecutable(string executablePath)
        {
            if (string.IsNullOrWhiteSpace(executablePath))
                return null;

            var executableDirectory = Path.GetDirectoryName(executablePath);
            if (string.IsNullOrEmpty(executableDirectory))
                return null;

            // The folder name is compared case-insensitively, so PROGRAM is stepped over as well.
            if (string.Equals(Path.GetFileName(executableDirectory), "program", StringComparison.OrdinalIgnoreCase))
                return Path.GetFullPath(Path.Combine(executableDirectory, ".."));

            return executableDirectory;
        }

        // ── Public download / ensure ──────────────────────────────────────────────

        /// <summary>
        /// Extracts the bundled LibreOffice module if not already present.
        /// </summary>
        public static async Task EnsureLibreOfficeAsync()
        {
            // Extraction is delegated entirely. The readiness cache is not reset here, so a prior
            // negative answer can persist until InvalidateCache or expiry.
            await ToolExtractionService.EnsureExtractedAsync(ToolExtractionService.BundledTool.LibreOffice);
        }

        /// <summary>
        /// Returns true once the language folder exists. It tries, in order, an existing folder, a
        /// local .7z archive beside it, and a download; base languages are never downloaded.
        /// </summary>
        public static async Task<bool> EnsureLanguagePackAsync(string libreLanguageCode, CancellationToken ct = default)
        {
            var resourcePath = GetLanguageResourcePath();
            if (string.IsNullOrEmpty(resourcePath)) return false;

            var langFolder = Path.Combine(resourcePath, libreLanguageCode);
            // An existing folder short-circuits everything else, including any archive left next
            // to it.
            if (Directory.Exists(langFolder)) return true;

            // Check if the pack was placed as a 7z archive in the resource folder.
            // Extract it to the resource root so the directory appears naturally.
            var langArchive = Path.Combine(resourcePath, libreLanguageCode + ".7z");
            if (File.Exists(langArchive))
            {
                try
                {
                    var sevenZip = ToolExtractionService.Get7zaPath();
                    var psi = new ProcessStartInfo
                    {
                        FileName               = sevenZip,
                        UseShellExecute        = false,
                        CreateNoWindow         = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError  = true,
                    };
                    // 7-Zip arguments: x extracts with full paths, -o sets the output folder with
                    // no space after the switch, and -y answers yes to overwrite prompts. This
                    // assumes the archive contains a top-level folder named after the code.
                    psi.ArgumentList.Add("x");
                    psi.ArgumentList.Add(langArchive);
                    psi.ArgumentList.Add("-o" + resourcePath);
                    psi.ArgumentList.Add("-y");

                    using var p = ExternalProcessManager.Start(psi, "7-Zip LibreOffice language extraction");
                    if (p != null)
                    {
                        // Cancellation throws out of this wait and is swallowed by the catch
                        // below, after which the method continues with the base-language check.
                        await p.WaitForExitAsync(ct);
                        if (p.ExitCode == 0)
                        {
                            // The archive is removed only after a clean extraction, so a failed
                            // one stays for the next attempt. A failure to delete is ignored.
                            try { File.Delete(langArchive); } catch { }
                            if (Directory.Exists(langFolder))
                                return true;
                        }
                    }
                }
                catch (Exception) { }
            }

            // Base packages ship with the module — nothing to download
            if (GetBaseLanguages().Contains(libreLanguageCode))
                return Directory.Exists(langFolder);

            return await DownloadLanguagePackAsync(libreLanguageCode, resourcePath, ct);
        }

        /// <summary>
        /// Downloads the pack to a temp file, extracts it into resourcePath and returns true only
        /// when 7-Zip exits with 0. Whether the language folder then exists is not checked.
        /// </summary>
        private static async Task<bool> DownloadLanguagePackAsync(string langCode, string resourcePath, CancellationToken ct)
        {
            var url      = $"https://downloads.example/libre-languages/{langCode}.7z";
            // The file name is fixed per code, so a leftover from an earlier run is overwritten by
            // FileMode.Create.
            var tempFile = Path.Combine(Path.GetTempPath(), $"libre_lang_{langCode}.7z");
            try
            {
                using var client = new System.Net.Http.HttpClient();
                using var response = await client.GetAsync(url, ct);
                if (!response.IsSuccessStatusCode) return false;

                // The inner using closes the file before extraction starts, so 7-Zip can open a
                // complete, unlocked archive.
                using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
                    await response.Content.CopyToAsync(fs);

                var sevenZip = ToolExtractionService.Get7zaPath();
                var psi = new ProcessStartInfo
                {
                    FileName               = sevenZip,
                    UseShellExecute        = false,
                    CreateNoWindow         = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                };
                psi.ArgumentList.Add("x");
                psi.ArgumentList.Add(tempFile);
                psi.ArgumentList.Add("-o" + resourcePath);
                psi.ArgumentList.Add("-y");
                using var p = ExternalProcessManager.Start(psi, "7-Zip LibreOffice language extraction");
                if (p != null)
                {
                    await p.WaitForExitAsync(ct);
                    return p.ExitCode == 0;
                }
                return false;
            }
            catch (Exception) { return false; }
            finally
            {
                // The temp archive is always removed, whatever the outcome, and a delete failure
                // is ignored.
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
            }
        }

        // ── Conversion ───────────────────────────────────────────────────────

        /// <summary>
        /// Converts a document using LibreOffice. Returns (success, errorMessage).
        /// </summary>
        public static async Task<(bool success, string error)> ConvertAsync(
            string inputPath,
            string outputFormat,
            string outputDirectory,
            string? filterOptions         = null,
            CancellationToken cancellationToken = default)
        {
            // For example, " .PDF " becomes "pdf", the form used as a key in
            // ExportFiltersByFamily.
            var normalizedFormat = NormalizeFormatOrExtension(outputFormat);
            // The compatibility check comes before executable resolution, so an unsupported pair
            // fails without touching the disk or the cache.
            if (!CanConvert(inputPath, normalizedFormat, out var compatibilityError))
                return (false, compatibilityError);

            if (!TryResolveLibreOfficeExecutable(out var executablePath, out var resolveError))
                return (false, resolveError);

            if (!File.Exists(inputPath))
                return (false, $"Input file not found: {inputPath}");

            // The output folder is created on demand; a failure becomes an error tuple instead of
            // an exception.
            if (!Directory.Exists(outputDirectory))
            {
                try { Directory.CreateDirectory(outputDirectory); }
                catch (Exception ex) { return (false, $"Failed to create output directory: {ex.Message}"); }
            }

            var preferredFilter = GetPreferredExportFilter(inputPath, normalizedFormat);
            // The preferred filter is non-null here, because CanConvert already confirmed the
            // family and format pair.
            var formatSpec = LibreOfficeFilterBuilder.BuildFilterSpecification(normalizedFormat, filterOptions, preferredFilter);

            try
            {
                // The first attempt runs without Safe Mode; each attempt gets its own isolated
                // profile directory.
                var primaryAttempt = await ExecuteLibreOfficeAttemptAsync(
                    executablePath,
                    inputPath,
                    formatSpec,
                    outputDirectory,
                    useSafeMode: false,
                    cancellationToken);
                if (primaryAttempt.Success)
                {
                    return (true, string.Empty);
                }

                // Ordinary conversion failures, such as a non-zero exit with no crash signs, are
                // returned at once with LibreOffice's own output in the message.
                if (!ShouldRetryInSafeMode(primaryAttempt))
                {
                    if (IsLibreOfficeDllInitializationFailure(primaryAttempt))
                        return (false, BuildLibreOfficeDllInitializationFailureMessage());

                    return (false, primaryAttempt.ErrorMessage);
                }

                var safeModeAttempt = await ExecuteLibreOfficeAttemptAsync(
                    executablePath,
                    inputPath,
                    formatSpec,
                    outputDirectory,
                    useSafeMode: true,
                    cancellationToken);
                if (safeModeAttempt.Success)
                {
                    return (true, string.Empty);
                }

                // Both attempts are checked, so a DLL startup code seen only on the first run
                // still produces the dedicated message.
                if (IsLibreOfficeDllInitializationFailure(primaryAttempt) || IsLibreOfficeDllInitializationFailure(safeModeAttempt))
                    return (false, BuildLibreOfficeDllInitializationFailureMessage());

                return (false, $"LibreOffice crashed during conversion and the Safe Mode retry also failed: {safeModeAttempt.ErrorMessage}");
            }
            catch (Exception ex)
            {
                // Exceptions from the attempt path, such as directory creation errors, are also
                // scanned for DLL startup codes before the generic message is used.
                if (ContainsLibreOfficeDllInitializationText(ex.Message))
                    return (false, BuildLibreOfficeDllInitializationFailureMessage());

                return (false, $"Conversion failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Validates in three steps: the output format must be non-empty, the input extension must
        /// map to a family, and that family must list the format. For example, sheet.xlsx to docx
        /// fails at the third step and lists the Calc outputs from .csv to .xltx in sorted order.
        /// </summary>
        public static bool CanConvert(string inputPath, string outputFormat, out string failureReason)
        {
            // Set to empty up front, so every return path leaves a defined out value.
            failureReason = string.Empty;

            var normalizedFormat = NormalizeFormatOrExtension(outputFormat);
            if (string.IsNullOrEmpty(normalizedFormat))
            {
                failureReason = "LibreOffice conversion skipped because no output format was specified.";
                return false;
            }

            // Only the extension is inspected; the file's existence and content are not checked
            // here.
            if (!TryGetDocumentFamily(inputPath, out var family))
            {
                var inputExtension = NormalizeInputExtension(inputPath);
                failureReason = $"LibreOffice conversion skipped because Selmelia does not map {inputExtension} to a supported LibreOffice document family.";
                return false;
            }

            if (!ExportFiltersByFamily.TryGetValue(family, out var allowedFilters) || !allowedFilters.ContainsKey(normalizedFormat))
            {
                var inputExtension = NormalizeInputExtension(inputPath);
                // The "none" branch covers a family with no filter table, which the input table
                // never produces in practice.
                var supportedOutputs = allowedFilters == null
                    ? "none"
                    : string.Join(", ", allowedFilters.Keys.OrderBy(ext => ext).Select(ext => "." + ext));
                failureReason = $"LibreOffice conversion skipped because bundled LibreOffice does not export {inputExtension} ({GetFamilyDisplayName(family)}) to .{normalizedFormat}. Supported outputs for this family: {supportedOutputs}.";
                return false;
            }

            return true;
        }

        public static bool TryGetDocumentFamily(string inputPath, out LibreOfficeDocumentFamily family)
        {
            var extension = NormalizeInputExtension(inputPath);
            // For example, "C:\a\Report.DOCX" normalizes to ".docx" and yields Writer.
            return InputFamilyByExtension.TryGetValue(extension, out family);
        }

        /// <summary>
        /// Returns the LibreOffice filter name for the pair, or null when the family or format is
        /// unknown. ConvertAsync passes it on to LibreOfficeFilterBuilder.
        /// </summary>
        public static string? GetPreferredExportFilter(string inputPath, string outputFormat)
        {
            if (!TryGetDocumentFamily(inputPath, out var family))
                return null;

            var normalizedFormat = NormalizeFormatOrExtension(outputFormat);
            if (string.IsNullOrEmpty(normalizedFormat))
                return null;

            if (ExportFiltersByFamily.TryGetValue(family, out var allowedFilters) &&
                allowedFilters.TryGetValue(normalizedFormat, out var filterName))
            {
                return filterName;
            }

            return null;
        }

        /// <summary>
        /// Accepts a full path or a bare extension. "notes.TXT" gives ".txt"; "docx" has no
        /// extension by Path.GetExtension, so the whole string becomes ".docx"; null or blank gives
        /// an empty string.
        /// </summary>
        private static string NormalizeInputExtension(string inputPath)
        {
            var extension = Path.GetExtension(inputPath) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(extension) && !string.IsNullOrWhiteSpace(inputPath))
            {
                extension = inputPath;
            }
            if (string.IsNullOrWhiteSpace(extension))
                return string.Empty;
            if (!extension.StartsWith("."))
                extension = "." + extension;
            return extension.Trim().ToLowerInvariant();
        }

        private static string NormalizeFormatOrExtension(string formatOrExtension)
        {
            if (string.IsNullOrWhiteSpace(formatOrExtension))
                return string.Empty;
            // Only leading dots are removed after trimming, so ".pdf" and "PDF" both become "pdf".
            return formatOrExtension.Trim().TrimStart('.').ToLowerInvariant();
        }

        /// <summary>
        /// Used only to build the readable text in CanConvert failure messages.
        /// </summary>
        private static string GetFamilyDisplayName(LibreOfficeDocumentFamily family)
        {
            return family switch
            {
                LibreOfficeDocumentFamily.Writer => "Writer document",
                LibreOfficeDocumentFamily.WriterWeb => "Writer web document",
                LibreOfficeDocumentFamily.Calc => "Calc spreadsheet",
                LibreOfficeDocumentFamily.Impress => "Impress presentation",
                LibreOfficeDocumentFamily.Draw => "Draw document",
                _ => "unknown document family"
            };
        }

        private static async Task<LibreOfficeExecutionResult> ExecuteLibreOfficeAttemptAsync(
            string executablePath,
            string inputPath,
            string formatSpec,
            string outputDirectory,
            bool useSafeMode,
            CancellationToken cancellationToken)
        {
            // A new GUID folder per attempt keeps concurrent or retried conversions from sharing a
            // LibreOffice profile or its lock files.
            var attemptDirectory = Path.Combine(Path.GetTempPath(), "SelmeliaLibreOffice", Guid.NewGuid().ToString("N"));
            var userProfile = Path.Combine(attemptDirectory, "profile");
            var tempDirectory = Path.Combine(attemptDirectory, "temp");
            var appDataDirectory = Path.Combine(attemptDirectory, "appdata");
            var localAppDataDirectory = Path.Combine(attemptDirectory, "localappdata");

            Directory.CreateDirectory(userProfile);
            Directory.CreateDirectory(tempDirectory);
            Directory.CreateDirectory(appDataDirectory);
            Directory.CreateDirectory(localAppDataDirectory);

            var arguments = BuildLibreOfficeArguments(
                $"file:///{userProfile.Replace("\\", "/")}",
                formatSpec,
                outputDirectory,
                inputPath,
                useSafeMode);

            // These variables point LibreOffice's temp and app-data lookups into the attempt
            // folder, so leftovers go where the finally block removes them.
            var environmentOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["TEMP"] = tempDirectory,
                ["TMP"] = tempDirectory,
                ["TMPDIR"] = tempDirectory,
                ["APPDATA"] = appDataDirectory,
                ["LOCALAPPDATA"] = localAppDataDirectory,
            };

            try
            {
                return await ExecuteLibreOfficeProcessAsync(executablePath, arguments, environmentOverrides, cancellationToken, useSafeMode);
            }
            finally
            {
                // Cleanup runs after the process has exited or failed to start; a deletion failure
                // is ignored.
                TryDeleteDirectory(attemptDirectory);
            }
        }

        /// <summary>
        /// Startup switches come first, and the input path comes last after --convert-to and
        /// --outdir. Safe Mode is added only when requested.
        /// </summary>
        private static IReadOnlyList<string> BuildLibreOfficeArguments(
            string userProfile,
            string formatSpec,
            string outputDirectory,
            string inputPath,
            bool useSafeMode)
        {
            var arguments = new List<string>
            {
                $"-env:UserInstallation={userProfile}",
                "--headless",
                "--nologo",
                "--nodefault",
                "--nolockcheck",
                "--norestore",
                "--nofirststartwizard",
            };

            if (useSafeMode)
            {
                arguments.Add("--safe-mode");
            }

            arguments.Add("--convert-to");
            arguments.Add(formatSpec);
            arguments.Add("--outdir");
            arguments.Add(outputDirectory);
            // Arguments go through ProcessStartInfo.ArgumentList, so paths with spaces need no
            // manual quoting.
            arguments.Add(inputPath);

            return arguments;
        }

        /// <summary>
        /// Starts the process, waits for it and turns exit status, cancellation or a start
        /// exception into a LibreOfficeExecutionResult, without throwing for those cases.
        /// </summary>
        private static async Task<LibreOfficeExecutionResult> ExecuteLibreOfficeProcessAsync(
            string executablePath,
            IReadOnlyList<string> argumentList,
            IReadOnlyDictionary<string, string>? environmentOverrides,
            CancellationToken cancellationToken,
            bool usedSafeMode)
        {
            var psi = new ProcessStartInfo
            {
                FileName = executablePath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty,
            };

            foreach (var argument in argumentList)
            {
                psi.ArgumentList.Add(argument);
            }

            if (environmentOverrides != null)
            {
                foreach (var entry in environmentOverrides)
                {
                    // Blank keys or values are skipped, so an empty override never clears an
                    // inherited variable.
                    if (!string.IsNullOrWhiteSpace(entry.Key) && !string.IsNullOrWhiteSpace(entry.Value))
                    {
                        psi.Environment[entry.Key] = entry.Value;
                    }
                }
            }

            try
            {
                using var process = new Process { StartInfo = psi };
                process.Start();
                ExternalProcessManager.Track(process, "LibreOffice conversion");

                // Cancellation kills the process tree rather than aborting the wait. The wait
                // below therefore uses CancellationToken.None and still returns once the kill
                // takes effect.
                using var cancellationRegistration = cancellationToken.Register(() => SafeKillProcess(process));

                // Both streams are read while the process runs, so a full pipe buffer cannot stall
                // LibreOffice before it exits.
                var stdOutputTask = process.StandardOutput.ReadToEndAsync();
                var stdErrorTask = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync(CancellationToken.None);

                await Task.WhenAll(stdOutputTask, stdErrorTask);
                var stdOutput = stdOutputTask.Result;
                var stdError = stdErrorTask.Result;

                // Cancellation is checked before the exit code, so a killed run reports a cancel
                // message rather than a crash code.
                if (cancellationToken.IsCancellationRequested)
                {
                    return new LibreOfficeExecutionResult
                    {
                        Success = false,
                        ExitCode = process.ExitCode,
                        StdOutput = stdOutput,
                        StdError = stdError,
                        ErrorMessage = "Conversion canceled by user.",
                        UsedSafeMode = usedSafeMode,
                    };
                }

                if (process.ExitCode != 0)
                {
                    // Stderr is preferred, and stdout is used when stderr is blank, because either
                    // stream may carry the reason.
                    var errorText = string.IsNullOrWhiteSpace(stdError) ? stdOutput : stdError;
                    return new LibreOfficeExecutionResult
                    {
                        Success = false,
                        ExitCode = process.ExitCode,
                        StdOutput = stdOutput,
                        StdError = stdError,
                        ErrorMessage = $"LibreOffice conversion failed (exit code {process.ExitCode}): {errorText}",
                        UsedSafeMode = usedSafeMode,
                    };
                }

                return new LibreOfficeExecutionResult
                {
                    Success = true,
                    ExitCode = process.ExitCode,
                    StdOutput = stdOutput,
                    StdError = stdError,
                    ErrorMessage = string.Empty,
                    UsedSafeMode = usedSafeMode,
                };
            }
            catch (Exception ex)
            {
                // A start failure carries no output. Its exit code is set to the DLL startup code
                // only when the exception text mentions one, which lets ShouldRetryInSafeMode and
                // IsLibreOfficeDllInitializationFailure recognise it.
                return new LibreOfficeExecutionResult
                {
                    Success = false,
                    ExitCode = ContainsLibreOfficeDllInitializationText(ex.Message) ? LibreOfficeDllInitExitCode : int.MinValue,
                    ErrorMessage = $"LibreOffice failed to start: {ex.Message}",
                    UsedSafeMode = usedSafeMode,
                };
            }
        }

        /// <summary>
        /// Decides whether a failed first attempt deserves a Safe Mode rerun: on a known crash or
        /// DLL exit code, or on crash wording in the message or output.
        /// </summary>
        private static bool ShouldRetryInSafeMode(LibreOfficeExecutionResult result)
        {
            // Successful runs and runs already in Safe Mode never retry, so at most one retry
            // happens.
            if (result == null || result.Success || result.UsedSafeMode)
                return false;

            if (result.ExitCode == LibreOfficeCrashExitCode ||
                result.ExitCode == LibreOfficeDllInitExitCode ||
                result.ExitCode == LibreOfficeDllNotFoundExitCode ||
                result.ExitCode == LibreOfficeBadImageExitCode)
                return true;

            // Message, stderr and stdout are lowercased and combined, so each search below is
            // effectively case-insensitive.
            var diagnosticText = (
                (result.ErrorMessage ?? string.Empty) + " " +
                (result.StdError ?? string.Empty) + " " +
                (result.StdOutput ?? string.Empty)
            ).ToLowerInvariant();

            // The bare words crash or fatal alone are not enough; soffice must also appear, so
            // unrelated error text does not trigger a retry.
            return diagnosticText.Contains("e06d7363") ||
                   ContainsLibreOfficeDllInitializationText(diagnosticText) ||
                   diagnosticText.Contains("access violation") ||
                   diagnosticText.Contains("unhandled exception") ||
                   (diagnosticText.Contains("crash") && diagnosticText.Contains("soffice")) ||
                   (diagnosticText.Contains("fatal") && diagnosticText.Contains("soffice"));
        }

        /// <summary>
        /// True when a result shows one of the three DLL startup exit codes, or their text forms
        /// anywhere in its message or output.
        /// </summary>
        private static bool IsLibreOfficeDllInitializationFailure(LibreOfficeExecutionResult result)
        {
            if (result == null)
                return false;

            if (result.ExitCode == LibreOfficeDllInitExitCode ||
                result.ExitCode == LibreOfficeDllNotFoundExitCode ||
                result.ExitCode == LibreOfficeBadImageExitCode)
                return true;

            return ContainsLibreOfficeDllInitializationText(
                (result.ErrorMessage ?? string.Empty) + " " +
                (result.StdError ?? string.Empty) + " " +
                (result.StdOutput ?? string.Empty));
        }

        private static bool ContainsLibreOfficeDllInitializationText(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var normalized = text.ToLowerInvariant();
            // Each of the three codes is matched in hex with and without 0x and as the signed
            // decimal an int exit code prints as. For example, 0xC0000142 appears as -1073741502
            // in "exit code -1073741502" messages.
            return normalized.Contains("0xc0000142") ||
                   normalized.Contains("c0000142") ||
                   normalized.Contains("-1073741502") ||
                   normalized.Contains("0xc0000135") ||
                   normalized.Contains("c0000135") ||
                   normalized.Contains("-1073741515") ||
                   normalized.Contains("0xc000007b") ||
                   normalized.Contains("c000007b") ||
                   normalized.Contains("-1073741701") ||
                   normalized.Contains("not a valid application for this os platform") ||
                   normalized.Contains("dll initialization") ||
                   normalized.Contains("dll-init");
        }

        /// <summary>
        /// Fixed guidance returned for every DLL startup failure, replacing LibreOffice's own
        /// output.
        /// </summary>
        private static string BuildLibreOfficeDllInitializationFailureMessage()
        {
            return "LibreOffice could not start because a required component failed to load (Windows DLL startup error). Selmelia retried with an isolated profile and temporary environment, but Windows still blocked LibreOffice startup. This usually means a required system runtime (such as the Microsoft Visual C++ Redistributable) is missing, or the Document module is incompletely installed. Close any open LibreOffice windows and try again; if it keeps failing, reinstall the Document (LibreOffice) module from Settings > Modules.";
        }

        /// <summary>
        /// Recursive delete that ignores missing paths and swallows errors, so cleanup never masks
        /// the conversion result.
        /// </summary>
        private static void TryDeleteDirectory(string directoryPath)
        {
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
                return;

            try
            {
                Directory.Delete(directoryPath, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called from the cancellation callback. It kills the whole process tree and ignores
        /// errors such as the process having already exited.
        /// </summary>
        private static void SafeKillProcess(Process process)
        {
            try
            {
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch (Exception)
            {
            }
        }

        private static Task WaitForExitAsync(this Process process)
        {
            return process.WaitForExitAsync(CancellationToken.None);
        }
    }
}
