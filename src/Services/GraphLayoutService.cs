/*
 * Turns a Graph into 2-D coordinates keyed by vertex Id. A case-insensitive algorithm name picks
 * one of ten placement routines, and the result is a LayoutResult holding the positions, the
 * drawing extent and extras that only some routines set: centre, root, level count, shell count or
 * the two-colouring verdict. Every routine reads the same LayoutOptions, where Scale sets the
 * half-width of most drawings and each routine uses the other fields it needs. The class keeps no
 * state between calls. SpringLayout reruns FruchtermanReingoldLayout with altered options.
 * KamadaKawaiLayout relies on ComputeAllPairsShortestPaths and the two derivative helpers, which
 * index vertices by their position in graph.Vertices while positions stay keyed by Id.
 */
using IgraphMcp.Models;

namespace IgraphMcp.Services;

public class GraphLayoutService
{
    /// <summary>
    /// Matches on the lower-cased name, so "Circle" and "circle" pick the same routine, and several
    /// aliases share one routine. Any other name throws ArgumentException before any work is done.
    /// A null options argument is replaced by a fresh LayoutOptions, so every routine can read
    /// option values without null checks.
    /// </summary>
    public LayoutResult ComputeLayout(Graph graph, string algorithm, LayoutOptions? options = null)
    {
        options ??= new LayoutOptions();

        return algorithm.ToLower() switch
        {
            "random" => RandomLayout(graph, options),
            "circle" or "circular" => CircleLayout(graph, options),
            "grid" => GridLayout(graph, options),
            "star" => StarLayout(graph, options),
            "fruchterman_reingold" or "fr" or "force_directed" => FruchtermanReingoldLayout(graph, options),
            "kk" or "kamada_kawai" => KamadaKawaiLayout(graph, options),
            "spring" => SpringLayout(graph, options),
            "tree" or "reingold_tilford" => TreeLayout(graph, options),
            "bipartite" => BipartiteLayout(graph, options),
            "shell" => ShellLayout(graph, options),
            _ => throw new ArgumentException($"Unknown layout algorithm: {algorithm}")
        };
    }

    /// <summary>
    /// Places each vertex independently at a uniform point in [-1, 1) on both axes. Scale is not
    /// read, which is why Width and Height are fixed at 2. A given Seed reproduces the same
    /// positions for the same vertex order; without one, the seed falls back to
    /// Environment.TickCount.
    /// </summary>
    private LayoutResult RandomLayout(Graph graph, LayoutOptions options)
    {
        var random = new Random(options.Seed ?? Environment.TickCount);
        var positions = new Dictionary<int, (double x, double y)>();

        foreach (var vertex in graph.Vertices)
        {
            var x = random.NextDouble() * 2 - 1;
            var y = random.NextDouble() * 2 - 1;
            positions[vertex.Id] = (x, y);
        }

        return new LayoutResult
        {
            Algorithm = "random",
            Positions = positions,
            Width = 2.0,
            Height = 2.0,
            Iterations = 0
        };
    }

    /// <summary>
    /// Spaces vertices by list index around a circle of radius Scale, starting at angle 0 and
    /// turning counter-clockwise in y-up terms. Example: four vertices with Scale 1 land at about
    /// (1,0), (0,1), (-1,0) and (0,-1). An empty graph skips the loop and yields no positions.
    /// </summary>
    private LayoutResult CircleLayout(Graph graph, LayoutOptions options)
    {
        var positions = new Dictionary<int, (double x, double y)>();
        var n = graph.VertexCount;
        var radius = options.Scale;

        for (int i = 0; i < n; i++)
        {
            var vertex = graph.Vertices[i];
            var angle = 2 * Math.PI * i / n;
            var x = radius * Math.Cos(angle);
            var y = radius * Math.Sin(angle);
            positions[vertex.Id] = (x, y);
        }

        return new LayoutResult
        {
            Algorithm = "circle",
            Positions = positions,
            Width = radius * 2,
            Height = radius * 2,
            Iterations = 0
        };
    }

