/*
 * Turns a lexer's token list into an AlSourceFile that lists the AL objects found in it, with
 * their fields, keys, variables, triggers, procedures, event attributes and the calls and field
 * accesses in their bodies. All methods share one cursor, _pos, over one token list, and each
 * parse method leaves the cursor just past what it read, so the next method starts where the last
 * one stopped. ParseFile jumps from one object keyword to the next, and each object parser then
 * loops over members until the closing brace. Mismatched or unknown tokens don't stop parsing:
 * Consume ignores mismatches, and unrecognised members are stepped over by SkipProperty, SkipBlock
 * or a single Advance.
 */
using BusinessCentralGraphIndexer.Parsing.Ast;
using BusinessCentralGraphIndexer.Parsing.Lexer;

namespace BusinessCentralGraphIndexer.Parsing;

/// <summary>
/// Recursive-descent parser for AL (Application Language).
/// Extracts structural elements: objects, fields, variables, procedures,
/// control flow keywords, method calls, and event subscribers.
/// Same role as Microsoft.Dynamics.Nav.CodeAnalysis — source of ground truth
/// for the graph, not a comprehensive AST.
/// </summary>
public sealed class AlParser
{
    /// <summary>
    /// Token stream being parsed; the navigation helpers treat its last element as the end marker,
    /// so it is expected to end with an Eof token.
    /// </summary>
    private readonly IReadOnlyList<Token> _tokens;
    /// <summary>
    /// Index of the current token; Advance never moves it past the last index.
    /// </summary>
    private int _pos;

    /// <summary>
    /// The list is used as given; the cursor starts at its first token.
    /// </summary>
    public AlParser(IReadOnlyList<Token> tokens)
    {
        // Every method reads this same list.
        _tokens = tokens;
        _pos = 0;
    }

    /// <summary>
    /// Parses from the current cursor position to the end, so a second call on the same instance
    /// starts where the first stopped and finds no further objects.
    /// </summary>
    public AlSourceFile ParseFile(string filePath)
    {
        var file = new AlSourceFile { FilePath = filePath };

        // Each pass either adds an object or consumes at least one token, so the loop moves
        // forward until it reaches Eof.
        while (!IsAtEnd())
        {
            // Drops tokens that precede the next object keyword, for example namespace or using
            // lines at the top of a file.
            SkipUnrecognizedTokens();
            if (IsAtEnd()) break;

            // The object parser consumes the whole object, including its closing brace where it
            // reads one.
            var obj = TryParseObject();
            if (obj is not null)
                file.Objects.Add(obj);
            else
                Advance(); // skip unparsable tokens
        }

        return file;
    }

    // ─── Top-level ───────────────────────────────────────────────────────────

    private AlObject? TryParseObject() => Current().Type switch
    {
        TokenType.Table          => ParseTable(),
        TokenType.TableExtension => ParseTableExtension(),
        TokenType.Page           => ParsePage(),
        TokenType.PageExtension  => ParsePageExtension(),
        TokenType.Codeunit       => ParseCodeunit(),
        TokenType.Report         => ParseReport(),
        TokenType.Query          => ParseQuery(),
        TokenType.Enum           => ParseEnum(),
        TokenType.EnumExtension  => ParseEnumExtension(),
        TokenType.Interface      => ParseInterface(),
        TokenType.ReportExtension => ParseReportExtension(),
        _                        => null
    };

    // ─── Tables ──────────────────────────────────────────────────────────────

    private TableObject ParseTable()
    {
        // StartLine comes from the object keyword itself, read before it is consumed.
        int startLine = Current().Line;
        Consume(TokenType.Table);
        // Id and name are optional: a missing number gives 0 and a missing name gives an empty
        // string, and neither consumes a token.
        int id = ReadObjectId();
        string name = ReadObjectName();

        var obj = new TableObject { ObjectId = id, Name = name, StartLine = startLine };

        // Member loop: each branch consumes at least one token, because SkipProperty always
        // advances when the loop condition holds, so the loop cannot stall.
        Consume(TokenType.LBrace);
        while (!Check(TokenType.RBrace) && !IsAtEnd())
        {
            // A table with several keys blocks keeps only the last block's primary key, because
            // each ParseKeysBlock result replaces PrimaryKeyFields.
            if (Check(TokenType.Fields))
                obj.Fields.AddRange(ParseFieldsBlock());
            else if (Check(TokenType.Keys))
                obj.PrimaryKeyFields = ParseKeysBlock();
            else if (Check(TokenType.Trigger))
                obj.Triggers.Add(ParseTrigger());
            else if (TryParseProcedureOrSkip() is { } proc)
                obj.Procedures.Add(proc);
            else
                SkipProperty();
        }
        // EndLine is the line of the closing brace, or of the Eof token when the brace is missing.
        obj.EndLine = Current().Line;
        // Optional, so a truncated table still returns what was parsed.
        ConsumeIfPresent(TokenType.RBrace);
        return obj;
    }

