/*
 * Tests the grouped graph tools (build, inspect, measure, discover, navigate, manage) and the data
 * tools (attributes, persist, query) through TestHost. Each test creates its graphs first and
 * passes their ids into later actions. Answers are checked against values worked out by hand on
 * small graphs. For community detection, a structural rule is checked on each partition. Failures
 * are checked through the success flag in the answer, not through exceptions.
 */
using System.Text.Json;
using System.Xml.Linq;
using IgraphMcp.Tools;

namespace IgraphMcp.Tests;

/// <summary>Jobs 1-5 and 8-11: build, inspect, measure, discover, navigate, attributes, persist, query, manage.</summary>
public class GraphToolsTests
{
    private readonly TestHost _host = new();
    private GroupedGraphTools Tools => _host.Grouped;
    private GraphDataTools Data => _host.Tool<GraphDataTools>();

    /// <summary>
    /// Reads answer[name][id] for each id, where ids are string keys. Values are rounded to three
    /// places so they match literals such as 0.667 exactly.
    /// </summary>
    private static double[] Values(JsonElement answer, string name, params int[] ids) =>
        ids.Select(id => Math.Round(answer.GetProperty(name).GetProperty(id.ToString()).GetDouble(), 3)).ToArray();

    [Fact]
    public void Build_creates_famous_complete_and_edited_graphs()
    {
        var petersen = TestHost.Call(Tools.Build, "create_famous", new { graphType = "petersen" });
        Assert.Equal((10, 15), (petersen.GetProperty("vertices").GetInt32(), petersen.GetProperty("edges").GetInt32()));
        // The complete graph on 4 vertices has 4·3/2 = 6 edges.
        Assert.Equal(6, TestHost.Call(Tools.Build, "create_complete", new { vertices = 4 }).GetProperty("edges").GetInt32());
        // Only the vertex count is checked, because the edges depend on the probability and the
        // seed.
        Assert.Equal(10, TestHost.Call(Tools.Build, "create_random", new { vertices = 10, probability = 0.3, seed = 1 }).GetProperty("vertices").GetInt32());

        var id = _host.Edges(3, new[] { (0, 1), (1, 2) });
        var graph = TestHost.Call(Tools.Inspect, "get_graph", new { graphId = id }).GetProperty("graph");
        Assert.Equal((3, 2), (graph.GetProperty("vertexCount").GetInt32(), graph.GetProperty("edgeCount").GetInt32()));
        // An unknown graph type fails through the success flag rather than by throwing.
        Assert.False(TestHost.Call(Tools.Build, "create_famous", new { graphType = "nonsense" }).GetProperty("success").GetBoolean());
    }

    [Fact]
    public void Unknown_graph_id_answers_success_false()
    {
        // No graph with id 999 was created in this host.
        Assert.False(TestHost.Call(Tools.Inspect, "analyze", new { graphId = 999 }).GetProperty("success").GetBoolean());
    }

    [Fact]
    public void Inspect_analyzes_undirected_and_directed_path_lengths()
    {
        var petersen = TestHost.Call(Tools.Inspect, "analyze", new { graphId = _host.Graph(new { graphType = "petersen" }) }).GetProperty("properties");
        // Each Petersen vertex has 3 vertices at distance 1 and 6 at distance 2, so the mean is (3
        // + 12)/9 = 1.667 and the diameter is 2.
        Assert.Equal(1.667, Math.Round(petersen.GetProperty("AveragePathLength").GetDouble(), 3));
        Assert.Equal(2, petersen.GetProperty("Diameter").GetDouble());

        // Each ordered pair of a directed graph has its own distance: 2→1, 1→0, 2→0.
        var directed = TestHost.Call(Tools.Inspect, "analyze", new { graphId = _host.Edges(3, new[] { (2, 1), (1, 0) }, directed: true) }).GetProperty("properties");
        // The reachable pairs give (1 + 1 + 2)/3 = 1.333, so the four unreachable ordered pairs
        // stay out of the mean. The diameter is the longest distance, from 2 to 0.
        Assert.Equal(1.333, Math.Round(directed.GetProperty("AveragePathLength").GetDouble(), 3));
        Assert.Equal(2, directed.GetProperty("Diameter").GetDouble());
    }

