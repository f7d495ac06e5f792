using BusinessCentralGraphIndexer.Parsing.Ast;

namespace BusinessCentralGraphIndexer.Analysis;

/// <summary>
/// Builds and queries the global symbol table from parsed AL source files.
/// Keyed by (ObjectKind, Name) and (ObjectKind, Id).
/// </summary>
public sealed class SymbolTable
{
  private readonly Dictionary<(AlObjectKind Kind, string Name), AlObject> _byKindAndName =
    new();

  private readonly Dictionary<(AlObjectKind Kind, int Id), AlObject> _byKindAndId =
    new();

  private readonly List<(AlSourceFile File, AlObject Object)> _all = [];

  /// <summary>
  /// Registers all objects defined in the given source file.
  /// </summary>
  /// <param name="file">Parsed source file.</param>
  public void RegisterFile(AlSourceFile file)
  {
    foreach (AlObject obj in file.Objects)
    {
      // Every object goes into the full list, including those that lose a duplicate-key race
      // below.
      _all.Add((file, obj));
      (AlObjectKind Kind, string Name) key = (obj.Kind, Normalize(obj.Name));
      // TryAdd keeps the first object registered under a kind and name, so a later duplicate never
      // replaces it and can only be found through All.
      _ = _byKindAndName.TryAdd(key, obj);
      // Objects with no positive id, such as ones parsed without a number, are reachable by name
      // only.
      if (obj.ObjectId > 0)
      {
        (AlObjectKind Kind, int Id) idKey = (obj.Kind, obj.ObjectId);
        _ = _byKindAndId.TryAdd(idKey, obj);
      }
    }
  }

  /// <summary>
  /// Resolves an object by kind and name.
  /// </summary>
  /// <param name="kind">Object kind.</param>
  /// <param name="name">Object name (case-insensitive).</param>
  /// <returns>The matching object, or <c>null</c>.</returns>
  public AlObject? ResolveByName(AlObjectKind kind, string name)
  {
    _ = _byKindAndName.TryGetValue((kind, Normalize(name)), out AlObject? result);
    return result;
  }

  /// <summary>
  /// Resolves an object by kind and numeric id.
  /// </summary>
  /// <param name="kind">Object kind.</param>
  /// <param name="id">Numeric object id.</param>
  /// <returns>The matching object, or <c>null</c>.</returns>
  public AlObject? ResolveById(AlObjectKind kind, int id)
  {
    _ = _byKindAndId.TryGetValue((kind, id), out AlObject? result);
    return result;
  }

  /// <summary>Gets all (file, object) pairs registered in this symbol table.</summary>
  public IReadOnlyList<(AlSourceFile File, AlObject Object)> All => _all;

  /// <summary>Normalizes an identifier name for symbol table lookup (strips quotes).</summary>
  private static string Normalize(string name) =>
    name.Trim('"', ' ').ToUpperInvariant();
}
