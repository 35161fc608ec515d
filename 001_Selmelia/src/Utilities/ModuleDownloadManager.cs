using System;
using System.Net.Http;

namespace Selmelia.Utilities;

/// <summary>
/// Download state for a module.
/// </summary>
public class ModuleDownloadState
{
    public ModuleManager.ModuleType Module { get; set; }
    public ModuleDownloadStatus Status { get; set; }
    public double Progress { get; set; }
    public string StatusText { get; set; }
    public string ErrorMessage { get; set; }
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
    public double DownloadSpeed { get; set; }
}

/// <summary>
/// Event args for module state changes.
/// </summary>
public class ModuleStateChangedEventArgs : EventArgs
{
    public ModuleManager.ModuleType Module { get; set; }
    public ModuleDownloadState State { get; set; }
}