    private LayoutResult GridLayout(Graph graph, LayoutOptions options)
    {
        var positions = new Dictionary<int, (double x, double y)>();
        var n = graph.VertexCount;
        // Without a GridWidth the grid is the smallest square that fits: 10 vertices give
        // ceil(sqrt 10) = 4 columns and ceil(10 / 4) = 3 rows, the last row partly filled.
        var gridWidth = options.GridWidth ?? (int)Math.Ceiling(Math.Sqrt(n));
        var gridHeight = (int)Math.Ceiling((double)n / gridWidth);
        // Spacing divides Scale across the gaps between columns, so the outermost column centres
        // are Scale apart. Math.Max keeps a single column from dividing by zero. With Scale 1 and
        // 4 columns, spacing is 1/3.
        var spacing = options.Scale / Math.Max(gridWidth - 1, 1);

        for (int i = 0; i < n; i++)
        {
            var vertex = graph.Vertices[i];
            var col = i % gridWidth;
            var row = i / gridWidth;
            // Subtracting half the span centres the grid on the origin: with 4 columns and spacing
            // 1/3, column 0 sits at x = -0.5 and column 3 at 0.5. Rows fill in list order and y
            // grows with the row index.
            var x = col * spacing - (gridWidth - 1) * spacing / 2;
            var y = row * spacing - (gridHeight - 1) * spacing / 2;
            positions[vertex.Id] = (x, y);
        }

        return new LayoutResult
        {
            Algorithm = "grid",
            Positions = positions,
            Width = (gridWidth - 1) * spacing,
            Height = (gridHeight - 1) * spacing,
            Iterations = 0
        };
    }

    /// <summary>
    /// Puts the highest-degree vertex at the origin and spreads all the others evenly on a circle
    /// of radius Scale, in list order starting at angle 0.
    /// </summary>
    private LayoutResult StarLayout(Graph graph, LayoutOptions options)
    {
        var positions = new Dictionary<int, (double x, double y)>();
        var radius = options.Scale;
        if (graph.VertexCount == 0)
            return new LayoutResult { Algorithm = "star", Positions = positions, Iterations = 0 };

        // Find the vertex with highest degree - will be the center
        var degrees = new Dictionary<int, int>();
        foreach (var v in graph.Vertices)
            degrees[v.Id] = 0;

        // For directed graphs only the source end is counted, so the centre is the vertex with the
        // most outgoing edges; undirected edges count for both ends. Every edge endpoint must be a
        // vertex Id, or the dictionary lookup throws.
        foreach (var e in graph.Edges)
        {
            degrees[e.Source]++;
            if (!graph.IsDirected)
                degrees[e.Target]++;
        }

        // OrderByDescending is a stable sort, so among vertices tied on degree the earliest in
        // graph.Vertices becomes the centre.
        var centerVertex = graph.Vertices.OrderByDescending(v => degrees[v.Id]).First();
        positions[centerVertex.Id] = (0, 0);

        var otherVertices = graph.Vertices.Where(v => v.Id != centerVertex.Id).ToList();

        // The angle step uses the count of non-centre vertices, so five vertices put four on the
        // circle at 90-degree intervals.
        for (int i = 0; i < otherVertices.Count; i++)
        {
            var angle = 2 * Math.PI * i / otherVertices.Count;
            var x = radius * Math.Cos(angle);
            var y = radius * Math.Sin(angle);
            positions[otherVertices[i].Id] = (x, y);
        }

        return new LayoutResult
        {
            Algorithm = "star",
            Positions = positions,
            Width = radius * 2,
            Height = radius * 2,
            Iterations = 0,
            CenterVertex = centerVertex.Id
        };
    }