    /// <summary>
    /// Same member loop as ParseTable, except that keys are parsed only to move past them and are
    /// not stored.
    /// </summary>
    private TableExtensionObject ParseTableExtension()
    {
        int startLine = Current().Line;
        Consume(TokenType.TableExtension);
        int id = ReadObjectId();
        string name = ReadObjectName();
        // The name after 'extends' becomes the extended table; it is empty when neither a string
        // nor an identifier follows.
        string extends = ReadExtendsClause();

        var obj = new TableExtensionObject { ObjectId = id, Name = name, ExtendsTable = extends, StartLine = startLine };
        Consume(TokenType.LBrace);
        while (!Check(TokenType.RBrace) && !IsAtEnd())
        {
            // If TryParseProcedureOrSkip returns null after it has already read attributes or
            // 'local' and similar words, those tokens are dropped and SkipProperty continues from
            // the token after them.
            if (Check(TokenType.Fields)) obj.Fields.AddRange(ParseFieldsBlock());
            else if (Check(TokenType.Keys)) { ParseKeysBlock(); }
            else if (Check(TokenType.Trigger)) obj.Triggers.Add(ParseTrigger());
            else if (TryParseProcedureOrSkip() is { } proc) obj.Procedures.Add(proc);
            else SkipProperty();
        }
        obj.EndLine = Current().Line;
        ConsumeIfPresent(TokenType.RBrace);
        return obj;
    }

    // ─── Pages ───────────────────────────────────────────────────────────────

    private PageObject ParsePage()
    {
        // Pages record SourceTable, triggers and procedures; layout, actions and other sections
        // reach SkipProperty, which skips a name followed by a brace block as a whole.
        int startLine = Current().Line;
        Consume(TokenType.Page);
        int id = ReadObjectId();
        string name = ReadObjectName();

        var obj = new PageObject { ObjectId = id, Name = name, StartLine = startLine };
        Consume(TokenType.LBrace);
        while (!Check(TokenType.RBrace) && !IsAtEnd())
        {
            // Case-insensitive name check, so 'sourcetable' matches too.
            if (CheckIdentifier("SourceTable"))
            {
                Advance(); // consume SourceTable
                // Both 'SourceTable = Customer;' and 'SourceTable Customer' are accepted; the
                // trailing semicolon is left for the next loop pass to skip.
                ConsumeIfPresent(TokenType.Equals);
                obj.SourceTable = ReadNameValue();
            }
            else if (Check(TokenType.Trigger))
            {
                obj.Triggers.Add(ParseTrigger());
            }
            else if (TryParseProcedureOrSkip() is { } proc)
            {
                obj.Procedures.Add(proc);
            }
            else
            {
                SkipProperty();
            }
        }
        obj.EndLine = Current().Line;
        ConsumeIfPresent(TokenType.RBrace);
        return obj;
    }

    /// <summary>
    /// The body of a page extension is not examined; only its header is recorded.
    /// </summary>
    private PageExtensionObject ParsePageExtension()
    {
        int startLine = Current().Line;
        Consume(TokenType.PageExtension);
        int id = ReadObjectId();
        string name = ReadObjectName();
        string extends = ReadExtendsClause();

        var obj = new PageExtensionObject { ObjectId = id, Name = name, ExtendsPage = extends, StartLine = startLine };
        // SkipBlock consumes the matching closing brace, so EndLine below is the line of the token
        // that follows the object, not of its brace.
        SkipBlock();
        obj.EndLine = Current().Line;
        return obj;
    }

    // ─── Codeunit ────────────────────────────────────────────────────────────

    private CodeunitObject ParseCodeunit()
    {
        int startLine = Current().Line;
        Consume(TokenType.Codeunit);
        int id = ReadObjectId();
        string name = ReadObjectName();

        var obj = new CodeunitObject { ObjectId = id, Name = name, StartLine = startLine };
        // Moves past an 'implements' list before the body; without this the interface names would
        // be read where the brace is expected.
        SkipImplementsClause();
        Consume(TokenType.LBrace);
        while (!Check(TokenType.RBrace) && !IsAtEnd())
        {
            // Global variables of a codeunit; a var block ends at the first token that can start
            // another member.
            if (Check(TokenType.Var))
                obj.Variables.AddRange(ParseVarBlock());
            else if (Check(TokenType.Trigger))
                obj.Triggers.Add(ParseTrigger());
            else if (TryParseProcedureOrSkip() is { } proc)
                obj.Procedures.Add(proc);
            else
                SkipProperty();
        }
        obj.EndLine = Current().Line;
        ConsumeIfPresent(TokenType.RBrace);
        return obj;
    }

    // ─── Report/Query ─────────────────────────────────────────────────────────

    private ReportObject ParseReport()
    {
        // Reports record SourceTable, triggers and procedures; a dataset or requestpage section is
        // skipped whole as a named block.
        int startLine = Current().Line;
        Consume(TokenType.Report);
        int id = ReadObjectId();
        string name = ReadObjectName();

        var obj = new ReportObject { ObjectId = id, Name = name, StartLine = startLine };
        Consume(TokenType.LBrace);
        while (!Check(TokenType.RBrace) && !IsAtEnd())
        {
            // SourceTable inside a dataitem is not reached here, since the whole dataset block is
            // skipped by SkipProperty.
            if (CheckIdentifier("SourceTable"))
            {
                Advance(); // consume SourceTable
                ConsumeIfPresent(TokenType.Equals);
                obj.SourceTable = ReadNameValue();
            }
            else if (Check(TokenType.Trigger))
                obj.Triggers.Add(ParseTrigger());
            else if (TryParseProcedureOrSkip() is { } proc)
                obj.Procedures.Add(proc);
            else
                SkipProperty();
        }
        obj.EndLine = Current().Line;
        ConsumeIfPresent(TokenType.RBrace);
        return obj;
    }

    /// <summary>
    /// Only triggers and procedures are kept; elements and other sections are skipped.
    /// </summary>
    private QueryObject ParseQuery()
    {
        int startLine = Current().Line;
        Consume(TokenType.Query);
        int id = ReadObjectId();
        string name = ReadObjectName();

        var obj = new QueryObject { ObjectId = id, Name = name, StartLine = startLine };
        Consume(TokenType.LBrace);
        while (!Check(TokenType.RBrace) && !IsAtEnd())
        {
            if (Check(TokenType.Trigger))
                obj.Triggers.Add(ParseTrigger());
            else if (TryParseProcedureOrSkip() is { } proc)
                obj.Procedures.Add(proc);
            else
                SkipProperty();
        }
        obj.EndLine = Current().Line;
        ConsumeIfPresent(TokenType.RBrace);
        return obj;
    }

