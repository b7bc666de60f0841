/*
 * Finds matchings, which are sets of edges with no shared vertex. Maximum-size and maximum-weight
 * matchings are built as CP-SAT models with one 0/1 variable per edge and an at-most-one
 * constraint per vertex, using the vertex-to-incident-edges map from BuildVertexEdgesMap. The
 * greedy variants sort the edges and keep each edge whose endpoints are both still free. The
 * perfect, near-perfect, matching-number, deficiency and vertex-cover-bound methods derive their
 * answers from MaximumMatching's size. MaximumMatchingAuto first tries a BFS 2-colouring and, if
 * that succeeds, uses repeated augmenting-path search instead of the solver; no state is kept
 * between calls.
 */
using Google.OrTools.Sat;
using IgraphMcp.Models;

namespace IgraphMcp.Services.Analytics;

/// <summary>
/// Service for computing matchings in arbitrary graphs.
/// </summary>
public class GeneralMatchingService
{
    /// <summary>
    /// Computes a maximum matching in an arbitrary graph using CP-SAT.
    /// </summary>
    public MatchingResult MaximumMatching(Graph graph, int timeoutSeconds = 30)
    {
        var result = new MatchingResult();

        // With no edges the solver is skipped and the default result comes back: Size 0, empty
        // Edges, IsOptimal false and Method "".
        if (graph.EdgeCount == 0)
        {
            return result;
        }

        // A self-loop's id is listed twice under its vertex, so its constraint becomes 2·x ≤ 1,
        // which forces x to 0; self-loops are therefore never chosen.
        var vertexEdges = BuildVertexEdgesMap(graph);

        var model = new CpModel();
        var edgeVars = new Dictionary<int, BoolVar>();

        // Create boolean variable for each edge
        foreach (var edge in graph.Edges)
        {
            edgeVars[edge.Id] = model.NewBoolVar($"e{edge.Id}");
        }

        // Constraint: at most one incident edge per vertex
        foreach (var (vertexId, incidentEdges) in vertexEdges)
        {
            // Vertices with no incident edges would only produce an empty sum, so they get no
            // constraint.
            if (incidentEdges.Count > 0)
            {
                var vars = incidentEdges.Select(e => edgeVars[e]).ToArray();
                // For example, vertex 3 with edges 7 and 9 yields e7 + e9 ≤ 1, so at most one of
                // them is picked.
                model.Add(LinearExpr.Sum(vars) <= 1);
            }
        }

        // Maximize matching size
        model.Maximize(LinearExpr.Sum(edgeVars.Values));

        var solver = new CpSolver();
        // When the limit is hit, the solver reports Feasible if it holds a solution that is not
        // proven best, or Unknown if it has none.
        solver.StringParameters = $"max_time_in_seconds:{timeoutSeconds}";

        var status = solver.Solve(model);

        // A Feasible solution is still a valid matching, only not proven maximum, so it is
        // returned with IsOptimal false.
        if (status == CpSolverStatus.Optimal || status == CpSolverStatus.Feasible)
        {
            foreach (var edge in graph.Edges)
            {
                if (solver.Value(edgeVars[edge.Id]) == 1)
                {
                    result.Edges.Add((edge.Source, edge.Target, edge.Id));
                }
            }
            result.Size = result.Edges.Count;
            result.IsOptimal = status == CpSolverStatus.Optimal;
            result.Method = "CP-SAT";
        }
        else
        {
            // Fallback to greedy
            var greedyResult = GreedyMaximalMatching(graph);
            // Any status without a solution lands here, so the caller still gets a valid maximal
            // matching. Method records that the greedy pass was used.
            result.Edges = greedyResult.Edges;
            result.Size = greedyResult.Size;
            result.IsOptimal = false;
            result.Method = "Greedy (CP-SAT timeout)";
        }

        return result;
    }

