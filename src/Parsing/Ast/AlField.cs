/*
 * Data holder for one field: numeric id, name, type reference, its triggers and line span.
 */
namespace BusinessCentralGraphIndexer.Parsing.Ast;

public sealed class AlField
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// DataType and Triggers start non-null, so readers need no null checks.
    /// </summary>
    public AlTypeRef DataType { get; set; } = new();
    public List<AlTrigger> Triggers { get; set; } = [];
    public int StartLine { get; set; }
    public int EndLine { get; set; }
}
