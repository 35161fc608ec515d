/*
 * Holds the outcome of one generation: a success flag with an error message, or the content with
 * its size, PNG bytes and SVG text. The properties are fixed once the object is built, and they
 * default to empty, not null.
 */
using System;

namespace Selmelia.Modules
{
    public sealed class CodeGenerationResult
    {
        public bool Success { get; init; }
        public string ErrorMessage { get; init; } = string.Empty;
        public string NormalizedContent { get; init; } = string.Empty;
        public int Width { get; init; }
        public int Height { get; init; }
        public byte[] PngBytes { get; init; } = Array.Empty<byte>();
        public string SvgText { get; init; } = string.Empty;
    }
}
