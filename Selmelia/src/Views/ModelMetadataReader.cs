/*
 * Imports a 3D model with Assimp and totals vertex and face counts over all its meshes, returning
 * (0, 0) when there are no meshes or the import fails.
 */
using Assimp;
using System;
using System.Linq;

namespace Selmelia.Views
{
    internal static class ModelMetadataReader
    {
        public static (int Vertices, int Faces) Read(string path)
        {
            try
            {
                using var ctx = new AssimpContext();
                // No post-processing runs, so the counts reflect the file as stored; triangulating
                // would change the face count.
                var scene = ctx.ImportFile(path, PostProcessSteps.None);
                if (scene == null || !scene.HasMeshes)
                    return (0, 0);

                int vertices = scene.Meshes.Sum(m => m.VertexCount);
                int faces = scene.Meshes.Sum(m => m.FaceCount);
                return (vertices, faces);
            }
            catch (AssimpException)
            {
                return (0, 0);
            }
            catch (Exception)
            {
                return (0, 0);
            }
        }
    }
}
