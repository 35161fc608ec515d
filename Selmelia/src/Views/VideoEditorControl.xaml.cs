using System.IO;
using Microsoft.Win32;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    /// <summary>
    /// File item for video editor's "Files to Concatenate" list.
    /// Includes a FileSize property for display formatting.
    /// </summary>
    public class VideoFileItem
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public long OriginalSize { get; set; }
        public bool IsProcessed { get; set; }
        public string NewSize { get; set; }

        /// <summary>
        /// Returns human-readable file size string (e.g. "1.5 MB").
        /// </summary>
        public string FileSize
        {
            get
            {
                // Sizes under 1024 show as whole bytes, e.g. 900 gives "900 B".
                if (OriginalSize < 1024) return string.Format(LocalizationManager.Instance.Translate("{0} B"), OriginalSize);
                // Binary units: 1536 bytes is 1.5, shown as "1.5 KB" with one decimal.
                if (OriginalSize < 1024 * 1024) return string.Format(LocalizationManager.Instance.Translate("{0:F1} KB"), OriginalSize / 1024.0);
                if (OriginalSize < 1024 * 1024 * 1024) return string.Format(LocalizationManager.Instance.Translate("{0:F1} MB"), OriginalSize / (1024.0 * 1024.0));
                // GB is the top unit, so a 2 TiB file reads "2048.0 GB". Each format string is
                // translated before formatting, so a translation may change the unit or layout but
                // must keep the {0} placeholder.
                return string.Format(LocalizationManager.Instance.Translate("{0:F1} GB"), OriginalSize / (1024.0 * 1024.0 * 1024.0));
            }
        }
    }
}
