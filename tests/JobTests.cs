/*
 * Runs the whole indexer, as Harness wires it, against folders and packages written under a
 * temporary root, then reads the resulting graph back with Cypher. Repeated RunAsync calls on one
 * Harness share a graph, which exercises skipping, replacing and removing files tracked by
 * IndexedFile hashes. The dry-run test uses DryRunIndexer and only checks its log lines.
 */
using BusinessCentralGraphIndexer.Configuration;
using BusinessCentralGraphIndexer.Indexer;
using BusinessCentralGraphIndexer.Parsing;
using BusinessCentralGraphIndexer.Sqlite;
using static BusinessCentralGraphIndexer.Tests.AppPackage;

namespace BusinessCentralGraphIndexer.Tests;

/// <summary>One test for each job the program offers, run as the start joins its classes.</summary>
public sealed class JobTests
{
    /// <summary>
    /// Node ids built from Sample's table and page.
    /// </summary>
    private const string Table = "Table:50100:Loyalty Customer";
    private const string Page = "Page:50103:Loyalty Card";

    [Fact]
    public async Task IndexingAnAlFolderWritesNodesEdgesHashesAndConstraints()
    {
        using var h = new Harness();
        Sample.Write(h, "app");
        // The source is app/src, while app.json sits one folder above it; its id still appears as
        // the package node below.
        h.AddSource("app/src", SourceKind.AlFolder);

        var summary = await h.RunAsync();

        Assert.Empty(summary.Warnings);
        var nodes = await h.QueryAsync("MATCH (n) RETURN n.nodeId AS id");
        Assert.Contains(Table, nodes);
        Assert.Contains(Table + ":F:Points", nodes);
        Assert.Contains(Table + ":F:Points:T:OnValidate", nodes);
        Assert.Contains("Codeunit:50113:Bonus Calc:P:Calculate", nodes);
        Assert.Contains(Page + ":T:OnOpenPage", nodes);
        Assert.Contains("AppPackage:11111111-0000-0000-0000-000000000001", nodes);
        // One IndexedFile per .al file (five), so app.json is not counted.
        Assert.Equal(5, (await h.QueryAsync("MATCH (f:IndexedFile) RETURN f.hash AS hash")).Count);
        Assert.Contains($"{Page} -> {Table}", await h.EdgesAsync("USES_TABLE"));
        // Rec.Points in OnOpenPage reaches the table field through the page's SourceTable.
        Assert.Contains($"{Page}:T:OnOpenPage -> {Table}:F:Points", await h.EdgesAsync("READS"));
        Assert.Contains($"Codeunit:50114:Bonus Subscriber:P:HandleCalc -> {Table}:F:Points", await h.EdgesAsync("MODIFIES"));
        Assert.Contains("Codeunit:50113:Bonus Calc:P:Calculate -> Codeunit:50113:Bonus Calc:P:OnAfterCalculate", await h.EdgesAsync("CALLS"));
        Assert.Contains($"{Page}:T:OnOpenPage -> {Table}:P:AddPoints", await h.EdgesAsync("CALLS"));
        Assert.Contains($"TableExtension:50101:Loyalty Cust Ext -> {Table}", await h.EdgesAsync("EXTENDS"));
        Assert.Contains("Codeunit:50114:Bonus Subscriber:P:HandleCalc -> Codeunit:50113:Bonus Calc:P:OnAfterCalculate", await h.EdgesAsync("SUBSCRIBES_TO"));
        // These edge types are only checked for presence.
        foreach (var type in new[] { "BELONGS_TO", "HAS_FIELD", "HAS_PROCEDURE", "HAS_TRIGGER", "USES_CODEUNIT", "USES_PAGE", "PUBLISHES" })
            Assert.NotEmpty(await h.EdgesAsync(type));
        // The graph file named by StandInFile must mention IndexedFile.filePath, which the test
        // name ties to the constraints written.
        var standIn = File.ReadAllText(h.StandInFile);
        Assert.Contains("IndexedFile.filePath", standIn);
    }

