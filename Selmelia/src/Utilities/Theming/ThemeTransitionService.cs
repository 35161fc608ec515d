/*
 * Hides a theme switch behind a short animation. The owner window is rendered to a bitmap, and
 * that bitmap is shown in a borderless overlay window placed over the owner. The new theme is then
 * applied underneath, and the overlay's image fades out before the overlay closes itself. If the
 * transition cannot run, the theme is still applied once without the effect: this covers no owner,
 * reduced motion, a window too small to capture, and a failed capture or animation. The fade
 * length comes from the settings' animation speed, which scales a 360 ms base.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;

namespace Selmelia.Utilities.Theming;

public static class ThemeTransitionService
{
    public static void Apply(Window owner, Action applyTheme, SettingsData settings)
    {
        if (applyTheme == null)
        {
            return;
        }

        settings ??= new SettingsData();
        // A zero-sized or not yet laid-out owner gives nothing worth capturing, so the theme is
        // applied directly.
        if (owner == null || settings.ReduceMotion || owner.ActualWidth <= 1 || owner.ActualHeight <= 1)
        {
            applyTheme();
            return;
        }

        BitmapSource snapshot = null;
        // A failed capture leaves snapshot null, which the next check turns into a plain theme
        // change with no animation.
        try
        {
            snapshot = Capture(owner);
        }
        catch (Exception)
        {
        }

        if (snapshot == null)
        {
            applyTheme();
            return;
        }

        Image image = new Image
        {
            Source = snapshot,
            Stretch = Stretch.Fill,
            SnapsToDevicePixels = true
        };

        Point origin = OverlayOrigin(owner);
        // The overlay copies the owner's position, size and topmost flag. It is owned by the owner
        // window, does not take activation and is not hit-test visible.
        var overlay = new Window
        {
            Owner = owner,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            Topmost = owner.Topmost,
            ShowActivated = false,
            Left = origin.X,
            Top = origin.Y,
            Width = owner.ActualWidth,
            Height = owner.ActualHeight,
            Content = image,
            IsHitTestVisible = false
        };

        var themeApplied = false;
        // The overlay must be visible before applyTheme runs, so the old look already covers the
        // owner when it changes. themeApplied records whether the theme went through, so the catch
        // block applies it only if it has not run yet.
        try
        {
            overlay.Show();
            applyTheme();
            themeApplied = true;
            AnimateCrossfade(overlay, image, settings);
        }
        catch (Exception)
        {
            try
            {
                overlay.Close();
            }
            catch
            {
            }

            if (!themeApplied)
            {
                applyTheme();
            }
        }
    }

    private static Point OverlayOrigin(Window owner)
    {
        if (owner.WindowState != WindowState.Maximized)
        {
            return new Point(owner.Left, owner.Top);
        }

        // A maximized window's Left and Top hold its restored position. So the client origin is
        // taken from PointToScreen, which reports device pixels, and converted back to
        // device-independent units for the overlay's Left and Top.
        Point screen = owner.PointToScreen(new Point(0, 0));
        PresentationSource source = PresentationSource.FromVisual(owner);
        return source?.CompositionTarget != null
            ? source.CompositionTarget.TransformFromDevice.Transform(screen)
            : screen;
    }

    private static BitmapSource Capture(Window window)
    {
        // The size is rounded up to whole pixels and is at least 1 by 1. Rendering at 96 DPI,
        // together with Stretch.Fill on the image, makes the bitmap fill the overlay's
        // device-independent size.
        int width = Math.Max(1, (int)Math.Ceiling(window.ActualWidth));
        int height = Math.Max(1, (int)Math.Ceiling(window.ActualHeight));
        RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        bitmap.Freeze();
        return bitmap;
    }

    private static void AnimateDirectionalWipe(Window overlay, Image image, SettingsData settings)
    {
        double width = Math.Max(1, overlay.Width);
        double height = Math.Max(1, overlay.Height);
        RectangleGeometry geometry = new RectangleGeometry(new Rect(0, 0, width, height));
        image.Clip = geometry;

        Duration duration = TransitionDuration(settings);
        // The clip rectangle's left edge slides from 0 to the full width while its width shrinks
        // to 0. This hides the old snapshot from left to right before the overlay closes.
        RectAnimation wipeAnimation = new RectAnimation
        {
            From = new Rect(0, 0, width, height),
            To = new Rect(width, 0, 0, height),
            Duration = duration,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        wipeAnimation.Completed += (_, _) => CloseOverlay(overlay);
        geometry.BeginAnimation(RectangleGeometry.RectProperty, wipeAnimation);
    }

    private static void AnimateCrossfade(Window overlay, Image image, SettingsData settings)
    {
        DoubleAnimation fadeAnimation = new DoubleAnimation
        {
            From = 1,
            To = 0,
            Duration = TransitionDuration(settings),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        fadeAnimation.Completed += (_, _) => CloseOverlay(overlay);
        image.BeginAnimation(UIElement.OpacityProperty, fadeAnimation);
    }

    private static Duration TransitionDuration(SettingsData settings)
    {
        // Speeds outside the open range 0 to 10 fall back to 1.0. For example, 0.5 gives 180 ms,
        // while 0 or 12 gives 360 ms.
        double speed = settings.AnimationSpeed > 0 && settings.AnimationSpeed < 10
            ? settings.AnimationSpeed
            : 1.0;
        return new Duration(TimeSpan.FromMilliseconds(360 * speed));
    }

    private static void CloseOverlay(Window overlay)
    {
        try
        {
            overlay.Close();
        }
        catch
        {
        }
    }
}
