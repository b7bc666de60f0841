using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using IgraphMcp.Models;

namespace IgraphMcp.Services.Analytics;

/// <summary>
/// Service for influence maximization using the CELF algorithm.
/// Implements the Independent Cascade, Weighted Cascade and Linear Threshold diffusion models.
/// </summary>
public class InfluenceMaximizationService
{
    /// <summary>
    /// Computes the best k seed nodes for influence maximization using CELF algorithm.
    /// </summary>
    /// <param name="graph">The input graph</param>
    /// <param name="k">Number of seeds to select</param>
    /// <param name="simulations">Number of Monte Carlo simulations per marginal gain evaluation</param>
    /// <param name="defaultProbability">Default edge probability if not specified</param>
    /// <param name="model">Influence model to use</param>
    /// <param name="randomSeed">Random seed for reproducibility (null for random)</param>
    /// <param name="timeoutSeconds">Maximum time in seconds for the algorithm</param>
    /// <returns>Result containing seed set, expected influence, and marginal gains</returns>
    public InfluenceMaximizationResult MaximizeInfluence(
        Graph graph,
        int k,
        int simulations = 1000,
        double defaultProbability = 0.1,
        InfluenceModel model = InfluenceModel.IndependentCascade,
        int? randomSeed = 42,
        int timeoutSeconds = 300)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new InfluenceMaximizationResult();

        var adjList = graph.GetAdjacencyList();
        var vertices = graph.Vertices.Select(v => v.Id).ToList();
        var edgeWeights = BuildEdgeWeights(graph, defaultProbability);
        // A single Random instance is shared by every simulation in the run, so with a fixed seed
        // the whole selection can be reproduced as long as the call order stays the same.
        var random = randomSeed != null ? new Random(randomSeed.Value) : new Random();

        if (vertices.Count == 0 || k <= 0)
        {
            return result;
        }

        // k is capped at the vertex count so that the loop cannot ask for more seeds than there
        // are candidates.
        k = Math.Min(k, vertices.Count);

        // CELF algorithm with lazy forward evaluation
        // Priority queue ordered by highest marginal gain first
        var pq = new PriorityQueue<CelfCandidate, double>(
            Comparer<double>.Create((a, b) => b.CompareTo(a)));

        var seeds = new HashSet<int>();
        double currentInfluence = 0;

        // Initialize with marginal gains for all vertices
        foreach (var v in vertices)
        {
            // Initialization runs one full simulation batch per vertex: with 500 vertices and 1000
            // simulations, that is 500,000 cascades before any seed is chosen.
            double marginalGain = SimulateInfluence(adjList, edgeWeights, new HashSet<int> { v }, simulations, model, random);
            pq.Enqueue(new CelfCandidate { VertexId = v, MarginalGain = marginalGain, LastUpdated = 0 }, marginalGain);
        }

        for (int iteration = 1; iteration <= k; iteration++)
        {
            // The timeout is checked only between iterations, and the initial single-node pass
            // runs before any check, so the run can take well past timeoutSeconds.
            if (stopwatch.Elapsed.TotalSeconds > timeoutSeconds)
            {
                result.TimedOut = true;
                break;
            }

            // The heap orders by descending gain, so the first candidate found already
            // re-evaluated this round has a gain at least as large as every stale upper bound
            // left, and can be taken without simulating the rest.
            while (pq.Count > 0)
            {
                var candidate = pq.Dequeue();

                // LastUpdated 0 marks the single-node gains from initialization; since iteration
                // starts at 1, every candidate is re-simulated at least once against the current
                // seeds before it can be chosen.
                if (candidate.LastUpdated == iteration)
                {
                    // Lazy evaluation: this candidate was already evaluated in this iteration
                    seeds.Add(candidate.VertexId);
                    // The running total is the sum of accepted marginal gains, which is what later
                    // candidates are measured against.
                    currentInfluence += candidate.MarginalGain;
                    result.SeedSet.Add(candidate.VertexId);
                    result.MarginalGains.Add(candidate.MarginalGain);
                    break;
                }
                else
                {
                    // Evaluate marginal gain with current seed set
                    var testSeeds = new HashSet<int>(seeds) { candidate.VertexId };
                    // The gain is the spread of seeds plus this node minus the running total. Both
                    // are separate Monte Carlo estimates, so the result can be slightly negative.
                    // Example: a spread of 12.4 against a current total of 12.5 gives -0.1.
                    double newMarginal = SimulateInfluence(
                        adjList, edgeWeights, testSeeds, simulations, model, random) - currentInfluence;
                    candidate.MarginalGain = newMarginal;
                    candidate.LastUpdated = iteration;
                    pq.Enqueue(candidate, newMarginal);
                }
            }

            // Check for early termination
            if (result.MarginalGains.Count > 0 &&
                result.MarginalGains[^1] < 0.01)
            {
                result.EarlyTermination = true;
                result.TerminationReason = "Marginal gain below threshold";
                break;
            }
        }

