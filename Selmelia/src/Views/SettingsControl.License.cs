/*
 * Handles the license and language side of the settings control: switching the interface language
 * with a restart, formatting the license key as it is typed, activating a key, explaining
 * failures, the purchase flow, and enabling features by license tier. A click on activate sends
 * the key to the app's LicenseManager. A valid result refreshes the license display, the expander
 * layout and the Explorer context menu. A failed result is sorted by keywords in its error text
 * into a short status line and a popup whose buttons depend on the error kind. Tier gating reads
 * the shared _currentLicenseType field: auto-convert and file types compare it by exact,
 * case-sensitive strings, while themes compare it by case-insensitive rank.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;
using System.Windows.Documents;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Selmelia.Views
{
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Applies the language picked in cmbLanguage after the user confirms a restart. On
        /// confirmation it saves the choice, switches the active translations, reinstalls the
        /// context menu if it is enabled, and restarts the app. On cancel the combo goes back to
        /// the language still in effect.
        /// </summary>
        private void TryApplyLanguageSelection()
        {
            // Both flags stop the dialog from opening during safe mode or when the selection is
            // changed internally rather than by the user.
            if (_isSafeMode || _isLanguageSelectionInternal) return;
            // Only items whose Tag is a string count as language entries; that tag is the language
            // code passed on to every later call.
            if (cmbLanguage.SelectedItem is not ComboBoxItem item || item.Tag is not string code) return;

            // The comparison ignores case, so picking "EN" while "en" is active counts as no
            // change and shows no dialog.
            if (string.Equals(code, _currentLanguageCode, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The restart prompt is shown in the newly picked language.
            var restartDialog = new Selmelia.Views.Dialogs.ThemedRestartDialogWindow { Owner = Window.GetWindow(this) };
            restartDialog.ApplyLanguageOverride(code);
            // ShowDialog returns null or false when the dialog is dismissed, and both are treated
            // as a cancel.
            if (restartDialog.ShowDialog() != true)
            {
                // Reselects the old code so the combo matches the language still in use after the
                // cancel.
                SelectLanguageInCombo(_currentLanguageCode);
                return;
            }

            // The choice is persisted before RestartApplication is called further down.
            settings.PreferredLanguage = code;
            UserSettings.SaveSettings(settings);
            // Updating the field means a later pick of this same code hits the no-change check
            // above.
            _currentLanguageCode = code;

            // Switch the active translations before the relaunch.
            LocalizationManager.Instance.SetLanguage(code);

            // Rebuild the Explorer context menu in the new language before restarting.
            if (settings.ContextMenuEnabled)
            {
                ContextMenuRegistrar.InstallContextMenu(code);
            }

            RestartApplication();
        }

        /// <summary>
        /// Formats the key live: it removes dashes, uppercases, keeps at most 15 characters and
        /// rebuilds groups of 3-4-4-4. For example, typing "abcd" becomes "ABC-D". The caret is
        /// placed after the same number of non-dash characters it had before, so the inserted
        /// dashes do not make it jump.
        /// </summary>
        private void txtLicenseKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Assigning textBox.Text below raises TextChanged again, and this flag makes that
            // nested call return at once.
            if (_isFormattingLicenseKey) return;

            _isFormattingLicenseKey = true;

            try
            {
                var textBox = sender as TextBox;
                int cursorPosition = textBox.CaretIndex;
                string currentText = textBox.Text;

                // Records whether the user typed a dash, so that a dash typed at a group boundary
                // can be kept below.
                var addedDash = false;
                foreach (var change in e.Changes)
                {
                    // The bounds check keeps Substring from running past the current text when a
                    // change range does not fit it.
                    if (change.AddedLength > 0 && change.Offset + change.AddedLength <= currentText.Length)
                    {
                        string addedText = currentText.Substring(change.Offset, change.AddedLength);
                        if (addedText.Contains("-"))
                        {
                            addedDash = true;
                            break;
                        }
                    }
                }

                string cursorText = currentText.Substring(0, cursorPosition);
                // The caret is counted in non-dash characters because every dash is rebuilt. For
                // example, a caret after "AB-C" has 3 significant characters before it.
                int significantCharsBeforeCursor = cursorText.Replace("-", "").Length;

                string cleanText = currentText.Replace("-", "").ToUpper();

                // 15 significant characters fill exactly 3+4+4+4 groups; anything pasted beyond
                // that is cut off.
                if (cleanText.Length > 15)
                {
                    cleanText = cleanText.Substring(0, 15);
                }

                var formattedText = new StringBuilder();
                for (int i = 0; i < cleanText.Length; i++)
                {
                    // A dash goes before indexes 3, 7 and 11. For example, "ABCDEFGHIJKLMNO"
                    // becomes "ABC-DEFG-HIJK-LMNO", which is 18 characters.
                    if (i == 3 || i == 7 || i == 11)
                    {
                        formattedText.Append('-');
                    }
                    formattedText.Append(cleanText[i]);
                }

                // A typed dash survives only when the text ends exactly at a group boundary. For
                // example, "ABC" followed by a typed "-" stays "ABC-". Without this, the dash
                // would be stripped and the user could never type one.
                if (addedDash && (cleanText.Length == 3 || cleanText.Length == 7 || cleanText.Length == 11))
                {
                    formattedText.Append('-');
                }

                string resultText = formattedText.ToString();
                textBox.Text = resultText;

                // Calculate new cursor position based on original cursor position
                int newCursorPosition = 0;
                int significantCharCount = 0;

                // Walks the rebuilt text until it has passed as many non-dash characters as were
                // before the caret. For example, "ABC-D" with 4 significant characters gives
                // position 5.
                for (int i = 0; i < resultText.Length && significantCharCount < significantCharsBeforeCursor; i++)
                {
                    newCursorPosition = i + 1;
                    if (resultText[i] != '-')
                        significantCharCount++;
                }

                // The caret steps forward when it would sit just before a dash, or at or past the
                // end. For example, "ABC-D" with 3 significant characters moves from 3 to 4. At
                // the end this gives length plus one, which is clamped below.
                if (newCursorPosition >= resultText.Length || resultText[newCursorPosition] == '-')
                {
                    newCursorPosition++;
                }

                textBox.CaretIndex = Math.Min(newCursorPosition, resultText.Length);
            }
            finally
            {
                // Resetting the flag in finally keeps formatting working even if something above
                // throws; otherwise every later edit would be skipped.
                _isFormattingLicenseKey = false;
            }
        }

        /// <summary>
        /// Activates the entered key. The button is disabled and relabelled during the call. A
        /// valid result updates the display and context menu. An invalid result or an exception
        /// shows a short status, the error popup and a cooldown.
        /// </summary>
        private async void btnActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            var licenseKey = txtLicenseKey.Text.Trim();
            // An empty key returns before the button is touched, so there is nothing to restore.
            if (string.IsNullOrEmpty(licenseKey))
            {
                var msg = T("Please enter a license key");
                SetStatus(msg);
                return;
            }

            btnActivateLicense.IsEnabled = false;
            btnActivateLicense.Content = T("Activating...");
            SetStatus(T("Activating license..."));

            try
            {
                var result = await ((App)Application.Current).LicenseManager.ActivateLicense(licenseKey);

                if (result.IsValid)
                {
                    var message = T("{0} License Activated!", result.LicenseType);
                    SetStatus(message);
                    UpdateLicenseDisplay(result);
                    RefreshLicenseExpanderLayout();
                    RefreshContextMenuForLicenseTier();

                    // Only Basic and Free results get the button label and enabled state restored
                    // in this method.
                    if (result.LicenseType == "Basic" || result.LicenseType == "Free")
                    {
                        btnActivateLicense.IsEnabled = true;
                        btnActivateLicense.Content = T("Activate License");
                    }
                }
                else
                {
                    // The status bar gets the short wording; the popup builds its own longer
                    // wording from the same raw error.
                    SetStatus(GetUserFriendlyStatusMessage(result.ErrorMessage));
                    ShowLicenseErrorPopup(result.ErrorMessage, licenseKey);
                    StartCooldown();
                }
            }
            catch (Exception ex)
            {
                SetStatus(GetUserFriendlyStatusMessage(ex.Message));
                ShowLicenseErrorPopup(ex.Message, licenseKey);
                StartCooldown();
            }
        }

        /// <summary>
        /// Shows a borderless modal popup for recognized errors that fades and scales in. Its
        /// buttons depend on the error kind: Close always, Support for activation-limit errors, and
        /// Send Report for connection or server errors. Unrecognized errors go straight to the
        /// bug-report popup instead. Any exception while building or showing the popup is
        /// swallowed.
        /// </summary>
        private void ShowLicenseErrorPopup(string errorMessage, string? licenseKey = null)
        {
            // An empty or unmatched message is not a known error, so it is routed to the bug
            // report flow.
            if (!IsKnownLicenseError(errorMessage))
            {
                BugReportHelper.ShowLicenseErrorReportPopup(this, errorMessage, licenseKey);
                return;
            }

            try
            {
                var parentWindow = Window.GetWindow(this);
                // The window starts at Opacity 0 so the Loaded handler can fade it in;
                // transparency is needed for the rounded border to show without a frame.
                var popupWindow = new Window
                {
                    Owner = parentWindow,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    Width = 600,
                    Height = 200,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0,
                    Topmost = false
                };

                var container = new Grid { Margin = new Thickness(20) };
                var border = new AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                var mainStack = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                var errorText = new TextBlock
                {
                    Text = GetUserFriendlyErrorMessage(errorMessage),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                mainStack.Children.Add(errorText);

                var buttonsStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var closeButton = new Button
                {
                    Content = T("Close"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                // The window closes only in the animation's Completed handler, so the 150 ms
                // fade-out finishes first.
                closeButton.Click += (s, e) =>
                {
                    var closeAnimation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    closeAnimation.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(Window.OpacityProperty, closeAnimation);
                };
                buttonsStack.Children.Add(closeButton);

                // Activation-limit errors also get a Support button that opens the support page in
                // the default browser.
                if (IsMaxActivationsError(errorMessage))
                {
                    var supportButton = new Button
                    {
                        Content = T("Support"),
                        Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                        Width = 80,
                        Height = 30,
                        Margin = new Thickness(5)
                    };
                    supportButton.Click += (s, e) =>
                    {
                        try
                        {
                            // A failure to launch the browser is ignored, and the popup still
                            // fades out and closes.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "https://vendor.example/support",
                                UseShellExecute = true
                            });
                        }
                        catch (Exception) { }

                        var closeAnimation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                        closeAnimation.Completed += (s1, e1) => popupWindow.Close();
                        popupWindow.BeginAnimation(Window.OpacityProperty, closeAnimation);
                    };
                    buttonsStack.Children.Add(supportButton);
                }

                // Connection and server errors add Send Report, which hands the raw error and key
                // to the bug-report popup.
                if (IsConnectionOrServerError(errorMessage))
                {
                    var reportButton = new Button
                    {
                        Content = T("Send Report"),
                        Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                        Width = 120,
                        Height = 30,
                        Margin = new Thickness(5)
                    };
                    reportButton.Click += (s, e) =>
                    {
                        var closeAnimation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                        // The report popup opens only after this window has closed, so the two
                        // modal windows are never stacked.
                        closeAnimation.Completed += (s1, e1) =>
                        {
                            popupWindow.Close();
                            BugReportHelper.ShowLicenseErrorReportPopup(this, errorMessage, licenseKey);
                        };
                        popupWindow.BeginAnimation(Window.OpacityProperty, closeAnimation);
                    };
                    buttonsStack.Children.Add(reportButton);
                }

                mainStack.Children.Add(buttonsStack);
                border.Child = mainStack;
                container.Children.Add(border);
                popupWindow.Content = container;

                // The container starts at 90% size around its centre and grows to full size along
                // with the fade-in.
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                container.RenderTransform = scaleTransform;
                container.RenderTransformOrigin = new Point(0.5, 0.5);

                // The animations start on Loaded so they run once the window exists on screen.
                popupWindow.Loaded += (s, e) =>
                {
                    var openAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleAnimation = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));

                    popupWindow.BeginAnimation(Window.OpacityProperty, openAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                };

                // ShowDialog blocks the caller until the popup is closed.
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Turns a raw error into the longer popup text using keyword checks in a fixed order; the
        /// first match wins. For example, "Connection timeout" gives the connection text, while
        /// "invalid server response" gives the invalid-key text because the invalid check comes
        /// before the server check.
        /// </summary>
        private string GetUserFriendlyErrorMessage(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage))
                return T("An unknown error occurred. Please try again or contact support.");

            // Lowercasing once makes every Contains check below case-insensitive.
            var lowerError = errorMessage.ToLowerInvariant();

            if (lowerError.Contains("connection") || lowerError.Contains("network") || lowerError.Contains("timeout") || lowerError.Contains("could not connect"))
                return T("Unable to connect to the license server. Please check your internet connection and try again.");

            // This comes after the connection check, so "network error: maximum activations" gets
            // the connection text.
            if (IsMaxActivationsError(errorMessage))
                return T("This license key has reached its maximum number of activations. If you believe this is an error, please contact support.");

            if (lowerError.Contains("invalid") || lowerError.Contains("not found") || lowerError.Contains("does not exist"))
                return T("The license key you entered is invalid. Please check the key and try again.");

            if (lowerError.Contains("expired"))
                return T("This license has expired. Please renew your license or contact support.");

            // Both a machine word and a mismatch or different word must appear; "machine" alone
            // falls through.
            if (lowerError.Contains("machine") && (lowerError.Contains("mismatch") || lowerError.Contains("different")))
                return T("Your computer's identity has changed since activation. This can happen after major hardware changes. Please contact support to reactivate.");

            if (lowerError.Contains("server") || lowerError.Contains("500") || lowerError.Contains("503"))
                return T("The license server is temporarily unavailable. Please try again in a few minutes.");

            // Unmatched errors keep the raw text inside the translated template.
            return T("License activation failed: {0}\n\nIf this issue persists, please contact support.", errorMessage);
        }

        /// <summary>
        /// Builds the shorter status-bar wording. Its order differs from
        /// GetUserFriendlyErrorMessage: activation limits are checked before connection words, so a
        /// message containing both reads "Activation limit reached" here. "expir" also matches
        /// words such as "expiration".
        /// </summary>
        private string GetUserFriendlyStatusMessage(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage))
                return T("License activation failed. Please try again.");

            var lowerError = errorMessage.ToLowerInvariant();

            if (IsMaxActivationsError(errorMessage))
                return T("Activation limit reached");

            if (lowerError.Contains("connection") || lowerError.Contains("network") || lowerError.Contains("timeout") || lowerError.Contains("could not connect"))
                return T("Unable to connect. Please check your internet connection.");

            if (lowerError.Contains("invalid") || lowerError.Contains("not found") || lowerError.Contains("does not exist"))
                return T("Invalid license key. Please check and try again.");

            if (lowerError.Contains("expired") || lowerError.Contains("expir"))
                return T("This license key has expired.");

            // A machine mismatch gets only the generic failure text in the status bar.
            if (lowerError.Contains("machine") && (lowerError.Contains("mismatch") || lowerError.Contains("different")))
                return T("License activation failed. Please contact support.");

            if (lowerError.Contains("server") || lowerError.Contains("500") || lowerError.Contains("503"))
                return T("Server temporarily unavailable. Please try again later.");

            return T("License activation failed. Please try again.");
        }

        /// <summary>
        /// Counts as an activation-limit error when "maximum" and "activations" both appear, or
        /// when any of the three fixed phrases does; "already activated" is included.
        /// </summary>
        private bool IsMaxActivationsError(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage)) return false;
            var lowerError = errorMessage.ToLowerInvariant();
            return (lowerError.Contains("maximum") && lowerError.Contains("activations")) ||
                   lowerError.Contains("activation limit") ||
                   lowerError.Contains("activations reached") ||
                   lowerError.Contains("already activated");
        }

        /// <summary>
        /// Combines the connection and server keywords; this decides whether the popup offers Send
        /// Report.
        /// </summary>
        private bool IsConnectionOrServerError(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage)) return false;
            var lowerError = errorMessage.ToLowerInvariant();
            return lowerError.Contains("connection") ||
                   lowerError.Contains("network") ||
                   lowerError.Contains("timeout") ||
                   lowerError.Contains("could not connect") ||
                   lowerError.Contains("server") ||
                   lowerError.Contains("500") ||
                   lowerError.Contains("503");
        }

        /// <summary>
        /// Matches the same categories that GetUserFriendlyErrorMessage recognizes before its
        /// fallback. A false result sends the error to the bug-report popup instead of the themed
        /// one.
        /// </summary>
        private bool IsKnownLicenseError(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage)) return false;
            var lowerError = errorMessage.ToLowerInvariant();

            if (lowerError.Contains("connection") ||
                lowerError.Contains("network") ||
                lowerError.Contains("timeout") ||
                lowerError.Contains("could not connect"))
                return true;

            if (IsMaxActivationsError(errorMessage))
                return true;

            if (lowerError.Contains("invalid") ||
                lowerError.Contains("not found") ||
                lowerError.Contains("does not exist"))
                return true;

            if (lowerError.Contains("expired"))
                return true;

            if (lowerError.Contains("machine") && (lowerError.Contains("mismatch") || lowerError.Contains("different")))
                return true;

            if (lowerError.Contains("server") ||
                lowerError.Contains("500") ||
                lowerError.Contains("503"))
                return true;

            return false;
        }

        /// <summary>
        /// Starts the purchase flow, with any exception reported as a status message.
        /// </summary>
        private void btnPurchaseLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Store builds open the pricing section in the in-app
                // checkout window; other builds open the website in the
                // user's default browser instead.
                if (MsStoreDetector.IsMsStoreBuild())
                {
                    // The checkout window is modal, so the LicenseWasActivated check runs only
                    // after the user closes it.
                    var checkout = new CheckoutWindow("https://vendor.example/#pricing-plans")
                    {
                        Owner = Window.GetWindow(this)
                    };
                    checkout.ShowDialog();

                    // If the user upgraded their license, refresh the UI and
                    // rebuild the context menu to reflect the new tier.
                    if (checkout.LicenseWasActivated)
                    {
                        // The same refresh sequence as a successful activation: display, layout,
                        // context menu, then status.
                        UpdateLicenseDisplay(checkout.ActivatedLicense);
                        RefreshLicenseExpanderLayout();
                        RefreshContextMenuForLicenseTier();
                        SetStatus(T("{0} License Activated!", checkout.ActivatedLicense.LicenseType));
                    }
                    return;
                }

                // Builds outside the store open the site with the shell, which uses the default
                // browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://vendor.example/",
                    UseShellExecute = true
                });
                SetStatus("Opening Selmelia in your browser...");
            }
            catch (Exception)
            {
                SetStatus("Unable to open purchase page.");
            }
        }

        /// <summary>
        /// Reloads settings from storage instead of using the control's field, and treats a null
        /// result as disabled. Writing the config and then ensuring the menu runs on the thread
        /// pool without being awaited, so the UI does not wait and any exception is discarded.
        /// </summary>
        private static void RefreshContextMenuForLicenseTier()
        {
            var settings = UserSettings.LoadSettings();
            var enabled = settings?.ContextMenuEnabled ?? false;
            if (!enabled) return;

            _ = Task.Run(() =>
            {
                try
                {
                    ContextMenuRegistrar.WriteContextMenuConfig();
                    ContextMenuRegistrar.EnsureContextMenu();
                }
                catch { }
            });
        }

        /// <summary>
        /// Does nothing unless the control is hosted in a MainWindow.
        /// </summary>
        private void UpdateApplicationTitle(string licenseType)
        {
            if (Window.GetWindow(this) is MainWindow mainWindow)
            {
                mainWindow.UpdateWindowTitle(licenseType);
            }
        }

        /// <summary>
        /// Forwards to MainWindow's status bar and swallows any exception, so a failed status
        /// update never breaks the caller's flow.
        /// </summary>
        private void SetStatus(string message)
        {
            try
            {
                if (Window.GetWindow(this) is MainWindow mainWindow)
                {
                    mainWindow.SetStatus(message);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Auto-convert on drop is enabled only for the exact strings Basic, Pro or Enterprise.
        /// Free, null or any other value greys it out and appends the requirement suffix for level
        /// 1.
        /// </summary>
        private void UpdateAutoConvertFeature()
        {
            if (_currentLicenseType == "Basic" || _currentLicenseType == "Pro" || _currentLicenseType == "Enterprise")
            {
                chkAutoConvertOnDrop.IsEnabled = true;
                chkAutoConvertOnDrop.Opacity = 1.0;
                chkAutoConvertOnDrop.ToolTip = null;
                chkAutoConvertOnDrop.Content = T(AutoConvertTranslationKey);
            }
            else
            {
                chkAutoConvertOnDrop.IsEnabled = false;
                chkAutoConvertOnDrop.Opacity = 0.7;
                chkAutoConvertOnDrop.ToolTip = T("Upgrade to Basic license or higher to enable this feature");
                chkAutoConvertOnDrop.Content = T(AutoConvertTranslationKey) + LicenseTierLocalization.GetRequirementSuffix(1);
            }
        }

        /// <summary>
        /// Uses the same exact tier test as auto-convert. The expander stays enabled in both
        /// branches, so unlicensed users can still open it and see the locked choices.
        /// </summary>
        private void UpdateFileTypesAvailability()
        {
            bool isLicensedUser = _currentLicenseType == "Basic" || _currentLicenseType == "Pro" || _currentLicenseType == "Enterprise";

            var comboBoxes = new[] {
                cbDefaultImageType, cbDefaultModelType, cbDefaultVideoType,
                cbDefaultAudioType, cbDefaultDocumentType, cbDefaultArchiveType, cbDefaultEBookType
            };

            // The labels are the TextBlocks placed directly in FileTypesGrid; they are dimmed
            // along with the combos.
            var labels = FileTypesGrid.Children.OfType<TextBlock>().ToArray();

            if (isLicensedUser)
            {
                FileTypesExpander.IsEnabled = true;
                FileTypesExpander.Opacity = 1.0;
                FileTypesExpander.Header = T(_fileTypesExpanderOriginalText);
                foreach (var cb in comboBoxes)
                {
                    cb.IsEnabled = true;
                    cb.Opacity = 1.0;
                    cb.ToolTip = null;
                }
                foreach (var label in labels)
                {
                    label.Opacity = 1.0;
                }
            }
            else
            {
                FileTypesExpander.IsEnabled = true;
                FileTypesExpander.Opacity = 0.8;
                FileTypesExpander.Header = T(_fileTypesExpanderOriginalText) + LicenseTierLocalization.GetRequirementSuffix(1);
                foreach (var cb in comboBoxes)
                {
                    cb.IsEnabled = false;
                    cb.Opacity = 0.6;
                    cb.ToolTip = T("Upgrade to Basic license or higher to customize default file types");
                }
                foreach (var label in labels)
                {
                    label.Opacity = 0.7;
                }
            }
        }

        /// <summary>
        /// Resets every sidebar element to full opacity and interaction. Each control is checked
        /// for null before use.
        /// </summary>
        private void UpdateSidebarAvailability()
        {
            // Sidebar is always available to all users regardless of license status
            if (SidebarExpander == null) return;
            SidebarExpander.Header = T(_sidebarExpanderOriginalText);
            SidebarExpander.Opacity = 1.0;
            if (SidebarExpanderContent != null)
                SidebarExpanderContent.Opacity = 1.0;
            if (lstSidebarItems != null)
            {
                lstSidebarItems.IsHitTestVisible = true;
                lstSidebarItems.Opacity = 1.0;
                lstSidebarItems.ToolTip = null;
            }
            if (btnSidebarReset != null)
            {
                btnSidebarReset.IsEnabled = true;
                btnSidebarReset.Opacity = 1.0;
                btnSidebarReset.ToolTip = null;
            }
        }

        /// <summary>
        /// Ranks a tier: Pro or Enterprise is 2, Basic is 1, and anything else, including null or
        /// Free, is 0. Case is ignored.
        /// </summary>
        private static int ThemeLicenseLevel(string licenseType) =>
            string.Equals(licenseType, "Pro", StringComparison.OrdinalIgnoreCase)
            || string.Equals(licenseType, "Enterprise", StringComparison.OrdinalIgnoreCase)
                ? 2
                : string.Equals(licenseType, "Basic", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        /// <summary>
        /// For example, a current Basic license (1) cannot use a theme tagged Pro (2), but can use
        /// an untagged or Free theme (0).
        /// </summary>
        private bool CanUseTheme(string requiredLicense) =>
            ThemeLicenseLevel(_currentLicenseType) >= ThemeLicenseLevel(requiredLicense);

        private void UpdateThemeAvailability()
        {
            // A resource reference makes the button's text follow later theme changes.
            btnActivateLicense?.SetResourceReference(Control.ForegroundProperty, "PrimaryForegroundBrush");

            foreach (ComboBoxItem item in cmbTheme.Items)
            {
                if (item == null) continue;

                // Items without a string Tag are treated as Free, so they are always usable.
                var requiredLicense = item.Tag as string ?? "Free";
                var isProTheme = string.Equals(requiredLicense, "Pro", StringComparison.OrdinalIgnoreCase);
                var canUse = CanUseTheme(requiredLicense);

                if (!canUse)
                {
                    // Locked items get a fixed grey brush, which does not follow the theme.
                    item.Foreground = new SolidColorBrush(Color.FromRgb(150, 150, 150));
                    item.IsEnabled = false;
                    item.ToolTip = isProTheme
                        ? T("This theme is available only in Pro version.")
                        : T("This theme is available only in Basic version or higher.");
                }
                else
                {
                    // The resource reference replaces any earlier grey brush, so an item unlocked
                    // after an upgrade follows the theme again.
                    item.SetResourceReference(Control.ForegroundProperty, "PrimaryForegroundBrush");
                    item.IsEnabled = true;
                    item.ToolTip = null;
                }
            }
        }
    }
}
