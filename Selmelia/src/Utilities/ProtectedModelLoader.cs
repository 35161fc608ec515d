using System.IO;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Stand-in for the loader of the shipped model files (.cfm). The protection scheme of those
    /// files is not part of this source tree, so the bytes are handed on as stored; a model that
    /// is not a plain ONNX file then fails in InferenceSession, which the callers already catch.
    /// </summary>
    public static class ProtectedModelLoader
    {
        public static byte[] LoadModel(string modelPath)
        {
            return File.ReadAllBytes(modelPath);
        }
    }
}
