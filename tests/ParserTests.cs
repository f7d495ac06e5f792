/*
 * Checks that the lexer turns AL text into typed tokens with values and positions. Also checks
 * that the parser builds objects with their fields, keys, triggers, procedures, variables, calls
 * and field accesses. Sources come from Sample or inline text, pass through AlLexer.Tokenize and
 * then AlParser.ParseFile, and results are read from the returned AlSourceFile. Section blocks
 * such as layout, dataset and fieldgroups are expected to be skipped without losing the members
 * that follow them.
 */
using BusinessCentralGraphIndexer.Parsing;
using BusinessCentralGraphIndexer.Parsing.Ast;
using BusinessCentralGraphIndexer.Parsing.Lexer;

namespace BusinessCentralGraphIndexer.Tests;

public sealed class LexerTests
{
    [Fact]
    public void TokensCarryTypeTextAndPosition()
    {
        // Both comment forms are dropped, a quoted identifier comes out as a StringLiteral, and
        // "1..10" splits into integer, DotDot and integer.
        var tokens = new AlLexer("Rec.\"No.\" := 'it''s';\r\n  // note\n /* a\n b */ x::y <> 1..10 1.5 \"a\"\"b\" BEGIN").Tokenize();

        Assert.Equal(
            [TokenType.Identifier, TokenType.Dot, TokenType.StringLiteral, TokenType.Assign, TokenType.StringLiteral, TokenType.Semicolon,
             TokenType.Identifier, TokenType.DoubleColon, TokenType.Identifier, TokenType.NotEquals, TokenType.IntegerLiteral,
             TokenType.DotDot, TokenType.IntegerLiteral, TokenType.IntegerLiteral, TokenType.StringLiteral, TokenType.Begin, TokenType.Eof],
            tokens.Select(t => t.Type));
        Assert.Equal("No.", tokens[2].Value);
        // Doubled quote marks inside a literal collapse to one.
        Assert.Equal("it's", tokens[4].Value);
        // "1.5" is kept as one IntegerLiteral token holding its full text.
        Assert.Equal("1.5", tokens[13].Value);
        Assert.Equal("a\"b", tokens[14].Value);
        // BEGIN becomes the Begin keyword but keeps its original case as its value.
        Assert.Equal("BEGIN", tokens[15].Value);
        Assert.Equal((4, 7), (tokens[6].Line, tokens[6].Column));
    }
}

public sealed class ParserTests
{
    private static AlSourceFile Parse(string source) => new AlParser(new AlLexer(source).Tokenize()).ParseFile("x.al");

    /// <summary>
    /// Fails unless the source holds exactly one object, and that object is of type T.
    /// </summary>
    private static T Single<T>(string source) where T : AlObject => Assert.IsType<T>(Assert.Single(Parse(source).Objects));

    [Fact]
    public void TableGivesFieldsPrimaryKeyFieldTriggersAndProcedures()
    {
        var table = Single<TableObject>(Sample.Table);

        Assert.Equal((50100, "Loyalty Customer", 1, 19), (table.ObjectId, table.Name, table.StartLine, table.EndLine));
        Assert.Equal(["No.", "Points"], table.Fields.Select(f => f.Name));
        // Code[20] splits into the type name and its bracket parameter, kept as the string "20".
        Assert.Equal(("Code", "20"), (table.Fields[0].DataType.TypeName, table.Fields[0].DataType.Parameter));
        Assert.Equal("OnValidate", Assert.Single(table.Fields[1].Triggers).Name);
        // Taken from the "No." field named in key PK.
        Assert.Equal(["No."], table.PrimaryKeyFields);
        Assert.Equal("AddPoints", Assert.Single(table.Procedures).Name);
    }

