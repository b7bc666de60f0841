namespace IgraphMcp.Services.Analytics
{
    /// <summary>Diffusion model used for influence maximization.</summary>
    public enum InfluenceModel
    {
        /// <summary>
        /// Selects the cascade or threshold rule used to estimate spread for a seed set.
        /// </summary>
        IndependentCascade,
        WeightedCascade,
        LinearThreshold
    }
}
