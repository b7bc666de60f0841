using System.Collections.Generic;

namespace IgraphMcp.Services.Analytics
{
    /// <summary>
    /// Result of tree decomposition computation.
    /// </summary>
    public class TreeDecompositionResult
    {
        /// <summary>Computed tree width (largest bag size - 1).</summary>
        public int TreeWidth { get; set; }

        /// <summary>List of bags, each bag is a set of vertex IDs.</summary>
        public List<HashSet<int>> Bags { get; set; } = new List<HashSet<int>>();

        /// <summary>Tree edges connecting bags (pairs of bag indices).</summary>
        public List<(int From, int To)> TreeEdges { get; set; } = new List<(int, int)>();

        /// <summary>Method used to compute the decomposition.</summary>
        public string Method { get; set; } = "";

        /// <summary>Whether the decomposition is valid.</summary>
        public bool IsValid { get; set; }
    }

    /// <summary>
    /// Treewidth lower/upper bound result.
    /// </summary>
    public class TreeWidthBounds
    {
        /// <summary>Lower bound on tree width.</summary>
        public int LowerBound { get; set; }

        /// <summary>Upper bound on tree width.</summary>
        public int UpperBound { get; set; }

        /// <summary>Min-degree heuristic bound.</summary>
        public int MinDegreeWidth { get; set; }

        /// <summary>Min-fill heuristic bound.</summary>
        public int MinFillWidth { get; set; }

        /// <summary>True if exact treewidth is known (LowerBound == UpperBound).</summary>
        public bool IsExact => LowerBound == UpperBound;

        /// <summary>Exact treewidth if known.</summary>
        public int? ExactValue => IsExact ? LowerBound : null;
    }

    /// <summary>
    /// Nice tree decomposition: a tree decomposition where each node corresponds
    /// to one of four operations: Leaf, Introduce, Forget, Join.
    /// </summary>
    public class NiceTreeDecomposition
    {
        /// <summary>Root node index in Nodes list.</summary>
        public int Root { get; set; }

        /// <summary>All nodes in the nice tree decomposition.</summary>
        public List<NiceTreeNode> Nodes { get; set; } = new List<NiceTreeNode>();
    }

    /// <summary>
    /// Node in a nice tree decomposition.
    /// </summary>
    public class NiceTreeNode
    {
        /// <summary>Node identifier.</summary>
        public int Id { get; set; }

        /// <summary>The bag (vertex set) associated with this node.</summary>
        public HashSet<int> Bag { get; set; } = new HashSet<int>();

        /// <summary>Operation type for this node.</summary>
        public NiceNodeType Type { get; set; }

        /// <summary>Child node IDs.</summary>
        public List<int> Children { get; set; } = new List<int>();

        /// <summary>Vertex introduced (only for Introduce nodes).</summary>
        public int? IntroducedVertex { get; set; }

        /// <summary>Vertex forgotten (only for Forget nodes).</summary>
        public int? ForgottenVertex { get; set; }
    }

    /// <summary>Types of nice tree decomposition nodes.</summary>
    public enum NiceNodeType
    {
        /// <summary>
        /// Leaf nodes have no children. The nice form is built up from these by Introduce, Forget
        /// and Join steps.
        /// </summary>
        Leaf,
        /// <summary>
        /// An Introduce node has one child, and its bag adds exactly one vertex to that child's
        /// bag. The added vertex is recorded in IntroducedVertex.
        /// </summary>
        Introduce,
        /// <summary>
        /// A Forget node has one child, and its bag drops exactly one vertex from that child's bag.
        /// The dropped vertex is recorded in ForgottenVertex.
        /// </summary>
        Forget,
        /// <summary>
        /// A Join node has two children whose bags equal its own bag. Neither IntroducedVertex nor
        /// ForgottenVertex is set on it.
        /// </summary>
        Join
    }
}