    [Fact]
    public void Inspect_laplacian_rows_are_labelled_in_stored_vertex_order()
    {
        // The vertices are stored in the order 2, 0, 1, 3, with one edge between 2 and 0.
        var json = JsonSerializer.Serialize(new
        {
            name = "shuffled",
            vertices = new[] { 2, 0, 1, 3 }.Select(v => new { id = v }),
            edges = new[] { new { id = 0, source = 2, target = 0 } }
        });
        var id = TestHost.Call(Data.Persist, "from_json", new { jsonData = json }).GetProperty("graphId").GetInt32();
        var answer = TestHost.Call(Tools.Inspect, "get_laplacian_matrix", new { graphId = id });
        Assert.Equal(new[] { 2, 0, 1, 3 }, answer.GetProperty("vertexIds").EnumerateArray().Select(v => v.GetInt32()));
        // Row 0 belongs to vertex 2, whose degree is 1. Row 2 belongs to vertex 1, which is
        // isolated, so its entry is 0.
        Assert.Equal(1, answer.GetProperty("matrix")[0][0].GetDouble());
        Assert.Equal(0, answer.GetProperty("matrix")[2][2].GetDouble());
        // The Laplacian of K5 has eigenvalues 0 and 5 (four times), so the second-smallest
        // eigenvalue is 5.
        Assert.Equal(5, Math.Round(TestHost.Call(Tools.Inspect, "algebraic_connectivity", new { graphId = _host.Graph(new { graphType = "k5" }) }).GetProperty("algebraicConnectivity").GetDouble(), 3));
    }

    [Fact]
    public void Measure_centralities_of_path_and_star()
    {
        var path = _host.Graph(new { graphType = "path" });
        // On the path 0–4, vertex 1 lies on 3 shortest paths and vertex 2 on 4. Dividing by
        // (n−1)(n−2)/2 = 6 gives 0.5 and 0.667.
        Assert.Equal(new[] { 0, 0.5, 0.667 }, Values(TestHost.Call(Tools.Measure, "betweenness", new { graphId = path }), "values", 0, 1, 2));
        // The principal eigenvector of P5 is proportional to (0.5, 0.866, 1, 0.866, 0.5). Scaling
        // it to unit length divides by √3, which gives 0.289, 0.5 and 0.577.
        Assert.Equal(new[] { 0.289, 0.5, 0.577 }, Values(TestHost.Call(Tools.Measure, "eigenvector", new { graphId = path }), "values", 0, 1, 2));
        var star = TestHost.Call(Tools.Measure, "eigenvector", new { graphId = _host.Graph(new { graphType = "star" }) });
        Assert.Equal(0, star.GetProperty("mostCentralVertex").GetInt32());
        // A star with k leaves has a center value of 1/√2 and leaf values of 1/√(2k). The value
        // 0.316 = 1/√10 implies 5 leaves.
        Assert.Equal(new[] { 0.707, 0.316 }, Values(star, "values", 0, 1));
    }

    [Fact]
    public void Measure_pagerank_keeps_the_rank_of_vertices_without_out_edges()
    {
        var answer = TestHost.Call(Tools.Measure, "pagerank", new { graphId = _host.Edges(3, new[] { (0, 1), (1, 2) }, directed: true) });
        // The values fit a damping factor of 0.85, with vertex 2's rank spread evenly over all
        // vertices. For example, p0 = 0.05 + 0.85·p2/3 = 0.05 + 0.85·0.474/3 ≈ 0.184, and the
        // ranks sum to about 1.
        Assert.Equal(new[] { 0.184, 0.341, 0.474 }, Values(answer, "values", 0, 1, 2));
    }

