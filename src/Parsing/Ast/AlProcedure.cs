/*
 * Parsed procedure: access flags, event roles, parameters, local variables, and the calls and
 * field accesses found in its body, plus its line span.
 */
namespace BusinessCentralGraphIndexer.Parsing.Ast;

public sealed class AlProcedure
{
    public string Name { get; set; } = string.Empty;
    public bool IsLocal { get; set; }
    public bool IsInternal { get; set; }
    public bool IsProtected { get; set; }
    public bool IsEventPublisher { get; set; }
    /// <summary>
    /// Null when no subscriber attribute was set; IsEventPublisher is a separate flag.
    /// </summary>
    public AlEventSubscriberAttribute? EventSubscriber { get; set; }
    public List<AlVariable> Parameters { get; set; } = [];
    public List<AlVariable> Variables { get; set; } = [];
    public List<AlCallStatement> Calls { get; set; } = [];
    public List<AlFieldAccess> FieldAccesses { get; set; } = [];
    public int StartLine { get; set; }
    public int EndLine { get; set; }
}
