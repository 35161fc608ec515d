using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Selmelia.Utilities
{
    public class ConversionHistoryItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public string FileName { get; set; }
        public string OriginalPath { get; set; }
        /// <summary>
        /// Alias for OutputPath — some code paths use TargetPath by convention.
        /// Both must be set when creating a library item so all UI paths resolve correctly.
        /// </summary>
        public string TargetPath { get; set; }
        public string OutputPath { get; set; }
        public long OriginalSize { get; set; }
        public long NewSize { get; set; }
        // Formatted size strings for display (computed from sizes)
        public string OriginalSizeFormatted => FormatBytes(OriginalSize);
        public string NewSizeFormatted => FormatBytes(NewSize);
        public DateTime TimeStamp { get; set; }
        /// <summary>
        /// Alias for TimeStamp — some paths use Timestamp by convention.
        /// Both must be set when creating a library item.
        /// </summary>
        public DateTime Timestamp { get; set; }
        public string ConversionType { get; set; }
        public string FromFormat { get; set; }
        public string ToFormat { get; set; }
        public bool WasReplaced { get; set; }
        public string Status { get; set; }
        public string ErrorMessage { get; set; }
        public string OperationType { get; set; }
        /// <summary>Length of the output media in seconds (0 when it could not be probed).</summary>
        public decimal OutputDurationSeconds { get; set; }

        /// <summary>
        /// Unlike OutputExists, this is not cached and checks the disk on every read.
        /// </summary>
        public bool OriginalExists => System.IO.File.Exists(OriginalPath);

        // Cache OutputExists result to avoid file system I/O on every UI refresh.
        // Uses Nullable<bool> (not just bool) so the cache RESETS to null after
        // RefreshFileStatus() is called. With a plain bool, reading false once permanently
        // cached "not exists" even after the file was subsequently created on disk.
        private bool? _cachedOutputExists;
        public bool OutputExists
        {
            get
            {
                try
                {
                    // The result is computed once and reused until RefreshFileStatus clears it, so
                    // later file creation or deletion is not seen until then.
                    if (!_cachedOutputExists.HasValue)
                    {
                        // OutputPath takes priority; TargetPath is only used when OutputPath is
                        // null or empty.
                        var path = !string.IsNullOrEmpty(OutputPath) ? OutputPath : TargetPath;
                        _cachedOutputExists = !string.IsNullOrEmpty(path) && System.IO.File.Exists(path);
                    }
                    return _cachedOutputExists.Value;
                }
                catch (Exception)
                {
                    // Any failure during the check is cached as "not exists" so a bad path does
                    // not throw into UI bindings on every refresh.
                    _cachedOutputExists = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Invalidates the cached OutputExists value so it is re-evaluated on next access.
        /// Call this after a file has been (re)created on disk so the UI reflects the new state.
        /// </summary>
        public void RefreshFileStatus()
        {
            _cachedOutputExists = null;
            // Notify bindings that OutputExists may have changed.
            OnPropertyChanged(nameof(OutputExists));
        }

        public string TimestampFormatted
        {
            get
            {
                // TimeStamp wins when set; the lower-case Timestamp is only used while TimeStamp
                // is still the default value.
                var ts = TimeStamp != default ? TimeStamp : Timestamp;
                return ts.ToString("g");
            }
        }

        public string ConversionDisplay
        {
            get
            {
                // Any operation other than a plain conversion shows its own name instead of the
                // format change.
                if (!string.IsNullOrEmpty(OperationType) && OperationType != "Conversion")
                    return OperationType;
                return $"{FromFormat} → {ToFormat}";
            }
        }

        /// <summary>
        /// Units step by 1024, with one decimal, e.g. 1536 gives "1.5 KB" and 1023 gives "1023 B";
        /// negative values fall into the byte branch.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
            return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
        }
    }
}
