using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selmelia.Utilities;

namespace Selmelia.Views.TutorialPages
{
    public partial class LicenseActivationPage : UserControl
    {
        // Store references to named elements
        private StackPanel _licenseInputArea;
        private Border _licenseBenefitsBorder;
        private TextBlock _successMessageText;
        
        // Add a translation helper method
        public string T(string key, params object[] args)
        {
            string translated = LocalizationManager.Instance.Translate(key);
            // Formats only when arguments are given, so a translated text that contains braces but
            // has no arguments is not passed to string.Format.
            return args != null && args.Length > 0 ? string.Format(translated, args) : translated;
        }

        // Cooldown timer for license activation
        private readonly double _cooldownSeconds = 5.0; // 5 seconds cooldown
        private readonly DispatcherTimer _cooldownTimer;
        private double _cooldownRemaining;

        public LicenseActivationPage()
        {
            InitializeComponent();
            
            // Store references to named elements for later use
            _licenseInputArea = this.FindName("LicenseInputArea") as StackPanel;
            _licenseBenefitsBorder = this.FindName("LicenseBenefitsBorder") as Border;
            _successMessageText = this.FindName("SuccessMessageText") as TextBlock;
            
            // Initialize cooldown timer
            _cooldownTimer = new DispatcherTimer();
            // Ticks every 0.1 s so the progress bar moves smoothly. CooldownTimer_Tick uses this
            // interval as its decrement.
            _cooldownTimer.Interval = TimeSpan.FromSeconds(0.1); // Update 10 times per second
            _cooldownTimer.Tick += CooldownTimer_Tick;
            
            // Hide the cooldown progress bar initially
            LicenseCooldownProgress.Visibility = Visibility.Collapsed;
            
            // Ensure success message is hidden initially
            if (_successMessageText != null)
            {
                _successMessageText.Visibility = Visibility.Collapsed;
            }
            
            // Check if user already has a license and update UI
            CheckExistingLicense();
            
            // Register for language change events
            LocalizationManager.LanguageChanged += LocalizationManager_LanguageChanged;
            
            // Register for Loaded event to refresh when page becomes visible
            this.Loaded += (s, e) => 
            {
                // The licence can change between construction and showing the page, so both the
                // status and the translated labels are rebuilt each time the page loads.
                CheckExistingLicense();
                UpdateTranslations();
            };
        }
        
        /// <summary>
        /// Public method to refresh license display when Settings are opened
        /// </summary>
        public void RefreshLicenseDisplay()
        {
            CheckExistingLicense();
            UpdateTranslations();
        }
        
        private void LocalizationManager_LanguageChanged()
        {
            // Update translations when language changes
            UpdateTranslations();
        }
        
        private void UpdateTranslations()
        {
            // Update the dynamic text values with translations
            try
            {
                // Find LicenseManager to get current license info
                var licenseManager = ((App)Application.Current).LicenseManager;
                
                // Update license status and type if available
                if (licenseManager != null && licenseManager.CurrentLicense != null)
                {
                    // This mirrors the branches in CheckExistingLicense. Keep the two in step, or
                    // the status text will differ between construction and later refreshes.
                    if (licenseManager.CurrentLicense.IsValid)
                    {
                        txtLicenseStatus.Text = T("Licensed");
                        txtLicenseType.Text = T(licenseManager.CurrentLicense.LicenseType);
                    }
                    else
                    {
                        txtLicenseStatus.Text = T("Not Licensed");
                        txtLicenseType.Text = T("Free");
                    }
                }
                else
                {
                    // Default values
                    txtLicenseStatus.Text = T("Not Licensed");
                    txtLicenseType.Text = T("Free");
                }
            }
            catch (Exception)
            {
                // If anything fails, keep current displayed values
            }
            
            // Update activate license button (only if it's enabled)
            if (btnActivateLicense != null && btnActivateLicense.IsEnabled)
            {
                // The label is not replaced while the button is disabled, so the "Activating..."
                // text stays during an activation.
                btnActivateLicense.Content = T("Activate License");
            }
        }
        
