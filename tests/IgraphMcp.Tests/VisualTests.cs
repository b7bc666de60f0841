/*
 * Exercises the layout, SVG and 3D HTML render tools end to end. Each test builds a graph through
 * TestHost, calls a grouped tool with an action name and JSON parameters, and checks the parsed
 * JSON answer. SVG output is parsed as XML and its elements are counted by local name.
 */
using System.Text.Json;
using System.Xml.Linq;
using IgraphMcp.Tools;

namespace IgraphMcp.Tests;

/// <summary>Jobs 23-25: layouts, SVG rendering and 3D HTML rendering.</summary>
public class VisualTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own host and services.
    /// </summary>
    private readonly TestHost _host = new();
    private GroupedGraphTools Tools => _host.Grouped;

    /// <summary>
    /// Throws if the answer has no "svg" string or the markup is not well-formed XML.
    /// </summary>
    private XElement Svg(object parameters) =>
        XDocument.Parse(TestHost.Call(Tools.Render, "svg", parameters).GetProperty("svg").GetString()!).Root!;

    /// <summary>
    /// Matching on LocalName finds elements in the SVG namespace without naming that namespace.
    /// </summary>
    private static IEnumerable<XElement> All(XElement svg, string name) => svg.Descendants().Where(e => e.Name.LocalName == name);

    [Fact]
    public void Layout_places_a_circle_on_the_unit_circle()
    {
        var answer = TestHost.Call(Tools.Layout, "compute", new { graphId = _host.Graph(new { graphType = "path" }), algorithm = "circle" });
        // Every position must lie at radius 1 after rounding to three places; for example, (0.6,
        // 0.8) gives sqrt(0.36 + 0.64) = 1.
        Assert.All(answer.GetProperty("positions").EnumerateArray(), p =>
            Assert.Equal(1, Math.Round(Math.Sqrt(Math.Pow(p.GetProperty("x").GetDouble(), 2) + Math.Pow(p.GetProperty("y").GetDouble(), 2)), 3)));
        Assert.True(TestHost.Call(Tools.Layout, "list_algorithms", "{}").GetProperty("success").GetBoolean());
    }

    [Fact]
    public void Render_draws_every_vertex_and_stroked_curves()
    {
        var petersen = _host.Graph(new { graphType = "petersen" });
        var plain = Svg(new { graphId = petersen, seed = 1 });
        // The Petersen graph has 10 vertices and 15 edges, so the SVG should hold one circle per
        // vertex and one straight line per edge.
        Assert.Equal(10, All(plain, "circle").Count());
        Assert.Equal(15, All(plain, "line").Count());

        var curved = All(Svg(new { graphId = petersen, curvedEdges = true }), "path").ToList();
        Assert.Equal(15, curved.Count);
        // A curved edge is an open path, so it must have no fill and show only as a stroke.
        Assert.All(curved, p => Assert.Equal("none", (string?)p.Attribute("fill")));
        Assert.True(TestHost.Call(Tools.Render, "presets", "{}").GetProperty("success").GetBoolean());
    }

    [Fact]
    public void Render_colours_communities_from_the_palette()
    {
        var id = _host.Graph(new { graphType = "path" });
        var data = _host.Tool<GraphDataTools>();
        // Vertices 0 and 1 get community 0 and vertices 2 to 4 get community 1, so two fills are
        // expected, with the change between vertex 1 and vertex 2.
        for (int v = 0; v < 5; v++)
            TestHost.Call(data.Attributes, "set_vertex_attr", new { graphId = id, vertexId = v, key = "community", value = v < 2 ? 0 : 1 });
        var fills = All(Svg(new { graphId = id, colorPalette = "Viridis" }), "circle").Select(c => (string)c.Attribute("fill")!).ToList();
        Assert.Equal(2, fills.Distinct().Count());
        Assert.Equal(fills[0], fills[1]);
        Assert.NotEqual(fills[1], fills[2]);
    }

    [Fact]
    public void Render_colours_communities_set_in_bulk_and_after_import()
    {
        var id = _host.Graph(new { graphType = "petersen" });
        var data = _host.Tool<GraphDataTools>();
        // Integer division v / 5 puts vertices 0 to 4 in community 0 and vertices 5 to 9 in
        // community 1.
        var attrs = JsonSerializer.Serialize(Enumerable.Range(0, 10).Select(v => new { vertexId = v, attrs = new { community = v / 5 } }));
        TestHost.Call(data.Attributes, "set_vertex_attrs_bulk", new { graphId = id, attributesJson = attrs });
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "g.json");
        TestHost.Call(data.Persist, "export", new { graphId = id, filePath = file });
        var imported = TestHost.Call(data.Persist, "import", new { filePath = file }).GetProperty("graphId").GetInt32();
        // The imported copy must colour the same way as the original, so community attributes have
        // to survive the export and import round trip.
        foreach (var graphId in new[] { id, imported })
        {
            var fills = All(Svg(new { graphId, colorPalette = "Viridis" }), "circle").Select(c => (string)c.Attribute("fill")!).ToList();
            Assert.Equal(2, fills.Distinct().Count());
            Assert.Equal(fills[0], fills[4]);
            Assert.NotEqual(fills[4], fills[5]);
        }
    }

    [Fact]
    public void Render_tree_layout_puts_the_root_above_the_leaves()
    {
        var tree = _host.Edges(7, new[] { (0, 1), (0, 2), (1, 3), (1, 4), (2, 5), (2, 6) });
        // InvariantCulture keeps the parse of "cy" the same whatever the machine's locale. SVG y
        // grows downward, so the root needs the smallest cy.
        var y = All(Svg(new { graphId = tree, layout = "tree" }), "circle").Select(c => double.Parse((string)c.Attribute("cy")!, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        Assert.True(y[0] < y[1]);
        Assert.True(y[1] < y[3]);
    }

    [Fact]
    public void Render3d_writes_a_page_whose_label_button_toggles_visibility()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "g.html");
        var answer = TestHost.Call(Tools.Render3D, "html", new { graphId = _host.Graph(new { graphType = "petersen" }), filePath = file });
        Assert.True(answer.GetProperty("success").GetBoolean());
        Assert.Equal(10, answer.GetProperty("vertexCount").GetInt32());
        var page = File.ReadAllText(file);
        // The page must contain the script line that ties label visibility to the toggle flag.
        Assert.Contains("label.visible = labelsVisible", page);
        Assert.True(TestHost.Call(Tools.Render3D, "layouts", "{}").GetProperty("success").GetBoolean());
    }
}
