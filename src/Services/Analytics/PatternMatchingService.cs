using IgraphMcp.Models;

namespace IgraphMcp.Services.Analytics;

/// <summary>
/// Service for subgraph pattern matching and automorphism computation.
/// Implements a backtracking search for subgraph isomorphism and related analysis.
/// </summary>
public class PatternMatchingService
{
    /// <summary>
    /// Stopwatch is read only once per this many Backtrack calls, so the timeout can be overshot by
    /// up to this many calls before the search stops.
    /// </summary>
    private const int TimeoutCheckInterval = 10000;

    /// <summary>
    /// Finds all occurrences of a pattern graph in the given graph (monomorphism - allows extra edges in target)
    /// </summary>
    /// <param name="graph">The graph to search in</param>
    /// <param name="pattern">The pattern to find</param>
    /// <param name="maxMatches">Maximum number of matches to return</param>
    /// <param name="timeoutSeconds">Timeout in seconds</param>
    /// <param name="vertexMatcher">Optional function to match vertices</param>
    /// <param name="edgeMatcher">Optional function to match edges</param>
    /// <returns>PatternMatchResult containing found matches</returns>
    public PatternMatchResult FindPattern(
        Graph graph,
        Graph pattern,
        int maxMatches = 100,
        int timeoutSeconds = 30,
        Func<Vertex, Vertex, bool>? vertexMatcher = null,
        Func<Edge, Edge, bool>? edgeMatcher = null)
    {
        var result = new PatternMatchResult();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Handle trivial cases
        if (pattern.VertexCount == 0)
        {
            result.Found = true;
            result.Matches.Add(new Dictionary<int, int>());
            result.MatchCount = 1;
            return result;
        }

        // A monomorphism maps distinct pattern vertices and edges to distinct graph ones, so a
        // larger pattern can never fit.
        if (pattern.VertexCount > graph.VertexCount || pattern.EdgeCount > graph.EdgeCount)
        {
            return result;
        }

        // Build adjacency structures
        var graphAdj = graph.GetAdjacencyList();
        // Hash sets make each adjacency test constant time inside the search.
        var graphAdjSet = graphAdj.ToDictionary(kv => kv.Key, kv => kv.Value.ToHashSet());
        var patternAdj = pattern.GetAdjacencyList();
        var patternVertexMap = pattern.Vertices.ToDictionary(v => v.Id);

        // Precompute degrees
        var patternDegrees = pattern.Vertices.ToDictionary(v => v.Id, v => patternAdj[v.Id].Count);
        // A pattern vertex can only map to a graph vertex with at least its degree, which prunes
        // candidates before searching.
        var graphDegrees = graph.Vertices.ToDictionary(v => v.Id, v => graphAdj[v.Id].Count);

        // Order pattern vertices by degree (high degree first)
        var patternVertices = pattern.Vertices
            .OrderByDescending(v => patternDegrees[v.Id])
            .Select(v => v.Id)
            .ToList();

        // Build candidate sets for each pattern vertex
        var candidates = new Dictionary<int, List<int>>();
        // Candidates are filtered by degree and by the optional vertex matcher once, so neither is
        // re-evaluated during backtracking.
        foreach (var pv in patternVertices)
        {
            var pvDegree = patternDegrees[pv];
            var pvVertex = vertexMatcher != null ? patternVertexMap[pv] : null;
            candidates[pv] = graph.Vertices
                .Where(gv => graphDegrees[gv.Id] >= pvDegree)
                .Where(gv => vertexMatcher == null || vertexMatcher(pvVertex!, gv))
                .Select(gv => gv.Id)
                .ToList();
        }

        // Check if any pattern vertex has no candidates
        if (patternVertices.Any(pv => candidates[pv].Count == 0))
        {
            return result;
        }

        var isDirected = graph.IsDirected;

        // Build directed edge sets for fast lookup when graph is directed
        HashSet<(int, int)>? graphOutEdges = isDirected ? BuildOutEdgeSet(graph) : null;
        HashSet<(int, int)>? patternOutEdges = isDirected ? BuildOutEdgeSet(pattern) : null;
        // A directed pattern edge u->pv must be checked from pv too, so in-neighbours are walked.
        var patternNeighbors = isDirected
            ? patternAdj.ToDictionary(kv => kv.Key, kv => kv.Value.Union(patternOutEdges!.Where(e => e.Item2 == kv.Key).Select(e => e.Item1)).ToList())
            : patternAdj;

        // Build edge lookup dictionaries for O(1) edge property matching
        var graphEdgeLookup = edgeMatcher != null ? BuildEdgeLookup(graph) : null;
        var patternEdgeLookup = edgeMatcher != null ? BuildEdgeLookup(pattern) : null;

        // Backtracking search
        var matches = new List<Dictionary<int, int>>();
        var assignment = new Dictionary<int, int>();
        var used = new HashSet<int>();
        var timedOut = false;
        var checkCounter = 0;

        // Pattern vertices are assigned in the degree-descending order, so the most constrained
        // ones are fixed first and failures surface early.
        void Backtrack(int depth)
        {
            // Periodically check timeout (every N iterations)
            if (++checkCounter % TimeoutCheckInterval == 0)
            {
                if (stopwatch.Elapsed.TotalSeconds > timeoutSeconds)
                {
                    timedOut = true;
                    return;
                }
            }

            // Once the timeout flag is set or the cap is reached, every pending call unwinds
            // without further work.
            if (timedOut || matches.Count >= maxMatches)
            {
                return;
            }

            if (depth == patternVertices.Count)
            {
                // The assignment is copied because it keeps being mutated as the search
                // backtracks.
                matches.Add(new Dictionary<int, int>(assignment));
                return;
            }

            var pv = patternVertices[depth];

            // Only edges to already assigned pattern neighbours are checked, which is enough,
            // since every edge is checked once its second endpoint is assigned.
            foreach (var gv in candidates[pv])
            {
                if (used.Contains(gv))
                {
                    continue;
                }

                // Check if this assignment is consistent
                var consistent = true;
                foreach (var neighbor in patternNeighbors[pv])
                {
                    if (assignment.TryGetValue(neighbor, out var assignedNeighbor))
                    {
                        if (isDirected)
                        {
                            // Directed (monomorphism): preserve pattern edges,
                            // graph may have extra edges in either direction
                            if (patternOutEdges!.Contains((pv, neighbor))
                                && !graphOutEdges!.Contains((gv, assignedNeighbor)))
                            {
                                consistent = false;
                                break;
                            }
                            if (patternOutEdges!.Contains((neighbor, pv))
                                && !graphOutEdges!.Contains((assignedNeighbor, gv)))
                            {
                                consistent = false;
                                break;
                            }
                        }
                        else
                        {
                            if (!graphAdjSet[gv].Contains(assignedNeighbor))
                            {
                                consistent = false;
                                break;
                            }
                        }

                        // Check edge match if edge matcher is provided (O(1) lookup)
                        if (consistent && edgeMatcher != null)
                        {
                            var pEdge = GetEdge(patternEdgeLookup!, pv, neighbor);
                            var gEdge = GetEdge(graphEdgeLookup!, gv, assignedNeighbor);
                            // When either edge cannot be found in the lookup, the matcher is not
                            // called and the pair is accepted.
                            if (pEdge != null && gEdge != null && !edgeMatcher(pEdge, gEdge))
                            {
                                consistent = false;
                                break;
                            }
                            // A directed pattern edge may point from the assigned neighbour into pv
                            pEdge = GetEdge(patternEdgeLookup!, neighbor, pv);
                            gEdge = GetEdge(graphEdgeLookup!, assignedNeighbor, gv);
                            if (pEdge != null && gEdge != null && !edgeMatcher(pEdge, gEdge))
                            {
                                consistent = false;
                                break;
                            }
                        }
                    }
                }

                if (consistent)
                {
                    assignment[pv] = gv;
                    used.Add(gv);

                    // The vertex is claimed before recursing and released afterwards, so it is
                    // free again for the next candidate.
                    Backtrack(depth + 1);

                    assignment.Remove(pv);
                    used.Remove(gv);
                }
            }
        }

        Backtrack(0);

        result.Found = matches.Count > 0;
        result.Matches = matches;
        result.MatchCount = matches.Count;
        result.TimedOut = timedOut;
        result.ElapsedMs = stopwatch.ElapsedMilliseconds;

        return result;
    }

