namespace IgraphMcp.Services.Analytics;

/// <summary>
/// Result of edge coloring
/// 边着色的结果
/// </summary>
public class EdgeColoringResult
{
    /// <summary>
    /// Number of colors used
    /// 使用的颜色数
    /// </summary>
    public int NumColors { get; set; }

    /// <summary>
    /// Chromatic index (minimum number of colors for proper edge coloring)
    /// 色指数（正常边着色的最小颜色数）
    /// </summary>
    public int ChromaticIndex { get; set; }

    /// <summary>
    /// Maximum degree of the graph (Delta)
    /// 图的最大度（Δ）
    /// </summary>
    public int MaxDegree { get; set; }

    /// <summary>
    /// Vizing class (1 if chromatic index = Delta, 2 if chromatic index = Delta + 1)
    /// Vizing 类（色指数 = Δ 则为 1；色指数 = Δ + 1 则为 2）
    /// </summary>
    public int VizingClass { get; set; }

    /// <summary>
    /// Edge coloring mapping (edge_id -> color)
    /// 边着色映射（边ID -> 颜色）
    /// </summary>
    public Dictionary<int, int> Coloring { get; set; } = new();

    /// <summary>
    /// Method used for edge coloring
    /// 用于边着色的方法
    /// </summary>
    public string Method { get; set; } = "";

    /// <summary>
    /// Whether the graph is bipartite
    /// 图是否是二部图
    /// </summary>
    public bool IsBipartite { get; set; }
}
