/*
 * Defines the data model of a theme, made of colours, ComboBox gradients, shape metrics, textures,
 * named icons and effect settings, all held as simple strings and numbers so System.Text.Json can
 * read and write them. Every property has a default, so a freshly constructed ThemeDefinition
 * already describes a complete dark theme, and JSON that omits a section keeps these values.
 * Colours are written as #AARRGGBB hex strings. ThemeJson supplies the one options instance that
 * both Clone and callers use, so reading and writing stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Selmelia.Utilities.Theming
{
    /// <summary>
    /// A theme as stored in JSON. Nested token objects are created eagerly, so code reading them
    /// never meets a null section unless the JSON sets one to null explicitly.
    /// </summary>
    public class ThemeDefinition
    {
        public string SchemaVersion { get; set; } = "1.0";
        public string Id { get; set; } = "Dark";
        public string DisplayName { get; set; } = "Dark";
        public string RequiredLicense { get; set; } = "Free";
        public string BaseThemeId { get; set; } = "";
        public ThemePalette Palette { get; set; } = new();
        public ThemeComboBoxTokens ComboBox { get; set; } = new();
        public ThemeShapeTokens Shapes { get; set; } = new();
        public ThemeTextureTokens Textures { get; set; } = new();
        /// <summary>
        /// The case-insensitive comparer lets "Play" and "play" find the same entry when this
        /// initialised dictionary is the one in use. ThemedIcon looks icons up by its IconKey.
        /// </summary>
        public Dictionary<string, ThemeIconToken> Icons { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string AnimatedBackgroundEffect { get; set; } = "None";
        public string WaveformColor { get; set; } = "#FFD3D3D3";
        /// <summary>
        /// JsonIgnore keeps this out of saved files, and so Clone's round trip returns it as an
        /// empty string.
        /// </summary>
        [JsonIgnore] public string SourceDirectory { get; set; } = "";
        public bool IsCustom { get; set; }
        /// <summary>
        /// Makes a deep copy by serialising and deserialising with the shared options, so nested
        /// tokens and the icon map are new instances rather than shared references.
        /// </summary>
        public ThemeDefinition Clone() => System.Text.Json.JsonSerializer.Deserialize<ThemeDefinition>(System.Text.Json.JsonSerializer.Serialize(this, ThemeJson.Options), ThemeJson.Options) ?? new();
    }

    public class ThemePalette
    {
        public string PrimaryBackground { get; set; } = "#FF1E1E1E";
        public string PrimaryForeground { get; set; } = "#FFFFFFFF";
        public string SecondaryBackground { get; set; } = "#FF252526";
        public string NavigationBackground { get; set; } = "#FF2D2D30";
        public string NavigationItemHover { get; set; } = "#FF3E3E42";
        public string ButtonBackground { get; set; } = "#FF3E3E42";
        public string ButtonForeground { get; set; } = "#FFFFFFFF";
        public string ButtonHoverBackground { get; set; } = "#FFD17D1B";
        public string CancelButton { get; set; } = "#FF546E7A";
        public string Accent { get; set; } = "#FF3399FF";
    }

    public class ThemeComboBoxTokens
    {
        /// <summary>
        /// Each state is a two-stop vertical-style gradient. For example, the resting state starts
        /// at #FF333333 at offset 0 and ends at #FF222222 at offset 1.
        /// </summary>
        public ThemeGradientToken Background { get; set; } = new("#FF333333", "#FF222222");
        public ThemeGradientToken MouseOverBackground { get; set; } = new("#FF444444", "#FF333333");
        public ThemeGradientToken PressedBackground { get; set; } = new("#FF555555", "#FF444444");
        public string Border { get; set; } = "#FF606060";
        public string Glyph { get; set; } = "#FFD0D0D0";
        public string InputBackground { get; set; } = "#FF333333";
        public string DisabledBackground { get; set; } = "#FF222222";
        public string PopupBackground { get; set; } = "";
        public string ItemMouseOverBackground { get; set; } = "";
        public string ItemSelectedBackground { get; set; } = "";
        public string Text { get; set; } = "";
    }

    public class ThemeGradientToken
    {
        public string Start { get; set; } = "#FF333333";
        public string End { get; set; } = "#FF222222";
        public double StartOffset { get; set; } = 0;
        public double EndOffset { get; set; } = 1;
        /// <summary>
        /// The public parameterless constructor is the one System.Text.Json uses when
        /// deserialising. The two-argument constructor serves only the code defaults above.
        /// </summary>
        public ThemeGradientToken() { }
        public ThemeGradientToken(string start, string end) { Start = start; End = end; }
    }

    public class ThemeShapeTokens
    {
        /// <summary>
        /// These are lengths and factors in device-independent units. ShadowOpacity is a 0 to 1
        /// fraction, and SpacingScale 1 means unscaled.
        /// </summary>
        public double WindowRadius { get; set; } = 15;
        public double PanelRadius { get; set; } = 8;
        public double PopupRadius { get; set; } = 20;
        public double ButtonRadius { get; set; } = 6;
        public double InputRadius { get; set; } = 3;
        public double BorderThickness { get; set; } = 1;
        public double ShadowBlur { get; set; } = 15;
        public double ShadowOpacity { get; set; } = 0.5;
        public double SpacingScale { get; set; } = 1;
    }

    public class ThemeTextureTokens
    {
        public string Window { get; set; } = "";
        public string Sidebar { get; set; } = "";
        public string Content { get; set; } = "";
        public string Button { get; set; } = "";
        public string Input { get; set; } = "";
        public string Popup { get; set; } = "";
        /// <summary>
        /// The opacities default to 0, unlike the other numeric tokens in this file.
        /// </summary>
        public double WindowOpacity { get; set; }
        public double SidebarOpacity { get; set; }
        public double ContentOpacity { get; set; }
        public double ButtonOpacity { get; set; }
        public double InputOpacity { get; set; }
        public double PopupOpacity { get; set; }
    }

    /// <summary>
    /// Kind "Path" (SVG-style geometry text), "Image" (a file name resolved against the current
    /// theme) and anything else (a glyph character) are matched case-insensitively by ThemedIcon. A
    /// blank Foreground falls back to PrimaryForegroundBrush.
    /// </summary>
    public class ThemeIconToken
    {
        public string Kind { get; set; } = "Glyph";
        public string Value { get; set; } = "";
        public string Foreground { get; set; } = "";
    }

    public static class ThemeJson
    {
        /// <summary>
        /// Case-insensitive property names let hand-edited files bind regardless of key casing, and
        /// indented output keeps saved themes readable. A single static instance also lets the
        /// serializer reuse its cached type metadata.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    }
}
