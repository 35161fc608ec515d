/*
 * Holds one audio file's name, path, byte size and processed state, and turns the byte count into
 * a readable size label.
 */
using System.Windows;
using System.Windows.Controls;
using NAudio.Wave;
using TagLib;

namespace Selmelia.Views
{
    public class AudioFileItem
    {
        public string? FileName { get; set; }

        public string? FilePath { get; set; }

        public string? FileExtension { get; set; }

        /// <summary>
        /// Raw byte count that FileSize formats for display.
        /// </summary>
        public long OriginalSize { get; set; }

        public bool IsProcessed { get; set; }

        public string? NewSize { get; set; }

        public string FileSize
        {
            get
            {
                // Thresholds are powers of 1024, shown with one decimal place: 1536 gives 1.5 KB,
                // while 1023 stays 1023 B.
                if (OriginalSize < 1024)
                    return $"{OriginalSize} B";
                else if (OriginalSize < 1048576)
                    return $"{OriginalSize / 1024.0:F1} KB";
                else if (OriginalSize < 1073741824)
                    return $"{OriginalSize / 1048576.0:F1} MB";
                else
                    return $"{OriginalSize / 1073741824.0:F1} GB";
            }
        }
    }
}
