/*
 * Keeps the app's theme catalogue. It combines a fixed set of built-in themes, built once on first
 * use and keyed by id ignoring case, with user themes read from `theme.json` files under a
 * per-user local application data folder. Lookups go through `GetCanonicalThemeId`, so retired ids
 * resolve to a current built-in, and they return clones so the shared catalogue is never changed
 * by callers. `DuplicateTheme` makes an unsaved editable copy. `SaveCustomTheme` and
 * `CopyThemeAsset` then write it and its files under `themes/<id>`, and `LoadCustomThemes` reads
 * them back with the custom flag and free licence forced on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media;

namespace Selmelia.Utilities.Theming
{
    /// <summary>
    /// Every member is static, so all state is the lazily built built-in dictionary plus whatever
    /// sits on disk under `CustomThemesRoot`.
    /// </summary>
    public static class ThemeRegistry
    {
        /// <summary>
        /// The factory runs on the first read of `Value` and its result is reused for the life of
        /// the process. With this constructor, `Lazy&lt;T&gt;` lets only one thread run
        /// `BuildBuiltInThemes` and caches any exception it throws.
        /// </summary>
        private static readonly Lazy<IReadOnlyDictionary<string, ThemeDefinition>> BuiltInThemes =
            new(BuildBuiltInThemes);

        /// <summary>
        /// Recomputed on every read. The result is `&lt;LocalApplicationData&gt;/Selmelia/themes`,
        /// and each custom theme lives in its own subfolder named by its id.
        /// </summary>
        public static string CustomThemesRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Selmelia",
            "themes");

        /// <summary>
        /// Built-in and custom themes are not merged by id, so a custom theme whose id matches a
        /// built-in appears as a second entry after the built-ins. The first `ToList` enumerates
        /// `LoadCustomThemes` once, so the disk is read only once per call.
        /// </summary>
        public static IReadOnlyList<ThemeDefinition> GetAllThemes(bool includeCustomThemes = true)
        {
            // Clones are returned so callers can edit a theme without altering the shared
            // catalogue. Order: built-ins before custom, then Dark, Light, Night, then licence
            // tier from Free to Pro, then display name ignoring case. Custom themes are read from
            // disk only when includeCustomThemes is true.
            return BuiltInThemes.Value.Values.Select(t => t.Clone())
                .Concat(includeCustomThemes ? LoadCustomThemes() : Enumerable.Empty<ThemeDefinition>())
                .ToList()
                .OrderBy(t => t.IsCustom ? 1 : 0)
                .ThenBy(GetThemeListPriority)
                .ThenBy(t => GetThemeLicenseSortLevel(t.RequiredLicense))
                .ThenBy(t => t.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Only Dark, Light and Night get fixed slots (0, 1, 2). Matching uses the canonical id, so
        /// a theme with the retired id "Clouds" also gets 0.
        /// </summary>
        public static int GetThemeListPriority(ThemeDefinition theme)
        {
            if (theme == null)
            {
                // A null theme shares the catch-all 100, so it sorts among ordinary themes rather
                // than failing.
                return 100;
            }

            var id = GetCanonicalThemeId(theme.Id);
            if (string.Equals(id, "Dark", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (string.Equals(id, "Light", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (string.Equals(id, "Night", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            // Every other theme ties at 100, leaving its place to the licence level and then the
            // display name in `GetAllThemes`.
            return 100;
        }

        /// <summary>
        /// Maps a licence name to a sort tier so cheaper themes list first. For example, "Basic"
        /// gives 1, so Sunset lists after the Free themes and before the Pro ones.
        /// </summary>
        public static int GetThemeLicenseSortLevel(string? licenseType)
        {
            // "Pro" and "Enterprise" share the top tier, so themes needing either one interleave
            // by name.
            if (string.Equals(licenseType, "Pro", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(licenseType, "Enterprise", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            if (string.Equals(licenseType, "Basic", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            // Null, "Free" and any unrecognised name all land in tier 0 with the free themes.
            return 0;
        }

        /// <summary>
        /// Searches only built-in themes, so a custom theme id is never found here. On success
        /// `theme` is a clone, so editing it leaves the catalogue untouched.
        /// </summary>
        public static bool TryGetTheme(string? id, out ThemeDefinition theme)
        {
            theme = null!;
            if (string.IsNullOrWhiteSpace(id))
            {
                // A missing or blank id means the default theme, Dark.
                id = "Dark";
            }

            // Retired ids are rewritten before the lookup. For example, "Ocean Sunset" becomes
            // "Ocean Day Cycle" and is found.
            id = GetCanonicalThemeId(id);
            if (BuiltInThemes.Value.TryGetValue(id, out var found))
            {
                theme = found.Clone();
                return true;
            }

            // An unknown id still returns true, with Dark. A caller that needs to tell a real hit
            // from this fallback has to compare `theme.Id` with what it asked for.
            if (BuiltInThemes.Value.TryGetValue("Dark", out var dark))
            {
                theme = dark.Clone();
                return true;
            }

            // Reached only when the catalogue holds no "Dark" entry, and `theme` is then left
            // null.
            return false;
        }

        /// <summary>
        /// Matches ignore case, and any id not listed is returned unchanged, null included. The
        /// built-in "Ocean" theme is a separate id and is not redirected.
        /// </summary>
        public static string GetCanonicalThemeId(string? id)
        {
            if (string.Equals(id, "Ocean Waves", StringComparison.OrdinalIgnoreCase))
            {
                return "Poly Waves";
            }

            if (string.Equals(id, "Ocean Sunset", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "Ocean Dynamic", StringComparison.OrdinalIgnoreCase))
            {
                return "Ocean Day Cycle";
            }

            // Legacy animated-background themes — all mapped to the canonical Dark theme.
            if (string.Equals(id, "Ball Pit", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "Clouds", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "Liquid Glass", StringComparison.OrdinalIgnoreCase))
            {
                return "Dark";
            }

            return id;
        }

        /// <summary>
        /// Builds an editable custom copy of a built-in theme but does not write it. The caller
        /// saves it with `SaveCustomTheme`. Because `TryGetTheme` falls back to Dark, an unknown or
        /// custom id yields a copy of Dark.
        /// </summary>
        public static ThemeDefinition DuplicateTheme(string id)
        {
            TryGetTheme(id, out var source);
            source ??= BuiltInThemes.Value["Dark"].Clone();
            // The new id is checked against built-in ids and existing theme folders. Duplicating
            // "Blue" gives "Blue-1", or "Blue-2" if a `Blue-1` folder already exists, with display
            // name "Blue Custom".
            var copy = source.Clone();
            copy.Id = CreateCustomThemeId(source.DisplayName);
            copy.DisplayName = source.DisplayName + " Custom";
            // Records the resolved source id, so duplicating "Ocean Sunset" stores "Ocean Day
            // Cycle" and duplicating an unknown id stores "Dark".
            copy.BaseThemeId = source.Id;
            copy.IsCustom = true;
            // Custom themes are always free, a rule that `SaveCustomTheme` and `LoadCustomThemes`
            // apply again on write and read.
            copy.RequiredLicense = "Free";
            return copy;
        }

        /// <summary>
        /// Changes the passed theme in place (id, display name, flags, `SourceDirectory`) and
        /// returns the full path of the `theme.json` written. The id is not checked for uniqueness,
        /// so saving with an id whose folder already exists replaces that folder's `theme.json`.
        /// </summary>
        public static string SaveCustomTheme(ThemeDefinition theme)
        {
            if (theme == null)
            {
                throw new ArgumentNullException(nameof(theme));
            }

            // A blank id falls back to the sanitised display name. For example, a theme with no id
            // and display name "My/Theme" is saved as id "My-Theme".
            theme.Id = SanitizeThemeId(string.IsNullOrWhiteSpace(theme.Id) ? theme.DisplayName : theme.Id);
            // Both id and display name were blank or made only of invalid characters. The
            // generated id is "Custom Theme", or "Custom Theme-1" and so on if that folder exists,
            // since a space is kept by `SanitizeThemeId`.
            if (string.IsNullOrWhiteSpace(theme.Id))
            {
                theme.Id = CreateCustomThemeId("Custom Theme");
            }
            if (string.IsNullOrWhiteSpace(theme.DisplayName))
            {
                theme.DisplayName = theme.Id;
            }
            // Forced whatever the caller set, matching how `LoadCustomThemes` treats the file when
            // it is read back.
            theme.IsCustom = true;
            theme.RequiredLicense = "Free";

            var folder = Path.Combine(CustomThemesRoot, theme.Id);
            // Creating a folder that already exists is a no-op, so re-saving the same theme reuses
            // its folder.
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "theme.json");
            // Uses the same serializer options that `LoadCustomThemes` reads with, so a saved
            // theme round-trips.
            File.WriteAllText(path, JsonSerializer.Serialize(theme, ThemeJson.Options));
            // Set only after the write succeeds, pointing the in-memory theme at the folder its
            // relative asset paths resolve against.
            theme.SourceDirectory = folder;
            return path;
        }

        /// <summary>
        /// Copies a file into the theme's `assets` folder and returns its path relative to the
        /// theme folder. It returns "" when there is no theme or the source file does not exist,
        /// and callers get no exception in those cases.
        /// </summary>
        public static string CopyThemeAsset(ThemeDefinition? theme, string sourcePath)
        {
            if (theme == null || string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                return "";
            }

            // Resolves the folder the same way `SaveCustomTheme` does, but does not write the id
            // back to `theme`.
            var themeId = SanitizeThemeId(string.IsNullOrWhiteSpace(theme.Id) ? theme.DisplayName : theme.Id);
            if (string.IsNullOrWhiteSpace(themeId))
            {
                themeId = CreateCustomThemeId("Custom Theme");
            }
            var assetFolder = Path.Combine(CustomThemesRoot, themeId, "assets");
            Directory.CreateDirectory(assetFolder);
            // Only the file name is kept, so the source's directories never appear under `assets`.
            var fileName = Path.GetFileName(sourcePath);
            var destination = Path.Combine(assetFolder, fileName);
            var counter = 1;
            // Picks the first free name by adding a counter before the extension. If `photo.png`
            // is taken, it tries `photo-1.png`, then `photo-2.png`, and so on. The loop also stops
            // when the candidate is the source file itself, for example when re-adding a file
            // already in `assets`.
            while (File.Exists(destination) &&
                   !string.Equals(Path.GetFullPath(destination), Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase))
            {
                var nameOnly = Path.GetFileNameWithoutExtension(fileName);
                var extension = Path.GetExtension(fileName);
                // `counter` persists across iterations, so each try builds on the original
                // `fileName` and suffixes never stack into `photo-1-2.png`.
                destination = Path.Combine(assetFolder, $"{nameOnly}-{counter++}{extension}");
            }

            // When destination and source resolve to the same path the file is kept as it is;
            // every other destination was just found to be free.
            if (!string.Equals(Path.GetFullPath(destination), Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(sourcePath, destination, overwrite: true);
            }
            // The result uses the platform path separator, for example `assets\photo-1.png` on
            // Windows.
            return Path.Combine("assets", Path.GetFileName(destination));
        }

        /// <summary>
        /// Turns any text into something usable as a single folder name. It trims the text,
        /// replaces each character invalid in a file name with '-', collapses runs of dashes and
        /// strips dashes and spaces from both ends. For example, " My//Theme: " on Windows becomes
        /// "My-Theme".
        /// </summary>
        public static string SanitizeThemeId(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            // The invalid set comes from the platform, so the same input can sanitise differently
            // on different operating systems. Spaces and dots are kept, so "Rainy Day" is
            // unchanged.
            var invalid = Path.GetInvalidFileNameChars();
            var safe = new string(value.Trim().Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray());
            // Looping is required because a single `Replace` turns "---" into "--". Repeating
            // until no pair remains gives a single '-'.
            while (safe.Contains("--"))
            {
                safe = safe.Replace("--", "-");
            }
            // Input made only of invalid characters ends up empty, and callers treat that as a cue
            // to generate an id.
            return safe.Trim('-', ' ');
        }

        /// <summary>
        /// Returns an id that clashes with no built-in theme (compared ignoring case) and no
        /// existing folder under `CustomThemesRoot`. Nothing is reserved, so two unsaved duplicates
        /// can be handed the same id.
        /// </summary>
        private static string CreateCustomThemeId(string displayName)
        {
            var safe = SanitizeThemeId(displayName);
            if (string.IsNullOrWhiteSpace(safe))
            {
                // Reached only when the display name sanitises to nothing, for example "///".
                safe = "Custom-Theme";
            }

            var id = safe;
            var index = 1;
            while (BuiltInThemes.Value.ContainsKey(id) || Directory.Exists(Path.Combine(CustomThemesRoot, id)))
            {
                // `safe` stays the base, so candidates run "Name", "Name-1", "Name-2" and so on
                // until one is free.
                id = $"{safe}-{index++}";
            }
            return id;
        }

        /// <summary>
        /// A lazy iterator, so the disk is read only as the caller enumerates. A file that cannot
        /// be read or parsed is skipped with a debug message instead of stopping the whole load.
        /// </summary>
        private static IEnumerable<ThemeDefinition> LoadCustomThemes()
        {
            if (!Directory.Exists(CustomThemesRoot))
            {
                yield break;
            }

            // The search is recursive, so a `theme.json` in any nested folder, including an
            // `assets` folder, is loaded as a theme too.
            foreach (var manifest in Directory.EnumerateFiles(CustomThemesRoot, "theme.json", SearchOption.AllDirectories))
            {
                ThemeDefinition? theme = null;
                try
                {
                    theme = JsonSerializer.Deserialize<ThemeDefinition>(File.ReadAllText(manifest), ThemeJson.Options);
                    // A manifest without an id is skipped quietly, since the id is what names and
                    // keys the theme.
                    if (theme == null || string.IsNullOrWhiteSpace(theme.Id))
                    {
                        continue;
                    }
                    // Values from the file are overridden, so a hand-edited manifest cannot mark
                    // itself built-in or require a paid licence.
                    theme.IsCustom = true;
                    theme.RequiredLicense = "Free";
                    // Records the manifest's folder, the base for the theme's relative asset
                    // paths.
                    theme.SourceDirectory = Path.GetDirectoryName(manifest) ?? "";
                }
                catch (Exception ex)
                {
                    // `Debug.WriteLine` is compiled only into builds that define DEBUG, so release
                    // builds skip bad manifests without any output.
                    System.Diagnostics.Debug.WriteLine("[ThemeRegistry] Could not load " + manifest + ": " + ex.Message);
                    continue;
                }

                // Sits outside the try block because C# does not allow `yield return` inside a
                // `try` that has a `catch` clause.
                yield return theme;
            }
        }

        /// <summary>
        /// Runs once, through the `Lazy` field. Colours are eight-digit `#AARRGGBB` strings, with
        /// alpha first as WPF expects. The order of this list does not matter, because
        /// `GetAllThemes` sorts its own output.
        /// </summary>
        private static IReadOnlyDictionary<string, ThemeDefinition> BuildBuiltInThemes()
        {
            // Dark and Light pass no effect or waveform, so they take the defaults in `Create`
            // ("None" and `#FFD3D3D3`). Dark also passes empty strings for its last four combo-box
            // tokens.
            var themes = new List<ThemeDefinition>
            {
                // DARK ///// 27.33/20.91/3.81/1.39/4.39/2.48/1.08
                Create("Dark", "Dark", "Free",
                    "#FF1E1E1E", "#FFFFFFFF", "#FF252526", "#FF2D2D30", "#FF3E3E42",
                    "#FF3E3E42", "#FFFFFFFF", "#FFD17D1B", "#FF546E7A",
                    Cb("#FF333333", "#FF222222", "#FF444444", "#FF333333", "#FF555555", "#FF444444",
                        "#FF606060", "#FFD0D0D0", "#FF333333", "#FF222222", "", "", "", "")),

                // LIGHT ///// 27.36/21.3/3.81/1.39/4.39/2.5/1.08
                Create("Light", "Light", "Free",
                    "#FFFFFFFF", "#FF000000", "#FFF7F7F7", "#FFF0F0F0", "#FFE0E0E0",
                    "#FF007ACC", "#FFFFFFFF", "#FF3399FF", "#FF5C6BC0",
                    Cb("#FFFCFCFC", "#FFF8F8F8", "#FFF2F8FF", "#FFE8F2FF", "#FFE4F1FF", "#FFD5E8FF",
                        "#FFC8C8C8", "#FF505050", "#FFFFFFFF", "#FFF5F5F5", "#FFFFFFFF", "#FFE8F2FF", "#FFD5E8FF", "#FF000000")),

                // NIGHT ///// 27.33/20.91/3.81/1.39/4.39/2.48/1.08
                Create("Night", "Night", "Free",
                    "#64030303", "#FFBDBDBD", "#FF050505", "#FF080707", "#FF222222",
                    "#FF030303", "#FFBDBDBD", "#FF080707", "#FF5D5D5D",
                    Cb("#FF050505", "#FF000000", "#FF0F0F0F", "#FF0A0A0A", "#FF141414", "#FF0F0F0F",
                        "#FF1E1E1E", "#FFDCDCDC", "#FF050505", "#FF030303", "#FF050505", "#FF141414", "#FF1E1E1E", "#FFFFFFFF"),
                    effect: "WebView:DeepSpace", waveform: "#FFFFFFFF"),

                // GRAPHITE ///// 27.33/20.91/3.81/1.39/4.39/2.48/1.08
                Create("Graphite", "Graphite", "Free",
                    "#641E1E1E", "#FFF4F4F4", "#74252626", "#8A1B1B1D", "#A045454B",
                    "#802D2D30", "#FFF4F4F4", "#A06E6E78", "#CC45454B",
                    Cb("#90252626", "#741E1E1E", "#A445454B", "#8A2D2D30", "#BA6E6E78", "#A045454B",
                        "#CC6E6E78", "#FFF4F4F4", "#A02D2D30", "#701E1E1E", "#FF1E1E1E", "#FF45454B", "#FF6E6E78", "#FFFFFFFF"),
                    effect: "WebView:GraphiteMarble", waveform: "#FFB5B5C0"),

                // BLUE ///// 27.42/21.37/3.84/1.39/4.42/2.28/1.08
                Create("Blue", "Blue", "Free",
                    "#64060E1F", "#FFEAF6FF", "#74102036", "#8A07142D", "#A0224A82",
                    "#802563EB", "#FFEAF6FF", "#A093C5FD", "#CC1D4ED8",
                    Cb("#9010223D", "#7407142D", "#A42563B8", "#8A1D4ED8", "#BA60A5FA", "#A03B82F6",
                        "#CC93C5FD", "#FFEAF6FF", "#A02563B8", "#7007142D", "#FF07142D", "#FF1D4ED8", "#FF3B82F6", "#FFEAF6FF"),
                    effect: "WebView:BlueAurora", waveform: "#FF93C5FD"),

                // PURPLE ///// 27.42/21.37/3.84/1.39/4.42/2.28/1.08
                Create("Purple", "Purple", "Free",
                    "#6415061F", "#FFF7EFFF", "#742A0C3F", "#8A1D092D", "#A06B21A8",
                    "#809333EA", "#FFF7EFFF", "#A0D8B4FE", "#CC7E22CE",
                    Cb("#902A0C3F", "#741D092D", "#A47E22CE", "#8A5B21A0", "#BAD8B4FE", "#A0A855F7", "#CCE9D5FF",
                        "#FFF7EFFF", "#A06B21A8", "#701D092D", "#FF1D092D", "#FF6B21A8", "#FFA855F7", "#FFF7EFFF"),
                    effect: "WebView:PurpleAurora", waveform: "#FFE9D5FF"),

                // CRIMSON ///// 27.42/21.37/3.84/1.39/4.42/2.28/1.08
                Create("Crimson", "Crimson", "Free",
                    "#64140609", "#FFFFEAEA", "#742A0B12", "#8A1C070C", "#A07F1D1D",
                    "#80B91C1C", "#FFFFEAEA", "#A0F87171", "#CC7F1D1D",
                    Cb("#902A0B12", "#741C070C", "#A4B91C1C", "#8A7F1D1D", "#BAF87171", "#A0DC2626",
                        "#CCFCA5A5", "#FFFFEAEA", "#A0A32222", "#701C070C", "#FF1C070C", "#FF7F1D1D", "#FFDC2626", "#FFFFEAEA"),
                    effect: "WebView:CrimsonAurora", waveform: "#FFFCA5A5"),

                // RAINY DAY ///// 27.29/20.96/3.83/1.39/4.4/2.5/1.08
                Create("Rainy Day", "Rainy Day", "Free",
                    "#6407111B", "#FFEAF6FF", "#74121F2B", "#8A0A1722", "#A027455C",
                    "#8030526D", "#FFEAF6FF", "#A0477296", "#CC2F4657",
                    Cb("#9013212D", "#740A141D", "#A4305873", "#8A203D51", "#BA4E7FA5", "#A02D5C78",
                        "#CCA9D5F4", "#FFEAF6FF", "#A0305C78", "#700A141D", "#FF0A141D", "#FF294B63", "#FF527A98", "#FFEAF6FF"),
                    effect: "WebView:RainyDay", waveform: "#FFAED0EA"),

                // OCEAN ///// 27.33/20.91/3.81/1.39/4.39/2.48/1.08
                Create("Poly Waves", "Poly Waves", "Free",
                    "#64032D45", "#FFEAFBFF", "#7406425F", "#8A032D45", "#A0096BB6",
                    "#80096BB6", "#FFEAFBFF", "#A0096BB6", "#CC064B70",
                    Cb("#90064F77", "#74033E63", "#A40C94CF", "#8A076FA5", "#BA10A7DA", "#A00A7BAF",
                        "#CC89EAFF", "#FFEAFBFF", "#A00A7EA8", "#70064564", "#FF032D45", "#FF075F86", "#FF096BB6", "#FFEAFBFF"),
                    effect: "WebView:OceanWaves", waveform: "#FFB7E6FF"),

                // SUNSET ///// 27.33/20.91/3.81/1.39/4.39/2.48/1.08
                Create("Sunset", "Sunset", "Basic",
                    "#64281435", "#FFFFF2DF", "#7443243B", "#8A321B3A", "#A0D4695B",
                    "#80C45550", "#FFFFF2DF", "#A0F49B62", "#CC8D3D55",
                    Cb("#90512A3E", "#74321B36", "#A4D56E63", "#8A91445A", "#BAF4A263", "#A0C45B57",
                        "#FFFFC78D", "#FFFFF2DF", "#A0A84D56", "#70321B36", "#FF321B36", "#FF91445A", "#FFD56E63", "#FFFFF2DF"),
                    effect: "WebView:SunsetCloudDrift", waveform: "#FFFFC07A"),

                // 80S SUNSET ///// 27.33/20.91/3.81/1.39/4.39/2.48/1.08
                Create("80s Sunset", "80s Sunset", "Basic",
                    "#640B102F", "#FFFFF2DF", "#741C1644", "#8A0B102F", "#A0D84D73",
                    "#80424AA8", "#FFFFF2DF", "#A0FF4FC3", "#CC4C5FD7",
                    Cb("#901C1644", "#740B102F", "#A4D84D73", "#8A4C2C8C", "#BAFF4FC3", "#A06E4CC8",
                        "#CCF4D03F", "#FFFFF2DF", "#A04C2C8C", "#700B102F", "#FF0B102F", "#FF4C2C8C", "#FFD84D73", "#FFFFF2DF"),
                    effect: "WebView:EightiesSunset", waveform: "#FFFF8BC7"),

                // IMPORTED ///// 27.33/20.91/3.81/1.39/4.39/2.48/1.08
                CreateImported("Dolphins", "Dolphins", "Pro", "ImportedDolphins", "#FFA7EEFF"),
                CreateImported("Golden Hole", "Golden Hole", "Basic", "ImportedGoldenHole", "#FFFFD166"),
                CreateImported("Hyper Speed", "Hyper Speed", "Free", "ImportedHyperSpeed", "#FF7DD3FC"),
                CreateImported("Hypno Pyscho", "Hypno Pyscho", "Free", "ImportedHypnoPyscho", "#FFF472B6"),
                CreateImported("Hypnotized", "Hypnotized", "Free", "ImportedHypnotized", "#FFFFFFFF"),
                CreateImported("Particle Wave", "Particle Wave", "Free", "ImportedParticleWave", "#FFFF9F50"),
                CreateImported("Radial Mirror", "Radial Mirror", "Basic", "ImportedRadialMirror", "#FFFFFFFF"),
                CreateImported("Rainbow Fade", "Rainbow Fade", "Free", "ImportedRainbowFade", "#FF60A5FA"),
                CreateImported("Rainbow Gradient", "Rainbow Gradient", "Free", "ImportedRainbowGradient", "#FFFF7AF5"),
                CreateImported("Rainbow Hearts", "Rainbow Hearts", "Free", "ImportedRainbowHearts", "#FFF472B6"),
                CreateImported("Rainbow Hole", "Rainbow Hole", "Basic", "ImportedRainbowHole", "#FFFACC15"),
                CreateImported("Rainbow Mosaic", "Rainbow Mosaic", "Basic", "ImportedRainbowMosaic", "#FF67E8F9"),
                CreateImported("Ripples", "Ripples", "Free", "ImportedRipples", "#FF80CCFF"),
                CreateImported("Rock Wall", "Rock Wall", "Basic", "ImportedRockWall", "#FFD9B99B"),
                CreateImported("Simple Fluid", "Simple Fluid", "Basic", "ImportedSimpleFluid", "#FF60A5FA"),
                CreateImported("Slime", "Slime", "Basic", "ImportedSlime", "#FF86EFAC"),
                CreateImported("Snowy Day", "Snowy Day", "Free", "ImportedSnowyDay", "#FFF8FAFC"),
                CreateImported("Square Dance", "Square Dance", "Basic", "ImportedSquareDance", "#FFE5E7EB"),
                CreateImported("The Abyss", "The Abyss", "Pro", "ImportedTheAbyss", "#FFFFEBD4"),
                CreateImported("The Grid", "The Grid", "Free", "ImportedTheGrid", "#FFA2CEF4"),
                CreateImported("Twisting Illusion", "Twisting Illusion", "Basic", "ImportedTwistingIllusion", "#FFFFFFFF"),
                CreateImported("Valentines Day", "Valentines Day", "Free", "ImportedValentinesDay", "#FFFFB3C1"),
                CreateImported("Worm Hole", "Worm Hole", "Basic", "ImportedWormHole", "#FF38BDF8"),
                CreateImported("Laser Disc", "Laser Disc", "Pro", "ImportedLaserDisc", "#FF60A5FA"),
                CreateImported("Lava Veins", "Lava Veins", "Pro", "ImportedLavaVeins", "#FFFB923C"),
                CreateImported("Sand Dunes", "Sand Dunes", "Pro", "ImportedSandDunes", "#FFFBBF24"),
                CreateImported("Silk Ribbons", "Silk Ribbons", "Pro", "ImportedSilkRibbons", "#FFF0ABFC"),

                // ELEMENTS ///// 27.36/21.3/3.81/1.39/4.39/2.5/1.08
                Create("Blossom", "Blossom", "Basic",
                    "#64FFF0F3", "#FF4B1230", "#74FFC4D6", "#8AFF9EBB", "#A0FF76A2",
                    "#80E85C8C", "#FF4B1230", "#A0FFB5CF", "#CCB83265",
                    Cb("#90FFD6E2", "#74FFC4D6", "#A4FFDDEA", "#8AFFB7CA", "#BAFFF1F5", "#A0FFC4D6",
                        "#CCFF8FAE", "#FF4B1230", "#A0FFDDE8", "#70FFC4D6", "#FFFFDDEA", "#FFFFB7CA", "#FFFF8FAE", "#FF4B1230"),
                    effect: "WebView:BlossomSakura", waveform: "#FFFFB6C1"),

                // ELEMENTS ///// 27.36/21.3/3.81/1.39/4.39/2.5/1.08
                Create("Lime", "Lime", "Basic",
                    "#64020500", "#FFF1FFD9", "#740A2100", "#8A061400", "#A03B7F00",
                    "#80265400", "#FFF1FFD9", "#A07CFC00", "#CC3F8F00",
                    Cb("#90133300", "#74081600", "#A45CBA00", "#8A2F6A00", "#BA95E829", "#A05CBA00", "#CCB8FF5C",
                        "#FFF1FFD9", "#A03C8400", "#70081600", "#FF081600", "#FF3F8F00", "#FF5CBA00", "#FFF1FFD9"),
                    effect: "WebView:ElectricLime", waveform: "#FFB8FF5C"),

                // ELEMENTS ///// 27.36/21.3/3.81/1.39/4.39/2.5/1.08
                Create("Lavender", "Lavender", "Basic",
                    "#641B1430", "#FFFFF6FF", "#742A2145", "#8A211936", "#A08B5CF6",
                    "#80B794F6", "#FFFFF6FF", "#A0EAD7FF", "#CC8B5CF6",
                    Cb("#902A2145", "#74211936", "#A48B5CF6", "#8A6E4ECC", "#BAEAD7FF", "#A0C4B5FD", "#CCF5ECFF",
                        "#FFFFF6FF", "#A08364D8", "#70211936", "#FF211936", "#FF8B5CF6", "#FFC4B5FD", "#FFFFF6FF"),
                    effect: "WebView:LavenderAurora", waveform: "#FFF5ECFF"),

                // ELEMENTS ///// 27.36/21.3/3.81/1.39/4.39/2.5/1.08
                Create("Silver", "Silver", "Basic",
                    "#64050508", "#FFF4F7FF", "#74181A22", "#8A0B0D14", "#A0666B7A",
                    "#804A4F5C", "#FFF4F7FF", "#A0AEB4C4", "#CC7B8190",
                    Cb("#90232631", "#7411131A", "#A4757B89", "#8A3F4450", "#BAC1C6D4", "#A0717684", "#CCE6EAFF",
                        "#FFF4F7FF", "#A05A606E", "#7011131A", "#FF11131A", "#FF5D6470", "#FF8E95A4", "#FFF4F7FF"),
                    effect: "WebView:LiquidMercury", waveform: "#FFE8ECFF"),

                // ELEMENTS ///// 27.42/21.37/3.84/1.39/4.42/2.28/1.08
                Create("Matrix Code", "Matrix Code", "Basic",
                    "#64000500", "#FFD6FFD6", "#74000D04", "#8A000800", "#A0006B22",
                    "#80001608", "#FFD6FFD6", "#A000FF55", "#CC006B22",
                    Cb("#90000F05", "#74000602", "#A4005A1D", "#8A003812", "#BA00FF55", "#A000B83A", "#CC7CFF9C",
                        "#FFD6FFD6", "#A0006B22", "#70000602", "#FF000602", "#FF003812", "#FF00B83A", "#FFD6FFD6"),
                    effect: "WebView:MatrixCode", waveform: "#FF00FF55"),

                // ELEMENTS ///// 27.36/21.3/3.81/1.39/4.39/2.5/1.08
                Create("Emerald", "Emerald", "Pro",
                    "#64011410", "#FFE8FFF4", "#74052A20", "#8A031D17", "#A0287351",
                    "#801A6044", "#FFE8FFF4", "#A04FAF74", "#CC1D5E45",
                    Cb("#90072F24", "#74031B15", "#A430805A", "#8A1A5E45", "#BA5BD08C", "#A02C875F", "#CC92F7B9",
                        "#FFE8FFF4", "#A01F6F4F", "#70031B15", "#FF031B15", "#FF1F6F4F", "#FF35A873", "#FFE8FFF4"),
                    effect: "WebView:EmeraldFlow", waveform: "#FF8FF7B7"),

                // ELEMENTS ///// 27.42/21.37/3.84/1.39/4.42/2.28/1.08
                Create("Ocean", "Ocean", "Pro",
                    "#64052844", "#FFEAFBFF", "#74113C5C", "#8A072E50", "#A0357EA0",
                    "#80245D86", "#FFEAFBFF", "#A05EAED1", "#CC26617F",
                    Cb("#90144765", "#74072E50", "#A4418FB3", "#8A2C6E94", "#BA72C4DE", "#A03B8DAF", "#CCA4ECFF",
                        "#FFEAFBFF", "#A02D7898", "#70072E50", "#FF072E50", "#FF2D7898", "#FF4AA6C7", "#FFEAFBFF"),
                    effect: "WebView:OceanSurface", waveform: "#FFA7EEFF"),

                // ELEMENTS ///// 27.42/21.37/3.84/1.39/4.42/2.28/1.08
                Create("Ocean Day Cycle", "Ocean Day Cycle", "Pro",
                    "#64052844", "#FFEAFBFF", "#74113C5C", "#8A072E50", "#A0357EA0",
                    "#80245D86", "#FFEAFBFF", "#A05EAED1", "#CC26617F",
                    Cb("#90144765", "#74072E50", "#A4418FB3", "#8A2C6E94", "#BA72C4DE", "#A03B8DAF", "#CCA4ECFF",
                        "#FFEAFBFF", "#A02D7898", "#70072E50", "#FF072E50", "#FF2D7898", "#FF4AA6C7", "#FFEAFBFF"),
                    effect: "WebView:OceanDayCycle", waveform: "#FFA7EEFF"),

                // ELEMENTS ///// 27.36/21.3/3.81/1.39/4.39/2.5/1.08
                Create("Violet", "Violet", "Pro",
                    "#640C0618", "#FFF3ECFF", "#741D0B35", "#8A140A24", "#A06D28D9",
                    "#806D28D9", "#FFF3ECFF", "#A0A78BFA", "#CC4C1D95",
                    Cb("#901D0B35", "#74140A24", "#A46D28D9", "#8A4C1D95", "#BAA78BFA", "#A08B5CF6", "#CCC4B5FD",
                        "#FFF3ECFF", "#A05C2AB5", "#70140A24", "#FF140A24", "#FF4C1D95", "#FF8B5CF6", "#FFF3ECFF"),
                    effect: "WebView:VioletAurora", waveform: "#FFC4B5FD"),

                // ELEMENTS ///// 27.36/21.3/3.81/1.39/4.39/2.5/1.08
                Create("Champagne", "Champagne", "Pro",
                    "#64F5E6B3", "#FF3D3520", "#74E7CD78", "#8AD4AF37", "#A0E6C158",
                    "#80D4AF37", "#FF3D3520", "#A0E6C158", "#CCA67C52",
                    Cb("#90D4AF37", "#74BF9D31", "#A4E6C158", "#8AD4AF37", "#BABF9D31", "#A0AB8C2C", "#CCAB8C2C",
                        "#FF3D3520", "#A0D4AF37", "#70C9B985", "#FFF5E6B3", "#FFE6C158", "#FFD4AF37", "#FF3D3520"),
                    effect: "WebView:ChampagneAurora", waveform: "#FFD4AF37"),

                // ELEMENTS ///// 27.36/21.3/3.81/1.39/4.39/2.5/1.08
                Create("Gold", "Gold", "Pro",
                    "#64050300", "#FFFFF2C2", "#74241203", "#8A120800", "#A0B8860B",
                    "#805A3603", "#FFFFF2C2", "#A0D4AF37", "#CC8A5A05",
                    Cb("#902A1701", "#74120800", "#A49B6A09", "#8A5A3603", "#BACD9A24", "#A0835405", "#CCF4D03F",
                        "#FFFFF2C2", "#A06B4205", "#70120800", "#FF120800", "#FF6B4205", "#FFB8860B", "#FFFFF2C2"),
                    effect: "WebView:MoltenGold", waveform: "#FFFFE6A3"),

                // ELEMENTS ///// 27.42/21.37/3.84/1.39/4.42/2.28/1.08
                Create("Cosmos", "Cosmos", "Pro",
                    "#64000008", "#FFEAFBFF", "#74080A16", "#8A02040E", "#A0182A4C",
                    "#80102542", "#FFEAFBFF", "#A03C5D93", "#CC24324D",
                    Cb("#900B1020", "#74030712", "#A4243861", "#8A14284A", "#BA456BA8", "#A0223E6E", "#CC9FD5FF",
                        "#FFEAFBFF", "#A01D3D66", "#70030712", "#FF030712", "#FF24375B", "#FF456BA8", "#FFEAFBFF"),
                    effect: "WebView:CosmosMeteorField", waveform: "#FF66FCF1"),

                // ELEMENTS ///// 27.36/21.3/3.81/1.39/4.39/2.5/1.08
                Create("Meteor Shower", "Meteor Shower", "Pro",
                    "#6401060A", "#FFEFFFF8", "#74081318", "#8A02070D", "#A0266A5E",
                    "#80285B77", "#FFEFFFF8", "#A06FFFD0", "#CC356F87",
                    Cb("#9010262A", "#74051218", "#A436726A", "#8A263F64", "#BA8FB4FF", "#A06FFFD0", "#CCBDFCEB",
                        "#FFEFFFF8", "#A0265B68", "#70051218", "#FF051218", "#FF285B77", "#FF6FFFD0", "#FFEFFFF8"),
                    effect: "WebView:MeteorShowerDense", waveform: "#FFBDFCEB"),

            };

            // Ids must be unique ignoring case. `ToDictionary` throws on a duplicate, and through
            // the `Lazy` field that exception reappears on every later use of the built-in
            // catalogue.
            return themes.ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every imported theme shares one dark base palette, and only the accent changes. Its
        /// accent is applied at several opacities through `WithAlpha`, while `effect` becomes
        /// "WebView:" plus `themeKey` and the waveform uses the accent as given.
        /// </summary>
        private static ThemeDefinition CreateImported(string id, string displayName, string license, string themeKey, string accent)
        {
            // The accent shows up as the navigation hover, button hover, cancel button, combo-box
            // hover and pressed stops, border and selected item. For example, accent `#FFA7EEFF`
            // with "A0" gives `#A0A7EEFF`.
            return Create(id, displayName, license, "#64040712", "#FFF8FAFC", "#74101825", "#8A07111D", WithAlpha(accent, "A0"), "#80101A2B", "#FFF8FAFC",
                WithAlpha(accent, "A0"), WithAlpha(accent, "CC"),
                Cb("#90101A2B", "#74040712", WithAlpha(accent, "A4"), "#8A17243A", WithAlpha(accent, "BA"), WithAlpha(accent, "A0"), WithAlpha(accent, "CC"),
                    "#FFF8FAFC", "#A0101A2B", "#70040712", "#FF07111D", "#FF17243A", WithAlpha(accent, "FF"), "#FFF8FAFC"),
                effect: "WebView:" + themeKey, waveform: accent);
        }

        /// <summary>
        /// Sets the alpha of a hex colour. For `#AARRGGBB` it replaces the existing alpha, so
        /// ("#FFA7EEFF", "CC") gives `#CCA7EEFF`. For `#RRGGBB` it prefixes one, so ("#A7EEFF",
        /// "A0") gives `#A0A7EEFF`.
        /// </summary>
        private static string WithAlpha(string color, string alpha)
        {
            if (string.IsNullOrWhiteSpace(color) || !color.StartsWith("#", StringComparison.Ordinal))
            {
                // Strings without a leading '#' are returned unchanged, since there is no hex
                // layout to edit.
                return color;
            }

            if (color.Length == 9)
            {
                return "#" + alpha + color.Substring(3);
            }
            if (color.Length == 7)
            {
                return "#" + alpha + color.Substring(1);
            }
            // Any other length, such as a three-digit shorthand, is returned unchanged.
            return color;
        }

        /// <summary>
        /// Arguments are positional strings, so passing two colours in the wrong order still
        /// compiles and only shows up on screen. There is no separate accent parameter, so `Accent`
        /// always equals the button hover colour.
        /// </summary>
        private static ThemeDefinition Create(
            string id,
            string displayName,
            string license,
            string primaryBackground,
            string primaryForeground,
            string secondaryBackground,
            string navBackground,
            string navHover,
            string buttonBackground,
            string buttonForeground,
            string buttonHover,
            string cancelButton,
            ThemeComboBoxTokens comboBox,
            string effect = "None",
            string waveform = "#FFD3D3D3")
        {
            return new ThemeDefinition
            {
                Id = id,
                DisplayName = displayName,
                RequiredLicense = license,
                AnimatedBackgroundEffect = effect,
                WaveformColor = waveform,
                Palette = new ThemePalette
                {
                    PrimaryBackground = primaryBackground,
                    PrimaryForeground = primaryForeground,
                    SecondaryBackground = secondaryBackground,
                    NavigationBackground = navBackground,
                    NavigationItemHover = navHover,
                    ButtonBackground = buttonBackground,
                    ButtonForeground = buttonForeground,
                    ButtonHoverBackground = buttonHover,
                    CancelButton = cancelButton,
                    Accent = buttonHover
                },
                ComboBox = comboBox
            };
        }

        /// <summary>
        /// Each start/end pair becomes one two-stop gradient token. The last four tokens default to
        /// "", and their meaning when empty is left to whatever consumes `ThemeComboBoxTokens`.
        /// </summary>
        private static ThemeComboBoxTokens Cb(
            string backgroundStart,
            string backgroundEnd,
            string hoverStart,
            string hoverEnd,
            string pressedStart,
            string pressedEnd,
            string border,
            string glyph,
            string input,
            string disabled,
            string popup = "",
            string itemHover = "",
            string itemSelected = "",
            string text = "")
        {
            return new ThemeComboBoxTokens
            {
                Background = new ThemeGradientToken(backgroundStart, backgroundEnd),
                MouseOverBackground = new ThemeGradientToken(hoverStart, hoverEnd),
                PressedBackground = new ThemeGradientToken(pressedStart, pressedEnd),
                Border = border,
                Glyph = glyph,
                InputBackground = input,
                DisabledBackground = disabled,
                PopupBackground = popup,
                ItemMouseOverBackground = itemHover,
                ItemSelectedBackground = itemSelected,
                Text = text
            };
        }

        /// <summary>
        /// Builds a full combo-box token set from four base colours. Each gradient runs from a
        /// colour to a 90% darker copy. The hover colour doubles as the border and item-hover
        /// background, and the glyph colour doubles as the text.
        /// </summary>
        private static ThemeComboBoxTokens CbFromCustom(string background, string hover, string pressed, string glyph)
        {
            return Cb(
                background,
                Darken(background, 0.9),
                hover,
                Darken(hover, 0.9),
                pressed,
                Darken(pressed, 0.9),
                hover,
                glyph,
                background,
                background,
                background,
                hover,
                pressed,
                glyph);
        }

        /// <summary>
        /// Keeps the alpha and multiplies each of red, green and blue by `factor`, cutting off
        /// fractions when casting to byte. For example, `#FF808080` with 0.9 gives 128 × 0.9 =
        /// 115.2 → 115 = 0x73, so `#FF737373`. Factors from 0 to 1 keep every channel within 0–255.
        /// </summary>
        private static string Darken(string color, double factor)
        {
            // `Colors.Transparent` is the fallback handed to the parser, with all four channels
            // zero, so darkening it gives `#00000000`.
            var parsed = ThemeColorParser.Parse(color, Colors.Transparent);
            return $"#{parsed.A:X2}{(byte)(parsed.R * factor):X2}{(byte)(parsed.G * factor):X2}{(byte)(parsed.B * factor):X2}";
        }

    }
}