    // ─── Enum ────────────────────────────────────────────────────────────────

    private EnumObject ParseEnum()
    {
        // Enum values are not parsed; the implements list and the body are stepped over.
        int startLine = Current().Line;
        Consume(TokenType.Enum);
        int id = ReadObjectId();
        string name = ReadObjectName();

        var obj = new EnumObject { ObjectId = id, Name = name, StartLine = startLine };
        SkipImplementsClause();
        SkipBlock();
        // Taken after SkipBlock, so this is the line of the token after the closing brace.
        obj.EndLine = Current().Line;
        return obj;
    }

    /// <summary>
    /// Only the header is recorded; the extension's values are skipped with the block.
    /// </summary>
    private EnumExtensionObject ParseEnumExtension()
    {
        int startLine = Current().Line;
        Consume(TokenType.EnumExtension);
        int id = ReadObjectId();
        string name = ReadObjectName();
        string extends = ReadExtendsClause();

        var obj = new EnumExtensionObject { ObjectId = id, Name = name, ExtendsEnum = extends, StartLine = startLine };
        SkipBlock();
        obj.EndLine = Current().Line;
        return obj;
    }

    // ─── Interface ───────────────────────────────────────────────────────────

    private InterfaceObject ParseInterface()
    {
        // An interface declaration has no object number, so no id is read.
        int startLine = Current().Line;
        Consume(TokenType.Interface);
        string name = ReadObjectName();

        // ObjectId 0 marks the missing number.
        var obj = new InterfaceObject { ObjectId = 0, Name = name, StartLine = startLine };
        Consume(TokenType.LBrace);
        while (!Check(TokenType.RBrace) && !IsAtEnd())
        {
            // Interface procedures have no body: after the signature the trailing ';' fails the
            // procedure check and is consumed by SkipProperty.
            if (TryParseProcedureOrSkip() is { } proc)
                obj.Procedures.Add(proc);
            else
                SkipProperty();
        }
        obj.EndLine = Current().Line;
        ConsumeIfPresent(TokenType.RBrace);
        return obj;
    }

    // ─── Report Extension ─────────────────────────────────────────────────────

    private ReportExtensionObject ParseReportExtension()
    {
        // Only the header is recorded; the body is skipped whole.
        int startLine = Current().Line;
        Consume(TokenType.ReportExtension);
        int id = ReadObjectId();
        string name = ReadObjectName();
        string extends = ReadExtendsClause();

        // ExtendsReport is the name after 'extends', or empty when none is present.
        var obj = new ReportExtensionObject { ObjectId = id, Name = name, ExtendsReport = extends, StartLine = startLine };
        // EndLine is taken after the skipped block, so it is the line of the following token.
        SkipBlock();
        obj.EndLine = Current().Line;
        return obj;
    }

    // ─── Fields, Keys, Triggers ───────────────────────────────────────────────

    private List<AlField> ParseFieldsBlock()
    {
        // Only 'field' declarations are collected; nothing else inside the block is stored.
        var fields = new List<AlField>();
        Consume(TokenType.Fields);
        Consume(TokenType.LBrace);

        while (!Check(TokenType.RBrace) && !IsAtEnd())
        {
            // Example: field(1; "No."; Code[20]) yields Id 1, the name token's value and a type
            // ref Code with Parameter 20.
            if (Check(TokenType.Field))
                fields.Add(ParseFieldDeclaration());
            // A table extension's modify(...) { ... } has a property block of its own.
            else if (Check(TokenType.LBrace))
                SkipBlock();
            else
                Advance(); // skip unexpected
        }
        ConsumeIfPresent(TokenType.RBrace);
        return fields;
    }

    /// <summary>
    /// Returns the field names of the first key in the block, or an empty list when the block has
    /// no key.
    /// </summary>
    private List<string> ParseKeysBlock()
    {
        var pkFields = new List<string>();
        bool pkFound = false;
        Consume(TokenType.Keys);
        Consume(TokenType.LBrace);

        while (!Check(TokenType.RBrace) && !IsAtEnd())
        {
            if (Check(TokenType.Key))
            {
                // Example: key(PK; "No.", "Line No.") gives the two field names in order and drops
                // the key name PK.
                Consume(TokenType.Key); // consume 'key'
                // Read key definition: (Name; F1, F2, ...)
                var keyFields = new List<string>();
                if (Check(TokenType.LParen))
                {
                    Consume(TokenType.LParen);
                    // Skip the key name
                    ReadNameValue();
                    ConsumeIfPresent(TokenType.Semicolon);

                    // Read field names until closing paren
                    while (!Check(TokenType.RParen) && !IsAtEnd())
                    {
                        // Commas separate field names; any other token before ')' is taken as a
                        // field name.
                        if (Check(TokenType.Comma)) { Advance(); continue; }
                        var fieldName = ReadNameValue();
                        // An empty value only comes back at the end of input, which also ends this
                        // loop.
                        if (!string.IsNullOrEmpty(fieldName))
                            keyFields.Add(fieldName);
                    }
                    ConsumeIfPresent(TokenType.RParen);
                }
                // Skip the key's property block
                if (Check(TokenType.LBrace))
                    SkipBlock();

                // The first key is the primary key
                if (!pkFound)
                {
                    // Later keys are still parsed so the cursor moves past them, but their fields
                    // are discarded.
                    pkFields = keyFields;
                    pkFound = true;
                }
            }
            else Advance();
        }
        // The block's closing brace is consumed so the table's member loop resumes after the keys
        // section.
        ConsumeIfPresent(TokenType.RBrace);
        return pkFields;
    }

