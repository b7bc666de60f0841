/*
 * Exposes two MCP tools, build and inspect, that each take an action name plus a JSON parameter
 * string and return a JSON string reply. Each tool parses the parameters once and picks a private
 * handler by the lower-cased action name. The handler reads its properties, creates or looks up
 * graphs through the shared GraphStore, and serializes an anonymous object carrying a success
 * flag. Build handlers create graphs or add directly to a stored graph's vertex and edge lists,
 * while inspect handlers read a stored graph and compute matrices or statistics through
 * GraphAnalyzer. Expected problems such as an unknown graph ID or an out-of-range size come back
 * as success=false replies rather than exceptions.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using IgraphMcp.Models;
using IgraphMcp.Services;
using IgraphMcp.Services.Licensing;
using IgraphMcp.Services.Analytics;

namespace IgraphMcp.Tools;

/// <summary>
/// Grouped MCP tools, each dispatching to an action chosen by name.
/// </summary>
[McpServerToolType]
public partial class GroupedGraphTools
{
    /// <summary>
    /// Shared store of graphs by ID. The build handlers add vertices and edges straight into the
    /// graph objects it returns, so changes are visible to every later lookup.
    /// </summary>
    private readonly GraphStore _graphStore;
    /// <summary>
    /// Supplies the Laplacian variants, the algebraic connectivity and the property summary used by
    /// the inspect handlers.
    /// </summary>
    private readonly GraphAnalyzer _analyzer;
    private readonly CpSatSolver _cpSatSolver;
    private readonly LicenseService _licenseService;
    private readonly IFingerprintService _fingerprintService;
    private readonly GraphAnalyticsServices _analytics;

    public GroupedGraphTools(
        GraphStore graphStore,
        GraphAnalyzer analyzer,
        CpSatSolver cpSatSolver,
        LicenseService licenseService,
        IFingerprintService fingerprintService)
    {
        _graphStore = graphStore;
        _analyzer = analyzer;
        _cpSatSolver = cpSatSolver;
        _licenseService = licenseService;
        _fingerprintService = fingerprintService;
        // Constructed here rather than injected, so each GroupedGraphTools instance owns its own
        // GraphAnalyticsServices.
        _analytics = new GraphAnalyticsServices();
    }

    #region Build Tool

    /// <summary>
    /// MCP clients see the Description text, so its action list and parameter names must stay in
    /// step with the switch below and with the property names each handler reads.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_build")]
    [Description(@"Tools for building and constructing graphs.

ACTIONS:
- create_graph: Create empty graph (name: string, directed?: bool, weighted?: bool)
- create_famous: Create well-known graph (graphType: string) - petersen, karate, complete, cycle, star, path, grid, bipartite, wheel
- create_random: Erdős-Rényi G(n,p) model (vertices: int, probability: double, seed?: int)
- create_scale_free: Barabási-Albert preferential attachment (vertices: int, edgesPerVertex: int, seed?: int)
- create_complete: Complete graph K_n (vertices: int)
- add_vertices: Add vertices to graph (graphId: int, count: int, labels?: string)
- add_edges: Add edges to graph (graphId: int, edgesJson: string)

edgesJson FORMAT: [{""source"":0,""target"":1,""weight"":1.0,""attributes"":{""type"":""implies""}}, ...]

Example: action='create_graph', paramsJson='{""name"":""MyGraph"",""directed"":false}'
Example: action='create_famous', paramsJson='{""graphType"":""karate""}'
Example: action='create_random', paramsJson='{""vertices"":100,""probability"":0.1}'
Example: action='add_edges', paramsJson='{""graphId"":1,""edgesJson"":""[{\\""source\\"":0,\\""target\\"":1,\\""attributes\\"":{\\""relationship\\"":\\""implies\\""}}]""}'")]
    public string Build(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson)
    {
        // Only JsonException becomes an error reply here. Other exceptions from a handler leave
        // this method, such as KeyNotFoundException from GetProperty on a missing required key, or
        // InvalidOperationException from reading a value of the wrong JSON kind.
        try
        {
            // Disposing the document when the method returns does not disturb the handlers,
            // because each one finishes with the JsonElement before returning its string.
            using var paramsDoc = JsonDocument.Parse(paramsJson);
            var root = paramsDoc.RootElement;

            // ToLower makes matching case-insensitive, so 'Create_Graph' reaches the same handler
            // as 'create_graph'. An unrecognised name yields the reply listing the valid actions.
            return action.ToLower() switch
            {
                "create_graph" => CreateGraph(root),
                "create_famous" => CreateFamousGraph(root),
                "create_random" => CreateRandomGraph(root),
                "create_scale_free" => CreateScaleFreeGraph(root),
                "create_complete" => CreateCompleteGraph(root),
                "add_vertices" => AddVertices(root),
                "add_edges" => AddEdges(root),
                _ => JsonSerializer.Serialize(new { success = false, error = $"Unknown action: {action}. Valid actions: create_graph, create_famous, create_random, create_scale_free, create_complete, add_vertices, add_edges" })
            };
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = "Invalid JSON: " + ex.Message });
        }
    }

    private string CreateGraph(JsonElement p)
    {
        // name is required, since GetProperty throws when it is absent, but an explicit JSON null
        // falls back to 'Unnamed'.
        var name = p.GetProperty("name").GetString() ?? "Unnamed";
        // Absent flags default to false. The short-circuit means GetBoolean is called only when
        // the key exists.
        var directed = p.TryGetProperty("directed", out var d) && d.GetBoolean();
        var weighted = p.TryGetProperty("weighted", out var w) && w.GetBoolean();

        var graph = _graphStore.CreateGraph(name, directed, weighted);
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graph.Id,
            message = $"Created {(directed ? "directed" : "undirected")} {(weighted ? "weighted" : "unweighted")} graph '{name}' with ID {graph.Id}"
        });
    }

    private string CreateFamousGraph(JsonElement p)
    {
        // An explicit null graphType becomes an empty string and is handed to the store unchanged.
        var graphType = p.GetProperty("graphType").GetString() ?? "";

        // An ArgumentException from the store is mapped to a success=false reply carrying its
        // message; exceptions of other types pass through.
        try
        {
            var graph = _graphStore.CreateFamousGraph(graphType);
            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graph.Id,
                name = graph.Name,
                vertices = graph.VertexCount,
                edges = graph.EdgeCount
            });
        }
        catch (ArgumentException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = ex.Message });
        }
    }

    private string CreateRandomGraph(JsonElement p)
    {
        var vertices = p.GetProperty("vertices").GetInt32();
        var probability = p.GetProperty("probability").GetDouble();
        // seed stays null when omitted, and the store is called without one. A seed that is given
        // must be an integer.
        int? seed = p.TryGetProperty("seed", out var s) ? s.GetInt32() : null;

        // These checks run after the required values are read, so a missing key throws before
        // either message can apply. Example: vertices=0 is rejected here, while vertices=5 with
        // probability=1.5 fails the next check.
        if (vertices < 1)
            return JsonSerializer.Serialize(new { success = false, error = "Vertices must be at least 1" });
        if (probability < 0 || probability > 1)
            return JsonSerializer.Serialize(new { success = false, error = "Probability must be between 0 and 1" });

        var graph = _graphStore.CreateErdosRenyiGraph(vertices, probability, seed);
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graph.Id,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount
        });
    }

    private string CreateScaleFreeGraph(JsonElement p)
    {
        var vertices = p.GetProperty("vertices").GetInt32();
        var edgesPerVertex = p.GetProperty("edgesPerVertex").GetInt32();
        int? seed = p.TryGetProperty("seed", out var s) ? s.GetInt32() : null;

        if (vertices < 2)
            return JsonSerializer.Serialize(new { success = false, error = "Vertices must be at least 2" });
        // Bounds example: with vertices=10, any edgesPerVertex from 1 to 9 passes, while 0 or 10
        // is rejected.
        if (edgesPerVertex < 1 || edgesPerVertex >= vertices)
            return JsonSerializer.Serialize(new { success = false, error = "Edges per vertex must be between 1 and vertices-1" });

        var graph = _graphStore.CreateBarabasiAlbertGraph(vertices, edgesPerVertex, seed);
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graph.Id,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount
        });
    }

    private string CreateCompleteGraph(JsonElement p)
    {
        var vertices = p.GetProperty("vertices").GetInt32();

        // Zero or negative sizes are rejected before reaching the store.
        if (vertices < 1)
            return JsonSerializer.Serialize(new { success = false, error = "Vertices must be at least 1" });

        var graph = _graphStore.CreateCompleteGraph(vertices);
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graph.Id,
            name = graph.Name,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount
        });
    }

    /// <summary>
    /// Appends count vertices to a stored graph in place, working directly on its Vertices list
    /// rather than through a store method.
    /// </summary>
    private string AddVertices(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var count = p.GetProperty("count").GetInt32();
        // labels is a single comma-separated string such as 'a, b', and it stays null when
        // omitted.
        string? labelsStr = p.TryGetProperty("labels", out var l) ? l.GetString() : null;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Each label is trimmed, so 'a, b' gives ['a','b']; an empty segment stays an empty label.
        var labels = labelsStr?.Split(',').Select(x => x.Trim()).ToList();
        // New IDs continue from the current maximum rather than from the count, so gaps in
        // existing IDs are never filled. Example: existing IDs {0,1,4} with count=3 and labels
        // 'x,y' give vertex 5 'x', vertex 6 'y' and vertex 7 'v7'.
        var startId = graph.Vertices.Count > 0 ? graph.Vertices.Max(v => v.Id) + 1 : 0;

        for (int i = 0; i < count; i++)
        {
            graph.Vertices.Add(new Vertex
            {
                Id = startId + i,
                Label = labels != null && i < labels.Count ? labels[i] : $"v{startId + i}"
            });
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            addedVertices = count,
            totalVertices = graph.VertexCount
        });
    }

    /// <summary>
    /// Appends edges between existing vertices of a stored graph, working directly on its Edges
    /// list.
    /// </summary>
    private string AddEdges(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        // edgesJson is itself a JSON string nested inside paramsJson, which is why the tool
        // examples escape it twice. A null value becomes '[]', which then gets the 'No edges
        // provided' reply.
        var edgesJson = p.GetProperty("edgesJson").GetString() ?? "[]";

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // A malformed edgesJson throws JsonException, which Build turns into an Invalid JSON
        // reply.
        var edgesList = JsonSerializer.Deserialize<List<EdgeInput>>(edgesJson);
        if (edgesList == null || edgesList.Count == 0)
            return JsonSerializer.Serialize(new { success = false, error = "No edges provided" });

        // IDs continue from the highest existing edge ID and advance only for accepted edges, so
        // the new IDs are contiguous. Example: with a maximum edge ID of 9 and three inputs where
        // the second names a missing vertex, the new edges get IDs 10 and 11 and addedEdges is 2.
        var startId = graph.Edges.Count > 0 ? graph.Edges.Max(e => e.Id) + 1 : 0;
        var addedCount = 0;

        foreach (var edge in edgesList)
        {
            // An edge whose source or target is not an existing vertex ID is skipped without
            // failing the call. Each check scans the vertex list, so the cost grows with input
            // edges times vertices.
            if (graph.Vertices.Any(v => v.Id == edge.Source) && graph.Vertices.Any(v => v.Id == edge.Target))
            {
                // A missing weight defaults to 1.0.
                var newEdge = new Edge
                {
                    Id = startId + addedCount,
                    Source = edge.Source,
                    Target = edge.Target,
                    Weight = edge.Weight ?? 1.0
                };

                if (edge.Attributes != null)
                {
                    foreach (var attr in edge.Attributes)
                    {
                        // Each attribute value is converted by GraphDataTools.ToAttributeValue
                        // before being stored under its key.
                        newEdge.Attributes[attr.Key] = GraphDataTools.ToAttributeValue(attr.Value);
                    }
                }

                graph.Edges.Add(newEdge);
                addedCount++;
            }
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            addedEdges = addedCount,
            totalEdges = graph.EdgeCount
        });
    }

    #endregion

    #region Inspect Tool

    [McpServerTool(Name = "mcp_igraph_inspect")]
    [Description(@"Tools for inspecting and viewing graph data.

ACTIONS:
- get_graph: Get full graph details (graphId: int)
- list_graphs: List all graphs in memory (no params)
- get_adjacency_matrix: Get adjacency matrix (graphId: int)
- get_adjacency_list: Get adjacency list (graphId: int)
- get_laplacian_matrix: Get Laplacian matrix L = D - A (graphId: int, normalized?: bool, signless?: bool)
- algebraic_connectivity: Compute Fiedler value λ₂ and vector (graphId: int)
- analyze: Get comprehensive graph statistics (graphId: int)

Example: action='list_graphs', paramsJson='{}'
Example: action='get_graph', paramsJson='{""graphId"":1}'
Example: action='get_laplacian_matrix', paramsJson='{""graphId"":1,""normalized"":true}'
Example: action='algebraic_connectivity', paramsJson='{""graphId"":1}'
Example: action='analyze', paramsJson='{""graphId"":1}'")]
    public string Inspect(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson)
    {
        try
        {
            using var paramsDoc = JsonDocument.Parse(paramsJson);
            var root = paramsDoc.RootElement;

            // list_graphs ignores its parameters, but paramsJson must still parse, so '{}' is the
            // minimal input.
            return action.ToLower() switch
            {
                "get_graph" => GetGraph(root),
                "list_graphs" => ListGraphs(),
                "get_adjacency_matrix" => GetAdjacencyMatrix(root),
                "get_adjacency_list" => GetAdjacencyList(root),
                "get_laplacian_matrix" => GetLaplacianMatrix(root),
                "algebraic_connectivity" => GetAlgebraicConnectivity(root),
                "analyze" => AnalyzeGraph(root),
                _ => JsonSerializer.Serialize(new { success = false, error = $"Unknown action: {action}. Valid actions: get_graph, list_graphs, get_adjacency_matrix, get_adjacency_list, get_laplacian_matrix, algebraic_connectivity, analyze" })
            };
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = "Invalid JSON: " + ex.Message });
        }
    }

    private string GetGraph(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Empty attribute maps are emitted as null, so clients see a null attributes field instead
        // of {}.
        return JsonSerializer.Serialize(new
        {
            success = true,
            graph = new
            {
                id = graph.Id,
                name = graph.Name,
                isDirected = graph.IsDirected,
                isWeighted = graph.IsWeighted,
                vertexCount = graph.VertexCount,
                edgeCount = graph.EdgeCount,
                vertices = graph.Vertices.Select(v => new { id = v.Id, label = v.Label, attributes = v.Attributes.Count > 0 ? v.Attributes : null }),
                edges = graph.Edges.Select(e => new { id = e.Id, source = e.Source, target = e.Target, weight = e.Weight, attributes = e.Attributes.Count > 0 ? e.Attributes : null })
            }
        });
    }

    private string ListGraphs()
    {
        var graphs = _graphStore.GetAllGraphs();
        return JsonSerializer.Serialize(new
        {
            success = true,
            count = graphs.Count,
            graphs = graphs.Select(g => new
            {
                id = g.Id,
                name = g.Name,
                isDirected = g.IsDirected,
                isWeighted = g.IsWeighted,
                vertices = g.VertexCount,
                edges = g.EdgeCount
            })
        });
    }

    private string GetAdjacencyMatrix(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // The matrix is sized by VertexCount but indexed by each vertex's position in the sorted
        // ID list built next.
        var n = graph.VertexCount;
        // Rows and columns follow ascending vertex ID, not storage order, and vertexIds is
        // returned so clients can map positions back. Example: IDs {3,7,10} map to indices 0, 1
        // and 2.
        var vertexIds = graph.Vertices.Select(v => v.Id).OrderBy(id => id).ToList();
        var indexMap = vertexIds.Select((id, idx) => (id, idx)).ToDictionary(x => x.id, x => x.idx);

        var matrix = new double[n, n];
        foreach (var edge in graph.Edges)
        {
            // Edges naming an unknown vertex are skipped. Among parallel edges the last weight
            // overwrites earlier ones, and a zero-weight edge reads the same as no edge. Example:
            // with the mapping above, an undirected edge 7–10 of weight 2 sets both [1,2] and
            // [2,1] to 2.
            if (indexMap.TryGetValue(edge.Source, out var i) && indexMap.TryGetValue(edge.Target, out var j))
            {
                matrix[i, j] = edge.Weight;
                if (!graph.IsDirected)
                {
                    matrix[j, i] = edge.Weight;
                }
            }
        }

        // The matrix is copied into nested lists because System.Text.Json does not serialize
        // multidimensional arrays such as double[,].
        var matrixList = new List<List<double>>();
        for (int i = 0; i < n; i++)
        {
            var row = new List<double>();
            for (int j = 0; j < n; j++)
            {
                row.Add(matrix[i, j]);
            }
            matrixList.Add(row);
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            vertexIds,
            matrix = matrixList
        });
    }

    private string GetAdjacencyList(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Every vertex gets an entry up front, so isolated vertices appear with an empty list.
        var adjacency = new Dictionary<int, List<object>>();
        foreach (var v in graph.Vertices)
        {
            adjacency[v.Id] = new List<object>();
        }

        foreach (var edge in graph.Edges)
        {
            // In an undirected graph each edge is listed from both ends, so a self-loop appears
            // twice in its own vertex's list.
            adjacency[edge.Source].Add(new { target = edge.Target, weight = edge.Weight });
            if (!graph.IsDirected)
            {
                adjacency[edge.Target].Add(new { target = edge.Source, weight = edge.Weight });
            }
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            adjacency
        });
    }

    private string GetLaplacianMatrix(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var normalized = p.TryGetProperty("normalized", out var nv) && nv.GetBoolean();
        var signless = p.TryGetProperty("signless", out var sv) && sv.GetBoolean();

        // Compute the appropriate matrix
        double[,] matrix;
        string type;

        // signless takes precedence over normalized. When both are true, the signless matrix is
        // returned and the !signless guards below suppress the normalized properties and text.
        if (signless)
        {
            matrix = _analyzer.ComputeSignlessLaplacianMatrix(graph);
            type = "Signless Laplacian (Q = D + A)";
        }
        else if (normalized)
        {
            matrix = _analyzer.ComputeNormalizedLaplacianMatrix(graph);
            type = "Normalized Laplacian (L_norm = I - D^(-1/2) A D^(-1/2))";
        }
        else
        {
            matrix = _analyzer.ComputeLaplacianMatrix(graph);
            type = "Laplacian (L = D - A)";
        }

        var n = graph.VertexCount;
        var vertexIds = graph.Vertices.Select(v => v.Id).ToList(); // the rows follow the stored vertex order

        var matrixList = new List<List<double>>();
        for (int i = 0; i < n; i++)
        {
            var row = new List<double>();
            for (int j = 0; j < n; j++)
            {
                // Values are rounded to six decimals, so tiny floating-point residues print as 0.
                row.Add(Math.Round(matrix[i, j], 6));
            }
            matrixList.Add(row);
        }

        // The properties and interpretation are chosen from the flags alone, not computed from the
        // matrix; isSymmetric simply mirrors whether the graph is directed.
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            matrixType = type,
            vertexIds,
            matrix = matrixList,
            properties = new
            {
                hasZeroEigenvalue = !signless,
                isSymmetric = !graph.IsDirected,
                spectrumRange = normalized && !signless ? "[0, 2]" : "≥ 0"
            },
            interpretation = normalized && !signless
                ? "Normalized Laplacian has eigenvalues in [0,2]. λ₂ (algebraic connectivity) measures connectivity."
                : signless
                    ? "Signless Laplacian Q = D + A. Smallest eigenvalue = 0 iff graph is bipartite."
                    : "Laplacian L = D - A. Smallest eigenvalue = 0 (multiplicity = # components). λ₂ = algebraic connectivity."
        });
    }

    private string GetAlgebraicConnectivity(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // The iteration cap and tolerance are handed unchanged to ComputeAlgebraicConnectivity.
        const int maxIterations = 200;
        const double tolerance = 1e-8;

        var (algebraicConnectivity, fiedlerVector) = _analyzer.ComputeAlgebraicConnectivity(graph, maxIterations, tolerance);

        // Round values for display
        var roundedVector = fiedlerVector.Select(v => Math.Round(v, 6)).ToArray();

        // Interpret the results
        string connectivityLevel;
        // The thresholds are tested from the smallest up, so each band includes its lower bound
        // and excludes its upper one. Example: λ₂=0.3 reads as weakly connected, 0.5 as moderately
        // connected, 1.0 as strongly connected, and anything below 1e-6 as disconnected.
        if (algebraicConnectivity < 1e-6)
            connectivityLevel = "Graph is disconnected (λ₂ ≈ 0)";
        else if (algebraicConnectivity < 0.5)
            connectivityLevel = "Weakly connected - graph has a bottleneck or near-cut";
        else if (algebraicConnectivity < 1.0)
            connectivityLevel = "Moderately connected";
        else
            connectivityLevel = "Strongly connected - no significant bottlenecks";

        // The level was chosen from the unrounded value, and only then is λ₂ rounded to eight
        // decimals and the Fiedler vector to six.
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            algebraicConnectivity = Math.Round(algebraicConnectivity, 8),
            fiedlerVector = roundedVector,
            vertexCount = graph.VertexCount,
            edgeCount = graph.EdgeCount,
            connectivityLevel,
            interpretation = "Algebraic connectivity (Fiedler value) is the second smallest eigenvalue of the Laplacian. " +
                           "Higher values indicate better connectivity. The Fiedler vector can be used for spectral partitioning."
        });
    }

    private string AnalyzeGraph(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // All statistics come from ComputeProperties and are returned exactly as it produces them.
        var props = _analyzer.ComputeProperties(graph);
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            properties = props
        });
    }

    #endregion
}
