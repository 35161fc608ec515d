/*
 * Event arguments that carry one ImageConversionOptions value, set at construction and read-only
 * afterward.
 */
using System;

namespace Selmelia.Views;

public class ImageConversionOptionsEventArgs : EventArgs
{
    public ImageConversionOptions Options { get; }

    public ImageConversionOptionsEventArgs(ImageConversionOptions options)
    {
        Options = options;
    }
}