    [Fact]
    public void ProcedureGivesModifiersAttributesVariablesCallsAndFieldAccesses()
    {
        var codeunit = Single<CodeunitObject>(Sample.Codeunit);
        var calc = codeunit.Procedures[0];
        var publisher = codeunit.Procedures[1];

        Assert.Equal(("Cust", "Record", "Loyalty Customer"), (codeunit.Variables[0].Name, codeunit.Variables[0].DataType.TypeName, codeunit.Variables[0].DataType.SubTypeName));
        // The call without a receiver has a null Receiver.
        Assert.Equal([("Cust", "AddPoints"), (null, "OnAfterCalculate")], calc.Calls.Select(c => (c.Receiver, c.MethodName)));
        // Both the local modifier and the IntegrationEvent attribute are recorded.
        Assert.True(publisher.IsLocal && publisher.IsEventPublisher);

        var sub = Single<CodeunitObject>(Sample.Subscriber).Procedures[0];
        // ObjectType::Codeunit gives "Codeunit", the quoted name loses its quotes, and the empty
        // element argument is an empty string.
        Assert.Equal(("Codeunit", "Bonus Calc", "OnAfterCalculate", ""),
            (sub.EventSubscriber!.ObjectType, sub.EventSubscriber.ObjectName, sub.EventSubscriber.EventName, sub.EventSubscriber.ElementName));
        Assert.Equal(["Cust", "Calc", "Card"], sub.Variables.Select(v => v.Name));
        var access = Assert.Single(sub.FieldAccesses);
        // Result on the right-hand side has no receiver, so only Cust.Points is recorded.
        Assert.Equal(("Cust", "Points", true), (access.Receiver, access.FieldName, access.IsWrite));
        Assert.Equal(("Card", "Run"), (sub.Calls[0].Receiver, sub.Calls[0].MethodName));
    }

    [Fact]
    public void HeadersOfExtensionsEnumsAndInterfacesAreRead()
    {
        var file = Parse("""
            pageextension 50110 "Card Ext" extends "Loyalty Card" { layout { addlast(Content) { } } trigger OnOpenPage() begin end; }
            enumextension 50111 "Tier Ext" extends Tier { value(5; Gold) { } }
            reportextension 50112 "Rep Ext" extends "Bonus Report" { }
            interface "IPoints Calculator" { procedure Calculate(): Integer; }
            enum 50115 Tier implements "ITier" { value(0; None) { } value(1; Page) { } }
            """);

        // Quoted names that follow extends are stored without their quotes.
        Assert.Equal("Loyalty Card", Assert.IsType<PageExtensionObject>(file.Objects[0]).ExtendsPage);
        Assert.Equal("Tier", Assert.IsType<EnumExtensionObject>(file.Objects[1]).ExtendsEnum);
        Assert.Equal("Bonus Report", Assert.IsType<ReportExtensionObject>(file.Objects[2]).ExtendsReport);
        var iface = Assert.IsType<InterfaceObject>(file.Objects[3]);
        // An interface without a number gets id 0, and a procedure declaration without a body
        // still counts.
        Assert.Equal((0, "Calculate"), (iface.ObjectId, Assert.Single(iface.Procedures).Name));
        Assert.Equal((50115, "Tier"), (Assert.IsType<EnumObject>(file.Objects[^1]).ObjectId, file.Objects[^1].Name));
    }

