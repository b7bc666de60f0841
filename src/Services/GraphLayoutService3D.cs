/*
 * Turns a graph into 3D coordinates keyed by vertex Id, for display. ComputeLayout picks one of
 * seven private arrangements by a lower-cased name and passes the options through. Each
 * arrangement builds its own position dictionary and returns it with a bounding box, a canonical
 * algorithm name and an iteration count that is nonzero only for the force-directed one. The
 * random and force-directed arrangements draw from a fresh generator seeded by the options, so the
 * same seed and vertex order repeat a layout; the others depend only on vertex order. Shared
 * helpers center positions, measure extents and compute breadth-first levels, and no state carries
 * between calls.
 */
using IgraphMcp.Models;

namespace IgraphMcp.Services;

/// <summary>
/// 3D graph layout algorithms for visualizing graphs in 3D space.
/// </summary>
public class GraphLayoutService3D
{
    private readonly Random _random = new();

    /// <summary>
    /// Compute 3D layout for a graph using the specified algorithm.
    /// </summary>
    public Layout3DResult ComputeLayout(Graph graph, string algorithm, Layout3DOptions? options = null)
    {
        // A null options argument gets all defaults: Scale 10, 500 iterations and cooling factor
        // 0.95.
        options ??= new Layout3DOptions();

        // Matching uses culture-sensitive lower-casing, and several aliases map to each
        // arrangement. Any unrecognised name falls back to force-directed rather than failing.
        return algorithm.ToLower() switch
        {
            "random" or "random3d" => Random3DLayout(graph, options),
            "sphere" or "spherical" => SphereLayout(graph, options),
            "force" or "force3d" or "fruchterman_reingold_3d" or "fr3d" => ForceDirected3DLayout(graph, options),
            "spiral" or "helix" => HelixLayout(graph, options),
            "grid3d" or "cube" => CubeGridLayout(graph, options),
            "cylinder" => CylinderLayout(graph, options),
            "layered" or "hierarchical3d" => LayeredLayout(graph, options),
            _ => ForceDirected3DLayout(graph, options) // Default to force-directed
        };
    }

    /// <summary>
    /// Random 3D layout - positions vertices randomly in a cube.
    /// </summary>
    private Layout3DResult Random3DLayout(Graph graph, Layout3DOptions options)
    {
        // Without a seed the tick count is used, so two unseeded calls usually differ. With a
        // seed, the same vertex order gives the same positions.
        var rng = new Random(options.Seed ?? Environment.TickCount);
        var positions = new Dictionary<int, (double x, double y, double z)>();

        double scale = options.Scale;
        foreach (var vertex in graph.Vertices)
        {
            double x, y, z;
            // Rejection sampling draws in the cube [-1,1]³ and retries until the point is inside
            // the unit ball, which keeps points uniform in the ball. About π/6, roughly 52%, of
            // draws are accepted.
            do
            {
                x = rng.NextDouble() * 2 - 1;
                y = rng.NextDouble() * 2 - 1;
                z = rng.NextDouble() * 2 - 1;
            } while (x * x + y * y + z * z > 1); // Keep within unit sphere

            // Scaling after sampling keeps every point within Scale of the origin, so the fixed
            // cube box below always contains it, though the box is usually looser than the points.
            positions[vertex.Id] = (x * scale, y * scale, z * scale);
        }

        return new Layout3DResult
        {
            Algorithm = "random3d",
            Positions = positions,
            BoundingBox = (-scale, -scale, -scale, scale, scale, scale),
            Iterations = 0
        };
    }

    /// <summary>
    /// Spherical layout - positions vertices on a sphere surface.
    /// </summary>
    private Layout3DResult SphereLayout(Graph graph, Layout3DOptions options)
    {
        var positions = new Dictionary<int, (double x, double y, double z)>();
        int n = graph.VertexCount;
        double scale = options.Scale;

        // Use Fibonacci lattice for even distribution on sphere
        double goldenRatio = (1 + Math.Sqrt(5)) / 2;
        double angleIncrement = 2 * Math.PI * goldenRatio;

        for (int i = 0; i < n; i++)
        {
            // Theta runs from π at i = 0 (z = -scale) to 0 at i = n-1 (z = +scale), so heights are
            // evenly spaced. A single vertex gets acos(0) = π/2 and sits on the equator at (scale,
            // 0, 0).
            var vertex = graph.Vertices[i];

            // Fibonacci sphere algorithm
            double theta = Math.Acos(n > 1 ? 2 * ((double)i / (n - 1)) - 1 : 0);
            // Each step turns by 2π times the golden ratio, about 10.17 radians, so successive
            // points never line up in longitude.
            double phi = angleIncrement * i;

            double x = scale * Math.Sin(theta) * Math.Cos(phi);
            double y = scale * Math.Sin(theta) * Math.Sin(phi);
            double z = scale * Math.Cos(theta);

            positions[vertex.Id] = (x, y, z);
        }

        return new Layout3DResult
        {
            Algorithm = "sphere",
            Positions = positions,
            BoundingBox = (-scale, -scale, -scale, scale, scale, scale),
            Iterations = 0
        };
    }

