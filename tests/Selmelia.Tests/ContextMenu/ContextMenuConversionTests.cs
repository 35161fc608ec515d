using System.IO.Compression;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;

namespace Selmelia.Tests.ContextMenu;

/// <summary>
/// "Convert with Selmelia" in Explorer: the arguments of the registrar's command line
/// (--contextmenu --input "%1" --format|--tool {name}) through ContextMenuConversionRunner to the
/// engines, on the Free tier (no licence file in the sandbox, the licence server unreachable).
/// </summary>
public class ContextMenuConversionTests
{
    [Fact]
    public void MenuEntryConvertsTheClickedFileBesideIt()
    {
        using var sandbox = new ContextMenuSandbox();
        var input = sandbox.WritePng("photo.png");

        var code = sandbox.Run("--input", input, "--format", "jpg");

        Assert.Equal(0, code);
        using var image = Image.Load(Path.Combine(sandbox.Work, "photo.jpg"), out var format);
        Assert.IsType<JpegFormat>(format);
        Assert.Equal((64, 48), (image.Width, image.Height));
    }

    /// <summary>
    /// The runner's own rules. {a} and {b} are two clicked PNGs in the folder "work"; a seeded batch
    /// file stands for the process Explorer started for {b} of the same selection, which registered
    /// itself there first (the free gate counts its lines; compress reads them as paths).
    /// </summary>
    [Theory]
    // Entries above the Free tier are refused: no output, and no error exit.
    [InlineData("--input {a} --tool rembg", null, 0, "a.png,b.png,c.xyz")]
    [InlineData("--input {a} --format archive --tool compress-7z", null, 0, "a.png,b.png,c.xyz")]
    // Two files selected: a Free conversion refuses the batch; compress builds one archive of both, named after the folder.
    [InlineData("--input {a} --format jpg", "SelmeliaContextMenuBatch.tmp", 0, "a.png,b.png,c.xyz")]
    [InlineData("--input {a} --format archive --tool compress-zip", "SelmeliaCompressBatch.tmp", 0, "a.png,b.png,c.xyz,work.zip")]
    // Argument errors: no input path, a missing file, a folder for a conversion, a type no category takes.
    [InlineData("--format jpg --input", null, 1, "a.png,b.png,c.xyz")]
    [InlineData("--input {work}/missing.png --format jpg", null, 1, "a.png,b.png,c.xyz")]
    [InlineData("--input {work} --format jpg", null, 1, "a.png,b.png,c.xyz")]
    [InlineData("--input {work}/c.xyz --format jpg", null, 1, "a.png,b.png,c.xyz")]
    public void RunnerRules(string arguments, string? otherProcessBatchFile, int expectedCode, string expectedFiles)
    {
        using var sandbox = new ContextMenuSandbox();
        var a = sandbox.WritePng("a.png");
        var b = sandbox.WritePng("b.png");
        File.WriteAllText(Path.Combine(sandbox.Work, "c.xyz"), "?");
        if (otherProcessBatchFile != null)
        {
            File.WriteAllText(Path.Combine(sandbox.Temp, otherProcessBatchFile), b + Environment.NewLine);
        }

        var args = arguments.Replace("{a}", a).Replace("{work}", sandbox.Work).Split(' ');
        var code = sandbox.Run(args);

        Assert.Equal(expectedCode, code);
        Assert.Equal(expectedFiles, string.Join(',', Directory.GetFiles(sandbox.Work).Select(Path.GetFileName).Order()));
        var zip = Path.Combine(sandbox.Work, "work.zip");
        if (File.Exists(zip))
        {
            using var archive = ZipFile.OpenRead(zip);
            Assert.Equal(["a.png", "b.png"], archive.Entries.Select(e => e.Name).Order());
        }
    }

    /// <summary>
    /// A compress clicked while the process of an earlier compress still builds its archive (here a
    /// thread holding the runner's compress gate for 3 s) waits its turn instead of doing nothing.
    /// </summary>
    [Fact]
    public void CompressDuringAnEarlierCompressWaitsAndStillArchives()
    {
        using var sandbox = new ContextMenuSandbox();
        var a = sandbox.WritePng("a.png");
        using var held = new ManualResetEventSlim();
        var earlier = new Thread(() =>
        {
            using var gate = new Mutex(false, @"Global\SelmeliaContextMenuCompressGate");
            gate.WaitOne();
            held.Set();
            Thread.Sleep(3000);
            gate.ReleaseMutex();
        });
        earlier.Start();
        held.Wait();

        var code = sandbox.Run("--input", a, "--format", "archive", "--tool", "compress-zip");
        earlier.Join();

        Assert.Equal(0, code);
        Assert.Equal("a.png,a.zip", string.Join(',', Directory.GetFiles(sandbox.Work).Select(Path.GetFileName).Order()));
    }
}
