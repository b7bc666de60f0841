/*
 * Estimates the tree-width and path-width of a graph with greedy heuristics and turns
 * decompositions into nice tree decompositions. The two elimination methods each pick a vertex, by
 * fewest neighbours or by fewest missing edges among them. They record that vertex and its
 * remaining neighbours as a bag, hang earlier parentless bags holding it under the new bag, and
 * join its neighbours into a clique. ValidateDecomposition then checks the result. Bounds pair the
 * narrower heuristic width, as an upper bound, with degeneracy, a greedy clique and a K4-minor
 * test as lower bounds.
 */
using IgraphMcp.Models;

namespace IgraphMcp.Services.Analytics;

/// <summary>
/// Has no fields; every method works only on its arguments, and elimination runs on adjacency
/// copies from BuildAdjacencyDict, so fill-in edges never reach the graph.
/// </summary>
public class TreeDecompositionService
{

    /// <summary>
    /// Min-degree elimination: the bag list comes out in elimination order and the widest bag sets
    /// the width.
    /// </summary>
    public TreeDecompositionResult ComputeTreeDecomposition(Graph graph)
    {
        if (graph.VertexCount == 0)
        {
            // Returns before validation; only TreeWidth and IsValid are set for an empty graph.
            return new TreeDecompositionResult { TreeWidth = 0, IsValid = true };
        }

        var adj = BuildAdjacencyDict(graph);
        var bags = new List<HashSet<int>>();
        var parentlessBags = new List<int>();
        var treeEdges = new List<(int, int)>();

        // remaining loses one vertex per round, while adj keeps entries of removed vertices, so
        // every neighbour lookup below filters through remaining.
        var remaining = adj.Keys.ToHashSet();
        var treeWidth = 0;

        while (remaining.Count > 0)
        {

            // Ties go to the first vertex MinBy meets in the set's enumeration order. Example: on
            // a path a-b-c each end has one remaining neighbour and b has two, so an end is
            // eliminated first.
            var v = remaining.MinBy(vv => adj[vv].Count(n => remaining.Contains(n)));

            var neighbors = adj[v].Where(n => remaining.Contains(n)).ToList();
            var bag = new HashSet<int> { v };
            bag.UnionWith(neighbors);

            var bagIndex = bags.Count;
            bags.Add(bag);
            // treeWidth holds the largest bag size and one is subtracted at the end, so a graph
            // without edges, whose bags each hold one vertex, gets width 0.
            treeWidth = Math.Max(treeWidth, bag.Count);

            // Every earlier bag still without a parent that holds v gets the new bag as parent: v is
            // the first of that bag's other vertices to be eliminated, and the fill-in put the rest
            // of them into the new bag as well.
            foreach (var child in parentlessBags.Where(b => bags[b].Contains(v)).ToList())
            {
                treeEdges.Add((child, bagIndex));
                parentlessBags.Remove(child);
            }
            parentlessBags.Add(bagIndex);

            // Fill-in: v's remaining neighbours become pairwise adjacent, so a later bag holding
            // one of them also holds the others still remaining. Without it the edge and
            // connectivity checks in ValidateDecomposition could fail. Example: eliminating b from
            // a-b-c adds edge a-c.
            for (var i = 0; i < neighbors.Count; i++)
            {
                for (var j = i + 1; j < neighbors.Count; j++)
                {
                    adj[neighbors[i]].Add(neighbors[j]);
                    adj[neighbors[j]].Add(neighbors[i]);
                }
            }

            remaining.Remove(v);
        }

        // One bag per connected component is left without a parent; their bags share no vertex,
        // so chaining them keeps the decomposition a single tree.
        for (var i = 1; i < parentlessBags.Count; i++)
        {
            treeEdges.Add((parentlessBags[i - 1], parentlessBags[i]));
        }

        var result = new TreeDecompositionResult
        {
            TreeWidth = treeWidth - 1,
            Bags = bags,
            TreeEdges = treeEdges,
            IsValid = true,
            Method = "MinDegree"
        };

        // Replaces the IsValid = true set above with the full check of coverage, edges and
        // connectivity.
        result.IsValid = ValidateDecomposition(graph, result);

        return result;
    }

