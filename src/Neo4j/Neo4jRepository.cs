/*
 * Writes graph nodes and edges into Neo4j and deletes them again by source file or by extension
 * id. Nodes are merged on nodeId under a label written into the Cypher text, either one at a time
 * or in UNWIND batches of up to 500 per label. Edges are merged in batches of up to 500 per
 * relationship type and end labels, and the end labels are worked out from the node id text. Null
 * property values are dropped before every write, and each call opens and disposes its own
 * session. An edge is only created when both of its end nodes already exist, so nodes go in before
 * the edges between them.
 */
using Neo4j.Driver;
using BusinessCentralGraphIndexer.Graph;
using BusinessCentralGraphIndexer.Graph.Model;
using Microsoft.Extensions.Logging;

namespace BusinessCentralGraphIndexer.Neo4j;

public sealed class Neo4jRepository : IGraphRepository
{
    private readonly IDriver _driver;
    private readonly ILogger<Neo4jRepository> _logger;

    public Neo4jRepository(IDriver driver, ILogger<Neo4jRepository> logger)
    {
        _driver = driver;
        _logger = logger;
    }

    public async Task EnsureSchemaAsync()
    {
        // Each constraint makes nodeId unique per label (filePath for IndexedFile) and backs MERGE
        // lookups with an index; IF NOT EXISTS lets the method run again without error.
        var constraints = new[]
        {
            "CREATE CONSTRAINT IF NOT EXISTS FOR (n:Table)          REQUIRE n.nodeId IS UNIQUE",
            "CREATE CONSTRAINT IF NOT EXISTS FOR (n:TableExtension) REQUIRE n.nodeId IS UNIQUE",
            "CREATE CONSTRAINT IF NOT EXISTS FOR (n:Page)           REQUIRE n.nodeId IS UNIQUE",
            "CREATE CONSTRAINT IF NOT EXISTS FOR (n:PageExtension)  REQUIRE n.nodeId IS UNIQUE",
            "CREATE CONSTRAINT IF NOT EXISTS FOR (n:Codeunit)       REQUIRE n.nodeId IS UNIQUE",
            "CREATE CONSTRAINT IF NOT EXISTS FOR (n:Report)         REQUIRE n.nodeId IS UNIQUE",
            "CREATE CONSTRAINT IF NOT EXISTS FOR (n:Query)          REQUIRE n.nodeId IS UNIQUE",
            "CREATE CONSTRAINT IF NOT EXISTS FOR (n:Enum)           REQUIRE n.nodeId IS UNIQUE",
            "CREATE CONSTRAINT IF NOT EXISTS FOR (n:Interface)      REQUIRE n.nodeId IS UNIQUE",
            "CREATE CONSTRAINT IF NOT EXISTS FOR (n:Procedure)      REQUIRE n.nodeId IS UNIQUE",
            "CREATE CONSTRAINT IF NOT EXISTS FOR (n:Trigger)        REQUIRE n.nodeId IS UNIQUE",
            "CREATE CONSTRAINT IF NOT EXISTS FOR (n:Field)          REQUIRE n.nodeId IS UNIQUE",
            "CREATE CONSTRAINT IF NOT EXISTS FOR (n:AppPackage)     REQUIRE n.nodeId IS UNIQUE",
            "CREATE CONSTRAINT IF NOT EXISTS FOR (n:IndexedFile)    REQUIRE n.filePath IS UNIQUE",
        };

        var session = _driver.AsyncSession();
        try
        {
            foreach (var cypher in constraints)
            {
                // A constraint that fails is logged and skipped so the remaining ones still run,
                // and the method itself does not throw for them.
                try { await session.RunAsync(cypher); }
                catch (Exception ex) { _logger.LogWarning(ex, "Could not create constraint: {Cypher}", cypher); }
            }
        }
        finally { await session.DisposeAsync(); }
    }

