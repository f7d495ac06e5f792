/*
 * Plain data holder for an event subscriber's four target strings; each defaults to empty, never
 * null.
 */
namespace BusinessCentralGraphIndexer.Parsing.Ast;

public sealed class AlEventSubscriberAttribute
{
    public string ObjectType { get; set; } = string.Empty;
    public string ObjectName { get; set; } = string.Empty;
    public string EventName { get; set; } = string.Empty;
    public string ElementName { get; set; } = string.Empty;
}
