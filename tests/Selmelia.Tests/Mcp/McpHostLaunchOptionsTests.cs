/*
 * Checks how McpHostLaunchOptions.Parse reads the MCP host's flags, and that it throws when HTTP
 * transport is paired with a host that is not loopback.
 */
namespace Selmelia.Tests.Mcp;

public sealed class McpHostLaunchOptionsTests
{
    [Theory]
    [InlineData(false, "127.0.0.1", 32100, "/mcp")]
    [InlineData(true, "127.0.0.1", 4000, "/tools", "--transport", "HTTP", "--port", "4000", "--path", "tools")]
    [InlineData(false, "127.0.0.1", 32100, "/mcp", "--path", "  ")]
    [InlineData(true, "localhost", 32100, "/x", "--host", " localhost ", "--path", " /x ", "--transport", "http")]
    [InlineData(true, "[::1]", 32100, "/mcp", "--transport", "http", "--host", "[::1]")]
    [InlineData(false, "0.0.0.0", 32100, "/mcp", "--host", "0.0.0.0")]
    [InlineData(false, "127.0.0.1", 32100, "/mcp", "--transport", "http", "--transport", "stdio")]
    [InlineData(false, "127.0.0.1", 5000, "/b", "--port", "5000", "--port", "abc", "--path", "/a", "--path", "/b")]
    [InlineData(false, "127.0.0.1", 32100, "/mcp", "--port", "0")]
    [InlineData(false, "127.0.0.1", 32100, "/mcp", "--port")]
    public void ParsesFlags(bool http, string host, int port, string path, params string[] args)
    {
        var options = McpHostLaunchOptions.Parse(args);

        Assert.Equal((http, host, port, path), (options.UseHttpTransport, options.Host, options.Port, options.Path));
    }

    /// <summary>
    /// The last --host counts, whatever the flag order.
    /// </summary>
    [Theory]
    [InlineData("--transport", "http", "--host", "0.0.0.0")]
    [InlineData("--host", "example.com", "--transport", "http")]
    [InlineData("--transport", "http", "--host", "127.0.0.1", "--host", "example.com")]
    public void RefusesANonLoopbackHttpHost(params string[] args)
    {
        Assert.Throws<InvalidOperationException>(() => McpHostLaunchOptions.Parse(args));
    }
}