    /// <summary>
    /// Arranges vertices in concentric rings by breadth-first hop distance from the highest-degree
    /// vertex. That vertex is chosen the same way as in StarLayout: out-degree only when directed,
    /// earliest wins ties.
    /// </summary>
    private LayoutResult ShellLayout(Graph graph, LayoutOptions options)
    {
        var positions = new Dictionary<int, (double x, double y)>();
        if (graph.VertexCount == 0)
            return new LayoutResult { Algorithm = "shell", Positions = positions, Iterations = 0 };

        // Find the vertex with highest degree - will be the center
        var degrees = new Dictionary<int, int>();
        foreach (var v in graph.Vertices)
            degrees[v.Id] = 0;

        foreach (var e in graph.Edges)
        {
            degrees[e.Source]++;
            if (!graph.IsDirected)
                degrees[e.Target]++;
        }

        var centerVertex = graph.Vertices.OrderByDescending(v => degrees[v.Id]).First();

        // Build shells based on BFS distance from center
        var shells = new List<List<int>>();
        var visited = new HashSet<int>();
        // Which neighbours the search follows, and so how directed edges count, is decided by the
        // graph's adjacency list.
        var adjList = graph.GetAdjacencyList();

        // BFS from center
        var queue = new Queue<(int vertexId, int shell)>();
        // Marking a vertex visited when it is enqueued, not when it is dequeued, puts each vertex
        // into exactly one shell at its shortest hop distance.
        queue.Enqueue((centerVertex.Id, 0));
        visited.Add(centerVertex.Id);

        while (queue.Count > 0)
        {
            var (current, shell) = queue.Dequeue();

            // Shell indices rise by at most one between successive dequeues, so this loop adds at
            // most one list at a time; it also creates shell 0 for the centre.
            while (shells.Count <= shell)
                shells.Add(new List<int>());

            shells[shell].Add(current);

            foreach (var neighbor in adjList[current])
            {
                if (!visited.Contains(neighbor))
                {
                    visited.Add(neighbor);
                    queue.Enqueue((neighbor, shell + 1));
                }
            }
        }

        // Add any disconnected vertices to the last shell
        foreach (var vertex in graph.Vertices)
        {
            // Vertices the search never reached join the outermost shell rather than a ring of
            // their own, so ShellCount counts only reachable distances.
            if (!visited.Contains(vertex.Id))
            {
                shells[shells.Count - 1].Add(vertex.Id);
            }
        }

        // Position vertices in concentric circles
        var shellSpacing = options.Scale / shells.Count;
        // Ring radius is the shell index times Scale / shellCount, so the outermost ring stays
        // inside Scale: three shells with Scale 1 give radii 0, 1/3 and 2/3.
        for (int shellIndex = 0; shellIndex < shells.Count; shellIndex++)
        {
            var radius = shellIndex == 0 ? 0 : shellSpacing * shellIndex;
            var shellVertices = shells[shellIndex];

            for (int i = 0; i < shellVertices.Count; i++)
            {
                // Shell 0 normally holds only the centre, which this branch pins to the origin.
                if (shellIndex == 0 && shellVertices.Count == 1)
                {
                    positions[shellVertices[i]] = (0, 0);
                }
                else
                {
                    var angle = 2 * Math.PI * i / shellVertices.Count;
                    var x = radius * Math.Cos(angle);
                    var y = radius * Math.Sin(angle);
                    positions[shellVertices[i]] = (x, y);
                }
            }
        }

        // Width and Height report the full 2 × Scale box even though the outermost ring is
        // smaller.
        return new LayoutResult
        {
            Algorithm = "shell",
            Positions = positions,
            Width = options.Scale * 2,
            Height = options.Scale * 2,
            Iterations = 0,
            ShellCount = shells.Count
        };
    }