    /// <summary>
    /// 3D Force-directed layout using Fruchterman-Reingold algorithm.
    /// </summary>
    private Layout3DResult ForceDirected3DLayout(Graph graph, Layout3DOptions options)
    {
        int n = graph.VertexCount;

        // Zero or one vertex returns early: a lone vertex is placed at the origin with a unit box,
        // and the simulation only runs with at least two vertices.
        if (n == 0)
            return EmptyLayout("force3d");

        if (n == 1)
        {
            return new Layout3DResult
            {
                Algorithm = "force3d",
                Positions = new Dictionary<int, (double, double, double)> { { graph.Vertices[0].Id, (0, 0, 0) } },
                BoundingBox = (-1, -1, -1, 1, 1, 1),
                Iterations = 0
            };
        }

        var rng = new Random(options.Seed ?? Environment.TickCount);

        // Initialize positions randomly in a sphere
        var positions = new Dictionary<int, (double x, double y, double z)>();
        var velocities = new Dictionary<int, (double x, double y, double z)>();

        foreach (var vertex in graph.Vertices)
        {
            // Random point inside sphere
            double theta = rng.NextDouble() * 2 * Math.PI;
            double phi = Math.Acos(2 * rng.NextDouble() - 1);
            // Taking the cube root of a uniform draw makes the radius density grow with r², so
            // start points are uniform through the ball of radius Scale instead of crowding the
            // center. Taking acos of a uniform value does the same for the polar angle.
            double r = Math.Pow(rng.NextDouble(), 1.0 / 3.0) * options.Scale;

            positions[vertex.Id] = (
                r * Math.Sin(phi) * Math.Cos(theta),
                r * Math.Sin(phi) * Math.Sin(theta),
                r * Math.Cos(phi)
            );
            velocities[vertex.Id] = (0, 0, 0);
        }

        // Build adjacency set
        var adjacencySet = BuildAdjacencySet(graph);

        // Calculate optimal distance (k) based on volume and vertex count
        double volume = Math.Pow(2 * options.Scale, 3);
        // Worked default: Scale 10 gives volume 20³ = 8000. With 8 vertices that is 1000 per
        // vertex, whose cube root is 10, halved to k = 5, so k2 = 25.
        double k = options.OptimalDistance ?? Math.Pow(volume / n, 1.0 / 3.0) * 0.5;
        double k2 = k * k;

        // Temperature for simulated annealing
        double temperature = options.InitialTemperature ?? options.Scale * 0.5;
        // Temperature caps how far any vertex may move in one iteration. It starts at Scale/2 and
        // shrinks geometrically: 5 × 0.95^n reaches the 0.001 floor after about 166 iterations,
        // and from then on steps stay tiny but never reach zero.
        double coolingFactor = options.CoolingFactor ?? 0.95;
        double minTemperature = 0.001;
        int iterations = options.Iterations ?? 500;

        // Each iteration computes all forces from the current positions and only then moves
        // vertices, so moves within one pass do not affect each other's forces. Repulsion visits
        // every ordered pair, which makes each pass quadratic in the vertex count.
        for (int iter = 0; iter < iterations; iter++)
        {
            // Calculate repulsive forces (all pairs)
            var forces = new Dictionary<int, (double x, double y, double z)>();
            foreach (var v in graph.Vertices)
            {
                forces[v.Id] = (0, 0, 0);
            }

            // Repulsive forces between all vertices
            foreach (var v1 in graph.Vertices)
            {
                foreach (var v2 in graph.Vertices)
                {
                    // Each ordered pair adds a push only to v1, so every vertex is pushed by every
                    // other vertex exactly once.
                    if (v1.Id == v2.Id) continue;

                    var (x1, y1, z1) = positions[v1.Id];
                    var (x2, y2, z2) = positions[v2.Id];

                    double dx = x1 - x2;
                    double dy = y1 - y2;
                    double dz = z1 - z2;
                    double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                    // Clamping the distance to 0.01 keeps near-coincident vertices from producing
                    // unbounded force. For exactly coincident vertices the direction components
                    // are all zero, so that pair adds no push.
                    if (dist < 0.01) dist = 0.01; // Avoid division by zero

                    // Repulsion force = k^2 / distance
                    double repulsion = k2 / dist;
                    double fx = (dx / dist) * repulsion;
                    double fy = (dy / dist) * repulsion;
                    double fz = (dz / dist) * repulsion;

                    var f = forces[v1.Id];
                    forces[v1.Id] = (f.x + fx, f.y + fy, f.z + fz);
                }
            }

            // Attractive forces for edges
            foreach (var edge in graph.Edges)
            {
                // Every edge endpoint must be a vertex Id present in positions; otherwise this
                // dictionary lookup throws KeyNotFoundException.
                var (x1, y1, z1) = positions[edge.Source];
                var (x2, y2, z2) = positions[edge.Target];

                // The vector dx points from source to target. Adding the force to the source and
                // subtracting it from the target pulls both ends together by equal and opposite
                // amounts.
                double dx = x2 - x1;
                double dy = y2 - y1;
                double dz = z2 - z1;
                double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                if (dist < 0.01) dist = 0.01;

                // Attraction force = distance^2 / k (modified by edge weight if weighted)
                double weightFactor = graph.IsWeighted ? Math.Max(0.1, edge.Weight) : 1.0;
                // Attraction grows with the square of the length while repulsion falls as 1/d. For
                // a lone pair, balancing 0.5·d²/k against k²/d gives d = k × 2^(1/3), about 6.3
                // when k is 5. In weighted graphs, weights below 0.1 are raised to 0.1 so light
                // edges still pull.
                double attraction = (dist * dist / k) * weightFactor * 0.5;
                double fx = (dx / dist) * attraction;
                double fy = (dy / dist) * attraction;
                double fz = (dz / dist) * attraction;

                var f1 = forces[edge.Source];
                var f2 = forces[edge.Target];

                forces[edge.Source] = (f1.x + fx, f1.y + fy, f1.z + fz);
                forces[edge.Target] = (f2.x - fx, f2.y - fy, f2.z - fz);
            }

            // Apply forces with temperature-limited displacement
            foreach (var vertex in graph.Vertices)
            {
                var (fx, fy, fz) = forces[vertex.Id];
                double forceMag = Math.Sqrt(fx * fx + fy * fy + fz * fz);

                // Forces at or below 0.01 are treated as zero and leave the vertex where it is.
                if (forceMag > 0.01)
                {
                    // Limit displacement by temperature
                    double displacement = Math.Min(temperature, forceMag) / forceMag;

                    // The step length is min(temperature, force) along the force direction. A
                    // force of 20 at temperature 5 gives factor 0.25 and a 5-unit move, while a
                    // force of 2 moves the full 2 units.
                    var pos = positions[vertex.Id];
                    positions[vertex.Id] = (
                        pos.x + fx * displacement,
                        pos.y + fy * displacement,
                        pos.z + fz * displacement
                    );
                }
            }

            // Cool down
            temperature = Math.Max(minTemperature, temperature * coolingFactor);
        }

        // Center the layout
        CenterLayout(positions);

        // Calculate bounding box
        var bbox = ComputeBoundingBox(positions, options.Scale);

        // The box is measured from the centered positions rather than fixed, so it fits the points
        // tightly and can extend beyond ±Scale.
        return new Layout3DResult
        {
            Algorithm = "force3d",
            Positions = positions,
            BoundingBox = bbox,
            Iterations = iterations
        };
    }

