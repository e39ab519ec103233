/*
 * Tests installing map packages, zip files holding a manifest.json and a roads.db, into a maps
 * folder, then listing and removing installed packages and rejecting files that are not zip
 * archives. The second test installs the sample package that lives in the repository.
 */
using System.IO.Compression;
using Meltavo.VzPlan.Core.Geometry;
using Meltavo.VzPlan.Core.Maps;

namespace Meltavo.VzPlan.Core.Tests;

public class MapPackageTests
{
    [Fact]
    public void InstalledPackageIsFoundAndRemoved_OtherFileIsNoPackage()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var paket = Path.Combine(root, "konstanz.vzmap");
        // Builds a minimal package by hand; a manifest and a roads file are all this install
        // needs.
        using (var zip = ZipFile.Open(paket, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
                w.Write("""{"regionKey":"08335","regionName":"Landkreis Konstanz","osmDataDate":"2026-11-01","version":"2026.11","bounds":{"minLon":8.7,"minLat":47.6,"maxLon":9.3,"maxLat":47.9}}""");
            using (var w = new StreamWriter(zip.CreateEntry("roads.db").Open())) w.Write("[]");
        }
        var maps = Path.Combine(root, "karten");

        var result = MapPackage.Install(paket, maps);

        Assert.True(result.Success);
        var installed = Assert.Single(MapPackage.FindInstalled(maps));
        Assert.Equal("Landkreis Konstanz", installed.Manifest.RegionName);
        // Bounds.Contains takes latitude first, then longitude.
        Assert.True(installed.Manifest.Bounds.Contains(47.7, 9.0));
        Assert.True(File.Exists(installed.RoadsFile));
        // Removal goes by region key, the manifest's regionKey.
        MapPackage.Remove(maps, "08335");
        Assert.Empty(MapPackage.FindInstalled(maps));

        File.WriteAllText(Path.Combine(root, "x.vzmap"), "kein zip");
        // A file that is not a zip archive yields no manifest and a failed install rather than an
        // exception.
        Assert.Null(MapPackageFile.ReadManifest(Path.Combine(root, "x.vzmap")));
        Assert.False(MapPackage.Install(Path.Combine(root, "x.vzmap"), maps).Success);
    }

    [Fact]
    public void SamplePackageInstallsWithRoadsAndTile()
    {
        // Five directory levels up from the test output folder to the repository's stubs folder.
        var sample = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/beispiel-konstanz.vzmap");
        var maps = Path.Combine(Directory.CreateTempSubdirectory().FullName, "karten");

        Assert.True(MapPackage.Install(sample, maps).Success);

        var paket = Assert.Single(MapPackage.FindInstalled(maps));
        Assert.Equal(2, RoadNetwork.Load(paket.RoadsFile).RoadCount);
        // Tiles are stored as zoom/x/y.png under TilesDirectory.
        Assert.True(File.Exists(Path.Combine(paket.TilesDirectory, "14", "8609", "5718.png")));
    }
}
