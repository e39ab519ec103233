/*
 * Installed map packages. A package file (.vzmap) is a zip holding manifest.json (MapManifest),
 * roads.db (the file RoadNetwork.Load reads) and tiles/{z}/{x}/{y}.png. Installing unpacks it into
 * a folder of the maps directory named after its region key; removing deletes that folder.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Meltavo.VzPlan.Core.Maps;

/// <summary>Ergebnis einer Installation oder Entfernung, wie der Kartendialog es zeigt.</summary>
public sealed record MapInstallResult(bool Success, string Message, MapManifest? Manifest);

/// <summary>Ein installiertes Kartenpaket.</summary>
public sealed record MapPackage(string Directory, MapManifest Manifest)
{
    public string RoadsFile => Path.Combine(Directory, "roads.db");
    public string TilesDirectory => Path.Combine(Directory, "tiles");

    /// <summary>Alle Pakete im Kartenordner, deren Manifest lesbar ist.</summary>
    public static IReadOnlyList<MapPackage> FindInstalled(string mapsDirectory) =>
        !System.IO.Directory.Exists(mapsDirectory) ? [] :
        System.IO.Directory.EnumerateDirectories(mapsDirectory).Order()
            .Select(d => MapPackageFile.ReadManifestJson(Path.Combine(d, MapPackageFile.ManifestName)) is { } m
                ? new MapPackage(d, m) : null)
            .OfType<MapPackage>().ToList();

    /// <summary>Entpackt die Paketdatei in den Kartenordner und ersetzt ein Paket derselben Region.</summary>
    public static MapInstallResult Install(string packageFile, string mapsDirectory)
    {
        if (MapPackageFile.ReadManifest(packageFile) is not { } manifest)
            return new(false, $"{Path.GetFileName(packageFile)} ist kein Kartenpaket.", null);
        var ziel = Path.Combine(mapsDirectory, manifest.RegionKey);
        if (System.IO.Directory.Exists(ziel)) System.IO.Directory.Delete(ziel, true);
        ZipFile.ExtractToDirectory(packageFile, ziel);
        return new(true, $"{manifest.RegionName} (Stand {manifest.Version}) installiert.", manifest);
    }

    public static void Remove(string mapsDirectory, string regionKey)
    {
        var ordner = Path.Combine(mapsDirectory, regionKey);
        if (System.IO.Directory.Exists(ordner)) System.IO.Directory.Delete(ordner, true);
    }
}

public static class MapPackageFile
{
    public const string ManifestName = "manifest.json";
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>Das Manifest einer .vzmap-Datei, oder <c>null</c> für eine Datei, die kein Paket ist.</summary>
    public static MapManifest? ReadManifest(string file)
    {
        try
        {
            using var zip = ZipFile.OpenRead(file);
            if (zip.GetEntry(ManifestName) is not { } eintrag) return null;
            using var stream = eintrag.Open();
            return Valid(JsonSerializer.Deserialize<MapManifest>(stream, Options));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static MapManifest? ReadManifestJson(string file)
    {
        try { return File.Exists(file) ? Valid(JsonSerializer.Deserialize<MapManifest>(File.ReadAllText(file), Options)) : null; }
        catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }

    private static MapManifest? Valid(MapManifest? m) =>
        m is { RegionKey.Length: > 0, Bounds: not null } ? m : null;
}
