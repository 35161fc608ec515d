/*
 * Turns a parsed HL7 message into a JSON or XML tree, and writes ODT packages from Markdown, HTML,
 * plain text, DOCX, RTF or other text that can be extracted. The two HL7 builders walk the
 * message's segments in order and hand custom segments to payload builders. Those builders
 * classify the payload with DetectCustomPayloadKind, embed a parsed copy of it, and record any
 * parse failure in the output instead of throwing. For ODT, HandleOdtOutput checks the paths and
 * dispatches on the extension. Each converter reduces its input to a flat list of OdtElement
 * paragraphs made of styled OdtSpan runs. WriteOdtDocument then zips that list with the manifest,
 * metadata and styles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MarkdigMarkdown = Markdig.Markdown;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Produces a root object holding version and separator properties, plus a "segments" array
        /// that is present even when the message is null, in which case it is empty.
        /// </summary>
        private static JObject BuildHl7JsonDocument(Hl7Message? message)
        {
            // When the message is null, "version" becomes "Unknown" and every separator property
            // becomes a JSON null. The XML builder instead falls back to the usual HL7 delimiters,
            // so the two outputs differ for a null message.
            var root = new JObject
            {
                ["version"] = message?.Version ?? "Unknown",
                ["fieldSeparator"] = message?.FieldSeparator.ToString(),
                ["componentSeparator"] = message?.ComponentSeparator.ToString(),
                ["repetitionSeparator"] = message?.RepetitionSeparator.ToString(),
                ["escapeCharacter"] = message?.EscapeCharacter.ToString(),
                ["subcomponentSeparator"] = message?.SubcomponentSeparator.ToString()
            };

            var segmentsArray = new JArray();
            if (message != null)
            {
                foreach (var segment in message.Segments)
                {
                    var segmentObj = new JObject
                    {
                        ["name"] = segment.Name,
                        ["index"] = segment.Index,
                        ["isCustom"] = segment.IsCustom
                    };

                    // A blank raw line is left out instead of written as an empty string, so a
                    // reader must treat a missing "raw" key as no raw content.
                    if (!string.IsNullOrWhiteSpace(segment.RawContent))
                    {
                        segmentObj["raw"] = segment.RawContent;
                    }

                    if (segment.Fields.Count > 0)
                    {
                        var fieldsObj = new JObject();
                        // Field keys are 1-based, so Fields[0] is written as "field1". A segment
                        // with three fields gets "field1", "field2" and "field3", in list order.
                        for (var i = 0; i < segment.Fields.Count; i++)
                        {
                            fieldsObj[$"field{i + 1}"] = segment.Fields[i];
                        }
                        segmentObj["fields"] = fieldsObj;
                    }

                    // Only custom segments are asked for a payload. When CreateCustomPayloadJToken
                    // returns null, because the payload is blank, the "customPayload" key is
                    // omitted.
                    if (segment.IsCustom)
                    {
                        var jsonPayload = CreateCustomPayloadJToken(segment);
                        if (jsonPayload != null)
                        {
                            segmentObj["customPayload"] = jsonPayload;
                        }
                    }

                    segmentsArray.Add(segmentObj);
                }
            }

            root["segments"] = segmentsArray;

            return root;
        }

        /// <summary>
        /// Builds an "hl7Message" root whose attributes mirror the JSON builder, wrapped in an
        /// XDocument with a UTF-8, standalone declaration. Unlike the JSON form, a null message
        /// yields no "segments" element at all, not an empty one.
        /// </summary>
        private static XDocument BuildHl7XmlDocument(Hl7Message? message)
        {
            var root = new XElement("hl7Message",
                new XAttribute("version", message?.Version ?? "Unknown"),
                new XAttribute("fieldSeparator", message?.FieldSeparator ?? '|'),
                new XAttribute("componentSeparator", message?.ComponentSeparator ?? '^'),
                new XAttribute("repetitionSeparator", message?.RepetitionSeparator ?? '~'),
                new XAttribute("escapeCharacter", message?.EscapeCharacter ?? '\\'),
                new XAttribute("subcomponentSeparator", message?.SubcomponentSeparator ?? '&'));

            if (message != null)
            {
                var segmentsElement = new XElement("segments");
                foreach (var segment in message.Segments)
                {
                    var segmentElement = new XElement("segment",
                        new XAttribute("name", segment.Name),
                        new XAttribute("index", segment.Index));

                    // The "isCustom" attribute is written only when it is true, so its absence
                    // means the segment is not custom.
                    if (segment.IsCustom)
                    {
                        segmentElement.Add(new XAttribute("isCustom", true));
                    }

                    if (!string.IsNullOrWhiteSpace(segment.RawContent))
                    {
                        // The raw segment text is wrapped in CDATA, so HL7 delimiters such as '&'
                        // and '^' stay readable instead of being entity-escaped.
                        segmentElement.Add(new XElement("raw", new XCData(segment.RawContent)));
                    }

                    if (segment.Fields.Count > 0)
                    {
                        var fieldsElement = new XElement("fields");
                        for (var i = 0; i < segment.Fields.Count; i++)
                        {
                            // Positions are 1-based to match the JSON "fieldN" keys. A null field
                            // becomes an empty element, so the positions stay contiguous.
                            fieldsElement.Add(new XElement("field",
                                new XAttribute("position", i + 1),
                                segment.Fields[i] ?? string.Empty));
                        }

                        segmentElement.Add(fieldsElement);
                    }

                    // The payload is appended after "raw" and "fields", so it is always the last
                    // child of a custom segment.
                    if (segment.IsCustom)
                    {
                        var payloadElement = CreateCustomPayloadElement(segment);
                        if (payloadElement != null)
                        {
                            segmentElement.Add(payloadElement);
                        }
                    }

                    segmentsElement.Add(segmentElement);
                }

                root.Add(segmentsElement);
            }

            return new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                root);
        }

        /// <summary>
        /// Returns null for a null segment or a blank payload. Otherwise it returns an object with
        /// the lowercased kind name (such as "json" or "text"), the raw text, the descriptor if
        /// there is one, and, for JSON or XML, either a "parsed" token or a "parseError" message. A
        /// parse failure never escapes this method.
        /// </summary>
        private static JToken? CreateCustomPayloadJToken(Hl7Segment? segment)
        {
            if (segment == null)
            {
                return null;
            }

            // The payload is trimmed here, so "raw" holds the trimmed text. The XML counterpart
            // stores the untrimmed value.
            var payload = segment.GetCustomPayloadValue()?.Trim();

            if (string.IsNullOrWhiteSpace(payload))
            {
                return null;
            }

            // A descriptor that names JSON or XML wins over the shape of the payload; see
            // DetectCustomPayloadKind.
            var kind = DetectCustomPayloadKind(segment.PayloadDescriptor, payload);

            var payloadObject = new JObject
            {
                ["type"] = kind.ToString().ToLowerInvariant(),
                ["raw"] = payload
            };

            if (!string.IsNullOrWhiteSpace(segment.PayloadDescriptor))
            {
                payloadObject["descriptor"] = segment.PayloadDescriptor;
            }

            if (kind == CustomPayloadKind.Json)
            {
                try
                {
                    payloadObject["parsed"] = JToken.Parse(payload);
                }
                catch (Exception ex)
                {
                    payloadObject["parseError"] = ex.Message;
                }
            }
            else if (kind == CustomPayloadKind.Xml)
            {
                try
                {
                    var parsedDocument = XDocument.Parse(payload);
                    // XML is converted to JSON with the root object omitted, so the root element's
                    // name is dropped. For example, "<a><b>1</b></a>" becomes {"b":"1"} under
                    // "parsed".
                    payloadObject["parsed"] = JToken.Parse(JsonConvert.SerializeXNode(parsedDocument, Formatting.None, true));
                }
                catch (Exception ex)
                {
                    payloadObject["parseError"] = ex.Message;
                }
            }

            return payloadObject;
        }

        /// <summary>
        /// The XML twin of CreateCustomPayloadJToken. It returns a "customPayload" element with a
        /// type attribute, an optional descriptor attribute, a CDATA "raw" child, and then a parsed
        /// child or a "parseError" child. The return is null for a null segment or a blank payload.
        /// </summary>
        private static XElement? CreateCustomPayloadElement(Hl7Segment? segment)
        {
            if (segment == null)
            {
                return null;
            }

            var payload = segment.GetCustomPayloadValue();

            if (string.IsNullOrWhiteSpace(payload))
            {
                return null;
            }

            var kind = DetectCustomPayloadKind(segment.PayloadDescriptor, payload);

            var element = new XElement("customPayload",
                new XAttribute("type", kind.ToString().ToLowerInvariant()));

            if (!string.IsNullOrWhiteSpace(segment.PayloadDescriptor))
            {
                element.Add(new XAttribute("descriptor", segment.PayloadDescriptor));
            }

            element.Add(new XElement("raw", new XCData(payload)));

            if (kind == CustomPayloadKind.Json)
            {
                try
                {
                    // Json.NET turns the JSON object into XML under a synthetic "parsedJson" root.
                    // For example, {"a":1} becomes <parsedJson><a>1</a></parsedJson>. Any
                    // conversion failure falls into the catch and is recorded as text.
                    var parsedJson = JsonConvert.DeserializeXNode(payload, "parsedJson");
                    if (parsedJson?.Root != null)
                    {
                        element.Add(parsedJson.Root);
                    }
                }
                catch (Exception ex)
                {
                    element.Add(new XElement("parseError", ex.Message));
                }
            }
            else if (kind == CustomPayloadKind.Xml)
            {
                try
                {
                    var parsedXml = XDocument.Parse(payload);
                    if (parsedXml.Root != null)
                    {
                        // The parsed root already belongs to its own XDocument, so LINQ to XML
                        // adds a copy of it under "parsedXml" rather than moving it.
                        element.Add(new XElement("parsedXml", parsedXml.Root));
                    }
                }
                catch (Exception ex)
                {
                    element.Add(new XElement("parseError", ex.Message));
                }
            }

            return element;
        }

        /// <summary>
        /// Chooses the payload kind in a fixed order. First it looks for "JSON" and then "XML"
        /// anywhere in the descriptor, ignoring case. A blank payload then gives Unknown. Otherwise
        /// the trimmed payload's delimiters decide: {…} or […] gives Json, &lt;…&gt; gives Xml, and
        /// anything else gives Text.
        /// </summary>
        private static CustomPayloadKind DetectCustomPayloadKind(string? descriptor, string? payload)
        {
            if (!string.IsNullOrWhiteSpace(descriptor))
            {
                // JSON is tested first, so a descriptor containing both words, such as
                // "xml-or-json", is classified as Json. A descriptor containing neither word, such
                // as "text", falls through to the content checks.
                if (descriptor.IndexOf("JSON", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return CustomPayloadKind.Json;
                }

                if (descriptor.IndexOf("XML", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return CustomPayloadKind.Xml;
                }
            }

            if (string.IsNullOrWhiteSpace(payload))
            {
                return CustomPayloadKind.Unknown;
            }

            var trimmed = payload.Trim();
            // Only the first and last characters are checked, not well-formedness. "{oops]" is
            // Text, while "{not json}" is Json and later produces a parseError.
            if ((trimmed.StartsWith("{") && trimmed.EndsWith("}")) ||
                (trimmed.StartsWith("[") && trimmed.EndsWith("]")))
            {
                return CustomPayloadKind.Json;
            }

            if (trimmed.StartsWith("<") && trimmed.EndsWith(">"))
            {
                return CustomPayloadKind.Xml;
            }

            return CustomPayloadKind.Text;
        }

        /// <summary>
        /// Maps an exception to a user-facing sentence by testing the exception message in order,
        /// so the first match wins. Every test is case-sensitive except the final "xml" one. For
        /// example, "Access to the path is denied" reaches the permission text, and "font not found
        /// in xml" gets the font text because that check comes before the xml one.
        /// </summary>
        private static string GetFriendlyErrorMessage(Exception ex, string inputExt, string outputExt)
        {
            var baseMessage = $"Failed to convert {inputExt} to {outputExt}.";
            
            // Provide more specific error messages for common issues
            if (ex.Message.Contains("PdfGenerator") || ex.Message.Contains("TheArtOfDev"))
            {
                return baseMessage + " There was an issue with PDF generation. The document may contain unsupported content or the file might be corrupted.";
            }
            else if (ex.Message.Contains("ZipFile") || ex.Message.Contains("archive"))
            {
                return baseMessage + " The document file appears to be corrupted or is not a valid format.";
            }
            else if (ex.Message.Contains("OutOfMemory"))
            {
                return baseMessage + " The document is too large to process. Try splitting it into smaller parts or reducing the quality settings.";
            }
            else if (ex.Message.Contains("UnauthorizedAccess") || ex.Message.Contains("Access"))
            {
                return baseMessage + " Cannot access the file. Please ensure you have permission to read the source file and write to the destination folder.";
            }
            else if (ex.Message.Contains("Font") || ex.Message.Contains("font"))
            {
                return baseMessage + " There was an issue with fonts in the document. Try changing the font handling settings.";
            }
            else if (ex.Message.Contains("xml", StringComparison.OrdinalIgnoreCase))
            {
                return baseMessage + " The document structure is invalid or corrupted.";
            }
            else
            {
                // When no pattern matches, the raw exception message is appended after the base
                // sentence.
                return baseMessage + " " + ex.Message;
            }
        }

        /// <summary>
        /// Writes an ODT file at outputPath and reports success as a bool. A missing input file or
        /// a blank output path throws. Every other failure during conversion is caught and returns
        /// false. inputExt is compared with exact string equality, so the caller must pass it
        /// lowercased with its leading dot.
        /// </summary>
        private static bool HandleOdtOutput(
            string inputPath,
            string inputExt,
            string outputPath,
            string tempFolder,
            string quality,
            ConversionOptions.LayoutPreservation layoutOption,
            string fonts,
            bool preserveHyperlinks,
            bool optimizeImages)
        {
            // Validate input
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                throw new FileNotFoundException($"Input file not found: {inputPath}");
            }

            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("Output path cannot be null or empty");
            }

            // Ensure output directory exists
            try
            {
                // A failure here is ignored on purpose. If the directory really cannot be created,
                // the later write fails inside the converter and the method returns false instead
                // of throwing.
                var outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }
            }
            catch (Exception)
            {
                // If we can't create the directory, try to continue anyway
            }

            try
            {
                // If output is ODT and input is already ODT, just copy
                if (inputExt == ".odt")
                {
                    // The copy overwrites any existing output file.
                    File.Copy(inputPath, outputPath, true);
                    return true;
                }

                // Handle Markdown input
                if (IsMarkdownExtension(inputExt))
                {
                    return ConvertMarkdownToOdt(inputPath, outputPath);
                }

                // Handle HTML input
                if (inputExt == ".html" || inputExt == ".htm" || inputExt == ".xhtml" || inputExt == ".mhtml")
                {
                    return ConvertHtmlToOdt(inputPath, outputPath);
                }

                // Handle plain text input
                if (inputExt == ".txt" || PlainTextExtensions.Contains(inputExt))
                {
                    return ConvertPlainTextToOdt(inputPath, outputPath);
                }

                // Handle DOCX input
                if (inputExt == ".docx")
                {
                    return ConvertDocxToOdt(inputPath, outputPath);
                }

                // Handle RTF input
                if (inputExt == ".rtf")
                {
                    return ConvertRtfToOdt(inputPath, outputPath, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
                }

                // For other formats, try to extract text first, then create ODT
                var extractedText = TryExtractPlainText(inputPath, inputExt, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
                if (!string.IsNullOrEmpty(extractedText))
                {
                    return CreateOdtFromText(outputPath, extractedText, Path.GetFileNameWithoutExtension(inputPath));
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Markdown is rendered to HTML with the shared Markdig pipeline and then goes through the
        /// same HTML-to-ODT path as .html input. Headings and emphasis therefore survive as
        /// OdtElement headings and spans.
        /// </summary>
        private static bool ConvertMarkdownToOdt(string inputPath, string outputPath)
        {
            try
            {
                var markdown = File.ReadAllText(inputPath, System.Text.Encoding.UTF8);
                var html = MarkdigMarkdown.ToHtml(markdown, MarkdownPipeline);
                return CreateOdtFromHtml(outputPath, html, Path.GetFileNameWithoutExtension(inputPath));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool ConvertHtmlToOdt(string inputPath, string outputPath)
        {
            try
            {
                // The file is read as UTF-8 whatever its declared charset. This includes .mhtml,
                // which is passed to the HTML parser as ordinary text.
                var html = File.ReadAllText(inputPath, System.Text.Encoding.UTF8);
                return CreateOdtFromHtml(outputPath, html, Path.GetFileNameWithoutExtension(inputPath));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool ConvertPlainTextToOdt(string inputPath, string outputPath)
        {
            try
            {
                // Paragraph grouping is left to CreateOdtFromText, so a single line break inside a
                // paragraph becomes a space.
                var text = File.ReadAllText(inputPath, System.Text.Encoding.UTF8);
                return CreateOdtFromText(outputPath, text, Path.GetFileNameWithoutExtension(inputPath));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies only the paragraphs that are direct children of the DOCX body into ODT
        /// paragraphs, keeping heading levels and run-level bold, italic and underline. Tables and
        /// other non-paragraph body children are not copied. An empty or missing body still
        /// produces a valid, empty ODT.
        /// </summary>
        private static bool ConvertDocxToOdt(string inputPath, string outputPath)
        {
            try
            {
                var elements = new List<OdtElement>();
                // The package is opened read-only and disposed before WriteOdtDocument runs, so
                // the source file is released before the output is written.
                using (var doc = WordprocessingDocument.Open(inputPath, false))
                {
                    var body = doc.MainDocumentPart?.Document?.Body;
                    if (body != null)
                    {
                        foreach (var element in body.Elements())
                        {
                            if (element is Paragraph paragraph)
                            {
                                var odtElement = new OdtElement { Type = OdtElementType.Paragraph };
                                
                                // Detect heading levels
                                var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                                // Heading levels come from the style id. "Heading2" yields level
                                // 2, while "Heading" alone or "HeadingTitle" fails TryParse and
                                // stays a plain paragraph.
                                if (!string.IsNullOrEmpty(styleId) && styleId.StartsWith("Heading"))
                                {
                                    if (int.TryParse(styleId.Replace("Heading", ""), out var level))
                                    {
                                        odtElement.HeadingLevel = level;
                                    }
                                }

                                // Runs nested inside other paragraph children, such as
                                // hyperlinks, fields and insertions, are read too; deleted runs
                                // and runs of paragraphs nested in text boxes are not.
                                foreach (var run in ParagraphRuns(paragraph))
                                {
                                    var span = new OdtSpan { Text = run.InnerText };
                                    if (run.RunProperties != null)
                                    {
                                        // A flag is set whenever the matching element is present
                                        // in the run properties; the element's value attribute is
                                        // not read.
                                        span.Bold = run.RunProperties.Bold != null;
                                        span.Italic = run.RunProperties.Italic != null;
                                        span.Underline = run.RunProperties.Underline != null;
                                    }
                                    odtElement.Spans.Add(span);
                                }
                                elements.Add(odtElement);
                            }
                        }
                    }
                }
                return WriteOdtDocument(outputPath, elements, Path.GetFileNameWithoutExtension(inputPath));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool ConvertRtfToOdt(
            string inputPath,
            string outputPath,
            string tempFolder,
            string quality,
            ConversionOptions.LayoutPreservation layoutOption,
            string fonts,
            bool preserveHyperlinks,
            bool optimizeImages)
        {
            try
            {
                // RTF is reduced to plain text through the same extractor used for unknown
                // formats, so RTF styling is not carried into the ODT.
                var text = TryExtractPlainText(inputPath, ".rtf", tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages);
                if (!string.IsNullOrEmpty(text))
                {
                    return CreateOdtFromText(outputPath, text, Path.GetFileNameWithoutExtension(inputPath));
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds paragraphs from text. Consecutive non-blank lines are joined with single spaces,
        /// and each blank or whitespace-only line closes the current paragraph and adds one empty
        /// spacer paragraph. For example, "a\nb\n\nc" yields "a b", an empty paragraph, and then
        /// "c". A trailing newline yields a final empty paragraph.
        /// </summary>
        private static bool CreateOdtFromText(string outputPath, string text, string title)
        {
            var elements = new List<OdtElement>();
            // "\r\n" is listed first, so a Windows line ending counts as one break rather than a
            // CR followed by a blank line.
            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            
            // Group lines into paragraphs (split on empty lines)
            var currentParagraph = new System.Text.StringBuilder();
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    if (currentParagraph.Length > 0)
                    {
                        var element = new OdtElement { Type = OdtElementType.Paragraph };
                        element.Spans.Add(new OdtSpan { Text = currentParagraph.ToString() });
                        elements.Add(element);
                        currentParagraph.Clear();
                    }
                    // Add empty paragraph for spacing
                    elements.Add(new OdtElement { Type = OdtElementType.Paragraph });
                }
                else
                {
                    if (currentParagraph.Length > 0)
                    {
                        currentParagraph.Append(" ");
                    }
                    currentParagraph.Append(line);
                }
            }
            
            // Add remaining paragraph
            if (currentParagraph.Length > 0)
            {
                var element = new OdtElement { Type = OdtElementType.Paragraph };
                element.Spans.Add(new OdtSpan { Text = currentParagraph.ToString() });
                elements.Add(element);
            }
            
            return WriteOdtDocument(outputPath, elements, title);
        }

        /// <summary>
        /// Parses the HTML and walks from &lt;body&gt;, or from the document node when there is no
        /// body. WriteOdtDocument catches its own failures and returns false, so the regex fallback
        /// below runs only when parsing or walking throws, not when the write fails.
        /// </summary>
        private static bool CreateOdtFromHtml(string outputPath, string html, string title)
        {
            var elements = new List<OdtElement>();
            
            try
            {
                var doc = new HtmlDocument();
                doc.LoadHtml(html);
                ProcessHtmlNodeForOdt(doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode, elements);
                return WriteOdtDocument(outputPath, elements, title);
            }
            catch (Exception)
            {
                // Fallback: extract text and create simple ODT
                var text = Regex.Replace(html, @"<[^>]+>", " ");
                // Tags were replaced with spaces so neighbouring words don't merge. Decoding
                // happens afterwards, so an encoded "&lt;b&gt;" survives as literal text instead
                // of being stripped as a tag.
                text = System.Net.WebUtility.HtmlDecode(text);
                return CreateOdtFromText(outputPath, text, title);
            }
        }

        /// <summary>
        /// Maps block-level HTML to ODT elements in document order. Text sitting directly inside a
        /// container is skipped. Elements that are not recognized are recursed into, so a &lt;p&gt;
        /// nested in a &lt;section&gt; is still found. Inline runs are gathered with
        /// ExtractTextFromHtmlForOdt.
        /// </summary>
        private static void ProcessHtmlNodeForOdt(HtmlNode node, List<OdtElement> elements)
        {
            foreach (var child in node.ChildNodes)
            {
                var tagName = child.Name.ToLowerInvariant();
                
                switch (tagName)
                {
                    case "#text":
                        // Text sitting directly in a container, such as a table cell or a bare
                        // <span>, is skipped; only text inside a recognized block reaches the
                        // output.
                        continue;
                        
                    case "h1":
                    case "h2":
                    case "h3":
                    case "h4":
                    case "h5":
                    case "h6":
                        var headingElement = new OdtElement
                        {
                            Type = OdtElementType.Paragraph,
                            HeadingLevel = int.Parse(tagName.Substring(1))
                        };
                        ExtractTextFromHtmlForOdt(child, headingElement);
                        elements.Add(headingElement);
                        break;
                    
                    case "p":
                    case "div":
                        var paraElement = new OdtElement { Type = OdtElementType.Paragraph };
                        ExtractTextFromHtmlForOdt(child, paraElement);
                        // Paragraphs and divs with no visible text are dropped, while headings are
                        // kept even when empty. A div inside a p or div is flattened into the
                        // outer paragraph, because inline extraction recurses through it.
                        if (paraElement.Spans.Any(s => !string.IsNullOrWhiteSpace(s.Text)))
                        {
                            elements.Add(paraElement);
                        }
                        break;
                    
                    case "ul":
                    case "ol":
                        var index = 0;
                        // ".//li" matches items at any depth. Nested items join the outer list's
                        // numbering and take the prefix of the outer tag; an item's own text leaves
                        // out its nested lists, which come as items of their own.
                        foreach (var li in child.SelectNodes(".//li") ?? Enumerable.Empty<HtmlNode>())
                        {
                            index++;
                            var listItem = new OdtElement { Type = OdtElementType.ListItem };
                            // Numbering counts from 1 within each outer list, for example "1. ",
                            // "2. ", "3. ". The loop does not recurse into the list afterwards,
                            // which keeps nested items from being emitted a second time.
                            var prefix = tagName == "ol" ? $"{index}. " : "- ";
                            listItem.Spans.Add(new OdtSpan { Text = prefix });
                            ExtractTextFromHtmlForOdt(WithoutNestedLists(li), listItem);
                            elements.Add(listItem);
                        }
                        break;
                    
                    case "pre":
                    case "code":
                        // The whole subtree's text becomes a single unstyled preformatted span. A
                        // <code> inside a <pre> is therefore covered here, and inline <code>
                        // inside a paragraph never reaches this case.
                        var codeElement = new OdtElement { Type = OdtElementType.Preformatted };
                        codeElement.Spans.Add(new OdtSpan { Text = System.Net.WebUtility.HtmlDecode(child.InnerText) });
                        elements.Add(codeElement);
                        break;
                    
                    default:
                        ProcessHtmlNodeForOdt(child, elements);
                        break;
                }
            }
        }

        /// <summary>
        /// Flattens a node's subtree into spans on a single element. Text nodes are kept even when
        /// they are only whitespace, so the caller's blank-paragraph check tests
        /// IsNullOrWhiteSpace. Tags not listed, such as &lt;a&gt; or &lt;span&gt;, contribute their
        /// text with no styling.
        /// </summary>
        private static void ExtractTextFromHtmlForOdt(HtmlNode node, OdtElement element)
        {
            foreach (var child in node.ChildNodes)
            {
                var tagName = child.Name.ToLowerInvariant();
                
                switch (tagName)
                {
                    case "#text":
                        var text = System.Net.WebUtility.HtmlDecode(child.InnerText);
                        if (!string.IsNullOrEmpty(text))
                        {
                            element.Spans.Add(new OdtSpan { Text = text });
                        }
                        break;
                    
                    case "strong":
                    case "b":
                        // The element's full inner text becomes one span with a single flag set.
                        // "<b><i>x</i></b>" therefore comes out bold but not italic, because the
                        // nested tag is never visited.
                        element.Spans.Add(new OdtSpan { Text = System.Net.WebUtility.HtmlDecode(child.InnerText), Bold = true });
                        break;
                    
                    case "em":
                    case "i":
                        element.Spans.Add(new OdtSpan { Text = System.Net.WebUtility.HtmlDecode(child.InnerText), Italic = true });
                        break;
                    
                    case "u":
                        element.Spans.Add(new OdtSpan { Text = System.Net.WebUtility.HtmlDecode(child.InnerText), Underline = true });
                        break;
                    
                    default:
                        ExtractTextFromHtmlForOdt(child, element);
                        break;
                }
            }
        }

        /// <summary>
        /// Packages the elements as an ODT ZIP and returns true only when a non-empty file exists
        /// afterwards. Any exception, including one from the content or style builders, returns
        /// false. Because the file is deleted first, a failure can leave no output or only a
        /// partial archive.
        /// </summary>
        private static bool WriteOdtDocument(string outputPath, List<OdtElement> elements, string title)
        {
            try
            {
                // Create ODT as ZIP file
                if (File.Exists(outputPath))
                {
                    // ZipArchiveMode.Create opens the file as a new file and fails if it already
                    // exists, so the old output must be removed first.
                    File.Delete(outputPath);
                }

                using (var zip = ZipFile.Open(outputPath, ZipArchiveMode.Create))
                {
                    // Add mimetype (must be first and uncompressed)
                    var mimetypeEntry = zip.CreateEntry("mimetype", CompressionLevel.NoCompression);
                    // StreamWriter encodes as UTF-8 without a byte-order mark, so the mimetype
                    // entry holds exactly the ASCII media type that ODF readers compare against.
                    // Each writer is disposed before the next entry is created, because a
                    // Create-mode archive allows only one open entry at a time.
                    using (var stream = new StreamWriter(mimetypeEntry.Open()))
                    {
                        stream.Write("application/vnd.oasis.opendocument.text");
                    }

                    // Add manifest
                    var manifestEntry = zip.CreateEntry("META-INF/manifest.xml");
                    using (var stream = new StreamWriter(manifestEntry.Open()))
                    {
                        stream.Write(GetOdtManifest());
                    }

                    // Add meta.xml
                    var metaEntry = zip.CreateEntry("meta.xml");
                    using (var stream = new StreamWriter(metaEntry.Open()))
                    {
                        stream.Write(GetOdtMeta(title));
                    }

                    // Add styles.xml
                    var stylesEntry = zip.CreateEntry("styles.xml");
                    using (var stream = new StreamWriter(stylesEntry.Open()))
                    {
                        stream.Write(GetOdtStyles());
                    }

                    // Add content.xml
                    var contentEntry = zip.CreateEntry("content.xml");
                    using (var stream = new StreamWriter(contentEntry.Open()))
                    {
                        stream.Write(GetOdtContent(elements));
                    }
                }

                // A zero-length file counts as failure even though no exception was thrown.
                return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Lists the package root and the three XML parts as ODF 1.2 entries. The mimetype and the
        /// manifest itself are not listed, and any new part added to the ZIP must also be added
        /// here.
        /// </summary>
        private static string GetOdtManifest()
        {
            return @"<?xml version=""1.0"" encoding=""UTF-8""?>
<manifest:manifest xmlns:manifest=""urn:oasis:names:tc:opendocument:xmlns:manifest:1.0"" manifest:version=""1.2"">
    <manifest:file-entry manifest:full-path=""/"" manifest:media-type=""application/vnd.oasis.opendocument.text""/>
    <manifest:file-entry manifest:full-path=""content.xml"" manifest:media-type=""text/xml""/>
    <manifest:file-entry manifest:full-path=""styles.xml"" manifest:media-type=""text/xml""/>
    <manifest:file-entry manifest:full-path=""meta.xml"" manifest:media-type=""text/xml""/>
</manifest:manifest>";
        }

        /// <summary>
        /// The title is XML-escaped before it goes into dc:title. The creation date is the current
        /// UTC time written without a zone suffix, and the creator and generator strings are fixed.
        /// </summary>
        private static string GetOdtMeta(string title)
        {
            return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<office:document-meta xmlns:office=""urn:oasis:names:tc:opendocument:xmlns:office:1.0""
    xmlns:dc=""http://purl.org/dc/elements/1.1/""
    xmlns:meta=""urn:oasis:names:tc:opendocument:xmlns:meta:1.0""
    office:version=""1.2"">
    <office:meta>
        <dc:title>{EscapeXml(title)}</dc:title>
        <dc:creator>Selmelia</dc:creator>
        <meta:creation-date>{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss}</meta:creation-date>
        <meta:generator>Selmelia Document Converter</meta:generator>
    </office:meta>
</office:document-meta>";
        }
    }
}
