/*
 * Drives the CLI's convert and batch commands end to end, then checks what they write by reopening
 * it with separate readers: ImageSharp for images, ClosedXML and the Open XML SDK for Office
 * files, and zip plus XML parsing for ODT, Pages and damaged workbooks. Most tests build an input
 * inside a CliSandbox, run one command and assert the exit code, passing stderr as the failure
 * message where Run supplies it. Most outputs are expected beside the input, named by swapping the
 * extension. ParagraphsOf reduces DOCX, ODT or plain text to lists of paragraphs that can be
 * compared.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Selmelia.Tests.Cli;

/// <summary>convert and batch, each read back from the files they write.</summary>
public class CliConversionTests
{
    [Fact]
    public void ConvertWritesADecodableImageInTheNewFormat()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WritePng("photo.png");

        var (code, json) = sandbox.RunJson("convert", "--input", input, "--output-format", "jpg");

        Assert.Equal(0, code);
        // The first result's output path in the JSON report must be the input's folder and name
        // with the new extension.
        var output = (string)json["results"]![0]!["output"]!;
        Assert.Equal(sandbox.PathOf("photo.jpg"), output);
        // Image.Load detects the format from the file's bytes, so the JpegFormat check proves real
        // JPEG content rather than a renamed PNG; the size must match the 64 by 48 source.
        using var image = Image.Load(output, out var format);
        Assert.IsType<JpegFormat>(format);
        Assert.Equal((64, 48), (image.Width, image.Height));
    }

    /// <summary>The desktop's history list reloads this file, so CLI conversions show there too.</summary>
    [Fact]
    public void ConvertRecordsItselfInTheConversionHistory()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WritePng("photo.png");

        // Run returns stdout and stderr as text; stderr becomes the assertion message so a failure
        // shows the CLI's own error.
        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "bmp");

        Assert.True(code == 0, stderr);
        // The history sits under the sandbox's LocalAppData in Selmelia/conversion_history.json;
        // Assert.Single expects this run's entry to be the only one in it.
        var history = JsonNode.Parse(File.ReadAllText(Path.Combine(sandbox.LocalAppData, "Selmelia", "conversion_history.json")))!;
        var entry = Assert.Single(history.AsArray());
        Assert.Equal(input, (string?)entry!["OriginalPath"]);
        Assert.Equal(sandbox.PathOf("photo.bmp"), (string?)entry["TargetPath"]);
    }

    [Fact]
    public void ConvertLeavesAHistoryFileItCannotReadAsItWas()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WritePng("photo.png");
        var historyFile = Path.Combine(sandbox.LocalAppData, "Selmelia", "conversion_history.json");
        Directory.CreateDirectory(Path.GetDirectoryName(historyFile)!);
        // The array is cut off after its first element with a trailing comma, so it cannot parse;
        // the conversion must still succeed and leave these exact bytes rather than replace them
        // with a new list.
        const string unreadable = """[{"FileName":"old.png","OriginalPath":"old.png"},""";
        File.WriteAllText(historyFile, unreadable);

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "bmp");

        Assert.True(code == 0, stderr);
        Assert.Equal(unreadable, File.ReadAllText(historyFile));
    }

    [Theory]
    [InlineData("talk.srt", "1\n00:00:01,000 --> 00:00:02,500\nHello there\n", "vtt", "00:00:01.000 --> 00:00:02.500\nHello there")]
    [InlineData("people.csv", "name,age\nAda,36\n", "json", "\"name\": \"Ada\"")]
    [InlineData("people.json", "[{\"name\":\"Ada \U0001F600\"}]", "csv", "\"Ada \U0001F600\"")]
    [InlineData("notes.md", "# Title\n\nSome *text*.\n", "html", "<h1 id=\"title\">Title</h1>")]
    [InlineData("ada.vcf", "BEGIN:VCARD\nVERSION:3.0\nFN:Ada\nitem1.EMAIL:ada@example.com\nEND:VCARD\n", "json", "\"Email\": \"ada@example.com\"")]
    public void ConvertRoutesTextFormatsToTheirEngine(string name, string content, string format, string expected)
    {
        // Each row gives the input name and content, the target format and a fragment the output
        // must contain: SRT's comma milliseconds become VTT's dot, an emoji outside the Basic
        // Multilingual Plane survives into a quoted CSV field, a Markdown heading gains an id from
        // its text, and a vCard's item1. group prefix still maps EMAIL to Email.
        using var sandbox = new CliSandbox();
        var input = sandbox.WriteText(name, content);

        var (code, stdout, stderr) = sandbox.Run("convert", "--input", input, "--output-format", format);

        Assert.True(code == 0, stderr);
        // The output must sit beside the input with only the extension changed, and stdout must
        // report it as Converted: input -> output.
        var output = Path.ChangeExtension(input, format);
        Assert.Contains("Converted: " + input + " -> " + output, stdout);
        // ReplaceLineEndings lets output with CRLF line breaks match the LF fragments.
        Assert.Contains(expected, File.ReadAllText(output).ReplaceLineEndings("\n"));
    }

    /// <summary>The paragraphs of a written document, each as its trimmed text, empty ones left out.</summary>
    private static string[] ParagraphsOf(string path)
    {
        string[] paragraphs;
        if (path.EndsWith(".docx") || path.EndsWith(".odt"))
        {
            using var zip = ZipFile.OpenRead(path);
            var docx = path.EndsWith(".docx");
            // DOCX keeps its body in word/document.xml and ODT in content.xml; both are zip
            // archives, so the XML is read straight from the entry.
            var xml = XDocument.Load(zip.GetEntry(docx ? "word/document.xml" : "content.xml")!.Open());
            XNamespace ns = docx ? "http://schemas.openxmlformats.org/wordprocessingml/2006/main" : "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
            // In DOCX only w:t elements are joined, so w:delText and other non-text children drop
            // out; in ODT the whole text:p value is taken, and headings written as text:h are not
            // counted.
            paragraphs = xml.Descendants(ns + "p").Select(p => docx ? string.Concat(p.Descendants(ns + "t").Select(t => t.Value)) : p.Value).ToArray();
        }
        else
        {
            // Any other format counts each line as a paragraph.
            paragraphs = File.ReadAllLines(path);
        }

        // Trimming removes list indentation, so a nested item is compared by its marker and text
        // alone: "  - beta" becomes "- beta".
        return paragraphs.Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
    }

    [Theory]
    [InlineData("list.md", "- alpha\n  - beta\n- gamma\n\n```\nx < y && \"z\"\n```\n", "docx", "• alpha|• beta|• gamma|x < y && \"z\"")]
    [InlineData("list.md", "- alpha\n  - beta\n- gamma\n\n```\nx < y && \"z\"\n```\n", "odt", "- alpha|- beta|- gamma|x < y && \"z\"")]
    [InlineData("list.html", "<ul><li>alpha<ul><li>beta</li></ul></li><li>gamma</li></ul>", "md", "- alpha|- beta|- gamma")]
    public void NestedListItemsAndCodeBlocksAreWrittenOnceAsTheyRead(string name, string content, string format, string expected)
    {
        // The same Markdown goes to DOCX, where the bullet must be the • character, and to ODT,
        // where it is a dash; HTML nested lists go to Markdown. beta must appear as its own
        // paragraph and not again inside alpha's, and the code line keeps <, && and quotes
        // unescaped.
        using var sandbox = new CliSandbox();
        var input = sandbox.WriteText(name, content);

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", format);

        Assert.True(code == 0, stderr);
        Assert.Equal(expected.Split('|'), ParagraphsOf(Path.ChangeExtension(input, format)));
    }

    [Theory]
    [InlineData("txt")]
    [InlineData("odt")]
    [InlineData("rtf")]
    public void WordTextInsideHyperlinksAndInsertionsIsKept(string format)
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.PathOf("link.docx");
        // The paragraph holds a plain run, a hyperlink run, a tracked insertion and a tracked
        // deletion; Preserve keeps the edge spaces, so the visible text reads "See the site now".
        using (var document = WordprocessingDocument.Create(input, WordprocessingDocumentType.Document))
        {
            var main = document.AddMainDocumentPart();
            // The relationship is external (true), and the Hyperlink refers to it by its Id.
            var link = main.AddHyperlinkRelationship(new Uri("https://example.com/"), true);
            main.Document = new W.Document(new W.Body(new W.Paragraph(
                new W.Run(new W.Text("See ") { Space = SpaceProcessingModeValues.Preserve }),
                new W.Hyperlink(new W.Run(new W.Text("the site"))) { Id = link.Id },
                new W.InsertedRun(new W.Run(new W.Text(" now") { Space = SpaceProcessingModeValues.Preserve })) { Id = "1", Author = "Ada" },
                new W.DeletedRun(new W.Run(new W.DeletedText(" gone") { Space = SpaceProcessingModeValues.Preserve })) { Id = "2", Author = "Ada" })));
        }

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", format);

        Assert.True(code == 0, stderr);
        var output = sandbox.PathOf("link." + format);
        // ODT output is a zip, so its paragraphs are read and joined; TXT and RTF are read raw, so
        // in RTF the phrase must appear with no control words inside it.
        var text = format == "odt" ? string.Join("\n", ParagraphsOf(output)) : File.ReadAllText(output);
        Assert.Contains("See the site now", text);
        // Deleted text is no part of the document's current content and must not be written.
        Assert.DoesNotContain("gone", text);
    }

    [Fact]
    public void RtfToTextDecodesEscapesAndSkipsOptionalGroups()
    {
        using var sandbox = new CliSandbox();
        // A verbatim string, so the backslashes reach the file: \'e9 and \'ef are hex bytes in the
        // ANSI code page, \\ and \{ \} are escaped literals, and neither the font table nor the
        // {\* ...} group carries body text.
        var input = sandbox.WriteText("note.rtf", @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}{\*\generator Riched20 10.0;}\f0 Caf\'e9 na\'efve, C:\\windows and \{braces\}\par}");

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "txt");

        Assert.True(code == 0, stderr);
        // Trim allows for whatever line break the final \par produces.
        Assert.Equal(@"Café naïve, C:\windows and {braces}", File.ReadAllText(sandbox.PathOf("note.txt")).Trim());
    }

    [Fact]
    public void PdfToHtmlLinksImagesExtractedToAnotherFolder()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WritePdfWithImages("scan.pdf", 1);

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "html", "--output", sandbox.PathOf("web/scan.html"),
            "--extract-images-to-folder", "--image-extraction-path", sandbox.PathOf("images"));

        Assert.True(code == 0, stderr);
        var src = Regex.Match(File.ReadAllText(sandbox.PathOf("web/scan.html")), "<img src=\"([^\"]+)\"").Groups[1].Value;
        // The src is resolved against the HTML's own folder, as a browser would, so a relative
        // path such as ../images/page1_img1.png passes; Path.Combine returns an absolute src
        // unchanged, so one would pass too.
        Assert.Equal(sandbox.PathOf("images/page1_img1.png"), Path.GetFullPath(Path.Combine(sandbox.PathOf("web"), src)));
    }

    [Fact]
    public void PdfToWordGivesEachImageItsOwnDrawingId()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WritePdfWithImages("scan.pdf", 2);

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "docx");

        Assert.True(code == 0, stderr);
        using var document = WordprocessingDocument.Open(sandbox.PathOf("scan.docx"), false);
        // Each inline drawing carries a wp:docPr element whose Id Word expects to be unique in the
        // document; two images must give two distinct ids.
        var ids = document.MainDocumentPart!.Document!.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>().Select(p => p.Id!.Value).ToList();
        Assert.Equal(2, ids.Count);
        Assert.Equal(ids.Count, ids.Distinct().Count());
    }

    [Fact]
    public void MarkdownToRtfStartsWithItsHeaderAndWritesANestedItemOnce()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WriteText("list.md", "# Title\n\n- one\n  - inner\n- two\n");

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "rtf");

        Assert.True(code == 0, stderr);
        // GetString keeps a byte order mark as a leading character, so one would fail the ordinal
        // StartsWith.
        var rtf = Encoding.UTF8.GetString(File.ReadAllBytes(sandbox.PathOf("list.rtf")));
        Assert.StartsWith(@"{\rtf1", rtf, StringComparison.Ordinal);
        // Exactly one match: the nested item is written once, not also inside its parent's
        // paragraph.
        Assert.Single(Regex.Matches(rtf, "inner"));
        // \li720 indents by 720 twips and \fs22 sets 11 points, since RTF font sizes are in
        // half-points.
        Assert.Contains(@"\pard\li720\f2\fs22 - inner\par", rtf);
    }

    /// <summary>A German culture reads "1.5" as 15 (the dot groups thousands there), so the files' dot decimals must not go through it.</summary>
    [Theory]
    [InlineData("prices.csv", "name,price\nTea,1.5\n", "B2")]
    [InlineData("prices.tsv", "name\tprice\nTea\t1.5\n", "B2")]
    [InlineData("prices.xml", "<items><item><price>1.5</price></item></items>", "A2")]
    public void DelimitedTextToXlsxKeepsDotDecimalsUnderACommaCulture(string name, string content, string cell)
    {
        // Delimited input keeps its header in row 1, so the price lands in B2; the XML item has
        // only its price, which the test expects in A2.
        using var sandbox = new CliSandbox();
        var input = sandbox.WriteText(name, content);
        // LC_ALL is set on top of the profile's environment so the child process runs under a
        // German culture.
        var environment = CliSandbox.ProfileEnvironment(sandbox.PathOf("profile"));
        environment["LC_ALL"] = "de_DE.UTF-8";

        var (code, _, stderr) = CliProcess.Run(environment, "convert", "--input", input, "--output-format", "xlsx");

        Assert.True(code == 0, stderr);
        using var workbook = new XLWorkbook(sandbox.PathOf("prices.xlsx"));
        // The cell must read back as 1.5; a parse bound to the German culture would give 15.
        Assert.Equal(1.5, workbook.Worksheet(1).Cell(cell).GetDouble());
    }

    [Fact]
    public void ConvertWritesASpreadsheetsCellsAsCsv()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.PathOf("stock.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Stock");
            sheet.Cell("A1").Value = "name";
            sheet.Cell("B1").Value = "qty";
            sheet.Cell("C1").Value = "total";
            sheet.Cell("A2").Value = "Ada, Ltd";
            sheet.Cell("B2").Value = 3;
            // C2 holds a formula; the CSV must carry its value, 6 for B2 = 3, not the formula
            // text.
            sheet.Cell("C2").FormulaA1 = "B2*2";
            workbook.SaveAs(input);
        }

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "csv");

        Assert.True(code == 0, stderr);
        // Every field is quoted, numbers included, so the comma in Ada, Ltd stays inside one
        // field.
        Assert.Equal(["\"name\",\"qty\",\"total\"", "\"Ada, Ltd\",\"3\",\"6\""], File.ReadAllLines(sandbox.PathOf("stock.csv")));
    }

    /// <summary>Without its [Content_Types].xml ClosedXML refuses the workbook, so the text comes from the basic reader of its parts.</summary>
    [Theory]
    [InlineData("<c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c>", "Bold plain\tNext")]
    [InlineData("<c r=\"A1\" t=\"inlineStr\"><is><t>Ada</t></is></c><c r=\"B1\"><v>36</v></c>", "Ada\t36")]
    public void DamagedWorkbookToTextKeepsEachCellsString(string cells, string expected)
    {
        // In the first row A1's shared-string index 0 picks an entry whose two rich-text runs join
        // to "Bold plain", the preserved space keeping the gap, and B1's index 1 gives Next; in
        // the second, A1 is an inline string read from is/t and untyped B1 gives its raw 36. Cells
        // are expected joined by a tab.
        using var sandbox = new CliSandbox();
        var input = sandbox.PathOf("notes.xlsx");
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // The archive holds only the shared strings and one worksheet, with no [Content_Types].xml
        // and no workbook part.
        using (var zip = ZipFile.Open(input, ZipArchiveMode.Create))
        {
            foreach (var (name, xml) in new[]
            {
                ("xl/sharedStrings.xml", $"<sst xmlns=\"{main}\"><si><r><rPr><b/></rPr><t>Bold</t></r><r><t xml:space=\"preserve\"> plain</t></r></si><si><t>Next</t></si></sst>"),
                ("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{main}\"><sheetData><row r=\"1\">{cells}</row></sheetData></worksheet>"),
            })
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(xml);
            }
        }

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "txt");

        Assert.True(code == 0, stderr);
        Assert.Equal(expected, File.ReadAllText(sandbox.PathOf("notes.txt")).Trim());
    }

    /// <summary>PowerPoint opens a presentation only with its slide master, theme and sizes, even when it has no slides.</summary>
    [Fact]
    public void EmptyInputToPptxWritesACompletePresentation()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WriteText("empty.txt", string.Empty);

        // The empty text file yields no slides, yet the package must pass the Open XML validator
        // with no errors and carry exactly one slide master with a theme.
        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "pptx", "--retry", "off");

        Assert.True(code == 0, stderr);
        using var presentation = PresentationDocument.Open(sandbox.PathOf("empty.pptx"), false);
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(presentation));
        Assert.NotNull(Assert.Single(presentation.PresentationPart!.SlideMasterParts).ThemePart);
    }

    /// <summary>A Pages package is a zip, so its bytes are no text: its words come from its index.xml.</summary>
    [Fact]
    public void PagesToXlsxWritesTheDocumentsTextNotItsBytes()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.PathOf("memo.pages");
        // The package is a zip holding only index.xml; the text of its sl:p must land in A1 of the
        // first sheet.
        using (var zip = ZipFile.Open(input, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("index.xml").Open()))
        {
            writer.Write("<sl:document xmlns:sl=\"http://developer.apple.com/namespaces/sl\"><sl:body><sl:p>Hello from Pages</sl:p></sl:body></sl:document>");
        }

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "xlsx");

        Assert.True(code == 0, stderr);
        using var workbook = new XLWorkbook(sandbox.PathOf("memo.xlsx"));
        Assert.Equal("Hello from Pages", workbook.Worksheet(1).Cell("A1").GetString());
    }

    [Fact]
    public void ConvertToYamlKeepsEachRowsValues()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WriteText("people.json", "[{\"Name\":\"Ada\",\"age\":36},{\"Name\":\"Bob\",\"age\":41}]");

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "yaml");

        Assert.True(code == 0, stderr);
        // The rows sit under a top-level Json key, keep each key's case and order, and leave
        // numbers unquoted; the comparison is exact once line endings are normalised.
        Assert.Equal("Json:\n- Name: Ada\n  age: 36\n- Name: Bob\n  age: 41\n", File.ReadAllText(sandbox.PathOf("people.yaml")).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void CompressToolPacksAFoldersFilesIntoAZip()
    {
        using var sandbox = new CliSandbox();
        sandbox.WriteText("album/a.txt", "first");
        sandbox.WriteText("album/sub/b.txt", "second");

        // compress-zip takes a folder as input and is expected to write album.zip beside it.
        var (code, _, stderr) = sandbox.Run("convert", "--input", sandbox.PathOf("album"), "--tool", "compress-zip");

        Assert.True(code == 0, stderr);
        using var zip = ZipFile.OpenRead(sandbox.PathOf("album.zip"));
        Assert.Equal(
            new[] { ("album/a.txt", "first"), ("album/sub/b.txt", "second") },
            zip.Entries.Select(entry => (entry.FullName, new StreamReader(entry.Open()).ReadToEnd())).Order());
    }

    [Fact]
    public void SubtitlesRoundTripThroughTtmlKeepEveryCue()
    {
        using var sandbox = new CliSandbox();
        // The first cue has an & that TTML must escape as XML and spans two lines, the second has
        // 040 milliseconds, and the SRT ends with a blank line.
        const string srt = "1\n00:00:01,000 --> 00:00:02,500\nHello & there\nsecond line\n\n2\n00:01:03,040 --> 00:01:04,250\nBye\n\n";
        var input = sandbox.WriteText("talk.srt", srt);

        var (toTtml, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "ttml");
        Assert.True(toTtml == 0, stderr);
        // No --output-format is given here; the second run gets its target only from the .srt name
        // of --output.
        var (back, _, stderrBack) = sandbox.Run("convert", "--input", sandbox.PathOf("talk.ttml"), "--output", sandbox.PathOf("back.srt"));

        Assert.True(back == 0, stderrBack);
        // Exact equality: cue numbers, times, line breaks, the unescaped & and the trailing blank
        // line must all come back.
        Assert.Equal(srt, File.ReadAllText(sandbox.PathOf("back.srt")));
    }

    [Fact]
    public void BatchConvertsOnlyTheFilesItsPatternMatches()
    {
        using var sandbox = new CliSandbox();
        sandbox.WritePng("in/keep.png");
        sandbox.WritePng("in/skip.png");
        var outDir = sandbox.PathOf("out");

        // keep* matches keep.png but not skip.png, so one result is expected.
        var (code, json) = sandbox.RunJson("batch", "--input-dir", sandbox.PathOf("in"), "--include-pattern", "keep*",
            "--output-format", "bmp", "--output-dir", outDir);

        Assert.Equal(0, code);
        Assert.Single(json["results"]!.AsArray());
        // Only the matching file may be written to the output folder.
        Assert.Equal(new[] { "keep.bmp" }, Directory.GetFiles(outDir).Select(Path.GetFileName));
        using var image = Image.Load(Path.Combine(outDir, "keep.bmp"));
        Assert.Equal(64, image.Width);
    }

    [Fact]
    public void BatchOfTwoInputsIsRefusedOnTheFreeTier()
    {
        using var sandbox = new CliSandbox();
        var outDir = sandbox.PathOf("out");

        var (code, json) = sandbox.RunJson("batch", "--input", sandbox.WritePng("a.png"), "--input", sandbox.WritePng("b.png"),
            "--output-format", "jpg", "--output-dir", outDir);

        // Two inputs in one batch end with exit code 2, and the JSON names the Free license and
        // the required tier.
        Assert.Equal(2, code);
        Assert.Equal("Free", (string?)json["licenseType"]);
        Assert.Contains("requires a Basic or Pro license", (string?)json["errors"]![0]);
        // No converted file may exist: the folder was either never created or is empty.
        Assert.False(Directory.Exists(outDir) && Directory.EnumerateFiles(outDir).Any());
    }
}
