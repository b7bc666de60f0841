/*
 * Serves one MCP tool for Eulerian and Hamiltonian paths on stored graphs. Each call parses
 * paramsJson, selects a handler by lower-cased action, fetches the graph by id from GraphStore and
 * asks GraphAnalyzer. The Eulerian handlers run the analyzer's existence check before any path
 * search. The Hamiltonian handlers bound exhaustive search with a vertex limit that defaults to 12
 * and can be overridden with maxVertices.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Text.Json;
using IgraphMcp.Models;
using IgraphMcp.Services;
using IgraphMcp.Services.Analytics;

namespace IgraphMcp.Tools;

[McpServerToolType]
public class PathTools
{
    private readonly GraphStore _graphStore;
    private readonly GraphAnalyzer _graphAnalyzer;

    public PathTools(GraphStore graphStore, GraphAnalyzer graphAnalyzer)
    {
        _graphStore = graphStore;
        _graphAnalyzer = graphAnalyzer;
    }

    [McpServerTool(Name = "mcp_igraph_paths")]
    [Description(@"Tools for Eulerian and Hamiltonian paths and cycles.

ACTIONS:
- is_eulerian: Check if graph has Eulerian path/cycle (graphId: int)
- eulerian_path: Find an Eulerian path using Hierholzer's algorithm (graphId: int)
- is_hamiltonian: Check if graph has Hamiltonian path (graphId: int, maxVertices?: int)
- hamiltonian_path: Find a Hamiltonian path if exists (graphId: int, maxVertices?: int)

DEFINITIONS:
- Eulerian path: visits every EDGE exactly once
- Eulerian cycle: Eulerian path that returns to start
- Hamiltonian path: visits every VERTEX exactly once
- Hamiltonian cycle: Hamiltonian path that returns to start

Example: action='is_eulerian', paramsJson='{""graphId"":1}'
Example: action='eulerian_path', paramsJson='{""graphId"":1}'
Example: action='is_hamiltonian', paramsJson='{""graphId"":1}'")]
    public string Paths(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson
    )
    {
        try
        {
            using var paramsDoc = JsonDocument.Parse(paramsJson);
            var root = paramsDoc.RootElement;

            return action.ToLower() switch
            {
                "is_eulerian" => CheckEulerian(root),
                "eulerian_path" => FindEulerianPath(root),
                "is_hamiltonian" => CheckHamiltonian(root),
                "hamiltonian_path" => FindHamiltonianPath(root),
                _ => JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Unknown action: {action}. Valid actions: is_eulerian, eulerian_path, is_hamiltonian, hamiltonian_path",
                }),
            };
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Invalid JSON: {ex.Message}",
            });
        }
    }

    /// <summary>
    /// The analyzer returns existence, a cycle flag and the start and end vertices, all passed
    /// through unchanged.
    /// </summary>
    private string CheckEulerian(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var (hasEulerian, isCycle, start, end) = _graphAnalyzer.CheckEulerian(graph);

        // Picks the degree rule that matches the graph's directedness; the sentence is appended to
        // every reason below.
        var condition = graph.IsDirected
            ? "For directed graphs: Eulerian cycle exists if all vertices have equal in/out degree. " +
              "Eulerian path exists if at most one vertex has out-in=1 and at most one has in-out=1."
            : "For undirected graphs: Eulerian cycle exists if all vertices have even degree. " +
              "Eulerian path exists if exactly 0 or 2 vertices have odd degree.";

        // The reason depends on three cases: no Eulerian path, a cycle, or an open path naming its
        // endpoints.
        var reason = !hasEulerian
            ? $"No Eulerian path exists. {condition}"
            : isCycle
                ? $"Eulerian cycle exists (start/end at any vertex with edges). {condition}"
                : $"Eulerian path exists from vertex {start} to vertex {end}. {condition}";

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            hasEulerian,
            isCycle,
            startVertex = start,
            endVertex = end,
            edges = graph.EdgeCount,
            isDirected = graph.IsDirected,
            reason,
        });
    }

    /// <summary>
    /// The existence check comes first, and FindEulerianPath runs only when it succeeds. The
    /// isCycle flag from that check selects the cycle or path wording.
    /// </summary>
    private string FindEulerianPath(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var (hasEulerian, isCycle, start, end) = _graphAnalyzer.CheckEulerian(graph);
        if (!hasEulerian)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = "No Eulerian path exists",
                hasEulerian = false,
            });
        }

        var path = _graphAnalyzer.FindEulerianPath(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            path,
            pathLength = path.Count,
            edges = graph.EdgeCount,
            isCycle,
            reason = isCycle
                ? $"Found Eulerian cycle visiting all {graph.EdgeCount} edges."
                : $"Found Eulerian path visiting all {graph.EdgeCount} edges.",
        });
    }

    /// <summary>
    /// maxVertices defaults to 12 and is passed to the analyzer, which returns a guarantee flag, a
    /// none flag and an optional path.
    /// </summary>
    private string CheckHamiltonian(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var maxVertices = p.TryGetProperty("maxVertices", out var maxEl) ? maxEl.GetInt32() : 12;
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var (isGuaranteed, isNone, path) = _graphAnalyzer.CheckHamiltonian(graph, maxVertices);

        // The order of checks matters: a found path outranks a theorem-based guarantee, which
        // outranks a proven absence. Only when all three fail is the result undetermined.
        string status;
        if (isGuaranteed && path != null)
            status = "FOUND - Hamiltonian path exists";
        else if (isGuaranteed)
            status = "GUARANTEED - Sufficient conditions (Ore/Dirac) are met";
        else if (isNone)
            status = "NONE - No Hamiltonian path exists";
        else
            status = "UNDETERMINED - Graph too large for exhaustive search, conditions inconclusive";

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            isGuaranteed,
            isNone,
            status,
            hamiltonianPath = path,
            vertices = graph.VertexCount,
            searchLimit = maxVertices,
            reason = isGuaranteed
                ? path != null
                    ? $"Found Hamiltonian path: {string.Join(" → ", path)}"
                    : "Ore's or Dirac's theorem guarantees existence (graph too large to enumerate)"
                : isNone
                    ? "Exhaustive search found no Hamiltonian path"
                    : $"Graph has {graph.VertexCount} vertices (limit {maxVertices} for exhaustive search). Sufficient conditions not met.",
        });
    }

    /// <summary>
    /// Graphs with more vertices than maxVertices (default 12) are refused before any search, so a
    /// 13-vertex graph fails under the default.
    /// </summary>
    private string FindHamiltonianPath(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var maxVertices = p.TryGetProperty("maxVertices", out var maxEl) ? maxEl.GetInt32() : 12;
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        // Hamiltonian path is NP-complete, so only do for small graphs
        if (graph.VertexCount > maxVertices)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph has {graph.VertexCount} vertices, exceeds limit of {maxVertices} for Hamiltonian path search (NP-complete problem)",
            });
        }

        // Only the path is used; a null path is reported as a successful call with found false.
        var (_, _, path) = _graphAnalyzer.CheckHamiltonian(graph, maxVertices);

        if (path != null)
        {
            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId,
                found = true,
                path,
                pathLength = path.Count,
                reason = $"Found Hamiltonian path visiting all {graph.VertexCount} vertices exactly once.",
            });
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            found = false,
            path = (List<int>?)null,
            reason = "No Hamiltonian path exists in this graph.",
        });
    }
}
