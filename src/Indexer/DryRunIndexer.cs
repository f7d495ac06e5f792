/*
 * Runs the full indexing pipeline without a Neo4j connection and only logs what it would produce.
 * Run reads each configured source, either loose .al folders or top-level .app packages, and sends
 * every file through ParseSource, which lexes, parses and stamps package and manifest metadata
 * onto the result. All parsed files are then registered in one SymbolTable before the resolver and
 * GraphBuilder are created. The graph is built in memory and PrintReport logs counts of objects,
 * members, calls, nodes, edges and event wiring. Read or parse failures are logged per file and
 * skipped, so one bad file never stops the run.
 */
using BusinessCentralGraphIndexer.Analysis;
using BusinessCentralGraphIndexer.Configuration;
using BusinessCentralGraphIndexer.Graph;
using BusinessCentralGraphIndexer.Graph.Model;
using BusinessCentralGraphIndexer.Parsing;
using BusinessCentralGraphIndexer.Parsing.Ast;
using BusinessCentralGraphIndexer.Parsing.Lexer;
using Microsoft.Extensions.Logging;

namespace BusinessCentralGraphIndexer.Indexer;

public sealed class DryRunIndexer
{
    private readonly IndexerConfiguration _config;
    private readonly AppPackageReader                                _packageReader;
    private readonly ILogger<DryRunIndexer>                          _logger;

    public DryRunIndexer(
        IndexerConfiguration config,
        AppPackageReader packageReader,
        ILogger<DryRunIndexer> logger)
    {
        _config        = config;
        _packageReader = packageReader;
        _logger        = logger;
    }

    /// <summary>
    /// Returns after a warning when no sources are configured. Otherwise every source is parsed
    /// before any symbol work starts.
    /// </summary>
    public void Run()
    {
        if (_config.Sources.Count == 0)
        {
            _logger.LogWarning("No sources configured.");
            return;
        }

        _logger.LogInformation("=== DRY RUN — no Neo4j connection ===");
        _logger.LogInformation("Sources: {Count}", _config.Sources.Count);

        // ── Parse phase ───────────────────────────────────────────────────────

        var allFiles = new List<AlSourceFile>();

        foreach (var source in _config.Sources) {
            // A missing directory is logged and skipped, so the remaining sources still run.
            if (!Directory.Exists(source.Path)) {
                _logger.LogWarning("Path not found: {Path}", source.Path);
                continue;
            }

            // There is no default branch, so a source whose Kind is neither case adds no files and
            // logs nothing.
            switch (source.Kind) {
                case SourceKind.AlFolder:
                    allFiles.AddRange(ParseAlFolder(source));
                    break;
                case SourceKind.AppPackagesFolder:
                    allFiles.AddRange(ParseAppPackages(source));
                    break;
            }
        }

        // ── Symbol table + resolve ────────────────────────────────────────────

        var symbolTable = new SymbolTable();
        // Registration of every file finishes before the resolver and builder are created, so both
        // work over symbols from all configured sources, whatever their order in the
        // configuration.
        foreach (var f in allFiles)
            symbolTable.RegisterFile(f);

        var resolver = new SymbolResolver(symbolTable);

        // ── Graph build (no Neo4j) ────────────────────────────────────────────

        var builder = new GraphBuilder(symbolTable, resolver);
        // Nodes and edges stay in memory and are only counted by the report.
        var (nodes, edges) = builder.Build();

        // ── Report ────────────────────────────────────────────────────────────

        PrintReport(allFiles, nodes, edges);
    }

    // ── Source parsers ────────────────────────────────────────────────────────

    private List<AlSourceFile> ParseAlFolder(SourceEntry source)
    {
        var files   = new List<AlSourceFile>();
        // The manifest may be null when the folder has no readable app.json. Each file's extension
        // fields are then left null and the log shows "(no app.json)".
        var manifest = _packageReader.TryReadAppJson(source.Path);

        // Searches subfolders recursively. Files that fail to read or parse return null and are
        // left out of the count.
        foreach (var path in Directory.EnumerateFiles(source.Path, "*.al", SearchOption.AllDirectories)) {
            var file = ParseFile(path, source.IsExternal, manifest);
            if (file != null) files.Add(file);
        }

        _logger.LogInformation(
            "[AlFolder] {Path} → {Count} .al file(s) parsed | isExternal={IsExt} | ext={Ext}",
            source.Path, files.Count, source.IsExternal,
            manifest?.Name ?? "(no app.json)");

        return files;
    }

