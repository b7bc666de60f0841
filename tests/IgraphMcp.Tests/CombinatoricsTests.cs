/*
 * Checks the combinatorics tool group: exact clique, independence, cover and chromatic numbers,
 * clique and independent-set counts and lists, triangle and Ramsey checks, and edge-colour checks.
 * Each test builds graphs on its own TestHost and sends actions through Ask. One test builds a
 * seeded 72-vertex random graph and compares the tool's size-four counts with a brute-force loop,
 * also asserting that CP-SAT answered. Another sets colour attributes through the graph data tools
 * before querying.
 */
using System.Text.Json;
using IgraphMcp.Tools;

namespace IgraphMcp.Tests;

/// <summary>Jobs 6 and 7: cliques, independent sets and exact numbers on CP-SAT; triangles and Ramsey checks.</summary>
public class CombinatoricsTests
{
    private readonly TestHost _host = new();
    private GroupedGraphTools Tools => _host.Grouped;

    private JsonElement Ask(string action, object parameters) => TestHost.Call(Tools.Combinatorics, action, parameters);

    [Fact]
    public void Exact_numbers_of_petersen_k5_and_c5()
    {
        var petersen = _host.Graph(new { graphType = "petersen" });
        // The Petersen graph has no triangle, so its clique number is 2; its largest independent
        // set has 4 vertices, and a minimum cover is the rest, 10 − 4 = 6.
        Assert.Equal(2, Ask("clique_number", new { graphId = petersen }).GetProperty("cliqueNumber").GetInt32());
        Assert.Equal(4, Ask("independence_number", new { graphId = petersen }).GetProperty("independenceNumber").GetInt32());
        Assert.Equal(6, Ask("vertex_cover_number", new { graphId = petersen }).GetProperty("vertexCoverNumber").GetInt32());
        Assert.Equal(2, Ask("chromatic_bounds", new { graphId = petersen }).GetProperty("lowerBound").GetInt32());
        // Colours ignore direction, so a directed triangle needs three.
        var directedTriangle = _host.Edges(3, new[] { (0, 1), (1, 2), (2, 0) }, directed: true);
        Assert.Equal(3, Ask("chromatic_bounds", new { graphId = directedTriangle }).GetProperty("upperBound").GetInt32());

        var chromatic = Ask("chromatic_number", new { graphId = petersen });
        Assert.Equal(3, chromatic.GetProperty("chromaticNumber").GetInt32());
        // The colouring arrives as an object keyed by vertex-id strings; these are parsed to ints
        // so edge endpoints can look up colours.
        var colour = chromatic.GetProperty("vertexColoring").EnumerateObject().ToDictionary(c => int.Parse(c.Name), c => c.Value.GetInt32());
        Assert.Equal(10, colour.Count);
        var edges = TestHost.Call(Tools.Inspect, "get_graph", new { graphId = petersen }).GetProperty("graph").GetProperty("edges");
        // Every edge read back via get_graph must join two different colours, so the colouring
        // itself is checked as proper, not just its count.
        Assert.All(edges.EnumerateArray(), e => Assert.NotEqual(colour[e.GetProperty("source").GetInt32()], colour[e.GetProperty("target").GetInt32()]));

        var k5 = _host.Graph(new { graphType = "k5" });
        Assert.Equal(5, Ask("clique_number", new { graphId = k5 }).GetProperty("cliqueNumber").GetInt32());
        Assert.Equal(5, Ask("chromatic_number", new { graphId = k5 }).GetProperty("chromaticNumber").GetInt32());
        var c5 = _host.Edges(5, new[] { (0, 1), (1, 2), (2, 3), (3, 4), (4, 0) });
        // An odd cycle cannot be two-coloured, so C5 needs three.
        Assert.Equal(3, Ask("chromatic_number", new { graphId = c5 }).GetProperty("chromaticNumber").GetInt32());
    }

    [Fact]
    public void Small_counts_and_lists_of_cliques_and_independent_sets()
    {
        var k5 = _host.Graph(new { graphType = "k5" });
        // K5 has C(5,4) = 5 four-vertex cliques.
        Assert.Equal(5, Ask("list_cliques", new { graphId = k5, size = 4 }).GetProperty("count").GetInt32());
        Assert.True(Ask("is_clique", new { graphId = k5, vertices = new[] { 0, 1, 2 } }).GetProperty("isClique").GetBoolean());
        var petersen = _host.Graph(new { graphType = "petersen" });
        // Vertices 0 and 1 are expected to be adjacent in the generated Petersen graph, so that
        // pair is not independent.
        Assert.Equal(5, Ask("count_independent_sets", new { graphId = petersen, size = 4 }).GetProperty("count").GetInt32());
        Assert.False(Ask("is_independent_set", new { graphId = petersen, vertices = new[] { 0, 1 } }).GetProperty("isIndependentSet").GetBoolean());
        // A size above the five vertices is reported as a failure, not as a zero count.
        Assert.False(Ask("count_cliques", new { graphId = k5, size = 6 }).GetProperty("success").GetBoolean());
    }