    /// <summary>
    /// Builds bags and tree exactly as ComputeTreeDecomposition does, but each round scans every
    /// remaining vertex for the one whose elimination adds the fewest fill edges, so each round
    /// costs more.
    /// </summary>
    public TreeDecompositionResult ComputeTreeDecompositionMinFill(Graph graph)
    {
        if (graph.VertexCount == 0)
        {
            return new TreeDecompositionResult { TreeWidth = 0, IsValid = true };
        }

        var adj = BuildAdjacencyDict(graph);
        var bags = new List<HashSet<int>>();
        var parentlessBags = new List<int>();
        var treeEdges = new List<(int, int)>();

        var remaining = adj.Keys.ToHashSet();
        var treeWidth = 0;

        while (remaining.Count > 0)
        {

            var bestVertex = -1;
            var bestFill = int.MaxValue;

            foreach (var v in remaining)
            {
                var neighbors = adj[v].Where(n => remaining.Contains(n)).ToList();
                // Example: neighbours a, b, c with only edge a-b present give fill 2, for the
                // missing a-c and b-c.
                var fill = 0;

                // Count missing edges among neighbors
                for (var i = 0; i < neighbors.Count; i++)
                {
                    for (var j = i + 1; j < neighbors.Count; j++)
                    {
                        if (!adj[neighbors[i]].Contains(neighbors[j]))
                        {
                            fill++;
                        }
                    }
                }

                // Strict less-than keeps the first vertex seen among equal fills; a vertex whose
                // neighbours already form a clique scores 0.
                if (fill < bestFill)
                {
                    bestFill = fill;
                    bestVertex = v;
                }
            }

            if (bestVertex == -1)
            {
                break;
            }

            // Recomputed for the chosen vertex because each scan iteration's neighbour list is
            // local to that iteration.
            var neighbors2 = adj[bestVertex].Where(n => remaining.Contains(n)).ToList();
            var bag = new HashSet<int> { bestVertex };
            bag.UnionWith(neighbors2);

            var bagIndex = bags.Count;
            bags.Add(bag);
            treeWidth = Math.Max(treeWidth, bag.Count);

            // As in min-degree: the new bag is the parent of every parentless earlier bag holding
            // the eliminated vertex.
            foreach (var child in parentlessBags.Where(b => bags[b].Contains(bestVertex)).ToList())
            {
                treeEdges.Add((child, bagIndex));
                parentlessBags.Remove(child);
            }
            parentlessBags.Add(bagIndex);

            // Fill-in as in min-degree; the added edges change the fill counts of the next round.
            for (var i = 0; i < neighbors2.Count; i++)
            {
                for (var j = i + 1; j < neighbors2.Count; j++)
                {
                    adj[neighbors2[i]].Add(neighbors2[j]);
                    adj[neighbors2[j]].Add(neighbors2[i]);
                }
            }

            remaining.Remove(bestVertex);
        }

        // One bag per connected component is left without a parent; their bags share no vertex,
        // so chaining them keeps the decomposition a single tree.
        for (var i = 1; i < parentlessBags.Count; i++)
        {
            treeEdges.Add((parentlessBags[i - 1], parentlessBags[i]));
        }

        var result = new TreeDecompositionResult
        {
            TreeWidth = treeWidth - 1,
            Bags = bags,
            TreeEdges = treeEdges,
            IsValid = true,
            Method = "MinFill"
        };

        result.IsValid = ValidateDecomposition(graph, result);

        return result;
    }

    /// <summary>
    /// Each heuristic builds its own adjacency copy, so neither run affects the other; min-fill is
    /// returned only when strictly narrower, so ties return the min-degree result.
    /// </summary>
    public TreeDecompositionResult ComputeBestTreeDecomposition(Graph graph)
    {
        var minDegree = ComputeTreeDecomposition(graph);
        var minFill = ComputeTreeDecompositionMinFill(graph);

        return minFill.TreeWidth < minDegree.TreeWidth ? minFill : minDegree;
    }

    /// <summary>
    /// Tree-width lies between the two bounds returned; when they are equal the exact value is
    /// known.
    /// </summary>
    public TreeWidthBounds GetTreeWidthBounds(Graph graph)
    {
        if (graph.VertexCount == 0)
        {
            return new TreeWidthBounds { LowerBound = 0, UpperBound = 0 };
        }

        var minDegreeResult = ComputeTreeDecomposition(graph);
        var minFillResult = ComputeTreeDecompositionMinFill(graph);

        var upperBound = Math.Min(minDegreeResult.TreeWidth, minFillResult.TreeWidth);

        // Reached only after the empty check, because ComputeLowerBound takes Min over the
        // adjacency lists, which throws on an empty sequence.
        var lowerBound = ComputeLowerBound(graph);

        return new TreeWidthBounds
        {
            LowerBound = lowerBound,
            UpperBound = upperBound,
            MinDegreeWidth = minDegreeResult.TreeWidth,
            MinFillWidth = minFillResult.TreeWidth
        };
    }