    [Fact]
    public async Task ReindexSkipsUnchangedFilesReplacesAChangedOneKeepingItsEdgesAndRemovesADeletedOne()
    {
        using var h = new Harness();
        Sample.Write(h, "app");
        h.AddSource("app/src", SourceKind.AlFolder);
        await h.RunAsync();

        // Nothing changed, so the second run indexes nothing; h.Log holds only this run's lines.
        await h.RunAsync();
        Assert.Contains("Nothing to index. Graph is up to date.", h.Log.Lines);

        // Renaming the trigger changes the page file's content and so its hash.
        h.Write("app/src/Page.al", Sample.Page.Replace("OnOpenPage", "OnAfterGetRecord"));
        File.Delete(Path.Combine(h.Root, "app/src/Extension.al"));
        await h.RunAsync();

        var triggers = await h.QueryAsync("MATCH (t:Trigger) RETURN t.nodeId AS id");
        // The changed file's old nodes are removed rather than left beside the new ones.
        Assert.DoesNotContain(Page + ":T:OnOpenPage", triggers);
        Assert.Contains(Page + ":T:OnAfterGetRecord", triggers);
        // The changed page still points at the unchanged table.
        Assert.Contains($"{Page} -> {Table}", await h.EdgesAsync("USES_TABLE"));
        // Edges from the replaced file to the unchanged table are rebuilt.
        Assert.Contains($"{Page}:T:OnAfterGetRecord -> {Table}:F:Points", await h.EdgesAsync("READS"));
        Assert.Empty(await h.QueryAsync("MATCH (n:TableExtension) RETURN n.nodeId AS id"));
        // Five files minus the deleted Extension.al leave four.
        Assert.Equal(4, (await h.QueryAsync("MATCH (f:IndexedFile) RETURN f.filePath AS path")).Count);
    }

    [Fact]
    public async Task IndexingPackageFoldersReadsEachFormatKeepsTheHighestCopyAndReplacesAChangedPackage()
    {
        using var h = new Harness();
        // A NAVX-wrapped package at version 1.0.0.0.
        h.WriteBytes("apps/navx.app", Codeunits("aaaaaaaa-0000-0000-0000-000000000001", "Navx App", "1.0.0.0", "NavxCu"));
        // A bare ZIP with no NAVX header, using the Ns2015 manifest namespace.
        h.WriteBytes("apps/plain.app", Zip(Manifest("aaaaaaaa-0000-0000-0000-000000000002", "Plain App", "2.0.0.0", Ns2015),
            Source("Plain.al", "codeunit 50300 PlainCu { }")));
        // The ready-to-run manifest names the embedded app with %20 for the space; NestedCu inside
        // "Inner App.app" is what gets indexed.
        h.WriteBytes("apps/rtr.app", Zip(Manifest("aaaaaaaa-0000-0000-0000-000000000003", "Rtr App", "1.0.0.0"),
            Source("readytorunappmanifest.json", """{ "EmbeddedAppFileName": "Inner%20App.app" }"""),
            ("Inner App.app", Codeunits("aaaaaaaa-0000-0000-0000-000000000003", "Rtr App", "1.0.0.0", "NestedCu"))));
        // A NAVX-wrapped body the reader does not accept as a package, so it adds no codeunit.
        h.WriteBytes("apps/runtime.app", Navx([0x2E, 0x4E, 0x45, 0x41, 0, 0, 0, 1, 9, 9]));
        h.WriteBytes("apps/broken.app", [1, 2, 3, 4, 5]);
        // An older copy with the same id in a second source folder.
        h.WriteBytes("old/navx.app", Codeunits("aaaaaaaa-0000-0000-0000-000000000001", "Navx App", "0.9.0.0", "OldCu"));
        h.AddSource("apps", SourceKind.AppPackagesFolder);
        h.AddSource("old", SourceKind.AppPackagesFolder);
        h.Config.ExtractedSourcesPath = Path.Combine(h.Root, "extracted");

        var summary = await h.RunAsync();

        // The lower copy is dropped with a warning that names the version kept.
        Assert.Contains(summary.Warnings, w => w.Contains("Multiple copies of 'Navx App'") && w.Contains("Using highest version 1.0.0.0"));
        var codeunits = await h.QueryAsync("MATCH (c:Codeunit) RETURN c.name AS name");
        Assert.Equal(["NavxCu", "NestedCu", "PlainCu"], codeunits.Order());
        // Extracted sources go under a "Publisher_Name_Version" folder built from the manifest.
        var extracted = Path.Combine(h.Root, "extracted", "Contoso_Navx App_1.0.0.0", "src", "NavxCu.al");
        // Extracted files are read-only; Harness.Dispose clears that before deleting.
        Assert.True(File.GetAttributes(extracted).HasFlag(FileAttributes.ReadOnly));

        h.WriteBytes("apps/navx.app", Codeunits("aaaaaaaa-0000-0000-0000-000000000001", "Navx App", "1.1.0.0", "NewCu"));
        await h.RunAsync();

        codeunits = await h.QueryAsync("MATCH (c:Codeunit) RETURN c.name AS name");
        Assert.Equal(["NestedCu", "NewCu", "PlainCu"], codeunits.Order());
    }

