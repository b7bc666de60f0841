/*
 * Flags vertices and edges whose graph structure stands out. Vertex scoring first computes a
 * degree and clustering coefficient for every vertex. It then rates each vertex by z-scores
 * against its neighbours or the whole graph, or by a density ratio over feature distances, and
 * keeps scores above a threshold, sorted descending. Edge scoring runs a BFS shortest-path count
 * to get edge betweenness and a DFS low-link pass to find bridges, then merges them into a
 * percentile-filtered report. Community misfits use a caller-supplied vertex-to-community map; no
 * state is kept between calls, and each public method rebuilds the adjacency lists from the graph.
 */
using System.Linq;
using IgraphMcp.Models;

namespace IgraphMcp.Services.Analytics;

/// <summary>
/// Service for detecting structural anomalies in graphs.
/// 
/// STRUCTURAL ANOMALIES (this module):
/// - Vertices with unusual topological properties (high/low degree)
/// - Vertices with unexpected neighborhood structure (low clustering for degree)
/// - Edges with extreme centrality (high betweenness - likely bridges)
/// - Vertices that don't fit their community structure
/// 
/// ATTRIBUTE ANOMALIES (not implemented - graphs have no attributes):
/// Would require vertex/edge attributes
/// </summary>
public class AnomalyDetectionService
{
    /// <summary>
    /// Detect vertices with structural anomalies based on local z-scores
    /// Anomaly score = how much a vertex's local structure differs from its neighborhood
    /// </summary>
    public List<VertexAnomalyScore> DetectStructuralAnomalies(
        Graph graph,
        double threshold = 2.0,
        int minNeighbors = 3,
        AnomalyMethod method = AnomalyMethod.LocalZScore)
    {
        var anomalies = new List<VertexAnomalyScore>();
        // The adjacency lists are keyed by vertex id; every vertex looked up below must have an
        // entry, or the dictionary indexer throws KeyNotFoundException.
        var adjList = graph.GetAdjacencyList();
        
        // Compute vertex features
        var vertexFeatures = graph.Vertices.ToDictionary(
            v => v.Id,
            v => ComputeVertexFeatures(v.Id, adjList));
        
        // Compute global statistics for fallback
        var globalStats = ComputeGlobalStatistics(vertexFeatures.Values);
        
        // Features for all vertices are computed before this loop because the local scorers read
        // the neighbours' features, not just the vertex's own.
        foreach (var v in graph.Vertices)
        {
            var neighbors = adjList[v.Id];
            var vFeatures = vertexFeatures[v.Id];
            
            // Stays null only when the LOF scorer declines to score: too few neighbours, no
            // scorable neighbours, or a near-zero density.
            VertexAnomalyScore? anomaly = null;
            
            // Any unlisted method value falls through to the local z-score, the same as the
            // default argument.
            switch (method)
            {
                case AnomalyMethod.LocalZScore:
                    anomaly = ComputeLocalZScore(v.Id, vFeatures, neighbors, vertexFeatures, globalStats, minNeighbors);
                    break;
                    
                case AnomalyMethod.GlobalZScore:
                    anomaly = ComputeGlobalZScore(v.Id, vFeatures, globalStats);
                    break;
                    
                case AnomalyMethod.LocalOutlierFactor:
                    anomaly = ComputeLOFScore(v.Id, vFeatures, neighbors, vertexFeatures, adjList, minNeighbors);
                    break;
                    
                default:
                    anomaly = ComputeLocalZScore(v.Id, vFeatures, neighbors, vertexFeatures, globalStats, minNeighbors);
                    break;
            }
            
            // The comparison is strict, so a score equal to the threshold is dropped. The same
            // threshold applies to LOF ratios, so with the default 2.0 a vertex needs LOF above 2
            // to be kept.
            if (anomaly != null && anomaly.AnomalyScore > threshold)
            {
                anomalies.Add(anomaly);
            }
        }
        
        return anomalies
            .OrderByDescending(a => a.AnomalyScore)
            .ToList();
    }
    
