namespace BusinessCentralGraphIndexer.Parsing.Ast;

/// <summary>The kind of AL object (Table, Page, Codeunit, etc.).</summary>
public enum AlObjectKind
{
  /// <summary>A standard Table object.</summary>
  Table,
  /// <summary>A TableExtension object.</summary>
  TableExtension,
  /// <summary>A standard Page object.</summary>
  Page,
  /// <summary>A PageExtension object.</summary>
  PageExtension,
  /// <summary>A standard Codeunit object.</summary>
  Codeunit,
  /// <summary>A standard Report object.</summary>
  Report,
  /// <summary>A standard Query object.</summary>
  Query,
  /// <summary>A standard Enum object.</summary>
  Enum,
  /// <summary>An Interface object.</summary>
  Interface,
  /// <summary>An EnumExtension object.</summary>
  EnumExtension,
  /// <summary>A ReportExtension object.</summary>
  ReportExtension,
}
