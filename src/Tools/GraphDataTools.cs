/*
 * Exposes three tool entry points that take an action name plus a JSON parameter string. They
 * read, change, export and query graphs held in one injected GraphStore. Each entry point parses
 * the parameters once into a JsonDocument and dispatches on the lower-cased action. The chosen
 * private handler reads its own fields, looks up the graph by id and returns a serialized JSON
 * result with a success flag. Missing or mistyped fields throw, and the dispatcher turns the
 * exception into an error object. The query handlers share one parse-then-fold filter pipeline
 * built from ParseWhereClause, ParseSingleCondition and EvaluateCondition.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using IgraphMcp.Services;
using IgraphMcp.Models;

namespace IgraphMcp.Tools;

/// <summary>
/// Every handler reads graphs from, and the subgraph and import paths create graphs in, the one
/// GraphStore passed to the constructor. Vertex and Edge objects are changed in place, so a change
/// shows up in later calls that fetch the same graph id.
/// </summary>
[McpServerToolType]
public class GraphDataTools
{
    /// <summary>
    /// Every handler calls GetGraph on this store first. A null result always turns into a "Graph N
    /// not found" error object before any vertex or edge is touched.
    /// </summary>
    private readonly GraphStore _graphStore;

    public GraphDataTools(GraphStore graphStore)
    {
        _graphStore = graphStore;
    }

    #region Attributes

    /// <summary>
    /// Shape of one element of the attributesJson array for set_vertex_attrs_bulk, bound by the
    /// JsonPropertyName names. Because Attrs is typed as object, each value arrives as a
    /// JsonElement and has to go through ToAttributeValue before it is stored.
    /// </summary>
    private class VertexAttributeInput
    {
        [System.Text.Json.Serialization.JsonPropertyName("vertexId")] public int VertexId { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("attrs")] public Dictionary<string, object?> Attrs { get; set; } = new();
    }

    /// <summary>
    /// Edge counterpart of VertexAttributeInput. It matches items by edge Id rather than by
    /// position in the edge list.
    /// </summary>
    private class EdgeAttributeInput
    {
        [System.Text.Json.Serialization.JsonPropertyName("edgeId")] public int EdgeId { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("attrs")] public Dictionary<string, object?> Attrs { get; set; } = new();
    }

    /// <summary>
    /// Entry point for attribute reads and writes. The Description text is what clients see as the
    /// tool's usage help, so the action names and examples in it must stay in step with the switch
    /// below.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_attributes"), Description(@"Tools for managing vertex and edge attributes.

ACTIONS:
- set_vertex_attr: Set attribute on vertex (graphId: int, vertexId: int, key: string, value: any)
- get_vertex_attr: Get attribute from vertex (graphId: int, vertexId: int, key?: string)
- set_edge_attr: Set attribute on edge (graphId: int, edgeId: int, key: string, value: any)
- get_edge_attr: Get attribute from edge (graphId: int, edgeId: int, key?: string)
- set_vertex_attrs_bulk: Set attributes on multiple vertices (graphId: int, attributesJson: string)
- set_edge_attrs_bulk: Set attributes on multiple edges (graphId: int, attributesJson: string)
- list_vertex_attrs: List all attribute keys used on vertices (graphId: int)
- list_edge_attrs: List all attribute keys used on edges (graphId: int)

attributesJson FORMAT for bulk operations:
  Vertices: [{""vertexId"":0,""attrs"":{""type"":""AXIOM"",""article"":""1.1""}}, ...]
  Edges: [{""edgeId"":0,""attrs"":{""relationship"":""implies"",""strength"":0.8}}, ...]

Example: action='set_vertex_attr', paramsJson='{""graphId"":1,""vertexId"":0,""key"":""type"",""value"":""AXIOM""}'
Example: action='get_vertex_attr', paramsJson='{""graphId"":1,""vertexId"":0}'
Example: action='set_edge_attr', paramsJson='{""graphId"":1,""edgeId"":0,""key"":""relationship"",""value"":""implies""}'
Example: action='set_vertex_attrs_bulk', paramsJson='{""graphId"":1,""attributesJson"":""[...]""}'")]
    public string Attributes(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson)
    {
        // Errors are reported as JSON rather than thrown. Each handler relies on this block to
        // turn its unchecked GetProperty and GetInt32 calls into an "Invalid parameters" reply.
        try
        {
            // The document is disposed when this method returns. The JsonElement p handed to each
            // handler is only valid until then, so handlers must finish all reads of p before
            // returning.
            using var doc = JsonDocument.Parse(paramsJson);
            var p = doc.RootElement;
            // Matching is case-insensitive on the action name, so "Set_Vertex_Attr" works. Any
            // other text, including an empty action, falls to the default arm, which lists the
            // valid names.
            return action.ToLower() switch
            {
                "set_vertex_attr" => SetVertexAttribute(p),
                "get_vertex_attr" => GetVertexAttribute(p),
                "set_edge_attr" => SetEdgeAttribute(p),
                "get_edge_attr" => GetEdgeAttribute(p),
                "set_vertex_attrs_bulk" => SetVertexAttributesBulk(p),
                "set_edge_attrs_bulk" => SetEdgeAttributesBulk(p),
                "list_vertex_attrs" => ListVertexAttributes(p),
                "list_edge_attrs" => ListEdgeAttributes(p),
                _ => JsonSerializer.Serialize(new { success = false, error = $"Unknown action: {action}. Valid actions: set_vertex_attr, get_vertex_attr, set_edge_attr, get_edge_attr, set_vertex_attrs_bulk, set_edge_attrs_bulk, list_vertex_attrs, list_edge_attrs" })
            };
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid JSON: {ex.Message}" });
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // GetProperty throws KeyNotFoundException for a missing field. GetInt32 and GetString
            // throw InvalidOperationException for the wrong JSON kind, and GetInt32 throws
            // FormatException for a non-integral or out-of-range number. Exceptions of any other
            // type pass out of the tool uncaught.
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid parameters: {ex.Message}" });
        }
    }

    /// <summary>
    /// Writes one attribute on one vertex, replacing any earlier value under the same key. The
    /// value keeps its JSON kind through JsonElementToObject, so {"value":3} stores a long and
    /// {"value":"3"} stores a string.
    /// </summary>
    private string SetVertexAttribute(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var vertexId = p.GetProperty("vertexId").GetInt32();
        // An explicit JSON null for key becomes the empty string, so the attribute is stored under
        // the key "". A missing key throws and is reported by the dispatcher.
        var key = p.GetProperty("key").GetString() ?? "";
        var valueElement = p.GetProperty("value");

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Vertices are found by their Id property with a linear scan, not by list position. Ids
        // need not match indexes, as after an import. If two vertices share an id, only the first
        // is seen.
        var vertex = graph.Vertices.FirstOrDefault(v => v.Id == vertexId);
        if (vertex == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Vertex {vertexId} not found in graph {graphId}" });

        // The indexer adds or overwrites. A JSON null value stores a null entry rather than
        // removing the key, so a later get_vertex_attr for that key still succeeds and returns
        // null.
        vertex.Attributes[key] = JsonElementToObject(valueElement);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            vertexId = vertexId,
            key = key,
            message = $"Set attribute '{key}' on vertex {vertexId}"
        });
    }

    /// <summary>
    /// With a key, returns that one attribute, or an error if the vertex lacks it. Without a key,
    /// returns the label and the whole attribute dictionary.
    /// </summary>
    private string GetVertexAttribute(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var vertexId = p.GetProperty("vertexId").GetInt32();
        // Only a missing "key" property selects the all-attributes reply. An explicit JSON null
        // also yields null here and takes the same path.
        var key = p.TryGetProperty("key", out var keyEl) ? keyEl.GetString() : null;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var vertex = graph.Vertices.FirstOrDefault(v => v.Id == vertexId);
        if (vertex == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Vertex {vertexId} not found in graph {graphId}" });

        if (key != null)
        {
            // TryGetValue separates "absent" from "stored as null". A key set to null takes the
            // success branch with value null.
            if (vertex.Attributes.TryGetValue(key, out var value))
            {
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    graphId = graphId,
                    vertexId = vertexId,
                    key = key,
                    value = value
                });
            }
            else
            {
                return JsonSerializer.Serialize(new { success = false, error = $"Attribute '{key}' not found on vertex {vertexId}" });
            }
        }
        else
        {
            // Return all attributes
            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graphId,
                vertexId = vertexId,
                label = vertex.Label,
                attributes = vertex.Attributes
            });
        }
    }

    /// <summary>
    /// Edge counterpart of SetVertexAttribute. The lookup is by edge Id, and the same
    /// add-or-overwrite rule applies.
    /// </summary>
    private string SetEdgeAttribute(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var edgeId = p.GetProperty("edgeId").GetInt32();
        // A null key is stored under "", the same as on the vertex side.
        var key = p.GetProperty("key").GetString() ?? "";
        var valueElement = p.GetProperty("value");

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var edge = graph.Edges.FirstOrDefault(e => e.Id == edgeId);
        if (edge == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Edge {edgeId} not found in graph {graphId}" });

        // Weight, Source and Target are separate Edge properties and are not affected here. An
        // attribute named "weight" is stored alongside the real weight, not in place of it.
        edge.Attributes[key] = JsonElementToObject(valueElement);

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            edgeId = edgeId,
            key = key,
            message = $"Set attribute '{key}' on edge {edgeId}"
        });
    }

    /// <summary>
    /// Returns one edge attribute, or, without a key, the endpoints, the weight and all attributes
    /// together.
    /// </summary>
    private string GetEdgeAttribute(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var edgeId = p.GetProperty("edgeId").GetInt32();
        var key = p.TryGetProperty("key", out var keyEl) ? keyEl.GetString() : null;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var edge = graph.Edges.FirstOrDefault(e => e.Id == edgeId);
        if (edge == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Edge {edgeId} not found in graph {graphId}" });

        if (key != null)
        {
            if (edge.Attributes.TryGetValue(key, out var value))
            {
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    graphId = graphId,
                    edgeId = edgeId,
                    key = key,
                    value = value
                });
            }
            else
            {
                return JsonSerializer.Serialize(new { success = false, error = $"Attribute '{key}' not found on edge {edgeId}" });
            }
        }
        else
        {
            // This reply adds the edge's structural fields next to its attributes, so a caller can
            // read the whole edge in one call.
            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graphId,
                edgeId = edgeId,
                source = edge.Source,
                target = edge.Target,
                weight = edge.Weight,
                attributes = edge.Attributes
            });
        }
    }

    /// <summary>
    /// Applies many vertex attribute sets in one call. Items are applied one after another with no
    /// rollback: a missing vertex is noted in errors while every other item is still written.
    /// </summary>
    private string SetVertexAttributesBulk(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        // attributesJson is a JSON string holding JSON, so it is parsed a second time below. A
        // JSON null falls back to "[]", which then reaches the empty-list error.
        var attributesJson = p.GetProperty("attributesJson").GetString() ?? "[]";

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // A malformed inner array throws JsonException here, which the dispatcher reports as
        // "Invalid JSON". In that case nothing has been written yet, because parsing runs before
        // the loop.
        var attrList = JsonSerializer.Deserialize<List<VertexAttributeInput>>(attributesJson);
        // The literal "null" deserializes to a null list and "[]" to an empty one. Both are
        // refused rather than reported as a success with zero updates.
        if (attrList == null || attrList.Count == 0)
            return JsonSerializer.Serialize(new { success = false, error = "No attribute data provided" });

        int updated = 0;
        var errors = new List<string>();

        // Duplicate vertexId entries are both applied in order, so the later one wins for keys
        // they share. Each entry adds to updated, so [{vertexId:0},{vertexId:0}] reports 2.
        foreach (var item in attrList)
        {
            var vertex = graph.Vertices.FirstOrDefault(v => v.Id == item.VertexId);
            if (vertex == null)
            {
                errors.Add($"Vertex {item.VertexId} not found");
                continue;
            }

            // Keys not named in Attrs are left as they are. This merges into the existing
            // attributes and does not replace the dictionary. An empty attrs object still counts
            // the vertex as updated.
            foreach (var attr in item.Attrs)
            {
                vertex.Attributes[attr.Key] = ToAttributeValue(attr.Value);
            }
            updated++;
        }

        // success is false as soon as any id was missing, even though the other items were stored.
        // errors is null when empty, so callers can test it directly.
        return JsonSerializer.Serialize(new
        {
            success = errors.Count == 0,
            graphId = graphId,
            updated = updated,
            errors = errors.Count > 0 ? errors : null
        });
    }

    /// <summary>
    /// Edge counterpart of SetVertexAttributesBulk. It has the same parse, merge, no-rollback and
    /// counting rules, and matches items by edge Id.
    /// </summary>
    private string SetEdgeAttributesBulk(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var attributesJson = p.GetProperty("attributesJson").GetString() ?? "[]";

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var attrList = JsonSerializer.Deserialize<List<EdgeAttributeInput>>(attributesJson);
        if (attrList == null || attrList.Count == 0)
            return JsonSerializer.Serialize(new { success = false, error = "No attribute data provided" });

        int updated = 0;
        var errors = new List<string>();

        foreach (var item in attrList)
        {
            // Linear lookup per item, so a bulk call of k items over m edges costs k×m
            // comparisons.
            var edge = graph.Edges.FirstOrDefault(e => e.Id == item.EdgeId);
            if (edge == null)
            {
                errors.Add($"Edge {item.EdgeId} not found");
                continue;
            }

            foreach (var attr in item.Attrs)
            {
                edge.Attributes[attr.Key] = ToAttributeValue(attr.Value);
            }
            updated++;
        }

        return JsonSerializer.Serialize(new
        {
            success = errors.Count == 0,
            graphId = graphId,
            updated = updated,
            errors = errors.Count > 0 ? errors : null
        });
    }

    /// <summary>
    /// Reports which attribute keys appear on any vertex and how many vertices carry each one. The
    /// lookup is by key presence, so a key stored with a null value still counts.
    /// </summary>
    private string ListVertexAttributes(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Keys are de-duplicated and sorted with the default string comparer. Example: vertices
        // {type}, {type, article} and {} give ["article", "type"].
        var allKeys = graph.Vertices.SelectMany(v => v.Attributes.Keys).Distinct().OrderBy(k => k).ToList();
        // Each key triggers a full pass over the vertices. For the example above this gives
        // article → 1 and type → 2, with vertexCount 3.
        var keyCounts = allKeys.ToDictionary(k => k, k => graph.Vertices.Count(v => v.Attributes.ContainsKey(k)));

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            attributeKeys = allKeys,
            keyFrequency = keyCounts,
            vertexCount = graph.VertexCount
        });
    }

    /// <summary>
    /// Same key inventory as ListVertexAttributes, built over edges. Only the Attributes dictionary
    /// is counted, not Weight, Source or Target.
    /// </summary>
    private string ListEdgeAttributes(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var allKeys = graph.Edges.SelectMany(e => e.Attributes.Keys).Distinct().OrderBy(k => k).ToList();
        // Each count is the number of edges holding the key. Each key rescans the whole edge list.
        var keyCounts = allKeys.ToDictionary(k => k, k => graph.Edges.Count(e => e.Attributes.ContainsKey(k)));

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            attributeKeys = allKeys,
            keyFrequency = keyCounts,
            edgeCount = graph.EdgeCount
        });
    }

    #endregion

    #region Persistence

    /// <summary>
    /// On-disk and in-string JSON shape shared by export, import, to_json and from_json. The
    /// property names here fix the file format, so renaming one breaks reading files written before
    /// the change.
    /// </summary>
    private class GraphExportData
    {
        [System.Text.Json.Serialization.JsonPropertyName("name")] public string? Name { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("isDirected")] public bool IsDirected { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("isWeighted")] public bool IsWeighted { get; set; }
        /// <summary>
        /// Vertices and Edges are nullable so a document that lacks either array still
        /// deserializes. CreateGraphFromExportData treats a missing array as empty.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("vertices")] public List<VertexExportData>? Vertices { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("edges")] public List<EdgeExportData>? Edges { get; set; }
    }

    /// <summary>
    /// One vertex as written to JSON. The Id is kept exactly, so an import reproduces the same
    /// vertex ids rather than renumbering them.
    /// </summary>
    private class VertexExportData
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")] public int Id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("label")] public string? Label { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("attributes")] public Dictionary<string, object?>? Attributes { get; set; }
    }

    /// <summary>
    /// One edge as written to JSON. Source and Target hold vertex ids, not list positions, which
    /// matches how the rest of this class looks up vertices.
    /// </summary>
    private class EdgeExportData
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")] public int Id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("source")] public int Source { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("target")] public int Target { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("weight")] public double Weight { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("attributes")] public Dictionary<string, object?>? Attributes { get; set; }
    }

    /// <summary>
    /// Entry point for export and import. File paths come straight from the parameters and are
    /// passed to the File and Directory APIs without change.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_persist"), Description(@"Tools for exporting and importing graphs (JSON format).

ACTIONS:
- export: Export graph to JSON file (graphId: int, filePath: string)
- import: Import graph from JSON file (filePath: string, name?: string)
- to_json: Get graph as JSON string (graphId: int)
- from_json: Create graph from JSON string (jsonData: string, name?: string)
- export_graphml: Export to GraphML format (graphId: int, filePath: string)
- export_edgelist: Export to edge list format (graphId: int, filePath: string, delimiter?: string)

Example: action='export', paramsJson='{""graphId"":1,""filePath"":""C:/graphs/mygraph.json""}'
Example: action='import', paramsJson='{""filePath"":""C:/graphs/mygraph.json""}'
Example: action='to_json', paramsJson='{""graphId"":1}'
Example: action='export_edgelist', paramsJson='{""graphId"":1,""filePath"":""C:/graphs/edges.csv"",""delimiter"":"",""}'")]
    public string Persist(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson)
    {
        // Only parameter errors are caught here. File-system and deserialization failures are
        // caught inside each handler, so they come back as "Export failed", "Import failed" or
        // "Parse failed" instead.
        try
        {
            using var doc = JsonDocument.Parse(paramsJson);
            var p = doc.RootElement;
            return action.ToLower() switch
            {
                "export" => ExportGraph(p),
                "import" => ImportGraph(p),
                "to_json" => ToJson(p),
                "from_json" => FromJson(p),
                "export_graphml" => ExportGraphML(p),
                "export_edgelist" => ExportEdgeList(p),
                _ => JsonSerializer.Serialize(new { success = false, error = $"Unknown action: {action}. Valid actions: export, import, to_json, from_json, export_graphml, export_edgelist" })
            };
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid JSON: {ex.Message}" });
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid parameters: {ex.Message}" });
        }
    }

    /// <summary>
    /// Serializes the graph with CreateExportData and writes indented JSON to filePath, overwriting
    /// any existing file.
    /// </summary>
    private string ExportGraph(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var filePath = p.GetProperty("filePath").GetString() ?? "";

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // The catch here covers I/O and path errors as well as serialization, so failures such as
        // an unwritable path come back as an error reply.
        try
        {
            var exportData = CreateExportData(graph);
            var json = JsonSerializer.Serialize(exportData, new JsonSerializerOptions { WriteIndented = true });

            // A bare file name has no directory part, so nothing is created and the file lands in
            // the process's current directory. For "C:/graphs/a.json" the "C:/graphs" folder is
            // created if it is missing.
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(filePath, json);

            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graphId,
                filePath = filePath,
                vertices = graph.VertexCount,
                edges = graph.EdgeCount,
                message = $"Exported graph '{graph.Name}' to {filePath}"
            });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Export failed: {ex.Message}" });
        }
    }

    /// <summary>
    /// Reads a JSON file in the GraphExportData shape and builds a new graph from it. Each import
    /// creates a new graph id, even for the same file imported twice.
    /// </summary>
    private string ImportGraph(JsonElement p)
    {
        var filePath = p.GetProperty("filePath").GetString() ?? "";
        var name = p.TryGetProperty("name", out var n) ? n.GetString() : null;

        try
        {
            // An empty filePath, which is what a null path becomes, fails this check and returns
            // "File not found" before any read is attempted.
            if (!File.Exists(filePath))
                return JsonSerializer.Serialize(new { success = false, error = $"File not found: {filePath}" });

            var json = File.ReadAllText(filePath);
            // Malformed JSON throws here and is caught below as "Import failed". Only the literal
            // null reaches the null check.
            var graphData = JsonSerializer.Deserialize<GraphExportData>(json);
            if (graphData == null)
                return JsonSerializer.Serialize(new { success = false, error = "Invalid graph data in file" });

            // An explicit name parameter overrides the name stored in the file.
            var graph = CreateGraphFromExportData(graphData, name);

            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graph.Id,
                name = graph.Name,
                vertices = graph.VertexCount,
                edges = graph.EdgeCount,
                message = $"Imported graph '{graph.Name}' from {filePath}"
            });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Import failed: {ex.Message}" });
        }
    }

    /// <summary>
    /// Same serialization as ExportGraph, returned inside the reply instead of written to disk. The
    /// json field therefore holds a JSON string nested in the JSON reply.
    /// </summary>
    private string ToJson(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var exportData = CreateExportData(graph);
        // The indented output is what from_json reads, so a to_json result can be passed back as
        // jsonData to make a copy of the graph.
        var json = JsonSerializer.Serialize(exportData, new JsonSerializerOptions { WriteIndented = true });

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            json = json
        });
    }

    /// <summary>
    /// String-based counterpart of ImportGraph. jsonData is parsed in the GraphExportData shape,
    /// and a null or missing name falls back to the stored name.
    /// </summary>
    private string FromJson(JsonElement p)
    {
        var jsonData = p.GetProperty("jsonData").GetString() ?? "";
        var name = p.TryGetProperty("name", out var n) ? n.GetString() : null;

        try
        {
            // An empty jsonData, which is what a JSON null becomes, throws JsonException here and
            // is reported as "Parse failed".
            var graphData = JsonSerializer.Deserialize<GraphExportData>(jsonData);
            if (graphData == null)
                return JsonSerializer.Serialize(new { success = false, error = "Invalid graph JSON data" });

            var graph = CreateGraphFromExportData(graphData, name);

            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graph.Id,
                name = graph.Name,
                vertices = graph.VertexCount,
                edges = graph.EdgeCount
            });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Parse failed: {ex.Message}" });
        }
    }

    /// <summary>
    /// Writes a GraphML document built by GenerateGraphML to filePath, creating the parent
    /// directory the same way ExportGraph does.
    /// </summary>
    private string ExportGraphML(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var filePath = p.GetProperty("filePath").GetString() ?? "";

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        try
        {
            // The whole document is built in memory before the file is opened. If generation
            // throws, no file is written.
            var graphml = GenerateGraphML(graph);

            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(filePath, graphml);

            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graphId,
                filePath = filePath,
                format = "GraphML",
                message = $"Exported graph '{graph.Name}' to GraphML format"
            });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Export failed: {ex.Message}" });
        }
    }

    /// <summary>
    /// Writes a delimited text file with a source, target, weight header and then one line per
    /// edge, in the graph's edge order.
    /// </summary>
    private string ExportEdgeList(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var filePath = p.GetProperty("filePath").GetString() ?? "";
        // If delimiter is missing or JSON null, a tab is used. Any string is accepted, including
        // several characters or an empty one.
        var delimiter = p.TryGetProperty("delimiter", out var d) ? d.GetString() ?? "\t" : "\t";

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        try
        {
            // Example with a comma delimiter and one edge 0→1 of weight 2: the lines are
            // "source,target,weight" and then "0,1,2". Edge attributes are not written.
            var lines = new List<string> { $"source{delimiter}target{delimiter}weight" };
            foreach (var edge in graph.Edges)
            {
                // Source and Target are vertex ids, so the file uses the same ids as the graph
                // rather than positions.
                lines.Add($"{edge.Source}{delimiter}{edge.Target}{delimiter}{edge.Weight}");
            }

            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllLines(filePath, lines);

            return JsonSerializer.Serialize(new
            {
                success = true,
                graphId = graphId,
                filePath = filePath,
                format = "Edge List",
                edges = graph.EdgeCount,
                message = $"Exported {graph.EdgeCount} edges to {filePath}"
            });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Export failed: {ex.Message}" });
        }
    }

    /// <summary>
    /// Maps a live graph to the export DTOs. The attribute dictionaries are assigned by reference
    /// rather than copied, so the result must be serialized before the graph changes.
    /// </summary>
    private GraphExportData CreateExportData(Graph graph)
    {
        // An empty attribute dictionary is written as null. CreateGraphFromExportData skips null,
        // so an empty dictionary and a null one round-trip to the same graph.
        return new GraphExportData
        {
            Name = graph.Name,
            IsDirected = graph.IsDirected,
            IsWeighted = graph.IsWeighted,
            Vertices = graph.Vertices.Select(v => new VertexExportData
            {
                Id = v.Id,
                Label = v.Label,
                Attributes = v.Attributes.Count > 0 ? v.Attributes : null
            }).ToList(),
            Edges = graph.Edges.Select(e => new EdgeExportData
            {
                Id = e.Id,
                Source = e.Source,
                Target = e.Target,
                Weight = e.Weight,
                Attributes = e.Attributes.Count > 0 ? e.Attributes : null
            }).ToList()
        };
    }

    /// <summary>
    /// Creates a new graph in the store, then adds vertices and edges with their stored ids. The
    /// graph already exists in the store at that point, so an exception part-way through leaves it
    /// partly filled.
    /// </summary>
    private Graph CreateGraphFromExportData(GraphExportData data, string? overrideName)
    {
        // Name precedence is the caller's override, then the stored name, then "Imported". A
        // document with no name and no override gives "Imported".
        var graph = _graphStore.CreateGraph(
            overrideName ?? data.Name ?? "Imported",
            data.IsDirected,
            data.IsWeighted
        );

        // Vertices are added before edges. Edges are not checked against the vertex ids, so an
        // edge naming an id absent from the vertex list is still added.
        foreach (var v in data.Vertices ?? new())
        {
            // Attribute values arrive as JsonElement from the object-typed dictionary and are
            // turned into long, double, bool, string or null. This matches what set_vertex_attr
            // stores.
            var vertex = new Vertex { Id = v.Id, Label = v.Label };
            if (v.Attributes != null)
                foreach (var kvp in v.Attributes) vertex.Attributes[kvp.Key] = ToAttributeValue(kvp.Value);
            graph.Vertices.Add(vertex);
        }

        // Edges keep their stored Id, Source, Target and Weight without renumbering.
        foreach (var e in data.Edges ?? new())
        {
            var edge = new Edge { Id = e.Id, Source = e.Source, Target = e.Target, Weight = e.Weight };
            if (e.Attributes != null)
                foreach (var kvp in e.Attributes) edge.Attributes[kvp.Key] = ToAttributeValue(kvp.Value);
            graph.Edges.Add(edge);
        }

        return graph;
    }

    /// <summary>
    /// Builds the GraphML text by hand. Each attribute key is declared once per element kind, then
    /// the nodes and the edges follow, each with one data element per attribute it holds.
    /// </summary>
    private string GenerateGraphML(Graph graph)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<graphml xmlns=\"http://graphml.graphdrawing.org/xmlns\">");

        // Define keys
        var allNodeKeys = graph.Vertices.SelectMany(v => v.Attributes.Keys).Distinct().ToList();
        // Key ids carry a "v_" or "e_" prefix, so a vertex attribute and an edge attribute with
        // the same name, or a vertex attribute named "weight", stay distinct from each other and
        // from the fixed "label" and "weight" keys.
        var allEdgeKeys = graph.Edges.SelectMany(e => e.Attributes.Keys).Distinct().ToList();

        // The label key is always declared, and every vertex writes a label data element, using ""
        // when Label is null.
        sb.AppendLine("  <key id=\"label\" for=\"node\" attr.name=\"label\" attr.type=\"string\"/>");
        foreach (var key in allNodeKeys)
        {
            // Every attribute key is declared with attr.type string, whatever its stored type,
            // because values are written with ToString below.
            sb.AppendLine($"  <key id=\"v_{EscapeXml(key)}\" for=\"node\" attr.name=\"{EscapeXml(key)}\" attr.type=\"string\"/>");
        }

        sb.AppendLine("  <key id=\"weight\" for=\"edge\" attr.name=\"weight\" attr.type=\"double\"/>");
        foreach (var key in allEdgeKeys)
        {
            sb.AppendLine($"  <key id=\"e_{EscapeXml(key)}\" for=\"edge\" attr.name=\"{EscapeXml(key)}\" attr.type=\"string\"/>");
        }

        // The graph's name doubles as the GraphML graph id, escaped. edgedefault follows
        // IsDirected, and individual edges carry no directed flag of their own.
        sb.AppendLine($"  <graph id=\"{EscapeXml(graph.Name)}\" edgedefault=\"{(graph.IsDirected ? "directed" : "undirected")}\">");

        foreach (var vertex in graph.Vertices)
        {
            // Node ids are "n" plus the vertex id, and edges point at the same form. Vertex 5
            // becomes "n5", and an edge 5→7 has source="n5" target="n7".
            sb.AppendLine($"    <node id=\"n{vertex.Id}\">");
            sb.AppendLine($"      <data key=\"label\">{EscapeXml(vertex.Label ?? "")}</data>");
            foreach (var attr in vertex.Attributes)
            {
                sb.AppendLine($"      <data key=\"v_{EscapeXml(attr.Key)}\">{EscapeXml(attr.Value?.ToString() ?? "")}</data>");
            }
            sb.AppendLine("    </node>");
        }

        foreach (var edge in graph.Edges)
        {
            // Edge ids are "e" plus the edge id. A node id and an edge id can share a number
            // without clashing because their prefixes differ.
            sb.AppendLine($"    <edge id=\"e{edge.Id}\" source=\"n{edge.Source}\" target=\"n{edge.Target}\">");
            sb.AppendLine($"      <data key=\"weight\">{edge.Weight}</data>");
            foreach (var attr in edge.Attributes)
            {
                sb.AppendLine($"      <data key=\"e_{EscapeXml(attr.Key)}\">{EscapeXml(attr.Value?.ToString() ?? "")}</data>");
            }
            sb.AppendLine("    </edge>");
        }

        sb.AppendLine("  </graph>");
        sb.AppendLine("</graphml>");

        return sb.ToString();
    }

    /// <summary>
    /// The ampersand is replaced first. If it came last, the "&amp;lt;" produced for "&lt;" would
    /// itself become "&amp;amp;lt;". Example: "a&lt;b &amp; c" becomes "a&amp;lt;b &amp;amp; c".
    /// </summary>
    private string EscapeXml(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");

    #endregion

    #region Query & Filter

    /// <summary>
    /// One parsed comparison from a where clause. Value always holds text, and numeric operators
    /// parse it again at evaluation time.
    /// </summary>
    private class FilterCondition
    {
        public string Field { get; set; } = "";
        public string Operator { get; set; } = "";
        public string Value { get; set; } = "";
        /// <summary>
        /// Holds the connector written before this condition. The first condition gets "AND", but
        /// the evaluators ignore it because they start from the first result.
        /// </summary>
        public string LogicalOp { get; set; } = "";  // AND, OR
    }

    /// <summary>
    /// Entry point for queries. The where grammar is described in the Description text and is
    /// parsed by ParseWhereClause, so the two must change together.
    /// </summary>
    [McpServerTool(Name = "mcp_igraph_query"), Description(@"Tools for querying and filtering graph elements by properties.

ACTIONS:
- find_vertices: Find vertices matching criteria (graphId: int, where?: string, limit?: int)
- find_edges: Find edges matching criteria (graphId: int, where?: string, limit?: int)
- subgraph: Extract subgraph by vertex IDs or filter (graphId: int, vertexIds?: int[], where?: string, name?: string)
- neighbors: Get neighbors of a vertex (graphId: int, vertexId: int, direction?: string)
- induced_subgraph: Extract subgraph induced by vertices matching criteria (graphId: int, where: string, name?: string)

WHERE SYNTAX (simple expressions):
- ""type == 'AXIOM'"" - equality
- ""article CONTAINS '1.'"" - substring match
- ""weight > 0.5"" - numeric comparison
- ""label STARTSWITH 'node'"" - prefix match
- Combine with AND/OR: ""type == 'AXIOM' AND article CONTAINS '1.'""

Example: action='find_vertices', paramsJson='{""graphId"":1,""where"":""type == '\''AXIOM'\''""}'
Example: action='subgraph', paramsJson='{""graphId"":1,""vertexIds"":[0,1,2,3],""name"":""MySubgraph""}'
Example: action='induced_subgraph', paramsJson='{""graphId"":1,""where"":""type == '\''THEOREM'\''"",""name"":""Theorems""}'
Example: action='neighbors', paramsJson='{""graphId"":1,""vertexId"":0,""direction"":""out""}'")]
    public string Query(
        [Description("Action name")] string action,
        [Description("JSON parameters")] string paramsJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(paramsJson);
            var p = doc.RootElement;
            return action.ToLower() switch
            {
                "find_vertices" => FindVertices(p),
                "find_edges" => FindEdges(p),
                "subgraph" => ExtractSubgraph(p),
                "neighbors" => GetNeighbors(p),
                "induced_subgraph" => InducedSubgraph(p),
                _ => JsonSerializer.Serialize(new { success = false, error = $"Unknown action: {action}. Valid actions: find_vertices, find_edges, subgraph, neighbors, induced_subgraph" })
            };
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid JSON: {ex.Message}" });
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Invalid parameters: {ex.Message}" });
        }
    }

    /// <summary>
    /// Returns up to limit vertices that pass the where filter, in stored order. With no where, or
    /// an empty one, every vertex passes.
    /// </summary>
    private string FindVertices(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var where = p.TryGetProperty("where", out var w) ? w.GetString() : null;
        // The default limit is 100. A limit of 0 or below makes Take return nothing, and truncated
        // is then true whenever any vertex matches.
        var limit = p.TryGetProperty("limit", out var l) ? l.GetInt32() : 100;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var results = graph.Vertices.AsEnumerable();

        // ParseWhereClause throws FormatException for an unreadable condition. It happens here,
        // before any result is built, and the dispatcher reports it as "Invalid parameters".
        if (!string.IsNullOrEmpty(where))
        {
            var filter = ParseWhereClause(where);
            results = results.Where(v => EvaluateVertexFilter(v, filter));
        }

        // results is still a lazy query. It is enumerated once here and again by Count() below, so
        // the filter runs over the whole set a second time to decide truncated.
        var vertices = results.Take(limit).Select(v => new
        {
            id = v.Id,
            label = v.Label,
            attributes = v.Attributes.Count > 0 ? v.Attributes : null
        }).ToList();

        // truncated compares the full match count with the limit. Example: 150 matches with limit
        // 100 give count 100 and truncated true.
        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            count = vertices.Count,
            truncated = results.Count() > limit,
            vertices = vertices
        });
    }

    /// <summary>
    /// Edge counterpart of FindVertices. Besides attribute keys, conditions may name weight, source
    /// and target; EvaluateEdgeFilter supplies those.
    /// </summary>
    private string FindEdges(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var where = p.TryGetProperty("where", out var w) ? w.GetString() : null;
        var limit = p.TryGetProperty("limit", out var l) ? l.GetInt32() : 100;

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var results = graph.Edges.AsEnumerable();

        if (!string.IsNullOrEmpty(where))
        {
            var filter = ParseWhereClause(where);
            results = results.Where(e => EvaluateEdgeFilter(e, filter));
        }

        var edges = results.Take(limit).Select(e => new
        {
            id = e.Id,
            source = e.Source,
            target = e.Target,
            weight = e.Weight,
            attributes = e.Attributes.Count > 0 ? e.Attributes : null
        }).ToList();

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            count = edges.Count,
            truncated = results.Count() > limit,
            edges = edges
        });
    }

    /// <summary>
    /// Copies the chosen vertices, and every edge whose two endpoints are both chosen, into a new
    /// graph with renumbered ids. The source graph is not changed.
    /// </summary>
    private string ExtractSubgraph(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        // Missing or null name falls back to "Subgraph". Names are not checked for uniqueness
        // here.
        var name = p.TryGetProperty("name", out var n) ? n.GetString() ?? "Subgraph" : "Subgraph";

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        // Get vertices to include
        HashSet<int> vertexIds;
        // vertexIds takes precedence. If both vertexIds and where are given, where is ignored.
        if (p.TryGetProperty("vertexIds", out var vIds))
        {
            // A HashSet drops duplicate ids. Ids with no matching vertex are skipped in the copy
            // loop below without any error.
            vertexIds = vIds.EnumerateArray().Select(x => x.GetInt32()).ToHashSet();
        }
        else if (p.TryGetProperty("where", out var where))
        {
            // A null where string becomes "", which parses to no conditions, so every vertex is
            // selected.
            var filter = ParseWhereClause(where.GetString() ?? "");
            vertexIds = graph.Vertices.Where(v => EvaluateVertexFilter(v, filter)).Select(v => v.Id).ToHashSet();
        }
        else
        {
            return JsonSerializer.Serialize(new { success = false, error = "Must provide 'vertexIds' or 'where' parameter" });
        }

        // Create new graph with only selected vertices and their edges
        var subgraph = _graphStore.CreateGraph(name, graph.IsDirected, graph.IsWeighted);

        // Maps an old vertex id to its new one. New ids run from 0 in the source graph's vertex
        // order: if vertices 3, 7 and 9 are chosen they become 0, 1 and 2.
        var vertexMap = new Dictionary<int, int>();
        int newVertexId = 0;

        // Attribute values are copied entry by entry, so the new vertex has its own dictionary,
        // but each value object is shared with the source graph.
        foreach (var v in graph.Vertices.Where(v => vertexIds.Contains(v.Id)))
        {
            vertexMap[v.Id] = newVertexId;
            var newVertex = new Vertex { Id = newVertexId++, Label = v.Label };
            foreach (var kvp in v.Attributes)
                newVertex.Attributes[kvp.Key] = kvp.Value;
            subgraph.Vertices.Add(newVertex);
        }

        int newEdgeId = 0;
        // An edge survives only if both endpoints are in the set. With 3, 7 and 9 chosen, an edge
        // 7→9 is kept as 1→2, while 7→4 is dropped.
        foreach (var e in graph.Edges.Where(e => vertexIds.Contains(e.Source) && vertexIds.Contains(e.Target)))
        {
            // Edge ids are also renumbered from 0 in source order, and the original edge ids are
            // not kept.
            var newEdge = new Edge
            {
                Id = newEdgeId++,
                Source = vertexMap[e.Source],
                Target = vertexMap[e.Target],
                Weight = e.Weight
            };
            foreach (var kvp in e.Attributes)
                newEdge.Attributes[kvp.Key] = kvp.Value;
            subgraph.Edges.Add(newEdge);
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            sourceGraphId = graphId,
            subgraphId = subgraph.Id,
            name = subgraph.Name,
            vertices = subgraph.VertexCount,
            edges = subgraph.EdgeCount,
            message = $"Created subgraph '{name}' with {subgraph.VertexCount} vertices and {subgraph.EdgeCount} edges"
        });
    }

    /// <summary>
    /// Lists the vertices adjacent to one vertex, taken from the edge list. direction picks
    /// outgoing ends, incoming ends, or both.
    /// </summary>
    private string GetNeighbors(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var vertexId = p.GetProperty("vertexId").GetInt32();
        // The direction value is lower-cased. Anything other than "out" or "in", including a typo,
        // falls to the union case.
        var direction = p.TryGetProperty("direction", out var d) ? d.GetString()?.ToLower() ?? "all" : "all";

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var vertex = graph.Vertices.FirstOrDefault(v => v.Id == vertexId);
        if (vertex == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Vertex {vertexId} not found" });

        var inNeighbors = new HashSet<int>();
        var outNeighbors = new HashSet<int>();

        // One pass over every edge, so the cost is linear in edge count whatever the vertex's
        // degree. The sets collapse parallel edges into one neighbor.
        foreach (var e in graph.Edges)
        {
            if (e.Source == vertexId) outNeighbors.Add(e.Target);
            if (e.Target == vertexId) inNeighbors.Add(e.Source);
            // In an undirected graph each endpoint is recorded in both sets, so "in", "out" and
            // the union all give the same list. An edge from a vertex to itself lists that vertex
            // as its own neighbor.
            if (!graph.IsDirected)
            {
                if (e.Source == vertexId) inNeighbors.Add(e.Target);
                if (e.Target == vertexId) outNeighbors.Add(e.Source);
            }
        }

        // The union is built as a new set, so the in and out sets are not changed.
        HashSet<int> resultNeighbors = direction switch
        {
            "out" => outNeighbors,
            "in" => inNeighbors,
            _ => outNeighbors.Union(inNeighbors).ToHashSet()
        };

        var neighborVertices = graph.Vertices
            .Where(v => resultNeighbors.Contains(v.Id))
            .Select(v => new
            {
                id = v.Id,
                label = v.Label,
                attributes = v.Attributes.Count > 0 ? v.Attributes : null
            }).ToList();

        return JsonSerializer.Serialize(new
        {
            success = true,
            graphId = graphId,
            vertexId = vertexId,
            direction = direction,
            count = neighborVertices.Count,
            neighbors = neighborVertices
        });
    }

    /// <summary>
    /// Selects vertices with a where clause and hands their ids to ExtractSubgraph, so the copy and
    /// renumbering rules are the same as for subgraph.
    /// </summary>
    private string InducedSubgraph(JsonElement p)
    {
        var graphId = p.GetProperty("graphId").GetInt32();
        var where = p.GetProperty("where").GetString() ?? "";
        var name = p.TryGetProperty("name", out var n) ? n.GetString() ?? "InducedSubgraph" : "InducedSubgraph";

        var graph = _graphStore.GetGraph(graphId);
        if (graph == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Graph {graphId} not found" });

        var filter = ParseWhereClause(where);
        // The filter is applied here, once. If no vertex matches, the set is empty and
        // ExtractSubgraph still creates a graph with zero vertices and zero edges.
        var vertexIds = graph.Vertices.Where(v => EvaluateVertexFilter(v, filter)).Select(v => v.Id).ToHashSet();

        // Reuse ExtractSubgraph with the filter
        var subgraphParams = JsonSerializer.Serialize(new { graphId, vertexIds = vertexIds.ToArray(), name });
        // The parameters are round-tripped through JSON because ExtractSubgraph reads a
        // JsonElement. Only vertexIds is sent, so ExtractSubgraph takes its vertexIds branch.
        var subgraphDoc = JsonDocument.Parse(subgraphParams).RootElement;
        return ExtractSubgraph(subgraphDoc);
    }

    /// <summary>
    /// Turns a where string into an ordered list of conditions with their connectors. An empty or
    /// blank string gives an empty list, which the evaluators treat as match-all.
    /// </summary>
    private List<FilterCondition> ParseWhereClause(string where)
    {
        var conditions = new List<FilterCondition>();
        if (string.IsNullOrWhiteSpace(where)) return conditions;

        // Split by AND/OR (simple parsing)
        var tokens = Regex.Split(where, @"\s+(AND|OR)\s+", RegexOptions.IgnoreCase);

        // Regex.Split keeps the captured group, so the AND or OR separators come back as tokens
        // between the conditions. Example: "a == 'x' OR b > 1" splits to ["a == 'x'", "OR", "b >
        // 1"].
        string? currentOp = null;
        foreach (var token in tokens)
        {
            var trimmed = token.Trim();
            // A separator token is remembered and attached to the next condition rather than kept
            // in the list. Matching is case-insensitive, so "and" works too.
            if (trimmed.Equals("AND", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("OR", StringComparison.OrdinalIgnoreCase))
            {
                currentOp = trimmed.ToUpper();
                continue;
            }

            var cond = ParseSingleCondition(trimmed);
            if (cond != null)
            {
                // Connectors default to AND. Since the separator captured by the split is always
                // consumed here, currentOp is reset so it applies to one condition only.
                cond.LogicalOp = currentOp ?? "AND";
                conditions.Add(cond);
                currentOp = null;
            }
            else
            {
                // A condition no pattern reads is refused rather than dropped, which would widen
                // the filter.
                throw new FormatException($"Cannot parse condition \"{trimmed}\" in where clause");
            }
        }

        return conditions;
    }

    /// <summary>
    /// Tries each pattern in order and takes the first that matches anywhere in the text.
    /// Quoted-text operators come first, then numeric comparisons, and "==num" is last.
    /// </summary>
    private FilterCondition? ParseSingleCondition(string expr)
    {
        // Patterns: KEY op VALUE
        var patterns = new[]
        {
            (@"(\w+)\s*==\s*'([^']*)'", "=="),
            (@"(\w+)\s*!=\s*'([^']*)'", "!="),
            (@"(\w+)\s+CONTAINS\s+'([^']*)'", "CONTAINS"),
            (@"(\w+)\s+STARTSWITH\s+'([^']*)'", "STARTSWITH"),
            (@"(\w+)\s+ENDSWITH\s+'([^']*)'", "ENDSWITH"),
            (@"(\w+)\s*>\s*([0-9.]+)", ">"),
            (@"(\w+)\s*<\s*([0-9.]+)", "<"),
            (@"(\w+)\s*>=\s*([0-9.]+)", ">="),
            (@"(\w+)\s*<=\s*([0-9.]+)", "<="),
            (@"(\w+)\s*==\s*([0-9.]+)", "==num"),
        };

        // Order matters. "weight == 0.5" fails the quoted "==" pattern and falls through to
        // "==num". "w >= 2" fails ">" because "=" follows it, and then matches ">=".
        foreach (var (pattern, op) in patterns)
        {
            // Operator words match case-insensitively, so "contains" works. Fields are \w+ runs.
            // Numeric values match only unsigned digits and dots, so "x > -1" matches no pattern.
            var match = Regex.Match(expr, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return new FilterCondition
                {
                    Field = match.Groups[1].Value,
                    Operator = op,
                    Value = match.Groups[2].Value
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Folds condition results strictly left to right with no precedence. "a == 'x' OR b == 'y' AND
    /// c == 'z'" is evaluated as ((a OR b) AND c).
    /// </summary>
    private bool EvaluateVertexFilter(Vertex v, List<FilterCondition> conditions)
    {
        if (conditions.Count == 0) return true;

        // The first result is taken as it stands, so the first condition's LogicalOp has no
        // effect. Each later result is combined using its own connector.
        bool? result = null;
        foreach (var cond in conditions)
        {
            var match = EvaluateCondition(v.Label, v.Attributes, cond);
            if (result == null)
            {
                result = match;
            }
            else
            {
                // Every condition is evaluated even when the result is already settled, because
                // the fold does not stop early.
                result = cond.LogicalOp == "OR" ? result.Value || match : result.Value && match;
            }
        }

        return result ?? true;
    }

    /// <summary>
    /// Edge counterpart of EvaluateVertexFilter. Edges have no label, so a label condition always
    /// sees null.
    /// </summary>
    private bool EvaluateEdgeFilter(Edge e, List<FilterCondition> conditions)
    {
        if (conditions.Count == 0) return true;

        bool? result = null;
        // The collection initializer sets weight, source and target after the attributes are
        // copied. An edge attribute named "weight" is therefore hidden by the real Weight within
        // filters.
        var edgeProperties = new Dictionary<string, object?>(e.Attributes)
        {
            ["weight"] = e.Weight,
            ["source"] = e.Source,
            ["target"] = e.Target
        };
        foreach (var cond in conditions)
        {
            var match = EvaluateCondition(null, edgeProperties, cond);
            if (result == null)
            {
                result = match;
            }
            else
            {
                result = cond.LogicalOp == "OR" ? result.Value || match : result.Value && match;
            }
        }

        return result ?? true;
    }

    /// <summary>
    /// Resolves the field to text, and to a number when the text parses as one, then applies the
    /// operator. Text operators compare case-insensitively; numeric ones need a parsed number on
    /// both sides.
    /// </summary>
    private bool EvaluateCondition(string? label, Dictionary<string, object?> attrs, FilterCondition cond)
    {
        string? actualValue = null;
        double? numValue = null;

        // The field name "label" is matched case-insensitively and always reads the label
        // argument, so an attribute named "label" is never consulted.
        if (cond.Field.Equals("label", StringComparison.OrdinalIgnoreCase))
        {
            actualValue = label;
        }
        else if (attrs.TryGetValue(cond.Field, out var attr))
        {
            // IFormattable numbers are formatted with the invariant culture, so 0.8 reads as "0.8"
            // under any locale. A bool is not IFormattable, so true becomes "True", and "flag ==
            // 'true'" still matches through the case-insensitive compare.
            actualValue = attr is IFormattable number ? number.ToString(null, CultureInfo.InvariantCulture) : attr?.ToString();
            // numValue is filled only for attributes. A label such as "42" never satisfies a
            // numeric operator. Example: weight 0.8 gives "0.8" and 0.8, so "weight > 0.5" holds.
            if (double.TryParse(actualValue, CultureInfo.InvariantCulture, out var d)) numValue = d;
        }

        // A missing attribute leaves actualValue null. "==" and every text or numeric operator are
        // then false, but "!=" is true, so "type != 'A'" also matches elements without a type.
        return cond.Operator switch
        {
            "==" => string.Equals(actualValue, cond.Value, StringComparison.OrdinalIgnoreCase),
            "!=" => !string.Equals(actualValue, cond.Value, StringComparison.OrdinalIgnoreCase),
            "CONTAINS" => actualValue?.Contains(cond.Value, StringComparison.OrdinalIgnoreCase) ?? false,
            "STARTSWITH" => actualValue?.StartsWith(cond.Value, StringComparison.OrdinalIgnoreCase) ?? false,
            "ENDSWITH" => actualValue?.EndsWith(cond.Value, StringComparison.OrdinalIgnoreCase) ?? false,
            ">" => numValue.HasValue && double.TryParse(cond.Value, CultureInfo.InvariantCulture, out var gt) && numValue.Value > gt,
            "<" => numValue.HasValue && double.TryParse(cond.Value, CultureInfo.InvariantCulture, out var lt) && numValue.Value < lt,
            ">=" => numValue.HasValue && double.TryParse(cond.Value, CultureInfo.InvariantCulture, out var gte) && numValue.Value >= gte,
            "<=" => numValue.HasValue && double.TryParse(cond.Value, CultureInfo.InvariantCulture, out var lte) && numValue.Value <= lte,
            "==num" => numValue.HasValue && double.TryParse(cond.Value, CultureInfo.InvariantCulture, out var num) && Math.Abs(numValue.Value - num) < 0.0001,
            _ => false
        };
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Maps a JSON value to a plain CLR value. Integral numbers that fit become long and other
    /// numbers become double, so 3 stores 3L and 0.8 stores 0.8. Arrays and objects are kept as
    /// their raw JSON text, stored as a string.
    /// </summary>
    private static object? JsonElementToObject(JsonElement element)
    {
        // A JSON string always yields a non-null string, because the ?? "" covers the nullable
        // result of GetString. Only an explicit JSON null stores null.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? "",
            JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => element.GetRawText()
        };
    }

    /// <summary>Values deserialized as object arrive as JsonElement; they are stored as plain values.</summary>
    internal static object? ToAttributeValue(object? value) =>
        value is JsonElement element ? JsonElementToObject(element) : value;

    #endregion
}