    /// <summary>
    /// Finds induced subgraph occurrences of a pattern (exact copy - no extra edges allowed between matched vertices)
    /// </summary>
    /// <param name="graph">The graph to search in</param>
    /// <param name="pattern">The pattern to find</param>
    /// <param name="maxMatches">Maximum number of matches to return</param>
    /// <param name="timeoutSeconds">Timeout in seconds</param>
    /// <returns>PatternMatchResult containing found induced matches</returns>
    public PatternMatchResult FindInducedPattern(
        Graph graph,
        Graph pattern,
        int maxMatches = 100,
        int timeoutSeconds = 30)
    {
        var result = new PatternMatchResult();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Handle trivial cases
        if (pattern.VertexCount == 0)
        {
            result.Found = true;
            result.Matches.Add(new Dictionary<int, int>());
            result.MatchCount = 1;
            return result;
        }

        // Edge counts are not compared here; the induced check below rejects mismatches while
        // searching.
        if (pattern.VertexCount > graph.VertexCount)
        {
            return result;
        }

        // Build adjacency structures
        var graphAdj = graph.GetAdjacencyList();
        var graphAdjSet = graphAdj.ToDictionary(kv => kv.Key, kv => kv.Value.ToHashSet());
        var patternAdj = pattern.GetAdjacencyList();

        // Precompute degrees
        var patternDegrees = pattern.Vertices.ToDictionary(v => v.Id, v => patternAdj[v.Id].Count);
        var graphDegrees = graph.Vertices.ToDictionary(v => v.Id, v => graphAdj[v.Id].Count);

        // Order pattern vertices by degree (high degree first)
        var patternVertices = pattern.Vertices
            .OrderByDescending(v => patternDegrees[v.Id])
            .Select(v => v.Id)
            .ToList();

        // Non-adjacent pairs in pattern
        var patternNonAdj = new Dictionary<int, HashSet<int>>();
        // For a pattern of k vertices this builds up to k*(k-1) pairs, fine for the small patterns
        // this targets.
        foreach (var pv in patternVertices)
        {
            // Non-neighbours are listed so the search can reject graph edges that have no
            // counterpart in the pattern, which is what makes a match induced.
            patternNonAdj[pv] = patternVertices
                .Where(u => u != pv && !patternAdj[pv].Contains(u))
                .ToHashSet();
        }

        // Build candidate sets
        var candidates = new Dictionary<int, List<int>>();
        foreach (var pv in patternVertices)
        {
            candidates[pv] = graph.Vertices
                .Where(gv => graphDegrees[gv.Id] >= patternDegrees[pv])
                .Select(gv => gv.Id)
                .ToList();
        }

        if (patternVertices.Any(pv => candidates[pv].Count == 0))
        {
            return result;
        }

        // Backtracking search with induced constraint
        var matches = new List<Dictionary<int, int>>();
        var assignment = new Dictionary<int, int>();
        var used = new HashSet<int>();
        var timedOut = false;
        var checkCounter = 0;

        void Backtrack(int depth)
        {
            if (++checkCounter % TimeoutCheckInterval == 0)
            {
                if (stopwatch.Elapsed.TotalSeconds > timeoutSeconds)
                {
                    timedOut = true;
                    return;
                }
            }

            if (timedOut || matches.Count >= maxMatches)
            {
                return;
            }

            if (depth == patternVertices.Count)
            {
                matches.Add(new Dictionary<int, int>(assignment));
                return;
            }

            var pv = patternVertices[depth];

            foreach (var gv in candidates[pv])
            {
                if (used.Contains(gv))
                {
                    continue;
                }

                // Check if this assignment is consistent
                var consistent = true;

                // Check edge constraints
                foreach (var neighbor in patternAdj[pv])
                {
                    if (assignment.TryGetValue(neighbor, out var assignedNeighbor))
                    {
                        if (!graphAdjSet[gv].Contains(assignedNeighbor))
                        {
                            consistent = false;
                            break;
                        }
                    }
                }

                // Check induced subgraph constraint (no extra edges)
                if (consistent)
                {
                    foreach (var nonNeighbor in patternNonAdj[pv])
                    {
                        if (assignment.TryGetValue(nonNeighbor, out var assignedNonNeighbor))
                        {
                            if (graphAdjSet[gv].Contains(assignedNonNeighbor))
                            {
                                consistent = false;
                                break;
                            }
                        }
                    }
                }

                // In a directed graph, the edge from each assigned u to pv, or its absence, must
                // match too.
                if (consistent && graph.IsDirected)
                {
                    foreach (var (u, assignedU) in assignment)
                    {
                        if (patternAdj[u].Contains(pv) != graphAdjSet[assignedU].Contains(gv))
                        {
                            consistent = false;
                            break;
                        }
                    }
                }

                if (consistent)
                {
                    assignment[pv] = gv;
                    used.Add(gv);

                    Backtrack(depth + 1);

                    assignment.Remove(pv);
                    used.Remove(gv);
                }
            }
        }

        Backtrack(0);

        result.Found = matches.Count > 0;
        result.Matches = matches;
        result.MatchCount = matches.Count;
        result.TimedOut = timedOut;
        result.ElapsedMs = stopwatch.ElapsedMilliseconds;

        return result;
    }