        result.ExpectedInfluence = currentInfluence;
        result.Simulations = simulations;
        result.Model = model.ToString();
        result.ElapsedMs = stopwatch.ElapsedMilliseconds;

        return result;
    }

    /// <summary>
    /// Estimates expected influence for a given seed set using Monte Carlo simulation.
    /// </summary>
    public double ComputeInfluenceSpread(
        Graph graph,
        IEnumerable<int> seeds,
        int simulations = 1000,
        double defaultProbability = 0.1,
        InfluenceModel model = InfluenceModel.IndependentCascade,
        int? randomSeed = default)
    {
        var adjList = graph.GetAdjacencyList();
        var edgeWeights = BuildEdgeWeights(graph, defaultProbability);
        var random = randomSeed != null ? new Random(randomSeed.Value) : new Random();
        var seedSet = seeds.ToHashSet();

        return SimulateInfluence(adjList, edgeWeights, seedSet, simulations, model, random);
    }

    /// <summary>
    /// Runs influence simulation and returns detailed per-node statistics.
    /// </summary>
    public InfluenceSimulationResult SimulateInfluenceDetailed(
        Graph graph,
        IEnumerable<int> seeds,
        int simulations = 1000,
        double defaultProbability = 0.1,
        InfluenceModel model = InfluenceModel.IndependentCascade,
        int? randomSeed = default)
    {
        var adjList = graph.GetAdjacencyList();
        var edgeWeights = BuildEdgeWeights(graph, defaultProbability);
        var random = randomSeed != null ? new Random(randomSeed.Value) : new Random();
        var seedSet = seeds.ToHashSet();

        var results = new List<int>();
        var activationCounts = new Dictionary<int, int>();

        foreach (var v in graph.Vertices)
        {
            activationCounts[v.Id] = 0;
        }

        for (int sim = 0; sim < simulations; sim++)
        {
            var activated = RunCascade(adjList, edgeWeights, seedSet, model, random);
            results.Add(activated.Count);

            foreach (var node in activated)
            {
                // The indexer assumes every activated node was registered as a graph vertex, so
                // node ids must match graph.Vertices.
                activationCounts[node]++;
            }
        }

        // Average, Min and Max throw on an empty list, so simulations must be at least 1 here.
        return new InfluenceSimulationResult
        {
            MeanSpread = results.Average(),
            MinSpread = results.Min(),
            MaxSpread = results.Max(),
            StdDevSpread = StandardDeviation(results),
            ActivationProbabilities = activationCounts.ToDictionary(
                kv => kv.Key, kv => (double)kv.Value / simulations),
            SpreadDistribution = results.GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count())
        };
    }

    /// <summary>
    /// Fast heuristic for influence maximization based on degree centrality.
    /// Returns nodes with highest discounted degree scores.
    /// </summary>
    public List<int> DegreeDiscountHeuristic(
        Graph graph,
        int k,
        double probability = 0.1)
    {
        var adjList = graph.GetAdjacencyList();
        var degrees = graph.Vertices.ToDictionary(v => v.Id, v => (double)adjList[v.Id].Count);
        var discountedDegrees = new Dictionary<int, double>(degrees);
        var selectedNeighborCounts = graph.Vertices.ToDictionary(v => v.Id, v => 0);
        var selectedSeeds = new List<int>();
        var selected = new HashSet<int>();

        // This also stops at the vertex count, so First() always has an unselected node to return.
        for (int i = 0; i < k && i < graph.VertexCount; i++)
        {
            // Find node with max discounted degree
            int bestNode = discountedDegrees
                .Where(kv => !selected.Contains(kv.Key))
                .OrderByDescending(kv => kv.Value)
                .First().Key;

            selectedSeeds.Add(bestNode);
            selected.Add(bestNode);

            // Discount neighbors
            foreach (var neighbor in adjList[bestNode])
            {
                // Already selected nodes are skipped, so their counts and scores never change
                // after they are picked.
                if (!selected.Contains(neighbor))
                {
                    selectedNeighborCounts[neighbor]++;
                    var t = selectedNeighborCounts[neighbor];
                    // This is the degree-discount score d - 2t - (d - t)·t·p, where t is the
                    // number of selected neighbours. Example: d=10, t=1, p=0.1 gives 10 - 2 - 0.9
                    // = 7.1.
                    discountedDegrees[neighbor] = degrees[neighbor] - 2 * t - (degrees[neighbor] - t) * t * probability;
                }
            }
        }

        return selectedSeeds;
    }

    #region Diffusion Models

    private double SimulateInfluence(
        Dictionary<int, List<int>> adjList,
        Dictionary<(int Source, int Target), double> edgeWeights,
        HashSet<int> seeds,
        int simulations,
        InfluenceModel model,
        Random random)
    {
        long totalInfluence = 0;

        for (int i = 0; i < simulations; i++)
        {
            var activated = RunCascade(adjList, edgeWeights, seeds, model, random);
            totalInfluence += activated.Count;
        }

        // With simulations set to 0, this divides 0 by 0 and returns NaN.
        return (double)totalInfluence / simulations;
    }

    private HashSet<int> RunCascade(
        Dictionary<int, List<int>> adjList,
        Dictionary<(int Source, int Target), double> edgeWeights,
        HashSet<int> seeds,
        InfluenceModel model,
        Random random)
    {
        return model switch
        {
            InfluenceModel.IndependentCascade => RunIndependentCascade(adjList, edgeWeights, seeds, random),
            InfluenceModel.WeightedCascade => RunWeightedCascade(adjList, edgeWeights, seeds, random),
            InfluenceModel.LinearThreshold => RunLinearThreshold(adjList, edgeWeights, seeds, random),
            _ => RunIndependentCascade(adjList, edgeWeights, seeds, random)
        };
    }

    private HashSet<int> RunIndependentCascade(
        Dictionary<int, List<int>> adjList,
        Dictionary<(int Source, int Target), double> edgeWeights,
        HashSet<int> seeds,
        Random random)
    {
        var activated = new HashSet<int>(seeds);
        var queue = new Queue<int>(seeds);

        while (queue.Count > 0)
        {
            var node = queue.Dequeue();

            // Each newly activated node gets exactly one chance to activate each neighbour that is
            // not yet active, because a node is queued only once.
            foreach (var neighbor in adjList[node])
            {
                if (!activated.Contains(neighbor))
                {
                    // An edge missing from the weight table falls back to 0.1, not to the caller's
                    // defaultProbability.
                    double prob = edgeWeights.GetValueOrDefault((node, neighbor), 0.1);

                    if (random.NextDouble() < prob)
                    {
                        activated.Add(neighbor);
                        queue.Enqueue(neighbor);
                    }
                }
            }
        }

        return activated;
    }

    private HashSet<int> RunWeightedCascade(
        Dictionary<int, List<int>> adjList,
        Dictionary<(int Source, int Target), double> edgeWeights,
        HashSet<int> seeds,
        Random random)
    {
        var activated = new HashSet<int>(seeds);
        var queue = new Queue<int>(seeds);

        // Get in-degrees for weighted cascade: how often each node is some node's neighbour
        var inDegrees = adjList.Values.SelectMany(n => n).GroupBy(v => v).ToDictionary(g => g.Key, g => g.Count());

        while (queue.Count > 0)
        {
            var node = queue.Dequeue();

            foreach (var neighbor in adjList[node])
            {
                if (!activated.Contains(neighbor))
                {
                    // Weighted cascade: probability based on in-degree
                    double prob = 1.0 / inDegrees[neighbor];

                    if (random.NextDouble() < prob)
                    {
                        activated.Add(neighbor);
                        queue.Enqueue(neighbor);
                    }
                }
            }
        }

        return activated;
    }

    private HashSet<int> RunLinearThreshold(
        Dictionary<int, List<int>> adjList,
        Dictionary<(int Source, int Target), double> edgeWeights,
        HashSet<int> seeds,
        Random random)
    {
        var activated = new HashSet<int>(seeds);
        // Thresholds are drawn once per cascade, which is what makes each run a separate random
        // sample of the threshold model.
        var thresholds = adjList.Keys.ToDictionary(v => v, _ => random.NextDouble());
        // A node is swayed by the nodes with an edge into it, its in-neighbours
        var inNeighbors = adjList.Keys.ToDictionary(v => v, _ => new List<int>());
        foreach (var (source, targets) in adjList)
            foreach (var target in targets)
                inNeighbors[target].Add(source);

        bool changed = true;

        // The passes repeat until one activates no one. Nodes activated earlier in the same pass
        // already count toward later nodes' sums, so the result depends on key order.
        while (changed)
        {
            changed = false;

            foreach (var node in adjList.Keys)
            {
                if (activated.Contains(node)) continue;

                double sum = 0;
                double totalWeight = 0;

                foreach (var neighbor in inNeighbors[node])
                {
                    // Weights are read in the neighbour-to-node direction. A missing entry falls
                    // back to 1/degree, and the sum is then normalized by the total weight, so the
                    // influence stays in [0, 1].
                    double weight = edgeWeights.GetValueOrDefault((neighbor, node), 
                        1.0 / inNeighbors[node].Count);
                    totalWeight += weight;

                    if (activated.Contains(neighbor))
                    {
                        sum += weight;
                    }
                }

                // A node with no neighbours scores 0, so it can be activated only by a threshold
                // draw of exactly 0.
                double influence = totalWeight > 0 ? sum / totalWeight : 0;

                if (influence >= thresholds[node])
                {
                    activated.Add(node);
                    changed = true;
                }
            }
        }

        return activated;
    }

    #endregion

    #region Helpers

    private Dictionary<(int Source, int Target), double> BuildEdgeWeights(Graph graph, double defaultProbability)
    {
        var weights = new Dictionary<(int, int), double>();

        foreach (var edge in graph.Edges)
        {
            // An edge weight is used as a probability only when the graph is weighted and the
            // weight lies in [0, 1]. Otherwise defaultProbability applies.
            double prob = graph.IsWeighted && edge.Weight >= 0 && edge.Weight <= 1 
                ? edge.Weight 
                : defaultProbability;

            weights[(edge.Source, edge.Target)] = prob;

            // For undirected graphs, both directions are stored so that lookups work whichever
            // endpoint is the source.
            if (!graph.IsDirected)
            {
                weights[(edge.Target, edge.Source)] = prob;
            }
        }

        return weights;
    }

    private double StandardDeviation(List<int> values)
    {
        if (values.Count <= 1) return 0;

        double mean = values.Average();
        // This computes the population variance (dividing by n), so for the values {2, 4}, the
        // mean is 3 and the standard deviation is 1.
        double sumSquares = values.Average(v => Math.Pow(v - mean, 2));
        return Math.Sqrt(sumSquares);
    }

    #endregion
}

