/*
 * Holds the shared test support: a logger that collects messages, and a Harness that owns a
 * temporary folder and a graph of its own and runs AlIndexer on them. It also has AppPackage,
 * which assembles ZIP and NAVX package bytes in memory, and Sample, which holds the AL objects and
 * writes them as an extension folder. A test writes files through Harness, adds sources to its
 * Config, calls RunAsync, and reads the result through QueryAsync or EdgesAsync.
 */
using System.IO.Compression;
using System.Text;
using BusinessCentralGraphIndexer.Configuration;
using BusinessCentralGraphIndexer.Graph;
using BusinessCentralGraphIndexer.Indexer;
using BusinessCentralGraphIndexer.Neo4j;
using BusinessCentralGraphIndexer.Parsing;
using BusinessCentralGraphIndexer.Sqlite;
using Microsoft.Extensions.Logging;
using Neo4j.Driver;

namespace BusinessCentralGraphIndexer.Tests;

/// <summary>Collects formatted log lines.</summary>
public sealed class ListLogger<T> : ILogger<T>
{
    /// <summary>
    /// Only the formatted message is kept, with no level or event id.
    /// </summary>
    public List<string> Lines { get; } = [];
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    /// <summary>
    /// Every level is enabled, so nothing is filtered out before Log.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Lines.Add(formatter(state, exception));
}

/// <summary>
/// A temp folder and a graph of its own on the Neo4j stand-in; runs AlIndexer joined as Program joins it.
/// </summary>
public sealed class Harness : IDisposable
{
    /// <summary>
    /// A random host per harness gives each harness its own graph and its own graph file, built
    /// from host and port.
    /// </summary>
    private readonly string _host = "t" + Guid.NewGuid().ToString("N");

    public string Root { get; } = Directory.CreateTempSubdirectory("alidx").FullName;
    public IndexerConfiguration Config { get; } = new();
    /// <summary>
    /// Replaced at the start of each RunAsync, so it holds only the latest run's lines.
    /// </summary>
    public ListLogger<AlIndexer> Log { get; private set; } = new();

    public Harness() => Config.Neo4j = new Neo4jConfiguration { Uri = $"bolt://{_host}:7687", Username = "neo4j", Password = "x" };

    /// <summary>The file where the stand-in keeps this harness's graph.</summary>
    public string StandInFile => Path.Combine(Path.GetTempPath(), "neo4j-standin", $"{_host}_7687.json");

    public string Write(string relativePath, string text) => WriteBytes(relativePath, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Creates any missing parent folders and returns the full path, which tests use as the package
    /// path.
    /// </summary>
    public string WriteBytes(string relativePath, byte[] data)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    public void AddSource(string relativePath, SourceKind kind) =>
        Config.Sources.Add(new SourceEntry { Path = Path.Combine(Root, relativePath), Kind = kind });

    /// <summary>
    /// Builds a fresh driver and repository for each run, and the tracker shares that driver. With
    /// a database path, writes also go to SQLite through DualWriteRepository. The repository is
    /// disposed even when the run throws.
    /// </summary>
    public async Task<IndexSummary> RunAsync(string? dualWriteDb = null)
    {
        var driver = GraphDatabase.Driver(Config.Neo4j.Uri, AuthTokens.Basic(Config.Neo4j.Username, Config.Neo4j.Password));
        var neo4j = new Neo4jRepository(driver, new ListLogger<Neo4jRepository>());
        IGraphRepository repository = dualWriteDb is null
            ? neo4j
            : new DualWriteRepository(neo4j, new SqliteRepository(dualWriteDb), new ListLogger<DualWriteRepository>());
        Log = new ListLogger<AlIndexer>();
        try
        {
            var indexer = new AlIndexer(Config, repository, new Neo4jIncrementalTracker(driver, new ListLogger<Neo4jIncrementalTracker>()),
                new AppPackageReader(), Log);
            return await indexer.RunAsync();
        }
        finally { await repository.DisposeAsync(); }
    }

    /// <summary>Runs a read query on the stand-in; each row's values joined by " -> ".</summary>
    public async Task<List<string>> QueryAsync(string cypher)
    {
        var driver = GraphDatabase.Driver(Config.Neo4j.Uri, AuthTokens.Basic("neo4j", "x"));
        var session = driver.AsyncSession();
        // All records are buffered before the session is disposed.
        var records = await (await session.RunAsync(cypher)).ToListAsync();
        await session.DisposeAsync();
        // Values are joined in RETURN column order; a null value joins as an empty string.
        return records.Select(r => string.Join(" -> ", r.Values)).ToList();
    }

    /// <summary>"from -> to" for every relationship of the type.</summary>
    public Task<List<string>> EdgesAsync(string type) =>
        QueryAsync($"MATCH (a)-[:{type}]->(b) RETURN a.nodeId AS from, b.nodeId AS to");

    public void Dispose()
    {
        // Extracted files are read-only, which would make Directory.Delete fail, so their
        // attributes are reset first.
        foreach (var file in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(Root, recursive: true);
        // File.Delete does nothing when the file is absent, as after a dry run.
        File.Delete(StandInFile);
    }
}

/// <summary>Builds .app packages in memory.</summary>
public static class AppPackage
{
    public const string Ns2012 = "http://schemas.microsoft.com/navx/2012/manifest";
    public const string Ns2015 = "http://schemas.microsoft.com/navx/2015/manifest";

    /// <summary>
    /// The archive is disposed before ToArray because disposing it writes the ZIP's central
    /// directory, and leaveOpen keeps the stream readable afterwards.
    /// </summary>
    public static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, data) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(data);
            }
        return ms.ToArray();
    }

    /// <summary>
    /// The entry is always named NavxManifest.xml, and Ns2012 is the default namespace; the values
    /// are placed in the XML without escaping.
    /// </summary>
    public static (string, byte[]) Manifest(string id, string name, string version, string ns = Ns2012) =>
        ("NavxManifest.xml", Encoding.UTF8.GetBytes(
            $"<Package xmlns=\"{ns}\"><App Id=\"{id}\" Name=\"{name}\" Publisher=\"Contoso\" Version=\"{version}\" /></Package>"));

    public static (string, byte[]) Source(string name, string text) => (name, Encoding.UTF8.GetBytes(text));

    /// <summary>Wraps an inner ZIP in the 40-byte NAVX header.</summary>
    public static byte[] Navx(byte[] inner)
    {
        // Header layout: magic (4 bytes), header length 40 (4), the value 2 (4), 16 zero bytes,
        // inner length as a long (8) and the magic again (4), giving 40 bytes, all written
        // little-endian by BinaryWriter.
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("NAVX"));
        w.Write(40u);
        w.Write(2u);
        w.Write(new byte[16]);
        w.Write((long)inner.Length);
        w.Write(Encoding.ASCII.GetBytes("NAVX"));
        w.Write(inner);
        return ms.ToArray();
    }

    /// <summary>A NAVX package with a manifest and one codeunit per name.</summary>
    public static byte[] Codeunits(string id, string name, string version, params string[] codeunits) =>
        Navx(Zip([Manifest(id, name, version), .. codeunits.Select((c, i) =>
            Source($"src/{c}.al", $"codeunit {50200 + i} \"{c}\" {{ procedure Run() begin end; }}"))]));
}

