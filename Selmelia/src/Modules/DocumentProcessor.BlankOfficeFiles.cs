/*
 * Writes minimal Open XML packages to a given path: a presentation with one empty slide, and a
 * workbook with one empty sheet named Sheet1. Each method builds its parts, then links them by
 * relationship id, and the package is saved when its using block disposes it. Two private enums
 * give fixed numbers to payload kinds and ODT element kinds.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using ClosedXML.Excel;
using PdfiumViewer;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlAgilityPack;
using ExcelDataReader;
using ZXing;
using ZXing.Common;
using Markdig;
using DrawingText = DocumentFormat.OpenXml.Drawing.Text;
using P = DocumentFormat.OpenXml.Presentation;
using WordText = DocumentFormat.OpenXml.Wordprocessing.Text;
using Newtonsoft.Json;
#pragma warning disable CS0436

namespace Selmelia.Modules;

public static partial class DocumentProcessor {
	public static async Task CreatePptxAsync(string outputPath) {
		using (PresentationDocument pd = PresentationDocument.Create(outputPath, PresentationDocumentType.Presentation)) {
			PresentationPart pp = pd.AddPresentationPart();
			pp.Presentation = new P.Presentation();
			SlidePart sp = pp.AddNewPart<SlidePart>();
			sp.Slide = new P.Slide(new P.CommonSlideData());
			SlideIdList sil = pp.Presentation.AppendChild(new SlideIdList());
			// Slide ids in PresentationML must be at least 256, so 256 is the first valid id, and
			// RelationshipId ties this entry to the slide part created above.
			sil.Append(new SlideId {
				Id = 256, RelationshipId = pp.GetIdOfPart(sp)
			});
		}
		// All work above is synchronous; awaiting a completed task only satisfies the async
		// signature.
		await Task.CompletedTask;
	}

	public static async Task CreateXlsxAsync(string outputPath) {
		using (SpreadsheetDocument sd = SpreadsheetDocument.Create(outputPath, SpreadsheetDocumentType.Workbook)) {
			WorkbookPart wp = sd.AddWorkbookPart();
			wp.Workbook = new Workbook();
			WorksheetPart wsp = wp.AddNewPart<WorksheetPart>();
			wsp.Worksheet = new Worksheet(new SheetData());
			Sheets ss = sd.WorkbookPart.Workbook.AppendChild(new Sheets());
			// Id is the relationship id of the worksheet part, and SheetId 1 is the workbook's
			// unique number for this single sheet.
			ss.Append(new Sheet {
				Id = wp.GetIdOfPart(wsp), SheetId = 1, Name = "Sheet1"
			});
		}
		await Task.CompletedTask;
	}

	private enum CustomPayloadKind {
		Unknown = 0,
		Text = 1,
		Json = 2,
		Xml = 3,
	}

	private enum OdtElementType {
		Paragraph = 0,
		ListItem = 1,
		Preformatted = 2,
	}
}
