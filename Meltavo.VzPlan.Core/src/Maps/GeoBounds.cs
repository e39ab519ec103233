/*
 * A geographic box given by its western, southern, eastern and northern edges, with an
 * edge-inclusive containment test, growth by a distance in meters and the union of several boxes.
 */
namespace Meltavo.VzPlan.Core.Maps;

/// <summary>Geographic bounding box in degrees (WGS84).</summary>
public sealed record GeoBounds(double MinLon, double MinLat, double MaxLon, double MaxLat)
{
    private const double MetersPerDegreeLat = 111_320.0;

    public bool Contains(double lat, double lon) =>
        lat >= MinLat && lat <= MaxLat && lon >= MinLon && lon <= MaxLon;

    /// <summary>Pushes every edge out by the given meters; longitude degrees shrink towards the poles.</summary>
    public GeoBounds Expand(double meters)
    {
        var dLat = meters / MetersPerDegreeLat;
        var cos = Math.Cos((MinLat + MaxLat) / 2.0 * Math.PI / 180.0);
        var dLon = meters / (MetersPerDegreeLat * Math.Max(cos, 1e-6));
        return new(MinLon - dLon, MinLat - dLat, MaxLon + dLon, MaxLat + dLat);
    }

    /// <summary>The smallest box that holds all given boxes; at least one is needed.</summary>
    public static GeoBounds Union(IEnumerable<GeoBounds> bounds)
    {
        var all = bounds.ToList();
        return new(all.Min(b => b.MinLon), all.Min(b => b.MinLat), all.Max(b => b.MaxLon), all.Max(b => b.MaxLat));
    }
}
