/*
 * Hosts a tool control, with an optional options panel and reset button, in a window that fades
 * and scales in when loaded and out when closed. Every close request, whether from the close
 * button or elsewhere, first reaches OnClosing, which cancels it and starts BeginCloseAnimation.
 * When the fade finishes, _allowClose is set and Close runs again, this time going through. The
 * header band can drag the window, except where the press lands on a control.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Selmelia.Views;

public partial class ToolHostWindow : Window
{
    private readonly Action? _resetAction;
    private bool _isClosingWithAnimation;
    /// <summary>
    /// Only the fade-out completion sets this, so OnClosing lets a close through only after the
    /// animation has run.
    /// </summary>
    private bool _allowClose;

    public ToolHostWindow(string title, UserControl toolControl, UserControl? optionsControl = null, Action? resetAction = null)
    {
        InitializeComponent();
        Title = title;
        txtTitle.Text = title;
        ToolContent.Content = toolControl;

        _resetAction = resetAction;

        // Without options, both the spacer and options columns shrink to zero width so the tool
        // fills the window.
        if (optionsControl == null)
        {
            ContentSpacerColumn.Width = new GridLength(0);
            OptionsColumn.Width = new GridLength(0);
            OptionsContent.Visibility = Visibility.Collapsed;
        }
        else
        {
            OptionsContent.Content = optionsControl;
        }

        btnReset.Visibility = _resetAction != null ? Visibility.Visible : Visibility.Collapsed;

        // Starts transparent so nothing shows before the open animation runs.
        Opacity = 0;
        Loaded += (_, _) => BeginOpenAnimation();
    }

    private void BeginOpenAnimation()
    {
        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        var popIn = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        BeginAnimation(OpacityProperty, fadeIn);
        PopupScale.BeginAnimation(ScaleTransform.ScaleXProperty, popIn);
        // The clone gives the Y axis its own animation instance.
        PopupScale.BeginAnimation(ScaleTransform.ScaleYProperty, popIn.Clone());
    }

    private void BeginCloseAnimation()
    {
        // Repeated close requests during the animation are ignored.
        if (_isClosingWithAnimation)
        {
            return;
        }

        _isClosingWithAnimation = true;

        // The snapshot is taken before the running animations are removed, because clearing them
        // returns the properties to their base values. Writing the snapshot back lets the close
        // start from where the window visibly is: closing at opacity 0.4 during the open animation
        // fades from 0.4 instead of jumping.
        var currentOpacity = Opacity;
        var currentScaleX = PopupScale.ScaleX;
        var currentScaleY = PopupScale.ScaleY;

        BeginAnimation(OpacityProperty, null);
        PopupScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        PopupScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

        Opacity = currentOpacity;
        PopupScale.ScaleX = currentScaleX;
        PopupScale.ScaleY = currentScaleY;

        var fadeOut = new DoubleAnimation(currentOpacity, 0, TimeSpan.FromMilliseconds(170))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };

        var popOut = new DoubleAnimation(currentScaleX, 0.9, TimeSpan.FromMilliseconds(170))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };

        var popOutY = new DoubleAnimation(currentScaleY, 0.9, TimeSpan.FromMilliseconds(170))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };

        // The opacity animation alone triggers the close; the scale animations run for the same
        // 170 ms.
        fadeOut.Completed += (_, _) =>
        {
            _allowClose = true;
            Close();
        };

        BeginAnimation(OpacityProperty, fadeOut);
        PopupScale.BeginAnimation(ScaleTransform.ScaleXProperty, popOut);
        PopupScale.BeginAnimation(ScaleTransform.ScaleYProperty, popOutY);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_allowClose)
        {
            base.OnClosing(e);
            return;
        }

        e.Cancel = true;
        BeginCloseAnimation();
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        BeginCloseAnimation();
    }

    private void btnReset_Click(object sender, RoutedEventArgs e)
    {
        _resetAction?.Invoke();
    }

    private void PopupRoot_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
        {
            return;
        }

        // Top 82px is the header band (title + action row).
        var position = e.GetPosition(this);
        if (position.Y > 82)
        {
            return;
        }

        // Presses on buttons, text boxes, lists and similar controls keep their normal behaviour
        // instead of starting a drag.
        if (IsInteractiveElement(e.OriginalSource as DependencyObject))
        {
            return;
        }

        try
        {
            DragMove();
            e.Handled = true;
        }
        catch
        {
            // Ignore unexpected drag failures when mouse button state changes rapidly.
        }
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element, so a press on text inside a Button still
    /// counts as the Button. If the root is reached with no match, it returns false.
    /// </summary>
    private static bool IsInteractiveElement(DependencyObject? source)
    {
        var current = source;
        while (current != null)
        {
            if (current is System.Windows.Controls.Primitives.ButtonBase ||
                current is System.Windows.Controls.Primitives.TextBoxBase ||
                current is System.Windows.Controls.ComboBox ||
                current is System.Windows.Controls.CheckBox ||
                current is System.Windows.Controls.Primitives.Selector ||
                current is System.Windows.Controls.Primitives.ScrollBar ||
                current is System.Windows.Controls.Primitives.Thumb)
            {
                return true;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }
}
