/*
 * Border subclass that enables the animated popup background on construction.
 */
using System.Windows.Controls;

namespace Selmelia.Utilities;

public sealed class AnimatedPopupBorder : Border
{
    public AnimatedPopupBorder()
    {
        AnimatedPopupBackground.SetIsEnabled(this, true);
    }
}
