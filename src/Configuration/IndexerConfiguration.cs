namespace BusinessCentralGraphIndexer.Configuration;

/// <summary>
/// Source kind enumeration.
/// </summary>
public enum SourceKind
{
  /// <summary>
  /// AL source code folder.
  /// </summary>
  AlFolder = 0,
  /// <summary>
  /// Extracted .app package folder.
  /// </summary>
  AppPackagesFolder = 1
}

/// <summary>
/// Top-level configuration for the indexer tool.
/// </summary>
public sealed class IndexerConfiguration
{
  /// <summary>Configuration section name.</summary>
  public const string SectionName = "Indexer";

  /// <summary>Path to the folder holding extracted sources.</summary>
  public string? ExtractedSourcesPath { get; set; }

  /// <summary>List of source configurations.</summary>
  public List<SourceEntry> Sources { get; set; } = [];

  /// <summary>Neo4j connection settings.</summary>
  public Neo4jConfiguration Neo4j { get; set; } = new();
}
