/*
 * Runs graph algorithms on a Graph that is passed into each public method: shortest paths and
 * distances, centrality scores, community detection, spectral matrices, structural tests such as
 * bipartite, chordal, Eulerian and Hamiltonian checks, spanning trees, matchings, colouring and
 * filtered traversals. The class has no fields, so each call rebuilds what it needs from the
 * graph's Vertices, Edges, adjacency list or adjacency matrix, and public methods can be called in
 * any order. Several results share helpers. AllPairsShortestPaths supplies the distance matrix for
 * closeness, average path length, diameter and eccentricity. BuildDirectedAdjacencyList serves
 * traversal, colouring and the Eulerian and Hamiltonian checks, and Combinations drives the
 * brute-force connectivity and clique searches. Matrix-based code addresses a vertex by its
 * position in Vertices, while dictionary-based code keys by vertex id.
 */
namespace IgraphMcp.Services;

using System.Text.RegularExpressions;
using IgraphMcp.Models;

public class GraphAnalyzer
{
    // Graph Properties

    public GraphProperties ComputeProperties(Graph graph)
    {
        // Each property is computed on its own, so the graph is scanned several times:
        // AllPairsShortestPaths runs once for the average path length and again for the diameter,
        // and the adjacency list is fetched three times here. DegreeDistribution maps each degree
        // to the number of vertices that have it. AverageDegree is the mean neighbour-list length,
        // and 0 when the adjacency list is empty.
        var properties = new GraphProperties
        {
            VertexCount = graph.VertexCount,
            EdgeCount = graph.EdgeCount,
            IsDirected = graph.IsDirected,
            IsWeighted = graph.IsWeighted,
            IsConnected = IsConnected(graph),
            Density = ComputeDensity(graph),
            AveragePathLength = ComputeAveragePathLength(graph),
            Diameter = ComputeDiameter(graph),
            ClusteringCoefficient = ComputeGlobalClusteringCoefficient(graph),
            DegreeDistribution = ComputeDegreeDistribution(graph.GetAdjacencyList().ToDictionary(kv => kv.Key, kv => kv.Value.Count)),
            AverageDegree = graph.GetAdjacencyList().Count > 0 ?
                graph.GetAdjacencyList().Values.Average(l => l.Count) : 0
        };

        return properties;
    }

    /// <summary>
    /// Breadth-first search from one vertex, comparing how many vertices were reached with
    /// VertexCount. An empty graph counts as connected, which also keeps First() below from
    /// throwing on an empty sequence.
    /// </summary>
    public bool IsConnected(Graph graph)
    {
        if (graph.VertexCount == 0)
            return true;

        var adjacencyList = graph.GetAdjacencyList();
        var visited = new HashSet<int>();
        var queue = new Queue<int>();

        // The search starts from whichever vertex Vertices yields first. For a directed graph,
        // that choice decides the answer.
        int start = graph.Vertices.First().Id;
        queue.Enqueue(start);
        visited.Add(start);

        while (queue.Count > 0)
        {
            int vertex = queue.Dequeue();
            foreach (var neighbor in adjacencyList[vertex])
            {
                if (!visited.Contains(neighbor))
                {
                    visited.Add(neighbor);
                    queue.Enqueue(neighbor);
                }
            }
        }

        // Only vertices reachable from the first one are counted. For a directed graph this is
        // reachability from that vertex, not strong connectivity.
        return visited.Count == graph.VertexCount;
    }

    /// <summary>
    /// Returns a ShortestPathResult whose Distance is a hop count for unweighted graphs and a
    /// weight sum for weighted ones. When either endpoint is missing, or the target cannot be
    /// reached, Distance is positive infinity and Path is left unset. Unweighted graphs use
    /// breadth-first search here, and weighted graphs go to DijkstraShortestPath.
    /// </summary>
    public ShortestPathResult ShortestPath(Graph graph, int source, int target)
    {
        var result = new ShortestPathResult { Source = source, Target = target };

        // Both ids are checked first, so the dictionary lookups below (distances[source],
        // distances[target]) only ever see known vertices.
        if (!graph.Vertices.Any(v => v.Id == source) || !graph.Vertices.Any(v => v.Id == target))
        {
            result.Distance = double.PositiveInfinity;
            return result;
        }

        // The Dijkstra helper skips the existence check, so this method is the only path into it.
        if (graph.IsWeighted)
        {
            return DijkstraShortestPath(graph, source, target);
        }

        var adjacencyList = graph.GetAdjacencyList();
        var distances = new Dictionary<int, int>();
        var predecessors = new Dictionary<int, int>();
        var queue = new Queue<int>();

        // int.MaxValue works both as "not discovered yet" and as the unreachable marker that is
        // tested after the search.
        foreach (var vertex in graph.Vertices)
            distances[vertex.Id] = int.MaxValue;

        distances[source] = 0;
        queue.Enqueue(source);

        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            // Stopping when the target is dequeued does not change its distance, because
            // breadth-first search fixes a distance the moment a vertex is discovered. The break
            // only skips exploring the rest of the graph.
            if (current == target) break;

            foreach (var neighbor in adjacencyList[current])
            {
                // BFS on unit weights: the first discovery is final, so later visits are ignored.
                if (distances[neighbor] == int.MaxValue)
                {
                    distances[neighbor] = distances[current] + 1;
                    predecessors[neighbor] = current;
                    queue.Enqueue(neighbor);
                }
            }
        }

        // Only a target that no search step reached still holds the sentinel here.
        if (distances[target] == int.MaxValue)
        {
            result.Distance = double.PositiveInfinity;
            return result;
        }

        // Example: on a path 1-2-3 with source 1 and target 3, distances end as {1:0, 2:1, 3:2},
        // so Distance is 2.
        result.Distance = distances[target];

        // Continuing the example, predecessors is {2:1, 3:2}. The walk collects [3, 2], appends 1
        // and reverses to [1, 2, 3]. When source equals target the loop does not run, so Path is
        // [source] and Distance is 0.
        var path = new List<int>();
        int node = target;
        // Walks the predecessor chain back from target. This only works because the source check
        // and the reachability check passed first.
        while (node != source)
        {
            path.Add(node);
            node = predecessors[node];
        }
        path.Add(source);
        path.Reverse();
        result.Path = path;