    [Fact]
    public void Discover_communities_and_connectivity()
    {
        var karate = _host.Graph(new { graphType = "karate" });
        Assert.Equal(1, TestHost.Call(Tools.Discover, "connected_components", new { graphId = karate }).GetProperty("componentCount").GetInt32());
        var triangles = _host.Edges(6, new[] { (0, 1), (1, 2), (0, 2), (3, 4), (4, 5), (3, 5) });
        // Two disjoint triangles form two communities, and the graph is disconnected.
        Assert.Equal(2, TestHost.Call(Tools.Discover, "louvain", new { graphId = triangles }).GetProperty("communityCount").GetInt32());
        Assert.False(TestHost.Call(Tools.Discover, "is_connected", new { graphId = triangles }).GetProperty("isConnected").GetBoolean());
    }

    [Fact]
    public void Discover_louvain_leaves_no_two_communities_whose_merge_raises_modularity()
    {
        var karate = _host.Graph(new { graphType = "karate" });
        var adjacency = TestHost.Call(Tools.Inspect, "get_adjacency_list", new { graphId = karate }).GetProperty("adjacency").EnumerateObject()
            .ToDictionary(v => int.Parse(v.Name), v => v.Value.EnumerateArray().Select(e => e.GetProperty("target").GetInt32()).ToList());
        // Each undirected edge appears in the lists of both of its ends, so half the total is the
        // edge count m.
        int m = adjacency.Values.Sum(n => n.Count) / 2;
        // Merging communities a and b raises modularity exactly when 2m * links(a, b) > degree(a) * degree(b).
        for (int run = 0; run < 30; run++)
        {
            // Each of the 30 runs reads louvain's answer afresh, and the merge rule is checked on
            // every partition it gives.
            var communities = TestHost.Call(Tools.Discover, "louvain", new { graphId = karate }).GetProperty("communities").EnumerateArray()
                .Select(c => c.EnumerateArray().Select(v => v.GetInt32()).ToHashSet()).ToList();
            foreach (var a in communities)
                foreach (var b in communities.Where(b => b != a))
                    Assert.True(2 * m * a.Sum(u => adjacency[u].Count(b.Contains)) <= a.Sum(u => adjacency[u].Count) * b.Sum(u => adjacency[u].Count));
        }
    }

    /// <summary>
    /// Block k is a K5 on vertices 5k to 5k+4, with 10 edges. One bridge joins 5k+4 to 5k+5, and
    /// the modulus wraps 149 back to 0. That makes 150 vertices and 330 edges.
    /// </summary>
    private static readonly (int, int)[] RingOfK5s = Enumerable.Range(0, 30).SelectMany(k => Enumerable.Range(0, 5).SelectMany(i => Enumerable.Range(i + 1, 4 - i).Select(j => (5 * k + i, 5 * k + j)))
        .Append((5 * k + 4, (5 * k + 5) % 150))).ToArray();

    [Fact]
    public void Discover_leiden_merges_neighbouring_cliques_in_a_ring_of_k5s()
    {
        var id = _host.Edges(150, RingOfK5s);
        // 15 communities means each community pairs two neighbouring cliques. The nIterations = −1
        // call must give the same count.
        Assert.Equal(15, TestHost.Call(Tools.Discover, "leiden", new { graphId = id }).GetProperty("communityCount").GetInt32());
        Assert.Equal(15, TestHost.Call(Tools.Discover, "leiden", new { graphId = id, nIterations = -1 }).GetProperty("communityCount").GetInt32());
        var karate = TestHost.Call(Tools.Discover, "leiden", new { graphId = _host.Graph(new { graphType = "karate" }) });
        Assert.Equal(4, karate.GetProperty("communityCount").GetInt32());
        // The karate club graph is expected to split into 4 communities with modularity 0.4198,
        // checked to four decimals.
        Assert.Equal(0.4198, karate.GetProperty("modularity").GetDouble(), 4);
    }

