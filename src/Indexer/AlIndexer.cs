/*
 * Keeps a graph store in step with AL source code by indexing loose .al folders and .app packages,
 * re-parsing only what changed since the last run. RunAsync drives the flow: it loads stored
 * SHA-256 hashes, lets the discovery helpers sort every file into "index", "symbols only" or
 * "delete" lists, applies the deletions, builds nodes and edges from the changed files, and stores
 * the new hashes last. Package discovery runs once across all package folders after every folder
 * source is scanned. Unchanged files are still parsed so cross-file and cross-package references
 * resolve.
 */
using System.Security.Cryptography;
using BusinessCentralGraphIndexer.Analysis;
using BusinessCentralGraphIndexer.Configuration;
using BusinessCentralGraphIndexer.Graph;
using BusinessCentralGraphIndexer.Graph.Model;
using BusinessCentralGraphIndexer.Neo4j;
using BusinessCentralGraphIndexer.Parsing;
using BusinessCentralGraphIndexer.Parsing.Ast;
using BusinessCentralGraphIndexer.Parsing.Lexer;
using Microsoft.Extensions.Logging;

namespace BusinessCentralGraphIndexer.Indexer;

/// <summary>
/// Stateless between runs apart from the injected services; all per-run bookkeeping lives in local
/// collections that RunAsync passes down to the discovery helpers.
/// </summary>
public sealed class AlIndexer
{
    private readonly IndexerConfiguration _config;
    private readonly IGraphRepository _repository;
    private readonly IIncrementalTracker _tracker;
    private readonly AppPackageReader _packageReader;
    private readonly ILogger<AlIndexer> _logger;

    public AlIndexer(
        IndexerConfiguration config,
        IGraphRepository repository,
        IIncrementalTracker tracker,
        AppPackageReader packageReader,
        ILogger<AlIndexer> logger)
    {
        _config = config;
        _repository = repository;
        _tracker = tracker;
        _packageReader = packageReader;
        _logger = logger;
    }

    public async Task<IndexSummary> RunAsync(CancellationToken cancellationToken = default)
    {
        var warnings = new List<string>();

        // With no sources the run ends before the schema is touched or any hash is read.
        if (_config.Sources.Count == 0)
        {
            _logger.LogWarning("No sources configured. Add entries under Indexer.Sources.");
            warnings.Add("No sources configured.");
            return new IndexSummary(warnings);
        }

        _logger.LogInformation("Starting AL indexer — {Count} source(s) configured.", _config.Sources.Count);
        await _repository.EnsureSchemaAsync();

        // Keys are file paths for .al files, and the package path itself for .app files; the
        // stored hash decides whether a file counts as changed.
        var knownHashes = await _tracker.LoadAllHashesAsync();

        // --- Discovery ---

        var toIndex = new List<AlSourceFile>();                        // full parse + node/edge creation
        var forSymbols = new List<AlSourceFile>();                     // parse for symbol table only (unchanged files)
        var deleteByFilePath = new List<string>();                     // delete nodes by file path (.al files)
        var deleteByExtension = new List<(string ExtensionId, string FilePath)>();  // delete by extension_id (.app)
        // Keyed by path, so a path found twice keeps the last hash; the extension id is null for
        // folders without a readable app.json.
        var newHashesToStore = new Dictionary<string, (string Hash, string? ExtensionId)>();

        // Package folders are only collected here because duplicate extension ids must be judged
        // across all of them at once.
        var appSources = new List<SourceEntry>();

        // AlFolder discovery: detect new/changed/deleted .al files.
        foreach (var source in _config.Sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing folder is skipped entirely, so none of its stored files are treated as
            // deleted.
            if (!Directory.Exists(source.Path))
            {
                _logger.LogWarning("Source path not found, skipping: {Path}", source.Path);
                warnings.Add($"Source path not found, skipped: {source.Path}");
                continue;
            }

            switch (source.Kind)
            {
                case SourceKind.AlFolder:
                    DiscoverAlFolder(source, knownHashes, toIndex, forSymbols, deleteByFilePath, newHashesToStore);
                    break;

                case SourceKind.AppPackagesFolder:
                    appSources.Add(source);
                    break;
            }
        }

        // AppPackagesFolder discovery (global — deduplicated across all configured folders).
        DiscoverAppPackagesGlobal(
            appSources, knownHashes, toIndex, forSymbols,
            deleteByExtension, newHashesToStore, warnings);

        // --- Deletions ---

        foreach (var path in deleteByFilePath)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _repository.DeleteNodesFromFileAsync(path);
            await _tracker.RemoveFileHashAsync(path);
        }

