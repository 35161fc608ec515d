/*
 * Turns a piece of text into one of six barcode symbologies and returns it as PNG bytes plus,
 * optionally, SVG markup. Generate validates and normalizes the content first, then picks a QR
 * error-correction level and either draws QR codes itself from the raw module matrix (with styled
 * modules, styled finder eyes and an optional centred logo) or hands linear codes and Data Matrix
 * to ZXing writers. The PNG and SVG QR paths compute the same geometry independently and must be
 * kept in step when either one changes. A static logo cache, guarded by one lock and keyed by file
 * path and last write time, is shared by every call and every thread. Failures are reported
 * through the result object rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace Selmelia.Modules
{
    /// <summary>
    /// Stateless apart from the logo cache fields, so every public method can be called from any
    /// thread; all cache reads and writes go through LogoCacheLock.
    /// </summary>
    public static class CodeGenerator
    {
        /// <summary>
        /// These display names are the canonical spellings: NormalizeFormatName maps any casing
        /// back to one of them, and the switches in NormalizeAndValidate and ToBarcodeFormat match
        /// on these exact strings, so renaming an entry means updating both switches.
        /// </summary>
        public static readonly string[] SupportedFormats = new[]
        {
            "QR Code",
            "Code 128",
            "Code 39",
            "EAN-13",
            "UPC-A",
            "Data Matrix"
        };

        /// <summary>
        /// Accepts only uppercase letters, digits, space and the seven symbols - . $ / + %, with at
        /// least one character; input is upper-cased before the match, so lowercase letters still
        /// pass.
        /// </summary>
        private static readonly Regex Code39Allowed = new Regex("^[A-Z0-9 \\-\\.\\$/\\+%]+$", RegexOptions.Compiled);
        /// <summary>
        /// Upper bound for the logo width as a percentage of the image side; the lower bound of 4
        /// is applied in GetRenderedLogoSizePercent.
        /// </summary>
        private const int MaxRenderedLogoSizePercent = 28;
        /// <summary>
        /// Single lock for the four cache fields below, which must always change together so that
        /// path, write time, bytes and decoded image describe the same file.
        /// </summary>
        private static readonly object LogoCacheLock = new();
        /// <summary>
        /// Compared case-insensitively against the requested path; empty means nothing has been
        /// cached yet.
        /// </summary>
        private static string _cachedLogoPath = string.Empty;
        private static DateTime _cachedLogoWriteTimeUtc;
        /// <summary>
        /// Raw file bytes of the cached logo, embedded as base64 in SVG output; callers get a copy,
        /// never this array.
        /// </summary>
        private static byte[] _cachedLogoBytes = Array.Empty<byte>();
        /// <summary>
        /// Decoded logo used for PNG output; callers get a clone because they resize it, and the
        /// original is disposed only when a different file replaces it.
        /// </summary>
        private static Image<Rgba32>? _cachedLogoImage;

        /// <summary>
        /// Never throws for bad input: validation failures and any exception raised during encoding
        /// or rendering both come back as Success = false with a message. When includeSvg is false
        /// SvgText is an empty string, which skips the second render.
        /// </summary>
        public static CodeGenerationResult Generate(string formatName, string content, CodeGenerationOptions? options, bool includeSvg = true)
        {
            // The options object passed in is the one that gets normalized and, for QR, has
            // QrErrorCorrection overwritten, so the caller sees those changes afterwards.
            options ??= new CodeGenerationOptions();
            options.Normalize();

            // Validation runs on the raw format name, so an unknown name is treated as "QR Code"
            // here and again in ToBarcodeFormat, keeping the two consistent.
            var validation = NormalizeAndValidate(formatName, content);
            if (!validation.Success)
            {
                return new CodeGenerationResult
                {
                    Success = false,
                    ErrorMessage = validation.ErrorMessage
                };
            }

            // Everything from here on can throw, for example ZXing rejecting content too long for
            // the chosen symbology, and the catch turns that into an error result.
            try
            {
                var format = ToBarcodeFormat(formatName);
                if (format == BarcodeFormat.QR_CODE)
                {
                    // Stores the chosen level (H with a usable logo, Q with custom styles,
                    // otherwise M) back on the options so the caller can read which level was
                    // applied.
                    options.QrErrorCorrection = GetAutoQrErrorCorrection(options);
                }

                var encodingOptions = BuildEncodingOptions(format, options);
                // Colors are hex strings; unparseable text falls back to opaque black for the
                // foreground and opaque white for the background.
                var foreground = ParseRgba(options.ForegroundColor, new Rgba32(0, 0, 0, 255));
                // A transparent background is white with alpha 0, so PNG pixels keep a white color
                // channel and the SVG path leaves out its background rect entirely.
                var background = options.TransparentBackground
                    ? new Rgba32(255, 255, 255, 0)
                    : ParseRgba(options.BackgroundColor, new Rgba32(255, 255, 255, 255));

                byte[] pngBytes;
                string svgText;

                // QR codes bypass ZXing's renderers because module and eye styling and the logo
                // need per-module drawing; the other formats use the stock ZXing PNG and SVG
                // writers.
                if (format == BarcodeFormat.QR_CODE)
                {
                    pngBytes = GenerateQrPng(validation.NormalizedContent, options, foreground, background);
                    svgText = includeSvg ? GenerateQrSvg(validation.NormalizedContent, options, foreground, background) : string.Empty;
                }
                else
                {
                    pngBytes = GeneratePng(validation.NormalizedContent, format, encodingOptions, foreground, background);
                    svgText = includeSvg ? GenerateSvg(validation.NormalizedContent, format, encodingOptions, foreground, background) : string.Empty;
                }

                // Width and Height come from the options, not from the rendered bitmap; for QR
                // they equal the square canvas size used by GenerateQrPng.
                return new CodeGenerationResult
                {
                    Success = true,
                    NormalizedContent = validation.NormalizedContent,
                    PngBytes = pngBytes,
                    SvgText = svgText,
                    Width = GetWidth(format, options),
                    Height = GetHeight(format, options)
                };
            }
            catch (Exception ex)
            {
                return new CodeGenerationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Returns the content as it will be encoded: trimmed, upper-cased for Code 39, and
        /// digits-only with a check digit for EAN-13 and UPC-A. Content that is null, empty or only
        /// whitespace fails before the format is looked at.
        /// </summary>
        public static (bool Success, string NormalizedContent, string ErrorMessage) NormalizeAndValidate(string formatName, string? content)
        {
            var value = content?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(value))
            {
                return (false, string.Empty, "Enter content to generate a code.");
            }

            // Format matching goes through NormalizeFormatName, so "ean-13" or " Code 39 " select
            // the same branch as the canonical names.
            switch (NormalizeFormatName(formatName))
            {
                case "EAN-13":
                {
                    // 12 digits get a computed check digit appended; 13 digits must already end
                    // with the correct one.
                    return NormalizeDigitsWithChecksum(
                        value,
                        12,
                        13,
                        CalculateEan13Checksum,
                        "EAN-13 must contain 12 digits to generate a checksum or 13 digits with a valid checksum.");
                }

                case "UPC-A":
                {
                    // Same rule as EAN-13 one digit shorter: 11 digits get a check digit, 12
                    // digits must carry a valid one.
                    return NormalizeDigitsWithChecksum(
                        value,
                        11,
                        12,
                        CalculateUpcAChecksum,
                        "UPC-A must contain 11 digits to generate a checksum or 12 digits with a valid checksum.");
                }

                case "Code 39":
                {
                    // Upper-casing happens before the regex, so "abc-1" is accepted and encoded as
                    // "ABC-1".
                    value = value.ToUpperInvariant();
                    if (!Code39Allowed.IsMatch(value))
                    {
                        return (false, string.Empty, "Code 39 supports A-Z, 0-9, space, and - . $ / + % only.");
                    }

                    return (true, value, string.Empty);
                }

                // These formats accept any non-empty text as is; limits on length or characters
                // surface later as an exception from the encoder, caught in Generate.
                case "QR Code":
                case "Code 128":
                case "Data Matrix":
                    return (true, value, string.Empty);

                default:
                    return (false, string.Empty, "Select a supported barcode format.");
            }
        }

        /// <summary>
        /// Blank or unrecognised names both map to "QR Code", so this always returns one of the
        /// SupportedFormats entries.
        /// </summary>
        public static string NormalizeFormatName(string? formatName)
        {
            if (string.IsNullOrWhiteSpace(formatName))
            {
                return "QR Code";
            }

            var trimmed = formatName.Trim();
            foreach (var supported in SupportedFormats)
            {
                if (string.Equals(trimmed, supported, StringComparison.OrdinalIgnoreCase))
                {
                    return supported;
                }
            }

            return "QR Code";
        }

        /// <summary>
        /// Non-digit characters are dropped first, so separators such as spaces or dashes are
        /// tolerated: "4006 3813 3393" counts as 12 digits. Any digit count other than shortLength
        /// or fullLength fails with the supplied message.
        /// </summary>
        private static (bool Success, string NormalizedContent, string ErrorMessage) NormalizeDigitsWithChecksum(
            string value,
            int shortLength,
            int fullLength,
            Func<string, int> checksumCalculator,
            string errorMessage)
        {
            var digits = new string(value.Where(char.IsDigit).ToArray());
            if (digits.Length == shortLength)
            {
                var checksum = checksumCalculator(digits);
                return (true, digits + checksum.ToString(CultureInfo.InvariantCulture), string.Empty);
            }

            if (digits.Length == fullLength)
            {
                // For a full-length code the check digit is recomputed from the leading digits and
                // compared with the last one, rather than trusting the input.
                var prefix = digits[..shortLength];
                var checksum = checksumCalculator(prefix);
                // Subtracting '0' turns the character into its numeric value, for example '7'
                // becomes 7.
                var supplied = digits[shortLength] - '0';
                if (supplied != checksum)
                {
                    return (false, string.Empty, errorMessage);
                }

                return (true, digits, string.Empty);
            }

            return (false, string.Empty, errorMessage);
        }

        /// <summary>
        /// Weights the digits 1,3,1,3,... from the left. For 400638133393 the weight-1 digits sum
        /// to 20 and the weight-3 digits to 23, giving 20 + 69 = 89, and the check digit is (10 -
        /// 9) % 10 = 1, so 4006381333931.
        /// </summary>
        private static int CalculateEan13Checksum(string firstTwelveDigits)
        {
            var sum = 0;
            for (var i = 0; i < firstTwelveDigits.Length; i++)
            {
                var digit = firstTwelveDigits[i] - '0';
                sum += i % 2 == 0 ? digit : digit * 3;
            }

            // The outer % 10 turns a sum that is already a multiple of ten into check digit 0
            // instead of 10.
            return (10 - (sum % 10)) % 10;
        }

        /// <summary>
        /// Weights start with 3 on the first digit, the reverse of EAN-13. For 03600029145 the
        /// weight-3 digits sum to 14 and the others to 16, giving 42 + 16 = 58, so the check digit
        /// is (10 - 8) % 10 = 2 and the full code is 036000291452.
        /// </summary>
        private static int CalculateUpcAChecksum(string firstElevenDigits)
        {
            var sum = 0;
            for (var i = 0; i < firstElevenDigits.Length; i++)
            {
                var digit = firstElevenDigits[i] - '0';
                sum += i % 2 == 0 ? digit * 3 : digit;
            }

            return (10 - (sum % 10)) % 10;
        }

        /// <summary>
        /// Maps display names to ZXing formats; anything not listed, including names
        /// NormalizeFormatName has already turned into "QR Code", becomes QR_CODE.
        /// </summary>
        private static BarcodeFormat ToBarcodeFormat(string formatName)
        {
            return NormalizeFormatName(formatName) switch
            {
                "Code 128" => BarcodeFormat.CODE_128,
                "Code 39" => BarcodeFormat.CODE_39,
                "EAN-13" => BarcodeFormat.EAN_13,
                "UPC-A" => BarcodeFormat.UPC_A,
                "Data Matrix" => BarcodeFormat.DATA_MATRIX,
                _ => BarcodeFormat.QR_CODE
            };
        }

        /// <summary>
        /// Builds the size, margin and text settings handed to the ZXing writers used for non-QR
        /// formats.
        /// </summary>
        private static EncodingOptions BuildEncodingOptions(BarcodeFormat format, CodeGenerationOptions options)
        {
            var width = GetWidth(format, options);
            var height = GetHeight(format, options);

            // The QR branch also sets ZXing's error-correction level, picked by the same rule that
            // BuildQrMatrix uses.
            if (format == BarcodeFormat.QR_CODE)
            {
                return new QrCodeEncodingOptions
                {
                    Width = width,
                    Height = height,
                    Margin = options.QuietZone,
                    PureBarcode = true,
                    ErrorCorrection = ParseErrorCorrection(GetAutoQrErrorCorrection(options))
                };
            }

            // PureBarcode suppresses ZXing's printed text line; Data Matrix never gets one, and
            // linear codes get it only when IncludeHumanReadableText is set.
            return new EncodingOptions
            {
                Width = width,
                Height = height,
                Margin = options.QuietZone,
                PureBarcode = format == BarcodeFormat.DATA_MATRIX || !options.IncludeHumanReadableText
            };
        }

        /// <summary>
        /// The width is the requested PNG size clamped to 128..4096 pixels, for every format.
        /// </summary>
        private static int GetWidth(BarcodeFormat format, CodeGenerationOptions options)
        {
            _ = format;
            return Math.Clamp(options.PngSize, 128, 4096);
        }

        /// <summary>
        /// 2D codes are square; linear codes are one third as tall, but at least 120 pixels.
        /// PngSize 600 gives 200, PngSize 300 gives 100, which is raised to 120, and PngSize 50 is
        /// clamped to 128, whose third (42) is also raised to 120.
        /// </summary>
        private static int GetHeight(BarcodeFormat format, CodeGenerationOptions options)
        {
            var normalSize = Math.Clamp(options.PngSize, 128, 4096);
            if (!IsLinear(format))
            {
                return normalSize;
            }

            return Math.Max(120, normalSize / 3);
        }

        /// <summary>
        /// The four one-dimensional symbologies; QR Code and Data Matrix are the 2D formats.
        /// </summary>
        private static bool IsLinear(BarcodeFormat format)
        {
            return format == BarcodeFormat.CODE_128
                || format == BarcodeFormat.CODE_39
                || format == BarcodeFormat.EAN_13
                || format == BarcodeFormat.UPC_A;
        }

        /// <summary>
        /// Accepts the letters L, M, Q or H in any case with surrounding spaces; null and any other
        /// text give M.
        /// </summary>
        private static ErrorCorrectionLevel ParseErrorCorrection(string? value)
        {
            return (value ?? "M").Trim().ToUpperInvariant() switch
            {
                "L" => ErrorCorrectionLevel.L,
                "Q" => ErrorCorrectionLevel.Q,
                "H" => ErrorCorrectionLevel.H,
                _ => ErrorCorrectionLevel.M
            };
        }

        /// <summary>
        /// Picks the level from the look of the code: H when a logo file will be drawn over the
        /// centre, Q when modules or eyes are not plain squares, and M otherwise or when options is
        /// null.
        /// </summary>
        public static string GetAutoQrErrorCorrection(CodeGenerationOptions? options)
        {
            if (options == null)
            {
                return "M";
            }

            // Uses the same three checks as DrawPngLogo and AppendSvgLogo, so a logo that will not
            // be drawn does not raise the level to H.
            if (options.QrUseLogo && !string.IsNullOrWhiteSpace(options.QrLogoPath) && File.Exists(options.QrLogoPath))
            {
                return "H";
            }

            // Any style name other than "Square" in any casing, including null, counts as custom.
            var customStyled = !string.Equals(options.QrModuleStyle, "Square", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(options.QrEyeStyle, "Square", StringComparison.OrdinalIgnoreCase);

            return customStyled ? "Q" : "M";
        }

        /// <summary>
        /// Renders a non-QR code through ZXing into raw pixel bytes and wraps them in a PNG.
        /// </summary>
        private static byte[] GeneratePng(
            string content,
            BarcodeFormat format,
            EncodingOptions encodingOptions,
            Rgba32 foreground,
            Rgba32 background)
        {
            // The renderer takes colors as packed ARGB integers, built by ToArgbInt.
            var writer = new BarcodeWriterPixelData
            {
                Format = format,
                Options = encodingOptions,
                Renderer = new PixelDataRenderer
                {
                    Foreground = new PixelDataRenderer.Color(ToArgbInt(foreground)),
                    Background = new PixelDataRenderer.Color(ToArgbInt(background))
                }
            };

            var pixelData = writer.Write(content);

            // ZXing's pixel data is laid out as BGRA, so it is loaded as Bgra32 to keep the
            // channels in the right order.
            using var image = Image.LoadPixelData<Bgra32>(pixelData.Pixels, pixelData.Width, pixelData.Height);
            using var ms = new MemoryStream();
            image.SaveAsPng(ms, new PngEncoder());
            return ms.ToArray();
        }

        /// <summary>
        /// Produces ZXing's own SVG markup for non-QR codes; the colors, including alpha, are
        /// passed as separate channels.
        /// </summary>
        private static string GenerateSvg(
            string content,
            BarcodeFormat format,
            EncodingOptions encodingOptions,
            Rgba32 foreground,
            Rgba32 background)
        {
            var writer = new BarcodeWriterSvg
            {
                Format = format,
                Options = encodingOptions,
                Renderer = new SvgRenderer
                {
                    Foreground = new SvgRenderer.Color(
                        foreground.A,
                        foreground.R,
                        foreground.G,
                        foreground.B),
                    Background = new SvgRenderer.Color(
                        background.A,
                        background.R,
                        background.G,
                        background.B)
                }
            };

            var result = writer.Write(content);
            return result.Content;
        }

        /// <summary>
        /// Draws the QR code onto a square canvas of the clamped PNG size: data modules first, then
        /// the three finder eyes over their reserved corners, then the optional logo on top.
        /// </summary>
        private static byte[] GenerateQrPng(
            string content,
            CodeGenerationOptions options,
            Rgba32 foreground,
            Rgba32 background)
        {
            // The matrix has no margin, so its width is the module count, for example 25 for a
            // version 2 code.
            var matrix = BuildQrMatrix(content, options);
            var moduleCount = matrix.Width;
            var size = Math.Clamp(options.PngSize, 128, 4096);
            // Integer module size; with a 512-pixel canvas and 25 modules it is 20, the code spans
            // 500 pixels and offset is 6, so the code is centred with a 6-pixel border. A code
            // wider than the canvas still gets at least 1 pixel per module and then runs off the
            // edges, which the fill helpers clip.
            var moduleSize = Math.Max(1, size / moduleCount);
            var codeSize = moduleCount * moduleSize;
            var offset = (size - codeSize) / 2;

            // The canvas starts filled with the background color, so only dark modules need
            // drawing.
            using var image = new Image<Rgba32>(size, size, background);
            var moduleStyle = options.QrModuleStyle;
            var eyeStyle = options.QrEyeStyle;

            for (var y = 0; y < moduleCount; y++)
            {
                for (var x = 0; x < moduleCount; x++)
                {
                    // Light modules are skipped, and so are the three 7x7 finder squares, which
                    // are drawn whole by DrawPngEye afterwards so their style does not depend on
                    // the module style.
                    if (matrix[x, y] != 1 || IsFinderModule(x, y, moduleCount))
                    {
                        continue;
                    }

                    DrawPngModule(image, offset + (x * moduleSize), offset + (y * moduleSize), moduleSize, foreground, moduleStyle);
                }
            }

            // Top-left, top-right and bottom-left eyes, in that order; the bottom-right corner has
            // no finder pattern.
            DrawPngEye(image, offset, offset, moduleSize, foreground, background, eyeStyle);
            DrawPngEye(image, offset + ((moduleCount - 7) * moduleSize), offset, moduleSize, foreground, background, eyeStyle);
            DrawPngEye(image, offset, offset + ((moduleCount - 7) * moduleSize), moduleSize, foreground, background, eyeStyle);
            // The logo is drawn last so that it covers the modules beneath it; the raised
            // error-correction level chosen for logos is what lets those hidden modules be
            // recovered.
            DrawPngLogo(image, options, foreground, background);

            using var ms = new MemoryStream();
            image.SaveAsPng(ms, new PngEncoder());
            return ms.ToArray();
        }

        /// <summary>
        /// SVG counterpart of GenerateQrPng that uses the same canvas size, module size and offset,
        /// so both outputs line up module for module. Coordinates are written with the invariant
        /// culture so decimals always use a dot.
        /// </summary>
        private static string GenerateQrSvg(
            string content,
            CodeGenerationOptions options,
            Rgba32 foreground,
            Rgba32 background)
        {
            var matrix = BuildQrMatrix(content, options);
            var moduleCount = matrix.Width;
            var size = Math.Clamp(options.PngSize, 128, 4096);
            var moduleSize = Math.Max(1, size / moduleCount);
            var codeSize = moduleCount * moduleSize;
            var offset = (size - codeSize) / 2;
            var foregroundColor = ToSvgColor(foreground);
            var backgroundColor = ToSvgColor(background);
            var foregroundOpacity = ToSvgOpacity(foreground);
            var backgroundOpacity = ToSvgOpacity(background);
            var moduleStyle = options.QrModuleStyle;
            var eyeStyle = options.QrEyeStyle;
            // Same test as in GetAutoQrErrorCorrection: any non-square module or eye style.
            var hasCustomizedStyle = !string.Equals(moduleStyle, "Square", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(eyeStyle, "Square", StringComparison.OrdinalIgnoreCase);
            // crispEdges is used only for plain squares, where adjacent rects meet exactly and
            // anti-aliasing could leave faint seams; curved shapes keep the default smoothing.
            var shapeRendering = hasCustomizedStyle ? string.Empty : " shape-rendering=\"crispEdges\"";

            var svg = new StringBuilder();
            svg.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{size}\" height=\"{size}\" viewBox=\"0 0 {size} {size}\"{shapeRendering}>");
            // With a fully transparent background no rect is written, so the SVG stays transparent
            // behind the modules.
            if (background.A > 0)
            {
                svg.Append(CultureInfo.InvariantCulture, $"<rect width=\"100%\" height=\"100%\" fill=\"{backgroundColor}\"{backgroundOpacity}/>");
            }

            for (var y = 0; y < moduleCount; y++)
            {
                for (var x = 0; x < moduleCount; x++)
                {
                    if (matrix[x, y] != 1 || IsFinderModule(x, y, moduleCount))
                    {
                        continue;
                    }

                    AppendSvgModule(svg, offset + (x * moduleSize), offset + (y * moduleSize), moduleSize, foregroundColor, foregroundOpacity, moduleStyle);
                }
            }

            AppendSvgEye(svg, offset, offset, moduleSize, foregroundColor, backgroundColor, foregroundOpacity, backgroundOpacity, eyeStyle);
            AppendSvgEye(svg, offset + ((moduleCount - 7) * moduleSize), offset, moduleSize, foregroundColor, backgroundColor, foregroundOpacity, backgroundOpacity, eyeStyle);
            AppendSvgEye(svg, offset, offset + ((moduleCount - 7) * moduleSize), moduleSize, foregroundColor, backgroundColor, foregroundOpacity, backgroundOpacity, eyeStyle);
            // Receives the canvas size rather than the module size because the logo is sized
            // relative to the whole image.
            AppendSvgLogo(svg, options, size, foregroundColor, backgroundColor, foregroundOpacity, backgroundOpacity);
            svg.Append("</svg>");
            return svg.ToString();
        }

        /// <summary>
        /// Encodes the text as UTF-8 at the automatically chosen error-correction level and returns
        /// ZXing's module matrix, where a cell value of 1 means a dark module.
        /// </summary>
        private static ByteMatrix BuildQrMatrix(string content, CodeGenerationOptions options)
        {
            // MARGIN 0 keeps the quiet zone out of the matrix, so matrix indices are module
            // coordinates and the finder test below can rely on the symbol starting at 0,0.
            var hints = new Dictionary<EncodeHintType, object>
            {
                [EncodeHintType.CHARACTER_SET] = "UTF-8",
                [EncodeHintType.MARGIN] = 0
            };

            var result = ZXing.QrCode.Internal.Encoder.encode(
                content,
                ParseErrorCorrection(GetAutoQrErrorCorrection(options)),
                hints);

            return result.Matrix;
        }

        /// <summary>
        /// True for cells inside the 7x7 finder squares at the top-left, top-right and bottom-left.
        /// With 21 modules, x or y from 14 to 20 count as right or bottom, so the cell (16,3) is in
        /// the top-right eye.
        /// </summary>
        private static bool IsFinderModule(int x, int y, int moduleCount)
        {
            var inTop = y < 7;
            var inBottom = y >= moduleCount - 7;
            var inLeft = x < 7;
            var inRight = x >= moduleCount - 7;
            return (inTop && inLeft) || (inTop && inRight) || (inBottom && inLeft);
        }

        /// <summary>
        /// Draws one dark module inside its size x size cell; unknown style names, including
        /// "Square", fall through to a full square fill.
        /// </summary>
        private static void DrawPngModule(Image<Rgba32> image, int x, int y, int size, Rgba32 color, string style)
        {
            if (string.Equals(style, "Small Dots", StringComparison.OrdinalIgnoreCase))
            {
                // Small dots have a radius of 34% of the cell, leaving gaps between neighbours; a
                // 20-pixel cell gives a 6.8-pixel radius.
                FillCircle(image, x + (size / 2.0), y + (size / 2.0), Math.Max(1.0, size * 0.34), color);
                return;
            }

            if (string.Equals(style, "Dots", StringComparison.OrdinalIgnoreCase))
            {
                FillCircle(image, x + (size / 2.0), y + (size / 2.0), Math.Max(1.0, size * 0.42), color);
                return;
            }

            if (string.Equals(style, "Extra Rounded", StringComparison.OrdinalIgnoreCase))
            {
                // The inset is a sixteenth of the cell and the corner radius half the cell, so
                // each module is almost a circle; FillRoundedRect caps the radius at half the
                // shorter side.
                var innerRadius = Math.Max(0, size / 16);
                FillRoundedRect(image, x + innerRadius, y + innerRadius, Math.Max(1, size - (innerRadius * 2)), Math.Max(1, size - (innerRadius * 2)), Math.Max(1, size / 2), color);
                return;
            }

            if (string.Equals(style, "Rounded", StringComparison.OrdinalIgnoreCase))
            {
                var innerRadius = Math.Max(0, size / 12);
                FillRoundedRect(image, x + innerRadius, y + innerRadius, Math.Max(1, size - (innerRadius * 2)), Math.Max(1, size - (innerRadius * 2)), Math.Max(1, size / 4), color);
                return;
            }

            if (string.Equals(style, "Vertical Bars", StringComparison.OrdinalIgnoreCase))
            {
                // Bars fill 58% of the cell across and the full cell along, so vertically adjacent
                // dark modules merge into one continuous bar.
                var barWidth = Math.Max(1, (int)Math.Round(size * 0.58));
                var offsetX = (size - barWidth) / 2;
                FillRoundedRect(image, x + offsetX, y, barWidth, size, Math.Max(1, barWidth / 2), color);
                return;
            }

            if (string.Equals(style, "Horizontal Bars", StringComparison.OrdinalIgnoreCase))
            {
                var barHeight = Math.Max(1, (int)Math.Round(size * 0.58));
                var offsetY = (size - barHeight) / 2;
                FillRoundedRect(image, x, y + offsetY, size, barHeight, Math.Max(1, barHeight / 2), color);
                return;
            }

            if (string.Equals(style, "Diamond", StringComparison.OrdinalIgnoreCase))
            {
                // The diamond's half-diagonal is 52% of the cell, slightly over half, so
                // diagonally adjacent diamonds touch.
                FillDiamond(image, x + (size / 2.0), y + (size / 2.0), Math.Max(1.0, size * 0.52), color);
                return;
            }

            FillRect(image, x, y, size, size, color);
        }

        /// <summary>
        /// Draws a finder pattern as three concentric shapes of 7, 5 and 3 modules: dark outer,
        /// background middle, dark centre. The order matters because each fill overwrites the
        /// previous one; swapping it would hide the inner rings.
        /// </summary>
        private static void DrawPngEye(
            Image<Rgba32> image,
            int x,
            int y,
            int moduleSize,
            Rgba32 foreground,
            Rgba32 background,
            string style)
        {
            // In modules: outer 7, middle 5 starting one module in, inner 3 starting two modules
            // in, matching the 1-1-3-1-1 finder ratio.
            var outerSize = moduleSize * 7;
            var middleSize = moduleSize * 5;
            var innerSize = moduleSize * 3;
            var middleOffset = moduleSize;
            var innerOffset = moduleSize * 2;

            // All three diamonds share the eye's centre and are sized from the ring widths with
            // the same 0.52 factor used for diamond modules.
            if (string.Equals(style, "Diamond", StringComparison.OrdinalIgnoreCase))
            {
                FillDiamond(image, x + (outerSize / 2.0), y + (outerSize / 2.0), outerSize * 0.52, foreground);
                FillDiamond(image, x + (outerSize / 2.0), y + (outerSize / 2.0), middleSize * 0.52, background);
                FillDiamond(image, x + (outerSize / 2.0), y + (outerSize / 2.0), innerSize * 0.52, foreground);
                return;
            }

            if (string.Equals(style, "Leaf", StringComparison.OrdinalIgnoreCase))
            {
                FillRoundedRect(image, x, y, outerSize, outerSize, Math.Max(1, outerSize / 2), foreground);
                FillRoundedRect(image, x + middleOffset, y + middleOffset, middleSize, middleSize, Math.Max(1, middleSize / 2), background);
                FillDiamond(image, x + (outerSize / 2.0), y + (outerSize / 2.0), innerSize * 0.52, foreground);
                return;
            }

            if (string.Equals(style, "Double Rounded", StringComparison.OrdinalIgnoreCase))
            {
                FillRoundedRect(image, x, y, outerSize, outerSize, Math.Max(1, outerSize / 2), foreground);
                FillRoundedRect(image, x + middleOffset, y + middleOffset, middleSize, middleSize, Math.Max(1, middleSize / 2), background);
                FillRoundedRect(image, x + innerOffset, y + innerOffset, innerSize, innerSize, Math.Max(1, innerSize / 2), foreground);
                return;
            }

            if (string.Equals(style, "Circle", StringComparison.OrdinalIgnoreCase))
            {
                FillCircle(image, x + (outerSize / 2.0), y + (outerSize / 2.0), outerSize / 2.0, foreground);
                FillCircle(image, x + (outerSize / 2.0), y + (outerSize / 2.0), middleSize / 2.0, background);
                FillCircle(image, x + (outerSize / 2.0), y + (outerSize / 2.0), innerSize / 2.0, foreground);
                return;
            }

            if (string.Equals(style, "Rounded", StringComparison.OrdinalIgnoreCase))
            {
                FillRoundedRect(image, x, y, outerSize, outerSize, Math.Max(1, moduleSize * 2), foreground);
                FillRoundedRect(image, x + middleOffset, y + middleOffset, middleSize, middleSize, Math.Max(1, moduleSize), background);
                FillRoundedRect(image, x + innerOffset, y + innerOffset, innerSize, innerSize, Math.Max(1, moduleSize), foreground);
                return;
            }

            // The default square eye is used for "Square" and any unknown style name.
            FillRect(image, x, y, outerSize, outerSize, foreground);
            FillRect(image, x + middleOffset, y + middleOffset, middleSize, middleSize, background);
            FillRect(image, x + innerOffset, y + innerOffset, innerSize, innerSize, foreground);
        }

        /// <summary>
        /// Scales the logo to fit within a square of the configured percentage of the canvas,
        /// centres it, optionally puts a two-layer plate behind it, and composites it. A missing
        /// file or any failure while loading or drawing leaves the QR code without a logo.
        /// </summary>
        private static void DrawPngLogo(Image<Rgba32> image, CodeGenerationOptions options, Rgba32 foreground, Rgba32 background)
        {
            if (!options.QrUseLogo
                || string.IsNullOrWhiteSpace(options.QrLogoPath)
                || !File.Exists(options.QrLogoPath))
            {
                return;
            }

            try
            {
                // On a 512-pixel canvas at 20% this gives 102 pixels; the floor of 16 applies only
                // to very small canvases.
                var logoMaxSize = Math.Max(16, (image.Width * GetRenderedLogoSizePercent(options)) / 100);
                // A clone is taken so the resize below does not alter the cached image shared with
                // other calls; the using statement disposes the clone.
                using var logo = LoadLogoImageClone(options.QrLogoPath);
                if (logo == null)
                {
                    return;
                }

                // ResizeMode.Max keeps the aspect ratio, so a wide logo becomes 102 x 51 rather
                // than being stretched to a square.
                logo.Mutate(ctx => ctx.Resize(new ResizeOptions
                {
                    Size = new Size(logoMaxSize, logoMaxSize),
                    Mode = ResizeMode.Max
                }));

                // Centred from the logo's actual size after resizing, not from logoMaxSize.
                var x = (image.Width - logo.Width) / 2;
                var y = (image.Height - logo.Height) / 2;

                // The plate is an outer ring in the foreground color with a background-colored
                // inner rect, so the logo sits in a framed box. With logoMaxSize 102 the ring is 5
                // pixels and the padding 3.
                if (options.QrLogoBackground)
                {
                    var plateRadius = Math.Max(2, logoMaxSize / 18);
                    var logoPadding = Math.Max(3, logoMaxSize / 32);
                    FillRoundedRect(
                        image,
                        x - logoPadding - plateRadius,
                        y - logoPadding - plateRadius,
                        logo.Width + ((logoPadding + plateRadius) * 2),
                        logo.Height + ((logoPadding + plateRadius) * 2),
                        Math.Max(4, plateRadius + logoPadding),
                        foreground);
                    // Drawn after the outer rect and inset by the ring width, leaving only a ring
                    // of foreground visible around it.
                    FillRoundedRect(
                        image,
                        x - logoPadding,
                        y - logoPadding,
                        logo.Width + (logoPadding * 2),
                        logo.Height + (logoPadding * 2),
                        Math.Max(3, logoPadding),
                        background);
                }

                // Alpha-blends the logo at full opacity, so transparent logo pixels show the plate
                // or the modules underneath.
                image.Mutate(ctx => ctx.DrawImage(logo, new Point(x, y), 1f));
            }
            catch
            {
            }
        }

        /// <summary>
        /// SVG version of DrawPngModule with the same style names and proportions, but in unrounded
        /// double coordinates, so shapes can differ from the PNG by a fraction of a pixel.
        /// </summary>
        private static void AppendSvgModule(StringBuilder svg, double x, double y, double size, string color, string opacity, string style)
        {
            if (string.Equals(style, "Small Dots", StringComparison.OrdinalIgnoreCase))
            {
                var radius = size * 0.34;
                svg.Append(CultureInfo.InvariantCulture, $"<circle cx=\"{x + (size / 2.0)}\" cy=\"{y + (size / 2.0)}\" r=\"{radius}\" fill=\"{color}\"{opacity}/>");
                return;
            }

            if (string.Equals(style, "Dots", StringComparison.OrdinalIgnoreCase))
            {
                var radius = size * 0.42;
                svg.Append(CultureInfo.InvariantCulture, $"<circle cx=\"{x + (size / 2.0)}\" cy=\"{y + (size / 2.0)}\" r=\"{radius}\" fill=\"{color}\"{opacity}/>");
                return;
            }

            if (string.Equals(style, "Extra Rounded", StringComparison.OrdinalIgnoreCase))
            {
                // The inset is a sixteenth of the cell and rx is half the full cell, slightly more
                // than half the inset square; SVG renderers reduce an rx that is too large to half
                // the width.
                var innerRadius = size / 16.0;
                var innerSize = Math.Max(0.1, size - (innerRadius * 2));
                svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x + innerRadius}\" y=\"{y + innerRadius}\" width=\"{innerSize}\" height=\"{innerSize}\" rx=\"{size / 2.0}\" fill=\"{color}\"{opacity}/>");
                return;
            }

            if (string.Equals(style, "Rounded", StringComparison.OrdinalIgnoreCase))
            {
                var innerRadius = size / 12.0;
                var innerSize = Math.Max(0.1, size - (innerRadius * 2));
                svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x + innerRadius}\" y=\"{y + innerRadius}\" width=\"{innerSize}\" height=\"{innerSize}\" rx=\"{size / 4.0}\" fill=\"{color}\"{opacity}/>");
                return;
            }

            if (string.Equals(style, "Vertical Bars", StringComparison.OrdinalIgnoreCase))
            {
                var barWidth = size * 0.58;
                var offsetX = (size - barWidth) / 2.0;
                svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x + offsetX}\" y=\"{y}\" width=\"{barWidth}\" height=\"{size}\" rx=\"{barWidth / 2.0}\" fill=\"{color}\"{opacity}/>");
                return;
            }

            if (string.Equals(style, "Horizontal Bars", StringComparison.OrdinalIgnoreCase))
            {
                var barHeight = size * 0.58;
                var offsetY = (size - barHeight) / 2.0;
                svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x}\" y=\"{y + offsetY}\" width=\"{size}\" height=\"{barHeight}\" rx=\"{barHeight / 2.0}\" fill=\"{color}\"{opacity}/>");
                return;
            }

            if (string.Equals(style, "Diamond", StringComparison.OrdinalIgnoreCase))
            {
                AppendSvgDiamond(svg, x + (size / 2.0), y + (size / 2.0), size * 0.52, color, opacity);
                return;
            }

            svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x}\" y=\"{y}\" width=\"{size}\" height=\"{size}\" fill=\"{color}\"{opacity}/>");
        }

        /// <summary>
        /// SVG version of DrawPngEye; later elements paint over earlier ones in document order, so
        /// the outer, middle, inner order matters here as well.
        /// </summary>
        private static void AppendSvgEye(
            StringBuilder svg,
            double x,
            double y,
            double moduleSize,
            string foreground,
            string background,
            string fgOpacity,
            string bgOpacity,
            string style)
        {
            var outerSize = moduleSize * 7;
            var middleSize = moduleSize * 5;
            var innerSize = moduleSize * 3;
            var middleOffset = moduleSize;
            var innerOffset = moduleSize * 2;

            if (string.Equals(style, "Diamond", StringComparison.OrdinalIgnoreCase))
            {
                AppendSvgDiamond(svg, x + (outerSize / 2.0), y + (outerSize / 2.0), outerSize * 0.52, foreground, fgOpacity);
                AppendSvgDiamond(svg, x + (outerSize / 2.0), y + (outerSize / 2.0), middleSize * 0.52, background, bgOpacity);
                AppendSvgDiamond(svg, x + (outerSize / 2.0), y + (outerSize / 2.0), innerSize * 0.52, foreground, fgOpacity);
                return;
            }

            if (string.Equals(style, "Leaf", StringComparison.OrdinalIgnoreCase))
            {
                svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x}\" y=\"{y}\" width=\"{outerSize}\" height=\"{outerSize}\" rx=\"{outerSize / 2.0}\" fill=\"{foreground}\"{fgOpacity}/>");
                svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x + middleOffset}\" y=\"{y + middleOffset}\" width=\"{middleSize}\" height=\"{middleSize}\" rx=\"{middleSize / 2.0}\" fill=\"{background}\"{bgOpacity}/>");
                AppendSvgDiamond(svg, x + (outerSize / 2.0), y + (outerSize / 2.0), innerSize * 0.52, foreground, fgOpacity);
                return;
            }

            if (string.Equals(style, "Double Rounded", StringComparison.OrdinalIgnoreCase))
            {
                svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x}\" y=\"{y}\" width=\"{outerSize}\" height=\"{outerSize}\" rx=\"{outerSize / 2.0}\" fill=\"{foreground}\"{fgOpacity}/>");
                svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x + middleOffset}\" y=\"{y + middleOffset}\" width=\"{middleSize}\" height=\"{middleSize}\" rx=\"{middleSize / 2.0}\" fill=\"{background}\"{bgOpacity}/>");
                svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x + innerOffset}\" y=\"{y + innerOffset}\" width=\"{innerSize}\" height=\"{innerSize}\" rx=\"{innerSize / 2.0}\" fill=\"{foreground}\"{fgOpacity}/>");
                return;
            }

            if (string.Equals(style, "Circle", StringComparison.OrdinalIgnoreCase))
            {
                svg.Append(CultureInfo.InvariantCulture, $"<circle cx=\"{x + (outerSize / 2.0)}\" cy=\"{y + (outerSize / 2.0)}\" r=\"{outerSize / 2.0}\" fill=\"{foreground}\"{fgOpacity}/>");
                svg.Append(CultureInfo.InvariantCulture, $"<circle cx=\"{x + (outerSize / 2.0)}\" cy=\"{y + (outerSize / 2.0)}\" r=\"{middleSize / 2.0}\" fill=\"{background}\"{bgOpacity}/>");
                svg.Append(CultureInfo.InvariantCulture, $"<circle cx=\"{x + (outerSize / 2.0)}\" cy=\"{y + (outerSize / 2.0)}\" r=\"{innerSize / 2.0}\" fill=\"{foreground}\"{fgOpacity}/>");
                return;
            }

            if (string.Equals(style, "Rounded", StringComparison.OrdinalIgnoreCase))
            {
                svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x}\" y=\"{y}\" width=\"{outerSize}\" height=\"{outerSize}\" rx=\"{moduleSize * 2.0}\" fill=\"{foreground}\"{fgOpacity}/>");
                svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x + middleOffset}\" y=\"{y + middleOffset}\" width=\"{middleSize}\" height=\"{middleSize}\" rx=\"{moduleSize}\" fill=\"{background}\"{bgOpacity}/>");
                svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x + innerOffset}\" y=\"{y + innerOffset}\" width=\"{innerSize}\" height=\"{innerSize}\" rx=\"{moduleSize}\" fill=\"{foreground}\"{fgOpacity}/>");
                return;
            }

            // Default square eye: three concentric rects with no rounding.
            svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x}\" y=\"{y}\" width=\"{outerSize}\" height=\"{outerSize}\" fill=\"{foreground}\"{fgOpacity}/>");
            svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x + middleOffset}\" y=\"{y + middleOffset}\" width=\"{middleSize}\" height=\"{middleSize}\" fill=\"{background}\"{bgOpacity}/>");
            svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x + innerOffset}\" y=\"{y + innerOffset}\" width=\"{innerSize}\" height=\"{innerSize}\" fill=\"{foreground}\"{fgOpacity}/>");
        }

        /// <summary>
        /// Embeds the logo file's bytes as a base64 data URI inside a square box centred on the
        /// canvas; the viewer keeps the aspect ratio within that box. A missing file or any failure
        /// leaves the SVG without a logo.
        /// </summary>
        private static void AppendSvgLogo(
            StringBuilder svg,
            CodeGenerationOptions options,
            int size,
            string foreground,
            string background,
            string fgOpacity,
            string bgOpacity)
        {
            if (!options.QrUseLogo
                || string.IsNullOrWhiteSpace(options.QrLogoPath)
                || !File.Exists(options.QrLogoPath))
            {
                return;
            }

            try
            {
                // An empty byte array means the file could not be cached, so nothing is written.
                var logoBytes = LoadLogoBytes(options.QrLogoPath);
                if (logoBytes.Length == 0)
                {
                    return;
                }

                // Same size rule as DrawPngLogo, but the box stays square here because the image
                // is not decoded to find its actual size.
                var logoSize = Math.Max(16, (size * GetRenderedLogoSizePercent(options)) / 100);
                var logoX = (size - logoSize) / 2;
                var logoY = (size - logoSize) / 2;

                // Same plate geometry as the PNG version, computed from the square box.
                if (options.QrLogoBackground)
                {
                    var plateRadius = Math.Max(2, logoSize / 18);
                    var logoPadding = Math.Max(3, logoSize / 32);
                    var outerPadding = logoPadding + plateRadius;
                    svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{logoX - outerPadding}\" y=\"{logoY - outerPadding}\" width=\"{logoSize + (outerPadding * 2)}\" height=\"{logoSize + (outerPadding * 2)}\" rx=\"{Math.Max(4, outerPadding)}\" fill=\"{foreground}\"{fgOpacity}/>");
                    svg.Append(CultureInfo.InvariantCulture, $"<rect x=\"{logoX - logoPadding}\" y=\"{logoY - logoPadding}\" width=\"{logoSize + (logoPadding * 2)}\" height=\"{logoSize + (logoPadding * 2)}\" rx=\"{Math.Max(3, logoPadding)}\" fill=\"{background}\"{bgOpacity}/>");
                }

                // The MIME type comes from the file extension only, so a file whose extension does
                // not match its content is embedded with the wrong type.
                svg.Append(CultureInfo.InvariantCulture, $"<image href=\"data:{GetMimeType(options.QrLogoPath)};base64,{Convert.ToBase64String(logoBytes)}\" x=\"{logoX}\" y=\"{logoY}\" width=\"{logoSize}\" height=\"{logoSize}\" preserveAspectRatio=\"xMidYMid meet\"/>");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills an axis-aligned rectangle pixel by pixel and clips it to the image, so shapes
        /// partly or wholly outside the canvas are safe to draw.
        /// </summary>
        private static void FillRect(Image<Rgba32> image, int x, int y, int width, int height, Rgba32 color)
        {
            var left = Math.Max(0, x);
            var top = Math.Max(0, y);
            var right = Math.Min(image.Width, x + width);
            var bottom = Math.Min(image.Height, y + height);

            for (var row = top; row < bottom; row++)
            {
                for (var col = left; col < right; col++)
                {
                    image[col, row] = color;
                }
            }
        }

        /// <summary>
        /// Default of 18% applies only when options is null; the result is always within 4..28, so
        /// 40 becomes 28 and 2 becomes 4.
        /// </summary>
        private static int GetRenderedLogoSizePercent(CodeGenerationOptions? options)
        {
            return Math.Clamp(options?.QrLogoSizePercent ?? 18, 4, MaxRenderedLogoSizePercent);
        }

        /// <summary>
        /// Returns a private copy of the cached logo that the caller owns and must dispose, or null
        /// when nothing is cached.
        /// </summary>
        private static Image<Rgba32>? LoadLogoImageClone(string path)
        {
            EnsureLogoCache(path);
            lock (LogoCacheLock)
            {
                // The clone is made under the lock so another thread cannot dispose or replace the
                // cached image while it is being copied.
                return _cachedLogoImage?.Clone();
            }
        }

        /// <summary>
        /// Returns a copy of the cached file bytes, or an empty array when nothing is cached.
        /// </summary>
        private static byte[] LoadLogoBytes(string path)
        {
            EnsureLogoCache(path);
            lock (LogoCacheLock)
            {
                return _cachedLogoBytes.Length == 0 ? Array.Empty<byte>() : _cachedLogoBytes.ToArray();
            }
        }

        /// <summary>
        /// Loads the logo into the cache unless the same path, compared without regard to case,
        /// with the same last write time is already there, so editing the file on disk causes a
        /// reload on the next call. A path that does not exist leaves the cache as it was.
        /// </summary>
        private static void EnsureLogoCache(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            // Read outside the lock; the file can still change between this read and the load
            // below.
            var writeTimeUtc = File.GetLastWriteTimeUtc(path);
            lock (LogoCacheLock)
            {
                if (string.Equals(_cachedLogoPath, path, StringComparison.OrdinalIgnoreCase)
                    && _cachedLogoWriteTimeUtc == writeTimeUtc
                    && _cachedLogoImage != null)
                {
                    return;
                }

                // The new image is decoded before the old one is disposed, so if reading or
                // decoding throws, the previous cache entry stays complete and the exception goes
                // to the caller.
                var bytes = File.ReadAllBytes(path);
                var image = Image.Load<Rgba32>(bytes);
                _cachedLogoImage?.Dispose();
                _cachedLogoPath = path;
                _cachedLogoWriteTimeUtc = writeTimeUtc;
                _cachedLogoBytes = bytes;
                _cachedLogoImage = image;
            }
        }

        /// <summary>
        /// Fills a rectangle with rounded corners, clipped to the image. The corner radius is
        /// capped at half the shorter side, so a huge radius yields a stadium or circle shape.
        /// </summary>
        private static void FillRoundedRect(
            Image<Rgba32> image,
            int x,
            int y,
            int width,
            int height,
            int radius,
            Rgba32 color)
        {
            var left = Math.Max(0, x);
            var top = Math.Max(0, y);
            var right = Math.Min(image.Width, x + width);
            var bottom = Math.Min(image.Height, y + height);
            // For a 10 x 10 rect with radius 8 this gives 5, so the shape becomes a circle.
            var safeRadius = Math.Max(0, Math.Min(radius, Math.Min(width, height) / 2));
            var radiusSquared = safeRadius * safeRadius;

            for (var row = top; row < bottom; row++)
            {
                for (var col = left; col < right; col++)
                {
                    // dx is the horizontal distance of a pixel from the nearest corner circle's
                    // centre column, or 0 when the pixel is in the straight middle band; dy works
                    // the same vertically.
                    double dx = 0;
                    if (col < x + safeRadius)
                    {
                        dx = (x + safeRadius) - col;
                    }
                    else if (col >= x + width - safeRadius)
                    {
                        dx = col - (x + width - safeRadius - 1);
                    }

                    double dy = 0;
                    if (row < y + safeRadius)
                    {
                        dy = (y + safeRadius) - row;
                    }
                    else if (row >= y + height - safeRadius)
                    {
                        dy = row - (y + height - safeRadius - 1);
                    }

                    // A pixel is filled when it lies in a straight band or inside a corner circle.
                    // With x 0, width 10 and radius 3, column 0 has dx 3 and column 9 has dx 9 - 6
                    // = 3, so the corner pixel (0,0) has 9 + 9 = 18 > 9 and stays unfilled.
                    if (dx == 0 || dy == 0 || (dx * dx) + (dy * dy) <= radiusSquared)
                    {
                        image[col, row] = color;
                    }
                }
            }
        }

        /// <summary>
        /// Fills a disc by testing each pixel centre, hence the +0.5, against the radius, looping
        /// only over the clipped bounding box.
        /// </summary>
        private static void FillCircle(Image<Rgba32> image, double centerX, double centerY, double radius, Rgba32 color)
        {
            var left = Math.Max(0, (int)Math.Floor(centerX - radius));
            var top = Math.Max(0, (int)Math.Floor(centerY - radius));
            var right = Math.Min(image.Width - 1, (int)Math.Ceiling(centerX + radius));
            var bottom = Math.Min(image.Height - 1, (int)Math.Ceiling(centerY + radius));
            var radiusSquared = radius * radius;

            for (var row = top; row <= bottom; row++)
            {
                for (var col = left; col <= right; col++)
                {
                    var dx = col + 0.5 - centerX;
                    var dy = row + 0.5 - centerY;
                    if ((dx * dx) + (dy * dy) <= radiusSquared)
                    {
                        image[col, row] = color;
                    }
                }
            }
        }

        /// <summary>
        /// Fills a square rotated 45 degrees; a pixel centre is inside when its horizontal plus
        /// vertical distance from the centre is at most radius.
        /// </summary>
        private static void FillDiamond(Image<Rgba32> image, double centerX, double centerY, double radius, Rgba32 color)
        {
            var left = Math.Max(0, (int)Math.Floor(centerX - radius));
            var top = Math.Max(0, (int)Math.Floor(centerY - radius));
            var right = Math.Min(image.Width - 1, (int)Math.Ceiling(centerX + radius));
            var bottom = Math.Min(image.Height - 1, (int)Math.Ceiling(centerY + radius));

            for (var row = top; row <= bottom; row++)
            {
                for (var col = left; col <= right; col++)
                {
                    var dx = Math.Abs(col + 0.5 - centerX);
                    var dy = Math.Abs(row + 0.5 - centerY);
                    if (dx + dy <= radius)
                    {
                        image[col, row] = color;
                    }
                }
            }
        }

        /// <summary>
        /// Writes a four-point polygon with its points at top, right, bottom and left, radius away
        /// from the centre, the vector form of FillDiamond.
        /// </summary>
        private static void AppendSvgDiamond(StringBuilder svg, double centerX, double centerY, double radius, string color, string opacity)
        {
            svg.Append(CultureInfo.InvariantCulture, $"<polygon points=\"{centerX},{centerY - radius} {centerX + radius},{centerY} {centerX},{centerY + radius} {centerX - radius},{centerY}\" fill=\"{color}\"{opacity}/>");
        }

        /// <summary>
        /// SVG fill colors are written as #RRGGBB; alpha travels separately through ToSvgOpacity.
        /// </summary>
        private static string ToSvgColor(Rgba32 color)
        {
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// Opaque colors add nothing; otherwise a fill-opacity attribute is returned with its
        /// leading space, ready to append after the fill, so alpha 128 gives fill-opacity="0.502".
        /// </summary>
        private static string ToSvgOpacity(Rgba32 color)
        {
            if (color.A >= 255)
            {
                return string.Empty;
            }

            return $@" fill-opacity=""{(color.A / 255.0).ToString("0.###", CultureInfo.InvariantCulture)}""";
        }

        /// <summary>
        /// Unknown or missing extensions default to image/png.
        /// </summary>
        private static string GetMimeType(string path)
        {
            return Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                ".svg" => "image/svg+xml",
                _ => "image/png"
            };
        }

        /// <summary>
        /// Packs the channels as 0xAARRGGBB, so opaque red becomes 0xFFFF0000; an alpha of 128 or
        /// more sets the sign bit, which makes the int negative with the same bit pattern.
        /// </summary>
        private static int ToArgbInt(Rgba32 color)
        {
            return (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;
        }

        /// <summary>
        /// Accepts 6 hex digits as RRGGBB with full opacity or 8 as AARRGGBB with alpha first, each
        /// with or without a leading #. Blank text, other lengths and non-hex characters all return
        /// the fallback.
        /// </summary>
        private static Rgba32 ParseRgba(string? value, Rgba32 fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            // TrimStart removes every leading #, so "##FF0000" is also read as red.
            var text = value.Trim().TrimStart('#');
            try
            {
                if (text.Length == 6)
                {
                    var r = byte.Parse(text.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    var g = byte.Parse(text.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    var b = byte.Parse(text.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    return new Rgba32(r, g, b, 255);
                }

                // Alpha comes first in the 8-digit form, so "80FF0000" is red at alpha 128.
                if (text.Length == 8)
                {
                    var a = byte.Parse(text.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    var r = byte.Parse(text.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    var g = byte.Parse(text.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    var b = byte.Parse(text.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    return new Rgba32(r, g, b, a);
                }
            }
            catch
            {
                // Hex parse failures give the fallback color instead of an exception.
                return fallback;
            }

            return fallback;
        }
    }
}
