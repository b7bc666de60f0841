using IgraphMcp.Models;

namespace IgraphMcp.Services.Analytics;

/// <summary>
/// Neighbourhood-based link prediction scores. Neighbourhoods are taken from the edges in both
/// directions.
/// </summary>
public class LinkPredictionService
{
    /// <summary>
    /// All five scores of the pair: common neighbours, Jaccard, Adamic-Adar, resource allocation
    /// and preferential attachment.
    /// </summary>
    public LinkPredictionScores ComputeAllScores(Graph graph, int u, int v) =>
        Score(BuildNeighbourhoods(graph), u, v);

    /// <summary>
    /// Scores every pair of distinct vertices not yet joined by an edge and returns the topK
    /// highest by the chosen metric (CommonNeighbors, Jaccard, AdamicAdar, ResourceAllocation or
    /// PreferentialAttachment).
    /// </summary>
    public List<LinkPredictionScores> GetTopPredictions(Graph graph, int topK, string metric)
    {
        Func<LinkPredictionScores, double> key = metric switch
        {
            "CommonNeighbors" => s => s.CommonNeighbors,
            "Jaccard" => s => s.JaccardCoefficient,
            "AdamicAdar" => s => s.AdamicAdarIndex,
            "ResourceAllocation" => s => s.ResourceAllocationIndex,
            "PreferentialAttachment" => s => s.PreferentialAttachment,
            _ => throw new ArgumentException(
                $"Unknown metric: {metric}. Use CommonNeighbors, Jaccard, AdamicAdar, ResourceAllocation or PreferentialAttachment")
        };

        var neighbours = BuildNeighbourhoods(graph);
        var ids = graph.Vertices.Select(x => x.Id).ToList();
        var candidates = new List<LinkPredictionScores>();
        for (int i = 0; i < ids.Count; i++)
            for (int j = i + 1; j < ids.Count; j++)
                if (ids[i] != ids[j] && !neighbours[ids[i]].Contains(ids[j]))
                    candidates.Add(Score(neighbours, ids[i], ids[j]));

        return candidates.OrderByDescending(key).Take(Math.Max(0, topK)).ToList();
    }

    private static Dictionary<int, HashSet<int>> BuildNeighbourhoods(Graph graph)
    {
        var neighbours = graph.Vertices.Select(x => x.Id).Distinct().ToDictionary(id => id, _ => new HashSet<int>());
        foreach (var e in graph.Edges)
        {
            neighbours[e.Source].Add(e.Target);
            neighbours[e.Target].Add(e.Source);
        }
        return neighbours;
    }

    private static LinkPredictionScores Score(Dictionary<int, HashSet<int>> neighbours, int u, int v)
    {
        var nu = neighbours[u];
        var nv = neighbours[v];
        var common = nu.Intersect(nv).ToList();
        int union = nu.Union(nv).Count();
        return new LinkPredictionScores
        {
            VertexU = u,
            VertexV = v,
            CommonNeighbors = common.Count,
            JaccardCoefficient = union == 0 ? 0 : (double)common.Count / union,
            // A common neighbour of degree 1 would divide by log 1 = 0, so it adds nothing.
            AdamicAdarIndex = common.Where(w => neighbours[w].Count > 1).Sum(w => 1.0 / Math.Log(neighbours[w].Count)),
            ResourceAllocationIndex = common.Sum(w => 1.0 / neighbours[w].Count),
            PreferentialAttachment = nu.Count * nv.Count
        };
    }
}