/// <summary>
/// Result of influence maximization.
/// </summary>
public class InfluenceMaximizationResult
{
    /// <summary>
    /// Selected seed nodes.
    /// </summary>
    public List<int> SeedSet { get; set; } = new();

    /// <summary>
    /// Expected influence (number of activated nodes).
    /// </summary>
    public double ExpectedInfluence { get; set; }

    /// <summary>
    /// Marginal gains for each iteration.
    /// </summary>
    public List<double> MarginalGains { get; set; } = new();

    /// <summary>
    /// Model used for simulation.
    /// </summary>
    public string Model { get; set; } = "";

    /// <summary>
    /// Number of simulations performed.
    /// </summary>
    public int Simulations { get; set; }

    /// <summary>
    /// Execution time in milliseconds.
    /// </summary>
    public long ElapsedMs { get; set; }

    /// <summary>
    /// Whether execution timed out.
    /// </summary>
    public bool TimedOut { get; set; }

    /// <summary>
    /// Whether early termination occurred.
    /// </summary>
    public bool EarlyTermination { get; set; }

    /// <summary>
    /// Reason for early termination.
    /// </summary>
    public string? TerminationReason { get; set; }
}

/// <summary>
/// Result of detailed influence simulation.
/// </summary>
public class InfluenceSimulationResult
{
    /// <summary>
    /// Mean spread across all simulations.
    /// </summary>
    public double MeanSpread { get; set; }

    /// <summary>
    /// Minimum spread observed.
    /// </summary>
    public int MinSpread { get; set; }

    /// <summary>
    /// Maximum spread observed.
    /// </summary>
    public int MaxSpread { get; set; }

    /// <summary>
    /// Standard deviation of spread.
    /// </summary>
    public double StdDevSpread { get; set; }

    /// <summary>
    /// Probability of each node being activated.
    /// </summary>
    public Dictionary<int, double> ActivationProbabilities { get; set; } = new();

    /// <summary>
    /// Distribution of spread values.
    /// </summary>
    public Dictionary<int, int> SpreadDistribution { get; set; } = new();
}

/// <summary>
/// Candidate in CELF algorithm.
/// </summary>
public class CelfCandidate
{
    /// <summary>
    /// Vertex ID.
    /// </summary>
    public int VertexId { get; set; }

    /// <summary>
    /// Cached marginal gain.
    /// </summary>
    public double MarginalGain { get; set; }

    /// <summary>
    /// Iteration when marginal gain was last updated.
    /// </summary>
    public int LastUpdated { get; set; }
}
