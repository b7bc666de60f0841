using IgraphMcp.Models;

namespace IgraphMcp.Services.Analytics;

/// <summary>
/// Result of planarity testing with obstruction witness
/// </summary>
public class PlanarityResult
{
    /// <summary>Whether the graph is planar</summary>
    public bool IsPlanar { get; set; }
    
    /// <summary>Reason for the result</summary>
    public string Reason { get; set; } = "";
    
    /// <summary>If non-planar, the obstruction type (K5 or K3,3)</summary>
    public string? ObstructionType { get; set; }
    
    /// <summary>Whether the result is certain or heuristic</summary>
    public bool Certain { get; set; } = true;
    
    /// <summary>Branch sets showing the minor (if non-planar)</summary>
    public Dictionary<int, List<int>>? ObstructionBranchSets { get; set; }
}

/// <summary>
/// Result of genus estimation
/// </summary>
public class GenusResult
{
    /// <summary>Exact genus if computed, null if estimated</summary>
    public int? Genus { get; set; }
    
    /// <summary>Lower bound on genus</summary>
    public int LowerBound { get; set; }
    
    /// <summary>Upper bound on genus (if estimated)</summary>
    public int UpperBound { get; set; }
    
    /// <summary>Explanation of the result</summary>
    public string Explanation { get; set; } = "";
}

/// <summary>
/// Result of crossing number estimation
/// </summary>
public class CrossingNumberResult
{
    /// <summary>Lower bound on crossing number</summary>
    public int LowerBound { get; set; }
    
    /// <summary>Explanation</summary>
    public string Explanation { get; set; } = "";
}

/// <summary>
/// Service for planarity testing and related graph theory concepts.
/// 
/// Uses Kuratowski's theorem: A graph is planar iff it has no K₅ or K₃,₃ 
/// as a graph minor (for small graphs, we can check by contraction).
/// </summary>
public class PlanarityService
{
    private readonly GraphContractionService _contraction = new();
    
    /// <summary>
    /// Test if a graph is planar.
    /// Uses simplified algorithm for small graphs.
    /// </summary>
    public PlanarityResult IsPlanar(Graph graph)
    {
        var result = new PlanarityResult { IsPlanar = true };
        
        // Trivial cases
        if (graph.VertexCount <= 4)
        {
            result.Reason = $"Graph with {graph.VertexCount} vertices is always planar";
            return result;
        }
        
        // Euler's formula bound
        var n = graph.VertexCount;
        var m = graph.EdgeCount;
        
        // A simple planar graph with n ≥ 3 has at most 3n − 6 edges, and n ≥ 5 holds here. For
        // example, n = 5 gives a bound of 9, and K₅ has 10 edges, so it is rejected without any
        // search.
        if (m > 3 * n - 6)
        {
            result.IsPlanar = false;
            result.Reason = $"Fails Euler bound: {m} edges > {3*n-6} (3n-6)";
            return result;
        }
        
        // Check for triangle-free bound
        if (IsTriangleFree(graph) && m > 2 * n - 4)
        {
            result.IsPlanar = false;
            result.Reason = $"Triangle-free but fails bound: {m} edges > {2*n-4} (2n-4)";
            return result;
        }
        
        // Separate disconnected graphs by components
        var components = GetConnectedComponents(graph);
        // Each component is renumbered and tested alone, and the first non-planar one decides the
        // result. The reason string lists at most the first five original vertex ids of that
        // component.
        if (components.Count > 1)
        {
            // Test each component separately
            foreach (var comp in components)
            {
                var subgraph = InduceSubgraph(graph, comp);
                var compResult = IsPlanarConnected(subgraph);
                if (!compResult.IsPlanar)
                {
                    result.IsPlanar = false;
                    result.Reason = $"Component with vertices {string.Join(",", comp.Take(5))}... is non-planar: {compResult.Reason}";
                    return result;
                }
            }
            result.Reason = "All connected components are planar";
            return result;
        }
        
        // Connected graph - apply appropriate test based on size
        return IsPlanarConnected(graph);
    }
    