        private void CheckExistingLicense()
        {
            try
            {
                // Try to get the license manager from the application
                var licenseManager = ((App)Application.Current).LicenseManager;
                // If no licence exists, the labels are left as they are, with no "Not Licensed"
                // fallback. UpdateTranslations, which runs on Loaded, fills that case.
                if (licenseManager != null && licenseManager.CurrentLicense != null)
                {
                    if (licenseManager.CurrentLicense.IsValid)
                    {
                        // User has a valid license
                        txtLicenseStatus.Text = T("Licensed");
                        // Shows the raw licence type here, while UpdateTranslations passes it
                        // through T, so the two can show different text.
                        txtLicenseType.Text = licenseManager.CurrentLicense.LicenseType;
                        
                        // Hide license input area with animation
                        HideLicenseInputArea();
                    }
                    else
                    {
                        // License exists but is not valid
                        txtLicenseStatus.Text = T("Not Licensed");
                        txtLicenseType.Text = T("Free");
                    }
                }
            }
            catch (Exception)
            {
                // If there's any error checking licenses, just leave default values
            }
        }
        
        private void HideLicenseInputArea()
        {
            // Without the input area nothing is animated, so the success message and the benefits
            // border never change.
            if (_licenseInputArea != null)
            {
                // Create an animation for to fade out the license input area
                var fadeOut = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.0,
                    Duration = TimeSpan.FromSeconds(0.5)
                };
                
                // Set up a completed event handler to hide the elements after animation
                fadeOut.Completed += (s, e) => 
                {
                    // Hide the license input area
                    _licenseInputArea.Visibility = Visibility.Collapsed;
                    
                    // Show success message with fade-in animation
                    if (_successMessageText != null)
                    {
                        _successMessageText.Visibility = Visibility.Visible;
                        var successFadeIn = new DoubleAnimation
                        {
                            From = 0.0,
                            To = 1.0,
                            Duration = TimeSpan.FromSeconds(0.5)
                        };
                        _successMessageText.BeginAnimation(UIElement.OpacityProperty, successFadeIn);
                    }
                    
                    // Hide benefits border with animation
                    if (_licenseBenefitsBorder != null)
                    {
                        // Animates from the current measured height to a fixed 300, which may grow
                        // the border rather than shrink it. The animation holds the height after
                        // it ends.
                        var shrinkHeight = new DoubleAnimation
                        {
                            From = _licenseBenefitsBorder.ActualHeight,
                            To = 300,
                            Duration = TimeSpan.FromSeconds(0.5)
                        };
                        _licenseBenefitsBorder.BeginAnimation(FrameworkElement.HeightProperty, shrinkHeight);
                    }
                };
                
                // Begin fade out animation
                _licenseInputArea.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
        }
        
        private void CooldownTimer_Tick(object sender, EventArgs e)
        {
            // Update cooldown progress
            _cooldownRemaining -= _cooldownTimer.Interval.TotalSeconds;
            
            // Update progress bar
            double progress = (_cooldownRemaining / _cooldownSeconds) * 100;
            LicenseCooldownProgress.Value = progress;
            
            // Check if cooldown has finished
            if (_cooldownRemaining <= 0)
            {
                _cooldownTimer.Stop();
                
                // Re-enable the button and hide the progress bar
                btnActivateLicense.IsEnabled = true;
                btnActivateLicense.Opacity = 1.0;
                LicenseCooldownProgress.Visibility = Visibility.Collapsed;
                btnActivateLicense.Content = T("Activate License");
            }
        }
        
        private void StartCooldown()
        {
            // Disable button during cooldown
            _cooldownRemaining = _cooldownSeconds;
            btnActivateLicense.IsEnabled = false;
            btnActivateLicense.Opacity = 0.5;
            btnActivateLicense.Content = T("Activate License");
            
            // Show the progress bar and start the timer
            LicenseCooldownProgress.Value = 100;
            LicenseCooldownProgress.Visibility = Visibility.Visible;
            _cooldownTimer.Start();
        }
        
