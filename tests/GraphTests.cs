/*
 * Checks the symbol table, the symbol resolver and the graph builder. AL text is passed through
 * the lexer and the parser into an AlSourceFile, which is registered in a SymbolTable. The tests
 * then either query the table and the resolver directly, or hand both to GraphBuilder and compare
 * node ids and "from -> to" edge strings. Node ids nest under their object, as in
 * Table:50100:Loyalty Customer:F:Points.
 */
using BusinessCentralGraphIndexer.Analysis;
using BusinessCentralGraphIndexer.Graph;
using BusinessCentralGraphIndexer.Graph.Model;
using BusinessCentralGraphIndexer.Parsing;
using BusinessCentralGraphIndexer.Parsing.Ast;
using BusinessCentralGraphIndexer.Parsing.Lexer;

namespace BusinessCentralGraphIndexer.Tests;

public sealed class SymbolTests
{
    /// <summary>
    /// Lexes, tokenizes and parses one source string; the path defaults to "x.al" when a test does
    /// not need to tell files apart.
    /// </summary>
    private static AlSourceFile File(string source, string path = "x.al") =>
        new AlParser(new AlLexer(source).Tokenize()).ParseFile(path);

    [Fact]
    public void TableResolvesByKindNameAndIdAndKeepsTheFirstOfTwo()
    {
        // Two tables share a name but have ids 50100 and 50199 and come from different files, and
        // the interface has no number at all.
        var table = new SymbolTable();
        table.RegisterFile(File(Sample.Table, "a.al"));
        table.RegisterFile(File(Sample.Table.Replace("50100", "50199"), "b.al"));
        table.RegisterFile(File("interface Loyalty { }"));

        // The lookup ignores case and accepts the quoted spelling, and it returns the copy
        // registered first (50100), not the later 50199.
        Assert.Equal(50100, table.ResolveByName(AlObjectKind.Table, "\"LOYALTY customer\"")!.ObjectId);
        // The kind is part of the key, so the same name asked for as a Page finds nothing.
        Assert.Null(table.ResolveByName(AlObjectKind.Page, "Loyalty Customer"));
        // The second copy is reachable by its own id only.
        Assert.Equal(50199, table.ResolveById(AlObjectKind.Table, 50199)!.ObjectId);
        // The interface was parsed without an id, so asking for id 0 does not reach it.
        Assert.Null(table.ResolveById(AlObjectKind.Interface, 0));
        // All keeps every registered object, the duplicate name included.
        Assert.Equal(3, table.All.Count);
    }

    [Fact]
    public void ResolverMapsObjectTypesAndEventSubscribers()
    {
        var table = new SymbolTable();
        // Both objects go into one file, so the codeunit's Record variable can resolve to the
        // table.
        table.RegisterFile(File(Sample.Table + Sample.Codeunit));
        var resolver = new SymbolResolver(table);

        // The type name is matched without regard to case: "record" selects tables, and the
        // subtype names the table.
        Assert.Equal("Loyalty Customer", resolver.ResolveTypeRef(new AlTypeRef { TypeName = "record", SubTypeName = "Loyalty Customer" })!.Name);
        Assert.Null(resolver.ResolveTypeRef(new AlTypeRef { TypeName = "Record" }));
        // The kind comes from the type name, so an Enum of the table's name resolves to nothing.
        Assert.Null(resolver.ResolveTypeRef(new AlTypeRef { TypeName = "Enum", SubTypeName = "Loyalty Customer" }));

        // The event name is given in lower case and still finds OnAfterCalculate; the result
        // deconstructs into the target object and the target procedure.
        var (target, proc) = resolver.ResolveEventSubscriber(new AlEventSubscriberAttribute
            { ObjectType = "Codeunit", ObjectName = "Bonus Calc", EventName = "onaftercalculate" });
        Assert.Equal(("Bonus Calc", "OnAfterCalculate"), (target!.Name, proc!.Name));
        // The object is found, but no procedure has the event's name, so only TargetProcedure is
        // null.
        Assert.Null(resolver.ResolveEventSubscriber(new AlEventSubscriberAttribute
            { ObjectType = "Codeunit", ObjectName = "Bonus Calc", EventName = "Missing" }).TargetProcedure);
        // XmlPort does not map to the codeunit of that name, so even the object is null.
        Assert.Null(resolver.ResolveEventSubscriber(new AlEventSubscriberAttribute
            { ObjectType = "XmlPort", ObjectName = "Bonus Calc" }).TargetObject);
    }
}

public sealed class GraphBuilderTests
{
    /// <summary>
    /// Sets ExtensionId before registering, so a package node can be built for it; returns the
    /// builder's node and edge lists unchanged.
    /// </summary>
    private static (IReadOnlyList<GraphNode> Nodes, IReadOnlyList<GraphEdge> Edges) Build(string source, string? extensionId = null)
    {
        var file = new AlParser(new AlLexer(source).Tokenize()).ParseFile("x.al");
        file.ExtensionId = extensionId;
        var table = new SymbolTable();
        table.RegisterFile(file);
        return new GraphBuilder(table, new SymbolResolver(table)).Build();
    }

