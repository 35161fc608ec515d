using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Selmelia.Utilities;

/// <summary>
/// Smooth opening for Expanders: the content grows from zero to its measured height and fades
/// in. The measured height is cached per expander; callers invalidate it when the content changes
/// size. With Reduce Motion on, expanders open at once.
/// </summary>
public static class ExpanderAnimations
{
    private static readonly Duration ExpandDuration = new(TimeSpan.FromMilliseconds(220));

    private static readonly DependencyProperty IsAttachedProperty =
        DependencyProperty.RegisterAttached(
            "IsAttached",
            typeof(bool),
            typeof(ExpanderAnimations),
            new PropertyMetadata(false));

    /// <summary>
    /// The content height measured on the last opening; NaN when not measured yet.
    /// </summary>
    private static readonly DependencyProperty CachedHeightProperty =
        DependencyProperty.RegisterAttached(
            "CachedHeight",
            typeof(double),
            typeof(ExpanderAnimations),
            new PropertyMetadata(double.NaN));

    /// <summary>
    /// Adds the opening animation to one expander; a second call does nothing.
    /// </summary>
    public static void Attach(Expander expander)
    {
        if (expander == null || (bool)expander.GetValue(IsAttachedProperty))
        {
            return;
        }

        expander.SetValue(IsAttachedProperty, true);
        expander.Expanded += OnExpanded;
    }

    /// <summary>
    /// Attaches every Expander inside the element, found through the visual and logical trees.
    /// </summary>
    public static void AttachToDescendants(DependencyObject root)
    {
        ForEachExpander(root, Attach);
    }

    public static void InvalidateCachedHeight(Expander expander)
    {
        expander?.ClearValue(CachedHeightProperty);
    }

    /// <summary>
    /// Content inside the element changed size, so every expander in it measures again.
    /// </summary>
    public static void NotifyContentResized(DependencyObject root)
    {
        ForEachExpander(root, InvalidateCachedHeight);
    }

    private static void OnExpanded(object sender, RoutedEventArgs e)
    {
        // Expanded bubbles from nested expanders; only the expander's own event animates it.
        if (sender is not Expander expander || !ReferenceEquals(e.OriginalSource, expander) ||
            expander.Content is not FrameworkElement content)
        {
            return;
        }

        if (IsReduceMotionOn())
        {
            return;
        }

        double target = (double)expander.GetValue(CachedHeightProperty);
        if (double.IsNaN(target))
        {
            double width = expander.ActualWidth > 0 ? expander.ActualWidth : double.PositiveInfinity;
            content.Measure(new Size(width, double.PositiveInfinity));
            target = content.DesiredSize.Height;
            expander.SetValue(CachedHeightProperty, target);
        }

        if (target <= 0)
        {
            return;
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var grow = new DoubleAnimation(0, target, ExpandDuration) { EasingFunction = ease, FillBehavior = FillBehavior.Stop };
        // When the animation ends the height goes back to Auto, so later content changes lay out
        // normally.
        grow.Completed += (_, _) => content.BeginAnimation(FrameworkElement.HeightProperty, null);
        content.BeginAnimation(FrameworkElement.HeightProperty, grow);
        content.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, ExpandDuration) { EasingFunction = ease });
    }

    private static void ForEachExpander(DependencyObject root, Action<Expander> action)
    {
        if (root == null)
        {
            return;
        }

        if (root is Expander expander)
        {
            action(expander);
        }

        // The logical tree reaches content that is not realized yet (collapsed expanders); the
        // visual tree reaches template parts. Attach and invalidate are safe to repeat.
        foreach (object child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject logicalChild)
            {
                ForEachExpander(logicalChild, action);
            }
        }

        if (root is Visual || root is System.Windows.Media.Media3D.Visual3D)
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var visualChild = VisualTreeHelper.GetChild(root, i);
                if (LogicalTreeHelper.GetParent(visualChild) != root)
                {
                    ForEachExpander(visualChild, action);
                }
            }
        }
    }

    private static bool IsReduceMotionOn()
    {
        try
        {
            return UserSettings.LoadSettings()?.ReduceMotion == true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
