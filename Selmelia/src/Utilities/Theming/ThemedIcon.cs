/*
 * Renders a small theme-aware icon as the control's content and rebuilds it whenever one of its
 * three icon properties changes or the application raises its theme-changed event. Refresh picks a
 * token, either from the application-level "ThemeIcons" resource keyed by IconKey or from the
 * control's own defaults. BuildVisual turns that token into a visual in a fixed order: it tries
 * vector path data first, then an image file from the current theme, and otherwise falls back to a
 * text glyph. Colours come from the token when it sets one, and from the app's primary foreground
 * brush when it does not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Selmelia.Utilities.Theming
{
    public class ThemedIcon : ContentControl
    {
        /// <summary>
        /// Each property defaults to an empty string and shares OnIconChanged, so setting any of
        /// them to a different value rebuilds the content right away.
        /// </summary>
        public static readonly DependencyProperty IconKeyProperty = DependencyProperty.Register(nameof(IconKey), typeof(string), typeof(ThemedIcon), new PropertyMetadata("", OnIconChanged));
        public static readonly DependencyProperty DefaultGlyphProperty = DependencyProperty.Register(nameof(DefaultGlyph), typeof(string), typeof(ThemedIcon), new PropertyMetadata("", OnIconChanged));
        public static readonly DependencyProperty DefaultPathDataProperty = DependencyProperty.Register(nameof(DefaultPathData), typeof(string), typeof(ThemedIcon), new PropertyMetadata("", OnIconChanged));
        public string IconKey { get => (string)GetValue(IconKeyProperty); set => SetValue(IconKeyProperty, value); }
        public string DefaultGlyph { get => (string)GetValue(DefaultGlyphProperty); set => SetValue(DefaultGlyphProperty, value); }
        public string DefaultPathData { get => (string)GetValue(DefaultPathDataProperty); set => SetValue(DefaultPathDataProperty, value); }
        public ThemedIcon()
        {
            // The Viewbox and Image built later copy Width and Height, so these 16x16 defaults set
            // the size of path and image icons unless a caller overrides them.
            Width = 16; Height = 16;
            HorizontalContentAlignment = HorizontalAlignment.Center;
            VerticalContentAlignment = VerticalAlignment.Center;
            // Removing the handler before adding it leaves exactly one subscription, even though
            // the constructor already subscribed. Reloading after an Unloaded also re-attaches it,
            // and Refresh then picks up any theme change missed while detached.
            Loaded += (_, _) =>
            {
                App.ThemeChanged -= Refresh;
                App.ThemeChanged += Refresh;
                Refresh();
            };
            Unloaded += (_, _) => App.ThemeChanged -= Refresh;
            // This subscribes before the control is loaded, so a theme change can refresh the icon
            // even if Loaded never fires.
            App.ThemeChanged += Refresh;
        }
        private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ThemedIcon icon) icon.Refresh();
        }
        private void Refresh()
        {
            ThemeIconToken? token = null;
            try
            {
                // Only a Dictionary<string, ThemeIconToken>, the type of ThemeDefinition.Icons, is
                // accepted. A blank key, a missing resource or a resource of another type leaves
                // token null, and any exception during the lookup also ends in the fallback.
                if (!string.IsNullOrWhiteSpace(IconKey) && Application.Current?.Resources["ThemeIcons"] is Dictionary<string, ThemeIconToken> icons)
                    icons.TryGetValue(IconKey, out token);
            }
            catch { token = null; }
            // DefaultPathData wins over DefaultGlyph. For example, DefaultPathData "M0,0 L1,1"
            // yields Kind "Path" with that data, while a blank path with DefaultGlyph "X" yields
            // Kind "Glyph" with "X".
            token ??= new ThemeIconToken { Kind = string.IsNullOrWhiteSpace(DefaultPathData) ? "Glyph" : "Path", Value = string.IsNullOrWhiteSpace(DefaultPathData) ? DefaultGlyph : DefaultPathData };
            Content = BuildVisual(token);
        }
        private FrameworkElement BuildVisual(ThemeIconToken token)
        {
            string kind = token.Kind ?? "Glyph";
            string value = token.Value ?? "";
            Brush fg = ResolveForeground(token.Foreground);
            // Kind is compared case-insensitively. If Geometry.Parse rejects the data, the
            // exception is swallowed and control falls through to the later branches.
            if (kind.Equals("Path", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value))
            {
                try
                {
                    return new Viewbox
                    {
                        Width = Width,
                        Height = Height,
                        Child = new System.Windows.Shapes.Path { Data = Geometry.Parse(value), Fill = fg, Stretch = Stretch.Uniform }
                    };
                }
                catch { }
            }
            if (kind.Equals("Image", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value))
            {
                // Image values are resolved against the current theme. A missing file or a decode
                // failure skips to the glyph fallback.
                var path = ThemeResourceApplier.ResolveTexturePath(ThemeResourceApplier.CurrentTheme, value);
                if (File.Exists(path))
                {
                    try
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad decodes the whole file during EndInit instead of reading it
                        // lazily, and Freeze makes the bitmap immutable so it can be shared across
                        // threads.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(path, UriKind.Absolute);
                        bitmap.EndInit();
                        bitmap.Freeze();
                        return new Image { Source = bitmap, Stretch = Stretch.Uniform, Width = Width, Height = Height };
                    }
                    catch { }
                }
            }
            // Any kind other than Path or Image, and any Path or Image that failed, ends here. A
            // blank value shows DefaultGlyph instead.
            return new TextBlock
            {
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Text = string.IsNullOrWhiteSpace(value) ? DefaultGlyph : value,
                Foreground = fg,
                FontSize = Math.Max(10, Math.Min(64, FontSize > 0 ? FontSize : 16)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        private Brush ResolveForeground(string color)
        {
            // A colour set on the token is passed to CreatePreviewBrush, with opaque white given
            // as its second argument.
            if (!string.IsNullOrWhiteSpace(color))
                return ThemeResourceApplier.CreatePreviewBrush(color, "#FFFFFFFF");
            // FindResource throws when the key is absent, and a null Application.Current also
            // throws here; either way the catch falls back to white.
            try { return (Brush)Application.Current.FindResource("PrimaryForegroundBrush"); } catch { return Brushes.White; }
        }
    }
}