    /// <summary>
    /// Helix layout - arranges vertices along a 3D helix/spiral.
    /// </summary>
    private Layout3DResult HelixLayout(Graph graph, Layout3DOptions options)
    {
        var positions = new Dictionary<int, (double x, double y, double z)>();
        int n = graph.VertexCount;
        double scale = options.Scale;

        // Helix parameters
        double turns = options.HelixTurns ?? Math.Max(2, n / 10.0);
        // Default turns are n/10 but never below 2. With Scale 10 and 50 vertices that is 5 turns
        // on radius 5 over heights -10 to 10; vertex 25 sits at t = 25/49 ≈ 0.51, angle ≈ 16
        // radians, z ≈ 0.2.
        double radius = scale * 0.5;
        double height = scale * 2;

        for (int i = 0; i < n; i++)
        {
            var vertex = graph.Vertices[i];
            // t spans 0 to 1 inclusive, so the first and last vertices land exactly on the bottom
            // and top ends. A single vertex gets t = 0 and sits at the bottom, z = -scale.
            double t = n > 1 ? (double)i / (n - 1) : 0;
            double angle = t * turns * 2 * Math.PI;

            double x = radius * Math.Cos(angle);
            double y = radius * Math.Sin(angle);
            double z = (t - 0.5) * height;

            positions[vertex.Id] = (x, y, z);
        }

        return new Layout3DResult
        {
            Algorithm = "helix",
            Positions = positions,
            BoundingBox = (-radius, -radius, -height / 2, radius, radius, height / 2),
            Iterations = 0
        };
    }

