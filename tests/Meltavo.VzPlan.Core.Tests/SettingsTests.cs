/*
 * Tests that user settings round-trip through a JSON file, and that a missing or broken file gives
 * the defaults.
 */
using Meltavo.VzPlan.Core.Plans;
using Meltavo.VzPlan.Core.Settings;

namespace Meltavo.VzPlan.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBack_BrokenFileGivesDefaults()
    {
        // The sub folder does not exist yet: Load still gives defaults, and Save still writes the
        // file there.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sub", "settings.json");
        var store = new SettingsStore(file);
        Assert.Equal(1.5, store.Load().DefaultSideOffsetM);

        var settings = new UserSettings { DefaultSideOffsetM = 2.5, StartZoom = 17, ExportFormat = "jpg" };
        settings.FavoriteCombinations.Add(new FavoriteCombination { Name = "Baustelle", Signs = [new PostSign()] });
        store.Save(settings);

        var loaded = store.Load();
        Assert.Equal(2.5, loaded.DefaultSideOffsetM);
        Assert.Equal(17, loaded.StartZoom);
        Assert.Equal("jpg", loaded.ExportFormat);
        Assert.Single(loaded.FavoriteCombinations[0].Signs);

        File.WriteAllText(file, "{ kaputt");
        // Broken JSON gives the default export format png instead of throwing.
        Assert.Equal("png", store.Load().ExportFormat);
    }
}
