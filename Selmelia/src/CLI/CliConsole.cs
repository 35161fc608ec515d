/*
 * Serializes all CLI console output behind one lock and keeps an in-place progress line on stderr
 * from colliding with other text. WriteProgress rewrites the line with a carriage return and marks
 * it active. Every other write first ends an active progress line with a newline. Each write tries
 * NativeConsole first and falls back to the .NET Console streams when that call returns false.
 */
#nullable enable
using System;

namespace Selmelia.CLI
{
    internal static class CliConsole
    {
        /// <summary>
        /// Sync guards both streams and _progressLineActive. The flag is true while stderr's cursor
        /// sits at the end of an unfinished progress line.
        /// </summary>
        private static readonly object Sync = new();
        private static bool _progressLineActive;

        /// <summary>
        /// Example: 40 writes "\rProgress: 40%" and leaves the line active, so the next call
        /// overwrites it in place. 100 or more writes the text, clears the flag and ends the line
        /// at once.
        /// </summary>
        public static void WriteProgress(int percent)
        {
            lock (Sync)
            {
                WriteStdErrNoLock($"\rProgress: {percent}%");
                _progressLineActive = percent < 100;
                if (!_progressLineActive)
                {
                    WriteStdErrNoLock(Environment.NewLine);
                }
            }
        }

        public static void CompleteProgressLine()
        {
            lock (Sync)
            {
                CompleteProgressLineNoLock();
            }
        }

        public static void WriteStdOutLine(string text)
        {
            lock (Sync)
            {
                CompleteProgressLineNoLock();
                WriteStdOutNoLock(text + Environment.NewLine);
            }
        }

        public static void WriteStdErrLine(string text)
        {
            lock (Sync)
            {
                CompleteProgressLineNoLock();
                WriteStdErrNoLock(text + Environment.NewLine);
            }
        }

        public static void WriteStdOut(string text)
        {
            lock (Sync)
            {
                CompleteProgressLineNoLock();
                WriteStdOutNoLock(text);
            }
        }

        public static void WriteStdErr(string text)
        {
            lock (Sync)
            {
                CompleteProgressLineNoLock();
                WriteStdErrNoLock(text);
            }
        }

        /// <summary>
        /// Each flush failure is swallowed on its own, so a failing stdout flush still lets stderr
        /// be flushed.
        /// </summary>
        public static void FlushAll()
        {
            lock (Sync)
            {
                try
                {
                    Console.Out.Flush();
                }
                catch
                {
                }

                try
                {
                    Console.Error.Flush();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Callers must already hold Sync. Returns without writing when no progress line is open,
        /// so ordinary writes add no blank lines.
        /// </summary>
        private static void CompleteProgressLineNoLock()
        {
            if (!_progressLineActive)
            {
                return;
            }

            WriteStdErrNoLock(Environment.NewLine);
            _progressLineActive = false;
        }

        private static void WriteStdOutNoLock(string text)
        {
            if (!NativeConsole.TryWriteStdOut(text))
            {
                Console.Out.Write(text);
            }
        }

        private static void WriteStdErrNoLock(string text)
        {
            if (!NativeConsole.TryWriteStdErr(text))
            {
                Console.Error.Write(text);
            }
        }
    }
}
