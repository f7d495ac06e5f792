/*
 * Turns AL source text into a flat token list in one forward pass over a shared cursor of
 * position, line and column. Tokenize alternates between skipping whitespace and comments and
 * reading one token, whose kind is picked from its first character, and always ends the list with
 * a single Eof token. Only newlines seen while skipping raise the line counter, and Advance moves
 * position and column together. The cursor is never rewound, so an instance is single-use: a
 * second Tokenize call returns just Eof. Characters it does not recognise become one-character
 * Identifier tokens rather than errors.
 */
using System.Text;

namespace BusinessCentralGraphIndexer.Parsing.Lexer;

public sealed class AlLexer
{
    private readonly string _source;
    /// <summary>
    /// _pos indexes _source; _line and _column are 1-based and describe the character at _pos.
    /// </summary>
    private int _pos;
    private int _line;
    private int _column;

    public AlLexer(string source)
    {
        _source = source;
        _pos = 0;
        _line = 1;
        _column = 1;
    }

    /// <summary>
    /// Each loop step skips trivia first so the end-of-input check sees real content; trailing
    /// spaces or a final comment add no token before Eof. Example: x := 1; // done yields
    /// Identifier, Assign, IntegerLiteral, Semicolon, Eof.
    /// </summary>
    public IReadOnlyList<Token> Tokenize()
    {
        var tokens = new List<Token>();
        while (true)
        {
            SkipWhitespaceAndComments();
            if (_pos >= _source.Length) { tokens.Add(new Token(TokenType.Eof, string.Empty, _line, _column)); break; }
            tokens.Add(ReadNextToken());
        }
        return tokens;
    }

    /// <summary>
    /// Consumes spaces, tabs, carriage returns, newlines, line comments and block comments in any
    /// order until another character or the end is reached. CRLF needs no special case: the
    /// carriage return is plain whitespace and the newline does the line count.
    /// </summary>
    private void SkipWhitespaceAndComments()
    {
        while (_pos < _source.Length)
        {
            var c = _source[_pos];
            if (c == ' ' || c == '\t' || c == '\r')
            {
                Advance();
                continue;
            }
            if (c == '\n')
            {
                _line++;
                // Column is set to 0 because the following Advance raises it to 1 for the first
                // character of the next line.
                _column = 0;
                Advance();
                continue;
            }
            // Line comment
            if (c == '/' && Peek(1) == '/')
            {
                // Stops before the newline so the loop above counts it and resets the column.
                while (_pos < _source.Length && _source[_pos] != '\n')
                    Advance();
                continue;
            }
            // Block comment
            if (c == '/' && Peek(1) == '*')
            {
                Advance(); Advance();
                // An unterminated block comment runs to the end of input, leaving nothing but Eof.
                while (_pos < _source.Length)
                {
                    if (_source[_pos] == '*' && Peek(1) == '/')
                    {
                        Advance(); Advance();
                        break;
                    }
                    // Newlines inside a block comment still advance the line so later tokens keep
                    // correct positions.
                    if (_source[_pos] == '\n') { _line++; _column = 0; }
                    Advance();
                }
                continue;
            }
            break;
        }
    }

    /// <summary>
    /// Called only when _pos is on a non-trivia character. The start position is captured before
    /// any reader advances, so each token records where it begins. Digits are tested before
    /// letters, so identifiers may contain digits but never start with one: 1abc lexes as 1 then
    /// abc.
    /// </summary>
    private Token ReadNextToken()
    {
        var startLine = _line;
        var startCol  = _column;
        var c = _source[_pos];

        // Quoted identifier "name"
        if (c == '"') return ReadQuotedIdentifier(startLine, startCol);

        // String literal 'text'
        if (c == '\'') return ReadStringLiteral(startLine, startCol);

        // Number
        if (char.IsDigit(c)) return ReadNumber(startLine, startCol);

        // Identifier or keyword
        if (char.IsLetter(c) || c == '_') return ReadIdentifierOrKeyword(startLine, startCol);

        return ReadPunctuation(startLine, startCol);
    }

    /// <summary>
    /// Reads up to the closing double quote, turning each doubled quote into one, so "A""B" yields
    /// A"B; an unterminated name runs to end of input. The result has type StringLiteral, the same
    /// as single-quoted text, so callers cannot tell the two apart by Type.
    /// </summary>
    private Token ReadQuotedIdentifier(int line, int col)
    {
        Advance(); // skip opening "
        var sb = new StringBuilder();
        while (_pos < _source.Length)
        {
            var c = _source[_pos];
            if (c == '"')
            {
                Advance();
                if (_pos < _source.Length && _source[_pos] == '"') { sb.Append('"'); Advance(); continue; }
                break;
            }
            sb.Append(c);
            Advance();
        }
        return new Token(TokenType.StringLiteral, sb.ToString(), line, col);
    }