        // Removes every node carrying that extension id, whichever copy of the package produced
        // it, then forgets the package hash.
        foreach (var (extensionId, path) in deleteByExtension)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _repository.DeleteNodesByExtensionIdAsync(extensionId);
            await _tracker.RemoveFileHashAsync(path);
        }

        _logger.LogInformation(
            "Discovery: {ToIndex} item(s) to index, {ForSymbols} unchanged (symbol resolution only), {DelFiles} deleted .al file(s), {DelPkgs} deleted .app package(s).",
            toIndex.Count, forSymbols.Count, deleteByFilePath.Count, deleteByExtension.Count);

        // Deletions above are already written, so a run with nothing new still removes vanished
        // files from the graph.
        if (toIndex.Count == 0)
        {
            _logger.LogInformation("Nothing to index. Graph is up to date.");
            return new IndexSummary(warnings);
        }

        // --- Symbol table: include ALL files (changed + unchanged) so the graph
        // can resolve cross-package symbols without a full rebuild. ---

        var symbolTable = new SymbolTable();
        // Unchanged files are registered too, so references from changed code into them can still
        // be resolved.
        foreach (var file in forSymbols) symbolTable.RegisterFile(file);
        foreach (var file in toIndex) symbolTable.RegisterFile(file);

        // Separate symbol table for edge attribution: only changed files generate edges.
        // This prevents duplicate edge objects from being sent to Neo4j when an unchanged
        // file registers symbols claimed by a changed file.
        var symbolTableForEdges = new SymbolTable();
        // Only changed files are registered here, so GraphBuilder emits nodes and edges just for
        // them while resolution still sees the full table.
        foreach (var file in toIndex) symbolTableForEdges.RegisterFile(file);

        var resolver = new SymbolResolver(symbolTable);
        var graphBuilder = new GraphBuilder(symbolTableForEdges, resolver);
        var (rawNodes, rawEdges) = graphBuilder.Build();

        // Deduplicate in C# before sending to Neo4j.
        var nodes = rawNodes.GroupBy(n => n.NodeId).Select(g => g.Last()).ToList();
        // Nodes keep the last object per NodeId; edges keep the first per (from, to, type), as
        // parallel edges of one type add nothing.
        var edges = rawEdges.GroupBy(e => (e.FromNodeId, e.ToNodeId, e.Type)).Select(g => g.First()).ToList();

        _logger.LogInformation(
            "Graph: {Nodes} node(s) ({NodeDupes} dupes removed), {Edges} edge(s) ({EdgeDupes} dupes removed) to upsert.",
            nodes.Count, rawNodes.Count - nodes.Count, edges.Count, rawEdges.Count - edges.Count);

        // --- Write AL source files only ---
        // .app packages are read-only; their nodes are managed via extension_id.

        foreach (var file in toIndex.Where(static f => f.PackagePath is null))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _repository.DeleteNodesFromFileAsync(file.FilePath);
        }

        await _repository.UpsertNodesAsync(nodes);
        // Edges are written after the nodes they connect.
        await _repository.UpsertEdgesAsync(edges);

        // Hashes are written last, so if the run fails or is cancelled before this point the files
        // still look changed and are indexed again next time.
        foreach (var (path, (hash, extensionId)) in newHashesToStore)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _tracker.UpsertFileHashAsync(path, hash, extensionId);
        }

        _logger.LogInformation("Indexing complete.");
        return new IndexSummary(warnings);
    }

    private void DiscoverAlFolder(
        SourceEntry source,
        Dictionary<string, StoredFileInfo> knownHashes,
        List<AlSourceFile> toIndex,
        List<AlSourceFile> forSymbols,
        List<string> deleteByFilePath,
        Dictionary<string, (string Hash, string? ExtensionId)> newHashesToStore,
        AppManifest? overrideManifest = null)
    {
        // An override manifest wins; otherwise app.json in the folder supplies extension metadata,
        // which may be null.
        var manifest = overrideManifest ?? _packageReader.TryReadAppJson(source.Path);

        var diskFiles = Directory
            .EnumerateFiles(source.Path, "*.al", SearchOption.AllDirectories)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The trailing separator stops a folder such as "src" from matching stored paths under
        // "src2".
        var sourcePrefix = Path.EndsInDirectorySeparator(source.Path)
            ? source.Path
            : source.Path + Path.DirectorySeparatorChar;

        // Detect deleted: in store under this source prefix but no longer on disk.
        // Skip paths that contain '!' — those are virtual paths inside a .app and
        // are owned by DiscoverAppPackagesGlobal, not this folder scanner.
        foreach (var storedPath in knownHashes.Keys
            .Where(p => p.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase) && !p.Contains('!'))
            .Where(p => !diskFiles.Contains(p)))
            deleteByFilePath.Add(storedPath);

        // Detect new or changed.
        foreach (var filePath in diskFiles)
        {
            // Hashing happens before parsing, and every file is parsed even when unchanged because
            // the symbol table needs it.
            var hash = ComputeFileHash(filePath);
            var isChanged = !knownHashes.TryGetValue(filePath, out var stored) || stored.Hash != hash;

            var file = ParseFile(filePath, source.IsExternal, manifest);
            // A file that fails to read or parse is left out of both lists and its hash is not
            // stored, so it is retried on the next run.
            if (file is null) continue;

            if (isChanged)
            {
                toIndex.Add(file);
                newHashesToStore[filePath] = (hash, manifest?.Id);
            }
            else
            {
                forSymbols.Add(file);
            }
        }
    }

    private void DiscoverAppPackagesGlobal(
        List<SourceEntry> appSources,
        Dictionary<string, StoredFileInfo> knownHashes,
        List<AlSourceFile> toIndex,
        List<AlSourceFile> forSymbols,
        List<(string ExtensionId, string FilePath)> deleteByExtension,
        Dictionary<string, (string Hash, string? ExtensionId)> newHashesToStore,
        List<string> warnings)
    {
        // Collect all .app files on disk across all configured folders.
        var diskApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only the top level of each package folder is searched.
        foreach (var source in appSources)
            foreach (var f in Directory.EnumerateFiles(source.Path, "*.app", SearchOption.TopDirectoryOnly))
                diskApps.Add(f);

        // Detect deleted .app files — we need the extension_id to delete ALL copies.
        foreach (var (storedPath, info) in knownHashes
            .Where(kv => kv.Key.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                      && !diskApps.Contains(kv.Key)
                      && appSources.Any(s => kv.Key.StartsWith(s.Path, StringComparison.OrdinalIgnoreCase))))
        {
            // Without a stored extension id there is no key to delete the package's nodes by, so
            // only a warning is raised.
            if (!string.IsNullOrEmpty(info.ExtensionId))
                deleteByExtension.Add((info.ExtensionId, storedPath));
            else
            {
                _logger.LogWarning(
                    "Deleted .app has no extensionId stored — manual cleanup may be needed: {Path}", storedPath);
                warnings.Add($"Deleted .app package had no stored extensionId; manual cleanup may be needed: {storedPath}");
            }
        }

        // Build manifest for every .app on disk (cheap: one ZIP entry each).
        var allManifests = new Dictionary<string, AppManifest>(StringComparer.OrdinalIgnoreCase);
        // Manifests are read for every package, including duplicates that will be skipped, since
        // the version decides which copy is kept.
        foreach (var appPath in diskApps)
            allManifests[appPath] = _packageReader.ReadManifest(appPath);

        // Group by extension ID. For duplicate IDs (e.g. multiple Microsoft GUID versions
        // in different project folders), keep only the highest-versioned copy and skip the rest.
        var byId = allManifests.GroupBy(kv =>
            string.IsNullOrEmpty(kv.Value.Id) ? kv.Key : kv.Value.Id).ToList();
        var selectedDiskApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var group in byId)
        {
            // A single copy is always kept, whatever its version.
            if (group.Count() == 1)
            {
                selectedDiskApps.Add(group.First().Key);
                continue;
            }

            // Multiple copies — warn and pick highest version.
            var ranked = group.OrderByDescending(static kv => ParseVersion(kv.Value.Version)).ToList();
            var winner = ranked.First();
            var others = string.Join(", ", ranked.Select(kv => $"{kv.Value.Version} @ {Path.GetDirectoryName(kv.Key)}"));

            var warn = $"Multiple copies of '{winner.Value.Name}' by '{winner.Value.Publisher}' found: " +
                       $"[{others}]. Using highest version {winner.Value.Version}. " +
                       $"Remove the older/duplicate .app files to suppress this warning.";
            _logger.LogWarning("WARN: {Message}", warn);
            warnings.Add(warn);

            // Losing copies are neither parsed nor marked deleted, so their stored hashes stay as
            // they were.
            selectedDiskApps.Add(winner.Key);
        }

        foreach (var appPath in selectedDiskApps)
        {
            ProcessAppPackage(appPath, allManifests[appPath], knownHashes, toIndex, forSymbols,
                deleteByExtension, newHashesToStore);
        }
    }

    /// <summary>
    /// Converts a dotted version string like "29.0.33181.33235" or "3.1.0-beta3" into a
    /// four-part numeric tuple for ordering. Non-numeric or missing parts sort as 0.
    /// </summary>
    private static (int Major, int Minor, int Build, int Revision) ParseVersion(string? version)
    {
        // Each part is parsed independently; "3.1.0-beta3" gives (3, 1, 0, 0) because "0-beta3"
        // fails to parse and leaves 0.
        if (string.IsNullOrEmpty(version)) return (0, 0, 0, 0);
        var parts = version.Split('.');
        int.TryParse(parts.ElementAtOrDefault(0), out var major);
        int.TryParse(parts.ElementAtOrDefault(1), out var minor);
        int.TryParse(parts.ElementAtOrDefault(2), out var build);
        int.TryParse(parts.ElementAtOrDefault(3), out var revision);
        return (major, minor, build, revision);
    }

    private void ProcessAppPackage(
        string appPath,
        AppManifest manifest,
        Dictionary<string, StoredFileInfo> knownHashes,
        List<AlSourceFile> toIndex,
        List<AlSourceFile> forSymbols,
        List<(string ExtensionId, string FilePath)> deleteByExtension,
        Dictionary<string, (string Hash, string? ExtensionId)> newHashesToStore)
    {
        // Change is judged on the whole package file, so any change re-indexes every .al file
        // inside it.
        var appHash = ComputeFileHash(appPath);
        var isChanged = !knownHashes.TryGetValue(appPath, out var stored) || stored.Hash != appHash;

        // Old nodes of a changed package are queued for deletion by extension id; RunAsync runs
        // these deletions before upserting, so the fresh nodes with the same id survive.
        if (isChanged && stored is not null && !string.IsNullOrEmpty(stored.ExtensionId))
        {
            deleteByExtension.Add((stored.ExtensionId, appPath));
            knownHashes.Remove(appPath);
        }

        // A non-ZIP package returns before its hash is stored, so it is examined again on every
        // run.
        if (!_packageReader.IsZipPackage(appPath))
        {
            _logger.LogDebug("Skipping unreadable .app (unsupported format): {Name}", manifest.Name);
            return;
        }

        var alFiles = _packageReader.ReadAlFiles(appPath);
        if (alFiles.Count == 0)
        {
            _logger.LogDebug("No .al files found in: {AppPath}", appPath);
            // A changed package without sources still records its hash so it is not re-read next
            // time.
            if (isChanged)
                newHashesToStore[appPath] = (appHash, manifest.Id);
            return;
        }

        _logger.LogDebug(
            "Package {Name} v{Version}: {Count} .al file(s) [{Changed}]",
            manifest.Name, manifest.Version, alFiles.Count, isChanged ? "changed" : "unchanged");

        // Extracted source path: only written for changed packages.
        var sourceRoot = _config.ExtractedSourcesPath;
        string? packageDir = null;
        // Sources are extracted to disk only for changed packages and only when an extraction root
        // is configured.
        if (!string.IsNullOrEmpty(sourceRoot) && isChanged)
        {
            // Example: publisher "P", name "N", version "1.0" gives folder "P_N_1.0", with any
            // character invalid in a file name replaced by '_'.
            var folderName = SanitizeFolderName($"{manifest.Publisher}_{manifest.Name}_{manifest.Version}");
            packageDir = Path.Combine(sourceRoot, folderName);
            Directory.CreateDirectory(packageDir);
        }

        var parsedFiles = new List<AlSourceFile>(alFiles.Count);
        foreach (var (fileName, source) in alFiles)
        {
            string filePath;

            if (packageDir is not null)
            {
                // Extracted path: original .al filename (qualified with original subdirectory)
                // preserved in <packageDir>/<orig/subdir/path/filename.al>
                var relativePath = fileName.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
                var extractedFullPath = Path.Combine(packageDir, relativePath);
                // An entry name with ".." could resolve outside the package folder, so such
                // entries are not written and fall back to a virtual path.
                if (!IsWithinFolder(packageDir, extractedFullPath))
                {
                    _logger.LogDebug("Skipping extraction of entry outside package folder: {Entry}", fileName);
                    // The "package!entry" form marks a virtual path; DiscoverAlFolder skips any
                    // stored path containing '!' for this reason.
                    filePath = $"{appPath}!{fileName}";
                }
                else
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(extractedFullPath)!);
                    if (File.Exists(extractedFullPath))
                        File.SetAttributes(extractedFullPath, FileAttributes.Normal);
                    File.WriteAllText(extractedFullPath, source, System.Text.Encoding.UTF8);
                    File.SetAttributes(extractedFullPath, FileAttributes.ReadOnly);
                    filePath = extractedFullPath;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not write extracted source: {Path}", extractedFullPath);
                    filePath = $"{appPath}!{fileName}";
                }
            }
            else
            {
                // Unchanged packages always use the virtual path, even if their sources were
                // extracted on an earlier run.
                filePath = $"{appPath}!{fileName}";
            }

            // Package files carry the package path, which RunAsync uses to exclude them from
            // per-file node deletion.
            var file = ParseSource(source, filePath, appPath, isExternal: true, manifest);
            if (file is not null) parsedFiles.Add(file);
        }

        if (isChanged)
        {
            toIndex.AddRange(parsedFiles);
            newHashesToStore[appPath] = (appHash, manifest.Id);
        }
        else
        {
            // The parsed files of unchanged packages feed the symbol table only.
            forSymbols.AddRange(parsedFiles);
        }
    }

    private static bool IsWithinFolder(string baseDir, string path)
    {
        var root = Path.GetFullPath(baseDir);
        // Appending the separator prevents "pkg" from accepting paths under "pkg2"; the comparison
        // is ordinal, so case must match exactly.
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
    }

    private static string SanitizeFolderName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes '_', so the result has the same length as the input.
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private AlSourceFile? ParseFile(string path, bool isExternal, AppManifest? manifest)
    {
        try
        {
            var source = File.ReadAllText(path, System.Text.Encoding.UTF8);
            // A null package path marks the file as loose source, whose nodes RunAsync replaces
            // per file.
            return ParseSource(source, path, null, isExternal, manifest);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read file: {Path}", path);
            return null;
        }
    }

    private AlSourceFile? ParseSource(
        string source, string filePath, string? packagePath, bool isExternal, AppManifest? manifest)
    {
        try
        {
            // Lexing, parsing and metadata tagging happen in one try block, so any failure yields
            // null instead of aborting the run.
            var lexer = new AlLexer(source);
            var tokens = lexer.Tokenize();
            var parser = new AlParser(tokens);
            var file = parser.ParseFile(filePath);

            file.PackagePath = packagePath;
            file.IsExternal = isExternal;
            // Without a manifest all extension fields stay null.
            file.ExtensionId = manifest?.Id;
            file.ExtensionName = manifest?.Name;
            file.ExtensionPublisher = manifest?.Publisher;
            file.ExtensionVersion = manifest?.Version;

            return file;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse: {FilePath}", filePath);
            return null;
        }
    }

    private static string ComputeFileHash(string path)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        // Yields the SHA-256 as 64 uppercase hex characters; stored hashes are compared to it with
        // ordinal string equality.
        return Convert.ToHexString(sha.ComputeHash(stream));
    }
}
