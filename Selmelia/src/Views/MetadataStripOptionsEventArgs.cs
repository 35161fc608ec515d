/*
 * Event arguments holding one MetadataStripOptions instance, fixed at construction and exposed
 * read-only.
 */
using System;
using Selmelia.Modules.MetadataProcessing;

namespace Selmelia.Views;

public sealed class MetadataStripOptionsEventArgs : EventArgs
{
    public MetadataStripOptionsEventArgs(MetadataStripOptions options)
    {
        Options = options;
    }

    public MetadataStripOptions Options { get; }
}
