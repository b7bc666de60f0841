/*
 * Exposes five MCP tools, each a class whose public method takes an action name and a JSON
 * parameter string, picks a handler by the lower-cased action, and returns a serialized JSON
 * object with a success flag. The generator tool builds new graphs through the shared GraphStore
 * and reports their id, size and descriptive facts. The planarity, pattern, tree-width and
 * general-matching tools fetch existing graphs from that store by id and pass them to a service
 * object created fresh on every call, so no service state carries over between requests. Handlers
 * read from a JsonElement that is valid only while the parsed document is in scope, and each one
 * finishes serializing before it returns. Unknown actions, malformed JSON and missing graph ids
 * come back as success=false objects.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Text.Json;
using IgraphMcp.Models;
using IgraphMcp.Services;
using IgraphMcp.Services.Analytics;

namespace IgraphMcp.Tools;

/// <summary>
/// Extended graph generators for specialized graph structures.
/// </summary>
[McpServerToolType]
public class GeneratorTools
{
    /// <summary>
    /// Store the generators build into; each Create...Graph call returns the new graph, whose Id,
    /// Name and counts are copied into the response.
    /// </summary>
    private readonly GraphStore _graphStore;
    private readonly GraphAnalyzer _graphAnalyzer;

    /// <summary>
    /// Both services arrive through the constructor when the tool type is instantiated; this class
    /// only calls the store.
    /// </summary>
    public GeneratorTools(GraphStore graphStore, GraphAnalyzer graphAnalyzer)
    {
        _graphStore = graphStore;
        _graphAnalyzer = graphAnalyzer;
    }

    /// <summary>
    /// Routes by action after one parse of paramsJson. Matching is case-insensitive because the
    /// action is lower-cased first. The switch also routes heawood and tutte_coxeter, and the
    /// unknown-action message names all eleven actions.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_generators")]
    [Description(@"Extended graph generators for specialized graph structures.

ACTIONS:
- hypercube: Create n-dimensional hypercube Q_n (dimension: int 1-10)
- de_bruijn: Create De Bruijn graph B(k,n) (alphabetSize: int, sequenceLength: int)
- kautz: Create Kautz graph K(k,n) (alphabetSize: int, sequenceLength: int)
- circulant: Create circulant graph C_n(S) (vertices: int, offsets: int[])
- triangular_lattice: Create triangular lattice (rows: int, cols: int)
- ladder: Create ladder graph (rungs: int)
- mobius_kantor: Create Möbius-Kantor graph GP(8,3) - cubic, girth 6 (not a cage)
- pappus: Create Pappus graph - cubic, girth 6 (not a cage)
- tutte: Create Tutte graph - counterexample to Tait's conjecture

Example: action='hypercube', paramsJson='{""dimension"":4}'
Example: action='de_bruijn', paramsJson='{""alphabetSize"":2,""sequenceLength"":3}'
Example: action='circulant', paramsJson='{""vertices"":12,""offsets"":[1,3]}'
Example: action='ladder', paramsJson='{""rungs"":5}'")]
    public string Generators(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson
    )
    {
        try
        {
            // A blank paramsJson yields no document; a using declaration on a null reference is
            // allowed and disposes nothing. Parsing happens before dispatch, so malformed JSON
            // fails the same way for every action.
            using var paramsDoc = string.IsNullOrWhiteSpace(paramsJson) ? null : JsonDocument.Parse(paramsJson);
            // Without a document, root is the default JsonElement, whose kind is Undefined. The
            // five named-graph actions never read it, so they work with blank parameters.
            var root = paramsDoc?.RootElement ?? default;

            return action.ToLower() switch
            {
                "hypercube" => CreateHypercube(root),
                "de_bruijn" => CreateDeBruijn(root),
                "kautz" => CreateKautz(root),
                "circulant" => CreateCirculant(root),
                "triangular_lattice" => CreateTriangularLattice(root),
                "ladder" => CreateLadder(root),
                "mobius_kantor" => CreateMobiusKantor(),
                "pappus" => CreatePappus(),
                "tutte" => CreateTutte(),
                "heawood" => CreateHeawood(),
                "tutte_coxeter" => CreateTutteCoxeter(),
                _ => JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Unknown action: {action}. Valid actions: hypercube, de_bruijn, kautz, circulant, triangular_lattice, ladder, mobius_kantor, pappus, tutte, heawood, tutte_coxeter",
                }),
            };
        }
        catch (JsonException ex)
        {
            // Reached only when JsonDocument.Parse rejects the text; store validation errors are
            // caught inside each parameterised generator.
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Invalid JSON: {ex.Message}",
            });
        }
    }

    /// <summary>
    /// Reads dimension before the try, so only exceptions thrown while the store builds the graph
    /// reach the ArgumentException handler. nodesPerSide and the reason are computed here from the
    /// request with 1 &lt;&lt; dimension, not read from the graph. For dimension 4 they report 16
    /// vertices and a regular degree of 4.
    /// </summary>
    private string CreateHypercube(JsonElement p)
    {
        var dimension = p.GetProperty("dimension").GetInt32();

        try
        {
            // Any ArgumentException from the store, including subclasses such as
            // ArgumentOutOfRangeException, is turned into a success=false object that carries the
            // store's message.
            var graph = _graphStore.CreateHypercubeGraph(dimension);

            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graph.Id,
                name = graph.Name,
                vertices = graph.VertexCount,
                edges = graph.EdgeCount,
                dimension,
                nodesPerSide = 1 << dimension,
                regularDegree = dimension,
                reason = $"Q_{dimension} has 2^{dimension} = {1 << dimension} vertices. Each vertex is a {dimension}-bit binary string, connected to {dimension} neighbors differing by one bit."
            });
        }
        catch (ArgumentException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Both parameters are required integers read before the try. The reason describes the overlap
    /// with sequenceLength - 1: alphabetSize 2 and sequenceLength 3 give "last 2 symbols equal v's
    /// first 2 symbols". isDirected is copied from the built graph, not assumed.
    /// </summary>
    private string CreateDeBruijn(JsonElement p)
    {
        var alphabetSize = p.GetProperty("alphabetSize").GetInt32();
        var sequenceLength = p.GetProperty("sequenceLength").GetInt32();

        try
        {
            var graph = _graphStore.CreateDeBruijnGraph(alphabetSize, sequenceLength);

            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graph.Id,
                name = graph.Name,
                vertices = graph.VertexCount,
                edges = graph.EdgeCount,
                alphabetSize,
                sequenceLength,
                isDirected = graph.IsDirected,
                reason = $"De Bruijn B({alphabetSize},{sequenceLength}): vertices are all {alphabetSize}-ary strings of length {sequenceLength}. An edge connects u to v if u's last {sequenceLength - 1} symbols equal v's first {sequenceLength - 1} symbols."
            });
        }
        catch (ArgumentException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Uses the same parameter names, ordering and ArgumentException handling as CreateDeBruijn.
    /// Apart from the two echoed numbers, the reason is fixed text and does not come from the
    /// graph.
    /// </summary>
    private string CreateKautz(JsonElement p)
    {
        var alphabetSize = p.GetProperty("alphabetSize").GetInt32();
        var sequenceLength = p.GetProperty("sequenceLength").GetInt32();

        try
        {
            var graph = _graphStore.CreateKautzGraph(alphabetSize, sequenceLength);

            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graph.Id,
                name = graph.Name,
                vertices = graph.VertexCount,
                edges = graph.EdgeCount,
                alphabetSize,
                sequenceLength,
                isDirected = graph.IsDirected,
                reason = $"Kautz K({alphabetSize},{sequenceLength}): like De Bruijn but no consecutive repeated symbols. Used in interconnection networks."
            });
        }
        catch (ArgumentException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// offsets must be a JSON array of integers. It is copied into a list so the same values go to
    /// the store (as an array), to the response and to the reason text. For vertices 12 and offsets
    /// [1,3] the reason begins "C_12(1,3)" because string.Join separates the offsets with commas.
    /// </summary>
    private string CreateCirculant(JsonElement p)
    {
        var vertices = p.GetProperty("vertices").GetInt32();
        var offsets = new List<int>();
        // EnumerateArray throws InvalidOperationException when offsets is not an array, and
        // GetInt32 throws when an item is not an integer. Both happen before the try, so the
        // ArgumentException handler does not see them.
        foreach (var item in p.GetProperty("offsets").EnumerateArray())
        {
            offsets.Add(item.GetInt32());
        }

        try
        {
            var graph = _graphStore.CreateCirculantGraph(vertices, offsets.ToArray());

            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graph.Id,
                name = graph.Name,
                vertices = graph.VertexCount,
                edges = graph.EdgeCount,
                offsets,
                reason = $"Circulant C_{vertices}({string.Join(",", offsets)}): each vertex i connects to (i+s) mod {vertices} for each offset s. Special cases: C_n(1) = cycle, C_n(1,2) = Paley graph for some n."
            });
        }
        catch (ArgumentException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// rows and cols go to the store unchanged and are echoed beside the graph's own vertex and
    /// edge counts; the reason text does not depend on them.
    /// </summary>
    private string CreateTriangularLattice(JsonElement p)
    {
        var rows = p.GetProperty("rows").GetInt32();
        var cols = p.GetProperty("cols").GetInt32();

        try
        {
            var graph = _graphStore.CreateTriangularLatticeGraph(rows, cols);

            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graph.Id,
                name = graph.Name,
                vertices = graph.VertexCount,
                edges = graph.EdgeCount,
                rows,
                cols,
                reason = $"Triangular lattice: rectangular grid with diagonal edges, forming triangular faces."
            });
        }
        catch (ArgumentException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// rungs is embedded in each name in the reason, so rungs 5 reads "L_5" and "P_5 □ K_2". Vertex
    /// and edge counts come from the built graph.
    /// </summary>
    private string CreateLadder(JsonElement p)
    {
        var rungs = p.GetProperty("rungs").GetInt32();

        try
        {
            var graph = _graphStore.CreateLadderGraph(rungs);

            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graph.Id,
                name = graph.Name,
                vertices = graph.VertexCount,
                edges = graph.EdgeCount,
                rungs,
                reason = $"Ladder L_{rungs}: two parallel paths of {rungs} vertices connected by {rungs} rungs. Isomorphic to P_{rungs} □ K_2."
            });
        }
        catch (ArgumentException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Takes no parameters and has no try/catch, so any exception from the store leaves this
    /// method. cageProperties and the reason are literals, not measured from the returned graph, so
    /// a change to the store's construction would not change them.
    /// </summary>
    private string CreateMobiusKantor()
    {
        var graph = _graphStore.CreateMobiusKantorGraph();

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graph.Id,
            name = graph.Name,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount,
            cageProperties = new
            {
                isCage = false,
                g = 3,
                girth = 6,
                isUnique = false
            },
            reason = "Möbius-Kantor graph GP(8,3): generalized Petersen graph with 16 vertices, 24 edges, girth 6. Note: NOT the (3,8)-cage (that's Tutte-Coxeter with 30 vertices)."
        });
    }

    /// <summary>
    /// Like CreateMobiusKantor, only the id, name and counts come from the built graph. Every entry
    /// in cageProperties, including the bipartite and vertex-transitive flags, is a constant.
    /// </summary>
    private string CreatePappus()
    {
        var graph = _graphStore.CreatePappusGraph();

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graph.Id,
            name = graph.Name,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount,
            cageProperties = new
            {
                isCage = false,
                g = 3,
                girth = 6,
                isUnique = false,
                isBipartite = true,
                isVertexTransitive = true
            },
            reason = "Pappus graph: Levi graph of Pappus configuration with 18 vertices, 27 edges, girth 6. Note: NOT the (3,6)-cage (that's Heawood with 14 vertices)."
        });
    }

    /// <summary>
    /// Reports isCage and isUnique as true; these, the girth and the counts in the reason are
    /// constants, while the vertices and edges fields come from the store's graph.
    /// </summary>
    private string CreateHeawood()
    {
        var graph = _graphStore.CreateHeawoodGraph();

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graph.Id,
            name = graph.Name,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount,
            cageProperties = new
            {
                isCage = true,
                g = 3,
                girth = 6,
                isUnique = true,
                isBipartite = true
            },
            reason = "Heawood graph: THE unique (3,6)-cage (smallest 3-regular graph with girth 6). 14 vertices, 21 edges. Incidence graph of the Fano plane PG(2,2)."
        });
    }

    /// <summary>
    /// Same shape as CreateHeawood, with girth 8 in the constant cageProperties. The 30 and 45 in
    /// the reason are fixed text, while the vertices and edges fields are read from the graph.
    /// </summary>
    private string CreateTutteCoxeter()
    {
        var graph = _graphStore.CreateTutteCoxeterGraph();

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graph.Id,
            name = graph.Name,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount,
            cageProperties = new
            {
                isCage = true,
                g = 3,
                girth = 8,
                isUnique = true,
                isBipartite = true
            },
            reason = "Tutte-Coxeter graph (Levi graph): THE unique (3,8)-cage (smallest 3-regular graph with girth 8). 30 vertices, 45 edges. Also known as the Levi graph of GQ(2,2)."
        });
    }

    /// <summary>
    /// Uses a properties object instead of cageProperties. Regularity, degree, planarity,
    /// Hamiltonicity and 3-connectivity are stated as constants and are not checked against the
    /// built graph.
    /// </summary>
    private string CreateTutte()
    {
        var graph = _graphStore.CreateTutteGraph();

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graph.Id,
            name = graph.Name,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount,
            properties = new
            {
                isRegular = true,
                degree = 3,
                isPlanar = true,
                isHamiltonian = false,
                isThreeConnected = true
            },
            reason = "Tutte graph: a 3-connected 3-regular planar graph with no Hamiltonian cycle. Counterexample to Tait's conjecture (1884) that every 3-connected cubic planar graph is Hamiltonian."
        });
    }
}

/// <summary>
/// Planarity testing using Kuratowski's theorem.
/// </summary>
[McpServerToolType]
public class PlanarityTools
{
    /// <summary>
    /// Lookup source for every planarity action; graphs are fetched by id and never modified here.
    /// </summary>
    private readonly GraphStore _graphStore;
    private readonly GraphAnalyzer _graphAnalyzer;

    /// <summary>
    /// Services are supplied when the tool type is instantiated; the handlers below use only the
    /// store.
    /// </summary>
    public PlanarityTools(GraphStore graphStore, GraphAnalyzer graphAnalyzer)
    {
        _graphStore = graphStore;
        _graphAnalyzer = graphAnalyzer;
    }

    /// <summary>
    /// Unlike the generator tool, this always parses paramsJson, so each action needs a JSON
    /// document that holds graphId. A new PlanarityService is created for every call and passed to
    /// the chosen handler.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_planarity")]
    [Description(@"Tools for planarity testing using Kuratowski's theorem.

ACTIONS:
- is_planar: Test if graph is planar (graphId: int)
- is_outerplanar: Test if graph is outerplanar (graphId: int)
- find_kuratowski: Find Kuratowski subgraph K₅ or K₃,₃ if non-planar (graphId: int)
- estimate_genus: Estimate genus (handles needed for embedding) (graphId: int)
- crossing_number_bound: Lower bound on crossing number (graphId: int)

THEOREMS:
- Kuratowski (1930): G planar ⟺ no K₅ or K₃,₃ minor
- Euler: For planar graphs, |E| ≤ 3|V| - 6
- For outerplanar: |E| ≤ 2|V| - 3

Example: action='is_planar', paramsJson='{""graphId"":1}'
Example: action='find_kuratowski', paramsJson='{""graphId"":1}'")]
    public string Planarity(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson
    )
    {
        try
        {
            // The parsed document must outlive root; it is disposed only when this method exits,
            // after the handler has produced its string.
            using var paramsDoc = JsonDocument.Parse(paramsJson);
            var root = paramsDoc.RootElement;
            var service = new PlanarityService();

            return action.ToLower() switch
            {
                "is_planar" => CheckIsPlanar(root, service),
                "is_outerplanar" => CheckIsOuterplanar(root, service),
                "find_kuratowski" => FindKuratowskiSubgraph(root, service),
                "estimate_genus" => EstimateGenus(root, service),
                "crossing_number_bound" => CrossingNumberBound(root, service),
                _ => JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Unknown action: {action}. Valid actions: is_planar, is_outerplanar, find_kuratowski, estimate_genus, crossing_number_bound",
                }),
            };
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Invalid JSON: {ex.Message}",
            });
        }
    }

    /// <summary>
    /// Looks the graph up, returns an error object if the id is unknown, and otherwise reports the
    /// service's verdict, certainty flag, obstruction and reason. eulerianMax is the raw 3|V| - 6
    /// computed here from the vertex count: 5 vertices give 9, which K5's 10 edges exceed. No guard
    /// is applied for tiny graphs, so 1 vertex gives -3.
    /// </summary>
    private string CheckIsPlanar(JsonElement p, PlanarityService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var result = service.IsPlanar(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            isPlanar = result.IsPlanar,
            certain = result.Certain,
            obstruction = result.ObstructionType,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount,
            eulerianMax = 3 * graph.VertexCount - 6,
            reason = result.Reason
        });
    }

    /// <summary>
    /// The service returns the same result shape as IsPlanar, and its IsPlanar field is sent as
    /// isOuterplanar. eulerianMax here is 2|V| - 3: 4 vertices give 5, one fewer than the 6 edges
    /// of K4.
    /// </summary>
    private string CheckIsOuterplanar(JsonElement p, PlanarityService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var result = service.IsOuterplanar(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            isOuterplanar = result.IsPlanar,
            obstruction = result.ObstructionType,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount,
            eulerianMax = 2 * graph.VertexCount - 3,
            reason = result.Reason
        });
    }

    /// <summary>
    /// Deconstructs the service's three-part tuple. When nothing is found, the second element is
    /// used as the reason text and obstructionType is forced to "None". The mapping is passed
    /// through as the service returned it.
    /// </summary>
    private string FindKuratowskiSubgraph(JsonElement p, PlanarityService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var (found, type, map) = service.FindKuratowskiSubgraph(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            foundKuratowski = found,
            obstructionType = found ? type : "None",
            mapping = map,
            reason = found
                ? $"Found {type} minor (Kuratowski obstruction). Graph is non-planar."
                : type
        });
    }

    /// <summary>
    /// genus and both bounds come from the service, but isPlanar is read off the lower bound being
    /// 0 rather than from IsPlanar. formula is a fixed label; applied to K5 (10 edges, 5 vertices)
    /// it gives ⌈(10 - 15 + 6)/6⌉ = ⌈1/6⌉ = 1.
    /// </summary>
    private string EstimateGenus(JsonElement p, PlanarityService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var result = service.EstimateGenus(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            genus = result.Genus,
            lowerBound = result.LowerBound,
            upperBound = result.UpperBound,
            isPlanar = result.LowerBound == 0,
            explanation = result.Explanation,
            formula = "g ≥ ⌈(|E| - 3|V| + 6) / 6⌉"
        });
    }

    /// <summary>
    /// Only the lower bound and explanation come from the service; the formula string is a label.
    /// Worked on 40 edges and 10 vertices, where 40 ≥ 4·10 holds, it gives 64000 / 6400 = 10.
    /// </summary>
    private string CrossingNumberBound(JsonElement p, PlanarityService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var result = service.CrossingNumberBound(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            lowerBound = result.LowerBound,
            // A positive lower bound proves the graph non-planar; a zero bound decides nothing.
            isPlanar = result.LowerBound > 0 ? false : (bool?)null,
            explanation = result.Explanation,
            formula = "cr(G) ≥ |E|³ / (64|V|²) for |E| ≥ 4|V|"
        });
    }
}

/// <summary>
/// Subgraph isomorphism and pattern matching using CP-SAT.
/// </summary>
[McpServerToolType]
public class PatternMatchingTools
{
    /// <summary>
    /// Holds both the searched graph and the pattern graph; each is fetched by id on every call.
    /// </summary>
    private readonly GraphStore _graphStore;
    private readonly GraphAnalyzer _graphAnalyzer;

    /// <summary>
    /// Services are supplied when the tool type is instantiated; only the store is used by the
    /// handlers.
    /// </summary>
    public PatternMatchingTools(GraphStore graphStore, GraphAnalyzer graphAnalyzer)
    {
        _graphStore = graphStore;
        _graphAnalyzer = graphAnalyzer;
    }

    /// <summary>
    /// Always parses paramsJson and creates one PatternMatchingService per call; that single
    /// instance serves whichever of the four handlers the action selects.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_patterns")]
    [Description(@"Tools for subgraph isomorphism and pattern matching using CP-SAT.

ACTIONS:
- find_pattern: Find all occurrences of pattern in graph (graphId: int, patternGraphId: int, maxMatches?: int)
- contains_pattern: Check if pattern exists (graphId: int, patternGraphId: int)
- count_patterns: Count pattern occurrences (graphId: int, patternGraphId: int, maxCount?: int)
- find_induced_pattern: Find induced subgraph matches (graphId: int, patternGraphId: int)

USE CASES:
- Motif detection in biological networks
- Fraud ring detection (finding cycles, cliques)
- Network pattern discovery
- Graph database queries

Example: action='contains_pattern', paramsJson='{""graphId"":1,""patternGraphId"":2}'
Example: action='find_pattern', paramsJson='{""graphId"":1,""patternGraphId"":2,""maxMatches"":10}'")]
    public string Patterns(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson
    )
    {
        try
        {
            using var paramsDoc = JsonDocument.Parse(paramsJson);
            var root = paramsDoc.RootElement;
            var service = new PatternMatchingService();

            return action.ToLower() switch
            {
                "find_pattern" => FindPatternMatches(root, service),
                "contains_pattern" => ContainsPattern(root, service),
                "count_patterns" => CountPatterns(root, service),
                "find_induced_pattern" => FindInducedPattern(root, service),
                _ => JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Unknown action: {action}. Valid actions: find_pattern, contains_pattern, count_patterns, find_induced_pattern",
                }),
            };
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Invalid JSON: {ex.Message}",
            });
        }
    }

    /// <summary>
    /// maxMatches is optional and defaults to 100. Both graphs are looked up before either null
    /// check, and the main graph is checked first, so when both ids are unknown only the main
    /// graph's error is returned. Each match dictionary is rebuilt with its keys turned into text,
    /// so it serializes as a JSON object with string keys.
    /// </summary>
    private string FindPatternMatches(JsonElement p, PatternMatchingService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var patternGraphId = p.GetProperty("patternGraphId").GetInt32();
        var maxMatches = p.TryGetProperty("maxMatches", out var mmEl) ? mmEl.GetInt32() : 100;
        var graph = _graphStore.GetGraph(graphId);
        var patternGraph = _graphStore.GetGraph(patternGraphId);

        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });
        if (patternGraph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Pattern graph {patternGraphId} not found",
            });

        var result = service.FindPattern(graph, patternGraph, maxMatches);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            patternGraphId,
            found = result.Found,
            matchCount = result.MatchCount,
            matches = result.Matches.Select(m => m.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value)).ToList(),
            reason = result.Found
                ? $"Found {result.MatchCount} occurrence(s) of pattern. Each match maps pattern vertices to graph vertices."
                : "Pattern not found in graph."
        });
    }

    /// <summary>
    /// Asks the service only for existence and at most one example. exampleMatch is null when the
    /// service returns no mapping, and solveTimeMs is passed through unchanged.
    /// </summary>
    private string ContainsPattern(JsonElement p, PatternMatchingService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var patternGraphId = p.GetProperty("patternGraphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        var patternGraph = _graphStore.GetGraph(patternGraphId);

        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });
        if (patternGraph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Pattern graph {patternGraphId} not found",
            });

        var (found, mapping, solveTime) = service.ContainsPattern(graph, patternGraph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            patternGraphId,
            found,
            exampleMatch = mapping != null ? mapping.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value) : null,
            solveTimeMs = solveTime,
            reason = found ? "Pattern found in graph." : "Pattern not found in graph."
        });
    }

    /// <summary>
    /// maxCount is optional and defaults to 1000. It is passed to the service together with a
    /// constant fourth argument. limitReached is computed here as count &gt;= maxCount, separately
    /// from the service's exceeded flag: with maxCount 1000 and a count of 1000 it is true whatever
    /// exceeded holds.
    /// </summary>
    private string CountPatterns(JsonElement p, PatternMatchingService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var patternGraphId = p.GetProperty("patternGraphId").GetInt32();
        var maxCount = p.TryGetProperty("maxCount", out var mcEl) ? mcEl.GetInt32() : 1000;
        var graph = _graphStore.GetGraph(graphId);
        var patternGraph = _graphStore.GetGraph(patternGraphId);

        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });
        if (patternGraph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Pattern graph {patternGraphId} not found",
            });

        var (count, exceeded) = service.CountPatternOccurrences(graph, patternGraph, maxCount, 60);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            patternGraphId,
            occurrences = count,
            limitExceeded = exceeded,
            limitReached = count >= maxCount,
            reason = count == 0
                ? "Pattern not found in graph."
                : $"Found {count} occurrence(s) of pattern."
        });
    }

    /// <summary>
    /// Follows FindPatternMatches step for step, including the optional maxMatches with default 100
    /// and the string-keyed match objects, but calls the service's induced-subgraph search.
    /// </summary>
    private string FindInducedPattern(JsonElement p, PatternMatchingService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var patternGraphId = p.GetProperty("patternGraphId").GetInt32();
        var maxMatches = p.TryGetProperty("maxMatches", out var mmEl) ? mmEl.GetInt32() : 100;
        var graph = _graphStore.GetGraph(graphId);
        var patternGraph = _graphStore.GetGraph(patternGraphId);

        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });
        if (patternGraph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Pattern graph {patternGraphId} not found",
            });

        var result = service.FindInducedPattern(graph, patternGraph, maxMatches);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            patternGraphId,
            found = result.Found,
            matchCount = result.MatchCount,
            matches = result.Matches.Select(m => m.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value)).ToList(),
            reason = result.Found
                ? $"Found {result.MatchCount} induced subgraph match(es). Edges match exactly (no extra edges)."
                : "No induced subgraph match found."
        });
    }
}

/// <summary>
/// Tree decomposition and tree-width analysis.
/// </summary>
[McpServerToolType]
public class TreeWidthTools
{
    /// <summary>
    /// Lookup source for the tree-width actions; graphs are only read.
    /// </summary>
    private readonly GraphStore _graphStore;
    private readonly GraphAnalyzer _graphAnalyzer;

    /// <summary>
    /// Services are supplied when the tool type is instantiated; only the store is used below.
    /// </summary>
    public TreeWidthTools(GraphStore graphStore, GraphAnalyzer graphAnalyzer)
    {
        _graphStore = graphStore;
        _graphAnalyzer = graphAnalyzer;
    }

    /// <summary>
    /// Always parses paramsJson and creates one TreeDecompositionService per call; is_tree routes
    /// to CheckIsTreeDecomp, which asks that service, not GraphAnalyzer.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_treewidth")]
    [Description(@"Tools for tree decomposition and tree-width analysis.

ACTIONS:
- tree_width: Compute tree-width using heuristics (graphId: int)
- tree_width_bounds: Get bounds from multiple heuristics (graphId: int)
- has_tree_width_at_most: Check if tw(G) ≤ k (graphId: int, k: int)
- is_tree: Check if graph is a tree (tw = 1) (graphId: int)
- is_series_parallel: Check if tw ≤ 2 (graphId: int)
- path_width: Compute path-width approximation (graphId: int)

SIGNIFICANCE:
- tw(G) = 1 ⟹ G is a tree
- tw(G) ≤ 2 ⟹ G is series-parallel
- Many NP-hard problems are FPT parameterized by tree-width

Example: action='tree_width', paramsJson='{""graphId"":1}'
Example: action='has_tree_width_at_most', paramsJson='{""graphId"":1,""k"":3}'")]
    public string TreeWidth(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson
    )
    {
        try
        {
            using var paramsDoc = JsonDocument.Parse(paramsJson);
            var root = paramsDoc.RootElement;
            var service = new TreeDecompositionService();

            return action.ToLower() switch
            {
                "tree_width" => ComputeTreeWidth(root, service),
                "tree_width_bounds" => ComputeTreeWidthBounds(root, service),
                "has_tree_width_at_most" => HasTreeWidthAtMost(root, service),
                "is_tree" => CheckIsTreeDecomp(root, service),
                "is_series_parallel" => CheckIsSeriesParallel(root, service),
                "path_width" => ComputePathWidth(root, service),
                _ => JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Unknown action: {action}. Valid actions: tree_width, tree_width_bounds, has_tree_width_at_most, is_tree, is_series_parallel, path_width",
                }),
            };
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Invalid JSON: {ex.Message}",
            });
        }
    }

    /// <summary>
    /// clique is treeWidth + 1, the bag size a decomposition of that width has at most: width 3
    /// gives 4. largestBag lists the first 20 bags in the order the service returned them, each
    /// tagged with its position, while numBags counts all of them. A width of 0 or above 2 gets the
    /// complexity sentence; width 3 gives "O(n·2^3)".
    /// </summary>
    private string ComputeTreeWidth(JsonElement p, TreeDecompositionService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var (treeWidth, bags) = service.ComputeTreeWidth(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            treeWidth,
            numBags = bags.Count,
            clique = treeWidth + 1,
            largestBag = bags.Take(20).Select((b, i) => new { bag = i, vertices = b.ToList() }).ToList(),
            vertices = graph.VertexCount,
            reason = $"Tree-width = {treeWidth} (heuristic). " +
                (treeWidth == 1 ? "Graph is a tree." :
                 treeWidth == 2 ? "Graph is series-parallel." :
                 $"Many NP-hard problems solvable in O(n·2^{treeWidth}) time.")
        });
    }

    /// <summary>
    /// Passes the service's bounds and per-heuristic widths through. The reason shows a single
    /// value when IsExact is set and the closed interval [lower, upper] otherwise.
    /// </summary>
    private string ComputeTreeWidthBounds(JsonElement p, TreeDecompositionService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var bounds = service.GetTreeWidthBounds(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            lowerBound = bounds.LowerBound,
            upperBound = bounds.UpperBound,
            minDegreeWidth = bounds.MinDegreeWidth,
            minFillWidth = bounds.MinFillWidth,
            isExact = bounds.IsExact,
            exactValue = bounds.ExactValue,
            reason = bounds.IsExact
                ? $"Exact tree-width = {bounds.ExactValue}"
                : $"Tree-width ∈ [{bounds.LowerBound}, {bounds.UpperBound}]"
        });
    }

    /// <summary>
    /// k is required. Only a flag saying whether the service returned a decomposition is sent, not
    /// the decomposition itself. A false result is worded as coming from a heuristic, so it is not
    /// reported as a proof that the width exceeds k.
    /// </summary>
    private string HasTreeWidthAtMost(JsonElement p, TreeDecompositionService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var k = p.GetProperty("k").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var (result, decomposition) = service.HasTreeWidthAtMost(graph, k);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            treeWidthK = k,
            exists = result,
            hasDecomposition = decomposition != null,
            reason = result
                ? $"tw(G) ≤ {k} (confirmed by heuristic decomposition)."
                : $"Heuristic gives tw(G) > {k}. True tree-width may be lower."
        });
    }

    /// <summary>
    /// treewidth is set to 1 for a tree and null otherwise; it is not computed by any width
    /// routine.
    /// </summary>
    private string CheckIsTreeDecomp(JsonElement p, TreeDecompositionService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var (isTree, reason) = service.IsTree(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            isTree,
            treewidth = isTree ? 1 : (int?)null,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount,
            reason
        });
    }

    /// <summary>
    /// seriesParallelTreewidthBound is the constant 2 in every response, whatever the service
    /// decides.
    /// </summary>
    private string CheckIsSeriesParallel(JsonElement p, TreeDecompositionService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var (isSP, reason) = service.IsSeriesParallel(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            isSeriesParallel = isSP,
            seriesParallelTreewidthBound = 2,
            reason
        });
    }

    /// <summary>
    /// Reports the service's path-width value with fixed explanatory text; nothing is computed
    /// here.
    /// </summary>
    private string ComputePathWidth(JsonElement p, TreeDecompositionService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var pathWidth = service.PathWidth(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            pathWidth,
            reason = $"Path-width ≈ {pathWidth}. Path-width ≥ tree-width always. " +
                "Path decomposition is a special tree decomposition (linear structure)."
        });
    }
}

/// <summary>
/// Maximum matching in general graphs using CP-SAT.
/// </summary>
[McpServerToolType]
public class GeneralMatchingTools
{
    /// <summary>
    /// Lookup source for the matching actions; graphs are only read.
    /// </summary>
    private readonly GraphStore _graphStore;
    private readonly GraphAnalyzer _graphAnalyzer;

    /// <summary>
    /// Services are supplied when the tool type is instantiated; only the store is used below.
    /// </summary>
    public GeneralMatchingTools(GraphStore graphStore, GraphAnalyzer graphAnalyzer)
    {
        _graphStore = graphStore;
        _graphAnalyzer = graphAnalyzer;
    }

    /// <summary>
    /// Always parses paramsJson and creates one GeneralMatchingService per call for the selected
    /// handler.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_general_matching")]
    [Description(@"Tools for maximum matching in general (non-bipartite) graphs using CP-SAT.

ACTIONS:
- maximum_matching: Find maximum cardinality matching (graphId: int)
- maximum_weighted_matching: Find maximum weighted matching (graphId: int)
- has_perfect_matching: Check if perfect matching exists (graphId: int)
- matching_number: Compute ν(G) = |maximum matching| (graphId: int)

THEORY:
- Extends bipartite matching to general graphs
- Uses CP-SAT (equivalent to Edmonds' blossom algorithm for optimal)
- Perfect matching: covers all vertices

Example: action='maximum_matching', paramsJson='{""graphId"":1}'
Example: action='has_perfect_matching', paramsJson='{""graphId"":1}'")]
    public string GeneralMatching(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson
    )
    {
        try
        {
            using var paramsDoc = JsonDocument.Parse(paramsJson);
            var root = paramsDoc.RootElement;
            var service = new GeneralMatchingService();

            return action.ToLower() switch
            {
                "maximum_matching" => FindMaximumMatching(root, service),
                "maximum_weighted_matching" => FindMaximumWeightedMatching(root, service),
                "has_perfect_matching" => HasPerfectMatching(root, service),
                "matching_number" => ComputeMatchingNumber(root, service),
                _ => JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Unknown action: {action}. Valid actions: maximum_matching, maximum_weighted_matching, has_perfect_matching, matching_number",
                }),
            };
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Invalid JSON: {ex.Message}",
            });
        }
    }

    /// <summary>
    /// Each matched edge is a three-part tuple sent as from, to and edgeId. isPerfect compares
    /// twice the matching size with the vertex count: 6 vertices and 3 edges give true, and an odd
    /// vertex count can never match.
    /// </summary>
    private string FindMaximumMatching(JsonElement p, GeneralMatchingService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var result = service.MaximumMatching(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            matchingSize = result.Size,
            matching = result.Edges.Select(e => new { from = e.Item1, to = e.Item2, edgeId = e.Item3 }).ToList(),
            vertices = graph.VertexCount,
            isPerfect = result.Size * 2 == graph.VertexCount,
            isOptimal = result.IsOptimal,
            method = result.Method,
            reason = $"Maximum matching has {result.Size} edges, covering {result.Size * 2} of {graph.VertexCount} vertices."
        });
    }

    /// <summary>
    /// Weighted edges carry a fourth element, sent as weight. The reason rounds TotalWeight to four
    /// decimals with F4, but totalWeight in the response keeps full precision.
    /// </summary>
    private string FindMaximumWeightedMatching(JsonElement p, GeneralMatchingService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var result = service.MaximumWeightedMatching(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            matchingSize = result.Size,
            totalWeight = result.TotalWeight,
            isOptimal = result.IsOptimal,
            matching = result.Edges.Select(e => new { from = e.Item1, to = e.Item2, idx = e.Item3, weight = e.Item4 }).ToList(),
            reason = $"Maximum weighted matching has {result.Size} edges with total weight {result.TotalWeight:F4}."
        });
    }

    /// <summary>
    /// note checks parity first: an odd vertex count always yields the impossibility text, whatever
    /// the service returned. Otherwise it repeats the service's reason or confirms coverage.
    /// matching is null when the service returns no matching, because of the ?. chain.
    /// </summary>
    private string HasPerfectMatching(JsonElement p, GeneralMatchingService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var result = service.HasPerfectMatching(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            hasPerfectMatching = result.HasPerfect,
            vertices = graph.VertexCount,
            evenVertexCount = graph.VertexCount % 2 == 0,
            deficiency = result.Deficiency,
            reason = result.Reason,
            isolatedVertices = result.IsolatedVertices,
            matching = result.Matching?.Edges.Select(e => new { from = e.Item1, to = e.Item2, edgeId = e.Item3 }).ToList(),
            note = graph.VertexCount % 2 != 0 ? "Odd number of vertices - perfect matching impossible." :
                   (result.HasPerfect ? $"Perfect matching found covering all {graph.VertexCount} vertices." : result.Reason)
        });
    }

    /// <summary>
    /// uncoveredVertices is |V| - 2ν: 7 vertices with ν = 3 leave 1 vertex unmatched.
    /// </summary>
    private string ComputeMatchingNumber(JsonElement p, GeneralMatchingService service)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var nu = service.MatchingNumber(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            matchingNumber = nu,
            uncoveredVertices = graph.VertexCount - 2 * nu,
            reason = $"ν(G) = {nu}. The matching number is the size of the maximum matching."
        });
    }
}