    /// <summary>
    /// Test planarity of a CONNECTED graph
    /// </summary>
    private PlanarityResult IsPlanarConnected(Graph graph)
    {
        var result = new PlanarityResult { IsPlanar = true };
        
        var n = graph.VertexCount;
        var m = graph.EdgeCount;
        
        // For small graphs, do actual minor-based planarity check (exact)
        if (n <= 10)
        {
            return TestPlanarityByMinors(graph);
        }
        
        // For medium graphs, use the DFS-based test
        if (n <= 1000)
        {
            return LRPlanarityTest(graph);
        }
        
        // For large graphs, do heuristic check
        // High average degree suggests non-planar
        var estimatedDensity = 2.0 * m / n;
        if (estimatedDensity > 5.5)
        {
            result.Reason = $"Passes Euler bound but high average degree ({estimatedDensity:F2}). Planarity uncertain for large graphs.";
            result.Certain = false;
            return result;
        }
        
        result.Reason = $"Passes Euler bound (edges={m}, bound={3*n-6}). For graphs with {n} vertices, full planarity testing may be slow.";
        result.Certain = false;
        return result;
    }
    
    /// <summary>
    /// Left-right planarity test (de Fraysseix–Rosenstiehl, as given by Brandes) for CONNECTED
    /// graphs. Phase 1 orients the graph by a DFS and computes lowpt, lowpt2 and the nesting depth
    /// of every edge; phase 2 sorts each vertex's outgoing edges by nesting depth and keeps the
    /// return edges in conflict pairs of intervals, answering non-planar as soon as two return
    /// edges must lie on the same side but cannot. Only the verdict is computed, no embedding.
    /// </summary>
    private PlanarityResult LRPlanarityTest(Graph graph)
    {
        var result = new PlanarityResult { IsPlanar = true, Certain = true };
        var vertices = graph.Vertices.Select(v => v.Id).ToList();
        // Self-loops and parallel edges do not change planarity, so the test runs on the simple
        // graph underneath.
        var adj = vertices.ToDictionary(v => v, _ => new List<int>());
        foreach (var e in graph.Edges.Where(e => e.Source != e.Target)
                     .Select(e => (Math.Min(e.Source, e.Target), Math.Max(e.Source, e.Target))).Distinct())
        {
            adj[e.Item1].Add(e.Item2);
            adj[e.Item2].Add(e.Item1);
        }

        // Phase 1: DFS orientation. Every edge is oriented away from the vertex that reaches it
        // first; edge k runs from src[k] to dst[k]. Heights are DFS depths.
        var height = new Dictionary<int, int>();
        var parentEdge = new Dictionary<int, int>();
        var outEdges = vertices.ToDictionary(v => v, _ => new List<int>());
        var src = new List<int>();
        var dst = new List<int>();
        var lowpt = new List<int>();
        var lowpt2 = new List<int>();
        var nesting = new List<int>();

        int Orient(int v, int w)
        {
            src.Add(v);
            dst.Add(w);
            lowpt.Add(height[v]);
            lowpt2.Add(height[v]);
            nesting.Add(0);
            outEdges[v].Add(src.Count - 1);
            return src.Count - 1;
        }

        // Once edge k's lowpoints are final, its nesting depth is set and its lowpoints are passed
        // to the parent edge of its source.
        void Finish(int k)
        {
            var v = src[k];
            nesting[k] = 2 * lowpt[k] + (lowpt2[k] < height[v] ? 1 : 0);
            if (!parentEdge.TryGetValue(v, out var e))
                return;
            if (lowpt[k] < lowpt[e])
            {
                lowpt2[e] = Math.Min(lowpt[e], lowpt2[k]);
                lowpt[e] = lowpt[k];
            }
            else if (lowpt[k] > lowpt[e])
            {
                lowpt2[e] = Math.Min(lowpt2[e], lowpt[k]);
            }
            else
            {
                lowpt2[e] = Math.Min(lowpt2[e], lowpt2[k]);
            }
        }

        // Stack-based DFS (iterative to avoid deep recursion). The graph is connected, so one
        // DFS from the first vertex orients every edge.
        var root = vertices[0];
        height[root] = 0;
        var stack = new Stack<(int v, int ufer, IEnumerator<int> neighbors)>();
        stack.Push((root, -1, adj[root].GetEnumerator()));

        while (stack.Count > 0)
        {
            // The second element of the tuple is the DFS parent of v, or −1 for the root.
            var (v, ufer, neighbors) = stack.Pop();
            bool continueVertex = false;

            while (neighbors.MoveNext())
            {
                var w = neighbors.Current;

                if (!height.ContainsKey(w))
                {
                    // Tree edge: descend, and finish the edge when w's subtree is complete.
                    height[w] = height[v] + 1;
                    parentEdge[w] = Orient(v, w);
                    stack.Push((v, ufer, neighbors));
                    stack.Push((w, v, adj[w].GetEnumerator()));
                    continueVertex = true;
                    break;
                }
                else if (w != ufer && height[w] < height[v])
                {
                    // Back edge to an ancestor; seen from the ancestor it is already oriented.
                    var k = Orient(v, w);
                    lowpt[k] = height[w];
                    Finish(k);
                }
            }

            if (!continueVertex && ufer != -1)
                Finish(parentEdge[v]);
        }

        // Phase 2: testing. Conflict pairs hold a left and a right interval of return edges, each
        // interval given by its lowest and highest edge and chained through refs.
        foreach (var v in vertices)
            outEdges[v] = outEdges[v].OrderBy(k => nesting[k]).ToList();

        var pairs = new List<ConflictPair>();
        var stackBottom = new Dictionary<int, ConflictPair?>();
        var lowptEdge = new Dictionary<int, int>();
        var edgeRef = new Dictionary<int, int>();

        ConflictPair? Top() => pairs.Count > 0 ? pairs[^1] : null;
        ConflictPair Pop()
        {
            var top = pairs[^1];
            pairs.RemoveAt(pairs.Count - 1);
            return top;
        }
        int RefOf(int k) => edgeRef.TryGetValue(k, out var r) ? r : -1;
        bool Conflicting(Interval i, int b) => !i.IsEmpty && lowpt[i.High] > lowpt[b];
        int Lowest(ConflictPair p) =>
            p.L.IsEmpty ? lowpt[p.R.Low] : p.R.IsEmpty ? lowpt[p.L.Low] : Math.Min(lowpt[p.L.Low], lowpt[p.R.Low]);

        bool AddConstraints(int ei, int e)
        {
            var p = new ConflictPair();
            // Merge the return edges of ei into p.R.
            do
            {
                var q = Pop();
                if (!q.L.IsEmpty)
                    q.Swap();
                if (!q.L.IsEmpty)
                    return false;
                if (lowpt[q.R.Low] > lowpt[e])
                {
                    if (p.R.IsEmpty)
                        p.R.High = q.R.High;
                    else
                        edgeRef[p.R.Low] = q.R.High;
                    p.R.Low = q.R.Low;
                }
                else
                {
                    edgeRef[q.R.Low] = lowptEdge[e];
                }
            } while (Top() != stackBottom[ei]);

            // Merge the return edges of earlier edges that conflict with ei into p.L.
            while (Top() is { } top && (Conflicting(top.L, ei) || Conflicting(top.R, ei)))
            {
                var q = Pop();
                if (Conflicting(q.R, ei))
                    q.Swap();
                if (Conflicting(q.R, ei))
                    return false;
                if (p.R.Low != -1)
                    edgeRef[p.R.Low] = q.R.High;
                if (q.R.Low != -1)
                    p.R.Low = q.R.Low;
                if (p.L.IsEmpty)
                    p.L.High = q.L.High;
                else
                    edgeRef[p.L.Low] = q.L.High;
                p.L.Low = q.L.Low;
            }

            if (!p.L.IsEmpty || !p.R.IsEmpty)
                pairs.Add(p);
            return true;
        }

        // Drops the return edges that end at u, the source of the edge just finished.
        void TrimBackEdges(int u)
        {
            while (pairs.Count > 0 && Lowest(pairs[^1]) == height[u])
                Pop();
            if (pairs.Count == 0)
                return;
            var p = Pop();
            while (p.L.High != -1 && dst[p.L.High] == u)
                p.L.High = RefOf(p.L.High);
            if (p.L.High == -1 && p.L.Low != -1)
            {
                edgeRef[p.L.Low] = p.R.Low;
                p.L.Low = -1;
            }
            while (p.R.High != -1 && dst[p.R.High] == u)
                p.R.High = RefOf(p.R.High);
            if (p.R.High == -1 && p.R.Low != -1)
            {
                edgeRef[p.R.Low] = p.L.Low;
                p.R.Low = -1;
            }
            pairs.Add(p);
        }

        bool Test(int v)
        {
            var hasParent = parentEdge.TryGetValue(v, out var e);
            foreach (var ei in outEdges[v])
            {
                stackBottom[ei] = Top();
                if (parentEdge.TryGetValue(dst[ei], out var pe) && pe == ei)
                {
                    if (!Test(dst[ei]))
                        return false;
                }
                else
                {
                    lowptEdge[ei] = ei;
                    pairs.Add(new ConflictPair { R = new Interval { Low = ei, High = ei } });
                }

                if (lowpt[ei] < height[v])
                {
                    if (ei == outEdges[v][0])
                        lowptEdge[e] = lowptEdge[ei];
                    else if (!AddConstraints(ei, e))
                        return false;
                }
            }

            if (hasParent)
                TrimBackEdges(src[e]);
            return true;
        }

        if (!Test(root))
        {
            result.IsPlanar = false;
            result.Reason = "Fails the left-right planarity test: two return edges conflict on both sides";
            return result;
        }

        result.Reason = "Passes the left-right planarity test";
        return result;
    }