    /// <summary>
    /// Checks if the graph contains a specific pattern as a subgraph
    /// </summary>
    /// <param name="graph">The graph to search in</param>
    /// <param name="pattern">The pattern to find</param>
    /// <param name="timeoutSeconds">Timeout in seconds</param>
    /// <returns>Tuple indicating whether pattern is found, the first match (if any), and elapsed time in ms</returns>
    public (bool found, Dictionary<int, int>? firstMatch, long elapsedMs) ContainsPattern(
        Graph graph,
        Graph pattern,
        int timeoutSeconds = 30)
    {
        var result = FindPattern(graph, pattern, maxMatches: 1, timeoutSeconds: timeoutSeconds);
        return (result.Found, result.Matches.FirstOrDefault(), result.ElapsedMs);
    }

    /// <summary>
    /// Counts occurrences of a pattern in the graph
    /// </summary>
    /// <param name="graph">The graph to search in</param>
    /// <param name="pattern">The pattern to count</param>
    /// <param name="maxCount">Maximum count to find (for early termination)</param>
    /// <param name="timeoutSeconds">Timeout in seconds</param>
    /// <returns>A tuple containing the count and whether timed out (e.g., (count, false))</returns>
    public (int count, bool timedOut) CountPatternOccurrences(
        Graph graph,
        Graph pattern,
        int maxCount = 1000,
        int timeoutSeconds = 60)
    {
        var result = FindPattern(graph, pattern, maxMatches: maxCount, timeoutSeconds: timeoutSeconds);
        return (result.MatchCount, result.TimedOut);
    }

