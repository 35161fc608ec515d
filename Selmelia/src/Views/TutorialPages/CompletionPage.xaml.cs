/*
 * Hosts the tutorial's final page, which only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace Selmelia.Views.TutorialPages
{
    public partial class CompletionPage : UserControl
    {
        public CompletionPage()
        {
            InitializeComponent();
        }
    }
}
