/*
 * Checks the structure, tree, path, matching, colouring, tree-width and general-matching tools on
 * small named graphs and edge lists whose answers are known by hand. Each test builds its graphs
 * through TestHost, then passes their ids to the tool under test and compares the JSON fields.
 */
using System.Text.Json;
using IgraphMcp.Tools;

namespace IgraphMcp.Tests;

/// <summary>Jobs 13-17, 21 and 22: structure, trees, paths, matchings, colouring, tree-width.</summary>
public class StructureTests
{
    private readonly TestHost _host = new();

    /// <summary>
    /// Turns a JSON array of integers into an int array so it can be compared with expected
    /// sequences.
    /// </summary>
    private static int[] Ints(JsonElement array) => array.EnumerateArray().Select(v => v.GetInt32()).ToArray();

    private JsonElement Structure(string action, int graphId) =>
        TestHost.Call(_host.Tool<GraphStructureTools>().Structure, action, new { graphId });

    [Fact]
    public void Structure_of_petersen_and_p5()
    {
        var petersen = _host.Graph(new { graphType = "petersen" });
        // Petersen has girth 5, and its 5-cycles are odd, so it is not bipartite. It is 3-regular
        // with connectivity 3.
        Assert.Equal(5, Structure("girth", petersen).GetProperty("girth").GetInt32());
        Assert.False(Structure("is_bipartite", petersen).GetProperty("isBipartite").GetBoolean());
        Assert.Equal(3, Structure("vertex_connectivity", petersen).GetProperty("vertexConnectivity").GetInt32());
        var path = _host.Graph(new { graphType = "path" });
        // On the path 0–4 the eccentricities are 4, 3, 2, 3, 4, so the radius is 2 and the only
        // center is vertex 2.
        var radius = Structure("radius", path);
        Assert.Equal(2, radius.GetProperty("radius").GetInt32());
        Assert.Equal(new[] { 2 }, Ints(radius.GetProperty("center")));
        // Every edge of a path is a bridge, so P5 has 4.
        Assert.Equal(4, Structure("find_bridges", path).GetProperty("bridgeCount").GetInt32());
        // A doubled edge is no bridge.
        Assert.Equal(1, Structure("find_bridges", _host.Edges(3, new[] { (0, 1), (0, 1), (1, 2) })).GetProperty("bridgeCount").GetInt32());
        Assert.True(Structure("is_tree", path).GetProperty("isTree").GetBoolean());
    }

    [Fact]
    public void Structure_counts_the_trees_of_a_forest()
    {
        // A forest on 7 vertices with 4 edges has 7 − 4 = 3 trees.
        var forest = _host.Edges(7, new[] { (0, 1), (1, 2), (3, 4), (5, 6) });
        var answer = Structure("is_forest", forest);
        Assert.True(answer.GetProperty("isForest").GetBoolean());
        Assert.Equal(3, answer.GetProperty("treesInForest").GetInt32());
    }

    [Fact]
    public void Structure_chordality_of_star_tree_fan_and_square()
    {
        Assert.True(Structure("is_chordal", _host.Graph(new { graphType = "star" })).GetProperty("isChordal").GetBoolean());
        var tree = _host.Edges(6, new[] { (0, 1), (1, 2), (1, 3), (3, 4), (3, 5) });
        Assert.True(Structure("is_chordal", tree).GetProperty("isChordal").GetBoolean());
        // Hub 0 joins the path 1–2–3–4, so every cycle has a chord through the hub.
        var fan = _host.Edges(5, new[] { (0, 1), (0, 2), (0, 3), (0, 4), (1, 2), (2, 3), (3, 4) });
        Assert.True(Structure("is_chordal", fan).GetProperty("isChordal").GetBoolean());
        var square = _host.Edges(4, new[] { (0, 1), (1, 2), (2, 3), (3, 0) });
        // The 4-cycle has no chord, so it is not chordal.
        Assert.False(Structure("is_chordal", square).GetProperty("isChordal").GetBoolean());
    }