    [Fact]
    public void Discover_leiden_answers_the_coarse_partition_of_planted_groups()
    {
        // Seven groups of 17 vertices: pairs inside a group are joined with probability 0.4,
        // pairs across groups with 0.03.
        var random = new Random(7);
        // There are 119 = 7·17 vertices, and i/17 gives each vertex's group. Seed 7 fixes the
        // drawn edges.
        var edges = Enumerable.Range(0, 119).SelectMany(i => Enumerable.Range(i + 1, 118 - i).Select(j => (i, j)))
            .Where(e => random.NextDouble() < (e.i / 17 == e.j / 17 ? 0.4 : 0.03)).ToArray();
        Assert.Equal(7, TestHost.Call(Tools.Discover, "leiden", new { graphId = _host.Edges(119, edges) }).GetProperty("communityCount").GetInt32());
    }

    [Fact]
    public void Discover_leiden_cpm_weighs_aggregated_nodes_by_their_vertices()
    {
        var id = _host.Edges(150, RingOfK5s);
        // Under CPM, merging two K5s joined by one edge gains 1 − γ·5·5. At γ = 0.5 the gain is
        // negative, so all 30 cliques stay apart. At γ = 0.03 the gain is 0.25, so they pair into
        // 15. Merging two such pairs gains 1 − 0.03·10·10 < 0, so the count stops at 15.
        foreach (var (resolution, count) in new[] { (0.5, 30), (0.03, 15) })
            foreach (var nIterations in new[] { 2, -1 })
                Assert.Equal(count, TestHost.Call(Tools.Discover, "leiden", new { graphId = id, objective = "CPM", resolution, nIterations }).GetProperty("communityCount").GetInt32());
    }

    [Fact]
    public void Navigate_paths_and_unreachable_pairs()
    {
        var path = TestHost.Call(Tools.Navigate, "shortest_path", new { graphId = _host.Graph(new { graphType = "path" }), source = 0, target = 4 });
        // The named path runs from vertex 0 to vertex 4, four edges apart.
        Assert.Equal(4, path.GetProperty("distance").GetDouble());

        var matrix = TestHost.Call(Tools.Navigate, "all_pairs", new { graphId = _host.Edges(4, new[] { (0, 1), (2, 3) }) }).GetProperty("distanceMatrix");
        Assert.Equal(1, matrix[0][1].GetDouble());
        // Vertices in different components get null instead of a distance.
        Assert.Equal(JsonValueKind.Null, matrix[0][2].ValueKind);
    }

    [Fact]
    public void Navigate_reachable_to_walks_upstream_along_the_edges()
    {
        // Vertex 2 has arcs in from 1, 3 and 0. Vertex 0 also reaches it through 1.
        var id = _host.Edges(4, new[] { (0, 1), (1, 2), (3, 2), (0, 2) }, directed: true);
        var answer = TestHost.Call(Tools.Navigate, "reachable_to", new { graphId = id, targetVertex = 2 });
        Assert.Equal(new[] { 0, 1, 3 }, answer.GetProperty("vertices").EnumerateArray().Select(v => v.GetInt32()).Order());
        // The path from vertex 3 is listed from the source through to the target.
        Assert.Equal(new[] { 3, 2 }, answer.GetProperty("paths").GetProperty("3").EnumerateArray().Select(v => v.GetInt32()));
        var from = TestHost.Call(Tools.Navigate, "reachable_from", new { graphId = id, sourceVertex = 1 });
        // From vertex 1 only 2 is reachable, and the start vertex is not listed.
        Assert.Equal(new[] { 2 }, from.GetProperty("vertices").EnumerateArray().Select(v => v.GetInt32()));
    }

    [Fact]
    public void Attributes_set_get_and_list()
    {
        var id = _host.Graph(new { graphType = "path" });
        TestHost.Call(Data.Attributes, "set_vertex_attr", new { graphId = id, vertexId = 0, key = "community", value = 1 });
        Assert.Equal(1, TestHost.Call(Data.Attributes, "get_vertex_attr", new { graphId = id, vertexId = 0, key = "community" }).GetProperty("value").GetInt32());
        TestHost.Call(Data.Attributes, "set_edge_attr", new { graphId = id, edgeId = 0, key = "color", value = "red" });
        Assert.Equal("red", TestHost.Call(Data.Attributes, "get_edge_attr", new { graphId = id, edgeId = 0, key = "color" }).GetProperty("value").GetString());
        // "community" is the only vertex key set in this test, so it is the first one listed.
        Assert.Equal("community", TestHost.Call(Data.Attributes, "list_vertex_attrs", new { graphId = id }).GetProperty("attributeKeys")[0].GetString());
    }

