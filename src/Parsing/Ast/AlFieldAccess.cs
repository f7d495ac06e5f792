/*
 * Records one receiver-qualified field use, its line, and an IsWrite flag.
 */
namespace BusinessCentralGraphIndexer.Parsing.Ast;

public sealed class AlFieldAccess
{
    public string Receiver { get; set; } = string.Empty;
    public string FieldName { get; set; } = string.Empty;
    public bool IsWrite { get; set; }
    public int Line { get; set; }
}
