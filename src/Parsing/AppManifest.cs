using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;

namespace BusinessCentralGraphIndexer.Parsing;

public sealed class AppManifest
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}

/// <summary>
/// Reads the manifest and embedded .al source from .app package files, and app.json from source
/// folders. Every public read swallows errors and returns a fallback, an empty list or null instead
/// of throwing.
/// </summary>
public sealed class AppPackageReader
{
    private static readonly XNamespace ManifestNs2012 = "http://schemas.microsoft.com/navx/2012/manifest";
    private static readonly XNamespace ManifestNs2015 = "http://schemas.microsoft.com/navx/2015/manifest";

    // NAVX package layout (40-byte little-endian header preceding the inner ZIP):
    //   0   magic "NAVX"
    //   4   header size
    //   8   format version (at most 2)
    //   12  16 bytes, skipped
    //   28  int64 - inner app ZIP length
    //   36  uint32 magic "NAVX"
    private const uint NavxMagic = 0x5856414E; // "NAVX" as little-endian uint32
    /// <summary>
    /// Compared against the first 8 bytes of the inner ZIP, read as a little-endian int64, to
    /// recognise runtime packages.
    /// </summary>
    private const long RuntimePackageMarker = 0x0100000041454E2E;
    private const int NavxHeaderSize = 40;

    /// <summary>
    /// Read NavxManifest.xml from the inner ZIP inside a .app file.
    /// Returns a fallback manifest on any failure.
    /// </summary>
    public AppManifest ReadManifest(string appFilePath)
    {
        // Any exception, including malformed XML, yields the file-name fallback, so callers always
        // get a manifest.
        try
        {
            // Runtime packages are not skipped here, so a manifest is still read from packages
            // whose source is ignored.
            using var innerZip = OpenAppZip(appFilePath, skipRuntimePackages: false);
            if (innerZip is null) return FallbackManifest(appFilePath);

            var manifestEntry = innerZip.Entries
                .FirstOrDefault(e => e.Name.Equals("NavxManifest.xml", StringComparison.OrdinalIgnoreCase));
            if (manifestEntry is null) return FallbackManifest(appFilePath);

            using var stream = manifestEntry.Open();
            var doc = XDocument.Load(stream);
            // Both manifest namespaces are accepted; the 2012 one is tried first.
            var appEl = doc.Root?.Element(ManifestNs2012 + "App")
                     ?? doc.Root?.Element(ManifestNs2015 + "App");
            if (appEl is null) return FallbackManifest(appFilePath);

            return new AppManifest
            {
                Id        = appEl.Attribute("Id")?.Value        ?? string.Empty,
                Name      = appEl.Attribute("Name")?.Value      ?? string.Empty,
                Publisher = appEl.Attribute("Publisher")?.Value ?? string.Empty,
                Version   = appEl.Attribute("Version")?.Value   ?? string.Empty,
            };
        }
        catch
        {
            return FallbackManifest(appFilePath);
        }
    }

    public bool IsZipPackage(string appFilePath)
    {
        // Runtime packages are skipped by default, so this returns false for them even when they
        // hold a valid ZIP.
        using var zip = OpenAppZip(appFilePath);
        return zip is not null;
    }

    /// <summary>
    /// Read .al source files embedded in a .app container.
    /// Handles the NAVX binary header that wraps the inner ZIP.
    /// </summary>
    public IReadOnlyList<(string Path, string Content)> ReadAlFiles(string appFilePath)
    {
        var results = new List<(string, string)>();
        try
        {
            using var innerZip = OpenAppZip(appFilePath);
            if (innerZip is null) return results;

            // Packages with a ReadyToRun manifest carry their source in a nested .app
            var rtrEntry = innerZip.Entries
                .FirstOrDefault(e => e.FullName.Equals("readytorunappmanifest.json", StringComparison.OrdinalIgnoreCase));
            // When the ReadyToRun manifest is present, only the nested .app is read and the outer
            // entries are ignored.
            if (rtrEntry is not null)
                return ReadAlFilesFromReadyToRun(innerZip, rtrEntry);

            foreach (var entry in innerZip.Entries)
            {
                // Matches on the entry name, so .al files in any subfolder are picked up; the full
                // path is kept as the result path.
                if (!entry.Name.EndsWith(".al", StringComparison.OrdinalIgnoreCase))
                    continue;

                using var stream = entry.Open();
                using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
                results.Add((entry.FullName, reader.ReadToEnd()));
            }
        }
        catch
        {
            // Not a valid zip or unreadable
        }
        // Files read before a failure are still returned, since the catch falls through to here.
        return results;
    }

