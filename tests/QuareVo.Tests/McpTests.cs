using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using QuareVo.ChatUI.Core.Agent;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.Core.Mcp;

namespace QuareVo.Tests;

/// <summary>Against @modelcontextprotocol/server-everything, installed under tests/QuareVo.Tests/mcp by the README's command.</summary>
public class McpTests
{
    /// <summary>
    /// Resolved once per test class; if the script is missing, every test here fails with the
    /// install hint.
    /// </summary>
    private static readonly string ServerScript = FindServerScript();

    private static McpServerSettings Stdio(string name = "everything") =>
        new() { Name = name, Command = "node", Arguments = [ServerScript, "stdio"] };

    /// <summary>Saves the servers as the Settings window does and builds the manager from what was saved.</summary>
    private static (JsonFileSettingsService Settings, McpClientManager Mcp) FromSettings(params McpServerSettings[] servers)
    {
        var settings = new JsonFileSettingsService();
        settings.Save(new AppSettings { McpServers = [.. servers] });
        return (settings, new McpClientManager(settings.Current.ToMcpServerConfigs()));
    }

    [Fact]
    public async Task StdioToolsAreOfferedByModeAndOnlyStateChangingOnesAsk()
    {
        var (_, mcp) = FromSettings(Stdio());
        await using var _ = mcp;
        var confirmer = new CountingConfirmer();
        var toolset = new AgentToolset(mcp, confirmer);

        var act = await toolset.GetToolsAsync(AgentMode.Act);
        // "echo" asks for confirmation once.
        Assert.Contains("Echo: hello", await act.CallAsync("echo", new { message = "hello" }));
        Assert.Equal(1, confirmer.Asked);
        Assert.Contains("5", await act.CallAsync("get-sum", new { a = 2, b = 3 }));
        // "get-sum" runs without asking, so the count stays at 1.
        Assert.Equal(1, confirmer.Asked);

        var guide = (await toolset.GetToolsAsync(AgentMode.Guide)).Select(t => t.Name).ToList();
        Assert.Contains("get-sum", guide);
        // The tool that asked is left out of Guide; the one that didn't is offered.
        Assert.DoesNotContain("echo", guide);
    }

    [Fact]
    public async Task StreamableHttpServerOnLoopbackConnects()
    {
        // The OS picks a free loopback port, which is released at once for the server to bind.
        var port = FreePort();
        using var server = Process.Start(new ProcessStartInfo("node", [ServerScript, "streamableHttp"])
        {
            Environment = { ["PORT"] = port.ToString() },
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        })!;
        try
        {
            // Polls until the server accepts connections before the manager connects.
            await WaitForPortAsync(port);
            var (_, mcp) = FromSettings(new McpServerSettings
            {
                Name = "http", Transport = McpTransport.Http, HttpMode = McpHttpMode.StreamableHttp,
                Endpoint = $"http://127.0.0.1:{port}/mcp",
            });
            await using var _ = mcp;

            Assert.Contains(await mcp.GetToolsAsync(), t => t.Name == "echo");
            Assert.Empty(mcp.Errors);
        }
        finally
        {
            // Kills the node process together with any children it started.
            server.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task BrokenServersLandInErrorsAndReconfigureReplacesTheSet()
    {
        var (settings, mcp) = FromSettings(
            new McpServerSettings { Name = "remote", Transport = McpTransport.Http, Endpoint = "http://example.com/mcp" },
            new McpServerSettings { Name = "missing", Command = "quarevo-no-such-command" },
            Stdio());
        await using var _ = mcp;

        // One working server still offers its tools while the others fail.
        Assert.Contains(await mcp.GetToolsAsync(), t => t.Name == "echo");
        // Sorted, since the order of the errors isn't fixed.
        Assert.Equal(["missing", "remote"], mcp.Errors.Keys.Order());
        // An HTTP endpoint off loopback is refused instead of connected.
        Assert.Contains("non-loopback", mcp.Errors["remote"]);

        settings.Save(new AppSettings { McpServers = [Stdio("only")] });
        await mcp.ReconfigureAsync(settings.Current.ToMcpServerConfigs());
        // Reconfiguring while that server is still connecting waits for the fetch, then releases its session.
        var connecting = mcp.GetToolsAsync();
        await mcp.ReconfigureAsync(settings.Current.ToMcpServerConfigs());

        Assert.Contains(await connecting, t => t.Name == "get-sum");
        Assert.Contains(await mcp.GetToolsAsync(), t => t.Name == "get-sum");
        // Reconfiguring replaced the old set, so the earlier errors are gone.
        Assert.Empty(mcp.Errors);
    }

    [Fact]
    public async Task DisabledServerIsNotStartedAndOffersNoTools()
    {
        var off = Stdio();
        off.Enabled = false;
        var (_, mcp) = FromSettings(off);
        await using var _ = mcp;

        Assert.Empty(await mcp.GetToolsAsync());
        // A disabled server is never started, so it records no error either.
        Assert.Empty(mcp.Errors);
    }

    private sealed class CountingConfirmer : IActionConfirmer
    {
        public int Asked { get; private set; }
        public bool AutoApprove { get; set; }

        public ValueTask<bool> ConfirmAsync(ActionConfirmationRequest request, CancellationToken cancellationToken = default)
        {
            Asked++;
            return ValueTask.FromResult(true);
        }
    }

    private static string FindServerScript()
    {
        // Walks up from the test output folder until a folder holding mcp/node_modules is found.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var script = Path.Combine(dir.FullName, "mcp", "node_modules", "@modelcontextprotocol", "server-everything", "dist", "index.js");
            if (File.Exists(script)) return script;
        }
        throw new FileNotFoundException("Install the test MCP server first: npm ci --prefix tests/QuareVo.Tests/mcp");
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static async Task WaitForPortAsync(int port)
    {
        // Up to 100 tries, 100 ms apart: about 10 seconds before giving up.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
                await Task.Delay(100);
            }
        }
        throw new TimeoutException($"The MCP server did not listen on port {port}.");
    }
}
