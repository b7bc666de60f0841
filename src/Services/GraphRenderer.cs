/*
 * Turns a graph into an SVG string and optionally writes it to disk. RenderToSvg asks the layout
 * service for abstract vertex positions, maps them into the canvas with TransformToCanvas, and
 * hands them to GenerateSvg, which draws the background, title, edges, vertices, legend and
 * watermark in that order. The per-element helpers (colour, radius, label, palette lookup, XML
 * escaping) read only the graph and RenderOptions and keep no state. The only state held is the
 * layout service passed in at construction. RenderToFile is a thin wrapper that renders first,
 * then writes the result.
 */
using System.Globalization;
using System.Text;
using IgraphMcp.Models;

namespace IgraphMcp.Services;

/// <summary>
/// Renders graphs to SVG format.
/// </summary>
public class GraphRenderer
{
    /// <summary>
    /// Supplies the raw positions; GraphRenderer never changes layouts itself and only rescales
    /// what this service returns.
    /// </summary>
    private readonly GraphLayoutService _layoutService;

    public GraphRenderer(GraphLayoutService layoutService)
    {
        _layoutService = layoutService;
    }

    /// <summary>
    /// Render a graph to SVG.
    /// </summary>
    public RenderResult RenderToSvg(Graph graph, RenderOptions? options = null)
    {
        // A null options argument renders with every default, e.g. an 800×600 canvas with 50 units
        // of padding.
        options ??= new RenderOptions();

        // Compute layout
        var layoutOptions = new LayoutOptions
        {
            Scale = 1.0,
            Iterations = options.LayoutIterations,
            Seed = options.Seed
        };
        // Scale is fixed at 1.0 because TransformToCanvas refits whatever range the layout
        // produces, so the layout's own scale does not affect the picture.
        var layoutResult = _layoutService.ComputeLayout(graph, options.Layout, layoutOptions);

        // Transform to canvas coordinates
        var positions = TransformToCanvas(layoutResult.Positions, options);

        // Generate SVG
        var svg = GenerateSvg(graph, positions, options);

        // Width, Height and Layout are copied from the options rather than measured from the SVG.
        return new RenderResult
        {
            Svg = svg,
            Width = options.Width,
            Height = options.Height,
            Layout = options.Layout,
            VertexCount = graph.VertexCount,
            EdgeCount = graph.EdgeCount
        };
    }

    /// <summary>
    /// Save rendered graph to file.
    /// </summary>
    public RenderResult RenderToFile(Graph graph, string filePath, RenderOptions? options = null)
    {
        // The SVG is built fully in memory before anything touches the file system.
        var result = RenderToSvg(graph, options);
        // WriteAllText replaces any existing file at this path; if it throws, no result is
        // returned.
        File.WriteAllText(filePath, result.Svg);
        // FilePath is set only after the write returned, so a result carrying a path means the
        // file was written.
        result.FilePath = filePath;
        return result;
    }

    // --- Private Methods ---

    private Dictionary<int, (double X, double Y)> TransformToCanvas(
        Dictionary<int, (double X, double Y)> positions,
        RenderOptions options)
    {
        // An empty layout yields an empty map, and GenerateSvg then skips every edge and vertex.
        if (positions.Count == 0)
            return new Dictionary<int, (double, double)>();

        // Find bounds
        var minX = positions.Values.Min(p => p.X);
        var maxX = positions.Values.Max(p => p.X);
        var minY = positions.Values.Min(p => p.Y);
        var maxY = positions.Values.Max(p => p.Y);

        var rangeX = maxX - minX;
        var rangeY = maxY - minY;

        // If all points share one X (for example a single vertex), the range would be zero and the
        // division below would be infinite; using 1 keeps the scale finite while the point still
        // lands on the canvas centre.
        if (rangeX < 1e-10) rangeX = 1;
        if (rangeY < 1e-10) rangeY = 1;

        // Calculate scale to fit canvas with padding
        var padding = options.Padding;
        // With the defaults this leaves 800 − 100 = 700 units across and 600 − 100 = 500 down for
        // the drawing.
        var availableWidth = options.Width - 2 * padding;
        var availableHeight = options.Height - 2 * padding;

        var scaleX = availableWidth / rangeX;
        var scaleY = availableHeight / rangeY;
        // Taking the smaller factor scales both axes equally so the layout keeps its aspect ratio.
        // Example: points spanning −1..1 on both axes give 700/2 = 350 and 500/2 = 250, so 250 is
        // used and the picture fills the height but not the width.
        var scale = Math.Min(scaleX, scaleY);

        // Transform positions
        var result = new Dictionary<int, (double, double)>();
        // The layout's bounding-box centre is mapped onto the canvas centre, so the drawing is
        // centred regardless of where the layout put its origin.
        var centerX = (minX + maxX) / 2;
        var centerY = (minY + maxY) / 2;

        foreach (var (id, (x, y)) in positions)
        {
            // Translate to center, scale, then translate to canvas center
            var canvasX = (x - centerX) * scale + options.Width / 2;
            // Width/2 and Height/2 are integer divisions, so an odd width such as 801 centres on
            // 400. Continuing the example, point (1, 1) maps to (1·250 + 400, 1·250 + 300) = (650,
            // 550).
            var canvasY = (y - centerY) * scale + options.Height / 2;

            // Mirrors within the canvas height, so the point at 550 moves to 600 − 550 = 50,
            // making larger layout Y values appear higher.
            if (options.FlipY)
                canvasY = options.Height - canvasY;

            result[id] = (canvasX, canvasY);
        }

        return result;
    }