    private AlField ParseFieldDeclaration()
    {
        // StartLine is the line of the 'field' keyword.
        int startLine = Current().Line;
        Consume(TokenType.Field);
        Consume(TokenType.LParen);
        // A missing or unparseable field number gives 0.
        int id = ReadIntegerLiteral();
        ConsumeIfPresent(TokenType.Semicolon);
        string name = ReadNameValue();
        ConsumeIfPresent(TokenType.Semicolon);
        // The data type is read by ParseTypeRef, so a length in brackets becomes the type
        // parameter.
        var dataType = ParseTypeRef();
        // Tolerant: if ')' is missing, nothing is consumed and parsing continues at the current
        // token.
        Consume(TokenType.RParen);

        var field = new AlField { Id = id, Name = name, DataType = dataType, StartLine = startLine };

        // Properties carry no data here; only triggers inside the field's body are kept.
        if (Check(TokenType.LBrace))
            field.Triggers.AddRange(ParseFieldBody());

        // With a body, this is the line of the token after the body's closing brace; without one,
        // the line of the token after ')'.
        field.EndLine = Current().Line;
        return field;
    }

    /// <summary>
    /// Scans a field's property block for triggers such as OnValidate; nested brace blocks are
    /// skipped whole and all other tokens one at a time.
    /// </summary>
    private List<AlTrigger> ParseFieldBody()
    {
        var triggers = new List<AlTrigger>();
        // The caller has already checked that the current token is the opening brace.
        Consume(TokenType.LBrace);

        while (!Check(TokenType.RBrace) && !IsAtEnd())
        {
            if (Check(TokenType.Trigger))
                triggers.Add(ParseTrigger());
            else if (Check(TokenType.LBrace))
                SkipBlock();
            else
                Advance();
        }
        // Consumes the field body's closing brace so the fields loop resumes at the next
        // declaration.
        ConsumeIfPresent(TokenType.RBrace);
        return triggers;
    }

    // ─── Procedures ──────────────────────────────────────────────────────────

    private AlProcedure? TryParseProcedureOrSkip()
    {
        // Collect any attributes and raw annotation tokens before a procedure
        var rawAttrs = new List<(TokenType ann, List<Token> body)>();
        // Several attributes may stack, each in its own brackets; all are kept until it is known
        // whether a procedure follows.
        while (Check(TokenType.LBracket))
            rawAttrs.Add(ParseRawAttribute());

        // Modifiers are recognised only in this order: local, then internal, then protected.
        bool isLocal = ConsumeIfPresent(TokenType.Local);
        bool isInternal = ConsumeIfPresent(TokenType.Internal);
        bool isProtected = ConsumeIfPresent(TokenType.Protected);

        // Returns null when no 'procedure' keyword follows; attributes and modifiers read above
        // are not put back.
        if (!Check(TokenType.Procedure)) return null;

        int startLine = Current().Line;
        Consume(TokenType.Procedure);
        // The procedure name may be quoted or bare; ReadNameValue also accepts a keyword token as
        // the name.
        string name = ReadNameValue();

        var proc = new AlProcedure
        {
            Name = name,
            IsLocal = isLocal,
            IsInternal = isInternal,
            IsProtected = isProtected,
            StartLine = startLine
        };

        // Process collected attributes
        foreach (var (ann, body) in rawAttrs)
        {
            // Several attributes may set these flags; if more than one EventSubscriber attribute
            // is present, the last one is kept.
            if (ann == TokenType.IntegrationEvent || ann == TokenType.BusinessEvent)
                proc.IsEventPublisher = true;
            else if (ann == TokenType.EventSubscriber)
                proc.EventSubscriber = ParseEventSubscriberFromTokens(body);
        }

        // Parse parameters
        if (Check(TokenType.LParen))
            proc.Parameters.AddRange(ParseParameterList());

        // Return type, which may be named: 'procedure Total() Result: Integer'
        if ((Check(TokenType.Identifier) || Check(TokenType.StringLiteral)) && PeekType(1) == TokenType.Colon)
            Advance();
        // Reached directly for 'procedure F(): Integer' and, after the name was skipped above, for
        // 'Result: Integer'; either way the type is parsed only to move past it.
        if (Check(TokenType.Colon))
        {
            Advance();
            ParseTypeRef(); // skip return type
        }

        // Local variables — AL allows a 'var' block immediately after the signature
        // before 'begin'.
        if (Check(TokenType.Var))
            proc.Variables.AddRange(ParseVarBlock());

        // Body with call/field access extraction
        if (Check(TokenType.Begin))
        {
            // Calls and accesses from the whole body, nested blocks included, are credited to this
            // procedure.
            var (calls, accesses) = ParseBeginEndBlock();
            proc.Calls.AddRange(calls);
            proc.FieldAccesses.AddRange(accesses);
        }

        // For a procedure with a body, this is the line of the token after 'end' and its optional
        // semicolon.
        proc.EndLine = Current().Line;
        return proc;
    }

    // ─── Triggers ────────────────────────────────────────────────────────────

