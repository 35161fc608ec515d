/*
 * Holds the settings and per-file state for one archive conversion as plain auto-properties with
 * defaults, plus the two enums they use. There are no methods, so nothing here checks or combines
 * the values, and any ranges or links between them must be kept by the code that reads them.
 */
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using SharpCompress.Common;
using SharpCompress.Compressors;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.Deflate;
using SharpCompress.Compressors.Deflate64;
using SharpCompress.Compressors.Filters;
using SharpCompress.Compressors.LZMA;
using SharpCompress.Compressors.PPMd;
using SharpCompress.Compressors.Xz;
using SharpCompress.Writers.Tar;
using Selmelia.Utilities;

namespace Selmelia.Modules
{
    public class ArchiveConversionOptions
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FileExtension { get; set; }
        public string FileSize { get; set; }
        public long OriginalSize { get; set; }
        public string NewSize { get; set; }
        /// <summary>
        /// Starts false on every new instance, and nothing in this class changes it.
        /// </summary>
        public bool IsProcessed { get; set; } = false;

        // Archive options
        public bool IncludeHiddenFiles { get; set; } = false;
        public bool IncludeSystemFiles { get; set; } = false;
        public bool CompressFilesIndividually { get; set; } = false;
        /// <summary>
        /// Inside this class the name CompressionLevel resolves to the nested enum below, not to
        /// System.IO.Compression.CompressionLevel, because a nested type hides a type brought in by
        /// a using directive.
        /// </summary>
        public CompressionLevel Compression { get; set; } = CompressionLevel.Medium;
        public CompressionMethod Method { get; set; } = CompressionMethod.Default;
        public int ThreadCount { get; set; } = 0;
        public bool UseEncryption { get; set; } = false;
        public bool SplitArchive { get; set; } = false;
        public long SplitSize { get; set; } = 0;

        // WinRAR-like options
        public bool PreserveFolderStructure { get; set; } = true;
        public bool PreserveAttributes { get; set; } = true;
        public bool UseUtf8Encoding { get; set; } = true;
        public bool UseZip64 { get; set; } = true;
        public bool PreserveUnixPermissions { get; set; } = true;
        public bool CreateSeparateFolderForExtraction { get; set; } = true;
        public bool ReplaceOriginal { get; set; } = false;
        public bool SolidCompression { get; set; } = true;

        // New options for enhanced compression
        public string Password { get; set; } = "";
        public bool StrongEncryption { get; set; } = true;
        public string CustomSaveDirectory { get; set; } = "";

        // Advanced compression options
        public bool UseCustomCompression { get; set; } = false;
        /// <summary>
        /// The 0–100 range is not enforced here, so any int can be stored.
        /// </summary>
        public int CompressionLevelCustom { get; set; } = 75; // Custom compression percentage (0-100%)
        
        // Target size optimization options
        public bool OptimizeToTargetSize { get; set; } = false;
        public int TargetSizeKB { get; set; } = 0; // Target size in KB (0 = disabled)
        public string TargetSizeUnit { get; set; } = "MB"; // Unit for target size (KB, MB, GB)

        /// <summary>
        /// Values are pinned to 0–3 so casts to and from int stay stable; the zero value is Low, so
        /// default(CompressionLevel) differs from the Medium that the property initializer sets.
        /// </summary>
        public enum CompressionLevel
        {
            Low = 0,
            Medium = 1,
            High = 2,
            Maximum = 3
        }

        /// <summary>
        /// Members take implicit values 0 to 9 in declaration order, so Default is 0 and equals
        /// default(CompressionMethod); inserting a member shifts the number of every later one.
        /// </summary>
        public enum CompressionMethod
        {
            Default,
            Deflate,
            Deflate64,
            BZip2,
            LZMA,
            LZMA2,
            PPMd,
            Copy,
            Zstd,
            LZ4
        }
    }
}
