using BusinessCentralGraphIndexer.Graph;
using BusinessCentralGraphIndexer.Graph.Model;
using BusinessCentralGraphIndexer.Sqlite;
using Microsoft.Extensions.Logging;

namespace BusinessCentralGraphIndexer.Neo4j;

/// <summary>
/// Dual-write decorator: wraps <see cref="Neo4jRepository"/> so every mutation is
/// persisted to BOTH the configured Neo4j database AND a parallel SQLite store.
/// </summary>
public sealed class DualWriteRepository : IGraphRepository
{
    /// <summary>
    /// Concrete types, not the interface, because GetCounts is read from the SQLite store.
    /// </summary>
    private readonly Neo4jRepository _neo4j;
    private readonly SqliteRepository _sqlite;
    private readonly ILogger<DualWriteRepository> _logger;

    public DualWriteRepository(Neo4jRepository neo4j, SqliteRepository sqlite, ILogger<DualWriteRepository> logger)
    {
        _neo4j = neo4j;
        _sqlite = sqlite;
        _logger = logger;
    }

    public async Task EnsureSchemaAsync()
    {
        await _neo4j.EnsureSchemaAsync();
        await _sqlite.EnsureSchemaAsync();
    }

    public async Task UpsertNodeAsync(GraphNode node)
    {
        // Neo4j is written first; if it throws, SQLite is never written, and a SQLite failure
        // leaves Neo4j already changed.
        await _neo4j.UpsertNodeAsync(node);
        await _sqlite.UpsertNodeAsync(node);
    }

    public async Task UpsertNodesAsync(IReadOnlyList<GraphNode> nodes)
    {
        await _neo4j.UpsertNodesAsync(nodes);
        await _sqlite.UpsertNodesAsync(nodes);
        // Counts are read after each batch only to log progress; they cover the whole SQLite
        // store, not this batch.
        var (n, _) = _sqlite.GetCounts();
        _logger.LogInformation("DualWrite — SQLite nodes so far: {N}", n);
    }

    public async Task UpsertEdgesAsync(IReadOnlyList<GraphEdge> edges)
    {
        await _neo4j.UpsertEdgesAsync(edges);
        // A failed Neo4j edge chunk throws before SQLite is written; the counts are logged so the
        // two stores can be compared.
        await _sqlite.UpsertEdgesAsync(edges);
        var (n, e) = _sqlite.GetCounts();
        _logger.LogInformation("DualWrite — SQLite: {N} nodes, {E} edges. Verify Neo4j matches in Browser.", n, e);
    }

    public async Task DeleteNodesFromFileAsync(string filePath)
    {
        await _neo4j.DeleteNodesFromFileAsync(filePath);
        await _sqlite.DeleteNodesFromFileAsync(filePath);
    }

    public async Task DeleteNodesByExtensionIdAsync(string extensionId)
    {
        await _neo4j.DeleteNodesByExtensionIdAsync(extensionId);
        await _sqlite.DeleteNodesByExtensionIdAsync(extensionId);
    }

    public async ValueTask DisposeAsync()
    {
        // If the Neo4j disposal throws, the SQLite store is never disposed.
        await _neo4j.DisposeAsync();
        await _sqlite.DisposeAsync();
    }
}
