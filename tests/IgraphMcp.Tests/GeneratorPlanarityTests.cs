/*
 * Tests the graph generators, the planarity checks and the pattern matcher through a shared
 * TestHost. Each tool is called by action name with an anonymous parameter object, and the test
 * reads fields from the JSON answer. Generators answer with a graphId that later planarity,
 * structure and measure calls take as input, so each test builds its graphs before it queries
 * them. Expected values come from standard facts about the named graphs, such as edge counts,
 * girth and triangle counts.
 */
using System.Text.Json;
using IgraphMcp.Tools;

namespace IgraphMcp.Tests;

/// <summary>Jobs 18-20: generators, planarity and pattern matching.</summary>
public class GeneratorPlanarityTests
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so each test gets its own host and
    /// its own graph ids.
    /// </summary>
    private readonly TestHost _host = new();

    /// <summary>
    /// Callers pass either an anonymous object or the string "{}" for generators that take no
    /// settings.
    /// </summary>
    private JsonElement Generate(string action, object parameters) =>
        TestHost.Call(_host.Tool<GeneratorTools>().Generators, action, parameters);

    private JsonElement Planarity(string action, int graphId) =>
        TestHost.Call(_host.Tool<PlanarityTools>().Planarity, action, new { graphId });

    /// <summary>The 4x4 grid: each vertex joined to its right and lower neighbours.</summary>
    private static readonly (int, int)[] Grid4x4 = Enumerable.Range(0, 16).SelectMany(v => new[] { (v, v + 1), (v, v + 4) })
        .Where(e => e.Item2 < 16 && (e.Item2 != e.Item1 + 1 || e.Item2 % 4 != 0)).ToArray();

    /// <summary>
    /// Shorthand for the is_planar verdict, which most tests below compare against.
    /// </summary>
    private bool IsPlanar(int graphId) => Planarity("is_planar", graphId).GetProperty("isPlanar").GetBoolean();

    [Fact]
    public void Generators_give_the_named_graphs()
    {
        // The 3-cube has 2^3 = 8 vertices, each of degree 3, which gives 8·3/2 = 12 edges.
        var cube = Generate("hypercube", new { dimension = 3 });
        Assert.Equal((8, 12, 3), (cube.GetProperty("vertices").GetInt32(), cube.GetProperty("edges").GetInt32(), cube.GetProperty("regularDegree").GetInt32()));
        // Offsets 1 and 2 on 6 vertices join each vertex to the vertices at ±1 and ±2, so each
        // degree is 4 and there are 6·4/2 = 12 edges.
        Assert.Equal(12, Generate("circulant", new { vertices = 6, offsets = new[] { 1, 2 } }).GetProperty("edges").GetInt32());
        // The Heawood graph is cubic on 14 vertices, so it has 14·3/2 = 21 edges.
        Assert.Equal(21, Generate("heawood", "{}").GetProperty("edges").GetInt32());
        // The cubic cage of girth 6 is the 14-vertex Heawood graph, so the 16-vertex Möbius–Kantor
        // graph and the 18-vertex Pappus graph are both expected to be reported as not cages.
        Assert.False(Generate("mobius_kantor", "{}").GetProperty("cageProperties").GetProperty("isCage").GetBoolean());
        Assert.False(Generate("pappus", "{}").GetProperty("cageProperties").GetProperty("isCage").GetBoolean());

        // The Tutte graph is cubic on 46 vertices, so it has 46·3/2 = 69 edges.
        var tutte = Generate("tutte", "{}");
        Assert.Equal((46, 69), (tutte.GetProperty("vertices").GetInt32(), tutte.GetProperty("edges").GetInt32()));
        var id = tutte.GetProperty("graphId").GetInt32();
        // Equal minimum and maximum degrees of 3 confirm that the generated graph is cubic.
        var degrees = TestHost.Call(_host.Grouped.Measure, "raw_degrees", new { graphId = id });
        Assert.Equal((3, 3), (degrees.GetProperty("minDegree").GetInt32(), degrees.GetProperty("maxDegree").GetInt32()));
        var structure = _host.Tool<GraphStructureTools>();
        // The Tutte graph has girth 4 and is planar, and both facts are checked on the same id.
        Assert.Equal(4, TestHost.Call(structure.Structure, "girth", new { graphId = id }).GetProperty("girth").GetInt32());
        Assert.True(IsPlanar(id));
    }

    [Fact]
    public void Planarity_of_graphs_beyond_ten_vertices_uses_the_left_right_test()
    {
        // The Heawood graph (14 vertices) and the Tutte–Coxeter graph (30 vertices) are nonplanar
        // cubic graphs with more than ten vertices.
        Assert.False(IsPlanar(Generate("heawood", "{}").GetProperty("graphId").GetInt32()));
        Assert.False(IsPlanar(Generate("tutte_coxeter", "{}").GetProperty("graphId").GetInt32()));

        // Petersen uses ids 0–9. The added vertex 10 hangs off vertex 0, which lifts the count to
        // 11 while keeping the nonplanar Petersen subgraph.
        var petersen = _host.Graph(new { graphType = "petersen" });
        TestHost.Call(_host.Grouped.Build, "add_vertices", new { graphId = petersen, count = 1 });
        TestHost.Call(_host.Grouped.Build, "add_edges", new { graphId = petersen, edgesJson = "[{\"source\":0,\"target\":10}]" });
        Assert.False(IsPlanar(petersen));

        // K3,3 with every edge subdivided, and the 4x4 grid.
        var subdivided = new List<(int, int)>();
        // K3,3 takes ids 0–2 and 3–5. Each of its 9 edges gets a fresh middle vertex from 6
        // upward, so next ends at 15. The result has 15 vertices and 18 edges, and it is still
        // nonplanar.
        int next = 6;
        for (int a = 0; a < 3; a++)
            for (int b = 3; b < 6; b++, next++)
                subdivided.AddRange(new[] { (a, next), (next, b) });
        Assert.False(IsPlanar(_host.Edges(next, subdivided.ToArray())));
        // In Grid4x4, a (v, v+1) edge is kept only within a row: the filter drops pairs such as
        // (3, 4), where v+1 is a multiple of 4, and drops any v+4 past 15.
        Assert.True(IsPlanar(_host.Edges(16, Grid4x4)));
    }

    [Fact]
    public void Planarity_of_random_graphs_of_11_and_12_vertices_agrees_with_the_minor_search()
    {
        // Seed 3 makes the six random graphs the same on every run.
        var random = new Random(3);
        var verdicts = new HashSet<bool>();
        for (int round = 0; round < 6; round++)
        {
            // The vertex count alternates between 11 and 12 across the rounds.
            int n = 11 + round % 2;
            // Each vertex v ≥ 1 joins a random earlier vertex, which gives a connected spanning
            // tree of n−1 edges stored as (smaller, larger).
            var edges = Enumerable.Range(1, n - 1).Select(v => (random.Next(v), v)).ToHashSet();
            // The target edge count grows with the round: round 0 with n = 11 stops at 15 edges,
            // and round 5 with n = 12 stops at 31. That exceeds the planar limit 3n−6 = 30, so at
            // least that graph is nonplanar.
            while (edges.Count < n + 4 + 3 * round)
            {
                int a = random.Next(n), b = random.Next(n);
                // Loops are skipped. Storing each pair in order lets the HashSet drop repeated
                // edges.
                if (a != b)
                    edges.Add((Math.Min(a, b), Math.Max(a, b)));
            }
            var id = _host.Edges(n, edges.ToArray());
            verdicts.Add(IsPlanar(id));
            // A graph should be planar exactly when no Kuratowski subgraph is found.
            Assert.Equal(IsPlanar(id), !Planarity("find_kuratowski", id).GetProperty("foundKuratowski").GetBoolean());
        }
        // Both verdicts occurring shows that the rounds covered planar and nonplanar graphs.
        Assert.Equal(2, verdicts.Count);
    }

    [Fact]
    public void Planarity_answers_for_small_graphs_and_bounds()
    {
        var k33 = _host.Graph(new { graphType = "bipartite" });
        Assert.False(IsPlanar(k33));
        Assert.Equal("K₃,₃", Planarity("find_kuratowski", k33).GetProperty("obstructionType").GetString());
        Assert.False(Planarity("is_outerplanar", k33).GetProperty("isOuterplanar").GetBoolean());
        // For a triangle-free graph, Euler's bound gives genus ≥ (m − 2n + 4)/4 = (9 − 12 + 4)/4 =
        // 0.25, which rounds up to 1.
        Assert.Equal(1, Planarity("estimate_genus", k33).GetProperty("lowerBound").GetInt32());

        // A zero crossing-number bound says nothing of planarity.
        var bound = Planarity("crossing_number_bound", k33);
        // The count bound m − (3n − 6) = 9 − 12 is negative, so it becomes 0, even though K3,3
        // needs one crossing.
        Assert.Equal(0, bound.GetProperty("lowerBound").GetInt32());
        Assert.Equal(JsonValueKind.Null, bound.GetProperty("isPlanar").ValueKind);
        // A single edge also gives a bound of 0.
        Assert.Equal(0, Planarity("crossing_number_bound", _host.Edges(2, new[] { (0, 1) })).GetProperty("lowerBound").GetInt32());

        // At 30 vertices the Kuratowski search declines with a "too large" reason instead of
        // answering, even though the graph is nonplanar.
        var large = Planarity("find_kuratowski", Generate("tutte_coxeter", "{}").GetProperty("graphId").GetInt32());
        Assert.False(large.GetProperty("foundKuratowski").GetBoolean());
        Assert.Contains("too large", large.GetProperty("reason").GetString());
    }

    [Fact]
    public void Outerplanarity_above_15_vertices_tests_the_graph_with_an_apex()
    {
        // A graph is outerplanar exactly when adding one vertex joined to all others leaves it
        // planar. Every graph in this test has at least 16 vertices.
        bool Outerplanar(int id) => Planarity("is_outerplanar", id).GetProperty("isOuterplanar").GetBoolean();
        // The 4×4 grid contains a K2,3 minor, so it is not outerplanar.
        Assert.False(Outerplanar(_host.Edges(16, Grid4x4)));
        Assert.False(Outerplanar(Generate("tutte_coxeter", "{}").GetProperty("graphId").GetInt32()));
        Assert.False(Outerplanar(Generate("tutte", "{}").GetProperty("graphId").GetInt32()));
        // A K4 on vertices 0–3, with 12 isolated vertices to reach 16, is not outerplanar.
        Assert.False(Outerplanar(_host.Edges(16, new[] { (0, 1), (0, 2), (0, 3), (1, 2), (1, 3), (2, 3) })));
        // A plain 20-cycle is outerplanar.
        Assert.True(Outerplanar(_host.Edges(20, Enumerable.Range(0, 20).Select(v => (v, (v + 1) % 20)).ToArray())));
        // The fan joins hub 0 to vertices 1–19 and runs the path 1–2–…–19, so every vertex lies on
        // the outer face.
        var fan = Enumerable.Range(1, 19).Select(v => (0, v)).Concat(Enumerable.Range(1, 18).Select(v => (v, v + 1)));
        Assert.True(Outerplanar(_host.Edges(20, fan.ToArray())));
    }

    [Fact]
    public void Patterns_find_triangles_in_k5_and_none_in_k33()
    {
        var patterns = _host.Tool<PatternMatchingTools>();
        var triangle = _host.Edges(3, new[] { (0, 1), (1, 2), (0, 2) });
        var k5 = _host.Graph(new { graphType = "k5" });
        // K5 has 10 triangles. Each one maps onto the pattern in 3! = 6 ways, giving 60 ordered
        // occurrences (5·4·3).
        Assert.Equal(60, TestHost.Call(patterns.Patterns, "count_patterns", new { graphId = k5, patternGraphId = triangle }).GetProperty("occurrences").GetInt32());
        Assert.True(TestHost.Call(patterns.Patterns, "find_pattern", new { graphId = k5, patternGraphId = triangle }).GetProperty("success").GetBoolean());
        var k33 = _host.Graph(new { graphType = "bipartite" });
        // K3,3 is bipartite, so it has no odd cycle and no triangle.
        Assert.False(TestHost.Call(patterns.Patterns, "contains_pattern", new { graphId = k33, patternGraphId = triangle }).GetProperty("found").GetBoolean());
        var path3 = _host.Edges(3, new[] { (0, 1), (1, 2) });
        // Every pair in K5 is adjacent, so no three vertices induce a path without its closing
        // edge.
        Assert.Equal(0, TestHost.Call(patterns.Patterns, "find_induced_pattern", new { graphId = k5, patternGraphId = path3 }).GetProperty("matchCount").GetInt32());
    }

    [Fact]
    public void Patterns_in_directed_graphs_keep_each_edge_direction()
    {
        var patterns = _host.Tool<PatternMatchingTools>();
        int Count(int graphId, int patternGraphId) =>
            TestHost.Call(patterns.Patterns, "count_patterns", new { graphId, patternGraphId }).GetProperty("occurrences").GetInt32();
        var cycle = _host.Edges(3, new[] { (0, 1), (1, 2), (2, 0) }, directed: true);
        var arc = _host.Edges(2, new[] { (0, 1) }, directed: true);
        var path = _host.Edges(3, new[] { (0, 1), (1, 2) }, directed: true);
        // Each of the cycle's three arcs matches the single-arc pattern once.
        Assert.Equal(3, Count(cycle, arc));
        // The opposite arcs 0→1 and 1→0 count as two matches, plus 1→2, which makes 3.
        Assert.Equal(3, Count(_host.Edges(3, new[] { (0, 1), (1, 0), (1, 2) }, directed: true), arc));
        // A directed two-step path can start at any of the cycle's 3 vertices.
        Assert.Equal(3, Count(cycle, path));
        int Induced(int graphId, int patternGraphId) =>
            TestHost.Call(patterns.Patterns, "find_induced_pattern", new { graphId, patternGraphId }).GetProperty("matchCount").GetInt32();
        // Only the arc 0→1 matches. Vertex 2 is isolated.
        Assert.Equal(1, Induced(_host.Edges(3, new[] { (0, 1) }, directed: true), arc));
        // Only 0→1→2 matches. Vertex 3 is isolated and takes no part.
        Assert.Equal(1, Induced(_host.Edges(4, new[] { (0, 1), (1, 2) }, directed: true), path));
        // Every two-step path u→v→w in the cycle also has the arc w→u, so none of them is induced.
        Assert.Equal(0, Induced(cycle, path));
        // In the undirected 5-cycle, each vertex is the middle of one induced path, and each path
        // maps onto the pattern in two orientations, so 5·2 = 10.
        Assert.Equal(10, Induced(_host.Edges(5, Enumerable.Range(0, 5).Select(v => (v, (v + 1) % 5)).ToArray()), _host.Edges(3, new[] { (0, 1), (1, 2) })));
        // In the cycle an edge runs from u to v exactly when v = u + 1 (mod 3).
        var matches = TestHost.Call(patterns.Patterns, "find_pattern", new { graphId = cycle, patternGraphId = path }).GetProperty("matches");
        Assert.All(matches.EnumerateArray(), m =>
        {
            // Each match maps the pattern vertex keys "0", "1" and "2" to graph vertices. The + 3
            // keeps the difference non-negative before the modulus.
            Assert.Equal(1, (m.GetProperty("1").GetInt32() - m.GetProperty("0").GetInt32() + 3) % 3);
            Assert.Equal(1, (m.GetProperty("2").GetInt32() - m.GetProperty("1").GetInt32() + 3) % 3);
        });
    }
}
