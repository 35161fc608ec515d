/*
 * Works out what a file really contains from its first bytes, fills a FileInspectionReport and
 * hands it back through InspectAsync. Inspect reads file metadata, then up to 64 KB of the file,
 * and passes that one header buffer to four stages in a fixed order: format detection, entropy,
 * text sniffing and a hex dump. Format detection tries an ISO BMFF 'ftyp' box, then the signature
 * table, then text-based guesses, and FinishDetection compares the result with the real extension.
 * Failures while opening or reading end early with IsValid false and the error text in
 * ErrorMessage.
 */
using System.IO;
using System.Text;

namespace Selmelia.Modules.FileInspection;

/// <summary>
/// What FileInspector found out about one file.
/// </summary>
public sealed class FileInspectionReport
{
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// Name including extension, as FileInfo.Name gives it.
    /// </summary>
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Lowercased and including the leading dot, e.g. ".png"; empty when the name has no extension.
    /// </summary>
    public string Extension { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    /// <summary>
    /// Human-readable size from FormatSize, e.g. 1536 bytes gives "1.5 KB (1,536 bytes)" with the
    /// current culture's separators.
    /// </summary>
    public string SizeDisplay { get; set; } = string.Empty;
    /// <summary>
    /// Local time, as FileInfo.CreationTime reports it; Modified is likewise the local last-write
    /// time.
    /// </summary>
    public DateTime Created { get; set; }
    public DateTime Modified { get; set; }
    /// <summary>
    /// The FileAttributes flags rendered by Enum.ToString, e.g. "ReadOnly, Archive".
    /// </summary>
    public string Attributes { get; set; } = string.Empty;
    /// <summary>
    /// Set false only on the early-exit paths in Inspect, which leave the detection, entropy and
    /// preview fields at their defaults.
    /// </summary>
    public bool IsValid { get; set; } = true;
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Stays null when no signature matched and the header did not decode as text.
    /// </summary>
    public string? DetectedFormat { get; set; }
    public string? MimeType { get; set; }
    /// <summary>
    /// Extensions the detected format is expected to use, each lowercase with a leading dot; empty
    /// for "Plain text".
    /// </summary>
    public string[] DetectedExtensions { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Null when there is no verdict (unknown format, or a format without extensions).
    /// </summary>
    public bool? ExtensionMatches { get; set; }
    /// <summary>
    /// Shannon entropy of the header in bits per byte, from 0 to 8; left at 0 for an empty file.
    /// </summary>
    public double Entropy { get; set; }
    public string EntropyNote { get; set; } = string.Empty;
    public bool IsText { get; set; }
    /// <summary>
    /// One of the labels TryDecodeText assigns, such as "UTF-8" or "UTF-16 LE"; empty when the
    /// header is not text.
    /// </summary>
    public string TextEncoding { get; set; } = string.Empty;
    public string TextPreview { get; set; } = string.Empty;
    /// <summary>
    /// Up to 256 bytes as offset, hex and printable-ASCII columns, 16 bytes per row.
    /// </summary>
    public string HexPreview { get; set; } = string.Empty;
}

/// <summary>
/// Identifies what a file really is by examining its bytes instead of trusting the
/// extension: magic-number signatures, lightweight text/JSON/XML
/// sniffing, entropy analysis and a hex preview.
/// </summary>
public static class FileInspector
{
    /// <summary>
    /// One table entry: a byte pattern that must appear at Offset, plus an optional second pattern
    /// at Offset2 for containers whose first bytes are shared, such as the RIFF-based WebP, WAV and
    /// AVI.
    /// </summary>
    private sealed class Signature
    {
        /// <summary>
        /// Leaving offset2 at -1 and bytes2 null means only the first pattern is checked.
        /// </summary>
        public Signature(string format, string mime, string[] extensions, int offset, byte[] bytes, int offset2 = -1, byte[]? bytes2 = null)
        {
            Format = format;
            Mime = mime;
            Extensions = extensions;
            Offset = offset;
            Bytes = bytes;
            Offset2 = offset2;
            Bytes2 = bytes2;
        }

        public string Format { get; }
        public string Mime { get; }
        public string[] Extensions { get; }
        public int Offset { get; }
        public byte[] Bytes { get; }
        public int Offset2 { get; }
        public byte[]? Bytes2 { get; }
    }

    /// <summary>
    /// Order matters only for ties: DetectFormat keeps the earlier entry when two matching patterns
    /// have the same first-pattern length. Every offset must fall inside the 64 KB header, or the
    /// entry can never match.
    /// </summary>
    private static readonly List<Signature> Signatures = new()
    {
        new Signature("PNG image", "image/png", new[] { ".png" }, 0, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }),
        new Signature("JPEG image", "image/jpeg", new[] { ".jpg", ".jpeg", ".jfif" }, 0, new byte[] { 0xFF, 0xD8, 0xFF }),
        new Signature("GIF image", "image/gif", new[] { ".gif" }, 0, Ascii("GIF8")),
        new Signature("BMP image", "image/bmp", new[] { ".bmp", ".dib" }, 0, Ascii("BM")),
        new Signature("WebP image", "image/webp", new[] { ".webp" }, 0, Ascii("RIFF"), 8, Ascii("WEBP")),
        new Signature("TIFF image (little-endian)", "image/tiff", new[] { ".tif", ".tiff", ".dng", ".cr2", ".nef", ".arw" }, 0, new byte[] { 0x49, 0x49, 0x2A, 0x00 }),
        new Signature("TIFF image (big-endian)", "image/tiff", new[] { ".tif", ".tiff" }, 0, new byte[] { 0x4D, 0x4D, 0x00, 0x2A }),
        new Signature("Photoshop document", "image/vnd.adobe.photoshop", new[] { ".psd", ".psb" }, 0, Ascii("8BPS")),
        new Signature("OpenEXR image", "image/x-exr", new[] { ".exr" }, 0, new byte[] { 0x76, 0x2F, 0x31, 0x01 }),
        new Signature("Radiance HDR image", "image/vnd.radiance", new[] { ".hdr" }, 0, Ascii("#?RADIANCE")),
        new Signature("DDS texture", "image/vnd-ms.dds", new[] { ".dds" }, 0, Ascii("DDS ")),
        new Signature("Windows icon", "image/x-icon", new[] { ".ico" }, 0, new byte[] { 0x00, 0x00, 0x01, 0x00 }),
        new Signature("Windows cursor", "image/x-icon", new[] { ".cur" }, 0, new byte[] { 0x00, 0x00, 0x02, 0x00 }),
        new Signature("JPEG XL image", "image/jxl", new[] { ".jxl" }, 0, new byte[] { 0xFF, 0x0A }),
        new Signature("QOI image", "image/qoi", new[] { ".qoi" }, 0, Ascii("qoif")),

        new Signature("MP3 audio (ID3 tag)", "audio/mpeg", new[] { ".mp3" }, 0, Ascii("ID3")),
        new Signature("FLAC audio", "audio/flac", new[] { ".flac" }, 0, Ascii("fLaC")),
        new Signature("OGG container", "audio/ogg", new[] { ".ogg", ".oga", ".ogv", ".opus", ".spx" }, 0, Ascii("OggS")),
        new Signature("WAV audio", "audio/wav", new[] { ".wav" }, 0, Ascii("RIFF"), 8, Ascii("WAVE")),
        new Signature("AIFF audio", "audio/aiff", new[] { ".aif", ".aiff", ".aifc" }, 0, Ascii("FORM"), 8, Ascii("AIFF")),
        new Signature("Monkey's Audio", "audio/x-ape", new[] { ".ape" }, 0, Ascii("MAC ")),
        new Signature("WavPack audio", "audio/x-wavpack", new[] { ".wv" }, 0, Ascii("wvpk")),
        new Signature("MIDI sequence", "audio/midi", new[] { ".mid", ".midi" }, 0, Ascii("MThd")),
        new Signature("AMR audio", "audio/amr", new[] { ".amr" }, 0, Ascii("#!AMR")),
        new Signature("DSF audio", "audio/x-dsf", new[] { ".dsf" }, 0, Ascii("DSD ")),

        new Signature("Matroska / WebM container", "video/x-matroska", new[] { ".mkv", ".mka", ".webm" }, 0, new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }),
        new Signature("AVI video", "video/x-msvideo", new[] { ".avi" }, 0, Ascii("RIFF"), 8, Ascii("AVI ")),
        new Signature("Windows Media container", "video/x-ms-asf", new[] { ".wmv", ".wma", ".asf" }, 0, new byte[] { 0x30, 0x26, 0xB2, 0x75 }),
        new Signature("Flash video", "video/x-flv", new[] { ".flv" }, 0, Ascii("FLV")),
        new Signature("MPEG program stream", "video/mpeg", new[] { ".mpg", ".mpeg", ".vob" }, 0, new byte[] { 0x00, 0x00, 0x01, 0xBA }),
        new Signature("MPEG transport stream", "video/mp2t", new[] { ".ts", ".mts", ".m2ts" }, 0, new byte[] { 0x47 }, 188, new byte[] { 0x47 }),
        new Signature("RealMedia", "application/vnd.rn-realmedia", new[] { ".rm", ".rmvb" }, 0, Ascii(".RMF")),

        new Signature("ZIP container", "application/zip", new[] { ".zip", ".docx", ".xlsx", ".pptx", ".odt", ".ods", ".odp", ".epub", ".jar", ".apk", ".cbz", ".3mf", ".kmz", ".xpi", ".vsix", ".nupkg" }, 0, new byte[] { 0x50, 0x4B, 0x03, 0x04 }),
        new Signature("ZIP container (empty)", "application/zip", new[] { ".zip" }, 0, new byte[] { 0x50, 0x4B, 0x05, 0x06 }),
        new Signature("RAR archive", "application/vnd.rar", new[] { ".rar", ".cbr" }, 0, Ascii("Rar!")),
        new Signature("7-Zip archive", "application/x-7z-compressed", new[] { ".7z" }, 0, new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }),
        new Signature("GZIP archive", "application/gzip", new[] { ".gz", ".tgz" }, 0, new byte[] { 0x1F, 0x8B }),
        new Signature("BZIP2 archive", "application/x-bzip2", new[] { ".bz2", ".tbz2" }, 0, Ascii("BZh")),
        new Signature("XZ archive", "application/x-xz", new[] { ".xz", ".txz" }, 0, new byte[] { 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00 }),
        new Signature("Zstandard archive", "application/zstd", new[] { ".zst" }, 0, new byte[] { 0x28, 0xB5, 0x2F, 0xFD }),
        new Signature("LZ4 archive", "application/x-lz4", new[] { ".lz4" }, 0, new byte[] { 0x04, 0x22, 0x4D, 0x18 }),
        new Signature("TAR archive", "application/x-tar", new[] { ".tar" }, 257, Ascii("ustar")),
        new Signature("ISO disc image", "application/x-iso9660-image", new[] { ".iso" }, 32769, Ascii("CD001")),
        new Signature("Microsoft Cabinet", "application/vnd.ms-cab-compressed", new[] { ".cab" }, 0, Ascii("MSCF")),
        new Signature("WIM image", "application/x-ms-wim", new[] { ".wim" }, 0, Ascii("MSWIM")),

