using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Keeps a list of the external tool processes (FFmpeg, 7-Zip, LibreOffice, ...) that the app
    /// starts, so that any still running can be ended when the app closes.
    /// </summary>
    public static class ExternalProcessManager
    {
        private static readonly object _lock = new();
        private static readonly List<(Process Process, string Description)> _tracked = new();

        /// <summary>
        /// Starts the process and tracks it. Returns null when no process was started.
        /// </summary>
        public static Process? Start(ProcessStartInfo startInfo, string description)
        {
            var process = Process.Start(startInfo);
            if (process != null)
            {
                Track(process, description);
            }

            return process;
        }

        /// <summary>
        /// Tracks a process that the caller has already started.
        /// </summary>
        public static void Track(Process process, string description)
        {
            if (process == null)
            {
                return;
            }

            lock (_lock)
            {
                // Entries whose process has ended or was disposed are dropped on the way.
                _tracked.RemoveAll(entry => HasEnded(entry.Process));
                _tracked.Add((process, description ?? string.Empty));
            }
        }

        /// <summary>
        /// Ends every tracked process that is still running, with its child processes.
        /// </summary>
        public static void KillAll(string reason)
        {
            List<(Process Process, string Description)> snapshot;
            lock (_lock)
            {
                snapshot = new List<(Process Process, string Description)>(_tracked);
                _tracked.Clear();
            }

            foreach (var entry in snapshot)
            {
                try
                {
                    if (!entry.Process.HasExited)
                    {
                        Debug.WriteLine($"Ending {entry.Description} ({reason}).");
                        entry.Process.Kill(entireProcessTree: true);
                    }
                }
                catch (Exception)
                {
                    // The process may have ended or been disposed in the meantime.
                }
            }
        }

        private static bool HasEnded(Process process)
        {
            try
            {
                return process.HasExited;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
