/*
 * Holds graphs in a dictionary in memory, keyed by an id from a counter that starts at 1 and only
 * goes up, and builds graphs of fixed shapes into it. Every builder first calls CreateGraph, so
 * the new graph has an id and is stored before any vertex or edge is added. The builder then fills
 * Vertices with ids 0 to count - 1 and Edges with ids counted from 0, and returns the stored
 * graph. CreateFamousGraph maps a name to one builder with preset sizes. The random builders use a
 * Random seeded by the caller when a seed is given, so the same seed and arguments repeat the same
 * graph.
 */
using IgraphMcp.Models;

namespace IgraphMcp.Services;

public class GraphStore
{
    /// <summary>
    /// Only CreateGraph and AddGraph write to this dictionary, and both store a graph under the id
    /// they have just given it.
    /// </summary>
    private readonly Dictionary<int, Graph> _graphs = new();
    /// <summary>
    /// This is the next id to hand out. It never goes down, so the ids of deleted graphs are not
    /// reused, and Clear leaves it unchanged, so ids keep counting after a clear.
    /// </summary>
    private int _nextGraphId = 1;

    /// <summary>
    /// Names are not checked, so two graphs may share a name. The id is taken and the counter moved
    /// on before the graph is stored.
    /// </summary>
    public Graph CreateGraph(string name, bool directed = false, bool weighted = false)
    {
        var graph = new Graph
        {
            Id = _nextGraphId++,
            Name = name,
            IsDirected = directed,
            IsWeighted = weighted
        };
        _graphs[graph.Id] = graph;
        return graph;
    }

    /// <summary>
    /// Returns null for an unknown id instead of throwing.
    /// </summary>
    public Graph? GetGraph(int id) => _graphs.GetValueOrDefault(id);

    /// <summary>
    /// Compares names ignoring case and returns the first match found while going through the
    /// dictionary. Returns null when nothing matches.
    /// </summary>
    public Graph? GetGraphByName(string name) =>
        _graphs.Values.FirstOrDefault(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns a new list, so a caller can add to it or remove from it without changing the store.
    /// </summary>
    public List<Graph> GetAllGraphs() => _graphs.Values.ToList();

    /// <summary>
    /// Returns false when no graph has that id.
    /// </summary>
    public bool DeleteGraph(int id) => _graphs.Remove(id);

    public void Clear() => _graphs.Clear();

    /// <summary>
    /// Any id already on the incoming graph is replaced by the next counter value. Every stored key
    /// came from the counter, so an added graph never replaces an existing entry.
    /// </summary>
    public void AddGraph(Graph graph)
    {
        graph.Id = _nextGraphId++;
        _graphs[graph.Id] = graph;
    }

    // Famous graph types
    public Graph CreateFamousGraph(string graphType)
    {
        // Lower-casing the name makes the match ignore case. Each known name builds a graph of a
        // fixed size: "k5" and "complete" both give the complete graph on 5 vertices with 10
        // edges. Any other name throws ArgumentException before anything is stored.
        return graphType.ToLowerInvariant() switch
        {
            "petersen" => CreatePetersenGraph(),
            "karate" or "zachary" => CreateZacharyKarateGraph(),
            "complete" or "k5" => CreateCompleteGraph(5),
            "cycle" => CreateCycleGraph(10),
            "star" => CreateStarGraph(6),
            "path" => CreatePathGraph(5),
            "grid" => CreateGridGraph(3, 3),
            "bipartite" => CreateCompleteBipartiteGraph(3, 3),
            "wheel" => CreateWheelGraph(7),
            _ => throw new ArgumentException($"Unknown graph type: {graphType}")
        };
    }

    private Graph CreatePetersenGraph()
    {
        // Petersen graph: 10 vertices, 15 edges
        var graph = CreateGraph("Petersen", false, false);

        // Outer pentagon: 0-1-2-3-4-0
        // Inner pentagram: 5-7-9-6-8-5
        // Spokes: 0-5, 1-6, 2-7, 3-8, 4-9

        for (int i = 0; i < 10; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"v{i}" });
        }

