using System.Collections.Generic;
using System.Linq;

namespace IgraphMcp.Models
{
    /// <summary>
    /// Represents a graph data structure for analysis.
    /// </summary>
    public class Graph
    {
        /// <summary>
        /// Gets or sets the graph identifier.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the graph name.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets whether the graph is directed.
        /// </summary>
        public bool IsDirected { get; set; }

        /// <summary>
        /// Gets or sets whether the graph is weighted.
        /// </summary>
        public bool IsWeighted { get; set; }

        /// <summary>
        /// Gets or sets the list of vertices.
        /// </summary>
        public List<Vertex> Vertices { get; set; } = new();

        /// <summary>
        /// Gets or sets the list of edges.
        /// </summary>
        public List<Edge> Edges { get; set; } = new();

        /// <summary>
        /// Gets the number of vertices in the graph.
        /// </summary>
        public int VertexCount => Vertices.Count;

        /// <summary>
        /// Gets the number of edges in the graph.
        /// </summary>
        public int EdgeCount => Edges.Count;

        /// <summary>
        /// Gets the adjacency list representation of the graph.
        /// </summary>
        /// <returns>Dictionary where key is vertex ID and value is list of adjacent vertex IDs.</returns>
        public Dictionary<int, List<int>> GetAdjacencyList()
        {
            // Keys are vertex Ids, not list positions, so Ids need not be contiguous.
            var adjacencyList = new Dictionary<int, List<int>>();
            
            // Initialize empty lists for all vertices
            foreach (var vertex in Vertices)
            {
                // Every vertex gets a list, even with no edges, so isolated vertices appear with
                // an empty list. A duplicate Id keeps a single entry.
                adjacencyList[vertex.Id] = new List<int>();
            }

            // Add edges to adjacency list
            foreach (var edge in Edges)
            {
                // An edge whose endpoint is not among Vertices throws KeyNotFoundException.
                // Parallel edges add the neighbour once per edge.
                adjacencyList[edge.Source].Add(edge.Target);
                
                // For undirected graphs, add reverse edge
                if (!IsDirected)
                {
                    // In an undirected graph, a self-loop adds the vertex to its own list twice.
                    adjacencyList[edge.Target].Add(edge.Source);
                }
            }

            return adjacencyList;
        }

        /// <summary>
        /// Gets the adjacency matrix representation of the graph.
        /// </summary>
        /// <returns>2D array representing the adjacency matrix. Weight values if weighted, 1.0 for connections if unweighted.</returns>
        public double[,] GetAdjacencyMatrix()
        {
            // Rows and columns follow the order of Vertices, not Id values. For example, Ids {7,
            // 3} map 7 to row 0 and 3 to row 1.
            var matrix = new double[VertexCount, VertexCount];
            // ToDictionary throws if two vertices share an Id.
            var vertexIndexMap = Vertices.Select((v, i) => (v.Id, i)).ToDictionary(x => x.Id, x => x.i);

            foreach (var edge in Edges)
            {
                var sourceIndex = vertexIndexMap[edge.Source];
                var targetIndex = vertexIndexMap[edge.Target];
                // An unweighted graph writes 1.0 whatever Weight holds.
                var weight = IsWeighted ? edge.Weight : 1.0;

                // With parallel edges, the last edge in Edges sets the cell. An edge weighted 0.0
                // reads the same as no edge.
                matrix[sourceIndex, targetIndex] = weight;
                
                // For undirected graphs, set reverse edge
                if (!IsDirected)
                {
                    // Keeps the matrix symmetric for undirected graphs.
                    matrix[targetIndex, sourceIndex] = weight;
                }
            }

            return matrix;
        }
    }

    /// <summary>
    /// Represents a vertex in a graph.
    /// </summary>
    public class Vertex
    {
        /// <summary>
        /// Gets or sets the vertex identifier.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the vertex label.
        /// </summary>
        public string? Label { get; set; }

        /// <summary>
        /// Gets or sets the vertex attributes.
        /// </summary>
        public Dictionary<string, object?> Attributes { get; set; } = new();
    }

    /// <summary>
    /// Represents an edge in a graph.
    /// </summary>
    public class Edge
    {
        /// <summary>
        /// Gets or sets the edge identifier.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the source vertex ID.
        /// </summary>
        public int Source { get; set; }

        /// <summary>
        /// Gets or sets the target vertex ID.
        /// </summary>
        public int Target { get; set; }

        /// <summary>
        /// Gets or sets the edge weight.
        /// </summary>
        public double Weight { get; set; } = 1.0;

        /// <summary>
        /// Gets or sets the edge attributes.
        /// </summary>
        public Dictionary<string, object?> Attributes { get; set; } = new();
    }
}
