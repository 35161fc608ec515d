using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Selmelia.Shared.Workflow;

namespace Selmelia.Utilities
{
    /// <summary>
    /// The Explorer "Convert with Selmelia" menu. For each file type of a category it writes a
    /// cascading verb under HKCU\Software\Classes\SystemFileAssociations\{ext}\shell\Selmelia,
    /// whose entries start "Selmelia.exe --contextmenu --input "%1" --format|--tool {name}"
    /// (handled by ContextMenuConversionRunner); files and folders also get the compress tools,
    /// which start with "--format archive --tool compress-...". Entries above the current
    /// licence tier carry the
    /// tier name; the runner refuses them. The menu definition is also saved as
    /// contextmenu.json in the app data folder.
    /// </summary>
    internal static class ContextMenuRegistrar
    {
        private const string VerbName = "Selmelia";
        private const string AssociationsRoot = @"Software\Classes\SystemFileAssociations";
        private const string DirectoryRoot = @"Software\Classes\Directory";

        /// <summary>
        /// One menu entry: a target format, or a tool (IsTool) that runs on the file.
        /// </summary>
        internal sealed record ContextMenuFormat(string Format, string DisplayName, bool IsTool = false);

        private static readonly Dictionary<string, ContextMenuFormat[]> FormatsByCategory = new(StringComparer.OrdinalIgnoreCase)
        {
            ["image"] = new[]
            {
                F("png"), F("jpg"), F("webp"), F("avif"), F("gif"), F("bmp"), F("tiff"), F("ico"), F("pdf"),
                new ContextMenuFormat("upscale", "Upscale", true),
                new ContextMenuFormat("rembg", "Remove background", true)
            },
            ["video"] = new[] { F("mp4"), F("mkv"), F("webm"), F("mov"), F("avi"), F("gif"), F("mp3") },
            ["audio"] = new[] { F("mp3"), F("wav"), F("flac"), F("aac"), F("ogg"), F("m4a"), F("opus") },
            ["document"] = new[] { F("pdf"), F("docx"), F("txt"), F("html"), F("md"), F("odt"), F("rtf") },
            ["ebook"] = new[] { F("epub"), F("mobi"), F("azw3"), F("pdf"), F("txt") },
            ["archive"] = new[] { F("zip"), F("7z"), F("tar.gz") },
            ["font"] = new[] { F("ttf"), F("otf"), F("woff"), F("woff2") },
            ["model"] = new[] { F("glb"), F("gltf"), F("obj"), F("fbx"), F("stl") },
            ["subtitle"] = new[] { F("srt"), F("vtt"), F("ass"), F("ttml") }
        };

        /// <summary>
        /// Compress tools, offered for every file type and for folders.
        /// </summary>
        private static readonly ContextMenuFormat[] CompressTools =
        {
            new("compress-zip", "Compress (ZIP)", true),
            new("compress-7z", "Compress (7Z)", true),
            new("compress-targz", "Compress (TAR.GZ)", true)
        };

        /// <summary>
        /// File types that get the menu, per category.
        /// </summary>
        private static readonly Dictionary<string, string[]> ExtensionsByCategory = new(StringComparer.OrdinalIgnoreCase)
        {
            ["image"] = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".tiff", ".tif", ".webp", ".svg", ".avif", ".heic", ".heif", ".ico", ".tga", ".psd" },
            ["video"] = new[] { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".mpg", ".mpeg", ".m4v", ".3gp", ".ts" },
            ["audio"] = new[] { ".mp3", ".wav", ".flac", ".aac", ".ogg", ".wma", ".m4a", ".opus", ".aiff" },
            ["document"] = new[] { ".pdf", ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt", ".odt", ".rtf", ".txt", ".html", ".md" },
            ["ebook"] = new[] { ".epub", ".mobi", ".azw", ".azw3", ".fb2" },
            ["archive"] = new[] { ".zip", ".rar", ".7z", ".tar", ".gz" },
            ["font"] = new[] { ".ttf", ".otf", ".woff", ".woff2" },
            ["model"] = new[] { ".obj", ".fbx", ".stl", ".ply", ".glb", ".gltf" },
            ["subtitle"] = new[] { ".srt", ".vtt", ".ass", ".ssa" }
        };

        /// <summary>
        /// The category of a file extension (with dot), routed like a file dropped on no tab, or
        /// null when the type is unknown.
        /// </summary>
        public static string? GetCategoryForExtension(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                return null;
            }

            string normalized = extension.StartsWith('.') ? extension : "." + extension;
            string category = WorkflowFileDiscovery.TabToCategory(FileTypeRouter.GetTargetTab("file" + normalized, string.Empty));
            return category == "unknown" ? null : category;
        }

        public static IReadOnlyList<ContextMenuFormat> GetFormatsForCategory(string category)
        {
            return category != null && FormatsByCategory.TryGetValue(category, out var formats)
                ? formats
                : Array.Empty<ContextMenuFormat>();
        }

        public static int GetRequiredTier(string category, string? formatOrTool)
        {
            return FeatureAccessPolicy.GetRequiredTierForContextMenuFormat(category, formatOrTool);
        }

