/*
 * Runs the CLI's tools commands in a sandbox and checks each result against an independent
 * reading. Identify is checked on a file whose content and extension disagree and on text cut at a
 * sample edge, metadata against ImageSharp's EXIF reader, and hash against the framework's
 * digests. Rename is checked against the folder listing, and qr by decoding the written PNG or SVG
 * with ZXing. Two helpers turn the QR image into the grey byte array ZXing reads.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using ZXing;

namespace Selmelia.Tests.Cli;

/// <summary>The tools commands, checked against the files on disk.</summary>
public class CliToolsTests
{
    [Fact]
    public void IdentifyReadsTheContentNotTheExtension()
    {
        using var sandbox = new CliSandbox();
        // A real PNG under a .jpg name must be reported as image/png with a mismatched extension.
        var disguised = sandbox.PathOf("really-a-png.jpg");
        File.Move(sandbox.WritePng("x.png"), disguised);

        var (code, json) = sandbox.RunJson("tools", "identify", "--input", disguised);

        Assert.Equal(0, code);
        Assert.Equal("image/png", (string?)json["data"]!["mimeType"]);
        Assert.False((bool)json["data"]!["extensionMatches"]!);
    }

    /// <summary>An XML declaration alone makes no FictionBook, and a character cut at the 8 KB sample
    /// edge leaves the text UTF-8.</summary>
    [Theory]
    [InlineData("data.xml", 0, "<?xml version=\"1.0\"?>\n<data><a>1</a></data>\n", "application/xml")]
    [InlineData("notes.txt", 8191, "é\n", "text/plain")]
    public void IdentifyReadsXmlAndUtf8Text(string name, int padding, string text, string mimeType)
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WriteText(name, new string('a', padding) + text);

        var (code, json) = sandbox.RunJson("tools", "identify", "--input", input);

        Assert.Equal(0, code);
        // Both rows, the XML one included, must report UTF-8.
        Assert.Equal((mimeType, "UTF-8"), ((string?)json["data"]!["mimeType"], (string?)json["data"]!["textEncoding"]));
    }

    [Fact]
    public void MetadataListsExifAndClearWritesACleanCopy()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.PathOf("photo.jpg");
        using (var image = new Image<Rgb24>(16, 16))
        {
            image.Metadata.ExifProfile = new ExifProfile();
            image.Metadata.ExifProfile.SetValue(ExifTag.Artist, "Jane Roe");
            image.SaveAsJpeg(input);
        }

        var (viewCode, view) = sandbox.RunJson("tools", "metadata", "--input", input);
        // With --clear the command writes a _clean copy beside the input instead of changing it.
        var (clearCode, clear) = sandbox.RunJson("tools", "metadata", "--input", input, "--clear");

        Assert.Equal(0, viewCode);
        Assert.Contains(view["data"]!["entries"]!.AsArray(), e => (string?)e!["name"] == "Artist" && (string?)e["value"] == "Jane Roe");
        Assert.Equal(0, clearCode);
        var cleaned = sandbox.PathOf("photo_clean.jpg");
        Assert.Equal(cleaned, (string?)clear["data"]!["output"]);
        Assert.Null(Image.Identify(cleaned).Metadata.ExifProfile?.GetValue(ExifTag.Artist));
        // The copy must lack the Artist tag, while the original still holds it.
        Assert.Equal("Jane Roe", Image.Identify(input).Metadata.ExifProfile?.GetValue(ExifTag.Artist)?.Value);
    }

    [Fact]
    public void HashOfAFileMatchesTheFrameworkDigests()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WritePng("x.png");
        var bytes = File.ReadAllBytes(input);

        var (code, json) = sandbox.RunJson("tools", "hash", "--input", input);

        Assert.Equal(0, code);
        // The CLI must print lower-case hex digests.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), (string?)json["data"]!["hashes"]!["SHA-256"]);
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(bytes)), (string?)json["data"]!["hashes"]!["MD5"]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HashOfTextVerifiesAnExpectedDigest(bool right)
    {
        using var sandbox = new CliSandbox();
        // The expected digest is upper-case hex, so --verify must ignore case. The false row
        // hashes other text to force a mismatch.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(right ? "hello" : "other")));

        var (code, stdout, _) = sandbox.Run("tools", "hash", "--text", "hello", "--algorithm", "sha256", "--verify", digest);

        // Exit 0 is expected for both outcomes; only the printed verdict differs.
        Assert.Equal(0, code);
        Assert.Contains(right ? "Verify: MATCH (SHA-256)" : "Verify: NO MATCH", stdout);
    }

    [Fact]
    public void RenamePreviewsThenAppliesOnDisk()
    {
        using var sandbox = new CliSandbox();
        var folder = Directory.CreateDirectory(sandbox.PathOf("photos")).FullName;
        File.WriteAllText(Path.Combine(folder, "Beach.JPG"), "a");
        File.WriteAllText(Path.Combine(folder, "City.JPG"), "b");
        string[] rename = ["tools", "rename", "--input-dir", folder, "--pattern", "trip_{num}", "--lowercase-extension"];

        // Without --apply only a preview is shown, and the listing taken next must still show the
        // old names.
        var (previewCode, preview, _) = sandbox.Run(rename);
        var filesAfterPreview = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray();
        var (applyCode, _, _) = sandbox.Run([.. rename, "--apply"]);

        Assert.Equal(0, previewCode);
        Assert.Contains("trip_02.jpg", preview);
        Assert.Equal(new[] { "Beach.JPG", "City.JPG" }, filesAfterPreview);
        Assert.Equal(0, applyCode);
        // The contents show which file got which name. Beach (a) becomes trip_01 and City (b)
        // becomes trip_02, following name order, with two-digit numbers and the extension lowered.
        Assert.Equal("a", File.ReadAllText(Path.Combine(folder, "trip_01.jpg")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "trip_02.jpg")));
        // Exactly two files remain, so nothing was copied or left behind.
        Assert.Equal(2, Directory.GetFiles(folder).Length);
    }

    [Theory]
    [InlineData("code.png")]
    [InlineData("code.svg")]
    public void QrCodeDecodesBackToItsContent(string fileName)
    {
        using var sandbox = new CliSandbox();
        var output = sandbox.PathOf(fileName);

        var (code, json) = sandbox.RunJson("tools", "qr", "--content", "hello selmelia", "--output", output);

        Assert.Equal(0, code);
        Assert.Equal(output, (string?)json["data"]!["output"]);
        var (pixels, width, height) = fileName.EndsWith(".svg") ? RasterizeSvg(output) : ReadGray(output);
        var decoded = new BarcodeReaderGeneric().Decode(new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.Gray8));
        Assert.Equal("hello selmelia", decoded?.Text);
    }

    private static (byte[] Pixels, int Width, int Height) ReadGray(string path)
    {
        // L8 gives one luminance byte per pixel, copied row by row into width times height bytes.
        using var image = Image.Load<L8>(path);
        var pixels = new byte[image.Width * image.Height];
        image.CopyPixelDataTo(pixels);
        return (pixels, image.Width, image.Height);
    }

    /// <summary>Paints the SVG's rectangles, in order, onto a white grey-scale canvas.</summary>
    private static (byte[] Pixels, int Width, int Height) RasterizeSvg(string path)
    {
        var svg = XDocument.Load(path).Root!;
        int width = (int)svg.Attribute("width")!, height = (int)svg.Attribute("height")!;
        var pixels = Enumerable.Repeat((byte)255, width * height).ToArray();
        // Only rect elements that carry an x attribute are painted.
        foreach (var rect in svg.Elements().Where(e => e.Name.LocalName == "rect" && e.Attribute("x") is not null))
        {
            int x = (int)rect.Attribute("x")!, y = (int)rect.Attribute("y")!;
            // Only the exact fill #000000 paints black; any other fill paints white.
            var shade = (string?)rect.Attribute("fill") == "#000000" ? (byte)0 : (byte)255;
            for (var row = y; row < y + (int)rect.Attribute("height")!; row++)
            {
                // Each row of a rectangle is one span. For x=4, y=2 and width 3 on a 10-pixel
                // canvas, row 2 fills indices 24 to 26.
                Array.Fill(pixels, shade, row * width + x, (int)rect.Attribute("width")!);
            }
        }

        return (pixels, width, height);
    }
}