    /// <summary>
    /// Detect vertices far from global average (not just local neighborhood)
    /// </summary>
    public List<VertexAnomalyScore> DetectGlobalAnomalies(
        Graph graph,
        double threshold = 2.5)
    {
        // The minNeighbors value 3 is passed only to fill the parameter; the global z-score path
        // never reads it.
        return DetectStructuralAnomalies(graph, threshold, 3, AnomalyMethod.GlobalZScore);
    }
    
    // ============================================================================
    // EDGE BETWEENNESS (Better bridge detection)
    // ============================================================================
    
    /// <summary>
    /// Compute edge betweenness centrality for all edges
    /// Edges with extremely high betweenness are critical bridges
    /// </summary>
    public Dictionary<int, double> ComputeEdgeBetweenness(Graph graph)
    {
        // Every edge starts at zero, so edges that lie on no shortest path still appear in the
        // result.
        var betweenness = graph.Edges.ToDictionary(e => e.Id, e => 0.0);
        var vertexIds = graph.Vertices.Select(v => v.Id).ToList();
        var adjList = graph.GetAdjacencyList();
        
        // Map (source, target) to edge id
        var edgeLookup = new Dictionary<(int, int), int>();
        // In undirected graphs both orientations map to the same id, so the predecessor walk finds
        // the edge whichever way it was traversed. With parallel edges the later id overwrites the
        // earlier, so only that id collects credit.
        foreach (var e in graph.Edges)
        {
            edgeLookup[(e.Source, e.Target)] = e.Id;
            if (!graph.IsDirected)
            {
                edgeLookup[(e.Target, e.Source)] = e.Id;
            }
        }
        
        // BFS-based edge betweenness (like Brandes for edges)
        foreach (var source in vertexIds)
        {
            // All per-source state is rebuilt for each source, so one source's counts never leak
            // into the next.
            var stack = new Stack<int>();
            var predecessors = new Dictionary<int, List<int>>();
            var sigma = new Dictionary<int, double>(); // Number of shortest paths
            var dist = new Dictionary<int, int>();
            var delta = new Dictionary<int, double>();
            
            foreach (var v in vertexIds)
            {
                predecessors[v] = new List<int>();
                sigma[v] = 0;
                dist[v] = -1;
                delta[v] = 0;
            }
            
            sigma[source] = 1;
            dist[source] = 0;
            var queue = new Queue<int>();
            queue.Enqueue(source);
            
            // Plain BFS without weights: each edge counts as one step, and the stack receives
            // vertices in nondecreasing distance order.
            while (queue.Count > 0)
            {
                var v = queue.Dequeue();
                stack.Push(v);
                
                foreach (var w in adjList[v])
                {
                    if (dist[w] < 0)
                    {
                        queue.Enqueue(w);
                        dist[w] = dist[v] + 1;
                    }
                    
                    // This runs also for vertices just discovered above, so sigma[w] sums the path
                    // counts of all predecessors one level closer. Two predecessors with sigma 1
                    // each give sigma[w] = 2.
                    if (dist[w] == dist[v] + 1)
                    {
                        sigma[w] += sigma[v];
                        predecessors[w].Add(v);
                    }
                }
            }
            
            // Popping the stack visits the farthest vertices first, so delta[w] is complete before
            // it is pushed back to w's predecessors.
            while (stack.Count > 0)
            {
                var w = stack.Pop();
                foreach (var v in predecessors[w])
                {
                    // The share of dependency flowing over edge v–w. Example: sigma[v]=1,
                    // sigma[w]=2, delta[w]=0 gives 0.5.
                    var contribution = (sigma[v] / sigma[w]) * (1 + delta[w]);
                    delta[v] += contribution;
                    
                    // Update edge betweenness
                    var edgeKey = (v, w);
                    if (edgeLookup.TryGetValue(edgeKey, out var edgeId))
                    {
                        betweenness[edgeId] += contribution;
                    }
                }
            }
        }
        
        // Normalize for undirected graphs
        if (!graph.IsDirected)
        {
            // Each unordered vertex pair is counted once from each endpoint as source, so
            // undirected totals are halved. The keys are copied first so that values can be
            // rewritten inside the loop.
            foreach (var edgeId in betweenness.Keys.ToList())
            {
                betweenness[edgeId] /= 2.0;
            }
        }
        
        return betweenness;
    }
    
