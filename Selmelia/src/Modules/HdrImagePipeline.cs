using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selmelia.Views;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Selmelia.Modules
{
    /// <summary>
    /// What HDR preparation produced: a tone-mapped intermediate that the rest of the conversion
    /// reads (deleted on Dispose), or the final output already written (Completed).
    /// </summary>
    public sealed class HdrPreProcessResult : IDisposable
    {
        public bool Success { get; init; }
        public bool Completed { get; init; }
        public string? IntermediatePath { get; init; }

        public void Dispose()
        {
            try
            {
                if (!string.IsNullOrEmpty(IntermediatePath) && File.Exists(IntermediatePath))
                    File.Delete(IntermediatePath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Tone-maps HDR sources (Radiance .hdr, OpenEXR, PFM) to SDR before ImageProcessor routes the
    /// file: FFmpeg decodes them to 32-bit float PFM, and exposure, the tone-mapping curve,
    /// highlight compression and gamma from the options are applied here.
    /// </summary>
    public static class HdrImagePipeline
    {
        private static readonly HashSet<string> HdrSourceExtensions = new(StringComparer.OrdinalIgnoreCase) { ".hdr", ".exr", ".pfm" };
        private static readonly HashSet<string> HdrCapableOutputs = new(StringComparer.OrdinalIgnoreCase) { ".hdr", ".exr", ".pfm", ".tif", ".tiff", ".avif", ".jxl" };

        /// <summary>
        /// Returns null when the source is not HDR, HDR processing is off, or the HDR is kept for a
        /// target that can hold it; otherwise the tone-mapped result.
        /// </summary>
        public static async Task<HdrPreProcessResult?> PrepareSourceAsync(string inputPath, string outputPath, ImageConversionOptions? options)
        {
            options ??= new ImageConversionOptions();
            string inputExt = Path.GetExtension(inputPath);
            string outputExt = Path.GetExtension(outputPath).ToLowerInvariant();
            if (!options.EnableHdrProcessing || !HdrSourceExtensions.Contains(inputExt))
                return null;
            // Auto and PreserveHdr keep HDR for targets that can store it; ForceTonemap always maps.
            if (options.HdrOutput != ImageConversionOptions.HdrOutputIntent.ForceTonemap && HdrCapableOutputs.Contains(outputExt))
                return null;

            string pfmPath = inputPath;
            bool ownsPfm = false;
            try
            {
                if (!inputExt.Equals(".pfm", StringComparison.OrdinalIgnoreCase))
                {
                    // Without FFmpeg the source goes on unchanged and the normal chain reports it.
                    if (!VideoProcessor.TryFindFFmpegPath(out var ffmpegPath))
                        return null;
                    pfmPath = Path.Combine(Path.GetTempPath(), $"selmelia_hdr_{Guid.NewGuid():N}.pfm");
                    ownsPfm = true;
                    var (exitCode, _) = await ImageProcessor.RunToolAsync(ffmpegPath!,
                        $"-hide_banner -loglevel error -y -i \"{inputPath}\" -frames:v 1 -pix_fmt gbrpf32le -c:v pfm -f image2 \"{pfmPath}\"",
                        null, "FFmpeg HDR decode", CancellationToken.None);
                    if (exitCode != 0 || !File.Exists(pfmPath))
                        return new HdrPreProcessResult { Success = false };
                }

                // A PNG target with nothing left to resize, recolour or sharpen is written directly.
                bool direct = outputExt == ".png"
                    && options.Resize == ImageConversionOptions.ResizeMode.Original
                    && options.ColorMode == ImageConversionOptions.ColorHandling.KeepOriginal
                    && !options.ApplySharpen;
                string target = direct ? outputPath : Path.Combine(Path.GetTempPath(), $"selmelia_hdr_{Guid.NewGuid():N}.png");
                await Task.Run(() => WriteToneMapped(pfmPath, target, options));
                return direct
                    ? new HdrPreProcessResult { Success = true, Completed = true }
                    : new HdrPreProcessResult { Success = true, IntermediatePath = target };
            }
            catch (Exception)
            {
                return new HdrPreProcessResult { Success = false };
            }
            finally
            {
                if (ownsPfm)
                {
                    try { if (File.Exists(pfmPath)) File.Delete(pfmPath); } catch { }
                }
            }
        }

        private static void WriteToneMapped(string pfmPath, string pngPath, ImageConversionOptions options)
        {
            var (width, height, channels, pixels) = ReadPfm(pfmPath);
            double exposure = Math.Pow(2, options.HdrExposure);
            // Highlight compression moves the white point: 1.2 gives the usual 11.2 of the filmic curve.
            double white = 11.2 * Math.Max(0.2, options.HdrHighlightCompression) / 1.2;
            double inverseGamma = 1.0 / Math.Max(0.1, options.HdrGamma);
            // The filmic curve runs at twice the exposure, so its white point is read at white / 2.
            double toneWhite = ToneMap(options.HdrToneMapping == ImageConversionOptions.HdrToneMappingMode.Filmic ? white / 2 : white, white, options.HdrToneMapping);

            double Map(float value)
            {
                double x = Math.Max(0, value * exposure);
                double mapped = options.HdrToneMapping == ImageConversionOptions.HdrToneMappingMode.Reinhard
                    ? ToneMap(x, white, options.HdrToneMapping)
                    : ToneMap(x, white, options.HdrToneMapping) / toneWhite;
                return Math.Pow(Math.Clamp(mapped, 0, 1), inverseGamma);
            }

            if (options.HdrPrefer16Bit)
            {
                SavePng(pngPath, width, height, channels, pixels, v => Math.Round(Map(v) * 65535),
                    (r, g, b) => new Rgb48((ushort)r, (ushort)g, (ushort)b));
            }
            else
            {
                SavePng(pngPath, width, height, channels, pixels, v => Math.Round(Map(v) * 255),
                    (r, g, b) => new Rgb24((byte)r, (byte)g, (byte)b));
            }
        }

        /// <summary>
        /// Writes the pixels as a PNG of TPixel: toLevel turns a sample into its rounded channel
        /// level, and a one-channel (grey) map uses its level for all three channels.
        /// </summary>
        private static void SavePng<TPixel>(string pngPath, int width, int height, int channels, float[] pixels,
            Func<float, double> toLevel, Func<double, double, double, TPixel> toPixel)
            where TPixel : unmanaged, IPixel<TPixel>
        {
            using var image = new Image<TPixel>(width, height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * channels;
                    double r = toLevel(pixels[i]);
                    double g = channels == 3 ? toLevel(pixels[i + 1]) : r;
                    double b = channels == 3 ? toLevel(pixels[i + 2]) : r;
                    image[x, y] = toPixel(r, g, b);
                }
            }
            image.SaveAsPng(pngPath);
        }

        /// <summary>
        /// Reinhard (extended, white maps to 1), filmic (Hable) and ACES (Narkowicz fit) curves.
        /// </summary>
        private static double ToneMap(double x, double white, ImageConversionOptions.HdrToneMappingMode mode)
        {
            switch (mode)
            {
                case ImageConversionOptions.HdrToneMappingMode.Filmic:
                    static double Hable(double v) => ((v * (0.15 * v + 0.05) + 0.004) / (v * (0.15 * v + 0.5) + 0.06)) - 0.02 / 0.3;
                    return Hable(2 * x);
                case ImageConversionOptions.HdrToneMappingMode.Aces:
                    return x * (2.51 * x + 0.03) / (x * (2.43 * x + 0.59) + 0.14);
                default:
                    return x * (1 + x / (white * white)) / (1 + x);
            }
        }

        /// <summary>
        /// Reads a Portable Float Map ("PF" colour or "Pf" grey) into rows top to bottom.
        /// </summary>
        private static (int width, int height, int channels, float[] pixels) ReadPfm(string path)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            string magic = ReadToken(fs);
            int channels = magic == "PF" ? 3 : magic == "Pf" ? 1 : throw new InvalidDataException("Not a PFM file.");
            int width = int.Parse(ReadToken(fs), System.Globalization.CultureInfo.InvariantCulture);
            int height = int.Parse(ReadToken(fs), System.Globalization.CultureInfo.InvariantCulture);
            double scale = double.Parse(ReadToken(fs), System.Globalization.CultureInfo.InvariantCulture);
            bool littleEndian = scale < 0;

            int rowFloats = width * channels;
            var row = new byte[rowFloats * 4];
            var pixels = new float[rowFloats * height];
            // PFM stores the bottom row first.
            for (int y = height - 1; y >= 0; y--)
            {
                fs.ReadExactly(row);
                for (int i = 0; i < rowFloats; i++)
                {
                    var span = row.AsSpan(i * 4, 4);
                    pixels[y * rowFloats + i] = littleEndian
                        ? System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(span)
                        : System.Buffers.Binary.BinaryPrimitives.ReadSingleBigEndian(span);
                }
            }
            return (width, height, channels, pixels);
        }

        /// <summary>
        /// Reads one whitespace-delimited header token and the single whitespace byte after it.
        /// </summary>
        private static string ReadToken(Stream stream)
        {
            var token = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                if (char.IsWhiteSpace((char)b))
                {
                    if (token.Length > 0) break;
                    continue;
                }
                token.Append((char)b);
            }
            return token.ToString();
        }
    }
}
