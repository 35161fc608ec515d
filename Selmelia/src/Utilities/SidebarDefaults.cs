/*
 * Builds the default sidebar layout: eleven category entries, each enabled, with Order values 0
 * through 10 following the listed sequence.
 */
using System.Collections.Generic;

namespace Selmelia.Utilities;

/// <summary>
/// Holds only the factory for the default sidebar item list.
/// </summary>
public static class SidebarDefaults
{
    /// <summary>
    /// Builds a new list on every call, so a caller can change it without altering later defaults.
    /// Each Order equals its list index, so sorting by Order keeps this sequence.
    /// </summary>
    public static List<SidebarItemConfig> Create() => new()
    {
        new SidebarItemConfig { Id = SidebarCategories.Image.Id, Enabled = true, Order = 0 },
        new SidebarItemConfig { Id = SidebarCategories.Video.Id, Enabled = true, Order = 1 },
        new SidebarItemConfig { Id = SidebarCategories.Audio.Id, Enabled = true, Order = 2 },
        new SidebarItemConfig { Id = SidebarCategories.Document.Id, Enabled = true, Order = 3 },
        new SidebarItemConfig { Id = SidebarCategories.EBook.Id, Enabled = true, Order = 4 },
        new SidebarItemConfig { Id = SidebarCategories.Tools.Id, Enabled = true, Order = 5 },
        new SidebarItemConfig { Id = SidebarCategories.Settings.Id, Enabled = true, Order = 6 },
        new SidebarItemConfig { Id = SidebarCategories.Model.Id, Enabled = true, Order = 7 },
        new SidebarItemConfig { Id = SidebarCategories.Subtitle.Id, Enabled = true, Order = 8 },
        new SidebarItemConfig { Id = SidebarCategories.Font.Id, Enabled = true, Order = 9 },
        new SidebarItemConfig { Id = SidebarCategories.Archive.Id, Enabled = true, Order = 10 },
    };
}
