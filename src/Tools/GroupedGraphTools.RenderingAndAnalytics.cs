/*
 * Turns stored graphs into pictures and answers structural questions about them; the tool handlers
 * here take a parsed JSON parameter object and reply with a JSON string carrying a success flag.
 * Graphs are fetched by integer id from the shared _graphStore, and in the handlers shown a
 * missing id becomes a success=false reply rather than an exception. Flat rendering builds a
 * RenderOptions by applying a named preset first and then letting individual keys override it, and
 * hands graph and options to a newly built GraphRenderer that produces an SVG string or file. The
 * 3D path fills a Render3DOptions key by key and writes a Three.js HTML file, while the analytics
 * tool dispatches by action name to handlers such as edge and vertex contraction, minor testing
 * and link prediction, with contracted results added to the store.
 */
using System.ComponentModel;
using System.Text.Json;
using IgraphMcp.Models;
using IgraphMcp.Services;
using IgraphMcp.Services.Analytics;
using ModelContextProtocol.Server;

namespace IgraphMcp.Tools;

/// <summary>
/// MCP tools for graph visualization and visual analysis.
/// </summary>
public partial class GroupedGraphTools
{
    /// <summary>
    /// Renders a stored graph to SVG in memory and returns the markup inside the JSON reply
    /// together with the size, layout name and counts that the renderer reports back.
    /// </summary>
    private string RenderSvg(JsonElement p)
    {
        // GetProperty throws KeyNotFoundException when "graphId" is absent, and GetInt32 throws
        // when the value is not an integer; both happen before the try below, so they reach the
        // caller instead of this method's catch.
        int graphId = p.GetProperty("graphId").GetInt32();

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Options are parsed before the try, so a wrongly typed option such as a string "width"
        // also escapes this method rather than becoming an error reply.
        var options = ParseRenderOptions(p);
        // A new renderer and layout service are built on every call, so no layout state carries
        // over from one request to the next.
        var renderer = new GraphRenderer(new GraphLayoutService());

        try
        {
            // Any failure during layout or SVG generation is turned into a success=false reply
            // carrying the exception message.
            var result = renderer.RenderToSvg(graph, options);

            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId,
                width = result.Width,
                height = result.Height,
                layout = result.Layout,
                vertexCount = result.VertexCount,
                edgeCount = result.EdgeCount,
                svg = result.Svg
            });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Does the same rendering as RenderSvg but writes the SVG to disk, returning the path reported
    /// by the renderer instead of the markup.
    /// </summary>
    private string RenderAndSave(JsonElement p)
    {
        int graphId = p.GetProperty("graphId").GetInt32();
        // GetString returns null for a JSON null, and the check below catches both null and an
        // empty string before anything touches the file system.
        string filePath = p.GetProperty("filePath").GetString()!;

        if (string.IsNullOrEmpty(filePath))
            return JsonSerializer.Serialize(new { success = false, error = "filePath is required" });

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var options = ParseRenderOptions(p);
        var renderer = new GraphRenderer(new GraphLayoutService());

        try
        {
            // Ensure directory exists
            var dir = System.IO.Path.GetDirectoryName(filePath);
            // GetDirectoryName gives an empty string for a bare file name such as "out.svg", so no
            // directory is created and the file lands relative to the working directory; for
            // "C:/graphs/a.svg" the "C:/graphs" folder is created if missing.
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);

            // The directory is created before rendering so the renderer's write does not fail on a
            // missing folder; an error while creating it is caught by the same handler as a
            // rendering error.
            var result = renderer.RenderToFile(graph, filePath, options);

            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId,
                filePath = result.FilePath,
                width = result.Width,
                height = result.Height,
                layout = result.Layout,
                vertexCount = result.VertexCount,
                edgeCount = result.EdgeCount,
                message = $"SVG saved to {result.FilePath}"
            });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Builds render settings from the request in a fixed order: a fresh RenderOptions with its own
    /// defaults, then the preset, then each explicit key, so a caller can pick "publication" and
    /// still override "width". Keys that are absent leave whatever the preset or defaults set.
    /// </summary>
    private RenderOptions ParseRenderOptions(JsonElement p)
    {
        var options = new RenderOptions();

        // Apply preset first if specified
        if (p.TryGetProperty("preset", out var presetProp))
        {
            // A JSON null preset falls back to "default", which ApplyPreset matches with no case
            // and so changes nothing.
            ApplyPreset(options, presetProp.GetString() ?? "default");
        }

        // Layout options
        if (p.TryGetProperty("layout", out var layoutProp))
            options.Layout = layoutProp.GetString() ?? "fruchterman_reingold";
        // GetInt32 and GetBoolean throw InvalidOperationException when the JSON value has the
        // wrong kind, for example "width":"800" or "showLabels":"yes".
        if (p.TryGetProperty("width", out var widthProp))
            options.Width = widthProp.GetInt32();
        if (p.TryGetProperty("height", out var heightProp))
            options.Height = heightProp.GetInt32();

        // Background options
        if (p.TryGetProperty("backgroundColor", out var bgProp))
            options.BackgroundColor = bgProp.GetString();

        // Title and background colour take GetString directly, so a JSON null here clears any
        // value the preset set rather than falling back.
        if (p.TryGetProperty("title", out var titleProp))
            options.Title = titleProp.GetString();

        // Vertex options
        if (p.TryGetProperty("vertexRadius", out var vradiusProp))
            options.VertexRadius = vradiusProp.GetDouble();
        // For colour keys, a JSON null falls back to a fixed colour string instead of keeping the
        // preset's colour, so "vertexColor":null after preset "dark" ends up as "#4285f4".
        if (p.TryGetProperty("vertexColor", out var vcolorProp))
            options.VertexColor = vcolorProp.GetString() ?? "#4285f4";

        // Edge options
        if (p.TryGetProperty("edgeColor", out var ecolorProp))
            options.EdgeColor = ecolorProp.GetString() ?? "#999999";
        if (p.TryGetProperty("curvedEdges", out var curvedProp))
            options.CurvedEdges = curvedProp.GetBoolean();

        // Label options
        if (p.TryGetProperty("showLabels", out var labelsProp))
            options.ShowLabels = labelsProp.GetBoolean();
        if (p.TryGetProperty("showVertexIds", out var idsProp))
            options.ShowVertexIds = idsProp.GetBoolean();
        if (p.TryGetProperty("showArrows", out var arrowsProp))
            options.ShowArrows = arrowsProp.GetBoolean();
        if (p.TryGetProperty("showEdgeWeights", out var weightsProp))
            options.ShowEdgeWeights = weightsProp.GetBoolean();

        // Style options
        if (p.TryGetProperty("scaleVerticesByDegree", out var scaleProp))
            options.ScaleVerticesByDegree = scaleProp.GetBoolean();
        // Passing "seed" lets the layout be repeated; "iterations" below maps to LayoutIterations,
        // not to a field of the same name.
        if (p.TryGetProperty("seed", out var seedProp))
            options.Seed = seedProp.GetInt32();
        if (p.TryGetProperty("iterations", out var iterProp))
            options.LayoutIterations = iterProp.GetInt32();

        // The palette name is matched case-insensitively; any unrecognised name, and a JSON null
        // (whose ToLower is skipped by the null-conditional and yields null), falls to Category10.
        if (p.TryGetProperty("colorPalette", out var paletteProp))
        {
            // For example "Viridis" lowers to "viridis" and selects ColorPalette.Viridis, while
            // "rainbow" gives Category10.
            options.ColorPalette = paletteProp.GetString()?.ToLower() switch
            {
                "pastel" => ColorPalette.Pastel,
                "set3" => ColorPalette.Set3,
                "spectral" => ColorPalette.Spectral,
                "viridis" => ColorPalette.Viridis,
                _ => ColorPalette.Category10
            };
            // The palette colours communities: vertices by their "community" attribute.
            options.ColorBy = ColorBy.Community;
        }

        // The tree layout puts the root at the largest y, which the canvas draws lowest.
        options.FlipY = options.Layout.ToLower() is "tree" or "reingold_tilford";

        // FlipY is computed after every override, including a layout set by the "network" preset,
        // so it always reflects the final layout name; "Tree" lowercases to "tree" and sets it,
        // "fruchterman_reingold" clears it.
        return options;
    }

    /// <summary>
    /// Overwrites a group of fields on the options for a known preset name; unknown names,
    /// including "default", match no case and leave the options untouched, so no error is raised
    /// for a misspelt preset.
    /// </summary>
    private void ApplyPreset(RenderOptions options, string presetName)
    {
        // Lowercasing makes preset names case-insensitive, so "Dark" and "DARK" both reach the
        // "dark" case.
        switch (presetName.ToLower())
        {
            // Only the fields each case assigns are changed; anything else keeps the RenderOptions
            // default, and explicit request keys applied afterwards win over every value set here.
            case "minimal":
                options.ShowLabels = false;
                options.ShowVertexIds = false;
                options.ShowWatermark = false;
                options.VertexRadius = 8;
                options.EdgeWidth = 1;
                options.BackgroundColor = "#ffffff";
                break;

            // Publication also fixes the canvas at 1200 by 900, which a request's "width" or
            // "height" can still override because those keys are read after the preset.
            case "publication":
                options.Width = 1200;
                options.Height = 900;
                options.VertexRadius = 10;
                options.VertexColor = "#2c3e50";
                options.EdgeColor = "#7f8c8d";
                options.ShowLabels = true;
                options.ShowVertexIds = false;
                options.FontFamily = "Times New Roman, serif";
                options.BackgroundColor = "#ffffff";
                options.ShowWatermark = false;
                options.ShowShadow = false;
                break;

            case "dark":
                options.BackgroundColor = "#1e1e1e";
                options.VertexColor = "#61dafb";
                options.EdgeColor = "#4a4a4a";
                options.LabelColor = "#ffffff";
                options.VertexBorderColor = "#61dafb";
                options.VertexIdColor = "#1e1e1e";
                break;

            case "colorful":
                options.VertexColor = "#ff6b6b";
                options.EdgeColor = "#4ecdc4";
                options.VertexBorderColor = "#ff6b6b";
                options.ScaleVerticesByDegree = true;
                options.ShowShadow = true;
                break;

            // This preset sets the layout itself, so unless the request also passes "layout",
            // FlipY ends up false for it.
            case "network":
                options.Layout = "fruchterman_reingold";
                options.VertexRadius = 15;
                options.ScaleVerticesByDegree = true;
                options.CurvedEdges = true;
                options.EdgeOpacity = 0.5;
                break;
        }
    }

    /// <summary>
    /// Returns a fixed catalogue of the 2D preset names with descriptions; it is built from
    /// literals and does not consult ApplyPreset, so the two must be kept in step by hand.
    /// </summary>
    private string ListRenderPresets()
    {
        var presets = new[]
        {
            new { name = "default", description = "Standard visualization with labels and IDs" },
            new { name = "minimal", description = "Clean look without labels or watermark" },
            new { name = "publication", description = "High-resolution for academic papers (1200x900, serif font)" },
            new { name = "dark", description = "Dark theme with bright vertices" },
            new { name = "colorful", description = "Vibrant colors with shadows and degree scaling" },
            new { name = "network", description = "Network-style with curved edges and scaled vertices" }
        };

        return JsonSerializer.Serialize(new
        {
            success = true,
            presets,
            usage = "Use 'preset' parameter and override specific options as needed."
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    #region 3D Rendering

    /// <summary>
    /// Entry point for 3D rendering: the action is matched case-insensitively, "render" is an alias
    /// for "html", and parameter problems come back as JSON error replies instead of exceptions.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_render3d"), Description(@"🥽 Tools for rendering graphs in interactive 3D with WebXR/VR support.
Creates self-contained HTML files with Three.js that work with VR headsets (Quest, Vision Pro, Index, etc.)

ACTIONS:
- html: Render graph to 3D HTML file (graphId: int, filePath: string, options...)
- layouts: List available 3D layout algorithms (no params)
- presets: List 3D rendering presets (no params)

3D OPTIONS (all optional):
- layout: 3D layout algorithm (default: 'force3d')
- scale: Layout scale factor (default: 15.0)
- iterations: Force simulation iterations (default: 500)
- backgroundColor: Background color (default: '#0a0a0a')
- nodeColor: Default node color (default: '#00ff88')
- edgeColor: Edge color (default: '#444444')
- colorBy: Color nodes by 'community', 'centrality', 'degree', or 'none' (default: 'community')
- sizeBy: Size nodes by 'degree', 'centrality', or 'none' (default: 'degree')
- nodeScale: Base node size (default: 0.5)
- edgeWidth: Edge line width (default: 1.0)
- showLabels: Show node labels (default: true)
- labelSize: Label font size (default: 12)
- enableVR: Enable WebXR VR mode (default: true)
- enableBloom: Enable glow effect (default: true)

3D LAYOUT ALGORITHMS:
- force3d: Force-directed in 3D space (best for most graphs)
- sphere: Nodes distributed on a sphere surface
- helix: Spiral/helix arrangement
- cube: 3D grid layout
- cylinder: Nodes on cylinder surface
- layered: Hierarchical layers in 3D

VR FEATURES:
- 🥽 Full WebXR support for Quest, Vision Pro, Index, Vive, etc.
- 🎮 VR controller support with raycasting
- 🔮 Interactive node hover/selection
- 📸 Screenshot capture
- ✨ Bloom post-processing effects

Example: action='html', paramsJson='{""graphId"":1,""filePath"":""C:/graphs/network3d.html""}'
Example: action='html', paramsJson='{""graphId"":1,""filePath"":""C:/graphs/vr.html"",""layout"":""sphere"",""colorBy"":""community"",""enableVR"":true}'
Example: action='layouts', paramsJson='{}'")]
    public string Render3D(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson)
    {
        try
        {
            // An empty or whitespace paramsJson yields no document, which lets "layouts" and
            // "presets" be called without parameters; `using` accepts the null and disposes
            // nothing.
            using var doc = !string.IsNullOrWhiteSpace(paramsJson)
                ? JsonDocument.Parse(paramsJson)
                : null;
            // With no document, p is a default JsonElement of kind Undefined; any GetProperty on
            // it then throws InvalidOperationException, which the second catch turns into an
            // "Invalid parameters" reply.
            var p = doc?.RootElement ?? default;

            return action.ToLower() switch
            {
                "html" or "render" => Render3DHtml(p),
                "layouts" => List3DLayouts(),
                "presets" => List3DPresets(),
                _ => JsonSerializer.Serialize(new { success = false, error = $"Unknown action: {action}. Valid actions: html, layouts, presets" })
            };
        }
        catch (JsonException ex)
        {
            // Malformed JSON text from JsonDocument.Parse lands here before any action runs.
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid JSON: {ex.Message}" });
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Covers a missing key (KeyNotFoundException), a value of the wrong JSON kind
            // (InvalidOperationException) and a number outside the target type (FormatException)
            // raised while Render3DHtml reads its parameters; other exceptions still propagate.
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid parameters: {ex.Message}" });
        }
    }

    /// <summary>
    /// Reads the graph id, the output path and optional 3D settings, writes a Three.js HTML file
    /// through ThreeJsRenderer, and returns an indented JSON reply with counts and viewing
    /// instructions.
    /// </summary>
    private string Render3DHtml(JsonElement p)
    {
        // Both required keys are read first; a missing one throws, and Render3D turns that into an
        // "Invalid parameters" reply.
        int graphId = p.GetProperty("graphId").GetInt32();
        string filePath = p.GetProperty("filePath").GetString()!;

        if (string.IsNullOrEmpty(filePath))
            return JsonSerializer.Serialize(new { success = false, error = "filePath is required" });

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Start from the Render3DOptions defaults; each key below replaces one field only when
        // present, and string keys that are JSON null fall back to a fixed value rather than the
        // default object's value.
        var options = new Render3DOptions();

        // Parse 3D-specific options
        if (p.TryGetProperty("layout", out var lay)) options.Layout = lay.GetString() ?? "force3d";
        // Scale and nodeScale use GetDouble, so an integer such as 20 is accepted as well as 20.0,
        // while labelSize uses GetInt32 and rejects 12.5.
        if (p.TryGetProperty("scale", out var scl)) options.Scale = scl.GetDouble();
        if (p.TryGetProperty("iterations", out var iter)) options.LayoutIterations = iter.GetInt32();
        if (p.TryGetProperty("seed", out var seed)) options.Seed = seed.GetInt32();

        // Visual options
        if (p.TryGetProperty("backgroundColor", out var bg)) options.BackgroundColor = bg.GetString() ?? "#0a0a0a";
        if (p.TryGetProperty("nodeColor", out var nc)) options.NodeColor = nc.GetString() ?? "#00ff88";
        if (p.TryGetProperty("edgeColor", out var ec)) options.EdgeColor = ec.GetString() ?? "#444444";
        // colorBy and sizeBy are passed through as free strings; nothing here checks them against
        // the documented values.
        if (p.TryGetProperty("colorBy", out var cb)) options.ColorBy = cb.GetString() ?? "community";
        if (p.TryGetProperty("sizeBy", out var sb)) options.SizeBy = sb.GetString() ?? "degree";
        if (p.TryGetProperty("nodeScale", out var ns)) options.NodeScale = ns.GetDouble();
        if (p.TryGetProperty("edgeWidth", out var ew)) options.EdgeWidth = ew.GetDouble();
        if (p.TryGetProperty("showLabels", out var sl)) options.ShowLabels = sl.GetBoolean();
        if (p.TryGetProperty("labelSize", out var ls)) options.LabelSize = ls.GetInt32();

        // VR options
        if (p.TryGetProperty("enableVR", out var vr)) options.EnableVR = vr.GetBoolean();
        if (p.TryGetProperty("enableBloom", out var bloom)) options.EnableBloom = bloom.GetBoolean();

        // Option parsing sits outside this try so that its exceptions reach Render3D's parameter
        // handling, while file and rendering errors are caught here and returned with their
        // message.
        try
        {
            // Ensure directory exists
            var dir = Path.GetDirectoryName(filePath);
            // As in RenderAndSave, the parent folder is created first; a bare file name gives an
            // empty directory and skips this.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The renderer is built per call with a fresh 3D layout service and the class's shared
            // _analyzer.
            var renderer = new ThreeJsRenderer(new GraphLayoutService3D(), _analyzer);
            var result = renderer.RenderToFile(graph, filePath, options);

            // The VR instruction is picked from result.EnableVR, the renderer's reported value,
            // rather than from the request.
            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId,
                filePath = result.FilePath,
                layout = result.Layout,
                vertexCount = result.VertexCount,
                edgeCount = result.EdgeCount,
                enableVR = result.EnableVR,
                message = $"🥽 3D visualization saved to {result.FilePath}",
                instructions = new
                {
                    browser = "Open the HTML file in any browser to view in 3D. Use mouse to rotate, scroll to zoom.",
                    vr = result.EnableVR
                        ? "Click 'Enter VR' button with a VR headset connected to enter immersive mode."
                        : "VR mode is disabled.",
                    server = "For best VR experience, serve the file from a local web server (npx serve) and access via headset browser."
                }
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Returns a fixed catalogue of 3D layout names, aliases, descriptions and timing notes as
    /// indented JSON; it takes no parameters.
    /// </summary>
    private string List3DLayouts()
    {
        var layouts = new object[]
        {
            new {
                // Only force3d is flagged recommended; the timing text is descriptive and not
                // computed.
                name = "force3d",
                aliases = new[] { "force", "fr3d", "fruchterman_reingold_3d" },
                description = "Force-directed layout in 3D space. Best for general graphs - creates organic, clustered visualizations.",
                timing = "O(|V|² × iterations)",
                recommended = true
            },
            new {
                name = "sphere",
                aliases = new[] { "spherical" },
                description = "Distributes nodes uniformly on sphere surface using Fibonacci spiral. Good for showing all nodes equally.",
                timing = "O(|V|)",
                recommended = false
            },
            new {
                name = "helix",
                aliases = new[] { "spiral" },
                description = "Arranges nodes in a helix/spiral pattern. Good for showing sequential order.",
                timing = "O(|V|)",
                recommended = false
            },
            new {
                name = "cube",
                aliases = new[] { "grid3d" },
                description = "3D grid layout in a cube structure.",
                timing = "O(|V|)",
                recommended = false
            },
            new {
                name = "cylinder",
                aliases = new string[] { },
                description = "Nodes arranged on cylinder surface in rings.",
                timing = "O(|V|)",
                recommended = false
            },
            new {
                name = "layered",
                aliases = new[] { "hierarchical3d" },
                description = "Hierarchical layout with levels based on BFS distance. Good for trees and DAGs.",
                timing = "O(|V| + |E|)",
                recommended = false
            },
            new {
                name = "random",
                aliases = new[] { "random3d" },
                description = "Random placement within a sphere.",
                timing = "O(|V|)",
                recommended = false
            }
        };

        return JsonSerializer.Serialize(new
        {
            success = true,
            layouts,
            recommendation = "Use 'force3d' for most graphs. It creates beautiful, organic layouts where communities cluster naturally. For hierarchical data, try 'layered'."
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Returns fixed lists of 3D preset names and VR viewing tips as indented JSON; the list is
    /// plain data and is not consulted by Render3DHtml.
    /// </summary>
    private string List3DPresets()
    {
        var presets = new[]
        {
            new { name = "default", description = "Force-directed layout with community coloring and VR enabled" },
            new { name = "vr_optimized", description = "Larger nodes and labels for VR readability" },
            new { name = "network_dark", description = "Dark theme with neon glow effects" },
            new { name = "scientific", description = "Clean visualization for presentations" },
            new { name = "social_network", description = "Colored by community, sized by degree" }
        };

        var vrSupport = new[]
        {
            "🥽 For Quest/Vision Pro: Open in the headset's web browser",
            "🖥️ For PCVR (Index/Vive): Use Chrome or Edge with VR enabled",
            "📱 For mobile VR: Use Chrome on Android",
            "💡 Pro tip: Use 'npx serve' to host the file locally for VR access"
        };

        return JsonSerializer.Serialize(new
        {
            success = true,
            presets,
            vrSupport
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    #endregion

    /// <summary>
    /// Entry point for analytics: the action is matched case-insensitively and routed to one
    /// handler, each of which reads its own keys from the parsed parameters.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_analytics"), Description(@"Advanced analytics tools for applied graph analysis: link prediction, similarity, anomaly detection, influence.

ACTIONS:
- contract_edge: Contract an edge (graphId: int, edgeId: int)
- contract_vertices: Contract/merge two vertices (graphId: int, vertexU: int, vertexV: int)
- has_minor: Check if graph has minor (graphId: int, patternGraphId: int)
- link_prediction: Compute link prediction scores for vertex pair (graphId: int, vertexU: int, vertexV: int)
- top_predictions: Get top-K link predictions for entire graph (graphId: int, topK?: int, metric?: string)
- spectral_distance: Compute spectral distance between two graphs (graphId1: int, graphId2: int)
- wl_hash: Compute Weisfeiler-Lehman hash for graph fingerprinting (graphId: int, iterations?: int)
- graph_edit_distance: Approximate graph edit distance (graphId1: int, graphId2: int)
- detect_anomalies: Detect structurally anomalous vertices (graphId: int, threshold?: double)
- detect_bridge_edges: Detect edges bridging communities (graphId: int, percentileThreshold?: double)
- maximize_influence: Find most influential seed set (graphId: int, k: int, simulations?: int, probability?: double)

LINK PREDICTION METRICS:
- CommonNeighbors: Simple count of shared neighbors
- Jaccard: |N(u) ∩ N(v)| / |N(u) ∪ N(v)|
- AdamicAdar: Σ 1/log(|N(w)|) for common neighbors (default)
- ResourceAllocation: Σ 1/|N(w)| for common neighbors
- PreferentialAttachment: |N(u)| × |N(v)|

FRAUD/CRIME USE CASES:
- link_prediction: ""Will these two accounts transact?""
- detect_anomalies: ""Which accounts behave differently from neighbors?""
- detect_bridge_edges: ""Which transactions connect different networks?""
- maximize_influence: ""Which nodes to monitor for maximum coverage?""

Example: action='link_prediction', paramsJson='{""graphId"":1,""vertexU"":0,""vertexV"":5}'
Example: action='top_predictions', paramsJson='{""graphId"":1,""topK"":10,""metric"":""AdamicAdar""}'
Example: action='detect_anomalies', paramsJson='{""graphId"":1,""threshold"":2.0}'
Example: action='maximize_influence', paramsJson='{""graphId"":1,""k"":5,""simulations"":100}'")]
    public string Analytics(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson)
    {
        try
        {
            // Unlike Render3D, this always parses paramsJson, so even handlers with only optional
            // keys need at least "{}" plus a graph id.
            using var doc = JsonDocument.Parse(paramsJson);
            var p = doc.RootElement;

            // An unknown action returns an error listing every valid action name; the list in the
            // message must be kept in step with these arms by hand.
            return action.ToLower() switch
            {
                "contract_edge" => ContractEdge(p),
                "contract_vertices" => ContractVertices(p),
                "has_minor" => HasMinor(p),
                "link_prediction" => LinkPrediction(p),
                "top_predictions" => TopPredictions(p),
                "spectral_distance" => SpectralDistance(p),
                "wl_hash" => WLHash(p),
                "graph_edit_distance" => GraphEditDistance(p),
                "detect_anomalies" => DetectAnomalies(p),
                "detect_bridge_edges" => DetectBridgeEdges(p),
                "maximize_influence" => MaximizeInfluence(p),
                _ => JsonSerializer.Serialize(new { success = false, error = $"Unknown action: {action}. Valid actions: contract_edge, contract_vertices, has_minor, link_prediction, top_predictions, spectral_distance, wl_hash, graph_edit_distance, detect_anomalies, detect_bridge_edges, maximize_influence" })
            };
        }
        catch (JsonException ex)
        {
            // Only JSON syntax errors are caught here; a missing or mistyped key inside a handler
            // propagates to the caller as an exception.
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid JSON: {ex.Message}" });
        }
    }

    /// <summary>
    /// Contracts one edge of a stored graph, stores the contracted graph, and reports vertex and
    /// edge counts for both the source graph and the result.
    /// </summary>
    private string ContractEdge(JsonElement p)
    {
        int graphId = p.GetProperty("graphId").GetInt32();
        int edgeId = p.GetProperty("edgeId").GetInt32();

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // The contraction is returned as a graph object; AddGraph puts it in the store, and the
        // reply's graphId is read from result.Id after that call.
        var result = _analytics.Contraction.ContractEdge(graph, edgeId);
        _graphStore.AddGraph(result);

        // For a simple graph, contracting an edge between two distinct vertices typically drops
        // the vertex count by one, for example 10 to 9; the reply shows both numbers so the caller
        // can see the change.
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = result.Id,
            originalVertices = graph.VertexCount,
            newVertices = result.VertexCount,
            originalEdges = graph.EdgeCount,
            newEdges = result.EdgeCount,
            message = $"Contracted edge {edgeId}. New graph has {result.VertexCount} vertices and {result.EdgeCount} edges."
        });
    }

    /// <summary>
    /// Merges vertexV into vertexU through the contraction service, stores the result as a graph,
    /// and replies with the pair and the vertex counts before and after.
    /// </summary>
    private string ContractVertices(JsonElement p)
    {
        int graphId = p.GetProperty("graphId").GetInt32();
        int vertexU = p.GetProperty("vertexU").GetInt32();
        int vertexV = p.GetProperty("vertexV").GetInt32();

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var result = _analytics.Contraction.ContractVertices(graph, vertexU, vertexV);
        _graphStore.AddGraph(result);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = result.Id,
            vertexU,
            vertexV,
            originalVertices = graph.VertexCount,
            newVertices = result.VertexCount,
            message = $"Contracted vertex {vertexV} into {vertexU}. New graph has {result.VertexCount} vertices."
        });
    }

    /// <summary>
    /// Asks whether the pattern graph can be obtained from the stored graph as a minor, replying
    /// with the verdict and any vertex mapping the service returns.
    /// </summary>
    private string HasMinor(JsonElement p)
    {
        int graphId = p.GetProperty("graphId").GetInt32();
        int patternGraphId = p.GetProperty("patternGraphId").GetInt32();

        // Both graphs are looked up before either is checked, so when both are missing the reply
        // names the main graph, not the pattern.
        var graph = _graphStore.GetGraph(graphId);
        var pattern = _graphStore.GetGraph(patternGraphId);

        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        if (pattern == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Pattern graph {patternGraphId} not found" });

        // The 30 passed here is a fixed argument to the service; callers cannot change it through
        // the parameters.
        var result = _analytics.Contraction.HasMinor(graph, pattern, 30);

        // The service's own message is preferred; only when it is null is a plain sentence built
        // from the HasMinor verdict.
        return JsonSerializer.Serialize(new
        {
            success = true,
            hasMinor = result.HasMinor,
            mapping = result.VertexMapping,
            explanation = result.Message ?? (result.HasMinor ? "Pattern is a minor of the graph" : "Pattern is not a minor of the graph")
        });
    }

    /// <summary>
    /// Scores how likely an edge between two vertices is, using every metric the link-prediction
    /// service computes for the pair in one call.
    /// </summary>
    private string LinkPrediction(JsonElement p)
    {
        int graphId = p.GetProperty("graphId").GetInt32();
        int vertexU = p.GetProperty("vertexU").GetInt32();
        int vertexV = p.GetProperty("vertexV").GetInt32();

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Vertex ids are passed as given; this method does not check that they exist in the graph.
        var scores = _analytics.LinkPrediction.ComputeAllScores(graph, vertexU, vertexV);

        // The fractional scores are rounded to four places while the explanation prints Jaccard
        // with three, so a raw 0.333333 appears as 0.3333 in the field and 0.333 in the text; the
        // count-based scores are left unrounded.
        return JsonSerializer.Serialize(new
        {
            success = true,
            vertexU,
            vertexV,
            commonNeighbors = scores.CommonNeighbors,
            jaccardCoefficient = Math.Round(scores.JaccardCoefficient, 4),
            adamicAdarIndex = Math.Round(scores.AdamicAdarIndex, 4),
            resourceAllocationIndex = Math.Round(scores.ResourceAllocationIndex, 4),
            preferentialAttachment = scores.PreferentialAttachment,
            explanation = $"Higher scores indicate higher likelihood of edge formation. Common neighbors: {scores.CommonNeighbors}, Jaccard: {scores.JaccardCoefficient:F3}"
        });
    }
}
