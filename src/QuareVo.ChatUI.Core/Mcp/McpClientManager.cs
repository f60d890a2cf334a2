using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;

namespace QuareVo.ChatUI.Core.Mcp;

/// <summary>
/// Owns the persistent MCP client sessions: one per enabled server, connected
/// lazily and cached for reuse across messages. Disabled servers are neither
/// connected nor listed.
///
/// <para>Supports both transports:</para>
/// <list type="bullet">
///   <item><description><b>Stdio</b> — a server launched as a subprocess.</description></item>
///   <item><description><b>Http</b> — Streamable HTTP or SSE, or auto-detected.
///     Only loopback endpoints are accepted, so user data can't be redirected to a
///     remote host.</description></item>
/// </list>
/// </summary>
public sealed class McpClientManager : IAsyncDisposable
{
    private readonly ILogger<McpClientManager>? _logger;

    /// <summary>
    /// Replaced as a whole list under _sync, never mutated in place, so a snapshot taken before a
    /// reconfigure stays stable for its reader.
    /// </summary>
    private List<Connection> _connections;
    private readonly object _sync = new();

    public McpClientManager(IReadOnlyList<McpServerConfig> configs, ILogger<McpClientManager>? logger = null)
    {
        _logger = logger;
        _connections = configs.Select(c => new Connection(c)).ToList();
    }

