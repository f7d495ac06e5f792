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

/// <summary>
/// One configured source: an AL folder or a folder of .app packages.
/// </summary>
public sealed class SourceEntry
{
  /// <summary>Folder path.</summary>
  public string Path { get; set; } = string.Empty;

  /// <summary>What the folder holds.</summary>
  public SourceKind Kind { get; set; }

  /// <summary>Marks sources that are not the workspace's own code.</summary>
  public bool IsExternal { get; set; }
}

/// <summary>
/// Neo4j connection settings.
/// </summary>
public sealed class Neo4jConfiguration
{
  /// <summary>Bolt URI of the server.</summary>
  public string Uri { get; set; } = string.Empty;

  /// <summary>User name.</summary>
  public string Username { get; set; } = string.Empty;

  /// <summary>Password.</summary>
  public string Password { get; set; } = string.Empty;
}