        new Signature("PDF document", "application/pdf", new[] { ".pdf" }, 0, Ascii("%PDF")),
        new Signature("RTF document", "application/rtf", new[] { ".rtf" }, 0, Ascii("{\\rtf")),
        new Signature("OLE2 compound document (DOC/XLS/PPT/MSI)", "application/x-ole-storage", new[] { ".doc", ".xls", ".ppt", ".msi", ".msg" }, 0, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }),
        new Signature("SQLite database", "application/vnd.sqlite3", new[] { ".db", ".sqlite", ".sqlite3", ".db3" }, 0, Ascii("SQLite format 3")),
        new Signature("Mobipocket eBook", "application/x-mobipocket-ebook", new[] { ".mobi", ".prc", ".azw", ".azw3" }, 60, Ascii("BOOKMOBI")),
        new Signature("FictionBook", "application/x-fictionbook+xml", new[] { ".fb2" }, 0, Ascii("<FictionBook")),

        new Signature("TrueType font", "font/ttf", new[] { ".ttf" }, 0, new byte[] { 0x00, 0x01, 0x00, 0x00 }),
        new Signature("OpenType font", "font/otf", new[] { ".otf" }, 0, Ascii("OTTO")),
        new Signature("WOFF font", "font/woff", new[] { ".woff" }, 0, Ascii("wOFF")),
        new Signature("WOFF2 font", "font/woff2", new[] { ".woff2" }, 0, Ascii("wOF2")),
        new Signature("TrueType collection", "font/collection", new[] { ".ttc" }, 0, Ascii("ttcf")),

        new Signature("Windows executable (PE)", "application/vnd.microsoft.portable-executable", new[] { ".exe", ".dll", ".sys", ".scr" }, 0, Ascii("MZ")),
        new Signature("ELF executable", "application/x-elf", new[] { ".so", ".elf" }, 0, new byte[] { 0x7F, 0x45, 0x4C, 0x46 }),
        new Signature("Java class file", "application/java-vm", new[] { ".class" }, 0, new byte[] { 0xCA, 0xFE, 0xBA, 0xBE }),
        new Signature("Windows shortcut", "application/x-ms-shortcut", new[] { ".lnk" }, 0, new byte[] { 0x4C, 0x00, 0x00, 0x00, 0x01, 0x14, 0x02, 0x00 }),
        new Signature("WebAssembly module", "application/wasm", new[] { ".wasm" }, 0, new byte[] { 0x00, 0x61, 0x73, 0x6D }),

        new Signature("Binary glTF model", "model/gltf-binary", new[] { ".glb" }, 0, Ascii("glTF")),
        new Signature("Blender document", "application/x-blender", new[] { ".blend" }, 0, Ascii("BLENDER")),
        new Signature("FBX model (binary)", "application/octet-stream", new[] { ".fbx" }, 0, Ascii("Kaydara FBX Binary")),
    };

    /// <summary>
    /// Builds signature bytes from readable text so the table can spell magic strings as strings.
    /// </summary>
    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

    /// <summary>
    /// Inspects the file on a background thread.
    /// </summary>
    public static Task<FileInspectionReport> InspectAsync(string filePath, CancellationToken ct = default)
        => Task.Run(() => Inspect(filePath, ct), ct);

    /// <summary>
    /// Runs all stages on the caller's thread; cancellation is checked once, after the header is
    /// read, so a request arriving later still lets the analysis finish.
    /// </summary>
    private static FileInspectionReport Inspect(string filePath, CancellationToken ct)
    {
        var report = new FileInspectionReport { FilePath = filePath };

        FileInfo info;
        try
        {
            // FileInfo throws on malformed paths or denied access, which the catch turns into an
            // invalid report instead of an exception.
            info = new FileInfo(filePath);
            if (!info.Exists)
            {
                report.IsValid = false;
                report.ErrorMessage = "File not found";
                return report;
            }
        }
        catch (Exception ex)
        {
            report.IsValid = false;
            report.ErrorMessage = ex.Message;
            return report;
        }

        report.FileName = info.Name;
        // Lowercased here so FinishDetection can compare it with the lowercase extension lists.
        report.Extension = info.Extension.ToLowerInvariant();
        report.SizeBytes = info.Length;
        report.SizeDisplay = FormatSize(info.Length);
        report.Created = info.CreationTime;
        report.Modified = info.LastWriteTime;
        report.Attributes = info.Attributes.ToString();

        byte[] header;
        try
        {
            // 64 KB is enough for the deepest table offset plus its pattern; shorter files yield a
            // shorter buffer.
            header = ReadHeader(filePath, 64 * 1024);
        }
        catch (Exception ex)
        {
            report.IsValid = false;
            report.ErrorMessage = ex.Message;
            return report;
        }

        ct.ThrowIfCancellationRequested();

        // DetectFormat runs first so that binary formats win before text sniffing; a matched
        // signature such as "<FictionBook" also pre-empts the XML branch.
        DetectFormat(report, header);
        // Entropy and text sniffing look at the same header bytes as detection, so they describe
        // only the first 64 KB of large files.
        AnalyzeEntropy(report, header);
        SniffText(report, header);
        report.HexPreview = BuildHexPreview(header, 256);

        return report;
    }

    /// <summary>
    /// Opens with FileShare.ReadWrite so files another process still has open for writing can be
    /// read.
    /// </summary>
    private static byte[] ReadHeader(string filePath, int maxBytes)
    {
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The buffer is sized from the length at open time; a file of 10 bytes gets a 10-byte
        // buffer, not 64 KB.
        var buffer = new byte[Math.Min(maxBytes, fs.Length)];
        int total = 0;
        // Stream.Read may return fewer bytes than asked, so the loop keeps reading until the
        // buffer is full or the stream ends.
        while (total < buffer.Length)
        {
            int read = fs.Read(buffer, total, buffer.Length - total);
            if (read <= 0) break;
            total += read;
        }
        // Shrinks the buffer if the file got shorter while being read, so later stages never see
        // unread zero bytes.
        if (total < buffer.Length) Array.Resize(ref buffer, total);
        return buffer;
    }

    /// <summary>
    /// Always leaves ExtensionMatches set via FinishDetection, whichever of the three branches
    /// decides the format.
    /// </summary>
    private static void DetectFormat(FileInspectionReport report, byte[] header)
    {
        // ISO BMFF (MP4/M4A/MOV/HEIC/AVIF…) — 'ftyp' box at offset 4, brand at 8
        if (header.Length >= 12 && MatchesAt(header, 4, Ascii("ftyp")))
        {
            // The four brand bytes are trimmed because some brands are shorter and padded with
            // spaces, e.g. "qt  " becomes "qt" before lookup.
            var (format, mime, extensions) = MapFtypBrand(Encoding.ASCII.GetString(header, 8, 4).Trim());
            report.DetectedFormat = format;
            report.MimeType = mime;
            report.DetectedExtensions = extensions;
            FinishDetection(report);
            return;
        }

        // binary signatures — the longest match wins
        FileInspector.Signature? best = null;
        // Every entry is tested rather than stopping at the first hit, so a longer, more specific
        // pattern can replace a shorter one found earlier.
        foreach (var sig in Signatures)
        {
            if (sig.Bytes.Length == 0) continue;
            if (!MatchesAt(header, sig.Offset, sig.Bytes)) continue;
            // A second pattern only gates the match; its length does not count toward choosing the
            // longest.
            if (sig.Bytes2 != null && !MatchesAt(header, sig.Offset2, sig.Bytes2)) continue;

            // Strict greater-than: with equal lengths the entry earlier in the table stays, e.g.
            // an 8-byte match beats a 2-byte one regardless of order.
            if (best == null || sig.Bytes.Length > best.Bytes.Length)
                best = sig;
        }

        if (best != null)
        {
            report.DetectedFormat = best.Format;
            report.MimeType = best.Mime;
            report.DetectedExtensions = best.Extensions;
            FinishDetection(report);
            return;
        }

        // text-based formats
        DetectTextBasedFormat(report, header);
        FinishDetection(report);
    }

    /// <summary>
    /// Leaves ExtensionMatches null when there is nothing to compare against, otherwise true or
    /// false, e.g. a ZIP signature on "report.docx" gives true and on "report.pdf" false.
    /// </summary>
    private static void FinishDetection(FileInspectionReport report)
    {
        if (report.DetectedFormat == null)
        {
            report.ExtensionMatches = null;
            return;
        }
        if (report.DetectedExtensions.Length == 0)
        {
            report.ExtensionMatches = null;
            return;
        }
        // A file with no extension compares "" and so yields false whenever the format lists
        // extensions.
        report.ExtensionMatches = report.DetectedExtensions.Contains(report.Extension, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks are ordered and the first hit returns, so an XML prolog wins over every later prefix
    /// test.
    /// </summary>
    private static void DetectTextBasedFormat(FileInspectionReport report, byte[] header)
    {
        // Uses the same decoder as SniffText, so anything rejected as binary there also gets no
        // text-based format here.
        var text = TryDecodeText(header, out _);
        if (text == null) return;

        // Strips a leading BOM character and whitespace so prefix checks see the first real token.
        var trimmed = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');

        if (trimmed.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
        {
            // Contains scans all decoded text, up to 8 KB, so an XML document mentioning "<svg"
            // anywhere is reported as SVG before the FictionBook, KML and GPX checks run.
            if (trimmed.Contains("<svg", StringComparison.OrdinalIgnoreCase))
            { Set(report, "SVG vector image", "image/svg+xml", ".svg", ".svgz"); return; }
            if (trimmed.Contains("<FictionBook", StringComparison.OrdinalIgnoreCase))
            { Set(report, "FictionBook eBook", "application/x-fictionbook+xml", ".fb2"); return; }
            if (trimmed.Contains("<kml", StringComparison.OrdinalIgnoreCase))
            { Set(report, "KML geodata", "application/vnd.google-earth.kml+xml", ".kml"); return; }
            if (trimmed.Contains("<gpx", StringComparison.OrdinalIgnoreCase))
            { Set(report, "GPX geodata", "application/gpx+xml", ".gpx"); return; }
            Set(report, "XML document", "application/xml", ".xml", ".xsl", ".xslt", ".rss", ".svg", ".config", ".csproj", ".xaml", ".resx", ".plist", ".kml", ".gpx", ".fb2", ".dae");
            return;
        }

        if (trimmed.StartsWith("<svg", StringComparison.OrdinalIgnoreCase))
        { Set(report, "SVG vector image", "image/svg+xml", ".svg"); return; }
        if (trimmed.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
        { Set(report, "HTML document", "text/html", ".html", ".htm", ".xhtml"); return; }

        // A leading bracket alone is not enough; LooksLikeJson also requires enough structural
        // characters.
        if ((trimmed.StartsWith("{") || trimmed.StartsWith("[")) && LooksLikeJson(trimmed))
        { Set(report, "JSON data", "application/json", ".json", ".geojson", ".jsonl", ".ipynb", ".gltf"); return; }

        if (trimmed.StartsWith("---") || trimmed.StartsWith("%YAML"))
        { Set(report, "YAML data", "application/yaml", ".yml", ".yaml"); return; }

        if (trimmed.StartsWith("#!"))
        { Set(report, "Script with shebang", "text/plain", ".sh", ".py", ".pl", ".rb"); return; }

        if (trimmed.StartsWith("WEBVTT", StringComparison.Ordinal))
        { Set(report, "WebVTT subtitles", "text/vtt", ".vtt"); return; }

        if (trimmed.StartsWith("[Script Info]", StringComparison.OrdinalIgnoreCase))
        { Set(report, "Advanced SubStation subtitles", "text/plain", ".ass", ".ssa"); return; }

        if (trimmed.StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase))
        { Set(report, "vCard contact", "text/vcard", ".vcf"); return; }

        if (trimmed.StartsWith("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
        { Set(report, "iCalendar", "text/calendar", ".ics"); return; }

        if (trimmed.StartsWith("solid ", StringComparison.OrdinalIgnoreCase))
        { Set(report, "ASCII STL model", "model/stl", ".stl"); return; }

        if (trimmed.StartsWith("ply", StringComparison.OrdinalIgnoreCase))
        { Set(report, "PLY model", "model/ply", ".ply"); return; }

        // No extensions are given, so FinishDetection leaves ExtensionMatches null for plain text.
        Set(report, "Plain text", "text/plain");
    }

    /// <summary>
    /// DetectedExtensions receives the params array itself; no extensions yields an empty array.
    /// </summary>
    private static void Set(FileInspectionReport report, string format, string mime, params string[] extensions)
    {
        report.DetectedFormat = format;
        report.MimeType = mime;
        report.DetectedExtensions = extensions;
    }

    /// <summary>
    /// Counts braces, brackets, colons, commas and quotes in the first 2048 characters and needs
    /// more than one in twenty, e.g. 2048 characters need at least 103 of them and 100 characters
    /// need at least 6.
    /// </summary>
    private static bool LooksLikeJson(string text)
    {
        int sample = Math.Min(text.Length, 2048);
        int indicators = 0;
        for (int i = 0; i < sample; i++)
        {
            char c = text[i];
            if (c is '{' or '}' or '[' or ']' or ':' or ',' or '"') indicators++;
        }
        return indicators > sample / 20;
    }

    /// <summary>
    /// Matching is case-insensitive; unknown brands fall back to a generic container whose name
    /// includes the brand and whose extension list covers the common ISO BMFF types.
    /// </summary>
    private static (string Format, string Mime, string[] Extensions) MapFtypBrand(string brand)
        => brand.ToLowerInvariant() switch
        {
            "heic" or "heix" or "hevc" or "mif1" or "msf1" => ("HEIF/HEIC image", "image/heic", new[] { ".heic", ".heif" }),
            "avif" or "avis" => ("AVIF image", "image/avif", new[] { ".avif" }),
            "qt" => ("QuickTime movie", "video/quicktime", new[] { ".mov", ".qt" }),
            "m4a" => ("MPEG-4 audio", "audio/mp4", new[] { ".m4a", ".m4b" }),
            "m4v" => ("MPEG-4 video", "video/mp4", new[] { ".m4v", ".mp4" }),
            "3gp4" or "3gp5" or "3gg6" => ("3GPP media", "video/3gpp", new[] { ".3gp" }),
            "crx" => ("Canon RAW 3", "image/x-canon-cr3", new[] { ".cr3" }),
            _ => ("MP4 container (brand " + brand + ")", "video/mp4", new[] { ".mp4", ".m4a", ".m4v", ".mov", ".3gp", ".m4b", ".heic", ".avif" }),
        };

    /// <summary>
    /// Returns false instead of reading past the end, so a pattern at a deep offset never matches a
    /// file shorter than offset plus pattern length.
    /// </summary>
    private static bool MatchesAt(byte[] data, int offset, byte[] pattern)
    {
        if (offset < 0 || pattern.Length == 0 || offset + pattern.Length > data.Length) return false;
        for (int i = 0; i < pattern.Length; i++)
            if (data[offset + i] != pattern[i]) return false;
        return true;
    }

    /// <summary>
    /// Computes minus the sum of p times log2 p over byte frequencies, e.g. "AABB" has p = 0.5
    /// twice and gives 1.0 bit per byte, while all 256 values equally often give 8.0.
    /// </summary>
    private static void AnalyzeEntropy(FileInspectionReport report, byte[] header)
    {
        if (header.Length == 0) return;

        var counts = new int[256];
        foreach (byte b in header) counts[b]++;

        double entropy = 0;
        foreach (int count in counts)
        {
            if (count == 0) continue;
            double p = (double)count / header.Length;
            entropy -= p * Math.Log2(p);
        }

        report.Entropy = entropy;
        // Arms are tested top-down, so each threshold is the lower bound of its band, e.g. 7.5
        // falls in "high".
        report.EntropyNote = entropy switch
        {
            >= 7.8 => "very high — compressed, encrypted or random data",
            >= 7.0 => "high — mostly compressed data",
            >= 5.0 => "medium — mixed binary content",
            >= 3.0 => "low — structured data or text",
            _ => "very low — sparse or repetitive data",
        };
    }

    /// <summary>
    /// Cuts the preview at 1200 characters and appends an ellipsis, so a longer decoded sample
    /// shows 1200 characters plus "…".
    /// </summary>
    private static void SniffText(FileInspectionReport report, byte[] header)
    {
        var text = TryDecodeText(header, out var encoding);
        if (text == null) return;

        report.IsText = true;
        report.TextEncoding = encoding;
        report.TextPreview = text.Length > 1200 ? text[..1200] + "…" : text;
    }

    /// <summary>
    /// Returns null for content judged binary; otherwise the decoded first 8 KB at most and a label
    /// for the encoding used.
    /// </summary>
    private static string? TryDecodeText(byte[] data, out string encoding)
    {
        encoding = string.Empty;
        if (data.Length == 0) return null;

        int sample = Math.Min(data.Length, 8192);

        // byte order marks
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            encoding = "UTF-8 with BOM";
            // Decoding starts after the mark, so the mark itself is not part of the returned text.
            return SafeDecode(Encoding.UTF8, data, 3, sample - 3);
        }
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
        {
            encoding = "UTF-16 LE";
            return SafeDecode(Encoding.Unicode, data, 2, sample - 2);
        }
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
        {
            encoding = "UTF-16 BE";
            return SafeDecode(Encoding.BigEndianUnicode, data, 2, sample - 2);
        }

        // otherwise require a tame proportion of control bytes
        int control = 0;
        for (int i = 0; i < sample; i++)
        {
            byte b = data[i];
            // Without a BOM, a single zero byte anywhere in the sample marks the data as binary.
            if (b == 0) return null; // null byte → binary
            if (b < 0x20 && b != 0x09 && b != 0x0A && b != 0x0D) control++;
        }
        // Tab, LF and CR are allowed; other control bytes may make up at most one in fifty, e.g.
        // 8192 bytes tolerate 163 of them.
        if (control > sample / 50) return null;

        // Step back over continuation bytes so a character cut at the sample edge is left out.
        int utf8Length = sample;
        // Only applies when the file is longer than the sample. Example: a 3-byte character at
        // indexes 8190–8192 makes data[8192] and data[8191] continuation bytes, so utf8Length
        // drops to 8190 and decoding stops before the lead byte.
        for (int k = 0; k < 3 && utf8Length > 0 && utf8Length < data.Length && (data[utf8Length] & 0xC0) == 0x80; k++)
            utf8Length--;

        try
        {
            // The throwing decoder makes invalid sequences fail instead of turning into
            // replacement characters. A multi-byte character cut off at the 8 KB edge is excluded
            // from the decoded range.
            var text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(data, 0, utf8Length);
            encoding = "UTF-8";
            return text;
        }
        catch
        {
            encoding = "ANSI / unknown";
            // Any invalid UTF-8 lands here; Latin-1 maps every byte to a character, so this
            // fallback always returns text and uses the full, unshortened sample.
            return Encoding.Latin1.GetString(data, 0, sample);
        }
    }

    /// <summary>
    /// Turns a decoder exception into null, which callers treat as binary; a negative length is
    /// clamped to zero.
    /// </summary>
    private static string? SafeDecode(Encoding encoding, byte[] data, int offset, int length)
    {
        try { return encoding.GetString(data, offset, Math.Max(0, length)); }
        catch { return null; }
    }

    private static string BuildHexPreview(byte[] data, int maxBytes)
    {
        int length = Math.Min(data.Length, maxBytes);
        if (length == 0) return string.Empty;

        var sb = new StringBuilder();
        // Each row is an 8-digit hex offset, 16 hex cells with an extra gap after the eighth, then
        // the printable ASCII column.
        for (int row = 0; row < length; row += 16)
        {
            sb.Append(row.ToString("X8"));
            sb.Append("  ");
            for (int col = 0; col < 16; col++)
            {
                // Missing cells in a short last row are padded with spaces so its ASCII column
                // lines up with full rows, e.g. 20 bytes give a second row at offset 00000010 with
                // four cells.
                if (row + col < length) sb.Append(data[row + col].ToString("X2"));
                else sb.Append("  ");
                sb.Append(col == 7 ? "  " : " ");
            }
            sb.Append(' ');
            for (int col = 0; col < 16 && row + col < length; col++)
            {
                byte b = data[row + col];
                // Bytes outside printable ASCII show as a middle dot, keeping one character per
                // byte.
                sb.Append(b >= 0x20 && b < 0x7F ? (char)b : '·');
            }
            sb.AppendLine();
        }
        // TrimEnd drops the line break after the last row.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Uses 1024-based units with one decimal up to MB and two for GB, always adding the exact byte
    /// count; e.g. 1023 gives "1023 B" and 1048576 gives "1.0 MB (1,048,576 bytes)".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB ({bytes:N0} bytes)";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB ({bytes:N0} bytes)";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB ({bytes:N0} bytes)";
    }
}