    /// <summary>
    /// Same recursive walk as ParseAlFolder, but it takes the path, external flag and manifest
    /// directly and writes no summary log line.
    /// </summary>
    private List<AlSourceFile> ParseAlFolderWithManifest(string folderPath, bool isExternal, AppManifest? manifest)
    {
        var files = new List<AlSourceFile>();
        foreach (var path in Directory.EnumerateFiles(folderPath, "*.al", SearchOption.AllDirectories)) {
            var file = ParseFile(path, isExternal, manifest);
            if (file != null) files.Add(file);
        }
        return files;
    }

    private List<AlSourceFile> ParseAppPackages(SourceEntry source)
    {
        var files = new List<AlSourceFile>();

        // Only .app files directly in the folder are read, not those in subfolders.
        foreach (var appPath in Directory.EnumerateFiles(source.Path, "*.app", SearchOption.TopDirectoryOnly)) {
            // The manifest is read before the format check so the skip message can name the
            // package. It falls back to the file name when the manifest name is empty.
            var manifest = _packageReader.ReadManifest(appPath);

            if (!_packageReader.IsZipPackage(appPath)) {
                _logger.LogInformation(
                    "[AppPackage] {Name} — unsupported format, skipped",
                    manifest.Name.Length > 0 ? manifest.Name : Path.GetFileName(appPath));
                continue;
            }

            var alEntries = _packageReader.ReadAlFiles(appPath);
            int count     = 0;

            foreach (var (entryName, content) in alEntries) {
                // Builds an address for the entry, for example "pkg.app!src/Customer.al". This
                // gives each archive entry a distinct file path for the parser and for logs, while
                // PackagePath keeps the real .app path.
                var virtualPath = appPath + "!" + entryName;
                var file        = ParseSource(content, virtualPath, appPath, source.IsExternal, manifest);
                // The count covers only entries that parsed, so failed entries lower the logged
                // figure.
                if (file != null) { files.Add(file); count++; }
            }

            _logger.LogInformation(
                "[AppPackage] {Name} v{Version} by {Publisher} → {Count} .al file(s)",
                manifest.Name, manifest.Version, manifest.Publisher, count);
        }

        return files;
    }

    /// <summary>
    /// Handles only read failures. Lex and parse failures are caught inside ParseSource, and both
    /// return null.
    /// </summary>
    private AlSourceFile? ParseFile(string path, bool isExternal, AppManifest? manifest)
    {
        try {
            // Reads as UTF-8 explicitly rather than relying on detection from a byte order mark.
            var source = File.ReadAllText(path, System.Text.Encoding.UTF8);
            return ParseSource(source, path, null, isExternal, manifest);
        }
        catch (Exception ex) {
            _logger.LogWarning(ex, "Failed to read: {Path}", path);
            return null;
        }
    }

    /// <summary>
    /// Lexes the full text into tokens, then parses them into an AlSourceFile under the given path.
    /// Any exception in either step is logged and turns into null.
    /// </summary>
    private AlSourceFile? ParseSource(string source, string filePath, string? packagePath,
        bool isExternal, AppManifest? manifest)
    {
        try {
            var lexer  = new AlLexer(source);
            var tokens = lexer.Tokenize();
            var parser = new AlParser(tokens);
            var file   = parser.ParseFile(filePath);

            // Metadata is stamped after parsing. PackagePath stays null for loose files, and all
            // extension fields stay null when no manifest was found.
            file.PackagePath      = packagePath;
            file.IsExternal       = isExternal;
            file.ExtensionId      = manifest?.Id;
            file.ExtensionName    = manifest?.Name;
            file.ExtensionPublisher = manifest?.Publisher;
            file.ExtensionVersion = manifest?.Version;

            return file;
        }
        catch (Exception ex) {
            _logger.LogWarning(ex, "Parse error: {FilePath}", filePath);
            return null;
        }
    }

    // ── Report output ─────────────────────────────────────────────────────────

