/*
 * Geometry of a sign draft: the measured box of each element, the sign area that holds all free
 * elements with a margin (at least the draft's minimum size, square for square and round signs,
 * with a tip for arrow shapes), the inner edge of the frame, the areas that automatic stripes and
 * bars fill, hit testing, and Zuschneiden, which moves the draft so the sign area starts at 0,0.
 */
namespace Meltavo.VzPlan.Core.Designer;

public static class EntwurfGeometrie
{
    /// <summary>Abstand zwischen dem Inhalt und dem Schildrand.</summary>
    public const double Abstand = 30;

    /// <summary>Zeilenabstand als Vielfaches der Schrifthöhe, wie SvgErzeuger setzt.</summary>
    private const double Zeilenabstand = 1.15;

    public static IReadOnlyList<string> Zeilen(EntwurfElement el) =>
        (el.Text ?? "").Replace("\r", "").Split('\n');

    /// <summary>Ungedrehte Größe an der Position des Elements; Text wird gemessen.</summary>
    public static Rechteck Groesse(EntwurfElement el, ITextMesser messer)
    {
        if (el.Art != ElementArt.Text) return new(el.X, el.Y, el.Breite, el.Hoehe);
        var zeilen = Zeilen(el);
        var breite = zeilen.Where(z => z.Length > 0)
            .Select(z => messer.Zeile(z, el.Schrifthoehe, el.Fett, el.Schmal).Breite)
            .DefaultIfEmpty(0).Max();
        var hoehe = (zeilen.Count - 1) * el.Schrifthoehe * Zeilenabstand + el.Schrifthoehe;
        return new(el.X, el.Y, breite, hoehe);
    }

    public static Rechteck Box(EntwurfElement el, ITextMesser messer) => Groesse(el, messer);

    /// <summary>Streifen und Balken in einer festen Lage füllen eine Fläche des Schilds selbst aus.</summary>
    public static bool IstAutomatisch(EntwurfElement el) =>
        el.Art is ElementArt.Streifen or ElementArt.Balken && el.Lage != ElementLage.Frei;

    /// <summary>Umgebendes Rechteck der freien Elemente samt Drehung, oder <c>null</c>.</summary>
    public static Rechteck? Inhalt(IEnumerable<EntwurfElement> elemente, ITextMesser messer)
    {
        Rechteck? inhalt = null;
        foreach (var el in elemente.Where(e => !IstAutomatisch(e)))
        {
            var box = Gedreht(Box(el, messer), el.Drehung);
            inhalt = inhalt is { } bisher ? bisher.Vereinigt(box) : box;
        }
        return inhalt;
    }

    private static Rechteck Gedreht(Rechteck box, double grad)
    {
        if (Math.Abs(grad % 360.0) < 1e-9) return box;
        var c = grad * Math.PI / 180.0;
        double cos = Math.Abs(Math.Cos(c)), sin = Math.Abs(Math.Sin(c));
        double w = box.Breite * cos + box.Hoehe * sin, h = box.Breite * sin + box.Hoehe * cos;
        return new(box.MitteX - w / 2, box.MitteY - h / 2, w, h);
    }

    /// <summary>Länge der Pfeilspitze bei der gegebenen Schildhöhe.</summary>
    public static double Spitze(SchildEntwurf e, double hoehe) => hoehe / 2.0;

    public static Rechteck Schildflaeche(SchildEntwurf e, ITextMesser messer)
    {
        var inhalt = Inhalt(e.Elemente, messer);
        double breite = e.MindestBreite, hoehe = e.MindestHoehe;
        double mx = breite / 2, my = hoehe / 2;
        if (inhalt is { } b)
        {
            // Auf dem Kreis müssen die Ecken des Inhalts innerhalb liegen.
            var diagonale = e.Form == EntwurfForm.Rund ? Math.Sqrt(b.Breite * b.Breite + b.Hoehe * b.Hoehe) : 0;
            breite = Math.Max(breite, Math.Max(b.Breite, diagonale) + 2 * Abstand);
            hoehe = Math.Max(hoehe, Math.Max(b.Hoehe, diagonale) + 2 * Abstand);
            (mx, my) = (b.MitteX, b.MitteY);
        }
        if (e.Form is EntwurfForm.Quadrat or EntwurfForm.Rund) breite = hoehe = Math.Max(breite, hoehe);
        var flaeche = new Rechteck(mx - breite / 2, my - hoehe / 2, breite, hoehe);
        var spitze = Spitze(e, hoehe);
        return e.Form switch
        {
            EntwurfForm.PfeilRechts or EntwurfForm.AusfahrtAutobahn => flaeche with { Breite = breite + spitze },
            EntwurfForm.PfeilLinks => new(flaeche.X - spitze, flaeche.Y, breite + spitze, hoehe),
            _ => flaeche,
        };
    }