    private AlTrigger ParseTrigger()
    {
        // StartLine is the line of the 'trigger' keyword.
        int startLine = Current().Line;
        Consume(TokenType.Trigger);
        // Trigger name, for example OnInsert or OnValidate.
        string name = ReadNameValue();

        // Trigger parameters are not recorded; the list is skipped as one balanced group of
        // parentheses.
        var trigger = new AlTrigger { Name = name, StartLine = startLine };

        // Optional parameter list: (var Rec: Record "Customer")
        if (Check(TokenType.LParen))
            SkipParentheses();

        // Optional var block before begin — AL uses 'var' to declare local variables
        // at the top of a trigger body (e.g., OnLookup parameters, OnPreDataItem helpers)
        if (Check(TokenType.Var))
            trigger.Variables.AddRange(ParseVarBlock());

        // Body with call/field access extraction
        if (Check(TokenType.Begin))
        {
            // Calls and field accesses found anywhere in the trigger body are stored on the
            // trigger.
            var (calls, accesses) = ParseBeginEndBlock();
            trigger.Calls.AddRange(calls);
            trigger.FieldAccesses.AddRange(accesses);
        }

        // Line of the token after the trigger's closing 'end' or, without a body, of the token
        // after the signature.
        trigger.EndLine = Current().Line;
        return trigger;
    }

    // ─── Attributes ──────────────────────────────────────────────────────────

    /// <summary>
    /// Parses a raw attribute token list (before a procedure).
    /// Returns the annotation token type and the token body after the annotation word.
    /// Handles: [IntegrationEvent(false, false)], [EventSubscriber(ObjectType::Table, Database::"Sales Header", 'OnAfterInsert', '', false, false)]
    /// </summary>
    private (TokenType ann, List<Token> body) ParseRawAttribute()
    {
        // The caller has checked for '['.
        Consume(TokenType.LBracket);
        // An empty attribute '[]' keeps this default type and an empty body.
        var ann = TokenType.Identifier;
        var body = new List<Token>();

        if (!IsAtEnd() && !Check(TokenType.RBracket))
        {
            // The attribute's type is the token type of its first word, so only words the lexer
            // gives their own token type match the event checks.
            ann = Current().Type;
            // The annotation word stays at the head of the body, which
            // ParseEventSubscriberFromTokens expects and skips.
            body.Add(Current());
            Advance();

            // Collect tokens until matching ]
            int depth = 0;
            while (!IsAtEnd())
            {
                // Depth counts parentheses so a ']' inside the argument list does not end the
                // attribute.
                if (Check(TokenType.LParen)) depth++;
                if (Check(TokenType.RParen)) depth--;
                // Example: [IntegrationEvent(false, false)] gives the IntegrationEvent type and a
                // body of IntegrationEvent ( false , false ), stopping at the ']'.
                if (Check(TokenType.RBracket) && depth <= 0) break;
                body.Add(Current());
                Advance();
            }
        }

        // Consumes the closing bracket so the next attribute or modifier follows.
        ConsumeIfPresent(TokenType.RBracket);
        return (ann, body);
    }

    /// <summary>
    /// Parses [EventSubscriber(ObjectType::Table, Database::"Name", 'EventName', 'Element', false, false)]
    /// into object type, object name, event name and element name.
    /// </summary>
    private static AlEventSubscriberAttribute? ParseEventSubscriberFromTokens(List<Token> tokens)
    {
        // Any exception while reading arguments yields null, so the procedure simply has no
        // subscriber data.
        try
        {
            // Local cursor into the attribute's own token list, separate from the parser's _pos.
            int pos = 0;

            // Reading past the end yields a synthetic Eof token, so a short argument list leaves
            // later values taken from that token instead of failing.
            Token Peek() => pos < tokens.Count ? tokens[pos] : new Token(TokenType.Eof, "", 0, 0);
            void Skip() { if (pos < tokens.Count) pos++; }
            Token Read() => pos < tokens.Count ? tokens[pos++] : new Token(TokenType.Eof, "", 0, 0);

            // Skips the annotation word and the opening parenthesis that ParseRawAttribute kept in
            // the body.
            if (Peek().Type == TokenType.EventSubscriber) Skip();
            if (Peek().Type == TokenType.LParen) Skip();

            // ObjectType::Table
            if (Peek().Value.Equals("ObjectType", StringComparison.OrdinalIgnoreCase)) Skip();
            // Example: ObjectType :: Table , Database :: "Sales Header" , 'OnAfterInsert' , ''
            // gives ObjectType Table, then the name token after the second ::, the event token and
            // the element token.
            if (Peek().Type == TokenType.DoubleColon) Skip();
            // The object type is read whatever token stands here; if ObjectType:: was absent, this
            // is the first argument as written.
            string objectTypeStr = Read().Value; // Table, Page, Codeunit, Report etc.

            if (Peek().Type == TokenType.Comma) Skip();

            // Database::"Name"
            string objectName = string.Empty;
            // An empty argument, such as two commas in a row, leaves the object name empty.
            if (Peek().Type != TokenType.Comma && Peek().Type != TokenType.RParen && Peek().Type != TokenType.Eof)
            {
                var first = Read(); // the object type qualifier, e.g. Database
                if (Peek().Type == TokenType.DoubleColon)
                {
                    Skip(); // ::
                    // Takes the token after '::', for example the quoted table name after
                    // Database::.
                    objectName = Read().Value; // the actual name
                }
                else
                {
                    objectName = first.Value; // unqualified name (rare)
                }
            }

            // Each argument is followed by a comma that is skipped before reading the next one.
            if (Peek().Type == TokenType.Comma) Skip();

            // 'OnAfterInsert'
            string eventName = string.Empty;
            if (Peek().Type != TokenType.Comma && Peek().Type != TokenType.RParen && Peek().Type != TokenType.Eof)
                eventName = Read().Value;

            if (Peek().Type == TokenType.Comma) Skip();

            // '' — ElementName
            string elementName = string.Empty;
            if (Peek().Type != TokenType.Comma && Peek().Type != TokenType.RParen && Peek().Type != TokenType.Eof)
                elementName = Read().Value;

            // Strings are taken straight from token values.
            return new AlEventSubscriberAttribute
            {
                ObjectType = objectTypeStr,
                ObjectName = objectName,
                EventName = eventName,
                ElementName = elementName
            };
        }
        catch
        {
            // Null signals that the attribute could not be read.
            return null;
        }
    }

