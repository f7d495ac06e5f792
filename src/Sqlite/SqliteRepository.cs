using System.Text.Json;
using BusinessCentralGraphIndexer.Graph;
using BusinessCentralGraphIndexer.Graph.Model;
using Microsoft.Data.Sqlite;

namespace BusinessCentralGraphIndexer.Sqlite;

/// <summary>
/// Keeps the graph in a SQLite file, as Neo4jRepository keeps it in Neo4j: nodes upserted by node
/// id with merged properties, edges only between existing nodes and one per from, to and type.
/// </summary>
public sealed class SqliteRepository : IGraphRepository
{
    private readonly SqliteConnection _connection;

    public SqliteRepository(string databasePath)
    {
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString());
        _connection.Open();
    }

    public async Task EnsureSchemaAsync()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS nodes (
                node_id    TEXT PRIMARY KEY,
                label      TEXT NOT NULL,
                properties TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS edges (
                from_id    TEXT NOT NULL,
                to_id      TEXT NOT NULL,
                type       TEXT NOT NULL,
                properties TEXT NOT NULL,
                PRIMARY KEY (from_id, to_id, type));
            """;
        await command.ExecuteNonQueryAsync();
    }

    public Task UpsertNodeAsync(GraphNode node) => UpsertNodesAsync([node]);

    public async Task UpsertNodesAsync(IReadOnlyList<GraphNode> nodes)
    {
        // json_patch merges the new properties into the stored ones, as SET n += props does.
        await WriteBatchAsync(
            """
            INSERT INTO nodes (node_id, label, properties) VALUES ($nodeId, $label, $props)
            ON CONFLICT (node_id) DO UPDATE SET label = excluded.label,
                properties = json_patch(nodes.properties, excluded.properties)
            """,
            nodes.Select(n =>
            {
                var props = WithoutNulls(n.Properties);
                props["nodeId"] = n.NodeId;
                return new[] { n.NodeId, n.Label, JsonSerializer.Serialize(props) };
            }),
            "$nodeId", "$label", "$props");
    }

    public async Task UpsertEdgesAsync(IReadOnlyList<GraphEdge> edges)
    {
        await WriteBatchAsync(
            """
            INSERT INTO edges (from_id, to_id, type, properties)
            SELECT $fromId, $toId, $type, $props
            WHERE EXISTS (SELECT 1 FROM nodes WHERE node_id = $fromId)
              AND EXISTS (SELECT 1 FROM nodes WHERE node_id = $toId)
            ON CONFLICT (from_id, to_id, type) DO UPDATE SET
                properties = json_patch(edges.properties, excluded.properties)
            """,
            edges.Select(e => new[] { e.FromNodeId, e.ToNodeId, e.Type, JsonSerializer.Serialize(WithoutNulls(e.Properties)) }),
            "$fromId", "$toId", "$type", "$props");
    }

    public Task DeleteNodesFromFileAsync(string filePath) => DeleteNodesWhereAsync("$.filePath", filePath);

    public Task DeleteNodesByExtensionIdAsync(string extensionId) => DeleteNodesWhereAsync("$.extensionId", extensionId);

    /// <summary>Number of nodes and of edges in the store.</summary>
    public (long Nodes, long Edges) GetCounts()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT (SELECT COUNT(*) FROM nodes), (SELECT COUNT(*) FROM edges)";
        using var reader = command.ExecuteReader();
        reader.Read();
        return (reader.GetInt64(0), reader.GetInt64(1));
    }

    public async ValueTask DisposeAsync() => await _connection.DisposeAsync();

    /// <summary>Deletes the nodes whose property at the JSON path equals the value, with their edges.</summary>
    private async Task DeleteNodesWhereAsync(string jsonPath, string value)
    {
        using var transaction = _connection.BeginTransaction();
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            DELETE FROM edges WHERE from_id IN (SELECT node_id FROM nodes WHERE json_extract(properties, $path) = $value)
                                 OR to_id   IN (SELECT node_id FROM nodes WHERE json_extract(properties, $path) = $value);
            DELETE FROM nodes WHERE json_extract(properties, $path) = $value;
            """;
        command.Parameters.AddWithValue("$path", jsonPath);
        command.Parameters.AddWithValue("$value", value);
        await command.ExecuteNonQueryAsync();
        await transaction.CommitAsync();
    }

    /// <summary>Runs one statement per row, all in one transaction.</summary>
    private async Task WriteBatchAsync(string sql, IEnumerable<string[]> rows, params string[] names)
    {
        using var transaction = _connection.BeginTransaction();
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        var parameters = names.Select(n => command.Parameters.Add(n, SqliteType.Text)).ToArray();
        foreach (var row in rows)
        {
            for (var i = 0; i < row.Length; i++) parameters[i].Value = row[i];
            await command.ExecuteNonQueryAsync();
        }
        await transaction.CommitAsync();
    }

    private static Dictionary<string, object?> WithoutNulls(Dictionary<string, object?> properties) =>
        properties.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value);
}