    /// <summary>
    /// Takes the largest of several lower bounds on tree-width: minimum degree, degeneracy, greedy
    /// clique size minus one, and 3 when a K4 minor exists. Example: a triangle gives degeneracy 2
    /// and a clique of 3, so 2.
    /// </summary>
    private int ComputeLowerBound(Graph graph)
    {
        var lb = 0;

        var minDegreeInGraph = graph.GetAdjacencyList().Values.Min(n => n.Count);
        lb = Math.Max(lb, minDegreeInGraph);

        var degeneracy = ComputeDegeneracy(graph);
        lb = Math.Max(lb, degeneracy);

        var maxCliqueEstimate = FindMaxCliqueSizeLowerBound(graph);
        lb = Math.Max(lb, maxCliqueEstimate - 1);

        // A graph with a K4 minor has tree-width at least 3; the minor test is skipped below five
        // vertices.
        if (graph.VertexCount >= 5 && HasK4Minor(graph))
        {
            lb = Math.Max(lb, 3);
        }

        return lb;
    }

    /// <summary>
    /// Peels off a vertex of smallest remaining degree each round, with no fill-in, and returns the
    /// largest such degree. Example: triangle a-b-c plus d attached to a gives minima 1, 2, 1, 0,
    /// so 2.
    /// </summary>
    public int ComputeDegeneracy(Graph graph)
    {
        if (graph.VertexCount == 0)
        {
            return 0;
        }

        var adj = BuildAdjacencyDict(graph);
        var remaining = adj.Keys.ToHashSet();
        var maxMinDegree = 0;

        while (remaining.Count > 0)
        {

            var minDegree = int.MaxValue;
            var minVertex = -1;

            foreach (var v in remaining)
            {
                // Only edges to vertices still present count; the first vertex reaching the
                // smallest degree wins ties.
                var degree = adj[v].Count(n => remaining.Contains(n));
                if (degree < minDegree)
                {
                    minDegree = degree;
                    minVertex = v;
                }
            }

            maxMinDegree = Math.Max(maxMinDegree, minDegree);
            remaining.Remove(minVertex);
        }

        return maxMinDegree;
    }

    /// <summary>
    /// Greedy clique search; any clique it finds is a lower bound on the largest clique, and the
    /// caller subtracts one to bound tree-width.
    /// </summary>
    private int FindMaxCliqueSizeLowerBound(Graph graph)
    {
        var adjList = graph.GetAdjacencyList();
        var adjSets = adjList.ToDictionary(kv => kv.Key, kv => kv.Value.ToHashSet());

        var maxClique = 0;

        // At most 20 vertices, taken in the adjacency list's order, start a greedy run; fewer
        // starts can only give a smaller bound.
        foreach (var v in adjList.Keys.Take(Math.Min(20, adjList.Count)))
        {

            var clique = new List<int> { v };
            var candidates = adjSets[v].ToList();

            while (candidates.Count > 0)
            {

                // FirstOrDefault yields 0 when no candidate fits, so the superset test on
                // candidates[0] decides whether to stop when 0 comes back.
                var next = candidates.FirstOrDefault(c =>
                    clique.All(u => adjSets[c].Contains(u)));

                if (next == 0 && !adjSets[candidates[0]].IsSupersetOf(clique))
                {
                    break;
                }
                var chosen = next != 0 ? next : candidates[0];
                clique.Add(chosen);
                // Candidates are narrowed to neighbours of the new member, so each remaining
                // candidate stays adjacent to the whole clique and the loop ends when none is
                // left.
                candidates = candidates.Where(c => c != chosen && adjSets[c].Contains(chosen)).ToList();
            }

            maxClique = Math.Max(maxClique, clique.Count);
        }

        return maxClique;
    }

