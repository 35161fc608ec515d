/*
 * Keeps the catalogue of optional modules. For each ModuleType it supplies a category, display
 * text, ids, aliases, folder names, executables and download size, and it resolves free-form text
 * to a module by comparing normalized tokens. Installation checks are delegated to per-module
 * utility classes, and ModuleVersionManager tracking is reconciled with what is actually on disk.
 * A module found inside a read-only packaged resource root is copied to the writable module root
 * before it is tracked. Uninstall uses a forced delete, moves try a rename and fall back to
 * copying, and target folders are validated with a write probe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Every member is static and the class holds no fields, so the only persisted install state is
    /// what ModuleVersionManager stores; several queries here still have side effects on disk and
    /// on that tracking.
    /// </summary>
    public static class ModuleManager
    {
        /// <summary>
        /// Declaration order matters: Enum.GetValues returns these in underlying-value order, which
        /// decides which module wins in TryResolveModuleReference and the order
        /// GetModulesInCategory yields.
        /// </summary>
        public enum ModuleType
        {
            LibreOffice,
            Upscaler,
            EbookConverter,
            OCR,
            Inkscape,
            Whisper,
            RemoveBackground,
            Demucs
        }

        /// <summary>
        /// Module category for UI grouping and filtering
        /// </summary>
        public enum ModuleCategory
        {
            Image,
            Document,
            EBook,
            Audio
        }

        /// <summary>
        /// The discard arm sends any value outside the listed ones to Document, so such values
        /// would also show up in GetModulesInCategory(Document).
        /// </summary>
        public static ModuleCategory GetModuleCategory(ModuleType module)
        {
            return module switch
            {
                ModuleType.Upscaler or ModuleType.RemoveBackground => ModuleCategory.Image,
                ModuleType.LibreOffice or ModuleType.OCR or ModuleType.Inkscape => ModuleCategory.Document,
                ModuleType.EbookConverter => ModuleCategory.EBook,
                ModuleType.Whisper or ModuleType.Demucs => ModuleCategory.Audio,
                _ => ModuleCategory.Document
            };
        }

        /// <summary>
        /// Returns a heading for UI grouping; "Other" is reached only by a value outside the four
        /// declared categories.
        /// </summary>
        public static string GetCategoryName(ModuleCategory category)
        {
            return category switch
            {
                ModuleCategory.Image => "Image Processing",
                ModuleCategory.Document => "Document Processing",
                ModuleCategory.EBook => "eBook Processing",
                ModuleCategory.Audio => "Audio Processing",
                _ => "Other"
            };
        }

        /// <summary>
        /// Filters every ModuleType through GetModuleCategory lazily, in enum order; for example,
        /// Document yields LibreOffice, OCR, Inkscape and Image yields Upscaler, RemoveBackground.
        /// </summary>
        public static IEnumerable<ModuleType> GetModulesInCategory(ModuleCategory category)
        {
            return Enum.GetValues<ModuleType>()
                .Where(m => GetModuleCategory(m) == category);
        }

        /// <summary>
        /// Returns the one-line UI description; unknown values get the generic text.
        /// </summary>
        public static string GetModuleDescription(ModuleType module)
        {
            return module switch
            {
                ModuleType.Upscaler => "Higher quality AI upscaling model. A Fast model is included for free.",
                ModuleType.RemoveBackground => "Automatically remove backgrounds from images using AI segmentation.",
                ModuleType.LibreOffice => "Convert between document formats like DOCX, PDF, ODT, and more.",
                ModuleType.OCR => "Extract text from images and scanned documents using AI recognition.",
                ModuleType.Inkscape => "Convert vector graphics between SVG, PDF, EPS, and other formats.",
                ModuleType.EbookConverter => "Convert between eBook formats like EPUB, MOBI, AZW, and PDF.",
                ModuleType.Whisper => "AI-powered speech-to-text transcription for audio and video files.",
                ModuleType.Demucs => "AI audio separation to isolate vocals, drums, bass, and instruments.",
                _ => "Additional conversion capabilities."
            };
        }

        /// <summary>
        /// Ids are not always the same as folder names (RemoveBackground is "rembg" here but
        /// "nobackground" on disk; EbookConverter is "ebook-converter" versus "ebook-convert"), and
        /// both forms are accepted by TryResolveModuleReference.
        /// </summary>
        public static string GetModuleId(ModuleType module)
        {
            return module switch
            {
                ModuleType.LibreOffice => "libreoffice",
                ModuleType.Upscaler => "upscaler",
                ModuleType.EbookConverter => "ebook-converter",
                ModuleType.OCR => "ocr",
                ModuleType.Inkscape => "inkscape",
                ModuleType.Whisper => "whisper",
                ModuleType.RemoveBackground => "rembg",
                ModuleType.Demucs => "stems",
                _ => "unknown"
            };
        }

        /// <summary>
        /// Extra spellings accepted only by TryResolveModuleReference; each is normalized before
        /// comparison, so hyphens and case here do not matter.
        /// </summary>
        public static IReadOnlyList<string> GetModuleAliases(ModuleType module)
        {
            return module switch
            {
                ModuleType.LibreOffice => new[] { "office", "documents", "soffice" },
                ModuleType.Upscaler => new[] { "upscale", "quality", "upscale-quality", "quality-upscale" },
                ModuleType.EbookConverter => new[] { "ebook", "calibre", "ebookconvert" },
                ModuleType.OCR => new[] { "paddleocr", "rapidocr", "text-recognition" },
                ModuleType.Inkscape => new[] { "vector", "vector-graphics" },
                ModuleType.Whisper => new[] { "speech-to-text", "transcription", "stt" },
                ModuleType.RemoveBackground => new[] { "remove-background", "removebackground", "background-removal", "nobackground" },
                ModuleType.Demucs => new[] { "demucs", "stem-split", "stemsplit", "audio-separation" },
                _ => Array.Empty<string>()
            };
        }

        /// <summary>
        /// The out value is set to LibreOffice before any check, so on a false return it still
        /// holds LibreOffice and callers must look at the return value, not the module.
        /// </summary>
        public static bool TryResolveModuleReference(string? value, out ModuleType module)
        {
            module = ModuleType.LibreOffice;
            // Null, empty or whitespace input fails at once without scanning the candidates.
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // The input is normalized once, then compared with each candidate's id, display name,
            // folder name, enum name and aliases, all normalized the same way. For example
            // "Speech-To-Text" becomes "speechtotext" and matches a Whisper alias, while "Upscale
            // (Quality)" becomes "upscalequality" and matches the Upscaler display name.
            var normalized = NormalizeModuleToken(value);
            // The first module with any matching token is returned, so if two modules ever shared
            // a token the earlier enum member would win.
            foreach (var candidate in Enum.GetValues<ModuleType>())
            {
                if (normalized == NormalizeModuleToken(GetModuleId(candidate)) ||
                    normalized == NormalizeModuleToken(GetModuleName(candidate)) ||
                    normalized == NormalizeModuleToken(GetModuleFolderName(candidate)) ||
                    normalized == NormalizeModuleToken(candidate.ToString()) ||
                    GetModuleAliases(candidate).Any(alias => normalized == NormalizeModuleToken(alias)))
                {
                    // Reached on the first match; later candidates are not examined.
                    module = candidate;
                    return true;
                }
            }

            // Also reached for input made only of punctuation, such as "--", which normalizes to
            // an empty string that no candidate produces.
            return false;
        }

        /// <summary>
        /// Display names used in progress and error messages, and also as resolution candidates, so
        /// renaming one changes which text resolves to the module.
        /// </summary>
        public static string GetModuleName(ModuleType module)
        {
            return module switch
            {
                ModuleType.LibreOffice => "LibreOffice",
                ModuleType.Upscaler => "Upscale (Quality)",
                ModuleType.EbookConverter => "eBook Converter",
                ModuleType.OCR => "OCR",
                ModuleType.Inkscape => "Inkscape (Vector Graphics)",
                ModuleType.Whisper => "Whisper (Speech-to-Text)",
                ModuleType.RemoveBackground => "RemBG",
                ModuleType.Demucs => "Stems",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Keeps only letters and digits, lower-cased with the invariant culture, so spaces,
        /// hyphens and parentheses disappear; "Whisper (Speech-to-Text)" becomes
        /// "whisperspeechtotext".
        /// </summary>
        private static string NormalizeModuleToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return new string(value
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());
        }

        /// <summary>
        /// The directory name searched for on disk and used to build destination paths; comparisons
        /// against it elsewhere ignore case.
        /// </summary>
        public static string GetModuleFolderName(ModuleType module)
        {
            return module switch
            {
                ModuleType.LibreOffice => "libreoffice",
                ModuleType.Upscaler => "upscale",           // Maps to {BaseDir}/models/upscale/
                ModuleType.EbookConverter => "ebook-convert",
                ModuleType.OCR => "PaddleOCR",              // Capital P and O to match disk
                ModuleType.Inkscape => "inkscape",
                ModuleType.Whisper => "whisper",            // Maps to {BaseDir}/models/whisper/
                ModuleType.RemoveBackground => "nobackground",
                ModuleType.Demucs => "stems",
                _ => "unknown"
            };
        }

        /// <summary>
        /// Subdirectory under the module root for each module.
        /// Upscale/RemBG/OCR/Whisper/Stems models live under models/, tools live under tools/.
        /// </summary>
        public static string GetModuleSubdirectory(ModuleType module)
        {
            // Combined with a root and the folder name to form a module directory; for example,
            // root R gives R/models/whisper for Whisper and R/tools/inkscape for Inkscape.
            return module switch
            {
                ModuleType.Upscaler => "models",
                ModuleType.RemoveBackground => "models",
                ModuleType.OCR => "models",
                ModuleType.Whisper => "models",
                ModuleType.Demucs => "models",
                ModuleType.LibreOffice => "tools",
                ModuleType.EbookConverter => "tools",
                ModuleType.Inkscape => "tools",
                _ => "tools"
            };
        }

        /// <summary>
        /// Launcher file name for tool modules; null for model-only modules that have no launcher.
        /// </summary>
        public static string GetModuleExecutable(ModuleType module)
        {
            return module switch
            {
                ModuleType.LibreOffice => "soffice.com",
                ModuleType.Upscaler => null,
                ModuleType.EbookConverter => "ebook-convert.exe",
                ModuleType.OCR => null,
                ModuleType.Inkscape => "inkscape.com",
                ModuleType.Whisper => null,
                ModuleType.RemoveBackground => null,
                ModuleType.Demucs => null,
                _ => null
            };
        }

        /// <summary>
        /// Launcher location as a relative path with backslash separators, such as
        /// program\soffice.com for LibreOffice; null where GetModuleExecutable is null.
        /// </summary>
        public static string GetModuleExecutableRelativePath(ModuleType module)
        {
            return module switch
            {
                ModuleType.LibreOffice => "program\\soffice.com",
                ModuleType.Upscaler => null,
                ModuleType.EbookConverter => "ebook-convert.exe",
                ModuleType.OCR => null,
                ModuleType.Inkscape => "bin\\inkscape.com",
                ModuleType.Whisper => null,
                ModuleType.RemoveBackground => null,
                ModuleType.Demucs => null,
                _ => null
            };
        }

        /// <summary>
        /// The per-module utility check decides the result, and the tracking record is brought in
        /// line with it in both directions. Because of that, this call can untrack a module, copy a
        /// packaged module to the writable root, or write a new tracking entry.
        /// </summary>
        public static bool IsModuleInstalled(ModuleType module)
        {
            // The tracking record is read before the disk check so that both outcomes can be
            // compared against it.
            var moduleKey = ModuleVersionManager.GetModuleKey(module);
            var existingInfo = ModuleVersionManager.GetInstallInfo(moduleKey);

            var isInstalled = module switch
            {
                ModuleType.LibreOffice => LibreOfficeUtility.IsLibreOfficeInstalled(),
                ModuleType.Upscaler => UpscalerUtility.IsQualityModelInstalled(),
                ModuleType.EbookConverter => EbookConverterUtility.IsEbookConverterInstalled(),
                ModuleType.OCR => OcrModelManager.Instance.IsDefaultModelInstalled(),
                ModuleType.Inkscape => InkscapeUtility.IsInkscapeInstalled(),
                ModuleType.Whisper => WhisperUtility.IsWhisperInstalled(),
                ModuleType.RemoveBackground => RemoveBackgroundUtility.IsRemoveBackgroundInstalled(),
                ModuleType.Demucs => DemucsUtility.IsDemucsInstalled(),
                _ => false
            };

            // A record that still claims installation is cleared; a missing or already-uninstalled
            // record is left untouched.
            if (!isInstalled)
            {
                // If it was tracked as installed but isn't anymore, untrack it
                if (existingInfo?.Installed == true)
                {
                    ModuleVersionManager.TrackUninstallation(moduleKey);
                }
                return false;
            }

            // If installed but not tracked, track it now
            var installPath = GetModuleInstallPath(module);
            // GetModuleInstallPath runs the installation check again; if it yields no path, the
            // module still counts as installed but nothing is tracked.
            if (!string.IsNullOrWhiteSpace(installPath))
            {
                // May return a different, writable directory when the module sat in a read-only
                // packaged location; that returned path is the one tracked.
                installPath = TryEnsureWritableModuleInstall(module, installPath!);
                // Full paths are compared so that relative or differently written forms of the
                // same location count as equal.
                var normalizedInstallPath = Path.GetFullPath(installPath);
                string? normalizedTrackedPath = null;

                // A stored path that GetFullPath rejects is treated as null, which never equals
                // the current path, so the record gets rewritten.
                if (!string.IsNullOrWhiteSpace(existingInfo?.Path))
                {
                    try
                    {
                        normalizedTrackedPath = Path.GetFullPath(existingInfo.Path);
                    }
                    catch
                    {
                        normalizedTrackedPath = null;
                    }
                }

                // Re-tracks when there is no record, when the record says not installed, or when
                // the stored path differs ignoring case; the existing version is kept and the type
                // defaults to "optional".
                if (existingInfo == null ||
                    !existingInfo.Installed ||
                    !string.Equals(normalizedTrackedPath, normalizedInstallPath, StringComparison.OrdinalIgnoreCase))
                {
                    ModuleVersionManager.TrackInstallation(
                        moduleKey,
                        normalizedInstallPath,
                        existingInfo?.Version,
                        existingInfo?.Type ?? "optional");
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the path to track from here on. Any exception returns the original path, so the
        /// installation check never fails because of this relocation step.
        /// </summary>
        private static string TryEnsureWritableModuleInstall(ModuleType module, string installPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(installPath))
                {
                    return installPath;
                }

                // Walks up from the detected file or folder to the directory named after the
                // module, so the whole module is copied rather than just a subfolder.
                var moduleDirectory = GetTopLevelModuleDirectory(module, installPath);
                if (string.IsNullOrWhiteSpace(moduleDirectory) || !Directory.Exists(moduleDirectory))
                {
                    return installPath;
                }

                // A module counts as packaged only when the app resource root exists, cannot be
                // written, and contains the module directory; otherwise the module stays where it
                // is.
                var packagedRoot = Path.GetFullPath(ResourcePathResolver.GetAppResourceRoot());
                var isPackagedInstall = Directory.Exists(packagedRoot) &&
                                        !ResourcePathResolver.CanWriteToDirectory(packagedRoot, createIfMissing: false) &&
                                        IsUnderDirectory(moduleDirectory, packagedRoot);

                if (!isPackagedInstall)
                {
                    return installPath;
                }

                // The writable root is created if missing, and the target is built with the same
                // subdirectory and folder layout MoveModuleAsync uses.
                var writableRoot = ResourcePathResolver.GetEffectiveModuleRoot(createIfMissing: true);
                var writableModuleDirectory = Path.Combine(
                    writableRoot,
                    GetModuleSubdirectory(module),
                    GetModuleFolderName(module));

                // If the module already lives at the writable target there is nothing to copy.
                if (Path.GetFullPath(moduleDirectory).Equals(Path.GetFullPath(writableModuleDirectory), StringComparison.OrdinalIgnoreCase))
                {
                    return installPath;
                }

                // Only the parent, for example root/models, is created here; CopyDirectory creates
                // the module folder itself.
                Directory.CreateDirectory(Path.GetDirectoryName(writableModuleDirectory)!);
                // The copy leaves the read-only source in place, and files already at the target
                // are overwritten.
                CopyDirectory(moduleDirectory, writableModuleDirectory);
                // Runs the module's InvalidateCache so later lookups can pick up the new copy.
                InvalidateModuleCache(module);
                // Returns the module directory even when the detected path was an executable file
                // inside it, so the tracked path becomes the folder.
                return writableModuleDirectory;
            }
            catch (Exception)
            {
                return installPath;
            }
        }

        /// <summary>
        /// Example: a file at ...\tools\libreoffice\program\soffice.com starts the search at
        /// ...\program; its name is not "libreoffice", so the walk moves up to ...\libreoffice and
        /// returns it. If no ancestor matches, the starting directory is returned, and null comes
        /// back only for blank input.
        /// </summary>
        private static string? GetTopLevelModuleDirectory(ModuleType module, string detectedPath)
        {
            if (string.IsNullOrWhiteSpace(detectedPath))
            {
                return null;
            }

            var startingPath = File.Exists(detectedPath)
                ? Path.GetDirectoryName(detectedPath)!
                : Path.GetFullPath(detectedPath);

            var expectedFolderName = GetModuleFolderName(module);
            // Fast path when the starting directory already carries the module folder name.
            if (string.Equals(Path.GetFileName(startingPath), expectedFolderName, StringComparison.OrdinalIgnoreCase))
            {
                return startingPath;
            }

            var current = startingPath;
            // GetDirectoryName returns null at the filesystem root, which ends the walk.
            while (!string.IsNullOrEmpty(current))
            {
                var currentName = Path.GetFileName(current);
                var currentParent = Path.GetDirectoryName(current);

                // A matching name counts only if it has a parent, so a bare root is never returned
                // as the module folder.
                if (string.Equals(currentName, expectedFolderName, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(currentParent))
                {
                    return current;
                }

                current = currentParent!;
            }

            return startingPath;
        }

        /// <summary>
        /// Appending a separator to both sides stops "C:\App" from matching "C:\Application", and a
        /// path equal to the directory counts as under it; the comparison ignores case.
        /// </summary>
        private static bool IsUnderDirectory(string path, string directory)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(directory))
            {
                return false;
            }

            var trimmedDirectory = Path.GetFullPath(directory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                Path.DirectorySeparatorChar;
            var trimmedPath = Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                Path.DirectorySeparatorChar;

            return trimmedPath.StartsWith(trimmedDirectory, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recursive copy that overwrites files already at the destination and leaves unrelated
        /// destination files alone; exceptions propagate to the caller.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            foreach (var file in Directory.GetFiles(sourceDir))
            {
                var destFile = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, destFile, overwrite: true);
            }

            foreach (var dir in Directory.GetDirectories(sourceDir))
            {
                var destSubDir = Path.Combine(destDir, Path.GetFileName(dir));
                CopyDirectory(dir, destSubDir);
            }
        }

        /// <summary>
        /// RemoveBackground also runs OnnxRuntimeManager.InvalidateCache; OCR and any other value
        /// run nothing here.
        /// </summary>
        private static void InvalidateModuleCache(ModuleType module)
        {
            switch (module)
            {
                case ModuleType.LibreOffice:
                    LibreOfficeUtility.InvalidateCache();
                    break;
                case ModuleType.Upscaler:
                    UpscalerUtility.InvalidateCache();
                    break;
                case ModuleType.EbookConverter:
                    EbookConverterUtility.InvalidateCache();
                    break;
                case ModuleType.Inkscape:
                    InkscapeUtility.InvalidateCache();
                    break;
                case ModuleType.Whisper:
                    WhisperUtility.InvalidateCache();
                    break;
                case ModuleType.RemoveBackground:
                    RemoveBackgroundUtility.InvalidateCache();
                    OnnxRuntimeManager.InvalidateCache();
                    break;
                case ModuleType.Demucs:
                    DemucsUtility.InvalidateCache();
                    break;
                case ModuleType.OCR:
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns null when the module is not installed; otherwise the utility's path, which may
        /// be a file or a directory, so callers such as MoveModuleAsync handle both.
        /// </summary>
        public static string GetModuleInstallPath(ModuleType module)
        {
            return module switch
            {
                ModuleType.LibreOffice => LibreOfficeUtility.IsLibreOfficeInstalled() ? LibreOfficeUtility.GetLibreOfficeInstallPath() : null,
                ModuleType.Upscaler => UpscalerUtility.IsQualityModelInstalled() ? UpscalerUtility.GetQualityModelDirectory() : null,
                ModuleType.EbookConverter => EbookConverterUtility.IsEbookConverterInstalled() ? EbookConverterUtility.GetEbookConverterPath() : null,
                ModuleType.OCR => OcrModelManager.Instance.IsDefaultModelInstalled() ? OcrModelManager.Instance.GetInstallPath() : null,
                ModuleType.Inkscape => InkscapeUtility.IsInkscapeInstalled() ? InkscapeUtility.GetInkscapePath() : null,
                ModuleType.Whisper => WhisperUtility.IsWhisperInstalled() ? WhisperUtility.GetWhisperPath() : null,
                ModuleType.RemoveBackground => RemoveBackgroundUtility.IsRemoveBackgroundInstalled() ? RemoveBackgroundUtility.GetRemBgPath() : null,
                ModuleType.Demucs => DemucsUtility.IsDemucsInstalled() ? DemucsUtility.GetDemucsPath() : null,
                _ => null
            };
        }

        /// <summary>
        /// Returns the download size in bytes for each module.
        /// </summary>
        public static long GetModuleSize(ModuleType module)
        {
            // Constants are in bytes and FormatSize renders them in binary units; for example,
            // 499122176 is exactly 476 × 1048576 and shows as "476 MB". Unknown values give 0.
            return module switch
            {
                ModuleType.LibreOffice => 499122176L,       // ~476 MB
                ModuleType.Upscaler => 33554432L,           // ~32 MB
                ModuleType.EbookConverter => 608174080L,     // ~580 MB
                ModuleType.OCR => 140509184L,                // ~134 MB
                ModuleType.Inkscape => 299892736L,           // ~286 MB
                ModuleType.Whisper => 401604608L,            // ~383 MB
                ModuleType.RemoveBackground => 90177536L,    // ~86 MB
                ModuleType.Demucs => 127926272L,             // ~122 MB
                _ => 0L
            };
        }

        /// <summary>
        /// Returns the actual on-disk size of an installed module by walking its install directory.
        /// Returns 0 if the module is not installed.
        /// </summary>
        public static long GetModuleActualSize(ModuleType module)
        {
            // Any install path that is not an existing directory, including a path to a file,
            // yields 0.
            var installPath = GetModuleInstallPath(module);
            if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath))
                return 0;

            try
            {
                // An exception while opening the top directory also yields 0 instead of
                // propagating.
                return GetDirectorySize(new DirectoryInfo(installPath));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Sums file lengths recursively. If a directory fails partway through, the bytes counted
        /// so far are kept and the rest of that branch is skipped, so the total can undercount.
        /// </summary>
        private static long GetDirectorySize(DirectoryInfo directory)
        {
            long size = 0;
            try
            {
                foreach (var file in directory.GetFiles())
                    size += file.Length;
                foreach (var subDir in directory.GetDirectories())
                    size += GetDirectorySize(subDir);
            }
            catch { /* Skip inaccessible directories */ }
            return size;
        }

        /// <summary>
        /// Uses 1024-based thresholds and rounds to whole numbers; for example, 5000 bytes is 4.88
        /// KB and shows as "5 KB". Negative input falls into the bytes branch.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";
            else if (bytes < 1024 * 1024)
                return $"{(bytes / 1024.0):F0} KB";
            else if (bytes < 1024 * 1024 * 1024)
                return $"{(bytes / (1024.0 * 1024.0)):F0} MB";
            else
                return $"{(bytes / (1024.0 * 1024.0 * 1024.0)):F0} GB";
        }

        /// <summary>
        /// Tries a plain recursive delete first. If that throws UnauthorizedAccessException or
        /// IOException, it deletes file by file and then removes empty directories. Leftovers are
        /// never reported, so callers check Directory.Exists afterwards.
        /// </summary>
        internal static void ForceDeleteDirectory(string path)
        {
            if (!Directory.Exists(path))
                return;

            try
            {
                Directory.Delete(path, true);
                return;
            }
            catch (UnauthorizedAccessException)
            {
                // Fall through to manual deletion
            }
            catch (IOException)
            {
                // Files may be in use, try manual deletion
            }

            // Manual deletion: remove individual files first (clears read-only/in-use issues)
            var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
            // Each file is attempted on its own, so one locked file does not stop the others from
            // being removed.
            foreach (var file in files)
            {
                try
                {
                    // The ReadOnly flag is cleared first because File.Delete refuses read-only
                    // files.
                    var attrs = File.GetAttributes(file);
                    if ((attrs & FileAttributes.ReadOnly) != 0)
                    {
                        File.SetAttributes(file, attrs & ~FileAttributes.ReadOnly);
                    }
                    File.Delete(file);
                }
                catch (UnauthorizedAccessException)
                {
                    // File may be locked
                }
                catch (IOException)
                {
                    // File may be in use
                }
            }

            // Remove empty subdirectories (deepest first)
            var directories = Directory.GetDirectories(path, "*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.Length);
            // Sorting by path length, longest first, puts each child before its parent, so a
            // parent can be empty by the time it is checked.
            foreach (var dir in directories)
            {
                try
                {
                    // Directories that still hold undeletable files are skipped rather than
                    // forced.
                    if (Directory.GetFileSystemEntries(dir).Length == 0)
                        Directory.Delete(dir);
                }
                catch { /* Ignore */ }
            }

            // Finally remove the root directory if now empty
            try
            {
                // The root goes only when the earlier passes emptied it completely.
                if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0)
                    Directory.Delete(path);
            }
            catch { /* Ignore */ }
        }

        /// <summary>
        /// Returns a success flag and message instead of throwing for failures inside the delete
        /// step. Progress messages use the display name.
        /// </summary>
        public static async Task<(bool Success, string ErrorMessage)> UninstallModuleAsync(
            ModuleType module,
            IProgress<string> progress = null,
            CancellationToken cancellationToken = default)
        {
            progress?.Report($"Checking {GetModuleName(module)} installation...");

            var installPath = GetModuleInstallPath(module);
            // With no detectable install path, a leftover tracking record is cleared and counted
            // as a successful uninstall; with no record either, the call fails.
            if (string.IsNullOrEmpty(installPath))
            {
                var moduleKey = ModuleVersionManager.GetModuleKey(module);
                var trackingInfo = ModuleVersionManager.GetInstallInfo(moduleKey);
                if (trackingInfo?.Installed == true)
                {
                    ModuleVersionManager.TrackUninstallation(moduleKey);
                    progress?.Report($"{GetModuleName(module)} uninstalled successfully!");
                    return (true, string.Empty);
                }

                return (false, "Module is not installed or installation path could not be determined.");
            }

            // Widens the path to the module's top-level folder so the whole module is deleted, not
            // just the folder holding the executable.
            installPath = GetTopLevelModuleDirectory(module, installPath) ?? installPath;

            // Nothing left on disk, so only the tracking record needs clearing.
            if (!Directory.Exists(installPath))
            {
                ModuleVersionManager.TrackUninstallation(ModuleVersionManager.GetModuleKey(module));
                progress?.Report($"{GetModuleName(module)} uninstalled successfully!");
                return (true, string.Empty);
            }

            try
            {
                progress?.Report($"Removing {GetModuleName(module)} files...");

                // The delete runs on the thread pool; the token is only checked before the task
                // starts, and a cancellation there lands in the catch below as a failure.
                await Task.Run(() =>
                {
                    ForceDeleteDirectory(installPath);
                }, cancellationToken);

                if (Directory.Exists(installPath))
                {
                    var remainingFiles = Directory.GetFiles(installPath, "*", SearchOption.AllDirectories);
                    if (remainingFiles.Length > 0)
                    {
                        // Some files could not be deleted — still untrack but report gracefully
                    }
                }

                ModuleVersionManager.TrackUninstallation(ModuleVersionManager.GetModuleKey(module));

                progress?.Report($"{GetModuleName(module)} uninstalled successfully!");
                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                var errorMessage = $"Failed to uninstall {GetModuleName(module)}: {ex.Message}";
                return (false, errorMessage);
            }
        }

        /// <summary>
        /// Moves a module from its current location to a new base path.
        /// </summary>
        /// <param name="module">The module type to move</param>
        /// <param name="newBasePath">The new base path where the module should be moved to</param>
        /// <param name="progress">Optional progress reporter</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Tuple indicating success and optional error message</returns>
        public static async Task<(bool Success, string ErrorMessage)> MoveModuleAsync(
            ModuleType module,
            string newBasePath,
            IProgress<(string Message, double Percent)>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Progress is reported on a 0–100 scale: 10 before moving, 10–90 while copying, 95
            // during cleanup and 100 at the end.
            progress?.Report(("Checking current installation...", 0));

            var currentInstallPath = GetModuleInstallPath(module);
            if (string.IsNullOrEmpty(currentInstallPath))
            {
                return (false, "Module is not installed or installation path could not be determined.");
            }

            // The install path may name either a directory or a file such as an executable, so
            // both are accepted.
            if (!Directory.Exists(currentInstallPath) && !File.Exists(currentInstallPath))
            {
                return (false, "Current module installation directory does not exist.");
            }

            var expectedFolderName = GetModuleFolderName(module);
            // A file path is reduced to its containing directory before the folder search.
            var normalizedInstallPath = Path.GetFullPath(File.Exists(currentInstallPath)
                ? Path.GetDirectoryName(currentInstallPath)!
                : currentInstallPath);
            var currentFolderName = Path.GetFileName(normalizedInstallPath);
            var sourceDir = normalizedInstallPath;
            // Same upward walk as GetTopLevelModuleDirectory; if no ancestor carries the module
            // folder name, the detected directory itself is moved.
            if (!string.Equals(currentFolderName, expectedFolderName, StringComparison.OrdinalIgnoreCase))
            {
                var current = normalizedInstallPath;
                while (!string.IsNullOrEmpty(current))
                {
                    var name = Path.GetFileName(current);
                    var parent = Path.GetDirectoryName(current);
                    if (string.Equals(name, expectedFolderName, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrEmpty(parent))
                    {
                        sourceDir = current;
                        break;
                    }
                    current = parent!;
                }
            }

            var destinationSubDir = GetModuleSubdirectory(module);
            // For example, base "D:\Mods" and Whisper give "D:\Mods\models\whisper", the same
            // layout the writable-root copy uses.
            var newPath = Path.Combine(newBasePath, destinationSubDir, expectedFolderName);

            // Check if already in the requested location
            if (Path.GetFullPath(sourceDir).Equals(Path.GetFullPath(newPath), StringComparison.OrdinalIgnoreCase))
            {
                return (true, string.Empty); // Already in the right place
            }

            // Check if destination already exists
            if (Directory.Exists(newPath))
            {
                // Remove the existing destination directory
                try
                {
                    Directory.Delete(newPath, true);
                }
                catch (Exception ex)
                {
                    return (false, $"Could not remove existing directory at destination: {ex.Message}");
                }
            }

            try
            {
                // Ensure destination parent directory exists
                var destinationParent = Path.GetDirectoryName(newPath);
                // Only the parent is created, so the leaf stays absent and Directory.Move can
                // create it.
                if (!Directory.Exists(destinationParent))
                {
                    Directory.CreateDirectory(destinationParent);
                }

                progress?.Report(($"Moving {GetModuleName(module)}...", 10));

                // A source that cannot be written, such as a read-only packaged location, is
                // copied and left in place instead of moved.
                var deleteSourceOnSuccess = ResourcePathResolver.CanWriteToDirectory(sourceDir, createIfMissing: false);

                // Perform the move operation
                await Task.Run(() =>
                {
                    MoveDirectoryWithProgress(sourceDir, newPath, progress, cancellationToken, deleteSourceOnSuccess);
                }, cancellationToken);

                // Update tracking info to reflect new location
                var moduleKey = ModuleVersionManager.GetModuleKey(module);
                // Tracking is pointed at the new directory, keeping the recorded version and
                // defaulting the type to "optional".
                var existingInfo = ModuleVersionManager.GetInstallInfo(moduleKey);
                ModuleVersionManager.TrackInstallation(
                    moduleKey,
                    newPath,
                    existingInfo?.Version,
                    existingInfo?.Type ?? "optional");

                progress?.Report(($"{GetModuleName(module)} moved successfully!", 100));

                return (true, string.Empty);
            }
            catch (OperationCanceledException)
            {
                // Cleanup partial destination on cancellation
                try
                {
                    // Cancellation, including before the task starts, removes any partly copied
                    // destination so no half module stays behind.
                    if (Directory.Exists(newPath))
                    {
                        Directory.Delete(newPath, true);
                    }
                }
                catch { /* Best effort cleanup */ }

                return (false, "Move operation was canceled.");
            }
            catch (Exception ex)
            {
                var errorMessage = $"Failed to move {GetModuleName(module)}: {ex.Message}";

                // Cleanup partial destination on failure
                try
                {
                    // Other failures get the same cleanup; the source is only removed after a full
                    // copy, so it is still intact here.
                    if (Directory.Exists(newPath))
                    {
                        Directory.Delete(newPath, true);
                    }
                }
                catch { /* Best effort cleanup */ }

                return (false, errorMessage);
            }
        }

        /// <summary>
        /// Tries a rename first when the source may be deleted. An IOException, such as a
        /// cross-volume rename, falls back to copying and deleting, while
        /// UnauthorizedAccessException falls back to copying only and keeps the source.
        /// </summary>
        private static void MoveDirectoryWithProgress(
            string sourcePath,
            string destinationPath,
            IProgress<(string Message, double Percent)>? progress,
            CancellationToken cancellationToken,
            bool deleteSource)
        {
            if (deleteSource)
            {
                try
                {
                    progress?.Report(("Moving...", 50));
                    Directory.Move(sourcePath, destinationPath);
                    progress?.Report(("Move complete!", 100));
                    return;
                }
                catch (IOException)
                {
                    // Fall back to copy + delete (e.g. cross-volume rename fails)
                }
                catch (UnauthorizedAccessException)
                {
                    deleteSource = false;
                }
            }

            // Creates the destination so a source with no files still produces the folder.
            Directory.CreateDirectory(destinationPath);

            // Get total file count for progress calculation
            var allFiles = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories).ToList();
            var totalFiles = allFiles.Count;
            var copiedFiles = 0;

            foreach (var file in allFiles)
            {
                // Cancellation is checked between files; a partly copied destination is removed by
                // MoveModuleAsync.
                cancellationToken.ThrowIfCancellationRequested();

                var relativePath = Path.GetRelativePath(sourcePath, file);
                var destFile = Path.Combine(destinationPath, relativePath);
                var destDir = Path.GetDirectoryName(destFile);

                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Overwrite is off, so a file already at the destination throws an IOException
                // that ends the move.
                File.Copy(file, destFile, overwrite: false);
                copiedFiles++;

                if (totalFiles > 0)
                {
                    // Maps copy progress onto 10–90; for example, 3 of 4 files gives 10 + 0.75 ×
                    // 80 = 70.
                    var percent = 10 + (copiedFiles / (double)totalFiles * 80);
                    progress?.Report(($"Copying files... {copiedFiles}/{totalFiles}", percent));
                }
            }

            // The source is deleted only after every file has been copied, and only when that is
            // allowed.
            if (deleteSource)
            {
                progress?.Report(("Cleaning up old location...", 95));
                // The copy is complete, so files left behind in the old location do not fail the move.
                try
                {
                    ForceDeleteDirectory(sourcePath);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return;
            }

            // Reached when the source is kept, so the move ends as a copy.
            progress?.Report(("Copy complete!", 100));
        }

        /// <summary>
        /// Gets the default installation base path for modules.
        /// </summary>
        public static string GetDefaultInstallBasePath()
        {
            // Prefers the app resource root when it exists and can be written; otherwise uses the
            // per-user fallback root, which is created if missing.
            var appRoot = ResourcePathResolver.GetAppResourceRoot();
            if (Directory.Exists(appRoot) && ResourcePathResolver.CanWriteToDirectory(appRoot, createIfMissing: false))
            {
                return appRoot;
            }

            return ResourcePathResolver.GetFallbackUserResourceRoot(createIfMissing: true);
        }

        /// <summary>
        /// Validates an install path that the user has chosen to move a module into.
        /// Rejects empty paths, invalid drive or root paths, and targets that cannot be written to.
        /// </summary>
        public static (bool Success, string ErrorMessage) ValidateInstallPath(string path)
        {
            // Blank input is rejected before any filesystem access.
            if (string.IsNullOrWhiteSpace(path))
            {
                return (false, "Path cannot be empty.");
            }

            try
            {
                var fullPath = Path.GetFullPath(path);

                if (!Path.IsPathRooted(fullPath))
                {
                    return (false, "Path must be an absolute path.");
                }

                // The root must exist, so a path on an absent drive letter is rejected before
                // anything is created.
                var rootName = Path.GetPathRoot(fullPath);
                if (string.IsNullOrEmpty(rootName) || !Directory.Exists(rootName))
                {
                    return (false, "Invalid drive or root path.");
                }

                if (!Directory.Exists(fullPath))
                {
                    // Side effect: the target directory is created here and stays even if the
                    // write probe below fails.
                    Directory.CreateDirectory(fullPath);
                }

                // Write-probe with a unique filename per call so concurrent validations
                // don't collide on a single shared file.
                var probePath = Path.Combine(fullPath, $"test_{Guid.NewGuid()}.tmp");
                // Writing and deleting a real file proves write access; any failure turns into one
                // of the messages below.
                File.WriteAllText(probePath, "test");
                File.Delete(probePath);

                return (true, string.Empty);
            }
            catch (UnauthorizedAccessException)
            {
                // Access problems get their own message; every other exception reports its text as
                // an invalid path.
                return (false, "Access denied. You don't have permission to write to this location.");
            }
            catch (Exception ex)
            {
                return (false, $"Invalid path: {ex.Message}");
            }
        }
    }
}
