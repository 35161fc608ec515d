// Stand-in for the PdfiumViewer library, which no package registry serves here.
// Holds only the members that Selmelia calls and hands them on to PDFtoImage (PDFium through SkiaSharp):
// page count and sizes come from PDFium; a rendered page comes back as a System.Drawing bitmap, which
// System.Drawing can make only on Windows (elsewhere Render throws PlatformNotSupportedException).
using System.Drawing;
using PDFtoImage;
using SkiaSharp;

namespace PdfiumViewer
{
    [Flags]
    public enum PdfRenderFlags
    {
        None = 0,
        Transparent = 1,
    }

    public sealed class PdfDocument : IDisposable
    {
        private readonly byte[] _pdf;

        private PdfDocument(byte[] pdf)
        {
            _pdf = pdf;
            PageSizes = Conversion.GetPageSizes(pdf);
        }

        public static PdfDocument Load(string path) => new(File.ReadAllBytes(path));

        public int PageCount => PageSizes.Count;

        /// <summary>Page sizes in points (1/72 inch).</summary>
        public IList<SizeF> PageSizes { get; }

        /// <summary>Renders a page at the given resolution on white. PDFtoImage has no print mode, so forPrinting changes nothing.</summary>
        public Image Render(int page, float dpiX, float dpiY, bool forPrinting) =>
            Render(page, dpiX, dpiY, PdfRenderFlags.None);

        /// <summary>Renders a page scaled to width x height pixels on white.</summary>
        public Image Render(int page, int width, int height, float dpiX, float dpiY, bool forPrinting) =>
            Render(page, width, height, dpiX, transparent: false);

        public Image Render(int page, float dpiX, float dpiY, PdfRenderFlags flags) =>
            Render(page, Pixels(PageSizes[page].Width, dpiX), Pixels(PageSizes[page].Height, dpiY), dpiX,
                flags.HasFlag(PdfRenderFlags.Transparent));

        private Image Render(int page, int width, int height, float dpi, bool transparent)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("PdfiumViewer pages render to System.Drawing images, which need Windows.");
            using var png = new MemoryStream();
            Conversion.SavePng(png, _pdf, page, null, new RenderOptions
            {
                Dpi = (int)Math.Round(dpi),
                Width = width,
                Height = height,
                BackgroundColor = transparent ? SKColors.Transparent : SKColors.White
            });
            // A GDI+ image keeps reading its stream, so it gets a stream of its own that is never closed.
            return Image.FromStream(new MemoryStream(png.ToArray()));
        }

        private static int Pixels(float points, float dpi) => Math.Max(1, (int)Math.Round(points * dpi / 72.0));

        public void Dispose()
        {
        }
    }
}
