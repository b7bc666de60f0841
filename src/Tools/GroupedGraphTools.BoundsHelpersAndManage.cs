/*
 * Serves graph-colouring bounds, CP-SAT-backed counting and listing of cliques and independent
 * sets, the shared graph helpers they rely on, and the mcp_igraph_manage tool. Each action reads
 * its parameters from a JsonElement and fetches the graph from _graphStore. It rejects a bad graph
 * id or size with a success=false JSON reply. It then either calls _cpSatSolver or hands the same
 * JsonElement to a plain enumeration method, and serializes an anonymous object as the result.
 * Manage parses paramsJson once and dispatches on the action name. The license actions read
 * _licenseService and _fingerprintService and turn their own failures into JSON error replies.
 */
using System.Collections;
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using IgraphMcp.Models;
using IgraphMcp.Services;
using IgraphMcp.Services.Licensing;

namespace IgraphMcp.Tools;

public partial class GroupedGraphTools
{
    #region Combinatorics Helper Methods

    /// <summary>
    /// Gets chromatic bounds for upper and lower bounds of graph coloring.
    /// </summary>
    private string GetChromaticBounds(JsonElement p)
    {
        // A missing or non-integer graphId throws here, and the exception leaves this method,
        // because it has no catch of its own.
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Lower bound: clique number (max clique size)
        var cliqueResult = _cpSatSolver.FindMaximumClique(graph, 10);
        // The solver's objective value is taken as ω(G), because the vertices of a clique need
        // pairwise distinct colours. When the search reports failure, the lower bound falls back
        // to 1.
        var lowerBound = cliqueResult.Success ? cliqueResult.ObjectiveValue : 1;

        // Upper bounds: max degree + 1, Brooks' theorem, greedy coloring
        var adjacencySet = GetAdjacencySet(graph);
        // Colouring ignores direction: both ends of an arc need different colours.
        foreach (var e in graph.Edges)
            adjacencySet[e.Target].Add(e.Source);
        // A graph with no vertices has maximum degree 0. Δ+1 is reported as the Brooks bound even
        // though it is the plain max-degree bound.
        var maxDegree = adjacencySet.Values.Select(s => s.Count).DefaultIfEmpty().Max();
        // Example: a path a–b–c has Δ = 2, so this bound is 3.
        var brooksBound = maxDegree + 1;

        // Greedy coloring bound
        var greedyColors = GreedyColoring(graph, adjacencySet);
        // Colours are numbered from 0, so the largest index plus one is the number of colours
        // used, and an empty graph gives 1. In the path example, b gets colour 0 and a and c both
        // get 1, so greedyBound is 2 and upperBound is min(3, 2) = 2.
        var greedyBound = greedyColors.Values.DefaultIfEmpty(0).Max() + 1;

        // Use the better of the two upper bounds
        var upperBound = Math.Min(brooksBound, greedyBound);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            lowerBound,
            lowerBoundReason = $"ω(G) = {lowerBound} (clique number)",
            upperBound,
            upperBoundReason = $"min(Δ+1, greedy) = {upperBound}",
            maxDegree,
            brooksBound,
            greedyBound,
            note = "For exact χ(G), use chromatic_number action",
            graphVertexCount = graph.VertexCount,
            graphEdgeCount = graph.EdgeCount
        });
    }

    /// <summary>
    /// Greedy vertex coloring (upper bound for χ).
    /// </summary>
    private Dictionary<int, int> GreedyColoring(Graph graph, Dictionary<int, HashSet<int>> adjSet)
    {
        var coloring = new Dictionary<int, int>();
        // Vertices are coloured in descending degree order. OrderByDescending is stable, so
        // vertices of equal degree keep the graph's vertex order. Every vertex id must be a key of
        // adjSet, or the lookup throws KeyNotFoundException.
        var vertices = graph.Vertices.Select(v => v.Id).OrderByDescending(v => adjSet[v].Count).ToList();

        foreach (var v in vertices)
        {
            // Only neighbours that already have a colour constrain v. The loop below then takes
            // the smallest non-negative colour missing from that set. Adjacent vertices therefore
            // never share a colour, and no vertex needs a colour above its degree.
            var usedColors = adjSet[v].Where(u => coloring.ContainsKey(u)).Select(u => coloring[u]).ToHashSet();
            int color = 0;
            while (usedColors.Contains(color)) color++;
            coloring[v] = color;
        }

        return coloring;
    }

    /// <summary>
    /// Counts cliques of exact size using OR-Tools CP-SAT.
    /// </summary>
    private string CountCliquesCpSat(JsonElement p)
    {
        // The four CP-SAT wrappers share one shape: read the parameters, check the graph and size,
        // fall back to plain enumeration for small sizes or when ShouldUseCpSat declines, and
        // otherwise call the solver.
        var graphId = p.GetProperty("graphId").GetInt32();
        var size = p.GetProperty("size").GetInt32();
        // The timeout defaults to 60 seconds when absent. A value that is present but not an
        // integer makes GetInt32 throw.
        var timeoutSeconds = p.TryGetProperty("timeoutSeconds", out var t) ? t.GetInt32() : 60;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        // Sizes outside 1..VertexCount are rejected before any solver work, so an empty graph
        // rejects every size.
        if (size < 1 || size > graph.VertexCount)
            return JsonSerializer.Serialize(new { success = false, error = $"Size must be between 1 and {graph.VertexCount}" });

        // Sizes up to 3 always take the fallback path. The same JsonElement p is passed on, so the
        // fallback reads the parameters again itself.
        if (size <= 3 || !CpSatSolver.ShouldUseCpSat(graph, "clique"))
            return CountCliques(p);

        // int.MaxValue as the limit asks for every clique. Only the count is reported, and the
        // returned cliques are left out of the response.
        var (success, count, cliques, enumerationTimeMs, message) = _cpSatSolver.EnumerateCliques(graph, size, int.MaxValue, timeoutSeconds);

        // totalPossible is C(n, size), the number of vertex subsets of that size, for example 10
        // for n = 5 and size 2.
        return JsonSerializer.Serialize(new
        {
            success,
            graphId,
            size,
            count,
            enumerationTimeMs,
            solver = "OR-Tools CP-SAT",
            totalPossible = BinomialCoefficient(graph.VertexCount, size),
            note = message
        });
    }

    /// <summary>
    /// Works like CountCliquesCpSat, but caps the enumeration at limit (default 1000) and puts the
    /// cliques themselves in the response.
    /// </summary>
    private string ListCliquesCpSat(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var size = p.GetProperty("size").GetInt32();
        var limit = p.TryGetProperty("limit", out var l) ? l.GetInt32() : 1000;
        var timeoutSeconds = p.TryGetProperty("timeoutSeconds", out var t) ? t.GetInt32() : 60;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        if (size < 1 || size > graph.VertexCount)
            return JsonSerializer.Serialize(new { success = false, error = $"Size must be between 1 and {graph.VertexCount}" });

        if (size <= 3 || !CpSatSolver.ShouldUseCpSat(graph, "clique"))
            return ListCliques(p);

        var (success, count, cliques, enumerationTimeMs, message) = _cpSatSolver.EnumerateCliques(graph, size, limit, timeoutSeconds);

        // limited becomes true as soon as count reaches limit, which tells the caller the list may
        // be cut short. It is also true when exactly limit cliques exist.
        return JsonSerializer.Serialize(new
        {
            success,
            graphId,
            size,
            count,
            cliques,
            enumerationTimeMs,
            limited = count >= limit,
            solver = "OR-Tools CP-SAT",
            note = message
        });
    }

    /// <summary>
    /// Counts independent sets of exact size using OR-Tools CP-SAT.
    /// </summary>
    private string CountIndependentSetsCpSat(JsonElement p)
    {
        // Mirrors CountCliquesCpSat, with "independent_set" as the problem kind and the solver's
        // independent-set enumeration.
        var graphId = p.GetProperty("graphId").GetInt32();
        var size = p.GetProperty("size").GetInt32();
        var timeoutSeconds = p.TryGetProperty("timeoutSeconds", out var t) ? t.GetInt32() : 60;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        if (size < 1 || size > graph.VertexCount)
            return JsonSerializer.Serialize(new { success = false, error = $"Size must be between 1 and {graph.VertexCount}" });

        if (size <= 3 || !CpSatSolver.ShouldUseCpSat(graph, "independent_set"))
            return CountIndependentSets(p);

        var (success, count, independentSets, enumerationTimeMs, message) = _cpSatSolver.EnumerateIndependentSets(graph, size, int.MaxValue, timeoutSeconds);

        return JsonSerializer.Serialize(new
        {
            success,
            graphId,
            size,
            count,
            enumerationTimeMs,
            solver = "OR-Tools CP-SAT",
            totalPossible = BinomialCoefficient(graph.VertexCount, size),
            note = message
        });
    }

    /// <summary>
    /// Mirrors ListCliquesCpSat for independent sets, with the same limit default and the same
    /// meaning for limited.
    /// </summary>
    private string ListIndependentSetsCpSat(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var size = p.GetProperty("size").GetInt32();
        var limit = p.TryGetProperty("limit", out var l) ? l.GetInt32() : 1000;
        var timeoutSeconds = p.TryGetProperty("timeoutSeconds", out var t) ? t.GetInt32() : 60;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        if (size < 1 || size > graph.VertexCount)
            return JsonSerializer.Serialize(new { success = false, error = $"Size must be between 1 and {graph.VertexCount}" });

        if (size <= 3 || !CpSatSolver.ShouldUseCpSat(graph, "independent_set"))
            return ListIndependentSets(p);

        var (success, count, independentSets, enumerationTimeMs, message) = _cpSatSolver.EnumerateIndependentSets(graph, size, limit, timeoutSeconds);

        return JsonSerializer.Serialize(new
        {
            success,
            graphId,
            size,
            count,
            independentSets,
            enumerationTimeMs,
            limited = count >= limit,
            solver = "OR-Tools CP-SAT",
            note = message
        });
    }

    #endregion

    /// <summary>
    /// Maps each vertex id to its neighbour set. Isolated vertices also get an entry, so lookups by
    /// vertex id never miss. A directed graph stores only out-neighbours, and an undirected graph
    /// stores both directions. Parallel edges collapse into one entry, and a self-loop puts a
    /// vertex into its own set.
    /// </summary>
    private Dictionary<int, HashSet<int>> GetAdjacencySet(Graph graph)
    {
        var adjSet = new Dictionary<int, HashSet<int>>();
        foreach (var v in graph.Vertices)
            adjSet[v.Id] = new HashSet<int>();
        foreach (var e in graph.Edges)
        {
            // An edge endpoint that is not a vertex id throws KeyNotFoundException here.
            adjSet[e.Source].Add(e.Target);
            if (!graph.IsDirected)
                adjSet[e.Target].Add(e.Source);
        }
        return adjSet;
    }

    /// <summary>
    /// Builds a lookup dictionary for O(1) edge ID retrieval.
    /// This is O(m) to build but enables constant-time lookups afterward.
    /// </summary>
    private Dictionary<(int, int), int> BuildEdgeLookup(Graph graph)
    {
        // Keys are unordered vertex pairs with the smaller id first, so (3,7) and (7,3) find the
        // same edge.
        var lookup = new Dictionary<(int, int), int>();
        foreach (var edge in graph.Edges)
        {
            var key = (Math.Min(edge.Source, edge.Target), Math.Max(edge.Source, edge.Target));
            // When several edges join the same pair, including opposite arcs of a directed graph,
            // the first one in graph.Edges is kept.
            if (!lookup.ContainsKey(key))
            {
                lookup[key] = edge.Id;
            }
        }
        return lookup;
    }

    /// <summary>
    /// Gets edge ID using pre-built lookup - O(1) instead of O(m).
    /// </summary>
    private int GetEdgeId(Dictionary<(int, int), int> edgeLookup, int v1, int v2)
    {
        var key = (Math.Min(v1, v2), Math.Max(v1, v2));
        // Returns -1 when no edge joins the two vertices, so callers must check for it before
        // using the id.
        return edgeLookup.TryGetValue(key, out var edgeId) ? edgeId : -1;
    }

    /// <summary>
    /// Tests each unordered pair once, and lists of zero or one vertex count as cliques. With a
    /// directed adjacency set, only the arc from the earlier list entry to the later one is tested.
    /// </summary>
    private bool IsClique(List<int> vertices, Dictionary<int, HashSet<int>> adjSet)
    {
        for (int i = 0; i < vertices.Count; i++)
            for (int j = i + 1; j < vertices.Count; j++)
                if (!adjSet[vertices[i]].Contains(vertices[j]))
                    return false;
        return true;
    }

    /// <summary>
    /// Same pair scan as IsClique with the test inverted: the first adjacency found returns false.
    /// With directed adjacency, only arcs from earlier to later entries are seen.
    /// </summary>
    private bool IsIndependentSet(List<int> vertices, Dictionary<int, HashSet<int>> adjSet)
    {
        for (int i = 0; i < vertices.Count; i++)
            for (int j = i + 1; j < vertices.Count; j++)
                if (adjSet[vertices[i]].Contains(vertices[j]))
                    return false;
        return true;
    }

    /// <summary>
    /// Lazily yields each k-element subset as a fresh list, in lexicographic order of positions,
    /// keeping the input order within each subset.
    /// </summary>
    private IEnumerable<List<int>> Combinations(List<int> elements, int k)
    {
        // k = 0 yields exactly one empty subset, matching C(n,0) = 1.
        if (k == 0)
        {
            yield return new List<int>();
            yield break;
        }
        if (elements.Count < k)
            yield break;

        // Starts at positions 0..k-1, which is the first combination.
        var indices = Enumerable.Range(0, k).ToArray();
        yield return indices.Select(i => elements[i]).ToList();

        while (true)
        {
            // Finds the rightmost position that can still move, where position i can reach at most
            // i + n - k. Example with n = 4, k = 2 after [0,3]: position 1 sits at its maximum 3,
            // so i becomes 0, indices[0] becomes 1 and position 1 resets to 2, giving [1,2]. The
            // full order is [0,1],[0,2],[0,3],[1,2],[1,3],[2,3].
            int i = k - 1;
            while (i >= 0 && indices[i] == i + elements.Count - k)
                i--;
            // If every position is at its maximum, the last combination has already been yielded.
            if (i < 0)
                yield break;
            indices[i]++;
            // The positions after i restart just past it, which keeps the indices strictly
            // increasing.
            for (int j = i + 1; j < k; j++)
                indices[j] = indices[j - 1] + 1;
            yield return indices.Select(idx => elements[idx]).ToList();
        }
    }

    /// <summary>
    /// Computes C(n,k) by the multiplicative formula over the smaller of k and n-k. Example C(5,3):
    /// k is reduced to 2, step i=0 gives 5, and step i=1 gives 5·4/2 = 10.
    /// </summary>
    private long BinomialCoefficient(int n, int k)
    {
        // A k above n has no subsets, so the result is 0.
        if (k > n) return 0;
        if (k == 0 || k == n) return 1;
        if (k > n - k) k = n - k;
        long result = 1;
        for (int i = 0; i < k; i++)
        {
            // Multiplying before dividing keeps the result exact, because after step i the value
            // is C(n, i+1), an integer. The product is taken without overflow, and a value past
            // long stays at long.MaxValue.
            var next = (System.Numerics.BigInteger)result * (n - i) / (i + 1);
            result = next > long.MaxValue ? long.MaxValue : (long)next;
        }
        return result;
    }

    /// <summary>
    /// Decrypt license data using Windows DPAPI.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static byte[] DecryptLicenseData(byte[] encryptedData)
    {
        // Data protected under LocalMachine scope on this machine decrypts for any account on it.
        // No entropy is passed, so only blobs protected without entropy decrypt. On other
        // operating systems ProtectedData throws PlatformNotSupportedException.
        return System.Security.Cryptography.ProtectedData.Unprotect(
            encryptedData,
            optionalEntropy: null,
            scope: System.Security.Cryptography.DataProtectionScope.LocalMachine);
    }

    #region Manage - management and licensing (9 actions)

    /// <summary>
    /// Single entry point for the management actions. The action is matched after ToLower, so case
    /// does not matter. Replies are JSON strings, except a successful get_license_status or
    /// license, which returns a plain-text report.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_manage")]
    [Description(@"Tools for managing graphs in memory and license/product information.

ACTIONS:
- help: List all available tools and their actions for discoverability (no params)
- delete: Remove a graph from memory (graphId: int)
- info: Get server version, capabilities, and changelog (no params)
- about: Get product information and documentation (no params required)
- get_license_status: Get comprehensive license status including validity, heartbeat, fingerprint (no params)
- revalidate_license: Force license revalidation against Keygen servers (no params)
- get_hardware_fingerprint: Get detailed hardware fingerprint for this machine (no params)
- send_heartbeat: Manually send heartbeat ping to Keygen servers (no params)
- clear_license_cache: Clear license cache to force fresh validation (no params)

Example: action='help', paramsJson='{}'
Example: action='delete', paramsJson='{""graphId"":1}'
Example: action='info', paramsJson='{}'
Example: action='get_license_status', paramsJson='{}'")]
    public string Manage(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson)
    {
        try
        {
            // Empty params give a default JsonElement. Actions that read properties, such as
            // delete, then throw InvalidOperationException, which the catch below answers.
            using var doc = string.IsNullOrWhiteSpace(paramsJson) ? null : JsonDocument.Parse(paramsJson);
            // RootElement is valid only while doc lives. The switch finishes inside the using
            // scope, so every handler reads p before disposal.
            var p = doc?.RootElement ?? default;
            // "license" routes to the same report as get_license_status, and "info" and "about"
            // share GetAboutInfo. The alias "license" is listed neither in the description nor in
            // the unknown-action message.
            return action.ToLower() switch
            {
                "help" => GetToolHelp(),
                "delete" => DeleteGraph(p),
                "license" => GetLicenseStatus(),
                "info" => GetAboutInfo(),
                "about" => GetAboutInfo(),
                "get_license_status" => GetLicenseStatus(),
                "revalidate_license" => RevalidateLicense(),
                "get_hardware_fingerprint" => GetHardwareFingerprint(),
                "send_heartbeat" => SendHeartbeat(),
                "clear_license_cache" => ClearLicenseCache(),
                _ => JsonSerializer.Serialize(new { success = false, error = $"Unknown action: {action}. Valid actions: help, delete, info, about, get_license_status, revalidate_license, get_hardware_fingerprint, send_heartbeat, clear_license_cache" })
            };
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid JSON: {ex.Message}" });
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Only these three types become "Invalid parameters" replies, and any other exception
            // propagates out of Manage. GetProperty throws KeyNotFoundException for a missing
            // name. InvalidOperationException comes from a wrong value kind or a default element.
            // GetInt32 throws FormatException for a number outside int.
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid parameters: {ex.Message}" });
        }
    }

    /// <summary>
    /// The catalogue is fixed data. totalTools and totalActions are counted from it, but the "(n
    /// actions)" text in each desc is written by hand and is not checked against its array.
    /// </summary>
    private string GetToolHelp()
    {
        // Every entry must keep the same property names, order and types (name, desc, actions) so
        // that new[] infers a single anonymous type. One differing entry stops the array from
        // compiling.
        var tools = new[]
        {
            new { name = "mcp_igraph_build", desc = "Create and construct graphs (7 actions)", actions = new[] { "create_graph", "create_famous", "create_random", "create_scale_free", "create_complete", "add_vertices", "add_edges" } },
            new { name = "mcp_igraph_inspect", desc = "Inspect and analyze graph properties (7 actions)", actions = new[] { "get_graph", "list_graphs", "get_adjacency_matrix", "get_adjacency_list", "get_laplacian_matrix", "algebraic_connectivity", "analyze" } },
            new { name = "mcp_igraph_measure", desc = "Centrality and importance metrics (6 actions)", actions = new[] { "degree", "raw_degrees", "betweenness", "closeness", "eigenvector", "pagerank" } },
            new { name = "mcp_igraph_discover", desc = "Community detection and connectivity (5 actions)", actions = new[] { "louvain", "leiden", "label_propagation", "connected_components", "is_connected" } },
            new { name = "mcp_igraph_combinatorics", desc = "Cliques, triangles, Ramsey theory - CP-SAT powered (18 actions)", actions = new[] { "count_triangles", "list_triangles", "count_cliques", "list_cliques", "clique_number", "is_clique", "count_independent_sets", "list_independent_sets", "independence_number", "is_independent_set", "ramsey_count", "chromatic_number", "vertex_cover_number", "chromatic_bounds", "check_rainbow_triangles", "find_monochromatic_clique", "check_edge_coloring_property", "count_edge_colors_in_triangles" } },
            new { name = "mcp_igraph_structure", desc = "Structural properties (15 actions)", actions = new[] { "is_bipartite", "is_tree", "is_forest", "is_chordal", "is_biconnected", "find_bridges", "find_articulation_points", "biconnected_components", "girth", "eccentricity", "radius", "graph_center", "graph_periphery", "vertex_connectivity", "edge_connectivity" } },
            new { name = "mcp_igraph_paths", desc = "Eulerian and Hamiltonian paths (4 actions)", actions = new[] { "is_eulerian", "eulerian_path", "is_hamiltonian", "hamiltonian_path" } },
            new { name = "mcp_igraph_navigate", desc = "Pathfinding and reachability (5 actions)", actions = new[] { "shortest_path", "all_pairs", "reachable_from", "reachable_to", "traverse_filtered" } },
            new { name = "mcp_igraph_attributes", desc = "Vertex and edge attribute management (8 actions)", actions = new[] { "set_vertex_attr", "get_vertex_attr", "set_edge_attr", "get_edge_attr", "set_vertex_attrs_bulk", "set_edge_attrs_bulk", "list_vertex_attrs", "list_edge_attrs" } },
            new { name = "mcp_igraph_query", desc = "Find and filter vertices, edges and subgraphs (5 actions)", actions = new[] { "find_vertices", "find_edges", "subgraph", "neighbors", "induced_subgraph" } },
            new {name = "mcp_igraph_trees",  desc="Tree algorithms and MST (4 actions)",actions=new[]{"minimum_spanning_tree","mst_weight","to_prufer","from_prufer"}},
            new {name = "mcp_igraph_matching",desc="Bipartite matching (3 actions)",actions=new[]{"maximum_bipartite_matching","is_matching","is_maximal_matching"}},
            new {name = "mcp_igraph_general_matching",desc="General graph matching via CP-SAT (4 actions)",actions=new[]{"maximum_matching","maximum_weighted_matching","has_perfect_matching","matching_number"}},
            new {name = "mcp_igraph_coloring",desc="Vertex and edge coloring (5 actions)",actions=new[]{"greedy_coloring","chromatic_bounds","edge_coloring","chromatic_index","vizing_class"}},
    new {name = "mcp_igraph_planarity",desc="Planarity testing (5 actions)",actions=new[]{"is_planar","is_outerplanar","find_kuratowski","estimate_genus","crossing_number_bound"}},
            new {name = "mcp_igraph_patterns",desc="Subgraph isomorphism (4 actions)",actions=new[]{"find_pattern","contains_pattern","count_patterns","find_induced_pattern"} },
            new {name = "mcp_igraph_treewidth",desc="Tree-width analysis (6 actions)",actions=new[]{"tree_width","tree_width_bounds","has_tree_width_at_most","is_tree","is_series_parallel","path_width"}},
            new {name = "mcp_igraph_analytics",desc="Applied analytics - link prediction, anomalies (11 actions)", actions=new[]{"link_prediction","top_predictions","detect_anomalies","detect_bridge_edges","maximize_influence","spectral_distance","wl_hash","graph_edit_distance","contract_edge","contract_vertices","has_minor"} },
            new {name = "mcp_igraph_generators",desc="Extended graph generators (11 actions)", actions=new[]{"hypercube","de_bruijn","kautz","circulant","triangular_lattice","ladder","mobius_kantor","pappus","tutte","heawood","tutte_coxeter"} },
            new {name = "mcp_igraph_layout",desc="Graph layout algorithms (2 actions)", actions=new[]{"compute","list_algorithms"} },
            new {name = "mcp_igraph_render",desc="SVG rendering (3 actions)", actions=new[]{"svg","save","presets"} },
            new {name = "mcp_igraph_render3d",desc="3D visualization with WebXR/VR (2 actions)", actions=new[]{"render","presets"} },
            new {name = "mcp_igraph_persist",desc="Export/import graphs (6 actions)", actions=new[]{"export","import","to_json","from_json","export_graphml","export_edgelist"} },
            new {name = "mcp_igraph_manage",  desc="Management and licensing (9 actions)", actions=new[]{"help","delete","info","about","get_license_status","revalidate_license","get_hardware_fingerprint","send_heartbeat","clear_license_cache"}}
        };

        // Sums the array lengths; the build entry alone adds 7.
        var totalActions = tools.Sum(t => t.actions.Length);

        // Return JSON format for MCP discoverability
        return JsonSerializer.Serialize(new
        {
            success = true,
            totalTools = tools.Length,
            totalActions,
            tools,
            usage = "Call any tool with action='<action_name>' and paramsJson='{...}'. Use action='help' on mcp_igraph_manage for this listing.",
            ramsey = "For Ramsey theory work: use mcp_igraph_combinatorics with check_rainbow_triangles, find_monochromatic_clique, or check_edge_coloring_property"
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    private string DeleteGraph(JsonElement p)
    {
        // A missing graphId throws and Manage reports it as invalid parameters. A graph absent
        // from the store gives success false instead of an exception.
        var graphId = p.GetProperty("graphId").GetInt32();
        var ok = _graphStore.DeleteGraph(graphId);
        return JsonSerializer.Serialize(new { success = ok, message = ok ? $"Graph {graphId} deleted" : $"Graph {graphId} not found" });
    }

    /// <summary>
    /// A success reply is human-readable text, not JSON. Any failure, including a required key
    /// missing from status, comes back as a JSON error.
    /// </summary>
    private string GetLicenseStatus()
    {
        try
        {
            var status = _licenseService.GetLicenseStatus();
            var fingerprint = _fingerprintService.GetFingerprint();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("🔐 License Status Report");
            sb.AppendLine("========================");
            sb.AppendLine();
            sb.AppendLine("📄 License Information:");
            // IsValid, IsRequired, LicenseKey, HeartbeatInterval and HasCachedLicense are read
            // without a check, so if status lacks one the indexer throws and the catch below
            // reports it.
            sb.AppendLine($"   Valid: {status["IsValid"]}");
            sb.AppendLine($"   Required: {status["IsRequired"]}");
            sb.AppendLine($"   License Key: {status["LicenseKey"]}");
            sb.AppendLine();
            sb.AppendLine("🖨️ Hardware Fingerprint:");
            // Shows only the first 8 characters. Math.Min keeps Substring in range, so a
            // 5-character fingerprint is shown whole.
            sb.AppendLine($"   Fingerprint: {fingerprint.Substring(0, Math.Min(8, fingerprint.Length))}...");
            sb.AppendLine($"   Machine Name: {Environment.MachineName}");
            sb.AppendLine($"   OS Version: {Environment.OSVersion}");
            sb.AppendLine();

            sb.AppendLine("💓 Heartbeat Status:");
            sb.AppendLine($"   Interval: {status["HeartbeatInterval"]} hours");
            // LastHeartbeat, ValidUntil and LastValidated are optional and are printed only when
            // present.
            if (status.ContainsKey("LastHeartbeat"))
            {
                sb.AppendLine($"   Last Heartbeat: {status["LastHeartbeat"]}");
            }
            sb.AppendLine();

            sb.AppendLine("💾 Cache Information:");
            sb.AppendLine($"   Has Cached License: {status["HasCachedLicense"]}");
            if (status.ContainsKey("ValidUntil"))
            {
                sb.AppendLine($"   Valid Until: {status["ValidUntil"]}");
            }
            if (status.ContainsKey("LastValidated"))
            {
                sb.AppendLine($"   Last Validated: {status["LastValidated"]}");
            }

            return sb.ToString();
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Failed to get license status: {ex.Message}" });
        }
    }

    private string RevalidateLicense()
    {
        // GetAwaiter().GetResult() blocks this thread until revalidation ends. It rethrows the
        // original exception rather than an AggregateException, so the catch below sees its own
        // message.
        try
        {
            // Synchronous wrapper for async method
            var isValid = _licenseService.RevalidateLicenseAsync().GetAwaiter().GetResult();
            // success mirrors the revalidation result, so a failed revalidation is a normal reply
            // and not an exception.
            return JsonSerializer.Serialize(new { success = isValid, message = isValid ? "License revalidated successfully" : "License revalidation failed" }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Revalidation failed: {ex.Message}" });
        }
    }

    private string GetHardwareFingerprint()
    {
        try
        {
            // The full fingerprint is returned here, unlike the 8-character prefix in the status
            // report.
            var fingerprint = _fingerprintService.GetFingerprint();
            // platform tests Windows, macOS and Linux in that order and reports Unknown for
            // anything else.
            return JsonSerializer.Serialize(new
            {
                success = true,
                fingerprint = fingerprint,
                machineName = Environment.MachineName,
                osVersion = Environment.OSVersion.ToString(),
                platform = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsLinux() ? "Linux" : "Unknown",
                processorCount = Environment.ProcessorCount,
                is64Bit = Environment.Is64BitOperatingSystem
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Failed to get fingerprint: {ex.Message}" });
        }
    }

    /// <summary>
    /// Makes no request; the reply reflects only the fields of CurrentLicense.
    /// </summary>
    private string SendHeartbeat()
    {
        try
        {
            // The heartbeat happens automatically, but we can report its status
            var license = _licenseService.CurrentLicense;
            // A missing license and a license with a null or empty MachineId get the same failure
            // reply.
            if (license == null || string.IsNullOrEmpty(license.MachineId))
            {
                return JsonSerializer.Serialize(new { success = false, error = "No active license with machine ID found" });
            }

            // Return a message indicating heartbeat status
            return JsonSerializer.Serialize(new
            {
                success = true,
                message = "Heartbeat service is running",
                lastHeartbeat = license.LastHeartbeat,
                machineId = license.MachineId
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Heartbeat failed: {ex.Message}" });
        }
    }

    /// <summary>
    /// On macOS the cache folder lies under the user profile's Library/Application Support. On
    /// other systems it lies under the common application data folder, such as ProgramData on
    /// Windows. Only license.json in that folder is removed.
    /// </summary>
    private string ClearLicenseCache()
    {
        try
        {
            // Clear the license cache file (this will force re-validation on next startup)
            var cachePath = System.OperatingSystem.IsMacOS()
                ? System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library", "Application Support", "MCP Igraph")
                : System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "MCP Igraph");

            var licensePath = System.IO.Path.Combine(cachePath, "license.json");

            // A missing file is not an error: the reply still has success true, with a different
            // message, so repeated calls are harmless.
            if (System.IO.File.Exists(licensePath))
            {
                System.IO.File.Delete(licensePath);
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    message = "License cache cleared. Restart the server to revalidate."
                }, new JsonSerializerOptions { WriteIndented = true });
            }

            return JsonSerializer.Serialize(new
            {
                success = true,
                message = "No license cache found to clear."
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            // I/O or permission failures from Exists or Delete end up here as an error reply.
            return JsonSerializer.Serialize(new { success = false, error = $"Failed to clear cache: {ex.Message}" });
        }
    }
    #endregion
}
