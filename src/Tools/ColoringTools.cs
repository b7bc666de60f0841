/*
 * Serves one MCP tool for vertex and edge coloring of stored graphs. Each call parses paramsJson,
 * picks a handler by the lower-cased action, looks the graph up by id in GraphStore and returns a
 * serialized JSON object. Vertex-coloring actions call the shared GraphAnalyzer, while the
 * edge-coloring actions create an EdgeColoringService per call and set its answer against the
 * graph's maximum degree.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Text.Json;
using IgraphMcp.Models;
using IgraphMcp.Services;
using IgraphMcp.Services.Analytics;

namespace IgraphMcp.Tools;

[McpServerToolType]
public class ColoringTools
{
    private readonly GraphStore _graphStore;
    private readonly GraphAnalyzer _graphAnalyzer;

    public ColoringTools(GraphStore graphStore, GraphAnalyzer graphAnalyzer)
    {
        _graphStore = graphStore;
        _graphAnalyzer = graphAnalyzer;
    }

    /// <summary>
    /// Always parses paramsJson; only JsonException is turned into an error object here.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_coloring")]
    [Description(@"Tools for graph coloring operations.

ACTIONS:
- greedy_coloring: Compute greedy vertex coloring using Welsh-Powell (graphId: int)
- chromatic_bounds: Get bounds on chromatic number χ(G) (graphId: int)
- edge_coloring: Compute edge coloring χ'(G) using CP-SAT (graphId: int, maxColors?: int)
- chromatic_index: Compute chromatic index χ'(G) - Vizing's theorem (graphId: int)
- vizing_class: Determine Vizing class (1 or 2) (graphId: int)

Example: action='greedy_coloring', paramsJson='{""graphId"":1}'
Example: action='chromatic_bounds', paramsJson='{""graphId"":1}'
Example: action='edge_coloring', paramsJson='{""graphId"":1}'
Example: action='chromatic_index', paramsJson='{""graphId"":1}'
Example: action='vizing_class', paramsJson='{""graphId"":1}'")]
    public string Coloring(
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
                "greedy_coloring" => ComputeGreedyColoring(root),
                "chromatic_bounds" => ComputeChromaticBounds(root),
                "edge_coloring" => ComputeEdgeColoring(root),
                "chromatic_index" => ComputeChromaticIndex(root),
                "vizing_class" => ComputeVizingClass(root),
                _ => JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Unknown action: {action}. Valid actions: greedy_coloring, chromatic_bounds, edge_coloring, chromatic_index, vizing_class",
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
    /// The analyzer returns a vertex-to-color map and a color count. coloringGrouped inverts the
    /// map, ordered by color, so {0:0, 1:1, 2:0} becomes {0:[0,2], 1:[1]}. Both forms are sent.
    /// </summary>
    private string ComputeGreedyColoring(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var (coloring, numColors) = _graphAnalyzer.GreedyVertexColoring(graph);

        var coloringGrouped = coloring
            .GroupBy(kv => kv.Value)
            .OrderBy(g => g.Key)
            .ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).ToList());

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            numColors,
            coloring,
            coloringGrouped,
            vertices = graph.VertexCount,
            reason =
                $"Welsh-Powell greedy coloring uses {numColors} colors. " +
                $"This is an upper bound on χ(G). Optimal may use fewer colors."
        });
    }

    /// <summary>
    /// Reports the analyzer's bounds and method; when lower equals upper the reason states χ(G) as
    /// a single value instead of a range.
    /// </summary>
    private string ComputeChromaticBounds(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var (lower, upper, method) = _graphAnalyzer.ChromaticNumberBounds(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            lowerBound = lower,
            upperBound = upper,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount,
            boundsMethod = method,
            reason = lower == upper
                ? $"χ(G) = {lower}"
                : $"{lower} ≤ χ(G) ≤ {upper}"
        });
    }

    /// <summary>
    /// maxColors is optional and stays null when absent, leaving the service to choose. The
    /// edge-to-color map is grouped by color the same way as in ComputeGreedyColoring.
    /// </summary>
    private string ComputeEdgeColoring(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        int? maxColors = p.TryGetProperty("maxColors", out var mcEl) ? mcEl.GetInt32() : null;
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var service = new EdgeColoringService();
        var result = service.EdgeColoring(graph, maxColors);

        var coloringGrouped = result.Coloring
            .GroupBy(kv => kv.Value)
            .OrderBy(g => g.Key)
            .ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).ToList());

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            chromaticIndex = result.ChromaticIndex,
            coloring = result.Coloring,
            coloringGrouped,
            vizingClass = result.VizingClass,
            maxDegree = result.MaxDegree,
            edges = graph.EdgeCount,
            reason =
                $"Edge coloring uses {result.NumColors} colors; chromatic index χ' = {result.ChromaticIndex}. " +
                $"By Vizing's theorem, Δ ≤ χ' ≤ Δ+1. Method: {result.Method}"
        });
    }

    /// <summary>
    /// maxDegree is the largest neighbor-list size in the adjacency list; DefaultIfEmpty makes it 0
    /// for a graph with no vertices instead of throwing. Any chromatic index other than Δ is
    /// labelled class 2, and the reason then reads χ' = Δ + 1.
    /// </summary>
    private string ComputeChromaticIndex(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var service = new EdgeColoringService();
        var chromaticIndex = service.ChromaticIndex(graph);
        var maxDegree = graph.GetAdjacencyList().Values.DefaultIfEmpty(new List<int>()).Max(neighbors => neighbors.Count);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            chromaticIndex,
            maxDegree,
            vizingClass = chromaticIndex == maxDegree ? 1 : 2,
            edges = graph.EdgeCount,
            reason = chromaticIndex == maxDegree
                ? $"χ'(G) = Δ(G) = {maxDegree}. Graph is Class 1 (optimal edge coloring)."
                : $"χ'(G) = Δ(G) + 1 = {chromaticIndex}. Graph is Class 2 (needs one extra color)."
        });
    }

    /// <summary>
    /// Works the other way round from ComputeChromaticIndex: the service gives the class, and
    /// chromaticIndex is derived from it as Δ for class 1 and Δ + 1 otherwise. With Δ = 3 and class
    /// 2 it reports 4.
    /// </summary>
    private string ComputeVizingClass(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var service = new EdgeColoringService();
        var vizingClass = service.VizingClass(graph);
        var maxDegree = graph.GetAdjacencyList().Values.DefaultIfEmpty(new List<int>()).Max(neighbors => neighbors.Count);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            vizingClass,
            maxDegree,
            chromaticIndex = vizingClass == 1 ? maxDegree : maxDegree + 1,
            edges = graph.EdgeCount,
            reason = vizingClass == 1
                ? $"Graph is Vizing Class 1: χ'(G) = Δ(G) = {maxDegree}. Includes all bipartite graphs."
                : $"Graph is Vizing Class 2: χ'(G) = Δ(G) + 1 = {maxDegree + 1}. Examples: odd cycles, Petersen graph."
        });
    }
}