    /// <summary>
    /// Per-server connection errors from the last attempt, keyed by server name.
    /// Only servers that failed to start yield an entry (they are dropped from
    /// <see cref="GetToolsAsync"/> too, so the rest of the tools still come
    /// through). Empty once every server connects.
    /// </summary>
    public IReadOnlyDictionary<string, string> Errors
    {
        get
        {
            // Rebuilt on every read; names compare case-insensitively, so two servers differing
            // only in case share one entry.
            var snapshot = Snapshot();
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in snapshot)
                if (!string.IsNullOrEmpty(c.Error))
                    result[c.Config.Name] = c.Error!;
            return result;
        }
    }

    /// <summary>Any one error, or null. Convenient for a single-status surface.</summary>
    public string? LastError
    {
        get
        {
            var e = Errors;
            return e.Count == 0 ? null : e.Values.First();
        }
    }

    /// <summary>Raised after <see cref="ReconfigureAsync"/> replaces the connection set.</summary>
    public event EventHandler? Reconfigured;

    /// <summary>
    /// Tools from all enabled servers, connecting any that aren't connected yet.
    /// A server that fails to start is skipped (its error is kept, see
    /// <see cref="Errors"/>); the rest of the tools are still returned.
    /// </summary>
    public async ValueTask<IReadOnlyList<ModelContextProtocol.Client.McpClientTool>> GetToolsAsync(
        CancellationToken cancellationToken = default)
    {
        var snapshot = Snapshot();
        // Tool names are unique across servers ignoring case; the first server in config order
        // wins and later duplicates are only logged.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ModelContextProtocol.Client.McpClientTool>();
        foreach (var connection in snapshot)
        {
            var tools = await GetServerToolsAsync(connection, cancellationToken);
            foreach (var tool in tools)
            {
                if (seen.Add(tool.Name))
                    result.Add(tool);
                else
                    _logger?.LogWarning("Duplicate MCP tool name '{Tool}' from server '{Name}' ignored.", tool.Name, connection.Config.Name);
            }
        }
        return result;
    }

    private async ValueTask<IReadOnlyList<ModelContextProtocol.Client.McpClientTool>> GetServerToolsAsync(
        Connection connection, CancellationToken cancellationToken)
    {
        if (!connection.Config.Enabled)
            return Array.Empty<ModelContextProtocol.Client.McpClientTool>();

        // Tools are cached once listed, so a server's tool set is fetched once per connection; a
        // failed server leaves Tools null and is retried on the next call.
        if (connection.Tools is not null)
            return connection.Tools;

        // The per-server gate serialises connection attempts, and the recheck inside it avoids a
        // second client when two callers race.
        await connection.Gate.WaitAsync(cancellationToken);
        try
        {
            if (connection.Tools is not null)
                return connection.Tools;

            var transport = CreateTransport(connection.Config);

            connection.Client = await McpClient.CreateAsync(
                transport,
                cancellationToken: cancellationToken);

            var toolList = await connection.Client.ListToolsAsync(cancellationToken: cancellationToken);
            connection.Tools = toolList.ToList();
            // Clears an error left by an earlier failed attempt once this one succeeds.
            connection.Error = null; // healthy again
            _logger?.LogInformation("Connected to MCP server '{Name}' with {Count} tools.", connection.Config.Name, connection.Tools.Count);
            return connection.Tools;
        }
        catch (Exception ex)
        {
            // The error names the endpoint for HTTP servers and the command for stdio servers, so
            // the user can tell which target failed.
            var target = connection.Config.Transport == McpTransport.Http ? connection.Config.Endpoint ?? "(no endpoint)" : connection.Config.Command;
            connection.Error = $"Could not connect to MCP server '{connection.Config.Name}' ({target}): {ex.Message}";
            _logger?.LogError(ex, "Failed to connect to MCP server '{Name}'.", connection.Config.Name);

            // A client whose tool listing failed is released here, so the retry doesn't leak its
            // session or subprocess.
            if (connection.Client is not null)
            {
                try
                {
                    await connection.Client.DisposeAsync();
                }
                catch (Exception disposeEx)
                {
                    _logger?.LogWarning(disposeEx, "Error disposing MCP client '{Name}'.", connection.Config.Name);
                }
                connection.Client = null;
            }

            // Returning an empty list keeps one broken server from failing GetToolsAsync for all
            // the others.
            return Array.Empty<ModelContextProtocol.Client.McpClientTool>();
        }
        finally
        {
            connection.Gate.Release();
        }
    }

    // ---------------------------------------------------------------
    // Transport construction
    // ---------------------------------------------------------------

    private static IClientTransport CreateTransport(McpServerConfig config)
    {
        return config.Transport == McpTransport.Http
            ? CreateHttpTransport(config)
            : CreateStdioTransport(config);
    }

    private static IClientTransport CreateStdioTransport(McpServerConfig config)
    {
        var options = new StdioClientTransportOptions
        {
            Name = config.Name,
            Command = config.Command,
            Arguments = config.Arguments.ToList(),
            WorkingDirectory = config.WorkingDirectory
        };

        return new StdioClientTransport(options);
    }

    private static IClientTransport CreateHttpTransport(McpServerConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.Endpoint))
            throw new InvalidOperationException("HTTP MCP server has no endpoint URL configured.");

        var endpoint = new Uri(config.Endpoint);
        // Checked before any transport is built, so a non-loopback URL fails like a connection
        // error and is recorded in Errors.
        if (!endpoint.IsLoopback)
            throw new InvalidOperationException(
                "Remote (non-loopback) MCP servers are disabled. Use a local endpoint (localhost / 127.0.0.1 / ::1).");

        var options = new HttpClientTransportOptions
        {
            Name = config.Name,
            Endpoint = endpoint,
            TransportMode = config.HttpMode switch
            {
                McpHttpMode.StreamableHttp => HttpTransportMode.StreamableHttp,
                McpHttpMode.Sse => HttpTransportMode.Sse,
                _ => HttpTransportMode.AutoDetect,
            }
        };

        return new HttpClientTransport(options);
    }

    /// <summary>
    /// Replaces the set of configured servers (e.g. after the user edits settings),
    /// disposing the sessions of the previous set.
    /// </summary>
    public async ValueTask ReconfigureAsync(IReadOnlyList<McpServerConfig> configs)
    {
        // The old set is captured before the swap so its clients can be disposed after new callers
        // already see the new set.
        var oldConnections = Snapshot();
        var newConnections = configs.Select(c => new Connection(c)).ToList();

        lock (_sync)
        {
            _connections = newConnections;
        }

        await DisposeConnectionsAsync(oldConnections);
        // Raised only after the old sessions are disposed.
        Reconfigured?.Invoke(this, EventArgs.Empty);
    }

    private List<Connection> Snapshot()
    {
        lock (_sync)
        {
            return _connections;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeConnectionsAsync(Snapshot());
    }

    private async ValueTask DisposeConnectionsAsync(IEnumerable<Connection> connections)
    {
        foreach (var connection in connections)
        {
            // Waits out a fetch still connecting to this server, so its client is disposed here and
            // its Release comes before the gate is disposed.
            await connection.Gate.WaitAsync();
            if (connection.Client is not null)
            {
                try
                {
                    await connection.Client.DisposeAsync();
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Error disposing MCP client '{Name}'.", connection.Config.Name);
                }
                connection.Client = null;
            }
            // The gate is disposed even for servers that never connected, since every Connection
            // creates one.
            connection.Gate.Dispose();
        }
    }

    private sealed class Connection
    {
        public Connection(McpServerConfig config)
        {
            Config = config;
            Gate = new SemaphoreSlim(1, 1);
        }

        public McpServerConfig Config { get; }
        public McpClient? Client { get; set; }
        public IReadOnlyList<ModelContextProtocol.Client.McpClientTool>? Tools { get; set; }
        public string? Error { get; set; }
        public SemaphoreSlim Gate { get; }
    }
}
