/*
 * Compares two graphs with several independent measures and can also estimate the edit cost of
 * turning one graph into the other. Spectral distance builds each graph's Laplacian matrix and
 * extracts its eigenvalues through repeated QR steps. Degree distance compares sorted degree
 * lists. The Weisfeiler-Lehman methods repeatedly relabel each vertex from its own label and its
 * neighbours' labels, then hash the results into a fingerprint or count them into histograms. Edit
 * distance enumerates every vertex mapping when both graphs have at most eight vertices and
 * otherwise matches vertices greedily by degree; either way the mapping is scored by one shared
 * cost function. No state is kept between calls.
 */
using IgraphMcp.Models;

namespace IgraphMcp.Services.Analytics;

/// <summary>
/// Service for computing approximate structural similarity and edit distance between graphs.
/// Uses spectral methods and approximation algorithms - NOT exact isomorphism.
/// </summary>
public class GraphSimilarityService
{
    /// <summary>
    /// Computes spectral distance between two graphs based on eigenvalue spectra.
    /// </summary>
    public SpectralDistanceResult ComputeSpectralDistance(Graph g1, Graph g2)
    {
        // Both spectra come back sorted ascending, which the padding step and the index-by-index
        // comparison below rely on.
        var spectrum1 = ComputeLaplacianEigenvalues(g1);
        var spectrum2 = ComputeLaplacianEigenvalues(g2);

        var maxLength = Math.Max(spectrum1.Length, spectrum2.Length);
        // Zeros are put before the ascending spectrum. The smaller graph is treated as having
        // extra zero eigenvalues, which matches isolated vertices. For example, {0,1,3} against
        // {0,0,2,4} compares {0,0,1,3} with {0,0,2,4}.
        var padded1 = PadArray(spectrum1, maxLength);
        var padded2 = PadArray(spectrum2, maxLength);

        double euclideanDistance = 0;
        for (int i = 0; i < maxLength; i++)
        {
            euclideanDistance += Math.Pow(padded1[i] - padded2[i], 2);
        }
        euclideanDistance = Math.Sqrt(euclideanDistance);

        var norm1 = Math.Sqrt(padded1.Sum(x => x * x));
        var norm2 = Math.Sqrt(padded2.Sum(x => x * x));
        // Scaling by the larger spectrum's norm makes graphs of different sizes comparable. When
        // either norm is zero, as for an empty or edgeless graph whose eigenvalues are all zero,
        // the unscaled distance is returned.
        var normalizedDistance = norm1 > 0 && norm2 > 0
            ? euclideanDistance / Math.Max(norm1, norm2)
            : euclideanDistance;

        // The unpadded spectra are returned, so each array's length equals its graph's vertex
        // count.
        return new SpectralDistanceResult
        {
            L2Distance = euclideanDistance,
            NormalizedDistance = normalizedDistance,
            Eigenvalues1 = spectrum1,
            Eigenvalues2 = spectrum2
        };
    }

    /// <summary>
    /// Builds the Laplacian matrix, with the degree on the diagonal and -1 for each adjacent pair,
    /// then reads its eigenvalues; rows and columns follow the order of graph.Vertices. Empty and
    /// single-vertex graphs are answered directly. For a path a-b-c the rows are [1,-1,0],
    /// [-1,2,-1] and [0,-1,1], and the eigenvalues are 0, 1 and 3.
    /// </summary>
    private double[] ComputeLaplacianEigenvalues(Graph graph)
    {
        if (graph.VertexCount == 0)
            return Array.Empty<double>();

        if (graph.VertexCount == 1)
            return new[] { 0.0 };

        var n = graph.VertexCount;
        var adjList = graph.GetAdjacencyList();
        // Maps each vertex id to its matrix row; ToDictionary throws if two vertices share an id.
        var vertexIndex = graph.Vertices.Select((v, idx) => (v.Id, idx)).ToDictionary(x => x.Id, x => x.idx);

        var matrix = new double[n, n];

        foreach (var vertex in graph.Vertices)
        {
            var i = vertexIndex[vertex.Id];
            var neighbors = adjList[vertex.Id];

            matrix[i, i] = neighbors.Count;

            foreach (var neighborId in neighbors)
            {
                var j = vertexIndex[neighborId];
                matrix[i, j] = -1.0;
            }
        }

        return ComputeEigenvaluesQR(matrix, maxIterations: 100);
    }