    /// <summary>
    /// Same escape rule with single quotes: 'It''s' yields It's. The surrounding quotes are not
    /// part of Value.
    /// </summary>
    private Token ReadStringLiteral(int line, int col)
    {
        Advance(); // skip '
        var sb = new StringBuilder();
        while (_pos < _source.Length)
        {
            var c = _source[_pos];
            if (c == '\'')
            {
                Advance();
                if (_pos < _source.Length && _source[_pos] == '\'') { sb.Append('\''); Advance(); continue; }
                break;
            }
            sb.Append(c);
            Advance();
        }
        return new Token(TokenType.StringLiteral, sb.ToString(), line, col);
    }

    /// <summary>
    /// Collects digits and dots, but a dot followed by another dot ends the number, so the range
    /// 1..10 lexes as 1, DotDot, 10 while 2.5 stays one token. Decimals keep the IntegerLiteral
    /// type, and Value is the raw text, not a parsed number.
    /// </summary>
    private Token ReadNumber(int line, int col)
    {
        var sb = new StringBuilder();
        while (_pos < _source.Length && (char.IsDigit(_source[_pos]) || (_source[_pos] == '.' && Peek(1) != '.')))
        {
            sb.Append(_source[_pos]);
            Advance();
        }
        return new Token(TokenType.IntegerLiteral, sb.ToString(), line, col);
    }

    /// <summary>
    /// Keywords match case-insensitively but Value keeps the source casing, so BEGIN and begin both
    /// give Begin with their own text. Because common member names are keywords here, a call like
    /// Rec.Modify() produces a Modify token rather than Identifier, and true and false both map to
    /// BooleanLiteral.
    /// </summary>
    private Token ReadIdentifierOrKeyword(int line, int col)
    {
        var sb = new StringBuilder();
        while (_pos < _source.Length && (char.IsLetterOrDigit(_source[_pos]) || _source[_pos] == '_'))
        {
            sb.Append(_source[_pos]);
            Advance();
        }
        var word = sb.ToString();
        if (Keywords.TryGetValue(word, out var kwType))
            return new Token(kwType, word, line, col);
        return new Token(TokenType.Identifier, word, line, col);
    }

    /// <summary>
    /// Consumes the first character, then looks one further to pick the two-character operators ..,
    /// ::, :=, &lt;=, &lt;&gt; and &gt;=. Anything else, such as ! or %, falls to the default
    /// branch as a one-character Identifier, so the lexer never stops on an unknown symbol.
    /// </summary>
    private Token ReadPunctuation(int line, int col)
    {
        var c = _source[_pos];
        Advance();
        switch (c)
        {
            case '(': return new Token(TokenType.LParen,      "(",  line, col);
            case ')': return new Token(TokenType.RParen,      ")",  line, col);
            case '{': return new Token(TokenType.LBrace,      "{",  line, col);
            case '}': return new Token(TokenType.RBrace,      "}",  line, col);
            case '[': return new Token(TokenType.LBracket,    "[",  line, col);
            case ']': return new Token(TokenType.RBracket,    "]",  line, col);
            case ';': return new Token(TokenType.Semicolon,   ";",  line, col);
            case ',': return new Token(TokenType.Comma,       ",",  line, col);
            case '.':
                if (_pos < _source.Length && _source[_pos] == '.')
                { Advance(); return new Token(TokenType.DotDot, "..", line, col); }
                return new Token(TokenType.Dot, ".", line, col);
            // No compound assignments are recognised: += lexes as Plus followed by Equals.
            case '+': return new Token(TokenType.Plus,        "+",  line, col);
            case '-': return new Token(TokenType.Minus,       "-",  line, col);
            case '*': return new Token(TokenType.Star,        "*",  line, col);
            case '/': return new Token(TokenType.Slash,       "/",  line, col);
            case '&': return new Token(TokenType.Ampersand,   "&",  line, col);
            case '@': return new Token(TokenType.At,          "@",  line, col);
            case '#': return new Token(TokenType.Hash,        "#",  line, col);
            case '=': return new Token(TokenType.Equals,      "=",  line, col);
            case ':':
                if (_pos < _source.Length && _source[_pos] == ':')
                { Advance(); return new Token(TokenType.DoubleColon, "::", line, col); }
                if (_pos < _source.Length && _source[_pos] == '=')
                { Advance(); return new Token(TokenType.Assign, ":=", line, col); }
                return new Token(TokenType.Colon, ":", line, col);
            case '<':
                if (_pos < _source.Length && _source[_pos] == '=')
                { Advance(); return new Token(TokenType.LessOrEqual, "<=", line, col); }
                if (_pos < _source.Length && _source[_pos] == '>')
                { Advance(); return new Token(TokenType.NotEquals, "<>", line, col); }
                return new Token(TokenType.LessThan, "<", line, col);
            case '>':
                if (_pos < _source.Length && _source[_pos] == '=')
                { Advance(); return new Token(TokenType.GreaterOrEqual, ">=", line, col); }
                return new Token(TokenType.GreaterThan, ">", line, col);
            default:  return new Token(TokenType.Identifier, c.ToString(), line, col);
        }
    }

