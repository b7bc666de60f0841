using System.Diagnostics;
using Google.OrTools.Sat;
using IgraphMcp.Models;

namespace IgraphMcp.Services;

/// <summary>
/// Result of one exact solve. For the chromatic number, Solution[i] is the colour of
/// graph.Vertices[i]; otherwise it holds the chosen vertex ids.
/// </summary>
public class CpSatResult
{
    public bool Success { get; set; }
    public int ObjectiveValue { get; set; }
    public List<int> Solution { get; set; } = new();
    public string Status { get; set; } = string.Empty;
    public long SolveTimeMs { get; set; }
    public string Algorithm { get; set; } = "OR-Tools CP-SAT";
    public string? Error { get; set; }
}

/// <summary>
/// Exact clique, independent set, colouring and cover numbers with OR-Tools CP-SAT. Adjacency is
/// undirected: an edge in either direction joins two vertices.
/// </summary>
public class CpSatSolver
{
    /// <summary>
    /// Above this many subsets of size 4, C(n, 4), the brute-force enumerators are too slow.
    /// </summary>
    private const long BruteForceSubsetLimit = 1_000_000;

    /// <summary>
    /// Whether count/list of cliques or independent sets (size ≥ 4) should run on CP-SAT rather
    /// than try all C(n, size) subsets.
    /// </summary>
    public static bool ShouldUseCpSat(Graph graph, string kind)
    {
        if (kind != "clique" && kind != "independent_set")
            return false;
        long n = graph.VertexCount;
        return n * (n - 1) * (n - 2) * (n - 3) / 24 > BruteForceSubsetLimit;
    }

    /// <summary>ω(G): the largest set of pairwise adjacent vertices.</summary>
    public CpSatResult FindMaximumClique(Graph graph, int timeoutSeconds) =>
        SolveMaximumSet(graph, joined: false, timeoutSeconds);

    /// <summary>α(G): the largest set of pairwise non-adjacent vertices.</summary>
    public CpSatResult FindMaximumIndependentSet(Graph graph, int timeoutSeconds) =>
        SolveMaximumSet(graph, joined: true, timeoutSeconds);

    /// <summary>τ(G) = n − α(G): the complement of a maximum independent set.</summary>
    public CpSatResult FindMinimumVertexCover(Graph graph, int timeoutSeconds)
    {
        var result = FindMaximumIndependentSet(graph, timeoutSeconds);
        var independent = result.Solution.ToHashSet();
        result.Solution = graph.Vertices.Select(v => v.Id).Where(id => !independent.Contains(id)).ToList();
        result.ObjectiveValue = graph.VertexCount - result.ObjectiveValue;
        result.Algorithm = "OR-Tools CP-SAT (complement of a maximum independent set)";
        return result;
    }

    /// <summary>
    /// χ(G) by binary search over the colour count, each count tested for k-colourability.
    /// </summary>
    public CpSatResult FindChromaticNumber(Graph graph, int timeoutSeconds)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new CpSatResult { Algorithm = "OR-Tools CP-SAT (binary search)" };
        var index = graph.Vertices.Select((v, i) => (v.Id, i)).ToDictionary(x => x.Id, x => x.i);
        var edges = DistinctPairs(graph).Select(e => (index[e.u], index[e.v])).ToList();
        int n = graph.VertexCount;

        // Colours 0..n-1 always suffice, so the search runs between 1 and n.
        int low = Math.Min(1, n), high = n;
        List<int> best = Enumerable.Range(0, n).ToList();
        var status = n == 0 ? CpSolverStatus.Optimal : CpSolverStatus.Unknown;
        while (low < high)
        {
            int k = (low + high) / 2;
            var (colouring, kStatus) = TryColour(n, edges, k, timeoutSeconds);
            status = kStatus;
            if (colouring != null)
            {
                best = colouring;
                high = k;
            }
            else if (kStatus == CpSolverStatus.Infeasible)
            {
                low = k + 1;
            }
            else
            {
                result.Error = $"Solver stopped with status {kStatus} while testing {k} colours";
                break;
            }
        }