    /// <summary>
    /// Finds automorphisms (symmetries) of the graph
    /// </summary>
    /// <param name="graph">The graph to analyze</param>
    /// <param name="maxAutomorphisms">Maximum number of automorphisms to find</param>
    /// <param name="timeoutSeconds">Timeout in seconds</param>
    /// <returns>PatternMatchResult containing automorphisms</returns>
    public PatternMatchResult FindAutomorphisms(
        Graph graph,
        int maxAutomorphisms = 1000,
        int timeoutSeconds = 60)
    {
        var result = new PatternMatchResult();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        if (graph.VertexCount == 0)
        {
            result.Found = true;
            result.Matches.Add(new Dictionary<int, int>());
            result.MatchCount = 1;
            return result;
        }

        var adjList = graph.GetAdjacencyList();
        var adjSet = adjList.ToDictionary(kv => kv.Key, kv => kv.Value.ToHashSet());

        // Order vertices to help pruning
        var degrees = graph.Vertices.ToDictionary(v => v.Id, v => adjList[v.Id].Count);
        var vertices = graph.Vertices
            .OrderByDescending(v => degrees[v.Id])
            .Select(v => v.Id)
            .ToList();

        // Candidate sets
        var candidates = new Dictionary<int, List<int>>();
        // The candidate lists include the vertex itself, so the identity mapping is always found
        // unless the search stops first.
        foreach (var v in vertices)
        {
            // An automorphism preserves degree, so each vertex can only map to a vertex of equal
            // degree.
            candidates[v] = vertices
                .Where(u => degrees[u] == degrees[v])
                .ToList();
        }

        var matches = new List<Dictionary<int, int>>();
        var assignment = new Dictionary<int, int>();
        var used = new HashSet<int>();
        var timedOut = false;
        var checkCounter = 0;

        void Backtrack(int depth)
        {
            if (++checkCounter % TimeoutCheckInterval == 0)
            {
                if (stopwatch.Elapsed.TotalSeconds > timeoutSeconds)
                {
                    timedOut = true;
                    return;
                }
            }

            if (timedOut || matches.Count >= maxAutomorphisms)
            {
                return;
            }

            if (depth == vertices.Count)
            {
                matches.Add(new Dictionary<int, int>(assignment));
                return;
            }

            var v = vertices[depth];

            foreach (var u in candidates[v])
            {
                if (used.Contains(u))
                {
                    continue;
                }

                // Check consistency
                var consistent = true;
                // Edges map to edges and the mapping is a bijection on a finite graph, so edge
                // count forces non-edges to map to non-edges as well.
                foreach (var neighbor in adjList[v])
                {
                    if (assignment.TryGetValue(neighbor, out var assignedNeighbor))
                    {
                        if (!adjSet[u].Contains(assignedNeighbor))
                        {
                            consistent = false;
                            break;
                        }
                    }
                }

                if (consistent)
                {
                    assignment[v] = u;
                    used.Add(u);

                    Backtrack(depth + 1);

                    assignment.Remove(v);
                    used.Remove(u);
                }
            }
        }

        Backtrack(0);

        result.Found = matches.Count > 0;
        result.Matches = matches;
        result.MatchCount = matches.Count;
        result.TimedOut = timedOut;
        result.ElapsedMs = stopwatch.ElapsedMilliseconds;

        return result;
    }

