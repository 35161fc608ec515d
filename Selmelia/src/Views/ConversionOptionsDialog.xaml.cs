using System;
using Selmelia.Modules;
using System.Windows;
using Microsoft.Win32;

namespace Selmelia.Views;

/// <summary>
/// Event args for conversion options dialog
/// </summary>
public class ConversionOptionsEventArgs : EventArgs
{
    /// <summary>
    /// Handlers receive the same options instance the dialog passed in; no copy is made here.
    /// </summary>
    public Modules.ConversionOptions Options { get; }
    /// <summary>
    /// Null is not rejected, so listeners may see a null Options.
    /// </summary>
    public ConversionOptionsEventArgs(Modules.ConversionOptions options)
    {
        Options = options;
    }
}
