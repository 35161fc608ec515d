/*
 * Wraps archive conversion options as event data, set once in the constructor and read-only
 * afterward.
 */
using System;
using Selmelia.Modules;

namespace Selmelia.Views
{
    public class ArchiveConversionOptionsEventArgs : EventArgs
    {
        public ArchiveConversionOptions Options { get; }

        public ArchiveConversionOptionsEventArgs(ArchiveConversionOptions options)
        {
            Options = options;
        }
    }
}
