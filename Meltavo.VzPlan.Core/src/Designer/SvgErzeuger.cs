/*
 * Builds one SVG document for a sign design and also offers helpers that read standalone SVG
 * markup. Erzeuge sizes the root from the sign area, paints the background through Grundflaeche
 * and its round or arrow variants, then turns each design element into SVG in list order. Elements
 * may be clipped to the round frame and rotated. Embedded symbols go through Lies, Ansicht,
 * Einbetten and Bereinige: they are parsed, stripped of editor and script content, and get
 * per-element id prefixes. Grey colours can be remapped to the sign's text and background colours
 * via Farbwort, Helligkeit and Umfaerben.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace Meltavo.VzPlan.Core.Designer;

/// <summary>
/// Erzeugt das Schild-SVG aus dem Entwurf.
/// </summary>
public sealed class SvgErzeuger
{
    /// <summary>
    /// Every generated element is created in this namespace, and Bereinige moves copied elements
    /// into it.
    /// </summary>
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
    /// <summary>
    /// Lets copied xlink attributes such as xlink:href keep their namespace while all other
    /// attribute namespaces are dropped.
    /// </summary>
    private static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";
    /// <summary>
    /// Used for every number written or parsed, so decimals always use a dot whatever the machine's
    /// locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Bereinige returns null for these names before it recurses, so their whole subtrees are
    /// dropped. Only the local name is compared, without regard to case.
    /// </summary>
    private static readonly HashSet<string> UeberfluessigeElemente =
        new(StringComparer.OrdinalIgnoreCase) { "metadata", "namedview", "title", "desc", "RDF", "Work", "script" };

    /// <summary>
    /// Matches hex colours of 3 to 6 digits, rgb(...) and the words black and white. Helligkeit
    /// accepts only 3 or 6 hex digits, so 4- or 5-digit matches count as not grey.
    /// </summary>
    private static readonly Regex Farbwort = new(
        @"#[0-9a-fA-F]{3,6}\b|rgb\([^)]*\)|\b(?:black|white)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Stripe colour, also used for the red border on all three sign shapes.
    /// </summary>
    public const string StreifenFarbe = "#cc2229";

    /// <summary>
    /// Measures text lines; its results feed EntwurfGeometrie for boxes and TextElement for path
    /// data.
    /// </summary>
    private readonly ITextMesser _messer;
    /// <summary>
    /// Supplies SVG markup for symbol elements; a null or whitespace result makes Element skip that
    /// element.
    /// </summary>
    private readonly Func<EntwurfElement, string> _ladeSvg;

    public SvgErzeuger(ITextMesser messer, Func<EntwurfElement, string> ladeSvg)
    {
        _messer = messer;
        _ladeSvg = ladeSvg;
    }

    /// <summary>
    /// Rounds to two decimals and drops trailing zeros, e.g. 7.456 becomes "7.46", 3.1 stays "3.1"
    /// and 5.0 becomes "5".
    /// </summary>
    private static string Z(double v) => Math.Round(v, 2).ToString("0.##", Inv);

    public string Erzeuge(SchildEntwurf entwurf)
    {
        // The viewBox origin and size come from this area, and width and height equal its size, so
        // one user unit maps to one output unit.
        var flaeche = EntwurfGeometrie.Schildflaeche(entwurf, _messer);
        var root = new XElement(Svg + "svg",
            new XAttribute("xmlns", Svg.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "xlink", XLink.NamespaceName),
            new XAttribute("viewBox", $"{Z(flaeche.X)} {Z(flaeche.Y)} {Z(flaeche.Breite)} {Z(flaeche.Hoehe)}"),
            new XAttribute("width", Z(flaeche.Breite)),
            new XAttribute("height", Z(flaeche.Hoehe)));

        // SVG paints in document order, so the background must come before every element.
        Grundflaeche(root, entwurf, flaeche);

        // List order is paint order; the index i also makes the clip and embedding ids unique per
        // element.
        for (var i = 0; i < entwurf.Elemente.Count; i++)
        {
            var el = entwurf.Elemente[i];
            var svgElement = Element(el, i, entwurf, flaeche);
            // Null means the element draws nothing, e.g. empty text, missing or unreadable SVG, or
            // an unknown kind.
            if (svgElement == null) continue;

            // Auf dem runden Schild werden automatische Elemente auf den
            // Innenkreis des Rahmens beschnitten.
            if (entwurf.Form == EntwurfForm.Rund && EntwurfGeometrie.IstAutomatisch(el))
            {
                // Only the inner frame rectangle is needed here; half its width is the clip
                // circle's radius.
                var rahmen = EntwurfGeometrie.RahmenInnen(entwurf, flaeche).Item1;
                // The prefixes k, s and e keep ids from circle clips, stripe clips and embedded
                // symbols apart for the same index.
                var clip = $"k{i}_clip";
                svgElement = new XElement(Svg + "g",
                    new XElement(Svg + "clipPath",
                        new XAttribute("id", clip),
                        new XElement(Svg + "circle",
                            new XAttribute("cx", Z(flaeche.MitteX)),
                            new XAttribute("cy", Z(flaeche.MitteY)),
                            new XAttribute("r", Z(rahmen.Breite / 2.0)))),
                    new XElement(Svg + "g", new XAttribute("clip-path", "url(#" + clip + ")"), svgElement));
            }

            // Drehung um den Mittelpunkt der Box.
            var box = EntwurfGeometrie.Box(el, _messer);
            // The remainder test skips the wrapper for 0 and for any multiple of 360, e.g. 720 or
            // -360. The rotation wraps any clip group, so it is the outermost transform.
            if (Math.Abs(el.Drehung % 360.0) > 1e-9)
            {
                svgElement = new XElement(Svg + "g",
                    new XAttribute("transform",
                        $"rotate({Z(el.Drehung)} {Z(box.MitteX)} {Z(box.MitteY)})"),
                    svgElement);
            }

            root.Add(svgElement);
        }

        // Writes one line without indentation; XDocument.ToString leaves out the XML declaration.
        return new XDocument(root).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Die Pfeilform als Polygon: Rechteck mit dreieckiger Spitze, um
    /// <paramref name="d"/> nach innen versetzt. Zeigt der Pfeil nach links,
    /// werden die Punkte an der Mitte gespiegelt.
    /// </summary>
    public static string Pfeilpunkte(Rechteck f, double spitze, bool rechts, double d)
    {
        // Needs a positive height. With zero height the divisions below give non-finite
        // coordinates.
        var hoehe = f.Hoehe;
        var mitte = f.Y + hoehe / 2.0;
        // Length of the slanted edge from throat to tip: horizontal run spitze, vertical run half
        // the height.
        var flanke = Math.Sqrt(hoehe / 2.0 * (hoehe / 2.0) + spitze * spitze);
        var sinus = hoehe / 2.0 / flanke;
        var steigung = spitze / (hoehe / 2.0);
        // Moving a slanted edge inward by d moves the tip left by d divided by the sine. Example:
        // X 0, width 100, height 40, spitze 20, d 2 gives flanke 28.28, sinus 0.707, tip x 97.17.
        var spitzeX = f.Rechts - d / sinus;
        // Follows the inset edge back up over the vertical distance h/2 - d. In the example,
        // steigung 1 and 18 units give throat x 79.17; with d 0 the points are 0,0 80,0 100,20
        // 80,40 0,40.
        var kehleX = spitzeX - steigung * (hoehe / 2.0 - d);
        var oben = f.Y + d;
        var unten = f.Unten - d;
        var links = f.X + d;

        (double x, double y)[] punkte =
            [(links, oben), (kehleX, oben), (spitzeX, mitte), (kehleX, unten), (links, unten)];
        // For a left arrow each x is reflected about the vertical centre line: with X 0 and width
        // 100, 97.17 becomes 2.83.
        return string.Join(" ", punkte.Select(p =>
            Z(rechts ? p.x : 2.0 * f.X + f.Breite - p.x) + "," + Z(p.y)));
    }

    private static void Pfeilgrund(XElement root, SchildEntwurf e, Rechteck f, double radius, double inset, string grund)
    {
        // The tip length comes from EntwurfGeometrie for the current area height.
        var spitze = EntwurfGeometrie.Spitze(e, f.Hoehe);
        var rechts = e.Form is EntwurfForm.PfeilRechts or EntwurfForm.AusfahrtAutobahn;
        var hell = HellerRand(e);
        // The shorter side scales the border line width in the same way as on rectangles.
        var kante = Math.Min(f.Breite, f.Hoehe);

        // Die Ecken rundet ein Strich mit runden Stößen.
        XElement Polygon(double d, string fuellung, string linie, double breite)
        {
            var polygon = new XElement(Svg + "polygon",
                new XAttribute("points", Pfeilpunkte(f, spitze, rechts, d)),
                new XAttribute("fill", fuellung));
            if (linie != null)
            {
                polygon.Add(
                    new XAttribute("stroke", linie),
                    new XAttribute("stroke-width", Z(breite)),
                    new XAttribute("stroke-linejoin", "round"));
            }
            return polygon;
        }

        switch (e.Rand)
        {
            case EntwurfRand.Schwarz:
            case EntwurfRand.Rot:
                // Background shape, then an unfilled border line on the outline inset by inset, at
                // least 2 wide or 3% of the shorter side.
                root.Add(Polygon(radius, grund, grund, 2.0 * radius));
                root.Add(Polygon(inset, "none", e.Rand == EntwurfRand.Rot ? StreifenFarbe : "#000000",
                    Math.Max(2.0, kante * 0.03)));
                return;
            case EntwurfRand.Weiss:
            case EntwurfRand.Gelb:
                // The whole arrow in the border colour, then the background inset by inset + 3. Its
                // 6-wide stroke pushes back out to the inset line, leaving a band.
                root.Add(Polygon(radius, hell, hell, 2.0 * radius));
                root.Add(Polygon(inset + 3.0, grund, grund, 6.0));
                return;
            default:
                // Covers no border and any other value: only the rounded background.
                root.Add(Polygon(radius, grund, grund, 2.0 * radius));
                return;
        }
    }

    /// <summary>Colour of the band that a white or yellow border draws.</summary>
    private static string HellerRand(SchildEntwurf e) => e.Rand == EntwurfRand.Gelb ? SchildEntwurf.GelbFarbe : "#ffffff";

    private static void Rundgrund(XElement root, SchildEntwurf e, Rechteck f, string grund)
    {
        XElement Kreis(double radius, string fuellung) =>
            new XElement(Svg + "circle",
                new XAttribute("cx", Z(f.MitteX)),
                new XAttribute("cy", Z(f.MitteY)),
                new XAttribute("r", Z(radius)),
                new XAttribute("fill", fuellung));

        // Only the width sets the diameter; the circle is centred in the area.
        var durchmesser = f.Breite;
        var r = durchmesser / 2.0;
        switch (e.Rand)
        {
            // Example with diameter 600: white r 300, stripe r 288, background r 213, so the white
            // ring is 12 wide and the coloured ring 75 wide.
            case EntwurfRand.Rot:
                root.Add(Kreis(r, "#ffffff"));
                root.Add(Kreis(r - 0.02 * durchmesser, StreifenFarbe));
                root.Add(Kreis(r - 0.145 * durchmesser, grund));
                return;
            // White or yellow ring of 3.5% of the diameter, e.g. 21 units at diameter 600.
            case EntwurfRand.Weiss:
            case EntwurfRand.Gelb:
                root.Add(Kreis(r, HellerRand(e)));
                root.Add(Kreis(r - 0.035 * durchmesser, grund));
                return;
            // Example with diameter 600: white r 300, black r 292.8, background r 276, so a thin
            // white edge surrounds a 16.8-wide black ring.
            case EntwurfRand.Schwarz:
                root.Add(Kreis(r, "#ffffff"));
                root.Add(Kreis(r - 0.012 * durchmesser, "#000000"));
                root.Add(Kreis(r - 0.04 * durchmesser, grund));
                return;
            default:
                root.Add(Kreis(r, grund));
                return;
        }
    }

    private static void Grundflaeche(XElement root, SchildEntwurf e, Rechteck f)
    {
        XElement Rechteck(double x, double y, double w, double h, double r, string fuellung) =>
            new XElement(Svg + "rect",
                new XAttribute("x", Z(x)),
                new XAttribute("y", Z(y)),
                new XAttribute("width", Z(w)),
                new XAttribute("height", Z(h)),
                new XAttribute("rx", Z(r)),
                new XAttribute("fill", fuellung));

        var kante = Math.Min(f.Breite, f.Hoehe);
        // Example with an area of 400 by 300: kante 300, radius 21, inset 10.5. The round shape
        // does not use these values.
        var radius = Math.Max(6.0, kante * 0.07);
        var inset = Math.Max(3.0, kante * 0.035);
        var grund = e.GrundFarbe;

        if (e.Form == EntwurfForm.Rund)
        {
            Rundgrund(root, e, f, grund);
            return;
        }
        // Every shape other than round, rectangle and square is drawn as an arrow.
        if (e.Form is not (EntwurfForm.Rechteck or EntwurfForm.Quadrat))
        {
            Pfeilgrund(root, e, f, radius, inset, grund);
            return;
        }

        switch (e.Rand)
        {
            case EntwurfRand.Schwarz:
            case EntwurfRand.Rot:
                root.Add(Rechteck(f.X, f.Y, f.Breite, f.Hoehe, radius, grund));
                // Inner line corner radius shrinks by half the inset: 21 - 5.25 = 15.75 in the
                // example, never below 2.
                var linie = Rechteck(f.X + inset, f.Y + inset, f.Breite - 2.0 * inset, f.Hoehe - 2.0 * inset,
                    Math.Max(2.0, radius - inset * 0.5), "none");
                linie.Add(
                    new XAttribute("stroke", e.Rand == EntwurfRand.Rot ? StreifenFarbe : "#000000"),
                    new XAttribute("stroke-width", Z(Math.Max(2.0, kante * 0.03))));
                root.Add(linie);
                return;
            case EntwurfRand.Weiss:
            case EntwurfRand.Gelb:
                root.Add(Rechteck(f.X, f.Y, f.Breite, f.Hoehe, radius, HellerRand(e)));
                // The background sits inset on the white rectangle; its corner is 21 - 6.3 = 14.7
                // in the example.
                root.Add(Rechteck(f.X + inset, f.Y + inset, f.Breite - 2.0 * inset, f.Hoehe - 2.0 * inset,
                    Math.Max(2.0, radius - inset * 0.6), grund));
                return;
            default:
                root.Add(Rechteck(f.X, f.Y, f.Breite, f.Hoehe, radius, grund));
                return;
        }
    }

    private XElement Element(EntwurfElement el, int index, SchildEntwurf entwurf, Rechteck flaeche)
    {
        var box = EntwurfGeometrie.Box(el, _messer);
        // The text colour fills text, bars and arrows, and replaces dark greys in recoloured
        // symbols.
        var fg = entwurf.SchriftFarbe;

        switch (el.Art)
        {
            case ElementArt.Text:
                return TextElement(el, box, fg);
            case ElementArt.Balken:
                // The corner radii from AutoFlaeche or AnRahmen are discarded, so bars always have
                // square corners.
                var balken = EntwurfGeometrie.IstAutomatisch(el)
                    ? EntwurfGeometrie.AutoFlaeche(entwurf, el, flaeche).Item1
                    : AnRahmen(el, box, entwurf, flaeche).Item1;
                return new XElement(Svg + "rect",
                    new XAttribute("x", Z(balken.X)),
                    new XAttribute("y", Z(balken.Y)),
                    new XAttribute("width", Z(balken.Breite)),
                    new XAttribute("height", Z(balken.Hoehe)),
                    new XAttribute("fill", fg));
            case ElementArt.Pfeil:
                return PfeilElement(box, fg);
            case ElementArt.Streifen:
                return StreifenElement(el, box, index, entwurf, flaeche);
            case ElementArt.Piktogramm:
            case ElementArt.Zeichen:
                var svg = _ladeSvg(el);
                if (string.IsNullOrWhiteSpace(svg)) return null;
                // Signs are never recoloured; a pictogram is recoloured only when its flag is set.
                // Null colours make Einbetten add no fill and Bereinige change no colours.
                var umfaerben = el.Art == ElementArt.Piktogramm && el.Umfaerben;
                return Einbetten(svg, index, box, umfaerben ? fg : null, umfaerben ? entwurf.GrundFarbe : null);
            default:
                return null;
        }
    }

    private XElement TextElement(EntwurfElement el, Rechteck box, string fg)
    {
        // The paths carry no fill of their own and inherit it from this group.
        var gruppe = new XElement(Svg + "g", new XAttribute("fill", fg));
        var zeilen = EntwurfGeometrie.Zeilen(el);
        for (var i = 0; i < zeilen.Count; i++)
        {
            // Empty lines draw nothing but still use their slot, because y is computed from i.
            if (zeilen[i].Length == 0) continue;
            var zeile = _messer.Zeile(zeilen[i], el.Schrifthoehe, el.Fett, el.Schmal);
            if (string.IsNullOrEmpty(zeile.PfadDaten)) continue;

            var dx = el.Ausrichtung switch
            {
                TextAusrichtung.Links => 0.0,
                TextAusrichtung.Rechts => box.Breite - zeile.Breite,
                _ => (box.Breite - zeile.Breite) / 2.0,
            };
            // Line pitch is 1.15 times the font height: with height 40 the third line starts 92
            // below the box top.
            var y = box.Y + i * el.Schrifthoehe * 1.15;
            gruppe.Add(new XElement(Svg + "path",
                new XAttribute("transform", $"translate({Z(box.X + dx)} {Z(y)})"),
                new XAttribute("d", zeile.PfadDaten)));
        }
        // Returns null when no line produced path data, so Erzeuge adds nothing.
        return gruppe.HasElements ? gruppe : null;
    }

    /// <summary>
    /// Zieht ein Element, das nah am Rahmen liegt, bis an dessen Innenkante und
    /// liefert die passenden Eckenradien (oben links, oben rechts, unten rechts, unten links).
    /// </summary>
    private static (Rechteck, double, double, double, double) AnRahmen(
        EntwurfElement el, Rechteck box, SchildEntwurf entwurf, Rechteck f)
    {
        // Applies only to rectangular signs with a border and an element flagged for it; otherwise
        // the box is returned unchanged with zero radii.
        if (!el.BisZumRahmen || entwurf.Form is not (EntwurfForm.Rechteck or EntwurfForm.Quadrat) || entwurf.Rand == EntwurfRand.Keiner)
            return (box, 0.0, 0.0, 0.0, 0.0);

        var (innen, radius) = EntwurfGeometrie.RahmenInnen(entwurf, f);
        // Each side whose gap to the sign edge is at most this many units snaps to the inner
        // frame. Example: with the sign at x 0, box x 40 snaps and box x 100 does not. Negative
        // gaps snap too.
        const double Fang = 60.0;
        var links = box.X - f.X <= Fang;
        var rechts = f.Rechts - box.Rechts <= Fang;
        var oben = box.Y - f.Y <= Fang;
        var unten = f.Unten - box.Unten <= Fang;

        var x1 = links ? innen.X : box.X;
        var y1 = oben ? innen.Y : box.Y;
        var x2 = rechts ? innen.Rechts : box.Rechts;
        var y2 = unten ? innen.Unten : box.Unten;

        // A corner gets the frame radius only when both of its sides snapped.
        return (new Rechteck(x1, y1, x2 - x1, y2 - y1),
            links && oben ? radius : 0.0,
            rechts && oben ? radius : 0.0,
            rechts && unten ? radius : 0.0,
            links && unten ? radius : 0.0);
    }

    private static XElement StreifenElement(EntwurfElement el, Rechteck box, int index, SchildEntwurf entwurf, Rechteck f)
    {
        var (flaeche, tl, tr, br, bl) = EntwurfGeometrie.IstAutomatisch(el)
            ? EntwurfGeometrie.AutoFlaeche(entwurf, el, f)
            : AnRahmen(el, box, entwurf, f);

        var x1 = flaeche.X;
        // Without mirroring the stripe runs from bottom left to top right; mirrored, it runs from
        // top left to bottom right.
        var y1 = el.Gespiegelt ? flaeche.Y : flaeche.Unten;
        var x2 = flaeche.Rechts;
        var y2 = el.Gespiegelt ? flaeche.Unten : flaeche.Y;

        // Die Linie über die Ecken hinaus verlängern, damit der Ausschnitt sie sauber kappt.
        var dx = x2 - x1;
        var dy = y2 - y1;
        var laenge = Math.Sqrt(dx * dx + dy * dy);
        // Stroke width is at least 4 units.
        var breite = Math.Max(4.0, el.Strichbreite);
        // For a zero-length diagonal the direction stays 0, so the ends are not extended.
        if (laenge > 0.0)
        {
            dx /= laenge;
            dy /= laenge;
        }
        // Each end moves outward by the stroke width. Example: area 300 by 100, width 4: unit
        // direction (0.949, -0.316), so the start moves from (0, 100) to (-3.79, 101.26).
        x1 -= dx * breite;
        y1 -= dy * breite;
        x2 += dx * breite;
        y2 += dy * breite;

        // The clip shape is the stripe area with its corner radii, so the overlong line is cut at
        // the area edge.
        var clip = $"s{index}_clip";
        return new XElement(Svg + "g",
            new XElement(Svg + "clipPath",
                new XAttribute("id", clip),
                new XElement(Svg + "path", new XAttribute("d", RundesRechteck(flaeche, tl, tr, br, bl)))),
            new XElement(Svg + "g",
                new XAttribute("clip-path", "url(#" + clip + ")"),
                new XElement(Svg + "line",
                    new XAttribute("x1", Z(x1)),
                    new XAttribute("y1", Z(y1)),
                    new XAttribute("x2", Z(x2)),
                    new XAttribute("y2", Z(y2)),
                    new XAttribute("stroke", StreifenFarbe),
                    new XAttribute("stroke-width", Z(breite)))));
    }

    /// <summary>
    /// Traces the outline clockwise from the end of the top-left corner, adding an arc only for a
    /// positive radius. Sweep flag 1 is clockwise in SVG's downward y axis. Radii are not limited
    /// to half a side.
    /// </summary>
    private static string RundesRechteck(Rechteck r, double tl, double tr, double br, double bl) =>
        string.Concat(
            $"M{Z(r.X + tl)} {Z(r.Y)}H{Z(r.Rechts - tr)}",
            tr > 0.0 ? $"A{Z(tr)} {Z(tr)} 0 0 1 {Z(r.Rechts)} {Z(r.Y + tr)}" : "",
            "V", Z(r.Unten - br),
            br > 0.0 ? $"A{Z(br)} {Z(br)} 0 0 1 {Z(r.Rechts - br)} {Z(r.Unten)}" : "",
            "H", Z(r.X + bl),
            bl > 0.0 ? $"A{Z(bl)} {Z(bl)} 0 0 1 {Z(r.X)} {Z(r.Unten - bl)}" : "",
            "V", Z(r.Y + tl),
            tl > 0.0 ? $"A{Z(tl)} {Z(tl)} 0 0 1 {Z(r.X + tl)} {Z(r.Y)}" : "",
            "Z");

    private static XElement PfeilElement(Rechteck box, string fg)
    {
        var x = box.X;
        var y = box.Y;
        var w = box.Breite;
        var h = box.Hoehe;
        // The head takes at most half the width and 0.9 of the height. Example box 200 by 50: kopf
        // 45, head starts 155 from the left, shaft from 18 to 32 below the top.
        var kopf = Math.Min(w * 0.5, h * 0.9);
        var schaftOben = y + h * 0.36;
        var schaftUnten = y + h * 0.64;
        var kopfX = x + w - kopf;
        var d = $"M{Z(x)} {Z(schaftOben)}L{Z(kopfX)} {Z(schaftOben)}L{Z(kopfX)} {Z(y)}" +
                $"L{Z(x + w)} {Z(y + h / 2.0)}L{Z(kopfX)} {Z(y + h)}L{Z(kopfX)} {Z(schaftUnten)}" +
                $"L{Z(x)} {Z(schaftUnten)}Z";
        return new XElement(Svg + "path",
            new XAttribute("d", d),
            new XAttribute("fill", fg));
    }

    private static XDocument Lies(string svg)
    {
        try
        {
            // A leading byte order mark character is removed before parsing.
            using var text = new StringReader(svg.TrimStart('\uFEFF'));
            var einstellungen = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
            };
            using var leser = XmlReader.Create(text, einstellungen);
            return XDocument.Load(leser);
        }
        catch (XmlException)
        {
            // Only XML parse errors become null; callers treat null as unreadable SVG.
            return null;
        }
    }

    private static double Zahl(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0.0;
        // Takes the first number in the text and ignores units, e.g. "24px" gives 24 and "12.5mm"
        // gives 12.5. No number, or an empty value, gives 0.
        var m = Regex.Match(text, @"-?\d+(\.\d+)?([eE][-+]?\d+)?");
        if (!m.Success || !double.TryParse(m.Value, NumberStyles.Float, Inv, out var wert)) return 0.0;
        return wert;
    }

    public static double Seitenverhaeltnis(string svg)
    {
        var (_, _, breite, hoehe) = Ansicht(Lies(svg)?.Root);
        // Falls back to 1 when the size is missing, unreadable or not positive; the negated
        // comparison also catches NaN. Example: viewBox "0 0 200 100" gives 2.
        if (!(breite > 0.0) || !(hoehe > 0.0)) return 1.0;
        return breite / hoehe;
    }

    private static (double x, double y, double breite, double hoehe) Ansicht(XElement root)
    {
        // A missing root gives a zero size, which all callers reject.
        if (root == null) return (0.0, 0.0, 0.0, 0.0);

        var viewBox = root.Attribute("viewBox")?.Value;
        if (!string.IsNullOrWhiteSpace(viewBox))
        {
            // Splits on spaces, commas and line whitespace; unreadable tokens count as 0. Example:
            // "0,0,48,24" gives (0, 0, 48, 24).
            var werte = viewBox
                .Split([' ', ',', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
                .Select(t => double.TryParse(t, NumberStyles.Float, Inv, out var z) ? z : 0.0)
                .ToArray();
            // Needs exactly four values with positive width and height; otherwise the width and
            // height attributes are used with origin 0,0.
            if (werte.Length == 4 && werte[2] > 0.0 && werte[3] > 0.0)
                return (werte[0], werte[1], werte[2], werte[3]);
        }

        return (0.0, 0.0, Zahl(root.Attribute("width")?.Value), Zahl(root.Attribute("height")?.Value));
    }

    private static XElement Einbetten(string svg, int index, Rechteck box, string fg, string bg)
    {
        var quelle = Lies(svg)?.Root;
        // Only the local name is checked, so an svg root in any namespace is accepted.
        if (quelle == null || quelle.Name.LocalName != "svg") return null;

        var (x, y, breite, hoehe) = Ansicht(quelle);
        if (breite <= 0.0 || hoehe <= 0.0) return null;

        // A nested svg maps the symbol's view onto the box. "meet" scales uniformly to fit and
        // centres the symbol, so the box aspect need not match.
        var eingebettet = new XElement(Svg + "svg",
            new XAttribute("x", Z(box.X)),
            new XAttribute("y", Z(box.Y)),
            new XAttribute("width", Z(box.Breite)),
            new XAttribute("height", Z(box.Hoehe)),
            new XAttribute("viewBox", $"{Z(x)} {Z(y)} {Z(breite)} {Z(hoehe)}"),
            new XAttribute("preserveAspectRatio", "xMidYMid meet"));
        // Gives the symbol a default fill for shapes that set none, so unpainted parts take the
        // text colour too.
        if (fg != null) eingebettet.Add(new XAttribute("fill", fg));

        // Attributes of the source root are not copied, and only its child elements are kept.
        // Text, comments and processing instructions at top level are dropped.
        var praefix = $"e{index}_";
        foreach (var knoten in quelle.Nodes())
        {
            if (knoten is XElement element)
            {
                var bereinigt = Bereinige(element, praefix, fg, bg);
                if (bereinigt != null) eingebettet.Add(bereinigt);
            }
        }
        return eingebettet;
    }

    /// <summary>
    /// Kopiert ein Element in den SVG-Namensraum, lässt Editor-Ballast weg und
    /// stellt allen IDs, Klassen und Verweisen das Präfix voran.
    /// </summary>
    private static XElement Bereinige(XElement quelle, string praefix, string fg, string bg)
    {
        // Returning null removes the element and all its descendants.
        if (UeberfluessigeElemente.Contains(quelle.Name.LocalName)) return null;

        // Elements keep only their local name and move into the SVG namespace.
        var kopie = new XElement(Svg + quelle.Name.LocalName);
        foreach (var attr in quelle.Attributes())
        {
            if (attr.IsNamespaceDeclaration) continue;
            var ns = attr.Name.NamespaceName;
            // A case-insensitive substring test on the namespace URI: any URI that contains one of
            // the listed words is dropped. Attributes in no namespace have an empty URI and never
            // match.
            if (FremdeNamensraeume.Any(n => ns.Contains(n, StringComparison.OrdinalIgnoreCase))) continue;

            // Because every other namespace is dropped, two attributes with the same local name
            // end up as one, and the later value wins.
            var name = attr.Name.Namespace == XLink ? XLink + attr.Name.LocalName : XName.Get(attr.Name.LocalName);
            var wert = attr.Value;
            var lokal = attr.Name.LocalName;
            // Drops every attribute whose local name starts with "on", without regard to case.
            if (lokal.StartsWith("on", StringComparison.OrdinalIgnoreCase)) continue;
            if (lokal == "href" && IstSkriptVerweis(wert)) continue;
            // Example with prefix e3_: id "a" becomes "e3_a", href "#a" becomes "#e3_a", and fill
            // "url(#a)" becomes "url(#e3_a)", and class "a b" becomes "e3_a e3_b". This keeps
            // references and style rules pointing inside the same symbol.
            if (lokal == "id")
                wert = praefix + wert;
            else if (lokal == "href" && wert.StartsWith('#'))
                wert = "#" + praefix + wert[1..];
            else if (lokal == "class")
                wert = Regex.Replace(wert, @"\S+", m => praefix + m.Value);
            else
                wert = PraefixVerweise(wert, praefix);

            // Colours change only when both colours are given.
            if (fg != null && bg != null)
            {
                if (lokal is "fill" or "stroke" or "stop-color" or "color")
                    wert = Umfaerben(wert, fg, bg);
                else if (lokal == "style")
                    wert = UmfaerbenStil(wert, fg, bg);
            }

            kopie.SetAttributeValue(name, wert);
        }

        foreach (var knoten in quelle.Nodes())
        {
            if (knoten is XElement kind)
            {
                var bereinigt = Bereinige(kind, praefix, fg, bg);
                if (bereinigt != null) kopie.Add(bereinigt);
            }
            else if (knoten is XText text && !string.IsNullOrWhiteSpace(text.Value))
            {
                // Text inside a style element gets the prefix on its selectors and references and
                // is recoloured like a style attribute.
                var istStil = quelle.Name.LocalName == "style";
                var inhalt = istStil ? PraefixStil(text.Value, praefix) : text.Value;
                kopie.Add(new XText(fg != null && bg != null && istStil
                    ? UmfaerbenStil(inhalt, fg, bg)
                    : inhalt));
            }
        }
        return kopie;
    }

    /// <summary>
    /// Prefixes the class and id selectors outside the braces and every url(#…) reference of a
    /// style sheet: ".a{fill:url(#b)}" becomes ".e3_a{fill:url(#e3_b)}" with prefix e3_.
    /// </summary>
    private static string PraefixStil(string stil, string praefix) =>
        PraefixVerweise(Regex.Replace(stil, @"(^|\})([^{]*)", m => m.Groups[1].Value
            + Regex.Replace(m.Groups[2].Value, @"([.#])(-?[A-Za-z_][\w-]*)", s => s.Groups[1].Value + praefix + s.Groups[2].Value)),
            praefix);

    /// <summary>Prefixes every url(#…) reference: "url(#a)" becomes "url(#e3_a)" with prefix e3_.</summary>
    private static string PraefixVerweise(string wert, string praefix) =>
        Regex.Replace(wert, @"url\(\s*#([^)\s]+)\s*\)", m => "url(#" + praefix + m.Groups[1].Value + ")");

    /// <summary>
    /// Matched as substrings of namespace URIs; "xml" also catches the XML namespace of attributes
    /// such as xml:space.
    /// </summary>
    private static readonly string[] FremdeNamensraeume =
        ["inkscape", "sodipodi", "rdf", "cc", "dc", "xml"];

    private static bool IstSkriptVerweis(string wert)
    {
        // Whitespace and control characters are removed first, so "java script:x" also counts as a
        // javascript: link.
        var kompakt = new string(wert.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
        return kompakt.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Dunkle Grautöne werden zur Schriftfarbe, helle zur Grundfarbe; alles
    /// andere bleibt stehen.
    /// </summary>
    internal static string Umfaerben(string wert, string fg, string bg) =>
        Farbwort.Replace(wert, m =>
        {
            var helligkeit = Helligkeit(m.Value);
            if (helligkeit < 0.25) return fg;
            if (helligkeit > 0.9) return bg;
            return m.Value;
        });

    /// <summary>
    /// Scans the raw markup, comments included. Any matched colour that is not a recognised grey
    /// counts, including 4- or 5-digit hex.
    /// </summary>
    public static bool HatBunteFarben(string svg) =>
        Farbwort.Matches(svg).Any(m => Helligkeit(m.Value) == null);

    /// <summary>
    /// Example: "fill:#000;stroke:red" becomes "fill:" plus the text colour and ";stroke:red",
    /// since "red" is no colour word here. Spaces around the colon are removed, and a value ends at
    /// ";" or "}".
    /// </summary>
    private static string UmfaerbenStil(string stil, string fg, string bg) =>
        Regex.Replace(stil, @"(fill|stroke|stop-color|color)\s*:\s*([^;}]+)",
            m => m.Groups[1].Value + ":" + Umfaerben(m.Groups[2].Value, fg, bg),
            RegexOptions.IgnoreCase);

    /// <summary>
    /// Helligkeit eines Grautons zwischen 0 (schwarz) und 1 (weiß);
    /// <c>null</c> für bunte oder nicht erkannte Farben.
    /// </summary>
    private static double? Helligkeit(string farbe)
    {
        var w = farbe.Trim().ToLowerInvariant();
        if (w == "black") return 0.0;
        if (w == "white") return 1.0;

        double r, g, b;
        if (w.StartsWith('#'))
        {
            var hex = w[1..];
            // Three digits are doubled, so "#abc" becomes "aabbcc".
            if (hex.Length == 3) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length != 6 ||
                !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var z)) return null;
            r = (z >> 16) & 255; g = (z >> 8) & 255; b = z & 255;
        }
        else if (w.StartsWith("rgb("))
        {
            // Assumes the value ends with ")" as Farbwort matches guarantee. Exactly three
            // comma-separated channels are needed.
            var teile = w[4..^1].Split(',').Select(t => t.Trim()).ToArray();
            if (teile.Length != 3) return null;
            // Percentages scale to 0 to 255: 50% gives 127.5.
            double Kanal(string t) => t.EndsWith('%') ? Zahl(t) * 2.55 : Zahl(t);
            r = Kanal(teile[0]); g = Kanal(teile[1]); b = Kanal(teile[2]);
        }
        else return null; // url(...), weitere Farbworte: nicht erkannt

        // Zu großer Abstand zwischen den Kanälen: bunt, kein Grauton.
        if ((Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b))) / 255.0 > 0.2) return null;
        // Weighted luminance with the standard red, green and blue coefficients; rgb(50%,50%,50%)
        // gives 0.5.
        return (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255.0;
    }
}
