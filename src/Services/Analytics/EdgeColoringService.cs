/*
 * Finds a proper edge coloring, where edges sharing an endpoint get different colors, and
 * estimates the chromatic index. EdgeColoring computes the maximum degree Δ and runs a BFS
 * two-coloring. A bipartite graph is given index Δ and colored greedily. Otherwise it colors
 * greedily on request, or asks CP-SAT for a coloring with Δ and then more colors, falling back to
 * greedy. ChromaticIndex and VizingClass reuse the bipartite check and a single CP-SAT attempt at
 * Δ, and the greedy, CP-SAT and validation routines each build their own vertex-to-incident-edge
 * map from graph.Edges, so no state is shared between calls.
 */
using Google.OrTools.Sat;
using IgraphMcp.Models;

namespace IgraphMcp.Services.Analytics;

/// <summary>
/// Service for edge coloring (chromatic index) using CP-SAT
/// 边着色服务（色指数），使用 CP-SAT
/// </summary>
public class EdgeColoringService
{
    /// <summary>
    /// Compute edge coloring using CP-SAT
    /// 使用 CP-SAT 计算边着色
    /// </summary>
    public EdgeColoringResult EdgeColoring(Graph graph, int? maxColors = null, int timeoutSeconds = 30, bool preferGreedy = false)
    {
        // For a graph with no edges the fresh result is returned unchanged, so NumColors,
        // ChromaticIndex, MaxDegree and VizingClass stay 0 and Coloring stays empty.
        var result = new EdgeColoringResult();

        if (graph.EdgeCount == 0)
        {
            return result;
        }

        var adjList = graph.GetAdjacencyList();

        // Compute maximum degree (Delta)
        int delta = adjList.Values.Max(neighbors => neighbors.Count);
        result.MaxDegree = delta;

        // First, check if graph is bipartite
        var (isBipartite, colors) = CheckBipartite(graph, adjList);
        result.IsBipartite = isBipartite;

        // When the BFS finds no odd cycle, ChromaticIndex and VizingClass are set from Δ alone,
        // while NumColors is whatever the greedy pass actually used, so these fields are filled
        // independently.
        if (isBipartite)
        {
            // For bipartite graphs, χ' = Δ by König's theorem
            result.ChromaticIndex = delta;
            result.VizingClass = 1;
            var (coloring, numColors) = GreedyEdgeColoring(graph, adjList);
            result.Coloring = coloring;
            result.NumColors = numColors;
            result.Method = "Greedy (König)";
            return result;
        }

        // preferGreedy skips CP-SAT entirely; ChromaticIndex then reports the greedy color count,
        // which is an upper bound since the greedy result is a valid coloring, and VizingClass is
        // left at 0.
        if (preferGreedy)
        {
            var (coloring, numColors) = GreedyEdgeColoring(graph, adjList);
            result.Coloring = coloring;
            result.NumColors = numColors;
            result.Method = "Greedy";
            result.ChromaticIndex = numColors;
            return result;
        }

        // Set maximum colors
        int maxAllowedColors = maxColors ?? delta + 1;

        // Try with increasing number of colors
        for (int numColors = delta; numColors <= maxAllowedColors; numColors++)
        {
            // Each call builds and solves a fresh model. With Δ = 3 and no maxColors the loop
            // tries 3 and then 4 colors; the first success fixes ChromaticIndex, and VizingClass
            // is 1 only when Δ colors were enough. A maxColors below Δ makes the loop run zero
            // times.
            var coloring = TryEdgeColoringCpSat(graph, adjList, numColors, timeoutSeconds);
            if (coloring != null)
            {
                result.Coloring = coloring.Value.Coloring;
                result.NumColors = coloring.Value.NumColors;
                result.ChromaticIndex = numColors;
                result.VizingClass = numColors == delta ? 1 : 2;
                result.Method = "CP-SAT";
                return result;
            }
        }

        // Fallback to greedy if CP-SAT fails
        var (greedyColoring, greedyNumColors) = GreedyEdgeColoring(graph, adjList);
        // Reached when every attempt from Δ up to maxAllowedColors returned null, for example on
        // time-out; VizingClass stays 0 on this path.
        result.Coloring = greedyColoring;
        result.NumColors = greedyNumColors;
        result.Method = "Greedy (fallback)";
        result.ChromaticIndex = greedyNumColors;
        return result;
    }

