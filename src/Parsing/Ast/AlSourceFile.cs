/*
 * One parsed source file with its objects; the nullable extension fields carry package manifest
 * data when it is known.
 */
namespace BusinessCentralGraphIndexer.Parsing.Ast;

public sealed class AlSourceFile
{
    public string FilePath { get; set; } = string.Empty;
    public string? PackagePath { get; set; }
    public string? ExtensionId { get; set; }
    public string? ExtensionName { get; set; }
    public string? ExtensionPublisher { get; set; }
    public string? ExtensionVersion { get; set; }
    public bool IsExternal { get; set; }
    public List<AlObject> Objects { get; set; } = [];
}
