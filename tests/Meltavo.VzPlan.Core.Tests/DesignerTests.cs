/*
 * Tests the sign designer. Drafts are saved to a file database with their SVG and read back,
 * rendered to SVG by SvgErzeuger with TestMesser measuring the text, deep-copied, trimmed to the
 * origin and parsed from JSON. Pictograms are imported into a catalog. SvgErzeuger takes the text
 * measurer and a function that returns symbol SVG for a key, so each test decides what embedded
 * pictograms contain. Each test that stores files works in its own fresh temporary directory, so
 * the tests share no state.
 */
using Meltavo.VzPlan.Core.Designer;

namespace Meltavo.VzPlan.Core.Tests;

public class DesignerTests
{
    /// <summary>
    /// Shared draft of two elements, a text of height 40 and a stripe in the lower half; the tests
    /// below check border, stripe position and text after round trips and copies.
    /// </summary>
    private static SchildEntwurf Entwurf() => new()
    {
        Name = "Baustelle", Hintergrund = EntwurfFarbe.Blau, Rand = EntwurfRand.Gelb,
        Elemente =
        {
            new EntwurfElement { Art = ElementArt.Text, Text = "Ausfahrt", Schrifthoehe = 40 },
            new EntwurfElement { Art = ElementArt.Streifen, Lage = ElementLage.UntereHaelfte },
        },
    };

    [Fact]
    public void SavedDraftLoadsBackWithItsSvg()
    {
        var dir = Directory.CreateTempSubdirectory();
        // The database file does not exist yet in the fresh directory, so the first saved draft
        // gets the first number.
        var repo = new DesignedSignRepository(Path.Combine(dir.FullName, "designs.db"));
        var entwurf = Entwurf();
        var svg = new SvgErzeuger(new TestMesser(), _ => "").Erzeuge(entwurf);

        var eintrag = repo.Speichere(entwurf, svg);

        // Numbers run E-0001, E-0002 and so on; after one save NaechsteId already reports the next
        // free one.
        Assert.Equal("E-0001", eintrag.Nr);
        var geladen = repo.LadeEntwurf("E-0001")!;
        Assert.Equal("Baustelle", geladen.Name);
        Assert.Equal(EntwurfRand.Gelb, geladen.Rand);
        // Element order survives the round trip: index 1 is still the stripe.
        Assert.Equal(ElementLage.UntereHaelfte, geladen.Elemente[1].Lage);
        Assert.Equal(svg, repo.LadeSvg("E-0001"));
        Assert.Equal("E-0002", repo.NaechsteId());
        // Deleting the only entry leaves Lade with nothing to list.
        repo.Loesche("E-0001");
        Assert.Empty(repo.Lade());
    }

    [Fact]
    public void SvgDrawsYellowBorderBlueGroundAndWhiteText()
    {
        var svg = new SvgErzeuger(new TestMesser(), _ => "").Erzeuge(Entwurf());

        Assert.StartsWith("<svg", svg);
        // The yellow border colour is checked through the draft's own constant, not a literal.
        Assert.Contains(SchildEntwurf.GelbFarbe, svg);
        Assert.Contains("#005387", svg);
        Assert.Contains("fill=\"#ffffff\"", svg);
        Assert.Contains("<line", svg);
    }

    [Fact]
    public void EmbeddedSymbolStyleSheetKeepsItsOwnClassesAndGradients()
    {
        // Both pictograms receive this same symbol, so its class st0 and gradient id g would
        // appear twice in one output.
        const string symbol = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 10 10\"><defs><linearGradient id=\"g\"/></defs>"
            + "<style>.st0{fill:url(#g)}</style><rect class=\"st0\" width=\"10\" height=\"10\"/></svg>";
        var entwurf = new SchildEntwurf
        {
            Elemente =
            {
                new EntwurfElement { Art = ElementArt.Piktogramm, X = 0, Y = 0, Breite = 100, Hoehe = 100 },
                new EntwurfElement { Art = ElementArt.Piktogramm, X = 100, Y = 0, Breite = 100, Hoehe = 100 },
            },
        };
        var svg = new SvgErzeuger(new TestMesser(), _ => symbol).Erzeuge(entwurf);

        // Each embedded copy is prefixed with its element index (e0_, e1_), in the style rule as
        // well as in the url reference, so the two style sheets cannot restyle each other's
        // shapes.
        Assert.Contains(".e0_st0{fill:url(#e0_g)}", svg);
        Assert.Contains(".e1_st0{fill:url(#e1_g)}", svg);
        Assert.Contains("class=\"e1_st0\"", svg);
    }

