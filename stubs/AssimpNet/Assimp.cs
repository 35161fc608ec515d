// Stand-in for the AssimpNet library (namespaces Assimp and Assimp.Unmanaged), which no package registry serves here.
// It hands on to the native Assimp library that AssimpNet binds ("assimp": assimp.dll on Windows, libassimp.so on
// Linux, from Debian's libassimp5 and libassimp-dev) through its C API, for the members Selmelia calls: import, the
// scene members the callers read and change, export and the format lists. An imported scene stays native until its
// context is disposed; before export, the callers' changes (node transforms, removed bones, pruned child nodes) are
// written back into it.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Assimp.Unmanaged;

namespace Assimp
{
    public class AssimpException : Exception
    {
    }

    /// <summary>The native aiPostProcessSteps values that Selmelia passes.</summary>
    [Flags]
    public enum PostProcessSteps
    {
        None = 0,
        Triangulate = 0x8,
        ValidateDataStructure = 0x400,
        FindDegenerates = 0x10000,
        OptimizeGraph = 0x400000,
        GlobalScale = 0x8000000,
    }

    /// <summary>The native aiReturn values.</summary>
    public enum ReturnCode
    {
        Success = 0,
        Failure = -1,
    }

    public class ExportFormatDescription
    {
        public string FormatId { get; init; } = string.Empty;
        public string FileExtension { get; init; } = string.Empty;
    }

    public class AssimpContext : IDisposable
    {
        private readonly List<IntPtr> _imported = new();

        /// <summary>The scene, or null when the import fails (GetErrorString then says why).</summary>
        public Scene? ImportFile(string file, PostProcessSteps postProcessFlags)
        {
            var native = AssimpLibrary.aiImportFile(file, (uint)postProcessFlags);
            if (native == IntPtr.Zero)
                return null;
            _imported.Add(native);
            return new Scene(native);
        }

        public bool ExportFile(Scene scene, string fileName, string exportFormatId, PostProcessSteps preProcessing) =>
            AssimpLibrary.Instance.ExportScene(scene.ToNativeScene(out _), exportFormatId, fileName, preProcessing) == ReturnCode.Success;

        public ExportFormatDescription[] GetSupportedExportFormats()
        {
            var formats = new ExportFormatDescription[(int)AssimpLibrary.aiGetExportFormatCount()];
            for (var i = 0; i < formats.Length; i++)
            {
                var desc = AssimpLibrary.aiGetExportFormatDescription((nuint)i);
                var native = Marshal.PtrToStructure<AssimpLibrary.ExportFormatDesc>(desc);
                formats[i] = new ExportFormatDescription
                {
                    FormatId = Marshal.PtrToStringUTF8(native.Id) ?? string.Empty,
                    FileExtension = Marshal.PtrToStringUTF8(native.FileExtension) ?? string.Empty,
                };
                AssimpLibrary.aiReleaseExportFormatDescription(desc);
            }
            return formats;
        }

        /// <summary>The importable extensions with their dots (".obj"), from the native "*.3ds;*.obj" list.</summary>
        public unsafe string[] GetSupportedImportFormats()
        {
            AssimpLibrary.AiString list;
            AssimpLibrary.aiGetExtensionList(&list);
            return list.ToString().Split(';', StringSplitOptions.RemoveEmptyEntries).Select(e => e.TrimStart('*')).ToArray();
        }

        public string GetErrorString() => AssimpLibrary.Instance.GetErrorString();

        public void Dispose()
        {
            foreach (var scene in _imported)
                AssimpLibrary.aiReleaseImport(scene);
            _imported.Clear();
        }
    }

    public unsafe class Scene
    {
        private readonly AssimpLibrary.AiScene* _native;

        internal Scene(IntPtr native)
        {
            _native = (AssimpLibrary.AiScene*)native;
            for (var i = 0; i < _native->NumMeshes; i++)
                Meshes.Add(new Mesh(_native->Meshes[i]));
            RootNode = new Node(_native->RootNode);
        }

        public List<Mesh> Meshes { get; } = new();
        public bool HasMeshes => Meshes.Count > 0;
        public Node RootNode { get; }

        /// <summary>The imported native scene with the managed changes written back; it is freed with its context.</summary>
        public IntPtr ToNativeScene(out IntPtr allocatedStructures)
        {
            allocatedStructures = IntPtr.Zero;
            foreach (var mesh in Meshes)
                mesh.WriteBack();
            RootNode.WriteBack();
            return (IntPtr)_native;
        }
    }

    public unsafe class Mesh
    {
        private readonly AssimpLibrary.AiMesh* _native;

        internal Mesh(AssimpLibrary.AiMesh* native)
        {
            _native = native;
            Vertices.AddRange(new ReadOnlySpan<Vector3D>(native->Vertices, (int)native->NumVertices));
            FaceCount = (int)native->NumFaces;
            for (var i = 0; i < native->NumBones; i++)
                Bones.Add(new Bone(native->Bones[i]));
        }

        public List<Vector3D> Vertices { get; } = new();
        public int VertexCount => Vertices.Count;
        public int FaceCount { get; }
        public List<Bone> Bones { get; } = new();

        // Bones the callers removed are left out of the native array (they stay allocated until the process ends).
        internal void WriteBack()
        {
            for (var i = 0; i < Bones.Count; i++)
                _native->Bones[i] = Bones[i].Native;
            _native->NumBones = (uint)Bones.Count;
        }
    }

