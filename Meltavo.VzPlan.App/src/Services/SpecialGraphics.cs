/*
 * Builds a fixed catalogue of special plan symbols, keyed by sign reference, and answers lookups
 * against it. The flasher and two barrier variants carry SVG markup that is generated once when
 * the type initializes. The remaining entries carry no SVG and point to PNG files under special/
 * instead. Find does the lookup, and IsPoleless and WidthFactor build on it to decide whether a
 * sign or post gets a pole and how wide a sign is drawn. An unknown reference gets width factor 1
 * and counts as poleless only when it is a comment sign.
 */
using Meltavo.VzPlan.Core.Plans;

namespace Meltavo.VzPlan.App.Services;

/// <summary>
/// EVZ "Sonderbilder": flasher, barriers and top-down renders of container, tower crane,
/// mobile crane and truck. The renders are delivered as PNG under <c>special/</c>;
/// flasher and barriers are drawn as vector SVG (see <see cref="All"/>).
/// </summary>
public static class SpecialGraphics
{
    // Barrier drawing (SVG units): 200 wide, visible from y=10 to y=140.
    private const double BarrierWidth = 200, BarrierTop = 10, BarrierBottom = 140;
    /// <summary>
    /// The width divided by the visible height, 200 / 130 ≈ 1.54, matches the barrier viewBox, so
    /// the stated aspect and the drawn SVG agree.
    /// </summary>
    private const double BarrierAspect = BarrierWidth / (BarrierBottom - BarrierTop);
    // Barriers are shown at 1.5 × the base sign width.
    private const double BarrierWidthFactor = 1.5;

    /// <summary>
    /// This is a linear, case-sensitive scan in list order, so for a duplicated reference only the
    /// first entry is ever found. It yields null when nothing matches, which the callers below
    /// handle with ?. and ??.
    /// </summary>
    public static SpecialGraphic Find(string signRef) =>
        All.FirstOrDefault(g => g.SignRef == signRef);

    /// <summary>Comment signs and specials marked as poleless are drawn without a pole.</summary>
    public static bool IsPoleless(PostSign sign) =>
        sign.IsComment || (Find(sign.SignRef)?.NoPole ?? false);

    /// <summary>
    /// A post holding only poleless signs (and no back signs) takes no pole.
    /// </summary>
    public static bool IsPoleless(SignPost post) =>
        post.Signs.Count > 0 && post.BackSigns.Count == 0 && post.Signs.All(IsPoleless);

    /// <summary>
    /// Unknown references keep the base sign width (factor 1). Barriers return 1.5 and the PNG
    /// renders return their own catalogue factor.
    /// </summary>
    public static double WidthFactor(string signRef) => Find(signRef)?.WidthFactor ?? 1;

    /// <summary>Invariant-formatted sub-expression for SVG attribute values.</summary>
    private static string F(FormattableString s) => FormattableString.Invariant(s);

