/*
 * Maps longitude and latitude to OpenStreetMap tile column and row at a zoom level, clamped to
 * 0..2^zoom−1, and builds an inclusive tile range for a bounding box, taking the top row from its
 * northern edge.
 */
namespace Meltavo.VzPlan.Core.Maps;

/// <summary>Slippy-map tile mathematics (Web Mercator, OpenStreetMap tile scheme).</summary>
public static class TileMath
{
    public static int LonToTileX(double lon, int zoom) =>
        Math.Clamp((int)Math.Floor((lon + 180.0) / 360.0 * (1 << zoom)), 0, (1 << zoom) - 1);

    public static int LatToTileY(double lat, int zoom)
    {
        var rad = lat * Math.PI / 180.0;
        // Latitude 0 makes the log term 0, so y is 2^zoom/2, the middle row.
        var y = (1.0 - Math.Log(Math.Tan(rad) + 1.0 / Math.Cos(rad)) / Math.PI) / 2.0 * (1 << zoom);
        return Math.Clamp((int)Math.Floor(y), 0, (1 << zoom) - 1);
    }

    /// <summary>Tile range (inclusive) covering the bounds: (xMin, yMin, xMax, yMax).</summary>
    public static (int XMin, int YMin, int XMax, int YMax) TileRange(GeoBounds bounds, int zoom) =>
        (LonToTileX(bounds.MinLon, zoom), LatToTileY(bounds.MaxLat, zoom),
         LonToTileX(bounds.MaxLon, zoom), LatToTileY(bounds.MinLat, zoom));
}