    /// <summary>Interval of return edges by edge index; -1 marks an empty end.</summary>
    private sealed class Interval
    {
        public int Low { get; set; } = -1;
        public int High { get; set; } = -1;
        public bool IsEmpty => Low == -1 && High == -1;
    }

    /// <summary>Left and right interval of return edges that must lie on opposite sides.</summary>
    private sealed class ConflictPair
    {
        public Interval L { get; set; } = new();
        public Interval R { get; set; } = new();

        public void Swap() => (L, R) = (R, L);
    }
    
    /// <summary>
    /// Test planarity of a small graph by searching for K₅ and K₃,₃ minors.
    /// </summary>
    private PlanarityResult TestPlanarityByMinors(Graph graph)
    {
        var result = new PlanarityResult { IsPlanar = true, Certain = true };
        
        // Define obstruction patterns
        var K5Pattern = CreateCompleteGraph(5);
        var K33Pattern = CreateCompleteBipartiteGraph(3, 3);
        
        // Each minor search may run for up to 30 seconds before it gives up.
        const int minorSearchTimeoutSeconds = 30;
        
        // K₅ is tried before K₃,₃, so when both minors exist the result reports K₅.
        var k5Result = _contraction.HasMinor(graph, K5Pattern, minorSearchTimeoutSeconds);
        if (k5Result.HasMinor)
        {
            result.IsPlanar = false;
            result.Reason = $"Contains K₅ minor (Kuratowski obstruction)";
            result.ObstructionType = "K₅";
            result.ObstructionBranchSets = k5Result.BranchSets;
            return result;
        }
        
        var k33Result = _contraction.HasMinor(graph, K33Pattern, minorSearchTimeoutSeconds);
        if (k33Result.HasMinor)
        {
            result.IsPlanar = false;
            result.Reason = $"Contains K₃,₃ minor (Kuratowski obstruction)";
            result.ObstructionType = "K₃,₃";
            result.ObstructionBranchSets = k33Result.BranchSets;
            return result;
        }
        
        result.Reason = "No K₅ or K₃,₃ minor found - graph is planar";
        return result;
    }
    
