using System.Collections.Generic;

namespace IgraphMcp.Models
{
    /// <summary>
    /// Result of graph analysis operations.
    /// </summary>
    public class GraphAnalysisResult
    {
        /// <summary>
        /// Gets or sets the type of analysis performed.
        /// </summary>
        public string AnalysisType { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the name of the graph that was analyzed.
        /// </summary>
        public string GraphName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the analysis results.
        /// </summary>
        public Dictionary<string, object> Results { get; set; } = new();

        /// <summary>
        /// Gets or sets a human-readable summary of the analysis.
        /// </summary>
        public string? Summary { get; set; }
    }

    /// <summary>
    /// Result of shortest path computation.
    /// </summary>
    public class ShortestPathResult
    {
        /// <summary>
        /// Gets or sets the path vertices (empty if no path exists).
        /// </summary>
        public List<int> Path { get; set; } = new();

        /// <summary>
        /// Gets or sets the total distance/weight of the path.
        /// </summary>
        public double Distance { get; set; }

        /// <summary>
        /// Gets or sets the source vertex.
        /// </summary>
        public int Source { get; set; }

        /// <summary>
        /// Gets or sets the target vertex.
        /// </summary>
        public int Target { get; set; }

        /// <summary>
        /// Gets whether a path exists between source and target.
        /// </summary>
        public bool PathExists => Path.Count > 0;
    }

    /// <summary>
    /// Result of centrality analysis.
    /// </summary>
    public class CentralityResult
    {
        /// <summary>
        /// Gets or sets the type of centrality measure computed.
        /// </summary>
        public string CentralityType { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the centrality values for each vertex.
        /// </summary>
        public Dictionary<int, double> Values { get; set; } = new();

        /// <summary>
        /// Gets or sets the most central vertex ID.
        /// </summary>
        public int? MostCentralVertex { get; set; }

        /// <summary>
        /// Gets or sets the maximum centrality value.
        /// </summary>
        public double? MaxValue { get; set; }
    }

    /// <summary>
    /// Result of community detection.
    /// </summary>
    public class CommunityResult
    {
        /// <summary>
        /// Gets or sets the algorithm used for community detection.
        /// </summary>
        public string Algorithm { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the vertex to community mapping.
        /// </summary>
        public Dictionary<int, int> VertexCommunities { get; set; } = new();

        /// <summary>
        /// Gets or sets the list of communities (each containing vertex IDs).
        /// </summary>
        public List<List<int>> Communities { get; set; } = new();

        /// <summary>
        /// Gets or sets the number of communities found.
        /// </summary>
        public int CommunityCount { get; set; }

        /// <summary>
        /// Gets or sets the modularity score of the community structure.
        /// </summary>
        public double? Modularity { get; set; }
    }

    /// <summary>
    /// Result of graph properties analysis.
    /// </summary>
    public class GraphProperties
    {
        /// <summary>
        /// Gets or sets the number of vertices.
        /// </summary>
        public int VertexCount { get; set; }

        /// <summary>
        /// Gets or sets the number of edges.
        /// </summary>
        public int EdgeCount { get; set; }

        /// <summary>
        /// Gets or sets whether the graph is directed.
        /// </summary>
        public bool IsDirected { get; set; }

        /// <summary>
        /// Gets or sets whether the graph is weighted.
        /// </summary>
        public bool IsWeighted { get; set; }

        /// <summary>
        /// Gets or sets whether the graph is connected.
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// Gets or sets the graph density.
        /// </summary>
        public double Density { get; set; }

        /// <summary>
        /// Gets or sets the average shortest path length.
        /// </summary>
        public double? AveragePathLength { get; set; }

        /// <summary>
        /// Gets or sets the graph diameter.
        /// </summary>
        public double? Diameter { get; set; }

        /// <summary>
        /// Gets or sets the clustering coefficient.
        /// </summary>
        public double ClusteringCoefficient { get; set; }

        /// <summary>
        /// Gets or sets the average vertex degree.
        /// </summary>
        public double AverageDegree { get; set; }

        /// <summary>
        /// Gets or sets the degree distribution.
        /// </summary>
        public Dictionary<int, int> DegreeDistribution { get; set; } = new();
    }

    /// <summary>
    /// Result of reachable_from: reachability from a source vertex.
    /// </summary>
    public class ReachableFromResult
    {
        /// <summary>Gets or sets the starting vertex.</summary>
        public int SourceVertex { get; set; }

        /// <summary>Gets or sets the traversal direction used ("out", "in", "all").</summary>
        public string Direction { get; set; } = "out";

        /// <summary>Gets or sets the maximum depth limit (null = unlimited).</summary>
        public int? MaxDepth { get; set; }

        /// <summary>Gets or sets the list of all reachable vertex IDs.</summary>
        public List<int> Vertices { get; set; } = new();

        /// <summary>Gets or sets the traversal order.</summary>
        public List<int> TraversalOrder { get; set; } = new();

        /// <summary>Gets or sets the depth for each reachable vertex.</summary>
        public Dictionary<int, int> Depths { get; set; } = new();

        /// <summary>Gets the total number of reachable vertices.</summary>
        public int ReachableCount => Vertices.Count;
    }

    /// <summary>
    /// Result of reachable_to: all vertices that can reach a given target.
    /// </summary>
    public class ReachableToResult
    {
        /// <summary>Gets or sets the target (sink) vertex.</summary>
        public int TargetVertex { get; set; }

        /// <summary>Gets or sets the list of all vertices that can reach the target.</summary>
        public List<int> Vertices { get; set; } = new();