    [Fact]
    public void Persist_round_trips_a_file_and_writes_well_formed_graphml()
    {
        // Escaping in GraphML output is checked by putting &, < and > in the graph name, the key
        // and the value.
        var id = _host.Graph(new { name = "R&D <x>" }, "create_graph");
        TestHost.Call(Tools.Build, "add_vertices", new { graphId = id, count = 2 });
        TestHost.Call(Data.Attributes, "set_vertex_attr", new { graphId = id, vertexId = 0, key = "a&b", value = "<1>" });
        var dir = Directory.CreateTempSubdirectory().FullName;

        var graphml = Path.Combine(dir, "g.graphml");
        Assert.True(TestHost.Call(Data.Persist, "export_graphml", new { graphId = id, filePath = graphml }).GetProperty("success").GetBoolean());
        // XDocument.Load throws on malformed XML, so a successful load shows that the special
        // characters were escaped.
        var root = XDocument.Load(graphml).Root!;
        Assert.Equal("R&D <x>", root.Elements().Single(e => e.Name.LocalName == "graph").Attribute("id")!.Value);

        var file = Path.Combine(dir, "g.json");
        TestHost.Call(Data.Persist, "export", new { graphId = _host.Graph(new { graphType = "petersen" }), filePath = file });
        // A JSON export followed by an import yields a new graph id that keeps Petersen's 15
        // edges.
        var imported = TestHost.Call(Data.Persist, "import", new { filePath = file }).GetProperty("graphId").GetInt32();
        Assert.Equal(15, TestHost.Call(Tools.Inspect, "get_graph", new { graphId = imported }).GetProperty("graph").GetProperty("edgeCount").GetInt32());
    }

    [Fact]
    public void Query_neighbors_and_filtered_vertices()
    {
        var id = _host.Graph(new { graphType = "path" });
        var neighbors = TestHost.Call(Data.Query, "neighbors", new { graphId = id, vertexId = 2 }).GetProperty("neighbors");
        Assert.Equal(new[] { 1, 3 }, neighbors.EnumerateArray().Select(v => v.GetProperty("id").GetInt32()));
        TestHost.Call(Data.Attributes, "set_vertex_attr", new { graphId = id, vertexId = 4, key = "kind", value = "leaf" });
        // Only vertex 4 carries kind = 'leaf'.
        Assert.Equal(1, TestHost.Call(Data.Query, "find_vertices", new { graphId = id, where = "kind == 'leaf'" }).GetProperty("count").GetInt32());
        // A condition that no pattern reads is refused, not dropped.
        Assert.False(TestHost.Call(Data.Query, "find_vertices", new { graphId = id, where = "kind == \"leaf\"" }).GetProperty("success").GetBoolean());
    }

    [Fact]
    public void Manage_help_delete_and_about()
    {
        var help = TestHost.Call(Tools.Manage, "help", "{}");
        // The count matches the 24 registered tools checked in StartAndLicenseTests.
        Assert.Equal(24, help.GetProperty("totalTools").GetInt32());
        Assert.Contains(help.GetProperty("tools").EnumerateArray(), t => t.GetProperty("name").GetString() == "mcp_igraph_query");
        var id = _host.Graph(new { graphType = "path" });
        Assert.True(TestHost.Call(Tools.Manage, "delete", new { graphId = id }).GetProperty("success").GetBoolean());
        // The second delete fails because the graph is already gone.
        Assert.False(TestHost.Call(Tools.Manage, "delete", new { graphId = id }).GetProperty("success").GetBoolean());
        Assert.Equal("2026-01-30", TestHost.Call(Tools.Manage, "about", "{}").GetProperty("product").GetProperty("version").GetString());
    }
}
