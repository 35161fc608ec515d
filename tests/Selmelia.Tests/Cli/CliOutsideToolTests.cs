/*
 * Runs the CLI's convert command in a sandbox that has the outside tools, then opens each output
 * with a separate reader (SharpCompress, SixLabors.Fonts, ImageSharp, PdfPig) to check that the
 * target format was really produced. Each test owns its sandbox through using, so files from one
 * test never reach another. Round trips chain two Convert calls and feed the first output path
 * back in as the next input.
 */
using System.IO.Compression;
using SharpCompress.Archives;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UglyToad.PdfPig;

namespace Selmelia.Tests.Cli;

/// <summary>
/// Conversions that hand on to an outside program (calibre, LibreOffice, 7-Zip, Inkscape, Potrace, the
/// fonttools wrapper), run with Debian's builds that .ci/setup-tools links in; each output read back.
/// </summary>
public class CliOutsideToolTests
{
    /// <summary>
    /// Fails the test with the tool's stderr as the message when the exit code is not zero. It
    /// returns the output path it was given, so calls can be chained.
    /// </summary>
    private static string Convert(CliSandbox sandbox, string input, string format, string output)
    {
        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", format, "--output", output);
        Assert.True(code == 0, stderr);
        return output;
    }

    [Fact]
    public void EBookMarkdownToEpubAndBackToTextThroughCalibre()
    {
        using var sandbox = new CliSandbox(withTools: true);
        var input = sandbox.WriteText("book.md", "# Chapter One\n\nThe quick brown fox jumps over the lazy dog.\n");

        var epub = Convert(sandbox, input, "epub", sandbox.PathOf("book.epub"));
        var text = Convert(sandbox, epub, "txt", sandbox.PathOf("back.txt"));

        Assert.Contains("The quick brown fox jumps over the lazy dog.", File.ReadAllText(text));
    }

    [Fact]
    public void TextToWordDocThroughLibreOfficeKeepsTheParagraph()
    {
        using var sandbox = new CliSandbox(withTools: true);
        var input = sandbox.WriteText("note.txt", "A paragraph kept through LibreOffice.\n");

        var doc = Convert(sandbox, input, "doc", sandbox.PathOf("note.doc"));

        // Checks the first four bytes against a fixed signature, so plain text that was only
        // renamed to .doc fails here, before the round trip back to text.
        Assert.Equal([0xD0, 0xCF, 0x11, 0xE0], File.ReadAllBytes(doc)[..4]);
        var text = Convert(sandbox, doc, "txt", sandbox.PathOf("back.txt"));
        Assert.Contains("A paragraph kept through LibreOffice.", File.ReadAllText(text));
    }

    [Fact]
    public void TextToWordDocUnderAnotherNameLeavesTheFileNamedLikeTheInput()
    {
        using var sandbox = new CliSandbox(withTools: true);
        var input = sandbox.WriteText("note.txt", "A paragraph kept through LibreOffice.\n");
        // Puts a file named like the input, with the target extension, beside it. The conversion
        // asks for report.doc, and this file must still hold its own text afterwards.
        var existing = sandbox.WriteText("note.doc", "The user's own file.\n");

        var doc = Convert(sandbox, input, "doc", sandbox.PathOf("report.doc"));

        Assert.Equal([0xD0, 0xCF, 0x11, 0xE0], File.ReadAllBytes(doc)[..4]);
        Assert.Equal("The user's own file.\n", File.ReadAllText(existing));
    }

    [Fact]
    public void ZipTo7zThrough7ZipKeepsTheEntries()
    {
        using var sandbox = new CliSandbox(withTools: true);
        var input = sandbox.PathOf("bundle.zip");
        using (var zip = ZipFile.Open(input, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(zip.CreateEntry("docs/a.txt").Open());
            writer.Write("alpha");
        }

        var output = Convert(sandbox, input, "7z", sandbox.PathOf("bundle.7z"));

        using var archive = ArchiveFactory.OpenArchive(output);
        // Filters out directory entries, since the archive may list docs/ on its own. Exactly one
        // file entry must remain, under its forward-slash path.
        var entry = Assert.Single(archive.Entries, e => !e.IsDirectory);
        Assert.Equal("docs/a.txt", entry.Key);
        Assert.Equal("alpha", new StreamReader(entry.OpenEntryStream()).ReadToEnd());
    }

    [Fact]
    public void TrueTypeToWoff2ThroughTheFontToolsWrapper()
    {
        using var sandbox = new CliSandbox(withTools: true);
        var input = sandbox.PathOf("face.ttf");
        // Copies a font from the system font directory, so this test needs DejaVu Sans installed
        // at that exact path.
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", input);

        var output = Convert(sandbox, input, "woff2", sandbox.PathOf("face.woff2"));

        Assert.Equal("wOF2"u8.ToArray(), File.ReadAllBytes(output)[..4]);
        // Loading the WOFF2 back and reading its family name shows that the font data survived
        // compression, not just the header.
        Assert.Equal("DejaVu Sans", new FontCollection().Add(output).Name);
    }

    [Fact]
    public void SvgToPdfThroughInkscapeKeepsTextAndSize()
    {
        using var sandbox = new CliSandbox(withTools: true);
        var input = sandbox.WriteText("shape.svg",
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"80\"><rect x=\"10\" y=\"10\" width=\"80\" height=\"60\" fill=\"#c00\"/><text x=\"15\" y=\"50\" font-size=\"14\">Selmelia</text></svg>");

        var output = Convert(sandbox, input, "pdf", sandbox.PathOf("shape.pdf"));

        using var pdf = PdfDocument.Open(output);
        var page = Assert.Single(pdf.GetPages());
        // Inkscape treats SVG user units as 96 per inch, while PDF pages are measured in points at
        // 72 per inch, so 100 by 80 becomes 75 by 60.
        Assert.Equal((75.0, 60.0), (page.Width, page.Height));
        Assert.Contains("Selmelia", page.Text);
    }

    [Fact]
    public void PngToSvgTracesTheShapeThroughPotrace()
    {
        using var sandbox = new CliSandbox(withTools: true);
        var input = sandbox.PathOf("box.png");
        // Draws a black 32 by 24 box (x 16 to 47, y 12 to 35) on a white 64 by 48 canvas, which
        // gives potrace one closed shape to trace.
        using (var image = new Image<Rgba32>(64, 48, Color.White))
        {
            for (var y = 12; y < 36; y++)
                for (var x = 16; x < 48; x++)
                    image[x, y] = Color.Black;
            image.SaveAsPng(input);
        }

        var output = Convert(sandbox, input, "svg", sandbox.PathOf("box.svg"));

        var svg = File.ReadAllText(output);
        Assert.Contains("Created by potrace", svg);
        // The path's start is matched as an exact string, so any change in how the shape is traced
        // or scaled breaks this check.
        Assert.Contains("<path d=\"M160 240", svg);
    }
}
