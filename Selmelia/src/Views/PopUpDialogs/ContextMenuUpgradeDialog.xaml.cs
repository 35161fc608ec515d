/*
 * Tells the user that a conversion feature needs a higher license and offers to open the upgrade
 * page. The constructor builds every text through a translation helper that falls back to the raw
 * key. The wording depends on whether the feature is batch conversion or a target format, and on
 * the required tier. When the saved ReduceMotion setting is on, opening and closing skip the fade.
 * The upgrade button instead closes at once and then starts the checkout launcher with the former
 * owner window.
 */
using Selmelia.Utilities;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Selmelia.Views.PopUpDialogs
{
    public partial class ContextMenuUpgradeDialog : Window
    {
        private bool _isClosingWithAnimation;
        private bool _allowImmediateClose;

        public ContextMenuUpgradeDialog(string featureName, int requiredTier)
        {
            InitializeComponent();

            // Tier 2 and above counts as "Pro", and anything lower, including 0 or negative
            // values, counts as "Basic". For example, 1 gives "Basic" and 3 gives "Pro".
            string tierName = requiredTier >= 2 ? "Pro" : "Basic";

            HeaderText.Text = T("Upgrade to unlock this feature");

            // "batch" in any letter case selects the multi-file message. Any other value is
            // treated as a format name: it is upper-cased into the message, such as "pdf" becoming
            // "PDF", and a null name becomes an empty string.
            if (string.Equals(featureName, "batch", StringComparison.OrdinalIgnoreCase))
            {
                MessageText.Text =
                    string.Format(T("Multi-file conversion requires a {0} license. Free users can convert one file at a time. Upgrade to convert multiple files at once."), tierName);
            }
            else
            {
                MessageText.Text =
                    string.Format(T("Converting to {0} requires a {1} license. Upgrade your Selmelia license to unlock this and many more formats."),
                        featureName?.ToUpperInvariant() ?? "", tierName);
            }

            btnUpgrade.Content = T("Upgrade Now");
            btnClose.Content = T("Close");

            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        /// <summary>
        /// Returns the key itself when the localization instance is null, the translation is null,
        /// or the lookup throws, so the constructor can't fail on missing translations.
        /// </summary>
        private static string T(string key)
        {
            try { return LocalizationManager.Instance?.Translate(key) ?? key; }
            catch { return key; }
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            BeginFadeIn();
        }

        /// <summary>
        /// Unlike the restart and save dialogs, this passes a second close request during the
        /// fade-out straight through, so the window closes at once without waiting for the
        /// animation.
        /// </summary>
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            if (_allowImmediateClose || _isClosingWithAnimation)
                return;

            e.Cancel = true;
            CloseWithAnimation();
        }

        /// <summary>
        /// Reads the saved settings on each call. If ReduceMotion is on, the window just becomes
        /// fully opaque. If loading fails, the fade-in runs as usual.
        /// </summary>
        private void BeginFadeIn()
        {
            try
            {
                var s = UserSettings.LoadSettings();
                if (s != null && s.ReduceMotion)
                {
                    Opacity = 1.0;
                    return;
                }
            }
            catch { }
            Opacity = 0;
            var animation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            BeginAnimation(OpacityProperty, animation);
        }

        private void CloseWithAnimation()
        {
            if (_isClosingWithAnimation)
                return;

            _isClosingWithAnimation = true;

            // With ReduceMotion on, _allowImmediateClose is set before Close so that OnClosing
            // doesn't cancel and restart the close.
            try
            {
                var s = UserSettings.LoadSettings();
                if (s != null && s.ReduceMotion)
                {
                    _allowImmediateClose = true;
                    Close();
                    return;
                }
            }
            catch { }
            var animation = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            animation.Completed += (_, __) =>
            {
                _isClosingWithAnimation = false;
                _allowImmediateClose = true;
                Close();
            };

            BeginAnimation(OpacityProperty, animation);
        }

        /// <summary>
        /// Owner is read while the window is still open and then passed to the launcher. The dialog
        /// closes immediately, skipping the fade, before the upgrade page is opened.
        /// </summary>
        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            var owner = Owner;
            _allowImmediateClose = true;
            Close();

            CheckoutPurchaseLauncher.OpenUpgrade(owner, "https://vendor-site.example/upgrade");
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }
    }
}
