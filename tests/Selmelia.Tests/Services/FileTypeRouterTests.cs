/*
 * Checks how files are sent to conversion tabs: GetTargetTab for single names and RouteFiles for
 * mixed lists of files, folders and archives.
 */
using Selmelia.Utilities;

namespace Selmelia.Tests.Services;

[Collection(ServicesCollection.Name)]
public class FileTypeRouterTests(TempProfile profile)
{
    [Theory]
    [InlineData("song.mp3", "ImageConversion", "AudioConversion")]
    [InlineData("song.mp3", "SubtitleConversion", null)]
    [InlineData("clip.GIF", "ImageConversion", null)]
    [InlineData("clip.gif", "DocumentConversion", "VideoConversion")]
    [InlineData("voice.opus", "AudioConversion", null)]
    [InlineData("book.EPUB", "DocumentConversion", "eBookConversion")]
    [InlineData("mesh.stl", "ImageConversion", "ModelConversion")]
    [InlineData("notes.unknownext", "ImageConversion", null)]
    [InlineData("README", "VideoConversion", null)]
    public void GetTargetTabMovesOnlyFilesTheCurrentTabCannotTake(string file, string currentTab, string? expected)
    {
        // Null means the file stays, either because the current tab accepts it or because no tab
        // claims it; GIF and EPUB rows show extensions match regardless of case, and a gif moves
        // only from a tab that rejects it.
        Assert.Equal(expected, FileTypeRouter.GetTargetTab(file, currentTab));
    }

    [Fact]
    public void RouteFilesExpandsFoldersAndSetsArchivesAside()
    {
        var folder = profile.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        var photo = Path.Combine(folder, "photo.png");
        var song = Path.Combine(folder, "sub", "song.flac");
        var archive = Path.Combine(folder, "bundle.zip");
        var unknown = Path.Combine(folder, "data.unknownext");
        foreach (var path in new[] { photo, song, archive, unknown })
        {
            File.WriteAllText(path, "x");
        }

        // The folder is expanded into its files, sub included, while missing.png is dropped; the
        // unknown extension stays on the current tab and the zip goes under _ExtractAndRoute
        // because extractArchives is true.
        var routed = FileTypeRouter.RouteFiles([folder, Path.Combine(folder, "missing.png")], "ImageConversion", extractArchives: true);

        Assert.Equal([unknown, photo], routed["ImageConversion"].Order());
        Assert.Equal([song], routed["AudioConversion"]);
        Assert.Equal([archive], routed["_ExtractAndRoute"]);
        Assert.Equal(3, routed.Count);
    }
}
