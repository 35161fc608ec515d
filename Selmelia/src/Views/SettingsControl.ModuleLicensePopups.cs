/*
 * Builds and shows modal, borderless license popups for three gated features, and separately
 * scrolls overlong text back and forth. Each popup method builds its whole visual tree in code: a
 * transparent owned window, a padded grid, a rounded AnimatedPopupBorder, and a vertical stack
 * holding the message text and a row of buttons. Brushes and the button style are looked up from
 * application resources. The window starts fully transparent at 90% size, fades and grows in on
 * Loaded, and fades out before closing, while ShowDialog blocks the caller until then. The
 * scrolling method stands apart and animates a TranslateTransform that the caller supplies.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class SettingsControl : System.Windows.Controls.UserControl
    {
    // Helper method to show a license popup for Background Removal
    private void ShowRemBgLicensePopup()
    {
        // Everything from building the window to the end of ShowDialog sits inside this try. A
        // failure such as a missing resource key (FindResource throws when the key is absent)
        // means no popup appears, and the caller carries on as if it had been dismissed.
        try
        {
            // Used as the Owner, so the popup is centered on and kept above the window hosting
            // this control; Window.GetWindow returns null when the control is not inside a window.
            var parentWindow = Window.GetWindow(this);
            // WPF requires WindowStyle.None when AllowsTransparency is true, and with the
            // transparent background only the rounded border is visible. Opacity starts at 0 so
            // nothing shows before the Loaded fade-in runs, and SizeToContent lets the grid below
            // set the window size.
            var popupWindow = new Window
            {
                Owner = parentWindow,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Opacity = 0,
                Topmost = false
            };
            // The 20-unit margin leaves a transparent band between the window edge and the visible
            // border.
            var popupGrid = new Grid();
            popupGrid.Margin = new Thickness(20);
            // The colors come from application resources so the popup follows the active theme;
            // each lookup throws if its key is missing.
            var popupBorder = new AnimatedPopupBorder
            {
                CornerRadius = new CornerRadius(20),
                BorderThickness = new Thickness(1),
                Background = (System.Windows.Media.Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                Padding = new Thickness(15)
            };
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(10)
            };
            // The feature name is passed separately into the shared "{0} is only available..."
            // format string, so all three popups reuse one message with a different argument.
            var messageText = new System.Windows.Controls.TextBlock
            {
                Text = T("{0} is only available with a Basic or Pro license.", T("Background Removal")),
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                FontSize = 16,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            stackPanel.Children.Add(messageText);
            // Only this popup has a second line of text. The message above uses a 5-unit bottom
            // margin and this line uses 10, so the gap before the buttons matches the 10 used by
            // the single message in the other two popups.
            var orText = new System.Windows.Controls.TextBlock
            {
                Text = T("Or try QuickRemove — a free, offline, high quality background removal tool!"),
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            stackPanel.Children.Add(orText);
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            var closeButton = new System.Windows.Controls.Button
            {
                Content = T("Close"),
                Style = (System.Windows.Style)Application.Current.FindResource("ModernButtonStyle"),
                Width = 80,
                Height = 30,
                Margin = new Thickness(5)
            };
            // Fades from full opacity to 0 over 150 ms and closes only when the animation
            // completes, so the window visibly disappears before Close ends the ShowDialog call.
            // Because From is 1, clicking during the fade-in makes the opacity jump to 1 first.
            closeButton.Click += (s, e) =>
            {
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                fadeOut.Completed += (s1, e1) => popupWindow.Close();
                popupWindow.BeginAnimation(Window.OpacityProperty, fadeOut);
            };
            var upgradeButton = new System.Windows.Controls.Button
            {
                Content = T("Upgrade"),
                Style = (System.Windows.Style)Application.Current.FindResource("ModernButtonStyle"),
                Width = 80,
                Height = 30,
                Margin = new Thickness(5)
            };
            // This handler starts no fade-out and calls no Close of its own; it passes
            // popupWindow, the hosting window and a link string to
            // CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade.
            upgradeButton.Click += (s, e) =>
            {
                CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://store.example");
            };
            var quickRemoveButton = new System.Windows.Controls.Button
            {
                Content = T("Try QuickRemove"),
                Style = (System.Windows.Style)Application.Current.FindResource("ModernButtonStyle"),
                Width = 120,
                Height = 30,
                Margin = new Thickness(5)
            };
            quickRemoveButton.Click += (s, e) =>
            {
                // UseShellExecute must be true for Process.Start to open a URL on .NET Core and
                // later. Any exception is swallowed, so the popup still fades out and closes even
                // if the link fails to open.
                try { Process.Start(new ProcessStartInfo("https://free-bg-tool.example") { UseShellExecute = true }); } catch { }
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                fadeOut.Completed += (s1, e1) => popupWindow.Close();
                popupWindow.BeginAnimation(Window.OpacityProperty, fadeOut);
            };
            // Buttons appear left to right in the order they are added.
            buttonPanel.Children.Add(closeButton);
            buttonPanel.Children.Add(upgradeButton);
            buttonPanel.Children.Add(quickRemoveButton);
            stackPanel.Children.Add(buttonPanel);
            popupBorder.Child = stackPanel;
            popupGrid.Children.Add(popupBorder);
            // The grid, not the border, is the window content, so the scale transform set on the
            // grid below scales the margin and the border together.
            popupWindow.Content = popupGrid;
            // Starts at 90% on both axes. The origin (0.5, 0.5) is relative to the grid's own
            // size, so the grow-in expands from the middle rather than from the top-left corner.
            var scaleTransform = new ScaleTransform(0.9, 0.9);
            popupGrid.RenderTransform = scaleTransform;
            popupGrid.RenderTransformOrigin = new Point(0.5, 0.5);
            // Both animations last 200 ms and start together, so the popup goes from transparent
            // at 90% size to opaque at full size in one motion. A single DoubleAnimation instance
            // drives both ScaleX and ScaleY, keeping them equal throughout.
            popupWindow.Loaded += (s, e) =>
            {
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                var scaleAnimation = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));
                popupWindow.BeginAnimation(Window.OpacityProperty, fadeIn);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
            };
            // Blocks here, with the owner window disabled, until the popup is closed, for instance
            // by the Close call in a fade-out handler.
            popupWindow.ShowDialog();
        }
        catch (Exception)
        {
            // Silently handle errors
        }
    }

    // Helper method to show a license popup for Stem Splitting
    private void ShowDemucsLicensePopup()
    {
        // Built the same way as the background-removal popup, but with a single message line and
        // only the Close and Upgrade buttons.
        try
        {
            var parentWindow = Window.GetWindow(this);
            var popupWindow = new Window
            {
                Owner = parentWindow,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Opacity = 0,
                Topmost = false
            };
            var popupGrid = new Grid();
            popupGrid.Margin = new Thickness(20);
            var popupBorder = new AnimatedPopupBorder
            {
                CornerRadius = new CornerRadius(20),
                BorderThickness = new Thickness(1),
                Background = (System.Windows.Media.Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                Padding = new Thickness(15)
            };
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(10)
            };
            // With no second text line here, this message carries the 10-unit bottom margin that
            // separates it from the button row.
            var messageText = new System.Windows.Controls.TextBlock
            {
                Text = T("{0} is only available with a Basic or Pro license.", T("Stem Splitting")),
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                FontSize = 16,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            stackPanel.Children.Add(messageText);
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            var closeButton = new System.Windows.Controls.Button
            {
                Content = T("Close"),
                Style = (System.Windows.Style)Application.Current.FindResource("ModernButtonStyle"),
                Width = 80,
                Height = 30,
                Margin = new Thickness(5)
            };
            // Same 150 ms fade-out as the other popups, with Close deferred to the animation's
            // Completed event.
            closeButton.Click += (s, e) =>
            {
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                fadeOut.Completed += (s1, e1) => popupWindow.Close();
                popupWindow.BeginAnimation(Window.OpacityProperty, fadeOut);
            };
            var upgradeButton = new System.Windows.Controls.Button
            {
                Content = T("Upgrade"),
                Style = (System.Windows.Style)Application.Current.FindResource("ModernButtonStyle"),
                Width = 80,
                Height = 30,
                Margin = new Thickness(5)
            };
            upgradeButton.Click += (s, e) =>
            {
                CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://store.example");
            };
            buttonPanel.Children.Add(closeButton);
            buttonPanel.Children.Add(upgradeButton);
            stackPanel.Children.Add(buttonPanel);
            popupBorder.Child = stackPanel;
            popupGrid.Children.Add(popupBorder);
            popupWindow.Content = popupGrid;
            var scaleTransform = new ScaleTransform(0.9, 0.9);
            popupGrid.RenderTransform = scaleTransform;
            popupGrid.RenderTransformOrigin = new Point(0.5, 0.5);
            // Same 200 ms fade and grow-in as the first popup, which begins only once the window
            // has loaded.
            popupWindow.Loaded += (s, e) =>
            {
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                var scaleAnimation = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));
                popupWindow.BeginAnimation(Window.OpacityProperty, fadeIn);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
            };
            popupWindow.ShowDialog();
        }
        catch (Exception)
        {
            // Silently handle errors
        }
    }

    // Helper method to show a license popup for Upscale (Quality)
    private void ShowUpscalerQualityLicensePopup()
    {
        // Same structure as the stem-splitting popup; only the feature name passed into the
        // message differs.
        try
        {
            var parentWindow = Window.GetWindow(this);
            var popupWindow = new Window
            {
                Owner = parentWindow,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Opacity = 0,
                Topmost = false
            };
            var popupGrid = new Grid();
            popupGrid.Margin = new Thickness(20);
            var popupBorder = new AnimatedPopupBorder
            {
                CornerRadius = new CornerRadius(20),
                BorderThickness = new Thickness(1),
                Background = (System.Windows.Media.Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                Padding = new Thickness(15)
            };
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(10)
            };
            var messageText = new System.Windows.Controls.TextBlock
            {
                Text = T("{0} is only available with a Basic or Pro license.", T("Upscale (Quality)")),
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                FontSize = 16,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            stackPanel.Children.Add(messageText);
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            var closeButton = new System.Windows.Controls.Button
            {
                Content = T("Close"),
                Style = (System.Windows.Style)Application.Current.FindResource("ModernButtonStyle"),
                Width = 80,
                Height = 30,
                Margin = new Thickness(5)
            };
            closeButton.Click += (s, e) =>
            {
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                fadeOut.Completed += (s1, e1) => popupWindow.Close();
                popupWindow.BeginAnimation(Window.OpacityProperty, fadeOut);
            };
            var upgradeButton = new System.Windows.Controls.Button
            {
                Content = T("Upgrade"),
                Style = (System.Windows.Style)Application.Current.FindResource("ModernButtonStyle"),
                Width = 80,
                Height = 30,
                Margin = new Thickness(5)
            };
            // As in the other popups, the upgrade handler defers all closing to the helper it
            // calls.
            upgradeButton.Click += (s, e) =>
            {
                CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://store.example");
            };
            buttonPanel.Children.Add(closeButton);
            buttonPanel.Children.Add(upgradeButton);
            stackPanel.Children.Add(buttonPanel);
            popupBorder.Child = stackPanel;
            popupGrid.Children.Add(popupBorder);
            popupWindow.Content = popupGrid;
            var scaleTransform = new ScaleTransform(0.9, 0.9);
            popupGrid.RenderTransform = scaleTransform;
            popupGrid.RenderTransformOrigin = new Point(0.5, 0.5);
            popupWindow.Loaded += (s, e) =>
            {
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                var scaleAnimation = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));
                popupWindow.BeginAnimation(Window.OpacityProperty, fadeIn);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
            };
            // The caller resumes only after the popup window has closed.
            popupWindow.ShowDialog();
        }
        catch (Exception)
        {
            // Silently handle errors
        }
    }

        /// <summary>
        /// Scrolls single-line text that is too wide for its container back and forth forever by
        /// animating transform.X. The text only moves if the caller has attached transform to it,
        /// and containerWidth must be the visible width the text is compared against.
        /// </summary>
        private void StartScrollingAnimation(System.Windows.Controls.TextBlock textBlock, System.Windows.Media.TranslateTransform transform, double containerWidth)
        {
            // A null text block or transform ends the call before any settings are read.
            if (textBlock == null || transform == null) return;
            // Settings are loaded on every call. A null result counts as motion allowed, and with
            // ReduceMotion on the method returns before measuring or animating.
            if (Selmelia.Utilities.UserSettings.LoadSettings()?.ReduceMotion == true) return;
        
            // Calculate text width
            textBlock.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            // After measuring against infinite space, DesiredSize holds the text's natural
            // unwrapped width, regardless of the width it is currently laid out at.
            double textWidth = textBlock.DesiredSize.Width;
        
            // When no scrolling is needed, the method returns without touching transform, so any
            // animation already on it keeps running.
            if (textWidth <= containerWidth) return; // No need to scroll if text fits
            
            // The extra 20 units move the last character clear of the right edge. For example,
            // text 300 wide in a 200-wide container gives 300 - 200 + 20 = 120.
            double scrollDistance = textWidth - containerWidth + 20; // Add small padding
        
            var animation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
            // The 9-second cycle repeats until another animation replaces this one on the same
            // property.
            animation.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
        
            // Add keyframes for nice scrolling effect
            animation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0))));
            // With the 120 example, the text holds at 0 until 1.5 s so its start can be read
            // before any movement.
            animation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.5))));
            // Slides to -120 over the 3 seconds from 1.5 s to 4.5 s, which is 40 units per second;
            // longer overflow scrolls faster, since the duration is fixed.
            animation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(-scrollDistance, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.5))));
            // Holds at the far end until 6 s so the tail of the text stays readable.
            animation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(-scrollDistance, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(6))));
            // Slides back to 0 by 9 s. This matches the first keyframe's value, so each repetition
            // starts where the previous one ended, with no jump.
            animation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(9))));
        
            // BeginAnimation replaces any animation already running on XProperty by default, so
            // calling this again for the same transform restarts the cycle instead of stacking a
            // second one.
            transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, animation);
        }
    }
}
