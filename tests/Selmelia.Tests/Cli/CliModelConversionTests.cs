/*
 * Writes a unit cube as OBJ text, converts it through the CLI to STL, GLB, glTF and PLY, and
 * parses the written files. The tests count facets, vertices and indices there and compare corner
 * coordinates. Corners builds the expected corners and Vertices reads the written ones, both as
 * sorted sets of "x y z" strings, so vertex order and repeated vertices do not affect the
 * comparison.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Selmelia.Tests.Cli;

/// <summary>3D model conversion through the native Assimp library, read back from the files it writes.</summary>
public class CliModelConversionTests
{
    /// <summary>A unit cube from (0,0,0) to (1,1,1): eight corners, six quads.</summary>
    private const string CubeObj = """
        v 0 0 0
        v 1 0 0
        v 1 1 0
        v 0 1 0
        v 0 0 1
        v 1 0 1
        v 1 1 1
        v 0 1 1
        f 1 4 3 2
        f 5 6 7 8
        f 1 2 6 5
        f 2 3 7 6
        f 3 4 8 7
        f 4 1 5 8
        """;

    /// <summary>With the default options the cube is triangulated and centred at the origin.</summary>
    [Fact]
    public void ObjToStlWritesTheCubesTwelveTrianglesAndCorners()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WriteText("cube.obj", CubeObj);

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "stl");

        // Passing stderr as the message shows the CLI's error output whenever the exit code is not
        // 0.
        Assert.True(code == 0, stderr);
        var stl = File.ReadAllLines(sandbox.PathOf("cube.stl")).Select(l => l.Trim()).ToList();
        // Six quads split into two triangles each give 12 facets, and each facet in the text STL
        // starts with "facet normal".
        Assert.Equal(12, stl.Count(l => l.StartsWith("facet normal")));
        // Text STL repeats a corner in every triangle that uses it (36 vertex lines), and the set
        // collapses these to the 8 centred corners at ±0.5.
        Assert.Equal(Corners(0.5), Vertices(stl.Where(l => l.StartsWith("vertex ")).Select(l => l["vertex ".Length..])));
    }

    [Fact]
    public void ObjToGlbKeepsTheCubesVerticesAndTriangles()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WriteText("cube.obj", CubeObj);

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "glb");

        Assert.True(code == 0, stderr);
        var glb = File.ReadAllBytes(sandbox.PathOf("cube.glb"));
        Assert.Equal("glTF", Encoding.ASCII.GetString(glb, 0, 4));
        // A GLB starts with a 12-byte header (magic, version, total length), followed by the first
        // chunk's length at byte 12 and its type at byte 16. That chunk's JSON therefore begins at
        // byte 20.
        var gltf = JsonNode.Parse(Encoding.UTF8.GetString(glb, 20, BitConverter.ToInt32(glb, 12)))!;
        var primitive = gltf["meshes"]![0]!["primitives"]![0]!;
        // 8 positions means each corner is kept as one shared vertex. 36 indices are the 12
        // triangles times 3 corners.
        Assert.Equal(8, (int)gltf["accessors"]![(int)primitive["attributes"]!["POSITION"]!]!["count"]!);
        Assert.Equal(36, (int)gltf["accessors"]![(int)primitive["indices"]!]!["count"]!);
    }

    /// <summary>Assimp works on a copy in an ASCII-only folder; a glTF's buffer file must go with it both ways.</summary>
    [Fact]
    public void GltfWithItsBufferFileConvertsInANonAsciiFolder()
    {
        using var sandbox = new CliSandbox();
        // The "è" in the folder name makes the input path non-ASCII.
        var input = sandbox.WriteText("modèles/cube.obj", CubeObj);

        var (toGltf, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "gltf");
        Assert.True(toGltf == 0, stderr);
        var gltf = JsonNode.Parse(File.ReadAllText(sandbox.PathOf("modèles/cube.gltf")))!;
        // The buffer file named by buffers[0].uri must have been written beside the .gltf, inside
        // the same non-ASCII folder.
        Assert.True(File.Exists(sandbox.PathOf("modèles/" + (string)gltf["buffers"]![0]!["uri"]!)));
        // Converting the .gltf back to STL succeeds only if its buffer file is found and read with
        // it.
        var (toStl, _, stderrStl) = sandbox.Run("convert", "--input", sandbox.PathOf("modèles/cube.gltf"), "--output-format", "stl");

        Assert.True(toStl == 0, stderrStl);
        Assert.Equal(12, File.ReadLines(sandbox.PathOf("modèles/cube.stl")).Count(l => l.Trim().StartsWith("facet normal")));
    }

    /// <summary>The scale multiplies the centred cube, so its corners move from ±0.5 to ±1.</summary>
    [Fact]
    public void ScaleMultiplierIsSeenInTheWrittenCoordinates()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WriteText("cube.obj", CubeObj);

        var (code, _, stderr) = sandbox.Run("convert", "--input", input, "--output-format", "ply", "--set", "scaleMultiplier=2");

        Assert.True(code == 0, stderr);
        var ply = File.ReadAllLines(sandbox.PathOf("cube.ply"));
        // The PLY header's "element vertex N" line gives how many vertex lines follow
        // "end_header". The other header lines are not read.
        var vertexCount = int.Parse(ply.Single(l => l.StartsWith("element vertex "))["element vertex ".Length..]);
        var body = Array.IndexOf(ply, "end_header") + 1;
        // Centred corners at ±0.5 times a scaleMultiplier of 2 give ±1.
        Assert.Equal(Corners(1), Vertices(ply.Skip(body).Take(vertexCount)));
    }

    /// <summary>
    /// Two values per axis give 2 x 2 x 2 = 8 strings, e.g. "-0.5 -0.5 -0.5" for half = 0.5.
    /// </summary>
    private static SortedSet<string> Corners(double half) =>
        new(from x in new[] { -half, half } from y in new[] { -half, half } from z in new[] { -half, half } select $"{x} {y} {z}");

    /// <summary>
    /// Only the first three numbers of each line are kept, so any normals or colours that follow on
    /// a PLY line are ignored. Each number is parsed invariantly and printed again, so "0.500000"
    /// becomes "0.5" and matches the text Corners produces; the set drops repeats.
    /// </summary>
    private static SortedSet<string> Vertices(IEnumerable<string> lines) =>
        new(lines.Select(l => string.Join(' ', l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(3).Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)))));
}