    /// <summary>
    /// Gets the number of automorphisms (size of automorphism group)
    /// </summary>
    public long AutomorphismGroupOrder(Graph graph, int timeoutSeconds = 60)
    {
        // The count is capped by the timeout; a timed-out search returns only how many
        // automorphisms were found before stopping.
        return FindAutomorphisms(graph, int.MaxValue, timeoutSeconds).MatchCount;
    }

    /// <summary>
    /// Checks if the graph is vertex-transitive (all vertices in the same orbit)
    /// </summary>
    public (bool isTransitive, string explanation) IsVertexTransitive(Graph graph, int timeoutSeconds = 60)
    {
        // Collecting at most VertexCount*100 automorphisms may miss some images of v0, giving a
        // false negative on large symmetric groups.
        var autResult = FindAutomorphisms(graph, graph.VertexCount * 100, timeoutSeconds);

        if (autResult.TimedOut)
        {
            return (false, "Timeout - unable to determine");
        }

        if (graph.VertexCount == 0)
        {
            return (true, "No vertices");
        }

        // For vertex transitivity, we need automorphisms that map v0 to every other vertex
        var v0 = graph.Vertices[0].Id;
        var reachableFromV0 = new HashSet<int> { v0 };

        // The orbit of v0 is the set of all its images, and transitivity means that orbit covers
        // every vertex.
        foreach (var auto in autResult.Matches)
        {
            if (auto.TryGetValue(v0, out var target))
            {
                reachableFromV0.Add(target);
            }
        }

        var isTransitive = reachableFromV0.Count == graph.VertexCount;
        return (isTransitive,
            isTransitive
                ? $"All {graph.VertexCount} vertices in same orbit"
                : $"Only {reachableFromV0.Count} vertices reachable from v0");
    }

