/*
 * Holds no logic; the constructor only loads the control's XAML markup.
 */
using System.Windows.Controls;

namespace Selmelia.Views
{
    public partial class LocalizationAnchors : UserControl
    {
        public LocalizationAnchors()
        {
            InitializeComponent();
        }
    }
}
