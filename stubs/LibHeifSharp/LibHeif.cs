// Stand-in for the LibHeifSharp library (a binding to the native libheif codec), which no package registry serves here.
// Plain stand-in: the types and members that ImageProcessor names. No decoder is reported, and opening a context
// refuses with NotSupportedException, which every caller's catch (Exception) block turns into its own failure result.
using System.Windows.Media.Imaging;

namespace LibHeifSharp
{
    public enum HeifCompressionFormat { Hevc, Av1 }

    public enum HeifColorspace { Rgb }

    public enum HeifChroma { InterleavedRgb24, InterleavedRgba32 }

    public enum HeifChannel { Interleaved }

    public enum ColorPrimaries { Bt709 }

    public enum TransferCharacteristics { Srgb }

    public enum MatrixCoefficients { Identity, Bt601Or470BG }

    public static class LibHeifInfo
    {
        public static bool HaveDecoder(HeifCompressionFormat format) => false;

        internal static NotSupportedException Unavailable() =>
            new("libheif is not available in this build: no registry serves LibHeifSharp, so HEIF/AVIF encoding and decoding cannot run.");
    }

    public sealed class HeifContext : IDisposable
    {
        /// <summary>
        /// In LibHeifSharp the parameterless constructor makes an empty context to encode into, and
        /// the path constructor reads that file; here both throw before looking at any argument.
        /// </summary>
        public HeifContext() => throw LibHeifInfo.Unavailable();

        public HeifContext(string path) => throw LibHeifInfo.Unavailable();

        public IReadOnlyList<HeifEncoderDescriptor> GetEncoderDescriptors(HeifCompressionFormat format) => throw LibHeifInfo.Unavailable();

        public HeifEncoder GetEncoder(HeifEncoderDescriptor descriptor) => throw LibHeifInfo.Unavailable();

        public void EncodeImage(HeifImage image, HeifEncoder encoder, HeifEncodingOptions options) => throw LibHeifInfo.Unavailable();

        public void WriteToFile(string path) => throw LibHeifInfo.Unavailable();

        public HeifImageHandle GetPrimaryImageHandle() => throw LibHeifInfo.Unavailable();

        public void Dispose()
        {
        }
    }

    public sealed class HeifEncoderDescriptor
    {
        private HeifEncoderDescriptor()
        {
        }
    }

    public sealed class HeifEncoder : IDisposable
    {
        private HeifEncoder()
        {
        }

        public void SetLossless(bool lossless) => throw LibHeifInfo.Unavailable();

        public void SetLossyQuality(int quality) => throw LibHeifInfo.Unavailable();

        public void Dispose()
        {
        }
    }

    public sealed class HeifEncodingOptions
    {
        public bool SaveAlphaChannel { get; set; }
    }

    public sealed class HeifImageHandle
    {
        private HeifImageHandle()
        {
        }

        public int Width => throw LibHeifInfo.Unavailable();
        public int Height => throw LibHeifInfo.Unavailable();
        public bool HasAlphaChannel => throw LibHeifInfo.Unavailable();

        public HeifImage Decode(HeifColorspace colorspace, HeifChroma chroma) => throw LibHeifInfo.Unavailable();
    }

    public sealed class HeifImage : IDisposable
    {
        public HeifImage(int width, int height, HeifColorspace colorspace, HeifChroma chroma) => throw LibHeifInfo.Unavailable();

        public HeifNclxColorProfile? NclxColorProfile { get; set; }
        public HeifIccColorProfile? IccColorProfile { get; set; }

        public void AddPlane(HeifChannel channel, int width, int height, int bitDepth) => throw LibHeifInfo.Unavailable();

        public HeifPlaneData GetPlane(HeifChannel channel) => throw LibHeifInfo.Unavailable();

        public BitmapSource ToBitmapSource() => throw LibHeifInfo.Unavailable();

        public void Dispose()
        {
        }
    }

    public sealed class HeifPlaneData
    {
        private HeifPlaneData()
        {
        }

        public IntPtr Scan0 => throw LibHeifInfo.Unavailable();
        public int Stride => throw LibHeifInfo.Unavailable();
    }

    public sealed class HeifNclxColorProfile
    {
        /// <summary>
        /// The arguments are dropped here, while LibHeifSharp keeps them for the native profile;
        /// since the HeifImage constructor always throws, nothing here ever uses such a profile.
        /// </summary>
        public HeifNclxColorProfile(ColorPrimaries colorPrimaries, TransferCharacteristics transferCharacteristics,
            MatrixCoefficients matrixCoefficients, bool fullRange)
        {
        }
    }

    public sealed class HeifIccColorProfile
    {
        public HeifIccColorProfile(byte[] iccProfileBytes)
        {
        }
    }
}