    /// <summary>
    /// Finds frequent subgraph patterns of a given size
    /// </summary>
    /// <param name="graph">The graph to mine</param>
    /// <param name="patternSize">Size of patterns to find</param>
    /// <param name="minSupport">Minimum number of occurrences</param>
    /// <param name="maxCandidates">Maximum candidates to examine</param>
    /// <param name="timeoutSeconds">Timeout in seconds</param>
    /// <returns>List of frequent patterns</returns>
    public List<FrequentPattern> FindFrequentPatterns(
        Graph graph,
        int patternSize,
        int minSupport = 2,
        int maxCandidates = 1000,
        int timeoutSeconds = 120)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var patternCounts = new Dictionary<string, FrequentPattern>();

        var vertices = graph.Vertices.Select(v => v.Id).ToList();
        if (patternSize > vertices.Count)
        {
            return [];
        }

        // Check C(n, patternSize) against maxCandidates without overflow
        var totalCombinations = BinomialCoefficient(vertices.Count, patternSize);
        var useSampling = totalCombinations > maxCandidates;
        var sampleCount = 0;
        // Seeded generator makes the sampled subsets, and so the reported patterns, repeat across
        // runs on the same graph.
        var rng = new Random(42); // Fixed seed for reproducibility

        // When sampling, distinct random subsets are drawn instead of walking every combination,
        // which would only reach the start of the combination order before the timeout.
        var subsets = useSampling
            ? Enumerable.Repeat(0, int.MaxValue).Select(_ => vertices.OrderBy(_ => rng.Next()).Take(patternSize).Order().ToList())
                .DistinctBy(s => string.Join(",", s)).Take(maxCandidates)
            : GetCombinations(vertices, patternSize);

        foreach (var subset in subsets)
        {
            if (stopwatch.Elapsed.TotalSeconds > timeoutSeconds)
            {
                break;
            }

            // Hard stop, so at most maxCandidates subgraphs are ever induced.
            if (++sampleCount > maxCandidates)
            {
                break;
            }

            var subsetList = subset.ToList();
            var subgraph = InduceSubgraph(graph, subsetList);

            // Skip if subgraph has no edges (not interesting)
            if (subgraph.EdgeCount == 0)
            {
                continue;
            }

            // Compute canonical hash for pattern
            var hash = ComputeCanonicalHash(subgraph);

            // Later subsets with an already seen key are only appended to Occurrences; Count keeps
            // the value from the first search.
            if (patternCounts.ContainsKey(hash))
            {
                patternCounts[hash].Occurrences.Add(subsetList);
            }
            else
            {
                // Count actual occurrences of this pattern: each one is matched once per
                // automorphism of the pattern, so the matches are divided by their number
                var automorphisms = (int)AutomorphismGroupOrder(subgraph, 2);
                var count = CountPatternOccurrences(graph, subgraph, (minSupport + 10) * automorphisms, 2).count / automorphisms;
                if (count >= minSupport)
                {
                    patternCounts[hash] = new FrequentPattern
                    {
                        Pattern = subgraph,
                        Count = count,
                        CanonicalHash = hash,
                        Occurrences = [subsetList]
                    };
                }
            }
        }

