/*
 * Each handler takes a JsonElement of tool parameters and returns a JSON string. Required ids are
 * read with GetProperty, which throws if the property is absent, while optional settings fall back
 * to defaults via TryGetProperty. Graphs are fetched from _graphStore, and a missing id returns a
 * success=false object instead of throwing. Found graphs go to one of the _analytics services
 * (link prediction, similarity, anomaly detection or influence maximization). The result is
 * reshaped into an anonymous object with rounded numbers and a readable message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ModelContextProtocol.Server;
using IgraphMcp.Services;

namespace IgraphMcp.Tools;

public partial class GroupedGraphTools
{
    // JSON input types for deserialization
    private class EdgeInput
    {
        [JsonPropertyName("source")]
        public int Source { get; set; }

        [JsonPropertyName("target")]
        public int Target { get; set; }

        /// <summary>
        /// Nullable, so an edge whose JSON has no weight deserializes with null rather than 0.
        /// </summary>
        [JsonPropertyName("weight")]
        public double? Weight { get; set; }

        /// <summary>
        /// Nullable, so a missing attributes object gives null rather than an empty dictionary.
        /// </summary>
        [JsonPropertyName("attributes")]
        public Dictionary<string, object>? Attributes { get; set; }
    }

    // =====================================================================
    // PREDICTION, SIMILARITY, ANOMALY AND INFLUENCE HANDLERS
    // =====================================================================

    private string TopPredictions(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        // If topK is omitted, the top 10 are requested.
        var topK = p.TryGetProperty("topK", out var kEl) ? kEl.GetInt32() : 10;
        // If metric is absent or a JSON null, GetString yields null and the ranking falls back to
        // AdamicAdar.
        var metric = p.TryGetProperty("metric", out var metricEl) ? metricEl.GetString() ?? "AdamicAdar" : "AdamicAdar";

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // The list may hold fewer than topK entries, so the message reports predictions.Count
        // rather than topK. Each entry exposes all four scores whatever metric ranked it, with the
        // two fractional ones rounded to 4 places.
        var predictions = _analytics.LinkPrediction.GetTopPredictions(graph, topK, metric);

        return JsonSerializer.Serialize(new
        {
            success = true,
            metric,
            topK,
            predictions = predictions.Select(pred => new
            {
                source = pred.VertexU,
                target = pred.VertexV,
                commonNeighbors = pred.CommonNeighbors,
                jaccardCoefficient = Math.Round(pred.JaccardCoefficient, 4),
                adamicAdarIndex = Math.Round(pred.AdamicAdarIndex, 4),
                preferentialAttachment = pred.PreferentialAttachment
            }),
            message = $"Top {predictions.Count} predicted links by {metric}"
        });
    }

    /// <summary>
    /// Compares the structure of two stored graphs through the similarity service's spectral
    /// distance and turns the number into a text label.
    /// </summary>
    private string SpectralDistance(JsonElement p)
    {
        var graphId1 = p.GetProperty("graphId1").GetInt32();
        var graphId2 = p.GetProperty("graphId2").GetInt32();

        var g1 = _graphStore.GetGraph(graphId1);
        var g2 = _graphStore.GetGraph(graphId2);

        // g1 is checked first, so when both ids are missing only graphId1 is named in the error.
        if (g1 == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId1} not found" });
        if (g2 == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId2} not found" });

        var result = _analytics.Similarity.ComputeSpectralDistance(g1, g2);
        // Bands are half-open: 0.05 gives "Very similar structure", 0.5 gives "Moderately
        // similar", and exactly 1.0 or more gives "Structurally different".
        var qualityHint = result.NormalizedDistance < 0.1 ? "Very similar structure"
            : result.NormalizedDistance < 1.0 ? "Moderately similar"
            : "Structurally different";

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId1,
            graphId2,
            normalizedDistance = Math.Round(result.NormalizedDistance, 6),
            interpretation = qualityHint
        });
    }

    private string WLHash(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        // Defaults to 3 refinement rounds when iterations is not supplied. The value used is
        // echoed back so callers can compare hashes made with the same count.
        var iterations = p.TryGetProperty("iterations", out var iterEl) ? iterEl.GetInt32() : 3;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // The hash is returned unchanged. Only hashes made with equal iteration counts are meant
        // to be compared through the note below.
        var hash = _analytics.Similarity.WeisfeilerLehmanHash(graph, iterations);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId,
            hash,
            iterations,
            note = "Graphs with identical WL hashes are potentially isomorphic. Use for fast graph fingerprinting and comparison."
        });
    }

    private string GraphEditDistance(JsonElement p)
    {
        var graphId1 = p.GetProperty("graphId1").GetInt32();
        var graphId2 = p.GetProperty("graphId2").GetInt32();

        var g1 = _graphStore.GetGraph(graphId1);
        var g2 = _graphStore.GetGraph(graphId2);

        if (g1 == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId1} not found" });
        if (g2 == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId2} not found" });

        // The result carries both graphs' WL hashes. StructurallyIdentical picks which message
        // text is used.
        var result = _analytics.Similarity.ComputeGraphEditDistance(g1, g2);

        // distance is rounded to 2 places but the message formats it with F1, so 3.456 appears as
        // 3.46 in the field and "3.5 operations" in the text.
        return JsonSerializer.Serialize(new
        {
            success = true,
            distance = Math.Round(result.Distance, 2),
            structurallyIdentical = result.StructurallyIdentical,
            wlHash1 = result.WLHash1,
            wlHash2 = result.WLHash2,
            message = result.StructurallyIdentical
                ? "Graphs are structurally identical (same WL hash)"
                : $"Approximate edit distance: {result.Distance:F1} operations"
        });
    }

    private string DetectAnomalies(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        // The threshold defaults to 2.0 and is passed straight to DetectStructuralAnomalies.
        var threshold = p.TryGetProperty("threshold", out var thrEl) ? thrEl.GetDouble() : 2.0;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var anomalies = _analytics.AnomalyDetection.DetectStructuralAnomalies(graph, threshold);

        // A vertex whose Features lack DegreeZScore or ClusteringZScore reports 0.0 for that field
        // rather than failing the lookup.
        return JsonSerializer.Serialize(new
        {
            success = true,
            threshold,
            count = anomalies.Count,
            anomalies = anomalies.Select(a => new
            {
                vertexId = a.VertexId,
                anomalyScore = Math.Round(a.AnomalyScore, 3),
                degreeZScore = a.Features.TryGetValue("DegreeZScore", out var dz) ? Math.Round(dz, 3) : 0.0,
                clusteringZScore = a.Features.TryGetValue("ClusteringZScore", out var cz) ? Math.Round(cz, 3) : 0.0,
                reason = a.Reason
            }),
            message = anomalies.Count == 0 ? "No anomalous vertices detected" : $"Found {anomalies.Count} vertices with unusual local structure"
        });
    }

    private string DetectBridgeEdges(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        // The JSON name is percentileThreshold, and its default is 95.0.
        var percentile = p.TryGetProperty("percentileThreshold", out var pEl) ? pEl.GetDouble() : 95.0;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null) return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var bridges = _analytics.AnomalyDetection.DetectHighBetweennessEdges(graph, percentile);

        // The message shows the share above the cutoff as 100 minus the percentile: 95 gives "top
        // 5%" and 99.5 gives "top 0.5%".
        return JsonSerializer.Serialize(new
        {
            success = true,
            percentileThreshold = percentile,
            count = bridges.Count,
            bridges = bridges.Select(b => new
            {
                edgeId = b.EdgeId,
                betweennessScore = Math.Round(b.BetweennessScore, 4),
                isTrueBridge = b.IsTrueBridge
            }),
            message = bridges.Count == 0 ? "No high-betweenness bridge edges detected" : $"Found {bridges.Count} edges in top {100 - percentile}% betweenness (community bridges)"
        });
    }

    private string MaximizeInfluence(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        // k has no default, so a request without it throws from GetProperty before the graph is
        // looked up.
        var k = p.GetProperty("k").GetInt32();
        // Defaults are 100 simulation runs and a 0.1 spread probability.
        var simulations = p.TryGetProperty("simulations", out var simEl) ? simEl.GetInt32() : 100;
        var probability = p.TryGetProperty("probability", out var probEl) ? probEl.GetDouble() : 0.1;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Arguments are passed positionally in the order graph, seed count, simulation runs,
        // probability. The result's SeedSet and ExpectedInfluence are echoed back with the inputs.
        var result = _analytics.InfluenceMaximization.MaximizeInfluence(
            graph,
            k,
            simulations,
            probability);

        // Both influencePercentage and the message divide expected influence by the vertex count.
        // For example, 12.5 influenced vertices out of 50 gives 25.0; with no vertices the
        // percentage is 0, as JSON holds no NaN.
        return JsonSerializer.Serialize(new
        {
            success = true,
            k,
            seedSet = result.SeedSet,
            expectedInfluence = Math.Round(result.ExpectedInfluence, 2),
            probability,
            simulations,
            influencePercentage = graph.VertexCount > 0 ? Math.Round(100.0 * result.ExpectedInfluence / graph.VertexCount, 1) : 0,
            message = $"Seed set of {k} vertices expected to influence {result.ExpectedInfluence:F1} vertices ({100.0 * result.ExpectedInfluence / graph.VertexCount:F1}% of network)"
        });
    }
}
