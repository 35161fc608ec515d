/*
 * Holds one listed file's name, path, extension, byte size, processed flag and new-size text, and
 * turns the byte count into a readable size string.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using HtmlAgilityPack;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ExcelDataReader;
using ClosedXML.Excel;
using Markdig;
using SharpCompress.Common;
using SharpCompress.Writers;
using JsonFormatting = Newtonsoft.Json.Formatting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using PdfSharpCore.Drawing;
using SubtitlesParser.Classes;
using SubtitlesParser.Classes.Parsers;
using System.Xml;
using static Newtonsoft.Json.JsonConvert;
using System.Xml.Serialization;
using GeoJSON.Net.Geometry;
using GeoJSON.Net;
using System.Xml.XPath;
using System.Security.Cryptography;

namespace Selmelia.Views
{
    public class EBookFileItem
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FileExtension { get; set; }
        /// <summary>
        /// Starts at 0, so FileSize reads "0 B" until a byte count is set.
        /// </summary>
        public long OriginalSize { get; set; } = 0;
        public bool IsProcessed { get; set; } = false;
        public string NewSize { get; set; }

        /// <summary>
        /// Has no setter and is recomputed from OriginalSize on every read.
        /// </summary>
        public string FileSize
        {
            get
            {
                // Steps are powers of 1024 with one decimal place: 1536 fails this test, passes
                // the KB test and gives 1536 / 1024.0 = 1.5, so "1.5 KB". Negative values also
                // land here and print as bytes.
                if (OriginalSize < 1024)
                    return $"{OriginalSize} B";
                else if (OriginalSize < 1024 * 1024)
                    return $"{OriginalSize / 1024.0:F1} KB";
                else if (OriginalSize < 1024 * 1024 * 1024)
                    return $"{OriginalSize / (1024.0 * 1024):F1} MB";
                else
                    return $"{OriginalSize / (1024.0 * 1024 * 1024):F1} GB";
            }
        }
    }
}
