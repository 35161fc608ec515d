using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Selmelia.Views
{
    /// <summary>
    /// Themed error dialog that matches Selmelia's hacker aesthetic.
    /// Use this instead of MessageBox.Show for a consistent user experience.
    /// </summary>
    public partial class ThemedErrorDialog : Window
    {
        private bool _isClosingWithAnimation;
        private bool _allowImmediateClose;
        
        // Color definitions matching the app theme
        private static readonly Color ErrorColor = (Color)ColorConverter.ConvertFromString("#FF6B6B");
        private static readonly Color WarningColor = (Color)ColorConverter.ConvertFromString("#FFB347");
        private static readonly Color InfoColor = (Color)ColorConverter.ConvertFromString("#5DADE2");
        private static readonly Color SuccessColor = (Color)ColorConverter.ConvertFromString("#58D68D");

        // Icon characters (Segoe MDL2 Assets)
        private const string ErrorIcon = "\uE7BA";     // Warning/Error
        /// <summary>
        /// Error and Warning use the same glyph and are told apart only by colour.
        /// </summary>
        private const string WarningIcon = "\uE7BA";   // Warning
        private const string InfoIcon = "\uE946";      // Info
        private const string SuccessIcon = "\uE73E";   // Success

        // Store message for copy functionality
        private string _fullMessage;
        private string _details;

        /// <summary>
        /// Gets whether the user requested to fix the corrupted file
        /// </summary>
        public bool TryFixRequested { get; private set; }
        
        /// <summary>
        /// Gets whether to include debug info in fix report
        /// </summary>
        public bool IncludeDebugInfo { get; private set; } = true;
        
        /// <summary>
        /// Gets or sets the failed file path for fix operations
        /// </summary>
        public string FailedFilePath { get; set; }

        /// <summary>
        /// Creates a themed error dialog with the specified title and message.
        /// </summary>
        public ThemedErrorDialog(string title, string message, 
            MessageDialogType type = MessageDialogType.Error, 
            string details = null)
        {
            InitializeComponent();
            
            // Set the header text
            HeaderText.Text = title;
            MessageText.Text = message;
            _fullMessage = message;
            _details = details;

            // Set color and icon based on dialog type
            ApplyMessageType(type);

            // Show details section if provided
            if (!string.IsNullOrEmpty(details))
            {
                // Height grows from 240 to 320 only when details exist; the ScrollViewer caps the
                // details at 100 px so longer text scrolls.
                DetailsExpander.Visibility = Visibility.Visible;
                DetailsText.Text = details;
                
                // Resize window to accommodate details
                Height = 320;
            }

            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        /// <summary>
        /// Creates an error dialog with a custom icon.
        /// </summary>
        public ThemedErrorDialog(string title, string message, string icon)
            : this(title, message, MessageDialogType.Error)
        {
            // Overrides the glyph set by ApplyMessageType in the chained constructor; the colour
            // stays the error colour.
            HeaderIcon.Text = icon;
        }

        /// <summary>
        /// Applies colors and icon based on the message type
        /// </summary>
        private void ApplyMessageType(MessageDialogType type)
        {
            Color iconColor;
            string icon;

            switch (type)
            {
                case MessageDialogType.Warning:
                    iconColor = WarningColor;
                    icon = WarningIcon;
                    break;
                case MessageDialogType.Info:
                    iconColor = InfoColor;
                    icon = InfoIcon;
                    break;
                case MessageDialogType.Success:
                    iconColor = SuccessColor;
                    icon = SuccessIcon;
                    break;
                // Any unknown enum value falls back to the error look.
                case MessageDialogType.Error:
                default:
                    iconColor = ErrorColor;
                    icon = ErrorIcon;
                    break;
            }

            // Apply to icon
            HeaderIcon.Text = icon;
            HeaderIcon.Foreground = new SolidColorBrush(iconColor);

            // Apply semi-transparent background to icon container
            var bgColor = iconColor;
            // 51 of 255 alpha is about 20%, so a tinted square sits behind the full-colour glyph.
            bgColor.A = 51; // ~20% opacity
            IconBackground.Background = new SolidColorBrush(bgColor);
        }

        #region Static Convenience Methods

        /// <summary>
        /// Shows an error dialog with the given title and message.
        /// </summary>
        public static void Show(string title, string message, Window owner = null)
        {
            ShowDialog(title, message, MessageDialogType.Error, null, owner);
        }

        /// <summary>
        /// Shows an error dialog with just a message (uses "Error" as title).
        /// </summary>
        public static void Show(string message, Window owner = null)
        {
            Show("Error", message, owner);
        }

        /// <summary>
        /// Shows an error dialog with optional technical details.
        /// </summary>
        public static void ShowError(string message, string details = null, Window owner = null)
        {
            ShowDialog("Error", message, MessageDialogType.Error, details, owner);
        }

        /// <summary>
        /// Shows an error dialog from an exception.
        /// </summary>
        public static void ShowException(Exception ex, string contextMessage = null, Window owner = null)
        {
            string message = contextMessage ?? "An unexpected error occurred.";
            // Only the type name and message are kept, with no stack trace; only one level of
            // inner exception is added.
            string details = $"{ex.GetType().Name}: {ex.Message}";
            
            if (ex.InnerException != null)
            {
                details += $"\n\nInner Exception:\n{ex.InnerException.Message}";
            }
            
            ShowDialog("Error", message, MessageDialogType.Error, details, owner);
        }

        /// <summary>
        /// Shows a warning dialog.
        /// </summary>
        public static void ShowWarning(string title, string message, Window owner = null)
        {
            ShowDialog(title, message, MessageDialogType.Warning, null, owner);
        }

        /// <summary>
        /// Shows a warning dialog with just a message.
        /// </summary>
        public static void ShowWarning(string message, Window owner = null)
        {
            ShowWarning("Warning", message, owner);
        }

        /// <summary>
        /// Shows an info dialog.
        /// </summary>
        public static void ShowInfo(string title, string message, Window owner = null)
        {
            ShowDialog(title, message, MessageDialogType.Info, null, owner);
        }

        /// <summary>
        /// Shows an info dialog with just a message.
        /// </summary>
        public static void ShowInfo(string message, Window owner = null)
        {
            ShowInfo("Information", message, owner);
        }

        /// <summary>
        /// Shows a success dialog.
        /// </summary>
        public static void ShowSuccess(string title, string message, Window owner = null)
        {
            ShowDialog(title, message, MessageDialogType.Success, null, owner);
        }

        /// <summary>
        /// Shows a success dialog with just a message.
        /// </summary>
        public static void ShowSuccess(string message, Window owner = null)
        {
            ShowSuccess("Success", message, owner);
        }

        /// <summary>
        /// Shows an error dialog with a "Try Fix" option for corrupted files.
        /// Returns the dialog so the caller can check whether a fix was requested.
        /// </summary>
        public static ThemedErrorDialog ShowErrorWithFix(string title, string message, string failedFilePath, string details = null, Window owner = null)
        {
            // Compares with false so that a null Application or Dispatcher (no WPF app running)
            // falls through and runs on the calling thread.
            if (Application.Current?.Dispatcher?.CheckAccess() == false)
            {
                ThemedErrorDialog result = null;
                // Invoke is synchronous, so result is assigned before it is returned; the nested
                // call takes the UI-thread path.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    result = ShowErrorWithFix(title, message, failedFilePath, details, owner);
                });
                return result;
            }

            var dialog = new ThemedErrorDialog(title, message, MessageDialogType.Error, details);
            dialog.FailedFilePath = failedFilePath;
            
            // Show the Try Fix button
            dialog.btnTryFix.Visibility = Visibility.Visible;
            dialog.chkIncludeDebugInfo.Visibility = Visibility.Visible;
            
            // Set owner
            if (owner != null)
                dialog.Owner = owner;
            else if (Application.Current?.MainWindow != null && Application.Current.MainWindow.IsLoaded)
            {
                // Setting Owner can throw, for example if MainWindow is closing or is this dialog
                // itself; the dialog is then shown without an owner and
                // WindowStartupLocation=CenterOwner has no owner to center on.
                try { dialog.Owner = Application.Current.MainWindow; } catch { }
            }

            dialog.ShowDialog();
            // The dialog is already closed here; only TryFixRequested, IncludeDebugInfo and
            // FailedFilePath are meant to be read from it.
            return dialog; // Return dialog so caller can check TryFixRequested
        }

        /// <summary>
        /// Internal method to show the dialog with specified parameters.
        /// </summary>
        private static void ShowDialog(string title, string message, MessageDialogType type, string details, Window owner)
        {
            // Must run on UI thread
            if (Application.Current?.Dispatcher?.CheckAccess() == false)
            {
                // Re-enters this method on the UI thread; Invoke blocks the caller until the modal
                // dialog is closed.
                Application.Current.Dispatcher.Invoke(() => ShowDialog(title, message, type, details, owner));
                return;
            }

            var dialog = new ThemedErrorDialog(title, message, type, details);
            
            // Set owner - try provided owner, then main window, but don't block if neither is valid
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            else if (Application.Current?.MainWindow != null && Application.Current.MainWindow.IsLoaded)
            {
                try
                {
                    dialog.Owner = Application.Current.MainWindow;
                }
                catch { /* MainWindow may not be valid, continue without owner */ }
            }

            dialog.ShowDialog();
        }

        #endregion

        #region Event Handlers

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the left button is not pressed, so it is checked first.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            BeginFadeIn();
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Either flag lets the close proceed: _allowImmediateClose is set just before the
            // final Close(), and _isClosingWithAnimation guards against re-entering the animation
            // while it runs.
            if (_allowImmediateClose || _isClosingWithAnimation)
            {
                return;
            }

            // Cancelling here and closing later from the fade's Completed handler is what lets
            // every close path (X button, OK, Try Fix, Alt+F4, Owner closing) fade out; the flags
            // above are what let that second Close() through.
            e.Cancel = true;
            CloseWithAnimation();
        }

        private void BeginFadeIn()
        {
            // The settings are read on every show and close, so a change to ReduceMotion applies
            // to the next dialog without restarting.
            if (Selmelia.Utilities.UserSettings.LoadSettings().ReduceMotion)
            {
                Opacity = 1;
                return;
            }

            // Opacity is set to 0 before the animation so the window doesn't flash at full opacity
            // for a frame after Loaded.
            Opacity = 0;

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            BeginAnimation(OpacityProperty, fadeIn);
        }

        private void CloseWithAnimation()
        {
            // A second click during the 180 ms fade would otherwise start another animation and a
            // second Close().
            if (_isClosingWithAnimation)
            {
                return;
            }

            _isClosingWithAnimation = true;

            if (Selmelia.Utilities.UserSettings.LoadSettings().ReduceMotion)
            {
                // With reduced motion the close is done at once, but the flag must still be set
                // first or OnClosing would cancel this Close() and call back here.
                _allowImmediateClose = true;
                Close();
                return;
            }

            // Starts from the current Opacity rather than 1 so a close during the fade-in doesn't
            // jump to full opacity first.
            var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            fadeOut.Completed += (_, __) =>
            {
                // Both flags are set before Close() so OnClosing returns early instead of
                // cancelling again and starting a second fade.
                _isClosingWithAnimation = false;
                _allowImmediateClose = true;
                Close();
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }

        private void btnTryFix_Click(object sender, RoutedEventArgs e)
        {
            TryFixRequested = true;
            // A null IsChecked (indeterminate) counts as not included; if Try Fix is never clicked
            // IncludeDebugInfo keeps its default of true.
            IncludeDebugInfo = chkIncludeDebugInfo.IsChecked ?? false;
            CloseWithAnimation();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // _fullMessage is used instead of MessageText.Text so the copy holds the original
                // message string.
                string textToCopy = HeaderText.Text + "\n\n" + _fullMessage;
                if (!string.IsNullOrEmpty(_details))
                {
                    textToCopy += "\n\nDetails:\n" + _details;
                }
                
                Clipboard.SetText(textToCopy);
                
                // Briefly change button text to show success
                string originalContent = "Copy";
                var copyTextBlock = FindCopyTextBlock();
                if (copyTextBlock != null)
                {
                    copyTextBlock.Text = "Copied!";
                    
                    var timer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(1500)
                    };
                    // A new one-shot timer is made per click; clicking again within 1.5 s starts
                    // another timer, and the first one to fire restores the label.
                    timer.Tick += (s, args) =>
                    {
                        timer.Stop();
                        copyTextBlock.Text = originalContent;
                    };
                    timer.Start();
                }
            }
            catch
            {
                // Ignore clipboard errors
            }
        }
        
        /// <summary>
        /// Attempts to find the TextBlock inside the copy button template.
        /// </summary>
        private TextBlock FindCopyTextBlock()
        {
            // The TextBlock lives in the ControlTemplate, so it can't be reached as a field;
            // FindName returns null until the template is applied.
            if (btnCopy.Template?.FindName("copyText", btnCopy) is TextBlock copyTextBlock)
                return copyTextBlock;
            
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Picks the colour and glyph of a ThemedErrorDialog.
    /// </summary>
    public enum MessageDialogType
    {
        Error,
        Warning,
        Info,
        Success
    }
}
