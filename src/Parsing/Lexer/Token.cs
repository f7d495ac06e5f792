namespace BusinessCentralGraphIndexer.Parsing.Lexer;

/// <summary>
/// The numeric values follow the declaration order, so inserting members renumbers every member
/// after them.
/// </summary>
public enum TokenType
{
    // Literals
    Identifier,
    /// <summary>
    /// Decimal numbers such as 1.5 are also given this type.
    /// </summary>
    IntegerLiteral,
    BooleanLiteral,
    /// <summary>
    /// This type is also used for double-quoted identifiers.
    /// </summary>
    StringLiteral,

    // Keywords
    Table,
    TableExtension,
    Page,
    PageExtension,
    Codeunit,
    Report,
    Query,
    Enum,
    Interface,
    EnumExtension,
    ReportExtension,

    Fields,
    Field,
    Keys,
    Key,
    Value,
    Var,
    Begin,
    End,
    Trigger,
    Procedure,
    Local,
    Internal,
    Protected,
    Extends,
    Implements,

    Actions,
    Layout,
    Area,
    Group,
    Part,
    Separator,
    SystemPart,
    DataSet,
    Column,
    Filter,
    DataItem,
    AddFirst,
    AddLast,
    AddAfter,
    AddBefore,
    MoveFirst,
    MoveLast,
    MoveAfter,
    MoveBefore,
    Modify,
    Views,
    View,

    If,
    Then,
    Else,
    For,
    ForEach,
    While,
    Do,
    Repeat,
    Until,
    Exit,
    Error,
    Case,
    Of,
    With,
    Record,
    Temporary,
    Array,
    List,
    Dictionary,
    XmlPort,

    // Annotations (@[...])
    IntegrationEvent,
    BusinessEvent,
    EventSubscriber,
    NonDebuggable,
    TryFunction,
    InDataSet,
    Obsolete,
    Conditional,
    ExternalAccess,
    ObjectType,

    // Punctuation
    LParen,
    RParen,
    LBrace,
    RBrace,
    LBracket,
    RBracket,
    Semicolon,
    Comma,
    Dot,
    DotDot,
    Colon,
    DoubleColon,
    Assign,
    Plus,
    Minus,
    Star,
    Slash,
    Ampersand,
    At,
    /// <summary>
    /// There is no token for this character in AL syntax other than this one; the lexer produces it
    /// for '#'.
    /// </summary>
    Hash,
    Equals,
    LessThan,
    GreaterThan,
    LessOrEqual,
    GreaterOrEqual,
    NotEquals,
    Eof,
}

/// <summary>
/// Value holds the text as written, with the quotes removed from quoted tokens and doubled quotes
/// collapsed.
/// </summary>
public sealed record Token(
    TokenType Type,
    string Value,
    int Line,
    int Column);
