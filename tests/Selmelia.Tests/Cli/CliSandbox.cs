using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Selmelia.Tests.Cli;

/// <summary>
/// A temporary folder for one test: its input and output files, and the user profile where the CLI
/// keeps its settings, history, licence file and module folder, so no run touches the real profile.
/// Its web requests (licence server, connectivity check, module downloads) go through a proxy on a
/// closed loopback port, so they fail at once and nothing leaves the machine.
/// </summary>
internal sealed class CliSandbox : IDisposable
{
    private readonly Dictionary<string, string> _environment;

    /// <param name="withTools">Links each outside program that .ci/setup-tools put in the user's module
    /// root into this profile's own (its tools folder), so the CLI finds them here too.</param>
    public CliSandbox(bool withTools = false)
    {
        Root = Directory.CreateTempSubdirectory("selmelia-cli-").FullName;
        _environment = ProfileEnvironment(Path.Combine(Root, "profile"));
        LocalAppData = _environment["LOCALAPPDATA"];
        if (withTools)
        {
            var tools = Directory.CreateDirectory(Path.Combine(LocalAppData, "Selmelia", "Resources", "tools")).FullName;
            var userTools = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selmelia", "Resources", "tools");
            foreach (var tool in Directory.GetDirectories(userTools))
            {
                Directory.CreateSymbolicLink(Path.Combine(tools, Path.GetFileName(tool)), tool);
            }
        }
    }

    /// <summary>
    /// The variables that give a CLI process this user profile, with its local and roaming folders,
    /// and send its web requests to a proxy on a closed loopback port.
    /// </summary>
    public static Dictionary<string, string> ProfileEnvironment(string profile)
    {
        // .NET on Linux answers an empty LocalApplicationData when the folder does not exist (the
        // CLI would then write beside its working directory), so each folder is created here.
        var local = Directory.CreateDirectory(Path.Combine(profile, "local")).FullName;
        var roaming = Directory.CreateDirectory(Path.Combine(profile, "roaming")).FullName;
        var closedPort = new TcpListener(IPAddress.Loopback, 0);
        closedPort.Start();
        var proxy = "http://127.0.0.1:" + ((IPEndPoint)closedPort.LocalEndpoint).Port;
        closedPort.Stop();
        var environment = new Dictionary<string, string>
        {
            ["HOME"] = profile,
            ["USERPROFILE"] = profile,
            ["XDG_DATA_HOME"] = local,
            ["LOCALAPPDATA"] = local,
            ["XDG_CONFIG_HOME"] = roaming,
            ["APPDATA"] = roaming,
        };
        // .NET reads the lower-case names first, so both spellings are set.
        foreach (var (name, value) in new[] { ("http_proxy", proxy), ("https_proxy", proxy), ("all_proxy", proxy), ("no_proxy", string.Empty) })
        {
            environment[name] = value;
            environment[name.ToUpperInvariant()] = value;
        }

        return environment;
    }

    public string Root { get; }

    /// <summary>What the CLI sees as LocalApplicationData (its files go under "Selmelia" there).</summary>
    public string LocalAppData { get; }

    public string PathOf(string name) => Path.Combine(Root, name);

    public (int ExitCode, string StdOut, string StdErr) Run(params string[] args) => CliProcess.Run(_environment, args);

    /// <summary>Runs with --json and parses stdout, which then holds only the result object.</summary>
    public (int ExitCode, JsonNode Json) RunJson(params string[] args)
    {
        var (code, stdout, stderr) = Run([.. args, "--json"]);
        var json = JsonNode.Parse(stdout) ?? throw new InvalidOperationException("No JSON on stdout: " + stderr);
        return (code, json);
    }

    public string WriteText(string name, string content)
    {
        var path = PathOf(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>A small PNG with a colour gradient, so encoders have something to keep.</summary>
    public string WritePng(string name, int width = 64, int height = 48)
    {
        var path = PathOf(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var image = new Image<Rgba32>(width, height);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                image[x, y] = new Rgba32((byte)(x * 4), (byte)(y * 5), 128);
            }
        }

        image.SaveAsPng(path);
        return path;
    }

    /// <summary>A one-page PDF showing that many PNG images, one above the other.</summary>
    public string WritePdfWithImages(string name, int count)
    {
        var png = new MemoryStream();
        using (var image = new Image<Rgba32>(64, 48, new Rgba32(200, 40, 40)))
        {
            image.SaveAsPng(png);
        }

        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        for (var i = 0; i < count; i++)
        {
            page.AddPng(png.ToArray(), new PdfRectangle(72, 600 - i * 200, 264, 744 - i * 200));
        }

        var path = PathOf(name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