    /// <summary>
    /// Computes maximum weight matching using CP-SAT.
    /// </summary>
    public WeightedMatchingResult MaximumWeightedMatching(Graph graph, int timeoutSeconds = 30)
    {
        var result = new WeightedMatchingResult();

        if (graph.EdgeCount == 0)
        {
            return result;
        }

        var vertexEdges = BuildVertexEdgesMap(graph);

        var model = new CpModel();
        var edgeVars = new List<BoolVar>();
        var edgeWeights = new List<long>();
        // edgeVars and edgeWeights are parallel lists that WeightedSum pairs index by index; this
        // map finds an edge's index from its id.
        var edgeIdToIndex = new Dictionary<int, int>();

        int idx = 0;
        foreach (var edge in graph.Edges)
        {
            var varName = $"e{edge.Id}";
            var boolVar = model.NewBoolVar(varName);
            edgeVars.Add(boolVar);
            // CP-SAT objective coefficients must be integers, so each weight is scaled by 10^6 and
            // truncated. For example, 0.25 becomes 250000, while 1.0000004 and 1.0 both become
            // 1000000, so differences below 10^-6 are lost. A negative weight gets a negative
            // coefficient, so the solver leaves that edge out.
            edgeWeights.Add((long)(edge.Weight * 1000000));
            edgeIdToIndex[edge.Id] = idx++;
        }

        // Constraint: at most one incident edge per vertex
        foreach (var (vertexId, incidentEdges) in vertexEdges)
        {
            if (incidentEdges.Count > 0)
            {
                var vars = incidentEdges.Select(e => edgeVars[edgeIdToIndex[e]]).ToArray();
                model.Add(LinearExpr.Sum(vars) <= 1);
            }
        }

        // Maximize total weight
        model.Maximize(LinearExpr.WeightedSum(edgeVars, edgeWeights));

        var solver = new CpSolver();
        solver.StringParameters = $"max_time_in_seconds:{timeoutSeconds}";

        var status = solver.Solve(model);

        // There is no greedy fallback here: without a solution the result keeps Size 0,
        // TotalWeight 0 and no edges.
        if (status == CpSolverStatus.Optimal || status == CpSolverStatus.Feasible)
        {
            foreach (var edge in graph.Edges)
            {
                var i = edgeIdToIndex[edge.Id];
                if (solver.Value(edgeVars[i]) == 1)
                {
                    result.Edges.Add((edge.Source, edge.Target, edge.Id, edge.Weight));
                    // TotalWeight adds the original double weights, not the scaled integers the
                    // solver maximised.
                    result.TotalWeight += edge.Weight;
                }
            }
            result.Size = result.Edges.Count;
            result.IsOptimal = status == CpSolverStatus.Optimal;
        }

        return result;
    }

    /// <summary>
    /// Greedy algorithm for maximal matching (fast heuristic).
    /// </summary>
    public MatchingResult GreedyMaximalMatching(Graph graph)
    {
        var result = new MatchingResult { Method = "Greedy" };
        var matchedVertices = new HashSet<int>();

        // Sort edges by minimum degree of endpoints (greedy heuristic)
        var adjList = graph.GetAdjacencyList();
        // The edge key is the smaller endpoint degree, in ascending order; OrderBy is stable, so
        // ties keep the graph's edge order. Both endpoints must have entries in the adjacency
        // list. For example, edge (1,2) with degrees 1 and 3 has key 1 and is taken before (2,3),
        // whose key is 2; after that, vertex 2 is used, so (2,3) is skipped.
        var sortedEdges = graph.Edges.OrderBy(e =>
            Math.Min(adjList[e.Source].Count, adjList[e.Target].Count)
        ).ToList();

        foreach (var edge in sortedEdges)
        {
            // An edge is taken only if it is no self-loop and neither endpoint is already used,
            // which keeps the set a valid matching.
            if (edge.Source != edge.Target && !matchedVertices.Contains(edge.Source) && !matchedVertices.Contains(edge.Target))
            {
                result.Edges.Add((edge.Source, edge.Target, edge.Id));
                matchedVertices.Add(edge.Source);
                matchedVertices.Add(edge.Target);
            }
        }

        result.Size = result.Edges.Count;
        // Every non-loop edge ends with at least one matched endpoint, so the set is maximal but
        // need not be maximum.
        result.IsOptimal = false;

        return result;
    }

    /// <summary>
    /// Greedy algorithm for maximal weight matching.
    /// </summary>
    public WeightedMatchingResult GreedyWeightedMatching(Graph graph)
    {
        var result = new WeightedMatchingResult();
        var matchedVertices = new HashSet<int>();

        // Sort edges by weight descending
        var sortedEdges = graph.Edges.OrderByDescending(e => e.Weight).ToList();

        // Heaviest first, with ties in edge order. On the path a-b (2), b-c (3), c-d (2), b-c is
        // taken first and both other edges are blocked, giving 3 where a-b plus c-d gives 4; hence
        // IsOptimal is false.
        foreach (var edge in sortedEdges)
        {
            if (edge.Source != edge.Target && !matchedVertices.Contains(edge.Source) && !matchedVertices.Contains(edge.Target))
            {
                result.Edges.Add((edge.Source, edge.Target, edge.Id, edge.Weight));
                result.TotalWeight += edge.Weight;
                matchedVertices.Add(edge.Source);
                matchedVertices.Add(edge.Target);
            }
        }

        result.Size = result.Edges.Count;
        result.IsOptimal = false;

        return result;
    }

