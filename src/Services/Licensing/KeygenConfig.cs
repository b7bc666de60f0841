namespace IgraphMcp.Services.Licensing;

/// <summary>
/// Account, product and policy of the licence service, and the address of its API. The address
/// is read from MCP_IGRAPH_LICENSE_API, so that a run can point the client at another server.
/// </summary>
public class KeygenConfig
{
    public const string ApiUrlVariable = "MCP_IGRAPH_LICENSE_API";
    public const string DefaultApiUrl = "https://api.keygen.sh/v1";

    public string AccountSlug { get; } = "mcp-igraph";
    public string ProductId { get; } = "mcp-igraph";
    public string PolicyId { get; } = "mcp-igraph-node-locked";

    /// <summary>API root without a trailing slash; an empty setting means the default.</summary>
    public string ApiUrl { get; } = (Environment.GetEnvironmentVariable(ApiUrlVariable) is { Length: > 0 } url
        ? url : DefaultApiUrl).TrimEnd('/');
}
