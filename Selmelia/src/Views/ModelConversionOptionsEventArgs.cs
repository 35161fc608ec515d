using System;
using Selmelia.Modules;

namespace Selmelia.Views;

/// <summary>
/// Carries the model conversion options chosen in a view to its listeners.
/// </summary>
public class ModelConversionOptionsEventArgs : EventArgs
{
    public ModelConversionOptionsEventArgs(ModelConversionOptions options)
    {
        Options = options;
    }

    public ModelConversionOptions Options { get; }
}