    public async Task UpsertNodeAsync(GraphNode node)
    {
        // Neo4j rejects null property values inside SET (the Cypher SET item expects a primitive/List).
        // Strip them before sending. nodeId is always included so MERGE can key correctly.
        var props = node.Properties
            .Where(kv => kv.Value != null)
            .ToDictionary(kv => kv.Key, kv => kv.Value!);
        // Assigned after filtering, so nodeId is always present and replaces any nodeId entry that
        // Properties held.
        props["nodeId"] = node.NodeId;

        // The label is placed in the query text because Cypher cannot take a label as a parameter;
        // SET += adds or replaces the given properties and keeps any other properties already on
        // the node.
        var cypher = $"MERGE (n:{node.Label} {{nodeId: $nodeId}}) SET n += $props";

        var session = _driver.AsyncSession();
        try { await session.RunAsync(cypher, new { nodeId = node.NodeId, props }); }
        finally { await session.DisposeAsync(); }
    }

    /// <summary>
    /// Insert many nodes in one Cypher round-trip using UNWIND. Groups by Label because
    /// Label must be literal in the Cypher string (it can't be parameterized).
    /// </summary>
    public async Task UpsertNodesAsync(IReadOnlyList<GraphNode> nodes)
    {
        // At most 500 rows go into one query, and each chunk runs in its own session.
        const int chunkSize = 500;
        foreach (var labelGroup in nodes.GroupBy(n => n.Label))
        {
            var label = labelGroup.Key;
            // Applies the same null stripping and nodeId rule as UpsertNodeAsync to every node in
            // the label group.
            var allProps = labelGroup
                .Select(n =>
                {
                    var props = n.Properties
                        .Where(kv => kv.Value != null)
                        .ToDictionary(kv => kv.Key, kv => kv.Value!);
                    props["nodeId"] = n.NodeId;
                    return props;
                })
                .ToList();

            var cypher = $"UNWIND $batch AS props MERGE (n:{label} {{nodeId: props.nodeId}}) SET n += props";

            for (var i = 0; i < allProps.Count; i += chunkSize)
            {
                // With 1,200 nodes of one label, the chunks start at 0, 500 and 1,000 and hold
                // 500, 500 and 200 rows.
                var chunk = allProps.GetRange(i, Math.Min(chunkSize, allProps.Count - i));
                var session = _driver.AsyncSession();
                try
                {
                    var result = await session.RunAsync(cypher, new { batch = chunk });
                    // ConsumeAsync waits for the server to finish, so a failed chunk throws here
                    // before the next chunk is sent.
                    await result.ConsumeAsync();
                }
                finally { await session.DisposeAsync(); }
            }
        }
    }

