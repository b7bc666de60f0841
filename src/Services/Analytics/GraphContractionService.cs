/*
 * Builds contracted copies of a graph and looks for a small pattern graph as a minor of a larger
 * one. Contraction makes a fresh graph on each call, merging one vertex into another and dropping
 * the self-loops and repeated edges that result. Minor testing first applies cheap size and degree
 * filters. For patterns of up to six vertices it then runs a timed backtracking search. That
 * search gives each pattern vertex a disjoint branch set of graph vertices, grows the sets along
 * unused vertices until they touch, and finally checks that every pattern edge links two adjacent
 * sets.
 */
using IgraphMcp.Models;

namespace IgraphMcp.Services.Analytics
{
    /// <summary>
    /// Graph contractions and minor testing (for Kuratowski, K₅, K₃,₃)
    /// </summary>
    public class GraphContractionService
    {
        /// <summary>
        /// Contract an edge: merge two vertices into one
        /// </summary>
        public Graph ContractEdge(Graph graph, int edgeId)
        {
            // Only the edge's endpoints matter; the merge itself and its vertex checks are done by
            // ContractVertices.
            var edge = graph.Edges.FirstOrDefault(e => e.Id == edgeId);
            if (edge == null)
                throw new ArgumentException($"Edge {edgeId} not found in graph");

            return ContractVertices(graph, edge.Source, edge.Target);
        }

