/*
 * Checks a path in two stages: first a plain test for blank text or invalid characters, then
 * full-path resolution and an existence check. Any failure gives back the original path with a
 * message.
 */
using System;
using System.IO;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Checks a user-chosen input file path before conversion and gives it back as a full path.
    /// </summary>
    public static class PathSanitizer
    {
        public static (bool isValid, string sanitizedPath, string errorMessage) ValidateFilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return (false, path, "The file path is empty or contains invalid characters.");

            try
            {
                string fullPath = Path.GetFullPath(path);
                // On success the resolved full path is returned. A missing file is reported with
                // its full path, so relative input shows where it was looked for.
                return File.Exists(fullPath)
                    ? (true, fullPath, string.Empty)
                    : (false, path, "The file could not be found: " + fullPath);
            }
            catch (Exception ex)
            {
                return (false, path, "The file path is not valid: " + ex.Message);
            }
        }
    }
}
