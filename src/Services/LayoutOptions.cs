/*
 * Two settable property bags: one holds the settings for a layout run, with defaults for iteration
 * count, cooling, spring constant and scale; the other holds the resulting positions, size and
 * optional per-algorithm details.
 */
namespace IgraphMcp.Services;

public class LayoutOptions
{
    /// <summary>
    /// Null leaves the seed unset.
    /// </summary>
    public int? Seed { get; set; }
    public int Iterations { get; set; } = 300;
    public double Cooling { get; set; } = 0.99;
    public double SpringConstant { get; set; } = 1.0;
    public double Scale { get; set; } = 1.0;
    public int? GridWidth { get; set; }
    public int? RootVertex { get; set; }
}

public class LayoutResult
{
    /// <summary>
    /// Starts as an empty map, never null, until positions are added.
    /// </summary>
    public Dictionary<int, (double X, double Y)> Positions { get; set; } = [];
    public double Width { get; set; }
    public double Height { get; set; }
    public string Algorithm { get; set; } = string.Empty;
    public int Iterations { get; set; }
    /// <summary>
    /// Nullable, like the fields below, so unset means not reported.
    /// </summary>
    public int? CenterVertex { get; set; }
    public int? RootVertex { get; set; }
    public int? Levels { get; set; }
    public int? ShellCount { get; set; }
    public bool? IsBipartite { get; set; }
}
