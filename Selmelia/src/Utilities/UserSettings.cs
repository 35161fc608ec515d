/*
 * Loads and saves a JSON settings object and repairs it on every load. LoadSettings first reads
 * settings.json in a Selmelia folder under local application data. If that file is absent, it
 * reads user.config from the current directory and, when that parses, rewrites it to the new
 * location through SaveSettings. Every returned object passes through PrepareSettings, which
 * rebuilds or reorders the sidebar list, maps retired tab names, forces the values of removed
 * options and runs numbered migration steps. Any exception while loading yields a prepared default
 * object, and saving ignores all failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Selmelia.Utilities;

/// <summary>
/// Manages user settings storage
/// </summary>
public static class UserSettings
{
    /// <summary>
    /// Relative path, so File.Exists and ReadAllText resolve it against the process's current
    /// directory.
    /// </summary>
    private static readonly string settingsFile = "user.config";

    /// <summary>
    /// Exact id sequence that IsLegacySidebarLayout compares, position by position, against the
    /// saved items after sorting them by Order.
    /// </summary>
    private static readonly string[] LegacySidebarOrder =
    [
        SidebarCategories.Image.Id,
        SidebarCategories.Video.Id,
        SidebarCategories.Audio.Id,
        SidebarCategories.Document.Id,
        SidebarCategories.Subtitle.Id,
        SidebarCategories.Model.Id,
        SidebarCategories.Font.Id,
        SidebarCategories.EBook.Id,
        SidebarCategories.Archive.Id,
        SidebarCategories.Settings.Id
    ];

    /// <summary>
    /// Loads settings from the file
    /// </summary>
    public static SettingsData LoadSettings()
    {
        try
        {
            string settingsPath = Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selmelia"),
                "settings.json");

            // A settings.json holding JSON null deserializes to null, which PrepareSettings turns
            // into a default object.
            if (File.Exists(settingsPath))
            {
                var settings = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(settingsPath));
                return PrepareSettings(settings);
            }

            // After a successful SaveSettings, settings.json exists, so later loads take the first
            // branch and no longer read user.config, which is left in place.
            if (File.Exists(settingsFile))
            {
                var settings = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(settingsFile));
                if (settings != null)
                {
                    settings = PrepareSettings(settings);
                    SaveSettings(settings);
                    return settings;
                }

                return PrepareSettings(null);
            }
        }
        catch (Exception)
        {
            // Fall back to defaults
        }

        // Reached when neither file exists or when reading or parsing throws, for example on
        // malformed JSON.
        return PrepareSettings(new SettingsData());
    }

    /// <summary>
    /// Checks run in order: an empty list, the exact legacy layout, or an unmodified list with
    /// Settings at the top all get fresh defaults. Any other unmodified list gets the default order
    /// with its saved Enabled flags. A user-modified list keeps its own order, but unknown ids are
    /// dropped, duplicates are removed, missing known ids are inserted and Order is renumbered.
    /// </summary>
    private static void EnsureSidebarItems(SettingsData settings)
    {
        if (settings.SidebarItems == null || settings.SidebarItems.Count == 0)
        {
            settings.SidebarItems = SidebarDefaults.Create();
            return;
        }

        if (IsLegacySidebarLayout(settings.SidebarItems))
        {
            settings.SidebarItems = SidebarDefaults.Create();
            return;
        }

        if (!settings.SidebarUserModified && IsSettingsStuckAtTop(settings.SidebarItems))
        {
            settings.SidebarItems = SidebarDefaults.Create();
            return;
        }

        if (!settings.SidebarUserModified)
        {
            settings.SidebarItems = CreateSidebarDefaultOrderPreservingEnabled(settings.SidebarItems);
            return;
        }

        var defaults = SidebarDefaults.Create();
        var knownOrder = new List<string>();
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in defaults)
        {
            knownOrder.Add(item.Id);
            known.Add(item.Id);
        }

        // Ids absent from the defaults are removed, matched case-insensitively.
        settings.SidebarItems.RemoveAll(it => !known.Contains(it.Id));

        // Sorting before deduplication means the kept copy of a duplicated id is the one with the
        // lowest Order. List.Sort is unstable, so entries with equal Order may come out in either
        // order.
        settings.SidebarItems.Sort((a, b) => a.Order.CompareTo(b.Order));

        var deduped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dedupedItems = new List<SidebarItemConfig>();

        foreach (var item in settings.SidebarItems)
        {
            if (deduped.Contains(item.Id))
            {
                continue;
            }

            // The Settings entry is forced enabled even when the saved value is false.
            if (string.Equals(item.Id, SidebarCategories.Settings.Id, StringComparison.OrdinalIgnoreCase))
            {
                item.Enabled = true;
            }

            deduped.Add(item.Id);
            dedupedItems.Add(item);
        }

        settings.SidebarItems = dedupedItems;

        // Default ids are walked in default order, so each insert can position itself relative to
        // items added earlier in this loop. The Order of 0 is a placeholder that the renumbering
        // below overwrites.
        foreach (var id in knownOrder)
        {
            if (deduped.Contains(id))
            {
                continue;
            }

            var preferredItem = defaults.Find(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
            bool preferredEnabled = preferredItem?.Enabled ?? true;
            var item = new SidebarItemConfig
            {
                Id = id,
                Enabled = preferredEnabled,
                Order = 0
            };

            // Inserting shifts later items. Renumbering therefore happens only after every missing
            // item has been placed.
            int insertIndex = GetMissingSidebarItemInsertIndex(settings.SidebarItems, id, defaults);
            settings.SidebarItems.Insert(insertIndex, item);
            deduped.Add(id);
        }

        // Order becomes a contiguous 0..n-1 matching list position.
        for (int i = 0; i < settings.SidebarItems.Count; i++)
        {
            settings.SidebarItems[i].Order = i;
        }
    }

    /// <summary>
    /// The result follows the default order and takes Enabled from a saved entry with the same id
    /// when one exists, otherwise from the default. Saved ids missing from the defaults are
    /// dropped. For example, a saved disabled Video entry at position 5 comes back at Video's
    /// default position, still disabled.
    /// </summary>
    private static List<SidebarItemConfig> CreateSidebarDefaultOrderPreservingEnabled(
        List<SidebarItemConfig> existing)
    {
        var prepared = new List<SidebarItemConfig>();

        foreach (var defaultItem in SidebarDefaults.Create())
        {
            var saved = FindSidebarItem(existing, defaultItem.Id);
            bool enabled = saved?.Enabled ?? defaultItem.Enabled;

            if (string.Equals(defaultItem.Id, SidebarCategories.Settings.Id, StringComparison.OrdinalIgnoreCase))
            {
                enabled = true;
            }

            prepared.Add(new SidebarItemConfig
            {
                Id = defaultItem.Id,
                Enabled = enabled,
                Order = prepared.Count
            });
        }

        return prepared;
    }

    /// <summary>
    /// Linear, case-insensitive search that returns the first match or null.
    /// </summary>
    private static SidebarItemConfig? FindSidebarItem(List<SidebarItemConfig>? items, string id)
    {
        if (items == null)
        {
            return null;
        }

        foreach (var item in items)
        {
            if (string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Tools goes at Settings' index, just before Settings. Model goes directly after Settings.
    /// These two rules apply only when Settings is present. Any other id is placed before the first
    /// present item whose default index is higher. For example, with defaults A,B,C and a present
    /// list C,A, missing B (default index 1) sees C at index 2 and is inserted at 0, giving B,C,A.
    /// </summary>
    private static int GetMissingSidebarItemInsertIndex(
        List<SidebarItemConfig> orderedItems,
        string id,
        List<SidebarItemConfig> defaults)
    {
        if (string.Equals(id, SidebarCategories.Tools.Id, StringComparison.OrdinalIgnoreCase))
        {
            int settingsIndex = IndexOfSidebarItem(orderedItems, SidebarCategories.Settings.Id);
            if (settingsIndex >= 0)
            {
                return settingsIndex;
            }
        }

        if (string.Equals(id, SidebarCategories.Model.Id, StringComparison.OrdinalIgnoreCase))
        {
            int settingsIndex = IndexOfSidebarItem(orderedItems, SidebarCategories.Settings.Id);
            if (settingsIndex >= 0)
            {
                return settingsIndex + 1;
            }
        }

        // An id not found in the defaults is appended at the end.
        int defaultIndex = IndexOfSidebarItem(defaults, id);
        if (defaultIndex < 0)
        {
            return orderedItems.Count;
        }

        for (int i = 0; i < orderedItems.Count; i++)
        {
            if (IndexOfSidebarItem(defaults, orderedItems[i].Id) > defaultIndex)
            {
                return i;
            }
        }

        return orderedItems.Count;
    }

    private static int IndexOfSidebarItem(List<SidebarItemConfig>? items, string id)
    {
        if (items == null)
        {
            return -1;
        }

        for (int i = 0; i < items.Count; i++)
        {
            if (string.Equals(items[i].Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns true only when there are exactly as many items as LegacySidebarOrder and the ids
    /// match it after sorting by Order. EBook and Archive must also be disabled and every other
    /// item enabled. The enabled check compares ids exactly, unlike the case-insensitive order
    /// check.
    /// </summary>
    private static bool IsLegacySidebarLayout(List<SidebarItemConfig>? items)
    {
        if (items == null)
        {
            return false;
        }

        // The sort runs on a copy so the caller's list keeps its order.
        var ordered = new List<SidebarItemConfig>(items);
        ordered.Sort((a, b) => a.Order.CompareTo(b.Order));
        if (ordered.Count != LegacySidebarOrder.Length)
        {
            return false;
        }

        for (int i = 0; i < LegacySidebarOrder.Length; i++)
        {
            if (!string.Equals(ordered[i].Id, LegacySidebarOrder[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        foreach (var item in ordered)
        {
            if (item.Id == SidebarCategories.EBook.Id || item.Id == SidebarCategories.Archive.Id)
            {
                if (item.Enabled)
                {
                    return false;
                }
            }
            else if (!item.Enabled)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns true when the Settings entry shares the lowest Order value, ties included. For
    /// example, Settings 0 and Image 0 returns true.
    /// </summary>
    private static bool IsSettingsStuckAtTop(List<SidebarItemConfig>? items)
    {
        if (items == null || items.Count == 0)
        {
            return false;
        }

        var settings = items.Find(i => string.Equals(i.Id, SidebarCategories.Settings.Id, StringComparison.OrdinalIgnoreCase));
        if (settings == null)
        {
            return false;
        }

        int minOrder = int.MaxValue;
        foreach (var item in items)
        {
            if (item.Order < minOrder)
            {
                minOrder = item.Order;
            }
        }

        return settings.Order == minOrder;
    }

    /// <summary>
    /// A null input becomes a new default object. The sidebar repair runs first, followed by tab
    /// mapping, forced option values and migrations.
    /// </summary>
    private static SettingsData PrepareSettings(SettingsData? settings)
    {
        settings ??= new SettingsData();
        EnsureSidebarItems(settings);
        NormalizeToolTabSettings(settings);
        ApplyRemovedOptionDefaults(settings);
        MigrateSettings(settings);
        return settings;
    }

    private static void NormalizeToolTabSettings(SettingsData? settings)
    {
        if (settings == null)
        {
            return;
        }

        // Both retired tab names, compared case-insensitively, now open the Tools tab.
        if (string.Equals(settings.LastActiveTab, "MeasurementConversion", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(settings.LastActiveTab, "CodeCreation", StringComparison.OrdinalIgnoreCase))
        {
            settings.LastActiveTab = SidebarCategories.Tools.Tag;
        }
    }

    /// <summary>
    /// Each step is gated by ModuleMigrationVersion and raises it, so a version of 0 runs all four
    /// steps in order while 2 runs only steps 3 and 4. Each step resets one specific old value and
    /// leaves other choices alone. The new version is kept only if the object is later saved.
    /// </summary>
    private static void MigrateSettings(SettingsData? settings)
    {
        if (settings == null)
        {
            return;
        }

        if (settings.ModuleMigrationVersion < 1)
        {
            if (string.Equals(settings.VideoPixelFormat, "yuv420p", StringComparison.OrdinalIgnoreCase))
            {
                settings.VideoPixelFormat = "";
            }

            settings.ModuleMigrationVersion = 1;
        }

        if (settings.ModuleMigrationVersion < 2)
        {
            if (string.Equals(settings.VideoCodec, "H.264", StringComparison.OrdinalIgnoreCase))
            {
                settings.VideoCodec = "Automatic";
            }

            if (string.Equals(settings.AudioCodec, "AAC", StringComparison.OrdinalIgnoreCase))
            {
                settings.AudioCodec = "Automatic";
            }

            settings.ModuleMigrationVersion = 2;
        }

        if (settings.ModuleMigrationVersion < 3)
        {
            if (string.Equals(settings.VideoNvencPreset, "p5", StringComparison.OrdinalIgnoreCase))
            {
                settings.VideoNvencPreset = "";
            }

            if (string.Equals(settings.VideoNvencTune, "hq", StringComparison.OrdinalIgnoreCase))
            {
                settings.VideoNvencTune = "";
            }

            settings.ModuleMigrationVersion = 3;
        }

        if (settings.ModuleMigrationVersion < 4)
        {
            // A blank mode or DirectionalWipe becomes Crossfade.
            if (string.IsNullOrWhiteSpace(settings.ThemeTransitionMode) ||
                string.Equals(settings.ThemeTransitionMode, "DirectionalWipe", StringComparison.OrdinalIgnoreCase))
            {
                settings.ThemeTransitionMode = "Crossfade";
            }

            settings.ModuleMigrationVersion = 4;
        }
    }

    /// <summary>
    /// AnimationSpeed and the fps limit are overwritten on every load whatever was stored. Null
    /// message ids become empty strings.
    /// </summary>
    private static void ApplyRemovedOptionDefaults(SettingsData? settings)
    {
        if (settings == null)
        {
            return;
        }

        settings.AnimationSpeed = 1.0;
        settings.AnimatedThemeFpsLimit = "Automatic";
        settings.LastShownUpdateVersion ??= string.Empty;
        settings.LastShownImportantMessageId ??= string.Empty;
    }

    /// <summary>
    /// Saves settings to the file
    /// </summary>
    public static void SaveSettings(SettingsData settings)
    {
        // Exceptions are swallowed, so callers get no sign that nothing was written.
        try
        {
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selmelia");

            if (!Directory.Exists(appDataPath))
            {
                // The folder must exist before WriteAllText, which does not create directories.
                Directory.CreateDirectory(appDataPath);
            }

            // Replaces the whole file with the object serialized using default JsonSerializer
            // options.
            File.WriteAllText(Path.Combine(appDataPath, "settings.json"), JsonSerializer.Serialize(settings));
        }
        catch (Exception)
        {
            // Ignore errors in settings saving
        }
    }
}