    /// <summary>
    /// Force-directed placement: every vertex pair repels, edge endpoints attract, and each
    /// vertex's step is capped by a temperature that shrinks every iteration. Each iteration costs
    /// O(n²) for repulsion plus O(edges) for attraction. All forces are computed from the positions
    /// at the start of the iteration before any vertex moves.
    /// </summary>
    private LayoutResult FruchtermanReingoldLayout(Graph graph, LayoutOptions options)
    {
        var n = graph.VertexCount;
        // An empty graph returns early because k below divides by n.
        if (n == 0)
        {
            return new LayoutResult
            {
                Algorithm = "fruchterman_reingold",
                Positions = new Dictionary<int, (double x, double y)>(),
                Width = 0,
                Height = 0,
                Iterations = 0
            };
        }

        // Initialize positions randomly
        var width = options.Scale * 2;
        var height = options.Scale * 2;
        var area = width * height;
        // k is the side of the square each vertex would get if the area were shared equally: Scale
        // 1 and 4 vertices give area 4 and k = 1.
        var k = Math.Sqrt(area / n); // Optimal distance
        var iterations = options.Iterations;
        var cooling = options.Cooling;
        // The same Seed, vertex order and options reproduce the same layout. Starting points are
        // uniform over the whole 2 × Scale box.
        var random = new Random(options.Seed ?? Environment.TickCount);

        var positions = new Dictionary<int, (double x, double y)>();
        foreach (var vertex in graph.Vertices)
        {
            positions[vertex.Id] = (
                (random.NextDouble() - 0.5) * width,
                (random.NextDouble() - 0.5) * height
            );
        }

        // The cap starts at a tenth of the width and shrinks geometrically. With Cooling 0.95 it
        // is about 60% of its start after ten iterations (0.95^10 ≈ 0.599).
        var temperature = width / 10.0; // Initial temperature

        for (int iter = 0; iter < iterations; iter++)
        {
            // Calculate repulsive forces
            var forces = new Dictionary<int, (double x, double y)>();
            foreach (var vertex in graph.Vertices)
            {
                forces[vertex.Id] = (0, 0);
            }

            // Repulsion between all vertex pairs
            for (int i = 0; i < n; i++)
            {
                // Each unordered pair is visited once, and the equal and opposite push is applied
                // to both vertices.
                for (int j = i + 1; j < n; j++)
                {
                    var v1 = graph.Vertices[i];
                    var v2 = graph.Vertices[j];

                    var dx = positions[v1.Id].x - positions[v2.Id].x;
                    var dy = positions[v1.Id].y - positions[v2.Id].y;
                    var distance = Math.Sqrt(dx * dx + dy * dy);

                    // Flooring the distance at 0.01 keeps coincident vertices from dividing by
                    // zero; with dx and dy both zero such a pair still gets no push.
                    if (distance < 0.01) distance = 0.01;

                    // Repulsion k²/d falls off with distance: with k = 1, vertices 0.5 apart push
                    // with force 2 and vertices 2 apart with force 0.5.
                    var force = (k * k) / distance;
                    var fx = (dx / distance) * force;
                    var fy = (dy / distance) * force;

                    forces[v1.Id] = (forces[v1.Id].x + fx, forces[v1.Id].y + fy);
                    forces[v2.Id] = (forces[v2.Id].x - fx, forces[v2.Id].y - fy);
                }
            }

            // Attraction along edges
            foreach (var edge in graph.Edges)
            {
                var dx = positions[edge.Source].x - positions[edge.Target].x;
                var dy = positions[edge.Source].y - positions[edge.Target].y;
                var distance = Math.Sqrt(dx * dx + dy * dy);

                if (distance < 0.01) distance = 0.01;

                // Attraction d²/k grows with distance and equals the repulsion k²/d exactly at d =
                // k, which is where a lone edge's two endpoints balance.
                var force = (distance * distance) / k;
                var fx = (dx / distance) * force;
                var fy = (dy / distance) * force;

                // Because dx points from target to source, subtracting from the source and adding
                // to the target draws the two ends together. A self-loop has dx and dy of zero and
                // adds no force.
                forces[edge.Source] = (forces[edge.Source].x - fx, forces[edge.Source].y - fy);
                forces[edge.Target] = (forces[edge.Target].x + fx, forces[edge.Target].y + fy);
            }

            // Apply forces with temperature limiting
            foreach (var vertex in graph.Vertices)
            {
                var force = forces[vertex.Id];
                var displacement = Math.Sqrt(force.x * force.x + force.y * force.y);

                // A vertex with zero net force keeps its position.
                if (displacement > 0)
                {
                    // Only the step length is capped; the direction of the force is kept. Example:
                    // a net force of 5 with temperature 0.2 moves the vertex 0.2 along that force.
                    var limitedDisplacement = Math.Min(displacement, temperature);
                    var newX = positions[vertex.Id].x + (force.x / displacement) * limitedDisplacement;
                    var newY = positions[vertex.Id].y + (force.y / displacement) * limitedDisplacement;

                    // Keep within bounds
                    newX = Math.Max(-width / 2, Math.Min(width / 2, newX));
                    newY = Math.Max(-height / 2, Math.Min(height / 2, newY));

                    positions[vertex.Id] = (newX, newY);
                }
            }

            // Cool down
            temperature *= cooling;
        }

        // Iterations reports the number actually run, since this loop has no early exit.
        return new LayoutResult
        {
            Algorithm = "fruchterman_reingold",
            Positions = positions,
            Width = width,
            Height = height,
            Iterations = iterations
        };
    }