    /// <summary>
    /// Converts a decomposition into a rooted nice one whose nodes are Leaf, Introduce, Forget or
    /// Join, each Introduce or Forget changing its child's bag by one vertex. It does so by a
    /// depth-first walk over the bag tree from bag 0.
    /// </summary>
    public NiceTreeDecomposition ToNiceDecomposition(TreeDecompositionResult decomp)
    {
        if (decomp.Bags.Count == 0)
        {
            return new NiceTreeDecomposition();
        }

        var niceDecomp = new NiceTreeDecomposition();
        var nodes = new List<NiceTreeNode>();
        var nodeId = 0;

        // TreeEdges are stored one way, so both directions are added to walk the tree from any
        // bag.
        var treeAdj = new Dictionary<int, List<int>>();
        for (var i = 0; i < decomp.Bags.Count; i++)
        {
            treeAdj[i] = [];
        }

        foreach (var (a, b) in decomp.TreeEdges)
        {
            treeAdj[a].Add(b);
            treeAdj[b].Add(a);
        }

        var visited = new HashSet<int>();

        // Returns the id of the topmost nice node built for the subtree under bagIdx, whose bag
        // equals that bag; recursion depth follows the height of the bag tree.
        int DfsConvert(int bagIdx, int parent)
        {
            visited.Add(bagIdx);
            var bag = decomp.Bags[bagIdx];
            var children = treeAdj[bagIdx].Where(b => !visited.Contains(b)).ToList();

            // A leaf bag starts from an empty Leaf and introduces its vertices one at a time.
            if (children.Count == 0)
            {

                return CreateIntroduceChain(nodes, [], bag, ref nodeId);
            }

            if (children.Count == 1)
            {

                var childRoot = DfsConvert(children[0], bagIdx);
                var childBag = decomp.Bags[children[0]];
                return CreateTransitionChain(nodes, childBag, bag, childRoot, ref nodeId);
            }

            // Several children are each converted, brought to this bag, then combined by Join
            // nodes.
            var childRoots = children.Select(c => DfsConvert(c, bagIdx)).ToList();
            var childBags = children.Select(c => decomp.Bags[c]).ToList();

            return CreateJoinTree(nodes, childRoots, childBags, bag, ref nodeId);
        }

        // Only bags reachable from bag 0 through TreeEdges get nodes; both elimination methods
        // link all their bags into one tree.
        var root = DfsConvert(0, -1);

        // Forgetting every vertex of bag 0 leaves the nice root with an empty bag.
        root = CreateForgetChain(nodes, decomp.Bags[0], [], root, ref nodeId);

        niceDecomp.Nodes = nodes;
        niceDecomp.Root = root;
        return niceDecomp;
    }

    /// <summary>
    /// Builds an empty Leaf followed by one Introduce node per vertex of to missing from from, each
    /// bag one vertex larger than its child's; vertex order follows set enumeration.
    /// </summary>
    private int CreateIntroduceChain(List<NiceTreeNode> nodes, HashSet<int> from,
        HashSet<int> to, ref int nodeId)
    {
        var toIntroduce = to.Except(from).ToList();

        if (toIntroduce.Count == 0)
        {
            nodes.Add(new NiceTreeNode
            {
                Id = nodeId,
                Type = NiceNodeType.Leaf,
                Bag = new HashSet<int>(from)
            });
            // Node ids equal their index in nodes, since every Add uses nodeId and then increments
            // it; Children refer to these ids.
            return nodeId++;
        }

        nodes.Add(new NiceTreeNode
        {
            Id = nodeId,
            Type = NiceNodeType.Leaf,
            Bag = []
        });
        var currentNode = nodeId++;

        var currentBag = new HashSet<int>();
        foreach (var v in toIntroduce)
        {
            currentBag.Add(v);
            nodes.Add(new NiceTreeNode
            {
                Id = nodeId,
                Type = NiceNodeType.Introduce,
                Bag = new HashSet<int>(currentBag),
                IntroducedVertex = v,
                Children = [currentNode]
            });
            currentNode = nodeId++;
        }

        return currentNode;
    }

    /// <summary>
    /// Adds one Forget node per vertex of from missing from to; when nothing is forgotten no node
    /// is added and child itself is returned.
    /// </summary>
    private int CreateForgetChain(List<NiceTreeNode> nodes, HashSet<int> from,
        HashSet<int> to, int child, ref int nodeId)
    {
        var toForget = from.Except(to).ToList();
        var currentBag = new HashSet<int>(from);
        var currentNode = child;

        foreach (var v in toForget)
        {
            currentBag.Remove(v);
            nodes.Add(new NiceTreeNode
            {
                Id = nodeId,
                Type = NiceNodeType.Forget,
                Bag = new HashSet<int>(currentBag),
                ForgottenVertex = v,
                Children = [currentNode]
            });
            currentNode = nodeId++;
        }

        return currentNode;
    }