        private void SetStatus(string message)
        {
            try
            {
                // Use GetWindow to find the parent window instead of walking up the visual tree
                var mainWindow = Window.GetWindow(this) as MainWindow;
                if (mainWindow != null)
                {
                    // MainWindow has a SetStatus method
                    mainWindow.SetStatus(message);
                }
            }
            catch (Exception)
            {
                // Silently fail if status can't be set
            }
        }
        
        /// <summary>
        /// Converts technical license error messages into user-friendly messages
        /// </summary>
        private string GetUserFriendlyStatusMessage(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage))
            {
                return T("License activation failed. Please try again.");
            }

            string lower = errorMessage.ToLowerInvariant();

            // Max activations error: show the same localized text as the popup/status
            if (IsMaxActivationsError(errorMessage))
            {
                return T("Activation limit reached");
            }
            
            // Network/connection errors
            if (lower.Contains("connection") || 
                lower.Contains("network") || 
                lower.Contains("timeout") ||
                lower.Contains("could not connect"))
            {
                return T("Unable to connect. Please check your internet connection.");
            }
            
            // Invalid license key
            if (lower.Contains("invalid") ||
                lower.Contains("not found") ||
                lower.Contains("does not exist"))
            {
                return T("Invalid license key. Please check and try again.");
            }
            
            // Expired license
            if (lower.Contains("expired") || lower.Contains("expir"))
            {
                return T("This license key has expired.");
            }
            
            // Machine mismatch
            if (lower.Contains("machine") && 
                (lower.Contains("mismatch") || lower.Contains("different")))
            {
                return T("License activation failed. Please contact support.");
            }
            
            // Server errors
            if (lower.Contains("server") || 
                lower.Contains("500") || 
                lower.Contains("503"))
            {
                return T("Server temporarily unavailable. Please try again later.");
            }
            
