/*
 * Keeps a list of image files and the target format they will be converted to, and builds the
 * conversion options from saved user settings. The format list starts as a fixed set and is
 * narrowed to formats that at least one added file can convert to. The chosen format is tracked in
 * three places: the combo box selection, a session field holding the format's canonical casing,
 * and the persisted last-used setting. The popup is an animated modal window that hands back a new
 * options object. The same control also switches between convert and enhancement modes, switches
 * to a compact layout at small sizes, and pauses frame animation while hidden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.Collections.ObjectModel;
using Selmelia.Utilities;
using System.Windows.Threading;
using System.Threading;
using System.Diagnostics;
using System.Windows.Media.Animation;

namespace Selmelia.Views
{
    public partial class ImageConversionControl : UserControl
    {
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Master list of target formats. FindMatchingFormat matches against it case-insensitively,
        /// but the constructor and UpdateDefaultFormat use List.Contains, which is case-sensitive.
        /// A saved default must therefore use exactly this casing (for example "PNG", not "png") to
        /// be selected directly.
        /// </summary>
        private readonly List<string> conversionOptions = new List<string> 
        { 
            "PNG", "APNG", "WEBP", "JPEG", "JPG", "JXL", "AVIF", "HEIC", "HEIF", 
            "GIF", "ICO", "CUR", "BMP", "TIFF", "TGA", "JP2", "J2K",
            "EXR", "HDR", "DDS", "HTML", "SVG"
        };
        /// <summary>
        /// Entries are lowercase and start with a dot, which is the form Path.GetExtension returns
        /// for lowercase file names.
        /// </summary>
        private readonly List<string> supportedExtensions = new List<string>
        {
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".apng", ".tiff", ".tif", 
            ".webp", ".jfif", ".svg", ".avif", ".heic", ".heif", ".cur", ".hdr", 
            ".ico", ".jpe", ".psd", ".tga", ".eps", ".raw", ".cr2", ".orf",
            ".arw", ".jp2", ".j2k", ".jxl", ".exr", ".dng", ".nef", ".jxr",
            ".flif", ".dds", ".djvu", ".djv"
        };
        /// <summary>
        /// Bound to lvImageFiles in the constructor, so adding or removing items updates the list
        /// view. Its count decides which branch UpdateConversionOptions takes and whether
        /// OnPreviewSettingsChanged redisplays anything.
        /// </summary>
        private ObservableCollection<ImageFileItem> imageFiles = new ObservableCollection<ImageFileItem>();
        private int selectedIndex = -1;
        /// <summary>
        /// Replaced wholesale by the object the popup passes through OptionsApplied.
        /// ShowOptionsPopup does not read it back; each popup starts from the saved settings
        /// instead.
        /// </summary>
        private ImageConversionOptions conversionOptionsSettings = new ImageConversionOptions();
        private bool isUpscaling = false;
        private CancellationTokenSource _upscaleCts;
        /// <summary>
        /// Captured in the constructor, before any mode switch rewrites the button.
        /// </summary>
        private Brush _originalConvertButtonBackground;
        /// <summary>
        /// Holds the button's initial Content converted to text.
        /// </summary>
        private string _originalConvertButtonText;

        // Continuous animation variables
        private DispatcherTimer conversionTimer;
        private int dotCount = 0;

        // State tracking
        private bool isProcessing = false;
        /// <summary>
        /// Set by UserControl_SizeChanged; true while either dimension is below 400.
        /// </summary>
        private bool isCompactMode = false;
        /// <summary>
        /// Flipped by btnEnhancementMode_Click. It decides which combo box is shown and whether the
        /// buttons read Convert or Process.
        /// </summary>
        private bool _isEnhancementMode = false;
        /// <summary>
        /// While true, btnEnhancementMode_Click returns at once, so a second click cannot start a
        /// swap on top of a running one.
        /// </summary>
        private bool _isIconAnimating;

        // APNG frame-by-frame animation state
        private List<BitmapSource> _animFrames;
        /// <summary>
        /// The visibility handler starts or stops this timer only when it exists and frames are
        /// loaded.
        /// </summary>
        private DispatcherTimer _frameAnimTimer;
        private int _frameAnimIndex;
        private string _animFrameTempDir;
        private WriteableBitmap _animWriteableBitmap;

        // Preview version counter — incremented on every DisplayPreview call.
        // Async visual-return animations check this before setting Visibility.Visible
        // so they never overwrite a newer preview state.
        private int _previewRequestVersion;

        private const string PaletteEnhancementTag = "Palette";
        private const string LegacyColorPaletteFormatName = "Colors";
        /// <summary>
        /// Used when the setting is "Last Used" but no last-used format has been stored yet.
        /// </summary>
        private const string FallbackImageTargetFormat = "PNG";
        private const int MaxPaletteColorsPerImage = 12;
        /// <summary>
        /// Written only by RememberImageTargetFormat, and only with an entry from conversionOptions
        /// in that list's casing. GetPreferredImageTargetFormat and UpdateConversionOptions prefer
        /// it over the saved settings.
        /// </summary>
        private string _sessionImageTargetFormat;
        private PaletteValueFormat _paletteValueFormat = PaletteValueFormat.Hex;
        /// <summary>
        /// While true, changing the target format, toggling the mode, or picking a non-palette
        /// enhancement calls RestoreDropAreaContentAfterPalette.
        /// </summary>
        private bool _isPaletteResultsVisible;
        private bool _isPaletteFormatTransitioning;
        private readonly List<ImagePaletteResult> _lastPaletteResults = new List<ImagePaletteResult>();

        /// <summary>Static animated formats we know how to decode per-frame.</summary>
        private static readonly HashSet<string> AnimatedImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".gif", ".webp", ".png", ".apng"
        };

        /// <summary>
        /// Looks up the translation for the key. string.Format runs only when arguments are passed,
        /// so a translated text containing braces is returned unchanged when called with the key
        /// alone. Example: T("X {0}", 3) formats the translation of "X {0}" with 3.
        /// </summary>
        private string T(string key, params object[] args)
        {
            string text = Selmelia.Utilities.LocalizationManager.Instance.Translate(key);
            return args != null && args.Length > 0 ? string.Format(text, args) : text;
        }

        /// <summary>
        /// Returns true when the input format can be meaningfully converted to the target format.
        /// Static images can only output static formats – converting JPEG→APNG would silently
        /// fabricate a lone animation with one frame, which is misleading.
        /// </summary>
        private bool CanConvert(string sourceExtension, string targetFormat)
        {
            // TrimStart removes every leading dot and the text is lowercased, so ".GIF" becomes
            // "gif". The dot is added back for the set lookup.
            sourceExtension = sourceExtension.TrimStart('.').ToLowerInvariant();
            targetFormat    = targetFormat.ToLowerInvariant();

            // APNG requires an animated source – block static→APNG.
            if (targetFormat == "apng" && !AnimatedImageExtensions.Contains("." + sourceExtension))
                return false;

            return true;
        }

        /// <summary>
        /// Returns the list's own entry rather than the input, so the result carries canonical
        /// casing. Example: "  webp " is trimmed and matched ignoring case, giving "WEBP". A null
        /// list, a blank format, or no match gives null.
        /// </summary>
        private static string FindMatchingFormat(IEnumerable<string> formats, string format)
        {
            if (formats == null || string.IsNullOrWhiteSpace(format))
                return null;

            string normalizedFormat = format.Trim();
            return formats.FirstOrDefault(candidate =>
                string.Equals(candidate, normalizedFormat, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Text that matches no known format, such as free text typed into the editable combo box,
        /// is ignored, and the previous session format stays.
        /// </summary>
        private void RememberImageTargetFormat(string format)
        {
            string matchedFormat = FindMatchingFormat(conversionOptions, format);
            if (!string.IsNullOrEmpty(matchedFormat))
                _sessionImageTargetFormat = matchedFormat;
        }

        /// <summary>
        /// "Last Used" is a sentinel value: it redirects to the stored last-used format, or PNG
        /// when none is stored. The returned value is not checked against the format list; callers
        /// match it themselves.
        /// </summary>
        private string GetConfiguredImageTargetFormat()
        {
            var settings = Selmelia.Utilities.UserSettings.LoadSettings();
            if (settings.DefaultImageFileType == "Last Used")
            {
                return string.IsNullOrEmpty(settings.LastUsedImageFileType)
                    ? FallbackImageTargetFormat
                    : settings.LastUsedImageFileType;
            }
            return settings.DefaultImageFileType;
        }

        /// <summary>
        /// Precedence runs from the session format, to the configured default, to the first
        /// available format. A null list falls back to conversionOptions. The result is null only
        /// when the list is empty.
        /// </summary>
        private string GetPreferredImageTargetFormat(IEnumerable<string> availableFormats)
        {
            List<string> formats = availableFormats?.ToList() ?? conversionOptions;
            return FindMatchingFormat(formats, _sessionImageTargetFormat)
                ?? FindMatchingFormat(formats, GetConfiguredImageTargetFormat())
                ?? formats.FirstOrDefault();
        }

        /// <summary>
        /// Rebuilds the combo box items and picks a selection. Setting SelectedItem or
        /// SelectedIndex here can raise the constructor's SelectionChanged handler, which remembers
        /// the format and saves it as last used.
        /// </summary>
        private void UpdateConversionOptions()
        {
            if (imageFiles.Count > 0)
            {
                // Only offer formats that at least one of the added files can be converted to
                var availableFormats = conversionOptions
                    .Where(format => imageFiles.Any(f => CanConvert(f.FileExtension, format)))
                    .ToList();

                // Read before ItemsSource is replaced, so the user's choice can be reselected in
                // the new list.
                string currentFormat = cbToFormat.SelectedItem as string;
                cbToFormat.ItemsSource = availableFormats;

                // Fallback order: keep the current choice if still offered, then the session
                // format, then the first entry. If the list is empty, nothing is selected.
                if (!string.IsNullOrEmpty(currentFormat) && availableFormats.Contains(currentFormat))
                {
                    cbToFormat.SelectedItem = currentFormat;
                }
                else if (!string.IsNullOrEmpty(_sessionImageTargetFormat) && availableFormats.Contains(_sessionImageTargetFormat))
                {
                    cbToFormat.SelectedItem = _sessionImageTargetFormat;
                }
                else if (availableFormats.Count > 0)
                {
                    cbToFormat.SelectedIndex = 0;
                }
            }
            else
            {
                // With no files, every format is offered and the preferred format from session or
                // settings is selected.
                cbToFormat.ItemsSource = conversionOptions;
                string preferredFormat = GetPreferredImageTargetFormat(conversionOptions);

                if (!string.IsNullOrEmpty(preferredFormat) && conversionOptions.Contains(preferredFormat))
                {
                    cbToFormat.SelectedItem = preferredFormat;
                }
                else if (conversionOptions.Count > 0)
                {
                    cbToFormat.SelectedIndex = 0;
                }
            }
        }

        public ImageConversionControl()
        {
            InitializeComponent();
            MigrateLegacyColorPaletteSetting();
            
            // Load user settings
            var settings = Selmelia.Utilities.UserSettings.LoadSettings();
            
            // Set up the target format combobox with all available formats
            cbToFormat.ItemsSource = conversionOptions;
            
            // Apply default format from user settings
            string defaultFormat;
            // Same resolution as GetConfiguredImageTargetFormat: "Last Used" means the stored last
            // format, or PNG if none.
            if (settings.DefaultImageFileType == "Last Used")
            {
                defaultFormat = string.IsNullOrEmpty(settings.LastUsedImageFileType)
                    ? FallbackImageTargetFormat
                    : settings.LastUsedImageFileType;
            }
            else
            {
                defaultFormat = settings.DefaultImageFileType;
            }
            
            // A default that is missing or not an exact-case entry falls back to the first format.
            if (!string.IsNullOrEmpty(defaultFormat) && conversionOptions.Contains(defaultFormat))
            {
                cbToFormat.SelectedItem = defaultFormat;
            }
            else if (conversionOptions.Any())
            {
                // Fallback to first format if default not found
                cbToFormat.SelectedIndex = 0;
            }
            
            // The SelectionChanged handler is attached only after this point. The initial
            // selection therefore seeds the session format without being written back to settings.
            RememberImageTargetFormat(cbToFormat.SelectedItem as string);
            
            // Make the ComboBox editable to allow custom text input
            cbToFormat.IsEditable = true;
            
            // Keep dropdown open while typing in editable part
            cbToFormat.StaysOpenOnEdit = true;
            
            // Remember the selected format
            cbToFormat.SelectionChanged += (s, e) =>
            {
                // Every string selection does a full load, modify and save of the settings, and
                // closes any palette results that are showing.
                if (cbToFormat.SelectedItem is string format)
                {
                    // Save last used format
                    RememberImageTargetFormat(format);
                    var s2 = Selmelia.Utilities.UserSettings.LoadSettings();
                    s2.LastUsedImageFileType = format;
                    Selmelia.Utilities.UserSettings.SaveSettings(s2);

                    if (_isPaletteResultsVisible)
                        RestoreDropAreaContentAfterPalette();
                }
            };
            
            // Setup ListView
            lvImageFiles.ItemsSource = imageFiles;
            
            // Disable convert button until files are added
            btnConvert.IsEnabled = false;
            
            // Store original convert button properties
            _originalConvertButtonBackground = btnConvert.Background;
            _originalConvertButtonText = btnConvert.Content.ToString();
            
            // Subscribe to preview settings changed event
            App.PreviewSettingsChanged += OnPreviewSettingsChanged;
            
            // Event handlers
            // Unloaded removes the subscription, so Loaded makes it again when the tab comes back.
            this.Loaded += (s, e) =>
            {
                App.PreviewSettingsChanged -= OnPreviewSettingsChanged;
                App.PreviewSettingsChanged += OnPreviewSettingsChanged;
            };
            this.Unloaded += ImageConversionControl_Unloaded;
            this.IsVisibleChanged += ImageConversionControl_IsVisibleChanged;
        }

        /// <summary>
        /// Pairs with the Loaded handler. Leaving the visual tree drops the static event
        /// subscription and stops frame playback.
        /// </summary>
        private void ImageConversionControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe from events
            App.PreviewSettingsChanged -= OnPreviewSettingsChanged;
            // Stop frame animation
            StopFrameAnimation();
        }

        /// <summary>
        /// e.NewValue holds the new IsVisible as a boxed bool. Nothing happens when no frames are
        /// loaded.
        /// </summary>
        private void ImageConversionControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Pause/resume animation based on visibility
            if (_frameAnimTimer != null && _animFrames != null && _animFrames.Count > 0)
            {
                if ((bool)e.NewValue)
                    _frameAnimTimer.Start();
                else
                    _frameAnimTimer.Stop();
            }
        }

        /// <summary>
        /// Redisplays the selected file, or the first file when nothing is selected. Does nothing
        /// when the list is empty.
        /// </summary>
        private void OnPreviewSettingsChanged()
        {
            // Re-display the currently selected image when settings change
            if (imageFiles.Count > 0)
            {
                var selectedFile = lvImageFiles.SelectedItem as ImageFileItem;
                if (selectedFile != null)
                {
                    DisplayPreview(selectedFile.FilePath);
                }
                else
                {
                    // If no file is selected, display the first file
                    DisplayPreview(imageFiles.First().FilePath);
                }
            }
        }

        /// <summary>
        /// Unlike the constructor, leaves the current selection alone when the default is missing
        /// or not an exact-case entry. Setting SelectedItem may also trigger the SelectionChanged
        /// handler, which saves the format as last used.
        /// </summary>
        public void UpdateDefaultFormat()
        {
            var settings = Selmelia.Utilities.UserSettings.LoadSettings();
            
            // Apply default format from user settings
            string defaultFormat;
            if (settings.DefaultImageFileType == "Last Used")
            {
                defaultFormat = string.IsNullOrEmpty(settings.LastUsedImageFileType)
                    ? FallbackImageTargetFormat
                    : settings.LastUsedImageFileType;
            }
            else
            {
                defaultFormat = settings.DefaultImageFileType;
            }
            
            if (!string.IsNullOrEmpty(defaultFormat) && conversionOptions.Contains(defaultFormat))
            {
                cbToFormat.SelectedItem = defaultFormat;
                RememberImageTargetFormat(defaultFormat);
            }
        }

        // Shows the conversion options popup
        public void ShowOptionsPopup()
        {
            // Builds a fresh options object from the saved settings on every call. Edits returned
            // by an earlier popup show up again only if they were saved to settings.
            try
            {
                // Load user settings
                var settings = Selmelia.Utilities.UserSettings.LoadSettings();
                
                // Create a new options instance with user defaults
                var options = new ImageConversionOptions();
                
                // Apply quality settings from user defaults
                if (!string.IsNullOrEmpty(settings.DefaultImageQuality) && 
                    Enum.TryParse(settings.DefaultImageQuality, out ImageConversionOptions.QualityLevel qualityLevel))
                {
                    options.Quality = qualityLevel;
                }
                
                // Apply resize mode from user defaults
                if (!string.IsNullOrEmpty(settings.DefaultImageResizeMode) && 
                    Enum.TryParse(settings.DefaultImageResizeMode, out ImageConversionOptions.ResizeMode resizeMode))
                {
                    options.Resize = resizeMode;
                }
                
                // Apply color mode from user defaults
                if (!string.IsNullOrEmpty(settings.DefaultImageColorMode) && 
                    Enum.TryParse(settings.DefaultImageColorMode, out ImageConversionOptions.ColorHandling colorMode))
                {
                    options.ColorMode = colorMode;
                }
                
                // Apply compression optimization from user defaults
                if (!string.IsNullOrEmpty(settings.DefaultImageOptimization) && 
                    Enum.TryParse(settings.DefaultImageOptimization, out ImageConversionOptions.CompressionOptimization optimization))
                {
                    options.Optimization = optimization;
                }
                
                // Apply metadata preservation setting
                options.PreserveMetadata = settings.PreserveImageMetadata;
                options.ApplySharpen = settings.ApplyImageSharpen;
                options.EnableTransparency = settings.EnableImageTransparency;
                
                // Apply dimension settings
                options.CustomWidth = settings.ImageCustomWidth;
                options.CustomHeight = settings.ImageCustomHeight;
                options.MaxDimension = settings.ImageMaxDimension;
                
                // Apply compression settings
                options.UseCustomCompression = settings.UseCustomImageCompression;
                options.CompressionLevel = settings.ImageCompressionLevel;
                options.ResizePercentage = settings.ImageResizePercentage;
                
                // Apply optimization settings
                options.OptimizeToTargetSize = settings.ImageOptimizeToTargetSize;
                options.TargetSizeKB = settings.ImageTargetSizeKB;
                options.AllowResizeDuringTargetSize = settings.ImageAllowTargetResize;
                
                // Apply hardware acceleration 
                options.UseHardwareAcceleration = settings.EnableGPUAcceleration;
                
                // APPLY FORMAT-SPECIFIC OPTIONS
                
                // Image resampling / scale filter (global).
                if (!string.IsNullOrWhiteSpace(settings.ImageResizeFilter) &&
                    Enum.TryParse<ImageConversionOptions.ResizeFilter>(settings.ImageResizeFilter, true, out var resizeFilter))
                {
                    options.ScaleFilter = resizeFilter;
                }

                // GIF dithering + palette size + loop count.
                if (!string.IsNullOrWhiteSpace(settings.ImageGifDithering) &&
                    Enum.TryParse<ImageConversionOptions.GifDither>(settings.ImageGifDithering, true, out var gifDither))
                {
                    options.GifDithering = gifDither;
                }
                options.GifMaxColors = settings.ImageGifMaxColors;
                options.GifLoopCount = settings.ImageGifLoopCount;

                // APNG loop count — separate key from the GIF loop count.
                options.ApngPlays = settings.ImageApngPlays;

                // WEBP — high color fidelity for AV1.
                options.HighColorFidelity = settings.ImageHighColorFidelity;
                
                // Apply file saving settings
                options.ReplaceOriginal = settings.ReplaceOriginalImage;
                options.UseCustomSaveDirectory = settings.UseCustomSaveDirectory;
                options.CustomSaveDirectory = settings.DefaultCustomSaveDirectory;
                
                // Apply HDR settings
                options.EnableHdrProcessing = settings.ImageEnableHdrProcessing;
                
                if (!string.IsNullOrEmpty(settings.ImageHdrToneMapping) && 
                    Enum.TryParse(settings.ImageHdrToneMapping, true, out ImageConversionOptions.HdrToneMappingMode toneMapping))
                {
                    options.HdrToneMapping = toneMapping;
                }
                
                if (!string.IsNullOrEmpty(settings.ImageHdrOutputIntent) && 
                    Enum.TryParse(settings.ImageHdrOutputIntent, true, out ImageConversionOptions.HdrOutputIntent outputIntent))
                {
                    options.HdrOutput = outputIntent;
                }
                
                options.HdrExposure = settings.ImageHdrExposure;
                options.HdrHighlightCompression = settings.ImageHdrHighlightCompression;
                options.HdrGamma = settings.ImageHdrGamma;
                options.HdrPrefer16Bit = settings.ImageHdrPrefer16Bit;
                
                // Apply DDS settings
                if (!string.IsNullOrEmpty(settings.ImageDdsCompressionFormat) && 
                    Enum.TryParse(settings.ImageDdsCompressionFormat, true, out ImageConversionOptions.DdsCompressionFormatOption ddsFormat))
                {
                    options.DdsCompressionFormat = ddsFormat;
                }
                
                options.DdsGenerateMipmaps = settings.ImageDdsGenerateMipmaps;
                options.DdsResizeToPowerOfTwo = settings.ImageDdsResizeToPowerOfTwo;
                
                // Apply SVG / vector rasterisation settings (only meaningful for SVG inputs).
                options.VectorDpi               = settings.ImageVectorDpi;
                options.VectorExportAreaDrawing = settings.ImageVectorExportAreaDrawing;
                options.VectorPlainSvg          = settings.ImageVectorPlainSvg;

                // Create and show the options popup
                Window parentWindow = Window.GetWindow(this);
                
                // Create a Window to host the popup with animations
                Window optionsWindow = new Window
                {
                    Owner = parentWindow,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ShowInTaskbar = false,
                    Opacity = 0,  // Start invisible for animation
                    Topmost = false
                };

                var popup = new ImageConversionOptionsPopup();
                
                // Add ScaleTransform for animation
                var scaleTransform = new System.Windows.Media.ScaleTransform(0.9, 0.9);
                popup.RenderTransform = scaleTransform;
                popup.RenderTransformOrigin = new Point(0.5, 0.5);
                
                popup.LoadOptions(options);
                
                // Pass the currently selected format to the popup so dependent options get enabled/disabled appropriately
                if (cbToFormat != null && cbToFormat.SelectedItem != null)
                {
                    popup.UpdateFormatSupport(cbToFormat.SelectedItem.ToString());
                }
                
                // Also pass the input file extension if available
                if (imageFiles.Count > 0)
                {
                    // Only the first file's extension is passed, even when the list holds mixed
                    // input types.
                    string inputExt = System.IO.Path.GetExtension(imageFiles[0].FilePath);
                    popup.UpdateInputFormatSupport(inputExt);
                }
                
                // Subscribe to options changed event
                popup.OptionsApplied += (s, e) => {
                    // Save the updated options
                    this.conversionOptionsSettings = e.Options;
                };
                
                // Close the window when the close button is clicked with animation
                popup.btnClose.Click += (s, e) => {
                    // Create closing animation
                    var closingAnimation = new System.Windows.Media.Animation.DoubleAnimation(
                        1, 0, TimeSpan.FromMilliseconds(150));  // Faster exit animation
                    
                    var scaleDownAnimation = new System.Windows.Media.Animation.DoubleAnimation(
                        1, 0.9, TimeSpan.FromMilliseconds(150));
                    
                    closingAnimation.Completed += (_, _) => {
                        optionsWindow.Close();
                    };
                    
                    optionsWindow.BeginAnimation(Window.OpacityProperty, closingAnimation);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleDownAnimation);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleDownAnimation);
                };
                
                optionsWindow.Content = popup;
                
                // Add opening animations
                optionsWindow.Loaded += (s, e) => {
                    // Create animations
                    var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(
                        0, 1, TimeSpan.FromMilliseconds(200));
                    
                    var scaleUp = new System.Windows.Media.Animation.DoubleAnimation(
                        0.9, 1, TimeSpan.FromMilliseconds(200));
                    
                    // Start animations
                    optionsWindow.BeginAnimation(Window.OpacityProperty, fadeIn);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleUp);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleUp);
                };
                
                // ShowDialog blocks this method until the window closes, so the popup is modal to
                // its owner.
                optionsWindow.ShowDialog();
            }
            catch (Exception)
            {
                SetStatus(T("Error showing conversion options."));
                
                // Don't show message box to user, just continue without options
            }
        }
        
        // Add the SizeChanged handler to better manage UI in compact mode
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Either dimension below 400 switches to compact mode. Example: 500 by 350 is compact
            // because the height is under 400.
            if (e.NewSize.Width < 400 || e.NewSize.Height < 400)
            {
                // Compact mode - hide non-essential elements
                isCompactMode = true;
                // Compact mode collapses the info text, options panel, custom-save panel and full
                // convert button, and shows the compact convert button.
                txtFileInfo.Visibility = Visibility.Collapsed;
                OptionsPanel.Visibility = Visibility.Collapsed;
                spCustomSave.Visibility = Visibility.Collapsed;
                btnConvert.Visibility = Visibility.Collapsed;
                
                // Show compact convert button
                btnCompactConvert.Visibility = Visibility.Visible;
                
                // Optimize drop area to fill available space
                DropArea.Height = 180; // Fixed height for consistent display between views
                DropArea.MaxWidth = 350;
                DropArea.Padding = new Thickness(0);
                DropArea.Margin = new Thickness(0, 10, 0, 10);

                // Show list view when files exist
                UpdateFileListVisibility();
                
                // Reduce spacing in format panel
                FormatPanel.Margin = new Thickness(0, 0, 0, 10);
            }
            else
            {
                // Full mode - show all interface elements
                isCompactMode = false;
                txtFileInfo.Visibility = Visibility.Visible;
                btnConvert.Visibility = Visibility.Visible;

                // Show list view when files exist
                UpdateFileListVisibility();
                
                // Hide compact convert button
                btnCompactConvert.Visibility = Visibility.Collapsed;
                
                // Reset drop area to full size
                DropArea.Height = 220; // Fixed height for consistent display between views
                DropArea.MaxWidth = 400;
                DropArea.Padding = new Thickness(16);
                DropArea.Margin = new Thickness(0, 0, 0, 20);
                
                // Reset format panel margin
                FormatPanel.Margin = new Thickness(0, 0, 0, 15);
            }
        }

        private void btnEnhancementMode_Click(object sender, RoutedEventArgs e)
        {
            // Ignore clicks while the icon swap animation is still running
            if (_isIconAnimating) return;

            // Toggled first, so every branch below reads the new mode.
            _isEnhancementMode = !_isEnhancementMode;

            if (_isPaletteResultsVisible)
                RestoreDropAreaContentAfterPalette();

            // Read reduced-motion setting
            bool reduceMotionEnabled = Selmelia.Utilities.UserSettings.LoadSettings()?.ReduceMotion ?? false;

            // The glyph is chosen from the new mode and applied immediately or through
            // AnimateIconChange.
            string newIcon = _isEnhancementMode ? "\uE8C8" : "\uE82F";

            if (_isEnhancementMode)
            {
                // With reduced motion, the label, combo boxes and icon swap at once, without any
                // animation.
                if (reduceMotionEnabled)
                {
                    txtConvertTo.Text = T("Mode:");
                    cbToFormat.Visibility = Visibility.Collapsed;
                    cbEnhancementType.Visibility = Visibility.Visible;
                    cbEnhancementType.SelectedIndex = 0;
                    txtEnhancementIcon.Text = newIcon;
                }
                else
                {
                    // The swap runs in the fade-out's Completed handler, so the text and
                    // visibility change while invisible and then fade back in over 150 ms.
                    var fadeOut = new DoubleAnimation(1.0, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (s, args) =>
                    {
                        txtConvertTo.Text = T("Mode:");
                        cbToFormat.Visibility = Visibility.Collapsed;
                        cbEnhancementType.Visibility = Visibility.Visible;
                        cbEnhancementType.SelectedIndex = 0;
                        var fadeIn = new DoubleAnimation(0, 1.0, TimeSpan.FromMilliseconds(150));
                        txtConvertTo.BeginAnimation(TextBlock.OpacityProperty, fadeIn);
                        cbEnhancementType.BeginAnimation(ComboBox.OpacityProperty, fadeIn);
                    };
                    txtConvertTo.BeginAnimation(TextBlock.OpacityProperty, fadeOut);
                    cbToFormat.BeginAnimation(ComboBox.OpacityProperty, fadeOut);
                    AnimateIconChange(newIcon);
                }

                // Button labels and the tooltip change at once, without waiting for the fade.
                btnConvert.Content = T("Process");
                if (btnCompactConvert != null)
                    btnCompactConvert.Content = T("Process");
                btnEnhancementMode.ToolTip = T("Conversions");
            }
            else
            {
                if (reduceMotionEnabled)
                {
                    txtConvertTo.Text = T("Convert to:");
                    cbEnhancementType.Visibility = Visibility.Collapsed;
                    cbToFormat.Visibility = Visibility.Visible;
                    txtEnhancementIcon.Text = newIcon;
                }
                else
                {
                    var fadeOut = new DoubleAnimation(1.0, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (s, args) =>
                    {
                        txtConvertTo.Text = T("Convert to:");
                        cbEnhancementType.Visibility = Visibility.Collapsed;
                        cbToFormat.Visibility = Visibility.Visible;
                        var fadeIn = new DoubleAnimation(0, 1.0, TimeSpan.FromMilliseconds(150));
                        txtConvertTo.BeginAnimation(TextBlock.OpacityProperty, fadeIn);
                        cbToFormat.BeginAnimation(ComboBox.OpacityProperty, fadeIn);
                    };
                    txtConvertTo.BeginAnimation(TextBlock.OpacityProperty, fadeOut);
                    cbEnhancementType.BeginAnimation(ComboBox.OpacityProperty, fadeOut);
                    AnimateIconChange(newIcon);
                }

                btnConvert.Content = T("Convert");
                if (btnCompactConvert != null)
                    btnCompactConvert.Content = T("Convert");
                btnEnhancementMode.ToolTip = T("Enhancements");
            }
        }

        /// <summary>
        /// Acts only while palette results are shown. Switching to an enhancement that is not the
        /// palette one restores the drop area content.
        /// </summary>
        private void cbEnhancementType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isPaletteResultsVisible)
                return;

            if (!IsPaletteEnhancement(GetSelectedEnhancementTag()))
                RestoreDropAreaContentAfterPalette();
        }
    }
}