    /// <summary>
    /// Runs unshifted QR iteration: each step factors A into Q and R and forms R·Q, which is
    /// similar to A and so keeps its eigenvalues while the off-diagonal entries tend toward zero
    /// for symmetric input. The diagonal of the last matrix is returned sorted ascending.
    /// </summary>
    private double[] ComputeEigenvaluesQR(double[,] matrix, int maxIterations)
    {
        var n = matrix.GetLength(0);
        // Works on a copy, so the caller's matrix is left unchanged.
        var A = (double[,])matrix.Clone();

        for (int iter = 0; iter < maxIterations; iter++)
        {
            var (Q, R) = QRDecomposition(A);
            A = MultiplyMatrices(R, Q);

            double offDiagonalSum = 0;
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    if (i != j)
                        offDiagonalSum += Math.Abs(A[i, j]);
                }
            }

            // Stops once the summed absolute off-diagonal entries fall below 1e-10; otherwise the
            // loop ends after maxIterations and the diagonal holds only approximations.
            if (offDiagonalSum < 1e-10)
                break;
        }

        var eigenvalues = new double[n];
        for (int i = 0; i < n; i++)
        {
            eigenvalues[i] = A[i, i];
        }

        return eigenvalues.OrderBy(x => x).ToArray();
    }

    /// <summary>
    /// Computes degree sequence distance between two graphs.
    /// </summary>
    public double DegreeSequenceDistance(Graph g1, Graph g2)
    {
        var seq1 = GetDegreeSequence(g1);
        var seq2 = GetDegreeSequence(g2);

        // Shorter sequences get leading zeros, as with the spectra. Degrees {1,1,2} against
        // {1,1,1,1} compare {0,1,1,2} with {1,1,1,1}; the squared differences are 1+0+0+1, giving
        // a distance of sqrt(2), about 1.41.
        var maxLength = Math.Max(seq1.Length, seq2.Length);
        var padded1 = PadArray(seq1, maxLength);
        var padded2 = PadArray(seq2, maxLength);

        double distance = 0;
        for (int i = 0; i < maxLength; i++)
        {
            distance += Math.Pow(padded1[i] - padded2[i], 2);
        }

        return Math.Sqrt(distance);
    }

    private double[] GetDegreeSequence(Graph graph)
    {
        if (graph.VertexCount == 0)
            return Array.Empty<double>();

        // Degrees come from adjacency-list lengths and are sorted ascending, so vertex order and
        // ids do not affect the result.
        return graph.GetAdjacencyList().Values.Select(v => (double)v.Count).OrderBy(x => x).ToArray();
    }

    /// <summary>
    /// Computes Weisfeiler-Lehman hash for quick structural comparison.
    /// </summary>
    public string WeisfeilerLehmanHash(Graph graph, int iterations = 3, bool useVertexLabels = false)
    {
        // An empty graph gets a fixed marker instead of a hash, so two empty graphs still compare
        // equal.
        if (graph.VertexCount == 0)
            return "empty";

        var adjList = graph.GetAdjacencyList();

        // Initial labels are vertex degrees, or the vertex's "label" attribute when
        // useVertexLabels is set and the attribute is present; a null attribute value falls back
        // to the degree.
        var labels = graph.Vertices.ToDictionary(
            v => v.Id,
            v => useVertexLabels && v.Attributes.ContainsKey("label")
                ? v.Attributes["label"]?.ToString() ?? adjList[v.Id].Count.ToString()
                : adjList[v.Id].Count.ToString()
        );

        for (int iter = 0; iter < iterations; iter++)
        {
            // New labels go into a separate dictionary, so every vertex in a round is relabelled
            // from the previous round's labels and never from ones already updated in this round.
            var newLabels = new Dictionary<int, string>();

            foreach (var vertex in graph.Vertices)
            {
                // Sorting the neighbour labels makes the composite independent of adjacency-list
                // order.
                var neighborLabels = adjList[vertex.Id]
                    .Select(neighborId => labels[neighborId])
                    .OrderBy(l => l);
                // A vertex of degree 2 whose neighbours have degrees 3 and 1 builds the composite
                // "2|1,3" in the first round, which CompressLabel then shortens.
                var composite = labels[vertex.Id] + "|" + string.Join(",", neighborLabels);
                newLabels[vertex.Id] = CompressLabel(composite);
            }

            labels = newLabels;
        }

        // Sorting the final labels treats them as a multiset, so the hash depends only on how many
        // vertices end with each label and not on vertex ids or order.
        var finalMultiset = labels.Values.OrderBy(l => l);
        return ComputeHash(string.Join(":", finalMultiset));
    }

    /// <summary>
    /// Computes Weisfeiler-Lehman similarity score between two graphs.
    /// </summary>
    public double WeisfeilerLehmanSimilarity(Graph g1, Graph g2, int iterations = 3)
    {
        // Similarity is the weighted Jaccard ratio of two label histograms: the sum of per-label
        // minimum counts over the sum of per-label maximum counts. With counts {a:2, b:1} and
        // {a:1, c:1}, the minimums sum to 1 and the maximums to 4, giving 0.25.
        var histogram1 = GetWLHistogram(g1, iterations);
        var histogram2 = GetWLHistogram(g2, iterations);

        var allLabels = histogram1.Keys.Union(histogram2.Keys).ToList();
        double intersectionSum = 0;
        double unionSum = 0;

        foreach (var label in allLabels)
        {
            var count1 = histogram1.GetValueOrDefault(label, 0);
            var count2 = histogram2.GetValueOrDefault(label, 0);

            intersectionSum += Math.Min(count1, count2);
            unionSum += Math.Max(count1, count2);
        }

        // Empty histograms on both sides, as from two empty graphs, score 1.0.
        return unionSum > 0 ? intersectionSum / unionSum : 1.0;
    }

    /// <summary>
    /// Counts labels from every round, 0 through iterations inclusive, starting from degree labels
    /// only; vertex attributes are not used here. Prefixing the round number keeps equal label
    /// strings from different rounds in separate bins, and a graph of n vertices contributes n
    /// counts per round.
    /// </summary>
    private Dictionary<string, int> GetWLHistogram(Graph graph, int iterations)
    {
        var histogram = new Dictionary<string, int>();

        if (graph.VertexCount == 0)
            return histogram;

        var adjList = graph.GetAdjacencyList();
        var labels = graph.Vertices.ToDictionary(v => v.Id, v => adjList[v.Id].Count.ToString());

        for (int iter = 0; iter <= iterations; iter++)
        {
            foreach (var label in labels.Values)
            {
                var key = $"iter{iter}_{label}";
                histogram[key] = histogram.GetValueOrDefault(key, 0) + 1;
            }

            // The last round is counted but not relabelled, since its labels would never be read.
            if (iter < iterations)
            {
                var newLabels = new Dictionary<int, string>();
                foreach (var vertex in graph.Vertices)
                {
                    var neighborLabels = adjList[vertex.Id]
                        .Select(neighborId => labels[neighborId])
                        .OrderBy(l => l);
                    var composite = labels[vertex.Id] + "|" + string.Join(",", neighborLabels);
                    newLabels[vertex.Id] = CompressLabel(composite);
                }
                labels = newLabels;
            }
        }

        return histogram;
    }

    /// <summary>
    /// Shortens each composite label to the first 12 Base64 characters of its SHA-256 digest, so
    /// labels keep a fixed length however many rounds run.
    /// </summary>
    private string CompressLabel(string label)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(label));
        return Convert.ToBase64String(hash)[..12];
    }

    /// <summary>
    /// Produces the final fingerprint as the first 16 hex characters of the SHA-256 digest, that
    /// is, its first 8 bytes.
    /// </summary>
    private string ComputeHash(string input)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(hash)[..16];
    }

    /// <summary>
    /// Computes approximate Graph Edit Distance (GED).
    /// </summary>
    public GraphEditDistanceResult ComputeGraphEditDistance(Graph g1, Graph g2,
        double vertexInsertCost = 1.0, double vertexDeleteCost = 1.0,
        double edgeInsertCost = 1.0, double edgeDeleteCost = 1.0,
        int beamWidth = 100)
    {
        // Exact search runs only when both graphs have at most 8 vertices, because the number of
        // mappings it enumerates grows factorially; larger pairs use the greedy estimate.
        var result = g1.VertexCount <= 8 && g2.VertexCount <= 8
            ? ComputeExactGED(g1, g2, vertexInsertCost, vertexDeleteCost, edgeInsertCost, edgeDeleteCost)
            : ComputeApproximateGED(g1, g2, vertexInsertCost, vertexDeleteCost, edgeInsertCost, edgeDeleteCost, beamWidth);
        // Both WL hashes use the default 3 rounds and ignore vertex attributes.
        result.WLHash1 = WeisfeilerLehmanHash(g1);
        result.WLHash2 = WeisfeilerLehmanHash(g2);
        return result;
    }

    /// <summary>
    /// Tries every mapping of g1's vertices to distinct g2 vertices or to deletion and keeps the
    /// cheapest under EvaluateMapping. The strict comparison keeps the first mapping found among
    /// those of equal cost.
    /// </summary>
    private GraphEditDistanceResult ComputeExactGED(Graph g1, Graph g2,
        double vInsert, double vDelete, double eInsert, double eDelete)
    {
        var v1 = g1.Vertices.Select(v => v.Id).ToList();
        var v2 = g2.Vertices.Select(v => v.Id).ToList();
        var adj1 = g1.GetAdjacencyList();
        var adj2 = g2.GetAdjacencyList();

        double minCost = double.MaxValue;
        Dictionary<int, int?>? bestMapping = null;

        // Generate all possible vertex mappings and evaluate
        foreach (var mapping in GenerateMappings(v1, v2))
        {
            var cost = EvaluateMapping(
                mapping, v1, v2, adj1, adj2,
                vInsert, vDelete, eInsert, eDelete);

            if (cost < minCost)
            {
                minCost = cost;
                bestMapping = mapping;
            }
        }

        // GenerateMappings always yields at least one mapping, since deletion is always an option,
        // so minCost always ends as a real cost. Vertices mapped to deletion are left out of the
        // reported mapping. StructurallyIdentical means the best mapping needed no edits.
        return new GraphEditDistanceResult
        {
            Distance = minCost,
            IsExact = true,
            VertexMapping = bestMapping != null
                ? bestMapping.Where(kv => kv.Value.HasValue).ToDictionary(kv => kv.Key, kv => kv.Value!.Value)
                : null,
            StructurallyIdentical = minCost < 1e-10
        };
    }

    /// <summary>
    /// Vertices of g1 are taken in descending degree order, and each claims the unused g2 vertex
    /// whose degree is closest, with ties going to the earliest in g2's vertex order. Once g2's
    /// vertices run out, the remaining g1 vertices map to null and count as deletions. The mapping
    /// is then scored with the full cost function, so the result is never below the exact edit
    /// cost.
    /// </summary>
    private GraphEditDistanceResult ComputeApproximateGED(Graph g1, Graph g2,
        double vInsert, double vDelete, double eInsert, double eDelete, int beamWidth)
    {
        var v1 = g1.Vertices.Select(v => v.Id).ToList();
        var v2 = g2.Vertices.Select(v => v.Id).ToList();
        var adj1 = g1.GetAdjacencyList();
        var adj2 = g2.GetAdjacencyList();

        var bestMapping = new Dictionary<int, int?>();
        var used2 = new HashSet<int>();

        // Greedy matching: sort by degree descending
        var sorted1 = v1.OrderByDescending(v => adj1[v].Count).ToList();

        foreach (var vertex1 in sorted1)
        {
            int? bestMatch = null;
            double minCost = double.MaxValue;

            foreach (var vertex2 in v2.Where(u => !used2.Contains(u)))
            {
                // Simple cost: degree difference
                var cost = Math.Abs(adj1[vertex1].Count - adj2[vertex2].Count);
                if (cost < minCost)
                {
                    minCost = cost;
                    bestMatch = vertex2;
                }
            }

            bestMapping[vertex1] = bestMatch;
            if (bestMatch.HasValue)
                used2.Add(bestMatch.Value);
        }

        var finalCost = EvaluateMapping(bestMapping, v1, v2, adj1, adj2, vInsert, vDelete, eInsert, eDelete);

        // StructurallyIdentical is false here even when the greedy mapping costs nothing.
        return new GraphEditDistanceResult
        {
            Distance = finalCost,
            IsExact = false,
            VertexMapping = bestMapping.Where(kv => kv.Value.HasValue)
                .ToDictionary(kv => kv.Key, kv => kv.Value!.Value),
            StructurallyIdentical = false,
            Message = "Approximate (greedy) - actual GED may be lower"
        };
    }

    /// <summary>
    /// Adds vertex deletions (g1 vertices mapped to null), vertex insertions (g2 vertices nothing
    /// maps to), edge deletions (g1 edges whose images are not adjacent in g2) and edge insertions
    /// (g2 edges not hit by any g1 edge). Each undirected edge is read once, through its smaller
    /// endpoint. Mapping path 1-2-3 onto triangle 4-5-6 as 1→4, 2→5, 3→6 keeps both path edges,
    /// leaves (4,6) unmatched, and costs one edge insertion.
    /// </summary>
    private double EvaluateMapping(
        Dictionary<int, int?> mapping,
        List<int> v1, List<int> v2,
        Dictionary<int, List<int>> adj1, Dictionary<int, List<int>> adj2,
        double vInsert, double vDelete, double eInsert, double eDelete)
    {
        double cost = 0;

        // Vertex costs
        var mapped2 = mapping.Values.Where(v => v.HasValue).Select(v => v!.Value).ToHashSet();

        // Deleted vertices
        cost += mapping.Count(kv => !kv.Value.HasValue) * vDelete;

        // Inserted vertices
        cost += v2.Count(v => !mapped2.Contains(v)) * vInsert;

        // Edge costs
        var edges1 = new HashSet<(int, int)>();
        var edges2 = new HashSet<(int, int)>();

        foreach (var v in v1)
        {
            foreach (var neighbor in adj1[v])
            {
                if (v < neighbor)
                    edges1.Add((v, neighbor));
            }
        }

        // Check edges in G1
        foreach (var (u, w) in edges1)
        {
            // A g1 vertex missing from the mapping also reads as null here and is treated like a
            // deleted endpoint.
            var mappedU = mapping.GetValueOrDefault(u);
            var mappedW = mapping.GetValueOrDefault(w);

            if (mappedU.HasValue && mappedW.HasValue)
            {
                // Image edges are stored with the smaller id first, so the insertion pass, which
                // only visits pairs with u < neighbor, finds them.
                var (a, b) = (Math.Min(mappedU.Value, mappedW.Value), Math.Max(mappedU.Value, mappedW.Value));
                if (adj2[mappedU.Value].Contains(mappedW.Value))
                {
                    edges2.Add((a, b));
                }
                else
                {
                    cost += eDelete;
                }
            }
            else
            {
                cost += eDelete;
            }
        }

        // Check edges in G2 (inserted edges)
        foreach (var u in v2)
        {
            foreach (var neighbor in adj2[u])
            {
                if (u < neighbor)
                {
                    var key = (u, neighbor);
                    if (!edges2.Contains(key))
                        cost += eInsert;
                }
            }
        }

        return cost;
    }

    /// <summary>
    /// Expands each positional assignment into a dictionary keyed by g1 vertex id. The options are
    /// every g2 id plus null; null stands for deletion and may be chosen by any number of vertices.
    /// </summary>
    private IEnumerable<Dictionary<int, int?>> GenerateMappings(List<int> v1, List<int> v2)
    {
        // Generate all possible mappings (brute force for small graphs)
        var options = v2.Cast<int?>().Concat(new int?[] { null }).ToList();

        foreach (var mapping in GenerateAssignments(v1.Count, options, new HashSet<int>()))
        {
            var dict = new Dictionary<int, int?>();
            for (int i = 0; i < v1.Count; i++)
            {
                dict[v1[i]] = mapping[i];
            }
            yield return dict;
        }
    }

    /// <summary>
    /// Recursively yields every list of length remaining drawn from options, with each non-null
    /// option used at most once. usedIndices tracks option positions, and each branch gets its own
    /// copy so choices in one branch do not leak into its siblings. For two vertices and options
    /// {x, null}, the results are [x,null], [null,x] and [null,null].
    /// </summary>
    private IEnumerable<List<int?>> GenerateAssignments(int remaining, List<int?> options, HashSet<int> usedIndices)
    {
        if (remaining == 0)
        {
            // An empty list ends each branch, so the caller always receives at least one result.
            yield return new List<int?>();
            yield break;
        }

        for (int i = 0; i < options.Count; i++)
        {
            var opt = options[i];
            if (opt == null || !usedIndices.Contains(i))
            {
                var newUsed = new HashSet<int>(usedIndices);
                if (opt != null)
                    newUsed.Add(i);

                foreach (var rest in GenerateAssignments(remaining - 1, options, newUsed))
                {
                    var result = new List<int?> { opt };
                    result.AddRange(rest);
                    yield return result;
                }
            }
        }
    }

    /// <summary>
    /// Computes edge-based similarity using Jaccard index on edge sets.
    /// </summary>
    public double EdgeJaccardSimilarity(Graph g1, Graph g2)
    {
        // Edges are compared by vertex id, so two identical shapes with different ids can score 0.
        // Two graphs with no edges score 1.0.
        var edges1 = GetEdgeSet(g1);
        var edges2 = GetEdgeSet(g2);

        var intersection = edges1.Intersect(edges2).Count();
        var union = edges1.Union(edges2).Count();

        return union > 0 ? (double)intersection / union : 1.0;
    }

    /// <summary>
    /// Comprehensive graph comparison using multiple similarity metrics.
    /// </summary>
    public GraphComparisonResult CompareGraphs(Graph g1, Graph g2)
    {
        var wlHash1 = WeisfeilerLehmanHash(g1);
        var wlHash2 = WeisfeilerLehmanHash(g2);
        var wlSimilarity = WeisfeilerLehmanSimilarity(g1, g2);

        var degreeDistance = DegreeSequenceDistance(g1, g2);

        SpectralDistanceResult? spectralResult = null;
        // Spectral distance is skipped above 100 vertices because the eigenvalue step builds an
        // n-by-n matrix, and each of its up to 100 QR rounds costs on the order of n³;
        // SpectralDistance is then null.
        if (g1.VertexCount <= 100 && g2.VertexCount <= 100)
        {
            spectralResult = ComputeSpectralDistance(g1, g2);
        }

        // PossiblyIsomorphic requires only equal WL hashes and equal degree sequences; both are
        // necessary for isomorphism but not sufficient.
        return new GraphComparisonResult
        {
            WLHash1 = wlHash1,
            WLHash2 = wlHash2,
            WLHashMatch = wlHash1 == wlHash2,
            WLSimilarity = wlSimilarity,
            DegreeSequenceDistance = degreeDistance,
            SpectralDistance = spectralResult?.NormalizedDistance,
            SizeDifference = Math.Abs(g1.VertexCount - g2.VertexCount) + Math.Abs(g1.EdgeCount - g2.EdgeCount),
            PossiblyIsomorphic = wlHash1 == wlHash2 && degreeDistance < 1e-10
        };
    }

    private HashSet<(int, int)> GetEdgeSet(Graph graph)
    {
        var edges = new HashSet<(int, int)>();
        foreach (var edge in graph.Edges)
        {
            // Undirected edges are keyed with the smaller endpoint first, so both directions land
            // on one key, and parallel edges collapse into one entry.
            var key = graph.IsDirected
                ? (edge.Source, edge.Target)
                : (Math.Min(edge.Source, edge.Target), Math.Max(edge.Source, edge.Target));
            edges.Add(key);
        }
        return edges;
    }

    /// <summary>
    /// Factors A as Q·R by Gram-Schmidt over A's columns. Each column is reduced by its projection
    /// onto every earlier unit column, computed against the partly reduced vector, and these
    /// projection lengths are stored in R; the remaining length goes on R's diagonal.
    /// </summary>
    private (double[,] Q, double[,] R) QRDecomposition(double[,] A)
    {
        var n = A.GetLength(0);
        var Q = new double[n, n];
        var R = new double[n, n];

        var U = new double[n][];
        for (int k = 0; k < n; k++)
        {
            U[k] = new double[n];
            for (int i = 0; i < n; i++)
            {
                U[k][i] = A[i, k];
            }

            for (int j = 0; j < k; j++)
            {
                R[j, k] = DotProduct(U[j], U[k], n);
                for (int i = 0; i < n; i++)
                {
                    U[k][i] -= R[j, k] * U[j][i];
                }
            }

            R[k, k] = VectorNorm(U[k]);
            // A column whose remainder is almost zero, as happens for a singular Laplacian, is
            // left unscaled rather than divided by a near-zero norm.
            if (R[k, k] > 1e-10)
            {
                for (int i = 0; i < n; i++)
                {
                    U[k][i] /= R[k, k];
                }
            }
        }

        // U holds Q's columns as rows, so it is transposed into Q.
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                Q[j, i] = U[i][j];
            }
        }

        return (Q, R);
    }

    /// <summary>
    /// Assumes square matrices of equal size; the size is taken from A alone.
    /// </summary>
    private double[,] MultiplyMatrices(double[,] A, double[,] B)
    {
        var n = A.GetLength(0);
        var result = new double[n, n];

        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                for (int k = 0; k < n; k++)
                {
                    result[i, j] += A[i, k] * B[k, j];
                }
            }
        }

        return result;
    }

    private double DotProduct(double[] a, double[] b, int n)
    {
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            sum += a[i] * b[i];
        }
        return sum;
    }

    private double VectorNorm(double[] v)
    {
        return Math.Sqrt(v.Sum(x => x * x));
    }

    /// <summary>
    /// Right-aligns arr in a zero-filled array of the given length, which must be at least
    /// arr.Length.
    /// </summary>
    private double[] PadArray(double[] arr, int length)
    {
        var result = new double[length];
        Array.Copy(arr, 0, result, length - arr.Length, arr.Length);
        return result;
    }
}