    /// <summary>
    /// Checks if the graph has a perfect matching (matches all vertices).
    /// </summary>
    public PerfectMatchingResult HasPerfectMatching(Graph graph, int timeoutSeconds = 30)
    {
        var result = new PerfectMatchingResult();

        // Odd number of vertices can't have perfect matching
        if (graph.VertexCount % 2 != 0)
        {
            result.HasPerfect = false;
            result.Reason = "Odd number of vertices";
            return result;
        }

        // Check for obviously isolated vertices
        var adjList = graph.GetAdjacencyList();
        // A vertex that has no adjacency entry at all is also counted as isolated.
        var isolated = graph.Vertices.Where(v => !adjList.ContainsKey(v.Id) || adjList[v.Id].Count == 0).ToList();
        if (isolated.Count > 0)
        {
            result.HasPerfect = false;
            result.Reason = $"Contains {isolated.Count} isolated vertices";
            result.IsolatedVertices = isolated.Select(v => v.Id).ToList();
            return result;
        }

        // Try to find perfect matching
        var matching = MaximumMatching(graph, timeoutSeconds);
        var maxPossible = graph.VertexCount / 2;

        // Size n/2 means every vertex is covered. Matching.IsOptimal shows whether that size was
        // proven maximum or came from a time-limited or greedy run.
        result.HasPerfect = matching.Size == maxPossible;
        result.Matching = matching;

        if (result.HasPerfect)
        {
            result.Reason = "Perfect matching found";
        }
        else
        {
            result.Reason = $"Maximum matching has size {matching.Size}, need {maxPossible}";
            // Here deficiency counts missing edges; for example, n = 8 with size 3 gives 1.
            // Deficiency() instead counts uncovered vertices, which would be 8 − 6 = 2.
            result.Deficiency = maxPossible - matching.Size;
        }

        return result;
    }

    /// <summary>
    /// Computes the matching number (size of maximum matching).
    /// </summary>
    public int MatchingNumber(Graph graph, int timeoutSeconds = 30)
    {
        var matching = MaximumMatching(graph, timeoutSeconds);
        return matching.Size;
    }

    /// <summary>
    /// Computes the deficiency of the graph: n - 2 * matching_number
    /// </summary>
    public int Deficiency(Graph graph, int timeoutSeconds = 30)
    {
        var matchingNum = MatchingNumber(graph, timeoutSeconds);
        // For example, 7 vertices with a matching of size 3 leave 7 − 6 = 1 vertex unmatched.
        return graph.VertexCount - 2 * matchingNum;
    }

    /// <summary>
    /// Finds a near-perfect matching (matches all but one vertex if n is odd).
    /// </summary>
    public MatchingResult NearPerfectMatching(Graph graph, int timeoutSeconds = 30)
    {
        var result = MaximumMatching(graph, timeoutSeconds);

        // Near-perfect leaves at most one vertex unmatched: (n-1)/2 edges for odd n, n/2 for even n
        var targetSize = graph.VertexCount / 2;

        // Integer division makes the target 3 for n = 7 and 4 for n = 8; below it, IsNearPerfect
        // keeps its default false.
        if (result.Size >= targetSize)
        {
            result.IsNearPerfect = true;
        }

        // Find unmatched vertices
        var matched = new HashSet<int>();
        foreach (var (u, v, _) in result.Edges)
        {
            matched.Add(u);
            matched.Add(v);
        }

        // Unmatched ids keep the graph's vertex order; the list is empty when the matching is
        // perfect.
        result.UnmatchedVertices = graph.Vertices
            .Where(v => !matched.Contains(v.Id))
            .Select(v => v.Id)
            .ToList();

        return result;
    }

