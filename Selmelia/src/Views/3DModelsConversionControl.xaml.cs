/*
 * Plain data holder for one 3D model file in a conversion list: its name, path and extension, its
 * size as bytes and as display text, vertex and face counts, and a processed flag.
 */
using System.Windows;
using System.Windows.Controls;
using Selmelia.Utilities;
using System.Windows.Media.Effects;

namespace Selmelia.Views;

public class ModelFileItem
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long OriginalSize { get; set; }
    public string FileSize { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    /// <summary>
    /// Shows "---" until a new size is assigned.
    /// </summary>
    public string NewSize { get; set; } = "---";
    public int Vertices { get; set; }
    public int Faces { get; set; }
    public bool IsProcessed { get; set; }
}
