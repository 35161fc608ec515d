/*
 * Wraps audio conversion options as event data; the constructor stores them without checking for
 * null.
 */
using System;

namespace Selmelia.Views
{
    public class AudioConversionOptionsEventArgs : EventArgs
    {
        public AudioConversionOptions Options { get; }

        public AudioConversionOptionsEventArgs(AudioConversionOptions options)
        {
            Options = options;
        }
    }
}