    /// <summary>
    /// Find true structural bridges using a depth-first search (discovery and low-link times)
    /// An edge is a bridge if removing it disconnects the graph
    /// </summary>
    public List<int> FindTrueBridges(Graph graph)
    {
        // Throws ArgumentException for directed graphs; DetectHighBetweennessEdges therefore calls
        // this only for undirected ones.
        if (graph.IsDirected)
            throw new ArgumentException("Bridge detection requires undirected graph");
            
        var bridges = new List<int>();
        var adjList = graph.GetAdjacencyList();
        // Keys are (smaller id, larger id), so a tree edge matches regardless of the order in
        // which its endpoints are traversed.
        var edgeLookup = BuildEdgeLookup(graph);
        
        var visited = new HashSet<int>();
        var disc = new Dictionary<int, int>();
        var low = new Dictionary<int, int>();
        var time = 0;
        
        void DFS(int u, int parent)
        {
            visited.Add(u);
            // disc is the visit order. low starts there and later drops to the earliest discovery
            // time reachable through a back edge from the subtree.
            disc[u] = low[u] = time++;
            var parentEdgeSkipped = false;
            
            foreach (var v in adjList[u])
            {
                if (!visited.Contains(v))
                {
                    DFS(v, u);
                    // Runs after the child's subtree is fully explored, so low[v] is final at this
                    // point.
                    low[u] = Math.Min(low[u], low[v]);
                    
                    // tree edge u-v is a bridge if no back edge from v's subtree to u's ancestors
                    if (low[v] > disc[u])
                    {
                        var edgeKey = (Math.Min(u, v), Math.Max(u, v));
                        if (edgeLookup.TryGetValue(edgeKey, out var edgeId))
                        {
                            bridges.Add(edgeId);
                        }
                    }
                }
                else if (v == parent && !parentEdgeSkipped)
                {
                    // Only the tree edge to the parent is skipped; a second, parallel edge to the
                    // parent counts as a back edge.
                    parentEdgeSkipped = true;
                }
                else
                {
                    // The neighbour is already visited and this is not the skipped parent edge, so
                    // it is a back edge; the neighbour's discovery time can lower u's low value.
                    low[u] = Math.Min(low[u], disc[v]);
                }
            }
        }
        
        // Starting a DFS from each unvisited vertex covers every connected component; -1 marks a
        // root with no parent.
        foreach (var v in graph.Vertices)
        {
            if (!visited.Contains(v.Id))
            {
                DFS(v.Id, -1);
            }
        }
        
        return bridges;
    }
    
    /// <summary>
    /// Find edges with unusually high betweenness (anomalous bridges)
    /// Compares to distribution of all edge betweenness scores
    /// </summary>
    public List<EdgeAnomalyScore> DetectHighBetweennessEdges(
        Graph graph,
        double percentileThreshold = 95.0,
        bool includeTrueBridgeFlag = true)
    {
        var betweenness = ComputeEdgeBetweenness(graph);
        
        // A graph with no edges returns an empty list before any percentile indexing.
        if (betweenness.Count == 0)
            return new List<EdgeAnomalyScore>();
        
        // Bridge flags are computed only for undirected graphs, since FindTrueBridges throws on
        // directed ones; otherwise every IsTrueBridge is false.
        var trueBridges = includeTrueBridgeFlag && !graph.IsDirected 
            ? FindTrueBridges(graph).ToHashSet() 
            : new HashSet<int>();
        
        // Compute statistics
        var scores = betweenness.Values.OrderBy(v => v).ToList();
        // The cast truncates. Example: 20 scores at 95 gives index 19, the largest score; 100
        // gives 20, which the next line clamps to 19.
        var thresholdIndex = (int)(scores.Count * percentileThreshold / 100.0);
        var thresholdValue = scores[Math.Min(thresholdIndex, scores.Count - 1)];
        
        // Compute mean and std for z-score
        var mean = scores.Average();
        // Population standard deviation over all edges; a single edge uses 1.0, which gives it a
        // z-score of 0.
        var std = scores.Count > 1
            ? Math.Sqrt(scores.Average(x => Math.Pow(x - mean, 2)))
            : 1.0;
        
        // The filter uses >=, so every edge tied with the threshold value is included.
        return betweenness
            .Where(kv => kv.Value >= thresholdValue)
            .Select(kv =>
            {
                // Looks up the edge by id with a linear scan, once for each reported edge.
                var edge = graph.Edges.First(e => e.Id == kv.Key);
                return new EdgeAnomalyScore
                {
                    EdgeId = kv.Key,
                    Source = edge.Source,
                    Target = edge.Target,
                    BetweennessScore = kv.Value,
                    BetweennessZScore = std > 0 ? (kv.Value - mean) / std : 0,
                    IsTrueBridge = trueBridges.Contains(kv.Key),
                    Percentile = 100.0 * scores.Count(s => s <= kv.Value) / scores.Count
                };
            })
            .OrderByDescending(e => e.BetweennessScore)
            .ToList();
    }
    