    /// <summary>
    /// Test if graph is outerplanar (can be drawn with all vertices on outer face)
    /// </summary>
    public PlanarityResult IsOuterplanar(Graph graph)
    {
        var result = new PlanarityResult { IsPlanar = true };
        
        // Outerplanar graphs have m <= 2n - 3
        if (graph.VertexCount <= 3)
        {
            result.Reason = $"Graph with {graph.VertexCount} vertices is always outerplanar";
            return result;
        }
        
        // An outerplanar graph has at most 2n − 3 edges. For n = 4 the bound is 5, so K₄ with 6
        // edges fails here.
        if (graph.EdgeCount > 2 * graph.VertexCount - 3)
        {
            result.IsPlanar = false;
            result.Reason = $"Fails outerplanar bound: {graph.EdgeCount} edges > {2*graph.VertexCount-3} (2n-3)";
            return result;
        }
        
        // For small graphs, check for K₄ and K₂,₃ as minors
        if (graph.VertexCount <= 15)
        {
            var k4 = CreateCompleteGraph(4);
            var k4Result = _contraction.HasMinor(graph, k4, timeoutSeconds: 30);
            if (k4Result.HasMinor)
            {
                result.IsPlanar = false;
                result.Reason = "Contains K₄ minor - not outerplanar";
                result.ObstructionType = "K₄";
                result.ObstructionBranchSets = k4Result.BranchSets;
                return result;
            }
            
            var k23 = CreateCompleteBipartiteGraph(2, 3);
            var k23Result = _contraction.HasMinor(graph, k23, timeoutSeconds: 30);
            if (k23Result.HasMinor)
            {
                result.IsPlanar = false;
                result.Reason = "Contains K₂,₃ minor - not outerplanar";
                result.ObstructionType = "K₂,₃";
                result.ObstructionBranchSets = k23Result.BranchSets;
                return result;
            }
        }
        else
        {
            // Above 15 vertices the minor search is too slow. A graph is outerplanar exactly when
            // the graph with one more vertex joined to every vertex is planar.
            var apexId = graph.Vertices.Max(v => v.Id) + 1;
            var apex = new Graph
            {
                Name = "Apex_" + graph.Name,
                Vertices = graph.Vertices.Append(new Vertex { Id = apexId }).ToList(),
                Edges = graph.Edges.Concat(graph.Vertices.Select(v => new Edge { Source = apexId, Target = v.Id })).ToList()
            };
            var apexResult = IsPlanar(apex);
            result.IsPlanar = apexResult.IsPlanar;
            result.Certain = apexResult.Certain;
            result.Reason = apexResult.IsPlanar
                ? "The graph with one more vertex joined to every vertex is planar - graph is outerplanar"
                : "The graph with one more vertex joined to every vertex is not planar - not outerplanar";
            return result;
        }
        
        result.Reason = "No K₄ or K₂,₃ minor found - graph is outerplanar";
        return result;
    }
    
