/*
 * Checks the analytics tool group against small graphs whose answers can be worked out by hand.
 * Each test builds graphs on its own TestHost, either from named generators or from explicit edge
 * lists. It sends an action name and an anonymous parameter object through Ask and reads
 * properties of the JSON reply. Many assertions depend on the vertex and edge numbering of those
 * lists.
 */
using System.Text.Json;
using IgraphMcp.Tools;

namespace IgraphMcp.Tests;

/// <summary>Jobs 26-30: link prediction, similarity, anomalies, influence, contraction and minors.</summary>
public class AnalyticsTests
{
    private readonly TestHost _host = new();

    private JsonElement Ask(string action, object parameters) => TestHost.Call(_host.Grouped.Analytics, action, parameters);

    /// <summary>
    /// Builds a new 4-cycle 0-1-2-3-0 on each call and returns its graph id.
    /// </summary>
    private int Square() => _host.Edges(4, new[] { (0, 1), (1, 2), (2, 3), (3, 0) });

    [Fact]
    public void Link_prediction_scores_of_the_opposite_corners_of_a_square()
    {
        // Vertices 0 and 2 both have neighbours {1, 3}, each of degree 2. That gives common 2,
        // Jaccard 2/2 = 1 and Adamic-Adar 2 × 1/ln 2 ≈ 2.8854. Resource allocation is 1/2 + 1/2 =
        // 1 and preferential attachment is 2 × 2 = 4.
        var scores = Ask("link_prediction", new { graphId = Square(), vertexU = 0, vertexV = 2 });
        Assert.Equal(2, scores.GetProperty("commonNeighbors").GetInt32());
        Assert.Equal(1, scores.GetProperty("jaccardCoefficient").GetDouble());
        Assert.Equal(2.8854, scores.GetProperty("adamicAdarIndex").GetDouble());
        Assert.Equal(1, scores.GetProperty("resourceAllocationIndex").GetDouble());
        Assert.Equal(4, scores.GetProperty("preferentialAttachment").GetInt32());

        // A common neighbour of degree 1 adds nothing to Adamic-Adar instead of dividing by log 1.
        var pendant = Ask("link_prediction", new { graphId = _host.Edges(3, new[] { (0, 1) }), vertexU = 0, vertexV = 2 });
        Assert.Equal(0, pendant.GetProperty("adamicAdarIndex").GetDouble());
    }

    [Fact]
    public void Top_predictions_are_the_non_edges_highest_first()
    {
        // The square's only non-edges are (0, 2) and (1, 3), so topK 5 yields just two; they are
        // sorted before comparing, so reply order does not matter.
        var square = Ask("top_predictions", new { graphId = Square(), topK = 5 }).GetProperty("predictions");
        Assert.Equal(new[] { (0, 2), (1, 3) }, square.EnumerateArray().Select(p => (p.GetProperty("source").GetInt32(), p.GetProperty("target").GetInt32())).Order());

        var karate = Ask("top_predictions", new { graphId = _host.Graph(new { graphType = "karate" }), topK = 10 }).GetProperty("predictions");
        var scores = karate.EnumerateArray().Select(p => p.GetProperty("adamicAdarIndex").GetDouble()).ToList();
        Assert.Equal(10, scores.Count);
        Assert.Equal(scores.Max(), scores[0]);
        // The karate graph's ten predictions must come in descending Adamic-Adar order.
        Assert.Equal(scores.OrderByDescending(s => s), scores);
    }

    [Fact]
    public void Similarity_pads_spectra_with_isolated_vertices_and_hashes_isomorphic_graphs_alike()
    {
        var p3 = _host.Edges(3, new[] { (0, 1), (1, 2) });
        var p3Isolated = _host.Edges(4, new[] { (0, 1), (1, 2) });
        // The isolated fourth vertex adds only a zero eigenvalue, so after padding the two spectra
        // agree to six decimals.
        Assert.Equal(0, Ask("spectral_distance", new { graphId1 = p3, graphId2 = p3Isolated }).GetProperty("normalizedDistance").GetDouble(), 6);

        // Edges (2,0) and (0,1) form the same three-vertex path with 0 in the middle, so hashes
        // match and edit distance is 0.
        var relabelled = _host.Edges(3, new[] { (2, 0), (0, 1) });
        Assert.Equal(Ask("wl_hash", new { graphId = p3 }).GetProperty("hash").GetString(), Ask("wl_hash", new { graphId = relabelled }).GetProperty("hash").GetString());

        var edit = Ask("graph_edit_distance", new { graphId1 = p3, graphId2 = relabelled });
        Assert.Equal(0, edit.GetProperty("distance").GetDouble());
        Assert.False(string.IsNullOrEmpty(edit.GetProperty("wlHash1").GetString()));
        Assert.Equal(edit.GetProperty("wlHash1").GetString(), edit.GetProperty("wlHash2").GetString());
    }

