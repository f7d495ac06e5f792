using BusinessCentralGraphIndexer.Graph.Model;

namespace BusinessCentralGraphIndexer.Graph;

/// <summary>
/// Abstraction over the graph database used to persist and query AL symbol graphs.
/// </summary>
public interface IGraphRepository : IAsyncDisposable
{
  /// <summary>Initializes the database schema (constraints and indexes).</summary>
  Task EnsureSchemaAsync();

  /// <summary>Merges a single <see cref="GraphNode"/> into the graph (upsert by ID).</summary>
  /// <param name="node">The node to persist.</param>
  Task UpsertNodeAsync(GraphNode node);

  /// <summary>Merges a batch of nodes in a single operation.</summary>
  /// <param name="nodes">The nodes to persist.</param>
  Task UpsertNodesAsync(IReadOnlyList<GraphNode> nodes);

  /// <summary>Merges a batch of relationships in a single operation.</summary>
  /// <param name="edges">The relationships to persist.</param>
  Task UpsertEdgesAsync(IReadOnlyList<GraphEdge> edges);

  /// <summary>Deletes all graph nodes that originated from the specified source file.</summary>
  /// <param name="filePath">Absolute file path of the source file being re-indexed.</param>
  Task DeleteNodesFromFileAsync(string filePath);

  /// <summary>Deletes all graph nodes belonging to the specified extension application.</summary>
  /// <param name="extensionId">Extension id GUID.</param>
  Task DeleteNodesByExtensionIdAsync(string extensionId);
}
