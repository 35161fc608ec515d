using System;
using System.Windows;
using System.Windows.Controls;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    /// <summary>
    /// The bubble shown for each guided-tour step and for the sidebar scroll hint. MainWindow sets
    /// the text and button captions; SkipButton's Tag ("Skip" or "Previous") decides which event
    /// its click raises.
    /// </summary>
    public partial class GuidedTourPopup : UserControl
    {
        public event EventHandler NextClicked;
        public event EventHandler SkipClicked;
        public event EventHandler PreviousClicked;

        public GuidedTourPopup()
        {
            InitializeComponent();
            NextButton.Content = LocalizationManager.Instance.Translate("Next");
            SkipButton.Content = LocalizationManager.Instance.Translate("Skip");
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            NextClicked?.Invoke(this, EventArgs.Empty);
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.Equals(SkipButton.Tag as string, "Previous", StringComparison.Ordinal))
            {
                PreviousClicked?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                SkipClicked?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
