namespace BusinessCentralGraphIndexer.Graph.Model;

/// <summary>
/// Standard Neo4j Node labels.
/// </summary>
public static class NodeLabels
{
  /// <summary>Table node.</summary>
  public const string Table = "Table";
  /// <summary>TableExtension node.</summary>
  public const string TableExtension = "TableExtension";
  /// <summary>Page node.</summary>
  public const string Page = "Page";
  /// <summary>PageExtension node.</summary>
  public const string PageExtension = "PageExtension";
  /// <summary>Codeunit node.</summary>
  public const string Codeunit = "Codeunit";
  /// <summary>Report node.</summary>
  public const string Report = "Report";
  /// <summary>Query node.</summary>
  public const string Query = "Query";
  /// <summary>Enum node.</summary>
  public const string Enum = "Enum";
  /// <summary>EnumExtension node.</summary>
  public const string EnumExtension = "EnumExtension";
  /// <summary>Interface node.</summary>
  public const string Interface = "Interface";
  /// <summary>ReportExtension node.</summary>
  public const string ReportExtension = "ReportExtension";
  /// <summary>Procedure node.</summary>
  public const string Procedure = "Procedure";
  /// <summary>Trigger node.</summary>
  public const string Trigger = "Trigger";
  /// <summary>Field node.</summary>
  public const string Field = "Field";
  /// <summary>IndexedFile node.</summary>
  public const string IndexedFile = "IndexedFile";
  /// <summary>AppPackage node.</summary>
  public const string AppPackage = "AppPackage";
}

/// <summary>
/// Standard Neo4j Relationship types.
/// </summary>
public static class RelationshipTypes
{
  /// <summary>Procedure calls another procedure.</summary>
  public const string Calls = "CALLS";
  /// <summary>Procedure is an event subscriber of another procedure.</summary>
  public const string SubscribesTo = "SUBSCRIBES_TO";
  /// <summary>Procedure publishes an event.</summary>
  public const string Publishes = "PUBLISHES";
  /// <summary>Procedure modifies a database record.</summary>
  public const string Modifies = "MODIFIES";
  /// <summary>Procedure reads a database record.</summary>
  public const string Reads = "READS";
  /// <summary>Table has a field.</summary>
  public const string HasField = "HAS_FIELD";
  /// <summary>Object extends another object.</summary>
  public const string Extends = "EXTENDS";
  /// <summary>Procedure uses a Table.</summary>
  public const string UsesTable = "USES_TABLE";
  /// <summary>Procedure uses a Codeunit.</summary>
  public const string UsesCodeunit = "USES_CODEUNIT";
  /// <summary>Procedure uses a Page.</summary>
  public const string UsesPage = "USES_PAGE";
  /// <summary>Object has a procedure.</summary>
  public const string HasProcedure = "HAS_PROCEDURE";
  /// <summary>Object has a trigger.</summary>
  public const string HasTrigger = "HAS_TRIGGER";
  /// <summary>Object or Page Extension belongs to an Extension or app package.</summary>
  public const string BelongsTo = "BELONGS_TO";
}

/// <summary>
/// A node to be written to the graph, keyed by NodeId under one label.
/// </summary>
public sealed class GraphNode
{
  /// <summary>Node label, one of <see cref="NodeLabels"/>.</summary>
  public string Label { get; set; } = string.Empty;
  /// <summary>Unique node id, e.g. "Table:18:Customer".</summary>
  public string NodeId { get; set; } = string.Empty;
  /// <summary>Node properties; null values are left out when written.</summary>
  public Dictionary<string, object?> Properties { get; set; } = [];
}

/// <summary>
/// A relationship between two nodes, given by their node ids.
/// </summary>
public sealed class GraphEdge
{
  /// <summary>Node id of the start node.</summary>
  public string FromNodeId { get; set; } = string.Empty;
  /// <summary>Node id of the end node.</summary>
  public string ToNodeId { get; set; } = string.Empty;
  /// <summary>Relationship type, one of <see cref="RelationshipTypes"/>.</summary>
  public string Type { get; set; } = string.Empty;
  /// <summary>Relationship properties; empty unless the builder sets some.</summary>
  public Dictionary<string, object?> Properties { get; set; } = [];
}