    /// <summary>
    /// Compute chromatic index only
    /// 仅计算色指数
    /// </summary>
    public int ChromaticIndex(Graph graph, int timeoutSeconds = 30)
    {
        if (graph.EdgeCount == 0)
        {
            return 0;
        }

        var adjList = graph.GetAdjacencyList();
        if (adjList.Count == 0)
        {
            return 0;
        }

        int delta = adjList.Values.Max(neighbors => neighbors.Count);

        // Try bipartite check first
        var (isBipartite, _) = CheckBipartite(graph, adjList);
        if (isBipartite)
        {
            return delta;
        }

        // Try Delta colors; otherwise the index is Delta+1
        var result = TryEdgeColoringCpSat(graph, adjList, delta, timeoutSeconds);
        // Only Δ colors are tried; any solver status other than Optimal or Feasible, including
        // running out of time, leads to Δ + 1 being returned.
        if (result != null)
        {
            return delta;
        }

        return delta + 1;
    }

    /// <summary>
    /// Determine Vizing class (1 if χ' = Δ, otherwise 2)
    /// 判定 Vizing 类（χ' = Δ 则为 1，否则为 2）
    /// </summary>
    public int VizingClass(Graph graph, int timeoutSeconds = 30)
    {
        if (graph.EdgeCount == 0)
        {
            // A graph with no edges counts as Class 1.
            return 1;
        }

        var adjList = graph.GetAdjacencyList();
        if (adjList.Count == 0)
        {
            return 1;
        }

        int delta = adjList.Values.Max(neighbors => neighbors.Count);
        // ChromaticIndex rebuilds the adjacency list and repeats the bipartite check and the
        // solve; since it only ever returns Δ or Δ + 1, the comparison maps directly onto class 1
        // or 2.
        int chromaticIndex = ChromaticIndex(graph, timeoutSeconds);

        return chromaticIndex == delta ? 1 : 2;
    }

    /// <summary>
    /// Compute edge coloring using greedy algorithm
    /// 使用贪心算法计算边着色
    /// </summary>
    public (Dictionary<int, int> Coloring, int NumColors) GreedyEdgeColoring(Graph graph)
    {
        var adjList = graph.GetAdjacencyList();
        return GreedyEdgeColoring(graph, adjList);
    }

    /// <summary>
    /// Compute edge coloring using greedy algorithm (with pre-computed adjacency list)
    /// 使用贪心算法计算边着色（使用预计算的邻接表）
    /// </summary>
    private (Dictionary<int, int> Coloring, int NumColors) GreedyEdgeColoring(Graph graph, Dictionary<int, List<int>> adjList)
    {
        var coloring = new Dictionary<int, int>();

        if (graph.EdgeCount == 0)
        {
            return (coloring, 0);
        }

        // Map each vertex to its incident edges
        var edgeToNodes = new Dictionary<int, List<int>>();
        // Each edge id is appended under both endpoints, so a vertex's list holds every edge
        // meeting there; an edge whose Source equals Target is listed twice under that vertex.
        foreach (var edge in graph.Edges)
        {
            if (!edgeToNodes.ContainsKey(edge.Source))
            {
                edgeToNodes[edge.Source] = new List<int>();
            }
            if (!edgeToNodes.ContainsKey(edge.Target))
            {
                edgeToNodes[edge.Target] = new List<int>();
            }
            edgeToNodes[edge.Source].Add(edge.Id);
            edgeToNodes[edge.Target].Add(edge.Id);
        }

        // Sort edges by degree of endpoints (highest degree first)
        var sortedEdges = graph.Edges.OrderByDescending(e => adjList[e.Source].Count + adjList[e.Target].Count).ToList();

        // Greedily assign colors
        foreach (var edge in sortedEdges)
        {
            // Edges are visited in descending order of summed endpoint degrees, so edges around
            // busy vertices pick colors first. usedColors gathers colors of already-colored edges
            // at either endpoint; the current edge is not yet in coloring, so it never blocks
            // itself.
            var usedColors = new HashSet<int>();

            // Find colors used by adjacent edges
            foreach (var adjacentEdge in edgeToNodes[edge.Source])
            {
                if (coloring.TryGetValue(adjacentEdge, out var sourceColor))
                {
                    usedColors.Add(sourceColor);
                }
            }
            foreach (var adjacentEdge in edgeToNodes[edge.Target])
            {
                if (coloring.TryGetValue(adjacentEdge, out var targetColor))
                {
                    usedColors.Add(targetColor);
                }
            }

            // Assign smallest unused color
            int color = 0;
            while (usedColors.Contains(color)) color++;

            // The color is the smallest value missing from usedColors: with {0, 2} used, 1 is
            // chosen. An edge meets at most 2(Δ − 1) other edges, so no color above 2Δ − 2 is ever
            // assigned.
            coloring[edge.Id] = color;
        }

        // Highest color plus one equals the number of distinct colors, because a color k is only
        // chosen when 0..k − 1 are already present at that edge; colors {0, 1, 2} give 3, and the
        // −1 default gives 0 for an empty map.
        int numColors = coloring.Values.DefaultIfEmpty(-1).Max() + 1;
        return (coloring, numColors);
    }