    /// <summary>
    /// Returns the null character past the end, so lookahead checks at the last character are false
    /// instead of throwing.
    /// </summary>
    private char Peek(int offset = 1)
    {
        var idx = _pos + offset;
        return idx < _source.Length ? _source[idx] : '\0';
    }

    /// <summary>
    /// Moves position and column together without looking at the character; newline bookkeeping is
    /// done by callers.
    /// </summary>
    private void Advance()
    {
        _pos++;
        _column++;
    }

    /// <summary>
    /// Shared lookup compared with OrdinalIgnoreCase; words absent here, including type names such
    /// as Integer or Text, lex as Identifier.
    /// </summary>
    private static readonly Dictionary<string, TokenType> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["table"]           = TokenType.Table,
        ["tableextension"]  = TokenType.TableExtension,
        ["page"]            = TokenType.Page,
        ["pageextension"]   = TokenType.PageExtension,
        ["codeunit"]        = TokenType.Codeunit,
        ["report"]          = TokenType.Report,
        ["query"]           = TokenType.Query,
        ["enum"]            = TokenType.Enum,
        ["interface"]       = TokenType.Interface,
        ["enumextension"]   = TokenType.EnumExtension,
        ["reportextension"] = TokenType.ReportExtension,
        ["fields"]          = TokenType.Fields,
        ["field"]           = TokenType.Field,
        ["keys"]            = TokenType.Keys,
        ["key"]             = TokenType.Key,
        ["value"]           = TokenType.Value,
        ["var"]             = TokenType.Var,
        ["begin"]           = TokenType.Begin,
        ["end"]             = TokenType.End,
        ["trigger"]         = TokenType.Trigger,
        ["procedure"]       = TokenType.Procedure,
        ["local"]           = TokenType.Local,
        ["internal"]        = TokenType.Internal,
        ["protected"]       = TokenType.Protected,
        ["extends"]         = TokenType.Extends,
        ["implements"]      = TokenType.Implements,
        ["actions"]         = TokenType.Actions,
        ["layout"]          = TokenType.Layout,
        ["area"]            = TokenType.Area,
        ["group"]           = TokenType.Group,
        ["part"]            = TokenType.Part,
        ["separator"]       = TokenType.Separator,
        ["systempart"]      = TokenType.SystemPart,
        ["dataset"]         = TokenType.DataSet,
        ["column"]          = TokenType.Column,
        ["filter"]          = TokenType.Filter,
        ["dataitem"]        = TokenType.DataItem,
        ["addfirst"]        = TokenType.AddFirst,
        ["addlast"]         = TokenType.AddLast,
        ["addbefore"]       = TokenType.AddBefore,
        ["addafter"]        = TokenType.AddAfter,
        ["movefirst"]       = TokenType.MoveFirst,
        ["movelast"]        = TokenType.MoveLast,
        ["movebefore"]      = TokenType.MoveBefore,
        ["moveafter"]       = TokenType.MoveAfter,
        ["modify"]          = TokenType.Modify,
        ["views"]           = TokenType.Views,
        ["view"]            = TokenType.View,
        ["if"]              = TokenType.If,
        ["then"]            = TokenType.Then,
        ["else"]            = TokenType.Else,
        ["for"]             = TokenType.For,
        ["foreach"]         = TokenType.ForEach,
        ["while"]           = TokenType.While,
        ["do"]              = TokenType.Do,
        ["repeat"]          = TokenType.Repeat,
        ["until"]           = TokenType.Until,
        ["exit"]            = TokenType.Exit,
        ["error"]           = TokenType.Error,
        ["case"]            = TokenType.Case,
        ["of"]              = TokenType.Of,
        ["with"]            = TokenType.With,
        ["record"]          = TokenType.Record,
        ["temporary"]       = TokenType.Temporary,
        ["array"]           = TokenType.Array,
        ["list"]            = TokenType.List,
        ["dictionary"]      = TokenType.Dictionary,
        ["xmlport"]         = TokenType.XmlPort,
        ["true"]            = TokenType.BooleanLiteral,
        ["false"]           = TokenType.BooleanLiteral,
        // Annotations
        ["integrationevent"]  = TokenType.IntegrationEvent,
        ["businessevent"]     = TokenType.BusinessEvent,
        ["eventsubscriber"]   = TokenType.EventSubscriber,
        ["nondebuggable"]     = TokenType.NonDebuggable,
        ["tryfunction"]       = TokenType.TryFunction,
        ["indataset"]         = TokenType.InDataSet,
        ["obsolete"]          = TokenType.Obsolete,
        ["conditional"]       = TokenType.Conditional,
        ["externalaccess"]    = TokenType.ExternalAccess,
        ["objecttype"]        = TokenType.ObjectType,
    };
}