    // ─── Var block & Parameters ───────────────────────────────────────────────

    private List<AlVariable> ParseVarBlock()
    {
        // Reads 'Name: Type;' declarations until a token that starts a member or a body, or closes
        // a block.
        var vars = new List<AlVariable>();
        Consume(TokenType.Var);

        while (!IsAtEnd() &&
               !Check(TokenType.Begin) && !Check(TokenType.Trigger) &&
               !Check(TokenType.Procedure) && !Check(TokenType.Local) &&
               !Check(TokenType.Internal) && !Check(TokenType.Protected) &&
               !Check(TokenType.End) &&
               !Check(TokenType.RBrace) && !Check(TokenType.LBracket))
        {
            // Read variable name (may be quoted or unquoted)
            int line = Current().Line;
            // Line is taken from the variable's name token.
            string varName = ReadNameValue();
            // An empty name is only returned at the end of input; the Advance keeps the loop
            // moving.
            if (string.IsNullOrEmpty(varName)) { Advance(); continue; }

            // Colon
            ConsumeIfPresent(TokenType.Colon);

            // Type
            var varType = ParseTypeRef();
            ConsumeIfPresent(TokenType.Semicolon);

            vars.Add(new AlVariable { Name = varName, DataType = varType, Line = line });
        }
        return vars;
    }

    private List<AlVariable> ParseParameterList()
    {
        // Example: (var Rec: Record "Customer"; Amount: Decimal) yields two parameters; the 'var'
        // marker is consumed and not recorded.
        var parms = new List<AlVariable>();
        Consume(TokenType.LParen);

        while (!Check(TokenType.RParen) && !IsAtEnd())
        {
            // May have 'var' prefix
            ConsumeIfPresent(TokenType.Var);

            // Line is taken from the parameter's name token.
            int line = Current().Line;
            string name = ReadNameValue();
            // Empty only at the end of input; the Advance keeps the loop moving.
            if (string.IsNullOrEmpty(name)) { Advance(); continue; }

            ConsumeIfPresent(TokenType.Colon);
            var type = ParseTypeRef();
            // Semicolon and comma are both accepted as separators.
            ConsumeIfPresent(TokenType.Semicolon);
            ConsumeIfPresent(TokenType.Comma);

            parms.Add(new AlVariable { Name = name, DataType = type, Line = line });
        }
        // Consumes the closing parenthesis so the return type, var block or body comes next.
        ConsumeIfPresent(TokenType.RParen);
        return parms;
    }

    // ─── Type reference ──────────────────────────────────────────────────────

    private AlTypeRef ParseTypeRef()
    {
        // The type name is whatever token comes first, even a keyword, so 'Code' or 'Option' are
        // read as written.
        var typeRef = new AlTypeRef();
        typeRef.TypeName = Current().Value;
        // Always consumes exactly that first token.
        Advance();

        // 'Record "Customer"' — quoted sub-type
        if (Check(TokenType.StringLiteral))
        {
            // Example: Record "Customer" stores the quoted token's value as the sub-type.
            typeRef.SubTypeName = Current().Value;
            Advance();
        }
        // 'Record Customer' — bare identifier sub-type: any Identifier token in sub-type position
        // AL allows unquoted table names, usually followed by ';', ',' or ')'. Excludes an
        // identifier followed by ':' (the next declaration) or by '}' and '{' (block delimiters).
        else if (Check(TokenType.Identifier)
                 && PeekType(1) != TokenType.Colon       // 'Amount: Decimal' — next is the type
                 && PeekType(1) != TokenType.RBrace
                 && PeekType(1) != TokenType.LBrace
                 && IsObjectReferenceType(typeRef.TypeName))  // only for Record/Codeunit/Page/Report etc.
        {
            // Example: Record Customer; stores Customer. For a type such as Integer a following
            // identifier is left alone, so it can start the next declaration.
            typeRef.SubTypeName = Current().Value;
            Advance();
        }

        // 'Text[100]' — bracketed type parameter
        if (Check(TokenType.LBracket))
        {
            // Example: Text[100] stores 100 as Parameter; any further tokens before ']' are
            // skipped only if ']' follows directly, so only the first token is kept.
            Advance();
            if (!Check(TokenType.RBracket))
            {
                // Take the first token as the type parameter
                typeRef.Parameter = Current().Value;
                Advance();
            }
            // Consumes ']' when present, so the next token is the declaration's terminator or a
            // Temporary marker.
            ConsumeIfPresent(TokenType.RBracket);
        }

        // 'Record "Customer" Temporary'
        if (Check(TokenType.Temporary))
        {
            // Marks a temporary record variable; the keyword comes after the sub-type and any
            // brackets.
            typeRef.IsTemporary = true;
            Advance();
        }

        // Unset parts of the type reference keep their default values.
        return typeRef;
    }