    [Fact]
    public void DryRunReportsParsingGraphAndEventsWithoutNeo4j()
    {
        using var h = new Harness();
        Sample.Write(h, "app");
        h.AddSource("app", SourceKind.AlFolder);
        var log = new ListLogger<DryRunIndexer>();

        // Runs synchronously with no repository or tracker, so no graph is written.
        new DryRunIndexer(h.Config, new AppPackageReader(), log).Run();

        Assert.Contains("PARSING SUMMARY", log.Lines);
        Assert.Contains("  Objects total:   5", log.Lines);
        Assert.Contains("GRAPH SUMMARY", log.Lines);
        // The 15 nodes are the package node, plus 5 for the table, 2 for the page, 3 for Bonus
        // Calc, 2 for the subscriber and 2 for the extension.
        Assert.Contains("  Total nodes: 15  Total edges: 28", log.Lines);
        Assert.Contains("EVENT SUBSCRIBERS (1)", log.Lines);
        Assert.Contains("  HandleCalc → Codeunit::Bonus Calc.OnAfterCalculate", log.Lines);
        Assert.Contains("EVENT PUBLISHERS (1)", log.Lines);
        Assert.Contains("  OnAfterCalculate", log.Lines);
        // No graph file was created, because nothing connected to the graph.
        Assert.False(File.Exists(h.StandInFile));
    }

    [Fact]
    public async Task DualWriteMirrorsEveryWriteIntoSqlite()
    {
        using var h = new Harness();
        Sample.Write(h, "app");
        h.AddSource("app", SourceKind.AlFolder);
        var db = Path.Combine(h.Root, "graph.db");

        // A database path makes Harness wrap the graph writes in a DualWriteRepository.
        await h.RunAsync(db);
        h.Write("app/src/Page.al", Sample.Page.Replace("OnOpenPage", "OnAfterGetRecord"));
        // The second run's replacement of the page file also has to reach SQLite.
        await h.RunAsync(db);

        await using var sqlite = new SqliteRepository(db);
        // Rows with no nodeId join to an empty string and are left out of the count.
        var nodes = (await h.QueryAsync("MATCH (n) RETURN n.nodeId AS id")).Count(id => id != "");
        var edges = (await h.QueryAsync("MATCH (a)-[r]->(b) RETURN a.nodeId AS id")).Count;
        // Both stores must hold the same node and edge totals after the rerun.
        Assert.Equal((nodes, edges), sqlite.GetCounts());
    }

    [Fact]
    public async Task WarningsAreReturnedForNoSourcesMissingPathsAndDeletedPackagesWithoutId()
    {
        using var h = new Harness();
        // With no sources the run returns just this warning.
        Assert.Equal(["No sources configured."], (await h.RunAsync()).Warnings);

        // The package's manifest id is empty.
        h.WriteBytes("apps/anon.app", Codeunits("", "Anon", "1.0.0.0", "AnonCu"));
        h.AddSource("apps", SourceKind.AppPackagesFolder);
        h.AddSource("missing", SourceKind.AlFolder);
        // The first run stores the package; its warnings are not checked.
        await h.RunAsync();
        File.Delete(Path.Combine(h.Root, "apps/anon.app"));

        var warnings = (await h.RunAsync()).Warnings;

        // The missing folder warns again on this run, and the deleted package cannot be removed by
        // id because none was stored.
        Assert.Equal(2, warnings.Count);
        Assert.StartsWith("Source path not found, skipped:", warnings[0]);
        Assert.StartsWith("Deleted .app package had no stored extensionId", warnings[1]);
    }
}
