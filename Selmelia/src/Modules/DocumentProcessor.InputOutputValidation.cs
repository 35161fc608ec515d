/*
 * Helpers for the DocumentProcessor partial class that check conversion inputs and outputs and
 * build or recover document content. ValidateInputFile rejects a blank path or a missing file, and
 * a PDF whose leading bytes do not match the PDF header. ValidateOutputFile runs generic checks
 * first: the file must exist, must not be empty, and must not be a small plain-text error page. It
 * then chooses a format validator by extension, which opens the package and, when the input file
 * was non-empty, requires visible text, tables, images or cells. Other helpers write a bordered
 * Word table, pick an image part type, run OCR with saved settings, and try OOXML part recovery
 * before falling back to general recovery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Selmelia.Utilities;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using P = DocumentFormat.OpenXml.Presentation;
using PdfDocument = UglyToad.PdfPig.PdfDocument;
using Picture = DocumentFormat.OpenXml.Presentation.Picture;
using Spreadsheet = DocumentFormat.OpenXml.Spreadsheet;

namespace Selmelia.Modules
{

    public static partial class DocumentProcessor
    {
        
        /// <summary>
        /// Builds one Word table from the rows, with single borders of size 4 on the outer edges
        /// and on the inside lines. A null table, null Rows or zero rows appends nothing to the
        /// body. Each row gets as many cells as its list has strings, so rows of different lengths
        /// stay uneven.
        /// </summary>
        private static void AppendSimpleTableToDocx(Body body, DocumentProcessor.PdfSimpleTable table)
		{
			if (((table != null) ? table.Rows : null) == null || table.Rows.Count == 0)
			{
				return;
			}
			Table wordTable = new Table(new OpenXmlElement[]
			{
				new TableProperties(new OpenXmlElement[]
				{
					new TableBorders(new OpenXmlElement[]
					{
						new TopBorder
						{
							Val = BorderValues.Single,
							Size = 4U
						},
						new BottomBorder
						{
							Val = BorderValues.Single,
							Size = 4U
						},
						new LeftBorder
						{
							Val = BorderValues.Single,
							Size = 4U
						},
						new RightBorder
						{
							Val = BorderValues.Single,
							Size = 4U
						},
						new InsideHorizontalBorder
						{
							Val = BorderValues.Single,
							Size = 4U
						},
						new InsideVerticalBorder
						{
							Val = BorderValues.Single,
							Size = 4U
						}
					})
				})
			});
			// Only the first row of the table is bolded as a header. The flag is cleared after
			// each row is appended.
			bool isHeader = true;
			foreach (List<string> rowCells in table.Rows)
			{
				TableRow row = new TableRow();
				foreach (string cellText in rowCells)
				{
					TableCell tableCell = new TableCell();
					Paragraph paragraph = new Paragraph();
					Run run = new Run();
					if (isHeader)
					{
						run.Append(new OpenXmlElement[]
						{
							new RunProperties(new OpenXmlElement[]
							{
								new Bold()
							})
						});
					}
					// A null cell becomes an empty text element. Preserve keeps leading and
					// trailing spaces that Word would otherwise collapse.
					run.Append(new OpenXmlElement[]
					{
						new Text(cellText ?? string.Empty)
						{
							Space = SpaceProcessingModeValues.Preserve
						}
					});
					paragraph.Append(new OpenXmlElement[]
					{
						run
					});
					tableCell.Append(new OpenXmlElement[]
					{
						paragraph
					});
					row.Append(new OpenXmlElement[]
					{
						tableCell
					});
				}
                wordTable.Append(new OpenXmlElement[]
				{
					row
				});
				isHeader = false;
			}
			body.Append(new OpenXmlElement[]
			{
				wordTable
			});
			// An empty paragraph after the table keeps whatever is appended next from sitting
			// directly against the table.
			body.Append(new OpenXmlElement[]
			{
				new Paragraph()
			});
		}

		/// <summary>
		/// Settings are loaded fresh on every call. The language group falls back to "English" when
		/// no name is saved.
		/// </summary>
		private static string? TryAutoOcrPdfText(string inputPath)
		{
			try
			{
				SettingsData settingsData = UserSettings.LoadSettings();
				OcrLanguageGroup languageGroup = OcrModelManager.GetLanguageGroupFromName(settingsData.ConversionOCRLanguageGroup ?? "English");
				bool useOrientationClassification = settingsData.ConversionOCROrientationCorrection;
				bool useDocumentUnwarping = settingsData.ConversionOCRDocumentUnwarping;
				Task<ValueTuple<bool, string, string?>> task = PaddleOCRUtility.ExtractTextAsync(inputPath, languageGroup, useOrientationClassification, useDocumentUnwarping);
				// Blocks the caller until the OCR task finishes. A failure raised through Wait
				// lands in the catch below and yields null.
				task.Wait();
				ValueTuple<bool, string, string?> valueTuple = task.Result;
				bool success = valueTuple.Item1;
				string? extractedText = valueTuple.Item3;
				// Only the third tuple item is used as the result, and only when OCR reports
				// success and returned non-blank text. The second item is ignored.
				if (success && !string.IsNullOrWhiteSpace(extractedText))
				{
					return extractedText;
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// The format is compared in lower case and without a leading dot, so "JPG" and "jpeg" both
		/// map to Jpeg, and "tif" and "tiff" both map to Tiff. Any unrecognised format falls back
		/// to a PNG part.
		/// </summary>
		private static ImagePart AddImagePartByFormat(MainDocumentPart mainPart, string format)
		{
			switch (format.ToLower())
			{
			case "png":
				return mainPart.AddImagePart(ImagePartType.Png, null);
			case "jpg":
			case "jpeg":
				return mainPart.AddImagePart(ImagePartType.Jpeg, null);
			case "gif":
				return mainPart.AddImagePart(ImagePartType.Gif, null);
			case "bmp":
				return mainPart.AddImagePart(ImagePartType.Bmp, null);
			case "tif":
			case "tiff":
				return mainPart.AddImagePart(ImagePartType.Tiff, null);
			default:
				return mainPart.AddImagePart(ImagePartType.Png, null);
			}
		}

		/// <summary>
		/// A blank path throws ArgumentException and a missing file throws FileNotFoundException. A
		/// zero-length file returns without error, so empty inputs are passed on rather than
		/// rejected here.
		/// </summary>
		private static void ValidateInputFile(string inputPath, string? inputExt)
		{
			if (string.IsNullOrWhiteSpace(inputPath))
			{
				throw new ArgumentException("Input file path is null or empty");
			}
			if (!File.Exists(inputPath))
			{
				throw new FileNotFoundException("Input file not found: " + inputPath);
			}
			FileInfo fileInfo;
			try
			{
				fileInfo = new FileInfo(inputPath);
			}
			catch (Exception innerException)
			{
				throw new IOException("Cannot access input file: " + inputPath, innerException);
			}
			if (fileInfo.Length == 0L)
			{
				return;
			}
			if (string.IsNullOrWhiteSpace(inputExt))
			{
				// The extension is derived from the path and lower-cased only when none was passed
				// in. A supplied extension is compared exactly as given.
				inputExt = (Path.GetExtension(inputPath) != null) ? Path.GetExtension(inputPath).ToLower() : "";
			}
			// For PDFs the first four bytes are compared with fixed header values. A file shorter
			// than four bytes, or any mismatch, throws InvalidDataException, which is rethrown.
			// Any other failure, such as an IO error while opening, is swallowed and the input is
			// accepted.
			if (inputExt == ".pdf")
			{
				try
				{
					byte[] header = new byte[4];
					using (FileStream fileStream = File.OpenRead(inputPath))
					{
						if (fileStream.Read(header, 0, 4) < 4)
						{
							throw new InvalidDataException("File is too small to be a valid PDF");
						}
					}
					if (header[0] != 37 || header[1] != 80 || header[2] != 68 || header[3] != 70)
					{
						throw new InvalidDataException("File does not appear to be a valid PDF (invalid header)");
					}
					return;
				}
				catch (InvalidDataException)
				{
					throw;
				}
				catch (Exception)
				{
					return;
				}
			}
			if (inputExt == ".xlsx" || inputExt == ".docx" || inputExt == ".pptx" || inputExt == ".odt" || inputExt == ".ods" || inputExt == ".odp")
			{
				try
				{
					byte[] header = new byte[2];
					using (FileStream fileStream = File.OpenRead(inputPath))
					{
						if (fileStream.Read(header, 0, 2) < 2)
						{
							return;
						}
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// The switch is case-sensitive, so the extension must already be lower case to count as an
		/// OOXML type.
		/// </summary>
		private static string? TryExtractCorruptedDocumentText(string inputPath, string? inputExt)
		{
			try
			{
                bool inputLooksLikeOoxmlDocument;
                switch (inputExt)
                {
                    case ".docx":
                    case ".docm":
                    case ".dotx":
                    case ".dotm":
                    case ".xlsx":
                    case ".xlsm":
                    case ".xltx":
                    case ".xltm":
                    case ".pptx":
                    case ".pptm":
                    case ".potx":
                    case ".potm":
                    case ".ppsx":
                    case ".ppsm":
                        inputLooksLikeOoxmlDocument = true;
                        break;
                    default:
                        inputLooksLikeOoxmlDocument = false;
                        break;
                }
                string text;
                string recoveredParts;
                // For OOXML-family files, part-level recovery is tried first and its text is
                // returned only if it is not blank. The list of recovered parts is not used.
                if (inputLooksLikeOoxmlDocument && FileRepairProcessor.TryExtractRecoveredOoxmlPlainText(inputPath, inputExt, out text, out recoveredParts) && !string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
            catch (Exception)
            {
            }
            // This is reached when the extension is not OOXML, part recovery failed or gave blank
            // text, or it threw. Exceptions from this last call are not caught here.
            return AttemptCorruptedFileRecovery(inputPath, inputExt);
        }

		/// <summary>
		/// Checks run in a fixed order: path, existence, non-zero length, error-page detection,
		/// then the format validator. Without an inputPath, inputHadContent is false, so the
		/// validators only check structure and skip content.
		/// </summary>
		private static void ValidateOutputFile(string outputPath, string outputExt, string? inputPath = null)
		{
			if (string.IsNullOrWhiteSpace(outputPath))
			{
				throw new ArgumentException("Output path is null or empty");
			}
			if (!File.Exists(outputPath))
			{
				throw new IOException("Output file was not created: " + outputPath);
			}
			FileInfo fileInfo;
			try
			{
				fileInfo = new FileInfo(outputPath);
			}
			catch (Exception innerException)
			{
				throw new IOException("Cannot access output file: " + outputPath, innerException);
			}
			if (fileInfo.Length == 0L)
			{
				throw new InvalidDataException("Output file is empty. The conversion may have failed silently.");
			}
			// The error-page test only rejects output when the extension is a binary document
			// type. An .html output that contains "<html" therefore passes.
			if (DocumentProcessor.LooksLikePlainTextErrorPayload(outputPath, fileInfo.Length) && DocumentProcessor.IsBinaryDocumentOutput(outputExt))
			{
				throw new InvalidDataException("Output file contains a plain-text error page/message instead of the requested document format.");
			}
			bool inputHadContent = DocumentProcessor.InputHadSubstantiveContent(inputPath);
			if (!string.IsNullOrWhiteSpace(outputExt))
			{
				try
				{
					// Lower-casing first lets ".DOCX" reach the Word validator. Extensions that
					// appear in no branch, such as ".xlsm", get only the generic checks above.
					outputExt = outputExt.ToLowerInvariant();
					if (!(outputExt == ".pdf"))
					{
						if (outputExt == ".docx" || outputExt == ".docm" || outputExt == ".dotx")
						{
							DocumentProcessor.ValidateWordprocessingOutput(outputPath, inputHadContent);
						}
						else if (outputExt == ".xlsx" || outputExt == ".xltx")
						{
							DocumentProcessor.ValidateSpreadsheetOutput(outputPath, inputHadContent);
						}
						else if (outputExt == ".pptx" || outputExt == ".ppsx" || outputExt == ".potx")
						{
							DocumentProcessor.ValidatePresentationOutput(outputPath, inputHadContent);
						}
						else
						{
							if (!(outputExt == ".odt" || outputExt == ".ods" || outputExt == ".odp" || outputExt == ".ott" || outputExt == ".ots" || outputExt == ".otp"))
							{
								if (outputExt == ".doc" || outputExt == ".xls" || outputExt == ".ppt" || outputExt == ".pps")
								{
									DocumentProcessor.ValidateOleCompoundOutput(outputPath, outputExt);
								}
								else if (DocumentProcessor.IsTextLikeDocumentOutput(outputExt) && inputHadContent)
								{
									DocumentProcessor.ValidateTextLikeOutput(outputPath);
								}
							}
							else
							{
								DocumentProcessor.ValidateOpenDocumentOutput(outputPath);
							}
						}
					}
					else
					{
						DocumentProcessor.ValidatePdfOutput(outputPath, inputHadContent);
					}
				}
				catch (Exception)
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Returns false for a blank path, a missing file or a zero-length file. If reading the
		/// file info throws, it returns true, which leads to the stricter content checks.
		/// </summary>
		private static bool InputHadSubstantiveContent(string? inputPath)
		{
			try
			{
				return !string.IsNullOrWhiteSpace(inputPath) && File.Exists(inputPath) && new FileInfo(inputPath).Length > 0L;
			}
			catch
			{
				return true;
			}
		}

		/// <summary>
		/// Matching is done on the lower-cased extension, and a null extension yields false. This
		/// list decides whether a small plain-text payload counts as an error page.
		/// </summary>
		private static bool IsBinaryDocumentOutput(string? outputExt)
		{
			string lowerExt = (outputExt != null) ? outputExt.ToLowerInvariant() : null;
			bool result;
            switch (lowerExt)
            {
                case ".docx":
                case ".docm":
                case ".dotx":
                case ".xlsx":
                case ".xltx":
                case ".pptx":
                case ".ppsx":
                case ".potx":
                case ".odt":
                case ".ods":
                case ".odp":
                case ".ott":
                case ".ots":
                case ".otp":
                case ".doc":
                case ".xls":
                case ".ppt":
                case ".pps":
                case ".pdf":
                    result = true;
                    break;
                default:
                    result = false;
                    break;
            }
			return result;
		}

		/// <summary>
		/// Only these extensions reach ValidateTextLikeOutput. Any other extension without a
		/// dedicated branch skips format validation entirely.
		/// </summary>
		private static bool IsTextLikeDocumentOutput(string? outputExt)
		{
			string lowerExt = (outputExt != null) ? outputExt.ToLowerInvariant() : null;
			bool result;
			switch (lowerExt)
			{
			case ".txt":
			case ".csv":
			case ".tsv":
			case ".xml":
			case ".yml":
			case ".kml":
			case ".htm":
			case ".rtf":
			case ".cda":
			case ".hl7":
			case ".text":
			case ".json":
			case ".yaml":
			case ".html":
			case ".fhir":
			case ".xhtml":
			case ".md":
			case ".markdown":
			case ".geojson":
				result = true;
				break;
			default:
				result = false;
				break;
			}
			return result;
		}

		private static bool LooksLikePlainTextErrorPayload(string path, long length)
		{
			// Only files of 1 to 4096 bytes are inspected, so larger files are never treated as
			// error pages.
			if (length <= 0L || length > 4096L)
			{
				return false;
			}
			try
			{
				byte[] bytes = File.ReadAllBytes(path);
				if (bytes.Length == 0)
				{
					return false;
				}
				// At least 90% of the bytes must be tab, line feed, carriage return or printable
				// ASCII. For example, a 200-byte file needs 180 such bytes, and with 179 it is
				// treated as binary.
				if (bytes.Count(delegate(byte b)
				{
					return b == 9 || b == 10 || b == 13 || (b >= 32 && b <= 126);
				}) < bytes.Length * 0.9)
				{
					return false;
				}
				string text = Encoding.UTF8.GetString(bytes).Trim();
				// After trimming, the text must equal "not found" or "404", or contain one of the
				// listed phrases or HTML openings, ignoring case. Any read error also returns
				// false.
				return text.Length != 0 && (string.Equals(text, "not found", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "404", StringComparison.OrdinalIgnoreCase) || text.IndexOf("404 not found", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("access denied", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("<!doctype html", StringComparison.OrdinalIgnoreCase) >= 0);
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// The header bytes are checked before the document is parsed, so a non-PDF file fails with
		/// a clear message. Parsing exceptions from PdfDocument.Open propagate to the caller.
		/// </summary>
		private static void ValidatePdfOutput(string outputPath, bool inputHadContent)
		{
            byte[] header = new byte[4];
            using (FileStream fileStream = File.OpenRead(outputPath))
            {
                if (fileStream.Read(header, 0, 4) < 4 || header[0] != 37 || header[1] != 80 || header[2] != 68 || header[3] != 70)
                {
                    throw new InvalidDataException("Output PDF has an invalid header.");
                }
            }
            using (PdfDocument pdfDocument = PdfDocument.Open(outputPath, null))
            {
                if (pdfDocument.NumberOfPages <= 0)
                {
                    throw new InvalidDataException("Output PDF contains no pages.");
                }
                // Any stops at the first page with non-blank text or at least one image. A scanned
                // page that contains only an image still passes.
                if (inputHadContent && !pdfDocument.GetPages().Any((page) => !string.IsNullOrWhiteSpace(page.Text) || page.GetImages().Any()))
                {
                    throw new InvalidDataException("Output PDF contains pages but no readable text or images.");
                }
            }
		}

		/// <summary>
		/// A missing main part, document or body always fails, even when the input was empty.
		/// </summary>
		private static void ValidateWordprocessingOutput(string outputPath, bool inputHadContent)
		{
            using (WordprocessingDocument doc = WordprocessingDocument.Open(outputPath, false))
            {
                Body body = doc.MainDocumentPart?.Document?.Body;
                
                if (body == null)
                    throw new InvalidDataException("Output Word document is missing its main body.");
                
                if (!inputHadContent)
                    return;
				
                bool hasText = body.Descendants<Text>().Any((Text t) => !string.IsNullOrWhiteSpace(t.Text));
                // Any drawing or table counts as content even if it holds no text, so a table of
                // empty cells passes.
                bool hasEmbeddedContent = body.Descendants<Drawing>().Any() || body.Descendants<Table>().Any();
                
                if (!hasText && !hasEmbeddedContent)
                    throw new InvalidDataException("Output Word document has no text, tables, or embedded objects.");
            }
		}

		private static void ValidateSpreadsheetOutput(string outputPath, bool inputHadContent)
		{
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(outputPath, false))
            {
                WorkbookPart? workbookPart = doc.WorkbookPart;
                // A null workbook, a missing Sheets element or zero sheet entries all fail with
                // the same message.
                List<Spreadsheet.Sheet>? sheets = ((workbookPart != null) ? workbookPart.Workbook : null)?.Sheets?.Elements<Spreadsheet.Sheet>().ToList<Spreadsheet.Sheet>();
                
                if (workbookPart == null || sheets == null || sheets.Count == 0)
                    throw new InvalidDataException("Output spreadsheet is missing workbook sheets.");
                
                if (!inputHadContent)
                    return;
				
                // A cell counts when its CellValue or its whole inner text is non-blank, which
                // also covers inline strings. A worksheet part with no loaded worksheet counts as
                // empty.
                bool hasCellData = workbookPart.WorksheetParts.Any((WorksheetPart worksheetPart) => worksheetPart.Worksheet?.Descendants<Cell>().Any((Cell cell) => !string.IsNullOrWhiteSpace(cell.CellValue?.InnerText) || !string.IsNullOrWhiteSpace(cell.InnerText)) ?? false);
                
                if (!hasCellData)
                    throw new InvalidDataException("Output spreadsheet contains no cell data.");
            }
		}

		private static void ValidatePresentationOutput(string outputPath, bool inputHadContent)
		{
            using (PresentationDocument doc = PresentationDocument.Open(outputPath, false))
            {
                P.Presentation? presentation = doc.PresentationPart?.Presentation;
                // A missing presentation, a missing slide id list or an empty list all fail before
                // any content is read.
                IEnumerable<P.SlideId>? slideIds = ((presentation != null) ? presentation.SlideIdList : null)?.Elements<P.SlideId>();
                
                if (presentation == null || slideIds == null || !slideIds.Any<P.SlideId>())
                    throw new InvalidDataException("Output presentation contains no slides.");
                
                if (!inputHadContent)
                    return;
				
                // Slide parts are checked directly, not through the id list. One slide with
                // non-blank inner text or any picture element is enough.
                bool hasMeaningfulContent = doc.PresentationPart != null && doc.PresentationPart.SlideParts.Any((SlidePart sp) => 
                {
                    string? text = sp.Slide?.InnerText;
                    return !string.IsNullOrWhiteSpace(text) || (sp.Slide?.Descendants<Picture>().Any() ?? false);
                });
                
                if (!hasMeaningfulContent)
                    throw new InvalidDataException("Output presentation slides contain no text or images.");
            }
		}

		/// <summary>
		/// Only the presence of entries named "mimetype" and "content.xml" is checked, with names
		/// compared case-insensitively. Their contents are never read, and a file that is not a zip
		/// makes OpenRead throw.
		/// </summary>
		private static void ValidateOpenDocumentOutput(string outputPath)
		{
            using (ZipArchive archive = ZipFile.OpenRead(outputPath))
            {
                bool hasObjectMimetype = archive.Entries.Any((ZipArchiveEntry e) => string.Equals(e.FullName, "mimetype", StringComparison.OrdinalIgnoreCase));
                bool hasObjectContentXml = archive.Entries.Any((ZipArchiveEntry e) => string.Equals(e.FullName, "content.xml", StringComparison.OrdinalIgnoreCase));
                
                if (!hasObjectMimetype || !hasObjectContentXml)
                    throw new InvalidDataException("Output OpenDocument package is missing required entries.");
            }
		}
	}
}
