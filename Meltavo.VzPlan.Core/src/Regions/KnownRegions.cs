/*
 * Keeps a fixed list of the regions the tool covers, each with a key, display name, kind and
 * map-extract download location, and finds a region by its key.
 */
namespace Meltavo.VzPlan.Core.Regions;

/// <summary>A region the tool covers. Fixed in code, not in settings.</summary>
public sealed record Region(string Key, string Name, RegionKind Kind, string GeofabrikExtract);

public static class KnownRegions
{
    /// <summary>
    /// Base shared by every extract location; each entry appends a file name, and each extract file
    /// serves two regions.
    /// </summary>
    private const string Geofabrik = "https://download.geofabrik.de/europe/germany/baden-wuerttemberg/";

    public static IReadOnlyList<Region> All { get; } =
    [
        new("08335", "Landkreis Konstanz", RegionKind.Landkreis,
           $"{Geofabrik}freiburg-regbez-latest.osm.pbf"),
        new("08327", "Landkreis Tuttlingen", RegionKind.Landkreis,
           $"{Geofabrik}freiburg-regbez-latest.osm.pbf"),
        new("08437", "Landkreis Sigmaringen", RegionKind.Landkreis,
           $"{Geofabrik}tuebingen-regbez-latest.osm.pbf"),
        new("08435", "Bodenseekreis", RegionKind.Landkreis,
           $"{Geofabrik}tuebingen-regbez-latest.osm.pbf")
    ];

    /// <summary>
    /// Matches Key exactly and case-sensitively; returns null for an unknown key.
    /// </summary>
    public static Region? Find(string key) => All.FirstOrDefault(r => r.Key == key);
}
