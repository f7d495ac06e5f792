/*
 * Records a hash and an extension id for each file path as IndexedFile nodes in Neo4j.
 * LoadAllHashesAsync reads every such node into one map keyed by path. UpsertFileHashAsync creates
 * or overwrites the node for a path and stamps it with the current UTC time. RemoveFileHashAsync
 * deletes the node for a path. Each method opens its own driver session and disposes it in a
 * finally block, so the calls share only the driver.
 */
using Neo4j.Driver;
using Microsoft.Extensions.Logging;

namespace BusinessCentralGraphIndexer.Neo4j;

/// <summary>
/// Metadata stored by the incremental tracker for a previously indexed file.
/// Returned by <see cref="Neo4jIncrementalTracker.LoadAllHashesAsync"/>.
/// </summary>
public sealed record StoredFileInfo(string Hash, string ExtensionId);

public sealed class Neo4jIncrementalTracker : IIncrementalTracker
{
    private readonly IDriver _driver;
    private readonly ILogger<Neo4jIncrementalTracker> _logger;

    public Neo4jIncrementalTracker(IDriver driver, ILogger<Neo4jIncrementalTracker> logger)
    {
        _driver = driver;
        _logger = logger;
    }

    public async Task<Dictionary<string, StoredFileInfo>> LoadAllHashesAsync()
    {
        var session = _driver.AsyncSession();
        try
        {
            var result = await session.RunAsync(
                "MATCH (f:IndexedFile) RETURN f.filePath AS path, f.hash AS hash, f.extensionId AS extensionId");

            var records = await result.ToListAsync();
            // Keys compare without regard to case, so paths that differ only in case collapse to
            // one entry and the last record read wins.
            var map = new Dictionary<string, StoredFileInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in records)
            {
                var path = record["path"].As<string?>();
                var hash = record["hash"].As<string?>();
                var extId = record["extensionId"].As<string?>();
                // Records with a null or empty path are skipped, while a null hash or extensionId
                // is passed through as null.
                if (!string.IsNullOrEmpty(path))
                    map[path] = new StoredFileInfo(hash!, extId!);
            }
            return map;
        }
        finally { await session.DisposeAsync(); }
    }

    public async Task UpsertFileHashAsync(string filePath, string sha256Hex, string? extensionId = null)
    {
        var session = _driver.AsyncSession();
        try
        {
            // MERGE keys on filePath, so a repeat call for the same path overwrites hash,
            // extensionId and lastIndexed instead of adding a second node; lastIndexed is a
            // round-trip ("o") UTC string.
            await session.RunAsync(
                "MERGE (f:IndexedFile {filePath: $filePath}) SET f.hash = $hash, f.extensionId = $extensionId, f.lastIndexed = $now",
                new { filePath, hash = sha256Hex, extensionId, now = DateTime.UtcNow.ToString("o") });
        }
        finally { await session.DisposeAsync(); }
    }

    public async Task RemoveFileHashAsync(string filePath)
    {
        var session = _driver.AsyncSession();
        try
        {
            // A path with no node matches nothing, so the call completes without changing
            // anything.
            await session.RunAsync(
                @"MATCH (f:IndexedFile {filePath: $filePath}) DELETE f",
                new { filePath });
        }
        finally { await session.DisposeAsync(); }
    }
}