        result.Success = result.Error == null;
        result.ObjectiveValue = high;
        result.Solution = best;
        result.Status = result.Success ? "OPTIMAL" : status.ToString().ToUpperInvariant();
        result.SolveTimeMs = stopwatch.ElapsedMilliseconds;
        return result;
    }

    /// <summary>Every clique of exactly <paramref name="size"/> vertices, at most limit of them.</summary>
    public (bool success, int count, List<List<int>> sets, long enumerationTimeMs, string message) EnumerateCliques(
        Graph graph, int size, int limit, int timeoutSeconds) =>
        EnumerateSets(graph, size, limit, timeoutSeconds, joined: false, "cliques");

    /// <summary>Every independent set of exactly <paramref name="size"/> vertices, at most limit of them.</summary>
    public (bool success, int count, List<List<int>> sets, long enumerationTimeMs, string message) EnumerateIndependentSets(
        Graph graph, int size, int limit, int timeoutSeconds) =>
        EnumerateSets(graph, size, limit, timeoutSeconds, joined: true, "independent sets");

    /// <summary>
    /// Undirected pairs of distinct vertices joined by an edge, each once with u &lt; v.
    /// </summary>
    private static HashSet<(int u, int v)> DistinctPairs(Graph graph) =>
        graph.Edges.Where(e => e.Source != e.Target)
            .Select(e => (Math.Min(e.Source, e.Target), Math.Max(e.Source, e.Target)))
            .ToHashSet();

    /// <summary>
    /// Builds one Boolean per vertex and forbids choosing both ends of every pair that is joined
    /// (independent set) or not joined (clique).
    /// </summary>
    private static (CpModel model, List<BoolVar> chosen) BuildSetModel(Graph graph, bool joined)
    {
        var model = new CpModel();
        var ids = graph.Vertices.Select(v => v.Id).ToList();
        var chosen = ids.Select(id => model.NewBoolVar($"x{id}")).ToList();
        var pairs = DistinctPairs(graph);
        for (int i = 0; i < ids.Count; i++)
        {
            for (int j = i + 1; j < ids.Count; j++)
            {
                var adjacent = pairs.Contains((Math.Min(ids[i], ids[j]), Math.Max(ids[i], ids[j])));
                if (adjacent == joined)
                    model.AddBoolOr(new ILiteral[] { chosen[i].Not(), chosen[j].Not() });
            }
        }
        return (model, chosen);
    }

    private static CpSatResult SolveMaximumSet(Graph graph, bool joined, int timeoutSeconds)
    {
        var stopwatch = Stopwatch.StartNew();
        var (model, chosen) = BuildSetModel(graph, joined);
        model.Maximize(LinearExpr.Sum(chosen));

        var solver = new CpSolver { StringParameters = $"max_time_in_seconds:{timeoutSeconds}" };
        var status = solver.Solve(model);
        var result = new CpSatResult { Status = status.ToString().ToUpperInvariant() };
        if (status == CpSolverStatus.Optimal || status == CpSolverStatus.Feasible)
        {
            result.Solution = graph.Vertices.Where((v, i) => solver.BooleanValue(chosen[i])).Select(v => v.Id).ToList();
            result.ObjectiveValue = result.Solution.Count;
            result.Success = status == CpSolverStatus.Optimal;
            if (!result.Success)
                result.Error = "Time limit reached before optimality was proven; the value is a lower bound";
        }
        else
        {
            result.Error = $"Solver stopped with status {status}";
        }
        result.SolveTimeMs = stopwatch.ElapsedMilliseconds;
        return result;
    }

    private static (List<int>? colouring, CpSolverStatus status) TryColour(
        int n, List<(int, int)> edges, int k, int timeoutSeconds)
    {
        var model = new CpModel();
        var colour = Enumerable.Range(0, n).Select(i => model.NewIntVar(0, k - 1, $"c{i}")).ToList();
        foreach (var (u, v) in edges)
            model.Add(colour[u] != colour[v]);

        var solver = new CpSolver { StringParameters = $"max_time_in_seconds:{timeoutSeconds}" };
        var status = solver.Solve(model);
        if (status == CpSolverStatus.Optimal || status == CpSolverStatus.Feasible)
            return (colour.Select(c => (int)solver.Value(c)).ToList(), status);
        return (null, status);
    }

    private static (bool, int, List<List<int>>, long, string) EnumerateSets(
        Graph graph, int size, int limit, int timeoutSeconds, bool joined, string what)
    {
        var stopwatch = Stopwatch.StartNew();
        var (model, chosen) = BuildSetModel(graph, joined);
        model.Add(LinearExpr.Sum(chosen) == size);

        var ids = graph.Vertices.Select(v => v.Id).ToList();
        var collector = new SetCollector(chosen, ids, limit);
        // One worker without LP relaxation enumerates many times faster than the default search.
        var solver = new CpSolver
        {
            StringParameters = $"max_time_in_seconds:{timeoutSeconds},enumerate_all_solutions:true,num_workers:1,linearization_level:0"
        };
        var status = solver.Solve(model, collector);
        var sets = collector.Sets;
        sets.ForEach(s => s.Sort());

        bool complete = status == CpSolverStatus.Optimal || status == CpSolverStatus.Infeasible;
        string message = collector.Sets.Count >= limit
            ? $"Stopped at the limit of {limit} {what}"
            : complete
                ? $"All {sets.Count} {what} of size {size} enumerated"
                : $"Solver stopped with status {status} after {sets.Count} {what}";
        bool success = complete || sets.Count >= limit;
        return (success, sets.Count, sets, stopwatch.ElapsedMilliseconds, message);
    }

    /// <summary>Collects each solution's chosen vertex ids and stops at the limit.</summary>
    private sealed class SetCollector : CpSolverSolutionCallback
    {
        private readonly List<BoolVar> _chosen;
        private readonly List<int> _ids;
        private readonly int _limit;

        public SetCollector(List<BoolVar> chosen, List<int> ids, int limit)
        {
            _chosen = chosen;
            _ids = ids;
            _limit = limit;
        }

        public List<List<int>> Sets { get; } = new();

        public override void OnSolutionCallback()
        {
            if (Sets.Count >= _limit)
                return;
            Sets.Add(_ids.Where((id, i) => BooleanValue(_chosen[i])).ToList());
            if (Sets.Count >= _limit)
                StopSearch();
        }
    }
}