        var outerEdges = new[] { (0, 1), (1, 2), (2, 3), (3, 4), (4, 0) };
        // Each inner pair steps by two within ids 5 to 9 and wraps around, for example 9 to 6.
        var innerEdges = new[] { (5, 7), (7, 9), (9, 6), (6, 8), (8, 5) };
        // Spoke i joins outer vertex i to inner vertex i + 5.
        var spokeEdges = new[] { (0, 5), (1, 6), (2, 7), (3, 8), (4, 9) };

        int edgeId = 0;
        // Concat keeps the order outer, inner, spokes, so edge ids 0 to 4 are the pentagon, 5 to 9
        // the pentagram and 10 to 14 the spokes.
        foreach (var (s, t) in outerEdges.Concat(innerEdges).Concat(spokeEdges))
        {
            graph.Edges.Add(new Edge { Id = edgeId++, Source = s, Target = t });
        }

        return graph;
    }

    private Graph CreateZacharyKarateGraph()
    {
        // Zachary's Karate Club: 34 vertices, 78 edges
        var graph = CreateGraph("Zachary Karate Club", false, false);

        // Vertex ids are the member numbers 0 to 33, which the edge table below uses directly.
        for (int i = 0; i < 34; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"Member{i}" });
        }

        // Each pair lists the lower member first and appears once. The graph is undirected, so the
        // order inside a pair carries no direction.
        var edges = new[]
        {
            (0, 1), (0, 2), (0, 3), (0, 4), (0, 5), (0, 6), (0, 7), (0, 8), (0, 10), (0, 11), (0, 12), (0, 13), (0, 17), (0, 19), (0, 21), (0, 31),
            (1, 2), (1, 3), (1, 7), (1, 13), (1, 17), (1, 19), (1, 21), (1, 30),
            (2, 3), (2, 7), (2, 8), (2, 9), (2, 13), (2, 27), (2, 28), (2, 32),
            (3, 7), (3, 12), (3, 13),
            (4, 6), (4, 10),
            (5, 6), (5, 10), (5, 16),
            (6, 16),
            (8, 30), (8, 32), (8, 33),
            (9, 33),
            (13, 33),
            (14, 32), (14, 33),
            (15, 32), (15, 33),
            (18, 32), (18, 33),
            (19, 33),
            (20, 32), (20, 33),
            (22, 32), (22, 33),
            (23, 25), (23, 27), (23, 29), (23, 32), (23, 33),
            (24, 25), (24, 27), (24, 31),
            (25, 31),
            (26, 29), (26, 33),
            (27, 33),
            (28, 31), (28, 33),
            (29, 32), (29, 33),
            (30, 32), (30, 33),
            (31, 32), (31, 33),
            (32, 33)
        };

        int edgeId = 0;
        foreach (var (s, t) in edges)
        {
            graph.Edges.Add(new Edge { Id = edgeId++, Source = s, Target = t });
        }

        return graph;
    }

    public Graph CreateCompleteGraph(int n)
    {
        var graph = CreateGraph($"Complete K{n}", false, false);

        for (int i = 0; i < n; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"v{i}" });
        }

        int edgeId = 0;
        // Because j always starts above i, each unordered pair is added once, with the lower id as
        // Source. For n = 5 that gives 5 * 4 / 2 = 10 edges; n of 0 or 1 gives none.
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                graph.Edges.Add(new Edge { Id = edgeId++, Source = i, Target = j });
            }
        }

        return graph;
    }

    public Graph CreateCycleGraph(int n)
    {
        var graph = CreateGraph($"Cycle C{n}", false, false);

        for (int i = 0; i < n; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"v{i}" });
        }

        for (int i = 0; i < n; i++)
        {
            // The modulo closes the ring: with n = 10, edge 9 runs from 9 back to 0. Each edge id
            // equals its source vertex.
            graph.Edges.Add(new Edge { Id = i, Source = i, Target = (i + 1) % n });
        }

        return graph;
    }

    public Graph CreateStarGraph(int n)
    {
        var graph = CreateGraph($"Star S{n}", false, false);

        for (int i = 0; i < n; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = i == 0 ? "center" : $"leaf{i}" });
        }

        for (int i = 1; i < n; i++)
        {
            // The edge id is i - 1 so that ids start at 0. For n = 6 there is one center and 5
            // leaves, joined by edges 0 to 4.
            graph.Edges.Add(new Edge { Id = i - 1, Source = 0, Target = i });
        }

        return graph;
    }

    public Graph CreatePathGraph(int n)
    {
        var graph = CreateGraph($"Path P{n}", false, false);

        for (int i = 0; i < n; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"v{i}" });
        }

        // Stopping at n - 1 keeps Target inside the vertex range. For n = 5 this gives 4 edges; n
        // below 2 gives none.
        for (int i = 0; i < n - 1; i++)
        {
            graph.Edges.Add(new Edge { Id = i, Source = i, Target = i + 1 });
        }

        return graph;
    }

    public Graph CreateGridGraph(int rows, int cols)
    {
        var graph = CreateGraph($"Grid {rows}x{cols}", false, false);

        for (int i = 0; i < rows * cols; i++)
        {
            // Vertices are numbered row by row, so id i sits at row i / cols and column i % cols.
            // In a 3x3 grid, id 4 is (1,1).
            graph.Vertices.Add(new Vertex { Id = i, Label = $"({i / cols},{i % cols})" });
        }

        int edgeId = 0;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                // Each vertex adds only its right and lower edges, so every edge is made once. In
                // the 3x3 grid, vertex 4 adds 4-5 and 4-7, and the grid gets 3*2 + 3*2 = 12 edges.
                int v = r * cols + c;
                if (c < cols - 1) // right neighbor
                {
                    graph.Edges.Add(new Edge { Id = edgeId++, Source = v, Target = v + 1 });
                }
                if (r < rows - 1) // bottom neighbor
                {
                    graph.Edges.Add(new Edge { Id = edgeId++, Source = v, Target = v + cols });
                }
            }
        }

        return graph;
    }

    public Graph CreateCompleteBipartiteGraph(int m, int n)
    {
        var graph = CreateGraph($"Bipartite K{m},{n}", false, false);

        // First part: vertices 0 to m-1
        for (int i = 0; i < m; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"a{i}" });
        }
        // Second part: vertices m to m+n-1
        for (int i = 0; i < n; i++)
        {
            // Offsetting the second part by m puts both parts in one id range. For K3,3 the b
            // vertices get ids 3 to 5.
            graph.Vertices.Add(new Vertex { Id = m + i, Label = $"b{i}" });
        }

        int edgeId = 0;
        for (int i = 0; i < m; i++)
        {
            for (int j = 0; j < n; j++)
            {
                // Every a vertex joins every b vertex, giving m * n edges (9 for K3,3) and no edge
                // inside a part.
                graph.Edges.Add(new Edge { Id = edgeId++, Source = i, Target = m + j });
            }
        }

        return graph;
    }

    public Graph CreateWheelGraph(int n)
    {
        var graph = CreateGraph($"Wheel W{n}", false, false);

        // Center vertex 0
        graph.Vertices.Add(new Vertex { Id = 0, Label = "center" });
        // Rim vertices 1 to n-1
        for (int i = 1; i < n; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"rim{i}" });
        }

        int edgeId = 0;
        // Spokes from center to each rim vertex
        for (int i = 1; i < n; i++)
        {
            graph.Edges.Add(new Edge { Id = edgeId++, Source = 0, Target = i });
        }
        // Rim cycle
        for (int i = 1; i < n; i++)
        {
            // For rim vertex i, the next rim vertex is (i % (n - 1)) + 1, which wraps the last one
            // back to 1. With n = 7, rim vertex 6 links to (6 % 6) + 1 = 1, so W7 has 6 spokes and
            // 6 rim edges.
            graph.Edges.Add(new Edge { Id = edgeId++, Source = i, Target = (i % (n - 1)) + 1 });
        }

        return graph;
    }

    public Graph CreateErdosRenyiGraph(int n, double p, int? seed = null)
    {
        // With a seed the draws repeat from call to call; without one, each call differs.
        var random = seed.HasValue ? new Random(seed.Value) : new Random();
        // The name shows p rounded to two decimals.
        var graph = CreateGraph($"Erdos-Renyi G({n},{p:F2})", false, false);

        for (int i = 0; i < n; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"v{i}" });
        }

        int edgeId = 0;
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                // Each unordered pair gets one draw. NextDouble lies in [0, 1), so p = 0 adds no
                // edges and p = 1 adds all n(n-1)/2.
                if (random.NextDouble() < p)
                {
                    graph.Edges.Add(new Edge { Id = edgeId++, Source = i, Target = j });
                }
            }
        }

        return graph;
    }

    public Graph CreateBarabasiAlbertGraph(int n, int m, int? seed = null)
    {
        var random = seed.HasValue ? new Random(seed.Value) : new Random();
        var graph = CreateGraph($"Barabasi-Albert BA({n},{m})", false, false);

        // Start with a complete graph of m+1 nodes
        for (int i = 0; i <= m; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"v{i}" });
        }

        int edgeId = 0;
        // Create complete graph among the first (m+1) nodes
        for (int i = 0; i <= m; i++)
        {
            for (int j = i + 1; j <= m; j++)
            {
                graph.Edges.Add(new Edge { Id = edgeId++, Source = i, Target = j });
            }
        }

        // Track degree sum for preferential attachment
        var degrees = new int[n];
        for (int i = 0; i <= m; i++)
        {
            // In the starting complete graph on m + 1 vertices, each vertex touches the other m.
            // So each starts with degree m, and the degree sum is (m + 1) * m, twice the edge
            // count.
            degrees[i] = m; // each node in initial graph has m edges
        }
        int degreeSum = (m + 1) * m;

        // Add new nodes one by one
        for (int newNode = m + 1; newNode < n; newNode++)
        {
            graph.Vertices.Add(new Vertex { Id = newNode, Label = $"v{newNode}" });

            // Connect to m existing nodes with probability proportional to degree
            var targets = new HashSet<int>();
            // The HashSet keeps the m targets distinct, so the new vertex never gets two edges to
            // the same vertex.
            while (targets.Count < m)
            {
                // This is a roulette choice. r falls in [0, degreeSum), and the scan takes the
                // first vertex whose running degree sum reaches r, so a higher degree means a
                // wider slot. If that vertex is already chosen, the scan moves on to the next
                // unchosen one, because sum stays at least r. If the scan ends without a pick, a
                // new draw starts. Example with m = 2: degrees are 2, 2, 2 and the sum is 6; r =
                // 3.5 passes 2, stops at 4 and chooses vertex 1.
                double r = random.NextDouble() * degreeSum;
                double sum = 0;
                for (int i = 0; i < newNode; i++)
                {
                    sum += degrees[i];
                    if (sum >= r && !targets.Contains(i))
                    {
                        targets.Add(i);
                        break;
                    }
                }
            }

            // Degrees change only after all targets are picked, so all of a new vertex's choices
            // use the degrees from before it joined. Each edge adds 2 to the sum, one for each
            // end.
            foreach (var target in targets)
            {
                graph.Edges.Add(new Edge { Id = edgeId++, Source = newNode, Target = target });
                degrees[target]++;
                degrees[newNode]++;
                degreeSum += 2;
            }
        }

        return graph;
    }

    public Graph CreateHypercubeGraph(int dimension)
    {
        // The upper bound keeps the graph at no more than 1 << 10 = 1024 vertices.
        if (dimension < 1 || dimension > 10)
        {
            throw new ArgumentException("Dimension must be between 1 and 10");
        }

        int n = 1 << dimension; // 2^dimension vertices
        var graph = CreateGraph($"Hypercube Q_{dimension}", false, false);

        for (int i = 0; i < n; i++)
        {
            // Each label is the id in binary, padded to dimension digits; for dimension 3, id 5 is
            // 101.
            string binary = Convert.ToString(i, 2).PadLeft(dimension, '0');
            graph.Vertices.Add(new Vertex { Id = i, Label = binary });
        }

        int edgeId = 0;
        for (int i = 0; i < n; i++)
        {
            for (int bit = 0; bit < dimension; bit++)
            {
                // Flipping one bit gives a vertex that differs in exactly one position. Keeping
                // only the larger neighbor adds each edge once: id 5 in Q_3 has neighbors 4, 7 and
                // 1 but adds only 5-7. Q_d ends with d * 2^(d-1) edges, which is 12 for Q_3.
                int neighbor = i ^ (1 << bit);
                if (i < neighbor) // avoid duplicate edges
                {
                    graph.Edges.Add(new Edge { Id = edgeId++, Source = i, Target = neighbor });
                }
            }
        }

        return graph;
    }

    public Graph CreateDeBruijnGraph(int alphabetSize, int sequenceLength)
    {
        // With at most 10 symbols, every symbol is a single digit. So Substring(1) below drops
        // exactly one symbol, and every word is sequenceLength characters long.
        if (alphabetSize < 2 || alphabetSize > 10)
        {
            throw new ArgumentException("Alphabet size must be between 2 and 10");
        }
        if (sequenceLength < 1 || sequenceLength > 5)
        {
            throw new ArgumentException("Sequence length must be between 1 and 5");
        }

        // The graph is directed because each edge runs from a word to a shifted word.
        var graph = CreateGraph($"DeBruijn B({alphabetSize},{sequenceLength})", true, false);

        var words = new List<string>();
        // Words come out in lexicographic order, alphabetSize ^ sequenceLength of them. For k = 2
        // and n = 2 this gives 00, 01, 10, 11 with ids 0 to 3.
        GenerateSequences("", alphabetSize, sequenceLength, words);
        var wordToId = new Dictionary<string, int>();

        for (int i = 0; i < words.Count; i++)
        {
            wordToId[words[i]] = i;
            graph.Vertices.Add(new Vertex { Id = i, Label = words[i] });
        }

        int edgeId = 0;
        foreach (var word in words)
        {
            // An edge shifts the word left by one symbol and appends digit a, so word 01 links to
            // 10 and 11. Every such target exists, so each vertex gets alphabetSize out-edges, and
            // a word such as 00 gets a loop back to itself.
            string suffix = word.Substring(1);
            for (int a = 0; a < alphabetSize; a++)
            {
                string newWord = suffix + a;
                if (wordToId.TryGetValue(newWord, out int targetId))
                {
                    graph.Edges.Add(new Edge { Id = edgeId++, Source = wordToId[word], Target = targetId });
                }
            }
        }

        return graph;
    }

    /// <summary>
    /// Builds, depth first, every word of length n over the digits 0 to k - 1 and appends each to
    /// result. The recursion goes n calls deep.
    /// </summary>
    private void GenerateSequences(string current, int k, int n, List<string> result)
    {
        if (current.Length == n)
        {
            result.Add(current);
            return;
        }

        for (int i = 0; i < k; i++)
        {
            GenerateSequences(current + i.ToString(), k, n, result);
        }
    }

    public Graph CreateKautzGraph(int alphabetSize, int sequenceLength)
    {
        if (alphabetSize < 2 || alphabetSize > 10)
        {
            throw new ArgumentException("Alphabet size must be between 2 and 10");
        }
        if (sequenceLength < 1 || sequenceLength > 5)
        {
            throw new ArgumentException("Sequence length must be between 1 and 5");
        }

        var graph = CreateGraph($"Kautz K({alphabetSize},{sequenceLength})", true, false);

        var words = new List<string>();
        // Only words with no two equal neighboring symbols are made, giving k * (k - 1)^(n - 1)
        // vertices. For k = 3 and n = 2 these are 01, 02, 10, 12, 20, 21.
        GenerateKautzSequences("", alphabetSize, sequenceLength, words);
        var wordToId = new Dictionary<string, int>();

        for (int i = 0; i < words.Count; i++)
        {
            wordToId[words[i]] = i;
            graph.Vertices.Add(new Vertex { Id = i, Label = words[i] });
        }

        int edgeId = 0;
        foreach (var word in words)
        {
            string suffix = word.Substring(1);
            char lastChar = word[^1];
            for (int a = 0; a < alphabetSize; a++)
            {
                // Skipping the symbol equal to the last one keeps the new word free of equal
                // neighbors, so the lookup below always finds it. Each vertex therefore has
                // alphabetSize - 1 out-edges; for example, 01 links to 10 and 12.
                if (a == lastChar - '0')
                    continue;
                string newWord = suffix + a.ToString();
                if (wordToId.TryGetValue(newWord, out int targetId))
                {
                    graph.Edges.Add(new Edge { Id = edgeId++, Source = wordToId[word], Target = targetId });
                }
            }
        }

        return graph;
    }

    private void GenerateKautzSequences(string current, int k, int n, List<string> result)
    {
        if (current.Length == n)
        {
            result.Add(current);
            return;
        }

        for (int i = 0; i < k; i++)
        {
            // Comparing the last char with '0' + i rejects a digit equal to the one just placed.
            // An empty prefix accepts any first digit.
            if (current.Length == 0 || current[^1] != ('0' + i))
            {
                GenerateKautzSequences(current + i.ToString(), k, n, result);
            }
        }
    }

    public Graph CreateCirculantGraph(int n, int[] offsets)
    {
        if (n < 3)
        {
            throw new ArgumentException("Number of vertices must be at least 3");
        }

        // The name lists the offsets exactly as given.
        var graph = CreateGraph($"Circulant C_{n}({string.Join(",", offsets)})", false, false);

        for (int i = 0; i < n; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"v{i}" });
        }

        int edgeId = 0;
        var addedEdges = new HashSet<(int, int)>();

        for (int i = 0; i < n; i++)
        {
            foreach (int offset in offsets)
            {
                // In C#, % keeps the sign of its left operand, so a negative offset can give a
                // negative result, and adding n moves it into range. For example, n = 5, i = 1 and
                // offset -3 give -2, which becomes 3.
                int target = (i + offset) % n;
                if (target < 0) target += n;

                // Pairs are stored lowest first, so offsets d and -d, or the same pair reached
                // from both ends, add only one edge. A target equal to i, as with offset 0 or n,
                // is skipped.
                var edge = (Math.Min(i, target), Math.Max(i, target));
                if (i != target && !addedEdges.Contains(edge))
                {
                    addedEdges.Add(edge);
                    graph.Edges.Add(new Edge { Id = edgeId++, Source = edge.Item1, Target = edge.Item2 });
                }
            }
        }

        return graph;
    }

    public Graph CreateTriangularLatticeGraph(int rows, int cols)
    {
        if (rows < 1 || cols < 1)
        {
            throw new ArgumentException("Rows and columns must be at least 1");
        }

        var graph = CreateGraph($"TriangularLattice {rows}x{cols}", false, false);

        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                int v = r * cols + c;
                graph.Vertices.Add(new Vertex { Id = v, Label = $"({r},{c})" });
            }
        }

        int edgeId = 0;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                int v = r * cols + c;

                // Right neighbor
                if (c + 1 < cols)
                {
                    graph.Edges.Add(new Edge { Id = edgeId++, Source = v, Target = v + 1 });
                }

                // Bottom neighbor
                if (r + 1 < rows)
                {
                    graph.Edges.Add(new Edge { Id = edgeId++, Source = v, Target = v + cols });
                }

                // Diagonal neighbor (forms triangles)
                if (r + 1 < rows && c + 1 < cols)
                {
                    // Only the down-right diagonal is added, which splits each square into two
                    // triangles. A 2x2 lattice gets 0-1, 0-2, 0-3, 1-3 and 2-3.
                    graph.Edges.Add(new Edge { Id = edgeId++, Source = v, Target = v + cols + 1 });
                }
            }
        }

        return graph;
    }

    public Graph CreateLadderGraph(int rungs)
    {
        if (rungs < 2)
        {
            throw new ArgumentException("Rungs must be at least 2");
        }

        var graph = CreateGraph($"Ladder L_{rungs}", false, false);

        // Ids 0 to rungs - 1 form one rail and ids rungs to 2 * rungs - 1 form the other, so a
        // rung joins i to i + rungs.
        for (int i = 0; i < 2 * rungs; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"v{i}" });
        }

        // For 3 rungs: the rails are 0-1, 1-2 and 3-4, 4-5, then the rungs are 0-3, 1-4, 2-5, for
        // 7 edges.
        int edgeId = 0;
        // Rails
        for (int i = 0; i < rungs - 1; i++)
        {
            graph.Edges.Add(new Edge { Id = edgeId++, Source = i, Target = i + 1 });
        }
        for (int i = rungs; i < 2 * rungs - 1; i++)
        {
            graph.Edges.Add(new Edge { Id = edgeId++, Source = i, Target = i + 1 });
        }
        // Rungs
        for (int i = 0; i < rungs; i++)
        {
            graph.Edges.Add(new Edge { Id = edgeId++, Source = i, Target = i + rungs });
        }

        return graph;
    }

    public Graph CreateMobiusKantorGraph()
    {
        // Möbius-Kantor graph GP(8,3)
        var graph = CreateGraph("Möbius-Kantor GP(8,3)", false, false);

        // 16 vertices: 8 outer (0-7) and 8 inner (8-15)
        for (int i = 0; i < 16; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = i < 8 ? $"O{i}" : $"I{i - 8}" });
        }

        // GP(8,3): outer cycle 0-1-2-3-4-5-6-7-0
        //          inner vertices 8-15, connect i to i+3
        //          outer vertices 0-7, connect i to 8+i
        var edges = new List<(int, int)>();
        // Outer cycle
        for (int i = 0; i < 8; i++)
        {
            // The modulo closes the outer ring with 7-0.
            edges.Add((i, (i + 1) % 8));
        }
        // Vertical edges
        for (int i = 0; i < 8; i++)
        {
            edges.Add((i, i + 8));
        }
        // Inner cycle (step 3)
        var innerEdges = new HashSet<(int, int)>();
        // Inner vertex 8 + i joins 8 + ((i + 3) % 8). Pairs go into a set lowest first, which
        // drops any pair made twice. A step of 3 on eight vertices visits all of them in one ring
        // (8-11, 11-14, 14-9, ...), so 8 inner edges are added and the graph has 24 edges.
        for (int i = 0; i < 8; i++)
        {
            int src = 8 + i;
            int dst = 8 + ((i + 3) % 8);
            var edge = (Math.Min(src, dst), Math.Max(src, dst));
            innerEdges.Add(edge);
        }
        edges.AddRange(innerEdges);

        int edgeId = 0;
        foreach (var (s, t) in edges)
        {
            graph.Edges.Add(new Edge { Id = edgeId++, Source = s, Target = t });
        }

        return graph;
    }

    public Graph CreatePappusGraph()
    {
        // Pappus graph: 18 vertices, 27 edges
        var graph = CreateGraph("Pappus", false, false);

        for (int i = 0; i < 9; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"P{i}" });
        }
        for (int i = 0; i < 9; i++)
        {
            graph.Vertices.Add(new Vertex { Id = 9 + i, Label = $"L{i}" });
        }

        // Each pair joins a P vertex to an L vertex, so no edge lies inside a group. Every id from
        // 0 to 17 appears exactly three times: L0 (id 9) links P0, P1 and P2, and P0 links ids 9,
        // 12 and 15.
        var edges = new[]
        {
            (0, 9), (1, 9), (2, 9), (3, 10), (4, 10), (5, 10), (6, 11), (7, 11), (8, 11),
            (0, 12), (3, 12), (6, 12), (1, 13), (4, 13), (7, 13), (2, 14), (5, 14), (8, 14),
            (0, 15), (4, 15), (8, 15), (1, 16), (5, 16), (6, 16), (2, 17), (3, 17), (7, 17)
        };

        int edgeId = 0;
        foreach (var (s, t) in edges)
        {
            graph.Edges.Add(new Edge { Id = edgeId++, Source = s, Target = t });
        }

        return graph;
    }

    public Graph CreateTutteGraph()
    {
        // Tutte graph: 46 vertices, 69 edges, cubic, planar and 3-connected, girth 4
        var graph = CreateGraph("Tutte", false, false);

        for (int i = 0; i < 46; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"v{i}" });
        }

        // Each pair lists the lower id first and uses ids 0 to 45 directly. Edge ids follow the
        // order of this table.
        var edges = new[]
        {
            (0, 1), (0, 2), (0, 3), (1, 4), (1, 26), (2, 10), (2, 11), (3, 18), (3, 19), (4, 5),
            (4, 33), (5, 6), (5, 29), (6, 7), (6, 27), (7, 8), (7, 14), (8, 9), (8, 38), (9, 10),
            (9, 37), (10, 39), (11, 12), (11, 39), (12, 13), (12, 35), (13, 14), (13, 15), (14, 34),
            (15, 16), (15, 22), (16, 17), (16, 44), (17, 18), (17, 43), (18, 45), (19, 20),
            (19, 45), (20, 21), (20, 41), (21, 22), (21, 23), (22, 40), (23, 24), (23, 27),
            (24, 25), (24, 32), (25, 26), (25, 31), (26, 33), (27, 28), (28, 29), (28, 32),
            (29, 30), (30, 31), (30, 33), (31, 32), (34, 35), (34, 38), (35, 36), (36, 37),
            (36, 39), (37, 38), (40, 41), (40, 44), (41, 42), (42, 43), (42, 45), (43, 44)
        };

        int edgeId = 0;
        foreach (var (s, t) in edges)
        {
            graph.Edges.Add(new Edge { Id = edgeId++, Source = s, Target = t });
        }

        return graph;
    }

    public Graph CreateHeawoodGraph()
    {
        // Heawood graph: (3,6)-cage with 14 vertices
        var graph = CreateGraph("Heawood (3,6)-cage", false, false);

        for (int i = 0; i < 7; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"P{i}" });
        }
        for (int i = 0; i < 7; i++)
        {
            graph.Vertices.Add(new Vertex { Id = 7 + i, Label = $"L{i}" });
        }

        // L vertex 7 + j joins P vertices j, j + 1 and j + 3, taken mod 7; for example, id 11 (L4)
        // joins 4, 5 and 0. That gives 21 edges, three at each vertex on each side.
        var edges = new[]
        {
            (0, 7), (1, 7), (3, 7), (1, 8), (2, 8), (4, 8), (2, 9), (3, 9), (5, 9),
            (3, 10), (4, 10), (6, 10), (4, 11), (5, 11), (0, 11), (5, 12), (6, 12), (1, 12),
            (6, 13), (0, 13), (2, 13)
        };

        int edgeId = 0;
        foreach (var (s, t) in edges)
        {
            graph.Edges.Add(new Edge { Id = edgeId++, Source = s, Target = t });
        }

        return graph;
    }

    public Graph CreateTutteCoxeterGraph()
    {
        // Tutte-Coxeter graph: (3,8)-cage with 30 vertices
        var graph = CreateGraph("Tutte-Coxeter (3,8)-cage", false, false);

        for (int i = 0; i < 30; i++)
        {
            graph.Vertices.Add(new Vertex { Id = i, Label = $"v{i}" });
        }

        var offsets = new[] { -13, -9, 7, -7, 9, 13 };
        int n = 30;
        var edgeSet = new HashSet<(int, int)>();

        for (int i = 0; i < n; i++)
        {
            // First comes a ring 0-1-...-29-0, with the closing pair stored as (0, 29).
            int next = (i + 1) % n;
            edgeSet.Add((Math.Min(i, next), Math.Max(i, next)));
        }

        for (int i = 0; i < n; i++)
        {
            // Vertex i takes the offset at position i mod 6 in the list. Adding n before the
            // second modulo brings a negative remainder into range: i = 1 with -9 gives -8, which
            // becomes 22.
            int offset = offsets[i % offsets.Length];
            int target = ((i + offset) % n + n) % n;
            // Pairs are stored lowest first in a set, so a chord reached from both ends, or one
            // equal to a ring edge, is kept only once.
            edgeSet.Add((Math.Min(i, target), Math.Max(i, target)));
        }

        int edgeId = 0;
        // Sorting by source, then target, gives edge ids a fixed order that does not depend on how
        // the set is enumerated.
        foreach (var (s, t) in edgeSet.OrderBy(e => e.Item1).ThenBy(e => e.Item2))
        {
            graph.Edges.Add(new Edge { Id = edgeId++, Source = s, Target = t });
        }

        return graph;
    }
}