    /// <summary>
    /// Moves vertices one at a time: each outer iteration picks the vertex with the steepest energy
    /// gradient and applies up to ten Newton-Raphson steps to it alone. Matrices are indexed by
    /// position in graph.Vertices, positions by vertex Id.
    /// </summary>
    private LayoutResult KamadaKawaiLayout(Graph graph, LayoutOptions options)
    {
        // Kamada-Kawai algorithm: spring-based layout that minimizes energy
        // Uses shortest path distances as ideal edge lengths

        var n = graph.VertexCount;
        // Graphs with fewer than two vertices have no pairs to balance, so they return at once; a
        // lone vertex sits at the origin.
        if (n == 0)
        {
            return new LayoutResult
            {
                Algorithm = "kamada_kawai",
                Positions = new Dictionary<int, (double x, double y)>(),
                Width = 0,
                Height = 0,
                Iterations = 0
            };
        }

        if (n == 1)
        {
            var singlePos = new Dictionary<int, (double x, double y)>
            {
                { graph.Vertices[0].Id, (0, 0) }
            };
            return new LayoutResult
            {
                Algorithm = "kamada_kawai",
                Positions = singlePos,
                Width = options.Scale * 2,
                Height = options.Scale * 2,
                Iterations = 0
            };
        }

        var width = options.Scale * 2;
        var height = options.Scale * 2;
        var iterations = options.Iterations;

        // Compute shortest path distances between all pairs
        var distances = ComputeAllPairsShortestPaths(graph);

        // Find max distance for normalization
        var maxDist = distances.Cast<double>().Where(d => d < double.MaxValue / 2).DefaultIfEmpty(1).Max();
        // Unreachable pairs hold double.MaxValue / 2 and the filter drops exactly those, so
        // maxDist is the longest finite shortest path. The zero diagonal keeps the sequence
        // non-empty. A graph with no edges leaves only zeros, hence the reset to 1.
        if (maxDist == 0) maxDist = 1;

        // Optimal edge length
        var L = Math.Min(width, height) / maxDist;

        // Spring constants (K matrix in the paper)
        var K = options.SpringConstant;

        // Initialize positions in a circle
        var positions = new Dictionary<int, (double x, double y)>();
        // Initial positions lie on a circle of radius Scale / 2 in list order, so this start is
        // deterministic and does not read Seed.
        for (int i = 0; i < n; i++)
        {
            var angle = 2 * Math.PI * i / n;
            var x = width / 4 * Math.Cos(angle);
            var y = height / 4 * Math.Sin(angle);
            positions[graph.Vertices[i].Id] = (x, y);
        }

        // Precompute ideal distances and spring constants
        var idealDist = new double[n, n];
        var springK = new double[n, n];

        // Ideal lengths scale hop distance by L = side / maxDist, so the longest path spans the
        // drawing. Example: Scale 1 and maxDist 4 give L = 0.5, so a pair 2 hops apart wants
        // distance 1.0 with spring strength K/4. Stiffness falls with the square of the hop
        // distance, so distant pairs give way more easily.
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                var dij = distances[i, j];
                // The test excludes both the zero diagonal and unreachable pairs. The diagonal
                // gets the fallback values but is never read, because the derivative helpers skip
                // j == m. Pairs in different components are all held at the longest finite
                // distance.
                if (dij < double.MaxValue / 2 && dij > 0)
                {
                    idealDist[i, j] = L * dij;
                    springK[i, j] = K / (dij * dij);
                }
                else
                {
                    // For disconnected components, use max distance
                    idealDist[i, j] = L * maxDist;
                    springK[i, j] = K / (maxDist * maxDist);
                }
            }
        }

        // Energy minimization loop
        var epsilon = 0.001; // Convergence threshold

        for (int iter = 0; iter < iterations; iter++)
        {
            // Find vertex with maximum energy gradient
            int maxIdx = 0;
            // If every gradient is zero, maxGradient stays 0 and the convergence test below stops
            // the loop.
            double maxGradient = 0;

            for (int i = 0; i < n; i++)
            {
                var (dx, dy) = ComputePartialDerivatives(i, n, positions, graph.Vertices, idealDist, springK);
                var gradient = Math.Sqrt(dx * dx + dy * dy);
                if (gradient > maxGradient)
                {
                    maxGradient = gradient;
                    maxIdx = i;
                }
            }

            // Check convergence
            if (maxGradient < epsilon)
                break;

            // Newton-Raphson iteration to find better position for maxIdx
            for (int innerIter = 0; innerIter < 10; innerIter++)
            {
                var (dx, dy) = ComputePartialDerivatives(maxIdx, n, positions, graph.Vertices, idealDist, springK);

                // Compute second derivatives (Hessian)
                var (hxx, hxy, hyy) = ComputeSecondDerivatives(maxIdx, n, positions, graph.Vertices, idealDist, springK);

                // Solve 2x2 system: H * delta = -grad
                var det = hxx * hyy - hxy * hxy;
                // H is the 2 × 2 Hessian [[hxx, hxy], [hxy, hyy]], and the step is -H⁻¹ · grad
                // written out by Cramer's rule. A near-singular H ends this vertex's refinement
                // instead of dividing by almost zero.
                if (Math.Abs(det) < 1e-10)
                    break;

                var deltaX = -(hyy * dx - hxy * dy) / det;
                var deltaY = -(hxx * dy - hxy * dx) / det;

                // Update position
                var vertexId = graph.Vertices[maxIdx].Id;
                // Clamping below can shorten the Newton step; the next inner step recomputes the
                // derivatives from the clamped position.
                var newX = positions[vertexId].x + deltaX;
                var newY = positions[vertexId].y + deltaY;

                // Bound to screen
                newX = Math.Max(-width / 2, Math.Min(width / 2, newX));
                newY = Math.Max(-height / 2, Math.Min(height / 2, newY));

                positions[vertexId] = (newX, newY);

                // Check if gradient is small enough
                var newGrad = Math.Sqrt(dx * dx + dy * dy);
                // newGrad repeats the gradient measured before this step's move, so it reflects
                // the position the step started from.
                if (newGrad < epsilon)
                    break;
            }
        }

        // Iterations reports the configured limit even when convergence stops the loop earlier.
        return new LayoutResult
        {
            Algorithm = "kamada_kawai",
            Positions = positions,
            Width = width,
            Height = height,
            Iterations = iterations
        };
    }

    /// <summary>
    /// Gradient, with respect to vertex m's position, of the spring energy ½·k·(d − l)² summed over
    /// every other vertex j; each term is k·(1 − l/d) times the offset from j. Example: k = 1, l =
    /// 1 and j two units to the left give factor 0.5 and dx = 1, pointing away from j, so the
    /// Newton step pulls m closer. Indices must follow the same vertex order used to build l and k.
    /// </summary>
    private (double dx, double dy) ComputePartialDerivatives(
        int m, int n,
        Dictionary<int, (double x, double y)> positions,
        List<Vertex> vertices,
        double[,] l,
        double[,] k)
    {
        // Compute partial derivatives of energy w.r.t. position of vertex m
        double dx = 0, dy = 0;
        var posM = positions[vertices[m].Id];

        for (int j = 0; j < n; j++)
        {
            if (j == m) continue;

            var posJ = positions[vertices[j].Id];
            var deltaX = posM.x - posJ.x;
            var deltaY = posM.y - posJ.y;
            var dist = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

            // Flooring the distance avoids dividing by zero when two vertices coincide; their
            // offset is then zero, so the term adds nothing.
            if (dist < 1e-10) dist = 1e-10;

            var factor = k[m, j] * (1 - l[m, j] / dist);

            dx += factor * deltaX;
            dy += factor * deltaY;
        }

        return (dx, dy);
    }

    /// <summary>
    /// Second derivatives of the same energy. Each term adds k·(1 − l·Δy²/d³) to hxx, k·(1 −
    /// l·Δx²/d³) to hyy and k·l·Δx·Δy/d³ to the shared cross term. A stretched spring (d &gt; l)
    /// always adds positive diagonal terms, while a compressed one can add negative ones.
    /// </summary>
    private (double hxx, double hxy, double hyy) ComputeSecondDerivatives(
        int m, int n,
        Dictionary<int, (double x, double y)> positions,
        List<Vertex> vertices,
        double[,] l,
        double[,] k)
    {
        // Compute second partial derivatives (Hessian) w.r.t. position of vertex m
        double hxx = 0, hxy = 0, hyy = 0;
        var posM = positions[vertices[m].Id];

        for (int j = 0; j < n; j++)
        {
            if (j == m) continue;

            var posJ = positions[vertices[j].Id];
            var deltaX = posM.x - posJ.x;
            var deltaY = posM.y - posJ.y;
            var dist = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

            if (dist < 1e-10) dist = 1e-10;

            var dist3 = dist * dist * dist;

            // d²E/dx²
            hxx += k[m, j] * (1 - l[m, j] * deltaY * deltaY / dist3);
            // d²E/dy²
            hyy += k[m, j] * (1 - l[m, j] * deltaX * deltaX / dist3);
            // d²E/dxdy
            hxy += k[m, j] * l[m, j] * deltaX * deltaY / dist3;
        }

        return (hxx, hxy, hyy);
    }

    /// <summary>
    /// Runs FruchtermanReingoldLayout with half the iteration count and cooling fixed at 0.95. The
    /// halving is integer division, so 1 becomes 0 and only the random start is returned. Only
    /// Scale and Seed are copied from the caller; other option fields take LayoutOptions defaults.
    /// </summary>
    private LayoutResult SpringLayout(Graph graph, LayoutOptions options)
    {
        // Spring layout is similar to Fruchterman-Reingold but with different parameters
        // Use half the iterations and a fixed cooling factor
        var springOptions = new LayoutOptions
        {
            Scale = options.Scale,
            Iterations = options.Iterations / 2,
            Cooling = 0.95,
            Seed = options.Seed
        };

        var result = FruchtermanReingoldLayout(graph, springOptions);
        // The returned Iterations is the halved count. Algorithm is overwritten so the result
        // carries the spring name rather than the delegate's.
        result.Algorithm = "spring";
        return result;
    }

    /// <summary>
    /// Draws a layered tree. A breadth-first search from a root assigns each vertex a level, levels
    /// run from y = Scale at the top down to y = −Scale, and each level's vertices are spread
    /// evenly across the width in discovery order.
    /// </summary>
    private LayoutResult TreeLayout(Graph graph, LayoutOptions options)
    {
        var positions = new Dictionary<int, (double x, double y)>();
        var n = graph.VertexCount;

        if (n == 0)
        {
            return new LayoutResult
            {
                Algorithm = "tree",
                Positions = positions,
                Width = 0,
                Height = 0,
                Iterations = 0
            };
        }

        var adjList = graph.GetAdjacencyList();
        var inDegree = new Dictionary<int, int>();

        foreach (var v in graph.Vertices)
            inDegree[v.Id] = 0;

        // Every edge adds to its target's count regardless of IsDirected, so for undirected graphs
        // the count depends on which end was stored as target. The root is RootVertex when given;
        // otherwise it is the lowest count, ties broken first by the longer adjacency list and
        // then by list order.
        foreach (var e in graph.Edges)
            inDegree[e.Target]++;

        // Find root (vertex with indegree 0 or specified root)
        var rootId = options.RootVertex ?? graph.Vertices
            .OrderBy(v => inDegree[v.Id])
            .ThenByDescending(v => adjList[v.Id].Count)
            .First()
            .Id;

        // BFS to assign levels
        var levels = new Dictionary<int, int>();
        var levelVertices = new Dictionary<int, List<int>>();
        var visited = new HashSet<int>();
        var queue = new Queue<int>();

        // The search marks vertices when they are enqueued, so each vertex's level is its shortest
        // hop distance from the root along adjacency-list edges.
        queue.Enqueue(rootId);
        levels[rootId] = 0;
        visited.Add(rootId);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            var level = levels[current];

            if (!levelVertices.ContainsKey(level))
                levelVertices[level] = new List<int>();
            levelVertices[level].Add(current);

            foreach (var neighbor in adjList[current])
            {
                if (!visited.Contains(neighbor))
                {
                    visited.Add(neighbor);
                    levels[neighbor] = level + 1;
                    queue.Enqueue(neighbor);
                }
            }
        }

        // Add unvisited vertices (disconnected components)
        foreach (var vertex in graph.Vertices)
        {
            // Each vertex the search missed opens a new level below the current deepest, because
            // maxLevel is recomputed after each addition. Example: if the search reached levels
            // 0–2, two missed vertices land on levels 3 and 4.
            if (!visited.Contains(vertex.Id))
            {
                var maxLevel = levelVertices.Keys.Count > 0 ? levelVertices.Keys.Max() : 0;
                levels[vertex.Id] = maxLevel + 1;
                if (!levelVertices.ContainsKey(maxLevel + 1))
                    levelVertices[maxLevel + 1] = new List<int>();
                levelVertices[maxLevel + 1].Add(vertex.Id);
            }
        }

        // Position vertices by level
        var maxLevel2 = levelVertices.Keys.Count > 0 ? levelVertices.Keys.Max() : 0;
        // The 2 × Scale span is divided over the gaps between levels, and Math.Max keeps a
        // root-only tree from dividing by zero. With Scale 1 and deepest level 2, levels sit at y
        // = 1, 0 and −1.
        var levelHeight = options.Scale * 2 / Math.Max(maxLevel2, 1);

        foreach (var level in levelVertices.Keys)
        {
            var vertices = levelVertices[level];
            // Dividing by count + 1 leaves a margin at both edges: three vertices with Scale 1 get
            // spacing 0.5 and x = −0.5, 0 and 0.5, while a lone vertex sits at x = 0.
            var spacing = options.Scale * 2 / (vertices.Count + 1);

            for (int i = 0; i < vertices.Count; i++)
            {
                var x = spacing * (i + 1) - options.Scale;
                var y = -level * levelHeight + options.Scale; // Top to bottom
                positions[vertices[i]] = (x, y);
            }
        }

        // Levels counts level indices 0 through the deepest, including the extra levels made for
        // unreached vertices.
        return new LayoutResult
        {
            Algorithm = "tree",
            Positions = positions,
            Width = options.Scale * 2,
            Height = options.Scale * 2,
            Iterations = 0,
            RootVertex = rootId,
            Levels = maxLevel2 + 1
        };
    }

    /// <summary>
    /// Splits vertices into two columns at x = −0.8·Scale and +0.8·Scale. A breadth-first
    /// two-colouring is tried first. If any edge joins two vertices of the same colour, the
    /// colouring is discarded and vertices are split by degree instead; IsBipartite records which
    /// path ran.
    /// </summary>
    private LayoutResult BipartiteLayout(Graph graph, LayoutOptions options)
    {
        var positions = new Dictionary<int, (double x, double y)>();
        var color = new Dictionary<int, int>();
        var adjList = graph.GetAdjacencyList();

        // Two-coloring to determine bipartite sets
        bool isBipartite = true;
        foreach (var vertex in graph.Vertices)
        {
            if (color.ContainsKey(vertex.Id)) continue;

            var queue = new Queue<int>();
            queue.Enqueue(vertex.Id);
            // Each uncoloured vertex starts a new component with colour 0, so every vertex has a
            // colour before the columns are built.
            color[vertex.Id] = 0;

            // Once a conflict is found, the search of the current component stops and later
            // components only colour their starting vertex, since the fallback below replaces all
            // colours.
            while (queue.Count > 0 && isBipartite)
            {
                var current = queue.Dequeue();

                foreach (var neighbor in adjList[current])
                {
                    if (!color.ContainsKey(neighbor))
                    {
                        // Neighbours take the opposite colour of the vertex that discovered them,
                        // so colours alternate with hop distance.
                        color[neighbor] = 1 - color[current];
                        queue.Enqueue(neighbor);
                    }
                    else if (color[neighbor] == color[current])
                    {
                        isBipartite = false;
                    }
                }
            }
        }

        if (!isBipartite)
        {
            // If not bipartite, split by degree
            color.Clear();
            var sortedVertices = graph.Vertices.Select(v => (v.Id, Degree: adjList[v.Id].Count))
                .OrderByDescending(x => x.Degree)
                .ToList();

            for (int i = 0; i < sortedVertices.Count; i++)
            {
                // The higher-degree half goes left. With five vertices, 5 / 2 = 2 by integer
                // division, so the two highest-degree vertices take colour 0 and the other three
                // colour 1. Ties keep graph order because the sort is stable.
                color[sortedVertices[i].Id] = i < sortedVertices.Count / 2 ? 0 : 1;
            }
        }

        // Position vertices in two columns
        var set0 = graph.Vertices.Where(v => color[v.Id] == 0).ToList();
        var set1 = graph.Vertices.Where(v => color[v.Id] == 1).ToList();

        // Each column spreads its vertices upward from the bottom with a margin of one spacing:
        // three vertices with Scale 1 sit at y = −0.5, 0 and 0.5, in graph order.
        var spacing0 = options.Scale * 2 / (set0.Count + 1);
        var spacing1 = options.Scale * 2 / (set1.Count + 1);

        for (int i = 0; i < set0.Count; i++)
        {
            positions[set0[i].Id] = (-options.Scale * 0.8, spacing0 * (i + 1) - options.Scale);
        }

        for (int i = 0; i < set1.Count; i++)
        {
            positions[set1[i].Id] = (options.Scale * 0.8, spacing1 * (i + 1) - options.Scale);
        }

        return new LayoutResult
        {
            Algorithm = "bipartite",
            Positions = positions,
            Width = options.Scale * 2,
            Height = options.Scale * 2,
            Iterations = 0,
            IsBipartite = isBipartite
        };
    }

    /// <summary>
    /// Floyd–Warshall all-pairs shortest paths in O(n³) time, returning a matrix indexed by
    /// position in graph.Vertices. Edge weights are used only when IsWeighted; otherwise every edge
    /// counts as one hop.
    /// </summary>
    private double[,] ComputeAllPairsShortestPaths(Graph graph)
    {
        var n = graph.VertexCount;
        var distances = new double[n, n];
        var vertexIndex = new Dictionary<int, int>();

        for (int i = 0; i < n; i++)
        {
            vertexIndex[graph.Vertices[i].Id] = i;
            for (int j = 0; j < n; j++)
            {
                // Unreachable pairs are marked with double.MaxValue / 2 rather than MaxValue.
                // Adding two markers then gives MaxValue instead of overflowing to infinity, and
                // such a sum never beats a real distance.
                distances[i, j] = i == j ? 0 : double.MaxValue / 2;
            }
        }

        // Initial distances from edges
        foreach (var edge in graph.Edges)
        {
            var i = vertexIndex[edge.Source];
            var j = vertexIndex[edge.Target];
            var weight = graph.IsWeighted ? edge.Weight : 1.0;
            // Math.Min keeps the lightest of parallel edges. Undirected edges fill both
            // directions, directed ones only source to target.
            distances[i, j] = Math.Min(distances[i, j], weight);
            if (!graph.IsDirected)
                distances[j, i] = Math.Min(distances[j, i], weight);
        }

        // Floyd-Warshall
        for (int k = 0; k < n; k++)
        {
            // k must be the outermost loop: after pass k, each entry is the shortest path that
            // uses only the first k + 1 vertices as intermediates. Example: on an unweighted path
            // a–b–c, the a–c entry drops from the unreachable marker to 1 + 1 = 2 when k reaches
            // b.
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    if (distances[i, k] + distances[k, j] < distances[i, j])
                    {
                        distances[i, j] = distances[i, k] + distances[k, j];
                    }
                }
            }
        }

        return distances;
    }
}