    /// <summary>
    /// Forgets first, down to the shared vertices, then introduces, so no intermediate bag is
    /// larger than from or to. Example: from {1,2,3} to {2,3,4} forgets 1 and gives {2,3}, then
    /// introduces 4 and gives {2,3,4}.
    /// </summary>
    private int CreateTransitionChain(List<NiceTreeNode> nodes, HashSet<int> from,
        HashSet<int> to, int child, ref int nodeId)
    {

        var forgotten = CreateForgetChain(nodes, from, from.Intersect(to).ToHashSet(),
            child, ref nodeId);

        var toIntroduce = to.Except(from).ToList();
        var currentBag = from.Intersect(to).ToHashSet();
        var currentNode = forgotten;

        foreach (var v in toIntroduce)
        {
            currentBag.Add(v);
            nodes.Add(new NiceTreeNode
            {
                Id = nodeId,
                Type = NiceNodeType.Introduce,
                Bag = new HashSet<int>(currentBag),
                IntroducedVertex = v,
                Children = [currentNode]
            });
            currentNode = nodeId++;
        }

        return currentNode;
    }

    /// <summary>
    /// Every child is first brought to targetBag, because a Join node needs children whose bags
    /// equal its own.
    /// </summary>
    private int CreateJoinTree(List<NiceTreeNode> nodes, List<int> childRoots,
        List<HashSet<int>> childBags, HashSet<int> targetBag, ref int nodeId)
    {

        var stabilized = new List<int>();
        for (var i = 0; i < childRoots.Count; i++)
        {
            var stabilizedRoot = CreateTransitionChain(nodes, childBags[i], targetBag,
                childRoots[i], ref nodeId);
            stabilized.Add(stabilizedRoot);
        }

        // Pairs subtrees level by level; an odd one is carried up. Example: three children give
        // Join(0,1) and child 2, then Join of those two.
        while (stabilized.Count > 1)
        {
            var newStabilized = new List<int>();
            for (var i = 0; i < stabilized.Count; i += 2)
            {
                if (i + 1 < stabilized.Count)
                {
                    nodes.Add(new NiceTreeNode
                    {
                        Id = nodeId,
                        Type = NiceNodeType.Join,
                        Bag = new HashSet<int>(targetBag),
                        Children = [stabilized[i], stabilized[i + 1]]
                    });
                    newStabilized.Add(nodeId++);
                }
                else
                {
                    newStabilized.Add(stabilized[i]);
                }
            }
            stabilized = newStabilized;
        }

        return stabilized[0];
    }

