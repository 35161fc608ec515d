/*
 * Wraps a VideoConversionOptions instance as event data, keeping the reference passed to the
 * constructor in a get-only property.
 */
using Selmelia.Utilities;
using System;

namespace Selmelia.Views
{
    #region EventArgs
    public class VideoConversionOptionsEventArgs : EventArgs
    {
        public VideoConversionOptions Options { get; }
        public VideoConversionOptionsEventArgs(VideoConversionOptions options)
        {
            Options = options;
        }
    }
    #endregion
}