    [Fact]
    public void Large_graphs_count_size_four_sets_on_cp_sat_as_brute_force_does()
    {
        const int n = 72;
        // Seed 7 gives the same edge set on every run, and each pair is joined with probability
        // 0.5.
        var random = new Random(7);
        var edges = new List<(int, int)>();
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
                if (random.NextDouble() < 0.5)
                    edges.Add((i, j));
        var id = _host.Edges(n, edges.ToArray());
        var joined = edges.ToHashSet();
        // Edges are stored smaller end first, so the lookup orders the pair the same way.
        bool Adjacent(int a, int b) => joined.Contains((Math.Min(a, b), Math.Max(a, b)));
        int cliques = 0, independent = 0;
        // Visits every a<b<c<d, C(72,4) = 1,028,790 sets. Each set is a clique, or an independent
        // set, with chance 1/64, so about 16,075 of each are expected.
        for (int a = 0; a < n; a++)
            for (int b = a + 1; b < n; b++)
                for (int c = b + 1; c < n; c++)
                    for (int d = c + 1; d < n; d++)
                    {
                        var pairs = new[] { Adjacent(a, b), Adjacent(a, c), Adjacent(a, d), Adjacent(b, c), Adjacent(b, d), Adjacent(c, d) };
                        if (pairs.All(x => x)) cliques++;
                        if (!pairs.Any(x => x)) independent++;
                    }

        var count = Ask("count_cliques", new { graphId = id, size = 4 });
        // Asserts that this size is routed to CP-SAT, so the brute-force counts check that path.
        Assert.Equal("OR-Tools CP-SAT", count.GetProperty("solver").GetString());
        Assert.Equal(cliques, count.GetProperty("count").GetInt32());
        Assert.Equal(independent, Ask("count_independent_sets", new { graphId = id, size = 4 }).GetProperty("count").GetInt32());
        var listed = Ask("list_cliques", new { graphId = id, size = 4, limit = 7 });
        // The limit caps the list at 7, far below the number of cliques.
        Assert.Equal(7, listed.GetProperty("cliques").GetArrayLength());
    }

    [Fact]
    public void Triangles_and_ramsey_counts()
    {
        var k5 = _host.Graph(new { graphType = "k5" });
        // K5 has C(5,3) = 10 triangles.
        Assert.Equal(10, Ask("count_triangles", new { graphId = k5 }).GetProperty("triangleCount").GetInt32());
        Assert.Equal(10, Ask("list_triangles", new { graphId = k5 }).GetProperty("count").GetInt32());
        Assert.True(Ask("ramsey_count", new { graphId = k5 }).GetProperty("hasMonochromatic").GetBoolean());
        var c5 = _host.Edges(5, new[] { (0, 1), (1, 2), (2, 3), (3, 4), (4, 0) });
        // C5 and its complement, another C5, are both triangle-free: the known two-colouring of
        // K5's pairs with no monochromatic triangle.
        Assert.False(Ask("ramsey_count", new { graphId = c5 }).GetProperty("hasMonochromatic").GetBoolean());
    }

    [Fact]
    public void Edge_colour_checks_on_a_coloured_triangle()
    {
        var id = _host.Edges(3, new[] { (0, 1), (1, 2), (0, 2) });
        var data = _host.Tool<GraphDataTools>();
        // Edge ids 0, 1 and 2 are the triangle's edges in the order given, so each gets a
        // different colour.
        foreach (var (edge, colour) in new[] { (0, "red"), (1, "blue"), (2, "green") })
            TestHost.Call(data.Attributes, "set_edge_attr", new { graphId = id, edgeId = edge, key = "color", value = colour });

        Assert.True(Ask("check_rainbow_triangles", new { graphId = id, colorAttribute = "color" }).GetProperty("allTrianglesRainbow").GetBoolean());
        Assert.Equal(0, Ask("find_monochromatic_clique", new { graphId = id, size = 3, colorAttribute = "color" }).GetProperty("monochromeCount").GetInt32());
        // The single triangle breaks the all_same rule, giving exactly one violation.
        Assert.True(Ask("check_edge_coloring_property", new { graphId = id, colorAttribute = "color", mode = "all_same", subgraphType = "triangle" }).GetProperty("violating").GetInt32() == 1);
        Assert.True(Ask("count_edge_colors_in_triangles", new { graphId = id, colorAttribute = "color" }).GetProperty("success").GetBoolean());
    }
}
