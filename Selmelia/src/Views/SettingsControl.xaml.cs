/*
 * Code-behind for a WPF settings panel that loads the stored user settings once and mirrors them
 * into its theme, scale, language, default-file-type and toggle controls. It seeds the license
 * display from the cached license, then starts an asynchronous validation that redraws only when
 * the result differs. Any exception escaping the constructor switches the control into safe mode:
 * an error panel replaces the content, and the Loaded and Unloaded handlers return at once. While
 * loaded, the control listens to the download queue service and may run a cooldown timer; Unloaded
 * detaches the listener and stops and drops both timers. Text goes through T, which falls back to
 * a built-in English table.
 */
using Selmelia.Utilities;
using Selmelia.Utilities.Theming;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Generic;

namespace Selmelia.Views
{
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Set only by the constructor's outer catch; once true, UserControl_Loaded and
        /// UserControl_Unloaded do nothing, because the named controls they touch may not have been
        /// set up.
        /// </summary>
        private bool _isSafeMode = false;
        // Fallback map for translations when keys are missing from language resources
        private static readonly Dictionary<string, string> _translationFallbacks = new(StringComparer.OrdinalIgnoreCase)
        {
            // Restart prompt
            { "RestartRequiredTitle", "Restart Required" },
            { "RestartRequiredMessage", "Selmelia needs to restart to fully apply the new language. Restart now?" },
            { "RestartNow", "Restart Now" },
            { "RemindMeLater", "Cancel" },
            // Behavior
            { "Automatic Updates", "Automatic Updates" },
            { "Auto Convert on Drop", "Auto Convert on Drop" },
            { "Disable MOV Preview", "Disable MOV Preview" },
            { "Disable Animated Previews", "Disable Animated Previews" },
            { "Reduce Motion", "Reduce Motion" },
            { "Smooth Scroll", "Smooth Scroll" },
            { "Animated Theme FPS Limit", "Animated Theme FPS Limit" },
            { "Reset", "Reset" },
            // License
            { "License", "License" },
            { "Not Licensed", "Not Licensed" },
            { "License Key", "License Key" },
            { "Activate License", "Activate License" },
            { "Purchase License", "Purchase License" },
            { "Licensed", "Licensed" },
            { "Change", "Change" },
            // Modules
            { "Module Management", "Module Management" },
            { "Install Path", "Install Path" },
            { "Uninstall", "Uninstall" },
            { "Installed", "Installed" },
            { "Install", "Install" },
            { "Office suite for document conversion", "Office suite for document conversion" },
            { "Document format conversion (eBooks, Office files)", "Document format conversion (eBooks, Office files)" },
            { "Vector graphics conversion (SVG, AI, EPS files)", "Vector graphics conversion (SVG, AI, EPS files)" },
            { "Vocal and instrumental track separation", "Vocal and instrumental track separation" },
            { "Upscaling for Images, Videos, and Archives", "Upscaling for Images, Videos, and Archives" },
            { "Add 'Convert Here' to File Explorer context menu", "Add 'Convert Here' to File Explorer context menu" },
            { "Images", "Images" },
            { "Models", "Models" },
            { "Videos", "Videos" },
            { "Audio", "Audio" },
            { "Documents", "Documents" },
            { "eBooks", "eBooks" },
            { "Archives", "Archives" },
            { "System Integration", "System Integration" },
            { "Show Details", "Show Details" },
            { "Remove Background", "Remove Background" },
            { "Backgrounds removal for Images and Videos", "Backgrounds removal for Images and Videos" },
            { "FFmpeg", "FFmpeg" },
            { "LibreOffice", "LibreOffice" },
            { "Inkscape", "Inkscape" },
            { "Demucs", "Demucs" },
            { "Upscaler", "Upscaler" },
            { "Context Menu", "Context Menu" },
            { "Repair", "Repair" },
            { "Enable", "Enable" },
            { "Disable", "Disable" },
            { "2 GB", "2 GB" },
            { "358 MB", "358 MB" },
            { "22 MB", "22 MB" },
            { "220 MB", "220 MB" },
            { "942 MB", "942 MB" },
            { "180 MB", "180 MB" },
            { "{0} Install", "{0} Install" },
            { "{0} Uninstall", "{0} Uninstall" },
            { "{0} GB", "{0} GB" },
            { "{0} {1}", "{0} {1}" },
            // Sidebar
            { "Drag to reorder sidebar items", "Drag to reorder sidebar items" },
            { "Reset Sidebar", "Reset Sidebar" },
            { "Last Used", "Last Used" },
            { "Install {0}", "Install {0}" },
            { "Uninstall {0}", "Uninstall {0}" },
            // Updates/progress UI
            { "No download in progress", "No download in progress" },
            { "Cancel", "Cancel" },
            { "Cancel Download", "Cancel Download" },
            { "Cancel selected module download...", "Cancel selected module download..." },
            { "Cancel {0} download...", "Cancel {0} download..." },
            { "Available {0}", "Available {0}" },
            { "Download {0} ?", "Download {0} ?" },
            { "Go to Conversions", "Go to Conversions" },
            { "Download and install {0} for Selmelia?", "Download and install {0} for Selmelia?" },
            { "Delete {0}", "Delete {0}" },
            { "Are you sure you want to uninstall {0}?\n\nThis will only remove the converter but keep your data intact.", "Are you sure you want to uninstall {0}?\n\nThis will only remove the converter but keep your data intact." },
            { "Are you sure you want to delete the \"{0}\" sidebar item?", "Are you sure you want to delete the \"{0}\" sidebar item?" },
            { "Sidebar item \"{0}\" already exists!", "Sidebar item \"{0}\" already exists!" },
            { "Invalid License", "Invalid License" },
            { "An error occurred while validating the license:", "An error occurred while validating the license:" },
            { "Ready", "Ready" },
            { "Updating...", "Updating..." },
            { "Last Used's Format", "Last Used's Format" },
            // FFmpeg
            { "[Beta] FFMpeg", "[Beta] FFMpeg" },
            // License duration labels
            { "Activated", "Activated" },
            { "Expires", "Expires" },
        };

