/*
 * Shows a modal prompt asking the user to restart so that a new language takes full effect. The
 * window fades and scales in when loaded and fades and scales out before any close. The confirm
 * button yields a true dialog result and the later button yields false. Any other close request is
 * cancelled and turned into the same animated close with a false result. Two flags let the closing
 * animation finish once and then let the real close pass through OnClosing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;

namespace Selmelia.Views.Dialogs
{
    public partial class ThemedRestartDialogWindow : Window
    {
        /// <summary>
        /// True while the fade-out runs; CloseWithAnimation checks it so repeated close requests
        /// start only one animation.
        /// </summary>
        private bool _isClosingWithAnimation;
        /// <summary>
        /// Set just before the window really closes, so that OnClosing stops cancelling the close.
        /// </summary>
        private bool _allowImmediateClose;

        public ThemedRestartDialogWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        /// <summary>
        /// Replaces the title, heading, message and confirm-button text with translations for the
        /// given language code instead of the current one. A null or blank code leaves all texts as
        /// they are. Call it before showing the dialog.
        /// </summary>
        public void ApplyLanguageOverride(string? languageCode)
        {
            if (string.IsNullOrWhiteSpace(languageCode))
                return;

            Title = LocalizationManager.Instance.TranslateForLanguage("Restart Required", languageCode);
            ApplyText(DialogTitleText, "Restart Required", languageCode);
            ApplyText(DialogMessageText, "Selmelia needs to restart to fully apply the new language. Restart now?", languageCode);
            ApplyContent(ConfirmButton, "Restart Now", languageCode);
        }

        /// <summary>
        /// Skips a null target, so an element missing from the markup causes no error.
        /// </summary>
        private static void ApplyText(TextBlock? target, string key, string languageCode)
        {
            if (target == null)
                return;

            target.Text = LocalizationManager.Instance.TranslateForLanguage(key, languageCode);
        }

        private static void ApplyContent(ContentControl? target, string key, string languageCode)
        {
            if (target == null)
                return;

            target.Content = LocalizationManager.Instance.TranslateForLanguage(key, languageCode);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            BeginFadeIn();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation(true);
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation(false);
        }

        /// <summary>
        /// Covers every close that doesn't come from the buttons, such as the title-bar close or
        /// Alt+F4. The close is cancelled and replaced by an animated one with a false result. If
        /// an animation is already running, CloseWithAnimation returns at once, so the request is
        /// simply cancelled.
        /// </summary>
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            if (_allowImmediateClose)
                return;

            e.Cancel = true;
            CloseWithAnimation(false);
        }

        /// <summary>
        /// Starts fully transparent at 90% size and animates both to normal over 200 ms. The same
        /// scale animation drives X and Y, so the content grows evenly from the centre transform.
        /// </summary>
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
        /// Animates from the current opacity and scale, so a close that starts mid fade-in
        /// continues smoothly. When the fade completes, the dialog result is set, or the window is
        /// closed if the result is null. Setting DialogResult on a window shown with ShowDialog
        /// closes it, which raises Closing again. _allowImmediateClose must already be true at that
        /// point, or OnClosing would cancel the close and loop.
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
                _isClosingWithAnimation = false;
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