            // Default fallback
            return T("License activation failed. Please try again.");
        }
        
        /// <summary>
        /// Checks if the error message indicates a maximum activations error
        /// </summary>
        private bool IsMaxActivationsError(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage))
                return false;

            string lower = errorMessage.ToLowerInvariant();

            // Messages containing "already activated" also count as a limit error and get the
            // limit popup.
            return (lower.Contains("maximum") && lower.Contains("activations")) ||
                   lower.Contains("activation limit") ||
                   lower.Contains("activations reached") ||
                   lower.Contains("already activated");
        }
        
        /// <summary>
        /// Shows the max activations reached popup as a separate window
        /// </summary>
        private void ShowMaxActivationsPopup()
        {
            try
            {
                // Get the parent window
                var parentWindow = Window.GetWindow(this);
                
                // Create a simple Window for the popup with transparent background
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
                    Opacity = 0, // Start with 0 opacity for fade-in
                    Topmost = false
                };
                
                // Create main container
                var mainContainer = new Grid
                {
                    Margin = new Thickness(20)
                };
                
                // Create a simple border with solid background using AnimatedPopupBorder for luminous rainbow effect
                var popupBorder = new AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };
                
                // Create content panel
                var contentPanel = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };
                
                // Super simple text that definitely fits
                var errorText = new TextBlock
                {
                    Text = T("This license key has reached its maximum number of activations. If you believe this is an error, please contact support."),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                contentPanel.Children.Add(errorText);
                
                // Create button panel - horizontal at the bottom
                var buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                
                // Create Close button
                var closeButton = new Button
                {
                    Content = T("Close"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                closeButton.Click += (s, e) => 
                {
                    // Fades out over 150 ms before closing. Closing right away would skip the
                    // animation.
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                };
                buttonPanel.Children.Add(closeButton);

                // Create Support button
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
                    // Any failure to open the browser is ignored, and the popup closes either way.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://vendor-site.example/support", UseShellExecute = true }); } catch (Exception) { }
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                };
                buttonPanel.Children.Add(supportButton);
                
                // Add buttons at the bottom
                contentPanel.Children.Add(buttonPanel);
                
                // Set the content panel as the border's child
                popupBorder.Child = contentPanel;
                
                // Add the border to the main container
                mainContainer.Children.Add(popupBorder);
                
                // Set the main container as the window content
                popupWindow.Content = mainContainer;
                
                // Set up window animation
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                mainContainer.RenderTransform = scaleTransform;
                mainContainer.RenderTransformOrigin = new Point(0.5, 0.5);
                // The fade-in starts on Loaded because the window begins at opacity 0. Without it
                // the popup would stay invisible.
                popupWindow.Loaded += (s, e) =>
                {
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleIn = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));
                    
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleIn);
                };
                
                // Show as dialog to prevent interaction with parent
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
                // Silently fail if popup can't be shown
            }
        }
        
        /// <summary>
        /// Handles automatic formatting of license key input
        /// </summary>
        private bool _isFormattingLicenseKey = false;
        private void txtLicenseKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Setting textBox.Text below raises TextChanged again; this flag stops that nested
            // call from formatting a second time.
            if (_isFormattingLicenseKey) return;
            
            _isFormattingLicenseKey = true;
            
            try
            {
                var textBox = sender as TextBox;
                var caretPosition = textBox.CaretIndex;
                var originalText = textBox.Text;
                
                // Check whether the inserted text contains a dash
                bool isDeleting = false;
                foreach (var change in e.Changes)
                {
                    // The bounds check keeps Substring from throwing when a change's offset and
                    // length do not fit the current text.
                    if (change.AddedLength > 0 && change.Offset + change.AddedLength <= originalText.Length)
                    {
                        var addedText = originalText.Substring(change.Offset, change.AddedLength);
                        if (addedText.Contains("-"))
                        {
                            // Despite its name, this flag is set only when the inserted text
                            // contained a dash, and it decides whether a trailing dash is kept.
                            isDeleting = true;
                        }
                    }
                }
                
                // Remove all dashes
                var cleanedText = originalText.Replace("-", "");
                
                // Convert to uppercase
                var alphanumericOnly = cleanedText.ToUpper();
                
                // Limit to 15 characters
                if (alphanumericOnly.Length > 15)
                {
                    // 15 characters is 3+4+4+4, so the last group is full. Any extra characters
                    // are dropped, and a caret past that point is clamped below.
                    alphanumericOnly = alphanumericOnly.Substring(0, 15);
                }
                
                // Calculate the position relative to the cleaned text
                var cleanedLengthBeforeCaret = originalText.Substring(0, caretPosition).Replace("-", "").Length;
                
                // Auto-insert dashes before positions 3, 7 and 11
                var formattedText = new System.Text.StringBuilder();
                for (int i = 0; i < alphanumericOnly.Length; i++)
                {
                    // Groups the characters 3-4-4-4. Example: "ABCDEFGHIJKLMNO" becomes
                    // "ABC-DEFG-HIJK-LMNO", 18 characters.
                    if (i == 3 || i == 7 || i == 11)
                    {
                        formattedText.Append('-');
                    }
                    formattedText.Append(alphanumericOnly[i]);
                }
                
                // If the inserted text had a dash and the key ends at a dash position, add the dash
                if (isDeleting && (alphanumericOnly.Length == 3 || alphanumericOnly.Length == 7 || alphanumericOnly.Length == 11))
                {
                    formattedText.Append('-');
                }
                
                var formatted = formattedText.ToString();
                textBox.Text = formatted;
                
                // Update caret position based on the cleaned text position
                var newCaretPosition = 0;
                var cleanedPositionTracker = 0;
                // Walks the formatted text until it has passed as many non-dash characters as
                // stood before the caret in the old text. Example: caret after "ABCD" in "ABCD"
                // gives formatted "ABC-D" and caret 5.
                for (int i = 0; i < formatted.Length && cleanedPositionTracker < cleanedLengthBeforeCaret; i++)
                {
                    newCaretPosition = i + 1;
                    if (formatted[i] != '-')
                    {
                        cleanedPositionTracker++;
                    }
                }
                
                // If caret is before a dash, skip past the dash
                if (newCaretPosition < formatted.Length && formatted[newCaretPosition] == '-')
                {
                    newCaretPosition++;
                }
                
                // Caps the caret at the text length in case characters before it were cut by the
                // 15-character limit.
                textBox.CaretIndex = Math.Min(newCaretPosition, formatted.Length);
            }
            finally
            {
                // Cleared in finally so that an exception during formatting does not leave every
                // later edit unformatted.
                _isFormattingLicenseKey = false;
            }
        }

        private async void btnActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // The key is sent with its dashes. Only the outer whitespace is trimmed.
            string licenseKey = txtLicenseKey.Text.Trim();
            
            if (string.IsNullOrEmpty(licenseKey))
            {
                string status = T("Please enter a license key");
                SetStatus(status);
                return;
            }

            // Disable button and show activating state
            btnActivateLicense.IsEnabled = false;
            // The button stays disabled until a cooldown ends, or the result is Basic or Free.
            btnActivateLicense.Content = T("Activating...");
            SetStatus(T("Activating license..."));
            
            try
            {
                var licenseManager = ((App)Application.Current).LicenseManager;
                // If the App has no LicenseManager, this throws. The catch then treats it like any
                // other failure and starts a cooldown.
                LicenseManager.LicenseInfo licenseInfo = await licenseManager.ActivateLicense(licenseKey);
                
                if (licenseInfo.IsValid)
                {
                    string statusMsg = T("{0} License Activated!", licenseInfo.LicenseType);
                    SetStatus(statusMsg);
                    
                    // Update the license status UI
                    txtLicenseStatus.Text = T("Licensed");
                    txtLicenseType.Text = licenseInfo.LicenseType;
                    
                    // Hide license input area with animation
                    HideLicenseInputArea();
                    
                    // Update the theme options to enable themes that require a license
                    var tutorialWindow = Window.GetWindow(this) as TutorialWindow;
                    if (tutorialWindow != null)
                    {
                        tutorialWindow.RefreshThemeOptions();
                    }
                    
                    // Update the main window title and settings page
                    var mainWindow = Window.GetWindow(this)?.Owner as MainWindow;
                    if (mainWindow != null)
                    {
                        mainWindow.UpdateWindowTitle(licenseInfo.LicenseType);
                        
                        // Update settings page if it exists
                        var settingsPage = mainWindow.MainContent.Content as SettingsControl;
                        if (settingsPage != null)
                        {
                            settingsPage.UpdateLicenseDisplay(licenseInfo);
                        }
                    }
                    
                    // For non-paid licenses, re-enable the button since no cooldown is needed
                    if (licenseInfo.LicenseType == "Basic" || licenseInfo.LicenseType == "Free")
                    {
                        btnActivateLicense.IsEnabled = true;
                        btnActivateLicense.Content = T("Activate License");
                    }
                    // Paid licenses keep button disabled (no cooldown applied)
                }
                else
                {
                    // Check for max activations error specifically
                    if (IsMaxActivationsError(licenseInfo.ErrorMessage))
                    {
                        SetStatus(T("Activation limit reached"));
                        // ShowDialog blocks until the popup closes, so the cooldown starts only
                        // after the user dismisses it.
                        ShowMaxActivationsPopup();
                    }
                    else
                    {
                        string errorMsg = GetUserFriendlyStatusMessage(licenseInfo.ErrorMessage);
                        SetStatus(errorMsg);
                    }
                    // Every failed attempt, whatever the reason, starts the same 5 s cooldown
                    // before another try.
                    StartCooldown(); // Apply cooldown after license activation attempt
                }
            }
            catch (Exception ex)
            {
                // Show user-friendly message
                string errorMsg = GetUserFriendlyStatusMessage(ex.Message);
                SetStatus(errorMsg);
                StartCooldown();
            }
        }
    }
}
