namespace BusinessCentralGraphIndexer.Neo4j;

/// <summary>
/// Persists and retrieves SHA-256 hashes of indexed AL source files in Neo4j.
/// </summary>
public interface IIncrementalTracker
{
  /// <summary>Loads all stored file hashes from Neo4j as a dictionary keyed by file path.</summary>
  /// <returns>A dictionary mapping absolute file path to the stored file info.</returns>
  Task<Dictionary<string, StoredFileInfo>> LoadAllHashesAsync();

  /// <summary>Creates or updates the hash record for a file in Neo4j.</summary>
  /// <param name="filePath">Absolute file path.</param>
  /// <param name="sha256Hex">SHA-256 digest (upper-case hex).</param>
  /// <param name="extensionId">Optional app id grouping node.</param>
  Task UpsertFileHashAsync(string filePath, string sha256Hex, string? extensionId = null);

  /// <summary>Removes the hash record for a file from Neo4j.</summary>
  /// <param name="filePath">Absolute file path to remove.</param>
  Task RemoveFileHashAsync(string filePath);
}