    private void PrintReport(
        List<AlSourceFile>                   files,
        IReadOnlyList<GraphNode>             nodes,
        IReadOnlyList<GraphEdge>             edges)
    {
        // Logs three sections: per-kind and total counts from the parsed files, node and edge
        // counts from the built graph, and lists of event subscribers and publishers.
        _logger.LogInformation("─────────────────────────────────────────────");
        _logger.LogInformation("PARSING SUMMARY");
        _logger.LogInformation("─────────────────────────────────────────────");

        // Object breakdown
        foreach (var grp in files.SelectMany(f => f.Objects)
            .GroupBy(o => o.Kind)
            .OrderBy(g => g.Key.ToString()))
            _logger.LogInformation("  {Kind,-20} {Count,4}", grp.Key, grp.Count());

        // Totals below are computed straight from the parsed files and do not depend on the graph
        // built in Run.
        int totalObjects = files.SelectMany(f => f.Objects).Count();
        int totalProcs   = files.SelectMany(f => f.Objects).SelectMany(o => o.Procedures).Count();
        int totalTriggers = files.SelectMany(f => f.Objects).SelectMany(o => o.Triggers).Count();
        // Only tables and table extensions contribute fields.
        int totalFields  = files.SelectMany(f => f.Objects)
            .SelectMany(o => o switch {
                TableObject t          => t.Fields,
                TableExtensionObject e => e.Fields,
                _                      => Enumerable.Empty<AlField>()
            })
            .Count();
        // Counts every call recorded on procedures and triggers together, with repeated calls
        // counted each time.
        int totalCalls   = files.SelectMany(f => f.Objects)
            .SelectMany(o => o.Procedures.SelectMany(p => p.Calls)
                              .Concat(o.Triggers.SelectMany(t => t.Calls)))
            .Count();

        _logger.LogInformation("  ─────────────────────────────────────────");
        _logger.LogInformation("  Objects total:   {Count}", totalObjects);
        _logger.LogInformation("  Procedures:      {Count}", totalProcs);
        _logger.LogInformation("  Triggers:        {Count}", totalTriggers);
        _logger.LogInformation("  Fields:          {Count}", totalFields);
        _logger.LogInformation("  Raw calls found: {Count}", totalCalls);

        // Graph summary
        _logger.LogInformation("─────────────────────────────────────────────");
        _logger.LogInformation("GRAPH SUMMARY");
        _logger.LogInformation("─────────────────────────────────────────────");

        // Node counts are grouped by label and edge counts by type, each sorted by key, so the
        // report order is stable between runs.
        foreach (var grp in nodes.GroupBy(n => n.Label).OrderBy(g => g.Key))
            _logger.LogInformation("  {Label,-22} {Count,4} node(s)", grp.Key, grp.Count());

        _logger.LogInformation("  ─────────────────────────────────────────");

        foreach (var grp in edges.GroupBy(e => e.Type).OrderBy(g => g.Key))
            _logger.LogInformation("  {Type,-22} {Count,4} edge(s)", grp.Key, grp.Count());

        _logger.LogInformation("  ─────────────────────────────────────────");
        // Overall totals cover the whole graph, including every label and type listed above.
        _logger.LogInformation("  Total nodes: {N}  Total edges: {E}", nodes.Count, edges.Count);

        // ── Event wiring detail ───────────────────────────────────────────────

        var subscribers = files.SelectMany(f => f.Objects)
            .SelectMany(o => o.Procedures)
            .Where(p => p.EventSubscriber != null)
            .ToList();

        // The subscriber section is printed only when at least one procedure carries
        // EventSubscriber data.
        if (subscribers.Count > 0) {
            _logger.LogInformation("─────────────────────────────────────────────");
            _logger.LogInformation("EVENT SUBSCRIBERS ({Count})", subscribers.Count);
            _logger.LogInformation("─────────────────────────────────────────────");
            foreach (var proc in subscribers) {
                // The Where filter above already excluded procedures without a subscriber, so this
                // value is non-null.
                var sub = proc.EventSubscriber!;
                _logger.LogInformation(
                    "  {Proc} → {ObjType}::{ObjName}.{Event}",
                    proc.Name, sub.ObjectType, sub.ObjectName, sub.EventName);
            }
        }

        var publishers = files.SelectMany(f => f.Objects)
            .SelectMany(o => o.Procedures)
            .Where(p => p.IsEventPublisher)
            .ToList();

        // As with subscribers, the section is omitted when no procedure is flagged as an event
        // publisher.
        if (publishers.Count > 0) {
            _logger.LogInformation("─────────────────────────────────────────────");
            _logger.LogInformation("EVENT PUBLISHERS ({Count})", publishers.Count);
            _logger.LogInformation("─────────────────────────────────────────────");
            foreach (var proc in publishers)
                _logger.LogInformation("  {Proc}", proc.Name);
        }

        _logger.LogInformation("─────────────────────────────────────────────");
        // Final line confirms that the run ended normally and wrote nothing to Neo4j.
        _logger.LogInformation("DRY RUN complete. No data written to Neo4j.");
    }
}