        /// <summary>
        /// Treats a translation equal to its own key as missing and substitutes the fallback entry,
        /// then formats only when arguments are passed. For example, T("Install {0}", "FFmpeg")
        /// with no translation available finds "Install {0}" in the table and returns "Install
        /// FFmpeg"; a key found in neither place, such as "-", comes back as written.
        /// </summary>
        private string T(string key, params object[] args)
        {
            var translated = LocalizationManager.Instance.Translate(key);
            // The comparison ignores case, so a translation that differs from its key only in
            // letter case also counts as missing and is replaced by the fallback when one exists.
            if (string.Equals(translated, key, StringComparison.OrdinalIgnoreCase) &&
                _translationFallbacks.TryGetValue(key, out var fb))
            {
                translated = fb;
            }
            // Skipping string.Format when there are no arguments returns templates such as "{0}
            // GB" untouched instead of sending them through formatting.
            return args != null && args.Length > 0 ? string.Format(translated, args) : translated;
        }

        /// <summary>
        /// Loaded once in the constructor; every later read and every save in this control uses
        /// this same instance.
        /// </summary>
        private SettingsData settings;
        /// <summary>
        /// Ticks every 0.1 s once started; Unloaded sets it to null and UserControl_Loaded builds a
        /// new one, so code that uses it between those two events would find it null.
        /// </summary>
        private DispatcherTimer _cooldownTimer;
        /// <summary>
        /// Full cooldown length in seconds; at a 0.1 s tick this takes about 50 ticks to run down.
        /// </summary>
        private double _cooldownSeconds = 5;
        private double _cooldownRemaining;
        private bool _isFormattingLicenseKey = false;
        /// <summary>
        /// Together with the next field, the license state last shown, which CheckLicense compares
        /// against so the display is redrawn only when validity or type actually changes.
        /// </summary>
        private bool _lastKnownLicenseState = false;
        private string _lastKnownLicenseType = "Free";
        /// <summary>
        /// Falls back to "Free" whenever the license is not valid, whatever type the license
        /// reports.
        /// </summary>
        private string _currentLicenseType = "Free";
        private string _currentLanguageCode = "en-US";
        private bool _isLanguageSelectionInternal = false;
        /// <summary>
        /// These flags are raised while the constructor sets a selection itself, so selection
        /// handling can tell that from a user's choice; each is cleared in a finally block so a
        /// failed lookup cannot leave it stuck on.
        /// </summary>
        private bool _isThemeSelectionInternal = false;
        private bool _isAppScaleSelectionInternal = false;
        /// <summary>
        /// A stored speed is used only when strictly between 0 and 10; 2.5 stays 2.5, while 0, a
        /// negative value, 10, 12 or missing settings all give 1.0.
        /// </summary>
        private double Speed => settings?.AnimationSpeed is > 0d and < 10d ? settings.AnimationSpeed : 1.0;
        /// <summary>
        /// Reads as false until settings have been loaded.
        /// </summary>
        private bool ReduceMotion => settings?.ReduceMotion ?? false;