    /// <summary>
    /// Cube grid layout - arranges vertices in a 3D cube grid.
    /// </summary>
    private Layout3DResult CubeGridLayout(Graph graph, Layout3DOptions options)
    {
        var positions = new Dictionary<int, (double x, double y, double z)>();
        int n = graph.VertexCount;
        double scale = options.Scale;

        // Calculate grid dimensions (cube root rounded up)
        int side = (int)Math.Ceiling(Math.Pow(n, 1.0 / 3.0));
        // Side length is the rounded-up cube root: 10 vertices need side 3, and with Scale 10 the
        // spacing is 20/2 = 10, giving coordinates -10, 0 and 10 on each axis. The Max guard keeps
        // a single vertex (side 1) from dividing by zero, and that vertex lands at the origin.
        double spacing = scale * 2 / Math.Max(1, side - 1);

        int count = 0;
        // x varies fastest, then y, then z, so the grid fills layer by layer from the bottom. With
        // 10 vertices the first 9 fill z = 0 and the tenth starts the next layer alone. With no
        // vertices, side is 0 and nothing is placed.
        for (int z = 0; z < side && count < n; z++)
        {
            for (int y = 0; y < side && count < n; y++)
            {
                for (int x = 0; x < side && count < n; x++, count++)
                {
                    var vertex = graph.Vertices[count];
                    positions[vertex.Id] = (
                        (x - (side - 1) / 2.0) * spacing,
                        (y - (side - 1) / 2.0) * spacing,
                        (z - (side - 1) / 2.0) * spacing
                    );
                }
            }
        }

        return new Layout3DResult
        {
            Algorithm = "cube",
            Positions = positions,
            BoundingBox = (-scale, -scale, -scale, scale, scale, scale),
            Iterations = 0
        };
    }

    /// <summary>
    /// Cylinder layout - arranges vertices on a cylinder surface.
    /// </summary>
    private Layout3DResult CylinderLayout(Graph graph, Layout3DOptions options)
    {
        var positions = new Dictionary<int, (double x, double y, double z)>();
        int n = graph.VertexCount;
        double scale = options.Scale;
        double radius = scale * 0.6;
        double height = scale * 2;

        // Arrange in rings
        int rings = (int)Math.Ceiling(Math.Sqrt(n / Math.PI));
        // Ring count grows with √(n/π). For example, 20 vertices give √6.37 ≈ 2.5, so 3 rings of
        // up to ceil(20/3) = 7 vertices, filled as 7, 7 and 6.
        int perRing = (int)Math.Ceiling((double)n / rings);

        int count = 0;
        for (int ring = 0; ring < rings && count < n; ring++)
        {
            // Rings are spread evenly from z = -scale to z = +scale, and a single ring sits at z =
            // 0.
            double z = rings > 1 ? ((double)ring / (rings - 1) - 0.5) * height : 0;
            int inRing = Math.Min(perRing, n - count);

            for (int i = 0; i < inRing && count < n; i++, count++)
            {
                var vertex = graph.Vertices[count];
                // Dividing by this ring's own count spreads a shorter final ring evenly around the
                // full circle.
                double angle = 2 * Math.PI * i / inRing;

                positions[vertex.Id] = (
                    radius * Math.Cos(angle),
                    radius * Math.Sin(angle),
                    z
                );
            }
        }

        return new Layout3DResult
        {
            Algorithm = "cylinder",
            Positions = positions,
            BoundingBox = (-radius, -radius, -height / 2, radius, radius, height / 2),
            Iterations = 0
        };
    }

