/*
 * Carries a SubtitleConversionOptions instance as the payload of an event.
 */
using Selmelia.Modules;

namespace Selmelia.Views
{
    public class SubtitleConversionOptionsEventArgs : System.EventArgs
    {
        public SubtitleConversionOptions Options { get; }

        public SubtitleConversionOptionsEventArgs(SubtitleConversionOptions options)
        {
            Options = options;
        }
    }
}
