namespace IgraphMcp.Services
{
    /// <summary>Color mode for graph visualization.</summary>
    public enum ColorBy
    {
        /// <summary>
        /// Default applies no data-driven colouring. The other modes colour vertices by attribute,
        /// community or degree.
        /// </summary>
        Default,
        Attribute,
        Community,
        Degree
    }

    /// <summary>Color palette for attribute/degree coloring.</summary>
    public enum ColorPalette
    {
        /// <summary>
        /// The palette only matters for the attribute and degree modes.
        /// </summary>
        Category10,
        Pastel,
        Set3,
        Spectral,
        Viridis
    }
}
