/*
 * Exposes three MCP tools that share one request flow. Each public entry point parses the JSON
 * parameter string, lowercases the action name and dispatches to a private handler. Every handler
 * reads graphId, looks the graph up in _graphStore, and returns a success=false JSON error when
 * the graph is absent. Otherwise it passes the graph and any optional parameters, with defaults
 * filled in, to _analyzer. The handler then reshapes the result into an anonymous object and
 * serializes it, so unknown actions and malformed JSON come back as JSON error strings with the
 * same success/error shape.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using IgraphMcp.Models;
using IgraphMcp.Services;
using ModelContextProtocol.Server;

namespace IgraphMcp.Tools;

public partial class GroupedGraphTools
{
    /// <summary>
    /// Entry point for centrality measures. MCP clients see the Description text as the tool's
    /// documentation, so the action names and parameter lists there must match the switch below.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_measure")]
  [Description(@"Tools for measuring centrality and importance metrics.

ACTIONS:
- degree: Degree centrality (normalized 0-1) for all vertices (graphId: int)
- raw_degrees: Raw degree counts for all vertices (graphId: int) - returns actual edge counts, not normalized
- betweenness: Betweenness centrality (graphId: int)
- closeness: Closeness centrality (graphId: int)
- eigenvector: Eigenvector centrality (graphId: int, maxIterations?: int)
- pagerank: PageRank scores (graphId: int, dampingFactor?: double, maxIterations?: int)

Example: action='degree', paramsJson='{""graphId"":1}'
Example: action='raw_degrees', paramsJson='{""graphId"":1}'
Example: action='pagerank', paramsJson='{""graphId"":1,""dampingFactor"":0.85}'")]
    public string Measure(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson)
    {
        // Only JsonException is turned into a reply here. A missing property makes GetProperty
        // throw KeyNotFoundException, and a non-numeric value makes GetInt32 throw
        // InvalidOperationException. Both leave this method as exceptions.
        try
        {
            // The handlers call GetProperty on this root, which requires a JSON object. An array
            // or scalar root makes GetProperty throw InvalidOperationException, and that is not
            // caught here either.
            var parameters = JsonDocument.Parse(paramsJson).RootElement;

            // ToLower makes matching case-insensitive, so 'PageRank' selects the pagerank branch.
            // An unrecognised name falls to the default arm, which replies with the list of valid
            // actions instead of throwing.
            return action.ToLower() switch
            {
                "degree" => DegreeCentrality(parameters),
                "raw_degrees" => RawDegrees(parameters),
                "betweenness" => BetweennessCentrality(parameters),
                "closeness" => ClosenessCentrality(parameters),
                "eigenvector" => EigenvectorCentrality(parameters),
                "pagerank" => PageRank(parameters),
                _ => JsonSerializer.Serialize(new { success = false, error = $"Unknown action: {action}. Valid actions: degree, raw_degrees, betweenness, closeness, eigenvector, pagerank" })
            };
        }
        catch (JsonException ex)
        {
            // Malformed paramsJson lands here, and the reply keeps the same success/error shape as
            // the not-found and unknown-action cases.
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid JSON: {ex.Message}" });
        }
    }

    /// <summary>
    /// Normalized degree centrality. The values and the most central vertex come straight from
    /// _analyzer; this handler only resolves the graph and shapes the reply.
    /// </summary>
    private string DegreeCentrality(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();

        var graph = _graphStore.GetGraph(graphId);
        // A null lookup is the only graph-level failure handled, and the same guard repeats in
        // every handler of this class.
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var centrality = _analyzer.DegreeCentrality(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            values = centrality.Values,
            mostCentralVertex = centrality.MostCentralVertex
        });
    }

    /// <summary>
    /// Computes degrees locally instead of through _analyzer: each vertex's degree is the length of
    /// its adjacency list entry. Example: adjacency {0:[1,2], 1:[0], 2:[0]} gives degrees {0:2,
    /// 1:1, 2:1}, maxDegree 2, minDegree 1, and avgDegree 1.333, reported as 1.33.
    /// </summary>
    private string RawDegrees(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Calculate raw degrees from adjacency list
        var degrees = graph.GetAdjacencyList().ToDictionary(kv => kv.Key, kv => kv.Value.Count);
        
        // Calculate statistics
        var maxDegree = degrees.Count > 0 ? degrees.Values.Max() : 0;
        // Each statistic is guarded by Count > 0 because Max, Min and Average throw on an empty
        // sequence. An empty adjacency list therefore yields 0 for maxDegree, minDegree and
        // avgDegree.
        var minDegree = degrees.Count > 0 ? degrees.Values.Min() : 0;
        var avgDegree = degrees.Count > 0 ? degrees.Values.Average() : 0;
        // totalVertices comes from graph.VertexCount rather than degrees.Count, so it is reported
        // independently of which keys the adjacency list holds.
        var totalVertices = graph.VertexCount;
        // MaxBy keeps the first entry with the highest degree in dictionary enumeration order, so
        // ties go to whichever vertex enumerates first. -1 marks the empty case.
        var maxDegreeVertex = degrees.Count > 0 ? degrees.MaxBy(kv => kv.Value).Key : -1;

        // avgDegree is rounded to two places with Math.Round's default midpoint-to-even rule. The
        // degrees dictionary serializes as a JSON object keyed by the adjacency list's keys.
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            degrees = degrees,
            maxDegree = maxDegree,
            minDegree = minDegree,
            avgDegree = Math.Round(avgDegree, 2),
            maxDegreeVertex = maxDegreeVertex,
            totalVertices = totalVertices,
            totalEdges = graph.EdgeCount
        });
    }

    /// <summary>
    /// Same lookup-and-forward shape as DegreeCentrality; all computation happens in
    /// _analyzer.BetweennessCentrality.
    /// </summary>
    private string BetweennessCentrality(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var centrality = _analyzer.BetweennessCentrality(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            values = centrality.Values,
            mostCentralVertex = centrality.MostCentralVertex
        });
    }

    /// <summary>
    /// Same lookup-and-forward shape as DegreeCentrality, delegating to
    /// _analyzer.ClosenessCentrality.
    /// </summary>
    private string ClosenessCentrality(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var centrality = _analyzer.ClosenessCentrality(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            values = centrality.Values,
            mostCentralVertex = centrality.MostCentralVertex
        });
    }

    private string EigenvectorCentrality(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        // maxIterations defaults to 100 when absent. It is echoed in the reply so callers can see
        // the limit actually used.
        var maxIterations = p.TryGetProperty("maxIterations", out var mEl) ? mEl.GetInt32() : 100;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // The third argument, 0.000001, is fixed here and cannot be set from paramsJson; only the
        // iteration cap is caller-controlled.
        var centrality = _analyzer.EigenvectorCentrality(graph, maxIterations, 0.000001);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            maxIterations = maxIterations,
            values = centrality.Values,
            mostCentralVertex = centrality.MostCentralVertex
        });
    }

    private string PageRank(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        // dampingFactor defaults to 0.85. GetDouble accepts any JSON number, so this handler
        // checks no range and passes the value through unchanged.
        var dampingFactor = p.TryGetProperty("dampingFactor", out var dEl) ? dEl.GetDouble() : 0.85;
        var maxIterations = p.TryGetProperty("maxIterations", out var mEl) ? mEl.GetInt32() : 100;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // As with eigenvector centrality, the trailing 0.000001 is fixed. Damping factor and
        // iteration cap are both echoed in the reply.
        var centrality = _analyzer.PageRank(graph, dampingFactor, maxIterations, 0.000001);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            dampingFactor = dampingFactor,
            maxIterations = maxIterations,
            values = centrality.Values,
            mostCentralVertex = centrality.MostCentralVertex
        });
    }

    /// <summary>
    /// Entry point for community detection and connectivity checks, using the same parse, lowercase
    /// and dispatch flow as Measure.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_discover")]
    [Description(@"Tools for discovering communities and connectivity patterns.

ACTIONS:
- louvain: Community detection using Louvain method (graphId: int, resolution?: double)
- leiden: Community detection using Leiden algorithm - faster and higher quality than Louvain (graphId: int, resolution?: double, beta?: double, nIterations?: int, objective?: string)
- label_propagation: Community detection using Label Propagation (graphId: int, maxIterations?: int)
- connected_components: Find all connected components (graphId: int)
- is_connected: Check if graph is fully connected (graphId: int)

LEIDEN PARAMETERS:
- resolution: Higher values = more smaller communities (default: 1.0)
- beta: Randomness in refinement phase (default: 0.01)
- nIterations: Number of iterations, -1 for until stable (default: 2)
- objective: 'modularity' or 'CPM' (Constant Potts Model) (default: 'modularity')

Example: action='louvain', paramsJson='{""graphId"":1}'
Example: action='leiden', paramsJson='{""graphId"":1}'
Example: action='leiden', paramsJson='{""graphId"":1,""resolution"":0.5,""objective"":""CPM""}'
Example: action='is_connected', paramsJson='{""graphId"":1}'")]
  public string Discover(
    [Description("Action name")] string action,
    [Description("JSON parameters")] string paramsJson)
    {
        try
        {
            var parameters = JsonDocument.Parse(paramsJson).RootElement;
            
            return action.ToLower() switch
            {
                "louvain" => LouvainCommunities(parameters),
                "leiden" => LeidenCommunities(parameters),
                "label_propagation" => LabelPropagation(parameters),
                "connected_components" => ConnectedComponents(parameters),
                "is_connected" => IsConnected(parameters),
                _ => JsonSerializer.Serialize(new { success = false, error = $"Unknown action: {action}. Valid actions: louvain, leiden, label_propagation, connected_components, is_connected" })
            };
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid JSON: {ex.Message}" });
        }
    }

    /// <summary>
    /// resolution defaults to 1.0. The reply reports the communities, their count and the
    /// modularity that the analyzer computed.
    /// </summary>
    private string LouvainCommunities(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var resolution = p.TryGetProperty("resolution", out var rEl) ? rEl.GetDouble() : 1.0;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var communities = _analyzer.Louvain(graph, resolution);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            algorithm = "Louvain",
            communities = communities.Communities,
            communityCount = communities.CommunityCount,
            modularity = communities.Modularity
        });
    }

    /// <summary>
    /// Reads five optional settings, each with its own default, and forwards them all to
    /// _analyzer.Leiden.
    /// </summary>
    private string LeidenCommunities(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var resolution = p.TryGetProperty("resolution", out var rEl) ? rEl.GetDouble() : 1.0;
        var beta = p.TryGetProperty("beta", out var bEl) ? bEl.GetDouble() : 0.01;
        // nIterations defaults to 2 and is passed on unchanged, so a caller's -1 reaches the
        // analyzer as-is.
        var nIterations = p.TryGetProperty("nIterations", out var iEl) ? iEl.GetInt32() : 2;
        // GetString returns null for a JSON null, so the ?? makes both an absent and a null
        // objective fall back to 'modularity'. A number here makes GetString throw
        // InvalidOperationException. Any other string, including a differently cased 'cpm', is
        // passed through unchecked.
        var objective = p.TryGetProperty("objective", out var oEl) ? oEl.GetString() ?? "modularity" : "modularity";

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var communities = _analyzer.Leiden(graph, resolution, beta, nIterations, objective);

        // Every effective parameter value is echoed, so the reply records the exact configuration
        // that produced the partition.
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            algorithm = "Leiden",
            objective = objective,
            resolution = resolution,
            beta = beta,
            nIterations = nIterations,
            communities = communities.Communities,
            communityCount = communities.CommunityCount,
            modularity = communities.Modularity
        });
    }

    /// <summary>
    /// maxIterations defaults to 100. Unlike Louvain and Leiden, this reply carries no modularity
    /// value.
    /// </summary>
    private string LabelPropagation(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var maxIterations = p.TryGetProperty("maxIterations", out var mEl) ? mEl.GetInt32() : 100;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        
        var communities = _analyzer.LabelPropagation(graph, maxIterations);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            communities = communities.Communities,
            communityCount = communities.CommunityCount
        });
    }

    private string ConnectedComponents(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        
        // Components come back in the analyzer's community result type, so CommunityCount is the
        // component count and each community is one component.
        var communities = _analyzer.ConnectedComponents(graph);

        // Each component is wrapped with its list position as index and its vertex count as size;
        // the Select runs lazily while the serializer walks it. Example: components [[0,1,2],[3]]
        // become {index 0, size 3} and {index 1, size 1}, each with its vertices.
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            componentCount = communities.CommunityCount,
            components = communities.Communities.Select((c, i) => new { index = i, vertices = c, size = c.Count })
        });
    }

    /// <summary>
    /// Returns only the analyzer's boolean; no component details are included.
    /// </summary>
    private string IsConnected(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        
        var isConnected = _analyzer.IsConnected(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            isConnected = isConnected
        });
    }

    /// <summary>
    /// Entry point for path and reachability queries. Direction strings are forwarded to the
    /// analyzer as given, so this code does not validate them.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_navigate")]
  [Description(@"Tools for pathfinding and navigation in graphs.

ACTIONS:
- shortest_path: Find shortest path between two vertices (graphId: int, source: int, target: int)
- all_pairs: Find shortest distances between all vertex pairs using Floyd-Warshall (graphId: int)
- reachable_from: Find all vertices reachable from a source (graphId: int, sourceVertex: int, direction?: string, maxDepth?: int)
- reachable_to: Find all vertices that can reach a target (graphId: int, targetVertex: int, direction?: string, maxDepth?: int)
- traverse_filtered: Traverse with edge attribute filtering (graphId: int, sourceVertex: int, direction?: string, edgeFilter?: string, maxDepth?: int)

DIRECTION VALUES:
- ""out"" (default): Follow edge direction (source → target)
- ""in"": Reverse direction (target → source)  
- ""all"": Ignore direction (treat as undirected)

REACHABILITY USE CASES (DAX Filter Propagation):
- reachable_from: ""Given a filter on Geography, what tables are affected?"" → returns downstream tables
- reachable_to: ""What dimension filters can reach the Sales fact table?"" → returns upstream tables
- traverse_filtered: ""Propagate only through bidirectional relationships"" → filter by edge attributes

EDGE FILTER SYNTAX (for traverse_filtered):
- ""crossfilter == 'both'"" - equality check
- ""weight > 0.5"" - numeric comparison
- ""type CONTAINS 'active'"" - substring match
- ""name STARTSWITH 'dim'"" - prefix match
- Combine with AND/OR: ""crossfilter == 'both' AND active == 'true'""

Example: action='shortest_path', paramsJson='{""graphId"":1,""source"":0,""target"":5}'
Example: action='all_pairs', paramsJson='{""graphId"":1}'
Example: action='reachable_from', paramsJson='{""graphId"":1,""sourceVertex"":0,""direction"":""out""}'
Example: action='reachable_to', paramsJson='{""graphId"":1,""targetVertex"":3,""direction"":""in""}'
Example: action='traverse_filtered', paramsJson='{""graphId"":1,""sourceVertex"":0,""edgeFilter"":""crossfilter == '\\''both'\\''""}'")]
    public string Navigate(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson)
    {
        try
        {
            var parameters = JsonDocument.Parse(paramsJson).RootElement;
            
            return action.ToLower() switch
            {
                "shortest_path" => ShortestPath(parameters),
                "all_pairs" => AllPairsShortestPaths(parameters),
                "reachable_from" => ReachableFrom(parameters),
                "reachable_to" => ReachableTo(parameters),
                "traverse_filtered" => TraverseFiltered(parameters),
                _ => JsonSerializer.Serialize(new { success = false, error = $"Unknown action: {action}. Valid actions: shortest_path, all_pairs, reachable_from, reachable_to, traverse_filtered" })
            };
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid JSON: {ex.Message}" });
        }
    }

    /// <summary>
    /// Unlike the reachability handlers, this one does not check source and target against the
    /// graph's vertices before calling the analyzer.
    /// </summary>
    private string ShortestPath(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var source = p.GetProperty("source").GetInt32();
        var target = p.GetProperty("target").GetInt32();

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        
        var result = _analyzer.ShortestPath(graph, source, target);

        // A null or empty Path signals that no path was found. That case still replies
        // success=true with found=false and no distance field, so callers must check found rather
        // than success.
        if (result.Path == null || result.Path.Count == 0)
        {
            return JsonSerializer.Serialize(new 
            { 
                success = true, 
                graphId = graphId, 
                source = source, 
                target = target, 
                found = false 
            });
        }

        return JsonSerializer.Serialize(new 
        { 
            success = true, 
            graphId = graphId, 
            source = source, 
            target = target,
            found = true,
            distance = result.Distance,
            path = result.Path
        });
    }

    /// <summary>
    /// Converts the analyzer's distance array into nested lists. It also emits the ids from
    /// graph.Vertices beside the matrix as vertices.
    /// </summary>
    private string AllPairsShortestPaths(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var distances = _analyzer.AllPairsShortestPaths(graph);
        
        var vertices = graph.Vertices.Select(v => v.Id).ToList();
        // The loops use VertexCount for both dimensions, so distances must be at least n by n. For
        // n = 3 the reply holds three rows of three entries.
        var n = graph.VertexCount;
        
        var matrix = new List<List<double?>>();
        for (var i = 0; i < n; i++)
        {
            var row = new List<double?>();
            for (var j = 0; j < n; j++)
            {
                // Copying into nested lists is what lets System.Text.Json serialize the matrix,
                // since it does not serialize a rectangular double[,]. An unreachable pair (infinite
                // distance, which JSON cannot hold) is written as null.
                row.Add(double.IsPositiveInfinity(distances[i, j]) ? null : distances[i, j]);
            }
            matrix.Add(row);
        }

        return JsonSerializer.Serialize(new 
        { 
            success = true, 
            graphId = graphId, 
            vertices = vertices,
            distanceMatrix = matrix
        });
    }

    /// <summary>
    /// Reachability from sourceVertex; direction defaults to 'out' both when absent and when given
    /// as JSON null.
    /// </summary>
    private string ReachableFrom(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var sourceVertex = p.GetProperty("sourceVertex").GetInt32();
        var direction = p.TryGetProperty("direction", out var dirEl) ? dirEl.GetString() ?? "out" : "out";
        // maxDepth stays null both when the property is absent and when it is an explicit JSON
        // null. In either case null is what reaches the analyzer.
        int? maxDepth = p.TryGetProperty("maxDepth", out var depthEl) && depthEl.ValueKind != JsonValueKind.Null 
            ? depthEl.GetInt32() 
            : null;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Validate source vertex exists
        if (!graph.Vertices.Any(v => v.Id == sourceVertex))
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Source vertex {sourceVertex} not found in graph" });
        }

        // Reaching this call means a linear scan over graph.Vertices found sourceVertex, so an
        // unknown id is reported as a JSON error and never reaches the traversal.
        var result = _analyzer.ReachableFrom(graph, sourceVertex, direction, maxDepth);

        // The echoed source, direction and maxDepth are read from the result rather than from the
        // local variables, so they show what the analyzer reports having used.
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            sourceVertex = result.SourceVertex,
            direction = result.Direction,
            maxDepth = result.MaxDepth,
            reachableCount = result.ReachableCount,
            vertices = result.Vertices,
            traversalOrder = result.TraversalOrder,
            depths = result.Depths
        });
    }

    /// <summary>
    /// Mirror of ReachableFrom for upstream queries. direction defaults to 'in', and the reply
    /// carries paths instead of traversalOrder and depths.
    /// </summary>
    private string ReachableTo(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var targetVertex = p.GetProperty("targetVertex").GetInt32();
        var direction = p.TryGetProperty("direction", out var dirEl) ? dirEl.GetString() ?? "in" : "in";
        int? maxDepth = p.TryGetProperty("maxDepth", out var depthEl) && depthEl.ValueKind != JsonValueKind.Null 
            ? depthEl.GetInt32() 
            : null;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Validate target vertex exists
        if (!graph.Vertices.Any(v => v.Id == targetVertex))
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Target vertex {targetVertex} not found in graph" });
        }

        // As in ReachableFrom, targetVertex has already passed the existence scan, and maxDepth
        // may be null here.
        var result = _analyzer.ReachableTo(graph, targetVertex, direction, maxDepth);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            targetVertex = result.TargetVertex,
            direction = result.Direction,
            maxDepth = result.MaxDepth,
            reachableCount = result.ReachableCount,
            vertices = result.Vertices,
            paths = result.Paths
        });
    }
}
