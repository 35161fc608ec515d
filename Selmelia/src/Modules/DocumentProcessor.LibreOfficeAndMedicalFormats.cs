/*
 * Converts documents by running LibreOffice headless into a throwaway temp folder, turns HTML or
 * extracted plain text into Markdown, writes plain text out as CDA XML, pipe-delimited HL7
 * messages or FHIR DocumentReference JSON, and parses HL7 text back into segments and fields. The
 * seven format wrappers fix a format pair and pass no fallback delegate to ConvertViaLibreOffice.
 * That method prepares LibreOffice, validates the pair, converts, finds and checks the produced
 * file, copies it to the destination and then deletes the temp folder. ConvertToMarkdownDocument
 * either copies Markdown, parses HTML or normalizes extracted text, while ConvertMedicalFormat
 * reads the input once and dispatches on the output extension to a builder whose optional header
 * blocks depend on the quality string. The HL7 builder turns newlines inside content into escape
 * text so that each OBX stays on one line for the parser's line split.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Media;
using PdfSharpCore.Pdf;
using PdfSharpCore.Drawing;
using System.Windows.Documents;
using System.Text;
using System.Security.Cryptography;
using System.Net.Http;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Windows.Shapes;
using Path = System.IO.Path;
using Colors = System.Windows.Media.Colors;
using Orientation = System.Windows.Controls.Orientation;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using System.Collections.Concurrent;
using System.Windows.Threading;
using Window = System.Windows.Window;
using TextBox = System.Windows.Controls.TextBox;
using System.Windows.Media.Animation;
using Brushes = System.Windows.Media.Brushes;
using System.Net;
using Markdig;
using HtmlAgilityPack;
using NAudio.Wave;
using Newtonsoft.Json;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using Color = System.Windows.Media.Color;
using System.Data;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Vml.Presentation;
using DocumentFormat.OpenXml.VariantTypes;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        #region LibreOffice Conversion Helpers

        /// <summary>
        /// Converts ODP (OpenDocument Presentation) to OTP (template) using LibreOffice CLI.
        /// </summary>
        private static bool ConvertOdpToOtpViaLibreOffice(string inputPath, string outputPath, ConversionOptions conversionOptions = null)
        {
            // LibreOffice writes into the temp folder under the input's base name plus ".otp", so
            // report.odp becomes report.otp before being copied to outputPath; with no fallback,
            // failures here yield false.
            return ConvertViaLibreOffice(inputPath, outputPath, "otp", ".odp", null, conversionOptions);
        }

        /// <summary>
        /// Converts DOCX to OTT (text document template) using LibreOffice CLI.
        /// </summary>
        private static bool ConvertDocxToOttViaLibreOffice(string inputPath, string outputPath, ConversionOptions conversionOptions = null)
        {
            // Only the format string "ott" and the ".docx" label differ from the other wrappers;
            // inputExt is used only in log messages and never checks the actual file.
            return ConvertViaLibreOffice(inputPath, outputPath, "ott", ".docx", null, conversionOptions);
        }

        /// <summary>
        /// Converts XLSX to OTS (Spreadsheet template) using LibreOffice CLI.
        /// </summary>
        private static bool ConvertXlsxToOtsViaLibreOffice(string inputPath, string outputPath, ConversionOptions conversionOptions = null)
        {
            // No filter options are built for "ots" even when conversionOptions is given, because
            // only pdf, html, xhtml and txt have option builders below.
            return ConvertViaLibreOffice(inputPath, outputPath, "ots", ".xlsx", null, conversionOptions);
        }

        /// <summary>
        /// Converts PPTX to OTP (Presentation template) using LibreOffice CLI.
        /// </summary>
        private static bool ConvertPptxToOtpViaLibreOffice(string inputPath, string outputPath, ConversionOptions conversionOptions = null)
        {
            // PPTX and ODP both map to the "otp" format string, so they produce the same kind of
            // template and differ only in the label used in messages.
            return ConvertViaLibreOffice(inputPath, outputPath, "otp", ".pptx", null, conversionOptions);
        }

        /// <summary>
        /// Converts DOCX to XHTML using LibreOffice CLI (for EPUB conversion).
        /// </summary>
        private static bool ConvertDocxToXhtmlViaLibreOffice(string inputPath, string outputPath, ConversionOptions conversionOptions = null)
        {
            // For "xhtml" the HTML filter builder is used, so conversionOptions passed here shape
            // the export the same way as an HTML export would.
            return ConvertViaLibreOffice(inputPath, outputPath, "xhtml", ".docx", null, conversionOptions);
        }

        /// <summary>
        /// Converts ODT to XHTML using LibreOffice CLI (for EPUB conversion).
        /// </summary>
        private static bool ConvertOdtToXhtmlViaLibreOffice(string inputPath, string outputPath, ConversionOptions conversionOptions = null)
        {
            return ConvertViaLibreOffice(inputPath, outputPath, "xhtml", ".odt", null, conversionOptions);
        }

        /// <summary>
        /// Converts HTML to XHTML using LibreOffice CLI (standards-compliant for EPUB).
        /// </summary>
        private static bool ConvertHtmlToXhtmlViaLibreOffice(string inputPath, string outputPath, ConversionOptions conversionOptions = null)
        {
            // HTML input also goes through LibreOffice, so it needs LibreOffice ready; without a
            // fallback, an HTML file LibreOffice cannot handle just produces false.
            return ConvertViaLibreOffice(inputPath, outputPath, "xhtml", ".html", null, conversionOptions);
        }

        /// <summary>
        /// Generic LibreOffice conversion helper.
        /// Runs LibreOffice headless --convert-to into an isolated folder, locates the output file,
        /// and falls back to the supplied fallback method on failure.
        /// </summary>
        /// <param name="inputPath">Source file path</param>
        /// <param name="outputPath">Desired destination path</param>
        /// <param name="outputFormat">LibreOffice output format string (e.g. "xhtml", "pdf", "docx")</param>
        /// <param name="inputExt">Lower-case input extension for error messages (e.g. ".docx")</param>
        /// <param name="fallbackMethod">Method to call if LibreOffice is unavailable or conversion fails; may be null</param>
        /// <param name="conversionOptions">Optional conversion options for filter generation</param>
        /// <returns>True if conversion succeeded; False otherwise.</returns>
        private static bool ConvertViaLibreOffice(string inputPath, string outputPath, string outputFormat, string inputExt, Func<bool> fallbackMethod, ConversionOptions conversionOptions = null)
        {
            // Outer guard: any exception thrown below, from the blocking waits on async utility
            // calls, the directory work or the copy, lands in the final catch, which tries the
            // fallback once and otherwise logs and returns false.
            try
            {
                // Ensure LibreOffice is ready using the centralized utility
                try
                {
                    // Blocks on the async preparation with GetAwaiter().GetResult() so this method
                    // stays synchronous; an exception surfaces as itself rather than wrapped in an
                    // AggregateException.
                    Selmelia.Utilities.LibreOfficeUtility.EnsureLibreOfficeAsync().GetAwaiter().GetResult();
                }
                catch (Exception initEx)
                {
                    // A preparation failure short-circuits everything: with a fallback its result
                    // is returned, logging an error only if it also fails; without one the method
                    // returns false after just this warning.
                    string initMsg = "LibreOffice could not be prepared: " + initEx.Message;
                    ConversionErrorHandler.LogWarning("LibreOffice", initMsg);
                    if (fallbackMethod != null)
                    {
                        bool fallbackResult = fallbackMethod();
                        if (!fallbackResult)
                        {
                            ConversionErrorHandler.LogError("LibreOffice Conversion",
                                new InvalidOperationException(initMsg + " Fallback conversion also failed."), true);
                        }
                        return fallbackResult;
                    }
                    return false;
                }

                // Additional GUI-specific checks
                bool isGuiMode = HasWpfApplication();

                // Check if LibreOffice is installed (for GUI mode, show download dialog)
                if (isGuiMode)
                {
                    // In GUI mode the install check may prompt the user; false is treated as the
                    // user declining, and here a failing fallback returns false without the extra
                    // error entry the later paths add.
                    if (!EnsureLibreOfficeInstalled())
                    {
                        ConversionErrorHandler.LogWarning("LibreOffice", "LibreOffice is not installed. User declined download.");
                        if (fallbackMethod != null)
                        {
                            return fallbackMethod();
                        }
                        else
                        {
                            ConversionErrorHandler.LogError("LibreOffice",
                                new InvalidOperationException($"LibreOffice is required for {inputExt} to {outputFormat} conversion but is not installed."), true);
                            return false;
                        }
                    }
                }
                else
                {
                    Selmelia.Utilities.LibreOfficeUtility.IsLibreOfficeInstalled();
                }

                // Ensure the language pack is installed (GUI mode only)
                if (isGuiMode)
                {
                    // Runs only in GUI mode and only after the install check passed; nothing about
                    // its outcome is checked before conversion continues.
                    EnsureLanguagePackInstalled();
                }

                // Validate with the centralized utility
                if (!Selmelia.Utilities.LibreOfficeUtility.CanConvert(inputPath, outputFormat, out string msg))
                {
                    // CanConvert rejects the pair before any temp folder exists, so this path
                    // leaves nothing to clean up; msg carries the utility's reason into the
                    // warning and, if the fallback fails, into the error.
                    ConversionErrorHandler.LogWarning("LibreOffice Conversion", msg);
                    if (fallbackMethod != null)
                    {
                        bool fallbackResult = fallbackMethod();
                        if (!fallbackResult)
                        {
                            ConversionErrorHandler.LogError("LibreOffice Conversion",
                                new InvalidOperationException(msg + " Fallback conversion also failed."), true);
                        }
                        return fallbackResult;
                    }
                    return false;
                }

                // Ensure the destination directory exists before copying output
                string destDir = Path.GetDirectoryName(outputPath);
                // Path.GetDirectoryName gives an empty string for a bare file name such as
                // "out.docx", so creation is skipped and the later copy targets the current
                // directory.
                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);

                // Create a dedicated isolated output directory for LibreOffice to prevent 
                // confusion with pre-existing ODF files in managed code paths like %TEMP%
                string isolatedOutputDir = Path.Combine(Path.GetTempPath(), "libreoffice_conv_" + Guid.NewGuid().ToString());
                // A fresh GUID per call keeps concurrent or earlier runs from mixing outputs; the
                // finally block deletes the folder on every exit from the inner try, so any
                // fallback runs while it still exists.
                Directory.CreateDirectory(isolatedOutputDir);

                try
                {
                    // Build filter option string if conversion options are provided
                    string filterOptions = null;
                    // Options are built only when conversionOptions is supplied; the format is
                    // lower-cased, so "PDF" and "pdf" pick the same builder, and any format
                    // outside the four listed gets null.
                    if (conversionOptions != null)
                    {
                        switch (outputFormat.ToLower())
                        {
                            case "pdf":
                                filterOptions = Selmelia.Utilities.LibreOfficeFilterBuilder.BuildPdfFilterOptions(conversionOptions);
                                break;
                            case "html":
                                filterOptions = Selmelia.Utilities.LibreOfficeFilterBuilder.BuildHtmlFilterOptions(conversionOptions);
                                break;
                            case "xhtml":
                                filterOptions = Selmelia.Utilities.LibreOfficeFilterBuilder.BuildHtmlFilterOptions(conversionOptions);
                                break;
                            case "txt":
                                filterOptions = Selmelia.Utilities.LibreOfficeFilterBuilder.BuildTxtFilterOptions(conversionOptions);
                                break;
                            default:
                                filterOptions = null;
                                break;
                        }
                    }

                    // Run the conversion via the centralized utility
                    var (success, error) = Selmelia.Utilities.LibreOfficeUtility.ConvertAsync(
                        inputPath, outputFormat, isolatedOutputDir, filterOptions, CancellationToken.None).GetAwaiter().GetResult();
                        
                    // ConvertAsync reports failure as a (success, error) pair rather than
                    // throwing; the error text is wrapped with the pair, e.g. "(.docx -> xhtml)".
                    if (!success)
                    {
                        string errorMsg = $"LibreOffice conversion failed ({inputExt} -> {outputFormat}): {error}";
                        if (fallbackMethod != null)
                        {
                            bool fallbackResult = fallbackMethod();
                            if (!fallbackResult)
                            {
                                ConversionErrorHandler.LogError("LibreOffice Conversion",
                                    new InvalidOperationException(errorMsg + " Fallback conversion also failed."), true);
                            }
                            return fallbackResult;
                        }
                        ConversionErrorHandler.LogError("LibreOffice Conversion",
                            new InvalidOperationException(errorMsg), true);
                        return false;
                    }

                    // LibreOffice writes output using the input file's *name* with the target
                    // extension. Thus, input name + output extension = input.<target_ext>
                    string inputName = Path.GetFileNameWithoutExtension(inputPath);
                    // Worked case: inputPath C:\in\report.docx with outputFormat "xhtml" gives
                    // <isolated>\report.xhtml; this expected name works only when the written
                    // extension equals the format string, hence the search below.
                    string loOutputPath = Path.Combine(isolatedOutputDir, inputName + "." + outputFormat);
                    // Search order: the exact expected name, then any file with the format as its
                    // extension, then any file not ending in .tmp.
                    if (!File.Exists(loOutputPath))
                    {
                        // Fallback: search for any file with matching extension in output dir
                        var candidates = Directory.GetFiles(isolatedOutputDir, "*." + outputFormat);
                        // The second scan accepts whatever else is in the folder except .tmp
                        // files, so an output written under a different extension can still be
                        // picked up.
                        if (candidates.Length == 0)
                        {
                            // Also try any file without extension check
                            candidates = Directory.GetFiles(isolatedOutputDir)
                                .Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                                .ToArray();
                        }
                        // A candidate ending in the format extension is preferred; if none does,
                        // candidates[0], the first entry Directory.GetFiles returned, is used.
                        if (candidates.Length > 0)
                        {
                            // Prefer file that matches the target extension
                            loOutputPath = candidates.FirstOrDefault(f => f.EndsWith("." + outputFormat, StringComparison.OrdinalIgnoreCase))
                                ?? candidates[0];
                        }
                        else
                        {
                            // A success flag with an empty folder is treated like a failed
                            // conversion, with the same fallback-then-log pattern as the other
                            // failure paths.
                            string noOutputMsg = "LibreOffice reported success but no ." + outputFormat + " output file was created.";
                            if (fallbackMethod != null)
                            {
                                bool fallbackResult = fallbackMethod();
                                if (!fallbackResult)
                                {
                                    ConversionErrorHandler.LogError("LibreOffice Conversion",
                                        new InvalidOperationException(noOutputMsg + " Fallback conversion also failed."), true);
                                }
                                return fallbackResult;
                            }
                            ConversionErrorHandler.LogError("LibreOffice Conversion",
                                new InvalidOperationException(noOutputMsg), true);
                            return false;
                        }
                    }

                    // Validate output is not empty (could indicate a silent export failure)
                    FileInfo outInfo = new FileInfo(loOutputPath);
                    // A zero-byte result counts as failure, so the destination is never
                    // overwritten with an empty file; files of any other size are copied without
                    // further checks.
                    if (outInfo.Length == 0)
                    {
                        string emptyMsg = $"LibreOffice produced an empty output file for {inputExt} -> {outputFormat} conversion.";
                        if (fallbackMethod != null)
                        {
                            bool fallbackResult = fallbackMethod();
                            if (!fallbackResult)
                            {
                                ConversionErrorHandler.LogError("LibreOffice Conversion",
                                    new InvalidOperationException(emptyMsg + " Fallback conversion also failed."), true);
                            }
                            return fallbackResult;
                        }
                        ConversionErrorHandler.LogError("LibreOffice Conversion",
                            new InvalidOperationException(emptyMsg), true);
                        return false;
                    }

                    // Copy the result to the destination
                    File.Copy(loOutputPath, outputPath, overwrite: true);

                    // True is returned only after File.Copy has overwritten outputPath; the
                    // finally block then removes the temp copy, leaving the destination as the
                    // only output.
                    return true;
                }
                finally
                {
                    // Clean up isolated output folder and its contents
                    try
                    {
                        // Cleanup runs after the return value is settled, and any error here is
                        // swallowed so it cannot turn a successful conversion into false.
                        if (Directory.Exists(isolatedOutputDir))
                            Directory.Delete(isolatedOutputDir, true);
                    }
                    catch (Exception) { /* Best-effort cleanup; ignore errors on cleanup */ }
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception gets one fallback attempt; if the fallback itself
                // throws, both messages are combined into a single logged error and false is
                // returned.
                if (fallbackMethod != null)
                {
                    try
                    {
                        bool fallbackResult = fallbackMethod();
                        if (!fallbackResult)
                        {
                            ConversionErrorHandler.LogError("LibreOffice Conversion",
                                new InvalidOperationException("LibreOffice conversion failed: " + ex.Message + ". Fallback also failed."), true);
                        }
                        return fallbackResult;
                    }
                    catch (Exception fallbackEx)
                    {
                        ConversionErrorHandler.LogError("LibreOffice Fallback",
                            new InvalidOperationException("LibreOffice failed: " + ex.Message + ". Fallback also failed: " + fallbackEx.Message), true);
                        return false;
                    }
                }
                // Without a fallback the original exception object is logged unwrapped, keeping
                // its type and stack trace.
                ConversionErrorHandler.LogError("LibreOffice Conversion", ex, true);
                return false;
            }
        }

        /// <summary>
        /// Fallback method for .doc/.ppt files when LibreOffice is not available.
        /// Performs best-effort text extraction and creates a basic output file.
        /// </summary>
        private static bool FallbackToTextExtraction(string inputPath, string outputPath, string inputExt)
        {
            // Only ".doc" and ".ppt" are handled, compared case-sensitively, so ".DOC" or any
            // other extension returns false, as does empty extracted text; exceptions also become
            // false.
            try
            {
                // Both branches share ExtractBinaryDocumentText and differ only in the builder:
                // Word text becomes a DOCX, presentation text a PPTX, written straight to
                // outputPath.
                if (inputExt == ".doc")
                {
                    // Use the binary document text extraction
                    string extractedText = ExtractBinaryDocumentText(inputPath);
                    if (!string.IsNullOrEmpty(extractedText))
                    {
                        return CreateDocxFromText(outputPath, extractedText);
                    }
                }
                else if (inputExt == ".ppt")
                {
                    // Use the binary document text extraction for .ppt files
                    string extractedText = ExtractBinaryDocumentText(inputPath);
                    if (!string.IsNullOrEmpty(extractedText))
                    {
                        return CreatePptxFromText(outputPath, extractedText);
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Forwards to ConvertToMarkdownDocument, moving outputPath ahead of inputExt to match that
        /// method's parameter order; callers of either must keep the differing orders straight.
        /// </summary>
        private static bool HandleMarkdownOutput(string inputPath, string inputExt, string outputPath, string tempFolder,
            string quality, ConversionOptions.LayoutPreservation layoutOption, string fonts, bool preserveHyperlinks, bool optimizeImages)
        {
            return ConvertToMarkdownDocument(inputPath, outputPath, inputExt, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
        }

        /// <summary>
        /// Converts compatible document/e-book inputs to Markdown (.md).
        /// </summary>
        private static bool ConvertToMarkdownDocument(string inputPath, string outputPath, string inputExt, string tempFolder,
            string quality, ConversionOptions.LayoutPreservation layoutOption, string fonts, bool preserveHyperlinks, bool optimizeImages)
        {
            // Every failure, from reading, parsing or writing, becomes false with nothing logged
            // here.
            try
            {
                // Markdown input is copied unchanged with overwrite, so all formatting options are
                // ignored for it.
                if (IsMarkdownExtension(inputExt))
                {
                    File.Copy(inputPath, outputPath, true);
                    return true;
                }

                string markdownContent;
                // These four extensions are parsed as HTML from the raw file text; the comparison
                // is exact, so callers must pass extensions lower-case.
                if (inputExt == ".html" || inputExt == ".htm" || inputExt == ".xhtml" || inputExt == ".mhtml")
                {
                    // File.ReadAllText honours a byte-order mark and otherwise decodes as UTF-8;
                    // output is written with Encoding.UTF8, which includes a byte-order mark.
                    string html = File.ReadAllText(inputPath);
                    markdownContent = ConvertHtmlToMarkdown(html);
                    File.WriteAllText(outputPath, markdownContent, Encoding.UTF8);
                    return true;
                }

                // Everything else goes through TryExtractPlainText, the only step that receives
                // the quality, layout, font, hyperlink and image options; the text is then only
                // whitespace-normalized, so no headings or lists are inferred.
                string extractedText = TryExtractPlainText(inputPath, inputExt, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
                markdownContent = ConvertPlainTextToMarkdown(extractedText);
                File.WriteAllText(outputPath, markdownContent, Encoding.UTF8);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Walks elements under body, or the whole document when there is no body, in document
        /// order and maps headings, paragraphs, list items and tables to Markdown; headings and
        /// paragraphs get a blank line after them but list items do not, so consecutive items form
        /// one list.
        /// </summary>
        private static string ConvertHtmlToMarkdown(string html)
        {
            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html);
            StringBuilder sb = new StringBuilder();
            // Descendants visits elements at every depth, and InnerText includes nested text, so a
            // listed element inside another is emitted twice. For example, <li><p>x</p></li> gives
            // "- x" and "x". Unlisted tags are skipped, but their listed descendants still appear.
            // A list item's text leaves out its nested lists, whose items come on their own lines.
            var nodes = (doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode).Descendants().Where(n => n.NodeType == HtmlNodeType.Element);
            foreach (var node in nodes)
            {
                // Text is entity-decoded and trimmed, e.g. "  Fish &amp; chips " becomes "Fish &
                // chips"; an element left empty is skipped, including a table whose cells are all
                // blank.
                string text = HtmlEntity.DeEntitize((node.Name == "li" ? WithoutNestedLists(node) : node).InnerText).Trim();
                if (string.IsNullOrEmpty(text)) continue;
                switch (node.Name.ToLower())
                {
                    case "h1": sb.AppendLine("# " + text); sb.AppendLine(); break;
                    case "h2": sb.AppendLine("## " + text); sb.AppendLine(); break;
                    case "h3": sb.AppendLine("### " + text); sb.AppendLine(); break;
                    case "h4": sb.AppendLine("#### " + text); sb.AppendLine(); break;
                    case "h5": sb.AppendLine("##### " + text); sb.AppendLine(); break;
                    case "h6": sb.AppendLine("###### " + text); sb.AppendLine(); break;
                    case "p": sb.AppendLine(text); sb.AppendLine(); break;
                    case "li": sb.AppendLine("- " + text); break;
                    // Tables are rendered whole by AppendHtmlTableAsMarkdown; td and th are
                    // unlisted, so plain cell text is not emitted again, but a p or li inside a
                    // cell still is.
                    case "table": AppendHtmlTableAsMarkdown(sb, node); break;
                }
            }
            // When no listed element produced output, such as a page made only of div and span,
            // the whole HTML falls back to ExtractHtmlTextAll, normalized like plain text.
            if (sb.Length == 0) sb.AppendLine(ConvertPlainTextToMarkdown(ExtractHtmlTextAll(html)));
            // Trim removes the trailing blank line that a closing heading, paragraph or table
            // leaves behind.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Renders a pipe table: the first row with direct td/th cells becomes the header and gets
        /// a separator with the same column count; later rows are written as-is even if their cell
        /// count differs.
        /// </summary>
        private static void AppendHtmlTableAsMarkdown(StringBuilder sb, HtmlNode tableNode)
        {
            // ".//tr" also matches rows of tables nested inside this one, so their rows are
            // flattened into this table's output.
            var rows = tableNode.SelectNodes(".//tr");
            if (rows == null || rows.Count == 0) return;
            bool firstRow = true;
            foreach (var row in rows)
            {
                var cells = row.SelectNodes("./td|./th");
                if (cells == null || cells.Count == 0) continue;
                // Each cell is decoded, trimmed, has its pipes escaped and line breaks turned into
                // spaces so a row stays on one line; e.g. cells "a|b" and "x\ny" give "| a\|b | x
                // y |".
                var values = cells.Select(c => HtmlEntity.DeEntitize(c.InnerText).Trim().Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ")).ToList();
                sb.AppendLine("| " + string.Join(" | ", values) + " |");
                if (firstRow)
                {
                    // Example: a three-cell first row yields "| --- | --- | --- |"; the flag flips
                    // only after a row with cells, so rows without direct cells never take the
                    // header slot.
                    sb.AppendLine("| " + string.Join(" | ", values.Select(_ => "---")) + " |");
                    firstRow = false;
                }
            }
            // The blank line separates the table from whatever Markdown follows.
            sb.AppendLine();
        }

        /// <summary>
        /// Splits on CRLF or LF, strips trailing whitespace from each line, joins with "\n" and
        /// trims the whole; e.g. "a  \r\nb\n\n" becomes "a\nb", and null or whitespace-only input
        /// returns an empty string.
        /// </summary>
        private static string ConvertPlainTextToMarkdown(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(l => l.TrimEnd()).ToArray();
            return string.Join("\n", lines).Trim();
        }

        /// <summary>
        /// Wraps rendered inner HTML in a full UTF-8 page: layout and font rules go into the head's
        /// style block, an optional watermark follows body, and the content sits in a div of class
        /// "content"; innerHtml is inserted verbatim, so it must already be escaped markup.
        /// </summary>
        private static string BuildHtmlDocumentFromContent(string innerHtml, ConversionOptions.LayoutPreservation layout, string fonts,
            bool watermarkEnabled, string watermarkText, ConversionOptions.WatermarkPosition watermarkPos, double watermarkOpacity, int watermarkSize)
        {
            StringBuilder html = new StringBuilder();
            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html>");
            html.AppendLine("<head>");
            html.AppendLine("  <meta charset=\"UTF-8\">");
            html.AppendLine("  <title>Converted Markdown</title>");
            html.AppendLine("  <style>");
            ApplyHtmlLayoutStyles(html, layout, fonts);
            html.AppendLine("  </style>");
            html.AppendLine("</head>");
            html.AppendLine("<body>");
            // The watermark is skipped when disabled or when its text is null or empty, and its
            // position, opacity and size are then ignored.
            if (watermarkEnabled && !string.IsNullOrEmpty(watermarkText))
            {
                AddHtmlWatermark(html, watermarkText, watermarkPos, watermarkOpacity, watermarkSize);
            }
            html.AppendLine("  <div class=\"content\">");
            html.AppendLine(innerHtml);
            html.AppendLine("  </div>");
            html.AppendLine("</body>");
            html.AppendLine("</html>");
            return html.ToString();
        }

        /// <summary>
        /// Converts medical documents between formats (CDA, HL7, FHIR)
        /// </summary>
        private static bool ConvertMedicalFormat(string inputPath, string outputPath, string inputExt, string outputExt,
            string quality = "High", string layout = "Auto", string fonts = "KeepOriginal", bool preserveHyperlinks = true)
        {
            // Unlike the other converters here, exceptions are not turned into false; the catch
            // rethrows them wrapped, so callers see a "Medical format conversion failed"
            // exception.
            try
            {
                // Files judged binary go through ExtractBinaryDocumentText; others are read whole
                // as text. Either way each builder receives one plain string, not a parsed record.
                string content = IsLikelyBinaryFile(inputPath) ? ExtractBinaryDocumentText(inputPath) : File.ReadAllText(inputPath);
                
                // Empty or whitespace-only text is logged and returns false before any builder
                // runs, so no output file is written.
                if (string.IsNullOrWhiteSpace(content))
                {
                    ConversionErrorHandler.LogError("Medical Conversion", new InvalidDataException($"No readable text could be extracted from {inputExt} for {outputExt} conversion."), true);
                    return false;
                }
                
                string convertedContent;
                
                // The output extension is compared exactly, so ".CDA" or any other format returns
                // false without writing; layout and fonts reach only the CDA builder.
                if (outputExt == ".cda")
                {
                    convertedContent = ConvertToCDA(content, inputExt, quality, layout, fonts);
                }
                else if (outputExt == ".hl7")
                {
                    convertedContent = ConvertToHL7(content, inputExt, quality);
                }
                else if (outputExt == ".fhir")
                {
                    convertedContent = ConvertToFHIR(content, inputExt, quality);
                }
                else
                {
                    return false;
                }
                
                // File.WriteAllText without an encoding writes UTF-8 without a byte-order mark,
                // which matches the encoding declared in the CDA header.
                File.WriteAllText(outputPath, convertedContent);
                return true;
            }
            catch (Exception ex)
            {
                // The original exception is kept as InnerException and its message is repeated in
                // the new one.
                throw new Exception($"Medical format conversion failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Converts content to CDA (Clinical Document Architecture) format
        /// </summary>
        private static string ConvertToCDA(string content, string sourceExt, string quality = "High", string layout = "Auto", string fonts = "KeepOriginal")
        {
            // Builds the CDA XML as text line by line; only quality "High", in any casing, adds
            // the realm, template, confidentiality, language, patient and author blocks, and any
            // other value gives the minimal header. quality and layout must not be null, since
            // Equals is called on them.
            var cdaDocument = new StringBuilder();
            cdaDocument.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            cdaDocument.AppendLine("<ClinicalDocument xmlns=\"urn:hl7-org:v3\">");
            
            // Add template ID based on quality
            if (quality.Equals("High", StringComparison.OrdinalIgnoreCase))
            {
                cdaDocument.AppendLine("  <realmCode code=\"US\"/>");
                cdaDocument.AppendLine("  <templateId root=\"2.16.840.1.113883.10.20.22.1.1\"/>"); // CDA template
                cdaDocument.AppendLine("  <templateId root=\"2.16.840.1.113883.10.20.22.1.2\"/>"); // Clinical document
            }
            
            // These header lines and the title are the same for every document; only the
            // timestamps change between runs.
            cdaDocument.AppendLine("  <typeId root=\"2.16.840.1.113883.1.3\" extension=\"POCD_HD000040\"/>");
            cdaDocument.AppendLine("  <id root=\"2.16.840.1.113883.19.4\" extension=\"c266\"/>");
            cdaDocument.AppendLine("  <title>Converted Document</title>");
            // Timestamps use local time as yyyyMMddHHmmss with no time-zone offset, e.g. 14:05:09
            // ends in 140509.
            cdaDocument.AppendLine("  <effectiveTime value=\"" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\"/>");
            
            // Add quality-specific elements
            if (quality.Equals("High", StringComparison.OrdinalIgnoreCase))
            {
                cdaDocument.AppendLine("  <confidentialityCode code=\"N\" codeSystem=\"2.16.840.1.113883.5.25\"/>");
                cdaDocument.AppendLine("  <languageCode code=\"en-US\"/>");
                cdaDocument.AppendLine("  <recordTarget>");
                cdaDocument.AppendLine("    <patientRole>");
                cdaDocument.AppendLine("    <id extension=\"12345\" root=\"2.16.840.1.113883.19.5\"/>");
                cdaDocument.AppendLine("    <patient>");
                cdaDocument.AppendLine("    <name>");
                cdaDocument.AppendLine("    <given>John</given>");
                cdaDocument.AppendLine("    <family>Doe</family>");
                cdaDocument.AppendLine("    </name>");
                cdaDocument.AppendLine("    </patient>");
                cdaDocument.AppendLine("    </patientRole>");
                cdaDocument.AppendLine("  </recordTarget>");
                cdaDocument.AppendLine("  <author>");
                cdaDocument.AppendLine("    <time value=\"" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\"/>");
                cdaDocument.AppendLine("    <assignedAuthor>");
                cdaDocument.AppendLine("    <id extension=\"Selmelia\" root=\"2.16.840.1.113883.19.5\"/>");
                cdaDocument.AppendLine("    </assignedAuthor>");
                cdaDocument.AppendLine("  </author>");
            }
            
            // All content goes into one section of the structured body, inside its text element.
            cdaDocument.AppendLine("  <component>");
            cdaDocument.AppendLine("    <structuredBody>");
            cdaDocument.AppendLine("    <component>");
            cdaDocument.AppendLine("    <section>");
            cdaDocument.AppendLine("    <title>Converted Content</title>");
            cdaDocument.AppendLine("    <text>");
            
            // When Reflow is requested, split content into paragraphs based on
            // blank-line (2+ consecutive newlines) separators so text flows naturally.
            if (layout.Equals("Reflow", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "A\n\nB\r\n\r\n\r\nC" splits into "A", "B" and "C", each its own
                // paragraph; a single newline does not split, so "A\nB" stays one paragraph with
                // the newline kept.
                string[] paragraphs = System.Text.RegularExpressions.Regex.Split(content, @"(?:\r?\n){2,}");
                foreach (string para in paragraphs)
                {
                    // Blank pieces, such as the one leading blank lines create, are dropped; each
                    // kept piece is trimmed and HTML-encoded so characters like < and & cannot
                    // break the XML.
                    if (string.IsNullOrWhiteSpace(para)) continue;
                    string encoded = System.Net.WebUtility.HtmlEncode(para.Trim());
                    cdaDocument.AppendLine("    <paragraph>" + encoded + "</paragraph>");
                }
            }
            else
            {
                // Without Reflow the whole text becomes one paragraph with its line breaks and
                // surrounding whitespace kept, escaped the same way.
                string escaped = System.Net.WebUtility.HtmlEncode(content);
                cdaDocument.AppendLine("    <paragraph>" + escaped + "</paragraph>");
            }
            
            cdaDocument.AppendLine("    </text>");
            cdaDocument.AppendLine("    </section>");
            cdaDocument.AppendLine("    </component>");
            cdaDocument.AppendLine("    </structuredBody>");
            cdaDocument.AppendLine("  </component>");
            cdaDocument.AppendLine("</ClinicalDocument>");
            
            return cdaDocument.ToString();
        }

        /// <summary>
        /// Converts content to HL7 message format
        /// </summary>
        private static string ConvertToHL7(string content, string sourceExt, string quality = "High")
        {
            // Builds the message one segment per line with AppendLine: MSH, then SFT and EVN only
            // for "High", a constant PID, PV1 unless "Low", and one or more OBX segments holding
            // the text. A quality other than "High" or "Low" gets PV1 but not SFT or EVN.
            var hl7Message = new StringBuilder();
            
            string sendingApplication = "SELMELIA";
            string receivingApplication = "RECEIVER";
            string messageTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            string messageType = "ORU^R01";
            // The control ID is the first 8 characters of a new GUID's string form, so it changes
            // per message but is not guaranteed unique.
            string controlId = Guid.NewGuid().ToString().Substring(0, 8);
            
            // The "\\" in the C# string emits one backslash, so the encoding field is ^~\& and
            // TryParseHl7Message reads '^', '~', '\' and '&' from it as component, repetition,
            // escape and subcomponent characters.
            hl7Message.AppendLine($"MSH|^~\\&|{sendingApplication}|SENDING_FACILITY|{receivingApplication}|RECEIVING_FACILITY|{messageTime}||{messageType}|{controlId}|P|2.5");
            
            // Add quality-specific elements
            if (quality.Equals("High", StringComparison.OrdinalIgnoreCase))
            {
                // SFT carries a fresh GUID on each call, so two outputs from the same input never
                // match exactly.
                hl7Message.AppendLine($"SFT|Selmelia|1.0|Selmelia|UUID-{Guid.NewGuid()}");
                hl7Message.AppendLine("EVN|R01|" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            }
            
            // The PID segment is constant; no patient identity is taken from the content.
            hl7Message.AppendLine("PID|1||12345^^^HOSPITAL^MR||DOE^JOHN^^^^||19700101|M");
            
            if (!quality.Equals("Low", StringComparison.OrdinalIgnoreCase))
            {
                hl7Message.AppendLine("PV1|1|O||||1");
            }
            
            // Escape newlines in content
            string escapedContent = content.Replace("\r\n", "\\r\\n").Replace("\n", "\\r\\n");
            // For HL7, we'll break long content into segments
            if (quality.Equals("High", StringComparison.OrdinalIgnoreCase) && content.Length > 1000)
            {
                
                // Chunks cut the escaped text, while the length test above measures the unescaped
                // content, so text of 1000 characters or fewer stays in one OBX even if escaping
                // lengthens it.
                int maxSegmentLength = 900; // Leave some room for segment markers
                int position = 0;
                while (position < escapedContent.Length)
                {
                    // Math.Min shortens only the last chunk; e.g. an escaped length of 2000 gives
                    // chunks at 0, 900 and 1800 with lengths 900, 900 and 200.
                    int length = Math.Min(maxSegmentLength, escapedContent.Length - position);
                    string segment = escapedContent.Substring(position, length);
                    // position is always a multiple of 900 here, so position / maxSegmentLength +
                    // 1 numbers the parts 1, 2, 3, used both as the OBX set ID and in the part
                    // label.
                    hl7Message.AppendLine($"OBX|{position / maxSegmentLength + 1}|TX|DOCUMENT^Converted Document Part {position / maxSegmentLength + 1}||{segment}||||F");
                    position += maxSegmentLength;
                }
            }
            else
            {
                // In both branches newlines were already replaced by the literal characters
                // backslash, r, backslash, n, CRLF first so it becomes one escape rather than two;
                // the text therefore stays on one line, and a line-splitting parser sees one OBX.
                hl7Message.AppendLine($"OBX|1|TX|DOCUMENT^Converted Document||" + escapedContent + "||||F");
            }
            
            return hl7Message.ToString();
        }

        /// <summary>
        /// Converts content to FHIR (Fast Healthcare Interoperability Resources) format
        /// </summary>
        private static string ConvertToFHIR(string content, string sourceExt, string quality = "High")
        {
            // Builds DocumentReference JSON by hand; the text is HTML-encoded and then
            // Base64-encoded from UTF-8, so decoding the data field gives the encoded form, e.g.
            // "a<b" comes back as "a&lt;b". Any exception, including from a null quality, yields a
            // minimal resource whose data holds a fixed error message.
            try
            {
                // For FHIR, we'll wrap the content in a DocumentReference resource
                string encodedContent = System.Net.WebUtility.HtmlEncode(content);
                string base64Content = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(encodedContent));
                
                StringBuilder fhirDocument = new StringBuilder();
                fhirDocument.AppendLine("{");
                fhirDocument.AppendLine("  \"resourceType\": \"DocumentReference\",");
                fhirDocument.AppendLine("  \"status\": \"current\",");
                fhirDocument.AppendLine("  \"docStatus\": \"final\",");
                
                // Add quality-specific elements
                if (!quality.Equals("Low", StringComparison.OrdinalIgnoreCase))
                {
                    // Anything but "Low" adds description, security label and author; only "High"
                    // adds the category and the attachment's creation and size. Comparisons ignore
                    // case.
                    fhirDocument.AppendLine("  \"description\": \"Document converted by Selmelia\",");
                    fhirDocument.AppendLine("  \"securityLabel\": [");
                    fhirDocument.AppendLine("    {");
                    fhirDocument.AppendLine("    \"coding\": [");
                    fhirDocument.AppendLine("    {");
                    fhirDocument.AppendLine("    \"system\": \"http://terminology.hl7.org/CodeSystem/v3-Confidentiality\",");
                    fhirDocument.AppendLine("    \"code\": \"N\",");
                    fhirDocument.AppendLine("    \"display\": \"normal\"");
                    fhirDocument.AppendLine("    }");
                    fhirDocument.AppendLine("    ]");
                    fhirDocument.AppendLine("    }");
                    fhirDocument.AppendLine("  ],");
                }
                
                fhirDocument.AppendLine("  \"type\": {");
                fhirDocument.AppendLine("    \"coding\": [");
                fhirDocument.AppendLine("    {");
                fhirDocument.AppendLine("    \"system\": \"http://loinc.org\",");
                fhirDocument.AppendLine("    \"code\": \"51851-4\",");
                fhirDocument.AppendLine("    \"display\": \"Administrative note\"");
                fhirDocument.AppendLine("    }");
                fhirDocument.AppendLine("    ]");
                fhirDocument.AppendLine("  },");
                
                // Add category for high quality
                if (quality.Equals("High", StringComparison.OrdinalIgnoreCase))
                {
                    fhirDocument.AppendLine("  \"category\": [");
                    fhirDocument.AppendLine("    {");
                    fhirDocument.AppendLine("    \"coding\": [");
                    fhirDocument.AppendLine("    {");
                    fhirDocument.AppendLine("    \"system\": \"http://loinc.org\",");
                    fhirDocument.AppendLine("    \"code\": \"47045-0\",");
                    fhirDocument.AppendLine("    \"display\": \"Study Document\"");
                    fhirDocument.AppendLine("    }");
                    fhirDocument.AppendLine("    ]");
                    fhirDocument.AppendLine("    }");
                    fhirDocument.AppendLine("  ],");
                }
                
                fhirDocument.AppendLine("  \"subject\": {");
                fhirDocument.AppendLine("    \"reference\": \"Patient/example\"");
                fhirDocument.AppendLine("  },");
                // "o" gives an ISO 8601 round-trip UTC timestamp ending in Z; creation below calls
                // UtcNow again, so the two values can differ slightly.
                fhirDocument.AppendLine("  \"date\": \"" + DateTime.UtcNow.ToString("o") + "\",");
                
                // Add author for medium and high quality
                if (!quality.Equals("Low", StringComparison.OrdinalIgnoreCase))
                {
                    fhirDocument.AppendLine("  \"author\": [");
                    fhirDocument.AppendLine("    {");
                    fhirDocument.AppendLine("    \"reference\": \"Organization/selmelia\"");
                    fhirDocument.AppendLine("    }");
                    fhirDocument.AppendLine("  ],");
                }
                
                fhirDocument.AppendLine("  \"content\": [");
                fhirDocument.AppendLine("    {");
                fhirDocument.AppendLine("    \"attachment\": {");
                fhirDocument.AppendLine("    \"contentType\": \"text/plain\",");
                // Base64 uses only letters, digits, +, / and = padding, so it goes between JSON
                // quotes without escaping.
                fhirDocument.AppendLine("    \"data\": \"" + base64Content + "\",");
                fhirDocument.AppendLine("    \"title\": \"Converted Document\",");
                
                // Add creation timestamp for high quality
                if (quality.Equals("High", StringComparison.OrdinalIgnoreCase))
                {
                    fhirDocument.AppendLine("    \"creation\": \"" + DateTime.UtcNow.ToString("o") + "\",");
                    // size is the character count of the HTML-encoded string, which equals the
                    // decoded data's byte length only for ASCII-only text.
                    fhirDocument.AppendLine("    \"size\": " + encodedContent.Length.ToString() + ",");
                }
                
                fhirDocument.AppendLine("    }");
                fhirDocument.AppendLine("    }");
                fhirDocument.AppendLine("  ]");
                fhirDocument.AppendLine("}");
                
                return fhirDocument.ToString();
            }
            catch (Exception)
            {
                // Fallback in case of error
                StringBuilder fhirDocument = new StringBuilder();
                fhirDocument.AppendLine("{");
                fhirDocument.AppendLine("  \"resourceType\": \"DocumentReference\",");
                fhirDocument.AppendLine("  \"status\": \"current\",");
                fhirDocument.AppendLine("  \"content\": [");
                fhirDocument.AppendLine("    {");
                fhirDocument.AppendLine("    \"attachment\": {");
                fhirDocument.AppendLine("    \"contentType\": \"text/plain\",");
                fhirDocument.AppendLine("    \"title\": \"Converted Document\",");
                // The fallback keeps only the resource type, status and an attachment, leaving out
                // type, subject and date.
                fhirDocument.AppendLine("    \"data\": \"" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Conversion Error - Original content could not be processed")) + "\"");
                fhirDocument.AppendLine("    }");
                fhirDocument.AppendLine("    }");
                fhirDocument.AppendLine("  ]");
                fhirDocument.AppendLine("}");
                
                return fhirDocument.ToString();
            }
        }
        /// <summary>
        /// Accepts CR, LF or CRLF line ends, trims each line and drops blank ones; the MSH line may
        /// appear anywhere, not only first, and "msh" also matches. Returns false for empty input,
        /// no MSH line of at least four characters, or no line of three or more characters.
        /// </summary>
        private static bool TryParseHl7Message(string content, out Hl7Message message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(content)) return false;
            var lines = content.Replace("\r\n", "\r").Replace("\n", "\r").Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            if (!lines.Any()) return false;
            string mshLine = lines.FirstOrDefault(l => l.StartsWith("MSH", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(mshLine) || mshLine.Length < 4) return false;
            // For "MSH|^~\&|..." this is '|'; this one separator is then used to split every
            // segment.
            char fieldSeparator = mshLine[3];
            var parsed = new Hl7Message { FieldSeparator = fieldSeparator };
            // After SplitHl7Fields the separator is field 0 and the encoding characters field 1,
            // so index n holds MSH-(n+1) and index 11 is MSH-12; with the message ConvertToHL7
            // builds, mshFields[11] is "2.5".
            var mshFields = SplitHl7Fields(mshLine, fieldSeparator);
            if (mshFields.Count > 1)
            {
                // Each encoding character is set only if present, so an encoding field of "^~"
                // sets just the component and repetition separators and leaves the others as
                // Hl7Message starts them.
                string encoding = mshFields[1] ?? string.Empty;
                if (encoding.Length > 0) parsed.ComponentSeparator = encoding[0];
                if (encoding.Length > 1) parsed.RepetitionSeparator = encoding[1];
                if (encoding.Length > 2) parsed.EscapeCharacter = encoding[2];
                if (encoding.Length > 3) parsed.SubcomponentSeparator = encoding[3];
            }
            if (mshFields.Count > 11 && !string.IsNullOrWhiteSpace(mshFields[11])) parsed.Version = mshFields[11];
            // Index counts only kept segments, so it stays consecutive from 0 even when short
            // lines are skipped.
            int index = 0;
            foreach (string line in lines)
            {
                // Lines shorter than three characters cannot hold a segment name and are skipped;
                // the name is upper-cased, so "pid|..." is stored as PID while RawContent keeps
                // the original line.
                if (line.Length < 3) continue;
                var seg = new Hl7Segment(fieldSeparator) { Name = line.Substring(0, Math.Min(3, line.Length)).ToUpperInvariant(), RawContent = line, Index = index++ };
                // For non-MSH segments Fields[0] is field 1, e.g. "PID|1||X" gives "1", "" and
                // "X".
                seg.Fields.AddRange(SplitHl7Fields(line, fieldSeparator));
                parsed.Segments.Add(seg);
            }
            if (!parsed.Segments.Any()) return false;
            message = parsed;
            return true;
        }
        /// <summary>
        /// Splits after the first four characters, the three-letter name and its separator, so
        /// lines of three characters or fewer give an empty list and "PID|" also gives none. Empty
        /// fields between separators are kept as empty strings.
        /// </summary>
        private static List<string> SplitHl7Fields(string segmentLine, char fieldSeparator)
        {
            List<string> parts = new List<string>();
            if (string.IsNullOrWhiteSpace(segmentLine) || segmentLine.Length <= 3) return parts;
            string content = segmentLine.Length > 4 ? segmentLine.Substring(4) : string.Empty;
            if (!string.IsNullOrEmpty(content)) parts.AddRange(content.Split(fieldSeparator));
            // For MSH the separator itself is field 1 by HL7 convention, so inserting it at index
            // 0 keeps MSH indexes aligned with the other segments' numbering.
            if (segmentLine.StartsWith("MSH", StringComparison.OrdinalIgnoreCase)) parts.Insert(0, fieldSeparator.ToString());
            return parts;
        }

        #endregion
    }
}