    /// <summary>
    /// Try to find edge coloring with exactly numColors colors using CP-SAT
    /// 使用 CP-SAT 找到恰好 numColors 种颜色的边着色
    /// </summary>
    private (Dictionary<int, int> Coloring, int NumColors)? TryEdgeColoringCpSat(
        Graph graph,
        Dictionary<int, List<int>> adjList,
        int numColors,
        int timeoutSeconds)
    {
        var model = new CpModel();

        // Create variables: c[edge_id] ∈ {0, 1, ..., numColors-1}
        var edgeColors = new Dictionary<int, IntVar>();
        foreach (var edge in graph.Edges)
        {
            // Each edge gets one integer variable over 0..numColors − 1, keyed by edge id for both
            // the constraints and the final read-out.
            edgeColors[edge.Id] = model.NewIntVar(0, numColors - 1, $"e{edge.Id}");
        }

        // Map each vertex to its incident edges for the CP constraint
        var edgeToNodes = new Dictionary<int, List<int>>();
        foreach (var edge in graph.Edges)
        {
            if (!edgeToNodes.ContainsKey(edge.Source))
            {
                edgeToNodes[edge.Source] = new List<int>();
            }
            if (!edgeToNodes.ContainsKey(edge.Target))
            {
                edgeToNodes[edge.Target] = new List<int>();
            }
            edgeToNodes[edge.Source].Add(edge.Id);
            edgeToNodes[edge.Target].Add(edge.Id);
        }

        // Constraint: adjacent edges must have different colors
        foreach (var (nodeId, edgeIds) in edgeToNodes)
        {
            // A vertex with a single incident edge adds no constraint; otherwise AllDifferent
            // forces every edge meeting at that vertex to take a distinct color, which is exactly
            // the proper-coloring rule.
            if (edgeIds.Count > 1)
            {
                var adjacentEdgeColors = edgeIds.Select(e => edgeColors[e]).ToArray();
                model.AddAllDifferent(adjacentEdgeColors);
            }
        }

        // Symmetry breaking: first edge has color 0
        if (graph.Edges.Count > 0)
        {
            // Fixing the first edge to color 0 removes solutions that differ only by renaming
            // colors without losing feasibility, since any coloring can be relabeled so that edge
            // gets 0.
            model.Add(edgeColors[graph.Edges[0].Id] == 0);
        }

        // Solve
        var solver = new CpSolver
        {
            StringParameters = $"max_time_in_seconds:{timeoutSeconds}"
        };
        // The limit applies per call, so EdgeColoring may spend up to timeoutSeconds for each
        // color count it tries.
        var status = solver.Solve(model);

        // Feasible is accepted alongside Optimal because the model has no objective, so any
        // solution is a valid coloring; Infeasible, Unknown or invalid models yield null.
        if (status == CpSolverStatus.Optimal || status == CpSolverStatus.Feasible)
        {
            // solver.Value returns a long, cast to int; every value lies in 0..numColors − 1.
            var coloring = edgeColors.ToDictionary(kv => kv.Key, kv => (int)solver.Value(kv.Value));
            return (coloring, numColors);
        }

        return null;
    }

    /// <summary>
    /// Check if graph is bipartite and return 2-coloring
    /// 检查图是否是二部图并返回 2 着色
    /// </summary>
    private (bool isBipartite, Dictionary<int, int>? coloring) CheckBipartite(Graph graph, Dictionary<int, List<int>> adjList)
    {
        var colors = new Dictionary<int, int>();

        foreach (var node in adjList.Keys)
        {
            // colors holds the side, 0 or 1, of every vertex reached so far; already-colored
            // vertices are skipped, so each connected component gets one BFS started from its
            // first unvisited vertex.
            if (!colors.ContainsKey(node))
            {
                // BFS to check bipartiteness
                var queue = new Queue<int>();
                queue.Enqueue(node);
                colors[node] = 0;

                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    foreach (var neighbor in adjList[current])
                    {
                        if (!colors.ContainsKey(neighbor))
                        {
                            // An unvisited neighbor goes to the opposite side: 1 − 0 = 1 and 1 − 1
                            // = 0.
                            colors[neighbor] = 1 - colors[current];
                            queue.Enqueue(neighbor);
                        }
                        else if (colors[neighbor] == colors[current])
                        {
                            // A neighbor on the same side closes an odd cycle, so the search stops
                            // at once and no partial coloring is returned.
                            return (false, null);
                        }
                    }
                }
            }
        }