    /// <summary>
    /// The viewBox starts at y=8 so the tip of the vertical beam stays visible. That beam ends at
    /// 29 − 19 = 10.
    /// </summary>
    private static string FlasherSvg()
    {
        var sb = new System.Text.StringBuilder(
            """<svg xmlns="http://www.w3.org/2000/svg" width="21" height="32" viewBox="0 8 21 32">""");

        // beams around the dome
        const int outer = 19;
        // The five angles are 14° apart and symmetric about −90°. Because SVG y grows downward,
        // −90° points straight up from the dome.
        foreach (var deg in new[] { -118, -104, -90, -76, -62 })
        {
            // Converts degrees to radians, because Math.Cos and Math.Sin work in radians.
            var a = deg * Math.PI / 180;
            // Each beam runs from radius 13.5 to radius 19 around the dome base centre (10.5, 29).
            // For −90° this gives x=10.5 with y running from 15.5 to 10.
            sb.Append(F($"""<line x1="{10.5 + (outer - 5.5) * Math.Cos(a):0.##}" y1="{29d + (outer - 5.5) * Math.Sin(a):0.##}" x2="{10.5 + outer * Math.Cos(a):0.##}" y2="{29d + outer * Math.Sin(a):0.##}" stroke="#f59a00" stroke-width="2.6" stroke-linecap="round"/>"""));
        }

        // lamp head (dome)
        sb.Append("""<path d="M2.5,29 A8,11 0 0 1 18.5,29 Z" fill="#ff9800" stroke="#c75f00" stroke-width="1.1"/>""");
        // A smaller, lighter dome is drawn over the main dome as an inner glow.
        sb.Append("""<path d="M6,29 A4.5,7 0 0 1 15,29 Z" fill="#ffd166" opacity="0.9"/>""");
        sb.Append("""<ellipse cx="7.6" cy="23.5" rx="1.7" ry="1.3" fill="#ffffff" opacity="0.85"/>""");

        // black mounting base
        sb.Append("""<rect x="1" y="29" width="19" height="10.5" rx="1.6" fill="#1b1b1b"/>""");
        sb.Append("""<rect x="3.5" y="32" width="14" height="1.6" rx="0.8" fill="#555"/>""");

        // The markup is complete only after the closing tag is appended.
        return sb.Append("</svg>").ToString();
    }

    /// <summary>Barrier plate: box with foot posts, red-white bands, light slots and
    /// <paramref name="lamps"/> warning lamps on top.</summary>
    private static string BarrierSvg(int lamps, string lens, string lensDark, string lensLight)
    {
        // The viewBox crops to y=10..140, so it ends exactly at the feet of the posts and just
        // clears the lamp handles drawn at y=13..17.
        var svg = new System.Text.StringBuilder(
            F($"""<svg xmlns="http://www.w3.org/2000/svg" width="{BarrierWidth}" height="{BarrierBottom - BarrierTop}" viewBox="0 {BarrierTop} {BarrierWidth} {BarrierBottom - BarrierTop}">"""));
        const int n = 10;
        // The upper stripe spans y=61..87 and the lower stripe spans y=120..129. The light slots
        // fill the gap between them.
        const double y1 = 61, h1 = 26, y2 = 120, h2 = 9;

        void band(double top, double height)
        {
            // Ten cells of 17.2 make 172 units, running from x=14 to 186, which is inside the
            // plate edges at 12 and 188. Even cells are red and odd cells are light, so the band
            // starts red and ends light.
            const double cell = 17.2;
            for (var i = 0; i < n; i++)
            {
                svg.Append(F($"""<rect x="{14 + i * cell:0.##}" y="{top}" width="{cell:0.##}" height="{height}" fill="{(i % 2 == 0 ? "#e0141b" : "#e6e8ea")}"/>"""));
            }
        }

        // The side posts are painted first so the plate overlaps them. Each post runs from y=54
        // down to 140, so its height is 140 − 61 + 7 = 86.
        svg.Append(F($"""<rect x="5" y="{y1 - 7}" width="8" height="{BarrierBottom - y1 + 7}" rx="2" fill="#f2f3f4" stroke="#9aa0a6" stroke-width="1.5"/>"""));
        svg.Append(F($"""<rect x="187" y="{y1 - 7}" width="8" height="{BarrierBottom - y1 + 7}" rx="2" fill="#f2f3f4" stroke="#9aa0a6" stroke-width="1.5"/>"""));
        // The plate spans y=58..132, a height of 120 − 61 + 15 = 74. It must be appended before
        // the bands so the stripes paint on top of it.
        svg.Append(F($"""<rect x="12" y="{y1 - 3}" width="176" height="{y2 - y1 + 15}" rx="2" fill="#fbfbfb" stroke="#9aa0a6" stroke-width="1.5"/>"""));
        band(y1, h1);
        band(y2, h2);

        // rows of light slots
        double[][] slots = [[22, 82, 142], [52, 112], [22, 82, 142]];
        // The rows sit at y=91, 100 and 109. The middle row uses wider slots (50 instead of 36)
        // placed at offset x positions, which staggers it.
        for (var row = 0; row < slots.Length; row++)
        {
            var w = row == 1 ? 50 : 36;
            foreach (var x in slots[row])
            {
                svg.Append(F($"""<rect x="{x}" y="{91 + row * 9}" width="{w}" height="5" rx="2.5" fill="#ffffff" stroke="#c9cdd1" stroke-width="1"/>"""));
            }
        }

        // warning lamps
        for (var i = 0; i < lamps; i++)
        {
            // Lamp centres sit at the middles of equal slices of the 176-wide plate. For 3 lamps
            // this gives about 41.3, 100 and 158.7; for 5 lamps it gives 29.6, 64.8, 100, 135.2
            // and 170.4. A count of 0 draws no lamps.
            var x = 12 + 176 * (i + 0.5) / lamps;
            // The housing spans y=42..58, so it ends exactly on the plate top at y=58.
            svg.Append(F($"""<rect x="{x - 11:0.##}" y="42" width="22" height="16" rx="2" fill="#f7c600" stroke="#8a6d00" stroke-width="1.2"/>"""));
            svg.Append(F($"""<path d="M{x - 4:0.##},17 a4,4 0 0 1 8,0" fill="none" stroke="#e0b000" stroke-width="2"/>"""));
            // Only the lens colours vary between variants. They come from the lens, lensDark and
            // lensLight arguments.
            svg.Append(F($"""<circle cx="{x:0.##}" cy="30" r="13" fill="{lens}" stroke="{lensDark}" stroke-width="2"/>"""));
            svg.Append(F($"""<circle cx="{x:0.##}" cy="30" r="8" fill="none" stroke="{lensLight}" stroke-width="1.6" opacity="0.8"/>"""));
            svg.Append(F($"""<ellipse cx="{x - 4.5:0.##}" cy="25" rx="3" ry="2" fill="#ffffff" opacity="0.75"/>"""));
        }

        return svg.Append("</svg>").ToString();
    }

