/*
 * Holds one document file's name, path, extension, byte size, processed flag and a new-size text,
 * and turns the byte size into readable text using 1024-based units.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace Selmelia.Views
{
    public class DocumentFileItem
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FileExtension { get; set; }
        public long OriginalSize { get; set; }
        public bool IsProcessed { get; set; }
        public string NewSize { get; set; }

        public string FileSize
        {
            get
            {
                // Each unit begins where the value reaches its threshold, so 1023 shows as "1023
                // B" and 1536 as "1.5 KB" (1536 / 1024 = 1.5, one decimal).
                if (OriginalSize < 1024)
                    return $"{OriginalSize} B";
                else if (OriginalSize < 1024 * 1024)
                    return $"{OriginalSize / 1024.0:F1} KB";
                else if (OriginalSize < 1024 * 1024 * 1024)
                    return $"{OriginalSize / (1024.0 * 1024.0):F1} MB";
                else
                    return $"{OriginalSize / (1024.0 * 1024.0 * 1024.0):F1} GB";
            }
        }
    }
}
