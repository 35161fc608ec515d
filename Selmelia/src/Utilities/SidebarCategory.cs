/*
 * Describes one sidebar entry with init-only members; the strings default to empty and
 * IconPathData defaults to null.
 */
namespace Selmelia.Utilities
{
    public class SidebarCategory
    {
        public string Id { get; init; } = string.Empty;
        public string Tag { get; init; } = string.Empty;
        public string TitleKey { get; init; } = string.Empty;
        public string IconGlyph { get; init; } = string.Empty;
        public string? IconPathData { get; init; }
    }
}