        public static bool IsContextMenuInstalled()
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey($@"{AssociationsRoot}\{ExtensionsByCategory["image"][0]}\shell\{VerbName}");
            return key != null;
        }

        /// <summary>
        /// Writes the menu for every file type, replacing an earlier one, in the given language
        /// (or the saved one).
        /// </summary>
        public static void InstallContextMenu(string? languageCode = null)
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            ApplyLanguage(languageCode);
            UninstallContextMenu();

            string command = GetLauncherPath();
            int currentLevel = LicenseGuard.GetLevel();
            foreach (var (category, extensions) in ExtensionsByCategory)
            {
                foreach (string extension in extensions)
                {
                    WriteMenu($@"{AssociationsRoot}\{extension}\shell\{VerbName}", category,
                        GetFormatsForCategory(category).Concat(CompressTools), command, currentLevel);
                }
            }

            WriteMenu($@"{DirectoryRoot}\shell\{VerbName}", null, CompressTools, command, currentLevel);
        }

        private static void WriteMenu(string keyPath, string? category, IEnumerable<ContextMenuFormat> formats, string command, int currentLevel)
        {
            using var verb = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
            verb.SetValue("MUIVerb", LocalizationManager.Instance.Translate("Convert with Selmelia"));
            verb.SetValue("SubCommands", string.Empty);
            verb.SetValue("Icon", command);

            int index = 0;
            foreach (var format in formats)
            {
                // The number keeps Explorer's alphabetical order equal to the list order.
                using var entry = verb.CreateSubKey($@"shell\{index++:D2}_{format.Format}");
                entry.SetValue("MUIVerb", BuildLabel(category, format, currentLevel));
                string? icon = format.IsTool
                    ? FormatIconResolver.GetIconForTool(format.Format)
                    : FormatIconResolver.GetIconForFormat(format.Format, category);
                if (!string.IsNullOrEmpty(icon))
                {
                    entry.SetValue("Icon", icon);
                }

                string target = format.Format.StartsWith("compress-", StringComparison.OrdinalIgnoreCase)
                    ? $"--format archive --tool {format.Format}"
                    : format.IsTool ? $"--tool {format.Format}" : $"--format {format.Format}";
                using var commandKey = entry.CreateSubKey("command");
                commandKey.SetValue(string.Empty, $"\"{command}\" --contextmenu --input \"%1\" {target}");
            }
        }

        public static void UninstallContextMenu()
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            var keyPaths = ExtensionsByCategory.Values
                .SelectMany(e => e)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(extension => $@"{AssociationsRoot}\{extension}\shell\{VerbName}")
                .Append($@"{DirectoryRoot}\shell\{VerbName}");
            foreach (string keyPath in keyPaths)
            {
                try
                {
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
                }
                catch (Exception)
                {
                    // A key that cannot be removed is left; the others still go.
                }
            }
        }

        /// <summary>
        /// Rebuilds the menu when the user has it turned on, so labels follow licence and
        /// language changes.
        /// </summary>
        public static void EnsureContextMenu(string? languageCode = null)
        {
            var settings = UserSettings.LoadSettings();
            if (settings?.ContextMenuEnabled == true)
            {
                InstallContextMenu(languageCode ?? settings.PreferredLanguage);
            }
        }

        /// <summary>
        /// Saves the menu definition (language, licence level, entries with their tier) as
        /// contextmenu.json in the app data folder.
        /// </summary>
        public static void WriteContextMenuConfig(string? languageCode = null)
        {
            ApplyLanguage(languageCode);
            int currentLevel = LicenseGuard.GetLevel();
            var config = new
            {
                language = LocalizationManager.Instance.GetCurrentLanguage(),
                licenseLevel = currentLevel,
                categories = FormatsByCategory.ToDictionary(
                    pair => pair.Key,
                    pair => new
                    {
                        extensions = ExtensionsByCategory[pair.Key],
                        entries = pair.Value.Concat(CompressTools).Select(format => new
                        {
                            format = format.Format,
                            label = BuildLabel(pair.Key, format, currentLevel),
                            isTool = format.IsTool,
                            requiredTier = GetRequiredTier(pair.Key, format.Format)
                        })
                    })
            };

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selmelia");
            Directory.CreateDirectory(folder);
            File.WriteAllText(
                Path.Combine(folder, "contextmenu.json"),
                JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        }

        private static ContextMenuFormat F(string format) => new(format, format.ToUpperInvariant());

        private static string BuildLabel(string? category, ContextMenuFormat format, int currentLevel)
        {
            string label = format.IsTool
                ? LocalizationManager.Instance.Translate(format.DisplayName)
                : string.Format(LocalizationManager.Instance.Translate("Convert to {0}"), format.DisplayName);
            int required = GetRequiredTier(category, format.Format);
            return required > currentLevel ? label + FeatureAccessPolicy.GetRequirementSuffix(required) : label;
        }

        private static void ApplyLanguage(string? languageCode)
        {
            if (!string.IsNullOrWhiteSpace(languageCode))
            {
                LocalizationManager.Instance.SetLanguage(languageCode);
            }
        }

        /// <summary>
        /// The desktop executable next to the running one; the menu must start the desktop app,
        /// which handles --contextmenu.
        /// </summary>
        private static string GetLauncherPath()
        {
            string desktop = Path.Combine(AppContext.BaseDirectory, "Selmelia.exe");
            return File.Exists(desktop) ? desktop : Environment.ProcessPath ?? desktop;
        }
    }
}