    /// <summary>
    /// Open the inner app ZIP from a .app container.
    ///
    /// A NAVX container starts with a 40-byte header whose first and last fields are the
    /// "NAVX" magic and which holds the length of the ZIP that follows it.
    /// When skipRuntimePackages is set, an inner ZIP whose first 8 bytes equal
    /// RuntimePackageMarker is ignored.
    /// A file that starts with the "PK" signature is opened as a plain ZIP.
    /// </summary>
    private static ZipArchive? OpenAppZip(string appFilePath, bool skipRuntimePackages = true)
    {
        try
        {
            using var fs = File.OpenRead(appFilePath);
            // Fewer than 4 bytes cannot hold the first magic value.
            if (fs.Length < 4) return null;

            using var br = new BinaryReader(fs, System.Text.Encoding.UTF8, leaveOpen: true);
            var firstMagic = br.ReadUInt32();

            if (firstMagic == NavxMagic)
            {
                br.ReadUInt32(); // header size
                var version = br.ReadUInt32();
                // Only format versions up to 2 are accepted.
                if (version > 2) return null;
                br.ReadBytes(16);
                var zipLen = br.ReadInt64();
                var secondMagic = br.ReadUInt32();
                // The length must be positive, fit the int cast below, and lie within the file
                // after the 40-byte header; otherwise the container is treated as unreadable.
                if (secondMagic != NavxMagic || zipLen <= 0 || zipLen > int.MaxValue
                    || fs.Position + zipLen > fs.Length)
                    return null;

                // The inner ZIP is copied into memory so the archive outlives the file stream,
                // which is disposed on return.
                var zipBytes = br.ReadBytes((int)zipLen);
                if (skipRuntimePackages && zipBytes.Length >= 8
                    && BitConverter.ToInt64(zipBytes, 0) == RuntimePackageMarker)
                    return null;
                return new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read, leaveOpen: false);
            }

            // Only the low two bytes are compared, so any file starting with "PK" qualifies.
            if ((firstMagic & 0xFFFF) == 0x4B50) // "PK"
            {
                // The file is re-read from the start, because the reader has already consumed 4
                // bytes of the stream.
                var bytes = File.ReadAllBytes(appFilePath);
                return new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read, leaveOpen: false);
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads .al source files from the nested .app named by the ReadyToRun manifest.
    /// The nested file is extracted to a temp path and passed to ReadAlFiles.
    /// </summary>
    private IReadOnlyList<(string Path, string Content)> ReadAlFilesFromReadyToRun(
        ZipArchive outerZip, ZipArchiveEntry rtrManifestEntry)
    {
        try
        {
            using var rtrStream = rtrManifestEntry.Open();
            using var doc = JsonDocument.Parse(rtrStream);
            if (!doc.RootElement.TryGetProperty("EmbeddedAppFileName", out var embeddedNameEl))
                return Array.Empty<(string, string)>();

            var embeddedName = embeddedNameEl.GetString();
            if (string.IsNullOrEmpty(embeddedName))
                return Array.Empty<(string, string)>();

            // The manifest name is URI-escaped, so it is unescaped before being compared with the
            // entry paths.
            var appEntry = outerZip.Entries.FirstOrDefault(e =>
                e.FullName.Equals(Uri.UnescapeDataString(embeddedName), StringComparison.OrdinalIgnoreCase));
            if (appEntry is null) return Array.Empty<(string, string)>();

            // A unique name keeps parallel reads from colliding; the finally block deletes the
            // file even when reading fails.
            var tmpPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".app");
            try
            {
                appEntry.ExtractToFile(tmpPath);
                // This recursion reopens the nested file with runtime packages skipped, and a
                // nested ReadyToRun manifest would recurse again.
                return ReadAlFiles(tmpPath);
            }
            finally
            {
                File.Delete(tmpPath);
            }
        }
        catch
        {
            return Array.Empty<(string, string)>();
        }
    }

    public AppManifest? TryReadAppJson(string folderPath)
    {
        // Walk from folderPath upward looking for app.json (source dirs use subdirectories)
        var path = FindAppJson(folderPath);
        if (path is null) return null;

        try
        {
            using var stream = File.OpenRead(path);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;
            return new AppManifest
            {
                Id        = GetString(root, "id"),
                Name      = GetString(root, "name"),
                Publisher = GetString(root, "publisher"),
                Version   = GetString(root, "version"),
            };
        }
        catch
        {
            // Unreadable or invalid JSON gives null, the same as when no app.json is found.
            return null;
        }
    }

    /// <summary>
    /// Checks three folders at most: the folder itself, its parent and its grandparent. The walk
    /// stops early at a filesystem root, where GetDirectoryName returns null.
    /// </summary>
    private static string? FindAppJson(string folder)
    {
        // Check the folder itself and up to two levels above
        for (var i = 0; i <= 2; i++)
        {
            if (string.IsNullOrEmpty(folder)) break;
            var candidate = Path.Combine(folder, "app.json");
            if (File.Exists(candidate)) return candidate;
            folder = Path.GetDirectoryName(folder) ?? string.Empty;
        }
        return null;
    }

    /// <summary>
    /// A property that is missing or JSON null becomes an empty string; a non-string value throws
    /// and is caught by the caller.
    /// </summary>
    private static string GetString(JsonElement root, string property) =>
        root.TryGetProperty(property, out var el) ? el.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Only Name is set, taken from the file name without extension; the other fields stay empty.
    /// </summary>
    private static AppManifest FallbackManifest(string appFilePath) =>
        new AppManifest { Name = Path.GetFileNameWithoutExtension(appFilePath) };
}
