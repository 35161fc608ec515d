using System;
using System.Net.Http;

namespace Selmelia.Utilities;

/// <summary>
/// Event args for module state changes.
/// </summary>
public class ModuleStateChangedEventArgs : EventArgs
{
    public ModuleManager.ModuleType Module { get; set; }
    public ModuleDownloadState State { get; set; }
}