    // ============================================================================
    // COMMUNITY-BASED ANOMALIES
    // ============================================================================
    
    /// <summary>
    /// Detect vertices that don't fit their community structure
    /// These are "misplaced" members with few internal edges
    /// </summary>
    public List<VertexAnomalyScore> DetectCommunityMisfits(
        Graph graph,
        Dictionary<int, int> communityAssignment,
        double threshold = 0.5)
    {
        // A vertex is counted when the share of its neighbours in its own community falls below
        // the threshold; the score is one minus that share.
        var anomalies = new List<VertexAnomalyScore>();
        var adjList = graph.GetAdjacencyList();
        
        foreach (var v in graph.Vertices)
        {
            var neighbors = adjList[v.Id];
            // Isolated vertices are skipped, which also keeps the ratio below from dividing by
            // zero.
            if (neighbors.Count == 0)
                continue;
            
            // Vertices missing from the map become -1 and are skipped; any negative community id
            // is skipped in the same way.
            var vCommunity = communityAssignment.GetValueOrDefault(v.Id, -1);
            if (vCommunity < 0)
                continue;
            
            // Count internal vs external edges
            var internalEdges = 0;
            var externalEdges = 0;
            
            foreach (var neighbor in neighbors)
            {
                // Neighbours missing from the map get -1, which never equals a valid vCommunity,
                // so they count as external.
                var nCommunity = communityAssignment.GetValueOrDefault(neighbor, -1);
                if (nCommunity == vCommunity)
                    internalEdges++;
                else
                    externalEdges++;
            }
            
            var internalRatio = (double)internalEdges / neighbors.Count;
            
            // Example: 1 internal neighbour out of 4 gives 0.25, which is below 0.5, so the vertex
            // is reported with score 0.75.
            if (internalRatio < threshold)
            {
                anomalies.Add(new VertexAnomalyScore
                {
                    VertexId = v.Id,
                    AnomalyScore = 1.0 - internalRatio,
                    Features = new Dictionary<string, double>
                    {
                        ["InternalRatio"] = internalRatio,
                        ["InternalEdges"] = internalEdges,
                        ["ExternalEdges"] = externalEdges,
                        ["Community"] = vCommunity
                    },
                    Reason = $"Only {internalRatio:P0} of edges within community {vCommunity}"
                });
            }
        }
        
        return anomalies.OrderByDescending(a => a.AnomalyScore).ToList();
    }
    
    // ============================================================================
    // PRIVATE: Feature Computation and Anomaly Scoring
    // ============================================================================
    
