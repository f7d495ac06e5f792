/*
 * Object model for parsed AL objects: an abstract base holds the kind, name, numeric id, line
 * span, procedures and triggers, and one sealed subclass per object kind adds only what that kind
 * carries. Every subclass constructor sets Kind, so consumers can switch on Kind rather than test
 * types; the setter stays public, so an object initializer can still overwrite it.
 */
namespace BusinessCentralGraphIndexer.Parsing.Ast;

public abstract class AlObject
{
    public AlObjectKind Kind { get; set; }
    public string Name { get; set; } = string.Empty;
    public int ObjectId { get; set; }
    public int StartLine { get; set; }
    public int EndLine { get; set; }
    public List<AlProcedure> Procedures { get; set; } = [];
    public List<AlTrigger> Triggers { get; set; } = [];
}

public sealed class TableObject : AlObject
{
    public List<AlField> Fields { get; set; } = [];
    /// <summary>
    /// Key fields are kept as plain names, not AlField references, so linking them to Fields means
    /// matching by name.
    /// </summary>
    public List<string> PrimaryKeyFields { get; set; } = [];

    public TableObject() => Kind = AlObjectKind.Table;
}

public sealed class TableExtensionObject : AlObject
{
    /// <summary>
    /// Extension targets are text names that default to empty, never null.
    /// </summary>
    public string ExtendsTable { get; set; } = string.Empty;
    public List<AlField> Fields { get; set; } = [];

    public TableExtensionObject() => Kind = AlObjectKind.TableExtension;
}

public sealed class PageObject : AlObject
{
    public PageObject() => Kind = AlObjectKind.Page;

    /// <summary>
    /// Null means no source table; Report and Query use the same convention.
    /// </summary>
    public string? SourceTable { get; set; }
}

public sealed class PageExtensionObject : AlObject
{
    public string ExtendsPage { get; set; } = string.Empty;

    public PageExtensionObject() => Kind = AlObjectKind.PageExtension;
}

public sealed class CodeunitObject : AlObject
{
    /// <summary>
    /// Only codeunits hold object-level variables in this model.
    /// </summary>
    public List<AlVariable> Variables { get; set; } = [];

    public CodeunitObject() => Kind = AlObjectKind.Codeunit;
}

public sealed class ReportObject : AlObject
{
    public ReportObject() => Kind = AlObjectKind.Report;

    public string? SourceTable { get; set; }
}

public sealed class QueryObject : AlObject
{
    public QueryObject() => Kind = AlObjectKind.Query;

    public string? SourceTable { get; set; }
}

public sealed class EnumObject : AlObject
{
    public EnumObject() => Kind = AlObjectKind.Enum;
}

public sealed class EnumExtensionObject : AlObject
{
    public string ExtendsEnum { get; set; } = string.Empty;

    public EnumExtensionObject() => Kind = AlObjectKind.EnumExtension;
}

public sealed class InterfaceObject : AlObject
{
    public InterfaceObject() => Kind = AlObjectKind.Interface;
}

public sealed class ReportExtensionObject : AlObject
{
    public string ExtendsReport { get; set; } = string.Empty;

    public ReportExtensionObject() => Kind = AlObjectKind.ReportExtension;
}
