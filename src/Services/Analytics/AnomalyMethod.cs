namespace IgraphMcp.Services.Analytics
{
    /// <summary>Method used for anomaly detection.</summary>
    public enum AnomalyMethod
    {
        /// <summary>
        /// Scores each vertex against its neighbourhood rather than the whole graph.
        /// </summary>
        LocalZScore,
        GlobalZScore,
        LocalOutlierFactor
    }
}
