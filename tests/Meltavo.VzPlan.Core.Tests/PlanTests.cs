/*
 * Tests plan storage and the sign catalog. A sample plan with posts, a distance, a barrier tape
 * and an arrow is saved, listed, loaded, renamed, copied as a database file, duplicated and
 * deleted through PlanRepository. The tests also check deep cloning of posts, the callout flag,
 * catalog search and grouping, custom signs kept in their own database, and the catalog shipped
 * with the app, whose SVG sizes must match each definition's aspect ratio. Each test uses its own
 * temporary directory.
 */
using System.Globalization;
using System.Xml.Linq;
using Meltavo.VzPlan.Core.Catalog;
using Meltavo.VzPlan.Core.Plans;

namespace Meltavo.VzPlan.Core.Tests;

public class PlanTests
{
    /// <summary>
    /// Post a carries a front sign and post b only a back-side sign with text; the distance refers
    /// to both by Id, so reloading must keep the post ids.
    /// </summary>
    private static Plan SamplePlan()
    {
        var a = new SignPost { Position = new GeoPoint(47.66, 9.17), RotationDeg = 90, Signs = [new PostSign { SignRef = "205" }] };
        var b = new SignPost { Position = new GeoPoint(47.661, 9.171), BackSigns = [new PostSign { SignRef = "special:comment", Text = "Umleitung" }] };
        return new Plan
        {
            Name = "Baustelle Hauptstraße",
            Posts = [a, b],
            Distances = [new DistanceAnnotation { FromPostId = a.Id, ToPostId = b.Id, Label = "50 m", AlongRoad = true }],
            Barriers = [new BarrierTape { Points = [new(47.66, 9.17), new(47.66, 9.171), new(47.661, 9.171)], Closed = true }],
            Arrows = [new ArrowMark { Shaft = [new(47.66, 9.17), new(47.6605, 9.17)], HeadLeft = new(47.6604, 9.1699), HeadRight = new(47.6604, 9.1701) }],
        };
    }

    [Fact]
    public void PlanIsSavedListedLoadedRenamedAndDeleted_CopyOfTheDatabaseReadsTheSame()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var repository = new PlanRepository(Path.Combine(dir, "plaene.db"));
        var plan = SamplePlan();

        repository.Save(plan);
        // List gives a summary with name and post count.
        var summary = Assert.Single(repository.List());
        Assert.Equal(("Baustelle Hauptstraße", 2), (summary.Name, summary.PostCount));
        var loaded = repository.Load(plan.Id)!;
        Assert.Equal("205", loaded.Posts[0].Signs[0].SignRef);
        Assert.Equal("Umleitung", loaded.Posts[1].BackSigns[0].Text);
        Assert.Equal(loaded.Posts[1].Id, loaded.Distances[0].ToPostId);
        Assert.True(loaded.Barriers[0].Closed);
        // The arrow's head point comes back with exactly the values it was saved with.
        Assert.Equal(new GeoPoint(47.6604, 9.1701), loaded.Arrows[0].HeadRight);

        loaded.Name = "Umleitung Nord";
        repository.Save(loaded);
        // IsNameTaken ignores case, and its second argument excludes that plan, so a plan never
        // clashes with its own name.
        Assert.True(repository.IsNameTaken("umleitung nord"));
        Assert.False(repository.IsNameTaken("Umleitung Nord", plan.Id));

        // The copy goes into a folder that does not exist yet, and a new repository on the copy
        // reads the renamed plan.
        DatabaseFile.Copy(Path.Combine(dir, "plaene.db"), Path.Combine(dir, "kopie", "plaene.db"));
        Assert.Equal("Umleitung Nord", new PlanRepository(Path.Combine(dir, "kopie", "plaene.db")).Load(plan.Id)?.Name);

