/*
 * Starts the MCP server over stdio, or over HTTP on a loopback address when asked to by the
 * command line. Arguments are parsed first, and Parse can stop startup before any host is built.
 * Both modes register the same CliLocator and CliRunner singletons and the SelmeliaTools tool set,
 * with serializer options that resolve Selmelia types from the source-generated context.
 * McpHostLaunchOptions is immutable; each recognised flag produces a new copy, and the loopback
 * rule is checked only after every argument has been read.
 */
using Selmelia.McpHost;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using Microsoft.Extensions.Hosting;
using System.Text.Json;

// Throws InvalidOperationException for HTTP on a non-loopback host, which ends the process before
// any transport is opened.
McpHostLaunchOptions launchOptions = McpHostLaunchOptions.Parse(args);

if (launchOptions.UseHttpTransport)
{
    // Used only when --transport http was given; every other value, and no flag at all, selects
    // stdio.
    await RunHttpServerAsync(launchOptions);
}
else
{
    await RunStdIoServerAsync();
}

// ── Host setup ─────────────────────────────────────────────────────────────

internal partial class Program
{
    internal static async Task RunStdIoServerAsync()
    {
        HostApplicationBuilder builder = Host.CreateApplicationBuilder();
        JsonSerializerOptions jsonOptions = CreateJsonOptions();

        // IMPORTANT: MCP servers must NOT write to stdout. Any informational
        // or diagnostic logging to stdout breaks the JSON-RPC protocol
        // (the client reports "No server info found" because the first bytes
        // on stdout are log lines instead of a JSON-RPC response).
        builder.Logging.ClearProviders();

        // Register Selmelia runtime services
        builder.Services.AddSingleton<CliLocator>();
        // One CliRunner serves every tool call, which works because its only state is the locator.
        builder.Services.AddSingleton<CliRunner>();

        // Register MCP server with the standard Selmelia tool surface.
        builder.Services
            .AddMcpServer()
            .WithStdioServerTransport()
            .WithTools<SelmeliaTools>(serializerOptions: jsonOptions);

        IHost host = builder.Build();
        await host.RunAsync();
    }

    internal static async Task RunHttpServerAsync(McpHostLaunchOptions launchOptions)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        JsonSerializerOptions jsonOptions = CreateJsonOptions();

        // As with stdio mode, diagnostics on this in-process HTTP MCP server must
        // not pollute any subprocess-style transport wiring.
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://{launchOptions.Host}:{launchOptions.Port}");

        // Register Selmelia runtime services
        builder.Services.AddSingleton<CliLocator>();
        builder.Services.AddSingleton<CliRunner>();

        // Register the same MCP tool surface over loopback HTTP for desktop integrations.
        builder.Services
            .AddMcpServer()
            .WithHttpTransport()
            .WithTools<SelmeliaTools>(serializerOptions: jsonOptions);

        WebApplication app = builder.Build();
        // The MCP endpoint is served only at the configured path, /mcp by default.
        app.MapMcp(launchOptions.Path);
        await app.RunAsync();
    }

    /// <summary>
    /// Copies the MCP defaults and puts the Selmelia source-generated context first, so Selmelia
    /// types resolve from it before the default resolvers.
    /// </summary>
    internal static JsonSerializerOptions CreateJsonOptions()
    {
        // The copy leaves the shared McpJsonUtilities.DefaultOptions untouched when the resolver
        // chain is changed below.
        JsonSerializerOptions jsonOptions = new(ModelContextProtocol.McpJsonUtilities.DefaultOptions);
        jsonOptions.TypeInfoResolverChain.Insert(0, SelmeliaJsonContext.Default);
        return jsonOptions;
    }
}

/// <summary>
/// Each With method returns a new instance that copies the other three settings, so the last
/// occurrence of a repeated flag wins.
/// </summary>
internal sealed class McpHostLaunchOptions
{
    public bool UseHttpTransport { get; init; }
    public string Host { get; init; } = "127.0.0.1";
    public int Port { get; init; } = 32100;
    public string Path { get; init; } = "/mcp";

    public static McpHostLaunchOptions Parse(string[] args)
    {
        McpHostLaunchOptions options = new();

        // Flags are matched exactly and case-sensitively; unknown arguments are skipped.
        for (int index = 0; index < args.Length; index++)
        {
            string arg = args[index];
            if (string.Equals(arg, "--transport", StringComparison.Ordinal))
            {
                // A flag given as the last argument, with no value after it, is ignored.
                if (index + 1 >= args.Length)
                {
                    continue;
                }

                // The pre-increment consumes the value so the loop does not read it again as a
                // flag.
                string requestedTransport = args[++index];
                options = options.WithTransport(requestedTransport);
                continue;
            }

            if (string.Equals(arg, "--host", StringComparison.Ordinal))
            {
                if (index + 1 >= args.Length)
                {
                    continue;
                }

                options = options.WithHost(args[++index]);
                continue;
            }

            if (string.Equals(arg, "--port", StringComparison.Ordinal))
            {
                // A non-numeric port is not consumed. For example, in "--port abc --host h", "abc"
                // is then read as an unknown argument and skipped, and --host is still applied.
                if (index + 1 >= args.Length || !int.TryParse(args[index + 1], out int requestedPort))
                {
                    continue;
                }

                index++;
                // WithPort swaps zero or negative values for 32100.
                options = options.WithPort(requestedPort);
                continue;
            }

            if (string.Equals(arg, "--path", StringComparison.Ordinal))
            {
                if (index + 1 < args.Length)
                {
                    options = options.WithPath(args[++index]);
                }
            }
        }

        // Checked after all flags, so their order does not matter; stdio mode accepts any host
        // because the host is not used there.
        if (options.UseHttpTransport && !IsLoopbackHost(options.Host))
        {
            throw new InvalidOperationException("HTTP transport only supports loopback hosts in this build. Use 127.0.0.1, localhost, or ::1.");
        }

        return options;
    }

    private McpHostLaunchOptions WithTransport(string transport)
    {
        return new McpHostLaunchOptions
        {
            UseHttpTransport = string.Equals(transport, "http", StringComparison.OrdinalIgnoreCase),
            Host = Host,
            Port = Port,
            Path = Path
        };
    }

    private McpHostLaunchOptions WithHost(string host)
    {
        return new McpHostLaunchOptions
        {
            UseHttpTransport = UseHttpTransport,
            Host = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host.Trim(),
            Port = Port,
            Path = Path
        };
    }

    private McpHostLaunchOptions WithPort(int port)
    {
        return new McpHostLaunchOptions
        {
            UseHttpTransport = UseHttpTransport,
            Host = Host,
            Port = port > 0 ? port : 32100,
            Path = Path
        };
    }

    private McpHostLaunchOptions WithPath(string path)
    {
        // Paths are trimmed and given a leading slash. For example, "api" becomes "/api", and a
        // blank value becomes "/mcp".
        string normalizedPath = string.IsNullOrWhiteSpace(path) ? "/mcp" : path.Trim();
        if (!normalizedPath.StartsWith("/", StringComparison.Ordinal))
        {
            normalizedPath = "/" + normalizedPath;
        }

        return new McpHostLaunchOptions
        {
            UseHttpTransport = UseHttpTransport,
            Host = Host,
            Port = Port,
            Path = normalizedPath
        };
    }

    private static bool IsLoopbackHost(string host)
    {
        // Case-insensitive, so "LOCALHOST" passes; the IPv6 loopback is accepted with or without
        // brackets.
        return string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "[::1]", StringComparison.OrdinalIgnoreCase);
    }
}