    public unsafe class Bone
    {
        internal Bone(AssimpLibrary.AiBone* native)
        {
            Native = native;
            OffsetMatrix = native->OffsetMatrix;
        }

        internal AssimpLibrary.AiBone* Native { get; }
        public Matrix4x4 OffsetMatrix { get; }
    }

    public unsafe class Node
    {
        private readonly AssimpLibrary.AiNode* _native;

        internal Node(AssimpLibrary.AiNode* native)
        {
            _native = native;
            Transform = native->Transformation;
            for (var i = 0; i < native->NumChildren; i++)
                Children.Add(new Node(native->Children[i]));
            MeshIndices.AddRange(new ReadOnlySpan<int>(native->Meshes, (int)native->NumMeshes));
        }

        public Matrix4x4 Transform { get; set; }
        public List<Node> Children { get; } = new();
        public int ChildCount => Children.Count;
        public bool HasChildren => Children.Count > 0;
        public List<int> MeshIndices { get; } = new();
        public bool HasMeshes => MeshIndices.Count > 0;

        // Children the callers pruned are left out of the native array (they stay allocated until the process ends).
        internal void WriteBack()
        {
            _native->Transformation = Transform;
            for (var i = 0; i < Children.Count; i++)
            {
                _native->Children[i] = Children[i]._native;
                Children[i].WriteBack();
            }
            _native->NumChildren = (uint)Children.Count;
        }
    }

    /// <summary>The native aiVector3D.</summary>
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

    /// <summary>The native aiMatrix4x4: row-major (rows A..D, columns 1..4), acting on column vectors, translation in column 4.</summary>
    public struct Matrix4x4
    {
        public float A1, A2, A3, A4, B1, B2, B3, B4, C1, C2, C3, C4, D1, D2, D3, D4;

        /// <summary>The scale along each axis: the lengths of the first three columns.</summary>
        public Vector3D Scale => new(
            MathF.Sqrt(A1 * A1 + B1 * B1 + C1 * C1),
            MathF.Sqrt(A2 * A2 + B2 * B2 + C2 * C2),
            MathF.Sqrt(A3 * A3 + B3 * B3 + C3 * C3));

        public static Matrix4x4 FromScaling(Vector3D scaling) => new() { A1 = scaling.X, B2 = scaling.Y, C3 = scaling.Z, D4 = 1 };

        public static Matrix4x4 FromTranslation(Vector3D translation) =>
            new() { A1 = 1, B2 = 1, C3 = 1, D4 = 1, A4 = translation.X, B4 = translation.Y, C4 = translation.Z };

        /// <summary>a, then b: the callers' "root *= translation", then "*= scaling", scales around the new centre.</summary>
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] x = a.ToArray(), y = b.ToArray(), r = new float[16];
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    for (int k = 0; k < 4; k++)
                        r[row * 4 + col] += y[row * 4 + k] * x[k * 4 + col];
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
    /// <summary>The native C API (cimport.h, cexport.h) and the leading fields of its structs (scene.h, mesh.h) that are read.</summary>
    public unsafe class AssimpLibrary
    {
        private const string Library = "assimp";

        public static AssimpLibrary Instance { get; } = new();

        public ReturnCode ExportScene(IntPtr scene, string formatId, string fileName, PostProcessSteps preProcessing) =>
            (ReturnCode)aiExportScene(scene, formatId, fileName, (uint)preProcessing);

        public string GetErrorString() => Marshal.PtrToStringUTF8(aiGetErrorString()) ?? string.Empty;

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr aiImportFile([MarshalAs(UnmanagedType.LPUTF8Str)] string file, uint flags);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void aiReleaseImport(IntPtr scene);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr aiGetErrorString();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void aiGetExtensionList(AiString* list);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nuint aiGetExportFormatCount();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr aiGetExportFormatDescription(nuint index);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void aiReleaseExportFormatDescription(IntPtr desc);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int aiExportScene(IntPtr scene, [MarshalAs(UnmanagedType.LPUTF8Str)] string formatId,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string fileName, uint preprocessing);

        // The structs below are filled by the native library only.
#pragma warning disable CS0649
        internal struct ExportFormatDesc
        {
            public IntPtr Id, Description, FileExtension;
        }

        internal struct AiString
        {
            public uint Length;
            public fixed byte Data[1024];

            public override string ToString()
            {
                fixed (byte* data = Data)
                    return System.Text.Encoding.UTF8.GetString(data, (int)Length);
            }
        }

        [InlineArray(8)]
        internal struct EightPointers
        {
            private IntPtr _first;
        }

        internal struct AiScene
        {
            public uint Flags;
            public AiNode* RootNode;
            public uint NumMeshes;
            public AiMesh** Meshes;
        }

        internal struct AiNode
        {
            public AiString Name;
            public Matrix4x4 Transformation;
            public AiNode* Parent;
            public uint NumChildren;
            public AiNode** Children;
            public uint NumMeshes;
            public int* Meshes;
        }

        internal struct AiMesh
        {
            public uint PrimitiveTypes, NumVertices, NumFaces;
            public Vector3D* Vertices;
            public IntPtr Normals, Tangents, Bitangents;
            public EightPointers Colors, TextureCoords;
            public fixed uint NumUVComponents[8];
            public IntPtr Faces;
            public uint NumBones;
            public AiBone** Bones;
        }

        internal struct AiBone
        {
            public AiString Name;
            public uint NumWeights;
            public IntPtr Armature, Node, Weights;
            public Matrix4x4 OffsetMatrix;
        }
#pragma warning restore CS0649
    }
}
