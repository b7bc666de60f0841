using System;
using System.Collections.Generic;
using System.Linq;
using IgraphMcp.Models;

namespace IgraphMcp.Services.Analytics;

/// <summary>
/// Result of spectral distance computation.
/// </summary>
public class SpectralDistanceResult
{
    /// <summary>
    /// L2 norm of the difference between Laplacian spectra.
    /// </summary>
    public double L2Distance { get; set; }

    /// <summary>
    /// Normalized distance in [0, 1] range.
    /// </summary>
    public double NormalizedDistance { get; set; }

    /// <summary>
    /// Eigenvalues of graph 1's Laplacian (sorted descending).
    /// </summary>
    public double[] Eigenvalues1 { get; set; } = Array.Empty<double>();

    /// <summary>
    /// Eigenvalues of graph 2's Laplacian (sorted descending).
    /// </summary>
    public double[] Eigenvalues2 { get; set; } = Array.Empty<double>();
}

/// <summary>
/// Result of graph edit distance computation.
/// </summary>
public class GraphEditDistanceResult
{
    /// <summary>
    /// Total edit distance (number of operations needed).
    /// </summary>
    public double Distance { get; set; }

    /// <summary>
    /// Whether the result is exact (only for small graphs).
    /// </summary>
    public bool IsExact { get; set; }

    /// <summary>
    /// Whether graphs are structurally identical.
    /// </summary>
    public bool StructurallyIdentical { get; set; }

    /// <summary>
    /// Vertex mapping from graph 1 to graph 2 (if computable).
    /// </summary>
    public Dictionary<int, int>? VertexMapping { get; set; }

    /// <summary>
    /// Description of the mapping or reason if not computable.
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// WL hash of graph 1.
    /// </summary>
    public string? WLHash1 { get; set; }

    /// <summary>
    /// WL hash of graph 2.
    /// </summary>
    public string? WLHash2 { get; set; }
}

/// <summary>
/// Result of comparing multiple structural properties.
/// </summary>
public class GraphComparisonResult
{
    /// <summary>
    /// Whether WL hashes match (strong isomorphism indicator).
    /// </summary>
    public bool WLHashMatch { get; set; }

    /// <summary>
    /// WL hash of graph 1.
    /// </summary>
    public string WLHash1 { get; set; } = "";

    /// <summary>
    /// WL hash of graph 2.
    /// </summary>
    public string WLHash2 { get; set; } = "";

    /// <summary>
    /// Structural similarity from WL refinement.
    /// </summary>
    public double WLSimilarity { get; set; }

    /// <summary>
    /// Normalized degree sequence distance.
    /// </summary>
    public double DegreeSequenceDistance { get; set; }

    /// <summary>
    /// Spectral distance from Laplacian eigenvalues.
    /// </summary>
    public double? SpectralDistance { get; set; }

    /// <summary>
    /// Size difference.
    /// </summary>
    public int SizeDifference { get; set; }

    /// <summary>
    /// Whether the graphs are likely isomorphic based on all metrics.
    /// </summary>
    public bool PossiblyIsomorphic { get; set; }
}
