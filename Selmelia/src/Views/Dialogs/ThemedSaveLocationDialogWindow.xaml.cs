/*
 * Lets the user pick another destination when saving to the original folder was refused. Before
 * the window is shown, the caller sets DeniedReason and FileName. On load, a blank name is
 * replaced by a default name and the explanation text is chosen, and then the window fades in. The
 * Desktop button builds a path from the desktop folder and FileName. The Browse button opens a
 * save dialog whose extension filter comes from FileName. Either one stores SelectedPath and
 * closes with a true result, while cancel and every other close clear nothing further and return
 * false after a fade-out animation.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;

namespace Selmelia.Views.Dialogs
{
    /// <summary>
    /// A themed dialog that lets the user choose another save location.
    /// </summary>
    public partial class ThemedSaveLocationDialogWindow : Window
    {
        /// <summary>
        /// Guards against starting a second fade-out; once set, it is never cleared, so later close
        /// attempts are cancelled until the window closes.
        /// </summary>
        private bool _isClosingWithAnimation;
        /// <summary>
        /// Once true, OnClosing lets the close through; it is set only when the fade-out has
        /// completed.
        /// </summary>
        private bool _allowImmediateClose;
        /// <summary>
        /// Help page opened through the shell by FixPermissions_Click; it is relevant only to the
        /// controlled folder access case.
        /// </summary>
        private const string CfaHelpUrl = "https://vendor-site.example/controlled-folder-access";

        /// <summary>
        /// The full file path selected by the user.
        /// </summary>
        public string? SelectedPath { get; private set; }

        /// <summary>
        /// The filename to save (for showing in dialog).
        /// </summary>
        public string FileName { get; set; } = "ConvertedFile";

        /// <summary>
        /// Read once, during Loaded, to choose the message and whether the help link shows. Setting
        /// it after the window has loaded changes nothing on screen.
        /// </summary>
        public PermissionDeniedReason DeniedReason { get; set; }

        public ThemedSaveLocationDialogWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        /// <summary>
        /// A blank FileName is reset here, before any button can use it. The Desktop path and the
        /// save dialog therefore always get a non-empty name.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(FileName))
                FileName = "ConvertedFile";

            ApplyReasonText();
            BeginFadeIn();
        }

        /// <summary>
        /// Update the reason body and hyperlink visibility based on DeniedReason.
        /// </summary>
        private void ApplyReasonText()
        {
            var loc = LocalizationManager.Instance;
            // Only ControlledFolderAccess shows the help-link panel. Every other value, including
            // any not listed, collapses it and uses a generic or an administrator message.
            switch (DeniedReason)
            {
                case PermissionDeniedReason.ControlledFolderAccess:
                    ReasonRun.Text = loc.Translate("Selmelia can not save to the original folder because of permission restrictions.");
                    FixHyperlinkPanel.Visibility = Visibility.Visible;
                    break;

                case PermissionDeniedReason.ElevatedAccessRequired:
                    ReasonRun.Text = loc.Translate("Selmelia cannot save to this folder because it requires administrator permissions.");
                    FixHyperlinkPanel.Visibility = Visibility.Collapsed;
                    break;

                default:
                    ReasonRun.Text = loc.Translate("Selmelia can not save to this folder due to permission restrictions.");
                    FixHyperlinkPanel.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Combines the desktop folder with FileName as given. For example, a name of "report.pdf"
        /// gives "&lt;desktop&gt;\report.pdf" without checking whether that file already exists.
        /// </summary>
        private void DesktopButton_Click(object sender, RoutedEventArgs e)
        {
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            SelectedPath = System.IO.Path.Combine(desktopPath, FileName);
            CloseWithAnimation(true);
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = FileName,
                DefaultExt = GetDefaultExtension(),
                Filter = BuildFilter(),
                Title = LocalizationManager.Instance.Translate("SaveLocationChooseDialogTitle"),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            // ShowDialog returns a nullable bool. Only an explicit true counts, so dismissing the
            // system dialog leaves this window open with SelectedPath unchanged.
            if (saveDialog.ShowDialog() == true)
            {
                SelectedPath = saveDialog.FileName;
                CloseWithAnimation(true);
            }
        }

        /// <summary>
        /// Launching with UseShellExecute opens the address in the default browser. Any failure is
        /// swallowed, so the dialog stays usable.
        /// </summary>
        private void FixPermissions_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = CfaHelpUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // Ignore if the browser cannot be opened.
            }
        }

        /// <summary>
        /// Takes the extension from FileName, including its dot, and falls back to ".converted"
        /// when the name has none. For example, "photo.webp" gives ".webp", and "ConvertedFile"
        /// gives ".converted".
        /// </summary>
        private string GetDefaultExtension()
        {
            var ext = System.IO.Path.GetExtension(FileName);
            if (string.IsNullOrWhiteSpace(ext))
                ext = ".converted";
            return ext;
        }

        /// <summary>
        /// Builds a two-entry SaveFileDialog filter from the default extension. For example, ".pdf"
        /// gives "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*", and the ".converted" fallback gives
        /// the label "CONVERTED".
        /// </summary>
        private string BuildFilter()
        {
            var defaultExt = GetDefaultExtension();
            var label = defaultExt.TrimStart('.').ToUpperInvariant();
            return $"{label} files (*{defaultExt})|*{defaultExt}|All files (*.*)|*.*";
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedPath = null;
            CloseWithAnimation(false);
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            if (_allowImmediateClose)
                return;

            // A close request that arrives during the fade-out is only cancelled. The running
            // animation will close the window itself when it finishes.
            if (_isClosingWithAnimation)
            {
                e.Cancel = true;
                return;
            }

            // If window is closed via X button, treat as cancel.
            e.Cancel = true;
            CloseWithAnimation(false);
        }

        private void BeginFadeIn()
        {
            Opacity = 0;
            RootScale.ScaleX = 0.9;
            RootScale.ScaleY = 0.9;

            var opacityAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            var scaleAnimation = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));

            BeginAnimation(OpacityProperty, opacityAnimation);
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }

        /// <summary>
        /// Fades out from the current opacity and scale over 180 ms. When the fade completes,
        /// DialogResult is set, or Close is called when the result is null. Setting DialogResult on
        /// a modal window closes it and raises Closing again, so _allowImmediateClose has to be set
        /// first for OnClosing to let that close pass.
        /// </summary>
        private void CloseWithAnimation(bool? dialogResult)
        {
            if (_isClosingWithAnimation)
                return;

            _isClosingWithAnimation = true;

            var opacityAnimation = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            var scaleAnimation = new DoubleAnimation(RootScale.ScaleX, 0.9, TimeSpan.FromMilliseconds(180));

            opacityAnimation.Completed += (_, __) =>
            {
                _allowImmediateClose = true;
                if (dialogResult.HasValue)
                    DialogResult = dialogResult;
                else
                    Close();
            };

            BeginAnimation(OpacityProperty, opacityAnimation);
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }
    }
}
