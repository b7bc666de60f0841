using IgraphMcp.Models;

namespace IgraphMcp.Services.Analytics;

/// <summary>
/// Result of pattern matching query
/// </summary>
public class PatternMatchResult
{
    /// <summary>
    /// Found and MatchCount are assigned by whoever fills this result. Nothing in this class keeps
    /// them consistent with the Matches list.
    /// </summary>
    public bool Found { get; set; }
    public int MatchCount { get; set; }
    public List<Dictionary<int, int>> Matches { get; set; } = new();
    public bool TimedOut { get; set; }
    public long ElapsedMs { get; set; }
}

/// <summary>
/// Result of frequent subgraph mining
/// </summary>
public class FrequentPattern
{
    public Graph Pattern { get; set; } = new();
    public int Count { get; set; }  // Number of distinct isomorphic occurrences
    public List<List<int>> Occurrences { get; set; } = new();  // Vertex mappings
    public string CanonicalHash { get; set; } = "";  // For deduplication
}