    /// <summary>Innenkante des Rahmens und ihr Eckenradius, passend zu SvgErzeuger.</summary>
    public static (Rechteck, double) RahmenInnen(SchildEntwurf e, Rechteck f)
    {
        if (e.Form == EntwurfForm.Rund)
        {
            var anteil = e.Rand switch
            {
                EntwurfRand.Rot => 0.145,
                EntwurfRand.Schwarz => 0.04,
                EntwurfRand.Weiss or EntwurfRand.Gelb => 0.035,
                _ => 0.0,
            };
            var r = f.Breite / 2.0 - anteil * f.Breite;
            return (new Rechteck(f.MitteX - r, f.MitteY - r, 2 * r, 2 * r), r);
        }
        var kante = Math.Min(f.Breite, f.Hoehe);
        var radius = Math.Max(6.0, kante * 0.07);
        var inset = Math.Max(3.0, kante * 0.035);
        switch (e.Rand)
        {
            case EntwurfRand.Schwarz:
            case EntwurfRand.Rot:
                var linie = Math.Max(2.0, kante * 0.03);
                return (Innen(f, inset + linie / 2), Math.Max(0.0, Math.Max(2.0, radius - inset * 0.5) - linie / 2));
            case EntwurfRand.Weiss:
            case EntwurfRand.Gelb:
                return (Innen(f, inset), Math.Max(2.0, radius - inset * 0.6));
            default:
                return (f, radius);
        }
    }

    private static Rechteck Innen(Rechteck f, double d) => new(f.X + d, f.Y + d, f.Breite - 2 * d, f.Hoehe - 2 * d);

    /// <summary>
    /// Die Fläche, die ein Element in seiner Lage belegt, mit den Eckenradien oben links, oben
    /// rechts, unten rechts, unten links. Ein freies Element belegt seine Box.
    /// </summary>
    public static (Rechteck Flaeche, double ObenLinks, double ObenRechts, double UntenRechts, double UntenLinks)
        AutoFlaeche(SchildEntwurf e, EntwurfElement el, Rechteck f)
    {
        var (innen, r) = RahmenInnen(e, f);
        var halb = innen.Hoehe / 2.0;
        return el.Lage switch
        {
            ElementLage.GanzesSchild => (innen, r, r, r, r),
            ElementLage.ObereHaelfte => (innen with { Hoehe = halb }, r, r, 0, 0),
            ElementLage.UntereHaelfte => (new Rechteck(innen.X, innen.MitteY, innen.Breite, halb), 0, 0, r, r),
            ElementLage.Mittellinie => (new Rechteck(innen.X, innen.MitteY - el.Hoehe / 2.0, innen.Breite, el.Hoehe), 0, 0, 0, 0),
            _ => (new Rechteck(el.X, el.Y, el.Breite, el.Hoehe), 0, 0, 0, 0),
        };
    }

    /// <summary>Das oberste Element unter dem Punkt, oder <c>null</c>.</summary>
    public static EntwurfElement? ElementBei(SchildEntwurf e, double x, double y, ITextMesser messer)
    {
        var flaeche = Schildflaeche(e, messer);
        for (var i = e.Elemente.Count - 1; i >= 0; i--)
        {
            var el = e.Elemente[i];
            if (IstAutomatisch(el))
            {
                if (AutoFlaeche(e, el, flaeche).Flaeche.Enthaelt(x, y)) return el;
                continue;
            }
            // Den Punkt in die ungedrehte Lage des Elements zurückdrehen.
            var box = Box(el, messer);
            var c = -el.Drehung * Math.PI / 180.0;
            double dx = x - box.MitteX, dy = y - box.MitteY;
            if (box.Enthaelt(box.MitteX + dx * Math.Cos(c) - dy * Math.Sin(c), box.MitteY + dx * Math.Sin(c) + dy * Math.Cos(c)))
                return el;
        }
        return null;
    }

    /// <summary>Verschiebt alle Elemente so, dass die Schildfläche bei 0,0 beginnt.</summary>
    public static void Zuschneiden(SchildEntwurf e, ITextMesser messer)
    {
        var flaeche = Schildflaeche(e, messer);
        double dx = Math.Round(flaeche.X, 1), dy = Math.Round(flaeche.Y, 1);
        if (dx == 0 && dy == 0) return;
        foreach (var el in e.Elemente)
        {
            el.X = Math.Round(el.X - dx, 1);
            el.Y = Math.Round(el.Y - dy, 1);
        }
    }
}
