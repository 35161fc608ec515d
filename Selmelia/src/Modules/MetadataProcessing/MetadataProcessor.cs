using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;

namespace Selmelia.Modules.MetadataProcessing;

/// <summary>
/// Reads, edits and strips file metadata: tags of audio and video (TagLib), EXIF/ICC/XMP of
/// images (ImageSharp), and the core properties of Office and PDF documents.
/// </summary>
public static class MetadataProcessor
{
    /// <summary>
    /// The extension sets compare ignoring case, so ".MP3" matches ".mp3".
    /// </summary>
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".mp3", ".flac", ".ogg", ".oga", ".opus", ".m4a", ".m4b", ".aac", ".wav", ".wma", ".aiff", ".aif", ".ape", ".wv" };
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".mp4", ".m4v", ".mov", ".mkv", ".webm", ".avi", ".wmv", ".3gp" };
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".jpg", ".jpeg", ".jfif", ".png", ".webp", ".tif", ".tiff", ".gif", ".bmp" };
    private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".docx", ".xlsx", ".pptx", ".pdf" };

    public static IReadOnlyList<string> GetAllSupportedExtensions() =>
        AudioExtensions.Concat(VideoExtensions).Concat(ImageExtensions).Concat(DocumentExtensions).ToList();

    public static MetadataFileType GetFileType(string filePath)
    {
        // GetExtension includes the dot. A path without an extension yields an empty string and
        // therefore Unknown.
        var ext = Path.GetExtension(filePath);
        if (AudioExtensions.Contains(ext)) return MetadataFileType.Audio;
        if (VideoExtensions.Contains(ext)) return MetadataFileType.Video;
        if (ImageExtensions.Contains(ext)) return MetadataFileType.Image;
        if (DocumentExtensions.Contains(ext)) return MetadataFileType.Document;
        return MetadataFileType.Unknown;
    }

    // -------------------- Inspection --------------------

    public static Task<MetadataInspectionReport> InspectAsync(string filePath) => Task.Run(() =>
    {
        // The file type comes from the extension alone, and the content is never checked.
        var report = new MetadataInspectionReport { FilePath = filePath, FileType = GetFileType(filePath) };
        try
        {
            var info = new FileInfo(filePath);
            // A missing file still returns a report carrying its file type.
            if (!info.Exists)
            {
                report.IsValid = false;
                report.ErrorMessage = "File not found";
                return report;
            }
            report.Add(MetadataInspectionReport.FileCategory, "File name", info.Name, false);
            report.Add(MetadataInspectionReport.FileCategory, "Size", $"{info.Length:N0} bytes", false);
            report.Add(MetadataInspectionReport.FileCategory, "Modified", info.LastWriteTime.ToString("g", CultureInfo.CurrentCulture), false);

            switch (report.FileType)
            {
                case MetadataFileType.Audio:
                case MetadataFileType.Video:
                    InspectTagLib(filePath, report);
                    break;
                case MetadataFileType.Image:
                    InspectImage(filePath, report);
                    break;
                case MetadataFileType.Document:
                    foreach (var (name, value) in ReadDocumentProperties(filePath))
                        report.Add("Document", name, value);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception during inspection is turned into an invalid report instead of being
            // rethrown.
            report.IsValid = false;
            report.ErrorMessage = ex.Message;
        }
        return report;
    });

    private static void InspectTagLib(string filePath, MetadataInspectionReport report)
    {
        using var file = TagLib.File.Create(filePath);
        var tag = file.Tag;
        report.Add("Tags", "Title", tag.Title);
        report.Add("Tags", "Artist", string.Join("; ", tag.Performers ?? Array.Empty<string>()));
        report.Add("Tags", "Album", tag.Album);
        report.Add("Tags", "Album artist", string.Join("; ", tag.AlbumArtists ?? Array.Empty<string>()));
        // A year or track of 0 means the tag is unset, so it is reported as null.
        report.Add("Tags", "Year", tag.Year > 0 ? tag.Year.ToString(CultureInfo.InvariantCulture) : null);
        report.Add("Tags", "Genre", string.Join("; ", tag.Genres ?? Array.Empty<string>()));
        report.Add("Tags", "Track", tag.Track > 0 ? tag.Track.ToString(CultureInfo.InvariantCulture) : null);
        report.Add("Tags", "Composer", string.Join("; ", tag.Composers ?? Array.Empty<string>()));
        report.Add("Tags", "Comment", tag.Comment);
        report.Add("Tags", "Copyright", tag.Copyright);
        report.Add("Tags", "Lyrics", tag.Lyrics);
        if (tag.Pictures?.Length > 0)
        {
            report.Add("Tags", "Embedded pictures", tag.Pictures.Length.ToString(CultureInfo.InvariantCulture));
            // The first embedded picture serves as the thumbnail.
            report.Thumbnail = tag.Pictures[0].Data?.Data;
        }
        var props = file.Properties;
        if (props != null)
        {
            report.Add(MetadataInspectionReport.TechnicalCategory, "Duration", props.Duration.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture), false);
            if (props.AudioBitrate > 0) report.Add(MetadataInspectionReport.TechnicalCategory, "Audio bitrate", $"{props.AudioBitrate} kbps", false);
            if (props.AudioSampleRate > 0) report.Add(MetadataInspectionReport.TechnicalCategory, "Sample rate", $"{props.AudioSampleRate} Hz", false);
            if (props.AudioChannels > 0) report.Add(MetadataInspectionReport.TechnicalCategory, "Channels", props.AudioChannels.ToString(CultureInfo.InvariantCulture), false);
            if (props.VideoWidth > 0) report.Add(MetadataInspectionReport.TechnicalCategory, "Resolution", $"{props.VideoWidth}x{props.VideoHeight}", false);
        }
    }

    private static void InspectImage(string filePath, MetadataInspectionReport report)
    {
        // Identify reads the header and metadata without decoding pixels. A null result is thrown
        // so that InspectAsync reports it as an error.
        var info = Image.Identify(filePath);
        if (info == null) throw new InvalidDataException("The image could not be identified.");
        report.Add(MetadataInspectionReport.TechnicalCategory, "Dimensions", $"{info.Width}x{info.Height}", false);
        report.Add(MetadataInspectionReport.TechnicalCategory, "Bits per pixel", info.PixelType.BitsPerPixel.ToString(CultureInfo.InvariantCulture), false);
        var exif = info.Metadata.ExifProfile;
        if (exif != null)
        {
            foreach (var value in exif.Values)
            {
                var text = FormatExifValue(value.GetValue());
                // Values that format to null are left out of the report.
                if (text != null) report.Add("EXIF", value.Tag.ToString(), text);
            }
        }
        if (info.Metadata.IccProfile != null)
            report.Add("Color", "ICC profile", $"{info.Metadata.IccProfile.ToByteArray().Length:N0} bytes", false);
        if (info.Metadata.XmpProfile != null)
            report.Add("XMP", "XMP packet", "present");
        if (info.Metadata.IptcProfile != null)
            foreach (var value in info.Metadata.IptcProfile.Values)
                report.Add("IPTC", value.Tag.ToString(), value.Value);
    }

    /// <summary>
    /// The order matters: byte[] must match before Array. Up to 16 bytes are shown as hex like
    /// "01-0A-FF", and longer arrays only as "200 bytes". Formattable values use the invariant
    /// culture, so the output does not depend on locale.
    /// </summary>
    private static string? FormatExifValue(object? value) => value switch
    {
        null => null,
        string s => s,
        byte[] bytes => bytes.Length <= 16 ? BitConverter.ToString(bytes) : $"{bytes.Length} bytes",
        Array array => string.Join(", ", array.Cast<object>()),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    /// <summary>
    /// Office core properties (docProps/core.xml) or the PDF document information entries.
    /// </summary>
    private static IEnumerable<(string Name, string Value)> ReadDocumentProperties(string filePath)
    {
        var list = new List<(string, string)>();
        // Only ".pdf" is opened as PDF. Every other document extension is read as a zip package.
        if (Path.GetExtension(filePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(filePath);
            var docInfo = pdf.Information;
            // Blank or whitespace-only entries are skipped. The page count is always added.
            void Add(string name, string? v) { if (!string.IsNullOrWhiteSpace(v)) list.Add((name, v)); }
            Add("Title", docInfo.Title);
            Add("Author", docInfo.Author);
            Add("Subject", docInfo.Subject);
            Add("Keywords", docInfo.Keywords);
            Add("Creator", docInfo.Creator);
            Add("Producer", docInfo.Producer);
            Add("CreationDate", docInfo.CreationDate);
            Add("ModificationDate", docInfo.ModifiedDate);
            list.Add(("PageCount", pdf.NumberOfPages.ToString(CultureInfo.InvariantCulture)));
            return list;
        }

        using var zip = ZipFile.OpenRead(filePath);
        foreach (var part in new[] { "docProps/core.xml", "docProps/app.xml" })
        {
            var entry = zip.GetEntry(part);
            if (entry == null) continue;
            using var stream = entry.Open();
            // Only leaf elements with text are listed, under their local name without a namespace
            // prefix. Nested elements are skipped. A name present in both core.xml and app.xml
            // appears twice.
            foreach (var element in XDocument.Load(stream).Root?.Elements() ?? Enumerable.Empty<XElement>())
                if (!element.HasElements && !string.IsNullOrWhiteSpace(element.Value))
                    list.Add((element.Name.LocalName, element.Value.Trim()));
        }
        return list;
    }

    // -------------------- Editing --------------------

    public static Task<UnifiedMetadata> ReadMetadataAsync(string filePath) => Task.Run(() =>
    {
        var metadata = new UnifiedMetadata { FilePath = filePath, FileType = GetFileType(filePath) };
        try
        {
            if (metadata.FileType is MetadataFileType.Audio or MetadataFileType.Video)
            {
                using var file = TagLib.File.Create(filePath);
                var tag = file.Tag;
                AddField(metadata, "Title", tag.Title);
                AddField(metadata, "Artist", string.Join("; ", tag.Performers ?? Array.Empty<string>()));
                AddField(metadata, "Album", tag.Album);
                AddField(metadata, "AlbumArtist", string.Join("; ", tag.AlbumArtists ?? Array.Empty<string>()));
                AddField(metadata, "Year", tag.Year > 0 ? tag.Year.ToString(CultureInfo.InvariantCulture) : string.Empty);
                AddField(metadata, "Genre", string.Join("; ", tag.Genres ?? Array.Empty<string>()));
                AddField(metadata, "TrackNumber", tag.Track > 0 ? tag.Track.ToString(CultureInfo.InvariantCulture) : string.Empty);
                AddField(metadata, "DiscNumber", tag.Disc > 0 ? tag.Disc.ToString(CultureInfo.InvariantCulture) : string.Empty);
                AddField(metadata, "DiscCount", tag.DiscCount > 0 ? tag.DiscCount.ToString(CultureInfo.InvariantCulture) : string.Empty);
                AddField(metadata, "Composer", string.Join("; ", tag.Composers ?? Array.Empty<string>()));
                AddField(metadata, "Conductor", tag.Conductor);
                AddField(metadata, "BPM", tag.BeatsPerMinute > 0 ? tag.BeatsPerMinute.ToString(CultureInfo.InvariantCulture) : string.Empty);
                AddField(metadata, "Comment", tag.Comment);
                AddField(metadata, "Description", tag.Description);
                AddField(metadata, "Lyrics", tag.Lyrics);
                AddField(metadata, "Copyright", tag.Copyright);
                AddField(metadata, "Publisher", tag.Publisher);
                // Duration is a technical property and is never written back.
                AddField(metadata, "Duration", file.Properties?.Duration.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture), readOnly: true);
                if (tag.Pictures?.Length > 0)
                {
                    metadata.Thumbnail = tag.Pictures[0].Data?.Data;
                    metadata.ThumbnailMimeType = tag.Pictures[0].MimeType;
                }
            }
            else if (metadata.FileType == MetadataFileType.Image)
            {
                var exif = Image.Identify(filePath)?.Metadata.ExifProfile;
                AddField(metadata, "Title", exif?.GetValue(ExifTag.ImageDescription)?.Value, MetadataSource.Exif);
                AddField(metadata, "Author", exif?.GetValue(ExifTag.Artist)?.Value, MetadataSource.Exif);
                AddField(metadata, "Copyright", exif?.GetValue(ExifTag.Copyright)?.Value, MetadataSource.Exif);
                // UserComment is not a plain string, so it is converted with ToString.
                AddField(metadata, "Comment", exif?.GetValue(ExifTag.UserComment)?.Value.ToString(), MetadataSource.Exif);
                AddField(metadata, "CameraMake", exif?.GetValue(ExifTag.Make)?.Value, MetadataSource.Exif, readOnly: true);
                AddField(metadata, "CameraModel", exif?.GetValue(ExifTag.Model)?.Value, MetadataSource.Exif, readOnly: true);
                AddField(metadata, "DateTaken", exif?.GetValue(ExifTag.DateTimeOriginal)?.Value, MetadataSource.Exif, readOnly: true);
            }
            else if (metadata.FileType == MetadataFileType.Document)
            {
                // Document properties are always read-only. WriteMetadataDirectAsync returns false
                // for documents.
                foreach (var (name, value) in ReadDocumentProperties(filePath))
                    AddField(metadata, name, value, MetadataSource.Document, readOnly: true);
            }
            else
            {
                // Unknown types return invalid metadata with no fields.
                metadata.IsValid = false;
                metadata.ErrorMessage = "Unsupported file type.";
            }
        }
        catch (Exception ex)
        {
            metadata.IsValid = false;
            metadata.ErrorMessage = ex.Message;
        }
        return metadata;
    });

    /// <summary>
    /// A null value becomes empty for both Value and OriginalValue, so every field starts out
    /// unchanged.
    /// </summary>
    private static void AddField(UnifiedMetadata metadata, string key, string? value, MetadataSource source = MetadataSource.TagLib, bool readOnly = false)
    {
        metadata.Fields.Add(new MetadataField
        {
            Key = key,
            DisplayName = key,
            Value = value ?? string.Empty,
            OriginalValue = value ?? string.Empty,
            Source = source,
            IsReadOnly = readOnly || MetadataFieldDefinitions.IsReadOnlyField(key)
        });
    }

    /// <summary>
    /// Writes the changed editable fields back into the file itself.
    /// </summary>
    public static Task<bool> WriteMetadataDirectAsync(UnifiedMetadata metadata) => Task.Run(() =>
    {
        // A null metadata object or a missing file returns false before anything is read.
        if (metadata == null || !File.Exists(metadata.FilePath)) return false;
        try
        {
            // The changed fields are keyed case-insensitively. Two fields whose keys differ only
            // by case make ToDictionary throw, and the method then returns false.
            var changed = metadata.Fields.Where(f => f.HasChanges && !f.IsReadOnly).ToDictionary(f => f.Key, f => f.Value?.ToString() ?? string.Empty, StringComparer.OrdinalIgnoreCase);
            // When nothing has changed, the method returns success without opening or saving the
            // file.
            if (changed.Count == 0) return true;
            if (metadata.FileType is MetadataFileType.Audio or MetadataFileType.Video)
            {
                using var file = TagLib.File.Create(metadata.FilePath);
                var tag = file.Tag;
                // List splits on ';', which mirrors the "; " join used when reading. "A; B"
                // becomes ["A","B"], and an empty value becomes an empty array.
                string[] List(string v) => v.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Text that does not parse, such as "12a" or "-1", becomes 0. The reader shows 0
                // as an empty field.
                uint Number(string v) => uint.TryParse(v, out var n) ? n : 0;
                foreach (var (key, value) in changed)
                {
                    // Keys that match no case are ignored, so they are never written.
                    switch (key.ToLowerInvariant())
                    {
                        case "title": tag.Title = value; break;
                        case "artist": tag.Performers = List(value); break;
                        case "album": tag.Album = value; break;
                        case "albumartist": tag.AlbumArtists = List(value); break;
                        case "year": tag.Year = Number(value); break;
                        case "genre": tag.Genres = List(value); break;
                        case "tracknumber": tag.Track = Number(value); break;
                        case "discnumber": tag.Disc = Number(value); break;
                        case "disccount": tag.DiscCount = Number(value); break;
                        case "composer": tag.Composers = List(value); break;
                        case "conductor": tag.Conductor = value; break;
                        case "bpm": tag.BeatsPerMinute = Number(value); break;
                        case "comment": tag.Comment = value; break;
                        case "description": tag.Description = value; break;
                        case "lyrics": tag.Lyrics = value; break;
                        case "copyright": tag.Copyright = value; break;
                        case "publisher": tag.Publisher = value; break;
                    }
                }
                file.Save();
            }
            else if (metadata.FileType == MetadataFileType.Image)
            {
                using var image = Image.Load(metadata.FilePath);
                // A file without EXIF gets a new profile attached to the image before any values
                // are set.
                var exif = image.Metadata.ExifProfile ??= new ExifProfile();
                foreach (var (key, value) in changed)
                {
                    switch (key.ToLowerInvariant())
                    {
                        case "title": exif.SetValue(ExifTag.ImageDescription, value); break;
                        case "author": exif.SetValue(ExifTag.Artist, value); break;
                        case "copyright": exif.SetValue(ExifTag.Copyright, value); break;
                    }
                }
                image.Save(metadata.FilePath);
            }
            else
            {
                return false;
            }
            // Changes are accepted only after a successful save, so a failed write keeps
            // HasChanges on every field.
            metadata.AcceptAllChanges();
            return true;
        }
        catch (Exception)
        {
            // Every failure is reduced to false, and the exception message is not kept.
            return false;
        }
    });

    // -------------------- Stripping --------------------

    /// <summary>
    /// Removes metadata into a copy next to the file (or in place when CreateCopy is off),
    /// keeping orientation, colour profile and album art as the options ask.
    /// </summary>
    public static Task<MetadataStripResult> StripMetadataAsync(string filePath, MetadataStripOptions? options = null) => Task.Run(() =>
    {
        // The options are cloned so that Normalize never changes the caller's object, and a null
        // argument means the defaults.
        options = options?.Clone() ?? new MetadataStripOptions();
        options.Normalize();
        var result = new MetadataStripResult();
        try
        {
            if (!File.Exists(filePath))
                return Fail(result, "File not found");
            // The copy path is built from the name, the suffix and the extension. For example,
            // "song.mp3" with suffix "_clean" becomes "song_clean.mp3" in the same folder. A bare
            // file name has an empty directory.
            var target = options.CreateCopy
                ? Path.Combine(Path.GetDirectoryName(filePath) ?? string.Empty, Path.GetFileNameWithoutExtension(filePath) + options.CopySuffix + Path.GetExtension(filePath))
                : filePath;
            // With CreateCopy off, the target is the file itself and nothing is copied. An
            // existing copy is overwritten.
            if (!string.Equals(target, filePath, StringComparison.OrdinalIgnoreCase))
                File.Copy(filePath, target, true);

            // The type is taken from the source path. The copy keeps the same extension, so it
            // resolves the same way.
            switch (GetFileType(filePath))
            {
                case MetadataFileType.Audio:
                case MetadataFileType.Video:
                    using (var file = TagLib.File.Create(target))
                    {
                        // Pictures are captured before RemoveTags drops them. They are written
                        // back through a second open of the saved file, so they land in a freshly
                        // created tag.
                        var pictures = options.KeepAlbumArt ? file.Tag.Pictures : Array.Empty<TagLib.IPicture>();
                        file.RemoveTags(TagLib.TagTypes.AllTags);
                        file.Save();
                        if (pictures.Length > 0)
                        {
                            using var again = TagLib.File.Create(target);
                            again.Tag.Pictures = pictures;
                            again.Save();
                        }
                    }
                    break;
                case MetadataFileType.Image:
                    StripImage(target, options);
                    break;
                case MetadataFileType.Document:
                    StripDocument(target);
                    break;
                default:
                    // The copy is deleted only when it is a separate file, so an unsupported type
                    // never deletes the original.
                    if (!string.Equals(target, filePath, StringComparison.OrdinalIgnoreCase)) File.Delete(target);
                    return Fail(result, "Unsupported file type.");
            }
            result.Success = true;
            result.OutputPath = target;
        }
        catch (Exception ex)
        {
            return Fail(result, ex.Message);
        }
        return result;
    });

    private static MetadataStripResult Fail(MetadataStripResult result, string message)
    {
        result.Success = false;
        result.ErrorMessage = message;
        return result;
    }

    private static void StripImage(string path, MetadataStripOptions options)
    {
        using var image = Image.Load(path);
        var meta = image.Metadata;
        // Orientation must be read before the EXIF profile is cleared. It is the only EXIF value
        // that gets recreated afterwards.
        IExifValue<ushort>? orientation = options.KeepOrientation ? meta.ExifProfile?.GetValue(ExifTag.Orientation) : null;
        meta.ExifProfile = null;
        meta.XmpProfile = null;
        meta.IptcProfile = null;
        if (!options.KeepColorProfile) meta.IccProfile = null;
        if (orientation != null)
        {
            meta.ExifProfile = new ExifProfile();
            meta.ExifProfile.SetValue(ExifTag.Orientation, orientation.Value);
        }
        // Frames carry their own EXIF and XMP profiles, as in animated images, so clearing the
        // image-level profiles alone would leave those behind.
        foreach (var frame in image.Frames)
        {
            frame.Metadata.ExifProfile = null;
            frame.Metadata.XmpProfile = null;
        }
        // PNG text chunks live in the PNG format metadata rather than in a profile, so they need
        // their own clear.
        var pngMeta = meta.GetPngMetadata();
        pngMeta.TextData?.Clear();
        image.Save(path);
    }

    /// <summary>
    /// Empties the Office core and app properties, or the PDF information dictionary.
    /// </summary>
    private static void StripDocument(string path)
    {
        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            using var pdf = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
            // Clearing the information dictionary removes every entry, and the document is saved
            // over the same path.
            pdf.Info.Elements.Clear();
            pdf.Save(path);
            return;
        }

        using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
        foreach (var part in new[] { "docProps/core.xml", "docProps/app.xml", "docProps/custom.xml" })
        {
            var entry = zip.GetEntry(part);
            if (entry == null) continue;
            XDocument doc;
            // The read stream is closed before entry.Delete, since an entry that is still open
            // cannot be deleted.
            using (var stream = entry.Open()) doc = XDocument.Load(stream);
            foreach (var element in doc.Root?.Elements().ToList() ?? new List<XElement>())
            {
                // Only Company, Manager and Template are removed from app.xml, and its other
                // children stay. Every child of core.xml and custom.xml is removed.
                if (part.EndsWith("app.xml") && element.Name.LocalName is not ("Company" or "Manager" or "Template")) continue;
                element.Remove();
            }
            // The entry is deleted and recreated rather than rewritten, because an update-mode
            // entry stream keeps its old bytes, and shorter XML would leave the tail of the
            // previous part behind.
            entry.Delete();
            var replacement = zip.CreateEntry(part);
            using var output = replacement.Open();
            doc.Save(output);
        }
    }
}