    /// <summary>Returns true for AL types that take an object name as sub-type (Record, Codeunit, Page, etc.).</summary>
    private static bool IsObjectReferenceType(string typeName)
        => typeName.Equals("Record", StringComparison.OrdinalIgnoreCase)
        || typeName.Equals("Codeunit", StringComparison.OrdinalIgnoreCase)
        || typeName.Equals("Page", StringComparison.OrdinalIgnoreCase)
        || typeName.Equals("Report", StringComparison.OrdinalIgnoreCase)
        || typeName.Equals("Query", StringComparison.OrdinalIgnoreCase)
        || typeName.Equals("XmlPort", StringComparison.OrdinalIgnoreCase);

    // ─── Begin/End block — Call and Field access extraction ───────────────────

    /// <summary>
    /// Walks a begin...end block extracting method calls and field accesses.
    /// Handles nested begin/end blocks. Does not parse full statement grammar.
    /// </summary>
    private (List<AlCallStatement>, List<AlFieldAccess>) ParseBeginEndBlock()
    {
        // Calls and field accesses are collected in source order, nested blocks included.
        var calls = new List<AlCallStatement>();
        var accesses = new List<AlFieldAccess>();

        // The caller has already checked for 'begin'.
        Consume(TokenType.Begin);
        // Starts at 1 for the begin just consumed; 'case' opens a level too, since it closes with
        // its own 'end'.
        int depth = 1;

        while (!IsAtEnd() && depth > 0)
        {
            // Every 'begin' or 'case' raises the depth, and each 'end' lowers it.
            if (Check(TokenType.Begin) || Check(TokenType.Case)) { depth++; Advance(); continue; }
            // Only the 'end' that returns depth to 0 closes this block; its trailing semicolon is
            // also consumed.
            if (Check(TokenType.End))    { depth--; if (depth == 0) { Advance(); ConsumeIfPresent(TokenType.Semicolon); break; } Advance(); continue; }

            // Identifier that may be receiver: Identifier '.' Identifier [ '(' ... ')' ]
            if (Current().Type == TokenType.Identifier
                || Current().Type == TokenType.StringLiteral
                || IsKeywordUsableAsIdentifier(Current().Type))
            {
                // Line of the receiver token, so a call split over several lines is reported at
                // its first line.
                int tokenLine = Current().Line;
                // Quoted identifiers and the soft keywords Modify and Error are also accepted as
                // receivers or standalone call names.
                string receiver = Current().Value;
                Advance();

                if (Check(TokenType.Dot))
                {
                    Advance(); // consume '.'
                    // The member is taken from whatever token follows the dot, so keyword members
                    // such as Modify are read too.
                    string member = Current().Value;
                    Advance(); // consume member name

                    // Determine if call or field access
                    if (Check(TokenType.LParen))
                    {
                        // Example: Cust.Get(No) records a call with receiver Cust and method Get.
                        calls.Add(new AlCallStatement { Receiver = receiver, MethodName = member, Line = tokenLine });
                        // Arguments are skipped unscanned, so calls written inside them are not
                        // recorded.
                        SkipParentheses();
                    }
                    else
                    {
                        // Example: Cust.Name := 'x' is a write; Cust.Name in an expression is a
                        // read.
                        bool isWrite = Check(TokenType.Assign);
                        accesses.Add(new AlFieldAccess { Receiver = receiver, FieldName = member, IsWrite = isWrite, Line = tokenLine });
                    }
                }
                else if (Check(TokenType.LParen))
                {
                    // Standalone call: MethodName(...)
                    calls.Add(new AlCallStatement { Receiver = null, MethodName = receiver, Line = tokenLine });
                    // Example: Error('...') records a call named by the Error token's value with
                    // no receiver.
                    SkipParentheses();
                }
            }
            else
            {
                // Operators, literals and other keywords are passed over one token at a time.
                Advance();
            }
        }

        // If input ends before the matching 'end', whatever was collected so far is returned.
        return (calls, accesses);
    }

    // ─── Helpers ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Tokens that are keywords but can legally appear as identifiers (field names, method names, etc.)
    /// AL has many soft keywords that are also used as common identifiers.
    /// </summary>
    private static bool IsKeywordUsableAsIdentifier(TokenType type)
        => type == TokenType.Modify   // rec.Modify() — very common in AL
        || type == TokenType.Error;   // rec.Error(...) or Error(...) — also a soft keyword

    /// <summary>
    /// Returns 0 without consuming anything when no integer literal is present; a literal that does
    /// not parse as int also gives 0.
    /// </summary>
    private int ReadObjectId()
    {
        if (Check(TokenType.IntegerLiteral))
        {
            _ = int.TryParse(Current().Value, out int val);
            Advance();
            return val;
        }
        return 0;
    }

    /// <summary>
    /// Unlike ReadNameValue, accepts only a string or identifier and consumes nothing otherwise.
    /// </summary>
    private string ReadObjectName()
    {
        if (Check(TokenType.StringLiteral) || Check(TokenType.Identifier))
        {
            var val = Current().Value;
            Advance();
            return val;
        }
        return string.Empty;
    }

    /// <summary>
    /// Skips every token up to the opening brace of the body, without recording the interface
    /// names.
    /// </summary>
    private void SkipImplementsClause()
    {
        // 'implements "I1", "I2"' stands between a codeunit's or enum's name and its body.
        if (ConsumeIfPresent(TokenType.Implements))
            while (!Check(TokenType.LBrace) && !IsAtEnd()) Advance();
    }

    /// <summary>
    /// Works with or without the 'extends' keyword; returns an empty string when no name follows.
    /// </summary>
    private string ReadExtendsClause()
    {
        // 'extends' keyword
        ConsumeIfPresent(TokenType.Extends);
        return ReadObjectName();
    }

