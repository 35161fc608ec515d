/*
 * Declares an attached Visibility property that any UIElement can carry, read and written through
 * static accessors; elements that never set it report Collapsed.
 */
using System.Windows;

namespace Selmelia.Views
{
    public static class ThemeItemHelper
    {
        /// <summary>
        /// XAML resolves this attached property through the GetProFeatureVisibility and
        /// SetProFeatureVisibility methods, so their names must keep matching.
        /// </summary>
        public static readonly DependencyProperty ProFeatureVisibilityProperty =
            DependencyProperty.RegisterAttached(
                "ProFeatureVisibility",
                typeof(Visibility),
                typeof(ThemeItemHelper),
                new PropertyMetadata(Visibility.Collapsed));

        public static void SetProFeatureVisibility(UIElement element, Visibility value)
        {
            element.SetValue(ProFeatureVisibilityProperty, value);
        }

        public static Visibility GetProFeatureVisibility(UIElement element)
        {
            return (Visibility)element.GetValue(ProFeatureVisibilityProperty);
        }
    }
}
