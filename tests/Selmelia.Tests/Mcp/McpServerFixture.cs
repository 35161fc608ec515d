using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ModelContextProtocol.Client;
using Selmelia.Tests.Cli;

namespace Selmelia.Tests.Mcp;

/// <summary>
/// Starts the MCP host (copied beside the tests) once over stdio and once over loopback HTTP, each
/// with SELMELIA_CLI_PATH pointing at the Selmelia-CLI.dll beside it and a temporary user profile (where
/// the CLI keeps its settings, history and licence file), and keeps one client for each. The CLI's
/// web requests (licence server, module downloads) go through a proxy on a closed loopback port, so
/// they fail at once and nothing leaves the machine.
/// </summary>
public sealed class McpServerFixture : IAsyncLifetime
{
    private static readonly string HostDll = Path.Combine(AppContext.BaseDirectory, "Selmelia.McpHost.dll");
    private readonly string _profile = Directory.CreateTempSubdirectory("selmelia-mcp-profile-").FullName;
    private Process? _httpHost;

    public McpClient Stdio { get; private set; } = null!;
    public McpClient Http { get; private set; } = null!;

    public McpClient Client(string transport) => transport == "http" ? Http : Stdio;

    public async Task InitializeAsync()
    {
        var environment = CliSandbox.ProfileEnvironment(_profile).ToDictionary(pair => pair.Key, pair => (string?)pair.Value);
        environment["SELMELIA_CLI_PATH"] = CliProcess.DllPath;

        Stdio = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            Arguments = [HostDll],
            WorkingDirectory = AppContext.BaseDirectory,
            EnvironmentVariables = environment,
        }));

        var port = FreeLoopbackPort();
        var info = new ProcessStartInfo("dotnet")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        foreach (var arg in new[] { HostDll, "--transport", "http", "--host", "127.0.0.1", "--port", port.ToString() })
        {
            info.ArgumentList.Add(arg);
        }

        foreach (var (name, value) in environment)
        {
            info.Environment[name] = value;
        }

        _httpHost = Process.Start(info)!;
        _httpHost.OutputDataReceived += (_, _) => { };
        _httpHost.ErrorDataReceived += (_, _) => { };
        _httpHost.BeginOutputReadLine();
        _httpHost.BeginErrorReadLine();

        var endpoint = new Uri($"http://127.0.0.1:{port}/mcp");
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Http = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = endpoint }));
                break;
            }
            catch (Exception) when (attempt < 60 && !_httpHost.HasExited)
            {
                await Task.Delay(500);
            }
        }
    }

    public async Task DisposeAsync()
    {
        if (Http is not null)
        {
            await Http.DisposeAsync();
        }

        if (Stdio is not null)
        {
            await Stdio.DisposeAsync();
        }

        if (_httpHost is { HasExited: false })
        {
            _httpHost.Kill(entireProcessTree: true);
            await _httpHost.WaitForExitAsync();
        }

        _httpHost?.Dispose();
        Directory.Delete(_profile, recursive: true);
    }

    /// <summary>Calls one tool and returns the envelope that the host puts in the structured content.</summary>
    public async Task<JsonElement> CallAsync(string transport, string tool, Dictionary<string, object?> arguments)
    {
        var result = await Client(transport).CallToolAsync(tool, arguments);
        Assert.NotEqual(true, result.IsError);
        return JsonSerializer.SerializeToElement(result.StructuredContent);
    }

    private static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
