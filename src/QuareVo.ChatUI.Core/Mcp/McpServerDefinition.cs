namespace QuareVo.ChatUI.Core.Mcp;

/// <summary>Which MCP transport a server definition uses.</summary>
public enum McpTransport
{
    /// <summary>Spawn a local process and speak JSON-RPC over its stdin/stdout.</summary>
    Stdio,

    /// <summary>Connect to a remote server over Server-Sent Events / streamable HTTP.</summary>
    Http
}

/// <summary>
/// Which wire dialect a remote <see cref="McpTransport.Http"/> MCP server speaks.
/// </summary>
public enum McpHttpMode
{
    StreamableHttp,
    Sse,
    /// <summary>
    /// AutoDetect names no dialect itself; it stands for picking StreamableHttp or Sse.
    /// </summary>
    AutoDetect
}