    /// <summary>
    /// Insert many edges with UNWIND in chunks. Neo4j can't parameterize the relationship
    /// type, so edges are grouped by RelType (and by the labels of both ends).
    /// </summary>
    public async Task UpsertEdgesAsync(IReadOnlyList<GraphEdge> edges)
    {
        // An empty list returns before any session is opened.
        if (edges.Count == 0) return;

        const int chunkSize = 500;

        // Group by (RelType, FromLabel, ToLabel) so the Cypher uses typed MATCH patterns.
        foreach (var group in edges.GroupBy(e => (e.Type, LabelFromNodeId(e.FromNodeId), LabelFromNodeId(e.ToNodeId))))
        {
            // All edges of one type between the same pair of end labels form one group, and that
            // group's Cypher is built once and reused for each of its chunks.
            var (relType, fromLabel, toLabel) = group.Key;
            var allRows = group
                .Select(e => new
                {
                    fromId = e.FromNodeId,
                    toId = e.ToNodeId,
                    props = e.Properties.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value!),
                })
                .ToList();

            // An empty label, which comes from an id LabelFromNodeId does not recognise, gives an
            // unlabelled MATCH that looks at every node with that nodeId.
            var fromPattern = string.IsNullOrEmpty(fromLabel) ? "MATCH (a {nodeId: row.fromId})" : $"MATCH (a:{fromLabel} {{nodeId: row.fromId}})";
            var toPattern   = string.IsNullOrEmpty(toLabel)   ? "MATCH (b {nodeId: row.toId})"   : $"MATCH (b:{toLabel} {{nodeId: row.toId}})";

            // If either end is missing, the MATCH yields no row, so no relationship is made and no
            // error is raised. MERGE keys only on type and ends, so two nodes hold one
            // relationship per type and direction, and later props are merged onto it.
            var cypher = $"UNWIND $batch AS row {fromPattern} {toPattern} "
                + $"MERGE (a)-[r:{relType}]->(b) SET r += row.props";

            for (var i = 0; i < allRows.Count; i += chunkSize)
            {
                var chunk = allRows.GetRange(i, Math.Min(chunkSize, allRows.Count - i));
                var session = _driver.AsyncSession();
                try
                {
                    var result = await session.RunAsync(cypher, new { batch = chunk });
                    await result.ConsumeAsync();
                }
                catch (Exception ex)
                {
                    // The failing chunk is logged with its group and rethrown, so the chunks and
                    // groups after it are not written.
                    _logger.LogWarning(ex, "Failed to upsert {Count} edges {Rel} ({From}→{To})",
                        chunk.Count, relType, fromLabel, toLabel);
                    throw;
                }
                finally { await session.DisposeAsync(); }
            }
        }
    }

    /// <summary>
    /// Derive the Neo4j node label from a node ID prefix.
    /// Node IDs are formatted as "LABEL:KEY" e.g. "Table:50100", "AppPackage:GUID", etc.
    /// </summary>
    private static string LabelFromNodeId(string nodeId)
    {
        // The checks run in order, so "Table:50100:F:2" returns Field rather than Table, and an
        // AppPackage id returns AppPackage even if it contains a member separator.
        if (nodeId.StartsWith("AppPackage:",  StringComparison.Ordinal)) return "AppPackage";
        // Procedure/Trigger/Field node IDs contain ":P:" / ":T:" / ":F:" separators
        if (nodeId.Contains(":P:", StringComparison.Ordinal)) return "Procedure";
        if (nodeId.Contains(":T:", StringComparison.Ordinal)) return "Trigger";
        if (nodeId.Contains(":F:", StringComparison.Ordinal)) return "Field";
        // Otherwise, the text before the first colon is kept only when it is one of the listed
        // labels; any other prefix yields an empty string.
        var prefix = nodeId.Split(':')[0];
        return prefix switch
        {
            "Table"         => "Table",
            "TableExtension"=> "TableExtension",
            "Page"          => "Page",
            "PageExtension" => "PageExtension",
            "Codeunit"      => "Codeunit",
            "Report"        => "Report",
            "Query"         => "Query",
            "Enum"          => "Enum",
            "EnumExtension" => "EnumExtension",
            "Interface"     => "Interface",
            "ReportExtension" => "ReportExtension",
            _               => string.Empty,
        };
    }

    public async Task DeleteNodesFromFileAsync(string filePath)
    {
        var session = _driver.AsyncSession();
        try
        {
            // This matches nodes of any label whose filePath equals the argument, and DETACH
            // DELETE removes their relationships along with them.
            await session.RunAsync(
                "MATCH (n {filePath: $filePath}) DETACH DELETE n",
                new { filePath });
            _logger.LogInformation("Deleted nodes for file: {FilePath}", filePath);
        }
        finally { await session.DisposeAsync(); }
    }

    public async Task DeleteNodesByExtensionIdAsync(string extensionId)
    {
        var session = _driver.AsyncSession();
        try
        {
            // This removes every node carrying this extensionId, whatever its label, together with
            // its relationships; the next statement then runs in the same session for AppPackage
            // nodes with that id.
            await session.RunAsync(
                "MATCH (n {extensionId: $extensionId}) DETACH DELETE n",
                new { extensionId });
            await session.RunAsync(
                "MATCH (p:AppPackage {extensionId: $extensionId}) DETACH DELETE p",
                new { extensionId });
            _logger.LogInformation("Deleted nodes for extension: {ExtensionId}", extensionId);
        }
        finally { await session.DisposeAsync(); }
    }

    /// <summary>
    /// This disposes the driver that was passed to the constructor, so the driver can no longer be
    /// used by anything else that holds it.
    /// </summary>
    public async ValueTask DisposeAsync() => await _driver.DisposeAsync();
}