    /// <summary>
    /// Layered layout - arranges vertices in 3D layers based on BFS distance.
    /// </summary>
    private Layout3DResult LayeredLayout(Graph graph, Layout3DOptions options)
    {
        var positions = new Dictionary<int, (double x, double y, double z)>();
        int n = graph.VertexCount;

        if (n == 0)
            return EmptyLayout("layered");

        double scale = options.Scale;

        // Compute BFS levels (starting from highest degree vertex)
        var levels = ComputeBfsLevels(graph);
        // The level map is non-empty whenever n > 0, because unreached vertices are also given
        // level 0. When maxLevel is 0, the Max(1, …) guard below gives spacing 2·scale, and every
        // vertex sits at z = 0.
        int maxLevel = levels.Values.Max();

        // Group by level
        var levelGroups = graph.Vertices
            .GroupBy(v => levels.GetValueOrDefault(v.Id, 0))
            .OrderBy(g => g.Key)
            .ToList();

        // Layout each level
        double layerSpacing = scale * 2 / Math.Max(1, maxLevel);

        // Worked layout: Scale 10 and maxLevel 4 give layer spacing 5, so level 0 sits at z = -10
        // and level 4 at z = +10. The radius grows 10% per level: 5 at level 0 and 7 at level 4.
        foreach (var group in levelGroups)
        {
            int z = group.Key;
            var vertices = group.ToList();
            int count = vertices.Count;

            // Arrange vertices of each layer on a circle
            for (int i = 0; i < count; i++)
            {
                var vertex = vertices[i];
                // Angles use i/count rather than i/(count-1), so the last vertex stops one step
                // short of the first instead of landing on it.
                double t = count > 1 ? (double)i / count : 0;
                double angle = t * 2 * Math.PI;

                // Position within layer using radius based on layer
                double radius = scale * 0.5 * (1 + z * 0.1);
                double x = radius * Math.Cos(angle);
                double y = radius * Math.Sin(angle);
                double zPos = (z - maxLevel / 2.0) * layerSpacing;

                positions[vertex.Id] = (x, y, zPos);
            }
        }

        return new Layout3DResult
        {
            Algorithm = "layered",
            Positions = positions,
            BoundingBox = (-scale, -scale, -scale, scale, scale, scale),
            Iterations = 0
        };
    }

    #region Helper Methods

    /// <summary>
    /// Shared result for graphs with no vertices: empty positions and a unit box.
    /// </summary>
    private Layout3DResult EmptyLayout(string algorithm)
    {
        return new Layout3DResult
        {
            Algorithm = algorithm,
            Positions = new Dictionary<int, (double, double, double)>(),
            BoundingBox = (-1, -1, -1, 1, 1, 1),
            Iterations = 0
        };
    }

    /// <summary>
    /// Records each edge as an ordered pair, and also in reverse when the graph is undirected, so
    /// membership tests ignore direction there.
    /// </summary>
    private HashSet<(int, int)> BuildAdjacencySet(Graph graph)
    {
        var set = new HashSet<(int, int)>();
        foreach (var edge in graph.Edges)
        {
            set.Add((edge.Source, edge.Target));
            if (!graph.IsDirected)
                set.Add((edge.Target, edge.Source));
        }
        return set;
    }

    private void CenterLayout(Dictionary<int, (double x, double y, double z)> positions)
    {
        // Shifts every position by the mean so the centroid lands at the origin. The keys are
        // copied first so the loop does not enumerate the dictionary it is overwriting.
        if (positions.Count == 0) return;

        double cx = positions.Values.Average(p => p.x);
        double cy = positions.Values.Average(p => p.y);
        double cz = positions.Values.Average(p => p.z);

        foreach (var key in positions.Keys.ToList())
        {
            var (x, y, z) = positions[key];
            positions[key] = (x - cx, y - cy, z - cz);
        }
    }