/// <summary>A small extension touching every kind of edge.</summary>
public static class Sample
{
    public const string Table = """
        table 50100 "Loyalty Customer"
        {
            fields
            {
                field(1; "No."; Code[20]) { }
                field(2; Points; Integer)
                {
                    trigger OnValidate()
                    begin
                        if Points < 0 then Error('Negative');
                    end;
                }
            }
            keys { key(PK; "No.") { Clustered = true; } }
            procedure AddPoints(Amount: Integer)
            begin
                Points += Amount;
            end;
        }
        """;

    /// <summary>
    /// SourceTable gives Rec its table, so OnOpenPage's Rec.Points and Rec.AddPoints resolve to it.
    /// </summary>
    public const string Page = """
        page 50103 "Loyalty Card"
        {
            SourceTable = "Loyalty Customer";
            layout { area(Content) { field("No."; Rec."No.") { } } }
            trigger OnOpenPage()
            begin
                if Rec.Points > 100 then Message('Gold');
                Rec.AddPoints(10);
            end;
        }
        """;

    /// <summary>
    /// Calculate calls the table through the global Cust and raises the local integration event.
    /// </summary>
    public const string Codeunit = """
        codeunit 50113 "Bonus Calc"
        {
            var
                Cust: Record "Loyalty Customer";

            procedure Calculate(Amount: Integer)
            begin
                Cust.AddPoints(Amount);
                OnAfterCalculate(Amount);
            end;

            [IntegrationEvent(false, false)]
            local procedure OnAfterCalculate(var Result: Integer)
            begin
            end;
        }
        """;

    /// <summary>
    /// The attribute subscribes to Bonus Calc's OnAfterCalculate; the body writes a table field and
    /// runs a page.
    /// </summary>
    public const string Subscriber = """
        codeunit 50114 "Bonus Subscriber"
        {
            [EventSubscriber(ObjectType::Codeunit, Codeunit::"Bonus Calc", 'OnAfterCalculate', '', false, false)]
            local procedure HandleCalc(var Result: Integer)
            var
                Cust: Record "Loyalty Customer";
                Calc: Codeunit "Bonus Calc";
                Card: Page "Loyalty Card";
            begin
                Cust.Points := Result;
                Card.Run();
            end;
        }
        """;

    public const string Extension = """
        tableextension 50101 "Loyalty Cust Ext" extends "Loyalty Customer"
        {
            fields { field(50100; Tier; Code[10]) { } }
        }
        """;

    /// <summary>Writes the extension under folder/src with its app.json in folder.</summary>
    public static void Write(Harness h, string folder)
    {
        // app.json sits in the folder and the five sources in folder/src, so a source added at
        // either level can find app.json.
        h.Write($"{folder}/app.json", """{ "id": "11111111-0000-0000-0000-000000000001", "name": "Loyalty", "publisher": "Contoso", "version": "1.0.0.0" }""");
        h.Write($"{folder}/src/Table.al", Table);
        h.Write($"{folder}/src/Page.al", Page);
        h.Write($"{folder}/src/Codeunit.al", Codeunit);
        h.Write($"{folder}/src/Subscriber.al", Subscriber);
        h.Write($"{folder}/src/Extension.al", Extension);
    }
}
