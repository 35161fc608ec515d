// Stand-in for the AssimpNet library (namespaces Assimp and Assimp.Unmanaged), which no package registry serves here.
// Plain stand-in: the types and members that Selmelia names. Import, export and format queries refuse with
// AssimpException (which ModelMetadataReader catches by name and ModelConverter's catch blocks take as Exception).
namespace Assimp
{
    public class AssimpException : Exception
    {
        public AssimpException(string message) : base(message)
        {
        }

        internal static AssimpException Unavailable() =>
            new("Assimp is not available in this build: no registry serves AssimpNet, so its 3D import and export cannot run.");
    }

    [Flags]
    public enum PostProcessSteps
    {
        None = 0,
        Triangulate = 1 << 0,
        ValidateDataStructure = 1 << 1,
        FindDegenerates = 1 << 2,
        OptimizeGraph = 1 << 3,
        GlobalScale = 1 << 4,
    }

    public enum ReturnCode
    {
        Success,
        Failure,
    }

    public class ExportFormatDescription
    {
        public string FormatId { get; set; } = string.Empty;
        public string FileExtension { get; set; } = string.Empty;
    }

    public class AssimpContext : IDisposable
    {
        public Scene ImportFile(string file, PostProcessSteps postProcessFlags) => throw AssimpException.Unavailable();

        public bool ExportFile(Scene scene, string fileName, string exportFormatId, PostProcessSteps preProcessing) => throw AssimpException.Unavailable();

        public ExportFormatDescription[] GetSupportedExportFormats() => throw AssimpException.Unavailable();

        public string[] GetSupportedImportFormats() => throw AssimpException.Unavailable();

        public string GetErrorString() => AssimpException.Unavailable().Message;

        public void Dispose()
        {
        }
    }

    public class Scene
    {
        public List<Mesh> Meshes { get; } = new();
        public bool HasMeshes => Meshes.Count > 0;
        public Node RootNode { get; set; } = new();

        public IntPtr ToNativeScene(out IntPtr allocatedStructures) => throw AssimpException.Unavailable();
    }

    public class Mesh
    {
        public List<Vector3D> Vertices { get; } = new();
        public int VertexCount => Vertices.Count;
        public int FaceCount { get; set; }
        public List<Bone> Bones { get; } = new();
    }

    public class Bone
    {
        public Matrix4x4 OffsetMatrix { get; set; } = Matrix4x4.Identity;
    }

    public class Node
    {
        public Matrix4x4 Transform { get; set; } = Matrix4x4.Identity;
        public List<Node> Children { get; } = new();
        public int ChildCount => Children.Count;
        public bool HasChildren => Children.Count > 0;
        public List<int> MeshIndices { get; } = new();
        public bool HasMeshes => MeshIndices.Count > 0;
    }

    public struct Vector3D
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3D(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>Row-major 4x4 matrix (rows A..D, columns 1..4) acting on column vectors, translation in column 4.</summary>
    public struct Matrix4x4
    {
        public float A1, A2, A3, A4, B1, B2, B3, B4, C1, C2, C3, C4, D1, D2, D3, D4;

        internal static Matrix4x4 Identity => new() { A1 = 1, B2 = 1, C3 = 1, D4 = 1 };

        /// <summary>The scale along each axis: the lengths of the first three columns.</summary>
        public Vector3D Scale => new(
            MathF.Sqrt(A1 * A1 + B1 * B1 + C1 * C1),
            MathF.Sqrt(A2 * A2 + B2 * B2 + C2 * C2),
            MathF.Sqrt(A3 * A3 + B3 * B3 + C3 * C3));

        public static Matrix4x4 FromScaling(Vector3D scaling) => new() { A1 = scaling.X, B2 = scaling.Y, C3 = scaling.Z, D4 = 1 };

        public static Matrix4x4 FromTranslation(Vector3D translation) =>
            new() { A1 = 1, B2 = 1, C3 = 1, D4 = 1, A4 = translation.X, B4 = translation.Y, C4 = translation.Z };

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] x = a.ToArray(), y = b.ToArray(), r = new float[16];
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    for (int k = 0; k < 4; k++)
                        r[row * 4 + col] += x[row * 4 + k] * y[k * 4 + col];
            return new()
            {
                A1 = r[0], A2 = r[1], A3 = r[2], A4 = r[3], B1 = r[4], B2 = r[5], B3 = r[6], B4 = r[7],
                C1 = r[8], C2 = r[9], C3 = r[10], C4 = r[11], D1 = r[12], D2 = r[13], D3 = r[14], D4 = r[15]
            };
        }

        private float[] ToArray() => new[] { A1, A2, A3, A4, B1, B2, B3, B4, C1, C2, C3, C4, D1, D2, D3, D4 };
    }
}

namespace Assimp.Unmanaged
{
    public class AssimpLibrary
    {
        public static AssimpLibrary Instance { get; } = new();

        public ReturnCode ExportScene(IntPtr scene, string formatId, string fileName, PostProcessSteps preProcessing) => throw AssimpException.Unavailable();

        public string GetErrorString() => AssimpException.Unavailable().Message;
    }
}
