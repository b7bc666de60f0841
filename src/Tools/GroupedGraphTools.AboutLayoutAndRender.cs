/*
 * Implements the manage, layout and render entry points of the grouped graph tool class, and each
 * returns a JSON string rather than throwing for the failures it catches. The license report first
 * reads an encrypted cache file from the machine-wide application data folder, then falls back to
 * an environment variable; either way the key passes through MaskLicenseKey before it is output.
 * The about report builds one fixed anonymous object, and the only values that change per call are
 * a version read from a file beside the executable and the current year. The Layout and Render
 * dispatchers parse paramsJson into a JsonDocument, lowercase the action name and route it to a
 * handler. ComputeLayout looks the graph up in the shared _graphStore and turns a
 * GraphLayoutService result into sorted, rounded coordinates.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using ModelContextProtocol.Server;
using IgraphMcp.Services;
using Microsoft.Win32;

namespace IgraphMcp.Tools;

public partial class GroupedGraphTools
{
    #region Manage Tools (license, about)
    
    /// <summary>
    /// Gets license information for this instance.
    /// Shows licensing model, license status, masked key, machine name, and validity.
    /// Reads from encrypted cache or falls back to environment variable for display.
    /// </summary>
    private string GetLicenseInfo_Legacy()
    {
        // The outer try turns any exception not absorbed by the inner cache block into a compact
        // success=false reply, so callers always get JSON back from this method.
        try
        {
            // Check for encrypted license cache first
            var cachePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "MCP Igraph", "license.json");
            
            // The cache branch is entered only when the file exists and the process runs on
            // Windows. On any other platform, or when the file is absent, control drops straight
            // to the environment-variable fallback.
            if (File.Exists(cachePath) && OperatingSystem.IsWindows())
            {
                // Try to decrypt cached license
                try
                {
                    // The whole cache file is read as raw bytes because it is stored encrypted. It
                    // only becomes text after DecryptLicenseData returns.
                    var encryptedData = File.ReadAllBytes(cachePath);
                    // Any exception from decryption, decoding, JSON parsing or date parsing in
                    // this block lands in the empty catch below. That makes a damaged or
                    // unreadable cache behave like a missing one.
                    var decryptedData = DecryptLicenseData(encryptedData);
                    // The decrypted bytes are decoded as UTF-8 before parsing, so the cache
                    // payload must be UTF-8 JSON.
                    var json = Encoding.UTF8.GetString(decryptedData);
                    // The payload is read as a loose JsonElement rather than a typed class. Each
                    // field is therefore optional and is probed with TryGetProperty below.
                    var cachedLicense = JsonSerializer.Deserialize<JsonElement>(json);
                    
                    // Extract license info from cache
                    var licenseKey = cachedLicense.TryGetProperty("LicenseKey", out var keyProp) 
                        ? keyProp.GetString() : "Unknown";
                    // A missing ValidUntil becomes DateTime.MinValue, which makes the status
                    // EXPIRED further down. A property present with a null value makes GetString
                    // return null, so Parse throws and the inner catch falls back to the
                    // environment variable.
                    var validUntil = cachedLicense.TryGetProperty("ValidUntil", out var validProp) 
                        ? DateTime.Parse(validProp.GetString()!) : DateTime.MinValue;
                    // LastValidated follows the same rule: a missing value shows as
                    // DateTime.MinValue in the output string rather than being omitted.
                    var lastValidated = cachedLicense.TryGetProperty("LastValidated", out var validatedProp) 
                        ? DateTime.Parse(validatedProp.GetString()!) : DateTime.MinValue;
                    // When the cache holds no machine name, the current machine's name is reported
                    // instead. The output therefore always carries a machineName.
                    var machineName = cachedLicense.TryGetProperty("MachineName", out var machineProp) 
                        ? machineProp.GetString() : Environment.MachineName;
                    
                    // A null key is replaced with an empty string, which MaskLicenseKey turns into
                    // "N/A".
                    var licenseKeyMasked = MaskLicenseKey(licenseKey ?? "");
                    // Status depends only on whether ValidUntil lies after the current UTC time. A
                    // ValidUntil equal to the current instant counts as EXPIRED.
                    var licenseStatus = validUntil > DateTime.UtcNow ? "ACTIVE" : "EXPIRED";
                    // In this custom format the letters U, T and C are not format specifiers, so
                    // the suffix " UTC" is copied into the string as literal text.
                    var lastValidatedStr = lastValidated.ToString("yyyy-MM-dd HH:mm:ss UTC");
                    var validUntilStr = validUntil.ToString("yyyy-MM-dd HH:mm:ss UTC");
                    // This zero acts only as the floor for the remaining-days figure computed in
                    // the reply.
                    var graceRemaining = 0; // Always 0 in annual model (no grace period)
                    
                    // The reply carries only the masked key, never the raw key read from the
                    // cache. It is written with indentation for readability.
                    return JsonSerializer.Serialize(new
                    {
                        success = true,
                        license = new
                        {
                            key = licenseKeyMasked,
                            status = licenseStatus,
                            lastValidated = lastValidatedStr,
                            validUntil = validUntilStr,
                            gracePeriodRemainingDays = Math.Max(graceRemaining, (int)(validUntil - DateTime.UtcNow).TotalDays),
                            machineName = machineName,
                            model = "Node-Locked (Annual)"
                        }
                    }, new JsonSerializerOptions { WriteIndented = true });
                }
                catch
                {
                    // Decryption failed - fall back to environment variable
                }
            }
            
            // Fallback to environment variable if no cache
            var envKey = Environment.GetEnvironmentVariable("MCP_IGRAPH_LICENSE_KEY");
            // This point is reached when there is no cache file, when the platform is not Windows,
            // or when the cache could not be decrypted or parsed. An empty variable counts the
            // same as an unset one.
            if (!string.IsNullOrEmpty(envKey))
            {
                // The key is reported as configured but not validated. Nothing here checks its
                // validity; it is only masked and echoed.
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    license = new
                    {
                        key = MaskLicenseKey(envKey),
                        status = "CONFIGURED (not yet validated)",
                        message = "License key found in environment. Validation occurs on server startup."
                    }
                }, new JsonSerializerOptions { WriteIndented = true });
            }
            
            // With neither a usable cache nor the environment variable, the reply has
            // success=false plus a hint naming both ways to supply a key.
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = "No license information found",
                message = "Set the MCP_IGRAPH_LICENSE_KEY environment variable or install via MSI installer."
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            // Unlike the other replies, this error reply is serialized without indentation.
            return JsonSerializer.Serialize(new { success = false, error = "Failed to retrieve license info: " + ex.Message });
        }
    }
    
    /// <summary>
    /// Masks a license key for display, showing only first and last segments.
    /// </summary>
    internal static string MaskLicenseKey(string key)
    {
        // Both null and "" return "N/A", which is how a cached license with no key shows up.
        if (string.IsNullOrEmpty(key))
            return "N/A";
        
        // Dash-separated keys keep their first and last segments. For example,
        // "ABCD-1234-5678-WXYZ" becomes "ABCD-XXXXXX-XXXXXX-WXYZ", with each inner segment
        // replaced by a fixed six-character mask whatever its length.
        var segments = key.Split('-');
        // With exactly two segments the loop below runs zero times, so "AB-CD" is returned
        // unchanged with both parts visible.
        if (segments.Length >= 2)
        {
            // A new array is filled instead of changing segments in place, so the segment count
            // and dash positions of the output match the input.
            var masked = new string[segments.Length];
            masked[0] = segments[0]; // First segment visible
            // The loop stops before the last index, so only the inner segments get the mask.
            for (int i = 1; i < segments.Length - 1; i++)
                masked[i] = "XXXXXX"; // Masked
            // The last segment is copied after the loop. For two segments this write targets index
            // 1, which the loop never touched.
            masked[segments.Length - 1] = segments[segments.Length - 1]; // Last segment visible
            // Rejoining with "-" restores the separators that Split removed.
            return string.Join("-", masked);
        }
        
        // Keys without a dash keep four characters at each end. For example, "ABCDEFGHIJ" becomes
        // "ABCD...GHIJ". The length check guarantees that both Substring calls stay in range.
        if (key.Length > 8)
            return key.Substring(0, 4) + "..." + key.Substring(key.Length - 4);
        
        // A dash-free key of eight characters or fewer is returned in full, without masking.
        return key;
    }

    /// <summary>
    /// Gets information about this MCP server including version, features, authors, and changelog.
    /// Use this to display server information to users.
    /// </summary>
    private string GetAboutInfo()
    {
        // Read version from VERSION file in the deployment directory
        var versionFile = Path.Combine(AppContext.BaseDirectory, "VERSION");
        // Trim strips the trailing newline a text file usually ends with. A missing file yields
        // "unknown" instead of an exception, but a file that exists and cannot be read is not
        // caught here.
        var version = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "unknown";
        
        var aboutInfo = new
        {
            // Core Product Info
            product = new
            {
                name = "MCP Igraph",
                version = version,
                description = "Model Context Protocol (MCP) Server for Graph Analysis",
                author = "Jane Example",
                company = "Sample Graph Labs",
                website = "https://www.graphlabs.example",
                contact = "info@graphlabs.example"
            },
            
            // Changelog - Recent versions with features
            changelog = new
            {
                ramseyTheory = new { version = "2026-01-30", 
                      title = "Ramsey Theory & Edge Coloring Analysis",
                      features = new[] { 
                          "NEW: Ramsey theory helpers for edge coloring property queries",
                          "NEW: Rainbow triangle detection - check if all triangles use distinct edge colors",
                          "NEW: Monochromatic subgraph detection for Ramsey-type problems",
                          "ENHANCED: Edge coloring analysis with color distribution statistics",
                          "THEORY: Support for R(3,3) and general Ramsey number computations"
                      }},
                diestelFeatures = new { version = "2025-12-27", 
                      title = "Diestel Book Features - Planarity, Pattern Matching, Tree-Width, General Matching",
                      features = new[] { 
                          "NEW: mcp_igraph_planarity - Planarity testing via Kuratowski's theorem",
                          "NEW: mcp_igraph_patterns - Subgraph isomorphism using CP-SAT",
                          "NEW: mcp_igraph_treewidth - Tree decomposition and tree-width analysis",
                          "NEW: mcp_igraph_general_matching - Maximum matching in general graphs via CP-SAT",
                          "PLANARITY: is_planar, is_outerplanar, find_kuratowski, estimate_genus, crossing_number_bound",
                          "PATTERNS: find_pattern, contains_pattern, count_patterns, find_induced_pattern",
                          "TREE-WIDTH: tree_width, tree_width_bounds, has_tree_width_at_most, is_series_parallel, path_width",
                          "MATCHING: maximum_matching, maximum_weighted_matching, has_perfect_matching, matching_number",
                          "ENHANCED: mcp_igraph_coloring - Added edge coloring: edge_coloring, chromatic_index, vizing_class",
                          "THEORY: Vizing's theorem (Δ ≤ χ' ≤ Δ+1), König's theorem for bipartite graphs",
                          "MODULAR: Services/Analytics/ expanded with EdgeColoringService, PlanarityService, PatternMatchingService, TreeDecompositionService, GeneralMatchingService"
                      }},
                appliedAnalytics = new { version = "2025-12-27", 
                      title = "Applied Graph Analytics - Link Prediction, Anomaly Detection, Influence Maximization",
                      features = new[] { 
                          "NEW: mcp_igraph_analytics - 11 actions for applied graph analysis",
                          "LINK PREDICTION: CommonNeighbors, Jaccard, AdamicAdar, ResourceAllocation, PreferentialAttachment",
                          "ANOMALY DETECTION: Detect structurally anomalous vertices using local feature deviation",
                          "BRIDGE EDGES: Detect edges bridging communities via edge betweenness",
                          "INFLUENCE MAXIMIZATION: Greedy seed selection using Independent Cascade model",
                          "GRAPH SIMILARITY: Spectral distance, Weisfeiler-Lehman hash, Graph edit distance",
                          "GRAPH MINORS: Edge/vertex contraction, minor checking (Diestel Ch 1.7)",
                          "MODULAR ARCHITECTURE: Analytics services split into focused modules for maintainability",
                          "FRAUD/CRIME USE CASES: Link prediction, anomaly detection, bridge detection, influence analysis"
                      }},
                daxFilterPropagation = new { version = "2025-12-20", 
                      title = "DAX Filter Propagation Support",
                      features = new[] { 
                          "NEW: reachable_from - Find all vertices reachable from a source (downstream propagation)",
                          "NEW: reachable_to - Find all vertices that can reach a target (upstream propagation)",
                          "NEW: traverse_filtered - Traverse with edge attribute filtering",
                          "USE CASE: Power BI/DAX filter propagation analysis through data model relationships"
                      }},
                visualization3d = new { version = "2025-12-19", 
                      title = "3D Visualization with WebXR/VR Support",
                      features = new[] { 
                          "NEW: mcp_igraph_render3d - Interactive 3D graph visualization",
                          "WEBXR: Full VR headset support (Quest, Vision Pro, Index, Vive)",
                          "LAYOUTS: force3d, sphere, helix, cube, cylinder, layered",
                          "EFFECTS: Bloom post-processing, interactive node hover/selection",
                          "OUTPUT: Self-contained HTML files with Three.js"
                      }},
                layoutAndRendering = new { version = "2025-12-18", 
                      title = "Graph Visualization - Layout Algorithms & SVG Rendering",
                      features = new[] { 
                          "NEW: mcp_igraph_layout - 10 layout algorithms for computing vertex coordinates",
                          "NEW: mcp_igraph_render - SVG rendering with customizable styling",
                          "LAYOUTS: fruchterman_reingold (FR), kamada_kawai (KK), circle, grid, star, shell, tree, bipartite, random, spring",
                          "RENDERING: SVG output with arrowheads (directed), drop shadows, edge labels, vertex labels",
                          "PALETTES: 5 color palettes (category10, pastel, set3, spectral, viridis)",
                          "PRESETS: 6 rendering presets (default, minimal, publication, dark, colorful, network)",
                          "FEATURE: Color vertices by degree, component, attribute, or custom colors",
                          "FEATURE: Scale edge widths by weight",
                          "OUTPUT: Save to file or return SVG string for embedding",
                          "ALGORITHM: Fruchterman-Reingold force-directed (O(V² × iterations))",
                          "ALGORITHM: Kamada-Kawai spring model with graph distances"
                      }},
                orToolsIntegration = new { version = "2025-12-18", 
                      title = "OR-Tools CP-SAT Integration for NP-Hard Combinatorics",
                      features = new[] { 
                          "NEW: Google OR-Tools CP-SAT solver integration for NP-hard graph problems",
                          "IMPROVED: clique_number (ω) - Now solves in milliseconds on dense graphs (was timeout)",
                          "IMPROVED: independence_number (α) - Now solves in milliseconds on dense graphs (was timeout)",
                          "NEW: chromatic_number (χ) - Binary search with k-colorability CP-SAT testing",
                          "NEW: vertex_cover_number (τ) - Via τ(G) = n - α(G) identity",
                          "IMPROVED: list_cliques/count_cliques - Hybrid CP-SAT for dense graphs, native for sparse",
                          "IMPROVED: list_independent_sets/count_independent_sets - Hybrid algorithm selection",
                          "PERFORMANCE: 100x+ speedup on dense graphs (>50% edge density)",
                          "ALGORITHM: Conflict-Driven Clause Learning (CDCL) via CP-SAT for exact solutions",
                          "SMART ROUTING: Automatic algorithm selection based on graph density and size"
                      }},
                graphTheoryCoverage = new { version = "2025-12-15", 
                      title = "Comprehensive Graph Theory Coverage",
                      features = new[] { 
                          "NEW: mcp_igraph_structure - Structural properties (15 actions): bipartite, tree, forest, chordal, biconnected, bridges, articulation points, girth, eccentricity, radius, center, periphery, vertex/edge connectivity",
                          "NEW: mcp_igraph_trees - Tree algorithms (4 actions): Prim's MST, MST weight, Prüfer encode/decode",
                          "NEW: mcp_igraph_paths - Eulerian/Hamiltonian (4 actions): Hierholzer's algorithm, Ore/Dirac theorem checks",
                          "NEW: mcp_igraph_matching - Matching algorithms (3 actions): Kuhn's bipartite matching, matching verification",
                          "NEW: mcp_igraph_coloring - Graph coloring (2 actions): Welsh-Powell greedy, chromatic number bounds",
                          "NEW: mcp_igraph_generators - Extended generators (11 actions): hypercube, De Bruijn, Kautz, circulant, triangular lattice, ladder, Möbius-Kantor, Pappus, Tutte, Heawood (3,6)-cage, Tutte-Coxeter (3,8)-cage",
                          "COVERAGE: Increased Grinberg textbook coverage from ~30% to ~85%"
                      }},
                attributesPersistenceQuery = new { version = "2025-12-13", 
                      title = "Attributes, Persistence & Query", 
                      features = new[] { 
                          "NEW: mcp_igraph_attributes - Set/get vertex and edge attributes (8 actions)",
                          "NEW: mcp_igraph_persist - Export/import JSON, GraphML, edge list (6 actions)",
                          "NEW: mcp_igraph_query - Find vertices/edges, subgraphs, neighbors with WHERE filters (5 actions)",
                          "IMPROVED: get_graph now returns vertex and edge attributes",
                          "IMPROVED: add_edges now accepts attributes per edge"
                      }},
                initialRelease = new { version = "2025-12-01", 
                      title = "Initial Release", 
                      features = new[] { 
                          "Core graph operations",
                          "Centrality measures",
                          "Community detection",
                          "Pathfinding"
                      }}
            },
            
            // Available Tool Groups (Grouped Mode)
            toolGroups = new
            {
                description = "A comprehensive graph analysis toolkit providing 18 grouped tool dispatchers with 100+ operations",
                groups = new[]
                {
                    new { tool = "mcp_igraph_build", purpose = "Create and construct graphs", actions = new[] { "create_graph", "create_famous", "create_random", "create_scale_free", "create_complete", "add_vertices", "add_edges" } },
                    new { tool = "mcp_igraph_inspect", purpose = "Inspect and analyze graph properties", actions = new[] { "get_graph", "list_graphs", "get_adjacency_matrix", "get_adjacency_list", "get_laplacian_matrix", "algebraic_connectivity", "analyze" } },
                    new { tool = "mcp_igraph_navigate", purpose = "Pathfinding, navigation, and reachability (DAX filter propagation support)", actions = new[] { "shortest_path", "all_pairs", "reachable_from", "reachable_to", "traverse_filtered" } },
                    new { tool = "mcp_igraph_measure", purpose = "Centrality and importance metrics", actions = new[] { "degree", "betweenness", "closeness", "eigenvector", "pagerank" } },
                    new { tool = "mcp_igraph_discover", purpose = "Community detection and connectivity", actions = new[] { "louvain", "leiden", "label_propagation", "connected_components", "is_connected" } },
                    new { tool = "mcp_igraph_combinatorics", purpose = "Cliques, independent sets, triangles, Ramsey theory (v1.3.0: OR-Tools CP-SAT powered)", actions = new[] { "count_triangles", "list_triangles", "count_cliques", "list_cliques", "clique_number", "is_clique", "count_independent_sets", "list_independent_sets", "independence_number", "is_independent_set", "ramsey_count", "chromatic_number", "vertex_cover_number", "chromatic_bounds" } },
                    new { tool = "mcp_igraph_attributes", purpose = "Vertex and edge attribute management", actions = new[] { "set_vertex_attr", "get_vertex_attr", "set_edge_attr", "get_edge_attr", "set_vertex_attrs_bulk", "set_edge_attrs_bulk", "list_vertex_attrs", "list_edge_attrs" } },
                    new { tool = "mcp_igraph_persist", purpose = "Export and import graphs", actions = new[] { "export", "import", "to_json", "from_json", "export_graphml", "export_edgelist" } },
                    new { tool = "mcp_igraph_query", purpose = "Query and filter graph elements", actions = new[] { "find_vertices", "find_edges", "subgraph", "neighbors", "induced_subgraph" } },
                    new { tool = "mcp_igraph_manage", purpose = "Graph management, license, and product info", actions = new[] { "delete", "license", "about" } },
                    new { tool = "mcp_igraph_structure", purpose = "Structural properties and analysis (v1.2.0)", actions = new[] { "is_bipartite", "is_tree", "is_forest", "is_chordal", "is_biconnected", "find_bridges", "find_articulation_points", "biconnected_components", "girth", "eccentricity", "radius", "graph_center", "graph_periphery", "vertex_connectivity", "edge_connectivity" } },
                    new { tool = "mcp_igraph_trees", purpose = "Tree algorithms and MST (v1.2.0)", actions = new[] { "minimum_spanning_tree", "mst_weight", "to_prufer", "from_prufer" } },
                    new { tool = "mcp_igraph_paths", purpose = "Eulerian and Hamiltonian paths (v1.2.0)", actions = new[] { "is_eulerian", "eulerian_path", "is_hamiltonian", "hamiltonian_path" } },
                    new { tool = "mcp_igraph_matching", purpose = "Matching algorithms (v1.2.0)", actions = new[] { "maximum_bipartite_matching", "is_matching", "is_maximal_matching" } },
                    new { tool = "mcp_igraph_coloring", purpose = "Graph coloring - vertex and edge (v1.2.0, v1.8.0)", actions = new[] { "greedy_coloring", "chromatic_bounds", "edge_coloring", "chromatic_index", "vizing_class" } },
                    new { tool = "mcp_igraph_generators", purpose = "Extended graph generators (v1.2.0)", actions = new[] { "hypercube", "de_bruijn", "kautz", "circulant", "triangular_lattice", "ladder", "mobius_kantor", "pappus", "tutte", "heawood", "tutte_coxeter" } },
                    new { tool = "mcp_igraph_layout", purpose = "Graph layout algorithms for visualization (v1.4.0)", actions = new[] { "compute", "list_algorithms" } },
                    new { tool = "mcp_igraph_render", purpose = "SVG graph rendering with styling (v1.4.0)", actions = new[] { "svg", "save", "presets" } },
                    new { tool = "mcp_igraph_planarity", purpose = "Planarity testing via Kuratowski's theorem (v1.8.0)", actions = new[] { "is_planar", "is_outerplanar", "find_kuratowski", "estimate_genus", "crossing_number_bound" } },
                    new { tool = "mcp_igraph_patterns", purpose = "Subgraph isomorphism and pattern matching (v1.8.0)", actions = new[] { "find_pattern", "contains_pattern", "count_patterns", "find_induced_pattern" } },
                    new { tool = "mcp_igraph_treewidth", purpose = "Tree decomposition and tree-width analysis (v1.8.0)", actions = new[] { "tree_width", "tree_width_bounds", "has_tree_width_at_most", "is_tree", "is_series_parallel", "path_width" } },
                    new { tool = "mcp_igraph_general_matching", purpose = "Maximum matching in general graphs via CP-SAT (v1.8.0)", actions = new[] { "maximum_matching", "maximum_weighted_matching", "has_perfect_matching", "matching_number" } }
                }
            },
            
            // Supported Graph Types
            supportedGraphTypes = new
            {
                famous = new[] { "petersen", "karate", "complete", "cycle", "star", "path", "grid", "bipartite", "wheel" },
                extended = new[] { "hypercube", "de_bruijn", "kautz", "circulant", "triangular_lattice", "ladder", "mobius_kantor", "pappus", "tutte", "heawood", "tutte_coxeter" },
                random = new[] { "Erdős-Rényi G(n,p)", "Barabási-Albert scale-free" }
            },
            
            // Licensing Model
            licensing = new
            {
                model = "Node-Locked Annual License",
                authentication = "Keygen",
                features = new[] { 
                    "Hardware fingerprint binding",
                    "Heartbeat validation",
                    "Offline grace period",
                    "DPAPI encrypted cache"
                }
            },
            
            // Copyright
            copyright = $"© {DateTime.Now.Year} Sample Graph Labs. All rights reserved."
        };
        
        // Property names of the anonymous types become the JSON keys exactly as declared. They are
        // already camelCase, so no naming policy is needed.
        return JsonSerializer.Serialize(aboutInfo, new JsonSerializerOptions { WriteIndented = true });
    }

    #endregion

    #region Layout Tools (v1.4.0)
    
    /// <summary>
    /// Tools for computing graph layouts (vertex coordinates for visualization).
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_layout")]
    [Description(@"Tools for computing graph layouts (vertex coordinates for visualization).

ACTIONS:
- compute: Compute layout coordinates (graphId: int, algorithm?: string, scale?: double, iterations?: int, seed?: int)
- list_algorithms: List all available layout algorithms (no params)

LAYOUT ALGORITHMS:
- fruchterman_reingold (fr): Force-directed, best for general graphs (default)
- kamada_kawai (kk): Spring model based on graph distances, good for small graphs
- circle: Vertices on a circle, simple and clean
- grid: Vertices on a regular grid
- star: Hub vertex in center, others on circle
- shell: Concentric circles based on BFS levels
- tree: Hierarchical tree layout (for trees/DAGs)
- bipartite: Two-column layout for bipartite graphs
- random: Random placement
- spring: Simplified spring-based layout

Example: action='compute', paramsJson='{""graphId"":1,""algorithm"":""fruchterman_reingold""}'
Example: action='compute', paramsJson='{""graphId"":1,""algorithm"":""circle"",""scale"":2.0}'
Example: action='list_algorithms', paramsJson='{}'")]
    public string Layout(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson)
    {
        // Only JsonException is turned into an error reply here. Other exceptions raised by the
        // handlers, such as a missing required property, leave this method.
        try
        {
            // The document is disposed when the method returns. The handlers must finish reading p
            // inside the switch, and no JsonElement from it may be kept beyond this call.
            using var doc = JsonDocument.Parse(paramsJson);
            // The root element is passed to handlers as-is. The handler decides which properties
            // it needs, so an empty object is valid for list_algorithms.
            var p = doc.RootElement;
            // ToLower makes the action name case-insensitive. For example, "Compute" and "COMPUTE"
            // both reach ComputeLayout.
            return action.ToLower() switch
            {
                "compute" => ComputeLayout(p),
                "list_algorithms" => ListLayoutAlgorithms(),
                _ => JsonSerializer.Serialize(new { success = false, error = $"Unknown action: {action}. Valid actions: compute, list_algorithms" })
            };
        }
        catch (JsonException ex)
        {
            // Malformed paramsJson is reported with the parser's own message, in the same
            // success/error shape that the handlers use.
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid JSON: {ex.Message}" });
        }
    }
    
    /// <summary>
    /// Reads the layout parameters with fixed defaults, runs the layout service on the stored
    /// graph, and returns the vertex positions ordered by vertex id, together with bounds and
    /// algorithm-specific details.
    /// </summary>
    private string ComputeLayout(JsonElement p)
    {
        // graphId is the only required parameter. GetProperty throws when it is absent, and
        // GetInt32 throws when it is not an integer.
        var graphId = p.GetProperty("graphId").GetInt32();
        // Both an absent algorithm and a JSON null fall back to fruchterman_reingold. Name
        // matching and aliases are left to the layout service.
        var algorithm = p.TryGetProperty("algorithm", out var a) ? a.GetString() ?? "fruchterman_reingold" : "fruchterman_reingold";
        // Scale defaults to 1.0 and is passed unchanged into LayoutOptions.
        var scale = p.TryGetProperty("scale", out var s) ? s.GetDouble() : 1.0;
        // The iteration count defaults to 300. An explicit value is passed through without range
        // checks at this level.
        var iterations = p.TryGetProperty("iterations", out var i) ? i.GetInt32() : 300;
        // The cast to int? keeps both branches the same type. An omitted seed therefore reaches
        // LayoutOptions as null rather than 0.
        var seed = p.TryGetProperty("seed", out var sed) ? sed.GetInt32() : (int?)null;
        // rootVertex is accepted even though the tool description does not list it. Like seed, it
        // stays null when omitted.
        var rootVertex = p.TryGetProperty("rootVertex", out var r) ? r.GetInt32() : (int?)null;
        
        // Parameters are parsed before the lookup, so a bad parameter fails before the graph store
        // is consulted.
        var graph = _graphStore.GetGraph(graphId);
        // A null from the store is reported as a not-found reply that names the requested id.
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        
        // Only ArgumentException from the service is converted into an error reply. Any other
        // exception type propagates out through Layout.
        try
        {
            // A new GraphLayoutService is created for every call, so no layout state is shared
            // between requests.
            var layoutService = new GraphLayoutService();
            // Each request builds its own options, combining the parsed values with the defaults
            // from above.
            var options = new LayoutOptions
            {
                Scale = scale,
                Iterations = iterations,
                Seed = seed,
                RootVertex = rootVertex
            };
            
            // The algorithm name is handed over as a raw string. The service reports the algorithm
            // it actually used in result.Algorithm, which is what the reply echoes.
            var result = layoutService.ComputeLayout(graph, algorithm, options);
            
            // Each position tuple is split into x and y rounded to six decimals, using the default
            // banker's rounding; for example, 0.12345678 becomes 0.123457. Sorting by vertexId
            // makes the output order independent of the enumeration order of result.Positions.
            var positions = result.Positions
                .Select(kvp => new { vertexId = kvp.Key, x = Math.Round(kvp.Value.Item1, 6), y = Math.Round(kvp.Value.Item2, 6) })
                .OrderBy(t => t.vertexId)
                .ToList();
            
            // Bounds are rounded to four decimals, coarser than the six used for positions. The
            // layoutInfo fields are copied as returned by the service, so fields that do not apply
            // to the chosen algorithm appear as whatever the result holds.
            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graphId,
                algorithm = result.Algorithm,
                positions = positions,
                bounds = new { width = Math.Round(result.Width, 4), height = Math.Round(result.Height, 4) },
                iterations = result.Iterations,
                layoutInfo = new
                {
                    centerVertex = result.CenterVertex,
                    rootVertex = result.RootVertex,
                    levels = result.Levels,
                    shellCount = result.ShellCount,
                    isBipartite = result.IsBipartite
                }
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (ArgumentException ex)
        {
            // Only the exception message is returned, without indentation, in the same
            // success=false shape as the not-found reply.
            return JsonSerializer.Serialize(new { success = false, error = ex.Message });
        }
    }
    
    /// <summary>
    /// Returns a static catalog of names, aliases and complexities. It does not query
    /// GraphLayoutService, so additions there must also be written into this list.
    /// </summary>
    private string ListLayoutAlgorithms()
    {
        // The aliases arrays use Array.Empty for algorithms without aliases. Every entry then
        // serializes an aliases array, empty or not, instead of null.
        return JsonSerializer.Serialize(new
        {
            success = true,
            algorithms = new[]
            {
                new { name = "fruchterman_reingold", aliases = new[] { "fr", "force_directed" }, description = "Force-directed layout using attraction/repulsion simulation. Best for general graphs.", complexity = "O(|V|² × iterations)" },
                new { name = "kamada_kawai", aliases = new[] { "kk" }, description = "Spring layout based on graph-theoretic distances. Good for small graphs with clear structure.", complexity = "O(|V|² log|V|)" },
                new { name = "circle", aliases = new[] { "circular" }, description = "Vertices placed uniformly on a circle.", complexity = "O(|V|)" },
                new { name = "grid", aliases = Array.Empty<string>(), description = "Vertices on a regular grid.", complexity = "O(|V|)" },
                new { name = "star", aliases = Array.Empty<string>(), description = "Highest-degree vertex in center, others on circle.", complexity = "O(|V| + |E|)" },
                new { name = "shell", aliases = Array.Empty<string>(), description = "Concentric circles based on BFS from highest-degree vertex.", complexity = "O(|V| + |E|)" },
                new { name = "tree", aliases = new[] { "reingold_tilford" }, description = "Hierarchical layout for trees and DAGs.", complexity = "O(|V| + |E|)" },
                new { name = "bipartite", aliases = Array.Empty<string>(), description = "Two-column layout for bipartite graphs.", complexity = "O(|V| + |E|)" },
                new { name = "random", aliases = Array.Empty<string>(), description = "Random placement within bounds.", complexity = "O(|V|)" },
                new { name = "spring", aliases = Array.Empty<string>(), description = "Simplified spring-based force-directed layout.", complexity = "O(|V|² × iterations)" }
            },
            recommendation = "Use 'fruchterman_reingold' for most graphs, 'kamada_kawai' for small graphs (<100 vertices), 'tree' for hierarchical data, 'circle' for simple visualization."
        }, new JsonSerializerOptions { WriteIndented = true });
    }
    
    #endregion

    #region Rendering Tools (v1.4.0)
    
    /// <summary>
    /// Tools for rendering graphs to SVG images.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_render")]
    [Description(@"Tools for rendering graphs to SVG images.

ACTIONS:
- svg: Render graph to SVG string (graphId: int, options...)
- save: Render graph to SVG file (graphId: int, filePath: string, options...)
- presets: List rendering presets (no params)

SVG OPTIONS (all optional):
- layout: Layout algorithm (default: 'fruchterman_reingold')
- width: Canvas width in pixels (default: 800)
- height: Canvas height in pixels (default: 600)
- backgroundColor: Background color (default: '#ffffff')
- title: Title text at top of image
- vertexRadius: Vertex circle radius (default: 12)
- vertexColor: Vertex fill color (default: '#4285f4')
- edgeColor: Edge stroke color (default: '#999999')
- showLabels: Show vertex labels (default: true)
- showVertexIds: Show vertex IDs inside circles (default: true)
- showArrows: Show arrow heads for directed graphs (default: true)
- showEdgeWeights: Show edge weights (default: false)
- curvedEdges: Use curved edges (default: false)
- scaleVerticesByDegree: Scale vertex size by degree (default: false)
- colorPalette: Color palette for communities ('Category10', 'Pastel', 'Set3', 'Spectral', 'Viridis')
- preset: Use a preset configuration ('default', 'minimal', 'publication', 'dark', 'colorful')

Example: action='svg', paramsJson='{""graphId"":1}'
Example: action='svg', paramsJson='{""graphId"":1,""layout"":""circle"",""title"":""My Graph""}'
Example: action='save', paramsJson='{""graphId"":1,""filePath"":""C:/graphs/output.svg"",""preset"":""publication""}'
Example: action='presets', paramsJson='{}'")]
    public string Render(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson)
    {
        // As in Layout, only JSON parse errors are caught here. Failures inside the render
        // handlers propagate to the caller.
        try
        {
            // The document is disposed at method exit, so the handlers must read p before the
            // switch returns.
            using var doc = JsonDocument.Parse(paramsJson);
            // The same root element goes to every handler. presets ignores it, but it must still
            // be valid JSON, such as "{}".
            var p = doc.RootElement;
            // The lowercased action selects one of three handlers. Any other name gets an error
            // listing the valid actions instead of throwing.
            return action.ToLower() switch
            {
                "svg" => RenderSvg(p),
                "save" => RenderAndSave(p),
                "presets" => ListRenderPresets(),
                _ => JsonSerializer.Serialize(new { success = false, error = $"Unknown action: {action}. Valid actions: svg, save, presets" })
            };
        }
        catch (JsonException ex)
        {
            // Malformed paramsJson yields the same Invalid JSON reply shape that Layout produces.
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid JSON: {ex.Message}" });
        }
    }

    #endregion

}