    /// <summary>
    /// Check if graph is series-parallel
    /// </summary>
    public (bool IsSeriesParallel, string Reason) IsSeriesParallel(Graph graph)
    {
        if (graph.VertexCount <= 3)
        {
            return (true, "Graph with ≤3 vertices is series-parallel");
        }
        
        // Series-parallel graphs are K₄ minor-free
        if (graph.VertexCount <= 15)
        {
            var k4 = CreateCompleteGraph(4);
            var result = _contraction.HasMinor(graph, k4, timeoutSeconds: 30);
            if (result.HasMinor)
            {
                return (false, "Contains K₄ minor - not series-parallel");
            }
        }
        else
        {
            // Above 15 vertices the minor search is too slow. A graph has no K₄ minor exactly when
            // taking away a vertex of degree 2 or less, joining its two neighbours, empties it.
            var adj = graph.Vertices.ToDictionary(v => v.Id, _ => new HashSet<int>());
            foreach (var e in graph.Edges.Where(e => e.Source != e.Target))
            {
                adj[e.Source].Add(e.Target);
                adj[e.Target].Add(e.Source);
            }
            while (adj.Count > 0)
            {
                var (v, neighbors) = adj.FirstOrDefault(kv => kv.Value.Count <= 2);
                if (neighbors == null)
                {
                    return (false, "Every vertex left has degree 3 or more - contains K₄ minor, not series-parallel");
                }
                foreach (var w in neighbors)
                {
                    adj[w].Remove(v);
                    adj[w].UnionWith(neighbors.Where(x => x != w));
                }
                adj.Remove(v);
            }
        }
        
        return (true, "No K₄ minor found - graph is series-parallel");
    }
    