    /// <summary>
    /// Builds the document in paint order: later elements cover earlier ones, which is why the
    /// background comes first and vertices come after edges.
    /// </summary>
    private string GenerateSvg(
        Graph graph,
        Dictionary<int, (double X, double Y)> positions,
        RenderOptions options)
    {
        var sb = new StringBuilder();
        // Every double is formatted with the invariant culture so coordinates always use a dot as
        // decimal separator, as SVG requires, whatever the process culture is.
        var ci = CultureInfo.InvariantCulture;

        // SVG header
        sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{options.Width}\" height=\"{options.Height}\" viewBox=\"0 0 {options.Width} {options.Height}\">");

        // Defs for markers (arrows)
        sb.AppendLine($"  <defs>");
        // The arrowhead marker is defined only when it will be referenced; edges add marker-end
        // under exactly the same condition.
        if (graph.IsDirected && options.ShowArrows)
        {
            // refX equals markerWidth, so the tip of the triangle sits exactly at the end of the
            // line.
            sb.AppendLine($"    <marker id=\"arrowhead\" markerWidth=\"10\" markerHeight=\"7\" refX=\"10\" refY=\"3.5\" orient=\"auto\">");
            sb.AppendLine($"      <polygon points=\"0 0, 10 3.5, 0 7\" fill=\"{EscapeXml(options.EdgeColor)}\" />");
            sb.AppendLine($"    </marker>");
        }
        if (options.ShowShadow)
        {
            // The filter region is widened by 20% on each side so the offset, blurred shadow is
            // not clipped at the circle's bounding box.
            sb.AppendLine($"    <filter id=\"shadow\" x=\"-20%\" y=\"-20%\" width=\"140%\" height=\"140%\">");
            sb.AppendLine($"      <feDropShadow dx=\"2\" dy=\"2\" stdDeviation=\"2\" flood-opacity=\"0.3\"/>");
            sb.AppendLine($"    </filter>");
        }
        sb.AppendLine($"  </defs>");

        // Background
        if (!string.IsNullOrEmpty(options.BackgroundColor))
        {
            // A full-size rectangle placed before everything else acts as the background; an empty
            // or null colour leaves the SVG transparent.
            sb.AppendLine($"  <rect width=\"100%\" height=\"100%\" fill=\"{EscapeXml(options.BackgroundColor)}\"/>");
        }

        // Title
        if (!string.IsNullOrEmpty(options.Title))
        {
            // The title is centred horizontally 25 units from the top, inside the default 50-unit
            // padding.
            sb.AppendLine($"  <text x=\"{options.Width / 2}\" y=\"25\" text-anchor=\"middle\" font-family=\"{EscapeXml(options.FontFamily)}\" font-size=\"16\" font-weight=\"bold\" fill=\"{EscapeXml(options.LabelColor)}\">{EscapeXml(options.Title)}</text>");
        }

