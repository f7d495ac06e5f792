namespace BusinessCentralGraphIndexer.Parsing.Ast;

/// <summary>
/// Represents an AL language type reference, including optional data sub-type,
/// sizing parameter (e.g. Text[50]), and temporary modifier.
///
/// Examples:
///   Text[50]              → TypeName="Text", Parameter="50"
///   Code[20]              → TypeName="Code", Parameter="20"
///   Integer               → TypeName="Integer"
///   Record Customer       → TypeName="Record", SubTypeName="Customer"
///   Record Customer temporary → TypeName="Record", SubTypeName="Customer", IsTemporary=true
///   Enum "Sales Doc. Type" → TypeName="Enum", SubTypeName="Sales Doc. Type"
/// </summary>
public sealed class AlTypeRef
{
    /// <summary>Base type keyword: Text, Code, Integer, Record, Enum, etc.</summary>
    public string TypeName { get; set; } = string.Empty;

    /// <summary>Data subtype for Record/Enum/Codeunit/Page/etc. e.g. "Customer".</summary>
    public string? SubTypeName { get; set; }

    /// <summary>Sizing parameter inside brackets. e.g. "50" from Text[50].</summary>
    public string? Parameter { get; set; }

    /// <summary>True if "temporary" keyword was present.</summary>
    public bool IsTemporary { get; set; }

    /// <summary>
    /// Quotes the subtype always, so Record Customer prints as Record "Customer"; the output does
    /// not reproduce the source spelling exactly.
    /// </summary>
    public override string ToString()
    {
        var sb = new System.Text.StringBuilder(TypeName);
        if (SubTypeName is not null) sb.Append($" \"{SubTypeName}\"");
        // Order is fixed: base type, quoted subtype, bracketed size, then " temporary", e.g.
        // Text[50] or Record "Customer" temporary.
        if (Parameter is not null) sb.Append($"[{Parameter}]");
        if (IsTemporary) sb.Append(" temporary");
        return sb.ToString();
    }
}

/// <summary>
/// A variable (or parameter) declaration within an AL procedure/trigger.
/// </summary>
public sealed class AlVariable
{
    /// <summary>
    /// Holds a parameter as well as a local variable; the name is stored as given, with no quoting
    /// or case change.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty AlTypeRef, never null, so callers can read DataType.TypeName without a
    /// null check.
    /// </summary>
    public AlTypeRef DataType { get; set; } = new();

    /// <summary>1-based source line where this variable is declared.</summary>
    public int Line { get; set; }
}
