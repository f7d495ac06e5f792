/*
 * Data holder for one call: optional receiver, method name, source line.
 */
namespace BusinessCentralGraphIndexer.Parsing.Ast;

public sealed class AlCallStatement
{
    public string? Receiver { get; set; }
    public string MethodName { get; set; } = string.Empty;
    public int Line { get; set; }
}