    [Fact]
    public void Trees_spanning_tree_weight_and_prufer_round_trip()
    {
        var trees = _host.Tool<TreeTools>();
        // Each of the path's 4 edges counts with weight 1.
        Assert.Equal(4, TestHost.Call(trees.Trees, "mst_weight", new { graphId = _host.Graph(new { graphType = "path" }) }).GetProperty("mstWeight").GetDouble());
        // A star with hub 0 and 5 leaves has a Prüfer sequence of 6 − 2 = 4 entries, all 0.
        Assert.Equal(new[] { 0, 0, 0, 0 }, Ints(TestHost.Call(trees.Trees, "to_prufer", new { graphId = _host.Graph(new { graphType = "star" }) }).GetProperty("pruferSequence")));
        // A sequence of length 3 gives 5 vertices and 4 edges. Vertex 3 appears three times, so
        // its degree is 4.
        var created = TestHost.Call(trees.Trees, "from_prufer", new { sequence = new[] { 3, 3, 3 } });
        Assert.Equal((5, 4), (created.GetProperty("vertices").GetInt32(), created.GetProperty("edges").GetInt32()));
    }

    [Fact]
    public void Paths_on_a_directed_path_that_is_only_weakly_connected()
    {
        var paths = _host.Tool<PathTools>();
        // In 3→2→1→0 the graph is only weakly connected, and the walk must follow arc direction.
        var id = _host.Edges(4, new[] { (3, 2), (2, 1), (1, 0) }, directed: true);
        var euler = TestHost.Call(paths.Paths, "is_eulerian", new { graphId = id });
        Assert.True(euler.GetProperty("hasEulerian").GetBoolean());
        // Vertex 3 has out-degree one more than its in-degree, so the path must start there.
        Assert.Equal(3, euler.GetProperty("startVertex").GetInt32());
        Assert.Equal(new[] { 3, 2, 1, 0 }, Ints(TestHost.Call(paths.Paths, "eulerian_path", new { graphId = id }).GetProperty("path")));
        Assert.Equal(new[] { 3, 2, 1, 0 }, Ints(TestHost.Call(paths.Paths, "is_hamiltonian", new { graphId = id }).GetProperty("hamiltonianPath")));
        Assert.Equal(new[] { 3, 2, 1, 0 }, Ints(TestHost.Call(paths.Paths, "hamiltonian_path", new { graphId = id }).GetProperty("path")));

        var split = _host.Edges(4, new[] { (0, 1), (2, 3) });
        // Two disjoint edges admit no Hamiltonian path.
        Assert.True(TestHost.Call(paths.Paths, "is_hamiltonian", new { graphId = split }).GetProperty("isNone").GetBoolean());
    }

    [Fact]
    public void Bipartite_matching_of_k33()
    {
        var matching = _host.Tool<MatchingTools>();
        var k33 = _host.Graph(new { graphType = "bipartite" });
        // K3,3 has a perfect matching of 3 edges.
        Assert.Equal(3, TestHost.Call(matching.Matching, "maximum_bipartite_matching", new { graphId = k33 }).GetProperty("matchingSize").GetInt32());
        Assert.True(TestHost.Call(matching.Matching, "is_matching", new { graphId = k33, edges = new[] { new[] { 0, 3 }, new[] { 1, 4 } } }).GetProperty("isMatching").GetBoolean());
        // Edge 1–4 can still be added to 0–3, so {0–3} is not maximal.
        Assert.False(TestHost.Call(matching.Matching, "is_maximal_matching", new { graphId = k33, edges = new[] { new[] { 0, 3 } } }).GetProperty("isMaximal").GetBoolean());
    }