    /// <summary>
    /// Accepts any token except Eof as a name, so keywords and numbers are also read as names; only
    /// at the end of input is the result empty.
    /// </summary>
    private string ReadNameValue()
    {
        if (Check(TokenType.StringLiteral) || Check(TokenType.Identifier))
        {
            var val = Current().Value;
            Advance();
            return val;
        }
        // Any other token (e.g. a keyword or number) is taken as the value
        if (!IsAtEnd() && Current().Type != TokenType.Eof)
        {
            var val = Current().Value;
            Advance();
            return val;
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns 0 and consumes nothing when no integer literal is present.
    /// </summary>
    private int ReadIntegerLiteral()
    {
        if (Check(TokenType.IntegerLiteral))
        {
            _ = int.TryParse(Current().Value, out int v);
            Advance();
            return v;
        }
        return 0;
    }

    /// <summary>Skips a property: its name and, if assigned, its value up to the semicolon or a block.</summary>
    private void SkipProperty()
    {
        // Never consumes the enclosing '}', so the caller's member loop can see it and stop.
        if (IsAtEnd() || Check(TokenType.RBrace)) return;

        // Skip identifier
        Advance();

        // A section such as layout { ... } or dataset { ... } is skipped whole.
        if (Check(TokenType.LBrace)) { SkipBlock(); return; }

        // Optional = or :=
        if (Check(TokenType.Equals) || Check(TokenType.Assign))
        {
            // Example: Caption = 'Customer'; skips Caption, =, the value and the semicolon.
            Advance();

            // Value may be a block { ... } or a single token
            if (Check(TokenType.LBrace)) { SkipBlock(); return; }

            // Read until semicolon or end of outer block
            while (!IsAtEnd() && !Check(TokenType.Semicolon) && !Check(TokenType.RBrace) && !Check(TokenType.LBrace))
                Advance();

            // The semicolon is consumed when present; a value ending at '}' or '{' leaves that
            // brace for the caller.
            ConsumeIfPresent(TokenType.Semicolon);
        }
    }

    /// <summary>
    /// Does nothing unless the cursor is on '{'; otherwise consumes up to and including the
    /// matching '}'.
    /// </summary>
    private void SkipBlock()
    {
        if (!Check(TokenType.LBrace)) return;
        // Nested braces raise the depth, so only the brace that brings it back to 0 ends the skip.
        int depth = 0;
        while (!IsAtEnd())
        {
            if (Check(TokenType.LBrace)) depth++;
            else if (Check(TokenType.RBrace)) { depth--; if (depth == 0) { Advance(); return; } }
            Advance();
        }
    }

    /// <summary>
    /// Like SkipBlock, for parentheses: consumes the matching ')' and everything nested inside.
    /// </summary>
    private void SkipParentheses()
    {
        if (!Check(TokenType.LParen)) return;
        // Example: (a, f(b)) raises the depth to 2 and ends at the ')' that brings it back to 0.
        int depth = 0;
        while (!IsAtEnd())
        {
            if (Check(TokenType.LParen)) depth++;
            else if (Check(TokenType.RParen)) { depth--; if (depth == 0) { Advance(); return; } }
            Advance();
        }
    }

    /// <summary>
    /// Stops on any object keyword; at the end of input it stops on Eof.
    /// </summary>
    private void SkipUnrecognizedTokens()
    {
        while (!IsAtEnd() && !IsObjectStartToken(Current().Type))
            Advance();
    }

    /// <summary>
    /// Lists the same object keywords that TryParseObject dispatches on.
    /// </summary>
    private static bool IsObjectStartToken(TokenType t) => t is
        TokenType.Table or TokenType.Page or TokenType.Codeunit or TokenType.Report or
        TokenType.Query or TokenType.Enum or TokenType.Interface or
        TokenType.TableExtension or TokenType.PageExtension or
        TokenType.ReportExtension or TokenType.EnumExtension;

    // ─── Navigation ──────────────────────────────────────────────────────────

    private Token Current() => _pos < _tokens.Count ? _tokens[_pos] : _tokens[^1];

    /// <summary>
    /// Looks ahead without moving the cursor; positions beyond the list read as Eof.
    /// </summary>
    private TokenType PeekType(int offset)
    {
        int i = _pos + offset;
        return i < _tokens.Count ? _tokens[i].Type : TokenType.Eof;
    }

    /// <summary>
    /// Compares token types only; CheckIdentifier also compares the text.
    /// </summary>
    private bool Check(TokenType type) => Current().Type == type;
    /// <summary>
    /// Case-insensitive match, and the soft keywords Modify and Error count as identifiers.
    /// </summary>
    private bool CheckIdentifier(string value) =>
        (Current().Type == TokenType.Identifier || IsKeywordUsableAsIdentifier(Current().Type))
        && Current().Value.Equals(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing token is ignored, so parsing carries on at the current token.
    /// </summary>
    private void Consume(TokenType expected)
    {
        if (Check(expected)) Advance();
        // Silently continue on mismatch — we're a liberal parser
    }

    /// <summary>
    /// Returns whether the token was there, which the procedure modifiers use as flags.
    /// </summary>
    private bool ConsumeIfPresent(TokenType type)
    {
        if (Check(type)) { Advance(); return true; }
        return false;
    }

    /// <summary>
    /// Stops on the last token, so once the input is used up Current keeps returning that token and
    /// IsAtEnd becomes true there.
    /// </summary>
    private void Advance()
    {
        if (_pos < _tokens.Count - 1)
            _pos++;
    }

    /// <summary>
    /// Relies on the token list ending with Eof; every loop in the parser checks this to stop.
    /// </summary>
    private bool IsAtEnd() => Current().Type == TokenType.Eof;
}