    private VertexFeatures ComputeVertexFeatures(int vertexId, Dictionary<int, List<int>> adjList)
    {
        // Degree is the length of the adjacency list, so any repeated entries count separately.
        var neighbors = adjList[vertexId];
        var degree = neighbors.Count;
        
        // Compute clustering coefficient
        double clustering = 0;
        if (degree >= 2)
        {
            var triangles = 0;
            // Counts neighbour pairs that are themselves adjacent. Each Contains call is a list
            // scan, so the cost grows roughly with the cube of the degree.
            for (int i = 0; i < neighbors.Count; i++)
            {
                for (int j = i + 1; j < neighbors.Count; j++)
                {
                    if (adjList[neighbors[i]].Contains(neighbors[j]))
                        triangles++;
                }
            }
            // Divides by the number of neighbour pairs. Example: degree 3 and one linked pair
            // gives 2·1/(3·2) ≈ 0.333. Vertices with degree below 2 keep 0.
            clustering = 2.0 * triangles / (degree * (degree - 1));
        }
        
        return new VertexFeatures
        {
            Degree = degree,
            ClusteringCoeff = clustering
        };
    }
    
    private GlobalStatistics ComputeGlobalStatistics(IEnumerable<VertexFeatures> features)
    {
        var featureList = features.ToList();
        
        // With no vertices all statistics stay zero, and the global z-scores then come out as 0.
        if (featureList.Count == 0)
            return new GlobalStatistics();
        
        var degreeVals = featureList.Select(f => (double)f.Degree).ToList();
        var clusterVals = featureList.Select(f => f.ClusteringCoeff).ToList();
        
        // Uses population standard deviations, unlike the sample deviation used for
        // neighbourhoods.
        return new GlobalStatistics
        {
            MeanDegree = degreeVals.Average(),
            StdDegree = StandardDeviation(degreeVals),
            MeanClustering = clusterVals.Average(),
            StdClustering = StandardDeviation(clusterVals)
        };
    }
    
    private VertexAnomalyScore? ComputeLocalZScore(
        int vertexId,
        VertexFeatures vFeatures,
        List<int> neighbors,
        Dictionary<int, VertexFeatures> allFeatures,
        GlobalStatistics globalStats,
        int minNeighbors)
    {
        // Too few neighbours makes local statistics unreliable, so these vertices are scored
        // against the whole graph instead.
        if (neighbors.Count < minNeighbors)
        {
            // Fallback to global z-score
            return ComputeGlobalZScore(vertexId, vFeatures, globalStats);
        }
        
        // Local neighborhood statistics
        var neighborFeatures = neighbors.Select(n => allFeatures[n]).ToList();
        
        // Example: the vertex has degree 10 and its neighbour degrees are 3, 4 and 5. The mean is
        // 4 and the sample deviation is 1, so the degree z-score is 6.
        var meanDeg = neighborFeatures.Average(f => f.Degree);
        var meanClust = neighborFeatures.Average(f => f.ClusteringCoeff);
        // Use sample standard deviation (n-1) with minimum threshold to avoid extreme z-scores
        var stdDeg = SampleStandardDeviation(neighborFeatures.Select(f => (double)f.Degree));
        var stdClust = SampleStandardDeviation(neighborFeatures.Select(f => f.ClusteringCoeff));
        
        // Use global stats if local std is too small
        if (stdDeg < 1e-10) stdDeg = globalStats.StdDegree;
        if (stdClust < 1e-10) stdClust = globalStats.StdClustering;
        
        var zScoreDeg = stdDeg > 0 ? (vFeatures.Degree - meanDeg) / stdDeg : 0;
        var zScoreClust = stdClust > 0 ? (vFeatures.ClusteringCoeff - meanClust) / stdClust : 0;
        
        // Combined anomaly score (Euclidean distance)
        var anomalyScore = Math.Sqrt(zScoreDeg * zScoreDeg + zScoreClust * zScoreClust);
        
        return new VertexAnomalyScore
        {
            VertexId = vertexId,
            AnomalyScore = anomalyScore,
            Features = new Dictionary<string, double>
            {
                ["Degree"] = vFeatures.Degree,
                ["ClusteringCoeff"] = vFeatures.ClusteringCoeff,
                ["DegreeZScore"] = zScoreDeg,
                ["ClusteringZScore"] = zScoreClust,
                ["NeighborCount"] = neighbors.Count
            },
            Reason = $"Local: degree z={zScoreDeg:F2}, clustering z={zScoreClust:F2}"
        };
    }
    