        return (true, colors);
    }

    /// <summary>
    /// Get color classes for edge coloring
    /// 获取边着色的颜色类
    /// </summary>
    public Dictionary<int, List<int>> GetColorClasses(Dictionary<int, int> coloring)
    {
        // Edges are grouped by color value; keys are only the colors that actually appear, and an
        // empty coloring gives an empty dictionary.
        return coloring
            .GroupBy(kv => kv.Value)
            .ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).ToList());
    }

    /// <summary>
    /// Validate edge coloring
    /// 验证边着色
    /// </summary>
    public (bool IsValid, string? ErrorMessage) ValidateColoring(Graph graph, Dictionary<int, int> coloring)
    {
        // Check all edges are colored
        foreach (var edge in graph.Edges)
        {
            // Coverage is checked first so the coloring[e] lookup below finds every edge id; extra
            // keys in coloring for edges not in the graph are ignored.
            if (!coloring.ContainsKey(edge.Id))
            {
                return (false, $"Edge {edge.Id} is not colored");
            }
        }

        // Check no two adjacent edges have the same color
        var edgeToNodes = new Dictionary<int, List<int>>();
        foreach (var edge in graph.Edges)
        {
            if (!edgeToNodes.ContainsKey(edge.Source))
            {
                edgeToNodes[edge.Source] = new List<int>();
            }
            if (!edgeToNodes.ContainsKey(edge.Target))
            {
                edgeToNodes[edge.Target] = new List<int>();
            }
            edgeToNodes[edge.Source].Add(edge.Id);
            edgeToNodes[edge.Target].Add(edge.Id);
        }

        foreach (var (nodeId, edgeIds) in edgeToNodes)
        {
            var adjacentColors = edgeIds.Select(e => coloring[e]).ToList();
            // Repeated colors at a vertex show up as fewer distinct values than entries; only the
            // first such vertex found is reported.
            if (adjacentColors.Distinct().Count() != adjacentColors.Count)
            {
                return (false, $"Vertex {nodeId} has multiple edges with same color");
            }
        }

        return (true, null);
    }

    /// <summary>
    /// Check if graph satisfies Class 1 conditions
    /// 检查图是否满足 Class 1 条件
    /// </summary>
    public (bool IsClass1, string Reason) CheckClass1Conditions(Graph graph)
    {
        var adjList = graph.GetAdjacencyList();
        if (adjList.Count == 0)
        {
            return (true, "Empty graph");
        }

        // Check if bipartite (König's theorem)
        var (isBipartite, _) = CheckBipartite(graph, adjList);
        if (isBipartite)
        {
            return (true, "Bipartite (König's theorem)");
        }

        // A non-bipartite graph with maximum degree 2 holds an odd cycle, which needs 3 colours
        int delta = adjList.Values.Max(n => n.Count);
        if (delta <= 2)
        {
            return (false, "Δ = 2 with an odd cycle (Class 2)");
        }

        // Check if complete graph with even number of vertices
        if (IsCompleteGraph(graph, adjList))
        {
            int n = graph.VertexCount;
            if (n % 2 != 0)
            {
                return (false, $"Complete graph K_{n} (n odd) is Class 2");
            }
            return (true, $"Complete graph K_{n} (n even)");
        }

        // A false result here means no listed condition matched, as the reason text says, rather
        // than a proven Class 2.
        return (false, "No known Class 1 condition applies; use ChromaticIndex()");
    }

    private bool IsCompleteGraph(Graph graph, Dictionary<int, List<int>> adjList)
    {
        int n = graph.VertexCount;
        // The edge count must equal n(n − 1)/2, e.g. 6 for n = 4, and every vertex in the
        // adjacency list must have n − 1 neighbors, 3 for n = 4.
        int expectedEdges = n * (n - 1) / 2;

        if (graph.EdgeCount != expectedEdges)
        {
            return false;
        }

        // Check each vertex has degree n-1
        foreach (var neighbors in adjList.Values)
        {
            if (neighbors.Count != n - 1)
            {
                return false;
            }
        }

        return true;
    }
}
