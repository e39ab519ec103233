/*
 * Converts one line of text into SVG path data of its glyph outlines, together with the line's
 * width and height. Zeile first checks an instance cache keyed by text, size rounded to two
 * decimals, bold flag and narrow flag. On a miss it lays out the text with FormattedText and
 * builds its outline geometry. PfadDaten then serializes that geometry into an SVG-style command
 * string. Once the cache holds more than 2000 entries, it is emptied completely before the next
 * entry is stored.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Meltavo.VzPlan.Core.Designer;

namespace Meltavo.VzPlan.App.Designer;

/// <summary>
/// Textmessung per FormattedText: liefert je Zeile die outline-aufgelöste Pfad-Geometrie.
/// Ergebnisse werden je Zeile zwischengespeichert.
/// </summary>
public sealed class WpfTextMesser : ITextMesser
{
    /// <summary>
    /// Because sizes are rounded before lookup, 12.001 and 12.004 both map to the key size 12 and
    /// share one entry.
    /// </summary>
    private readonly Dictionary<(string, double, bool, bool), ZeilenPfad> _cache = new();

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The comma-separated list lets WPF fall back to the next family for glyphs that the first
    /// family cannot supply.
    /// </summary>
    private static readonly FontFamily Normal = new("Bahnschrift, Arial, Segoe UI");
    private static readonly FontFamily Schmal = new("Bahnschrift Condensed, Arial Narrow, Arial, Segoe UI");

    public ZeilenPfad Zeile(string text, double schrifthoehe, bool fett, bool schmal)
    {
        var key = (text, Math.Round(schrifthoehe, 2), fett, schmal);
        if (_cache.TryGetValue(key, out var vorhanden)) return vorhanden;
        var typo = new Typeface(schmal ? Schmal : Normal, FontStyles.Normal,
            fett ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        var formatiert = new FormattedText(text, Inv, FlowDirection.LeftToRight, typo,
            Math.Max(1.0, schrifthoehe), Brushes.Black, 1.0);
        var geometrie = formatiert.BuildGeometry(new Point(0, 0));
        var daten = PfadDaten(geometrie);
        // Using the width with trailing whitespace makes trailing spaces count toward the line
        // width.
        var pfad = new ZeilenPfad(daten, formatiert.WidthIncludingTrailingWhitespace, formatiert.Height);
        // Instead of evicting single entries, the whole cache is dropped, after which it restarts
        // with just the current line.
        if (_cache.Count > 2000) _cache.Clear();
        _cache[key] = pfad;
        return pfad;
    }

    /// <summary>
    /// Numbers are rounded to two decimals, always use '.' as the separator, and drop trailing
    /// zeros, so 3.10 becomes "3.1" and 4.0 becomes "4".
    /// </summary>
    private static string Z(double v) => Math.Round(v, 2).ToString("0.##", Inv);

    internal static string PfadDaten(Geometry geometrie)
    {
        if (geometrie.IsEmpty()) return "";
        // CreateFromGeometry turns any geometry type into figures and segments so one loop can
        // walk them.
        var pg = PathGeometry.CreateFromGeometry(geometrie);
        var sb = new StringBuilder();
        // Each point is written as "x y", separated by a space rather than a comma.
        void P(Point x) { sb.Append(Z(x.X)).Append(' ').Append(Z(x.Y)); }
        foreach (var figur in pg.Figures)
        {
            sb.Append('M');
            P(figur.StartPoint);
            foreach (var segment in figur.Segments)
            {
                switch (segment)
                {
                    case LineSegment l:
                        sb.Append('L'); P(l.Point);
                        break;
                    case PolyLineSegment pl:
                        foreach (var p in pl.Points) { sb.Append('L'); P(p); }
                        break;
                    case BezierSegment b:
                        sb.Append('C'); P(b.Point1); sb.Append(' '); P(b.Point2); sb.Append(' '); P(b.Point3);
                        break;
                    case PolyBezierSegment pb:
                        // Points are consumed in triples, and each triple becomes one cubic C
                        // command.
                        for (var k = 0; k + 2 < pb.Points.Count; k += 3)
                        { sb.Append('C'); P(pb.Points[k]); sb.Append(' '); P(pb.Points[k + 1]);
                          sb.Append(' '); P(pb.Points[k + 2]); }
                        break;
                    case QuadraticBezierSegment q:
                        sb.Append('Q'); P(q.Point1); sb.Append(' '); P(q.Point2);
                        break;
                    case PolyQuadraticBezierSegment pq:
                        for (var k = 0; k + 1 < pq.Points.Count; k += 2)
                        { sb.Append('Q'); P(pq.Points[k]); sb.Append(' '); P(pq.Points[k + 1]); }
                        break;
                    case ArcSegment a:
                        // Values follow the SVG arc order: rx ry rotation large-arc sweep x y.
                        // Clockwise maps to sweep flag 1.
                        sb.Append('A').Append(Z(a.Size.Width)).Append(' ').Append(Z(a.Size.Height))
                          .Append(' ').Append(Z(a.RotationAngle)).Append(' ')
                          .Append(a.IsLargeArc ? 1 : 0).Append(' ')
                          .Append(a.SweepDirection == SweepDirection.Clockwise ? 1 : 0).Append(' ');
                        P(a.Point);
                        break;
                }
            }
            // Segment types not matched above add nothing. A closed figure ends with Z, so the
            // last point joins back to the start point.
            if (figur.IsClosed) sb.Append('Z');
        }
        return sb.ToString();
    }
}
