/*
 * Serves one MCP tool that answers structural questions about a stored graph, such as
 * bipartiteness, tree or forest shape, cut vertices and edges, girth, eccentricity-based measures
 * and connectivity. The action picks a handler, the handler fetches the graph by id from
 * GraphStore, asks GraphAnalyzer, and wraps the answer in a serialized object with an explanatory
 * reason. Beyond malformed JSON, the dispatcher also turns missing, wrongly typed or non-integer
 * parameters into error objects. The two connectivity actions refuse graphs above fixed size
 * limits before computing.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Text.Json;
using IgraphMcp.Models;
using IgraphMcp.Services;
using IgraphMcp.Services.Analytics;

namespace IgraphMcp.Tools;

[McpServerToolType]
public class GraphStructureTools
{
    private readonly GraphStore _graphStore;
    private readonly GraphAnalyzer _graphAnalyzer;

    public GraphStructureTools(GraphStore graphStore, GraphAnalyzer graphAnalyzer)
    {
        _graphStore = graphStore;
        _graphAnalyzer = graphAnalyzer;
    }

    /// <summary>
    /// Parses paramsJson once and dispatches among fifteen actions by lower-cased name.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_structure")]
    [Description(@"Tools for analyzing structural properties of graphs.

ACTIONS:
- is_bipartite: Check if graph is bipartite and get partition sets (graphId: int)
- is_tree: Check if graph is a tree (graphId: int)
- is_forest: Check if graph is a forest (graphId: int)
- is_chordal: Check if graph is chordal (graphId: int)
- is_biconnected: Check if graph is biconnected - no articulation points (graphId: int)
- find_bridges: Find all bridges (cut edges) in the graph (graphId: int)
- find_articulation_points: Find all articulation points (cut vertices) (graphId: int)
- biconnected_components: Find all biconnected components (graphId: int)
- girth: Find the girth (length of shortest cycle) (graphId: int)
- eccentricity: Compute eccentricity for all vertices (graphId: int)
- radius: Compute the radius of the graph (graphId: int)
- graph_center: Find the center vertices (minimum eccentricity) (graphId: int)
- graph_periphery: Find the periphery vertices (maximum eccentricity) (graphId: int)
- vertex_connectivity: Compute vertex connectivity κ(G) (graphId: int)
- edge_connectivity: Compute edge connectivity λ(G) (graphId: int)

Example: action='is_bipartite', paramsJson='{""graphId"":1}'
Example: action='find_bridges', paramsJson='{""graphId"":1}'
Example: action='girth', paramsJson='{""graphId"":1}'
Example: action='graph_center', paramsJson='{""graphId"":1}'")]
    public string Structure(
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
                "is_bipartite" => CheckIsBipartite(root),
                "is_tree" => CheckIsTree(root),
                "is_forest" => CheckIsForest(root),
                "is_chordal" => CheckIsChordal(root),
                "is_biconnected" => CheckIsBiconnected(root),
                "find_bridges" => FindBridges(root),
                "find_articulation_points" => FindArticulationPoints(root),
                "biconnected_components" => FindBiconnectedComponents(root),
                "girth" => ComputeGirth(root),
                "eccentricity" => ComputeEccentricity(root),
                "radius" => ComputeRadius(root),
                "graph_center" => FindGraphCenter(root),
                "graph_periphery" => FindGraphPeriphery(root),
                "vertex_connectivity" => ComputeVertexConnectivity(root),
                "edge_connectivity" => ComputeEdgeConnectivity(root),
                _ => JsonSerializer.Serialize(new
                {
                    success = false,
                    error =
                        $"Unknown action: {action}. Valid actions: is_bipartite, is_tree, is_forest, is_chordal, is_biconnected, find_bridges, find_articulation_points, biconnected_components, girth, eccentricity, radius, graph_center, graph_periphery, vertex_connectivity, edge_connectivity",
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
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Invalid parameters: {ex.Message}",
            });
        }
    }

    /// <summary>
    /// partition1 and partition2 may be null; their sizes then fall back to 0 through ?? 0, and the
    /// null lists are serialized as they are.
    /// </summary>
    private string CheckIsBipartite(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var (isBipartite, partition1, partition2) = _graphAnalyzer.IsBipartite(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            isBipartite,
            partition1,
            partition2,
            partition1Size = partition1?.Count ?? 0,
            partition2Size = partition2?.Count ?? 0,
            reason = isBipartite
                ? "Graph can be 2-colored. Vertices can be divided into two sets with no edges within sets."
                : "Graph contains an odd cycle and cannot be 2-colored.",
        });
    }

    /// <summary>
    /// expectedTreeEdges is |V| - 1, or 0 for an empty graph. When the graph is not a tree,
    /// disconnection is reported first; only a connected graph gets the edge-count explanation.
    /// </summary>
    private string CheckIsTree(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var isTree = _graphAnalyzer.IsTree(graph);
        var isConnected = _graphAnalyzer.IsConnected(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            isTree,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount,
            expectedTreeEdges = graph.VertexCount > 0 ? graph.VertexCount - 1 : 0,
            isConnected,
            reason = isTree
                ? "Graph is connected and has exactly n-1 edges (acyclic)."
                : !isConnected
                    ? "Graph is not connected, so it cannot be a tree."
                    : $"Graph has {graph.EdgeCount} edges but a tree with {graph.VertexCount} vertices should have {graph.VertexCount - 1} edges.",
        });
    }

    /// <summary>
    /// The connected-component count from the analyzer is reported both as componentCount and
    /// treesInForest, whether or not the graph is a forest.
    /// </summary>
    private string CheckIsForest(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var isForest = _graphAnalyzer.IsForest(graph);
        var components = _graphAnalyzer.ConnectedComponents(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            isForest,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount,
            componentCount = components.CommunityCount,
            treesInForest = components.CommunityCount,
            reason = isForest
                ? $"Graph is a forest with {components.CommunityCount} tree(s). Total edges = vertices - components."
                : "Graph contains a cycle and is not a forest.",
        });
    }

    private string CheckIsChordal(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var isChordal = _graphAnalyzer.IsChordal(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            isChordal,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount,
            reason = isChordal
                ? "Graph is chordal: every cycle of 4+ vertices has a chord. Has a perfect elimination ordering."
                : "Graph contains a chordless cycle of length ≥ 4.",
        });
    }

    /// <summary>
    /// articulationPoints is always the count, while articulationPointIds lists the vertices only
    /// when the graph is not biconnected and is null otherwise.
    /// </summary>
    private string CheckIsBiconnected(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var isBiconnected = _graphAnalyzer.IsBiconnected(graph);
        var artPoints = _graphAnalyzer.FindArticulationPoints(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            isBiconnected,
            articulationPoints = artPoints.Count,
            articulationPointIds = isBiconnected ? null : artPoints,
            reason = isBiconnected
                ? "Graph is biconnected: connected and has no articulation points. Removing any single vertex keeps it connected."
                : $"Graph has {artPoints.Count} articulation point(s) whose removal would disconnect it.",
        });
    }

    /// <summary>
    /// Each bridge is a two-part tuple sent as from and to; an empty list gives the
    /// 2-edge-connected reason.
    /// </summary>
    private string FindBridges(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var bridges = _graphAnalyzer.FindBridges(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            bridgeCount = bridges.Count,
            bridges = bridges.Select(b => new { from = b.Item1, to = b.Item2 }).ToList(),
            edgesInGraph = graph.EdgeCount,
            reason =
                bridges.Count == 0
                    ? "Graph has no bridges. It is 2-edge-connected."
                    : $"Found {bridges.Count} bridge(s). Removing any bridge would disconnect the graph.",
        });
    }

    /// <summary>
    /// Returns the analyzer's articulation points unchanged along with their count and the graph's
    /// vertex count.
    /// </summary>
    private string FindArticulationPoints(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var artPoints = _graphAnalyzer.FindArticulationPoints(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            articulationPointCount = artPoints.Count,
            articulationPoints = artPoints,
            verticesInGraph = graph.VertexCount,
            reason =
                artPoints.Count == 0
                    ? "Graph has no articulation points. It is biconnected."
                    : $"Found {artPoints.Count} articulation point(s). Removing any would disconnect the graph.",
        });
    }

    /// <summary>
    /// Each component is a list of edge tuples; the response numbers components by position and
    /// gives each one's edge count and edges.
    /// </summary>
    private string FindBiconnectedComponents(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var components = _graphAnalyzer.FindBiconnectedComponents(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            componentCount = components.Count,
            components = components
                .Select(
                    (c, i) =>
                        new
                        {
                            index = i,
                            edgeCount = c.Count,
                            edges = c.Select(e => new { from = e.Item1, to = e.Item2 }).ToList(),
                        }
                )
                .ToList(),
            reason = $"Graph has {components.Count} biconnected component(s). Each component is maximally 2-connected.",
        });
    }

    /// <summary>
    /// The analyzer signals an acyclic graph with -1, which is sent as a null girth with isAcyclic
    /// true.
    /// </summary>
    private string ComputeGirth(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var girth = _graphAnalyzer.ComputeGirth(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            girth = girth == -1 ? (int?)null : girth,
            isAcyclic = girth == -1,
            reason =
                girth == -1
                    ? "Graph is acyclic (a forest). Girth is undefined."
                    : $"The shortest cycle in the graph has length {girth}.",
        });
    }

    /// <summary>
    /// radius and diameter are derived here from the eccentricity map. Zero eccentricities are
    /// skipped for the radius, with 0 as the fallback when none remain. For the path 0-1-2 the
    /// eccentricities are {2, 1, 2}, giving radius 1 and diameter 2; an empty map gives 0 for both.
    /// </summary>
    private string ComputeEccentricity(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var eccentricity = _graphAnalyzer.ComputeEccentricity(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            eccentricity = eccentricity,
            radius = eccentricity.Count > 0 ? eccentricity.Values.Where(e => e > 0).DefaultIfEmpty(0).Min() : 0,
            diameter = eccentricity.Count > 0 ? eccentricity.Values.Max() : 0,
            reason = "Eccentricity of a vertex is its maximum distance to any other vertex.",
        });
    }

    /// <summary>
    /// Calls the analyzer twice, once for the radius and once for the center vertices.
    /// </summary>
    private string ComputeRadius(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var radius = _graphAnalyzer.ComputeRadius(graph);
        var center = _graphAnalyzer.FindGraphCenter(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            radius,
            center,
            reason = "Radius is the minimum eccentricity. Center vertices have eccentricity equal to radius.",
        });
    }

    /// <summary>
    /// Same two analyzer calls as ComputeRadius in the other order, with the center's size added.
    /// </summary>
    private string FindGraphCenter(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var center = _graphAnalyzer.FindGraphCenter(graph);
        var radius = _graphAnalyzer.ComputeRadius(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            centerVertices = center,
            centerSize = center.Count,
            radius,
            reason = "Center vertices have the minimum eccentricity (equal to the radius).",
        });
    }

    /// <summary>
    /// diameter is recomputed here as the largest value in a fresh eccentricity map, or 0 when the
    /// map is empty.
    /// </summary>
    private string FindGraphPeriphery(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var periphery = _graphAnalyzer.FindGraphPeriphery(graph);
        var eccentricity = _graphAnalyzer.ComputeEccentricity(graph);
        var diameter = eccentricity.Count > 0 ? eccentricity.Values.Max() : 0;

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            peripheryVertices = periphery,
            peripherySize = periphery.Count,
            diameter,
            reason = "Periphery vertices have the maximum eccentricity (equal to the diameter).",
        });
    }

    /// <summary>
    /// Graphs with more than 20 vertices are refused before the analyzer is called. isKConnected is
    /// true when κ &gt; 0 or the graph has at most one vertex, so a single vertex counts as
    /// connected even though κ is 0.
    /// </summary>
    private string ComputeVertexConnectivity(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        // Limit to small graphs
        if (graph.VertexCount > 20)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error =
                    "Vertex connectivity computation is limited to graphs with ≤20 vertices for performance. Use approximation methods for larger graphs.",
            });
        }

        var kappa = _graphAnalyzer.ComputeVertexConnectivity(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            vertexConnectivity = kappa,
            vertices = graph.VertexCount,
            isKConnected = kappa > 0 || graph.VertexCount <= 1,
            reason =
                kappa == 0
                    ? "Graph is disconnected (κ = 0)."
                    : $"κ(G) = {kappa}. Need to remove at least {kappa} vertices to disconnect the graph.",
        });
    }

    /// <summary>
    /// Graphs with more than 50 edges are refused before computing. isKEdgeConnected follows the
    /// same rule as in ComputeVertexConnectivity: λ &gt; 0, or at most one vertex.
    /// </summary>
    private string ComputeEdgeConnectivity(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        // Limit to small graphs
        if (graph.EdgeCount > 50)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error =
                    "Edge connectivity computation is limited to graphs with ≤50 edges for performance. Use max-flow algorithms for larger graphs.",
            });
        }

        var lambda = _graphAnalyzer.ComputeEdgeConnectivity(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            edgeConnectivity = lambda,
            edges = graph.EdgeCount,
            isKEdgeConnected = lambda > 0 || graph.VertexCount <= 1,
            reason =
                lambda == 0
                    ? "Graph is disconnected (λ = 0)."
                    : $"λ(G) = {lambda}. Need to remove at least {lambda} edges to disconnect the graph.",
        });
    }
}
