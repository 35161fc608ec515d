/*
 * Attaches the expand animation to a FAQ expander when it loads, ignoring senders that are not
 * expanders and swallowing setup errors.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class SupportPopup : UserControl
    {
        private void SupportFaqExpander_Loaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is Expander expander))
            {
                return;
            }

            try
            {
                ExpanderAnimations.Attach(expander);
            }
            catch (Exception)
            {
                // Keep the FAQ expander usable even if animation setup is unavailable.
            }
        }
    }
}
