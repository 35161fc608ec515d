/*
 * Shows update progress in a borderless window that follows its owner. The window receives its
 * first owner on the first ShowAboveWindow call, then subscribes to that owner's move, resize,
 * minimize and close events so it can follow it. Every later call only refreshes the title,
 * subtitle and progress text. The slide-in animation runs once. Closing happens in one direction
 * only: HideWithAnimation sets _isClosing, which makes updates, clicks and restores stop.
 * CloseImmediately then detaches the owner handlers and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    /// <summary>
    /// The update notice that sits above the main window. The window shows it through
    /// ShowUpdateNotification and calls ShowAboveWindow again for each state or progress change;
    /// a click on the card raises BannerClicked, the close button BannerDismissed.
    /// </summary>
    public partial class UpdateNotificationBanner : Window
    {
        /// <summary>
        /// Set on the first call with a non-null owner and never replaced; an owner passed on a
        /// later call is ignored.
        /// </summary>
        private Window _ownerWindow;
        /// <summary>
        /// Guards the one-time Show and entrance animation, and tells HideWithAnimation whether
        /// there is anything to animate out.
        /// </summary>
        private bool _isShown;
        private bool _isClosing;

        public event EventHandler BannerClicked;
        public event EventHandler BannerDismissed;

        public UpdateNotificationBanner()
        {
            InitializeComponent();
            // Positioning needs ActualHeight, which is 0 before layout, so it is redone once the
            // window is loaded and whenever its size changes.
            Loaded += (s, e) => PositionAboveOwner();
            SizeChanged += (s, e) => PositionAboveOwner();
        }

        /// <summary>
        /// With no args the template is returned unformatted, so braces in a translation are only
        /// parsed when values are supplied.
        /// </summary>
        private static string T(string key, params object[] args)
        {
            var template = LocalizationManager.Instance.Translate(key);
            return args == null || args.Length == 0 ? template : string.Format(template, args);
        }

        public void ShowAboveWindow(Window owner, AppUpdater.UpdateInfo updateInfo, UpdateBannerState bannerState, double progressPercent)
        {
            if (_isClosing) return;

            if (_ownerWindow == null && owner != null)
            {
                _ownerWindow = owner;
                Owner = owner;
                owner.LocationChanged += OwnerWindow_PositionChanged;
                owner.SizeChanged += OwnerWindow_SizeChanged;
                owner.StateChanged += OwnerWindow_StateChanged;
                owner.Closed += OwnerWindow_Closed;
            }

            // A null update info gives an empty version, so the subtitle reads, for example,
            // "Version " rather than failing.
            string version = updateInfo?.NewVersion ?? string.Empty;
            bool showProgress = bannerState == UpdateBannerState.Downloading;
            (txtTitle.Text, txtSubtitle.Text) = bannerState switch
            {
                UpdateBannerState.Downloading => (T("Downloading update..."), T("Version {0}", version)),
                UpdateBannerState.Installing => (T("Installing update..."), T("Version {0}", version)),
                UpdateBannerState.ReadyToInstall => (T("Update ready to install"), T("Click to install version {0}.", version)),
                UpdateBannerState.InstallQueued => (T("Update queued"), T("Version {0} installs once its download finishes.", version)),
                _ => (T("New version available!"), T("Click to update to version {0}.", version))
            };

            ProgressPanel.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            // Clamped to 0..100: 120 shows as 100 and "100%", and -5 shows as 0 and "0%".
            double percent = Math.Max(0, Math.Min(100, progressPercent));
            ProgressBar.Value = percent;
            txtPercent.Text = $"{percent:0}%";

            // Every call after the first ends here, having only refreshed the text and progress.
            if (_isShown) return;
            _isShown = true;

            PositionAboveOwner();
            Show();

            // With Reduce Motion on, the final opacity and offset are set directly instead of
            // animated.
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                BannerBorder.Opacity = 1;
                SlideTransform.Y = 0;
                return;
            }

            // Fades in from transparent while sliding up from 20 px below its place, over 250 ms.
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250));
            var slide = new DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            BannerBorder.BeginAnimation(OpacityProperty, fade);
            SlideTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
        }

        public void HideWithAnimation()
        {
            if (_isClosing) return;
            _isClosing = true;

            // A banner that never appeared, or Reduce Motion, closes without the exit animation.
            if (!_isShown || UserSettings.LoadSettings().ReduceMotion)
            {
                CloseImmediately();
                return;
            }

            // The reverse of the entrance: fade to 0 and slide down 20 px over 200 ms; the window
            // closes only when the fade completes.
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
            var slide = new DoubleAnimation(20, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            fade.Completed += (s, e) => CloseImmediately();
            BannerBorder.BeginAnimation(OpacityProperty, fade);
            SlideTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
        }

        private void BannerBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isClosing) return;
            BannerClicked?.Invoke(this, EventArgs.Empty);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Handled so the click does not also reach the card underneath.
            e.Handled = true;
            // Listeners are told before the hide starts.
            BannerDismissed?.Invoke(this, EventArgs.Empty);
            HideWithAnimation();
        }

        /// <summary>
        /// Same placement as the module download banner: the owner's width, overlapping its top
        /// edge by a few pixels, kept on screen.
        /// </summary>
        private void PositionAboveOwner()
        {
            // Nothing is done while the owner is minimized or before this window has a height.
            if (_ownerWindow == null || _ownerWindow.WindowState == WindowState.Minimized) return;
            if (ActualHeight == 0) return;

            Width = _ownerWindow.ActualWidth;
            Left = _ownerWindow.Left;
            // The bottom edge sits 15 px below the owner's top: owner top 300 and height 60 give
            // Top 255 and a bottom at 315.
            Top = _ownerWindow.Top + 10 - ActualHeight + 5;

            // An owner near the screen top would push the banner off screen: owner top 20 and
            // height 60 give -25, which is reset to 5.
            if (Top < 0) Top = 5;
            if (Left < 0) Left = 5;
        }

        private void OwnerWindow_PositionChanged(object sender, EventArgs e) => PositionAboveOwner();
        private void OwnerWindow_SizeChanged(object sender, SizeChangedEventArgs e) => PositionAboveOwner();

        private void OwnerWindow_StateChanged(object sender, EventArgs e)
        {
            // Minimizing hides the banner; restoring brings it back only if it had been shown and
            // is not closing.
            if (_ownerWindow?.WindowState == WindowState.Minimized)
            {
                Hide();
            }
            else if (_ownerWindow != null && !_isClosing && _isShown)
            {
                Show();
                PositionAboveOwner();
            }
        }

        private void OwnerWindow_Closed(object sender, EventArgs e) => CloseImmediately();

        /// <summary>
        /// Detaches every owner handler so a closed banner is no longer repositioned or reshown;
        /// any exception from Close is ignored.
        /// </summary>
        private void CloseImmediately()
        {
            if (_ownerWindow != null)
            {
                _ownerWindow.LocationChanged -= OwnerWindow_PositionChanged;
                _ownerWindow.SizeChanged -= OwnerWindow_SizeChanged;
                _ownerWindow.StateChanged -= OwnerWindow_StateChanged;
                _ownerWindow.Closed -= OwnerWindow_Closed;
            }

            try { Close(); } catch { }
        }
    }
}
