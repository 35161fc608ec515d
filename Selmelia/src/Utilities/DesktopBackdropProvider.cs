/*
 * Builds an image brush holding the slice of the desktop wallpaper that lies behind a WPF element,
 * so the element can paint it as its background. CreateBrushForElement turns the element's size
 * into device pixels and its origin into screen coordinates. CreateWallpaperCrop then finds and
 * decodes the wallpaper file and asks GetWallpaperPlacement where the image sits on the monitor
 * under that point. It renders the shifted image into a bitmap of exactly the element's pixel
 * size. Each call reads the file again, and the results are frozen so they can be shared across
 * threads.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Supplies element-relative desktop wallpaper brushes.
    /// </summary>
    public static class DesktopBackdropProvider
    {
        private const int SPI_GETDESKWALLPAPER = 0x73;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SystemParametersInfo(int action, int param, StringBuilder value, int winIni);

        /// <summary>
        /// Creates a frozen brush holding the part of the wallpaper behind the element's
        /// current screen position.
        /// </summary>
        public static ImageBrush? CreateBrushForElement(FrameworkElement? element)
        {
            // Elements not yet laid out, or one pixel or smaller, yield null rather than an empty
            // bitmap.
            if (element == null || element.ActualWidth <= 1 || element.ActualHeight <= 1) return null;
            var source = PresentationSource.FromVisual(element);
            if (source?.CompositionTarget == null) return null;
            // TransformToDevice scales device-independent units to physical pixels; at 150%
            // scaling M11 is 1.5, so a 200-unit-wide element needs a 300-pixel crop.
            var matrix = source.CompositionTarget.TransformToDevice;
            var screenPoint = element.PointToScreen(new Point(0, 0));
            int width = Math.Max(1, (int)Math.Ceiling(element.ActualWidth * matrix.M11));
            int height = Math.Max(1, (int)Math.Ceiling(element.ActualHeight * matrix.M22));
            var wallpaper = CreateWallpaperCrop(screenPoint, width, height);
            if (wallpaper == null) return null;
            // Fill stretches the pixel-sized crop back over the element's device-independent
            // bounds.
            var brush = new ImageBrush(wallpaper)
            {
                Stretch = Stretch.Fill,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                TileMode = TileMode.None
            };
            brush.Freeze();
            return brush;
        }

        private static BitmapSource? CreateWallpaperCrop(Point screenPoint, int width, int height)
        {
            string? sourcePath = GetWallpaperPath();
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;
            BitmapFrame? wallpaper;
            try
            {
                // CacheOption::OnLoad copies pixels while the stream is still available.
                using var stream = File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                wallpaper = decoder.Frames.Count > 0 ? decoder.Frames[0] : null;
                wallpaper?.Freeze();
            }
            catch { return null; }
            if (wallpaper == null || wallpaper.PixelWidth <= 0 || wallpaper.PixelHeight <= 0) return null;
            // Only the monitor containing the element's top-left corner decides the wallpaper
            // placement.
            var monitor = WinForms.Screen.FromPoint(new System.Drawing.Point((int)Math.Round(screenPoint.X), (int)Math.Round(screenPoint.Y)));
            GetWallpaperPlacement(monitor.Bounds, wallpaper, out double x, out double y, out double drawW, out double drawH);
            var visual = new DrawingVisual();
            using (var draw = visual.RenderOpen())
            {
                draw.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
                // Subtracting the element's screen origin puts the element's corner at the crop's
                // origin; with the image placed at (0,0) and the element at (300,200), the image
                // is drawn at (-300,-200).
                draw.DrawImage(wallpaper, new Rect(x - screenPoint.X, y - screenPoint.Y, drawW, drawH));
            }
            // At 96 DPI one drawing unit is one pixel, matching the pixel width and height
            // computed by the caller.
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        private static string? GetWallpaperPath()
        {
            try
            {
                var buffer = new StringBuilder(1024);
                // The system call comes first; if it fails or names a missing file, the registry
                // value and then the roaming-profile copy are tried.
                if (SystemParametersInfo(SPI_GETDESKWALLPAPER, buffer.Capacity, buffer, 0))
                {
                    var path = buffer.ToString();
                    if (File.Exists(path)) return path;
                }
            }
            catch { }
            try
            {
                using var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
                var path = desktop?.GetValue("WallPaper") as string;
                if (File.Exists(path)) return path;
            }
            catch { }
            var transcoded = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Themes\TranscodedWallpaper");
            return File.Exists(transcoded) ? transcoded : null;
        }

        private static void GetWallpaperPlacement(System.Drawing.Rectangle screen, BitmapSource wallpaper, out double x, out double y, out double width, out double height)
        {
            // These defaults apply when the registry values are absent or unreadable; "10" falls
            // through to the final covering scale.
            string style = "10", tile = "0";
            try
            {
                using var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
                style = desktop?.GetValue("WallpaperStyle")?.ToString() ?? style;
                tile = desktop?.GetValue("TileWallpaper")?.ToString() ?? tile;
            }
            catch { }
            double sourceW = wallpaper.PixelWidth, sourceH = wallpaper.PixelHeight, scale;
            // Tiling and style "0" keep the natural size, "2" stretches to the monitor bounds
            // exactly, "6" scales so the whole image fits, and any other style scales so the image
            // covers the monitor.
            if (tile == "1") scale = 1;
            else if (style == "2") { width = screen.Width; height = screen.Height; x = screen.Left; y = screen.Top; return; }
            else if (style == "6") scale = Math.Min(screen.Width / sourceW, screen.Height / sourceH);
            else if (style == "0") scale = 1;
            else scale = Math.Max(screen.Width / sourceW, screen.Height / sourceH);
            width = sourceW * scale; height = sourceH * scale;
            // The scaled image is centred on the monitor; a 1000x1000 image covering a monitor at
            // (0,0) of 1920x1080 scales by 1.92 to 1920x1920, so y is -420.
            x = screen.Left + (screen.Width - width) / 2;
            y = screen.Top + (screen.Height - height) / 2;
        }
    }
}
