/*
 * Immutable token with its type, text and 1-based starting line and column.
 */
namespace BusinessCentralGraphIndexer.Parsing.Lexer;

public sealed record Token(
    TokenType Type,
    string Value,
    int Line,
    int Column);