    /// <summary>
    /// Validates that a set of edges forms a valid matching.
    /// </summary>
    public (bool isValid, string? error) ValidateMatching(Graph graph, IEnumerable<(int u, int v, int edgeId)> matching)
    {
        var matchedVertices = new HashSet<int>();
        // ToDictionary throws if two edges share an id.
        var edgeLookup = graph.Edges.ToDictionary(e => e.Id, e => e);

        foreach (var (u, v, edgeId) in matching)
        {
            // Check edge exists
            if (!edgeLookup.TryGetValue(edgeId, out var edge))
            {
                return (false, $"Edge {edgeId} not in graph");
            }

            // Check endpoints match
            if (edge.Source != u || edge.Target != v)
            {
                // Either orientation is accepted: an edge stored as (2,4) matches a triple given
                // as (2,4) or (4,2).
                if (edge.Source != v || edge.Target != u)
                {
                    return (false, $"Edge {edgeId} endpoints don't match ({u},{v})");
                }
            }

            // Check for conflicts
            if (matchedVertices.Contains(u))
            {
                return (false, $"Vertex {u} matched multiple times");
            }
            if (matchedVertices.Contains(v))
            {
                return (false, $"Vertex {v} matched multiple times");
            }

            matchedVertices.Add(u);
            matchedVertices.Add(v);
        }

        return (true, null);
    }

    /// <summary>
    /// Checks if a matching is maximal (cannot add any edge).
    /// </summary>
    public bool IsMaximalMatching(Graph graph, IEnumerable<(int u, int v, int edgeId)> matching)
    {
        var matchedVertices = new HashSet<int>();
        foreach (var (u, v, _) in matching)
        {
            matchedVertices.Add(u);
            matchedVertices.Add(v);
        }

        // Check if any edge can be added
        foreach (var edge in graph.Edges)
        {
            // The input is not validated; vertices are only marked as covered. Any edge with both
            // endpoints uncovered could still be added.
            if (!matchedVertices.Contains(edge.Source) && !matchedVertices.Contains(edge.Target))
            {
                return false; // Can add this edge
            }
        }

        // A graph with no edges makes any matching maximal.
        return true;
    }

    /// <summary>
    /// Computes an upper bound on the size of a minimum vertex cover
    /// as twice the matching number.
    /// </summary>
    public int VertexCoverNumberUpperBound(Graph graph, int timeoutSeconds = 30)
    {
        var matching = MaximumMatching(graph, timeoutSeconds);
        // Lower bound on vertex cover is matching number
        // Upper bound: 2 * matching_number (take both endpoints of each matched edge)
        return 2 * matching.Size;
    }

    /// <summary>
    /// Every vertex gets a list, even isolated ones, and an edge endpoint missing from Vertices
    /// still gets an entry. Each edge id goes under both endpoints, so a self-loop appears twice.
    /// </summary>
    private Dictionary<int, List<int>> BuildVertexEdgesMap(Graph graph)
    {
        var result = new Dictionary<int, List<int>>();

        foreach (var vertex in graph.Vertices)
        {
            result[vertex.Id] = new List<int>();
        }

        foreach (var edge in graph.Edges)
        {
            if (!result.ContainsKey(edge.Source))
                result[edge.Source] = new List<int>();
            if (!result.ContainsKey(edge.Target))
                result[edge.Target] = new List<int>();

            result[edge.Source].Add(edge.Id);
            result[edge.Target].Add(edge.Id);
        }

        return result;
    }

    /// <summary>
    /// Computes maximum matching, using augmenting paths for bipartite graphs and CP-SAT otherwise.
    /// </summary>
    public MatchingResult MaximumMatchingAuto(Graph graph, int timeoutSeconds = 30)
    {
        // The partition holds colour 0 or 1 per reached vertex, and null when an odd cycle is
        // found.
        var (isBipartite, partition) = CheckBipartite(graph);

        if (isBipartite && partition != null)
        {
            return BipartiteMaximumMatching(graph, partition);
        }
        else
        {
            return MaximumMatching(graph, timeoutSeconds);
        }
    }

    /// <summary>
    /// BFS 2-colouring. Each uncoloured vertex starts a component with colour 0, and neighbours
    /// receive the opposite colour. Meeting an already-coloured neighbour of the same colour ends
    /// the search as non-bipartite. For the triangle 1-2-3: 1 gets 0, 2 and 3 get 1, then 3 is seen
    /// from 2 with equal colour, so the result is false. A self-loop fails immediately, since v
    /// equals u.
    /// </summary>
    private (bool isValid, Dictionary<int, int>? partition) CheckBipartite(Graph graph)
    {
        var adjList = graph.GetAdjacencyList();
        var color = new Dictionary<int, int>();

        foreach (var vertex in graph.Vertices.Select(v => v.Id))
        {
            if (!color.ContainsKey(vertex))
            {
                var queue = new Queue<int>();
                queue.Enqueue(vertex);
                color[vertex] = 0;

                while (queue.Count > 0)
                {
                    var u = queue.Dequeue();
                    if (adjList.TryGetValue(u, out var neighbors))
                    {
                        foreach (var v in neighbors)
                        {
                            if (!color.ContainsKey(v))
                            {
                                color[v] = 1 - color[u];
                                queue.Enqueue(v);
                            }
                            else if (color[v] == color[u])
                            {
                                return (false, null); // Not bipartite
                            }
                        }
                    }
                }
            }
        }

        return (true, color);
    }

