/*
 * Typing restarts a 250 ms timer, and only when it fires does GeneratePreview ask CodeGenerator
 * for a PNG-only result and show it. Copy works on that last preview. Save generates again, with
 * SVG when the chosen file ends in .svg. Options are loaded from user settings at construction and
 * in UpdateDefaultFormat, and written back when the format combo or ApplyOptions changes them.
 * ApplyOptions takes options from a hosted options panel but keeps the format selected here.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Selmelia.Modules;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    /// <summary>
    /// QR / barcode creation tool: type content, pick a format, preview, then copy or save the code
    /// that CodeGenerator renders.
    /// </summary>
    public partial class CodeCreationControl : UserControl
    {
        /// <summary>
        /// Debounce timer; each tick stops it, so one pause in typing gives exactly one generation.
        /// </summary>
        private readonly DispatcherTimer _debounce;
        /// <summary>
        /// Working options. They are passed to the generator, and handed out by GetCurrentOptions,
        /// as clones.
        /// </summary>
        private CodeGenerationOptions _options = new CodeGenerationOptions();
        /// <summary>
        /// Last preview result, or null when the content is blank or generation failed.
        /// </summary>
        private CodeGenerationResult? _result;
        /// <summary>
        /// True while LoadOptionsFromSettings selects the saved format, so the selection handler
        /// neither persists nor regenerates.
        /// </summary>
        private bool _isLoading;

        public CodeCreationControl()
        {
            InitializeComponent();
            // The formats must be set before LoadOptionsFromSettings selects the saved one in this
            // list.
            cbFormat.ItemsSource = CodeGenerator.SupportedFormats;
            LoadOptionsFromSettings();

            _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _debounce.Tick += (_, _) =>
            {
                _debounce.Stop();
                GeneratePreview();
            };
        }

        /// <summary>Reloads the code options from the saved settings and regenerates.</summary>
        public void UpdateDefaultFormat()
        {
            // Regenerates here because the selection change made during loading is suppressed by
            // _isLoading.
            LoadOptionsFromSettings();
            GeneratePreview();
        }

        public void SetOptionsControl(UserControl? optionsControl)
        {
            OptionsHost.Content = optionsControl;
            // Passing null hides the options expander; an animation failure is ignored.
            OptionsExpander.Visibility = optionsControl == null ? Visibility.Collapsed : Visibility.Visible;
            try { ExpanderAnimations.Attach(OptionsExpander); } catch { /* non-fatal */ }
        }

        public CodeGenerationOptions GetCurrentOptions() => _options.Clone();

        public void ApplyOptions(CodeGenerationOptions options)
        {
            // The format is chosen in this control, so the options panel cannot change it.
            var format = _options.DefaultFormat;
            // A null argument falls back to defaults. The saved format is put back after cloning,
            // so whatever format the panel's options carry is discarded.
            _options = options?.Clone() ?? new CodeGenerationOptions();
            _options.DefaultFormat = format;
            _options.Normalize();
            // Each applied set of options is persisted before the preview is redrawn.
            PersistOptionsToSettings();
            GeneratePreview();
        }

        private void LoadOptionsFromSettings()
        {
            var settings = UserSettings.LoadSettings();
            _options = new CodeGenerationOptions
            {
                DefaultFormat = settings.CodeDefaultFormat,
                PngSize = settings.CodePngSize,
                QuietZone = settings.CodeQuietZone,
                ForegroundColor = settings.CodeForegroundColor,
                BackgroundColor = settings.CodeBackgroundColor,
                TransparentBackground = settings.CodeTransparentBackground,
                QrErrorCorrection = settings.CodeQrErrorCorrection,
                QrModuleStyle = settings.CodeQrModuleStyle,
                QrEyeStyle = settings.CodeQrEyeStyle,
                QrUseLogo = settings.CodeQrUseLogo,
                QrLogoPath = settings.CodeQrLogoPath,
                QrLogoSizePercent = settings.CodeQrLogoSizePercent,
                QrLogoBackground = settings.CodeQrLogoBackground,
                IncludeHumanReadableText = settings.CodeIncludeHumanReadableText,
                DefaultExportFormat = settings.CodeDefaultExportFormat,
                UseCustomSaveDirectory = settings.CodeUseCustomSaveDirectory,
                CustomSaveDirectory = settings.CodeCustomSaveDirectory
            };
            // Values read from settings are normalized first, then the format name is normalized
            // so it can match an item in cbFormat.
            _options.Normalize();
            _options.DefaultFormat = CodeGenerator.NormalizeFormatName(_options.DefaultFormat);

            _isLoading = true;
            cbFormat.SelectedItem = _options.DefaultFormat;
            _isLoading = false;
        }

        private void PersistOptionsToSettings()
        {
            // Settings are reloaded before writing so non-code settings keep their values; every
            // code field is overwritten each time.
            var settings = UserSettings.LoadSettings();
            settings.CodeDefaultFormat = _options.DefaultFormat;
            settings.CodePngSize = _options.PngSize;
            settings.CodeQuietZone = _options.QuietZone;
            settings.CodeForegroundColor = _options.ForegroundColor;
            settings.CodeBackgroundColor = _options.BackgroundColor;
            settings.CodeTransparentBackground = _options.TransparentBackground;
            settings.CodeQrErrorCorrection = _options.QrErrorCorrection;
            settings.CodeQrModuleStyle = _options.QrModuleStyle;
            settings.CodeQrEyeStyle = _options.QrEyeStyle;
            settings.CodeQrUseLogo = _options.QrUseLogo;
            settings.CodeQrLogoPath = _options.QrLogoPath;
            settings.CodeQrLogoSizePercent = _options.QrLogoSizePercent;
            settings.CodeQrLogoBackground = _options.QrLogoBackground;
            settings.CodeIncludeHumanReadableText = _options.IncludeHumanReadableText;
            settings.CodeDefaultExportFormat = _options.DefaultExportFormat;
            settings.CodeUseCustomSaveDirectory = _options.UseCustomSaveDirectory;
            settings.CodeCustomSaveDirectory = _options.CustomSaveDirectory;
            UserSettings.SaveSettings(settings);
        }

        private void cbFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the programmatic selection made during loading, and any selection that is not
            // a string, such as null.
            if (_isLoading || cbFormat.SelectedItem is not string format) return;
            _options.DefaultFormat = format;
            PersistOptionsToSettings();
            GeneratePreview();
        }

        private void txtContent_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stop then Start restarts the full 250 ms interval. If keys come every 100 ms,
            // nothing is generated until 250 ms after the last one.
            _debounce.Stop();
            _debounce.Start();
        }

        private void GeneratePreview()
        {
            // Blank content clears the image and status and disables Copy and Save.
            if (string.IsNullOrWhiteSpace(txtContent.Text))
            {
                ShowResult(null);
                SetStatusText(string.Empty);
                return;
            }

            // The preview skips the SVG; saving to .svg generates it again.
            var result = CodeGenerator.Generate(_options.DefaultFormat, txtContent.Text, _options.Clone(), includeSvg: false);
            if (!result.Success)
            {
                ShowResult(null);
                // On failure the old image is cleared rather than kept, and the generator's
                // message is shown.
                SetStatusText(result.ErrorMessage);
                return;
            }

            ShowResult(result);
            // The translated format string receives width and height; 300 and 300 give "300 x 300
            // px" if the translation keeps both placeholders.
            SetStatusText(T("{0} x {1} px", result.Width, result.Height));
        }

        private void ShowResult(CodeGenerationResult? result)
        {
            _result = result;
            // A successful result with no PNG bytes is treated like no image: the placeholder is
            // shown and both buttons are disabled.
            var hasImage = result != null && result.PngBytes.Length > 0;
            imgPreview.Source = hasImage ? LoadBitmap(result!.PngBytes) : null;
            imgPreview.Visibility = hasImage ? Visibility.Visible : Visibility.Collapsed;
            PlaceholderPanel.Visibility = hasImage ? Visibility.Collapsed : Visibility.Visible;
            btnCopy.IsEnabled = hasImage;
            btnSave.IsEnabled = hasImage;
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard errors are swallowed and leave the status text unchanged.
            if (_result == null || _result.PngBytes.Length == 0) return;
            try
            {
                Clipboard.SetImage(LoadBitmap(_result.PngBytes));
                SetStatusText(T("Code copied to clipboard."));
            }
            catch
            {
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_result == null) return;

            // FilterIndex is 1-based: 1 selects the PNG entry of the filter and 2 the SVG entry.
            // The suggested name is the format name, lower-cased, with spaces turned into hyphens.
            var wantsSvgByDefault = string.Equals(_options.DefaultExportFormat, "SVG", StringComparison.OrdinalIgnoreCase);
            var dialog = new SaveFileDialog
            {
                Title = T("Save code"),
                FileName = CodeGenerator.NormalizeFormatName(_options.DefaultFormat).Replace(" ", "-").ToLowerInvariant(),
                Filter = "PNG (*.png)|*.png|SVG (*.svg)|*.svg",
                FilterIndex = wantsSvgByDefault ? 2 : 1,
                DefaultExt = wantsSvgByDefault ? ".svg" : ".png"
            };
            // The custom directory is used only if it exists; otherwise the dialog picks its own
            // start folder.
            if (_options.UseCustomSaveDirectory && Directory.Exists(_options.CustomSaveDirectory))
            {
                dialog.InitialDirectory = _options.CustomSaveDirectory;
            }
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

            var outputPath = dialog.FileName;
            // The output kind follows the extension of the chosen name, not the filter. "code.svg"
            // writes SVG, and any other extension writes PNG bytes.
            var wantsSvg = string.Equals(Path.GetExtension(outputPath), ".svg", StringComparison.OrdinalIgnoreCase);
            // Generates from the current text, so the file can differ from the preview if typing
            // has not yet triggered a new preview.
            var result = CodeGenerator.Generate(_options.DefaultFormat, txtContent.Text, _options.Clone(), wantsSvg);
            if (!result.Success)
            {
                SetStatusText(result.ErrorMessage);
                return;
            }

            try
            {
                if (wantsSvg)
                    File.WriteAllText(outputPath, result.SvgText);
                else
                    File.WriteAllBytes(outputPath, result.PngBytes);
                SetStatusText(T("Saved {0}.", Path.GetFileName(outputPath)));
            }
            catch (Exception ex)
            {
                // Write errors such as a denied path are shown in the status line instead of being
                // thrown.
                SetStatusText(ex.Message);
            }
        }

        private static BitmapImage LoadBitmap(byte[] pngBytes)
        {
            var bitmap = new BitmapImage();
            using (var stream = new MemoryStream(pngBytes))
            {
                bitmap.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the stream can be disposed
                // right after. Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
            }
            bitmap.Freeze();
            return bitmap;
        }

        private void SetStatusText(string text)
        {
            txtStatus.Text = text ?? string.Empty;
        }

        private string T(string key, params object[] args)
        {
            var translated = LocalizationManager.Instance.Translate(key);
            // Formatting happens only when arguments are given, so the translated text must
            // contain matching {0}-style placeholders.
            return args == null || args.Length == 0 ? translated : string.Format(translated, args);
        }
    }
}
