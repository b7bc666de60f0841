/*
 * Answers graph-tool requests, each of which reads parameters from a JsonElement, fetches a graph
 * from _graphStore by id and returns a JSON string. An unknown id gives a reply with success false
 * and an error message. The coloring analyses first build a map from each edge's vertex pair,
 * stored smallest id first so edge direction does not matter, to the string form of a chosen edge
 * attribute. They then walk vertex triples, triangles or candidate cliques (from Combinations,
 * filtered by IsClique) using the neighbour sets from GetAdjacencySet. The exact-number tools pass
 * the graph and a timeout to _cpSatSolver and reshape its result into the reply. Each method
 * builds its color map and adjacency afresh on every call.
 */
using System.Text.Json;
using IgraphMcp.Services;
using IgraphMcp.Models;

namespace IgraphMcp.Tools;

public partial class GroupedGraphTools
{
    /// <summary>
    /// Tool: ramsey_count - R(3,3) Ramsey number analysis
    /// </summary>
    private string RamseyCount(JsonElement p)
    {
        // GetProperty throws KeyNotFoundException when graphId is absent, and GetInt32 throws when
        // the value is not an integer, so malformed input surfaces as an exception rather than as
        // a success=false reply.
        int graphId = p.GetProperty("graphId").GetInt32();

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // For each pair in a triple, only the set of the lower-id vertex is queried, because v1 <
        // v2 < v3 once the list is sorted. The result therefore relies on adj[v] holding every
        // neighbour of v, whatever the edge direction.
        var adj = GetAdjacencySet(graph);
        // Sorting ascending and looping with i < j < k visits each unordered triple exactly once,
        // so totalTriples ends at C(n,3). For n = 6 that is 20 triples, and this cubic loop grows
        // quickly with n.
        var vertices = graph.Vertices.Select(v => v.Id).OrderBy(x => x).ToList();
        var presentTriples = new List<int[]>();
        var absentTriples = new List<int[]>();
        int totalTriples = 0;

        // Check every vertex triple for three present or three absent edges
        for (int i = 0; i < vertices.Count; i++)
        {
            for (int j = i + 1; j < vertices.Count; j++)
            {
                for (int k = j + 1; k < vertices.Count; k++)
                {
                    totalTriples++;

                    int v1 = vertices[i];
                    int v2 = vertices[j];
                    int v3 = vertices[k];

                    bool e12 = adj[v1].Contains(v2);
                    bool e23 = adj[v2].Contains(v3);
                    bool e13 = adj[v1].Contains(v3);

                    // A triple goes into presentTriples when all three pairs are edges (a
                    // triangle) and into absentTriples when none are (an independent triple).
                    // Mixed triples go into neither list but still count in totalTriples.
                    bool allPresent = e12 && e23 && e13;
                    bool allAbsent = !e12 && !e23 && !e13;

                    if (allPresent)
                        presentTriples.Add(new[] { v1, v2, v3 });
                    if (allAbsent)
                        absentTriples.Add(new[] { v1, v2, v3 });
                }
            }
        }

        // In the reply, monochromaticCount holds the triangle count and rainbowCount holds the
        // independent-triple count; their sum is zero only if the graph has neither. For example,
        // K6 has 20 triangles and 0 independent triples.
        int totalMonochromatic = presentTriples.Count + absentTriples.Count;

        // The samples are the first 10 triples of each kind in lexicographic vertex order, while
        // the counts cover all triples. The interpretation text depends only on VertexCount
        // reaching 6, because R(3,3) = 6 means every graph on six or more vertices has a triangle
        // or an independent triple.
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            vertices = graph.VertexCount,
            edges = graph.EdgeCount,
            totalTriangles = totalTriples,
            monochromaticCount = presentTriples.Count,
            rainbowCount = absentTriples.Count,
            totalTriangleWithMonoOrPoly = totalMonochromatic,
            hasMonochromatic = totalMonochromatic > 0,
            interpretation = graph.VertexCount >= 6
                ? $"R(3,3)=6 implies ≥1 monochromatic triangle"
                : "n<6: may have 0",
            monochromaticSamples = presentTriples.Take(10).ToList(),
            rainbowSamples = absentTriples.Take(10).ToList()
        });
    }

    /// <summary>
    /// Tool: check_rainbow_triangles - Check if triangles have all 3 distinct colors
    /// </summary>
    private string CheckRainbowTriangles(JsonElement p)
    {
        int graphId = p.GetProperty("graphId").GetInt32();
        // GetString returns null only for a JSON null, which then falls back to "color"; a missing
        // colorAttribute key still throws from GetProperty.
        string colorAttr = p.GetProperty("colorAttribute").GetString() ?? "color";

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Build color map
        var colorMap = new Dictionary<(int, int), string>();
        var colors = new HashSet<string>();

        foreach (var edge in graph.Edges)
        {
            // Normalising to (min, max) lets an edge stored as 3→1 and one stored as 1→3 share the
            // key (1, 3). When both exist, the later edge's color overwrites the earlier one.
            var key = (Math.Min(edge.Source, edge.Target), Math.Max(edge.Source, edge.Target));
            if (edge.Attributes.TryGetValue(colorAttr, out var c))
            {
                // A null attribute value becomes the empty string and is still added to colors,
                // although the triangle count below ignores it.
                var color = c?.ToString() ?? "";
                colorMap[key] = color;
                colors.Add(color);
            }
        }

        // colors is non-empty as soon as one edge carries the attribute, even with an empty value,
        // so this check rejects only graphs where no edge has it at all.
        if (colors.Count == 0)
            return JsonSerializer.Serialize(new { success = false, error = $"No edges have attribute '{colorAttr}'. Set edge colors using mcp_igraph_attributes → set_edge_attr first." });

        var adj = GetAdjacencySet(graph);
        var vertexIds = graph.Vertices.Select(v => v.Id).OrderBy(x => x).ToList();
        int totalTriangles = 0;
        int monochromatic = 0;
        int bichromatic = 0;
        int rainbow = 0;
        var triangleDetails = new List<object>();

        foreach (var v in vertexIds)
        {
            // Each triangle {a<b<c} is found only from its smallest vertex a, because neighbours
            // are filtered to ids above v and then taken as unordered pairs i < j. It is therefore
            // counted once, given symmetric neighbour sets.
            var neighbors = adj[v].Where(n => n > v).ToList();
            for (int i = 0; i < neighbors.Count; i++)
            {
                for (int j = i + 1; j < neighbors.Count; j++)
                {
                    if (adj[neighbors[i]].Contains(neighbors[j]))
                    {
                        totalTriangles++;
                        var e1 = (Math.Min(v, neighbors[i]), Math.Max(v, neighbors[i]));
                        var e2 = (Math.Min(neighbors[i], neighbors[j]), Math.Max(neighbors[i], neighbors[j]));
                        var e3 = (Math.Min(v, neighbors[j]), Math.Max(v, neighbors[j]));

                        // A missing key leaves c1, c2 or c3 null, and empty strings are skipped,
                        // so tColors holds only real colors. For example, red, red, blue gives 2
                        // (bichromatic). A triangle with no colored edge gives 0: it counts in
                        // totalTriangles but lands in no bucket.
                        var tColors = new HashSet<string>();
                        colorMap.TryGetValue(e1, out var c1);
                        colorMap.TryGetValue(e2, out var c2);
                        colorMap.TryGetValue(e3, out var c3);
                        if (!string.IsNullOrEmpty(c1)) tColors.Add(c1);
                        if (!string.IsNullOrEmpty(c2)) tColors.Add(c2);
                        if (!string.IsNullOrEmpty(c3)) tColors.Add(c3);

                        int distinctCount = tColors.Count;
                        // Rainbow triangles are only counted. Monochromatic and bichromatic ones
                        // share a single list of at most 10 examples, whose colors array may hold
                        // null for uncolored edges.
                        if (distinctCount == 3) rainbow++;
                        else if (distinctCount == 2) { bichromatic++; if (triangleDetails.Count < 10) triangleDetails.Add(new { vertices = new[] { v, neighbors[i], neighbors[j] }, colors = new[] { c1, c2, c3 }, distinctColors = distinctCount }); }
                        else if (distinctCount == 1) { monochromatic++; if (triangleDetails.Count < 10) triangleDetails.Add(new { vertices = new[] { v, neighbors[i], neighbors[j] }, colors = new[] { c1, c2, c3 }, distinctColors = distinctCount }); }
                    }
                }
            }
        }

        // allRainbow needs at least one triangle, so a triangle-free graph reports false. One
        // triangle with an uncolored edge also makes it false.
        bool allRainbow = totalTriangles > 0 && rainbow == totalTriangles;
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            colorAttribute = colorAttr,
            distinctColors = colors.Count,
            colorNames = colors.ToList(),
            totalTriangles,
            breakdown = new { monochromatic, bichromatic, rainbow },
            allTrianglesRainbow = allRainbow,
            nonRainbowTriangles = triangleDetails,
            conclusion = allRainbow
                ? "All triangles use all 3 distinct colors - this is a rainbow coloring."
                : $"Of {totalTriangles} triangles: {rainbow} rainbow (3 colors), {bichromatic} bichromatic (2 colors), {monochromatic} monochromatic (1 color)."
        });
    }

    /// <summary>
    /// Tool: find_monochromatic_clique - Find cliques with all edges same color
    /// </summary>
    private string FindMonochromaticClique(JsonElement p)
    {
        int graphId = p.GetProperty("graphId").GetInt32();
        int size = p.GetProperty("size").GetInt32(); // 3 = triangle, 4 = K4, etc.
        // As with the other parameters, a missing key throws; only a JSON null falls back to
        // "color".
        string colorAttr = p.GetProperty("colorAttribute").GetString() ?? "color";

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        var edgeColors = new Dictionary<(int, int), string>();
        var colorSet = new HashSet<string>();

        foreach (var edge in graph.Edges)
        {
            var key = (Math.Min(edge.Source, edge.Target), Math.Max(edge.Source, edge.Target));
            if (edge.Attributes.TryGetValue(colorAttr, out var c))
            {
                // Unlike CheckRainbowTriangles, the empty string from a null attribute is kept as
                // a real color, so edges colored "" can form a monochromatic clique.
                var color = c?.ToString() ?? "";
                edgeColors[key] = color;
                colorSet.Add(color);
            }
        }

        if (colorSet.Count == 0)
            return JsonSerializer.Serialize(new { success = false, error = $"No edges have attribute '{colorAttr}'." });

        var adj = GetAdjacencySet(graph);
        var vertices = graph.Vertices.Select(v => v.Id).OrderBy(x => x).ToList();
        var monochromeSubgraphs = new List<object>();

        // Subsets come from Combinations over the ascending vertex list, and only those IsClique
        // accepts have their edge colors gathered.
        foreach (var combo in Combinations(vertices, size))
        {
            if (IsClique(combo, adj))
            {
                // Check if all edges in clique have same color
                var cliqueColors = new HashSet<string>();
                for (int i = 0; i < combo.Count; i++)
                {
                    for (int j = i + 1; j < combo.Count; j++)
                    {
                        var ek = (Math.Min(combo[i], combo[j]), Math.Max(combo[i], combo[j]));
                        // Uncolored edges are skipped rather than treated as a color. A K4 with
                        // five red edges and one uncolored edge therefore still counts as
                        // monochromatic red.
                        if (edgeColors.TryGetValue(ek, out var c))
                            cliqueColors.Add(c);
                    }
                }

                // Exactly one distinct color is required. A clique with no colored edges yields an
                // empty set and is not reported.
                if (cliqueColors.Count == 1)
                {
                    monochromeSubgraphs.Add(new
                    {
                        vertices = combo.ToArray(),
                        color = cliqueColors.First()
                    });

                    // The break ends the whole enumeration at 100 hits, so monochromeCount is
                    // capped at 100 rather than being a full count.
                    if (monochromeSubgraphs.Count >= 100)
                        break;
                }
            }
        }

        // The negative conclusion is chosen whenever the list is empty, which includes graphs that
        // have no clique of the requested size.
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            colorAttribute = colorAttr,
            cliqueSize = size,
            distinctColors = colorSet.Count,
            monochromeCount = monochromeSubgraphs.Count,
            monochromeSubgraphs = monochromeSubgraphs,
            conclusion = monochromeSubgraphs.Count > 0
                ? $"Found {monochromeSubgraphs.Count} monochromatic {size}-clique(s)."
                : $"No monochromatic {size}-cliques found - all {size}-cliques are polychromatic."
        });
    }

    /// <summary>
    /// Tool: check_edge_coloring_property - Check if edge colorings satisfy a property
    /// </summary>
    private string CheckEdgeColoringProperty(JsonElement p)
    {
        int graphId = p.GetProperty("graphId").GetInt32();
        string subgraphType = p.GetProperty("subgraphType").GetString() ?? "triangle";
        string colorAttr = p.GetProperty("colorAttribute").GetString() ?? "color";
        string mode = p.GetProperty("mode").GetString() ?? "all_different";
        // The other keys are required and throw when absent, but maxColors is optional and
        // defaults to 2. It only affects the at_most_k mode.
        int maxColors = p.TryGetProperty("maxColors", out var mc) ? mc.GetInt32() : 2;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        var colorMap = new Dictionary<(int, int), string>();
        foreach (var edge in graph.Edges)
        {
            // This uses the same (min, max) key scheme as above. Here, edges without the attribute
            // are simply absent from colorMap.
            var key = (Math.Min(edge.Source, edge.Target), Math.Max(edge.Source, edge.Target));
            if (edge.Attributes.TryGetValue(colorAttr, out var c))
                colorMap[key] = c?.ToString() ?? "";
        }

        var adj = GetAdjacencySet(graph);
        var vertices = graph.Vertices.Select(v => v.Id).OrderBy(x => x).ToList();
        // Only triangle/k3, k4 and k5 are recognised, case-insensitively. Any other subgraphType
        // is checked as a triangle, while its original text is still echoed in the reply.
        int cliqueSize = subgraphType.ToLower() switch
        {
            "triangle" or "k3" => 3,
            "k4" => 4,
            "k5" => 5,
            _ => 3
        };

        int satisfyCount = 0;
        int violateCount = 0;
        var violations = new List<object>();

        foreach (var combo in Combinations(vertices, cliqueSize))
        {
            if (!IsClique(combo, adj))
                continue;

            var cliqueEdgeColors = new HashSet<string>();
            for (int i = 0; i < combo.Count; i++)
            {
                for (int j = i + 1; j < combo.Count; j++)
                {
                    var key = (Math.Min(combo[i], combo[j]), Math.Max(combo[i], combo[j]));
                    // An edge without a color adds nothing, so distinctCount can fall below the
                    // clique's edge count.
                    if (colorMap.TryGetValue(key, out var c))
                        cliqueEdgeColors.Add(c);
                }
            }

            int distinctCount = cliqueEdgeColors.Count;
            // expectedEdges is the edge count of K_k: 3 for k3, 6 for k4, 10 for k5. all_different
            // therefore passes only when every edge is colored and no two edges share a color. For
            // example, a triangle colored red, blue, red has 2 < 3 and fails.
            int expectedEdges = cliqueSize * (cliqueSize - 1) / 2;

            // Under at_most_k, a fully uncolored clique passes with 0 colors. Unrecognised modes
            // are tested like all_different.
            bool satisfies = mode.ToLower() switch
            {
                "all_different" => distinctCount == expectedEdges,
                "all_same" => distinctCount == 1,
                "at_most_k" => distinctCount <= maxColors,
                _ => distinctCount == expectedEdges
            };

            if (satisfies)
                satisfyCount++;
            else
            {
                violateCount++;
                // Violations are counted in full, but only the first 10 in enumeration order are
                // listed.
                if (violations.Count < 10)
                {
                    violations.Add(new
                    {
                        vertices = combo.ToArray(),
                        distinctColors = distinctCount
                    });
                }
            }
        }

        int totalSubgraphs = satisfyCount + violateCount;
        // allSatisfy is false when no clique was checked, so an empty enumeration never reports
        // that the property holds.
        bool allSatisfy = totalSubgraphs > 0 && violateCount == 0;

        // The conclusion switch lowercases mode just as the test above does. An unrecognised mode
        // gets an empty conclusion even though it was checked as all_different.
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            subgraphType = subgraphType,
            colorAttribute = colorAttr,
            checkMode = mode,
            maxAllowedColors = mode == "at_most_k" ? (int?)maxColors : null,
            totalSubgraphsChecked = totalSubgraphs,
            satisfying = satisfyCount,
            violating = violateCount,
            allSatisfy,
            violations,
            conclusion = mode.ToLower() switch
            {
                "all_different" when allSatisfy => $"All {totalSubgraphs} {subgraphType}s are rainbow (all edges different colors).",
                "all_different" => $"{violateCount} {subgraphType}(s) are not rainbow.",
                "all_same" when allSatisfy => $"All {totalSubgraphs} {subgraphType}s are monochromatic.",
                "all_same" => $"{violateCount} {subgraphType}(s) are not monochromatic.",
                "at_most_k" when allSatisfy => $"All {totalSubgraphs} {subgraphType}s use at most {maxColors} colors.",
                "at_most_k" => $"{violateCount} {subgraphType}(s) use more than {maxColors} colors.",
                _ => ""
            }
        });
    }

    /// <summary>
    /// Tool: count_edge_colors_in_triangles - Statistics on edge color patterns in triangles
    /// </summary>
    private string CountEdgeColorsInTriangles(JsonElement p)
    {
        int graphId = p.GetProperty("graphId").GetInt32();
        string colorAttr = p.GetProperty("colorAttribute").GetString() ?? "color";

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        var colorMap = new Dictionary<(int, int), string>();
        foreach (var edge in graph.Edges)
        {
            var key = (Math.Min(edge.Source, edge.Target), Math.Max(edge.Source, edge.Target));
            // Null attribute values become "". Unlike in CheckRainbowTriangles, "" takes part in
            // the counts and patterns below as a color of its own.
            if (edge.Attributes.TryGetValue(colorAttr, out var c))
                colorMap[key] = c?.ToString() ?? "";
        }

        var adj = GetAdjacencySet(graph);
        var vertices = graph.Vertices.Select(v => v.Id).OrderBy(x => x).ToList();
        // Keys 1, 2 and 3 are seeded so that the increments and the reads in the reply never hit a
        // missing key. A triangle with no colored edge has 0 distinct colors and is skipped by the
        // range check below, though totalTriangles still includes it.
        var distribution = new Dictionary<int, int> { { 1, 0 }, { 2, 0 }, { 3, 0 } }; // Count triangles with 1, 2, 3 colors
        var edgeColorPatterns = new Dictionary<string, int>();
        int totalTriangles = 0;

        foreach (var v1 in vertices)
        {
            // This is the same smallest-vertex enumeration as in CheckRainbowTriangles, so each
            // triangle is visited once.
            var neighbors = adj[v1].Where(n => n > v1).ToList();
            for (int i = 0; i < neighbors.Count; i++)
            {
                for (int j = i + 1; j < neighbors.Count; j++)
                {
                    if (adj[neighbors[i]].Contains(neighbors[j]))
                    {
                        totalTriangles++;

                        var e1 = (Math.Min(v1, neighbors[i]), Math.Max(v1, neighbors[i]));
                        var e2 = (Math.Min(neighbors[i], neighbors[j]), Math.Max(neighbors[i], neighbors[j]));
                        var e3 = (Math.Min(v1, neighbors[j]), Math.Max(v1, neighbors[j]));

                        var triangleColors = new List<string>();
                        // Only colored edges enter the list, so each triangle contributes 0 to 3
                        // entries.
                        if (colorMap.TryGetValue(e1, out var c1)) triangleColors.Add(c1);
                        if (colorMap.TryGetValue(e2, out var c2)) triangleColors.Add(c2);
                        if (colorMap.TryGetValue(e3, out var c3)) triangleColors.Add(c3);

                        int distinctCount = triangleColors.Distinct().Count();
                        if (distinctCount >= 1 && distinctCount <= 3)
                            distribution[distinctCount]++;

                        // Track color pattern (sorted for consistency)
                        var pattern = string.Join("-", triangleColors.OrderBy(c => c));
                        if (!edgeColorPatterns.ContainsKey(pattern))
                            edgeColorPatterns[pattern] = 0;
                        edgeColorPatterns[pattern]++;
                    }
                }
            }
        }

        // OrderByDescending is stable, so patterns with equal counts keep the dictionary's
        // enumeration order. Only the 10 most frequent patterns are returned.
        var topPatterns = edgeColorPatterns.OrderByDescending(kv => kv.Value).Take(10)
            .Select(kv => new { pattern = kv.Key, count = kv.Value })
            .ToList();

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            colorAttribute = colorAttr,
            totalTriangles,
            distribution = new
            {
                monochromatic = distribution[1],
                bichromatic = distribution[2],
                rainbow = distribution[3]
            },
            topColorPatterns = topPatterns,
            conclusion = $"Of {totalTriangles} triangles: {distribution[3]} rainbow (3 colors), {distribution[2]} bichromatic (2 colors), {distribution[1]} monochromatic (1 color)."
        });
    }

    /// <summary>
    /// Tool: clique_number - Find maximum clique (ω(G)) using OR-Tools CP-SAT
    /// </summary>
    private string FindCliqueNumberCpSat(JsonElement p)
    {
        int graphId = p.GetProperty("graphId").GetInt32();
        // timeoutSeconds defaults to 60 only when the key is absent, and it is passed to the
        // solver unchanged.
        int timeoutSeconds = p.TryGetProperty("timeoutSeconds", out var t) ? t.GetInt32() : 60;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        // success mirrors result.Success, so a reply can carry success false with the solver's
        // status and error while still reporting the graph's vertex and edge counts.
        var result = _cpSatSolver.FindMaximumClique(graph, timeoutSeconds);

        return JsonSerializer.Serialize(new
        {
            success = result.Success,
            graphId,
            cliqueNumber = result.ObjectiveValue,
            solution = result.Solution,
            status = result.Status,
            solveTimeMs = result.SolveTimeMs,
            algorithm = "OR-Tools CP-SAT",
            vertexCount = graph.VertexCount,
            edgeCount = graph.EdgeCount,
            error = result.Error
        });
    }

    /// <summary>
    /// Tool: independence_number - Find maximum independent set (α(G)) using OR-Tools CP-SAT
    /// </summary>
    private string FindIndependenceNumberCpSat(JsonElement p)
    {
        int graphId = p.GetProperty("graphId").GetInt32();
        int timeoutSeconds = p.TryGetProperty("timeoutSeconds", out var t) ? t.GetInt32() : 60;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        // This uses the same request and reply shape as FindCliqueNumberCpSat, with the objective
        // value reported as independenceNumber.
        var result = _cpSatSolver.FindMaximumIndependentSet(graph, timeoutSeconds);

        return JsonSerializer.Serialize(new
        {
            success = result.Success,
            graphId,
            independenceNumber = result.ObjectiveValue,
            solution = result.Solution,
            status = result.Status,
            solveTimeMs = result.SolveTimeMs,
            algorithm = "OR-Tools CP-SAT",
            vertexCount = graph.VertexCount,
            edgeCount = graph.EdgeCount,
            error = result.Error
        });
    }

    /// <summary>
    /// Tool: chromatic_number - Find chromatic number χ(G) using OR-Tools CP-SAT
    /// </summary>
    private string FindChromaticNumber(JsonElement p)
    {
        int graphId = p.GetProperty("graphId").GetInt32();
        int timeoutSeconds = p.TryGetProperty("timeoutSeconds", out var t) ? t.GetInt32() : 60;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        // The solver's Solution is read as one color per vertex, in the enumeration order of
        // graph.Vertices, which is not sorted here.
        var result = _cpSatSolver.FindChromaticNumber(graph, timeoutSeconds);

        var vertexIds = graph.Vertices.Select(v => v.Id).ToList();
        var coloringMap = new Dictionary<int, int>();
        // The map is filled only when the solve succeeded and the lengths match (5 vertices need 5
        // entries); otherwise vertexColoring serializes as an empty object. Integer keys are
        // written as JSON property names such as "0".
        if (result.Success && result.Solution.Count == vertexIds.Count)
        {
            for (int i = 0; i < vertexIds.Count; i++)
            {
                coloringMap[vertexIds[i]] = result.Solution[i];
            }
        }

        return JsonSerializer.Serialize(new
        {
            success = result.Success,
            graphId,
            chromaticNumber = result.ObjectiveValue,
            vertexColoring = coloringMap,
            status = result.Status,
            solveTimeMs = result.SolveTimeMs,
            algorithm = "OR-Tools CP-SAT (binary search)",
            vertexCount = graph.VertexCount,
            edgeCount = graph.EdgeCount,
            error = result.Error
        });
    }

    /// <summary>
    /// Tool: vertex_cover_number - Find vertex cover number τ(G) using OR-Tools CP-SAT
    /// </summary>
    private string FindVertexCoverNumber(JsonElement p)
    {
        int graphId = p.GetProperty("graphId").GetInt32();
        int timeoutSeconds = p.TryGetProperty("timeoutSeconds", out var t) ? t.GetInt32() : 60;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });
        // Unlike the other CP-SAT tools, this one takes its algorithm label from the result. By
        // τ(G) = n − α(G), a 10-vertex graph with α = 4 has a vertex cover number of 6.
        var result = _cpSatSolver.FindMinimumVertexCover(graph, timeoutSeconds);

        return JsonSerializer.Serialize(new
        {
            success = result.Success,
            graphId,
            vertexCoverNumber = result.ObjectiveValue,
            solution = result.Solution,
            status = result.Status,
            solveTimeMs = result.SolveTimeMs,
            algorithm = result.Algorithm,
            note = "τ(G) = n - α(G), computed via maximum independent set complement",
            vertexCount = graph.VertexCount,
            edgeCount = graph.EdgeCount,
            error = result.Error
        });
    }
}