    [Fact]
    public void Anomalies_and_bridges_of_hub_and_barbell()
    {
        // The star's hub, vertex 0, is expected first in the anomaly list.
        var anomalies = Ask("detect_anomalies", new { graphId = _host.Graph(new { graphType = "star" }) }).GetProperty("anomalies");
        Assert.Equal(0, anomalies[0].GetProperty("vertexId").GetInt32());

        // Triangles {0,1,2} and {3,4,5} are joined by (2,3), the fourth listed edge and so id 3.
        // It is the one edge whose removal splits the graph.
        var barbell = _host.Edges(6, new[] { (0, 1), (1, 2), (0, 2), (2, 3), (3, 4), (4, 5), (3, 5) });
        var bridges = Ask("detect_bridge_edges", new { graphId = barbell }).GetProperty("bridges");
        Assert.Equal(3, bridges[0].GetProperty("edgeId").GetInt32());
        Assert.True(bridges[0].GetProperty("isTrueBridge").GetBoolean());
    }

    [Fact]
    public void Influence_seeds_the_hub_of_a_star()
    {
        var answer = Ask("maximize_influence", new { graphId = _host.Graph(new { graphType = "star" }), k = 1 });
        Assert.Equal(new[] { 0 }, answer.GetProperty("seedSet").EnumerateArray().Select(v => v.GetInt32()));
    }

    [Fact]
    public void Contraction_and_minors()
    {
        var path = _host.Graph(new { graphType = "path" });
        var edge = Ask("contract_edge", new { graphId = path, edgeId = 0 });
        // Contracting a path edge loses one vertex and one edge, so (4, 3) fits a five-vertex
        // path; merging its ends 0 and 4 also leaves four vertices.
        Assert.Equal((4, 3), (edge.GetProperty("newVertices").GetInt32(), edge.GetProperty("newEdges").GetInt32()));
        Assert.Equal(4, Ask("contract_vertices", new { graphId = path, vertexU = 0, vertexV = 4 }).GetProperty("newVertices").GetInt32());

        var k5 = _host.Graph(new { graphType = "k5" });
        var k4 = _host.Graph(new { vertices = 4 }, "create_complete");
        Assert.True(Ask("has_minor", new { graphId = k5, patternGraphId = k4 }).GetProperty("hasMinor").GetBoolean());
        // Every minor of a path is a forest, so none is K4, while deleting one vertex of K5 gives
        // K4.
        Assert.False(Ask("has_minor", new { graphId = path, patternGraphId = k4 }).GetProperty("hasMinor").GetBoolean());

        // Contraction raises degrees: two joined vertices of degree 3 hold a star with four leaves,
        // and K5 with one vertex split into two adjacent vertices of degree 3 still has a K5 minor.
        var star = _host.Edges(5, new[] { (4, 0), (4, 1), (4, 2), (4, 3) });
        // Contracting (0,1) leaves one vertex joined to 2, 3, 4 and 5, which is the four-leaf
        // star.
        var twoHubs = _host.Edges(6, new[] { (0, 1), (0, 2), (0, 3), (1, 4), (1, 5) });
        Assert.True(Ask("has_minor", new { graphId = twoHubs, patternGraphId = star }).GetProperty("hasMinor").GetBoolean());
        // Vertices 0-3 form K4, 4 touches 0, 1 and 5, and 5 touches 2, 3 and 4. Contracting (4,5)
        // therefore joins one vertex to all of 0-3, giving K5.
        var splitK5 = _host.Edges(6, new[] { (0, 1), (0, 2), (0, 3), (1, 2), (1, 3), (2, 3), (4, 5), (4, 0), (4, 1), (5, 2), (5, 3) });
        Assert.True(Ask("has_minor", new { graphId = splitK5, patternGraphId = k5 }).GetProperty("hasMinor").GetBoolean());
    }
}