        /// <summary>
        /// Together with the next two fields, scroll-animation state; the timer and its tick
        /// handler are kept side by side so Unloaded can detach exactly the handler that was
        /// attached.
        /// </summary>
        private bool _isAnimatingExpander = false;
        private DispatcherTimer? _scrollAnimationTimer;
        private EventHandler? _currentScrollTickHandler;

        // Track pending sidebar ordering/visibility changes until apply
        private List<SidebarItemVM> _sidebarItemsVM = new();
        private bool _moduleStatusesInitialized = false;
        private bool _isAnimatedThemeFpsLimitSelectionInternal = false;
        private readonly Dictionary<TextBlock, string> _pendingStatusText = new();

        // Drag and Drop Field Variables
        private const string AutoConvertTranslationKey = "Auto Convert on Drop";
        private Point _dragStartPoint;
        private SidebarItemVM? _draggedItem = null;
        private AdornerLayer? _adornerLayer;
        private InsertionAdorner? _insertionAdorner;
        // Baselines so we don't lose localization while updating only the prefix
        private readonly string _fileTypesExpanderOriginalText = "Default File Types";
        private readonly string _sidebarExpanderOriginalText = "Sidebar";

        /// <summary>
        /// InitializeComponent must run first because every later step reads named controls;
        /// everything after it sits in one try so that any failure not caught by an inner block
        /// lands in safe mode rather than escaping the constructor.
        /// </summary>
        public SettingsControl()
        {
            try
            {
                InitializeComponent();
                // Placed right after InitializeComponent because cmbLanguage does not exist before
                // it.
                Selmelia.Utilities.LanguageComboBoxSearch.Enable(cmbLanguage);
                
                // Expander header handlers and animations attach once the visual tree is built; an
                // animation setup failure is swallowed so loading goes on.
                Loaded += (s, e) => {
                    AttachExpanderHeaderHandlers();
                    try { ExpanderAnimations.AttachToDescendants(this); } catch (Exception) { }
                };

                // Created but not started here; StartCooldown starts it.
                _cooldownTimer = new DispatcherTimer();
                _cooldownTimer.Interval = TimeSpan.FromSeconds(0.1);
                _cooldownTimer.Tick += CooldownTimer_Tick;

                // Must come before all the control setup below, since each step reads a value from
                // these settings.
                settings = UserSettings.LoadSettings();
                // When no window is found for the control at this point, the method does nothing.
                InitializeWindowSizeControls();

                // Initialize license UI + State EARLY
                try
                {
                    // A failed cast or missing license leaves the default "Free" state and the
                    // XAML defaults; the catch below keeps this from reaching safe mode.
                    var launcherApp = (App)Application.Current;
                    var licenseManager = launcherApp.LicenseManager;
                    if (licenseManager != null && licenseManager.CurrentLicense != null)
                    {
                        // Seeding the last-known values here means the later CheckLicense call
                        // redraws only if validation disagrees with this cached result.
                        _lastKnownLicenseState = licenseManager.CurrentLicense.IsValid;
                        _lastKnownLicenseType = licenseManager.CurrentLicense.LicenseType;

                        if (_lastKnownLicenseState)
                        {
                            txtLicenseStatus.Text = T("Licensed");
                            txtLicenseType.Text = _lastKnownLicenseType;
                            _currentLicenseType = _lastKnownLicenseType;
                            // A valid license collapses its section, since there is nothing left
                            // to enter.
                            if (LicenseExpander != null) LicenseExpander.IsExpanded = false;
                        }
                        else
                        {
                            txtLicenseStatus.Text = T("Not Licensed");
                            // "-" is not in the fallback table, so it shows as a dash unless a
                            // language translates it.
                            txtLicenseType.Text = T("-");
                            _currentLicenseType = "Free";
                        }
                    }
                }
                catch (Exception) { }

                InitializeThemeDropdown();

                _isThemeSelectionInternal = true;
                try
                {
                    foreach (ComboBoxItem item in cmbTheme.Items)
                    {
                        // Both the item key and the stored theme go through the same canonical-id
                        // step and are compared ignoring case; if nothing matches, no theme item
                        // is selected.
                        if (string.Equals(ThemeRegistry.GetCanonicalThemeId(GetThemeKey(item)), ThemeRegistry.GetCanonicalThemeId(settings.Theme), StringComparison.OrdinalIgnoreCase))
                        {
                            cmbTheme.SelectedItem = item;
                            break;
                        }
                    }
                }
                finally
                {
                    _isThemeSelectionInternal = false;
                }

                // Initialize App Scale dropdown
                try
                {
                    // A zero or negative stored scale is read as 1.0 and anything above 2.0 is
                    // clamped. A stored 2.5 becomes 2.0, is saved back, copied into
                    // App.CurrentSettings and applied to the main window right away, so the stored
                    // value, the shared settings and the window agree.
                    var scaleVal = settings.ApplicationScale <= 0 ? 1.0 : settings.ApplicationScale;
                    if (scaleVal > 2.0)
                    {
                        scaleVal = 2.0;
                        settings.ApplicationScale = 2.0;
                        UserSettings.SaveSettings(settings);
                        if (App.CurrentSettings != null) App.CurrentSettings.ApplicationScale = 2.0;
                        (Application.Current.MainWindow as MainWindow)?.ApplyApplicationScale(2.0);
                    }
                    _isAppScaleSelectionInternal = true;
                    try
                    {
                        foreach (ComboBoxItem item in cmbAppScale.Items)
                        {
                            string tag = item.Tag as string;
                            // Tags are parsed with the invariant culture so "1.25" reads the same
                            // in a locale that uses a decimal comma, and a 0.001 tolerance absorbs
                            // floating-point noise; when no tag matches the scale, nothing is
                            // selected.
                            if (tag != null && double.TryParse(tag, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double val) && Math.Abs(val - scaleVal) < 0.001)
                            {
                                cmbAppScale.SelectedItem = item;
                                break;
                            }
                        }
                    }
                    finally
                    {
                        _isAppScaleSelectionInternal = false;
                    }
                }
                catch (Exception) { }

                // Initialize Reduce Motion toggle from settings
                try
                {
                    // Set again with the other toggles further down; this earlier copy has its own
                    // catch so a failure here does not stop the rest of the setup.
                    chkReduceMotion.IsChecked = settings.ReduceMotion;
                }
                catch (Exception) { }

                // A missing preferred language is treated as en-US, and that code is both
                // remembered and selected in the list.
                var lang = settings.PreferredLanguage ?? "en-US";
                _currentLanguageCode = lang;
                SelectLanguageInCombo(lang);

                try
                {
                    // Initialize file type selections from settings (language-independent)
                    foreach (ComboBoxItem item in cbDefaultImageType.Items)
                    {
                        // Content may be a plain string or some other object, in which case its
                        // ToString text is compared.
                        var contentStr = (item.Content as string) ?? item.Content?.ToString();
                        // An item matches either by carrying the "LastUsed" tag while the stored
                        // value is "Last Used", or by content equal to the stored value ignoring
                        // case, so a stored "png" selects an item showing "PNG". The first match
                        // wins; with no match the selection stays as the XAML left it.
                        var isMatch = (item.Tag as string == "LastUsed" && settings.DefaultImageFileType == "Last Used") ||
                                      (!string.IsNullOrEmpty(contentStr) && string.Equals(contentStr, settings.DefaultImageFileType, StringComparison.OrdinalIgnoreCase));
                        if (isMatch)
                        {
                            cbDefaultImageType.SelectedItem = item;
                            break;
                        }
                    }
                    // The same matching rule repeats for each remaining category, each against its
                    // own stored default; one shared catch covers all seven lists, so a failure in
                    // one leaves the later lists unset without entering safe mode.
                    foreach (ComboBoxItem item in cbDefaultModelType.Items)
                    {
                        var contentStr = (item.Content as string) ?? item.Content?.ToString();
                        var isMatch = (item.Tag as string == "LastUsed" && settings.DefaultModelFileType == "Last Used") ||
                                      (!string.IsNullOrEmpty(contentStr) && string.Equals(contentStr, settings.DefaultModelFileType, StringComparison.OrdinalIgnoreCase));
                        if (isMatch)
                        {
                            cbDefaultModelType.SelectedItem = item;
                            break;
                        }
                    }
                    foreach (ComboBoxItem item in cbDefaultVideoType.Items)
                    {
                        var contentStr = (item.Content as string) ?? item.Content?.ToString();
                        var isMatch = (item.Tag as string == "LastUsed" && settings.DefaultVideoFileType == "Last Used") ||
                                      (!string.IsNullOrEmpty(contentStr) && string.Equals(contentStr, settings.DefaultVideoFileType, StringComparison.OrdinalIgnoreCase));
                        if (isMatch)
                        {
                            cbDefaultVideoType.SelectedItem = item;
                            break;
                        }
                    }
                    foreach (ComboBoxItem item in cbDefaultAudioType.Items)
                    {
                        var contentStr = (item.Content as string) ?? item.Content?.ToString();
                        var isMatch = (item.Tag as string == "LastUsed" && settings.DefaultAudioFileType == "Last Used") ||
                                      (!string.IsNullOrEmpty(contentStr) && string.Equals(contentStr, settings.DefaultAudioFileType, StringComparison.OrdinalIgnoreCase));
                        if (isMatch)
                        {
                            cbDefaultAudioType.SelectedItem = item;
                            break;
                        }
                    }
                    foreach (ComboBoxItem item in cbDefaultDocumentType.Items)
                    {
                        var contentStr = (item.Content as string) ?? item.Content?.ToString();
                        var isMatch = (item.Tag as string == "LastUsed" && settings.DefaultDocumentFileType == "Last Used") ||
                                      (!string.IsNullOrEmpty(contentStr) && string.Equals(contentStr, settings.DefaultDocumentFileType, StringComparison.OrdinalIgnoreCase));
                        if (isMatch)
                        {
                            cbDefaultDocumentType.SelectedItem = item;
                            break;
                        }
                    }
                    foreach (ComboBoxItem item in cbDefaultArchiveType.Items)
                    {
                        var contentStr = (item.Content as string) ?? item.Content?.ToString();
                        var isMatch = (item.Tag as string == "LastUsed" && settings.DefaultArchiveFileType == "Last Used") ||
                                      (!string.IsNullOrEmpty(contentStr) && string.Equals(contentStr, settings.DefaultArchiveFileType, StringComparison.OrdinalIgnoreCase));
                        if (isMatch)
                        {
                            cbDefaultArchiveType.SelectedItem = item;
                            break;
                        }
                    }
                    foreach (ComboBoxItem item in cbDefaultEBookType.Items)
                    {
                        var contentStr = (item.Content as string) ?? item.Content?.ToString();
                        var isMatch = (item.Tag as string == "LastUsed" && settings.DefaultEBookFileType == "Last Used") ||
                                      (!string.IsNullOrEmpty(contentStr) && string.Equals(contentStr, settings.DefaultEBookFileType, StringComparison.OrdinalIgnoreCase));
                        if (isMatch)
                        {
                            cbDefaultEBookType.SelectedItem = item;
                            break;
                        }
                    }
                    }
                    catch { }

                    // These assignments are outside the file-type try block, so an exception here
                    // falls through to the outer catch and puts the control into safe mode.
                    chkAutoConvertOnDrop.IsChecked = settings.AutoConvertOnDrop;
                    chkDisableMovPreview.IsChecked = settings.DisableMovPreview;
                    chkDisableAllPreviews.IsChecked = settings.DisableAllPreviews;
                    chkReduceMotion.IsChecked = settings.ReduceMotion;
                    chkSmoothScroll.IsChecked = settings.SmoothScroll;
                    chkGPUAcceleration.IsChecked = settings.EnableGPUAcceleration;
                    chkComfortMode.IsChecked = settings.ComfortMode;
                    SelectAnimatedThemeFpsLimit(settings.AnimatedThemeFpsLimit);
                    // A missing update behavior counts as "Automatic"; any other stored value
                    // leaves the box unchecked.
                    chkAutomaticUpdates.IsChecked = (settings.AutoUpdateBehavior ?? "Automatic") == "Automatic";
                    // The monitor refresh rate is detected before the smooth-scroll preference is
                    // applied.
                    SmoothScrollBehavior.DetectMonitorRefreshRate();
                    ApplySmoothScrollPreference();

                    // Each availability refresh has its own catch so one failing does not skip the
                    // others or trigger safe mode.
                    try { UpdateThemeAvailability(); } catch (Exception) { }
                    try { UpdateAutoConvertFeature(); } catch (Exception) { }
                    try { UpdateFileTypesAvailability(); } catch (Exception) { }
                    try { UpdateSidebarAvailability(); } catch (Exception) { }

                    // The handler goes through Dispatcher.InvokeAsync so it runs on this control's
                    // UI thread whatever thread raises ThemeChanged.
                    App.ThemeChanged += () => {
                        Dispatcher.InvokeAsync(() => {
                            UpdateThemeAvailability();
                        });
                    };

                    // Not awaited, since CheckLicense is async void; the constructor carries on
                    // and any redraw happens once validation completes.
                    CheckLicense();
                    
                    // Module management is initialized in UserControl_Loaded once the UI is ready
                    
                    try
                {
                    // Ensure sidebar defaults exist and load items into UI
                    if (settings.SidebarItems == null || settings.SidebarItems.Count == 0)
                    {
                        // A null or empty list is replaced with the defaults and saved right away,
                        // so the next load finds them stored.
                        settings.SidebarItems = Selmelia.Utilities.SidebarDefaults.Create();
                        UserSettings.SaveSettings(settings);
                    }
                    
                    LoadSidebarItemsIntoUI();
                }
                catch
                {
                    // silently ignore sidebar load issues
                }
            }
            catch (Exception ex)
            {
                // SAFE MODE: Settings crash prevention
                // Prevent Settings crashes from crashing the entire app
                
                _isSafeMode = true;
                
                // Builds a minimal replacement view with a heading and the exception message; if
                // even that fails, the error is swallowed and the control keeps whatever content
                // it had.
                try
                {
                    var fallbackPanel = new StackPanel { Margin = new Thickness(20) };
                    fallbackPanel.Children.Add(new TextBlock { Text = T("Settings failed to load."), Foreground = new SolidColorBrush(Colors.OrangeRed), FontSize = 16, Margin = new Thickness(0, 0, 0, 8) });
                    fallbackPanel.Children.Add(new TextBlock { Text = ex.Message, Foreground = new SolidColorBrush(Colors.Gray), TextWrapping = TextWrapping.Wrap });
                    Content = fallbackPanel;
                }
                catch
                {
                    // Silent fallback
                }
            }
        }