        /// <summary>Gets or sets the traversal direction ("in" means predecessors).</summary>
        public string Direction { get; set; } = "in";

        /// <summary>Gets or sets the maximum depth limit (null = unlimited).</summary>
        public int? MaxDepth { get; set; }

        /// <summary>Gets the total number of vertices that can reach the target.</summary>
        public int ReachableCount => Vertices.Count;

        /// <summary>Gets or sets paths from each predecessor to the target.</summary>
        public Dictionary<int, List<int>> Paths { get; set; } = new();
    }

    /// <summary>
    /// Result of traverse_filtered: traversal with edge filtering.
    /// </summary>
    public class TraverseFilteredResult
    {
        /// <summary>Gets or sets the starting vertex.</summary>
        public int SourceVertex { get; set; }

        /// <summary>Gets or sets the maximum depth limit (null = unlimited).</summary>
        public int? MaxDepth { get; set; }

        /// <summary>Gets or sets the traversal direction ("out", "in", "all").</summary>
        public string Direction { get; set; } = "out";

        /// <summary>Gets or sets the edge filter expression used.</summary>
        public string EdgeFilter { get; set; } = string.Empty;

        /// <summary>Gets the total number of reachable vertices.</summary>
        public int ReachableCount => Vertices.Count;

        /// <summary>Gets or sets the list of reachable vertices.</summary>
        public List<int> Vertices { get; set; } = new();

        /// <summary>Gets or sets the edge IDs that were traversed.</summary>
        public List<int> EdgesTraversed { get; set; } = new();
    }

    /// <summary>
    /// Result of graph minor check: does host graph G contain minor H?
    /// </summary>
    public class MinorCheckResult
    {
        /// <summary>Gets or sets whether the host graph contains the minor.</summary>
        public bool HasMinor { get; set; }

        /// <summary>Gets or sets the vertex mapping (host vertex -> minor vertex), null if no minor.</summary>
        public Dictionary<int, int>? VertexMapping { get; set; }

        /// <summary>Gets or sets an explanation message.</summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// Result of link prediction scoring for a vertex pair.
    /// </summary>
    public class LinkPredictionScores
    {
        /// <summary>Gets or sets the first vertex ID.</summary>
        public int VertexU { get; set; }

        /// <summary>Gets or sets the second vertex ID.</summary>
        public int VertexV { get; set; }

        /// <summary>Gets or sets the number of common neighbors.</summary>
        public int CommonNeighbors { get; set; }

        /// <summary>Gets or sets the Jaccard coefficient.</summary>
        public double JaccardCoefficient { get; set; }

        /// <summary>Gets or sets the Adamic-Adar index.</summary>
        public double AdamicAdarIndex { get; set; }

        /// <summary>Gets or sets the resource allocation index.</summary>
        public double ResourceAllocationIndex { get; set; }

        /// <summary>Gets or sets the preferential attachment score.</summary>
        public int PreferentialAttachment { get; set; }
    }

    /// <summary>
    /// Result of graph edit distance computation (WL hash approximation).
    /// </summary>
    public class GraphEditDistanceResult
    {
        /// <summary>Gets or sets the Weisfeiler-Leman hash distance.</summary>
        public double Distance { get; set; }

        /// <summary>Gets or sets whether graphs are structurally identical by WL test.</summary>
        public bool StructurallyIdentical { get; set; }

        /// <summary>Gets or sets the WL hash of the first graph.</summary>
        public string WLHash1 { get; set; }

        /// <summary>Gets or sets the WL hash of the second graph.</summary>
        public string WLHash2 { get; set; }
    }

    /// <summary>
    /// Anomaly score for a single vertex.
    /// </summary>
    public class AnomalyScore
    {
        /// <summary>Gets or sets the vertex ID.</summary>
        public int VertexId { get; set; }

        /// <summary>Gets or sets the anomaly score. Higher = more anomalous.</summary>
        public double Score { get; set; }

        /// <summary>Gets or sets the degree z-score.</summary>
        public double DegreeZScore { get; set; }

        /// <summary>Gets or sets the clustering coefficient z-score.</summary>
        public double ClusteringZScore { get; set; }

        /// <summary>Gets or sets a human-readable reason for the score.</summary>
        public string Reason { get; set; }
    }

    /// <summary>
    /// Feature vector for a vertex used in anomaly detection.
    /// </summary>
    public class VertexFeatures
    {
        /// <summary>Gets or sets the degree of the vertex.</summary>
        public int Degree { get; set; }

        /// <summary>Gets or sets the local clustering coefficient.</summary>
        public double ClusteringCoeff { get; set; }
    }

    /// <summary>
    /// Edge betweenness anomaly score.
    /// </summary>
    public class EdgeAnomalyScore
    {
        /// <summary>Gets or sets the edge ID.</summary>
        public int EdgeId { get; set; }

        /// <summary>Gets or sets the betweenness score.</summary>
        public double BetweennessScore { get; set; }

        /// <summary>Gets or sets whether this edge is a bridge (removal disconnects graph).</summary>
        public bool IsBridge { get; set; }
    }

    /// <summary>
    /// Influence maximization result: seed sets and expected spread.
    /// </summary>
    public class InfluenceMaximizationResult
    {
        /// <summary>Gets or sets the selected seed vertex IDs.</summary>
        public List<int> SeedSet { get; set; } = new();

        /// <summary>Gets or sets the expected influence spread.</summary>
        public double ExpectedInfluence { get; set; }
    }
}
