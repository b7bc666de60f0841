/*
 * Serves one MCP tool for spanning trees and Prüfer sequences. The graph-based actions fetch a
 * stored graph by id and check a precondition first: connectivity for the spanning-tree actions,
 * tree shape for the encoding. from_prufer instead builds a new undirected, unweighted graph from
 * a sequence and registers it in GraphStore. Each call parses paramsJson, selects a handler by
 * lower-cased action and returns a serialized JSON object.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Text.Json;
using IgraphMcp.Models;
using IgraphMcp.Services;
using IgraphMcp.Services.Analytics;

namespace IgraphMcp.Tools;

[McpServerToolType]
public class TreeTools
{
    private readonly GraphStore _graphStore;
    private readonly GraphAnalyzer _graphAnalyzer;

    public TreeTools(GraphStore graphStore, GraphAnalyzer graphAnalyzer)
    {
        _graphStore = graphStore;
        _graphAnalyzer = graphAnalyzer;
    }

    [McpServerTool(Name = "mcp_igraph_trees")]
    [Description(@"Tools for tree-related operations and spanning trees.

ACTIONS:
- minimum_spanning_tree: Compute MST using Prim's algorithm (graphId: int)
- mst_weight: Get total weight of minimum spanning tree (graphId: int)
- to_prufer: Convert tree to Prüfer sequence (graphId: int)
- from_prufer: Create tree from Prüfer sequence (sequence: int[], name?: string)

Example: action='minimum_spanning_tree', paramsJson='{""graphId"":1}'
Example: action='to_prufer', paramsJson='{""graphId"":1}'
Example: action='from_prufer', paramsJson='{""sequence"":[1,1,2],""name"":""FromPrufer""}'")]
    public string Trees(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson
    )
    {
        // Parses paramsJson once; only JsonException is turned into an error object here.
        try
        {
            using var paramsDoc = JsonDocument.Parse(paramsJson);
            var root = paramsDoc.RootElement;

            return action.ToLower() switch
            {
                "minimum_spanning_tree" => ComputeMST(root),
                "mst_weight" => ComputeMSTWeight(root),
                "to_prufer" => ConvertToPrufer(root),
                "from_prufer" => CreateFromPrufer(root),
                _ => JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Unknown action: {action}. Valid actions: minimum_spanning_tree, mst_weight, to_prufer, from_prufer",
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
    /// A disconnected graph is refused before the analyzer is called. Each edge tuple carries a
    /// weight as its third element, and those weights are summed here for totalWeight.
    /// </summary>
    private string ComputeMST(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        if (!_graphAnalyzer.IsConnected(graph))
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = "Graph is not connected. MST requires a connected graph. Consider finding spanning forest instead.",
            });
        }

        var mstEdges = _graphAnalyzer.MinimumSpanningTree(graph);
        var totalWeight = mstEdges.Sum(e => e.Item3);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            mstEdgeCount = mstEdges.Count,
            totalWeight,
            edges = mstEdges.Select(e => new { from = e.Item1, to = e.Item2, weight = e.Item3 }).ToList(),
            verticesInGraph = graph.VertexCount,
            reason =
                $"MST contains {mstEdges.Count} edges with total weight {totalWeight:F4}. A tree on {graph.VertexCount} vertices always has {graph.VertexCount - 1} edges.",
        });
    }

    /// <summary>
    /// Same connectivity precondition as ComputeMST, with a shorter error; only the analyzer's
    /// total weight is returned.
    /// </summary>
    private string ComputeMSTWeight(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        if (!_graphAnalyzer.IsConnected(graph))
        {
            return JsonSerializer.Serialize(new { success = false, error = "Graph is not connected" });
        }

        var weight = _graphAnalyzer.MinimumSpanningTreeWeight(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            mstWeight = weight,
        });
    }

    /// <summary>
    /// Non-trees are refused first. The reason's length n - 2 is computed from the vertex count, so
    /// a 5-vertex tree is described as having a sequence of length 3.
    /// </summary>
    private string ConvertToPrufer(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        if (!_graphAnalyzer.IsTree(graph))
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = "Graph is not a tree. Prüfer sequence is only defined for trees.",
            });
        }

        var sequence = _graphAnalyzer.ToPruferSequence(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            pruferSequence = sequence,
            sequenceLength = sequence.Count,
            vertices = graph.VertexCount,
            reason =
                $"Prüfer sequence has length n-2 = {graph.VertexCount - 2}. Each vertex appears degree-1 times.",
        });
    }

    /// <summary>
    /// The vertex count is fixed at sequence length + 2, so [1,1,2] produces vertices 0 to 4. The
    /// analyzer supplies the edge pairs, and they are added with ids counting up from 0.
    /// </summary>
    private string CreateFromPrufer(JsonElement p)
    {
        var sequence = new List<int>();
        foreach (var item in p.GetProperty("sequence").EnumerateArray())
        {
            sequence.Add(item.GetInt32());
        }

        // name falls back to "TreeFromPrufer" when the key is missing, and again in the
        // initializer below when the key holds JSON null, because GetString then returns null.
        var name = p.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : "TreeFromPrufer";

        var edges = _graphAnalyzer.FromPruferSequence(sequence);

        // Create the graph
        var n = sequence.Count + 2;
        var graph = new Graph
        {
            Name = name ?? "TreeFromPrufer",
            IsDirected = false,
            IsWeighted = false,
        };

        // Vertex ids run from 0 to n - 1 and are labelled "v0", "v1" and so on, so the edge
        // endpoints from the analyzer refer to these ids.
        for (int i = 0; i < n; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"v{i}" });
        }

        var edgeId = 0;
        foreach (var (from, to) in edges)
        {
            graph.Edges.Add(new Edge { Id = edgeId++, Source = from, Target = to });
        }

        // graph.Id is read only after this call, so the response carries the id the graph has once
        // it is in the store.
        _graphStore.AddGraph(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graph.Id,
            name = graph.Name,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount,
            inputSequence = sequence,
            edgesList = edges.Select(e => new { from = e.Item1, to = e.Item2 }).ToList(),
            reason = $"Created tree with {n} vertices from Prüfer sequence of length {sequence.Count}.",
        });
    }
}