        return result;
    }

    /// <summary>
    /// Dijkstra's algorithm with a binary-heap PriorityQueue. Its rule of finalising a vertex on
    /// its first pop is only correct for non-negative edge weights. The weighted adjacency is built
    /// straight from Edges, with a reverse entry for each undirected edge, so parallel edges stay
    /// separate and relaxation keeps the lightest.
    /// </summary>
    private ShortestPathResult DijkstraShortestPath(Graph graph, int source, int target)
    {
        var result = new ShortestPathResult { Source = source, Target = target };

        var distances = new Dictionary<int, double>();
        var predecessors = new Dictionary<int, int>();
        var visited = new HashSet<int>();
        var queue = new PriorityQueue<int, double>();

        foreach (var vertex in graph.Vertices)
            distances[vertex.Id] = double.PositiveInfinity;

        distances[source] = 0;
        queue.Enqueue(source, 0);

        var adjWeighted = new Dictionary<int, List<(int target, double weight)>>();
        foreach (var vertex in graph.Vertices)
            adjWeighted[vertex.Id] = [];

        foreach (var edge in graph.Edges)
        {
            // Each edge is looked up by its endpoint ids in adjWeighted, which holds exactly the
            // ids from Vertices.
            adjWeighted[edge.Source].Add((edge.Target, edge.Weight));
            if (!graph.IsDirected)
                adjWeighted[edge.Target].Add((edge.Source, edge.Weight));
        }

        while (queue.Count > 0)
        {
            int current = queue.Dequeue();

            // PriorityQueue has no decrease-key, so a vertex may sit in the queue several times.
            // Only its first, smallest pop counts.
            if (visited.Contains(current)) continue;
            visited.Add(current);

            if (current == target) break;

            foreach (var (neighbor, weight) in adjWeighted[current])
            {
                // Relaxation example: if current is settled at 2.0 and the edge weighs 1.5,
                // newDist is 3.5. This replaces the neighbour's distance only when it is smaller,
                // and each improvement pushes another queue entry.
                double newDist = distances[current] + weight;
                if (newDist < distances[neighbor])
                {
                    distances[neighbor] = newDist;
                    predecessors[neighbor] = current;
                    queue.Enqueue(neighbor, newDist);
                }
            }
        }

        // An infinite distance after the loop means the target was never relaxed from any settled
        // vertex.
        if (double.IsInfinity(distances[target]))
        {
            result.Distance = double.PositiveInfinity;
            return result;
        }

        result.Distance = distances[target];

        // The predecessor walk matches the breadth-first version. It is safe here because a finite
        // distance implies a predecessor chain back to the source.
        var path = new List<int>();
        int node = target;
        while (node != source)
        {
            path.Add(node);
            node = predecessors[node];
        }
        path.Add(source);
        path.Reverse();
        result.Path = path;

        return result;
    }

    /// <summary>
    /// Floyd–Warshall distance matrix. Row and column i stand for the vertex at position i in
    /// Vertices, not for the vertex with id i. Unweighted graphs use 1 per edge. An undirected edge
    /// fills both cells, while a directed one fills only [source, target]. The cost is O(n³) time
    /// and O(n²) memory.
    /// </summary>
    public double[,] AllPairsShortestPaths(Graph graph)
    {
        int n = graph.VertexCount;
        var dist = new double[n, n];
        // Position lookup. Example: vertex ids [10, 20, 30] map to 10→0, 20→1, 30→2. Every caller
        // that reads the matrix rebuilds the same mapping from the same Vertices order.
        var vertexIndex = graph.Vertices.Select((v, i) => (v.Id, i)).ToDictionary(x => x.Id, x => x.i);

        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                dist[i, j] = i == j ? 0 : double.PositiveInfinity;

        foreach (var edge in graph.Edges)
        {
            int i = vertexIndex[edge.Source];
            int j = vertexIndex[edge.Target];
            // IsWeighted decides whether edge.Weight is used at all, so weights stored on an
            // unweighted graph are ignored here.
            double weight = graph.IsWeighted ? edge.Weight : 1;

            // Of parallel edges the lightest counts.
            dist[i, j] = Math.Min(dist[i, j], weight);
            if (!graph.IsDirected)
                dist[j, i] = Math.Min(dist[j, i], weight);
        }

        // Floyd–Warshall with k as the outer loop. Infinite entries stay infinite, because ∞+x is
        // not less than ∞.
        for (int k = 0; k < n; k++)
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    if (dist[i, k] + dist[k, j] < dist[i, j])
                        dist[i, j] = dist[i, k] + dist[k, j];

        return dist;
    }

    // Centrality Measures

    public CentralityResult DegreeCentrality(Graph graph)
    {
        // Raw degree is the length of each vertex's adjacency list. Example: in a 5-vertex graph,
        // a vertex with 2 neighbours scores 2/4 = 0.5. With 0 or 1 vertices the scores stay as raw
        // counts.
        var degrees = graph.GetAdjacencyList().ToDictionary(kv => kv.Key, kv => (double)kv.Value.Count);

        // Degree is divided by n−1, so a vertex linked to all others scores 1. Multi-edges or
        // self-loops can push it above 1.
        if (graph.VertexCount > 1)
        {
            int maxPossible = graph.VertexCount - 1;
            degrees = degrees.ToDictionary(kv => kv.Key, kv => kv.Value / maxPossible);
        }

        return CreateCentralityResult("Degree", degrees);
    }

    /// <summary>
    /// Brandes' algorithm: one breadth-first search per source vertex counts the shortest paths
    /// (numPaths), then a reverse sweep adds up how much each vertex lies on them. Edge weights are
    /// not used, so every edge counts as one hop. The cost is O(V·E).
    /// </summary>
    public CentralityResult BetweennessCentrality(Graph graph)
    {
        var betweenness = new Dictionary<int, double>();

        foreach (var vertex in graph.Vertices)
            betweenness[vertex.Id] = 0;

        var vertexIds = graph.Vertices.Select(v => v.Id).ToList();
        var adjacencyList = graph.GetAdjacencyList();

        // All per-source tables are rebuilt for every source, so nothing carries over from one
        // source to the next except betweenness.
        foreach (int s in vertexIds)
        {
            var stack = new Stack<int>();
            var predecessors = new Dictionary<int, List<int>>();
            var numPaths = new Dictionary<int, double>();
            var distance = new Dictionary<int, int>();
            var dependencies = new Dictionary<int, double>();

            foreach (int v in vertexIds)
            {
                predecessors[v] = [];
                numPaths[v] = 0;
                // A distance of −1 marks a vertex as undiscovered. The source is then set to 0
                // with one path to itself.
                distance[v] = -1;
                dependencies[v] = 0;
            }

            numPaths[s] = 1;
            distance[s] = 0;

            var queue = new Queue<int>();
            queue.Enqueue(s);

            while (queue.Count > 0)
            {
                int v = queue.Dequeue();
                // Vertices are pushed in order of non-decreasing distance, so popping the stack
                // later visits them farthest first, as the accumulation needs.
                stack.Push(v);

                foreach (int w in adjacencyList[v])
                {
                    if (distance[w] < 0)
                    {
                        queue.Enqueue(w);
                        distance[w] = distance[v] + 1;
                    }

                    // This is checked even when w was just discovered, so the first shortest path
                    // to w is counted as well. A vertex reached again at the same distance adds
                    // its path count without being enqueued twice.
                    if (distance[w] == distance[v] + 1)
                    {
                        numPaths[w] += numPaths[v];
                        predecessors[w].Add(v);
                    }
                }
            }

            while (stack.Count > 0)
            {
                int w = stack.Pop();
                foreach (int v in predecessors[w])
                {
                    // Brandes accumulation: a predecessor v of w receives the share
                    // numPaths[v]/numPaths[w] of the paths through w, plus w's own dependency.
                    // Stack order pops the farthest vertices first, so dependencies[w] is complete
                    // before it is pushed back to w's predecessors.
                    dependencies[v] += (numPaths[v] / numPaths[w]) * (1 + dependencies[w]);
                }

                // The source's own dependency is not added, because a path does not pass through
                // its own endpoint.
                if (w != s)
                {
                    betweenness[w] += dependencies[w];
                }
            }
        }

        // In an undirected graph each pair is reached from both endpoints as source, so every path
        // is counted twice.
        if (!graph.IsDirected)
        {
            foreach (int v in vertexIds)
            {
                betweenness[v] /= 2;
            }
        }

        // With 1 or 2 vertices no vertex can lie between two others, so the scores are returned
        // without normalisation and can only be 0.
        if (graph.VertexCount > 2)
        {
            // Example: with 5 vertices, norm is 4*3 = 12 directed, or 6 undirected. This is the
            // number of ordered or unordered pairs that exclude the measured vertex.
            int norm = (graph.VertexCount - 1) * (graph.VertexCount - 2);
            if (!graph.IsDirected)
                norm /= 2;

            betweenness = betweenness.ToDictionary(kv => kv.Key, kv => kv.Value / norm);
        }

        return CreateCentralityResult("Betweenness", betweenness);
    }

    /// <summary>
    /// Closeness is the number of reachable vertices divided by the sum of distances to them. The
    /// distances come from AllPairsShortestPaths, so edge weights count when IsWeighted is set.
    /// Example: distances 1, 1 and 2 give 3/4 = 0.75. A vertex whose only reachable neighbour is at
    /// distance 1 scores 1.0.
    /// </summary>
    public CentralityResult ClosenessCentrality(Graph graph)
    {
        var closeness = new Dictionary<int, double>();
        var distances = AllPairsShortestPaths(graph);
        // This must use the same Vertices order as AllPairsShortestPaths, so that idx selects this
        // vertex's row.
        var vertexIndex = graph.Vertices.Select((v, i) => (v.Id, i)).ToDictionary(x => x.Id, x => x.i);

        foreach (var vertex in graph.Vertices)
        {
            int idx = vertexIndex[vertex.Id];
            double sum = 0;
            int count = 0;

            for (int j = 0; j < graph.VertexCount; j++)
            {
                if (idx != j && !double.IsInfinity(distances[idx, j]))
                {
                    sum += distances[idx, j];
                    count++;
                }
            }

            // Uses reachable vertices only: count/sum. A vertex that reaches nothing scores 0.
            closeness[vertex.Id] = count > 0 ? count / sum : 0;
        }

        return CreateCentralityResult("Closeness", closeness);
    }

    /// <summary>
    /// Power iteration on the adjacency matrix plus the identity, starting from the uniform vector
    /// 1/n and rescaling to Euclidean length 1 after each step. Row i of the matrix is read as the
    /// vertex at position i in Vertices. Example: for a triangle, (A+I)x turns each 1/3 into 1, and
    /// normalising gives about 0.577 for every vertex. With n = 0 the loops do nothing, and the
    /// empty dictionary leaves the result without a most central vertex.
    /// </summary>
    public CentralityResult EigenvectorCentrality(Graph graph, int maxIterations = 100, double tolerance = 1e-6)
    {
        int n = graph.VertexCount;
        var adjMatrix = graph.GetAdjacencyMatrix();

        double[] x = new double[n];
        double[] xNew = new double[n];

        for (int i = 0; i < n; i++)
            x[i] = 1.0 / n;

        for (int iter = 0; iter < maxIterations; iter++)
        {
            // Iterating with A + I instead of A keeps the same leading eigenvector but stops the
            // iteration from oscillating on bipartite graphs, where -λ is an eigenvalue too.
            for (int i = 0; i < n; i++)
            {
                // Starting each entry from x[i] is what adds the identity term.
                xNew[i] = x[i];
                for (int j = 0; j < n; j++)
                    xNew[i] += adjMatrix[i, j] * x[j];
            }

            // An all-zero product, which a graph without edges cannot produce because of the
            // identity term, would be left unscaled rather than divided by zero.
            double norm = Math.Sqrt(xNew.Sum(v => v * v));
            if (norm > 0)
            {
                for (int i = 0; i < n; i++)
                    xNew[i] /= norm;
            }

            // DefaultIfEmpty yields 0 for an empty graph, so Max does not throw and the loop stops
            // on its first pass.
            double diff = x.Zip(xNew, (a, b) => Math.Abs(a - b)).DefaultIfEmpty().Max();
            // diff is measured before the copy. xNew is still the result at the end, both after
            // convergence and when the iterations run out.
            Array.Copy(xNew, x, n);

            if (diff < tolerance)
                break;
        }

        var eigenvector = new Dictionary<int, double>();
        // Results are read back by position and keyed by vertex id, matching how the matrix rows
        // were interpreted.
        var vertexIndex = graph.Vertices.Select((v, i) => (v.Id, i)).ToDictionary(t => t.Id, t => t.i);

        foreach (var vertex in graph.Vertices)
            eigenvector[vertex.Id] = xNew[vertexIndex[vertex.Id]];

        return CreateCentralityResult("Eigenvector", eigenvector);
    }

    /// <summary>
    /// PageRank by repeated updates. Each vertex gets (1 − damping)/n plus damping times the rank
    /// flowing in from vertices that list it as a neighbour, each sender's rank split evenly over
    /// its out-degree. Example: two vertices pointing at each other keep 0.5 each, because 0.15/2 +
    /// 0.85·0.5 = 0.5.
    /// </summary>
    public CentralityResult PageRank(Graph graph, double damping = 0.85, int maxIterations = 100, double tolerance = 1e-6)
    {
        int n = graph.VertexCount;
        // Returning early for an empty graph avoids dividing by n = 0 and calling Max on an empty
        // sequence below.
        if (n == 0)
            return CreateCentralityResult("PageRank", new Dictionary<int, double>());

        var adjacencyList = graph.GetAdjacencyList();
        var vertexIds = graph.Vertices.Select(v => v.Id).ToList();
        // Out-degree is the length of each adjacency list. Vertices with an empty list are the
        // ones treated as dangling.
        var outDegrees = adjacencyList.ToDictionary(kv => kv.Key, kv => kv.Value.Count);

        var pr = new Dictionary<int, double>();
        var prNew = new Dictionary<int, double>();

        foreach (var vid in vertexIds)
            pr[vid] = 1.0 / n;

        for (int iter = 0; iter < maxIterations; iter++)
        {
            // Vertices with no out-edges spread their rank evenly over all vertices, so the
            // values keep summing to 1.
            double danglingRank = vertexIds.Where(v => outDegrees[v] == 0).Sum(v => pr[v]);
            foreach (var vid in vertexIds)
            {
                // Each vertex's incoming sum starts with its share of the dangling rank. Example:
                // 0.2 dangling rank over 4 vertices adds 0.05 to each.
                double sum = danglingRank / n;
                foreach (var otherVid in vertexIds)
                {
                    // Each target scans every vertex's neighbour list, which makes one iteration
                    // O(n·E).
                    if (adjacencyList[otherVid].Contains(vid))
                    {
                        if (outDegrees[otherVid] > 0)
                            sum += pr[otherVid] / outDegrees[otherVid];
                    }
                }
                // Example: with n = 4 and damping 0.85, every vertex gets a base of 0.15/4 =
                // 0.0375 before the damped incoming rank is added.
                prNew[vid] = (1 - damping) / n + damping * sum;
            }

            // The largest change across all vertices is compared with tolerance. n is at least 1
            // here, so Max has input.
            double maxDiff = vertexIds.Select(v => Math.Abs(pr[v] - prNew[v])).Max();

            if (maxDiff < tolerance)
                break;

            foreach (var vid in vertexIds)
                pr[vid] = prNew[vid];
        }

        // pr is returned without the final prNew values when convergence ends the loop.
        return CreateCentralityResult("PageRank", pr);
    }

    // Community Detection

    public CommunityResult LabelPropagation(Graph graph, int maxIterations = 100)
    {
        // Asynchronous label propagation. Every vertex starts with its own id as its label. In a
        // shuffled order each vertex adopts the label most common among its neighbours, with ties
        // broken at random. Labels are updated in place, so vertices later in the same pass see
        // changes already made. The loop ends after a pass with no change or after maxIterations
        // passes, and the final labels, which are vertex ids, become the community ids.
        var adjacencyList = graph.GetAdjacencyList();
        var labels = graph.Vertices.ToDictionary(v => v.Id, v => v.Id);
        // Fixed seed, so the same input gives the same communities.
        var random = new Random(42);

        for (int iter = 0; iter < maxIterations; iter++)
        {
            bool changed = false;
            // Sorting by fresh random keys shuffles the visit order. Because the generator is
            // seeded, the shuffle sequence repeats between runs.
            var order = graph.Vertices.Select(v => v.Id).OrderBy(_ => random.Next()).ToList();

            foreach (int vertex in order)
            {
                // Neighbours that are not keys in labels are dropped. Example: neighbour labels
                // [5, 5, 7] group into 5 (twice) and 7 (once), so 5 is picked. An isolated vertex
                // produces no group, FirstOrDefault returns null, and its label stays.
                var neighborLabels = adjacencyList[vertex]
                    .Where(labels.ContainsKey)
                    .Select(n => labels[n])
                    .GroupBy(l => l)
                    .OrderByDescending(g => g.Count())
                    .ThenBy(_ => random.Next())
                    .FirstOrDefault();

                if (neighborLabels != null && labels[vertex] != neighborLabels.Key)
                {
                    labels[vertex] = neighborLabels.Key;
                    changed = true;
                }
            }

            // If nothing changed in a full pass, every vertex already holds a most frequent
            // neighbour label or has no neighbours, so further passes would repeat the same
            // result.
            if (!changed) break;
        }

        return CreateCommunityResult("Label Propagation", labels, graph);
    }

    /// <summary>
    /// Multi-level Louvain. Each level moves nodes between communities while modularity gain is
    /// positive, then merges each community into one node of a smaller weighted graph, and the next
    /// level repeats on that graph. community[] tracks, for every original vertex, its node at the
    /// current level, and it becomes the final community id. At most 20 levels run, and each
    /// level's moving phase is capped at 100 passes.
    /// </summary>
    public CommunityResult Louvain(Graph graph, double resolution = 1.0)
    {
        // Handle edge case: empty graph or no edges
        if (graph.EdgeCount == 0)
        {
            // Besides the edgeless case, this return keeps m below from being 0, which would
            // divide by zero in the gain formula.
            return CreateCommunityResult("Louvain", graph.Vertices.ToDictionary(v => v.Id, v => v.Id), graph);
        }

        // Everything below works on indices 0..n−1 in Vertices order. Vertex ids come back only at
        // the end.
        var vertices = graph.Vertices.Select(v => v.Id).ToList();
        var vertexToIndex = vertices.Select((v, i) => (v, i)).ToDictionary(x => x.v, x => x.i);
        int n = vertices.Count;

        var adj = new List<(int, double)>[n];
        for (int i = 0; i < n; i++)
            adj[i] = [];

        // m is the total edge weight. A self-loop goes into the list once. For an undirected graph
        // the other edges go in from both ends, so degrees sum to 2m when there are no self-loops.
        // Example: a triangle with unit weights has m = 3 and degree 2 at each vertex, which
        // totals 6.
        double m = 0;
        foreach (var edge in graph.Edges)
        {
            int si = vertexToIndex[edge.Source];
            int ti = vertexToIndex[edge.Target];
            double w = edge.Weight;
            adj[si].Add((ti, w));
            if (!graph.IsDirected && si != ti)
                adj[ti].Add((si, w));
            m += w;
        }

        // Weighted degree of each node, taken as the sum of the weights in its adjacency list.
        var degrees = new double[n];
        for (int i = 0; i < n; i++)
            degrees[i] = adj[i].Sum(e => e.Item2);

        // community maps original vertex → node at the current level. vertexToCommunity maps
        // current-level node → its community within this level. Both start as the identity.
        var community = Enumerable.Range(0, n).ToArray();
        var vertexToCommunity = Enumerable.Range(0, n).ToArray();

        bool improved = true;
        int maxIter = 20;
        int iter = 0;

        while (improved && iter < maxIter)
        {
            improved = false;
            iter++;

            // Community degree totals are rebuilt at the start of each level from the current
            // nodes' degrees. The moving phase keeps them up to date after that.
            var commDegree = new Dictionary<int, double>();
            for (int v = 0; v < n; v++)
            {
                int c = vertexToCommunity[v];
                if (!commDegree.ContainsKey(c))
                    commDegree[c] = 0;
                commDegree[c] += degrees[v];
            }

            // Local moving repeats full passes until a pass moves nobody or 100 passes have run.
            bool movedLocally = true;
            int localIter = 0;
            int maxLocalIter = 100;

            while (movedLocally && localIter < maxLocalIter)
            {
                movedLocally = false;
                localIter++;

                // Random visit order with no seed, so results vary from run to run.
                foreach (int v in Enumerable.Range(0, n).OrderBy(_ => Guid.NewGuid()).ToList())
                {
                    int originalComm = vertexToCommunity[v];
                    double vDegree = degrees[v];

                    var neighborComms = new Dictionary<int, double>();
                    foreach (var (u, w) in adj[v])
                    {
                        // v's own self-loop is no link to a community.
                        if (u == v) continue;
                        int uComm = vertexToCommunity[u];
                        if (!neighborComms.ContainsKey(uComm))
                            neighborComms[uComm] = 0;
                        neighborComms[uComm] += w;
                    }

                    // v is removed from its community before scoring, so staying where it is gets
                    // scored on the same footing as moving. The degree is added back to whichever
                    // community wins.
                    commDegree[originalComm] -= vDegree;

                    // The best choice starts as staying put with a gain of 0. Moving needs a gain
                    // above both 0 and every other candidate, and staying wins every tie.
                    int bestComm = originalComm;
                    double bestGain = 0;

                    // The original community is always a candidate, so even a vertex with no
                    // neighbours outside itself gets scored for staying.
                    var candidateComms = new HashSet<int>(neighborComms.Keys);
                    candidateComms.Add(originalComm);

                    foreach (int comm in candidateComms)
                    {
                        // Gain example: m = 3, vDegree = 2, kiIn = 1, commDeg = 2 and resolution 1
                        // give 1/3 − 2·2/(2·9) ≈ 0.333 − 0.222 = 0.111, which is above 0, so the
                        // move counts.
                        double kiIn = neighborComms.GetValueOrDefault(comm, 0);
                        double commDeg = commDegree.GetValueOrDefault(comm, 0);

                        // Modularity gain of moving v into comm, with v's own degree already taken
                        // out of commDegree. Only the parts that depend on comm are kept, so gains
                        // can be compared between candidates but are not absolute deltas.
                        double gain = kiIn / m - resolution * vDegree * commDeg / (2.0 * m * m);

                        // The 1e-10 margin stops floating-point noise from moving vertices back
                        // and forth forever. Ties keep the earlier or original choice.
                        if (gain > bestGain + 1e-10)
                        {
                            bestGain = gain;
                            bestComm = comm;
                        }
                    }

                    // v's degree goes back into whichever community won. Without this the totals
                    // would drift away from the real partition.
                    vertexToCommunity[v] = bestComm;
                    if (!commDegree.ContainsKey(bestComm))
                        commDegree[bestComm] = 0;
                    commDegree[bestComm] += vDegree;

                    // Any move at this level marks the outer loop to continue with another level
                    // after aggregation.
                    if (bestComm != originalComm)
                    {
                        movedLocally = true;
                        improved = true;
                    }
                }
            }

            // The distinct community labels left after moving, sorted, are the nodes of the next
            // level.
            var uniqueCommunities = vertexToCommunity.Distinct().OrderBy(x => x).ToList();

            // No merges happened in this pass, because every community is still a single node, so
            // aggregating would change nothing.
            if (uniqueCommunities.Count >= n)
                break;

            // Compresses community labels to 0..k−1. Example: labels {0, 3, 3, 5} map 0→0, 3→1 and
            // 5→2.
            var mapping = uniqueCommunities.Select((c, i) => (c, i)).ToDictionary(x => x.c, x => x.i);
            int newN = uniqueCommunities.Count;

            // community[v] holds the node of the current level graph that original vertex v
            // belongs to. Composing it with this level's assignment lifts the partition back to
            // the original vertices.
            for (int v = 0; v < vertices.Count; v++)
            {
                int origV = community[v];
                int originalCommunity = vertexToCommunity[origV];
                community[v] = mapping[originalCommunity];
            }

            // Builds the aggregated graph. Every adjacency entry of every node becomes weight
            // between the two communities, and entries between members of the same community
            // become a self-loop on the new node.
            var newAdj = new Dictionary<int, Dictionary<int, double>>();
            for (int i = 0; i < newN; i++)
                newAdj[i] = new Dictionary<int, double>();

            var newDegrees = new double[newN];

            // New degrees are sums of member degrees, so the total degree carries over between
            // levels and m stays valid without being recomputed.
            for (int v = 0; v < n; v++)
            {
                int sourceNewComm = mapping[vertexToCommunity[v]];
                newDegrees[sourceNewComm] += degrees[v];

                foreach (var (u, w) in adj[v])
                {
                    int targetNewComm = mapping[vertexToCommunity[u]];
                    if (!newAdj[sourceNewComm].ContainsKey(targetNewComm))
                        newAdj[sourceNewComm][targetNewComm] = 0;
                    newAdj[sourceNewComm][targetNewComm] += w;
                }
            }

            // Undirected edges inside a community were added from both endpoints, so the self-loop
            // weight is halved to count each edge once.
            for (int c = 0; c < newN; c++)
            {
                if (newAdj[c].ContainsKey(c))
                    newAdj[c][c] /= 2;
            }

            var newAdjList = new List<(int, double)>[newN];
            for (int i = 0; i < newN; i++)
                newAdjList[i] = newAdj[i].Select(kv => (kv.Key, kv.Value)).ToList();

            // The next pass works on the aggregated graph, with each community as one node that
            // starts in its own community.
            adj = newAdjList;
            n = newN;
            degrees = newDegrees;
            // Each aggregated node starts alone in its own community for the next level's moving
            // phase.
            vertexToCommunity = Enumerable.Range(0, newN).ToArray();
        }

        // The final ids are the last level's compressed indices, 0..k−1, and are keyed back to the
        // original vertex ids by position.
        var vertexCommunities = new Dictionary<int, int>();
        for (int i = 0; i < vertices.Count; i++)
            vertexCommunities[vertices[i]] = community[i];

        return CreateCommunityResult("Louvain", vertexCommunities, graph);
    }

    /// <summary>
    /// Leiden-style multi-level clustering built on the same scaffolding as Louvain. It adds a
    /// seeded random visit order, a choice between the CPM and modularity objectives, node sizes,
    /// and a refinement step that splits each community into subclusters before aggregation.
    /// objectiveFunction is compared case-insensitively with "cpm", and any other value selects
    /// modularity. nIterations caps the number of levels (2 by default).
    /// </summary>
    public CommunityResult Leiden(Graph graph, double resolution = 1.0, double beta = 0.01, int nIterations = 2, string objectiveFunction = "modularity")
    {
        // Handle edge case: empty graph or no edges
        if (graph.EdgeCount == 0)
        {
            // As in Louvain, this also keeps m from being 0 in the modularity gain below.
            return CreateCommunityResult("Leiden", graph.Vertices.ToDictionary(v => v.Id, v => v.Id), graph);
        }

        var vertices = graph.Vertices.Select(v => v.Id).ToList();
        var vertexToIndex = vertices.Select((v, i) => (v, i)).ToDictionary(x => x.v, x => x.i);
        int n = vertices.Count;

        var adj = new List<(int, double)>[n];
        for (int i = 0; i < n; i++)
            adj[i] = [];

        double m = 0;
        foreach (var edge in graph.Edges)
        {
            int si = vertexToIndex[edge.Source];
            int ti = vertexToIndex[edge.Target];
            double w = edge.Weight;
            adj[si].Add((ti, w));
            if (!graph.IsDirected && si != ti)
                adj[ti].Add((si, w));
            m += w;
        }

        var degrees = new double[n];
        for (int i = 0; i < n; i++)
            degrees[i] = adj[i].Sum(e => e.Item2);
        // Each node stands for this many vertices; CPM weighs communities by it.
        var sizes = Enumerable.Repeat(1.0, n).ToArray();

        var community = Enumerable.Range(0, n).ToArray();
        var vertexToCommunity = Enumerable.Range(0, n).ToArray();

        // One seeded generator drives the visit orders, the refinement orders and the weighted
        // sampling. Changing the order or number of calls to it shifts every later draw, and with
        // it the result for the same input.
        var random = new Random(42);

        int iter = 0;
        bool improved = true;

        // A negative nIterations runs until no node moves.
        while (improved && (nIterations < 0 || iter < nIterations))
        {
            improved = false;
            iter++;

            var commDegree = new Dictionary<int, double>();
            for (int v = 0; v < n; v++)
            {
                int c = vertexToCommunity[v];
                if (!commDegree.ContainsKey(c))
                    commDegree[c] = 0;
                commDegree[c] += degrees[v];
            }

            bool moved = true;
            int localMoveIter = 0;
            int maxLocalMoveIter = 100;

            bool[] queued = new bool[n];
            while (moved && localMoveIter < maxLocalMoveIter)
            {
                moved = false;
                localMoveIter++;

                // The visit order is reshuffled on every local-move pass.
                foreach (int v in Enumerable.Range(0, n).OrderBy(_ => random.Next()))
                {
                    int originalComm = vertexToCommunity[v];
                    double vDegree = degrees[v];

                    var neighborComms = new Dictionary<int, double>();
                    foreach (var (u, w) in adj[v])
                    {
                        // v's own self-loop is no link to a community.
                        if (u == v) continue;
                        int uComm = vertexToCommunity[u];
                        if (!neighborComms.ContainsKey(uComm))
                            neighborComms[uComm] = 0;
                        neighborComms[uComm] += w;
                    }

                    commDegree[originalComm] -= vDegree;

                    int bestComm = originalComm;
                    // Starting bestGain at 0 means a vertex only moves for a positive gain.
                    // Otherwise it stays in originalComm.
                    double bestGain = 0;

                    HashSet<int> candidateComms = new HashSet<int>(neighborComms.Keys);
                    candidateComms.Add(originalComm);

                    foreach (int comm in candidateComms)
                    {
                        double kiIn = neighborComms.GetValueOrDefault(comm, 0);
                        double commDeg = commDegree.GetValueOrDefault(comm, 0);

                        double gain;
                        // CPM example: with kiIn = 2, resolution 1, sizes[v] = 1 and the other
                        // members' size 3, the gain is 2 − 3 = −1. That is not positive, so this
                        // community is not chosen. Sizes stand for the vertices merged into a node
                        // at earlier levels.
                        if (objectiveFunction.ToLower() == "cpm")
                        {
                            // CPM uses community size, not degree. The sum scans every node, so
                            // each candidate costs O(n).
                            double commSize = Enumerable.Range(0, n).Where(u => u != v && vertexToCommunity[u] == comm).Sum(u => sizes[u]);
                            gain = kiIn - resolution * sizes[v] * commSize;
                        }
                        else
                        {
                            gain = kiIn / m - resolution * vDegree * commDeg / (2.0 * m * m);
                        }

                        if (gain > bestGain + 1e-10)
                        {
                            bestGain = gain;
                            bestComm = comm;
                        }
                    }

                    vertexToCommunity[v] = bestComm;
                    if (!commDegree.ContainsKey(bestComm))
                        commDegree[bestComm] = 0;
                    commDegree[bestComm] += vDegree;

                    if (bestComm != originalComm)
                    {
                        moved = true;
                        improved = true;
                        queued[v] = true;
                    }
                }
            }

            // Refinement splits each community from the local-move phase into well-connected
            // subclusters. Aggregation then uses these smaller clusters, and the coarse partition
            // is carried in newVertexToCommunity.
            int[] refinedCommunity = new int[n];
            // refinedCount hands out global subcluster ids across all communities, starting from 0
            // for each level.
            int refinedCount = 0;

            var commMembers = new Dictionary<int, List<int>>();
            for (int v = 0; v < n; v++)
            {
                int origCommunity = vertexToCommunity[v];
                if (!commMembers.ContainsKey(origCommunity))
                    commMembers[origCommunity] = [];
                commMembers[origCommunity].Add(v);
            }

            foreach (var (origCommunity, members) in commMembers)
            {
                // A single-member community cannot split, so it gets one refined id without the
                // sub-moving loop.
                if (members.Count == 1)
                {
                    refinedCommunity[members[0]] = refinedCount++;
                    continue;
                }

                // Each member starts in its own local subcluster, numbered 0..k−1 within the
                // community, with that member's degree as the subcluster degree.
                var subcluster = new Dictionary<int, int>();
                var subclusterDegree = new Dictionary<int, double>();

                int subClusterCount = 0;
                foreach (int v in members)
                {
                    subcluster[v] = subClusterCount;
                    subclusterDegree[subClusterCount] = degrees[v];
                    subClusterCount++;
                }

                bool movedSub = true;
                int subIter = 0;
                int maxSubIter = 10;

                while (movedSub && subIter < maxSubIter)
                {
                    movedSub = false;
                    subIter++;

                    // Up to 10 passes, each in a random member order, and a pass with no move ends
                    // the loop early.
                    foreach (int v in members.OrderBy(_ => random.Next()))
                    {
                        int currentSub = subcluster[v];
                        double vDeg = degrees[v];

                        var subNeighborComms = new Dictionary<int, double>();
                        foreach (var (u, w) in adj[v])
                        {
                            // subcluster holds only this community's members, so edges that leave
                            // the community are ignored during refinement.
                            if (subcluster.ContainsKey(u))
                            {
                                int uSub = subcluster[u];
                                if (!subNeighborComms.ContainsKey(uSub))
                                    subNeighborComms[uSub] = 0;
                                subNeighborComms[uSub] += w;
                            }
                        }

                        // v's degree is removed from its current subcluster before scoring, just
                        // as in the local-move phase, and added back to the chosen subcluster
                        // afterwards.
                        subclusterDegree[currentSub] -= vDeg;

                        var bestSubs = new List<(int comm, double gain)>();

                        foreach (var (sub, kiIn) in subNeighborComms)
                        {
                            // Once v has been taken out, its own subcluster may be empty. Joining
                            // it would count as a gain for moving nowhere, so it is skipped here.
                            if (sub == currentSub && subclusterDegree[currentSub] < 1e-10)
                                continue;

                            double commDeg = subclusterDegree.GetValueOrDefault(sub, 0);
                            double gain;

                            if (objectiveFunction.ToLower() == "cpm")
                            {
                                double commSize = members.Where(x => x != v && subcluster[x] == sub).Sum(x => sizes[x]);
                                gain = kiIn - resolution * sizes[v] * commSize;
                            }
                            else
                            {
                                gain = kiIn / m - resolution * vDeg * commDeg / (2.0 * m * m);
                            }

                            // Only candidates with a strictly positive gain become options, so a
                            // vertex with no positive option stays where it is.
                            if (gain > 0)
                                bestSubs.Add((sub, gain));
                        }

                        // If v's subcluster still has degree once v is taken out, staying is
                        // scored as an option with the same formula.
                        if (subclusterDegree[currentSub] > 1e-10)
                        {
                            double kiIn = subNeighborComms.GetValueOrDefault(currentSub, 0);
                            double gain;

                            if (objectiveFunction.ToLower() == "cpm")
                            {
                                double commSize = members.Where(x => x != v && subcluster[x] == currentSub).Sum(x => sizes[x]);
                                gain = kiIn - resolution * sizes[v] * commSize;
                            }
                            else
                            {
                                gain = kiIn / m - resolution * vDeg * subclusterDegree[currentSub] / (2.0 * m * m);
                            }

                            if (gain > 0)
                                bestSubs.Add((currentSub, gain));
                        }

                        // newSub defaults to the current subcluster, which is the outcome when no
                        // option has a positive gain.
                        int newSub = currentSub;

                        if (bestSubs.Count > 0)
                        {
                            // When several subclusters give a positive gain, one is drawn at
                            // random with weight exp(gain/beta). A smaller beta leans harder
                            // toward the largest gain. With beta 0, or only one candidate, the
                            // largest gain is taken.
                            if (beta > 0 && bestSubs.Count > 1)
                            {
                                // A very small beta with large gains can overflow Math.Exp to
                                // infinity.
                                double totalWeight = bestSubs.Sum(c => Math.Exp(c.gain / beta));
                                double target = random.NextDouble() * totalWeight;
                                double cumulativeWeight = 0;

                                foreach (var (comm, gain) in bestSubs)
                                {
                                    cumulativeWeight += Math.Exp(gain / beta);
                                    // Example: weights 1 and 3 give a total of 4. A target of 2.5
                                    // skips the first (cumulative 1) and picks the second
                                    // (cumulative 4).
                                    if (cumulativeWeight >= target)
                                    {
                                        newSub = comm;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // Without randomness (beta ≤ 0) or with one option, the option
                                // with the largest gain is chosen.
                                newSub = bestSubs.OrderByDescending(c => c.gain).First().comm;
                            }
                        }

                        // The chosen subcluster's degree entry is created if needed and given v's
                        // degree, which keeps subclusterDegree in line with the assignment.
                        subcluster[v] = newSub;
                        if (!subclusterDegree.ContainsKey(newSub))
                            subclusterDegree[newSub] = 0;
                        subclusterDegree[newSub] += vDeg;

                        if (newSub != currentSub)
                            movedSub = true;
                    }
                }

                // Local subcluster ids become global refined ids in order of first appearance
                // among members. Example: with members [4, 7, 9] in subclusters [1, 0, 1] and
                // refinedCount at 5, subcluster 1→5 and subcluster 0→6.
                var subClusterToRefined = new Dictionary<int, int>();
                foreach (int v in members)
                {
                    int sub = subcluster[v];
                    if (!subClusterToRefined.ContainsKey(sub))
                        subClusterToRefined[sub] = refinedCount++;
                    refinedCommunity[v] = subClusterToRefined[sub];
                }
            }

            // If refinement left every node in its own subcluster, aggregation would rebuild the
            // same graph, so the level loop ends.
            var uniqueCommunities = refinedCommunity.Distinct().OrderBy(x => x).ToList();

            if (uniqueCommunities.Count >= n)
                break;

            // Compresses refined ids to 0..k−1 for the next level's nodes.
            var mapping = uniqueCommunities.Select((c, i) => (c, i)).ToDictionary(x => x.c, x => x.i);
            int newN = uniqueCommunities.Count;

            for (int v = 0; v < vertices.Count; v++)
            {
                // community[v] indexes this level's nodes. refinedCommunity maps the node to its
                // subcluster, and mapping compresses that to the next level's node index.
                int refinedComm = refinedCommunity[community[v]];
                community[v] = mapping[refinedComm];
            }

            Dictionary<int, Dictionary<int, double>> newAdj = new Dictionary<int, Dictionary<int, double>>();
            for (int i = 0; i < newN; i++)
                newAdj[i] = new Dictionary<int, double>();

            var newDegrees = new double[newN];
            var newSizes = new double[newN];

            // The aggregated graph is built from refined subclusters rather than the coarse
            // communities. Degrees, sizes and edge weights all add up into the subcluster's new
            // node.
            for (int v = 0; v < n; v++)
            {
                int sourceNewComm = mapping[refinedCommunity[v]];
                newDegrees[sourceNewComm] += degrees[v];
                // Sizes add up, so a node at a later level counts how many original vertices it
                // contains, which is what the CPM term weighs.
                newSizes[sourceNewComm] += sizes[v];

                foreach (var (u, w) in adj[v])
                {
                    int targetNewComm = mapping[refinedCommunity[u]];
                    if (!newAdj[sourceNewComm].ContainsKey(targetNewComm))
                        newAdj[sourceNewComm][targetNewComm] = 0;
                    newAdj[sourceNewComm][targetNewComm] += w;
                }
            }

            for (int c = 0; c < newN; c++)
            {
                if (newAdj[c].ContainsKey(c))
                    newAdj[c][c] /= 2;
            }

            var newAdjList = new List<(int, double)>[newN];
            for (int i = 0; i < newN; i++)
                newAdjList[i] = newAdj[i].Select(kv => (kv.Key, kv.Value)).ToList();

            // Each aggregated node keeps the coarse community its members had. The next local-move
            // pass starts from the unrefined partition, and the refinement only sets how nodes are
            // grouped.
            var newVertexToCommunity = new int[newN];
            // Coarse community labels are compressed in order of first appearance. Example:
            // previous labels [7, 7, 2] for nodes 0..2 give 7→0 and 2→1.
            var aggregateCommunity = new Dictionary<int, int>();
            int aggregateCount = 0;
            for (int v = 0; v < n; v++)
            {
                int aggregateVertex = mapping[refinedCommunity[v]];
                int previousComm = vertexToCommunity[v];
                if (!aggregateCommunity.ContainsKey(previousComm))
                    aggregateCommunity[previousComm] = aggregateCount++;
                // Every node of one refined subcluster shares the same coarse community, so each
                // aggregated node is assigned a single value here.
                newVertexToCommunity[aggregateVertex] = aggregateCommunity[previousComm];
            }

            adj = newAdjList;
            n = newN;
            degrees = newDegrees;
            sizes = newSizes;
            vertexToCommunity = newVertexToCommunity;
        }

        // community[i] is vertex i's node at the last level; vertexToCommunity holds that level's
        // coarse partition from the local moves.
        var vertexCommunities = new Dictionary<int, int>();
        // Each original vertex takes the coarse community of its last-level node.
        for (int i = 0; i < vertices.Count; i++)
            vertexCommunities[vertices[i]] = vertexToCommunity[community[i]];

        return CreateCommunityResult("Leiden", vertexCommunities, graph);
    }

    private CommunityResult LouvainPhase1Only(Graph graph, double resolution)
    {
        var adjacencyList = graph.GetAdjacencyList();
        // Unweighted: edge count and neighbour counts stand in for weights.
        double totalWeight = graph.EdgeCount;
        var vertexCommunities = graph.Vertices.ToDictionary(v => v.Id, v => v.Id);
        var weights = adjacencyList.ToDictionary(
            kv => kv.Key,
            kv => (double)kv.Value.Count
        );
        var degrees = graph.Vertices.ToDictionary(v => v.Id, v => weights[v.Id]);

        bool improved = true;
        int maxIter = 100;
        int iter = 0;

        while (improved && iter < maxIter)
        {
            improved = false;
            iter++;

            foreach (int vertex in graph.Vertices.Select(v => v.Id).OrderBy(_ => Guid.NewGuid()).ToList())
            {
                int originalComm = vertexCommunities[vertex];
                double vDegree = weights[vertex];

                var neighborComms = new Dictionary<int, double>();
                foreach (var neighbor in adjacencyList[vertex])
                {
                    int comm = vertexCommunities[neighbor];
                    if (!neighborComms.ContainsKey(comm))
                        neighborComms[comm] = 0;
                    neighborComms[comm] += 1.0;
                }

                degrees[originalComm] -= vDegree;

                int bestComm = originalComm;
                double bestGain = 0;

                var candidateComms = new HashSet<int>(neighborComms.Keys) {originalComm};

                foreach (int comm in candidateComms)
                {
                    double kiIn = neighborComms.GetValueOrDefault(comm, 0);
                    double commDeg = degrees.GetValueOrDefault(comm, 0);

                    double gain = kiIn / totalWeight - resolution * vDegree * commDeg / (2 * totalWeight * totalWeight);

                    if (gain > bestGain + 1e-10)
                    {
                        bestGain = gain;
                        bestComm = comm;
                    }
                }

                vertexCommunities[vertex] = bestComm;
                degrees[bestComm] = degrees.GetValueOrDefault(bestComm, 0) + vDegree;

                if (bestComm != originalComm)
                    improved = true;
            }
        }

        return CreateCommunityResult("Louvain", vertexCommunities, graph);
    }

    /// <summary>
    /// Labels each vertex with a component number, using one breadth-first search per vertex that
    /// has not been reached yet. Components are numbered 0, 1, … in the order their first vertex
    /// appears in Vertices. The result goes through CreateCommunityResult, so it also carries a
    /// modularity score.
    /// </summary>
    public CommunityResult ConnectedComponents(Graph graph)
    {
        var adjacencyList = graph.GetAdjacencyList();
        var visited = new HashSet<int>();
        var communities = new Dictionary<int, int>();
        int communityId = 0;

        // Example: vertices [1, 2, 3, 4] with the single edge 1-2 give {1:0, 2:0, 3:1, 4:2}, which
        // is three components.
        foreach (int vertex in graph.Vertices.Select(x => x.Id))
        {
            if (!visited.Contains(vertex))
            {
                var queue = new Queue<int>();
                queue.Enqueue(vertex);
                visited.Add(vertex);

                while (queue.Count > 0)
                {
                    int current = queue.Dequeue();
                    communities[current] = communityId;

                    foreach (int neighbor in adjacencyList[current])
                    {
                        if (!visited.Contains(neighbor))
                        {
                            visited.Add(neighbor);
                            queue.Enqueue(neighbor);
                        }
                    }
                }

                // The counter moves on only after a whole component has been drained from the
                // queue.
                communityId++;
            }
        }

        return CreateCommunityResult("Connected Components", communities, graph);
    }

    // Helper Methods

    private double ComputeDensity(Graph graph)
    {
        // Density is the edge count over the maximum possible, n(n−1) for a directed graph or
        // n(n−1)/2 for an undirected one. Example: 4 undirected vertices with 3 edges give 3/6 =
        // 0.5.
        if (graph.VertexCount < 2)
            return 0;

        int maxEdges = graph.IsDirected
            ? graph.VertexCount * (graph.VertexCount - 1)
            : graph.VertexCount * (graph.VertexCount - 1) / 2;

        return (double)graph.EdgeCount / maxEdges;
    }

    /// <summary>
    /// Mean shortest-path distance over the pairs that can reach each other, taken from
    /// AllPairsShortestPaths, so weights count when IsWeighted is set. Returns null for fewer than
    /// 2 vertices or when no pair is connected.
    /// </summary>
    private double? ComputeAveragePathLength(Graph graph)
    {
        if (graph.VertexCount < 2)
            return null;

        var distances = AllPairsShortestPaths(graph);
        double sum = 0;
        int count = 0;

        for (int i = 0; i < graph.VertexCount; i++)
        {
            // A directed graph has a distance for each ordered pair, an undirected one per pair.
            for (int j = graph.IsDirected ? 0 : i + 1; j < graph.VertexCount; j++)
            {
                if (i != j && !double.IsInfinity(distances[i, j]))
                {
                    sum += distances[i, j];
                    count++;
                }
            }
        }

        // Example: an undirected path 1-2-3 has pair distances 1, 2 and 1, which average to 4/3 ≈
        // 1.33.
        return count > 0 ? sum / count : null;
    }

    /// <summary>
    /// Largest finite distance among the pairs scanned. Example: the undirected path 1-2-3 has
    /// diameter 2. The inner loop starts at i itself for undirected graphs, but the diagonal is 0
    /// and never raises the maximum.
    /// </summary>
    private double? ComputeDiameter(Graph graph)
    {
        if (graph.VertexCount < 2)
            return null;

        var distances = AllPairsShortestPaths(graph);
        double maxDist = 0;

        for (int i = 0; i < graph.VertexCount; i++)
        {
            for (int j = graph.IsDirected ? 0 : i + 1; j < graph.VertexCount; j++)
            {
                if (!double.IsInfinity(distances[i, j]) && distances[i, j] > maxDist)
                    maxDist = distances[i, j];
            }
        }

        // A graph with vertices but no reachable pairs gives null, not 0.
        return maxDist > 0 ? maxDist : null;
    }

    /// <summary>
    /// Global clustering coefficient, computed as closed triplets over all connected triplets
    /// centred at each vertex. Example: a triangle has 3 centred triplets, all closed, giving 1.0.
    /// A path a-b-c has one triplet at b that is not closed, giving 0.
    /// </summary>
    private double ComputeGlobalClusteringCoefficient(Graph graph)
    {
        if (graph.VertexCount < 3)
            return 0;

        var adjacencyList = graph.GetAdjacencyList();
        int closedTriplets = 0;
        int totalTriplets = 0;

        foreach (int vertex in graph.Vertices.Select(x => x.Id))
        {
            var neighbors = adjacencyList[vertex].ToList();
            int k = neighbors.Count;

            if (k < 2) continue;

            // A vertex with k neighbours centres k(k−1)/2 triplets. Example: k = 3 gives 3.
            totalTriplets += k * (k - 1) / 2;

            for (int i = 0; i < neighbors.Count; i++)
            {
                for (int j = i + 1; j < neighbors.Count; j++)
                {
                    // Each triangle at a vertex is counted once per pair of its neighbours.
                    if (adjacencyList[neighbors[i]].Contains(neighbors[j]))
                        closedTriplets++;
                }
            }
        }

        return totalTriplets > 0 ? (double)closedTriplets / totalTriplets : 0;
    }

    /// <summary>
    /// Counts how many vertices have each degree. Example: degrees {1:2, 2:2, 3:1} give {2:2, 1:1}.
    /// </summary>
    private Dictionary<int, int> ComputeDegreeDistribution(Dictionary<int, int> degrees)
    {
        return degrees.Values.GroupBy(d => d).ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>
    /// Wraps a score dictionary and records the entry with the largest value. An empty dictionary
    /// leaves MostCentralVertex and MaxValue at whatever defaults CentralityResult has.
    /// </summary>
    private CentralityResult CreateCentralityResult(string type, Dictionary<int, double> values)
    {
        var result = new CentralityResult
        {
            CentralityType = type,
            Values = values
        };

        if (values.Count > 0)
        {
            // MaxBy needs a non-empty input, which the Count check above ensures.
            var max = values.MaxBy(kv => kv.Value);
            result.MostCentralVertex = max.Key;
            result.MaxValue = max.Value;
        }

        return result;
    }

    /// <summary>
    /// Turns a vertex → community map into a result holding the member lists and their modularity.
    /// CommunityCount is the number of distinct community values, whether or not they are
    /// contiguous numbers.
    /// </summary>
    private CommunityResult CreateCommunityResult(string algorithm, Dictionary<int, int> vertexCommunities, Graph graph)
    {
        // Groups follow the order in which each community value first appears while enumerating
        // the dictionary.
        var communities = vertexCommunities.GroupBy(kv => kv.Value)
            .Select(g => g.Select(kv => kv.Key).ToList()).ToList();

        return new CommunityResult
        {
            Algorithm = algorithm,
            CommunityCount = communities.Count,
            VertexCommunities = vertexCommunities,
            Communities = communities,
            Modularity = ComputeModularity(graph, vertexCommunities)
        };
    }

    /// <summary>
    /// Newman modularity with every edge counted as 1. m is EdgeCount and degrees are
    /// adjacency-list lengths, whatever weights the clustering used. Example, assuming each
    /// undirected edge appears in both endpoints' lists: two triangles joined by one edge give m =
    /// 7, and each triangle contributes 3/7 − (7/14)² ≈ 0.179, about 0.357 in total.
    /// </summary>
    private double ComputeModularity(Graph graph, Dictionary<int, int> communities)
    {
        if (graph.EdgeCount == 0)
            return 0;

        double m = graph.EdgeCount;
        var adjacencyList = graph.GetAdjacencyList();
        var degrees = adjacencyList.ToDictionary(kv => kv.Key, kv => (double)kv.Value.Count);

        var communityVertices = new Dictionary<int, List<int>>();
        foreach (var (v, c) in communities)
        {
            if (!communityVertices.ContainsKey(c))
                communityVertices[c] = [];
            communityVertices[c].Add(v);
        }

        double modularity = 0;
        double m2 = 2 * m;

        foreach (var (commId, vertices) in communityVertices)
        {
            // Every key in communities must also be a key of the adjacency list, or this lookup
            // throws.
            double sumDegrees = vertices.Sum(v => degrees[v]);

            double internalEdges = 0;
            var vSet = new HashSet<int>(vertices);
            foreach (var v in vertices)
            {
                foreach (var u in adjacencyList[v])
                {
                    if (vSet.Contains(u))
                        internalEdges += 1;
                }
            }
            // Each internal edge was seen from both endpoints.
            internalEdges /= 2;

            // Standard modularity term: internal edges over m, minus the squared share of degree.
            modularity += (internalEdges / m) - (sumDegrees / m2) * (sumDegrees / m2);
        }

        return modularity;
    }

    // ==================== Spectral Analysis ====================

    public double[,] ComputeLaplacianMatrix(Graph graph)
    {
        // Combinatorial Laplacian L = D − A, where the degree is the row sum of the adjacency
        // matrix. Example: the path 1-2-3 gives the diagonal [1, 2, 1] and −1 for each edge. Rows
        // and columns follow the matrix's vertex order.
        var n = graph.VertexCount;
        var adjMatrix = graph.GetAdjacencyMatrix();
        var laplacian = new double[n, n];

        for (int i = 0; i < n; i++)
        {
            double degree = 0;
            for (int j = 0; j < n; j++)
            {
                degree += adjMatrix[i, j];
                laplacian[i, j] = -adjMatrix[i, j];
            }
            // The diagonal is written last and replaces −A[i,i], so a self-loop's weight shows up
            // only inside the degree.
            laplacian[i, i] = degree;
        }

        return laplacian;
    }

    /// <summary>
    /// Symmetric normalised Laplacian: 1 on the diagonal of a vertex with edges, and
    /// −A[i,j]/√(d_i·d_j) for each edge. Example: an edge between vertices of degree 1 and 2 gives
    /// −1/√2 ≈ −0.707.
    /// </summary>
    public double[,] ComputeNormalizedLaplacianMatrix(Graph graph)
    {
        var n = graph.VertexCount;
        var adjMatrix = graph.GetAdjacencyMatrix();
        var laplacian = new double[n, n];

        // Compute degrees
        var degrees = new double[n];
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                degrees[i] += adjMatrix[i, j];
            }
        }

        // L_norm = D^(-1/2) * L * D^(-1/2)
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                if (i == j)
                {
                    // Isolated vertices get 0 on the diagonal rather than 1, which avoids dividing
                    // by zero degree.
                    laplacian[i, j] = degrees[i] > 0 ? 1.0 : 0.0;
                }
                else if (adjMatrix[i, j] > 0 && degrees[i] > 0 && degrees[j] > 0)
                {
                    laplacian[i, j] = -adjMatrix[i, j] / Math.Sqrt(degrees[i] * degrees[j]);
                }
            }
        }

        return laplacian;
    }

    /// <summary>
    /// Signless Laplacian Q = D + A, built like the Laplacian above but with the off-diagonal signs
    /// kept positive. The diagonal again replaces A[i,i] with the row degree.
    /// </summary>
    public double[,] ComputeSignlessLaplacianMatrix(Graph graph)
    {
        var n = graph.VertexCount;
        var adjMatrix = graph.GetAdjacencyMatrix();
        var laplacian = new double[n, n];

        for (int i = 0; i < n; i++)
        {
            double degree = 0;
            for (int j = 0; j < n; j++)
            {
                degree += adjMatrix[i, j];
                laplacian[i, j] = adjMatrix[i, j];
            }
            laplacian[i, i] = degree;
        }

        return laplacian;
    }

    /// <summary>
    /// Estimates the second-smallest Laplacian eigenvalue (the algebraic connectivity) and its
    /// eigenvector, using power iteration on a shifted matrix with the constant vector projected
    /// out. The returned vector is indexed by matrix position. Example: a single edge has L = [[1,
    /// −1], [−1, 1]], so the result is 2 with a vector proportional to (1, −1).
    /// </summary>
    public (double, double[]) ComputeAlgebraicConnectivity(Graph graph, int maxIterations = 200, double tolerance = 1e-8)
    {
        int n = graph.VertexCount;
        // With 0 or 1 vertices there is no second eigenvalue, so 0 is returned with a zero vector
        // of length n.
        if (n <= 1)
            return (0, new double[n]);

        var laplacian = ComputeLaplacianMatrix(graph);
        var x = new double[n];
        var y = new double[n];
        var random = new Random(42);

        for (int i = 0; i < n; i++)
            x[i] = random.NextDouble();
        Normalize(x);

        // Estimate the largest eigenvalue by power iteration
        double lambdaMax = 0;
        // 50 fixed steps of plain power iteration on L. The length of Lx after normalisation
        // approaches L's largest eigenvalue, which sets the shift.
        for (int iter = 0; iter < 50; iter++)
        {
            MatrixVectorMultiply(laplacian, x, y, n);
            lambdaMax = Norm(y);
            if (lambdaMax > 0)
                Normalize(y);
            Array.Copy(y, x, n);
        }

        // Shifted matrix (lambdaMax + 0.1) * I - L
        var shifted = new double[n, n];
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
                shifted[i, j] = -laplacian[i, j];
            // Shifting by lambdaMax + 0.1 makes the shifted matrix positive definite, and turns
            // L's smallest eigenvalues into its largest. Power iteration then converges toward
            // those.
            shifted[i, i] += lambdaMax + 0.1;
        }

        for (int i = 0; i < n; i++)
            x[i] = random.NextDouble();
        Normalize(x);

        for (int iter = 0; iter < maxIterations; iter++)
        {
            MatrixVectorMultiply(shifted, x, y, n);
            if (Norm(y) > 0)
                Normalize(y);

            double diff = 0;
            for (int i = 0; i < n; i++)
                diff += Math.Abs(x[i] - y[i]);

            Array.Copy(y, x, n);
            if (diff < tolerance)
                break;
        }

        // Deflate against the constant eigenvector
        var ones = new double[n];
        for (int i = 0; i < n; i++)
            ones[i] = 1.0 / Math.Sqrt(n);

        // The constant vector is L's eigenvector for eigenvalue 0. Projecting it out at every step
        // makes the iteration converge to the Fiedler vector instead.
        for (int i = 0; i < n; i++)
            x[i] = random.NextDouble();

        double projection = 0;
        for (int i = 0; i < n; i++)
            projection += x[i] * ones[i];
        for (int i = 0; i < n; i++)
            x[i] -= projection * ones[i];
        Normalize(x);

        // The same power iteration on the shifted matrix, but the constant-vector component is
        // removed after every multiply. Without this the iteration would settle on the constant
        // vector, which belongs to the zero eigenvalue.
        for (int iter = 0; iter < maxIterations; iter++)
        {
            MatrixVectorMultiply(shifted, x, y, n);

            projection = 0;
            for (int i = 0; i < n; i++)
                projection += y[i] * ones[i];
            for (int i = 0; i < n; i++)
                y[i] -= projection * ones[i];

            if (Norm(y) > 0)
                Normalize(y);

            double diff = 0;
            for (int i = 0; i < n; i++)
                diff += Math.Abs(x[i] - y[i]);

            Array.Copy(y, x, n);
            if (diff < tolerance)
                break;
        }

        // Rayleigh quotient
        MatrixVectorMultiply(laplacian, x, y, n);
        // x has unit length, so xᵀLx is the Rayleigh quotient and equals the eigenvalue when x is
        // an eigenvector.
        double rayleigh = 0;
        for (int i = 0; i < n; i++)
            rayleigh += x[i] * y[i];

        // Clamped at 0 because rounding can make the Rayleigh quotient slightly negative.
        return (Math.Max(0, rayleigh), x);
    }

    /// <summary>
    /// Writes matrix·v into result, overwriting it. result must not be the same array as v, because
    /// entries of v would change while still being read. Every caller passes two distinct arrays.
    /// </summary>
    private void MatrixVectorMultiply(double[,] matrix, double[] v, double[] result, int n)
    {
        for (int i = 0; i < n; i++)
        {
            result[i] = 0;
            for (int j = 0; j < n; j++)
                result[i] += matrix[i, j] * v[j];
        }
    }

    private double Norm(double[] v)
    {
        return Math.Sqrt(v.Sum(x => x * x));
    }

    /// <summary>
    /// Scales to unit Euclidean length. A zero vector is left as it is rather than divided by zero.
    /// </summary>
    private void Normalize(double[] v)
    {
        double norm = Norm(v);
        if (norm > 0)
        {
            for (int i = 0; i < v.Length; i++)
                v[i] /= norm;
        }
    }

    // ==================== Graph Bipartiteness ====================

    public (bool, List<int>, List<int>) IsBipartite(Graph graph)
    {
        // Breadth-first two-colouring of each component in turn. On the first edge joining two
        // vertices of the same colour it returns (false, null, null). Otherwise it returns the
        // vertices coloured 0 and the vertices coloured 1. Example: a triangle fails, while the
        // path 1-2-3 gives {1, 3} and {2}.
        if (graph.VertexCount == 0)
            return (true, new List<int>(), new List<int>());

        var adjacencyList = graph.GetAdjacencyList();
        var color = new Dictionary<int, int>();

        // Starting a new search from every uncoloured vertex covers disconnected graphs. Each
        // component's first vertex gets colour 0.
        foreach (int start in graph.Vertices.Select(v => v.Id).ToList())
        {
            if (color.ContainsKey(start))
                continue;

            var queue = new Queue<int>();
            queue.Enqueue(start);
            color[start] = 0;

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                foreach (int neighbor in adjacencyList[current])
                {
                    if (!color.ContainsKey(neighbor))
                    {
                        // A neighbour gets the opposite colour of the vertex that discovered it.
                        color[neighbor] = 1 - color[current];
                        queue.Enqueue(neighbor);
                    }
                    else if (color[neighbor] == color[current])
                    {
                        // A self-loop also ends up here, because its vertex is already coloured
                        // and is its own neighbour.
                        return (false, null, null);
                    }
                }
            }
        }

        var setA = color.Where(kv => kv.Value == 0).Select(kv => kv.Key).ToList();
        var setB = color.Where(kv => kv.Value == 1).Select(kv => kv.Key).ToList();

        return (true, setA, setB);
    }

    /// <summary>
    /// Checks the edge count first, then connectivity. Example: 4 vertices need exactly 3 edges and
    /// a connected graph. An empty graph counts as a tree.
    /// </summary>
    public bool IsTree(Graph graph)
    {
        if (graph.VertexCount == 0)
            return true;

        // A tree has exactly n − 1 edges and is connected.
        if (graph.EdgeCount != graph.VertexCount - 1)
            return false;

        return IsConnected(graph);
    }

    /// <summary>
    /// Example: 5 vertices in 2 components form a forest when there are exactly 3 edges.
    /// </summary>
    public bool IsForest(Graph graph)
    {
        if (graph.VertexCount == 0)
            return true;

        var components = ConnectedComponents(graph);
        // A forest has exactly n − c edges, where c is the number of components.
        return graph.EdgeCount == graph.VertexCount - components.CommunityCount;
    }

    /// <summary>
    /// Maximum cardinality search, then a check that each vertex's earlier neighbours form a
    /// clique. Example: for the 4-cycle a-b-c-d the order can be a, b, c, d, and d's earlier
    /// neighbours a and c are not adjacent, so the result is false. Graphs with at most 3 vertices
    /// count as chordal.
    /// </summary>
    public bool IsChordal(Graph graph)
    {
        if (graph.VertexCount <= 3)
            return true;

        var adjSet = GetAdjacencySet(graph);
        var remaining = new HashSet<int>(graph.Vertices.Select(v => v.Id).ToList());
        var order = new List<int>();

        // Maximum cardinality search
        while (remaining.Count > 0)
        {
            int maxCount = -1;
            // Ties keep the first vertex the set yields with the highest count, because only a
            // strictly larger count replaces the current choice.
            int best = remaining.First();

            foreach (int v in remaining)
            {
                // Maximum cardinality search picks the vertex with the most neighbours already
                // ordered. order.Contains is linear, so this step is quadratic.
                int count = adjSet[v].Count(n => order.Contains(n));
                if (count > maxCount)
                {
                    maxCount = count;
                    best = v;
                }
            }

            order.Add(best);
            remaining.Remove(best);
        }

        for (int i = 0; i < order.Count; i++)
        {
            int vertex = order[i];
            // MCS gives the reverse of a perfect elimination ordering, in which each vertex's later
            // neighbours form a clique; so here each vertex's earlier neighbours must form one.
            var earlierNeighbors = adjSet[vertex].Where(n => order.IndexOf(n) < i).ToList();

            if (earlierNeighbors.Count >= 2)
            {
                for (int a = 0; a < earlierNeighbors.Count; a++)
                {
                    for (int b = a + 1; b < earlierNeighbors.Count; b++)
                    {
                        if (!adjSet[earlierNeighbors[a]].Contains(earlierNeighbors[b]))
                            return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Tarjan's bridge search using discovery times and low-links in a recursive depth-first
    /// search. Each bridge is returned as (smaller id, larger id). Example: on the path 1-2-3 both
    /// edges are bridges. Recursion depth grows with the longest DFS path.
    /// </summary>
    public List<(int, int)> FindBridges(Graph graph)
    {
        var bridges = new List<(int, int)>();
        if (graph.VertexCount == 0)
            return bridges;

        var adjList = graph.GetAdjacencyList();
        var visited = new HashSet<int>();
        var disc = new Dictionary<int, int>();
        var low = new Dictionary<int, int>();
        var parent = new Dictionary<int, int>();
        int time = 0;

        void DFS(int u)
        {
            visited.Add(u);
            // disc is the visit time, and low is the smallest visit time reachable from u's
            // subtree through one back edge, starting at u's own time.
            disc[u] = low[u] = time++;
            var parentEdgeSkipped = false;

            foreach (int v in adjList[u])
            {
                if (!visited.Contains(v))
                {
                    parent[v] = u;
                    DFS(v);
                    // A child's low-link is pulled up into the parent after the child's subtree is
                    // finished.
                    low[u] = Math.Min(low[u], low[v]);

                    // Strict inequality: no back edge from v's subtree reaches u or above, so
                    // removing (u,v) cuts off that subtree.
                    if (low[v] > disc[u])
                        bridges.Add((Math.Min(u, v), Math.Max(u, v)));
                }
                else if (v == parent[u] && !parentEdgeSkipped)
                {
                    // Only the tree edge to the parent is skipped; a parallel edge to it is a
                    // back edge.
                    parentEdgeSkipped = true;
                }
                else
                {
                    low[u] = Math.Min(low[u], disc[v]);
                }
            }
        }

        foreach (var vertex in graph.Vertices)
        {
            if (!visited.Contains(vertex.Id))
            {
                // The root gets parent -1, so the back-edge branch runs for root neighbours too.
                // Vertex ids are assumed non-negative here.
                parent[vertex.Id] = -1;
                DFS(vertex.Id);
            }
        }

        return bridges;
    }

    /// <summary>
    /// Tarjan's articulation-point search. A HashSet stops a vertex that separates several child
    /// subtrees from being listed more than once. Example: the centre of a star with 3 leaves is
    /// the only cut vertex. With 0 or 1 vertices the list is empty.
    /// </summary>
    public List<int> FindArticulationPoints(Graph graph)
    {
        var articulationPoints = new HashSet<int>();
        if (graph.VertexCount <= 1)
            return articulationPoints.ToList();

        var adjList = graph.GetAdjacencyList();
        var visited = new HashSet<int>();
        var disc = new Dictionary<int, int>();
        var low = new Dictionary<int, int>();
        var parent = new Dictionary<int, int>();
        int time = 0;

        void DFS(int u)
        {
            visited.Add(u);
            disc[u] = low[u] = time++;
            // Counts DFS tree children, which only matters for the root rule below.
            int children = 0;

            foreach (int v in adjList[u])
            {
                if (!visited.Contains(v))
                {
                    children++;
                    parent[v] = u;
                    DFS(v);
                    low[u] = Math.Min(low[u], low[v]);

                    // The DFS root has no parent entry. It is a cut vertex only when it has more
                    // than one DFS child.
                    if (!parent.ContainsKey(u) && children > 1)
                        articulationPoints.Add(u);

                    // A non-root u separates child v's subtree when nothing in that subtree
                    // reaches above u. Equal is enough, unlike for bridges.
                    if (parent.ContainsKey(u) && low[v] >= disc[u])
                        articulationPoints.Add(u);
                }
                else if (parent.TryGetValue(u, out int p) && v != p)
                {
                    // Any visited neighbour other than the DFS parent gives a back edge. The root
                    // has no parent entry, so TryGetValue fails and the root's low is not updated
                    // here; the root uses the child-count rule instead.
                    low[u] = Math.Min(low[u], disc[v]);
                }
            }
        }

        foreach (var vertex in graph.Vertices)
        {
            if (!visited.Contains(vertex.Id))
                DFS(vertex.Id);
        }

        return articulationPoints.ToList();
    }

    /// <summary>
    /// True when the graph is connected and has no articulation point. For 1 or 2 vertices only
    /// connectivity is checked, and an empty graph is not biconnected.
    /// </summary>
    public bool IsBiconnected(Graph graph)
    {
        // One or two vertices count as biconnected when they are connected.
        if (graph.VertexCount <= 2)
            return graph.VertexCount > 0 && IsConnected(graph);

        return IsConnected(graph) && FindArticulationPoints(graph).Count == 0;
    }

    /// <summary>
    /// Splits edges into biconnected components with an edge stack during a depth-first search.
    /// Each component is a list of edges as (smaller id, larger id). Example: two triangles sharing
    /// one vertex give two components of 3 edges each.
    /// </summary>
    public List<List<(int, int)>> FindBiconnectedComponents(Graph graph)
    {
        var components = new List<List<(int, int)>>();
        if (graph.VertexCount == 0)
            return components;

        var adjList = graph.GetAdjacencyList();
        var visited = new HashSet<int>();
        var disc = new Dictionary<int, int>();
        var low = new Dictionary<int, int>();
        var parent = new Dictionary<int, int>();
        // Tree edges and back edges are pushed as they are found. A component is popped back down
        // to the tree edge (u, v) that closed it.
        var edgeStack = new Stack<(int, int)>();
        int time = 0;

        void DFS(int u)
        {
            visited.Add(u);
            disc[u] = low[u] = time++;

            foreach (int v in adjList[u])
            {
                if (!visited.Contains(v))
                {
                    parent[v] = u;
                    edgeStack.Push((u, v));
                    DFS(v);
                    low[u] = Math.Min(low[u], low[v]);

                    bool isRoot = !parent.ContainsKey(u);
                    // For a non-root vertex the usual low ≥ disc rule applies. The root closes a
                    // component only once it has a second DFS child, so its first child's edges
                    // stay on the stack and are emitted by the loop after the search returns.
                    if ((!isRoot && low[v] >= disc[u]) ||
                        (isRoot && adjList[u].Count(n => parent.TryGetValue(n, out int p) && p == u) > 1))
                    {
                        var component = new List<(int, int)>();
                        while (edgeStack.Count > 0)
                        {
                            var edge = edgeStack.Pop();
                            component.Add((Math.Min(edge.Item1, edge.Item2), Math.Max(edge.Item1, edge.Item2)));
                            if ((edge.Item1 == u && edge.Item2 == v) || (edge.Item1 == v && edge.Item2 == u))
                                break;
                        }

                        if (component.Count > 0)
                            components.Add(component);
                    }
                }
                else if (parent.TryGetValue(u, out int parentOfU) && v != parentOfU && disc[v] < disc[u])
                {
                    // The check disc[v] < disc[u] pushes a back edge only from its lower end, so
                    // it is not stacked twice. The root has no parent entry and is never the lower
                    // end of a back edge.
                    edgeStack.Push((u, v));
                    low[u] = Math.Min(low[u], disc[v]);
                }
            }
        }

        foreach (var vertex in graph.Vertices)
        {
            if (!visited.Contains(vertex.Id))
            {
                DFS(vertex.Id);

                // Edges left on the stack after the root's DFS form the final component of that
                // tree.
                if (edgeStack.Count > 0)
                {
                    var component = new List<(int, int)>();
                    while (edgeStack.Count > 0)
                    {
                        var edge = edgeStack.Pop();
                        component.Add((Math.Min(edge.Item1, edge.Item2), Math.Max(edge.Item1, edge.Item2)));
                    }
                    components.Add(component);
                }
            }
        }

        return components;
    }

    /// <summary>
    /// Length of the shortest cycle, found with one breadth-first search per start vertex. Returns
    /// −1 when there is no edge or no cycle. Example: in the square a-b-c-d from a, b and d are at
    /// depth 1 and c at depth 2; the edge d-c gives 1 + 2 + 1 = 4. The cost is O(V·E).
    /// </summary>
    public int ComputeGirth(Graph graph)
    {
        if (graph.VertexCount == 0 || graph.EdgeCount == 0)
            return -1;

        var adjacencyList = graph.GetAdjacencyList();
        int girth = int.MaxValue;

        foreach (int start in graph.Vertices.Select(v => v.Id))
        {
            var distance = new Dictionary<int, int>();
            var parent = new Dictionary<int, int>();
            var queue = new Queue<int>();

            distance[start] = 0;
            // The start's parent is −1 so the parent test below has a value to compare against.
            parent[start] = -1;
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                foreach (int neighbor in adjacencyList[current])
                {
                    if (!distance.ContainsKey(neighbor))
                    {
                        distance[neighbor] = distance[current] + 1;
                        parent[neighbor] = current;
                        queue.Enqueue(neighbor);
                    }
                    else if (parent[current] != neighbor)
                    {
                        // A non-tree edge closes a cycle through the BFS tree. The length is found
                        // from both depths plus one, and taking the minimum over every start
                        // vertex gives the shortest cycle.
                        int cycleLength = distance[current] + distance[neighbor] + 1;
                        girth = Math.Min(girth, cycleLength);
                    }
                }
            }
        }

        return girth != int.MaxValue ? girth : -1;
    }

    /// <summary>
    /// Eccentricity is each vertex's largest finite distance to any other vertex, from
    /// AllPairsShortestPaths, so weights count when IsWeighted is set. A vertex that reaches
    /// nothing gets 0. Example: on the path 1-2-3 the values are {1:2, 2:1, 3:2}.
    /// </summary>
    public Dictionary<int, double> ComputeEccentricity(Graph graph)
    {
        var eccentricity = new Dictionary<int, double>();
        if (graph.VertexCount == 0)
            return eccentricity;

        var distances = AllPairsShortestPaths(graph);
        var vertexIds = graph.Vertices.Select(v => v.Id).ToList();
        var vertexIndex = vertexIds.Select((v, i) => (v, i)).ToDictionary(x => x.v, x => x.i);

        foreach (int vertex in vertexIds)
        {
            double maxDist = 0;
            int idx = vertexIndex[vertex];

            foreach (int other in vertexIds)
            {
                if (other == vertex) continue;

                double dist = distances[idx, vertexIndex[other]];
                if (!double.IsInfinity(dist) && dist > maxDist)
                    maxDist = dist;
            }

            eccentricity[vertex] = maxDist;
        }

        return eccentricity;
    }

    public double ComputeRadius(Graph graph)
    {
        var eccentricity = ComputeEccentricity(graph);
        if (eccentricity.Count == 0)
            return 0;

        // Zero eccentricities (isolated vertices) are excluded. The radius is the smallest
        // positive eccentricity.
        return eccentricity.Values.Where(e => e > 0).DefaultIfEmpty(0).Min();
    }

    /// <summary>
    /// Centre vertices are those whose eccentricity is within 0.0001 of the smallest positive
    /// eccentricity. Example: on the path 1-2-3 the centre is [2]. If every eccentricity is 0, the
    /// radius is 0 and every vertex is returned.
    /// </summary>
    public List<int> FindGraphCenter(Graph graph)
    {
        var eccentricity = ComputeEccentricity(graph);
        if (eccentricity.Count == 0)
            return new List<int>();

        double radius = eccentricity.Values.Where(e => e > 0).DefaultIfEmpty(0).Min();
        return eccentricity.Where(kv => Math.Abs(kv.Value - radius) < 0.0001).Select(kv => kv.Key).ToList();
    }

    /// <summary>
    /// Periphery vertices are those within 0.0001 of the largest eccentricity. Example: on the path
    /// 1-2-3 the periphery is [1, 3].
    /// </summary>
    public List<int> FindGraphPeriphery(Graph graph)
    {
        var eccentricity = ComputeEccentricity(graph);
        if (eccentricity.Count == 0)
            return new List<int>();

        double diameter = eccentricity.Values.Max();
        return eccentricity.Where(kv => Math.Abs(kv.Value - diameter) < 0.0001).Select(kv => kv.Key).ToList();
    }

    /// <summary>
    /// Smallest number of vertices whose removal disconnects the graph. Example: a 4-cycle returns
    /// 2, because no single vertex disconnects it but the opposite pair does. Returns 0 for
    /// disconnected or single-vertex graphs.
    /// </summary>
    public int ComputeVertexConnectivity(Graph graph)
    {
        if (graph.VertexCount <= 1)
            return 0;

        if (!IsConnected(graph))
            return 0;

        var vertexIds = graph.Vertices.Select(v => v.Id).ToList();
        int n = graph.VertexCount;

        // Brute force over every vertex subset of size k, in increasing k. Cost grows
        // combinatorially with n.
        for (int k = 1; k < n; k++)
        {
            foreach (var subset in Combinations(vertexIds, k))
            {
                if (IsDisconnectedWithout(graph, new HashSet<int>(subset)))
                    return k;
            }
        }

        // Reached when no subset smaller than n disconnects the graph, as in a complete graph.
        // Example: K4 gives 3.
        return n - 1;
    }

    /// <summary>
    /// Smallest number of edges whose removal disconnects the graph, trying edge subsets in
    /// increasing size. Example: a 4-cycle gives 2. Returns 0 for disconnected or single-vertex
    /// graphs.
    /// </summary>
    public int ComputeEdgeConnectivity(Graph graph)
    {
        if (graph.VertexCount <= 1)
            return 0;

        if (!IsConnected(graph))
            return 0;

        // Edges are identified by their position in Edges, and IsDisconnectedWithoutEdges skips
        // them by the same positions.
        var edgeIndices = graph.Edges.Select((e, i) => i).ToList();
        int m = graph.EdgeCount;

        // Tries every edge subset of size k. This is only practical for small edge counts.
        for (int k = 1; k <= m; k++)
        {
            foreach (var subset in Combinations(edgeIndices, k))
            {
                if (IsDisconnectedWithoutEdges(graph, new HashSet<int>(subset)))
                    return k;
            }
        }

        return m;
    }

    /// <summary>
    /// Breadth-first search over the graph's adjacency list from the first surviving vertex, never
    /// entering removed vertices. The graph counts as disconnected when some surviving vertex was
    /// not reached.
    /// </summary>
    private bool IsDisconnectedWithout(Graph graph, HashSet<int> removedVertices)
    {
        var remaining = graph.Vertices.Where(v => !removedVertices.Contains(v.Id)).Select(v => v.Id).ToList();
        // Removing all vertices counts as disconnected, and a single remaining vertex counts as
        // connected.
        if (remaining.Count <= 1)
            return remaining.Count == 0;

        var adjacencyList = graph.GetAdjacencyList();
        var visited = new HashSet<int>();
        var queue = new Queue<int>();

        queue.Enqueue(remaining[0]);
        visited.Add(remaining[0]);

        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            foreach (int neighbor in adjacencyList[current])
            {
                if (!removedVertices.Contains(neighbor) && !visited.Contains(neighbor))
                {
                    visited.Add(neighbor);
                    queue.Enqueue(neighbor);
                }
            }
        }

        return visited.Count < remaining.Count;
    }

    /// <summary>
    /// Rebuilds adjacency from Edges without the removed positions, then searches from the first
    /// vertex. For a directed graph only edge directions are followed, so this tests reachability
    /// from that vertex.
    /// </summary>
    private bool IsDisconnectedWithoutEdges(Graph graph, HashSet<int> removedEdgeIndices)
    {
        if (graph.VertexCount <= 1)
            return false;

        var adjacency = new Dictionary<int, List<int>>();
        foreach (var vertex in graph.Vertices)
            adjacency[vertex.Id] = [];

        var edges = graph.Edges.ToList();
        for (int i = 0; i < edges.Count; i++)
        {
            if (removedEdgeIndices.Contains(i)) continue;

            var edge = edges[i];
            adjacency[edge.Source].Add(edge.Target);
            if (!graph.IsDirected)
                adjacency[edge.Target].Add(edge.Source);
        }

        var visited = new HashSet<int>();
        var queue = new Queue<int>();
        int start = graph.Vertices.First().Id;
        queue.Enqueue(start);
        visited.Add(start);

        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            foreach (int neighbor in adjacency[current])
            {
                if (!visited.Contains(neighbor))
                {
                    visited.Add(neighbor);
                    queue.Enqueue(neighbor);
                }
            }
        }

        return visited.Count < graph.VertexCount;
    }

    private HashSet<int> GetAdjacencySet(Graph graph, int vertex)
    {
        return new HashSet<int>(graph.GetAdjacencyList().TryGetValue(vertex, out var neighbors) ? neighbors : new List<int>());
    }

    /// <summary>
    /// Neighbour sets built directly from Edges, with the reverse direction added for undirected
    /// graphs. Sets merge parallel edges, so lookups answer "is there any edge" in constant time.
    /// </summary>
    private Dictionary<int, HashSet<int>> GetAdjacencySet(Graph graph)
    {
        var adjSet = new Dictionary<int, HashSet<int>>();
        foreach (var vertex in graph.Vertices)
            adjSet[vertex.Id] = new HashSet<int>();

        foreach (var edge in graph.Edges)
        {
            adjSet[edge.Source].Add(edge.Target);
            if (!graph.IsDirected)
                adjSet[edge.Target].Add(edge.Source);
        }

        return adjSet;
    }

    /// <summary>
    /// Lazily yields every k-element subset of elements in lexicographic order of positions, with a
    /// new list for each subset. Example: 4 elements and k = 2 give positions (0,1), (0,2), (0,3),
    /// (1,2), (1,3), (2,3). k = 0 yields one empty list, and k above the element count yields
    /// nothing.
    /// </summary>
    private IEnumerable<List<int>> Combinations(List<int> elements, int k)
    {
        if (k == 0)
        {
            yield return new List<int>();
            yield break;
        }

        if (elements.Count < k)
            yield break;

        int[] indices = Enumerable.Range(0, k).ToArray();
        yield return indices.Select(i => elements[i]).ToList();

        while (true)
        {
            int pos = k - 1;
            // The slot at pos is at its highest value when elements.Count - k + pos is reached.
            // Example: with 5 elements and k = 3, slot 2 maxes at 4 and slot 0 at 2.
            while (pos >= 0 && indices[pos] == pos + elements.Count - k)
                pos--;

            if (pos < 0)
                yield break;

            // Advances the rightmost slot that can still move and resets the slots after it to
            // consecutive positions. Example: from (0,3) with 4 elements, slot 1 is at its
            // maximum, so slot 0 goes to 1 and slot 1 becomes 2, giving (1,2).
            indices[pos]++;
            for (int j = pos + 1; j < k; j++)
                indices[j] = indices[j - 1] + 1;

            yield return indices.Select(idx => elements[idx]).ToList();
        }
    }

    /// <summary>
    /// Prim's algorithm starting from the first vertex, using a SortedSet ordered by weight and
    /// then by endpoint ids. edge.Weight is used whether or not IsWeighted is set. Each tree edge
    /// is returned as (from, to, weight) in the order it joined. For directed graphs only outgoing
    /// edges are followed.
    /// </summary>
    public List<(int, int, double)> MinimumSpanningTree(Graph graph)
    {
        var treeEdges = new List<(int, int, double)>();
        if (graph.VertexCount == 0)
            return treeEdges;

        var adjWeighted = new Dictionary<int, List<(int target, double weight)>>();
        foreach (var vertex in graph.Vertices)
            adjWeighted[vertex.Id] = [];

        foreach (var edge in graph.Edges)
        {
            double weight = edge.Weight;
            adjWeighted[edge.Source].Add((edge.Target, weight));
            if (!graph.IsDirected)
                adjWeighted[edge.Target].Add((edge.Source, weight));
        }

        var inTree = new HashSet<int>();
        // The tuple ordering puts the lightest edge first and breaks weight ties by from id, then
        // to id.
        var candidates = new SortedSet<(double weight, int from, int to)>();
        int start = graph.Vertices.First().Id;

        inTree.Add(start);
        foreach (var (neighbor, weight) in adjWeighted[start])
            candidates.Add((weight, start, neighbor));

        // Stops early when the graph is disconnected, which returns a spanning tree of the start
        // vertex's component only.
        while (inTree.Count < graph.VertexCount && candidates.Count > 0)
        {
            var min = candidates.Min;
            candidates.Remove(min);

            // The SortedSet keeps stale candidates whose endpoint has since joined the tree, and
            // those are dropped here. Tuples that are exact duplicates collapse into one.
            if (inTree.Contains(min.to)) continue;

            // Example: edges a-b 1, b-c 2 and a-c 3 from a add (a,b,1), then (b,c,2). The a-c
            // entry is dropped later because c is already in the tree.
            treeEdges.Add((min.from, min.to, min.weight));
            inTree.Add(min.to);

            foreach (var (neighbor, weight) in adjWeighted[min.to])
            {
                if (!inTree.Contains(neighbor))
                    candidates.Add((weight, min.to, neighbor));
            }
        }

        return treeEdges;
    }

    /// <summary>
    /// Total weight of the tree from MinimumSpanningTree, covering only the start vertex's
    /// component when the graph is disconnected.
    /// </summary>
    public double MinimumSpanningTreeWeight(Graph graph)
    {
        return MinimumSpanningTree(graph).Sum(e => e.Item3);
    }

    /// <summary>
    /// Prüfer code of a tree. It returns an empty list for non-trees and for trees of at most 2
    /// vertices, whose code has length 0. Example: the star with edges 0-3, 1-3 and 2-3 removes
    /// leaves 0 and 1, giving [3, 3].
    /// </summary>
    public List<int> ToPruferSequence(Graph graph)
    {
        if (!IsTree(graph) || graph.VertexCount <= 2)
            return new List<int>();

        var adjSet = new Dictionary<int, HashSet<int>>();
        foreach (var vertex in graph.Vertices)
            adjSet[vertex.Id] = new HashSet<int>();

        foreach (var edge in graph.Edges)
        {
            adjSet[edge.Source].Add(edge.Target);
            if (!graph.IsDirected)
                adjSet[edge.Target].Add(edge.Source);
        }

        // Degrees are neighbour-set sizes, so a leaf has degree 1. A removed leaf's own set is
        // left as is and is not read again once its degree is 0.
        var degrees = adjSet.ToDictionary(kv => kv.Key, kv => kv.Value.Count);
        var sequence = new List<int>();

        for (int i = 0; i < graph.VertexCount - 2; i++)
        {
            // Prüfer order always removes the smallest-id leaf. Removed leaves are set to degree 0
            // so they are never picked again.
            int leaf = degrees.Where(kv => kv.Value == 1).OrderBy(kv => kv.Key).First().Key;
            // A leaf's set holds exactly one remaining neighbour, which is the value recorded.
            int neighbor = adjSet[leaf].First();

            sequence.Add(neighbor);
            adjSet[neighbor].Remove(leaf);
            degrees[leaf] = 0;
            degrees[neighbor]--;
        }

        return sequence;
    }

    /// <summary>
    /// Decodes a Prüfer sequence into the edges of a tree on vertices 0..n−1, each as (smaller,
    /// larger). Each entry must lie in 0..n−1, or the degree array lookup throws. Example: [3, 3]
    /// starts with degrees [1, 1, 1, 3], links 0-3 and then 1-3, and finally joins the last two
    /// leaves 2 and 3.
    /// </summary>
    public List<(int, int)> FromPruferSequence(List<int> sequence)
    {
        // Vertices are assumed to be 0..n-1, where n is the sequence length plus 2. Example: [3,3]
        // gives a star on 4 vertices centred at 3.
        int n = sequence.Count + 2;
        if (n < 2)
            return new List<(int, int)>();

        var edges = new List<(int, int)>();
        var degree = new int[n];

        for (int i = 0; i < n; i++)
            degree[i] = 1;

        // Each vertex's degree is 1 plus the number of times it appears in the sequence.
        foreach (int v in sequence)
            degree[v]++;

        for (int i = 0; i < sequence.Count; i++)
        {
            // The smallest current leaf is chosen, which matches the order used when encoding.
            for (int j = 0; j < n; j++)
            {
                if (degree[j] == 1)
                {
                    edges.Add((Math.Min(j, sequence[i]), Math.Max(j, sequence[i])));
                    degree[j]--;
                    degree[sequence[i]]--;
                    break;
                }
            }
        }

        // After all steps exactly two vertices keep degree 1, and joining them adds the last edge.
        var remaining = Enumerable.Range(0, n).Where(v => degree[v] == 1).ToList();
        if (remaining.Count == 2)
            edges.Add((Math.Min(remaining[0], remaining[1]), Math.Max(remaining[0], remaining[1])));

        return edges;
    }

    /// <summary>
    /// Returns (has Euler trail, has Euler circuit, start, end). An edgeless graph counts as having
    /// both, with no start. Vertices without edges are ignored for connectivity. Example: a
    /// triangle has a circuit, while the path 1-2-3 has a trail from 1 to 3.
    /// </summary>
    public (bool, bool, int?, int?) CheckEulerian(Graph graph)
    {
        if (graph.EdgeCount == 0)
            return (true, true, null, null);

        // Connectivity treats edges as undirected, so a directed graph only needs to be weakly
        // connected before the degree checks.
        if (!IsConnectedIgnoringIsolated(graph))
            return (false, false, null, null);

        var adjList = graph.GetAdjacencyList();
        var vertexIds = graph.Vertices.Select(v => v.Id).ToList();

        if (!graph.IsDirected)
        {
            // Undirected: an Eulerian circuit needs every degree even. A path needs exactly two
            // odd vertices, and the path starts at one of them.
            var oddVertices = vertexIds.Where(v => adjList[v].Count % 2 != 0).ToList();

            if (oddVertices.Count == 0)
                return (true, true, vertexIds.FirstOrDefault(v => adjList[v].Count > 0), null);

            if (oddVertices.Count == 2)
                return (true, false, oddVertices[0], oddVertices[1]);

            return (false, false, null, null);
        }

        var inDegree = new Dictionary<int, int>();
        var outDegree = new Dictionary<int, int>();

        foreach (int v in vertexIds)
        {
            inDegree[v] = 0;
            // Out-degree is the adjacency-list length, and in-degree is counted from Edges below.
            outDegree[v] = adjList[v].Count;
        }

        foreach (var edge in graph.Edges)
            inDegree[edge.Target]++;

        int startCount = 0;
        int endCount = 0;
        int? startVertex = null;
        int? endVertex = null;

        foreach (int v in vertexIds)
        {
            // Directed: the start has one more out-edge than in-edges, and the end has one fewer.
            // Any other imbalance rules out a trail.
            int diff = outDegree[v] - inDegree[v];
            if (diff == 1)
            {
                startCount++;
                startVertex = v;
            }
            else if (diff == -1)
            {
                endCount++;
                endVertex = v;
            }
            else if (diff != 0)
            {
                return (false, false, null, null);
            }
        }

        // When every vertex is balanced there is a circuit, starting at the first vertex that has
        // an out-edge.
        if (startCount == 0 && endCount == 0)
            return (true, true, vertexIds.FirstOrDefault(v => outDegree[v] > 0), null);

        if (startCount == 1 && endCount == 1)
            return (true, false, startVertex, endVertex);

        return (false, false, null, null);
    }

    /// <summary>
    /// Hierholzer's algorithm over a private copy of the adjacency, which it uses up edge by edge.
    /// Example for the triangle a-b-c with start a: it walks a→c→b→a, pops vertices as they run out
    /// of edges, and the reversed output is [a, c, b, a]. An empty list means no Euler trail
    /// exists.
    /// </summary>
    public List<int> FindEulerianPath(Graph graph)
    {
        var (hasPath, _, startVertex, _) = CheckEulerian(graph);
        if (!hasPath)
            return new List<int>();

        // Without edges the start given is a default 0, which need not be a vertex: the path is the
        // first vertex alone.
        if (graph.EdgeCount == 0)
            return graph.Vertices.Take(1).Select(v => v.Id).ToList();

        var adjList = new Dictionary<int, List<int>>();
        foreach (var vertex in graph.Vertices)
            adjList[vertex.Id] = [];

        foreach (var edge in graph.Edges)
        {
            adjList[edge.Source].Add(edge.Target);
            if (!graph.IsDirected)
                adjList[edge.Target].Add(edge.Source);
        }

        // The start from CheckEulerian is used first. The later fallbacks only matter if that
        // value is null.
        int start = startVertex ?? graph.Vertices.FirstOrDefault(v => adjList[v.Id].Count > 0)?.Id ?? 0;

        // Hierholzer's algorithm
        var stack = new Stack<int>();
        var path = new List<int>();
        stack.Push(start);

        while (stack.Count > 0)
        {
            int current = stack.Peek();
            if (adjList[current].Count > 0)
            {
                // Taking the last neighbour lets RemoveAt drop it without shifting the rest of the
                // list.
                int next = adjList[current][adjList[current].Count - 1];
                adjList[current].RemoveAt(adjList[current].Count - 1);
                // In an undirected graph the reverse copy is removed too, so each edge is used
                // once.
                if (!graph.IsDirected)
                    adjList[next].Remove(current);
                stack.Push(next);
            }
            else
            {
                // Hierholzer: a vertex is emitted when it has no unused edges left, which builds
                // the trail in reverse.
                path.Add(stack.Pop());
            }
        }

        path.Reverse();
        return path;
    }

    /// <summary>
    /// Breadth-first search over edges in both directions, starting from the first vertex that has
    /// any edge and counting only the vertices that have one. Example: edges 1→2 and 3→2 plus an
    /// isolated 4 count as connected.
    /// </summary>
    private bool IsConnectedIgnoringIsolated(Graph graph)
    {
        // Edge directions are ignored: a directed graph counts when it is weakly connected.
        var adjList = BuildDirectedAdjacencyList(graph, "all");
        var nonIsolated = graph.Vertices.Where(v => adjList[v.Id].Count > 0).Select(v => v.Id).ToList();

        if (nonIsolated.Count <= 1)
            return true;

        var visited = new HashSet<int>();
        var queue = new Queue<int>();
        queue.Enqueue(nonIsolated[0]);
        visited.Add(nonIsolated[0]);

        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            foreach (int neighbor in adjList[current])
            {
                if (!visited.Contains(neighbor))
                {
                    visited.Add(neighbor);
                    queue.Enqueue(neighbor);
                }
            }
        }

        // visited can contain only vertices with edges, so reaching all of them is enough.
        return visited.Count >= nonIsolated.Count;
    }

    /// <summary>
    /// Returns (Hamiltonian path found or guaranteed, ruled out, path). Up to maxExhaustiveSearch
    /// vertices, backtracking either finds a path or rules one out. Above that, the Ore and Dirac
    /// conditions can only confirm a path (true, false, null), and anything else is (false, false,
    /// null). Example: the path 1-2-3 gives (true, false, [1, 2, 3]).
    /// </summary>
    public (bool, bool, List<int>) CheckHamiltonian(Graph graph, int maxExhaustiveSearch = 12)
    {
        if (graph.VertexCount == 0)
            return (true, false, new List<int>());

        if (graph.VertexCount == 1)
            return (true, false, new List<int> { graph.Vertices.First().Id });

        // A Hamiltonian path needs every vertex joined to the rest, edge directions ignored.
        if (BuildDirectedAdjacencyList(graph, "all").Values.Any(n => n.Count == 0) || !IsConnectedIgnoringIsolated(graph))
            return (false, true, null);

        var adjList = graph.GetAdjacencyList();
        var vertexIds = graph.Vertices.Select(v => v.Id).ToList();

        // Backtracking looks for a Hamiltonian path, not a cycle. The cost is exponential, hence
        // the size cap.
        if (graph.VertexCount <= maxExhaustiveSearch)
        {
            var path = new List<int>();
            var visited = new HashSet<int>();

            // Depth-first extension of path, undoing the last step when a branch fails. Success
            // comes as soon as path holds every vertex.
            bool Backtrack(int current)
            {
                if (path.Count == graph.VertexCount)
                    return true;

                foreach (int next in adjList[current])
                {
                    if (!visited.Contains(next))
                    {
                        visited.Add(next);
                        path.Add(next);

                        if (Backtrack(next))
                            return true;

                        path.RemoveAt(path.Count - 1);
                        visited.Remove(next);
                    }
                }

                return false;
            }

            // Every vertex is tried as the start, because a Hamiltonian path may exist only from
            // certain ends.
            foreach (int start in vertexIds)
            {
                path.Clear();
                visited.Clear();
                path.Add(start);
                visited.Add(start);

                if (Backtrack(start))
                    return (true, false, path);
            }

            // Exhaustive search failed from every start, so the second item reports that a path is
            // ruled out.
            return (false, true, null);
        }

        // Degrees here are adjacency-list lengths, while adjacency tests use the edge sets from
        // GetAdjacencySet.
        int n = graph.VertexCount;
        var degrees = adjList.ToDictionary(kv => kv.Key, kv => kv.Value.Count);
        var adjSet = GetAdjacencySet(graph);

        // Ore's condition
        bool oreSatisfied = true;
        foreach (int u in vertexIds)
        {
            foreach (int v in vertexIds)
            {
                // Ore: every non-adjacent pair has degree sum of at least n. This is sufficient,
                // not necessary, so failing it yields "unknown" (false, false).
                if (u < v && !adjSet[u].Contains(v) && degrees[u] + degrees[v] < n)
                {
                    oreSatisfied = false;
                    break;
                }
            }

            if (!oreSatisfied)
                break;
        }

        // Example: with n = 5, a non-adjacent pair with degrees 2 and 2 sums to 4 < 5, which
        // breaks Ore's condition.
        if (oreSatisfied)
            return (true, false, null);

        // Dirac's condition
        if (degrees.Values.Min() >= n / 2.0)
            return (true, false, null);

        return (false, false, null);
    }

    /// <summary>
    /// Kuhn's augmenting-path matching between the two sides found by IsBipartite. Each pair is
    /// returned as (A-side vertex, B-side vertex). A non-bipartite graph returns an empty list. The
    /// cost is O(V·E).
    /// </summary>
    public List<(int, int)> MaximumBipartiteMatching(Graph graph)
    {
        var (isBipartite, setA, setB) = IsBipartite(graph);
        if (!isBipartite || setA == null || setB == null)
            return new List<(int, int)>();

        var adjList = graph.GetAdjacencyList();
        var match = new Dictionary<int, int>();

        bool TryAugment(int u, HashSet<int> visited)
        {
            foreach (int v in adjList[u])
            {
                if (setB.Contains(v) && !visited.Contains(v))
                {
                    visited.Add(v);
                    // Kuhn's augmenting path: take v if it is free, or if its current partner can
                    // be moved to another B vertex. The visited set keeps each attempt from
                    // looping.
                    if (match[v] == -1 || TryAugment(match[v], visited))
                    {
                        match[v] = u;
                        return true;
                    }
                }
            }

            return false;
        }

        // Every B vertex starts unmatched, with −1 as the marker. Vertex ids are assumed
        // non-negative, so −1 cannot be a real partner.
        foreach (int vertexB in setB)
            match[vertexB] = -1;

        // Each A vertex gets one augmenting attempt with a fresh visited set. Example: A = {1, 2},
        // B = {3} with edges 1-3 and 2-3 match 1 with 3 first, and 2 then fails because 1 has no
        // other B vertex.
        foreach (int vertexA in setA)
            TryAugment(vertexA, new HashSet<int>());

        // Unmatched B vertices are filtered out, and each pair is flipped back to (A, B).
        return match.Where(kv => kv.Value != -1).Select(kv => (kv.Value, kv.Key)).ToList();
    }

    /// <summary>
    /// A list of pairs is a matching when no vertex appears in two pairs. Example: [(1,2), (3,4)]
    /// passes, while [(1,2), (2,3)] fails at vertex 2.
    /// </summary>
    public bool IsMatching(Graph graph, List<(int, int)> edges)
    {
        var used = new HashSet<int>();
        foreach (var (u, v) in edges)
        {
            if (used.Contains(u) || used.Contains(v))
                return false;

            used.Add(u);
            used.Add(v);
        }

        return true;
    }

    /// <summary>
    /// A matching is maximal when every edge has at least one matched endpoint, so no edge could be
    /// added. Example: on the path 1-2-3-4, [(2,3)] is maximal, while [(1,2)] is not because edge
    /// 3-4 is free.
    /// </summary>
    public bool IsMaximalMatching(Graph graph, List<(int, int)> matching)
    {
        if (!IsMatching(graph, matching))
            return false;

        var matched = new HashSet<int>();
        foreach (var (u, v) in matching)
        {
            matched.Add(u);
            matched.Add(v);
        }

        // Any edge with both endpoints unmatched could be added to the matching, so the matching
        // is not maximal.
        foreach (var edge in graph.Edges)
        {
            if (!matched.Contains(edge.Source) && !matched.Contains(edge.Target))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Greedy colouring that visits vertices from highest to lowest degree and gives each the
    /// smallest colour not used by an already-coloured neighbour. Colours are numbered from 0, and
    /// the count is the highest colour plus one. Example: a star with 3 leaves gives the centre
    /// colour 0 and each leaf colour 1, so 2 colours.
    /// </summary>
    public (Dictionary<int, int>, int) GreedyVertexColoring(Graph graph)
    {
        var coloring = new Dictionary<int, int>();
        if (graph.VertexCount == 0)
            return (coloring, 0);

        // Colouring ignores direction: both ends of an arc need different colours.
        var adjacencyList = BuildDirectedAdjacencyList(graph, "all");
        // OrderByDescending is a stable sort, so vertices with equal degree keep their dictionary
        // order.
        var order = adjacencyList.ToDictionary(kv => kv.Key, kv => kv.Value.Count)
            .OrderByDescending(kv => kv.Value)
            .Select(kv => kv.Key)
            .ToList();

        int colorCount = 0;
        foreach (int vertex in order)
        {
            var usedColors = new HashSet<int>();
            foreach (int neighbor in adjacencyList[vertex])
            {
                if (coloring.TryGetValue(neighbor, out int neighborColor))
                    usedColors.Add(neighborColor);
            }

            // The smallest free colour is at most the number of neighbours, so no vertex ever
            // needs more than its degree plus one colours.
            int color = 0;
            while (usedColors.Contains(color))
                color++;

            coloring[vertex] = color;
            colorCount = Math.Max(colorCount, color + 1);
        }

        return (coloring, colorCount);
    }

    /// <summary>
    /// Returns (lower, upper, explanation) for the chromatic number. The lower bound is the larger
    /// of the clique number and the density bound, and the upper bound is the smaller of the greedy
    /// colour count and maximum degree + 1. Edgeless and bipartite graphs get exact answers.
    /// Example: a triangle gives lower 3 from its clique and upper 3 from greedy colouring.
    /// </summary>
    public (int, int, string) ChromaticNumberBounds(Graph graph)
    {
        if (graph.VertexCount == 0)
            return (0, 0, "Empty graph has chromatic number 0");

        var adjacencyList = BuildDirectedAdjacencyList(graph, "all");
        int cliqueNumber = FindCliqueNumber(graph);
        int n = graph.VertexCount;
        int m = graph.EdgeCount;

        // Lower bound n²/(n²−2m) on the chromatic number. Example: n=4, m=6 (K4) gives 16/4 = 4.
        // The n² term overflows int for very large n.
        int densityBound = m > 0 && n * n > 2 * m
            ? (int)Math.Ceiling((double)(n * n) / (n * n - 2 * m))
            : n;
        // Every bound is computed before the early returns, so the clique search and greedy
        // colouring also run for edgeless and bipartite graphs.
        int greedyColors = GreedyVertexColoring(graph).Item2;
        // Maximum degree + 1 is an upper bound because greedy colouring in any order never needs
        // more. VertexCount > 0 here keeps Max from seeing an empty sequence.
        int maxDegreeBound = adjacencyList.Values.Max(v => v.Count) + 1;

        if (m == 0)
            return (1, 1, "Graph has no edges, χ(G) = 1");

        if (IsBipartite(graph).Item1 && m > 0)
            return (2, 2, "Bipartite graph with edges has χ(G) = 2");

        // The bounds are reported as computed, without checking that lower ≤ upper.
        int lowerBound = Math.Max(cliqueNumber, densityBound);
        int upperBound = Math.Min(greedyColors, maxDegreeBound);
        string explanation = $"ω(G) = {cliqueNumber}, greedy uses {greedyColors} colors, Δ + 1 = {maxDegreeBound}";

        return (lowerBound, upperBound, explanation);
    }

    /// <summary>
    /// Tries clique sizes 2, 3, … in order and keeps the last size at which some vertex subset is a
    /// clique. Example: a triangle with one pendant vertex gives 3. Subsets are enumerated by
    /// Combinations, so the cost grows combinatorially with n.
    /// </summary>
    private int FindCliqueNumber(Graph graph)
    {
        if (graph.VertexCount == 0)
            return 0;

        var adjSet = GetAdjacencySet(graph);
        var vertexIds = graph.Vertices.Select(v => v.Id).OrderBy(x => x).ToList();
        int cliqueNumber = 1;

        // Clique search is capped at size 20, so the clique number reported is at most 20.
        for (int size = 2; size <= Math.Min(graph.VertexCount, 20); size++)
        {
            bool found = false;
            foreach (var subset in Combinations(vertexIds, size))
            {
                if (IsClique(subset, adjSet))
                {
                    cliqueNumber = size;
                    found = true;
                    break;
                }
            }

            // Stopping at the first size with no clique is enough, because any clique of size s
            // contains cliques of every smaller size.
            if (!found)
                break;
        }

        return cliqueNumber;
    }

    /// <summary>
    /// Checks every pair of listed vertices for an edge, using the neighbour sets from
    /// GetAdjacencySet. Lists of 0 or 1 vertices pass.
    /// </summary>
    private bool IsClique(List<int> vertices, Dictionary<int, HashSet<int>> adjSet)
    {
        for (int i = 0; i < vertices.Count; i++)
        {
            for (int j = i + 1; j < vertices.Count; j++)
            {
                if (!adjSet[vertices[i]].Contains(vertices[j]))
                    return false;
            }
        }

        return true;
    }

    // ==================== Traversal ====================

    public ReachableFromResult ReachableFrom(Graph graph, int sourceVertex, string direction = "out", int? maxDepth = null)
    {
        // Breadth-first search from the source in the given direction ("out", "in", or anything
        // else for both). It records dequeue order, a depth for every reached vertex including the
        // source at 0, and the reached vertices other than the source. Example: 1→2→3 from 1 with
        // maxDepth 1 gives Vertices [2], Depths {1:0, 2:1} and order [1, 2]. An unknown source
        // returns the result without any search.
        var result = new ReachableFromResult
        {
            SourceVertex = sourceVertex,
            Direction = direction,
            MaxDepth = maxDepth
        };

        if (!graph.Vertices.Any(v => v.Id == sourceVertex))
            return result;

        var adjacency = BuildDirectedAdjacencyList(graph, direction);
        var visited = new HashSet<int> { sourceVertex };
        var queue = new Queue<(int vertex, int depth)>();

        queue.Enqueue((sourceVertex, 0));
        // The source's depth is recorded before the loop, so Depths covers every vertex in
        // visited, which the sort at the end relies on.
        result.Depths[sourceVertex] = 0;

        while (queue.Count > 0)
        {
            var (current, depth) = queue.Dequeue();
            result.TraversalOrder.Add(current);

            // A vertex at maxDepth is still recorded in the traversal order but not expanded, so
            // maxDepth 0 returns the source alone.
            if (maxDepth.HasValue && depth >= maxDepth.Value)
                continue;

            if (!adjacency.TryGetValue(current, out var neighbors))
                continue;

            foreach (int neighbor in neighbors)
            {
                if (!visited.Contains(neighbor))
                {
                    visited.Add(neighbor);
                    int nextDepth = depth + 1;
                    result.Depths[neighbor] = nextDepth;
                    queue.Enqueue((neighbor, nextDepth));
                }
            }
        }

        // Sorted by BFS depth, nearest first.
        result.Vertices = visited.Where(v => v != sourceVertex).OrderBy(v => result.Depths[v]).ToList();
        return result;
    }

    /// <summary>
    /// Breadth-first search from the target, by default along reversed edges, collecting which
    /// vertices reach it and one shortest path from each. Example: edges 1→2→3 with target 3 give
    /// Paths {2: [2, 3], 1: [1, 2, 3]}. Vertices is not sorted by depth here.
    /// </summary>
    public ReachableToResult ReachableTo(Graph graph, int targetVertex, string direction = "in", int? maxDepth = null)
    {
        var result = new ReachableToResult
        {
            TargetVertex = targetVertex,
            Direction = direction,
            MaxDepth = maxDepth
        };

        if (!graph.Vertices.Any(v => v.Id == targetVertex))
            return result;

        // To find who reaches the target, the search walks edges backward from it: with "in" the
        // adjacency list already holds each vertex's predecessors.
        var adjacency = BuildDirectedAdjacencyList(graph, direction);
        var visited = new HashSet<int> { targetVertex };
        var queue = new Queue<(int vertex, int depth, List<int> path)>();

        queue.Enqueue((targetVertex, 0, new List<int> { targetVertex }));

        while (queue.Count > 0)
        {
            var (current, depth, path) = queue.Dequeue();

            if (maxDepth.HasValue && depth >= maxDepth.Value)
                continue;

            if (!adjacency.TryGetValue(current, out var neighbors))
                continue;

            foreach (int neighbor in neighbors)
            {
                if (!visited.Contains(neighbor))
                {
                    visited.Add(neighbor);
                    // Each vertex keeps a copy of the BFS path to it. Reversed, this reads from
                    // that vertex to the target.
                    var newPath = new List<int>(path) { neighbor };
                    var forwardPath = new List<int>(newPath);
                    forwardPath.Reverse();
                    result.Paths[neighbor] = forwardPath;
                    queue.Enqueue((neighbor, depth + 1, newPath));
                }
            }
        }

        // The target is excluded from Vertices and gets no entry in Paths.
        result.Vertices = visited.Where(v => v != targetVertex).ToList();
        return result;
    }

    /// <summary>
    /// Breadth-first search like ReachableFrom, except that only edges passing edgeFilter are
    /// followed. It returns the reached vertices and the ids of the edges examined along the way.
    /// An empty or whitespace filter allows every edge. Example: the filter "weight &gt; 2" follows
    /// only edges heavier than 2.
    /// </summary>
    public TraverseFilteredResult TraverseFiltered(Graph graph, int sourceVertex, string direction = "out", string edgeFilter = "", int? maxDepth = null)
    {
        var result = new TraverseFilteredResult
        {
            SourceVertex = sourceVertex,
            Direction = direction,
            EdgeFilter = edgeFilter,
            MaxDepth = maxDepth
        };

        if (!graph.Vertices.Any(v => v.Id == sourceVertex))
            return result;

        var adjacency = BuildFilteredAdjacencyList(graph, direction, edgeFilter);
        var visited = new HashSet<int> { sourceVertex };
        var edgesTraversed = new HashSet<int>();
        var queue = new Queue<(int vertex, int depth)>();

        queue.Enqueue((sourceVertex, 0));

        while (queue.Count > 0)
        {
            var (current, depth) = queue.Dequeue();

            // Vertices at maxDepth are not expanded, so their outgoing edges are not added to
            // EdgesTraversed either.
            if (maxDepth.HasValue && depth >= maxDepth.Value)
                continue;

            if (!adjacency.TryGetValue(current, out var neighbors))
                continue;

            foreach (var (neighbor, edgeId) in neighbors)
            {
                // Edges are recorded as soon as they are examined, including edges to vertices
                // already visited.
                edgesTraversed.Add(edgeId);
                if (!visited.Contains(neighbor))
                {
                    visited.Add(neighbor);
                    queue.Enqueue((neighbor, depth + 1));
                }
            }
        }

        result.Vertices = visited.Where(v => v != sourceVertex).ToList();
        result.EdgesTraversed = edgesTraversed.ToList();
        return result;
    }

    /// <summary>
    /// Builds neighbour lists from Edges for a direction: "out" follows source→target, "in" follows
    /// target→source, and any other string follows both. The match ignores case. For an undirected
    /// graph all three options give the same lists.
    /// </summary>
    private Dictionary<int, List<int>> BuildDirectedAdjacencyList(Graph graph, string direction)
    {
        var adjacency = new Dictionary<int, List<int>>();
        foreach (var vertex in graph.Vertices)
            adjacency[vertex.Id] = [];

        foreach (var edge in graph.Edges)
        {
            // direction is lowercased once per edge. It is the same value each time, so every edge
            // takes the same branch.
            switch (direction.ToLower())
            {
                case "out":
                    adjacency[edge.Source].Add(edge.Target);
                    if (!graph.IsDirected)
                        adjacency[edge.Target].Add(edge.Source);
                    break;
                case "in":
                    adjacency[edge.Target].Add(edge.Source);
                    if (!graph.IsDirected)
                        adjacency[edge.Source].Add(edge.Target);
                    break;
                default:
                    adjacency[edge.Source].Add(edge.Target);
                    adjacency[edge.Target].Add(edge.Source);
                    break;
            }
        }

        return adjacency;
    }

    /// <summary>
    /// Same directions as BuildDirectedAdjacencyList, but each neighbour carries the id of the edge
    /// that leads to it, and edges rejected by the filter are never added.
    /// </summary>
    private Dictionary<int, List<(int, int)>> BuildFilteredAdjacencyList(Graph graph, string direction, string edgeFilter)
    {
        var adjacency = new Dictionary<int, List<(int, int)>>();
        foreach (var vertex in graph.Vertices)
            adjacency[vertex.Id] = [];

        foreach (var edge in graph.Edges)
        {
            // A blank filter skips evaluation entirely, so every edge is kept.
            if (!string.IsNullOrWhiteSpace(edgeFilter) && !EvaluateEdgeFilter(edge, edgeFilter))
                continue;

            switch (direction.ToLower())
            {
                case "out":
                    adjacency[edge.Source].Add((edge.Target, edge.Id));
                    if (!graph.IsDirected)
                        adjacency[edge.Target].Add((edge.Source, edge.Id));
                    break;
                case "in":
                    adjacency[edge.Target].Add((edge.Source, edge.Id));
                    if (!graph.IsDirected)
                        adjacency[edge.Source].Add((edge.Target, edge.Id));
                    break;
                default:
                    adjacency[edge.Source].Add((edge.Target, edge.Id));
                    adjacency[edge.Target].Add((edge.Source, edge.Id));
                    break;
            }
        }

        return adjacency;
    }

    /// <summary>
    /// Splits the filter on " AND ", then on " OR ", ignoring case, and evaluates each piece
    /// recursively down to single conditions. Example: "weight &gt; 2 AND type == road" must pass
    /// both parts. The split needs spaces around the keyword, so a word such as "BRAND" is not
    /// split.
    /// </summary>
    private bool EvaluateEdgeFilter(Edge edge, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return true;

        // AND is split first, so it binds more loosely than OR. "a OR b AND c" is evaluated as "(a
        // OR b) AND c". There are no parentheses.
        if (filter.Contains(" AND ", StringComparison.OrdinalIgnoreCase))
        {
            return Regex.Split(filter, " AND ", RegexOptions.IgnoreCase)
                .Where(part => part.Length > 0)
                .All(part => EvaluateEdgeFilter(edge, part.Trim()));
        }

        if (filter.Contains(" OR ", StringComparison.OrdinalIgnoreCase))
        {
            return Regex.Split(filter, " OR ", RegexOptions.IgnoreCase)
                .Where(part => part.Length > 0)
                .Any(part => EvaluateEdgeFilter(edge, part.Trim()));
        }

        return EvaluateSingleCondition(edge, filter);
    }

    /// <summary>
    /// Finds the first operator in the fixed list that occurs after at least one character, splits
    /// there into attribute and value, strips surrounding quotes from the value and compares.
    /// Example: "weight &gt;= 2.5" gives attribute "weight", value "2.5" and a numeric comparison.
    /// When no operator matches, the result is false.
    /// </summary>
    private bool EvaluateSingleCondition(Edge edge, string condition)
    {
        condition = condition.Trim();
        // Two-character operators come before '>' and '<'. Otherwise ">=" would match as ">" with
        // a value starting with "=".
        var operators = new[] { "!=", "==", ">=", "<=", ">", "<", " CONTAINS ", " STARTSWITH " };

        foreach (string op in operators)
        {
            int index = condition.IndexOf(op, StringComparison.OrdinalIgnoreCase);
            // An index of 0 means there is no attribute name before the operator, so it does not
            // count as a match.
            if (index <= 0)
                continue;

            string attribute = condition.Substring(0, index).Trim();
            string value = condition.Substring(index + op.Length).Trim().Trim('\'', '"');

            // The attribute name "weight", in any case, reads edge.Weight. Any other name is
            // looked up in edge.Attributes.
            object attrValue = attribute.ToLower() == "weight"
                ? edge.Weight
                : edge.Attributes.TryGetValue(attribute, out var attr) ? attr : null;

            // A missing attribute fails every operator, including "!=".
            if (attrValue == null)
                return false;

            // The operator is trimmed and uppercased, so " CONTAINS " matches the "CONTAINS" case.
            // Text operators compare ToString() values without regard to case.
            return op.Trim().ToUpper() switch
            {
                "==" => attrValue.ToString()?.Equals(value, StringComparison.OrdinalIgnoreCase) ?? false,
                "!=" => attrValue.ToString()?.Equals(value, StringComparison.OrdinalIgnoreCase) != true,
                "CONTAINS" => attrValue.ToString()?.Contains(value, StringComparison.OrdinalIgnoreCase) ?? false,
                "STARTSWITH" => attrValue.ToString()?.StartsWith(value, StringComparison.OrdinalIgnoreCase) ?? false,
                ">" => CompareNumeric(attrValue, value) > 0,
                "<" => CompareNumeric(attrValue, value) < 0,
                ">=" => CompareNumeric(attrValue, value) >= 0,
                "<=" => CompareNumeric(attrValue, value) <= 0,
                _ => false
            };
        }

        return false;
    }

    /// <summary>
    /// Compares as numbers when both sides parse as doubles, using the current culture's number
    /// format. Example: "10" versus "9" compares as 10 &gt; 9, while string order would put "10"
    /// first.
    /// </summary>
    private int CompareNumeric(object attrValue, string valueStr)
    {
        if (double.TryParse(attrValue.ToString(), out double left) && double.TryParse(valueStr, out double right))
            return left.CompareTo(right);

        // Non-numeric values fall back to case-insensitive string order.
        return string.Compare(attrValue.ToString(), valueStr, StringComparison.OrdinalIgnoreCase);
    }
}
