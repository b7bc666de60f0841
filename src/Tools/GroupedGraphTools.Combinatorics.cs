/*
 * Handles the combinatorics requests of a graph tool server, plus a filtered traversal. A single
 * entry point parses a JSON parameter string and picks a handler by action name. Each handler
 * reads its own fields, looks the graph up in _graphStore and returns a serialized JSON object
 * carrying a success flag. After the graph lookup, an adjacency set from GetAdjacencySet drives
 * the work: triangles are found by scanning neighbours with larger ids, and the clique and
 * independent-set searches here test each fixed-size vertex combination in turn.
 */
using System.ComponentModel;
using System.Text.Json;
using IgraphMcp.Models;
using IgraphMcp.Services;
using ModelContextProtocol.Server;

namespace IgraphMcp.Tools;

public partial class GroupedGraphTools
{
    /// <summary>
    /// Validates the request before delegating the traversal to _analyzer, so the analyzer only
    /// runs on a graph that exists and from a source id present in graph.Vertices. It copies the
    /// analyzer's result fields into the reply unchanged.
    /// </summary>
    private string TraverseFiltered(JsonElement p)
    {
        var gid = p.GetProperty("graphId").GetInt32();
        var sourceVertex = p.GetProperty("sourceVertex").GetInt32();
        // A missing key or a JSON null both fall back to the defaults: "out" for direction and an
        // empty string for edgeFilter.
        var direction = p.TryGetProperty("direction", out var d) ? d.GetString() ?? "out" : "out";
        var edgeFilter = p.TryGetProperty("edgeFilter", out var ef) ? ef.GetString() ?? "" : "";
        // maxDepth reaches the analyzer as null both when the key is absent and when it is sent as
        // JSON null. Any other value must be a JSON number, or GetInt32 throws.
        int? maxDepth = p.TryGetProperty("maxDepth", out var md) && md.ValueKind != JsonValueKind.Null ? md.GetInt32() : null;

        var graph = _graphStore.GetGraph(gid);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {gid} not found" });

        // This is a linear scan over the vertex list, checked before the analyzer call so that an
        // unknown source becomes a success=false reply instead of reaching the traversal.
        if (!graph.Vertices.Any(v => v.Id == sourceVertex))
            return JsonSerializer.Serialize(new { success = false, error = $"Source vertex {sourceVertex} not found in graph" });

        var result = _analyzer.TraverseFiltered(graph, sourceVertex, direction, edgeFilter, maxDepth);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = gid,
            sourceVertex = result.SourceVertex,
            direction = result.Direction,
            edgeFilter = result.EdgeFilter,
            maxDepth = result.MaxDepth,
            reachableCount = result.ReachableCount,
            vertices = result.Vertices,
            edgesTraversed = result.EdgesTraversed
        });
    }

    #region Combinatorics Tools

    /// <summary>
    /// This is the single tool entry point. It parses paramsJson once and hands the root element to
    /// the handler chosen by action. Every handler returns an already serialized JSON string, so
    /// this method passes it through untouched.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_combinatorics")]
    [Description("""
        Tools for combinatorial graph analysis: cliques, independent sets, triangles, and Ramsey theory.
        NOW POWERED BY OR-TOOLS CP-SAT for NP-hard problems! Dense graphs that previously timed out now solve in milliseconds.

        ACTIONS:
        - count_triangles: Count total triangles in graph (graphId: int)
        - list_triangles: List all triangles with optional edge IDs (graphId: int, limit?: int, includeEdges?: bool)
        - count_cliques: Count cliques of specified size (graphId: int, size: int) 🚀 CP-SAT
        - list_cliques: Enumerate cliques with optional edge IDs (graphId: int, size: int, limit?: int, includeEdges?: bool) 🚀 CP-SAT
        - clique_number: Find ω(G) - size of largest clique (graphId: int, timeoutSeconds?: int) 🚀 CP-SAT
        - is_clique: Check if vertex set forms a clique (graphId: int, vertices: int[])
        - count_independent_sets: Count independent sets of specified size (graphId: int, size: int) 🚀 CP-SAT
        - list_independent_sets: Enumerate independent sets of given size (graphId: int, size: int, limit?: int) 🚀 CP-SAT
        - independence_number: Find α(G) - largest independent set (graphId: int, timeoutSeconds?: int) 🚀 CP-SAT
        - is_independent_set: Check if vertex set is independent (graphId: int, vertices: int[])
        - ramsey_count: Count monochromatic triangles (triangles + anti-triangles) for Ramsey theory (graphId: int)
        - chromatic_number: Find χ(G) - minimum colors to color graph (graphId: int, timeoutSeconds?: int) 🆕 CP-SAT
        - vertex_cover_number: Find τ(G) - minimum vertex cover (graphId: int, timeoutSeconds?: int) 🆕 CP-SAT
        - chromatic_bounds: Get lower/upper bounds on χ(G) using ω(G) and Δ(G)+1 (graphId: int)
        - check_rainbow_triangles: Check if all triangles use all k edge colors (graphId: int, colorAttribute: string) 🆕 RAMSEY
        - find_monochromatic_clique: Find a k-clique where all edges have same color (graphId: int, size: int, colorAttribute: string) 🆕 RAMSEY
        - check_edge_coloring_property: Check edge coloring property on subgraphs (graphId: int, subgraphType: string, colorAttribute: string, mode: string) 🆕 RAMSEY
        - count_edge_colors_in_triangles: Count color distribution across all triangles (graphId: int, colorAttribute: string) 🆕 RAMSEY

        Example: action='count_triangles', paramsJson='{"graphId":1}'
        Example: action='list_triangles', paramsJson='{"graphId":1,"includeEdges":true}'
        Example: action='clique_number', paramsJson='{"graphId":1,"timeoutSeconds":30}'
        Example: action='check_rainbow_triangles', paramsJson='{"graphId":1,"colorAttribute":"color"}'
        Example: action='find_monochromatic_clique', paramsJson='{"graphId":1,"size":3,"colorAttribute":"color"}'
        """)]
    public string Combinatorics(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson)
    {
        try
        {
            // Malformed JSON text throws a JsonException here, which the catch below turns into an
            // error reply. A missing required key throws KeyNotFoundException from GetProperty,
            // and a wrongly typed value throws InvalidOperationException. Neither is a
            // JsonException, so both leave this method.
            var p = JsonDocument.Parse(paramsJson).RootElement;

            // Lowercasing makes action names case-insensitive, so "Count_Triangles" reaches
            // CountTriangles. Any name not listed gets success=false with the full list of valid
            // actions.
            return action.ToLower() switch
            {
                "count_triangles" => CountTriangles(p),
                "list_triangles" => ListTriangles(p),
                "count_cliques" => CountCliquesCpSat(p),
                "list_cliques" => ListCliquesCpSat(p),
                "clique_number" => FindCliqueNumberCpSat(p),
                "is_clique" => CheckIsClique(p),
                "count_independent_sets" => CountIndependentSetsCpSat(p),
                "list_independent_sets" => ListIndependentSetsCpSat(p),
                "independence_number" => FindIndependenceNumberCpSat(p),
                "is_independent_set" => CheckIsIndependentSet(p),
                "ramsey_count" => RamseyCount(p),
                "chromatic_number" => FindChromaticNumber(p),        // CP-SAT
                "vertex_cover_number" => FindVertexCoverNumber(p),    // CP-SAT
                "chromatic_bounds" => GetChromaticBounds(p),
                "check_rainbow_triangles" => CheckRainbowTriangles(p),
                "find_monochromatic_clique" => FindMonochromaticClique(p),
                "check_edge_coloring_property" => CheckEdgeColoringProperty(p),
                "count_edge_colors_in_triangles" => CountEdgeColorsInTriangles(p),
                _ => JsonSerializer.Serialize(new { success = false, error = "Unknown action: " + action + ". Valid actions: count_triangles, list_triangles, count_cliques, list_cliques, clique_number, is_clique, count_independent_sets, list_independent_sets, independence_number, is_independent_set, ramsey_count, chromatic_number, vertex_cover_number, chromatic_bounds, check_rainbow_triangles, find_monochromatic_clique, check_edge_coloring_property, count_edge_colors_in_triangles" })
            };
        }
        catch (JsonException ex)
        {
            // Only parse errors are reported this way. The message text from the JSON reader is
            // appended as is.
            return JsonSerializer.Serialize(new { success = false, error = "Invalid JSON: " + ex.Message });
        }
    }

    /// <summary>
    /// Counts each triangle exactly once by charging it to its smallest vertex. For each vertex v,
    /// only neighbours with larger ids are paired, and a pair counts when its two members are
    /// adjacent to each other.
    /// </summary>
    private string CountTriangles(JsonElement p)
    {
        var gid = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(gid);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {gid} not found" });

        var adj = GetAdjacencySet(graph);
        var vertices = graph.Vertices.Select(v => v.Id).OrderBy(x => x).ToList();
        int count = 0;

        foreach (var v in vertices)
        {
            // Worked example: with edges 1-2, 2-3, 1-3 and 3-4, vertex 1 keeps {2,3}, and 2-3 is
            // an edge, so the count becomes 1. Vertex 2 keeps only {3} and vertex 3 keeps only
            // {4}, so neither forms a pair, and the total stays 1.
            var neighbors = adj[v].Where(n => n > v).ToList();
            for (int i = 0; i < neighbors.Count; i++)
            {
                for (int j = i + 1; j < neighbors.Count; j++)
                {
                    // The i<j loop visits each unordered neighbour pair once. Together with the
                    // n>v filter, this rules out counting a triangle three or six times.
                    if (adj[neighbors[i]].Contains(neighbors[j]))
                        count++;
                }
            }
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = gid,
            triangleCount = count,
            vertexCount = graph.VertexCount,
            edgeCount = graph.EdgeCount
        });
    }

    /// <summary>
    /// Uses the same smallest-vertex scan as CountTriangles, but collects the triangles instead of
    /// counting them and stops once limit of them are gathered. With includeEdges, each entry
    /// becomes an object holding vertices and edges. Otherwise it is a bare three-element id array.
    /// </summary>
    private string ListTriangles(JsonElement p)
    {
        var gid = p.GetProperty("graphId").GetInt32();
        // limit defaults to 1000 and includeEdges to false when the key is absent. The edge lookup
        // below is built in either case.
        var limit = p.TryGetProperty("limit", out var l) ? l.GetInt32() : 1000;
        var includeEdges = p.TryGetProperty("includeEdges", out var ie) && ie.GetBoolean();

        var graph = _graphStore.GetGraph(gid);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {gid} not found" });

        var adj = GetAdjacencySet(graph);
        var triangles = new List<object>();
        var vertices = graph.Vertices.Select(v => v.Id).OrderBy(x => x).ToList();
        var edgeLookup = BuildEdgeLookup(graph);

        foreach (var v in vertices)
        {
            // The limit is tested at all three loop levels, so the scan stops as soon as limit
            // triangles are held and never adds one beyond it.
            if (triangles.Count >= limit) break;
            
            var neighbors = adj[v].Where(n => n > v).ToList();
            for (int i = 0; i < neighbors.Count && triangles.Count < limit; i++)
            {
                for (int j = i + 1; j < neighbors.Count && triangles.Count < limit; j++)
                {
                    if (adj[neighbors[i]].Contains(neighbors[j]))
                    {
                        // v is always the smallest id of the three. The other two appear in the
                        // order adj[v] yields them, which is not necessarily ascending.
                        var triangle = new[] { v, neighbors[i], neighbors[j] };
                        if (includeEdges)
                        {
                            // The three edge ids follow the order v–first neighbour, first–second
                            // neighbour, then v–second neighbour. They come from GetEdgeId over
                            // the lookup built once above.
                            var edge1 = GetEdgeId(edgeLookup, v, neighbors[i]);
                            var edge2 = GetEdgeId(edgeLookup, neighbors[i], neighbors[j]);
                            var edge3 = GetEdgeId(edgeLookup, v, neighbors[j]);
                            triangles.Add(new { vertices = triangle, edges = new[] { edge1, edge2, edge3 } });
                        }
                        else
                        {
                            triangles.Add(triangle);
                        }
                    }
                }
            }
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = gid,
            count = triangles.Count,
            triangles = triangles,
            truncated = triangles.Count >= limit,
            includesEdges = includeEdges
        });
    }

    /// <summary>
    /// Counts cliques of exactly size vertices by testing every size-vertex combination of the
    /// sorted ids with IsClique. The work grows with the number of combinations, not with the
    /// number of cliques. totalPossible is reported next to count.
    /// </summary>
    private string CountCliques(JsonElement p)
    {
        var gid = p.GetProperty("graphId").GetInt32();
        var size = p.GetProperty("size").GetInt32();
        var graph = _graphStore.GetGraph(gid);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {gid} not found" });
        // A size below 1 or above the vertex count is refused before any enumeration. On a
        // 6-vertex graph, size 7 gets this error.
        if (size < 1 || size > graph.VertexCount)
            return JsonSerializer.Serialize(new { success = false, error = $"Size must be between 1 and {graph.VertexCount}" });

        var adj = GetAdjacencySet(graph);
        var vertices = graph.Vertices.Select(v => v.Id).OrderBy(x => x).ToList();
        int count = 0;

        // Combinations receives the ids sorted ascending, and each combination it yields is tested
        // on its own.
        var combos = Combinations(vertices, size);
        foreach (var combo in combos)
        {
            if (IsClique(combo, adj))
                count++;
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = gid,
            size = size,
            count = count,
            totalPossible = BinomialCoefficient(graph.VertexCount, size)
        });
    }

    /// <summary>
    /// Enumerates size-vertex combinations in the order Combinations yields them and keeps those
    /// that IsClique accepts, stopping once limit cliques are held. The size bounds and the default
    /// limit of 1000 match the counting handler.
    /// </summary>
    private string ListCliques(JsonElement p)
    {
        var gid = p.GetProperty("graphId").GetInt32();
        var size = p.GetProperty("size").GetInt32();
        var limit = p.TryGetProperty("limit", out var l) ? l.GetInt32() : 1000;
        var includeEdges = p.TryGetProperty("includeEdges", out var ie) && ie.GetBoolean();

        var graph = _graphStore.GetGraph(gid);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {gid} not found" });
        if (size < 1 || size > graph.VertexCount)
            return JsonSerializer.Serialize(new { success = false, error = $"Size must be between 1 and {graph.VertexCount}" });

        var adj = GetAdjacencySet(graph);
        var vertices = graph.Vertices.Select(v => v.Id).OrderBy(x => x).ToList();
        var cliques = new List<object>();
        // Unlike ListTriangles, the edge lookup is built only when edge ids were asked for, and it
        // stays null otherwise.
        var edgeLookup = includeEdges ? BuildEdgeLookup(graph) : null;

        var combos = Combinations(vertices, size);
        foreach (var combo in combos)
        {
            if (cliques.Count >= limit) break;
            if (IsClique(combo, adj))
            {
                var vertexArray = combo.ToArray();
                if (includeEdges && edgeLookup != null)
                {
                    // Edge ids are listed for every pair i<j of the clique's vertices, so a
                    // 4-clique gives 6 ids in the order 0-1, 0-2, 0-3, 1-2, 1-3, 2-3 of its vertex
                    // array.
                    var edges = new List<int>();
                    for (int i = 0; i < vertexArray.Length; i++)
                        for (int j = i + 1; j < vertexArray.Length; j++)
                            edges.Add(GetEdgeId(edgeLookup, vertexArray[i], vertexArray[j]));
                    cliques.Add(new { vertices = vertexArray, edges = edges.ToArray() });
                }
                else
                {
                    cliques.Add(vertexArray);
                }
            }
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = gid,
            size = size,
            count = cliques.Count,
            cliques = cliques,
            truncated = cliques.Count >= limit,
            includesEdges = includeEdges
        });
    }

    /// <summary>
    /// Searches sizes from the top down and stops at the first size that has any clique, so the
    /// first hit found is reported as the largest. Sizes above 20 are never tried, whatever the
    /// vertex count.
    /// </summary>
    private string FindCliqueNumber(JsonElement p)
    {
        var gid = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(gid);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {gid} not found" });

        var adj = GetAdjacencySet(graph);
        var vertices = graph.Vertices.Select(v => v.Id).OrderBy(x => x).ToList();
        // If no larger clique is found, the reply reports 1 with the smallest vertex id, or with
        // the default int value when the graph has no vertices.
        int maxClique = 1;
        var maxCliqueVertices = new List<int> { vertices.FirstOrDefault() };

        // Worked example: on 5 vertices, sizes 5, 4, 3 and 2 are tried in that order. The loop
        // ends before size 1 because the condition size > maxClique fails. If a triangle exists
        // but no 4-clique does, the result is 3.
        for (int size = Math.Min(graph.VertexCount, 20); size > maxClique; size--)
        {
            var found = false;
            foreach (var combo in Combinations(vertices, size))
            {
                if (IsClique(combo, adj))
                {
                    maxClique = size;
                    maxCliqueVertices = combo;
                    found = true;
                    break;
                }
            }
            if (found) break;
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = gid,
            cliqueNumber = maxClique,
            cliqueVertices = maxCliqueVertices,
            totalVertices = graph.VertexCount
        });
    }

    /// <summary>
    /// Checks a caller-supplied vertex list against the graph. When the list is not a clique, it
    /// also reports every pair that lacks an edge. The ids are read before the graph lookup, so a
    /// malformed vertices array throws before a missing graph is reported.
    /// </summary>
    private string CheckIsClique(JsonElement p)
    {
        var gid = p.GetProperty("graphId").GetInt32();
        var vertices = p.GetProperty("vertices");
        var vertexList = new List<int>();
        foreach (var v in vertices.EnumerateArray())
        {
            vertexList.Add(v.GetInt32());
        }

        var graph = _graphStore.GetGraph(gid);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {gid} not found" });

        var adj = GetAdjacencySet(graph);
        // The vertices come from the caller as given, with no check that they are distinct; a
        // vertex missing from the graph is refused, as adj is indexed by every id below.
        if (vertexList.Any(v => !adj.ContainsKey(v)))
            return JsonSerializer.Serialize(new { success = false, error = $"Vertex {vertexList.First(v => !adj.ContainsKey(v))} not found in graph {gid}" });
        var isClique = IsClique(vertexList, adj);
        var missingEdges = new List<int[]>();

        // Pairs are taken in the caller's order with i<j. For [1,2,3] with edges 1-2 and 2-3, the
        // result is [[1,3]].
        if (!isClique)
        {
            for (int i = 0; i < vertexList.Count; i++)
            {
                for (int j = i + 1; j < vertexList.Count; j++)
                {
                    if (!adj[vertexList[i]].Contains(vertexList[j]))
                        missingEdges.Add(new[] { vertexList[i], vertexList[j] });
                }
            }
        }

        // missingEdges is serialized as null, not as an empty list, when the set is a clique. size
        // is the length of the list as supplied.
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = gid,
            vertices = vertexList,
            isClique = isClique,
            size = vertexList.Count,
            missingEdges = isClique ? null : missingEdges
        });
    }

    /// <summary>
    /// The complement of CountCliques: it counts size-vertex combinations that IsIndependentSet
    /// accepts, with the same size bounds and the same exhaustive enumeration over sorted ids.
    /// </summary>
    private string CountIndependentSets(JsonElement p)
    {
        var gid = p.GetProperty("graphId").GetInt32();
        var size = p.GetProperty("size").GetInt32();
        var graph = _graphStore.GetGraph(gid);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {gid} not found" });
        if (size < 1 || size > graph.VertexCount)
            return JsonSerializer.Serialize(new { success = false, error = $"Size must be between 1 and {graph.VertexCount}" });

        var adj = GetAdjacencySet(graph);
        var vertices = graph.Vertices.Select(v => v.Id).OrderBy(x => x).ToList();
        int count = 0;

        foreach (var combo in Combinations(vertices, size))
        {
            if (IsIndependentSet(combo, adj))
                count++;
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = gid,
            size = size,
            count = count,
            totalPossible = BinomialCoefficient(graph.VertexCount, size)
        });
    }

    /// <summary>
    /// Lists independent sets of one size, up to limit (default 1000), in the order Combinations
    /// yields them. It has no includeEdges option, because an independent set has no internal edges
    /// to report.
    /// </summary>
    private string ListIndependentSets(JsonElement p)
    {
        var gid = p.GetProperty("graphId").GetInt32();
        var size = p.GetProperty("size").GetInt32();
        var limit = p.TryGetProperty("limit", out var l) ? l.GetInt32() : 1000;

        var graph = _graphStore.GetGraph(gid);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {gid} not found" });
        if (size < 1 || size > graph.VertexCount)
            return JsonSerializer.Serialize(new { success = false, error = $"Size must be between 1 and {graph.VertexCount}" });

        var adj = GetAdjacencySet(graph);
        var vertices = graph.Vertices.Select(v => v.Id).OrderBy(x => x).ToList();
        var sets = new List<int[]>();

        foreach (var combo in Combinations(vertices, size))
        {
            if (sets.Count >= limit) break;
            if (IsIndependentSet(combo, adj))
                sets.Add(combo.ToArray());
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = gid,
            size = size,
            count = sets.Count,
            independentSets = sets,
            truncated = sets.Count >= limit
        });
    }

    /// <summary>
    /// Uses the same top-down search as FindCliqueNumber with IsIndependentSet as the test. It is
    /// also capped at size 20 and falls back to 1 and the smallest vertex id.
    /// </summary>
    private string FindIndependenceNumber(JsonElement p)
    {
        var gid = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(gid);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {gid} not found" });

        var adj = GetAdjacencySet(graph);
        var vertices = graph.Vertices.Select(v => v.Id).OrderBy(x => x).ToList();
        int maxIndependent = 1;
        var maxIndependentVertices = new List<int> { vertices.FirstOrDefault() };

        // The first size with any independent set wins, and the loop then breaks. No smaller sizes
        // are examined after a hit.
        for (int size = Math.Min(graph.VertexCount, 20); size > maxIndependent; size--)
        {
            var found = false;
            foreach (var combo in Combinations(vertices, size))
            {
                if (IsIndependentSet(combo, adj))
                {
                    maxIndependent = size;
                    maxIndependentVertices = combo;
                    found = true;
                    break;
                }
            }
            if (found) break;
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = gid,
            independenceNumber = maxIndependent,
            independentVertices = maxIndependentVertices,
            totalVertices = graph.VertexCount
        });
    }

    /// <summary>
    /// Mirrors CheckIsClique, but reports the edges that do exist among the given vertices, since
    /// any such edge stops the set from being independent.
    /// </summary>
    private string CheckIsIndependentSet(JsonElement p)
    {
        var gid = p.GetProperty("graphId").GetInt32();
        var vertices = p.GetProperty("vertices");
        var vertexList = new List<int>();
        foreach (var v in vertices.EnumerateArray())
        {
            vertexList.Add(v.GetInt32());
        }

        var graph = _graphStore.GetGraph(gid);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {gid} not found" });

        var adj = GetAdjacencySet(graph);
        // Every id is checked against adj before any lookup, because the pair loop below indexes
        // adj[vertexList[i]] directly.
        if (vertexList.Any(v => !adj.ContainsKey(v)))
            return JsonSerializer.Serialize(new { success = false, error = $"Vertex {vertexList.First(v => !adj.ContainsKey(v))} not found in graph {gid}" });
        var isIndependent = IsIndependentSet(vertexList, adj);
        var presentEdges = new List<int[]>();

        // Each unordered pair is tested once in the caller's order. For [1,2,3] with edge 2-3
        // only, edgesFound is [[2,3]], and it is null when the set is independent.
        if (!isIndependent)
        {
            for (int i = 0; i < vertexList.Count; i++)
            {
                for (int j = i + 1; j < vertexList.Count; j++)
                {
                    if (adj[vertexList[i]].Contains(vertexList[j]))
                        presentEdges.Add(new[] { vertexList[i], vertexList[j] });
                }
            }
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = gid,
            vertices = vertexList,
            isIndependentSet = isIndependent,
            size = vertexList.Count,
            edgesFound = isIndependent ? null : presentEdges
        });
    }
    #endregion
}
