using System.Text.Json;
using IgraphMcp.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// Tests change environment variables that the licence check reads, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IgraphMcp.Tests;

/// <summary>
/// Builds the tool classes from the services that the start registers (Program.ConfigureServices),
/// as the MCP server does for each call, and reads their JSON answers.
/// </summary>
public sealed class TestHost
{
    public IHost Host { get; }

    public TestHost()
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        Program.ConfigureServices(builder);
        builder.Logging.ClearProviders();
        Host = builder.Build();
    }

    public T Tool<T>() => ActivatorUtilities.CreateInstance<T>(Host.Services);

    public GroupedGraphTools Grouped => Tool<GroupedGraphTools>();

    public static JsonElement Call(Func<string, string, string> tool, string action, object parameters)
    {
        var answer = tool(action, parameters as string ?? JsonSerializer.Serialize(parameters));
        return JsonDocument.Parse(answer).RootElement;
    }

    /// <summary>Creates a graph with the build tool and returns its id.</summary>
    public int Graph(object parameters, string action = "create_famous") =>
        Call(Grouped.Build, action, parameters).GetProperty("graphId").GetInt32();

    /// <summary>An undirected (or directed) graph with vertices 0..n-1 and the given edges.</summary>
    public int Edges(int n, (int, int)[] edges, bool directed = false)
    {
        var id = Graph(new { name = "g", directed }, "create_graph");
        if (n > 0)
            Call(Grouped.Build, "add_vertices", new { graphId = id, count = n });
        var list = JsonSerializer.Serialize(edges.Select(e => new { source = e.Item1, target = e.Item2 }));
        Call(Grouped.Build, "add_edges", new { graphId = id, edgesJson = list });
        return id;
    }
}
