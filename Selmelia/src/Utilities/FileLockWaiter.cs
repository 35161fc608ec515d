/*
 * Decides whether a failed file access looks like a short-lived lock by matching the exception
 * message against lowercase phrases. It uses that test to retry a read or write probe a few times
 * with a pause between tries, blocking the calling thread while it waits. TryWaitForReadableAccess
 * opens the file itself. TryWaitForWritableAccess writes and deletes a throwaway file in the
 * target folder. Both stop at once on a failure that matches no phrase and report its message
 * through failureMessage.
 */
using System;
using System.IO;
using System.Threading;

namespace Selmelia.Utilities
{
    internal static class FileLockWaiter
    {
        /// <summary>
        /// Matched as substrings against the lowercased message, so each entry must itself be
        /// lowercase to ever match.
        /// </summary>
        private static readonly string[] LockMarkers = new[]
        {
            "being used by another process",
            "the process cannot access",
            "sharing violation",
            "file is in use",
            "used by another process",
            "locked by another process",
            "file is locked",
            "used by another application",
            "resource busy",
            "temporarily unavailable"
        };

        /// <summary>
        /// Only the outer exception's message is checked; inner exceptions are not inspected.
        /// </summary>
        public static bool LooksLikeTransientLock(Exception ex)
        {
            return ex != null && LooksLikeTransientLock(ex.Message);
        }

        /// <summary>
        /// Example: "The process cannot access the file because it is being used by another
        /// process" matches. "Access to the path is denied" and "Could not find file" do not, so
        /// those failures are never retried.
        /// </summary>
        public static bool LooksLikeTransientLock(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            string normalized = message.ToLowerInvariant();
            foreach (string marker in LockMarkers)
            {
                if (normalized.Contains(marker))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// With the defaults, up to four opens are tried with three 250 ms pauses, about 750 ms of
        /// waiting in total.
        /// </summary>
        public static bool TryWaitForReadableAccess(string path,
            out string failureMessage,
            int attempts = 4,
            int delayMs = 250)
        {
            failureMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(path))
            {
                failureMessage = "Input path was empty.";
                return false;
            }

            // When attempts is zero or less the loop still runs once, but attempt never equals
            // attempts, so a lock failure sleeps and then falls through to the message after the
            // loop.
            for (int attempt = 1; attempt <= Math.Max(1, attempts); attempt++)
            {
                if (CanOpenForRead(path, out Exception openEx))
                    return true;

                if (!LooksLikeTransientLock(openEx))
                {
                    failureMessage = openEx?.Message ?? "The file could not be opened for reading.";
                    return false;
                }

                if (attempt == attempts)
                {
                    failureMessage = openEx?.Message ?? "The file is still locked.";
                    return false;
                }

                // Pauses are at least 50 ms, whatever delayMs is passed.
                Thread.Sleep(Math.Max(50, delayMs));
            }

            failureMessage = "The file is still locked.";
            return false;
        }

        /// <summary>
        /// With the defaults, four probes with three 500 ms pauses wait about 1.5 s in total.
        /// </summary>
        public static bool TryWaitForWritableAccess(string path,
            out string failureMessage,
            int attempts = 4,
            int delayMs = 500)
        {
            failureMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(path))
            {
                failureMessage = "Output path was empty.";
                return false;
            }

            // An existing folder is checked as itself; any other path is treated as a file and
            // checked through its folder, which CanWriteToDirectory will create if missing.
            string directory = Directory.Exists(path)
                ? path
                : Path.GetDirectoryName(Path.GetFullPath(path));

            // A path with no parent folder, such as a drive root, makes GetDirectoryName return
            // null and ends up here.
            if (string.IsNullOrWhiteSpace(directory))
            {
                failureMessage = "Could not determine output directory.";
                return false;
            }

            for (int attempt = 1; attempt <= Math.Max(1, attempts); attempt++)
            {
                if (CanWriteToDirectory(directory, out Exception writeEx))
                    return true;

                if (!LooksLikeTransientLock(writeEx))
                {
                    failureMessage = writeEx?.Message ?? "The output location could not be written to.";
                    return false;
                }

                if (attempt == attempts)
                {
                    failureMessage = writeEx?.Message ?? "The output location is still locked.";
                    return false;
                }

                Thread.Sleep(Math.Max(50, delayMs));
            }

            failureMessage = "The output location is still locked.";
            return false;
        }

        /// <summary>
        /// May create the folder as a side effect even when the probe then fails. The probe gets a
        /// fresh Guid name so concurrent checks never collide, and it is deleted in finally with
        /// any delete error ignored.
        /// </summary>
        private static bool CanWriteToDirectory(string directory, out Exception error)
        {
            try
            {
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                string probePath = Path.Combine(directory,
                    $".selmelia_write_test_{Guid.NewGuid():N}.tmp");

                try
                {
                    using (var probe = File.Create(probePath))
                    {
                        probe.WriteByte(0);
                    }
                }
                finally
                {
                    try
                    {
                        if (File.Exists(probePath))
                            File.Delete(probePath);
                    }
                    catch
                    {
                    }
                }

                // Reached only when File.Create and WriteByte succeeded; their IO or access errors
                // go to the outer catch.
                error = null;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                error = ex;
                return false;
            }
        }

        /// <summary>
        /// Sharing ReadWrite and Delete lets the open succeed alongside handles that already write
        /// to or delete the file, so only a real exclusive lock makes it fail. Other exception
        /// types propagate to the caller.
        /// </summary>
        private static bool CanOpenForRead(string path, out Exception error)
        {
            try
            {
                using (var stream = new FileStream(path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    error = null;
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                error = ex;
                return false;
            }
        }
    }
}