    /// <summary>
    /// Never returns null, so every vertex gets a score on this path.
    /// </summary>
    private VertexAnomalyScore ComputeGlobalZScore(
        int vertexId,
        VertexFeatures vFeatures,
        GlobalStatistics globalStats)
    {
        var zScoreDeg = globalStats.StdDegree > 0
            ? (vFeatures.Degree - globalStats.MeanDegree) / globalStats.StdDegree
            : 0;
        
        var zScoreClust = globalStats.StdClustering > 0
            ? (vFeatures.ClusteringCoeff - globalStats.MeanClustering) / globalStats.StdClustering
            : 0;
        
        var anomalyScore = Math.Sqrt(zScoreDeg * zScoreDeg + zScoreClust * zScoreClust);
        
        return new VertexAnomalyScore
        {
            VertexId = vertexId,
            AnomalyScore = anomalyScore,
            Features = new Dictionary<string, double>
            {
                ["Degree"] = vFeatures.Degree,
                ["ClusteringCoeff"] = vFeatures.ClusteringCoeff,
                ["DegreeZScore"] = zScoreDeg,
                ["ClusteringZScore"] = zScoreClust
            },
            Reason = $"Global: degree z={zScoreDeg:F2}, clustering z={zScoreClust:F2}"
        };
    }
    
    /// <summary>
    /// Local Outlier Factor (LOF) - density-based anomaly detection
    /// Measures how isolated a point is relative to its neighbors
    /// </summary>
    private VertexAnomalyScore? ComputeLOFScore(
        int vertexId,
        VertexFeatures vFeatures,
        List<int> neighbors,
        Dictionary<int, VertexFeatures> allFeatures,
        Dictionary<int, List<int>> adjList,
        int minNeighbors)
    {
        // Returns null rather than falling back, so low-degree vertices are never reported by LOF.
        if (neighbors.Count < minNeighbors)
            return null;
        
        // Compute local reachability density (inverse of average distance to neighbors)
        var lrdV = ComputeLocalReachabilityDensity(vertexId, neighbors, allFeatures);
        
        // Compute LRD for neighbors that have enough neighbors themselves
        var neighborLRDs = new List<double>();
        // Only neighbours with at least minNeighbors neighbours of their own add a density to the
        // average.
        foreach (var n in neighbors)
        {
            var nNeighbors = adjList[n];
            if (nNeighbors.Count >= minNeighbors)
            {
                neighborLRDs.Add(ComputeLocalReachabilityDensity(n, nNeighbors, allFeatures));
            }
        }
        
        // A density this small would make the ratio explode, so the vertex is left unscored.
        // ComputeLocalReachabilityDensity floors each distance, so lrdV is never that small for a
        // non-empty list.
        if (neighborLRDs.Count == 0 || lrdV < 1e-10)
            return null;
        
        // LOF = average(LRD(neighbors)) / LRD(v)
        // LOF > 1 indicates outlier
        var avgNeighborLRD = neighborLRDs.Average();
        // Above 1 means v's features lie farther from its neighbours than theirs do from their own
        // neighbours. Example: neighbour average 0.8 and lrdV 0.4 gives 2.0.
        var lof = avgNeighborLRD / lrdV;
        
        return new VertexAnomalyScore
        {
            VertexId = vertexId,
            AnomalyScore = lof,
            Features = new Dictionary<string, double>
            {
                ["Degree"] = vFeatures.Degree,
                ["ClusteringCoeff"] = vFeatures.ClusteringCoeff,
                ["LocalReachabilityDensity"] = lrdV,
                ["LOF"] = lof
            },
            Reason = $"LOF={lof:F2} (>1 indicates outlier)"
        };
    }
    