    [Fact]
    public void SectionBlocksAreSkippedWholeAndWhatFollowsIsParsed()
    {
        var page = Single<PageObject>(Sample.Page);
        // EndLine 10 is the closing brace of the 10-line Sample.Page.
        Assert.Equal(("Loyalty Customer", 10), (page.SourceTable, page.EndLine));
        // The layout block's Rec."No." is not recorded, so the trigger's Rec.Points comes first.
        Assert.Equal(("Rec", "Points"), (page.Triggers[0].FieldAccesses[0].Receiver, page.Triggers[0].FieldAccesses[0].FieldName));

        var file = Parse("""
            report 50120 "Bonus Report"
            {
                dataset { dataitem(Cust; "Loyalty Customer") { column(No; "No.") { } } }
                trigger OnPreReport() begin end;
            }
            query 50121 "Bonus Query"
            {
                elements { dataitem(Cust; "Loyalty Customer") { column(No; "No.") { } } }
                trigger OnBeforeOpen() begin end;
            }
            table 50122 Bonus
            {
                fields { field(1; Code; Code[10]) { } }
                fieldgroups { fieldgroup(DropDown; Code) { } }
                trigger OnInsert() begin end;
                procedure Check() begin end;
            }
            codeunit 50113 "Bonus Calc" implements "IPoints Calculator", "IOther"
            {
                procedure Calculate() begin end;
            }
            tableextension 50123 "Bonus Ext" extends Bonus
            {
                fields { modify(Code) { Caption = 'Bonus code'; } field(50100; Extra; Integer) { } }
                trigger OnAfterModify() begin end;
            }
            """);

        // Dataset, elements and fieldgroups blocks are skipped whole, so the trigger after each is
        // still found.
        Assert.Equal(["OnPreReport", "OnBeforeOpen", "OnInsert"], file.Objects.Take(3).Select(o => Assert.Single(o.Triggers).Name));
        Assert.Equal("Check", Assert.Single(file.Objects[2].Procedures).Name);
        // A list of two implemented interfaces does not disturb the name or the body.
        Assert.Equal(("Bonus Calc", "Calculate"), (file.Objects[3].Name, Assert.Single(file.Objects[3].Procedures).Name));
        var ext = Assert.IsType<TableExtensionObject>(file.Objects[4]);
        // The modify(Code) block in fields adds no field; only the new Extra field counts.
        Assert.Equal(("Extra", "OnAfterModify"), (Assert.Single(ext.Fields).Name, Assert.Single(ext.Triggers).Name));
    }

    [Fact]
    public void UnquotedObjectNamesAreSubTypesAndTheDeclarationsAfterThemParse()
    {
        var codeunit = Single<CodeunitObject>("""
            codeunit 50130 Poster
            {
                var
                    Cust: Record Customer;
                    Amount: Decimal;
                local procedure OnAfterPost(var Item: Record Item; Post: Codeunit Poster) begin Item.Description := Item.GetDesc(); end;
            }
            """);

        // An unquoted Record name becomes the subtype; Decimal has none.
        Assert.Equal([("Cust", "Record", "Customer"), ("Amount", "Decimal", null)],
            codeunit.Variables.Select(v => (v.Name, v.DataType.TypeName, v.DataType.SubTypeName)));
        var proc = Assert.Single(codeunit.Procedures);
        // A var parameter and a Codeunit parameter both keep their unquoted subtypes.
        Assert.Equal(["Item", "Poster"], proc.Parameters.Select(p => p.DataType.SubTypeName));
        Assert.Equal(("Item", "GetDesc"), (proc.Calls[0].Receiver, proc.Calls[0].MethodName));
        // The target of ":=" is recorded as a write.
        Assert.Equal(("Description", true), (proc.FieldAccesses[0].FieldName, proc.FieldAccesses[0].IsWrite));
    }

    [Fact]
    public void CaseStatementAndNamedReturnValueDoNotEndTheBody()
    {
        // The case block's own end and the named return value must not close the procedure early.
        var proc = Single<CodeunitObject>("""
            codeunit 50140 Bonus
            {
                procedure Sum() Result: Integer
                var
                    Bonus: Record Bonus;
                begin
                    repeat
                        case Bonus.Code of
                            'A': Result += 1;
                        end;
                    until Bonus.Next() = 0;
                end;

                procedure After() begin end;
            }
            """).Procedures;

        // EndLine is where the walk stops: the token after the procedure's own 'end;'.
        Assert.Equal(("Next", proc[1].StartLine), (Assert.Single(proc[0].Calls).MethodName, proc[0].EndLine));
        Assert.Equal(["Sum", "After"], proc.Select(p => p.Name));
        Assert.Equal("Bonus", Assert.Single(proc[0].Variables).Name);
    }
}