    [Fact]
    public void Colouring_of_petersen_and_k33()
    {
        var coloring = _host.Tool<ColoringTools>();
        var petersen = _host.Graph(new { graphType = "petersen" });
        // Petersen needs 3 vertex colours. Its maximum degree is 3, but it needs 4 edge colours,
        // which makes it class 2.
        Assert.Equal(3, TestHost.Call(coloring.Coloring, "greedy_coloring", new { graphId = petersen }).GetProperty("numColors").GetInt32());
        Assert.Equal(4, TestHost.Call(coloring.Coloring, "chromatic_index", new { graphId = petersen }).GetProperty("chromaticIndex").GetInt32());
        Assert.Equal(2, TestHost.Call(coloring.Coloring, "vizing_class", new { graphId = petersen }).GetProperty("vizingClass").GetInt32());
        Assert.Equal(2, TestHost.Call(coloring.Coloring, "chromatic_bounds", new { graphId = petersen }).GetProperty("lowerBound").GetInt32());
        // Colours ignore direction, so a directed triangle needs three.
        var directedTriangle = _host.Edges(3, new[] { (0, 1), (1, 2), (2, 0) }, directed: true);
        Assert.Equal(3, TestHost.Call(coloring.Coloring, "greedy_coloring", new { graphId = directedTriangle }).GetProperty("numColors").GetInt32());
        Assert.Equal(3, TestHost.Call(coloring.Coloring, "chromatic_bounds", new { graphId = directedTriangle }).GetProperty("upperBound").GetInt32());

        var k33 = TestHost.Call(coloring.Coloring, "edge_coloring", new { graphId = _host.Graph(new { graphType = "bipartite" }) });
        // K3,3 is bipartite with maximum degree 3, so its edges need exactly 3 colours, which
        // makes it class 1.
        Assert.Equal(3, k33.GetProperty("chromaticIndex").GetInt32());
        Assert.Equal(1, k33.GetProperty("vizingClass").GetInt32());
    }

    [Fact]
    public void Tree_width_of_k5_and_a_cycle()
    {
        var treeWidth = _host.Tool<TreeWidthTools>();
        var k5 = _host.Graph(new { graphType = "k5" });
        // K5 has tree-width n − 1 = 4. It contains K4, so it is not series-parallel.
        Assert.Equal(4, TestHost.Call(treeWidth.TreeWidth, "tree_width", new { graphId = k5 }).GetProperty("treeWidth").GetInt32());
        Assert.False(TestHost.Call(treeWidth.TreeWidth, "is_series_parallel", new { graphId = k5 }).GetProperty("isSeriesParallel").GetBoolean());
        var cycle = _host.Graph(new { graphType = "cycle" });
        // Any cycle has tree-width 2.
        Assert.True(TestHost.Call(treeWidth.TreeWidth, "has_tree_width_at_most", new { graphId = cycle, k = 2 }).GetProperty("exists").GetBoolean());
    }

    [Fact]
    public void General_matching_of_petersen_reports_edge_ids()
    {
        var general = _host.Tool<GeneralMatchingTools>();
        var petersen = _host.Graph(new { graphType = "petersen" });
        // Petersen's 10 vertices are covered by a perfect matching of 5 edges.
        Assert.Equal(5, TestHost.Call(general.GeneralMatching, "matching_number", new { graphId = petersen }).GetProperty("matchingNumber").GetInt32());
        Assert.True(TestHost.Call(general.GeneralMatching, "has_perfect_matching", new { graphId = petersen }).GetProperty("hasPerfectMatching").GetBoolean());
        var matching = TestHost.Call(general.GeneralMatching, "maximum_matching", new { graphId = petersen }).GetProperty("matching");
        var edges = TestHost.Call(_host.Grouped.Inspect, "get_graph", new { graphId = petersen }).GetProperty("graph").GetProperty("edges");
        Assert.All(matching.EnumerateArray(), m =>
        {
            var edge = edges[m.GetProperty("edgeId").GetInt32()];
            // The edges array is indexed by edge id. Endpoints are compared unordered, since from
            // and to may be listed in either order.
            Assert.Equal(new[] { m.GetProperty("from").GetInt32(), m.GetProperty("to").GetInt32() }.Order(),
                new[] { edge.GetProperty("source").GetInt32(), edge.GetProperty("target").GetInt32() }.Order());
        });
    }
}