    /// <summary>
    /// Compute upper and lower bounds on graph genus.
    /// For planar graphs, gives exact answer. For others, gives bounds.
    /// </summary>
    public GenusResult EstimateGenus(Graph graph)
    {
        var n = graph.VertexCount;
        var m = graph.EdgeCount;
        
        var result = new GenusResult();
        
        // Trivial case
        if (n == 0)
        {
            result.Explanation = "Empty graph has genus 0";
            return result;
        }
        
        // Lower bound from Euler formula: genus ≥ (m - 3n + 6) / 6
        var eulerBound = Math.Max(0, (m - 3 * n + 6 + 5) / 6);
        
        // Upper bound from the cycle rank, using the number of components
        var components = GetConnectedComponents(graph);
        // The cycle rank m − n + c is halved and rounded up. For K₅, (10 − 5 + 1 + 1) / 2 = 3.
        var upperBound = Math.Max(eulerBound, (m - n + components.Count + 1) / 2);
        
        result.LowerBound = eulerBound;
        result.UpperBound = Math.Max(eulerBound, upperBound);
        
        // When the Euler bound gives 0, the planarity test decides the answer. A non-planar result
        // only raises LowerBound to 1 and leaves Genus null.
        if (result.LowerBound == 0)
        {
            // Check if planar
            var planarity = IsPlanar(graph);
            if (planarity.IsPlanar)
            {
                result.Genus = 0;
                result.Explanation = "Graph is planar (genus 0)";
            }
            else
            {
                result.LowerBound = 1;
                result.Explanation = "Non-planar, genus ≥ 1";
            }
        }
        else
        {
            result.Explanation = $"Non-planar, genus in [{result.LowerBound}, {result.UpperBound}] from Euler formula";
        }
        
        return result;
    }
    
    /// <summary>
    /// Compute lower bound on crossing number
    /// Crossing number ≥ m - 3n + 6
    /// </summary>
    public CrossingNumberResult CrossingNumberBound(Graph graph)
    {
        var n = graph.VertexCount;
        var m = graph.EdgeCount;
        
        var result = new CrossingNumberResult();
        
        // If already planar, crossing number is 0; fewer than three vertices always are
        if (n < 3 || m <= 3 * n - 6)
        {
            result.LowerBound = 0;
            result.Explanation = "Graph satisfies planar bound, may have crossing number 0";
            return result;
        }
        
        // Lower bound: cr(G) >= m - 3n + 6
        result.LowerBound = Math.Max(0, m - 3 * n + 6);
        
        // Better bound for m >= 4n: cr(G) >= m³/(64n²) - by crossing lemma
        if (m >= 4 * n)
        {
            // The arithmetic is done in double so that m³ cannot overflow int.
            var crossingLemma = (int)Math.Ceiling((double)m * m * m / (64.0 * n * n));
            if (crossingLemma > result.LowerBound)
            {
                result.LowerBound = crossingLemma;
                result.Explanation = $"Crossing lemma: cr(G) ≥ m³/(64n²) = {crossingLemma}";
                return result;
            }
        }
        
        result.Explanation = $"Basic bound: cr(G) ≥ m - 3n + 6 = {result.LowerBound}";
        
        return result;
    }
    
    /// <summary>
    /// Find Kuratowski subgraph witness (K5 or K3,3)
    /// </summary>
    public (bool Found, string Type, Dictionary<int, List<int>>? BranchSets) FindKuratowskiSubgraph(Graph graph)
    {
        // The search is capped at 15 vertices because each minor search is bounded only by its 30
        // second timeout.
        if (graph.VertexCount > 15)
        {
            return (false, "Graph too large for Kuratowski subgraph search", null);
        }
        
        // Try to find K5
        var K5Pattern = CreateCompleteGraph(5);
        var k5Result = _contraction.HasMinor(graph, K5Pattern, timeoutSeconds: 30);
        if (k5Result.HasMinor)
        {
            return (true, "K₅", k5Result.BranchSets);
        }
        
        // Try to find K3,3
        var K33Pattern = CreateCompleteBipartiteGraph(3, 3);
        var k33Result = _contraction.HasMinor(graph, K33Pattern, timeoutSeconds: 30);
        if (k33Result.HasMinor)
        {
            return (true, "K₃,₃", k33Result.BranchSets);
        }
        
        return (false, "No Kuratowski subgraph found (graph is planar)", null);
    }
    
    // Helper methods
    
