/*
 * Carries a HashOptions instance from a view to event handlers through one read-only property.
 */
using System.Windows.Controls;
using Selmelia.Modules;

namespace Selmelia.Views
{
    public sealed class HashOptionsEventArgs : EventArgs
    {
        public HashOptionsEventArgs(HashOptions options)
        {
            Options = options;
        }

        public HashOptions Options { get; }
    }
}
