using System;

namespace Selmelia.Modules{
/// <summary>
/// Provides structured model conversion settings.
/// </summary>
public sealed class ModelConversionOptions
{
    /// <summary>
    /// Target file extension without the leading period (e.g. "gltf", "obj").
    /// </summary>
    public string TargetFormat { get; set; } = "glb";

    /// <summary>
    /// Replace the original file in-place when true.
    /// </summary>
    public bool ReplaceOriginal { get; set; }

    /// <summary>
    /// Use CustomSaveDirectory when writing output.
    /// </summary>
    public bool UseCustomSaveDirectory { get; set; }

    /// <summary>
    /// Absolute path to a custom save directory. Empty string = default (same folder).
    /// </summary>
    public string CustomSaveDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Request that textures be embedded (GLB) or packaged with the output.
    /// </summary>
    public bool EmbedTextures { get; set; } = true;

    /// <summary>
    /// Generate normals if missing.
    /// </summary>
    public bool GenerateNormals { get; set; } = false;

    /// <summary>
    /// Generate tangents/bitangents for normal mapping.
    /// </summary>
    public bool GenerateTangentSpace { get; set; } = false;

    /// <summary>
    /// Triangulate all meshes (convert quads/polys to triangles).
    /// </summary>
    public bool TriangulateMeshes { get; set; } = true;

    /// <summary>
    /// Weld duplicate vertices when possible.
    /// </summary>
    public bool WeldVertices { get; set; } = true;

    /// <summary>
    /// Clean invalid or malformed geometry where detected.
    /// </summary>
    public bool CleanInvalidData { get; set; } = true;

    /// <summary>
    /// Center scene root at origin.
    /// </summary>
    public bool CenterScene { get; set; } = true;

    /// <summary>
    /// Flip UV coordinates (V axis).
    /// </summary>
    public bool FlipUVs { get; set; } = false;

    /// <summary>
    /// Flip triangle winding order (clockwise/counter-clockwise).
    /// </summary>
    public bool FlipWindingOrder { get; set; } = false;

    /// <summary>
    /// Optimize meshes / remove redundant vertices & attributes where safe.
    /// </summary>
    public bool OptimizeMeshes { get; set; } = true;

    /// <summary>
    /// Remove empty transform nodes or unnamed group nodes that add no value.
    /// </summary>
    public bool RemoveEmptyNodes { get; set; } = true;

    /// <summary>
    /// Convert axis system to left-handed instead of right-handed (where applicable).
    /// </summary>
    public bool ConvertToLeftHanded { get; set; } = false;

    /// <summary>
    /// Uniform scale multiplier applied to the model (1.0 = unchanged).
    /// </summary>
    public float ScaleMultiplier { get; set; } = 1.0f;

    // Create a copy of the options object.
    public ModelConversionOptions Clone()
    {
        // This is a member-by-member copy. Strings are immutable, so sharing them is fine, but any
        // property added later must also be listed here or the copy will silently keep its
        // default. Normalize is not applied to the copy.
        return new ModelConversionOptions
        {
            TargetFormat = this.TargetFormat,
            ReplaceOriginal = this.ReplaceOriginal,
            UseCustomSaveDirectory = this.UseCustomSaveDirectory,
            CustomSaveDirectory = this.CustomSaveDirectory,
            EmbedTextures = this.EmbedTextures,
            GenerateNormals = this.GenerateNormals,
            GenerateTangentSpace = this.GenerateTangentSpace,
            TriangulateMeshes = this.TriangulateMeshes,
            WeldVertices = this.WeldVertices,
            CleanInvalidData = this.CleanInvalidData,
            CenterScene = this.CenterScene,
            FlipUVs = this.FlipUVs,
            FlipWindingOrder = this.FlipWindingOrder,
            OptimizeMeshes = this.OptimizeMeshes,
            RemoveEmptyNodes = this.RemoveEmptyNodes,
            ConvertToLeftHanded = this.ConvertToLeftHanded,
            ScaleMultiplier = this.ScaleMultiplier
        };
    }

    // Normalize the options (trim format, reset non-positive scale, ensure TargetFormat lowercase).
    public void Normalize()
    {
        // Null, empty or whitespace-only formats fall back to "glb", the same value the property
        // starts with.
        if (string.IsNullOrWhiteSpace(TargetFormat))
            TargetFormat = "glb";
        else
            TargetFormat = TargetFormat.Trim().TrimStart('.').ToLowerInvariant();

        // NaN is not caught here: every comparison with NaN is false, so a NaN scale passes
        // through unchanged. Only zero and negative values, including -0.0, are reset to 1.0.
        if (ScaleMultiplier <= 0.0f)
            ScaleMultiplier = 1.0f;

        // Null is replaced with the empty string, which stands for the default same-folder output.
        // The path itself is not trimmed or checked for existence.
        if (CustomSaveDirectory == null)
            CustomSaveDirectory = string.Empty;
    }
}
}
