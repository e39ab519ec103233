/*
 * Converts between latitude/longitude and local meters around an origin, shrinking longitude
 * degrees by the cosine of latitude.
 */
using Meltavo.VzPlan.Core.Plans;

namespace Meltavo.VzPlan.Core.Geometry;

/// <summary>
/// Equirectangular projection around a local origin. Adequate for a single
/// township.
/// </summary>
public sealed class LocalProjection(double originLat, double originLon)
{
    private const double MetersPerDegreeLat = 110_574.0;
    private const double MetersPerDegreeLonAtEquator = 111_320.0;

    /// <summary>
    /// At latitude 60 the cosine is 0.5, so one longitude degree is about 55,660 m.
    /// </summary>
    private static double MetersPerDegreeLon(double lat) =>
        MetersPerDegreeLonAtEquator * Math.Cos(lat * Math.PI / 180.0);

    public Vec ToLocal(GeoPoint p) => new(
        (p.Lon - originLon) * MetersPerDegreeLon(p.Lat),
        (p.Lat - originLat) * MetersPerDegreeLat);

    public GeoPoint ToGeo(Vec v)
    {
        // Latitude is solved first so that longitude is scaled at the point's own latitude,
        // mirroring ToLocal.
        var lat = originLat + v.Y / MetersPerDegreeLat;
        return new GeoPoint(lat, originLon + v.X / MetersPerDegreeLon(lat));
    }

    public double Distance(GeoPoint a, GeoPoint b) => (ToLocal(a) - ToLocal(b)).Length;
}
