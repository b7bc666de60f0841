/*
 * Serves one MCP tool for matchings on stored graphs: finding a maximum bipartite matching, and
 * checking whether a caller-supplied edge list is a matching or a maximal matching. Each call
 * parses paramsJson, selects a handler by lower-cased action, fetches the graph by id from
 * GraphStore and delegates to GraphAnalyzer. Edge lists arrive as JSON arrays of [source, target]
 * pairs and are converted to integer tuples before the graph lookup.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Text.Json;
using IgraphMcp.Models;
using IgraphMcp.Services;
using IgraphMcp.Services.Analytics;

namespace IgraphMcp.Tools;

[McpServerToolType]
public class MatchingTools
{
    private readonly GraphStore _graphStore;
    private readonly GraphAnalyzer _graphAnalyzer;

    public MatchingTools(GraphStore graphStore, GraphAnalyzer graphAnalyzer)
    {
        _graphStore = graphStore;
        _graphAnalyzer = graphAnalyzer;
    }

    [McpServerTool(Name = "mcp_igraph_matching")]
    [Description(@"Tools for graph matching operations.

ACTIONS:
- maximum_bipartite_matching: Find maximum matching in bipartite graph (graphId: int)
- is_matching: Check if edge set forms a valid matching (graphId: int, edges: [[s,t],...])
- is_maximal_matching: Check if matching is maximal (graphId: int, edges: [[s,t],...])

Example: action='maximum_bipartite_matching', paramsJson='{""graphId"":1}'
Example: action='is_matching', paramsJson='{""graphId"":1,""edges"":[[0,3],[1,4]]}'")]
    public string Matching(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson
    )
    {
        try
        {
            using var paramsDoc = JsonDocument.Parse(paramsJson);
            var root = paramsDoc.RootElement;

            return action.ToLower() switch
            {
                "maximum_bipartite_matching" => FindMaximumBipartiteMatching(root),
                "is_matching" => CheckIsMatching(root),
                "is_maximal_matching" => CheckIsMaximalMatching(root),
                _ => JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Unknown action: {action}. Valid actions: maximum_bipartite_matching, is_matching, is_maximal_matching",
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
    /// Runs the bipartite test first and stops with an error if it fails; the two partitions it
    /// returns are reused to judge the matching's size.
    /// </summary>
    private string FindMaximumBipartiteMatching(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        // First check if graph is bipartite
        var (isBipartite, part1, part2) = _graphAnalyzer.IsBipartite(graph);
        if (!isBipartite)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = "Graph is not bipartite. Maximum bipartite matching requires a bipartite graph.",
            });
        }

        // isPerfect compares the matching size with the smaller partition: partitions of 3 and 4
        // vertices with 3 matched edges count as perfect. A null partition counts as size 0.
        var matching = _graphAnalyzer.MaximumBipartiteMatching(graph);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            matchingSize = matching.Count,
            matching = matching.Select(m => new { from = m.Item1, to = m.Item2 }).ToList(),
            partition1 = part1,
            partition2 = part2,
            isPerfect = matching.Count == Math.Min(part1?.Count ?? 0, part2?.Count ?? 0),
            reason =
                $"Maximum matching has {matching.Count} edges. " +
                (matching.Count == Math.Min(part1?.Count ?? 0, part2?.Count ?? 0)
                    ? "This is a perfect matching (saturates smaller partition)."
                    : $"Maximum possible would be {Math.Min(part1?.Count ?? 0, part2?.Count ?? 0)} edges.")
        });
    }

    /// <summary>
    /// The edge list is converted before the graph lookup, so a malformed list fails even when the
    /// graph id is unknown. Only the first two numbers of each inner array are read; an inner array
    /// with fewer than two items throws ArgumentOutOfRangeException from the list indexer.
    /// </summary>
    private string CheckIsMatching(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var edges = p.GetProperty("edges");

        var edgeList = new List<(int, int)>();
        foreach (var e in edges.EnumerateArray())
        {
            var pair = e.EnumerateArray().ToList();
            edgeList.Add((pair[0].GetInt32(), pair[1].GetInt32()));
        }

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var isMatching = _graphAnalyzer.IsMatching(graph, edgeList);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            isMatching,
            edgeCount = edgeList.Count,
            reason = isMatching
                ? "Edge set forms a valid matching (no shared vertices)."
                : "Edge set is NOT a valid matching (some edges share vertices).",
        });
    }

    /// <summary>
    /// Parses edges exactly as CheckIsMatching does. Both the maximality and the validity checks
    /// run, and the reason reports an invalid matching before it considers maximality.
    /// </summary>
    private string CheckIsMaximalMatching(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var edges = p.GetProperty("edges");

        var edgeList = new List<(int, int)>();
        foreach (var e in edges.EnumerateArray())
        {
            var pair = e.EnumerateArray().ToList();
            edgeList.Add((pair[0].GetInt32(), pair[1].GetInt32()));
        }

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Graph {graphId} not found",
            });

        var isMaximal = _graphAnalyzer.IsMaximalMatching(graph, edgeList);
        var isMatching = _graphAnalyzer.IsMatching(graph, edgeList);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            isMatching,
            isMaximal,
            edgeCount = edgeList.Count,
            reason = !isMatching
                ? "Edge set is not a valid matching."
                : isMaximal
                    ? "Matching is maximal (no edge can be added)."
                    : "Matching is NOT maximal (can add more edges)."
        });
    }
}
