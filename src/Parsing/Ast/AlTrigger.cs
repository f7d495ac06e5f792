/*
 * Parsed trigger: name, local variables, calls, field accesses and line span, like AlProcedure
 * without access flags or parameters.
 */
namespace BusinessCentralGraphIndexer.Parsing.Ast;

public sealed class AlTrigger
{
    public string Name { get; set; } = string.Empty;
    public List<AlVariable> Variables { get; set; } = [];
    public List<AlCallStatement> Calls { get; set; } = [];
    public List<AlFieldAccess> FieldAccesses { get; set; } = [];
    public int StartLine { get; set; }
    public int EndLine { get; set; }
}
