/*
 * Turns a ThemeDefinition into brushes, colors, radii, textures and other values stored under
 * fixed string keys in the application's shared ResourceDictionary, so elements that look up those
 * keys follow the theme. Apply is the entry point: it builds the palette brushes, hands the combo
 * box, shape, texture and icon tokens to their own helpers, records a copy of the theme, and then
 * decides whether the ocean day-cycle mode runs. In that mode a DispatcherTimer, kept in static
 * fields with the application it updates, overwrites most palette brushes every thirty seconds
 * with colors interpolated from a table of hour-keyed frames and the local clock.
 * ApplyAnimatedAccent lays a one-off accent over whatever Apply left, and selected-item colors
 * pass through a contrast check against the item text. Every brush built here is frozen, so
 * changes are made by replacing dictionary entries, never by editing a brush.
 */
namespace Selmelia.Utilities.Theming
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using WpfColor = System.Windows.Media.Color;

    /// <summary>Applies validated theme tokens to the shared WPF resource dictionary.</summary>
    public static class ThemeResourceApplier
    {
        /// <summary>The current theme.</summary>
        public static ThemeDefinition CurrentTheme { get; private set; }

        /// <summary>
        /// Keyframes for the ocean day cycle, ordered by Hour across the local day from 0 to 24.
        /// Each array holds red, green and blue as fractions from 0 to 1, and the last number is
        /// the star weight. The 0 and 24 entries hold the same values, so the colors at the end of
        /// the day meet those at midnight without a jump. GetOceanDayCycleFrame needs the hours
        /// strictly ascending, because it only matches a pair where start.Hour &lt;= hour &lt;
        /// end.Hour.
        /// </summary>
        private static readonly OceanCycleFrame[] OceanDayCycleFrames = new[]
        {
            new OceanCycleFrame(0.0, new[] { 0.010, 0.040, 0.100 }, new[] { 0.050, 0.140, 0.270 }, new[] { 0.070, 0.090, 0.180 }, new[] { 0.780, 0.840, 1.000 }, 1.0),
            new OceanCycleFrame(5.0, new[] { 0.030, 0.060, 0.150 }, new[] { 0.120, 0.200, 0.320 }, new[] { 0.220, 0.180, 0.280 }, new[] { 0.950, 0.620, 0.520 }, 0.55),
            new OceanCycleFrame(7.0, new[] { 0.050, 0.100, 0.220 }, new[] { 0.500, 0.400, 0.420 }, new[] { 0.780, 0.550, 0.450 }, new[] { 1.000, 0.800, 0.500 }, 0.0),
            new OceanCycleFrame(12.0, new[] { 0.020, 0.160, 0.330 }, new[] { 0.100, 0.460, 0.620 }, new[] { 0.660, 0.800, 0.920 }, new[] { 1.000, 0.980, 0.900 }, 0.0),
            new OceanCycleFrame(17.0, new[] { 0.050, 0.100, 0.220 }, new[] { 0.500, 0.380, 0.400 }, new[] { 0.800, 0.520, 0.400 }, new[] { 1.000, 0.720, 0.450 }, 0.0),
            new OceanCycleFrame(19.0, new[] { 0.040, 0.070, 0.170 }, new[] { 0.200, 0.220, 0.360 }, new[] { 0.420, 0.260, 0.360 }, new[] { 1.000, 0.550, 0.450 }, 0.30),
            new OceanCycleFrame(21.0, new[] { 0.010, 0.040, 0.100 }, new[] { 0.070, 0.160, 0.290 }, new[] { 0.120, 0.130, 0.240 }, new[] { 0.780, 0.840, 1.000 }, 0.85),
            new OceanCycleFrame(24.0, new[] { 0.010, 0.040, 0.100 }, new[] { 0.050, 0.140, 0.270 }, new[] { 0.070, 0.090, 0.180 }, new[] { 0.780, 0.840, 1.000 }, 1.0)
        };

        /// <summary>
        /// Set only while the ocean cycle is active. StopOceanDayCycleTimer unhooks and clears it
        /// before any new timer is created, so at most one timer ticks at a time.
        /// </summary>
        private static DispatcherTimer _oceanDayCycleTimer;
        /// <summary>
        /// The application whose resources each tick rewrites. It is cleared together with the
        /// timer, and a null value makes the next tick stop the timer.
        /// </summary>
        private static Application _oceanDayCycleApplication;

        /// <summary>
        /// Applies a theme to WPF resources.
        /// </summary>
        public static void Apply(Application application, ThemeDefinition theme, SettingsData settings)
        {
            // A missing application or theme leaves every resource unchanged, including any ocean
            // timer that is already running.
            if (application == null || theme == null)
            {
                return;
            }

            settings ??= new SettingsData();
            ResourceDictionary resources = application.Resources;

            bool usesTransparentPanels = false;
            // Any non-blank effect other than "None" (case ignored) counts as a backdrop, which
            // drives ExpanderMaskedChromeOpacity below. Only effects prefixed "WebView:" count as
            // dedicated art. Dedicated art makes the content area and main navigation transparent,
            // turns on the popup overlay and makes the corner mask opaque.
            bool hasWebViewBackdrop = !string.IsNullOrWhiteSpace(theme.AnimatedBackgroundEffect)
                && !string.Equals(theme.AnimatedBackgroundEffect, "None", StringComparison.OrdinalIgnoreCase);
            bool hasDedicatedWebViewArt = hasWebViewBackdrop
                && theme.AnimatedBackgroundEffect.StartsWith("WebView:", StringComparison.OrdinalIgnoreCase);
            // Each brush takes a palette color with a fallback string, and the optional byte
            // replaces only the alpha while keeping the parsed RGB. Some fallbacks are other
            // palette strings, for example the secondary background falls back to the primary
            // background value, and Brush parses that string into the fallback color.
            var primaryBackground = Brush(theme.Palette.PrimaryBackground, "#FF1E1E1E", usesTransparentPanels ? (byte)245 : null);
            var primaryForeground = Brush(theme.Palette.PrimaryForeground, "#FFFFFFFF");
            var secondaryBackground = Brush(theme.Palette.SecondaryBackground, theme.Palette.PrimaryBackground, usesTransparentPanels ? (byte)246 : null);
            var navigationBackground = Brush(theme.Palette.NavigationBackground, "#FF2D2D30", usesTransparentPanels ? (byte)244 : null);
            var navigationItemHover = Brush(theme.Palette.NavigationItemHover, "#FF3E3E42", usesTransparentPanels ? (byte)244 : null);
            // Popups always get the primary background at alpha 255, whatever alpha the theme
            // color carries.
            var popupBackground = Brush(theme.Palette.PrimaryBackground, "#FF1E1E1E", 255);
            var windowBackground = Brush(theme.Palette.PrimaryBackground, "#FF1E1E1E", usesTransparentPanels ? (byte)168 : null);
            // With dedicated WebView art, the content area and main navigation are transparent so
            // the art behind the window shows through. Otherwise they use the ordinary palette
            // colors.
            var contentBackground = !hasDedicatedWebViewArt
                ? Brush(theme.Palette.PrimaryBackground, "#FF1E1E1E", usesTransparentPanels ? (byte)178 : null)
                : Brushes.Transparent;
            var mainNavigationBackground = !hasDedicatedWebViewArt
                ? Brush(theme.Palette.NavigationBackground, "#FF2D2D30", usesTransparentPanels ? (byte)182 : null)
                : Brushes.Transparent;
            var mainNavigationItemHover = Brush(theme.Palette.NavigationItemHover, "#FF3E3E42", usesTransparentPanels ? (byte)200 : null);
            var buttonBackground = Brush(theme.Palette.ButtonBackground, "#FF3E3E42", usesTransparentPanels ? (byte)228 : null);
            var buttonForeground = Brush(theme.Palette.ButtonForeground, theme.Palette.PrimaryForeground);
            var buttonHover = Brush(theme.Palette.ButtonHoverBackground, "#FFD17D1B", usesTransparentPanels ? (byte)235 : null);
            var cancelButton = Brush(theme.Palette.CancelButton, "#FF546E7A", usesTransparentPanels ? (byte)232 : null);
            var accent = Brush(theme.Palette.Accent, theme.Palette.ButtonHoverBackground);

            resources["PrimaryBackgroundBrush"] = primaryBackground;
            resources["PrimaryForegroundBrush"] = primaryForeground;
            resources["SecondaryBackgroundBrush"] = secondaryBackground;
            resources["NavigationBackgroundBrush"] = navigationBackground;
            resources["NavigationItemHoverBrush"] = navigationItemHover;
            resources["PopupBackgroundBrush"] = popupBackground;
            // The popup overlay reuses the window background brush only for dedicated art; in
            // every other case popups get no overlay.
            resources["PopupAnimatedOverlayBrush"] = hasDedicatedWebViewArt ? windowBackground : Brushes.Transparent;
            resources["AnimatedThemeFallbackBrush"] = hasDedicatedWebViewArt
                ? Brush(theme.Palette.PrimaryBackground, "#FF1E1E1E", 255)
                : Brush(theme.Palette.PrimaryBackground, "#FF1E1E1E", 255);
            resources["WindowBackgroundBrush"] = windowBackground;
            resources["ContentBackgroundBrush"] = contentBackground;
            resources["MainNavigationBackgroundBrush"] = mainNavigationBackground;
            resources["MainNavigationItemHoverBrush"] = mainNavigationItemHover;
            resources["ButtonBackgroundBrush"] = buttonBackground;
            resources["ButtonForegroundBrush"] = buttonForeground;
            resources["ButtonHoverBackgroundBrush"] = buttonHover;
            resources["CancelButtonBrush"] = cancelButton;
            resources["AccentBrush"] = accent;
            resources["AccentColorBrush"] = accent;
            resources["WindowBorderBrush"] = Brush("#33000000", "#33000000");
            resources["WindowEdgeOverlayBrush"] = Brushes.Transparent;
            // For dedicated art the corners are masked with the opaque primary background, with
            // the fixed string passed to Brush as its fallback. Without dedicated art the mask is
            // transparent.
            resources["WindowCornerMaskBrush"] = hasDedicatedWebViewArt
                ? Brush(theme.Palette.PrimaryBackground, "#FF032D45", 255)
                : Brushes.Transparent;
            resources["WindowEdgeOverlayThickness"] = new Thickness(0);
            // A value of 0.0 hides masked expander chrome whenever any backdrop effect is active,
            // including effects that are not WebView art.
            resources["ExpanderMaskedChromeOpacity"] = hasWebViewBackdrop ? 0.0 : 1.0;
            // The combo box helper runs here, before any code reads ComboBoxForegroundBrush or the
            // popup background back from resources, as ApplyAnimatedAccent does.
            ApplyComboBoxResources(resources, theme.ComboBox);
            ApplyShapeResources(resources, theme.Shapes);
            ApplyTextureResources(resources, theme);
            ApplyIconResources(resources, theme.Icons);
            // A blank effect is stored as "None", so readers of this key, including the ocean
            // timer's tick, always get a non-empty string.
            resources["AnimatedBackgroundEffect"] = string.IsNullOrWhiteSpace(theme.AnimatedBackgroundEffect) ? "None" : theme.AnimatedBackgroundEffect;
            resources["WaveformColor"] = ThemeColorParser.Parse(theme.WaveformColor, System.Windows.Media.Colors.LightGray);

            // Storing a copy means later edits to the caller's object do not change CurrentTheme.
            // SourceDirectory is assigned explicitly so that ResolveTexturePath resolves relative
            // textures for the copy the same way, whatever Clone copies.
            CurrentTheme = theme.Clone();
            CurrentTheme.SourceDirectory = theme.SourceDirectory;
            // This call must come last. For an ocean theme it overwrites many of the brushes set
            // above with the current frame. For any other theme it stops a timer left by an
            // earlier ocean theme, so that timer cannot overwrite this theme's brushes.
            ConfigureOceanDayCycleResources(application, theme);
        }

        /// <summary>Creates a brush for live previews without changing application resources.</summary>
        public static Brush CreatePreviewBrush(string value, string fallback = "#FF1E1E1E")
        {
            // Builds the brush the same way Apply does, but with no alpha override, and writes
            // nothing to resources.
            return Brush(value, fallback);
        }

        /// <summary>Applies a transient accent color over the loaded theme.</summary>
        public static void ApplyAnimatedAccent(Application application, string colorValue)
        {
            // If the application is missing or the color cannot be parsed, the method returns and
            // resources stay untouched.
            if (application == null || !ThemeColorParser.TryParse(colorValue, out WpfColor accent))
            {
                return;
            }

            ResourceDictionary resources = application.Resources;
            // The combo box gradients are mixes from this near-black navy toward the accent. For
            // an accent of (200, 100, 0) at 0.42, the result is (86, 46, 10); red is 4 + 196 x
            // 0.42 = 86.32, which rounds to 86.
            WpfColor deep = WpfColor.FromRgb(4, 7, 18);
            WpfColor comboStart = Mix(deep, accent, 0.42);
            WpfColor comboEnd = Mix(deep, accent, 0.62);

            // The alphas 166, 144 and 174 match those the ocean frame uses for the same keys. Only
            // accent-related keys are replaced, and backgrounds stay as Apply left them. A running
            // ocean timer rewrites these keys on its next tick.
            resources["NavigationItemHoverBrush"] = SolidBrush(WithAlpha(accent, 166));
            resources["MainNavigationItemHoverBrush"] = SolidBrush(WithAlpha(accent, 144));
            resources["ButtonHoverBackgroundBrush"] = SolidBrush(WithAlpha(accent, 174));
            resources["AccentBrush"] = SolidBrush(WithAlpha(accent, 210));
            resources["AccentColorBrush"] = SolidBrush(WithAlpha(accent, 210));
            resources["WaveformColor"] = accent;
            resources["ComboBox.Theme.Border"] = SolidBrush(WithAlpha(accent, 214));
            resources["ComboBox.Theme.MouseOver.Background"] = Gradient(WithAlpha(comboStart, 172), WithAlpha(comboEnd, 172));
            resources["ComboBox.Theme.Pressed.Background"] = Gradient(WithAlpha(comboEnd, 190), WithAlpha(accent, 190));
            resources["ComboBox.Theme.Item.MouseOver.Background"] = SolidBrush(WithAlpha(comboEnd, 220));
            // Reads the current combo foreground and popup background from resources, so the
            // result depends on Apply having run first. If either entry is missing or is not a
            // SolidColorBrush, a near-white text color or the deep navy is used in its place.
            resources["ComboBox.Theme.Item.Selected.Background"] = SolidBrush(
                EnsureReadableSelectionColor(
                    WithAlpha(accent, 230),
                    ResourceColor(resources, "ComboBoxForegroundBrush", WpfColor.FromRgb(248, 250, 252)),
                    ResourceColor(resources, "ComboBox.Theme.Popup.Background", deep)));
        }

        /// <summary>
        /// A null token set is replaced with default tokens, and dark gray strings serve as
        /// fallbacks for each brush.
        /// </summary>
        private static void ApplyComboBoxResources(ResourceDictionary resources, ThemeComboBoxTokens combo)
        {
            combo ??= new ThemeComboBoxTokens();
            resources["ComboBox.Theme.Background"] = Gradient(combo.Background, "#FF333333", "#FF222222");
            resources["ComboBox.Theme.MouseOver.Background"] = Gradient(combo.MouseOverBackground, "#FF444444", "#FF333333");
            resources["ComboBox.Theme.Pressed.Background"] = Gradient(combo.PressedBackground, "#FF555555", "#FF444444");
            resources["ComboBox.Theme.Border"] = Brush(combo.Border, "#FF606060");
            resources["ComboBox.Theme.Glyph"] = Brush(combo.Glyph, "#FFD0D0D0");
            resources["ComboBox.Theme.Input.Background"] = Brush(combo.InputBackground, "#FF333333");
            resources["ComboBox.Theme.Disabled.Background"] = Brush(combo.DisabledBackground, "#FF222222");
            // Blank optional item colors borrow from related tokens: the popup uses the input
            // background, item hover uses the hover gradient's start, item selected uses the
            // pressed gradient's start, and item text uses the glyph color.
            string popupBackground = string.IsNullOrWhiteSpace(combo.PopupBackground) ? combo.InputBackground : combo.PopupBackground;
            string itemMouseOver = string.IsNullOrWhiteSpace(combo.ItemMouseOverBackground) ? combo.MouseOverBackground.Start : combo.ItemMouseOverBackground;
            string itemSelected = string.IsNullOrWhiteSpace(combo.ItemSelectedBackground) ? combo.PressedBackground.Start : combo.ItemSelectedBackground;
            string itemForeground = string.IsNullOrWhiteSpace(combo.Text) ? combo.Glyph : combo.Text;
            // These colors are parsed for the contrast check, each with nested defaults. The
            // selected background is then adjusted until the item text is readable on it when
            // drawn over the popup.
            WpfColor popupColor = ThemeColorParser.Parse(popupBackground, ThemeColorParser.Parse(combo.InputBackground, System.Windows.Media.Colors.Transparent));
            WpfColor selectedColor = ThemeColorParser.Parse(itemSelected, ThemeColorParser.Parse(combo.PressedBackground.Start, System.Windows.Media.Colors.Transparent));
            WpfColor itemForegroundColor = ThemeColorParser.Parse(itemForeground, ThemeColorParser.Parse(combo.Glyph, System.Windows.Media.Colors.White));
            resources["ComboBox.Theme.Popup.Background"] = Brush(popupBackground, combo.InputBackground);
            resources["ComboBox.Theme.Item.MouseOver.Background"] = Brush(itemMouseOver, combo.MouseOverBackground.Start);
            resources["ComboBox.Theme.Item.Selected.Background"] = SolidBrush(
                EnsureReadableSelectionColor(
                    selectedColor,
                    itemForegroundColor,
                    popupColor));
            // Both keys receive the same brush value.
            resources["ComboBoxTextBrush"] = Brush(itemForeground, combo.Glyph);
            resources["ComboBoxForegroundBrush"] = Brush(itemForeground, combo.Glyph);
        }

        /// <summary>
        /// Clamps each shape value to a fixed range before building the WPF structs. NaN or
        /// infinite values become the range's minimum, so an invalid radius gives square corners.
        /// </summary>
        private static void ApplyShapeResources(ResourceDictionary resources, ThemeShapeTokens shapes)
        {
            shapes ??= new ThemeShapeTokens();
            double windowRadius = Clamp(shapes.WindowRadius, 0, 40);
            double panelRadius = Clamp(shapes.PanelRadius, 0, 32);
            double popupRadius = Clamp(shapes.PopupRadius, 0, 40);
            double buttonRadius = Clamp(shapes.ButtonRadius, 0, 24);
            double inputRadius = Clamp(shapes.InputRadius, 0, 20);
            double borderThickness = Clamp(shapes.BorderThickness, 0, 6);

            resources["WindowCornerRadius"] = new CornerRadius(windowRadius);
            // CornerRadius takes top-left, top-right, bottom-right and bottom-left, in that order.
            // So the title bar rounds both top corners, the sidebar the bottom-left, the content
            // area the bottom-right and the close button the top-right.
            resources["TitleBarCornerRadius"] = new CornerRadius(windowRadius, windowRadius, 0, 0);
            resources["SidebarCornerRadius"] = new CornerRadius(0, 0, 0, windowRadius);
            resources["ContentCornerRadius"] = new CornerRadius(0, 0, windowRadius, 0);
            resources["CloseButtonCornerRadius"] = new CornerRadius(0, windowRadius, 0, 0);
            resources["PanelCornerRadius"] = new CornerRadius(panelRadius);
            resources["PopupCornerRadius"] = new CornerRadius(popupRadius);
            resources["ButtonCornerRadius"] = new CornerRadius(buttonRadius);
            resources["InputCornerRadius"] = new CornerRadius(inputRadius);
            resources["ThemeBorderThickness"] = new Thickness(borderThickness);
            // Shadow and spacing values are stored as plain doubles. Spacing is kept between 0.75
            // and 1.5, so an invalid value gives the smallest scale, 0.75.
            resources["ThemeShadowBlurRadius"] = Clamp(shapes.ShadowBlur, 0, 80);
            resources["ThemeShadowOpacity"] = Clamp(shapes.ShadowOpacity, 0, 1);
            resources["ThemeSpacingScale"] = Clamp(shapes.SpacingScale, 0.75, 1.50);
        }

        /// <summary>
        /// A null texture set gives default tokens. TextureBrush resolves and loads each path, and
        /// each opacity is clamped to 0-1, with invalid values becoming 0.
        /// </summary>
        private static void ApplyTextureResources(ResourceDictionary resources, ThemeDefinition theme)
        {
            var textures = theme.Textures ?? new ThemeTextureTokens();
            resources["WindowTextureBrush"] = TextureBrush(theme, textures.Window);
            resources["SidebarTextureBrush"] = TextureBrush(theme, textures.Sidebar);
            resources["ContentTextureBrush"] = TextureBrush(theme, textures.Content);
            resources["ButtonTextureBrush"] = TextureBrush(theme, textures.Button);
            resources["InputTextureBrush"] = TextureBrush(theme, textures.Input);
            resources["PopupTextureBrush"] = TextureBrush(theme, textures.Popup);
            resources["WindowTextureOpacity"] = Clamp(textures.WindowOpacity, 0, 1);
            resources["SidebarTextureOpacity"] = Clamp(textures.SidebarOpacity, 0, 1);
            resources["ContentTextureOpacity"] = Clamp(textures.ContentOpacity, 0, 1);
            resources["ButtonTextureOpacity"] = Clamp(textures.ButtonOpacity, 0, 1);
            resources["InputTextureOpacity"] = Clamp(textures.InputOpacity, 0, 1);
            resources["PopupTextureOpacity"] = Clamp(textures.PopupOpacity, 0, 1);
        }

        private static void ApplyIconResources(ResourceDictionary resources, Dictionary<string, ThemeIconToken> icons)
        {
            // Always stores a new dictionary with case-insensitive keys, so lookups ignore case
            // and later changes to the theme's dictionary do not reach the resource. If icons
            // holds keys that differ only by case, the copy constructor throws.
            resources["ThemeIcons"] = icons != null
                ? new Dictionary<string, ThemeIconToken>(icons, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, ThemeIconToken>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any earlier timer is stopped first, so switching themes never leaves two timers or a
        /// stale application reference behind.
        /// </summary>
        private static void ConfigureOceanDayCycleResources(Application application, ThemeDefinition theme)
        {
            StopOceanDayCycleTimer();
            if (!IsOceanDayCycleTheme(theme))
            {
                return;
            }

            _oceanDayCycleApplication = application;
            // The first frame is applied at once, rather than after waiting thirty seconds for the
            // first tick.
            ApplyOceanDayCycleResourceFrame(application);
            // The timer is bound to the application's dispatcher at Background priority, so ticks
            // run on the UI thread after higher-priority work. The 30-second interval sets how
            // often the colors move along the cycle.
            _oceanDayCycleTimer = new DispatcherTimer(DispatcherPriority.Background, application.Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            _oceanDayCycleTimer.Tick += OceanDayCycleTimer_Tick;
            _oceanDayCycleTimer.Start();
        }

        private static void OceanDayCycleTimer_Tick(object sender, EventArgs e)
        {
            // Each tick re-checks the stored effect string, not the theme. If a later Apply
            // replaced the effect with a non-ocean one, the timer stops itself. A theme accepted
            // only by its Id, without an ocean effect, gets one frame from
            // ConfigureOceanDayCycleResources and then stops on the first tick.
            if (_oceanDayCycleApplication == null || !IsOceanDayCycleEffect(_oceanDayCycleApplication.Resources["AnimatedBackgroundEffect"] as string))
            {
                StopOceanDayCycleTimer();
                return;
            }

            ApplyOceanDayCycleResourceFrame(_oceanDayCycleApplication);
        }

        /// <summary>
        /// Can be called when no timer exists, and it always clears the application reference.
        /// Removing the Tick handler detaches the static method from the discarded timer.
        /// </summary>
        private static void StopOceanDayCycleTimer()
        {
            if (_oceanDayCycleTimer != null)
            {
                _oceanDayCycleTimer.Stop();
                _oceanDayCycleTimer.Tick -= OceanDayCycleTimer_Tick;
                _oceanDayCycleTimer = null;
            }

            _oceanDayCycleApplication = null;
        }

        private static bool IsOceanDayCycleTheme(ThemeDefinition theme)
        {
            // Accepts either the theme Id "Ocean Day Cycle" or one of the ocean WebView effects,
            // comparing both case-insensitively.
            return theme != null
                && (string.Equals(theme.Id, "Ocean Day Cycle", StringComparison.OrdinalIgnoreCase)
                    || IsOceanDayCycleEffect(theme.AnimatedBackgroundEffect));
        }

        private static bool IsOceanDayCycleEffect(string effect)
        {
            // Exactly three effect names enable the cycle, compared case-insensitively; a null
            // effect matches none of them.
            return string.Equals(effect, "WebView:OceanDayCycle", StringComparison.OrdinalIgnoreCase)
                || string.Equals(effect, "WebView:OceanDynamic", StringComparison.OrdinalIgnoreCase)
                || string.Equals(effect, "WebView:OceanSunset", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds one day-cycle palette from the local clock and writes it over the resources Apply
        /// set. The sun color is mixed toward a star blue by the frame's star weight when that
        /// weight exceeds 0.35. At midnight the weight is 1.0, so the sun becomes exactly the star
        /// blue (140, 158, 217); for example, 0.55 x 255 = 140.25 rounds to 140.
        /// </summary>
        private static void ApplyOceanDayCycleResourceFrame(Application application)
        {
            ResourceDictionary resources = application.Resources;
            OceanCycleFrame frame = GetOceanDayCycleFrame(DateTime.Now.TimeOfDay.TotalHours);
            WpfColor starBlue = ColorFromRgb(new[] { 0.55, 0.62, 0.85 }, 255);
            WpfColor sun = frame.Stars > 0.35 ? Mix(ColorFromRgb(frame.Sun, 255), starBlue, frame.Stars) : ColorFromRgb(frame.Sun, 255);
            WpfColor deep = ColorFromRgb(frame.Deep, 255);
            WpfColor shallow = ColorFromRgb(frame.Shallow, 255);
            WpfColor haze = ColorFromRgb(frame.Haze, 255);
            // The remaining colors are fixed blends of the frame's four colors; glass, for
            // instance, lies 30 percent of the way from deep to shallow. Most keys below use these
            // blends with fixed alphas.
            WpfColor glass = Mix(deep, shallow, 0.30);
            WpfColor accent = Mix(shallow, sun, 0.52);
            WpfColor secondaryAccent = Mix(shallow, sun, 0.32);
            WpfColor navigation = Mix(deep, haze, 0.28);

            resources["PrimaryBackgroundBrush"] = SolidBrush(WithAlpha(glass, 100));
            resources["SecondaryBackgroundBrush"] = SolidBrush(WithAlpha(Mix(glass, haze, 0.16), 116));
            resources["NavigationBackgroundBrush"] = SolidBrush(WithAlpha(deep, 138));
            resources["NavigationItemHoverBrush"] = SolidBrush(WithAlpha(accent, 166));
            resources["MainNavigationItemHoverBrush"] = SolidBrush(WithAlpha(accent, 144));
            resources["ButtonBackgroundBrush"] = SolidBrush(WithAlpha(secondaryAccent, 128));
            resources["ButtonHoverBackgroundBrush"] = SolidBrush(WithAlpha(accent, 174));
            resources["CancelButtonBrush"] = SolidBrush(WithAlpha(Mix(deep, haze, 0.42), 204));
            resources["AccentBrush"] = SolidBrush(WithAlpha(sun, 210));
            resources["AccentColorBrush"] = SolidBrush(WithAlpha(sun, 210));
            resources["PopupBackgroundBrush"] = SolidBrush(WithAlpha(navigation, 255));
            // Reads WindowBackgroundBrush as Apply stored it, so the overlay keeps the theme's
            // window brush. The glass brush is used only if that entry is missing or is not a
            // Brush.
            resources["PopupAnimatedOverlayBrush"] = resources["WindowBackgroundBrush"] as Brush ?? SolidBrush(WithAlpha(glass, 100));
            resources["AnimatedThemeFallbackBrush"] = SolidBrush(WithAlpha(glass, 255));
            resources["WindowCornerMaskBrush"] = SolidBrush(WithAlpha(deep, 255));
            resources["WaveformColor"] = accent;
            resources["ComboBox.Theme.Background"] = Gradient(WithAlpha(Mix(deep, shallow, 0.2), 146), WithAlpha(Mix(deep, shallow, 0.38), 146));
            resources["ComboBox.Theme.MouseOver.Background"] = Gradient(WithAlpha(Mix(deep, secondaryAccent, 0.28), 172), WithAlpha(Mix(deep, secondaryAccent, 0.48), 172));
            resources["ComboBox.Theme.Pressed.Background"] = Gradient(WithAlpha(Mix(deep, accent, 0.3), 190), WithAlpha(Mix(deep, accent, 0.52), 190));
            resources["ComboBox.Theme.Border"] = SolidBrush(WithAlpha(accent, 214));
            resources["ComboBox.Theme.Glyph"] = SolidBrush(WpfColor.FromArgb(255, 234, 251, 255));
            resources["ComboBox.Theme.Input.Background"] = SolidBrush(WithAlpha(Mix(deep, shallow, 0.22), 174));
            resources["ComboBox.Theme.Popup.Background"] = SolidBrush(WithAlpha(Mix(deep, shallow, 0.12), 255));
            resources["ComboBox.Theme.Item.MouseOver.Background"] = SolidBrush(WithAlpha(secondaryAccent, 220));
            resources["ComboBox.Theme.Item.Selected.Background"] = SolidBrush(WithAlpha(accent, 230));
            // Runs only after every brush key above has been replaced.
            ScrollEdgeFadeBehavior.RefreshAll();
        }

        /// <summary>
        /// Finds the keyframe pair whose half-open interval holds the hour and interpolates
        /// linearly between them. For 9.5, the 7 and 12 frames give amount (9.5 - 7) / 5 = 0.5. An
        /// hour outside 0 to 24, which TimeOfDay never yields, returns the first frame, and
        /// Math.Max guards against a zero-length interval.
        /// </summary>
        private static OceanCycleFrame GetOceanDayCycleFrame(double hour)
        {
            for (int i = 0; i < OceanDayCycleFrames.Length - 1; i++)
            {
                OceanCycleFrame start = OceanDayCycleFrames[i];
                OceanCycleFrame end = OceanDayCycleFrames[i + 1];
                if (hour >= start.Hour && hour < end.Hour)
                {
                    double amount = (hour - start.Hour) / Math.Max(0.001, end.Hour - start.Hour);
                    return OceanCycleFrame.Lerp(start, end, amount);
                }
            }

            return OceanDayCycleFrames[0];
        }

        /// <summary>
        /// Freezing makes the brush read-only, which is why callers replace resource entries
        /// instead of editing brushes.
        /// </summary>
        private static SolidColorBrush SolidBrush(WpfColor color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            if (brush.CanFreeze)
            {
                brush.Freeze();
            }

            return brush;
        }

        /// <summary>
        /// Builds a vertical two-stop gradient from start at the top to end at the bottom, frozen
        /// like the solid brushes.
        /// </summary>
        private static LinearGradientBrush Gradient(WpfColor start, WpfColor end)
        {
            LinearGradientBrush brush = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(0, 1)
            };
            brush.GradientStops.Add(new GradientStop(start, 0));
            brush.GradientStops.Add(new GradientStop(end, 1));
            if (brush.CanFreeze)
            {
                brush.Freeze();
            }

            return brush;
        }

        /// <summary>
        /// Expects at least three fractions; ToByte clamps and scales each one.
        /// </summary>
        private static WpfColor ColorFromRgb(double[] rgb, byte alpha)
        {
            return WpfColor.FromArgb(alpha, ToByte(rgb[0]), ToByte(rgb[1]), ToByte(rgb[2]));
        }

        /// <summary>
        /// Blends all four channels linearly, alpha included. The amount is clamped, so 0 returns
        /// start, 1 returns end, and NaN counts as 0.
        /// </summary>
        private static WpfColor Mix(WpfColor start, WpfColor end, double amount)
        {
            amount = Clamp(amount, 0, 1);
            return WpfColor.FromArgb(
                (byte)Math.Round(start.A + (end.A - start.A) * amount),
                (byte)Math.Round(start.R + (end.R - start.R) * amount),
                (byte)Math.Round(start.G + (end.G - start.G) * amount),
                (byte)Math.Round(start.B + (end.B - start.B) * amount));
        }

        /// <summary>
        /// Returns selected unchanged if, drawn over the popup, it reaches a 4.5:1 contrast with
        /// the text. Otherwise it drops the alpha and mixes toward black for light text (luminance
        /// 0.5 or more) or toward white for dark text. It tries 35, 50, 65 and 80 percent and
        /// returns the first candidate that passes. If none passes, a fixed dark slate or pale gray
        /// is returned. Both of these results are opaque even when the input was translucent.
        /// </summary>
        private static WpfColor EnsureReadableSelectionColor(WpfColor selected, WpfColor text, WpfColor popup)
        {
            if (ContrastRatio(CompositeOver(selected, popup), text) >= 4.5)
            {
                return selected;
            }

            WpfColor mixTarget = RelativeLuminance(text) >= 0.5 ? System.Windows.Media.Colors.Black : System.Windows.Media.Colors.White;
            WpfColor baseColor = WpfColor.FromRgb(selected.R, selected.G, selected.B);
            foreach (double amount in new[] { 0.35, 0.50, 0.65, 0.80 })
            {
                WpfColor candidate = Mix(baseColor, mixTarget, amount);
                if (ContrastRatio(candidate, text) >= 4.5)
                {
                    return candidate;
                }
            }

            return RelativeLuminance(text) >= 0.5
                ? WpfColor.FromRgb(48, 56, 70)
                : WpfColor.FromRgb(232, 238, 248);
        }

        /// <summary>
        /// Blends the foreground over the background using only the foreground's alpha. The
        /// background is treated as opaque, and the result always has alpha 255. For example, (255,
        /// 0, 0) at alpha 128 over black gives a red channel of 255 x 128 / 255 = 128.
        /// </summary>
        private static WpfColor CompositeOver(WpfColor foreground, WpfColor background)
        {
            double alpha = foreground.A / 255.0;
            return WpfColor.FromRgb(
                (byte)Math.Round((foreground.R * alpha) + (background.R * (1 - alpha))),
                (byte)Math.Round((foreground.G * alpha) + (background.G * (1 - alpha))),
                (byte)Math.Round((foreground.B * alpha) + (background.B * (1 - alpha))));
        }

        /// <summary>
        /// Divides the lighter luminance by the darker, each offset by 0.05. The result runs from 1
        /// for equal colors to 21 for black against white, (1 + 0.05) / (0 + 0.05). Alpha is
        /// ignored, which is why translucent colors are composited first.
        /// </summary>
        private static double ContrastRatio(WpfColor first, WpfColor second)
        {
            double firstLuminance = RelativeLuminance(first);
            double secondLuminance = RelativeLuminance(second);
            double lighter = Math.Max(firstLuminance, secondLuminance);
            double darker = Math.Min(firstLuminance, secondLuminance);
            return (lighter + 0.05) / (darker + 0.05);
        }

        /// <summary>
        /// Returns a weighted sum of the linearized sRGB channels, with green weighted most. Alpha
        /// plays no part.
        /// </summary>
        private static double RelativeLuminance(WpfColor color)
        {
            double r = Linearize(color.R / 255.0);
            double g = Linearize(color.G / 255.0);
            double b = Linearize(color.B / 255.0);
            return (0.2126 * r) + (0.7152 * g) + (0.0722 * b);
        }

        /// <summary>
        /// Removes the sRGB gamma: a linear segment near black, and a 2.4 power above 0.03928.
        /// </summary>
        private static double Linearize(double component)
        {
            return component <= 0.03928 ? component / 12.92 : Math.Pow((component + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// Returns a color only for a SolidColorBrush entry. Gradients, other brush types and
        /// missing keys all give the fallback.
        /// </summary>
        private static WpfColor ResourceColor(ResourceDictionary resources, string key, WpfColor fallback)
        {
            return resources.Contains(key) && resources[key] is SolidColorBrush brush
                ? brush.Color
                : fallback;
        }

        /// <summary>
        /// Replaces only the alpha and keeps the RGB channels.
        /// </summary>
        private static WpfColor WithAlpha(WpfColor color, byte alpha)
        {
            return WpfColor.FromArgb(alpha, color.R, color.G, color.B);
        }

        /// <summary>
        /// Clamps to 0-1 first, so out-of-range or invalid fractions cannot overflow the byte. For
        /// example, 0.5 gives Math.Round(127.5) = 128, because Math.Round rounds halves to even by
        /// default.
        /// </summary>
        private static byte ToByte(double value)
        {
            return (byte)Math.Round(Clamp(value, 0, 1) * 255.0);
        }

        /// <summary>
        /// Parses the fallback string first, with Transparent as its own default, then passes that
        /// color as the default when parsing value. When alpha is given it replaces only the alpha,
        /// so "#801E1E1E" with alpha 255 becomes an opaque #1E1E1E.
        /// </summary>
        private static SolidColorBrush Brush(string value, string fallback, byte? alpha = null)
        {
            WpfColor fallbackColor = ThemeColorParser.Parse(fallback, System.Windows.Media.Colors.Transparent);
            WpfColor color = ThemeColorParser.Parse(value, fallbackColor);
            if (alpha.HasValue)
            {
                color = WpfColor.FromArgb(alpha.Value, color.R, color.G, color.B);
            }

            SolidColorBrush brush = new SolidColorBrush(color);
            if (brush.CanFreeze)
            {
                brush.Freeze();
            }

            return brush;
        }

        /// <summary>
        /// A null token is replaced by one built from the fallback strings, so its stop offsets
        /// come from ThemeGradientToken's defaults. Each stop's color parse gets the matching
        /// fallback string's color as its default, and each offset is clamped to 0-1.
        /// </summary>
        private static LinearGradientBrush Gradient(ThemeGradientToken token, string fallbackStart, string fallbackEnd)
        {
            token ??= new ThemeGradientToken(fallbackStart, fallbackEnd);
            LinearGradientBrush brush = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(0, 1)
            };
            brush.GradientStops.Add(new GradientStop(ThemeColorParser.Parse(token.Start, ThemeColorParser.Parse(fallbackStart, System.Windows.Media.Colors.Transparent)), Clamp(token.StartOffset, 0, 1)));
            brush.GradientStops.Add(new GradientStop(ThemeColorParser.Parse(token.End, ThemeColorParser.Parse(fallbackEnd, System.Windows.Media.Colors.Transparent)), Clamp(token.EndOffset, 0, 1)));
            if (brush.CanFreeze)
            {
                brush.Freeze();
            }

            return brush;
        }

        /// <summary>
        /// A path that is blank, points to a missing file or fails to load gives the shared
        /// transparent brush, so a bad texture path never interrupts Apply.
        /// </summary>
        private static Brush TextureBrush(ThemeDefinition theme, string path)
        {
            string texturePath = ResolveTexturePath(theme, path);
            if (string.IsNullOrWhiteSpace(texturePath) || !File.Exists(texturePath))
            {
                return Brushes.Transparent;
            }

            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole image during EndInit, so the file is not kept open, and
                // freezing lets the bitmap be shared.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(texturePath, UriKind.Absolute);
                image.EndInit();
                image.Freeze();

                // The image is stretched to fill the element, ignoring its aspect ratio, with no
                // tiling.
                ImageBrush brush = new ImageBrush(image)
                {
                    Stretch = System.Windows.Media.Stretch.Fill,
                    TileMode = System.Windows.Media.TileMode.None,
                    AlignmentX = System.Windows.Media.AlignmentX.Center,
                    AlignmentY = System.Windows.Media.AlignmentY.Center
                };
                brush.Freeze();
                return brush;
            }
            catch (Exception)
            {
                return Brushes.Transparent;
            }
        }

        /// <summary>Resolves a theme texture path for live previews and for applied resources.</summary>
        public static string ResolveTexturePath(ThemeDefinition theme, string path)
        {
            // A blank path gives an empty string, which TextureBrush treats as no texture.
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }

            // Environment variables are expanded after trimming, and a rooted result is used as
            // is. A relative one is joined to the theme's SourceDirectory and normalized, so
            // "textures\wood.png" for a theme in C:\Themes\Dark becomes
            // C:\Themes\Dark\textures\wood.png. With no directory, the relative path is returned,
            // and File.Exists resolves it against the process's current directory.
            string expanded = Environment.ExpandEnvironmentVariables(path.Trim());
            if (Path.IsPathRooted(expanded))
            {
                return expanded;
            }

            return !string.IsNullOrWhiteSpace(theme?.SourceDirectory)
                ? Path.GetFullPath(Path.Combine(theme.SourceDirectory, expanded))
                : expanded;
        }

        /// <summary>
        /// NaN and both infinities return min, so even positive infinity gives the lower bound
        /// rather than max.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return min;
            }

            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// One keyframe: an hour, four RGB fraction triples and a star weight. The code here never
        /// changes a frame after it is constructed.
        /// </summary>
        private sealed class OceanCycleFrame
        {
            public OceanCycleFrame(double hour, double[] deep, double[] shallow, double[] haze, double[] sun, double stars)
            {
                Hour = hour;
                Deep = deep;
                Shallow = shallow;
                Haze = haze;
                Sun = sun;
                Stars = stars;
            }

            public double Hour { get; }
            public double[] Deep { get; }
            public double[] Shallow { get; }
            public double[] Haze { get; }
            public double[] Sun { get; }
            public double Stars { get; }

            /// <summary>
            /// Interpolates every field, Hour included, by amount without clamping.
            /// GetOceanDayCycleFrame only passes amounts from 0 up to, but not including, 1.
            /// </summary>
            public static OceanCycleFrame Lerp(OceanCycleFrame start, OceanCycleFrame end, double amount)
            {
                return new OceanCycleFrame(
                    start.Hour + ((end.Hour - start.Hour) * amount),
                    Lerp(start.Deep, end.Deep, amount),
                    Lerp(start.Shallow, end.Shallow, amount),
                    Lerp(start.Haze, end.Haze, amount),
                    Lerp(start.Sun, end.Sun, amount),
                    start.Stars + ((end.Stars - start.Stars) * amount));
            }

            /// <summary>
            /// Handles exactly three channels. Shorter arrays throw IndexOutOfRangeException, and
            /// any extra entries are ignored.
            /// </summary>
            private static double[] Lerp(double[] start, double[] end, double amount)
            {
                return new[]
                {
                    start[0] + ((end[0] - start[0]) * amount),
                    start[1] + ((end[1] - start[1]) * amount),
                    start[2] + ((end[2] - start[2]) * amount)
                };
            }
        }
    }
}
