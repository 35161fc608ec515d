using System.Net;
using System.Net.Sockets;
using Selmelia.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Selmelia.Tests.ContextMenu;

/// <summary>
/// A temporary folder for one context-menu run, in-process: its files, the user profile (settings,
/// licence file, history, which .NET finds through the XDG variables on Linux) and the temp folder
/// (the runner's batch files and its pipe to a running app), so no run touches the real profile or
/// meets another run. Web requests go to a closed loopback port.
/// </summary>
internal sealed class ContextMenuSandbox : IDisposable
{
    private static readonly string[] Variables = ["XDG_DATA_HOME", "XDG_CONFIG_HOME", "TMPDIR"];
    private readonly Dictionary<string, string?> _previous = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly IWebProxy _previousProxy = HttpClient.DefaultProxy;

    public ContextMenuSandbox()
    {
        Root = Directory.CreateTempSubdirectory("selmelia-contextmenu-").FullName;
        Work = Directory.CreateDirectory(Path.Combine(Root, "work")).FullName;
        Temp = Directory.CreateDirectory(Path.Combine(Root, "tmp")).FullName;
        // .NET on Linux answers an empty special folder when it does not exist, so each is created.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "local")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "roaming")).FullName);
        Environment.SetEnvironmentVariable("TMPDIR", Temp);
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port);
        closed.Stop();
    }

    public string Root { get; }

    /// <summary>The folder of the clicked files, where the outputs land.</summary>
    public string Work { get; }

    public string Temp { get; }

    /// <summary>
    /// Runs the arguments that Explorer passes from the registrar's command line, as Program.Main
    /// does: RunAsync waited on on its own thread.
    /// </summary>
    public int Run(params string[] args)
    {
        var code = -1;
        var thread = new Thread(() => code = ContextMenuConversionRunner.RunAsync(["--contextmenu", .. args]).GetAwaiter().GetResult());
        thread.Start();
        thread.Join();
        return code;
    }

    public string WritePng(string name)
    {
        var path = Path.Combine(Work, name);
        using var image = new Image<Rgba32>(64, 48);
        for (var y = 0; y < 48; y++)
        {
            for (var x = 0; x < 64; x++)
            {
                image[x, y] = new Rgba32((byte)(x * 4), (byte)(y * 5), 128);
            }
        }

        image.SaveAsPng(path);
        return path;
    }

    public void Dispose()
    {
        foreach (var (name, value) in _previous)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        HttpClient.DefaultProxy = _previousProxy;
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