    /// <summary>
    /// The list is built once at type initialization, so all SVG generation happens then. The
    /// flasher aspect 21/32 equals its SVG width over height. The PNG entries pass null for the SVG
    /// and supply a file path plus the Vehicle flag.
    /// </summary>
    public static IReadOnlyList<SpecialGraphic> All { get; } =
    [
        new(PostSign.FlasherRef, "Blitzlicht",
            "Blitzlicht – auffällige Warnleuchte an besonders gefährlichen Stellen",
            FlasherSvg(), 21d / 32d, 0.47),
        new(PostSign.BarrierYellowRef, "3× gelb",
            "Schrankenzaun (Schranke) mit 3 gelben Warnleuchten",
            BarrierSvg(3, "#ffb300", "#c27a00", "#ffe08a"), BarrierAspect, BarrierWidthFactor),
        new(PostSign.BarrierRedRef, "5× rot",
            "Schrankenzaun (Schranke) mit 5 roten Warnleuchten",
            BarrierSvg(5, "#e0141b", "#8f0a0e", "#ff8a8a"), BarrierAspect, BarrierWidthFactor),

        // EVZ heavy equipment (top-down PNGs)
        new(PostSign.ContainerRef, "Container",
            "Container (Mulde) – Draufsicht", null, 2.456140350877193, 2.2, "special/container.png",
            Vehicle: true),
        new(PostSign.TowerCraneRef, "Baukran",
            "Baukran – Draufsicht", null,
            2.3728813559322033, 3, "special/baukran.png", Vehicle: true),
        new(PostSign.MobileCraneRef, "Autokran",
            "Autokran mit Abstützung – Draufsicht", null,
            600d / 306.0, 2.5, "special/autokran.png", Vehicle: true),
        new(PostSign.TruckRef, "Sattelzug",
            "Sattelzug – Draufsicht", null,
            4.487179487179487, 3.5, "special/sattelzug.png", Vehicle: true)
    ];
}
