/*
 * Builds the licensed operating area from license region keys and installed map packages, then
 * tests positions against it. For resolves the keys into municipalities, their borders and county
 * map areas. Contains checks installed areas first and then each border together with its buffer.
 */
using Meltavo.VzPlan.Core.Licensing;
using Meltavo.VzPlan.Core.Maps;
using Meltavo.VzPlan.Core.Plans;
using Meltavo.VzPlan.Core.Regions;

namespace Meltavo.VzPlan.Core.Geometry;

/// <summary>
/// Licensed operating area: the administrative borders of the licensed
/// municipalities united with the installed map areas of licensed counties.
/// A position counts if it lies in an installed area, or inside a municipality's
/// border or no more than <see cref="BufferMeters"/> away from it.
/// </summary>
public sealed class PlanningArea
{
    /// <summary>Slack around each zone before it stops counting: GPS jitter just
    /// outside the border is not a refusal.</summary>
    public const double BufferMeters = 200;

    public PlanningArea(IReadOnlyList<Municipality> municipalities,
                        IReadOnlyList<MunicipalityBoundary> boundaries,
                        IReadOnlyList<GeoBounds> freeAreas)
    {
        Municipalities = municipalities;
        Boundaries = boundaries;
        FreeAreas = freeAreas;
        // Bounds covers every border box and every installed area together.
        Bounds = GeoBounds.Union(boundaries.Select(b => b.Bounds).Concat(freeAreas));
    }

    public IReadOnlyList<Municipality> Municipalities { get; }

    /// <summary>Outer bounds (administrative borders).</summary>
    public IReadOnlyList<MunicipalityBoundary> Boundaries { get; }

    /// <summary>Installed map areas of licensed counties: a position here already
    /// has a map to draw on.</summary>
    public IReadOnlyList<GeoBounds> FreeAreas { get; }

    public GeoBounds Bounds { get; }

    /// <summary>
    /// Municipality names joined by comma and space, including any municipality whose border was
    /// not found.
    /// </summary>
    public string Name => string.Join(", ", Municipalities.Select(m => m.Name));

    /// <summary>Inside an installed area or within a municipality's border (plus buffer).</summary>
    public bool Contains(GeoPoint point) =>
        FreeAreas.Any(b => b.Contains(point.Lat, point.Lon)) ||
        Boundaries.Any(b =>
        {
            // The cheap box test runs first, and the ring distance is computed only for points
            // that lie outside the border but within the widened box.
            var zone = b.Bounds.Expand(BufferMeters);
            return zone.Contains(point.Lat, point.Lon)
                && (b.Contains(point) || b.DistanceToBoundary(point) <= BufferMeters);
        });

    /// <summary>The licensed area, if the license legitimizes one. Installed but
    /// unlicensed municipality territory is not operating area.</summary>
    public static PlanningArea? For(LicenseData? license, IEnumerable<MapManifest> packages)
    {
        if (license is null) return null;
        // Eight-character keys are resolved as municipalities and five-character keys are taken as
        // counties below. Keys that resolve to nothing, and municipalities without a border, are
        // dropped by OfType.
        var municipalities = license.RegionKeys.Where(k => k.Length == 8)
            .Select(Regions.Municipalities.Find)
            .OfType<Municipality>().ToList();
        var boundaries = municipalities.Select(m => Regions.Municipalities.Boundary(m.Key))
            .OfType<MunicipalityBoundary>().ToList();
        // Without any municipality border there is no area, even when licensed counties have
        // installed packages.
        if (boundaries.Count == 0) return null;
        // A licensed county is installed area for every town inside it.
        var counties = license.RegionKeys.Where(k => k.Length == 5).ToHashSet();
        // Only packages whose region key is a licensed county key contribute their bounds.
        var freeAreas = packages.Where(p => counties.Contains(p.RegionKey))
            .Select(p => p.Bounds).ToList();
        return new PlanningArea(municipalities, boundaries, freeAreas);
    }
}