    /// <summary>
    /// Checks the three tree-decomposition conditions: every vertex lies in a bag, both ends of
    /// every edge share a bag, and the bags holding any one vertex form a connected part of the
    /// tree.
    /// </summary>
    public bool ValidateDecomposition(Graph graph, TreeDecompositionResult decomp)
    {
        if (graph.VertexCount == 0)
        {
            return true;
        }

        var allVertices = graph.Vertices.Select(v => v.Id).ToHashSet();

        var allInBags = decomp.Bags.SelectMany(b => b).ToHashSet();
        if (!allVertices.All(v => allInBags.Contains(v)))
        {
            return false;
        }

        foreach (var edge in graph.Edges)
        {
            // Edge direction is ignored; both endpoints must sit in one bag, and an endpoint in no
            // bag fails the check.
            var found = decomp.Bags.Any(b => b.Contains(edge.Source) && b.Contains(edge.Target));
            if (!found)
            {
                return false;
            }
        }

        foreach (var v in allVertices)
        {
            var bagsWithV = decomp.Bags.Select((b, i) => (Bag: b, Index: i))
                .Where(x => x.Bag.Contains(v))
                .Select(x => x.Index)
                .ToHashSet();

            // A vertex in only one bag is connected trivially.
            if (bagsWithV.Count > 1)
            {

                // Only tree edges with both ends among this vertex's bags count, so a path through
                // a bag lacking the vertex does not join them.
                var treeAdj = new Dictionary<int, List<int>>();
                foreach (var bagIdx in bagsWithV)
                {
                    treeAdj[bagIdx] = [];
                }

                foreach (var (a, b) in decomp.TreeEdges)
                {
                    if (bagsWithV.Contains(a) && bagsWithV.Contains(b))
                    {
                        treeAdj[a].Add(b);
                        treeAdj[b].Add(a);
                    }
                }

                var visited = new HashSet<int> { bagsWithV.First() };
                var queue = new Queue<int>();
                queue.Enqueue(bagsWithV.First());

                while (queue.Count > 0)
                {
                    var curr = queue.Dequeue();
                    foreach (var neighbor in treeAdj[curr])
                    {
                        if (visited.Add(neighbor))
                        {
                            queue.Enqueue(neighbor);
                        }
                    }
                }

                // Fewer bags reached by the BFS than hold the vertex means its bags are split in
                // the tree.
                if (visited.Count != bagsWithV.Count)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Uses min-degree elimination only, not the better of the two heuristics.
    /// </summary>
    public (int TreeWidth, List<HashSet<int>> Bags) ComputeTreeWidth(Graph graph)
    {
        var result = ComputeTreeDecomposition(graph);
        return (result.TreeWidth, result.Bags);
    }

    /// <summary>
    /// A true answer comes with the decomposition that shows it; false only means neither heuristic
    /// reached width k, not that the tree-width exceeds k.
    /// </summary>
    public (bool Result, TreeDecompositionResult? Decomposition) HasTreeWidthAtMost(Graph graph, int k)
    {

        var result = ComputeBestTreeDecomposition(graph);

        if (result.TreeWidth <= k)
        {
            return (true, result);
        }

        return (false, null);
    }

    /// <summary>
    /// Checks the edge count first, then BFS connectivity from the first vertex; a connected graph
    /// with n-1 edges has no cycle.
    /// </summary>
    public (bool IsTree, string Reason) IsTree(Graph graph)
    {
        if (graph.VertexCount == 0)
        {
            return (true, "Empty graph is trivially a tree");
        }

        var expectedEdges = graph.VertexCount - 1;
        if (graph.EdgeCount != expectedEdges)
        {
            return (false, $"Edge count {graph.EdgeCount} ≠ n-1 = {expectedEdges}");
        }

        var visited = new HashSet<int>();
        var queue = new Queue<int>();
        queue.Enqueue(graph.Vertices[0].Id);
        visited.Add(graph.Vertices[0].Id);

        var adj = graph.GetAdjacencyList();
        while (queue.Count > 0)
        {
            var v = queue.Dequeue();
            foreach (var n in adj[v])
            {
                if (visited.Add(n))
                {
                    queue.Enqueue(n);
                }
            }
        }

        if (visited.Count != graph.VertexCount)
        {
            return (false, $"Not connected: only {visited.Count} of {graph.VertexCount} vertices reachable");
        }

        return (true, "Connected with n-1 edges - graph is a tree (tree-width = 1)");
    }

    /// <summary>
    /// A heuristic width of at most 2 settles it at once; otherwise the answer rests on the
    /// K4-minor test, since graphs without a K4 minor are exactly those of tree-width at most 2.
    /// </summary>
    public (bool IsSeriesParallel, string Reason) IsSeriesParallel(Graph graph)
    {
        var bounds = GetTreeWidthBounds(graph);

        if (bounds.UpperBound <= 2)
        {
            return (true, $"Tree-width ≤ 2 (upper bound = {bounds.UpperBound})");
        }

        var hasK4Minor = HasK4Minor(graph);
        if (!hasK4Minor)
        {
            return (true, "No K₄ minor - graph is series-parallel");
        }

        return (false, "Contains K₄ minor - tree-width ≥ 3");
    }

    /// <summary>
    /// Delegates to GraphContractionService.HasMinor with the K4 pattern from CreateK4.
    /// </summary>
    public bool HasK4Minor(Graph graph)
    {
        var contractionService = new GraphContractionService();
        var k4 = CreateK4();

        var result = contractionService.HasMinor(graph, k4, 30);
        return result.HasMinor;
    }

    /// <summary>
    /// Four vertices with ids 0 to 3 and all six edges, ids 0 to 5, each pair joined once.
    /// </summary>
    private Graph CreateK4()
    {
        var k4 = new Graph { Name = "K4", IsDirected = false };
        for (var i = 0; i < 4; i++)
        {
            k4.Vertices.Add(new Vertex { Id = i });
        }

        var edgeId = 0;
        for (var i = 0; i < 4; i++)
        {
            for (var j = i + 1; j < 4; j++)
            {
                k4.Edges.Add(new Edge { Id = edgeId++, Source = i, Target = j });
            }
        }

        return k4;
    }

    /// <summary>
    /// Heuristic upper bound on path-width: tries BFS orders from up to five start vertices, the
    /// min-degree order and its reverse, keeping the smallest vertex separation found.
    /// </summary>
    public int PathWidth(Graph graph)
    {
        if (graph.VertexCount == 0)
        {
            return 0;
        }

        var vertices = graph.Vertices.Select(v => v.Id).ToList();

        var minPathWidth = int.MaxValue;

        foreach (var start in vertices.Take(Math.Min(5, vertices.Count)))
        {
            var order = BfsOrder(graph, start);
            var pathWidth = ComputePathWidthFromOrder(graph, order);
            minPathWidth = Math.Min(minPathWidth, pathWidth);
        }

        var minDegreeOrder = MinDegreeOrder(graph);
        var mdWidth = ComputePathWidthFromOrder(graph, minDegreeOrder);
        minPathWidth = Math.Min(minPathWidth, mdWidth);

        // Reverse works in place, so the list now holds the reversed order.
        minDegreeOrder.Reverse();
        var mdRevWidth = ComputePathWidthFromOrder(graph, minDegreeOrder);
        minPathWidth = Math.Min(minPathWidth, mdRevWidth);

        return minPathWidth;
    }

    /// <summary>
    /// Vertex separation of an order: after each prefix, counts prefix vertices with a neighbour
    /// outside it, and returns the largest count. Example: path a-b-c in order a, b, c gives 1, 1,
    /// 0, so 1.
    /// </summary>
    private int ComputePathWidthFromOrder(Graph graph, List<int> order)
    {
        var adj = graph.GetAdjacencyList();
        var seen = new HashSet<int>();
        var width = 0;

        foreach (var v in order)
        {
            seen.Add(v);

            var boundaryCount = seen.Count(u => adj[u].Any(n => !seen.Contains(n)));
            width = Math.Max(width, boundaryCount);
        }

        return width;
    }

    /// <summary>
    /// BFS visits neighbours in ascending id so the order does not depend on list order; vertices
    /// in other components are appended unvisited, in graph.Vertices order.
    /// </summary>
    private List<int> BfsOrder(Graph graph, int start)
    {
        var order = new List<int>();
        var visited = new HashSet<int>();
        var queue = new Queue<int>();
        var adj = graph.GetAdjacencyList();

        queue.Enqueue(start);
        visited.Add(start);

        while (queue.Count > 0)
        {
            var v = queue.Dequeue();
            order.Add(v);

            foreach (var n in adj[v].OrderBy(x => x))
            {
                if (visited.Add(n))
                {
                    queue.Enqueue(n);
                }
            }
        }

        foreach (var v in graph.Vertices.Select(x => x.Id))
        {
            if (!visited.Contains(v))
            {
                order.Add(v);
            }
        }

        return order;
    }

    /// <summary>
    /// Same choice as min-degree elimination but with no fill-in, so degrees count only original
    /// edges to vertices still present.
    /// </summary>
    private List<int> MinDegreeOrder(Graph graph)
    {
        var adj = BuildAdjacencyDict(graph);
        var remaining = adj.Keys.ToHashSet();
        var order = new List<int>();

        while (remaining.Count > 0)
        {

            var v = remaining.MinBy(vertex => adj[vertex].Count(n => remaining.Contains(n)));
            order.Add(v);
            remaining.Remove(v);
        }

        return order;
    }

    /// <summary>
    /// Builds fresh undirected neighbour sets, so callers can add fill edges freely; parallel edges
    /// collapse, and an edge endpoint with no vertex entry makes the indexer throw.
    /// </summary>
    private Dictionary<int, HashSet<int>> BuildAdjacencyDict(Graph graph)
    {
        var adj = new Dictionary<int, HashSet<int>>();
        foreach (var v in graph.Vertices)
        {
            adj[v.Id] = [];
        }

        foreach (var edge in graph.Edges)
        {
            adj[edge.Source].Add(edge.Target);
            adj[edge.Target].Add(edge.Source);
        }
        return adj;
    }
}