        /// <summary>
        /// Compact means both dimensions at most 400: a 400 by 380 window is compact, a 401 by 300
        /// one is not. Settings are saved only when the flag actually changes.
        /// </summary>
        private void InitializeWindowSizeControls()
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                bool isCompact = window.Width <= 400 && window.Height <= 400;
                if (settings.UseCompactMode != isCompact)
                {
                    settings.UseCompactMode = isCompact;
                    UserSettings.SaveSettings(settings);
                }
            }
        }

        /// <summary>
        /// Both size animations run 300 ms with the same easing; only the height animation's
        /// completion is handled, where the final size is written and a window that started
        /// maximized is maximized again.
        /// </summary>
        private void AnimateWindowSize(Window window, double targetWidth, double targetHeight, WindowState originalState)
        {
            var widthAnimation = new DoubleAnimation(targetWidth, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            var heightAnimation = new DoubleAnimation(targetHeight, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };

            heightAnimation.Completed += (s, e) =>
            {
                window.Width = targetWidth;
                window.Height = targetHeight;
                if (originalState == WindowState.Maximized)
                {
                    window.WindowState = WindowState.Maximized;
                }
            };

            window.BeginAnimation(FrameworkElement.WidthProperty, widthAnimation);
            window.BeginAnimation(FrameworkElement.HeightProperty, heightAnimation);
        }

        /// <summary>
        /// Pairs with UserControl_Unloaded: the main window's button fade is called with false here
        /// and true there, and the download-service subscription made here is removed there.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Skip ALL initialization if in safe mode (Settings crash recovery)
            if (_isSafeMode) return;
            
            if (Window.GetWindow(this) is MainWindow mw)
            {
                mw.FadeConversionOptionsButton(false);
                
                // Direct check current license state (once)
                CheckAndUpdateLicenseControls();
            }
            
            // Module management starts here rather than in the constructor.
            InitializeModuleManagement();

            // Unloaded drops the timer, so a control loaded again gets a fresh one. If it was
            // unloaded with 2.3 s of cooldown left, the new timer restarts and counts on from 2.3.
            if (_cooldownTimer == null)
            {
                _cooldownTimer = new DispatcherTimer();
                _cooldownTimer.Interval = TimeSpan.FromSeconds(0.1);
                _cooldownTimer.Tick += CooldownTimer_Tick;
                if (_cooldownRemaining > 0) _cooldownTimer.Start();
            }

            // Subscribe to the download-service signal.
            DownloadQueueService.Instance.ModuleStateChanged += OnDownloadServiceModuleStateChanged;
        }

        /// <summary>
        /// Redraws from the license manager's cached CurrentLicense without validating it; nothing
        /// changes when the manager or its license is missing, and errors are swallowed.
        /// </summary>
        private void CheckAndUpdateLicenseControls()
        {
            try
            {
                // Use cached license state instead of re-validating
                var launcherApp = (App)Application.Current;
                var licenseManager = launcherApp.LicenseManager;
                
                if (licenseManager != null && licenseManager.CurrentLicense != null)
                {
                    UpdateLicenseDisplay(licenseManager.CurrentLicense);
                }
            }
            catch (Exception)
            {
                // Silently handle checks
            }
        }

        /// <summary>
        /// Undoes what UserControl_Loaded set up, so repeated load and unload cycles do not pile up
        /// subscriptions or leave timers running.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Skip cleanup if in safe mode
            if (_isSafeMode) return;

            // Restore MainWindow's FAB button visibility
            if (Window.GetWindow(this) is MainWindow mw)
            {
                mw.FadeConversionOptionsButton(true);
            }
            // Unsubscribe from the download-service signal.
            DownloadQueueService.Instance.ModuleStateChanged -= OnDownloadServiceModuleStateChanged;

            // Cleanup timers to prevent memory leaks
            if (_cooldownTimer != null)
            {
                _cooldownTimer.Stop();
                _cooldownTimer = null;
            }

            if (_scrollAnimationTimer != null)
            {
                _scrollAnimationTimer.Stop();
                if (_currentScrollTickHandler != null)
                {
                    // The handler is detached before the reference is dropped so the stopped timer
                    // no longer refers back to this control.
                    _scrollAnimationTimer.Tick -= _currentScrollTickHandler;
                    _currentScrollTickHandler = null;
                }
                _scrollAnimationTimer = null;
            }
        }

        /// <summary>
        /// Because this is async void, an exception would not reach the caller, so everything is
        /// caught here. The result is compared with the last-known values: if the constructor
        /// showed an invalid "Free" license and validation now returns a valid license, both fields
        /// are updated and the display is redrawn; an identical result changes nothing.
        /// </summary>
        public async void CheckLicense()
        {
            try
            {
                var launcherApp = (App)Application.Current;
                var licenseManager = launcherApp.LicenseManager;
                if (licenseManager != null)
                {
                    var licenseInfo = await licenseManager.ValidateCurrentLicense();
                    
                    // Only update UI if state actually changed
                    if (licenseInfo.IsValid != _lastKnownLicenseState || licenseInfo.LicenseType != _lastKnownLicenseType)
                    {
                        _lastKnownLicenseState = licenseInfo.IsValid;
                        _lastKnownLicenseType = licenseInfo.LicenseType;
                        UpdateLicenseDisplay(licenseInfo);
                    }
                }
            }
            catch (Exception)
            {
                // Silently handle initial check errors
            }
        }

        /// <summary>
        /// Each tick subtracts the timer interval from the remaining time; the tick that brings it
        /// to zero or below re-enables the button at full opacity. The timer stops on the following
        /// tick, when nothing is left to count, so one extra tick always runs after the button
        /// comes back.
        /// </summary>
        private void CooldownTimer_Tick(object? sender, EventArgs e)
        {
            bool updated = false;
            if (_cooldownRemaining > 0)
            {
                _cooldownRemaining -= _cooldownTimer.Interval.TotalSeconds;
                updated = true;
                if (_cooldownRemaining <= 0)
                {
                    btnActivateLicense.IsEnabled = true;
                    btnActivateLicense.Opacity = 1.0;
                    btnActivateLicense.Content = T("Activate License");
                }
            }

            if (!updated)
            {
                _cooldownTimer.Stop();
            }
        }

        /// <summary>
        /// Resets the countdown to the full five seconds even if one is already running, and dims
        /// the disabled button to half opacity until CooldownTimer_Tick restores it.
        /// </summary>
        private void StartCooldown()
        {
            _cooldownRemaining = _cooldownSeconds;
            btnActivateLicense.IsEnabled = false;
            btnActivateLicense.Opacity = 0.5;
            btnActivateLicense.Content = T("Activate License");
            _cooldownTimer.Start();
        }

        /// <summary>
        /// Closing the list, by mouse or keyboard, is the point at which a language choice is
        /// applied.
        /// </summary>
        private void cmbLanguage_DropDownClosed(object sender, EventArgs e)
        {
            TryApplyLanguageSelection();
        }

        /// <summary>
        /// Enter with the list open only closes it, which raises DropDownClosed and applies the
        /// choice there; with the list closed it applies directly. Either way the selection is
        /// applied once, and marking the key handled keeps the ComboBox from processing Enter as
        /// well.
        /// </summary>
        private void cmbLanguage_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (cmbLanguage.IsDropDownOpen)
                {
                    cmbLanguage.IsDropDownOpen = false;
                }
                else
                {
                    TryApplyLanguageSelection();
                }
                e.Handled = true;
            }
        }
    }
}
