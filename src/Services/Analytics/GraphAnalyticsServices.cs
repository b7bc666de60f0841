using IgraphMcp.Models;

namespace IgraphMcp.Services.Analytics;

/// <summary>
/// Aggregation hub for analytics services.
/// Provides access to link prediction, similarity, anomaly detection, contraction, and influence services.
/// </summary>
public class GraphAnalyticsServices
{
    public LinkPredictionService LinkPrediction { get; }
    public GraphSimilarityService Similarity { get; }
    public AnomalyDetectionService AnomalyDetection { get; }
    public GraphContractionService Contraction { get; }
    public InfluenceMaximizationService InfluenceMaximization { get; }

    /// <summary>
    /// Services are built directly rather than injected, so replacing one means changing this
    /// constructor.
    /// </summary>
    public GraphAnalyticsServices()
    {
        LinkPrediction = new LinkPredictionService();
        Similarity = new GraphSimilarityService();
        AnomalyDetection = new AnomalyDetectionService();
        Contraction = new GraphContractionService();
        InfluenceMaximization = new InfluenceMaximizationService();
    }
}