    private bool IsTriangleFree(Graph graph)
    {
        var adjList = graph.GetAdjacencyList();
        // Hash sets give constant-time membership checks in the inner loop. The lists are still
        // used for iteration.
        var adjSets = adjList.ToDictionary(kv => kv.Key, kv => kv.Value.ToHashSet());
        
        // Check for any triangle in the graph
        foreach (var (u, v) in graph.Edges.Select(e => (e.Source, e.Target)))
        {
            foreach (var w in adjList[u])
            {
                // Excluding w == v stops the edge u–v from counting as its own triangle.
                if (w != v && adjSets[v].Contains(w))
                    return false;  // Found a triangle
            }
        }
        return true;
    }
    
    /// <summary>
    /// The components are found by BFS in vertex order, and each vertex id appears in exactly one
    /// list.
    /// </summary>
    private List<List<int>> GetConnectedComponents(Graph graph)
    {
        var adjList = graph.GetAdjacencyList();
        var visited = new HashSet<int>();
        var components = new List<List<int>>();
        
        foreach (var vertex in graph.Vertices)
        {
            if (!visited.Contains(vertex.Id))
            {
                var component = new List<int>();
                var queue = new Queue<int>();
                queue.Enqueue(vertex.Id);
                visited.Add(vertex.Id);
                
                while (queue.Count > 0)
                {
                    var v = queue.Dequeue();
                    component.Add(v);
                    
                    foreach (var neighbor in adjList[v])
                    {
                        if (!visited.Contains(neighbor))
                        {
                            visited.Add(neighbor);
                            queue.Enqueue(neighbor);
                        }
                    }
                }
                
                components.Add(component);
            }
        }
        
        return components;
    }
    
    /// <summary>
    /// Vertices are renumbered 0..k−1 in the order of the given list, and edge ids are renumbered
    /// from 0. Only edges with both ends inside the list are kept.
    /// </summary>
    private Graph InduceSubgraph(Graph graph, List<int> vertices)
    {
        var vertexSet = vertices.ToHashSet();
        var result = new Graph
        {
            Name = "Induced_" + graph.Name,
            IsDirected = graph.IsDirected,
            IsWeighted = graph.IsWeighted
        };
        
        var vertexMapping = new Dictionary<int, int>();
        var newId = 0;
        
        foreach (var v in vertices)
        {
            vertexMapping[v] = newId;
            // This is a linear scan for each vertex, so building the subgraph is quadratic in the
            // vertex count.
            var vertex = graph.Vertices.FirstOrDefault(x => x.Id == v);
            result.Vertices.Add(new Vertex { Id = newId++, Label = vertex?.Label });
        }
        
        var edgeId = 0;
        foreach (var e in graph.Edges)
        {
            if (vertexSet.Contains(e.Source) && vertexSet.Contains(e.Target))
            {
                result.Edges.Add(new Edge
                {
                    Id = edgeId++,
                    Source = vertexMapping[e.Source],
                    Target = vertexMapping[e.Target],
                    Weight = e.Weight
                });
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Create a complete graph K_n (n vertices, all pairs connected)
    /// </summary>
    private Graph CreateCompleteGraph(int n)
    {
        var graph = new Graph { Name = $"K{n}", IsDirected = false, IsWeighted = false };
        
        // Add vertices
        for (int i = 0; i < n; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"v{i}" });
        }
        
        // Add all pairs as edges
        int edgeId = 0;
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                graph.Edges.Add(new Edge { Id = edgeId++, Source = i, Target = j });
            }
        }
        
        return graph;
    }
    
    /// <summary>
    /// Create a complete bipartite graph K_{m,n}
    /// </summary>
    private Graph CreateCompleteBipartiteGraph(int m, int n)
    {
        // Side A uses ids 0..m−1 and side B uses m..m+n−1. Edges run only between the two sides.
        var graph = new Graph { Name = $"K{m},{n}", IsDirected = false, IsWeighted = false };
        
        // Add m vertices on one side
        for (int i = 0; i < m; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"a{i}" });
        }
        
        // Add n vertices on other side
        for (int i = 0; i < n; i++)
        {
            graph.Vertices.Add(new Vertex { Id = m + i, Label = $"b{i}" });
        }
        
        // Add all cross edges
        int edgeId = 0;
        for (int i = 0; i < m; i++)
        {
            for (int j = 0; j < n; j++)
            {
                graph.Edges.Add(new Edge { Id = edgeId++, Source = i, Target = m + j });
            }
        }
        
        return graph;
    }
}