    /// <summary>
    /// Keeps the builder's order and any duplicates, so assertions can also check order and
    /// repeats.
    /// </summary>
    private static List<string> Edges(IReadOnlyList<GraphEdge> edges, string type) =>
        edges.Where(e => e.Type == type).Select(e => $"{e.FromNodeId} -> {e.ToNodeId}").ToList();

    [Fact]
    public void NodeIdsNestUnderTheirObject()
    {
        var (nodes, edges) = Build(Sample.Table + Sample.Page, "ext-1");
        const string table = "Table:50100:Loyalty Customer";

        // Order traced: the package, then each object followed by its fields, each field's
        // triggers (nested under the field id) and its procedures, then the page and its trigger.
        // The page's layout field makes no node.
        Assert.Equal(
            ["AppPackage:ext-1", table, table + ":F:No.", table + ":F:Points", table + ":F:Points:T:OnValidate", table + ":P:AddPoints",
             "Page:50103:Loyalty Card", "Page:50103:Loyalty Card:T:OnOpenPage"],
            nodes.Select(n => n.NodeId));
        // "No." is the field named in the key, so it alone is primary.
        Assert.Equal([true, false], nodes.Where(n => n.Label == NodeLabels.Field).Select(n => n.Properties["isPrimaryKey"]));
        Assert.Equal([table + " -> AppPackage:ext-1", "Page:50103:Loyalty Card -> AppPackage:ext-1"], Edges(edges, "BELONGS_TO"));
        // A field trigger's HAS_TRIGGER edge starts at the table, not at the field that owns it.
        Assert.Equal([table + " -> " + table + ":F:Points:T:OnValidate", "Page:50103:Loyalty Card -> Page:50103:Loyalty Card:T:OnOpenPage"],
            Edges(edges, "HAS_TRIGGER"));
        // Without an extension id there is no package node and so no BELONGS_TO edge.
        Assert.Empty(Edges(Build(Sample.Table).Edges, "BELONGS_TO"));
    }

    [Fact]
    public void CallsResolveLocallyThroughVariablesOrFallBackToAUsesEdge()
    {
        var (nodes, edges) = Build(Sample.Table + Sample.Page + Sample.Codeunit + Sample.Subscriber);
        const string calc = "Codeunit:50113:Bonus Calc";
        const string handle = "Codeunit:50114:Bonus Subscriber:P:HandleCalc";

        // Rec.AddPoints resolves through the page's source table, Cust.AddPoints resolves through
        // the global variable, and the bare OnAfterCalculate call lands in its own codeunit.
        Assert.Equal(["Page:50103:Loyalty Card:T:OnOpenPage -> Table:50100:Loyalty Customer:P:AddPoints",
             calc + ":P:Calculate -> Table:50100:Loyalty Customer:P:AddPoints", calc + ":P:Calculate -> " + calc + ":P:OnAfterCalculate"],
            Edges(edges, "CALLS"));
        // HandleCalc has two USES_PAGE edges to the same page, and the repeat is kept.
        Assert.Equal([handle + " -> Page:50103:Loyalty Card", handle + " -> Page:50103:Loyalty Card"], Edges(edges, "USES_PAGE"));
        // The method property comes from Card.Run(), which names no procedure of the page.
        Assert.Equal("Run", edges.Last(e => e.Type == "USES_PAGE").Properties["method"]);
        // A global variable ties the edge to the codeunit node, while HandleCalc's local Cust ties
        // it to the procedure node.
        Assert.Equal([calc + " -> Table:50100:Loyalty Customer", handle + " -> Table:50100:Loyalty Customer"],
            Edges(edges, "USES_TABLE").Where(e => e.StartsWith("Codeunit")));
        // The subscription edge carries the subscriber procedure's start line.
        Assert.Equal(nodes.Single(n => n.NodeId == handle).Properties["startLine"], edges.Single(e => e.Type == "SUBSCRIBES_TO").Properties["line"]);
        Assert.Equal([calc + " -> " + calc + ":P:OnAfterCalculate"], Edges(edges, "PUBLISHES"));
    }

    [Fact]
    public void FieldAccessesUseLocalsOrTheImplicitRecordAndCollapseRepeats()
    {
        // Rec is the extended table, Other is a local record of it, and Unknown is declared
        // nowhere.
        var (_, edges) = Build(Sample.Table + """
            tableextension 50101 "Cust Ext" extends "Loyalty Customer"
            {
                trigger OnAfterInsert()
                var
                    Other: Record "Loyalty Customer";
                begin
                    Rec.Points := 1;
                    Other.Points := Rec.Points + Rec.Points;
                    Unknown.Points := 2;
                end;
            }
            """);
        const string trigger = "TableExtension:50101:Cust Ext:T:OnAfterInsert";
        const string points = "Table:50100:Loyalty Customer:F:Points";

        // Two writes reach the same field but collapse into one edge, and the write through
        // Unknown resolves to nothing.
        Assert.Equal([trigger + " -> " + points], Edges(edges, "MODIFIES"));
        // Both reads on the right-hand side also collapse into one edge.
        Assert.Equal([trigger + " -> " + points], Edges(edges, "READS"));
        Assert.Equal(["TableExtension:50101:Cust Ext -> Table:50100:Loyalty Customer"], Edges(edges, "EXTENDS"));
    }
}
