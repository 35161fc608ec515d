using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selmelia.Modules;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Builds the "--convert-to" argument for LibreOffice ("format[:filter[:options]]") and the
    /// export options for PDF (JSON property form), HTML and text from the conversion options.
    /// </summary>
    public static class LibreOfficeFilterBuilder
    {
        /// <summary>
        /// Options need a filter name in front of them, so without a known filter only the format
        /// is passed and LibreOffice picks its default export.
        /// </summary>
        public static string BuildFilterSpecification(string format, string? filterOptions, string? preferredFilter)
        {
            if (string.IsNullOrWhiteSpace(preferredFilter))
            {
                return format;
            }

            return string.IsNullOrWhiteSpace(filterOptions)
                ? $"{format}:{preferredFilter}"
                : $"{format}:{preferredFilter}:{filterOptions}";
        }

        public static string? BuildPdfFilterOptions(ConversionOptions options)
        {
            if (options == null)
            {
                return null;
            }

            var properties = new List<string>
            {
                Property("ExportBookmarks", "boolean", options.EnablePdfBookmarks),
                Property("UseTaggedPDF", "boolean", options.GenerateTaggedPdf || options.PdfStandard == ConversionOptions.PdfCompliance.PdfUA),
                Property("UseLosslessCompression", "boolean", !options.ImageCompression),
                Property("Quality", "long", Math.Clamp(options.ImageQuality, 1, 100))
            };

            int pdfVersion = options.PdfStandard switch
            {
                ConversionOptions.PdfCompliance.PdfA1b => 1,
                ConversionOptions.PdfCompliance.PdfA2b => 2,
                ConversionOptions.PdfCompliance.PdfA3b => 3,
                _ => 0
            };
            if (pdfVersion > 0)
            {
                properties.Add(Property("SelectPdfVersion", "long", pdfVersion));
            }

            if (options.PdfStandard == ConversionOptions.PdfCompliance.PdfUA)
            {
                properties.Add(Property("PDFUACompliance", "boolean", true));
            }

            int dpi = options.ImageDpi switch
            {
                ConversionOptions.ImageResolution.Web72dpi => 75,
                ConversionOptions.ImageResolution.Print150dpi => 150,
                ConversionOptions.ImageResolution.Print300dpi => 300,
                ConversionOptions.ImageResolution.High600dpi => 600,
                ConversionOptions.ImageResolution.Custom => options.CustomImageDpi,
                _ => 0
            };
            if (dpi > 0)
            {
                properties.Add(Property("ReduceImageResolution", "boolean", true));
                properties.Add(Property("MaxImageResolution", "long", dpi));
            }

            if (options.PageRange == ConversionOptions.PageRangeMode.Range && options.PageRangeStart > 0)
            {
                string end = options.PageRangeEnd > 0 ? options.PageRangeEnd.ToString(CultureInfo.InvariantCulture) : string.Empty;
                properties.Add(Property("PageRange", "string", $"{options.PageRangeStart}-{end}"));
            }
            else if (options.PageRange == ConversionOptions.PageRangeMode.Specific && options.SpecificPages?.Count > 0)
            {
                properties.Add(Property("PageRange", "string", string.Join(";", options.SpecificPages)));
            }

            if (options.PasswordProtected && !string.IsNullOrEmpty(options.UserPassword))
            {
                properties.Add(Property("EncryptFile", "boolean", true));
                properties.Add(Property("DocumentOpenPassword", "string", options.UserPassword));
            }

            if (options.PasswordProtected && !string.IsNullOrEmpty(options.OwnerPassword))
            {
                properties.Add(Property("RestrictPermissions", "boolean", true));
                properties.Add(Property("PermissionPassword", "string", options.OwnerPassword));
            }

            return "{" + string.Join(",", properties) + "}";
        }

        /// <summary>
        /// Images are embedded in the page unless they go to a folder of their own.
        /// </summary>
        public static string? BuildHtmlFilterOptions(ConversionOptions options)
        {
            if (options == null || options.ExtractImagesToFolder)
            {
                return null;
            }

            return "EmbedImages";
        }

        /// <summary>
        /// Character set and, when line endings are normalized, LF line ends.
        /// </summary>
        public static string? BuildTxtFilterOptions(ConversionOptions options)
        {
            if (options == null)
            {
                return null;
            }

            string charset = (options.TargetEncoding ?? "utf-8").Trim().ToLowerInvariant() switch
            {
                "utf-16" or "utf16" or "unicode" => "UNICODE",
                "ascii" or "us-ascii" => "ASCII_US",
                "windows-1252" or "cp1252" => "MS_1252",
                "iso-8859-1" or "latin1" => "ISO_8859_1",
                _ => "UTF8"
            };

            return options.NormalizeLineEndings ? charset + ",LF" : charset;
        }

        private static string Property(string name, string type, object value)
        {
            string text = value switch
            {
                bool b => b ? "true" : "false",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value?.ToString() ?? string.Empty
            };

            if (value is string)
            {
                text = "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }
            else
            {
                text = "\"" + text + "\"";
            }

            return $"\"{name}\":{{\"type\":\"{type}\",\"value\":{text}}}";
        }
    }
}