    private (double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        ComputeBoundingBox(Dictionary<int, (double x, double y, double z)> positions, double defaultScale)
    {
        // The fallback cube of ±defaultScale is returned only for an empty layout. Otherwise the
        // box is the exact per-axis minimum and maximum.
        if (positions.Count == 0)
            return (-defaultScale, -defaultScale, -defaultScale, defaultScale, defaultScale, defaultScale);

        var minX = positions.Values.Min(p => p.x);
        var maxX = positions.Values.Max(p => p.x);
        var minY = positions.Values.Min(p => p.y);
        var maxY = positions.Values.Max(p => p.y);
        var minZ = positions.Values.Min(p => p.z);
        var maxZ = positions.Values.Max(p => p.z);

        return (minX, minY, minZ, maxX, maxY, maxZ);
    }

    /// <summary>
    /// Computes breadth-first levels from the vertex with the most incident edges.
    /// OrderByDescending is stable, so ties go to the earliest vertex in Vertices, and a self-loop
    /// counts once. Degree counting scans all edges for each vertex.
    /// </summary>
    private Dictionary<int, int> ComputeBfsLevels(Graph graph)
    {
        var levels = new Dictionary<int, int>();
        var visited = new HashSet<int>();
        var queue = new Queue<int>();

        // Start from highest degree vertex
        var start = graph.Vertices.OrderByDescending(v =>
            graph.Edges.Count(e => e.Source == v.Id || e.Target == v.Id))
            .FirstOrDefault();

        // A graph with no vertices gives an empty level map.
        if (start == null) return levels;

        queue.Enqueue(start.Id);
        levels[start.Id] = 0;
        visited.Add(start.Id);

        var adjacency = new Dictionary<int, List<int>>();
        foreach (var v in graph.Vertices)
            adjacency[v.Id] = new List<int>();

        foreach (var edge in graph.Edges)
        {
            // Directed graphs are walked only along outgoing edges, so vertices reachable only
            // against edge direction stay unvisited. An endpoint missing from Vertices makes this
            // lookup throw.
            adjacency[edge.Source].Add(edge.Target);
            if (!graph.IsDirected)
                adjacency[edge.Target].Add(edge.Source);
        }

        while (queue.Count > 0)
        {
            var vertex = queue.Dequeue();
            int level = levels[vertex];

            foreach (var neighbor in adjacency[vertex])
            {
                // Marking a vertex visited when it is enqueued, not when it is dequeued, keeps it
                // from being queued twice and fixes its level at the shortest hop count from the
                // start.
                if (!visited.Contains(neighbor))
                {
                    visited.Add(neighbor);
                    levels[neighbor] = level + 1;
                    queue.Enqueue(neighbor);
                }
            }
        }

        // Assign level 0 to unvisited vertices
        foreach (var v in graph.Vertices)
        {
            // Vertices in other components, or unreachable in a directed graph, get level 0 and so
            // share the start vertex's layer.
            if (!levels.ContainsKey(v.Id))
                levels[v.Id] = 0;
        }

        return levels;
    }

    #endregion
}

/// <summary>
/// Result of 3D layout computation.
/// </summary>
public class Layout3DResult
{
    /// <summary>
    /// Canonical name of the arrangement that ran, for example "force3d" even when "fr3d" was
    /// requested.
    /// </summary>
    public string Algorithm { get; set; } = "";
    /// <summary>
    /// Keyed by vertex Id; a vertex listed twice keeps only its last position.
    /// </summary>
    public Dictionary<int, (double x, double y, double z)> Positions { get; set; } = new();
    /// <summary>
    /// Minimum corner first, then maximum corner. Most arrangements derive it from Scale;
    /// force-directed measures it from the positions.
    /// </summary>
    public (double minX, double minY, double minZ, double maxX, double maxY, double maxZ) BoundingBox { get; set; }
    /// <summary>
    /// Number of force-directed passes run; 0 for the other arrangements and for graphs with fewer
    /// than two vertices.
    /// </summary>
    public int Iterations { get; set; }
}

/// <summary>
/// Options for 3D layout algorithms.
/// </summary>
public class Layout3DOptions
{
    /// <summary>
    /// Scale of the layout.
    /// </summary>
    public double Scale { get; set; } = 10.0;

    /// <summary>
    /// Random seed for reproducibility.
    /// </summary>
    public int? Seed { get; set; }

    /// <summary>
    /// Number of iterations for iterative algorithms.
    /// </summary>
    public int? Iterations { get; set; } = 500;

    /// <summary>
    /// Optimal distance between vertices (for force-directed).
    /// </summary>
    public double? OptimalDistance { get; set; }

    /// <summary>
    /// Initial temperature for simulated annealing.
    /// </summary>
    public double? InitialTemperature { get; set; }

    /// <summary>
    /// Cooling factor for temperature decay.
    /// </summary>
    public double? CoolingFactor { get; set; } = 0.95;

    /// <summary>
    /// Number of helix turns (for helix layout).
    /// </summary>
    public double? HelixTurns { get; set; }
}
