/*
 * Holds a municipal border as polygons of [lon, lat] rings and reports whether a position is
 * inside it and how many meters it is from it. A box over the outer rings serves as a quick reject
 * before ray casting.
 */
using System.Text.Json.Serialization;
using Meltavo.VzPlan.Core.Maps;
using Meltavo.VzPlan.Core.Plans;

namespace Meltavo.VzPlan.Core.Geometry;

/// <summary>
/// Administrative border of one municipality (outer ring, optional holes;
/// pairs [lon, lat]) — the outer bound of its operating area.
/// </summary>
public sealed record MunicipalityBoundary(string Key, IReadOnlyList<IReadOnlyList<double[][]>> Polygons)
{
    /// <summary>
    /// Built once from the outer rings only (index 0). At least one polygon with a non-empty outer
    /// ring is needed, because Min and Max throw on an empty sequence.
    /// </summary>
    [JsonIgnore]
    public GeoBounds Bounds { get; } = new(
        Polygons.SelectMany(p => p[0]).Min(c => c[0]),
        Polygons.SelectMany(p => p[0]).Min(c => c[1]),
        Polygons.SelectMany(p => p[0]).Max(c => c[0]),
        Polygons.SelectMany(p => p[0]).Max(c => c[1]));

    /// <summary>Ray casting over every ring, holes included.</summary>
    public bool Contains(GeoPoint point)
    {
        if (!Bounds.Contains(point.Lat, point.Lon)) return false;
        var inside = false;
        foreach (var ring in Polygons.SelectMany(p => p))
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                var (xi, yi) = (ring[i][0], ring[i][1]);
                var (xj, yj) = (ring[j][0], ring[j][1]);
                // Counts the edges that straddle the point's latitude and lie east of it; the
                // straddle test also keeps yj - yi nonzero. Each crossing flips inside, so a point
                // in a hole flips twice and ends outside.
                if (yi > point.Lat != yj > point.Lat
                    && point.Lon < (xj - xi) * (point.Lat - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
        return inside;
    }

    /// <summary>Meters from the geographic position to the nearest ring edge.</summary>
    public double DistanceToBoundary(GeoPoint point)
    {
        // Projecting around the query point puts it at the origin, so the closest point on each
        // edge is at t = -a·ab / |ab|².
        var projection = new LocalProjection(point.Lat, point.Lon);
        var best = double.MaxValue;
        foreach (var ring in Polygons.SelectMany(p => p))
            for (var i = 1; i < ring.Length; i++)
            {
                var a = projection.ToLocal(new GeoPoint(ring[i - 1][1], ring[i - 1][0]));
                var b = projection.ToLocal(new GeoPoint(ring[i][1], ring[i][0]));
                var ab = b - a;
                var t = ab.Dot(ab) < 1e-9 ? 0
                    : Math.Clamp(-a.Dot(ab) / ab.Dot(ab), 0, 1);
                best = Math.Min(best, (a + ab * t).Length);
            }
        return best;
    }
}