    private MatchingResult BipartiteMaximumMatching(Graph graph, Dictionary<int, int> partition)
    {
        // Partition 0 = left set, Partition 1 = right set
        var leftVertices = partition.Where(kv => kv.Value == 0).Select(kv => kv.Key).ToHashSet();
        var rightVertices = partition.Where(kv => kv.Value == 1).Select(kv => kv.Key).ToHashSet();

        var adjList = graph.GetAdjacencyList();
        var match = new Dictionary<int, int>();

        foreach (var v in graph.Vertices)
        {
            // match stores partners in both directions, with -1 meaning unmatched;
            // FindAugmentingPath reads it for right vertices and writes it for both sides.
            match[v.Id] = -1;
        }

        // Depth-first search from a left vertex. A right neighbour is claimed if it is free, or if
        // its current partner can be moved along another path. visited is shared through the
        // recursion, so each right vertex is tried once per search. For example, a is matched to x
        // and b's only neighbour is x: the search moves a to a free y, then gives x to b, growing
        // the matching from 1 to 2.
        bool FindAugmentingPath(int start, HashSet<int> visited)
        {
            if (!adjList.TryGetValue(start, out var neighbors))
                return false;

            foreach (var v in neighbors)
            {
                if (rightVertices.Contains(v) && !visited.Contains(v))
                {
                    visited.Add(v);

                    if (match[v] == -1 || FindAugmentingPath(match[v], visited))
                    {
                        match[v] = start;
                        match[start] = v;
                        return true;
                    }
                }
            }

            return false;
        }

        // Repeat augmenting path search until no further improvement
        var result = new MatchingResult { Method = "Hopcroft-Karp" };
        var changed = true;

        // Each success adds one edge; passes repeat until a whole pass over the free left vertices
        // finds no augmenting path.
        while (changed)
        {
            changed = false;
            foreach (var u in leftVertices)
            {
                if (match[u] == -1)
                {
                    var visited = new HashSet<int>();
                    if (FindAugmentingPath(u, visited))
                    {
                        changed = true;
                    }
                }
            }
        }

        // Build result
        var edgeLookup = graph.Edges.GroupBy(e => new { u = Math.Min(e.Source, e.Target), v = Math.Max(e.Source, e.Target) }).ToDictionary(g => g.Key, g => g.First().Id);

        // Each pair is reported once, from the left side, with the left vertex as from. Parallel
        // edges share an unordered key, so the first edge's id is used.
        foreach (var u in leftVertices)
        {
            if (match[u] != -1)
            {
                var v = match[u];
                var key = new { u = Math.Min(u, v), v = Math.Max(u, v) };
                if (edgeLookup.TryGetValue(key, out var edgeId))
                {
                    result.Edges.Add((u, v, edgeId));
                }
            }
        }

        result.Size = result.Edges.Count;
        // No augmenting path remains after the loop, which makes the bipartite matching maximum.
        result.IsOptimal = true;

        return result;
    }
}

/// <summary>
/// Shared result of the unweighted methods. IsNearPerfect and UnmatchedVertices are filled only by
/// NearPerfectMatching.
/// </summary>
public class MatchingResult
{
    public int Size { get; set; }
    public List<(int from, int to, int edgeId)> Edges { get; set; } = new();
    public bool IsOptimal { get; set; }
    public string Method { get; set; } = "";
    public bool IsNearPerfect { get; set; }
    public List<int> UnmatchedVertices { get; set; } = new List<int>();
}

/// <summary>
/// Size and TotalWeight are both derived from Edges after the edges are chosen.
/// </summary>
public class WeightedMatchingResult
{
    public int Size { get; set; }
    public double TotalWeight { get; set; }
    public List<(int from, int to, int edgeId, double weight)> Edges { get; set; } = new();
    public bool IsOptimal { get; set; }
}

/// <summary>
/// Matching and Deficiency are set only when the solver runs; IsolatedVertices is set only on the
/// isolated-vertex exit.
/// </summary>
public class PerfectMatchingResult
{
    public bool HasPerfect { get; set; }
    public string Reason { get; set; } = "";
    public MatchingResult? Matching { get; set; }
    public int Deficiency { get; set; }
    public List<int>? IsolatedVertices { get; set; }
}
