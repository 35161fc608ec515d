/*
 * Implements the preference and license parts of the settings view. Each toggle or combo handler
 * copies the control's value into the shared settings object, saves it through UserSettings, and
 * where needed mirrors it into App.CurrentSettings or pushes it to the main window so it takes
 * effect at once. UpdateLicenseDisplay chooses which license controls are shown, then refreshes
 * every paywalled feature, and it records the license state so the next call can detect a fresh
 * activation. Selection helpers raise an internal flag while they change a combo box, so the
 * matching SelectionChanged handler ignores those programmatic changes. Replacing a Basic license
 * reopens the activation area and re-measures the license expander by animating its content shut,
 * cycling the expander and restoring the scroll position.
 */
using Selmelia.Utilities;
using Selmelia.Utilities.Theming;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using FlowDirection = System.Windows.FlowDirection;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaBrushConverter = System.Windows.Media.BrushConverter;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Windows.Threading.DispatcherTimer;
using UserControl = System.Windows.Controls.UserControl;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Selmelia.Views
{
    /// <summary>
    /// User control for application settings
    /// </summary>
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Updates the license display with the current license information
        /// </summary>
        public void UpdateLicenseDisplay(Selmelia.Utilities.LicenseManager.LicenseInfo licenseInfo)
        {
            bool isLicensed = licenseInfo.IsValid;
            
            // Collapse expander when license is activated (but don't collapse during activation)
            if (isLicensed && LicenseExpander != null && LicenseExpander.IsExpanded && !_lastKnownLicenseState)
            {
                // This runs only when the previous call saw no valid license, because
                // _lastKnownLicenseState is updated at the end of this method. A later refresh
                // with an unchanged licensed state leaves the expander as the user set it.
                LicenseExpander.IsExpanded = false;
            }
            
            if (isLicensed)
            {
                // Show licensed state
                txtLicenseStatus.Text = T("Licensed");
                // The license type is translated for display, while the untranslated value is kept
                // in _currentLicenseType.
                txtLicenseType.Text = T(licenseInfo.LicenseType);
                _currentLicenseType = licenseInfo.LicenseType;

                // Only a license type equal to Basic, ignoring case, gets the button that reopens
                // the activation panel so the key can be replaced.
                bool isBasicLicense = string.Equals(
                    licenseInfo.LicenseType,
                    "Basic",
                    StringComparison.OrdinalIgnoreCase);
                
                btnChangeLicense.Visibility = isBasicLicense
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                
                // Hide the activation panel without animation
                SetLicenseActivationVisibility(false, animate: false);

                // Show expiration date only for time-limited licenses
                if (!licenseInfo.IsLifetime && licenseInfo.ExpirationDate != default(DateTime) && licenseInfo.ExpirationDate < DateTime.UtcNow.AddYears(50))
                {
                    // The date is shown only for non-lifetime licenses whose date is set and less
                    // than 50 years past UtcNow, so a default DateTime or a far-future date counts
                    // as no expiry. ToLocalTime converts it before it is formatted as short month,
                    // day and year.
                    txtLicenseDuration.Text = licenseInfo.ExpirationDate.ToLocalTime().ToString("MMM d, yyyy");
                    txtLicenseDuration.Visibility = System.Windows.Visibility.Visible;
                    lblLicenseDuration.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    txtLicenseDuration.Visibility = System.Windows.Visibility.Collapsed;
                    lblLicenseDuration.Visibility = System.Windows.Visibility.Collapsed;
                }
                
                // Update application title based on license type
                UpdateApplicationTitle(licenseInfo.LicenseType);
                
                // For Pro and Enterprise users, hide all license controls
                if (licenseInfo.LicenseType == "Pro" || licenseInfo.LicenseType == "Enterprise")
                {
                    // Hide license input controls for Pro/Enterprise users
                    txtLicenseKey.Visibility = System.Windows.Visibility.Collapsed;
                    // This branch matches Pro or Enterprise exactly and case-sensitively, and it
                    // hides every key-entry control on top of the collapsed container. Any other
                    // licensed type, Basic included, takes the else branch.
                    btnActivateLicense.Visibility = System.Windows.Visibility.Collapsed;
                    btnPurchaseLicense.Visibility = System.Windows.Visibility.Collapsed;
                    LicenseKeyLabel.Visibility = System.Windows.Visibility.Collapsed;
                    LicenseActivationPanel.Visibility = System.Windows.Visibility.Collapsed;
                    LicenseButtonsPanel.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    // Show license input controls for Basic users (allow license replacement)
                    txtLicenseKey.Visibility = System.Windows.Visibility.Visible;
                    // Other licensed types get their key input back, but the purchase button stays
                    // hidden. The activation container was collapsed above, so these controls only
                    // appear once btnChangeLicense_Click reopens it. The activate button is reset
                    // here to enabled with its default caption.
                    btnActivateLicense.Visibility = System.Windows.Visibility.Visible;
                    btnPurchaseLicense.Visibility = System.Windows.Visibility.Collapsed;
                    LicenseKeyLabel.Visibility = System.Windows.Visibility.Visible;
                    LicenseActivationPanel.Visibility = System.Windows.Visibility.Visible;
                    LicenseButtonsPanel.Visibility = System.Windows.Visibility.Visible;
                    btnActivateLicense.IsEnabled = true;
                    btnActivateLicense.Content = T("Activate License");
                }
            }
            else
            {
                // Show unlicensed state
                txtLicenseStatus.Text = T("Not Licensed");
                txtLicenseType.Text = T("-");
                // Unlicensed users are tracked as "Free", the same tier name that is passed to
                // UpdateApplicationTitle below.
                _currentLicenseType = "Free";
                btnChangeLicense.Visibility = Visibility.Collapsed;
                txtLicenseDuration.Visibility = System.Windows.Visibility.Collapsed;
                lblLicenseDuration.Visibility = System.Windows.Visibility.Collapsed;
                // Show activation panel when not licensed
                SetLicenseActivationVisibility(true, animate: false);
                
                // Show all license controls for unlicensed users
                txtLicenseKey.Visibility = System.Windows.Visibility.Visible;
                btnActivateLicense.Visibility = System.Windows.Visibility.Visible;
                btnPurchaseLicense.Visibility = System.Windows.Visibility.Visible;
                LicenseKeyLabel.Visibility = System.Windows.Visibility.Visible;
                LicenseActivationPanel.Visibility = System.Windows.Visibility.Visible;
                LicenseButtonsPanel.Visibility = System.Windows.Visibility.Visible;

                UpdateApplicationTitle("Free");
            }
            
            // Update all paywalls
            UpdateThemeAvailability();
            // The four paywall refreshes run in both branches, after the license fields above have
            // been set.
            UpdateAutoConvertFeature();
            UpdateFileTypesAvailability();
            UpdateSidebarAvailability();
            
            // These are stored last so that the collapse check at the top of the next call
            // compares against the state of this call.
            _lastKnownLicenseState = licenseInfo.IsValid;
            _lastKnownLicenseType = licenseInfo.LicenseType;
        }

        /// <summary>
        /// Event handlers for settings toggles
        /// </summary>
        private void chkDisableMovPreview_Changed(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) IsChecked counts as false. The change is saved at once and
            // the preview event is raised, so open previews react without a restart.
            settings.DisableMovPreview = chkDisableMovPreview.IsChecked ?? false;
            UserSettings.SaveSettings(settings);
            // Raise settings changed event to update previews immediately
            App.RaisePreviewSettingsChanged();
        }

        private void chkDisableAllPreviews_Changed(object sender, RoutedEventArgs e)
        {
            // Turning all previews off also forces the MOV option on. Turning all previews back on
            // leaves the MOV option as it is.
            settings.DisableAllPreviews = chkDisableAllPreviews.IsChecked ?? false;
            
            // If disabling all previews, also disable MOV preview
            if (settings.DisableAllPreviews)
            {
                chkDisableMovPreview.IsChecked = true;
                settings.DisableMovPreview = true;
            }
            
            UserSettings.SaveSettings(settings);
            // Raise settings changed event to update previews immediately
            App.RaisePreviewSettingsChanged();
        }

        private void chkSmoothScroll_Changed(object sender, RoutedEventArgs e)
        {
            settings.SmoothScroll = chkSmoothScroll.IsChecked ?? false;
            UserSettings.SaveSettings(settings);
            // Saving comes before applying, so the persisted value and the live behavior agree.
            ApplySmoothScrollPreference();
        }

        private void ApplySmoothScrollPreference()
        {
            // The effective value is read from EffectiveSmoothScroll rather than SmoothScroll, and
            // a null settings object yields false. SmoothScroll and ReduceMotion are copied so the
            // app-wide settings copy holds the same inputs.
            var useSmoothScroll = settings?.EffectiveSmoothScroll ?? false;
            if (App.CurrentSettings != null && settings != null)
            {
                App.CurrentSettings.SmoothScroll = settings.SmoothScroll;
                App.CurrentSettings.ReduceMotion = settings.ReduceMotion;
            }

            // The global flag is set first. The value is then applied to this control's root
            // scroll viewer, to the main window's visual tree and to the main window's sidebar.
            SmoothScrollBehavior.IsGloballyEnabled = useSmoothScroll;
            SmoothScrollBehavior.SetIsEnabled(RootScroll, useSmoothScroll);
            if (System.Windows.Application.Current.MainWindow is { } mainWindow)
            {
                SmoothScrollBehavior.SetIsEnabledForTree(mainWindow, useSmoothScroll);
            }

            (System.Windows.Application.Current.MainWindow as MainWindow)?.ApplySidebarSmoothScroll(useSmoothScroll);
        }

        private void SelectAnimatedThemeFpsLimit(string? value)
        {
            // The stored value is normalized first so that the case-insensitive tag comparison can
            // match the combo items. The internal flag makes
            // cmbAnimatedThemeFpsLimit_SelectionChanged ignore this change, so nothing is saved
            // and no theme is reloaded.
            var normalizedValue = AnimatedThemeFrameRate.NormalizeLimit(value);
            _isAnimatedThemeFpsLimitSelectionInternal = true;
            try
            {
                foreach (ComboBoxItem item in cmbAnimatedThemeFpsLimit.Items)
                {
                    if (string.Equals((item.Tag as string), normalizedValue, StringComparison.OrdinalIgnoreCase))
                    {
                        cmbAnimatedThemeFpsLimit.SelectedItem = item;
                        return;
                    }
                }

                // When no tag matches, the first item is selected as the fallback. The finally
                // block clears the flag both after the early return and after this fallback.
                cmbAnimatedThemeFpsLimit.SelectedIndex = 0;
            }
            finally
            {
                _isAnimatedThemeFpsLimitSelectionInternal = false;
            }
        }

        private void cmbAnimatedThemeFpsLimit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This handler ignores changes in safe mode, changes made by
            // SelectAnimatedThemeFpsLimit, and changes that arrive before settings exist.
            if (_isSafeMode || _isAnimatedThemeFpsLimitSelectionInternal || settings == null)
            {
                return;
            }

            if (cmbAnimatedThemeFpsLimit.SelectedItem is not ComboBoxItem selectedItem)
            {
                return;
            }

            // The tag is normalized again before storing, so settings, App.CurrentSettings and the
            // combo share one form of the value. The main window then reloads the running animated
            // theme so the new cap applies without the theme being reselected.
            var normalizedValue = AnimatedThemeFrameRate.NormalizeLimit(selectedItem.Tag as string);
            settings.AnimatedThemeFpsLimit = normalizedValue;
            UserSettings.SaveSettings(settings);
            if (App.CurrentSettings != null)
            {
                App.CurrentSettings.AnimatedThemeFpsLimit = normalizedValue;
            }
            (System.Windows.Application.Current.MainWindow as MainWindow)?.ReloadCurrentAnimatedThemeForFpsLimit();
        }

        private void chkGPUAcceleration_Changed(object sender, RoutedEventArgs e)
        {
            settings.EnableGPUAcceleration = chkGPUAcceleration.IsChecked ?? false;
            UserSettings.SaveSettings(settings);
        }

        private void chkComfortMode_Changed(object sender, RoutedEventArgs e)
        {
            settings.ComfortMode = chkComfortMode.IsChecked ?? false;
            UserSettings.SaveSettings(settings);
        }

        private void chkAutomaticUpdates_Changed(object sender, RoutedEventArgs e)
        {
            if (_isSafeMode)
            {
                return;
            }

            // Checked stores "Automatic", while unchecked or null stores "NotifyOnly". In safe
            // mode the checkbox change is not saved.
            settings.AutoUpdateBehavior = chkAutomaticUpdates.IsChecked ?? false
                ? "Automatic"
                : "NotifyOnly";
            UserSettings.SaveSettings(settings);
        }

        /// <summary>
        /// Sets the combobox selection based on the item content
        /// </summary>
        private void SetComboBoxSelection(ComboBox combo, string value)
        {
            // Content is compared exactly and case-sensitively. When no item matches, the combo
            // keeps its previous selection.
            foreach (ComboBoxItem item in combo.Items)
            {
                if ((string)item.Content == value)
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        private void SetComboBoxSelectionByTag(System.Windows.Controls.ComboBox combo, string tag)
        {
            // This works like SetComboBoxSelection but compares Tag instead of the displayed text.
            // An unmatched tag also leaves the selection unchanged.
            foreach (System.Windows.Controls.ComboBoxItem item in combo.Items)
            {
                if ((string)item.Tag == tag)
                {
                    combo.SelectedItem = item;
                    break;
                }
            }
        }

        private void SelectLanguageInCombo(string languageCode)
        {
            if (cmbLanguage == null)
            {
                return;
            }

            // The flag lets the language selection handler skip this programmatic change. An
            // unknown code or a null tag leaves the current selection in place.
            _isLanguageSelectionInternal = true;
            try
            {
                foreach (ComboBoxItem item in cmbLanguage.Items)
                {
                    var tag = item?.Tag as string;
                    if (tag != null && string.Equals(tag, languageCode, StringComparison.OrdinalIgnoreCase))
                    {
                        cmbLanguage.SelectedItem = item;
                        break;
                    }
                }
            }
            finally
            {
                _isLanguageSelectionInternal = false;
            }
        }

        private static string GetThemeKey(ComboBoxItem item)
        {
            // The key prefers Uid, which InitializeThemeDropdown sets to the theme id, and
            // otherwise falls back to the Content text. A null item, or an item with neither
            // value, gives an empty string, which cmbTheme_SelectionChanged treats as nothing
            // selected.
            if (item == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(item.Uid))
            {
                return item.Uid;
            }

            return item.Content as string ?? string.Empty;
        }

        /// <summary>
        /// Initialize theme dropdown with all available themes from registry
        /// </summary>
        private void InitializeThemeDropdown()
        {
            // The current selection's key is captured before Items.Clear, so the same theme can be
            // reselected once the list is rebuilt. If nothing was selected, the rebuilt list stays
            // unselected.
            string? previousSelectedTheme = null;
            if (cmbTheme.SelectedItem is ComboBoxItem currentSelected)
            {
                previousSelectedTheme = GetThemeKey(currentSelected);
            }

            cmbTheme.Items.Clear();

            var themes = ThemeRegistry.GetAllThemes(false);

            foreach (var theme in themes)
            {
                // Uid carries the theme id, Content carries the translated name, and Tag carries
                // the required tier. An empty tier is stored as "Free", so the paywall check and
                // the fallback search in cmbTheme_SelectionChanged always find a tier string.
                var item = new ComboBoxItem
                {
                    Uid = theme.Id,
                    Content = T(theme.DisplayName),
                    Tag = string.IsNullOrWhiteSpace(theme.RequiredLicense) ? "Free" : theme.RequiredLicense
                };
                cmbTheme.Items.Add(item);
            }

            if (!string.IsNullOrWhiteSpace(previousSelectedTheme))
            {
                SelectThemeInDropdown(previousSelectedTheme);
            }
        }

        /// <summary>
        /// Select a theme in the dropdown by its id.
        /// </summary>
        private void SelectThemeInDropdown(string themeId)
        {
            // Both sides go through GetCanonicalThemeId before the case-insensitive comparison, so
            // two ids with the same canonical form select the same item. The flag keeps
            // cmbTheme_SelectionChanged from saving and reapplying the theme.
            _isThemeSelectionInternal = true;
            try
            {
                foreach (ComboBoxItem item in cmbTheme.Items)
                {
                    var itemThemeKey = GetThemeKey(item);
                    if (string.Equals(
                        ThemeRegistry.GetCanonicalThemeId(itemThemeKey),
                        ThemeRegistry.GetCanonicalThemeId(themeId),
                        StringComparison.OrdinalIgnoreCase))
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
        }

        /// <summary>
        /// Opens the activation panel so a Basic license can be replaced
        /// </summary>
        private void btnChangeLicense_Click(object sender, RoutedEventArgs e)
        {
            // Hiding the change button and fading in the activation area changes the expander
            // content's height, so the layout is refreshed first. Focus then moves to the key box
            // with its text selected, ready to be overwritten.
            btnChangeLicense.Visibility = Visibility.Collapsed;
            SetLicenseActivationVisibility(true, animate: true);
            RefreshLicenseExpanderLayout();
            txtLicenseKey.Focus();
            txtLicenseKey.SelectAll();
        }

        /// <summary>
        /// Re-measures the license expander after its content changed
        /// </summary>
        private void RefreshLicenseExpanderLayout()
        {
            if (LicenseExpander == null)
            {
                return;
            }

            // The cached height is dropped first, so the next expansion measures the new content.
            // A closed expander only needs to be opened.
            ExpanderAnimations.InvalidateCachedHeight(LicenseExpander);

            if (!LicenseExpander.IsExpanded)
            {
                LicenseExpander.IsExpanded = true;
                return;
            }

            var content = LicenseExpander.Content as FrameworkElement;
            if (content == null)
            {
                // When there is no FrameworkElement to animate, a close-then-open cycle alone
                // forces the re-measure.
                LicenseExpander.IsExpanded = false;
                LicenseExpander.IsExpanded = true;
                return;
            }

            // Remember the scroll position of the enclosing scroll viewer
            ScrollViewer? parentScroll = null;
            double savedScrollOffset = 0;
            // This walks up the visual tree to the nearest ScrollViewer and records its offset,
            // because the close/open cycle can move the page. If no ScrollViewer is found,
            // parentScroll stays null and the later restore is skipped.
            DependencyObject? current = LicenseExpander;
            while (current != null)
            {
                current = VisualTreeHelper.GetParent(current);
                if (current is ScrollViewer scrollViewer)
                {
                    parentScroll = scrollViewer;
                    savedScrollOffset = scrollViewer.VerticalOffset;
                    break;
                }
            }

            double speedMultiplier = 1.0;
            bool reduceMotion = false;
            try
            {
                // Settings are reloaded through UserSettings instead of being read from the
                // settings field, and any failure is swallowed so that speed 1.0 and no reduced
                // motion are kept. Only speeds strictly between 0 and 10 are used; for example, 2
                // stretches the collapse to 520 ms and the fade to 440 ms.
                var currentSettings = UserSettings.LoadSettings();
                if (currentSettings != null && currentSettings.AnimationSpeed > 0 && currentSettings.AnimationSpeed < 10)
                {
                    speedMultiplier = currentSettings.AnimationSpeed;
                }
                reduceMotion = currentSettings?.ReduceMotion ?? false;
            }
            catch
            {
            }

            // With reduced motion the animation is skipped, and the expander is closed and
            // reopened at once, with the scroll position restored.
            if (reduceMotion)
            {
                LicenseExpander.IsExpanded = false;
                ExpanderAnimations.InvalidateCachedHeight(LicenseExpander);
                LicenseExpander.IsExpanded = true;
                parentScroll?.ScrollToVerticalOffset(savedScrollOffset);
                return;
            }

            // The start height comes from ActualHeight, falling back to RenderSize. Anything below
            // 1 pixel becomes 100, so the collapse still has a visible distance to travel.
            double startHeight = content.ActualHeight > 0 ? content.ActualHeight : content.RenderSize.Height;
            if (startHeight < 1)
            {
                startHeight = 100;
            }

            var collapseAnimation = new DoubleAnimation
            {
                From = startHeight,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(260 * speedMultiplier),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            var fadeAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(220 * speedMultiplier),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            // Only the collapse animation, which is the longer one at 260 ms against 220 ms before
            // scaling, triggers the re-measure. The handler captures the content, the scroll
            // viewer and the offset so it can finish the cycle.
            collapseAnimation.Completed += (s, _) => OnLicenseExpanderCollapseCompleted(content, parentScroll, savedScrollOffset);
            content.BeginAnimation(FrameworkElement.MaxHeightProperty, collapseAnimation);
            content.BeginAnimation(UIElement.OpacityProperty, fadeAnimation);
        }

        /// <summary>
        /// Ends the re-measure started in RefreshLicenseExpanderLayout: the collapse animation's
        /// hold on MaxHeight and Opacity is released, the expander closes and opens again so it
        /// measures the new content, and the saved scroll position is restored.
        /// </summary>
        private void OnLicenseExpanderCollapseCompleted(FrameworkElement content, ScrollViewer? parentScroll, double savedScrollOffset)
        {
            // Passing null removes each animation, so MaxHeight and Opacity return to their base
            // values instead of staying held at 0.
            content.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            content.BeginAnimation(UIElement.OpacityProperty, null);
            content.Opacity = 1;
            // Added before closing so the Collapsed handler does not animate the hidden content again.
            _suppressNextCollapsed.Add(LicenseExpander);
            LicenseExpander.IsExpanded = false;
            ExpanderAnimations.InvalidateCachedHeight(LicenseExpander);
            LicenseExpander.IsExpanded = true;
            parentScroll?.ScrollToVerticalOffset(savedScrollOffset);
        }

        /// <summary>
        /// Shows or hides the license activation area, optionally with a fade
        /// </summary>
        private void SetLicenseActivationVisibility(bool shouldShow, bool animate)
        {
            if (LicenseActivationContainer == null)
            {
                return;
            }

            // Reduced motion overrides a requested fade. Any running opacity animation is removed
            // first, so the values set below are not masked by a half-finished fade.
            animate = animate && !ReduceMotion;
            LicenseActivationContainer.BeginAnimation(UIElement.OpacityProperty, null);

            if (shouldShow)
            {
                // Showing the area makes every input and button inside it visible, the purchase
                // button included.
                LicenseActivationContainer.Visibility = Visibility.Visible;
                txtLicenseKey.Visibility = Visibility.Visible;
                btnActivateLicense.Visibility = Visibility.Visible;
                btnPurchaseLicense.Visibility = Visibility.Visible;
                LicenseKeyLabel.Visibility = Visibility.Visible;
                LicenseActivationPanel.Visibility = Visibility.Visible;
                LicenseButtonsPanel.Visibility = Visibility.Visible;

                if (animate)
                {
                    LicenseActivationContainer.Opacity = 0;
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };
                    LicenseActivationContainer.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                }
                else
                {
                    LicenseActivationContainer.Opacity = 1;
                }
            }
            else if (animate)
            {
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(160))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                // The container collapses only after the 160 ms fade-out has finished.
                fadeOut.Completed += (s, _) =>
                {
                    LicenseActivationContainer.Visibility = Visibility.Collapsed;
                    LicenseActivationContainer.Opacity = 1;
                };
                LicenseActivationContainer.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
            else
            {
                LicenseActivationContainer.Visibility = Visibility.Collapsed;
                LicenseActivationContainer.Opacity = 1;
            }

            // In every case the expander's cached height is dropped, and a layout pass is queued
            // at Background priority so it runs after the visibility changes above are processed.
            ExpanderAnimations.InvalidateCachedHeight(LicenseExpander);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LicenseExpander?.UpdateLayout();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Theme selection changed handler
        /// </summary>
        private void cmbTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isSafeMode)
            {
                return;
            }

            // Selections made by SelectThemeInDropdown are ignored here, so rebuilding or syncing
            // the list never saves or reapplies the theme.
            if (_isThemeSelectionInternal)
            {
                return;
            }

            if (cmbTheme.SelectedItem != null)
            {
                var selectedItem = (ComboBoxItem)cmbTheme.SelectedItem;
                var selectedTheme = GetThemeKey(selectedItem);
                
                if (string.IsNullOrEmpty(selectedTheme)) return;
                
                // Get the required license tier for the selected theme
                var requiredTier = selectedItem.Tag as string ?? "Free";
                
                // Check if user has access to this theme
                if (!CanUseTheme(requiredTier))
                {
                    // A locked Pro theme gets the Pro message, and any other locked tier gets the
                    // Basic-or-higher message.
                    var message = string.Equals(requiredTier, "Pro", StringComparison.OrdinalIgnoreCase)
                        ? T("This theme is available only in Pro version.")
                        : T("This theme is available only in Basic version or higher.");
                    SetStatus(message);
                    
                    // Reset to the first free theme
                    foreach (ComboBoxItem item in cmbTheme.Items)
                    {
                        // The first item tagged "Free" is selected instead. That selection is not
                        // flagged as internal, so it passes through this handler again as an
                        // ordinary selection.
                        if (item.Tag as string == "Free")
                        {
                            cmbTheme.SelectedItem = item;
                            break;
                        }
                    }
                    return;
                }
                
                // Apply theme
                settings.Theme = ThemeRegistry.GetCanonicalThemeId(selectedTheme);
                // The canonical id is what gets stored and mirrored. The theme is then applied
                // with a transition, and the paywall markers are refreshed.
                if (App.CurrentSettings != null)
                {
                    App.CurrentSettings.Theme = settings.Theme;
                }
                UserSettings.SaveSettings(settings);
                ((App)System.Windows.Application.Current).ApplyThemeWithTransition(settings.Theme);
                
                // Update paywall
                UpdateThemeAvailability();
            }
        }

        /// <summary>
        /// Application scale selection changed handler
        /// </summary>
        private void cmbAppScale_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isSafeMode)
            {
                return;
            }

            if (_isAppScaleSelectionInternal)
            {
                return;
            }

            if (cmbAppScale.SelectedItem is ComboBoxItem selectedItem)
            {
                var tag = selectedItem.Tag as string;
                // Tags are parsed with the invariant culture, so "1.25" reads as 1.25 under any
                // locale. An unparsable or missing tag changes nothing.
                if (double.TryParse(tag, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double scale))
                {
                    // Save settings
                    if (settings != null)
                    {
                        // The scale is saved only when settings exist, but it is applied to the
                        // main window either way.
                        settings.ApplicationScale = scale;
                        UserSettings.SaveSettings(settings);
                    }

                    // Apply scale to main window
                    if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
                    {
                        mainWindow.ApplyApplicationScale(scale);
                    }
                }
            }
        }

        /// <summary>
        /// Restarts the application
        /// </summary>
        private void RestartApplication()
        {
            try
            {
                // Get the current executable path
                string? exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                
                // When MainModule or its file name is missing, no new instance starts, yet the
                // finally block still shuts the current one down. If starting the process throws,
                // the restart-required message is shown before the shutdown.
                if (!string.IsNullOrEmpty(exePath))
                {
                    // Start a new instance of the application
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show(
                    T("RestartRequiredMessage"),
                    T("RestartRequiredTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            finally
            {
                // Close current instance
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Behavior section reset to defaults
        /// </summary>
        private void btnBehaviorReset_Click(object sender, RoutedEventArgs e)
        {
            // The settings fields are assigned before the checkboxes, so any Changed handler
            // triggered by setting IsChecked copies the same defaults. Transparency, transition
            // mode and the skipped update version have no control here and are reset only in
            // settings.
            settings.AutoConvertOnDrop = false;
            settings.DisableMovPreview = true;
            settings.DisableAllPreviews = false;
            settings.ReduceMotion = false;
            settings.SmoothScroll = true;
            settings.EnableGPUAcceleration = true;
            settings.ComfortMode = true;
            settings.EnableUITransparency = false;
            settings.ThemeTransitionMode = "Crossfade";
            settings.AnimatedThemeFpsLimit = "Automatic";
            settings.AutoUpdateBehavior = "Automatic";
            settings.SkippedVersion = "";

            // These checkboxes mirror the defaults above. The FPS combo goes through
            // SelectAnimatedThemeFpsLimit so that its handler does not save again, and the reload
            // at the end of this method applies the new limit.
            chkAutoConvertOnDrop.IsChecked = false;
            chkDisableMovPreview.IsChecked = true;
            chkDisableAllPreviews.IsChecked = false;
            chkReduceMotion.IsChecked = false;
            chkSmoothScroll.IsChecked = true;
            chkGPUAcceleration.IsChecked = true;
            chkComfortMode.IsChecked = true;
            SelectAnimatedThemeFpsLimit("Automatic");
            chkAutomaticUpdates.IsChecked = true;

            UserSettings.SaveSettings(settings);

            // Only some of the reset values are mirrored into App.CurrentSettings here.
            // ApplySmoothScrollPreference below copies SmoothScroll and ReduceMotion itself.
            if (App.CurrentSettings != null)
            {
                App.CurrentSettings.SmoothScroll = true;
                App.CurrentSettings.EnableUITransparency = false;
                App.CurrentSettings.ThemeTransitionMode = "Crossfade";
                App.CurrentSettings.AnimatedThemeFpsLimit = "Automatic";
            }

            ApplySmoothScrollPreference();

            ((App)Application.Current).ApplyTheme(settings.Theme);
            ((App)Application.Current).ApplyTheme(settings.Theme);
            (System.Windows.Application.Current.MainWindow as MainWindow)?.ReloadCurrentAnimatedThemeForFpsLimit();
        }

        /// <summary>
        /// File types section reset to defaults
        /// </summary>
        private void btnFileTypesReset_Click(object sender, RoutedEventArgs e)
        {
            // Each default is then selected by its displayed text, so every combo needs an item
            // whose Content is exactly that string. Otherwise the combo keeps its old selection
            // while the setting holds the default.
            settings.DefaultImageFileType = "PNG";
            settings.DefaultModelFileType = "GLB";
            settings.DefaultVideoFileType = "MP4";
            settings.DefaultAudioFileType = "MP3";
            settings.DefaultDocumentFileType = "PDF";
            settings.DefaultArchiveFileType = "ZIP";
            settings.DefaultEBookFileType = "EPUB";

            SetComboBoxSelection(cbDefaultImageType, "PNG");
            SetComboBoxSelection(cbDefaultModelType, "GLB");
            SetComboBoxSelection(cbDefaultVideoType, "MP4");
            SetComboBoxSelection(cbDefaultAudioType, "MP3");
            SetComboBoxSelection(cbDefaultDocumentType, "PDF");
            SetComboBoxSelection(cbDefaultArchiveType, "ZIP");
            SetComboBoxSelection(cbDefaultEBookType, "EPUB");

            UserSettings.SaveSettings(settings);
            // The changed defaults are applied only after they have been saved.
            ApplyDefaultFileTypeChanges();
        }
    }
}