        repository.Delete(plan.Id);
        Assert.Empty(repository.List());
        Assert.Null(repository.Load(plan.Id));
    }

    [Fact]
    public void DuplicateAndSuggestedNamesNeverClash()
    {
        var repository = new PlanRepository(Path.Combine(Directory.CreateTempSubdirectory().FullName, "plaene.db"));
        var plan = SamplePlan();
        repository.Save(plan);

        // Duplicates append " (Kopie)", and when that name is taken a running number: the second
        // copy becomes "(Kopie) (2)".
        var copy = repository.Duplicate(plan.Id);
        var second = repository.Duplicate(plan.Id);

        Assert.Equal("Baustelle Hauptstraße (Kopie)", copy.Name);
        Assert.Equal("Baustelle Hauptstraße (Kopie) (2)", second.Name);
        // The stored duplicate has as many posts as the original.
        Assert.Equal(plan.Posts.Count, repository.Load(copy.Id)!.Posts.Count);
        Assert.Equal(3, repository.List().Count);
        // Duplicating an unknown id throws instead of returning null.
        Assert.Throws<InvalidOperationException>(() => repository.Duplicate(Guid.NewGuid()));
    }

    [Fact]
    public void ClonedPostIsDeepAndGetsNewId()
    {
        var post = SamplePlan().Posts[0];
        var clone = post.Clone();
        // Changing the clone's sign leaves the original at 205, so the signs are copied, not
        // shared.
        clone.Signs[0].SignRef = "206";

        Assert.NotEqual(post.Id, clone.Id);
        Assert.Equal("205", post.Signs[0].SignRef);
        // Offsets of 0.6 and -0.9 still count as no callout, while a Y offset of 1 does.
        Assert.False(new SignPost { CalloutOffsetX = 0.6, CalloutOffsetY = -0.9 }.HasCallout);
        Assert.True(new SignPost { CalloutOffsetY = 1 }.HasCallout);
    }

    [Fact]
    public void CatalogFindsSignsByCodeAndTitle_CustomSignsAreSavedAndDeleted()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Three definitions saved to the directory: 205, and two variants sharing the group key
        // 1000.
        new SignCatalog(dir, [
            new SignDefinition("205", "Vorfahrt gewähren", SignCategory.Gefahrzeichen, "205", "205.svg", 1.1, "", "", ""),
            new SignDefinition("1000-10", "Richtung", SignCategory.Zusatzzeichen, "1000", "1000-10.svg", 2, "", "", ""),
            new SignDefinition("1000-11", "Richtung rechts", SignCategory.Zusatzzeichen, "1000", "1000-11.svg", 2, "", "", ""),
        ]).Save();

        var catalog = SignCatalog.Load(dir);
        Assert.Equal("Vorfahrt gewähren", catalog.Find("205")?.Title);
        // Searching "1000" matches the two definitions of group 1000 and not 205.
        Assert.Equal(2, catalog.Search("1000").Count());
        // Lowercase "vorfahrt" finds the title Vorfahrt gewähren, so the search ignores case.
        Assert.Single(catalog.Search("vorfahrt"));
        Assert.Contains(catalog.Groups, g => g.Key == "1000" && g.HasVariants);
        // A missing catalog folder loads as an empty catalog.
        Assert.Empty(SignCatalog.Load(Path.Combine(dir, "fehlt")).Signs);

        var customs = new CustomSignRepository(Path.Combine(dir, "eigene-zeichen.db"));
        var sign = new CustomSign { Name = "Anlieger frei", Lines = ["Anlieger", "frei"] };
        customs.Save(sign);
        Assert.Equal(["Anlieger", "frei"], Assert.Single(customs.List()).Lines);
        // ParseRef turns the sign's SignRef back into its Id.
        Assert.Equal(sign.Id, CustomSign.ParseRef(sign.SignRef));
        customs.Delete(sign.Id);
        Assert.Empty(customs.List());
    }

    [Fact]
    public void ShippedCatalogListsSignsInTheirCategoriesWithTheirSvgFiles()
    {
        // Five directory levels up from the test output folder to the app's catalog folder.
        var catalog = SignCatalog.Load(Path.Combine(AppContext.BaseDirectory, "../../../../../Meltavo.VzPlan.App/catalog"));

        Assert.Equal(6, catalog.Signs.Count);
        foreach (var sign in catalog.Signs)
        {
            var svg = XDocument.Load(catalog.SvgPath(sign)).Root!;
            double Size(string name) => double.Parse((string)svg.Attribute(name)!, CultureInfo.InvariantCulture);
            // Each SVG's width divided by its height must equal the definition's aspect ratio to
            // six decimals.
            Assert.Equal(sign.AspectRatio, Size("width") / Size("height"), 6);
        }
        Assert.Equal(SignCategory.Gefahrzeichen, catalog.Find("123")?.Category);
        Assert.Equal(SignCategory.Vorfahrt, catalog.Find("206")?.Category);
        Assert.Equal(SignCategory.Zusatzzeichen, catalog.Find("1004-30")?.Category);
        var speed = Assert.Single(catalog.Groups, g => g.Category == SignCategory.Geschwindigkeit);
        // The group lists its variants in this order.
        Assert.Equal(["274-53", "274-55"], speed.Variants.Select(s => s.Code));
        // Expected factor: 1000 / 700 × 0.25 ≈ 0.357.
        Assert.Equal(1000 / 700.0 * .25, DeviceSizes.WidthFactor(catalog.Find("605")!), 6);
    }
}