        // Draw edges first (so they appear behind vertices)
        sb.AppendLine($"  <g class=\"edges\">");
        foreach (var edge in graph.Edges)
        {
            // Edges whose endpoint has no computed position are skipped rather than failing on the
            // lookup.
            if (!positions.ContainsKey(edge.Source) || !positions.ContainsKey(edge.Target))
                continue;

            var (x1, y1) = positions[edge.Source];
            var (x2, y2) = positions[edge.Target];

            // Calculate arrow position (shorter line if arrows enabled)
            if (graph.IsDirected && options.ShowArrows)
            {
                // Pulls the end point back along the edge direction so the arrowhead stops at the
                // target circle's edge instead of under its fill.
                var dx = x2 - x1;
                var dy = y2 - y1;
                var len = Math.Sqrt(dx * dx + dy * dy);
                if (len > 0)
                {
                    // The gap is the configured radius plus 5. Example: source (0, 0), target
                    // (100, 0), radius 12 gives len 100 and offset 17, so the line ends at (83,
                    // 0).
                    var offset = options.VertexRadius + 5;
                    x2 -= (dx / len) * offset;
                    y2 -= (dy / len) * offset;
                }
            }

            var lineWidth = options.EdgeWidth;
            // Thickness is weight times EdgeWidth, clamped to 0.5..5. Example: with EdgeWidth 1.5,
            // weight 4 gives 6 and is capped at 5, while weight 0.2 gives 0.3 and is raised to
            // 0.5.
            if (graph.IsWeighted && options.ScaleEdgesByWeight)
            {
                lineWidth = Math.Max(0.5, Math.Min(5, edge.Weight * options.EdgeWidth));
            }

            var edgeColor = GetEdgeColor(edge, options);

            // Uses the possibly shortened end point, so curved edges with arrows also stop short
            // of the target.
            if (options.CurvedEdges)
            {
                var midX = (x1 + x2) / 2;
                var midY = (y1 + y2) / 2;
                var dx = x2 - x1;
                var dy = y2 - y1;
                var offset = 0.2;
                // The control point sits off the midpoint along the perpendicular (−dy, dx),
                // scaled by 0.2. Example: (0, 0) to (100, 0) puts it at (50, 20), so the curve
                // bows toward larger Y. A reversed edge bows to the opposite side, which keeps the
                // two directions of a pair apart.
                var cx = midX - dy * offset;
                var cy = midY + dx * offset;

                sb.Append($"    <path d=\"M {x1.ToString(ci)} {y1.ToString(ci)} Q {cx.ToString(ci)} {cy.ToString(ci)} {x2.ToString(ci)} {y2.ToString(ci)}\" fill=\"none\" ");
            }
            else
            {
                sb.Append($"    <line x1=\"{x1.ToString(ci)}\" y1=\"{y1.ToString(ci)}\" x2=\"{x2.ToString(ci)}\" y2=\"{y2.ToString(ci)}\" ");
            }

            // Path and line share this tail, so stroke, marker and opacity handling are identical
            // for both shapes.
            sb.Append($"stroke=\"{EscapeXml(edgeColor)}\" stroke-width=\"{lineWidth.ToString(ci)}\" ");

            if (graph.IsDirected && options.ShowArrows)
            {
                sb.Append($"marker-end=\"url(#arrowhead)\" ");
            }

            // Opacity is written only below 1, so fully opaque edges carry no attribute; the
            // default of 0.8 does emit it.
            if (options.EdgeOpacity < 1)
            {
                sb.Append($"opacity=\"{options.EdgeOpacity.ToString(ci)}\" ");
            }

            sb.AppendLine($"/>");

            // Edge weight label
            if (graph.IsWeighted && options.ShowEdgeWeights)
            {
                // The label uses the unshortened positions, so it sits at the midpoint of the
                // centre-to-centre segment even when the line was pulled back for an arrow.
                var labelX = (positions[edge.Source].X + positions[edge.Target].X) / 2;
                var labelY = (positions[edge.Source].Y + positions[edge.Target].Y) / 2;
                // The format keeps at most two decimals and drops trailing zeros: 3.14159 prints
                // as 3.14 and 2.0 as 2.
                sb.AppendLine($"    <text x=\"{labelX.ToString(ci)}\" y=\"{labelY.ToString(ci)}\" text-anchor=\"middle\" font-family=\"{EscapeXml(options.FontFamily)}\" font-size=\"{options.EdgeLabelFontSize}\" fill=\"{EscapeXml(options.EdgeLabelColor)}\">{edge.Weight.ToString("0.##", ci)}</text>");
            }
        }
        sb.AppendLine($"  </g>");

        // Draw vertices
        sb.AppendLine($"  <g class=\"vertices\">");
        // Vertices are drawn after all edges so circles cover the edge ends.
        foreach (var vertex in graph.Vertices)
        {
            if (!positions.ContainsKey(vertex.Id))
                continue;

            var (x, y) = positions[vertex.Id];
            // The radius is computed per vertex here and reused below to place the label just
            // under the circle.
            var radius = GetVertexRadius(vertex, graph, options);
            var fillColor = GetVertexColor(vertex, options);

            // Circle
            sb.Append($"    <circle cx=\"{x.ToString(ci)}\" cy=\"{y.ToString(ci)}\" r=\"{radius.ToString(ci)}\" ");
            sb.Append($"fill=\"{EscapeXml(fillColor)}\" stroke=\"{EscapeXml(options.VertexBorderColor)}\" stroke-width=\"{options.VertexBorderWidth.ToString(ci)}\" ");
            if (options.ShowShadow)
            {
                sb.Append($"filter=\"url(#shadow)\" ");
            }
            sb.AppendLine($"/>");

            // Vertex label (use vertex.Label or name attribute)
            if (options.ShowLabels)
            {
                var label = GetVertexLabel(vertex, options);
                if (!string.IsNullOrEmpty(label))
                {
                    // The label's baseline sits 12 units below the bottom of the circle.
                    sb.AppendLine($"    <text x=\"{x.ToString(ci)}\" y=\"{(y + radius + 12).ToString(ci)}\" text-anchor=\"middle\" font-family=\"{EscapeXml(options.FontFamily)}\" font-size=\"{options.FontSize}\" fill=\"{EscapeXml(options.LabelColor)}\">{EscapeXml(label)}</text>");
                }
            }

            // Vertex ID
            if (options.ShowVertexIds)
            {
                // Shifting the baseline down by 4 roughly centres the ID text vertically in the
                // circle; it uses a font two points smaller than labels.
                sb.AppendLine($"    <text x=\"{x.ToString(ci)}\" y=\"{(y + 4).ToString(ci)}\" text-anchor=\"middle\" font-family=\"{EscapeXml(options.FontFamily)}\" font-size=\"{options.FontSize - 2}\" fill=\"{EscapeXml(options.VertexIdColor)}\">{vertex.Id}</text>");
            }
        }
        sb.AppendLine($"  </g>");

        // Legend for communities
        if (options.ColorBy == ColorBy.Community && options.ShowLegend)
        {
            // The legend group is anchored 10 units from the left and 100 above the bottom edge,
            // and holds only the heading text.
            sb.AppendLine($"  <g class=\"legend\" transform=\"translate(10, {options.Height - 100})\">");
            sb.AppendLine($"    <text x=\"0\" y=\"0\" font-family=\"{EscapeXml(options.FontFamily)}\" font-size=\"12\" font-weight=\"bold\" fill=\"{EscapeXml(options.LabelColor)}\">Communities</text>");
            sb.AppendLine($"  </g>");
        }

        // Watermark
        if (options.ShowWatermark)
        {
            // Anchored at its end, so the text ends 5 units from the bottom-right corner.
            sb.AppendLine($"  <text x=\"{options.Width - 5}\" y=\"{options.Height - 5}\" text-anchor=\"end\" font-family=\"{EscapeXml(options.FontFamily)}\" font-size=\"9\" fill=\"#999\">iGraph MCP</text>");
        }

        sb.AppendLine($"</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Resolves one fill per vertex. Attribute mode reads ColorAttribute, or "color" when that is
    /// null, and falls back to VertexColor for a missing or null value. Community mode maps the
    /// "community" attribute to a palette entry. Degree mode and any vertex lacking the needed
    /// attribute use VertexColor.
    /// </summary>
    private string GetVertexColor(Vertex vertex, RenderOptions options)
    {
        switch (options.ColorBy)
        {
            case ColorBy.Attribute:
                if (vertex.Attributes.TryGetValue(options.ColorAttribute ?? "color", out var colorValue))
                    return colorValue?.ToString() ?? options.VertexColor;
                break;

            case ColorBy.Community:
                if (vertex.Attributes.TryGetValue("community", out var community))
                {
                    // Convert.ToInt32 accepts boxed numbers or numeric strings, and throws for a
                    // value it cannot convert.
                    var communityIndex = Convert.ToInt32(community);
                    return GetPaletteColor(communityIndex, options.ColorPalette);
                }
                break;

            case ColorBy.Degree:
                break;
        }

        return options.VertexColor;
    }

    /// <summary>
    /// Scales each circle between 0.5 and 1.5 times VertexRadius by relative degree. Example:
    /// radius 12 and maximum degree 6 give 18 for a degree-6 vertex, 12 for degree 3 and 6 for an
    /// isolated vertex.
    /// </summary>
    private double GetVertexRadius(Vertex vertex, Graph graph, RenderOptions options)
    {
        if (!options.ScaleVerticesByDegree)
            return options.VertexRadius;

        var adjacency = graph.GetAdjacencyList();
        // A vertex missing from the adjacency list counts as degree 0 and gets the smallest size.
        var degree = adjacency.ContainsKey(vertex.Id) ? adjacency[vertex.Id].Count : 0;
        var maxDegree = adjacency.Values.Max(l => l.Count);

        // When no vertex has any neighbour, the division below would be by zero, so every vertex
        // keeps the base radius.
        if (maxDegree == 0)
            return options.VertexRadius;

        var normalizedDegree = 0.5 + (1.0 * degree / maxDegree);
        return options.VertexRadius * normalizedDegree;
    }

    /// <summary>
    /// A "color" attribute on the edge overrides EdgeColor; a null value falls back to it.
    /// </summary>
    private string GetEdgeColor(Edge edge, RenderOptions options)
    {
        if (edge.Attributes.TryGetValue("color", out var colorValue))
            return colorValue?.ToString() ?? options.EdgeColor;
        return options.EdgeColor;
    }

    /// <summary>
    /// Tries the Label property, then the "label" attribute, then "name". A "label" or "name" key
    /// holding null gives an empty string, which stops the search and makes the caller skip the
    /// text. The ID is returned only when IDs are not already drawn inside the circle, so it never
    /// appears twice.
    /// </summary>
    private string GetVertexLabel(Vertex vertex, RenderOptions options)
    {
        // Check vertex.Label first (direct label)
        if (!string.IsNullOrEmpty(vertex.Label))
            return vertex.Label;
        
        // Then check "label" attribute
        if (vertex.Attributes.TryGetValue("label", out var label))
            return label?.ToString() ?? "";
        
        // Then check "name" attribute (common in social networks, graphs)
        if (vertex.Attributes.TryGetValue("name", out var name))
            return name?.ToString() ?? "";
            
        // Fall back to the vertex ID when IDs are not drawn inside the vertex
        return !options.ShowVertexIds ? vertex.Id.ToString() : "";
    }

    /// <summary>
    /// Builds the chosen palette's colour list on each call; unknown palette values get the
    /// ten-colour default list.
    /// </summary>
    private string GetPaletteColor(int index, ColorPalette palette)
    {
        var colors = palette switch
        {
            ColorPalette.Category10 => new[] { "#1f77b4", "#ff7f0e", "#2ca02c", "#d62728", "#9467bd", "#8c564b", "#e377c2", "#7f7f7f", "#bcbd22", "#17becf" },
            ColorPalette.Pastel => new[] { "#b3e2cd", "#fdcdac", "#cbd5e8", "#f4cae4", "#e6f5c9", "#fff2ae", "#f1e2cc", "#cccccc" },
            ColorPalette.Set3 => new[] { "#8dd3c7", "#ffffb3", "#bebada", "#fb8072", "#80b1d3", "#fdb462", "#b3de69", "#fccde5", "#d9d9d9", "#bc80bd", "#ccebc5", "#ffed6f" },
            ColorPalette.Spectral => new[] { "#9e0142", "#d53e4f", "#f46d43", "#fdae61", "#fee08b", "#e6f598", "#abdda4", "#66c2a5", "#3288bd", "#5e4fa2" },
            ColorPalette.Viridis => new[] { "#440154", "#482878", "#3e4989", "#31688e", "#26828e", "#1f9e89", "#35b779", "#6ece58", "#b5de2b", "#fde725" },
            _ => new[] { "#4285f4", "#ea4335", "#fbbc04", "#34a853", "#ff6d01", "#46bdc6", "#7baaf7", "#f07b72", "#fcd04f", "#71c287" }
        };

        // Indices wrap around the palette, so community 12 in a ten-colour palette gets the same
        // colour as community 2.
        return colors[index % colors.Length];
    }

    /// <summary>
    /// Escapes text for use in both attribute values and element content; null becomes an empty
    /// string.
    /// </summary>
    private string EscapeXml(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;

        // The ampersand is replaced first so that the entities introduced by the later
        // replacements are not escaped a second time.
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&apos;");
    }
}

/// <summary>
/// Options for rendering a graph.
/// </summary>
public class RenderOptions
{
    /// <summary>Canvas width.</summary>
    public int Width { get; set; } = 800;
    /// <summary>Canvas height.</summary>
    public int Height { get; set; } = 600;
    /// <summary>Padding around the graph.</summary>
    public int Padding { get; set; } = 50;
    /// <summary>Background color.</summary>
    public string BackgroundColor { get; set; } = "#ffffff";

    /// <summary>Layout algorithm to use.</summary>
    public string Layout { get; set; } = "fruchterman_reingold";
    /// <summary>Number of iterations for iterative layouts.</summary>
    public int LayoutIterations { get; set; } = 300;

    /// <summary>Vertex radius.</summary>
    public double VertexRadius { get; set; } = 12.0;
    /// <summary>Vertex fill color.</summary>
    public string VertexColor { get; set; } = "#4285f4";
    /// <summary>Vertex border color.</summary>
    public string VertexBorderColor { get; set; } = "#2b5797";
    /// <summary>Vertex border width.</summary>
    public double VertexBorderWidth { get; set; } = 2.0;
    /// <summary>Vertex ID text color.</summary>
    public string VertexIdColor { get; set; } = "#ffffff";

    /// <summary>Edge line width.</summary>
    public double EdgeWidth { get; set; } = 1.5;
    /// <summary>Edge color.</summary>
    public string EdgeColor { get; set; } = "#999999";
    /// <summary>Edge opacity.</summary>
    public double EdgeOpacity { get; set; } = 0.8;
    /// <summary>Show arrows on directed edges.</summary>
    public bool ShowArrows { get; set; } = true;
    /// <summary>Draw curved edges instead of straight lines.</summary>
    public bool CurvedEdges { get; set; } = false;
    /// <summary>Scale edge thickness by weight.</summary>
    public bool ScaleEdgesByWeight { get; set; } = false;
    /// <summary>Show edge weight labels.</summary>
    public bool ShowEdgeWeights { get; set; } = false;

    /// <summary>Show vertex labels.</summary>
    public bool ShowLabels { get; set; } = true;
    /// <summary>Show vertex IDs.</summary>
    public bool ShowVertexIds { get; set; } = true;
    /// <summary>Font family for text.</summary>
    public string FontFamily { get; set; } = "Arial, sans-serif";
    /// <summary>Font size for labels.</summary>
    public int FontSize { get; set; } = 11;
    /// <summary>Label text color.</summary>
    public string LabelColor { get; set; } = "#333333";
    /// <summary>Font size for edge labels.</summary>
    public int EdgeLabelFontSize { get; set; } = 9;
    /// <summary>Edge label text color.</summary>
    public string EdgeLabelColor { get; set; } = "#666666";

    /// <summary>How to color vertices.</summary>
    public ColorBy ColorBy { get; set; }
    /// <summary>Vertex attribute name to color by.</summary>
    public string? ColorAttribute { get; set; }
    /// <summary>Color palette to use.</summary>
    public ColorPalette ColorPalette { get; set; }
    /// <summary>Scale vertex size by degree.</summary>
    public bool ScaleVerticesByDegree { get; set; } = false;
    /// <summary>Enable drop shadows on vertices.</summary>
    public bool ShowShadow { get; set; } = false;
    /// <summary>Show color legend.</summary>
    public bool ShowLegend { get; set; } = false;
    /// <summary>Optional graph title.</summary>
    public string? Title { get; set; }
    /// <summary>Show watermark.</summary>
    public bool ShowWatermark { get; set; } = true;
    /// <summary>Flip Y axis.</summary>
    public bool FlipY { get; set; } = false;
    /// <summary>Random seed for reproducible layouts.</summary>
    public int? Seed { get; set; }
}

/// <summary>
/// Result of rendering a graph.
/// </summary>
public class RenderResult
{
    /// <summary>Rendered SVG content.</summary>
    public string Svg { get; set; } = string.Empty;
    /// <summary>Canvas width.</summary>
    public int Width { get; set; }
    /// <summary>Canvas height.</summary>
    public int Height { get; set; }
    /// <summary>Layout used for rendering.</summary>
    public string Layout { get; set; } = string.Empty;
    /// <summary>Number of vertices rendered.</summary>
    public int VertexCount { get; set; }
    /// <summary>Number of edges rendered.</summary>
    public int EdgeCount { get; set; }
    /// <summary>Path where SVG was saved.</summary>
    public string? FilePath { get; set; }
}