        /// <summary>
        /// Contract two vertices into one (all edges to either go to contracted vertex)
        /// </summary>
        public Graph ContractVertices(Graph graph, int u, int v)
        {
            if (!graph.Vertices.Any(x => x.Id == u))
                throw new ArgumentException($"Vertex {u} not found");
            if (!graph.Vertices.Any(x => x.Id == v))
                throw new ArgumentException($"Vertex {v} not found");

            // The input graph is never changed; the result is a new graph that keeps the same Id.
            var result = new Graph
            {
                Id = graph.Id,
                Name = $"{graph.Name}_contracted",
                IsDirected = graph.IsDirected,
                IsWeighted = graph.IsWeighted
            };

            // Copy vertices (except v, unless v is u itself, as for a self-loop)
            foreach (var vertex in graph.Vertices.Where(x => x.Id != v || u == v))
            {
                // The merged vertex keeps u's Id and its label gains "+v", for example label "A"
                // with v = 7 gives "A+7", and no label with u = 3 gives "3+7". Attribute
                // dictionaries are copied, so the result does not share them with the input.
                result.Vertices.Add(new Vertex
                {
                    Id = vertex.Id,
                    Label = vertex.Id == u && u != v ? $"{vertex.Label ?? u.ToString()}+{v}" : vertex.Label,
                    Attributes = vertex.Attributes != null
                        ? new Dictionary<string, object>(vertex.Attributes)
                        : new Dictionary<string, object>()
                });
            }

            // Add edges: replace v with u (remove self-loops and duplicates)
            int edgeId = 0;
            // Keys of edges already added. The first edge to claim a key is kept with its weight
            // and attributes; later edges that map to it are dropped.
            var addedEdges = new HashSet<(int, int)>();

            foreach (var edge in graph.Edges)
            {
                // Every end at v is redirected to u, so an edge u–v becomes a self-loop and is
                // skipped.
                int newSource = edge.Source == v ? u : edge.Source;
                int newTarget = edge.Target == v ? u : edge.Target;

                // Skip self-loops
                if (newSource == newTarget) continue;

                // Undirected keys are ordered, so with u = 1 and v = 4, edges 2–1 and 4–2 both map
                // to (1, 2) and only the first is kept. Directed keys keep their direction.
                var edgeKey = graph.IsDirected
                    ? (newSource, newTarget)
                    : (Math.Min(newSource, newTarget), Math.Max(newSource, newTarget));

                if (!addedEdges.Contains(edgeKey))
                {
                    addedEdges.Add(edgeKey);
                    // Edge Ids are renumbered from 0 in the result, so Ids from the input graph do
                    // not carry over.
                    result.Edges.Add(new Edge
                    {
                        Id = edgeId++,
                        Source = newSource,
                        Target = newTarget,
                        Weight = edge.Weight,
                        Attributes = edge.Attributes != null
                            ? new Dictionary<string, object>(edge.Attributes)
                            : new Dictionary<string, object>()
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Contract a path into a single vertex
        /// </summary>
        public Graph ContractPath(Graph graph, List<int> path)
        {
            // A path of zero or one vertices gives back the same graph object, not a copy.
            if (path.Count < 2)
                return graph;

            var result = graph;
            // Each later path vertex is merged into path[0], working from the last one back, so
            // the final vertex keeps path[0]'s Id and each step builds a new graph.
            for (int i = path.Count - 1; i >= 1; i--)
            {
                result = ContractVertices(result, path[0], path[i]);
            }

            return result;
        }

        /// <summary>
        /// Check if graph contains minor (exhaustive search)
        /// Note: Minor testing is NP-complete, so we use heuristics and limit search
        /// </summary>
        public MinorCheckResult HasMinor(Graph g, Graph h, int timeoutSeconds = 30)
        {
            // HasMinor starts false, and every return below sets Message.
            var result = new MinorCheckResult { HasMinor = false };

            // Quick checks
            if (h.VertexCount > g.VertexCount || h.EdgeCount > g.EdgeCount)
            {
                result.Message = "Pattern larger than graph";
                return result;
            }

            // These adjacency lists are indexed by vertex Id, both for the degree checks and for
            // the whole search.
            var gAdj = g.GetAdjacencyList();
            var hAdj = h.GetAdjacencyList();

            var maxGDegree = g.Vertices.Max(v => gAdj[v.Id].Count);
            var maxHDegree = h.Vertices.Max(v => hAdj[v.Id].Count);

            // Contraction can raise degrees, so only a graph of maximum degree 2 or less (paths and
            // cycles) rules out a pattern with a higher degree.
            if (Math.Min(maxHDegree, 3) > maxGDegree)
            {
                // Example: a cycle has maximum degree 2 and K₃,₃ has 3, so min(3, 3) = 3 > 2 rules
                // it out; a triangle pattern (degree 2) still goes on to the search.
                result.Message = $"Pattern max degree ({maxHDegree}) exceeds graph max degree ({maxGDegree})";
                return result;
            }

            // Exhaustive search for small patterns
            if (h.VertexCount <= 6)  // Limit for tractability
            {
                return FindMinorByBranchSets(g, h, gAdj, hAdj, timeoutSeconds);
            }

            result.Message = "Pattern too large for exhaustive search (max 6 vertices). Minor testing is NP-complete.";
            return result;
        }

        private MinorCheckResult FindMinorByBranchSets(Graph g, Graph h,
            Dictionary<int, List<int>> gAdj, Dictionary<int, List<int>> hAdj, int timeoutSeconds)
        {
            var result = new MinorCheckResult { HasMinor = false };
            // One stopwatch covers the whole recursion, so the timeout bounds the total search and
            // not each branch.
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Try to find minor using branch sets approach
            var hVertices = h.Vertices.Select(v => v.Id).ToList();
            var gVertices = g.Vertices.Select(v => v.Id).ToList();

            // Pattern vertex Id maps to its branch set in g. usedVertices holds the union of all
            // sets and keeps them disjoint.
            var branchSets = new Dictionary<int, HashSet<int>>();
            var usedVertices = new HashSet<int>();

            if (Search(0))
            {
                result.HasMinor = true;
                result.BranchSets = branchSets.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
                result.Message = "Minor found";
            }
            else if (result.Message != "Timeout")
            {
                result.Message = "No minor found";
            }

            return result;

            // Backtracking over pattern vertices in list order: each one gets an unused root in g,
            // and its set is grown to reach the sets of earlier-placed pattern neighbours. A full
            // assignment is accepted only if VerifyEdgeConnections passes.
            bool Search(int hIndex)
            {
                if (sw.Elapsed.TotalSeconds > timeoutSeconds)
                {
                    result.Message = "Timeout";
                    return false;
                }

                if (hIndex == hVertices.Count)
                {
                    // All pattern vertices are placed; this rechecks every pattern edge, including
                    // those between sets grown later.
                    return VerifyEdgeConnections(h, branchSets, gAdj);
                }

                int currentHV = hVertices[hIndex];
                int hDegree = hAdj[currentHV].Count;

                foreach (int vertex in gVertices)
                {
                    if (usedVertices.Contains(vertex)) continue;

                    int gDegree = gAdj[vertex].Count;
                    // A branch set grows beyond its root, so a root is skipped only when its
                    // degree is below min(pattern degree, 3): a branch set with three or more
                    // outside links always holds a vertex of degree 3 or more.
                    if (gDegree < Math.Min(hDegree, 3)) continue;

                    branchSets[currentHV] = new HashSet<int> { vertex };
                    usedVertices.Add(vertex);

                    if (TryExpandBranchSet(currentHV, hIndex, hVertices, branchSets, usedVertices, gAdj, hAdj))
                    {
                        if (Search(hIndex + 1))
                            return true;
                    }

                    // Undo removes the whole set, including path vertices added by
                    // TryExpandBranchSet, so they become free for the next root.
                    usedVertices.ExceptWith(branchSets[currentHV]);
                    branchSets.Remove(currentHV);
                }

                return false;
            }
        }

        /// <summary>
        /// Only pattern neighbours placed earlier (lower index, set already present) are linked.
        /// Links to later ones are made when those vertices are placed. The first link that cannot
        /// be made rejects this root.
        /// </summary>
        private bool TryExpandBranchSet(int hv, int hIndex, List<int> hVertices,
            Dictionary<int, HashSet<int>> branchSets, HashSet<int> usedVertices,
            Dictionary<int, List<int>> gAdj, Dictionary<int, List<int>> hAdj)
        {
            foreach (int neighbor in hAdj[hv])
            {
                int neighborIndex = hVertices.IndexOf(neighbor);
                if (neighborIndex >= hIndex || !branchSets.ContainsKey(neighbor))
                    continue;

                // Check if we can connect branch sets
                if (HasPathBetweenSets(branchSets[hv], branchSets[neighbor], gAdj, usedVertices))
                    continue;

                // Try to extend one branch set to create connection
                if (!TryExtendToConnect(hv, neighbor, branchSets, usedVertices, gAdj))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Two sets count as connected when some vertex of set1 has a neighbour in set2 in the
        /// adjacency list.
        /// </summary>
        private bool HasPathBetweenSets(HashSet<int> set1, HashSet<int> set2,
            Dictionary<int, List<int>> gAdj, HashSet<int> forbidden)
        {
            foreach (int v1 in set1)
            {
                foreach (int v2 in gAdj[v1])
                {
                    if (set2.Contains(v2))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Breadth-first search from all of hv's set at once, through unused vertices only, stops
        /// at the first vertex next to the neighbour's set; that route's vertices join hv's set.
        /// Example: set {1}, neighbour set {5}, path 1–3–4–5: 3 and 4 are visited, 4 touches 5, the
        /// walk back gives 4 and 3, and hv's set becomes {1, 3, 4}.
        /// </summary>
        private bool TryExtendToConnect(int hv, int hNeighbor, Dictionary<int, HashSet<int>> branchSets,
            HashSet<int> usedVertices, Dictionary<int, List<int>> gAdj)
        {
            var hvSet = branchSets[hv];
            var neighborSet = branchSets[hNeighbor];

            // Try to find a shortest path from hv's set to neighbor's set using unused vertices
            var visited = new Dictionary<int, int>();
            var queue = new Queue<int>();

            foreach (int v in hvSet)
            {
                // -1 marks a start vertex and ends the parent walk below.
                visited[v] = -1;
                queue.Enqueue(v);
            }

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();

                foreach (int neighbor in gAdj[current])
                {
                    if (neighborSet.Contains(neighbor))
                    {
                        // Found connection - add path vertices to hv's set
                        var path = new List<int>();
                        int temp = current;
                        // The walk stops on reaching hv's set, so only the new vertices between
                        // the sets are collected.
                        while (temp != -1 && !hvSet.Contains(temp))
                        {
                            path.Add(temp);
                            temp = visited[temp];
                        }

                        foreach (int v in path)
                        {
                            if (!usedVertices.Contains(v))
                            {
                                hvSet.Add(v);
                                usedVertices.Add(v);
                            }
                        }
                        return true;
                    }

                    if (!visited.ContainsKey(neighbor) && !usedVertices.Contains(neighbor))
                    {
                        visited[neighbor] = current;
                        queue.Enqueue(neighbor);
                    }
                }
            }

            // No route over unused vertices exists, so the caller rejects this root.
            return false;
        }

        private bool VerifyEdgeConnections(Graph h, Dictionary<int, HashSet<int>> branchSets,
            Dictionary<int, List<int>> gAdj)
        {
            // Each pattern edge needs at least one g-adjacency between its two branch sets, looked
            // up from the source set's side.
            foreach (var edge in h.Edges)
            {
                var set1 = branchSets[edge.Source];
                var set2 = branchSets[edge.Target];

                bool connected = false;
                foreach (int v1 in set1)
                {
                    foreach (int v2 in gAdj[v1])
                    {
                        if (set2.Contains(v2))
                        {
                            connected = true;
                            break;
                        }
                    }
                    if (connected) break;
                }

                if (!connected)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Check for K₅ minor
        /// </summary>
        public bool HasK5Minor(Graph g)
        {
            var k5 = CreateCompleteGraph(5);
            // A fixed 30 seconds; a timeout shows up here only as false.
            return HasMinor(g, k5, timeoutSeconds: 30).HasMinor;
        }

        /// <summary>
        /// Check for K₃,₃ minor
        /// </summary>
        public bool HasK33Minor(Graph g)
        {
            var k33 = CreateCompleteBipartiteGraph(3, 3);
            return HasMinor(g, k33, timeoutSeconds: 30).HasMinor;
        }

        /// <summary>
        /// Check planarity using minors (Kuratowski)
        /// </summary>
        public (bool IsPlanar, string Reason) CheckPlanarityByMinors(Graph g)
        {
            // K₅ is tried first; a positive result returns at once, without running the K₃,₃
            // search.
            bool hasK5 = HasK5Minor(g);
            if (hasK5)
                return (false, "Contains K₅ minor");

            bool hasK33 = HasK33Minor(g);
            if (hasK33)
                return (false, "Contains K₃,₃ minor");

            // Finding no minor proves nothing, as the search may time out or miss one, so the
            // planarity test decides.
            var planarity = new PlanarityService().IsPlanar(g);
            return (planarity.IsPlanar, planarity.Reason);
        }

        /// <summary>
        /// Vertex Ids run from 0 to n - 1, and there is one edge per unordered pair, so n = 5 gives
        /// 10 edges.
        /// </summary>
        private Graph CreateCompleteGraph(int n)
        {
            var k = new Graph { Name = $"K{n}", IsDirected = false };
            for (int i = 0; i < n; i++)
                k.Vertices.Add(new Vertex { Id = i });

            int edgeId = 0;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    k.Edges.Add(new Edge { Id = edgeId++, Source = i, Target = j });

            return k;
        }

        /// <summary>
        /// Ids 0 to m - 1 form one side and m to m + n - 1 the other; every cross pair gets an
        /// edge, so K₃,₃ has 9 edges.
        /// </summary>
        private Graph CreateCompleteBipartiteGraph(int m, int n)
        {
            var k = new Graph { Name = $"K{m},{n}", IsDirected = false };
            for (int i = 0; i < m + n; i++)
                k.Vertices.Add(new Vertex { Id = i });

            int edgeId = 0;
            for (int i = 0; i < m; i++)
                for (int j = m; j < m + n; j++)
                    k.Edges.Add(new Edge { Id = edgeId++, Source = i, Target = j });

            return k;
        }
    }

    /// <summary>
    /// Result of minor testing
    /// </summary>
    public class MinorCheckResult
    {
        public bool HasMinor { get; set; }
        public string Message { get; set; } = null!;
        /// <summary>
        /// Pattern vertex Id mapped to the g vertices of its set. It is filled only when a minor is
        /// found, so it stays null otherwise.
        /// </summary>
        public Dictionary<int, List<int>>? BranchSets { get; set; }
        public Dictionary<int, int>? VertexMapping
        {
            // Each pattern vertex is paired with the first g vertex in its branch-set list; this
            // is null whenever BranchSets is null.
            get => BranchSets?.ToDictionary(kv => kv.Key, kv => kv.Value.First());
        }
    }
}
