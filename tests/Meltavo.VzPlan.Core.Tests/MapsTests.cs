/*
 * Tests the planning area allowed by a licence and any installed county packages, and the tile
 * range covering a bounding box.
 */
using Meltavo.VzPlan.Core.Geometry;
using Meltavo.VzPlan.Core.Licensing;
using Meltavo.VzPlan.Core.Maps;
using Meltavo.VzPlan.Core.Plans;

namespace Meltavo.VzPlan.Core.Tests;

public class MapsTests
{
    /// <summary>
    /// Licence with the given region keys and no second date.
    /// </summary>
    private static LicenseData Lizenz(params string[] keys) =>
        new("L-1", "Stadt", "Standard", keys, new DateOnly(2026, 1, 1), null);

    [Fact]
    public void PlanningAreaHoldsTheLicensedTownAndItsBuffer()
    {
        // The area is built from a town key alone, with no installed packages.
        var area = PlanningArea.For(Lizenz("08335043"), [])!;

        Assert.Equal("Konstanz", area.Name);
        Assert.True(area.Contains(new GeoPoint(47.69, 9.17)));
        // About 100 m west of the western border point (9.10, 47.68).
        Assert.True(area.Contains(new GeoPoint(47.68, 9.0987)));
        Assert.False(area.Contains(new GeoPoint(47.98, 8.80)));
    }

    [Fact]
    public void InstalledCountyPackageIsFreeAreaOnlyWhenLicensed()
    {
        var paket = new MapManifest("08327", "Landkreis Tuttlingen", new DateTime(2026, 11, 1), "1", new GeoBounds(8.6, 47.9, 9.0, 48.1));

        // The county point counts only when the licence lists the county's key as well; a licence
        // with only that key, or no licence at all, gives no area.
        Assert.True(PlanningArea.For(Lizenz("08335043", "08327"), [paket])!.Contains(new GeoPoint(47.98, 8.80)));
        Assert.False(PlanningArea.For(Lizenz("08335043"), [paket])!.Contains(new GeoPoint(47.98, 8.80)));
        Assert.Null(PlanningArea.For(Lizenz("08327"), [paket]));
        Assert.Null(PlanningArea.For(null, [paket]));
    }

    [Fact]
    public void TileRangeCoversTheBoxFromItsNorthernEdge()
    {
        // At zoom 14 the box spans tile columns 8606–8611 and rows 5712–5719; the smaller row
        // comes from the northern edge, since tile rows count southward.
        var (xMin, yMin, xMax, yMax) = TileMath.TileRange(new GeoBounds(9.10, 47.65, 9.22, 47.74), 14);

        Assert.Equal((8606, 5712), (xMin, yMin));
        Assert.Equal((8611, 5719), (xMax, yMax));
    }
}
