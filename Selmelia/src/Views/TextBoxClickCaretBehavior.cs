using System.Windows.Controls;
using System.Windows.Input;

namespace Selmelia.Views
{
    /// <summary>
    /// Makes the first click on an unfocused TextBox focus it and put the caret where the click
    /// landed, instead of selecting or leaving the caret at the start.
    /// </summary>
    internal static class TextBoxClickCaretBehavior
    {
        public static void HandlePreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox textBox || textBox.IsKeyboardFocusWithin)
                return;

            var point = e.GetPosition(textBox);
            int index = textBox.GetCharacterIndexFromPoint(point, snapToText: true);
            if (index >= 0)
            {
                // A click on the right half of a character puts the caret after it.
                double leading = textBox.GetRectFromCharacterIndex(index).X;
                double trailing = textBox.GetRectFromCharacterIndex(index, trailingEdge: true).X;
                if (point.X > (leading + trailing) / 2)
                    index++;
            }
            textBox.Focus();
            textBox.CaretIndex = index < 0 ? textBox.Text.Length : index;
            e.Handled = true;
        }
    }
}