    [Fact]
    public void MotorwayExitIsDrawnAsRightArrow()
    {
        var entwurf = new SchildEntwurf { Form = EntwurfForm.AusfahrtAutobahn, Hintergrund = EntwurfFarbe.Blau, Rand = EntwurfRand.Weiß };
        var svg = new SvgErzeuger(new TestMesser(), _ => "").Erzeuge(entwurf);

        // Area 300 x 150 plus a 75 tip on the right: the tip point lies right of the body.
        Assert.Contains("<polygon", svg);
        Assert.Contains("width=\"375\"", svg);
    }

    [Fact]
    public void KopieIsDeep()
    {
        var entwurf = Entwurf();
        var kopie = entwurf.Kopie();
        // Changing the copy's element leaves the original's text unchanged, so Kopie copies the
        // elements themselves, not just the list.
        kopie.Elemente[0].Text = "anders";
        Assert.Equal("Ausfahrt", entwurf.Elemente[0].Text);
    }

    [Fact]
    public void ZuschneidenMovesTheSignAreaToOrigin()
    {
        // One arrow placed far from the origin, at 500/400 with size 400 × 200.
        var entwurf = new SchildEntwurf { Elemente = { new EntwurfElement { Art = ElementArt.Pfeil, X = 500, Y = 400, Breite = 400, Hoehe = 200 } } };
        var messer = new TestMesser();

        EntwurfGeometrie.Zuschneiden(entwurf, messer);

        var flaeche = EntwurfGeometrie.Schildflaeche(entwurf, messer);
        // The expected area starts at the origin, and its 460 and 260 exceed the arrow's 400 and
        // 200 by 60 each.
        Assert.Equal(new Rechteck(0, 0, 460, 260), flaeche);
        // Hit testing uses the trimmed coordinates: 100/100 lies on the moved arrow, while 5/5
        // near the corner hits nothing.
        Assert.Same(entwurf.Elemente[0], EntwurfGeometrie.ElementBei(entwurf, 100, 100, messer));
        Assert.Null(EntwurfGeometrie.ElementBei(entwurf, 5, 5, messer));
    }

    /// <summary>
    /// AusJson gives null for malformed JSON instead of throwing.
    /// </summary>
    [Fact]
    public void BrokenJsonGivesNoDraft() => Assert.Null(SchildEntwurf.AusJson("{nicht json"));
}

public class PiktogrammTests
{
    [Fact]
    public void ImportedPictogramIsFoundAndSearchable_NonSvgIsRefused()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // The catalog gets a folder for shipped pictograms and a folder for user imports, both
        // under the temporary root.
        var katalog = new PiktogrammKatalog(Path.Combine(root, "mit"), Path.Combine(root, "eigene"));
        var quelle = Path.Combine(root, "Bagger.svg");
        File.WriteAllText(quelle, "<svg viewBox=\"0 0 10 10\"/>");

        var erstes = katalog.Importiere(quelle)!;
        // Importing the same file twice keeps both copies: the second is named Bagger_2 instead of
        // overwriting the first.
        var zweites = katalog.Importiere(quelle)!;

        Assert.Equal("Bagger", erstes.Name);
        Assert.Equal("Bagger_2", zweites.Name);
        Assert.Equal(erstes, katalog.Finde(erstes.Id));
        Assert.True(File.Exists(katalog.Pfad(erstes)));
        // Lowercase "bagg" finds both imports, so the search ignores case.
        Assert.Equal(2, katalog.Suche("bagg").Count);
        // The file still ends in .svg and only its content changes, which is enough for the import
        // to return null.
        File.WriteAllText(quelle, "kein Bild");
        Assert.Null(katalog.Importiere(quelle));
    }
}
