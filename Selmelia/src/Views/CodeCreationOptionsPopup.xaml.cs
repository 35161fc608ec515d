/*
 * Edits a QR code generation options object in a WPF control and reports every change live.
 * LoadOptions clones and normalizes the incoming options, and ApplyOptionsToUi writes them into
 * the controls while _isLoading suppresses the change handlers. After that, each edit flows
 * through LiveOption_Changed or a dedicated handler into ApplyLiveOptions. There CollectOptions
 * rebuilds a fresh options object from the controls, with clamping, color normalization and
 * automatic error correction, and OptionsApplied is raised. The color text boxes share one lazily
 * built picker popup, with a hue/saturation wheel and swatches, that writes hex strings back into
 * whichever box opened it. The logo settings and background color fields fade in and out unless
 * reduce motion is on.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Selmelia.Modules;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class CodeCreationOptionsPopup : UserControl
    {
        /// <summary>
        /// Raised with a clone after every live edit, and once more from the close button with
        /// freshly collected options.
        /// </summary>
        public event EventHandler<CodeCreationOptionsEventArgs> OptionsApplied;
        /// <summary>
        /// Raised only by the close button, and always after OptionsApplied, so a host has the
        /// final values before it closes the control.
        /// </summary>
        public event EventHandler RequestClose;
        /// <summary>
        /// True while ApplyOptionsToUi writes into the controls. The handlers check it so that
        /// these writes neither collect half-written state nor raise OptionsApplied.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Last collected state. CollectOptions copies the settings that have no control here
        /// (default format, human-readable text, export format) from it, so it must never be null.
        /// </summary>
        private CodeGenerationOptions _currentOptions = new CodeGenerationOptions();
        /// <summary>
        /// The text box the shared color picker currently writes into.
        /// UpdateBackgroundColorVisibility also checks it to close the picker when the background
        /// field disappears.
        /// </summary>
        private TextBox _activeColorTextBox;
        /// <summary>
        /// Set once the wheel bitmap and swatches exist, so EnsureColorPicker builds them only once
        /// per instance.
        /// </summary>
        private bool _colorPickerBuilt;
        /// <summary>
        /// Width restored to the background color column whenever the background field is shown
        /// again.
        /// </summary>
        private const double ColorFieldWidth = 144d;
        /// <summary>
        /// Smallest expanded height for the logo options, also used when measuring its children
        /// yields nothing usable.
        /// </summary>
        private const double LogoOptionsExpandedFallbackHeight = 126d;
        /// <summary>
        /// Extra pixels added to the measured logo content height so the last child is not clipped.
        /// </summary>
        private const double LogoOptionsExpandedBuffer = 6d;

        public CodeCreationOptionsPopup()
        {
            // The live-apply handlers attach to named controls, so they can only be wired after
            // InitializeComponent has created them.
            InitializeComponent();
            AttachLiveApplyHandlers();
            Loaded += (_, _) =>
            {
                try
                {
                    // Any failure here is swallowed; expanders then resize without animation, but
                    // the option controls keep working.
                    ExpanderAnimations.AttachToDescendants(this);
                }
                catch
                {
                    // Settings toggles still work if repeated expander sizing
                    // cannot be attached to a temporary layout state.
                }
            };
        }

        /// <summary>
        /// Turns the popup look into an embedded panel. NaN sizes let the surrounding layout decide
        /// width and height, the chrome border, padding and background are removed, and the header
        /// and button panel are collapsed, so the host depends on the live OptionsApplied events.
        /// </summary>
        public void SetInlineMode()
        {
            Width = double.NaN;
            Height = double.NaN;
            MinWidth = 0;
            MinHeight = 0;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Top;
            PopupChrome.Width = double.NaN;
            PopupChrome.Height = double.NaN;
            PopupChrome.HorizontalAlignment = HorizontalAlignment.Stretch;
            PopupChrome.VerticalAlignment = VerticalAlignment.Top;
            AnimatedPopupBackground.SetIsEnabled(PopupChrome, false);
            PopupChrome.CornerRadius = new CornerRadius(0);
            PopupChrome.BorderThickness = new Thickness(0);
            PopupChrome.Padding = new Thickness(0);
            PopupChrome.Background = Brushes.Transparent;
            PopupChrome.BorderBrush = Brushes.Transparent;
            OptionsHeader.Visibility = Visibility.Collapsed;
            ButtonPanel.Visibility = Visibility.Collapsed;
        }

        public void LoadOptions(CodeGenerationOptions options)
        {
            // Cloning means later edits never touch the caller's object; a null argument starts
            // from default options.
            _currentOptions = options?.Clone() ?? new CodeGenerationOptions();
            _currentOptions.Normalize();
            // Not animated, so the logo and background sections snap straight to the loaded state.
            ApplyOptionsToUi(animate: false);
        }

        private void ApplyOptionsToUi(bool animate)
        {
            _isLoading = true;
            try
            {
                txtPngSize.Text = _currentOptions.PngSize.ToString(CultureInfo.InvariantCulture);
                txtForeground.Text = _currentOptions.ForegroundColor;
                txtBackground.Text = _currentOptions.BackgroundColor;
                chkTransparent.IsChecked = _currentOptions.TransparentBackground;
                // An unknown style tag selects the first item instead of leaving the combo box
                // empty.
                SelectComboByTag(cbModuleStyle, _currentOptions.QrModuleStyle);
                SelectComboByTag(cbEyeStyle, _currentOptions.QrEyeStyle);
                // QR quality is intentionally automatic: keep any saved/legacy
                // value, but do not expose a manual quality selector.
                chkUseLogo.IsChecked = _currentOptions.QrUseLogo;
                txtLogoPath.Text = _currentOptions.QrLogoPath ?? string.Empty;
                txtLogoSize.Text = _currentOptions.QrLogoSizePercent.ToString(CultureInfo.InvariantCulture);
                chkLogoOutline.IsChecked = _currentOptions.QrLogoBackground;
                // Swatches are refreshed here because LiveOption_Changed skips swatch updates
                // while _isLoading is set.
                UpdateColorSwatchesFromText();
            }
            finally
            {
                _isLoading = false;
            }

            // These run after the flag is cleared; neither raises OptionsApplied, so loading still
            // produces no live event.
            UpdateLogoVisibility(animate);
            UpdateBackgroundColorVisibility(animate);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Collects directly from the controls instead of reusing _currentOptions, so whatever
            // is on screen at close time is what the host receives.
            OptionsApplied?.Invoke(this, new CodeCreationOptionsEventArgs(CollectOptions()));
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            ResetToDefaults();
        }

        /// <summary>
        /// Defaults differ from a bare new options object in two places: transparent background on
        /// and logo background off. ApplyOptionsToUi runs under the loading guard, so the single
        /// ApplyLiveOptions call at the end is the only event the reset raises.
        /// </summary>
        public void ResetToDefaults()
        {
            _currentOptions = new CodeGenerationOptions
            {
                TransparentBackground = true,
                QrLogoBackground = false
            };
            // Error correction is derived from the other settings rather than left at its default,
            // matching what CollectOptions produces.
            _currentOptions.QrErrorCorrection = CodeGenerator.GetAutoQrErrorCorrection(_currentOptions);
            ApplyOptionsToUi(animate: true);
            AnimateOptionsRefresh();
            ApplyLiveOptions();
        }

        private void chkUseLogo_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores the Checked/Unchecked events that ApplyOptionsToUi causes when it sets
            // IsChecked.
            if (_isLoading)
                return;
            // Tells enclosing expanders to re-measure before the logo section starts growing or
            // shrinking.
            ExpanderAnimations.NotifyContentResized(this);
            UpdateLogoVisibility(animate: true);
            ApplyLiveOptions();
        }

        /// <summary>
        /// Shows or hides the logo settings by animating Opacity and MaxHeight together. Each
        /// branch first removes running animations and copies the currently visible values back as
        /// local values, so a toggle in the middle of an animation continues from where the element
        /// is instead of jumping. The completion handlers check the checkbox again, because a stale
        /// animation finishing after the user toggled back must not overwrite the newer state.
        /// </summary>
        private void UpdateLogoVisibility(bool animate)
        {
            var show = chkUseLogo.IsChecked == true;
            if (spLogoOptions == null)
                return;

            var expandedHeight = GetLogoOptionsExpandedHeight();

            if (show)
            {
                spLogoOptions.Visibility = Visibility.Visible;

                // Without animation, or with reduce motion on, the final values are set at once.
                if (!animate || IsReduceMotionEnabled())
                {
                    spLogoOptions.BeginAnimation(UIElement.OpacityProperty, null);
                    spLogoOptions.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                    spLogoOptions.Opacity = 1;
                    spLogoOptions.MaxHeight = expandedHeight;
                    return;
                }

                // ActualHeight is 0 when the panel has never been laid out or is fully collapsed;
                // then the current MaxHeight, or 0, is the starting height.
                var currentHeight = Math.Max(0, spLogoOptions.ActualHeight);
                if (currentHeight <= 0)
                    currentHeight = spLogoOptions.MaxHeight > 0 ? spLogoOptions.MaxHeight : 0;

                spLogoOptions.BeginAnimation(UIElement.OpacityProperty, null);
                spLogoOptions.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                spLogoOptions.Opacity = Math.Max(0, spLogoOptions.Opacity);
                spLogoOptions.MaxHeight = currentHeight;

                var fadeIn = new DoubleAnimation(spLogoOptions.Opacity, 1,
                    TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                var heightIn = new DoubleAnimation(currentHeight, expandedHeight,
                    TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                // Animations hold their end value by default, which would block later direct sets,
                // so on completion they are removed and the final values written as plain local
                // values.
                fadeIn.Completed += (_, _) =>
                {
                    if (chkUseLogo.IsChecked == true)
                    {
                        spLogoOptions.BeginAnimation(UIElement.OpacityProperty, null);
                        spLogoOptions.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                        spLogoOptions.Opacity = 1;
                        spLogoOptions.MaxHeight = expandedHeight;
                    }
                };
                spLogoOptions.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                spLogoOptions.BeginAnimation(FrameworkElement.MaxHeightProperty, heightIn);
                return;
            }

            if (!animate || IsReduceMotionEnabled())
            {
                spLogoOptions.BeginAnimation(UIElement.OpacityProperty, null);
                spLogoOptions.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                spLogoOptions.Opacity = 0;
                spLogoOptions.MaxHeight = 0;
                return;
            }

            // Fade-out starts from the visible opacity and height. If both heights read 0, it
            // starts from the expanded height so the shrink still has a range to animate.
            var animatedOpacity = spLogoOptions.Opacity;
            var animatedHeight = spLogoOptions.ActualHeight > 0
                ? spLogoOptions.ActualHeight
                : spLogoOptions.MaxHeight;
            if (animatedHeight <= 0)
                animatedHeight = expandedHeight;
            spLogoOptions.BeginAnimation(UIElement.OpacityProperty, null);
            spLogoOptions.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            spLogoOptions.Opacity = animatedOpacity;
            spLogoOptions.MaxHeight = animatedHeight;

            var fadeOut = new DoubleAnimation(animatedOpacity, 0, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            var heightOut = new DoubleAnimation(animatedHeight, 0, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            fadeOut.Completed += (_, _) =>
            {
                if (chkUseLogo.IsChecked != true)
                {
                    spLogoOptions.BeginAnimation(UIElement.OpacityProperty, null);
                    spLogoOptions.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                    spLogoOptions.Opacity = 0;
                    spLogoOptions.MaxHeight = 0;
                }
            };
            spLogoOptions.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            spLogoOptions.BeginAnimation(FrameworkElement.MaxHeightProperty, heightOut);
        }

        /// <summary>
        /// Estimates the logo section's full height by measuring each child at the available width
        /// with unlimited height and summing the results, which assumes the children stack
        /// vertically. Example: children of 40, 38 and 30 give 108 plus 6 buffer, 114, raised to
        /// the 126 minimum; children of 60, 50 and 30 give 146.
        /// </summary>
        private double GetLogoOptionsExpandedHeight()
        {
            if (spLogoOptions == null)
                return LogoOptionsExpandedFallbackHeight;

            var availableWidth = spLogoOptions.ActualWidth;
            // Before layout the panel has no width, so its parent's width minus the panel's
            // horizontal margins is used instead.
            if (availableWidth <= 0 && OptionsContentPanel != null)
                availableWidth = OptionsContentPanel.ActualWidth - spLogoOptions.Margin.Left - spLogoOptions.Margin.Right;
            if (availableWidth <= 0 || double.IsNaN(availableWidth) || double.IsInfinity(availableWidth))
                availableWidth = 340;

            var totalHeight = 0.0;
            foreach (UIElement child in spLogoOptions.Children)
            {
                child.Measure(new Size(availableWidth, double.PositiveInfinity));
                totalHeight += child.DesiredSize.Height;
            }

            if (totalHeight <= 0 || double.IsNaN(totalHeight) || double.IsInfinity(totalHeight))
                return LogoOptionsExpandedFallbackHeight;

            return Math.Max(
                LogoOptionsExpandedFallbackHeight,
                Math.Ceiling(totalHeight + LogoOptionsExpandedBuffer));
        }

        /// <summary>
        /// Keyboard focus on a color text box opens the picker aimed at that box.
        /// </summary>
        private void ColorTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
                OpenColorPicker(textBox);
        }

        private void ColorTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;

            // The posted call at Input priority opens the picker again after the click has
            // finished changing focus, as the comment below explains.
            TextBoxClickCaretBehavior.HandlePreviewMouseLeftButtonDown(sender, e);
            // The popup may already be open while the click lands here, and some
            // click paths update focus after this preview handler finishes. A
            // second deferred open keeps a single-click inspection reliable
            // without moving the WPF caret with a synthetic text selection.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(() => OpenColorPicker(textBox)));
        }

        private void btnLogoBrowse_Click(object sender, RoutedEventArgs e)
        {
            // CheckFileExists makes the dialog refuse names of files that do not exist, so the
            // path written below names an existing file.
            var dialog = new OpenFileDialog
            {
                Filter = "Image Files|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp;*.svg|All Files|*.*",
                CheckFileExists = true
            };

            // Owned by this control's window so the dialog stays in front of it.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                // Choosing a file also ticks the logo checkbox and opens the logo section, so
                // picking an image is enough to use it.
                txtLogoPath.Text = dialog.FileName;
                chkUseLogo.IsChecked = true;
                UpdateLogoVisibility(animate: true);
                ApplyLiveOptions();
            }
        }

        /// <summary>
        /// Routes every option control to one handler. The RoutedEventArgs signature fits
        /// TextChanged and SelectionChanged as well, because their argument types derive from
        /// RoutedEventArgs.
        /// </summary>
        private void AttachLiveApplyHandlers()
        {
            txtPngSize.TextChanged += LiveOption_Changed;
            txtForeground.TextChanged += LiveOption_Changed;
            txtBackground.TextChanged += LiveOption_Changed;
            chkTransparent.Checked += LiveOption_Changed;
            chkTransparent.Unchecked += LiveOption_Changed;
            cbModuleStyle.SelectionChanged += LiveOption_Changed;
            cbEyeStyle.SelectionChanged += LiveOption_Changed;
            // No QR quality/error-correction selector: ECC is chosen internally
            // from logo/style choices when a QR code is generated.
            txtLogoPath.TextChanged += LiveOption_Changed;
            txtLogoSize.TextChanged += LiveOption_Changed;
            chkLogoOutline.Checked += LiveOption_Changed;
            chkLogoOutline.Unchecked += LiveOption_Changed;
        }

        private void LiveOption_Changed(object sender, RoutedEventArgs e)
        {
            // Only the transparency checkbox toggles the background field; the loading check keeps
            // LoadOptions from animating it.
            if (sender == chkTransparent && !_isLoading)
                UpdateBackgroundColorVisibility(animate: true);

            if ((sender == txtForeground || sender == txtBackground) && !_isLoading)
                UpdateColorSwatchesFromText();

            // Always called, because ApplyLiveOptions applies its own loading guard.
            ApplyLiveOptions();
        }

        /// <summary>
        /// Central point for live updates: stores the collected options as the new current state
        /// and raises a clone rather than the stored instance.
        /// </summary>
        private void ApplyLiveOptions()
        {
            if (_isLoading)
                return;
            _currentOptions = CollectOptions();
            OptionsApplied?.Invoke(this, new CodeCreationOptionsEventArgs(_currentOptions.Clone()));
        }

        /// <summary>
        /// Builds a new options object entirely from the controls. Settings without controls come
        /// from _currentOptions, the quiet zone is fixed at 0 and the custom save directory is
        /// switched off and cleared. The fixed error correction value is only a seed: it is
        /// replaced after Normalize by the automatic choice, so that choice sees normalized values.
        /// </summary>
        private CodeGenerationOptions CollectOptions()
        {
            var options = new CodeGenerationOptions
            {
                DefaultFormat = _currentOptions.DefaultFormat,
                PngSize = ReadInt(txtPngSize.Text, 512, 128, 4096),
                QuietZone = 0,
                ForegroundColor = NormalizeHexColor(txtForeground.Text, "#FF000000"),
                BackgroundColor = NormalizeHexColor(txtBackground.Text, "#FFFFFFFF"),
                TransparentBackground = chkTransparent.IsChecked == true,
                QrErrorCorrection = "M",
                QrModuleStyle = GetComboTag(cbModuleStyle, "Square"),
                QrEyeStyle = GetComboTag(cbEyeStyle, "Square"),
                QrUseLogo = chkUseLogo.IsChecked == true
            };

            options.QrLogoPath = txtLogoPath.Text ?? string.Empty;
            // Logo size percent is clamped to 4..500, so "2" becomes 4 and empty text becomes 18.
            options.QrLogoSizePercent = ReadInt(txtLogoSize.Text, 18, 4, 500);
            options.QrLogoBackground = chkLogoOutline.IsChecked == true;
            options.IncludeHumanReadableText = _currentOptions.IncludeHumanReadableText;
            options.DefaultExportFormat = _currentOptions.DefaultExportFormat;
            options.UseCustomSaveDirectory = false;
            options.CustomSaveDirectory = string.Empty;
            options.Normalize();
            options.QrErrorCorrection = CodeGenerator.GetAutoQrErrorCorrection(options);
            return options;
        }

        /// <summary>
        /// Parses with invariant culture and plain integer style, so thousands separators fail.
        /// Example: "1,024" returns the fallback instead of 1024.
        /// </summary>
        private static int ReadInt(string value, int fallback, int min, int max)
        {
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                return Math.Clamp(parsed, min, max);
            return fallback;
        }

        /// <summary>
        /// Turns any accepted color notation into uppercase #AARRGGBB; for example "#F00" or
        /// "rgb(255,0,0)" both give "#FFFF0000". Unparsable text gives the fallback unchanged.
        /// </summary>
        private static string NormalizeHexColor(string value, string fallback)
        {
            if (!TryParseColor(value, out var color))
                return fallback;
            return ToHexColor(color);
        }

        /// <summary>
        /// Tries the rgb()/rgba() syntax first, then the WPF ColorConverter for hex and named
        /// colors. Converter exceptions become a false result instead of propagating.
        /// </summary>
        private static bool TryParseColor(string value, out Color color)
        {
            color = Colors.Transparent;
            var text = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
                return false;

            if (TryParseRgbFunction(text, out color))
                return true;

            try
            {
                if (ColorConverter.ConvertFromString(text) is Color converted)
                {
                    color = converted;
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        private static bool TryParseRgbFunction(string text, out Color color)
        {
            color = Colors.Transparent;
            // The "rgb" prefix check is case-insensitive, so "RGBA(" also matches.
            if (!text.ToLowerInvariant().StartsWith("rgb", StringComparison.Ordinal)
                || !text.Contains('(')
                || !text.EndsWith(")", StringComparison.Ordinal))
                return false;

            // Takes the text between the first "(" and the final ")".
            var inner = text[(text.IndexOf('(') + 1)..^1];
            // Slashes and spaces become commas and empty entries are dropped, so "rgb(255 0 0 /
            // 50%)" splits into 255, 0, 0 and 50%, giving alpha 128. Parts after the fourth are
            // ignored.
            var parts = inner.Replace("/", ",").Replace(" ", ",")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
                return false;

            if (!TryParseColorComponent(parts[0], out var red)
                || !TryParseColorComponent(parts[1], out var green)
                || !TryParseColorComponent(parts[2], out var blue))
                return false;

            byte alpha = 255;
            if (parts.Length >= 4 && !TryParseAlphaComponent(parts[3], out alpha))
                return false;

            color = Color.FromArgb(alpha, red, green, blue);
            return true;
        }

        /// <summary>
        /// Accepts a percentage or a plain number and clamps to 0..255. Examples: "100%" gives 255,
        /// "300" gives 255, "-5" gives 0 and "12.6" gives 13.
        /// </summary>
        private static bool TryParseColorComponent(string value, out byte component)
        {
            component = 0;
            var text = (value ?? string.Empty).Trim();
            if (text.EndsWith("%", StringComparison.Ordinal))
            {
                if (!double.TryParse(text.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
                    return false;
                component = (byte)Math.Clamp((int)Math.Round(255d * percent / 100d), 0, 255);
                return true;
            }

            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return false;
            component = (byte)Math.Clamp((int)Math.Round(number), 0, 255);
            return true;
        }

        /// <summary>
        /// Like TryParseColorComponent, except that plain numbers up to 1 are read as fractions.
        /// "0.5" gives 128, "1" gives 255, and "2" is taken as the byte 2.
        /// </summary>
        private static bool TryParseAlphaComponent(string value, out byte alpha)
        {
            alpha = 255;
            var text = (value ?? string.Empty).Trim();
            if (text.EndsWith("%", StringComparison.Ordinal))
            {
                if (!double.TryParse(text.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
                    return false;
                alpha = (byte)Math.Clamp((int)Math.Round(255d * percent / 100d), 0, 255);
                return true;
            }

            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return false;
            alpha = number <= 1
                ? (byte)Math.Clamp((int)Math.Round(255d * number), 0, 255)
                : (byte)Math.Clamp((int)Math.Round(number), 0, 255);
            return true;
        }

        private static string ToHexColor(Color color)
        {
            // Two uppercase hex digits per channel, with alpha first, matching the format the
            // fallbacks and swatches use.
            return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// Points the shared picker at this text box. If the picker is already open for another
        /// box, it simply moves there and stays fully visible.
        /// </summary>
        private void OpenColorPicker(TextBox textBox)
        {
            if (textBox == null)
                return;
            EnsureColorPicker();
            _activeColorTextBox = textBox;
            ColorPickerPopup.PlacementTarget = textBox;

            ShowColorPickerPopup();
        }

        private void EnsureColorPicker()
        {
            if (_colorPickerBuilt)
                return;

            _colorPickerBuilt = true;
            // The 180-pixel wheel bitmap is scaled to the image's layout size;
            // ApplyColorWheelPoint works in that layout size.
            ColorWheelImage.Source = CreateColorWheelBitmap(180);

            var swatches = new[]
            {
                "#FF000000", "#FFFFFFFF", "#FFE53935", "#FFD81B60", "#FF8E24AA",
                "#FF3949AB", "#FF1E88E5", "#FF00ACC1", "#FF00897B", "#FF43A047",
                "#FFFDD835", "#FFFFB300", "#FFFB8C00", "#FFF4511E", "#FF6D4C41",
                "#FF546E7A", "#FF9E9E9E", "#00FFFFFF"
            };
            // Each swatch keeps its hex string in Tag, which ColorSwatch_MouseLeftButtonDown reads
            // back when it is clicked.
            foreach (var swatch in swatches)
            {
                var border = new Border
                {
                    Width = 26,
                    Height = 22,
                    Margin = new Thickness(3),
                    CornerRadius = new CornerRadius(5),
                    BorderThickness = new Thickness(0),
                    Background = new SolidColorBrush(ToWpfColor(swatch)),
                    Cursor = Cursors.Hand,
                    Tag = swatch,
                    ToolTip = swatch
                };
                border.MouseLeftButtonDown += ColorSwatch_MouseLeftButtonDown;
                ColorSwatchesGrid.Children.Add(border);
            }
        }

        private void ColorSwatch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is string color)
                ApplyPopupColor(color);
        }

        private void ColorWheelImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging with the button held (the handler below) keeps updating the color
            // continuously.
            ApplyColorWheelPoint(e.GetPosition(ColorWheelImage));
        }

        private void ColorWheelImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                ApplyColorWheelPoint(e.GetPosition(ColorWheelImage));
        }

        /// <summary>
        /// Maps a point on the wheel image to a color: hue is the angle around the center and
        /// saturation the distance divided by the radius, with full value. Example: on a 156-pixel
        /// image the point (156, 78) lies at dx 78, dy 0, so hue is 0 and saturation 1, giving
        /// "#FFFF0000". Points outside the circle are ignored.
        /// </summary>
        private void ApplyColorWheelPoint(Point point)
        {
            var width = ColorWheelImage.ActualWidth > 0 ? ColorWheelImage.ActualWidth : 156;
            var height = ColorWheelImage.ActualHeight > 0 ? ColorWheelImage.ActualHeight : 156;
            var radius = Math.Min(width, height) / 2.0;
            var dx = point.X - width / 2.0;
            var dy = point.Y - height / 2.0;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance > radius)
                return;

            // Uses the same angle formula as CreateColorWheelBitmap, so the picked hue matches the
            // pixel under the cursor.
            var hue = (Math.Atan2(dy, dx) * 180 / Math.PI + 360) % 360;
            var saturation = Math.Clamp(distance / radius, 0, 1);
            ApplyPopupColor(ToHexColor(FromHsv(hue, saturation, 1)));
        }

        private void btnColorClose_Click(object sender, RoutedEventArgs e)
        {
            HideColorPickerPopup();
        }

        /// <summary>
        /// Writing Text also runs the text box's TextChanged handler; the calls below refresh the
        /// swatch and raise the live update for this pick.
        /// </summary>
        private void ApplyPopupColor(string value)
        {
            if (_activeColorTextBox == null)
                return;
            // Background falls back to opaque white and foreground to opaque black, the same
            // defaults CollectOptions uses.
            var fallback = _activeColorTextBox == txtBackground ? "#FFFFFFFF" : "#FF000000";
            _activeColorTextBox.Text = NormalizeHexColor(value, fallback);
            UpdateColorSwatchesFromText();
            ApplyLiveOptions();
        }

        /// <summary>
        /// Opens the picker with a short fade and scale-up from 0.96. Running animations are
        /// cleared first, so reopening during a hide starts from fixed values; if the popup is
        /// already open it is simply set to fully visible.
        /// </summary>
        private void ShowColorPickerPopup()
        {
            ColorPickerChrome.BeginAnimation(UIElement.OpacityProperty, null);
            ColorPickerScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            ColorPickerScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            if (ColorPickerPopup.IsOpen)
            {
                ColorPickerChrome.Opacity = 1;
                ColorPickerScale.ScaleX = 1;
                ColorPickerScale.ScaleY = 1;
                return;
            }

            ColorPickerPopup.IsOpen = true;
            if (IsReduceMotionEnabled())
            {
                ColorPickerChrome.Opacity = 1;
                ColorPickerScale.ScaleX = 1;
                ColorPickerScale.ScaleY = 1;
                return;
            }

            ColorPickerChrome.Opacity = 0;
            ColorPickerScale.ScaleX = .96;
            ColorPickerScale.ScaleY = .96;

            ColorPickerChrome.BeginAnimation(
                UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(210))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                });

            var scale = new DoubleAnimation(.96, 1, TimeSpan.FromMilliseconds(210))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            ColorPickerScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            // A clone is used for the Y axis so each axis has its own animation instance.
            ColorPickerScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale.Clone());
        }

        /// <summary>
        /// Closes the picker. If it is already closed or reduce motion is on, it closes at once;
        /// otherwise it fades out over 180 ms and closes when the fade completes. Both paths leave
        /// opacity 0 and scale 0.96, which ShowColorPickerPopup expects as its starting point.
        /// </summary>
        private void HideColorPickerPopup()
        {
            ColorPickerChrome.BeginAnimation(UIElement.OpacityProperty, null);
            ColorPickerScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            ColorPickerScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            if (!ColorPickerPopup.IsOpen || IsReduceMotionEnabled())
            {
                ColorPickerPopup.IsOpen = false;
                ColorPickerChrome.Opacity = 0;
                ColorPickerScale.ScaleX = .96;
                ColorPickerScale.ScaleY = .96;
                return;
            }

            var opacity = new DoubleAnimation(ColorPickerChrome.Opacity, 0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            opacity.Completed += (_, _) =>
            {
                ColorPickerPopup.IsOpen = false;
                ColorPickerChrome.Opacity = 0;
                ColorPickerScale.ScaleX = .96;
                ColorPickerScale.ScaleY = .96;
            };
            ColorPickerChrome.BeginAnimation(UIElement.OpacityProperty, opacity);

            var scale = new DoubleAnimation(ColorPickerScale.ScaleX, .97, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            ColorPickerScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            ColorPickerScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale.Clone());
        }

        /// <summary>
        /// Shows the background color field only when transparency is off. When shown, the columns
        /// are widened first and the field then fades in; when hidden, the columns collapse only
        /// after the fade-out, so the layout changes once the field is already invisible.
        /// Completion handlers check the checkbox again to handle quick toggles, and the picker
        /// closes if it was editing the background.
        /// </summary>
        private void UpdateBackgroundColorVisibility(bool animate)
        {
            var showBackground = chkTransparent.IsChecked != true;
            if (BackgroundColorGroup == null)
                return;

            if (showBackground)
            {
                BackgroundColorSpacerColumn.Width = new GridLength(10);
                BackgroundColorColumn.Width = new GridLength(ColorFieldWidth);
                BackgroundColorGroup.Visibility = Visibility.Visible;

                if (!animate || IsReduceMotionEnabled())
                {
                    BackgroundColorGroup.BeginAnimation(UIElement.OpacityProperty, null);
                    BackgroundColorGroup.Opacity = 1;
                    return;
                }

                BackgroundColorGroup.BeginAnimation(UIElement.OpacityProperty, null);
                BackgroundColorGroup.Opacity = 0;
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                fadeIn.Completed += (_, _) =>
                {
                    if (chkTransparent.IsChecked != true)
                    {
                        BackgroundColorGroup.BeginAnimation(UIElement.OpacityProperty, null);
                        BackgroundColorGroup.Opacity = 1;
                    }
                };
                BackgroundColorGroup.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            else
            {
                if (!animate || IsReduceMotionEnabled())
                {
                    BackgroundColorGroup.BeginAnimation(UIElement.OpacityProperty, null);
                    BackgroundColorGroup.Opacity = 0;
                    BackgroundColorGroup.Visibility = Visibility.Collapsed;
                    BackgroundColorSpacerColumn.Width = new GridLength(0);
                    BackgroundColorColumn.Width = new GridLength(0);
                    if (_activeColorTextBox == txtBackground)
                        HideColorPickerPopup();
                    return;
                }

                var animatedOpacity = BackgroundColorGroup.Opacity;
                BackgroundColorGroup.BeginAnimation(UIElement.OpacityProperty, null);
                BackgroundColorGroup.Opacity = animatedOpacity;
                var fadeOut = new DoubleAnimation(animatedOpacity, 0, TimeSpan.FromMilliseconds(160))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                fadeOut.Completed += (_, _) =>
                {
                    if (chkTransparent.IsChecked == true)
                    {
                        BackgroundColorGroup.BeginAnimation(UIElement.OpacityProperty, null);
                        BackgroundColorGroup.Opacity = 0;
                        BackgroundColorGroup.Visibility = Visibility.Collapsed;
                        BackgroundColorSpacerColumn.Width = new GridLength(0);
                        BackgroundColorColumn.Width = new GridLength(0);
                        if (_activeColorTextBox == txtBackground)
                            HideColorPickerPopup();
                    }
                };
                BackgroundColorGroup.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
        }

        /// <summary>
        /// Briefly dims the whole options panel to 0.72 and fades it back, giving a visible cue
        /// after a reset.
        /// </summary>
        private void AnimateOptionsRefresh()
        {
            if (OptionsContentPanel == null || IsReduceMotionEnabled())
                return;

            OptionsContentPanel.BeginAnimation(UIElement.OpacityProperty, null);
            OptionsContentPanel.Opacity = .72;
            var sync = new DoubleAnimation(.72, 1, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            sync.Completed += (_, _) =>
            {
                OptionsContentPanel.BeginAnimation(UIElement.OpacityProperty, null);
                OptionsContentPanel.Opacity = 1;
            };
            OptionsContentPanel.BeginAnimation(UIElement.OpacityProperty, sync);
        }

        /// <summary>
        /// Invalid text shows the fallback color in the swatch, not the last valid one; the
        /// null-conditional reads cover calls made before the text boxes exist.
        /// </summary>
        private void UpdateColorSwatchesFromText()
        {
            if (ForegroundColorSwatch != null)
                ForegroundColorSwatch.Background = new SolidColorBrush(ParseColorOrFallback(txtForeground?.Text, "#FF000000"));
            if (BackgroundColorSwatch != null)
                BackgroundColorSwatch.Background = new SolidColorBrush(ParseColorOrFallback(txtBackground?.Text, "#FFFFFFFF"));
        }

        private static Color ParseColorOrFallback(string value, string fallback)
        {
            return TryParseColor(value, out var color) ? color : ToWpfColor(fallback);
        }

        /// <summary>
        /// Missing settings or any exception count as "off", so animations then play normally.
        /// </summary>
        private static bool IsReduceMotionEnabled()
        {
            try
            {
                return App.CurrentSettings?.ReduceMotion == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Normalizes before converting, so unparsable input gives opaque black and the converter
        /// always receives a valid hex string.
        /// </summary>
        private static Color ToWpfColor(string value)
        {
            try
            {
                return (Color)ColorConverter.ConvertFromString(NormalizeHexColor(value, "#FF000000"));
            }
            catch
            {
                return Colors.Black;
            }
        }

        /// <summary>
        /// Draws an HSV wheel as raw BGRA bytes, with 4 bytes per pixel and one row per stride. For
        /// size 180 the center is 89.5 and the radius 87.5. Pixels between 87.5 and 91 fade out
        /// linearly for a soft edge, for example alpha 128 at distance 89.25, and pixels farther
        /// out stay transparent. Saturation is clamped, so the feathered ring keeps full
        /// saturation.
        /// </summary>
        private static BitmapSource CreateColorWheelBitmap(int size)
        {
            var stride = size * 4;
            var pixels = new byte[size * stride];
            var center = (size - 1) / 2.0;
            var radius = center - 2;
            const double edgeFeather = 3.5;

            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var dx = x - center;
                    var dy = y - center;
                    var distance = Math.Sqrt(dx * dx + dy * dy);
                    var index = y * stride + x * 4;
                    if (distance > radius + edgeFeather)
                    {
                        pixels[index + 3] = 0;
                        continue;
                    }

                    var hue = (Math.Atan2(dy, dx) * 180 / Math.PI + 360) % 360;
                    var saturation = Math.Clamp(distance / radius, 0, 1);
                    var alpha = distance <= radius
                        ? (byte)255
                        : (byte)Math.Clamp((int)Math.Round(255 * (1 - ((distance - radius) / edgeFeather))), 0, 255);
                    var color = FromHsv(hue, saturation, 1);
                    // Byte order blue, green, red, alpha matches PixelFormats.Bgra32.
                    pixels[index] = color.B;
                    pixels[index + 1] = color.G;
                    pixels[index + 2] = color.R;
                    pixels[index + 3] = alpha;
                }
            }

            var bitmap = BitmapSource.Create(
                size,
                size,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                pixels,
                stride);
            // Freezing makes the bitmap immutable, so WPF can use it without tracking changes.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Standard HSV to RGB conversion over six 60-degree sectors. Example: hue 120 with
        /// saturation and value 1 gives sector 2, chroma 1 and x 0, so green is 255 and red and
        /// blue 0. Callers pass hues already reduced modulo 360.
        /// </summary>
        private static Color FromHsv(double hue, double saturation, double value)
        {
            var chroma = value * saturation;
            var sector = hue / 60.0;
            var x = chroma * (1 - Math.Abs((sector % 2) - 1));
            double r = 0, g = 0, b = 0;
            if (sector < 1) { r = chroma; g = x; }
            else if (sector < 2) { r = x; g = chroma; }
            else if (sector < 3) { g = chroma; b = x; }
            else if (sector < 4) { g = x; b = chroma; }
            else if (sector < 5) { r = x; b = chroma; }
            else { r = chroma; b = x; }
            var m = value - chroma;
            return Color.FromArgb(
                255,
                (byte)Math.Clamp((int)Math.Round((r + m) * 255), 0, 255),
                (byte)Math.Clamp((int)Math.Round((g + m) * 255), 0, 255),
                (byte)Math.Clamp((int)Math.Round((b + m) * 255), 0, 255));
        }

        /// <summary>
        /// Same matching rule as SelectComboByTag, but compares item Content instead of Tag.
        /// </summary>
        private static void SelectComboByContent(ComboBox comboBox, string content)
        {
            foreach (ComboBoxItem item in comboBox.Items)
            {
                if (string.Equals(item.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            if (comboBox.Items.Count > 0)
                comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Matches the Tag case-insensitively. An unmatched value selects the first item, and an
        /// empty combo box is left unchanged.
        /// </summary>
        private static void SelectComboByTag(ComboBox comboBox, string value)
        {
            foreach (ComboBoxItem item in comboBox.Items)
            {
                if (string.Equals(item.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            if (comboBox.Items.Count > 0)
                comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the fallback when nothing is selected or the selected item has no Tag.
        /// </summary>
        private static string GetComboTag(ComboBox comboBox, string fallback)
        {
            if (comboBox.SelectedItem is ComboBoxItem item)
                return item.Tag?.ToString() ?? fallback;
            return fallback;
        }
    }
}
