/*
 * Drives AppPackageReader directly on NAVX, bare ZIP, ready-to-run and unreadable packages built
 * in memory by AppPackage and written under a Harness root. The last test runs the full indexer to
 * check extraction, the skipping of unchanged packages and removal after deletion.
 */
using System.Text;
using BusinessCentralGraphIndexer.Configuration;
using BusinessCentralGraphIndexer.Parsing;
using static BusinessCentralGraphIndexer.Tests.AppPackage;

namespace BusinessCentralGraphIndexer.Tests;

public sealed class PackageTests
{
    /// <summary>
    /// xUnit makes a new class instance per test, so each test gets its own reader.
    /// </summary>
    private readonly AppPackageReader _reader = new();

    [Fact]
    public void ReaderReadsManifestsAndSourcesOfNavxPlainAndReadyToRunPackages()
    {
        using var h = new Harness();
        var navx = h.WriteBytes("navx.app", Codeunits("id-1", "Navx", "1.2.3.4", "A", "B"));
        // The readme.txt entry is not an .al file and must be ignored.
        var plain = h.WriteBytes("plain.app", Zip(Manifest("id-2", "Plain", "2.0.0.0", Ns2015), Source("x/C.al", "codeunit 1 C { }"), Source("x/readme.txt", "")));
        // The outer package has no manifest of its own and carries Outer.al beside the embedded
        // "in ner.app".
        var rtr = h.WriteBytes("rtr.app", Zip(Source("readytorunappmanifest.json", """{ "EmbeddedAppFileName": "in%20ner.app" }"""),
            Source("Outer.al", "codeunit 2 Outer { }"), ("in ner.app", Codeunits("id-3", "Inner", "1.0.0.0", "Nested"))));

        var manifest = _reader.ReadManifest(navx);
        // The publisher comes from the fixed value that Manifest writes.
        Assert.Equal(("id-1", "Navx", "Contoso", "1.2.3.4"), (manifest.Id, manifest.Name, manifest.Publisher, manifest.Version));
        Assert.Equal("id-2", _reader.ReadManifest(plain).Id);
        // Paths are the entry names inside the package, in order.
        Assert.Equal(["src/A.al", "src/B.al"], _reader.ReadAlFiles(navx).Select(f => f.Path));
        Assert.Equal(["x/C.al"], _reader.ReadAlFiles(plain).Select(f => f.Path));
        // Only the embedded package's source is returned; the outer Outer.al is not.
        Assert.Equal(["src/Nested.al"], _reader.ReadAlFiles(rtr).Select(f => f.Path));
    }

    [Fact]
    public void ReaderRejectsRuntimeNewerAndUnreadablePackagesWithAFallbackManifest()
    {
        using var h = new Harness();
        var runtime = h.WriteBytes("runtime.app", Navx([0x2E, 0x4E, 0x45, 0x41, 0, 0, 0, 1]));
        var newer = Navx(Zip(Manifest("id-1", "Newer", "1.0.0.0")));
        // Byte 8 is the low byte of the uint that Navx writes as 2; setting it to 3 makes the
        // package a newer one that the reader turns down.
        newer[8] = 3;
        var newerPath = h.WriteBytes("newer.app", newer);
        // The 40-byte header survives, but the ZIP after it is cut short.
        var truncated = h.WriteBytes("truncated.app", Codeunits("id-1", "Cut", "1.0.0.0", "A")[..60]);
        var text = h.WriteBytes("text.app", Encoding.UTF8.GetBytes("not a package"));

        foreach (var path in new[] { runtime, newerPath, truncated, text })
        {
            Assert.False(_reader.IsZipPackage(path));
            Assert.Empty(_reader.ReadAlFiles(path));
            // Each failure yields an empty id and the file name without its extension as the name.
            Assert.Equal(("", Path.GetFileNameWithoutExtension(path)), (_reader.ReadManifest(path).Id, _reader.ReadManifest(path).Name));
        }
    }

    [Fact]
    public void AppJsonIsFoundUpToTwoFoldersAbove()
    {
        using var h = new Harness();
        h.Write("app/app.json", """{ "id": "id-1", "name": "App", "publisher": "Contoso", "version": "1.0.0.0" }""");
        h.Write("bad/app.json", "{ not json");
        Directory.CreateDirectory(Path.Combine(h.Root, "app/a/b/c"));

        // From app/a/b, app.json is two levels up and is found.
        Assert.Equal("App", _reader.TryReadAppJson(Path.Combine(h.Root, "app/a/b"))!.Name);
        // From app/a/b/c it is three levels up, so nothing is found.
        Assert.Null(_reader.TryReadAppJson(Path.Combine(h.Root, "app/a/b/c")));
        // Malformed JSON gives null rather than an exception.
        Assert.Null(_reader.TryReadAppJson(Path.Combine(h.Root, "bad")));
    }

    [Fact]
    public async Task PackagesAreSkippedWhenUnchangedExtractedInsideTheirFolderAndRemovedWhenDeleted()
    {
        using var h = new Harness();
        // The "../Escape.al" entry points outside any extraction folder.
        var app = h.WriteBytes("apps/p.app", Navx(Zip(Manifest("id-9", "P", "1.0.0.0"),
            Source("src/In.al", "codeunit 50400 InCu { }"), Source("../Escape.al", "codeunit 50401 EscapeCu { }"))));
        h.AddSource("apps", SourceKind.AppPackagesFolder);
        h.Config.ExtractedSourcesPath = Path.Combine(h.Root, "out");

        await h.RunAsync();

        // The escaping entry is not written out next to the extracted folder.
        Assert.False(File.Exists(Path.Combine(h.Root, "out", "Escape.al")));
        var paths = await h.QueryAsync("MATCH (c:Codeunit) RETURN c.name AS name, c.filePath AS path");
        // EscapeCu keeps a path into the package after "!", while InCu points at its extracted
        // copy.
        Assert.Equal([$"EscapeCu -> {app}!../Escape.al", $"InCu -> {Path.Combine(h.Root, "out", "Contoso_P_1.0.0.0", "src", "In.al")}"], paths.Order());

        await h.RunAsync();
        Assert.Contains("Nothing to index. Graph is up to date.", h.Log.Lines);

        File.Delete(app);
        await h.RunAsync();
        // Deleting the package removes its nodes, found by extensionId, and its IndexedFile
        // record.
        Assert.Empty(await h.QueryAsync("MATCH (n {extensionId: 'id-9'}) RETURN n.nodeId AS id"));
        Assert.Empty(await h.QueryAsync("MATCH (f:IndexedFile) RETURN f.filePath AS path"));
    }
}