    private double ComputeLocalReachabilityDensity(
        int vertexId,
        List<int> neighbors,
        Dictionary<int, VertexFeatures> allFeatures)
    {
        // The density is the neighbour count divided by the summed feature distance. Example:
        // distances 1 and 3 give 2/4 = 0.5.
        if (neighbors.Count == 0)
            return 0;
        
        var vFeatures = allFeatures[vertexId];
        
        double totalDist = 0;
        foreach (var n in neighbors)
        {
            var nFeatures = allFeatures[n];
            // Feature distance (Euclidean)
            var dist = FeatureDistance(vFeatures, nFeatures);
            // Flooring each distance at 0.1 caps the density at 10.
            totalDist += Math.Max(dist, 0.1); // Avoid division by zero
        }
        
        return neighbors.Count / totalDist;
    }
    
    private double FeatureDistance(VertexFeatures a, VertexFeatures b)
    {
        var dDeg = a.Degree - b.Degree;
        var dClust = a.ClusteringCoeff - b.ClusteringCoeff;
        // The clustering difference is weighted by 100 under the root, which scales it by 10
        // against degree. Example: degree difference 2 and clustering difference 0.3 give
        // sqrt(4+9) ≈ 3.61.
        return Math.Sqrt(dDeg * dDeg + dClust * dClust * 100); // Scale clustering
    }
    
    private Dictionary<(int, int), int> BuildEdgeLookup(Graph graph)
    {
        var lookup = new Dictionary<(int, int), int>();
        foreach (var e in graph.Edges)
        {
            // Unordered key, so (a,b) and (b,a) collide; with parallel edges the last id wins.
            var key = (Math.Min(e.Source, e.Target), Math.Max(e.Source, e.Target));
            lookup[key] = e.Id;
        }
        return lookup;
    }
    
    /// <summary>
    /// Population deviation (divides by n); an empty input returns 0.
    /// </summary>
    private double StandardDeviation(IEnumerable<double> values)
    {
        var valList = values.ToList();
        if (valList.Count == 0)
            return 0;
        
        var mean = valList.Average();
        var sumSquaredDiffs = valList.Average(x => Math.Pow(x - mean, 2));
        return Math.Sqrt(sumSquaredDiffs);
    }
    
    /// <summary>
    /// Sample standard deviation (n-1) - better for small samples
    /// </summary>
    private double SampleStandardDeviation(IEnumerable<double> values)
    {
        var valList = values.ToList();
        // Fewer than two values have no sample spread, so 0 is returned, which triggers the global
        // fallback in ComputeLocalZScore.
        if (valList.Count <= 1)
            return 0;
        
        var mean = valList.Average();
        var sumSquaredDiffs = valList.Sum(x => Math.Pow(x - mean, 2));
        return Math.Sqrt(sumSquaredDiffs / (valList.Count - 1));
    }
}

// ============================================================================
// Supporting Types
// ============================================================================

public class VertexFeatures
{
    /// <summary>
    /// The degree and clustering coefficient form the whole feature vector used by every vertex
    /// scorer.
    /// </summary>
    public int Degree { get; set; }
    public double ClusteringCoeff { get; set; }
}

/// <summary>
/// Defaults of zero stand for an empty graph, which makes every global z-score 0.
/// </summary>
public class GlobalStatistics
{
    public double MeanDegree { get; set; }
    public double StdDegree { get; set; }
    public double MeanClustering { get; set; }
    public double StdClustering { get; set; }
}

public class VertexAnomalyScore
{
    public int VertexId { get; set; }
    public double AnomalyScore { get; set; }
    /// <summary>
    /// The keys vary by method: local z adds NeighborCount, LOF adds density and LOF, and community
    /// misfits use their own set.
    /// </summary>
    public Dictionary<string, double> Features { get; set; } = new();
    public string Reason { get; set; } = "";
}

/// <summary>
/// Percentile is the share of all edge scores at or below this edge's score; IsTrueBridge is false
/// whenever bridge flags were not computed.
/// </summary>
public class EdgeAnomalyScore
{
    public int EdgeId { get; set; }
    public int Source { get; set; }
    public int Target { get; set; }
    public double BetweennessScore { get; set; }
    public double BetweennessZScore { get; set; }
    public double Percentile { get; set; }
    public bool IsTrueBridge { get; set; }
}