        return patternCounts.Values
            .OrderByDescending(p => p.Count)
            .ThenByDescending(p => p.Pattern.EdgeCount)
            .Take(50)
            .ToList();
    }

    /// <summary>
    /// Computes an approximate canonical hash for small graphs
    /// </summary>
    private string ComputeCanonicalHash(Graph graph)
    {
        var adjList = graph.GetAdjacencyList();

        // Simple hash based on degree sequence and structure
        // Sorted by (degree, sorted neighbor degrees) for canonical form
        var sortedVertices = graph.Vertices
            .Select(v =>
            {
                var degree = adjList[v.Id].Count;
                var neighborDegrees = adjList[v.Id]
                    .Select(n => adjList[n].Count)
                    .OrderBy(d => d)
                    .ToList();
                return (degree, neighbors: neighborDegrees);
            })
            .OrderBy(s => s.degree)
            .ThenBy(s => string.Join(",", s.neighbors))
            .ToList();

        var hash = string.Join("|", sortedVertices.Select(s => $"{s.degree}:{string.Join(",", s.neighbors)}"));
        return $"{hash}#E{graph.EdgeCount}";
    }

    /// <summary>
    /// Finds cliques of size 3 (triangles) in the graph
    /// </summary>
    public List<(int v1, int v2, int v3)> FindTriangles(Graph graph, int maxTriangles = 10000)
    {
        var triangles = new List<(int, int, int)>();
        var adjList = graph.GetAdjacencyList();
        var adjSet = adjList.ToDictionary(kv => kv.Key, kv => kv.Value.ToHashSet());

        // Order vertices by degree for efficiency
        var vertices = graph.Vertices
            .OrderBy(v => adjList[v.Id].Count)
            .Select(v => v.Id)
            .ToList();

        var processed = new HashSet<int>();

        // Processing low-degree vertices first keeps the neighbour lists scanned later short.
        foreach (var u in vertices)
        {
            // Vertices already handled are excluded, so each triangle is reported from its first
            // processed vertex only.
            var neighbors = adjList[u].Where(v => !processed.Contains(v)).ToList();

            for (var i = 0; i < neighbors.Count && triangles.Count < maxTriangles; i++)
            {
                for (var j = i + 1; j < neighbors.Count && triangles.Count < maxTriangles; j++)
                {
                    if (adjSet[neighbors[i]].Contains(neighbors[j]))
                    {
                        // Canonical sorted triple to avoid duplicates
                        var triple = new[] { u, neighbors[i], neighbors[j] }.OrderBy(x => x).ToArray();
                        triangles.Add((triple[0], triple[1], triple[2]));
                    }
                }
            }

            processed.Add(u);
        }

        return triangles;
    }

    /// <summary>
    /// Finds cliques of size 4
    /// </summary>
    public List<(int v1, int v2, int v3, int v4)> FindCliques4(Graph graph, int maxCliques = 10000)
    {
        var cliques = new List<(int, int, int, int)>();
        var adjSet = graph.GetAdjacencyList().ToDictionary(kv => kv.Key, kv => kv.Value.ToHashSet());

        // Find triangles first, then extend them
        var triangles = FindTriangles(graph, 100000);

        foreach (var (a, b, c) in triangles)
        {
            if (cliques.Count >= maxCliques)
            {
                break;
            }

            // Find neighbors common to all three (and greater for canonical form)
            var common = adjSet[a]
                .Where(v => v > c && adjSet[b].Contains(v) && adjSet[c].Contains(v));

            foreach (var d in common)
            {
                if (cliques.Count >= maxCliques)
                {
                    break;
                }

                cliques.Add((a, b, c, d));
            }
        }

        return cliques;
    }

    #region Helper Methods

    /// <summary>
    /// Builds a set of (source, target) pairs for fast directed edge lookup
    /// </summary>
    private static HashSet<(int, int)> BuildOutEdgeSet(Graph graph)
    {
        // Sets hold direction, so (u, v) and (v, u) are separate entries.
        return graph.Edges.Select(e => (e.Source, e.Target)).ToHashSet();
    }

    /// <summary>
    /// Builds a dictionary mapping (source, target) pairs to edge objects for O(1) edge lookup
    /// </summary>
    private static Dictionary<(int, int), Edge> BuildEdgeLookup(Graph graph)
    {
        var lookup = new Dictionary<(int, int), Edge>();
        foreach (var edge in graph.Edges)
        {
            // With parallel edges between the same pair, the last one listed wins.
            lookup[(edge.Source, edge.Target)] = edge;
            // For undirected graphs, also add reverse direction
            if (!graph.IsDirected)
            {
                lookup[(edge.Target, edge.Source)] = edge;
            }
        }
        return lookup;
    }

    /// <summary>
    /// Gets an edge from the lookup dictionary using vertex IDs
    /// </summary>
    private static Edge? GetEdge(Dictionary<(int, int), Edge> lookup, int u, int v)
    {
        return lookup.TryGetValue((u, v), out var edge) ? edge : null;
    }

    /// <summary>
    /// Computes C(n, k) safely, returning long.MaxValue on overflow
    /// </summary>
    private static long BinomialCoefficient(int n, int k)
    {
        if (k > n) return 0;
        if (k == 0 || k == n) return 1;
        // C(n, k) equals C(n, n-k), so looping over the smaller side halves the work: C(10, 8)
        // runs 2 steps instead of 8.
        if (k > n - k) k = n - k;

        double result = 1;
        // Multiplying then dividing at each step keeps every intermediate value equal to
        // C(n-k+i+1, i+1), so the division is exact in real terms; for n=5, k=2 the steps give 5
        // then 10.
        for (var i = 0; i < k; i++)
        {
            result = result * (n - i) / (i + 1);
            // Doubles can exceed long range without throwing, so the value is capped here; the
            // returned count is approximate once it passes about 2^53.
            if (result > long.MaxValue)
                return long.MaxValue;
        }
        return (long)result;
    }

    /// <summary>
    /// Vertices are renumbered 0..k-1 in the order given, and only edges with both ends in the set
    /// are copied, so the result is the induced subgraph with fresh ids.
    /// </summary>
    private Graph InduceSubgraph(Graph graph, List<int> vertices)
    {
        var vertexSet = vertices.ToHashSet();
        var subgraph = new Graph
        {
            Name = $"Induced_{vertices.Count}",
            IsDirected = graph.IsDirected,
            IsWeighted = graph.IsWeighted
        };

        var vertexMap = new Dictionary<int, int>();
        var nextId = 0;

        foreach (var v in vertices)
        {
            vertexMap[v] = nextId;
            var originalVertex = graph.Vertices.FirstOrDefault(x => x.Id == v);
            subgraph.Vertices.Add(new Vertex
            {
                Id = nextId++,
                Label = originalVertex?.Label
            });
        }

        var nextEdgeId = 0;
        foreach (var edge in graph.Edges)
        {
            if (vertexSet.Contains(edge.Source) && vertexSet.Contains(edge.Target))
            {
                subgraph.Edges.Add(new Edge
                {
                    Id = nextEdgeId++,
                    Source = vertexMap[edge.Source],
                    Target = vertexMap[edge.Target],
                    Weight = edge.Weight
                });
            }
        }

        return subgraph;
    }

    /// <summary>
    /// Combinations are produced lazily in lexicographic order of positions; each item is paired
    /// only with later items, so no subset appears twice.
    /// </summary>
    private IEnumerable<IEnumerable<T>> GetCombinations<T>(IEnumerable<T> items, int count)
    {
        var itemList = items.ToList();
        if (count == 0)
        {
            yield return Enumerable.Empty<T>();
            yield break;
        }

        if (count > itemList.Count)
        {
            yield break;
        }

        // Stopping at Count - count leaves enough items after i to complete the combination.
        for (var i = 0; i <= itemList.Count - count; i++)
        {
            foreach (var combo in GetCombinations(itemList.Skip(i + 1), count - 1))
            {
                yield return new[] { itemList[i] }.Concat(combo);
            }
        }
    }

    #endregion
}
