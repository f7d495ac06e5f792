using BusinessCentralGraphIndexer.Parsing.Ast;

namespace BusinessCentralGraphIndexer.Analysis;

/// <summary>
/// Resolves type references and identifiers to AST objects using the symbol table.
/// </summary>
public sealed class SymbolResolver
{
  /// <summary>
  /// Only these AL variable type names map to object kinds; any other type name makes
  /// ResolveTypeRef return null.
  /// </summary>
  private static readonly Dictionary<string, AlObjectKind> TypeNameToKind =
    new(StringComparer.OrdinalIgnoreCase)
    {
      ["Record"] = AlObjectKind.Table,
      ["Codeunit"] = AlObjectKind.Codeunit,
      ["Page"] = AlObjectKind.Page,
      ["Report"] = AlObjectKind.Report,
      ["Query"] = AlObjectKind.Query,
    };

  /// <summary>
  /// Keys are the object-type strings written in event subscriber attributes; an unlisted type
  /// yields no target.
  /// </summary>
  private static readonly Dictionary<string, AlObjectKind> ObjectTypeStringToKind =
    new(StringComparer.OrdinalIgnoreCase)
    {
      ["Table"] = AlObjectKind.Table,
      ["TableExtension"] = AlObjectKind.TableExtension,
      ["Page"] = AlObjectKind.Page,
      ["PageExtension"] = AlObjectKind.PageExtension,
      ["Codeunit"] = AlObjectKind.Codeunit,
      ["Report"] = AlObjectKind.Report,
      ["Query"] = AlObjectKind.Query,
      ["Enum"] = AlObjectKind.Enum,
    };

  private readonly SymbolTable _symbols;

  /// <summary>
  /// Initializes a new instance of the <see cref="SymbolResolver"/> class.
  /// </summary>
  /// <param name="symbols">The symbol table to resolve against.</param>
  public SymbolResolver(SymbolTable symbols)
  {
    _symbols = symbols;
  }

  /// <summary>
  /// Resolves a type reference (e.g. Record "Customer") to an AST object.
  /// </summary>
  /// <param name="typeRef">The AL type reference node.</param>
  /// <returns>The resolved <see cref="AlObject"/>, or <c>null</c> if unresolved.</returns>
  public AlObject? ResolveTypeRef(AlTypeRef typeRef)
  {
    // A type with no object kind, such as Integer or Text, cannot resolve.
    if (!TypeNameToKind.TryGetValue(typeRef.TypeName, out AlObjectKind kind))
    {
      return null;
    }

    string? targetName = typeRef.SubTypeName;
    // A bare type with no subtype, e.g. Record without a table name, has nothing to look up and
    // returns null.
    return string.IsNullOrEmpty(targetName) ? null : _symbols.ResolveByName(kind, targetName);
  }

  /// <summary>
  /// Resolves an object by kind and name against the whole symbol table.
  /// </summary>
  /// <param name="kind">Object kind.</param>
  /// <param name="name">Object name (case-insensitive).</param>
  /// <returns>The matching object, or <c>null</c>.</returns>
  public AlObject? ResolveByName(AlObjectKind kind, string name) => _symbols.ResolveByName(kind, name);

  /// <summary>
  /// Resolves an event subscriber attribute to the target object and procedure.
  /// </summary>
  /// <param name="attr">The parsed event subscriber attribute.</param>
  /// <returns>Target object and one procedure if found.</returns>
  public (AlObject? TargetObject, AlProcedure? TargetProcedure) ResolveEventSubscriber(
    AlEventSubscriberAttribute attr)
  {
    if (!ObjectTypeStringToKind.TryGetValue(attr.ObjectType, out AlObjectKind kind))
    {
      return (null, null);
    }

    AlObject? target = _symbols.ResolveByName(kind, attr.ObjectName);
    if (target is null)
    {
      return (null, null);
    }

    // The first procedure whose name matches the event name, ignoring case, wins; when none
    // matches, the target object is still returned with a null procedure.
    AlProcedure? proc = target
      .Procedures
      .FirstOrDefault(p => p.Name.Equals(
        attr.EventName,
        StringComparison.OrdinalIgnoreCase));

    return (target, proc);
  }
}
