/*
 * Stand-in for the SharpVectors SVG library (FileSvgReader, WpfDrawingSettings), which the NuGet
 * registry on this machine does not serve. Only the members the program calls exist. It reads the
 * SVG subset that the program writes and that sign files commonly use — svg (also nested, with
 * viewBox), g, rect, circle, ellipse, line, polyline, polygon, path, text, clipPath, the paint,
 * stroke, font, opacity, transform and style attributes — into a WPF DrawingGroup. Gradients,
 * images, use and filters are not drawn.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Renderers.Wpf
{
    public sealed class WpfDrawingSettings
    {
        public bool IncludeRuntime { get; set; }
        public bool TextAsGeometry { get; set; }
        public bool OptimizePath { get; set; }
    }
}

namespace SharpVectors.Converters
{
    public sealed class FileSvgReader : IDisposable
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly string[] Vererbt =
            ["fill", "stroke", "stroke-width", "stroke-linecap", "stroke-linejoin", "fill-rule",
             "font-size", "font-family", "font-weight", "text-anchor"];
        private readonly Dictionary<string, XElement> _clips = new();

        /// <summary>
        /// Both arguments are ignored in this stub, so IncludeRuntime, TextAsGeometry and
        /// OptimizePath change nothing; SharpVectors renders according to the settings it is given.
        /// </summary>
        public FileSvgReader(WpfDrawingSettings settings, bool isEmbedded = false) { }

        public DrawingGroup? Read(Stream svg) => Read(XDocument.Load(svg));

        public DrawingGroup? Read(TextReader svg) => Read(XDocument.Load(svg));

        public void Dispose() { }

        private DrawingGroup? Read(XDocument doc)
        {
            if (doc.Root is not { } root || root.Name.LocalName != "svg") return null;
            _clips.Clear();
            foreach (var c in doc.Descendants().Where(e => e.Name.LocalName == "clipPath"))
                if ((string?)c.Attribute("id") is { } id) _clips[id] = c;
            var stil = new Dictionary<string, string> { ["fill"] = "#000000", ["stroke"] = "none", ["stroke-width"] = "1", ["font-size"] = "16" };
            return Element(root, stil, true) as DrawingGroup;
        }

        private Drawing? Element(XElement el, Dictionary<string, string> geerbt, bool wurzel = false)
        {
            var stil = new Dictionary<string, string>(geerbt);
            foreach (var name in Vererbt)
                if (Wert(el, name) is { } w && w != "inherit") stil[name] = w;
            Drawing? drawing = el.Name.LocalName switch
            {
                "svg" => Ansicht(el, stil, wurzel),
                "g" or "a" or "switch" => Gruppe(el, stil),
                "text" => Text(el, stil),
                _ => Form(el) is { } geometrie ? Malen(geometrie, stil) : null,
            };
            if (drawing is null) return null;
            var transform = Wert(el, "transform");
            var clip = Wert(el, "clip-path");
            var opacity = Zahl(Wert(el, "opacity"), 1);
            if (transform is null && clip is null && opacity >= 1) return drawing;
            var huelle = new DrawingGroup { Opacity = opacity };
            if (transform is not null) huelle.Transform = new MatrixTransform(Transformation(transform));
            if (clip is not null && _clips.TryGetValue(clip.Trim()[5..^1].TrimStart('#'), out var cp))
            {
                var flaeche = new GeometryGroup();
                foreach (var k in cp.Elements())
                    if (Form(k) is { } g)
                    {
                        if (Wert(k, "transform") is { } kt) g.Transform = new MatrixTransform(Transformation(kt));
                        flaeche.Children.Add(g);
                    }
                huelle.ClipGeometry = flaeche;
            }
            huelle.Children.Add(drawing);
            return huelle;
        }

        private DrawingGroup Gruppe(XElement el, Dictionary<string, string> stil)
        {
            var gruppe = new DrawingGroup();
            foreach (var kind in el.Elements())
                if (kind.Name.LocalName is not ("clipPath" or "defs" or "title" or "desc" or "metadata" or "style")
                    && Element(kind, stil) is { } d)
                    gruppe.Children.Add(d);
            return gruppe;
        }

        /// <summary>An svg element: its viewBox is fitted into x, y, width, height (centred, uniform
        /// unless preserveAspectRatio is none) and the drawing is clipped to that viewport.</summary>
        private DrawingGroup Ansicht(XElement el, Dictionary<string, string> stil, bool wurzel)
        {
            var box = ((string?)el.Attribute("viewBox"))?.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Zahl(s, 0)).ToArray();
            var x = wurzel ? 0 : Zahl(Wert(el, "x"), 0);
            var y = wurzel ? 0 : Zahl(Wert(el, "y"), 0);
            var w = Zahl(Wert(el, "width"), box is { Length: 4 } ? box[2] : 300);
            var h = Zahl(Wert(el, "height"), box is { Length: 4 } ? box[3] : 150);
            var inhalt = Gruppe(el, stil);
            var m = Matrix.Identity;
            if (box is { Length: 4 } && box[2] > 0 && box[3] > 0)
            {
                var sx = w / box[2];
                var sy = h / box[3];
                if ((string?)el.Attribute("preserveAspectRatio") != "none") sx = sy = Math.Min(sx, sy);
                m.Translate(-box[0], -box[1]);
                m.Scale(sx, sy);
                m.Translate(x + (w - box[2] * sx) / 2, y + (h - box[3] * sy) / 2);
            }
            else m.Translate(x, y);
            inhalt.Transform = new MatrixTransform(m);
            var ansicht = new DrawingGroup { ClipGeometry = new RectangleGeometry(new Rect(x, y, w, h)) };
            // A transparent backdrop keeps the drawing's bounds at the full viewport.
            ansicht.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(x, y, w, h))));
            ansicht.Children.Add(inhalt);
            return ansicht;
        }

        private static Geometry? Form(XElement el)
        {
            double A(string name, double vorgabe = 0) => Zahl(Wert(el, name), vorgabe);
            switch (el.Name.LocalName)
            {
                case "rect":
                    var rx = Wert(el, "rx") is null ? A("ry") : A("rx");
                    var ry = Wert(el, "ry") is null ? rx : A("ry");
                    return new RectangleGeometry(new Rect(A("x"), A("y"), Math.Max(0, A("width")), Math.Max(0, A("height"))), rx, ry);
                case "circle":
                    return new EllipseGeometry(new Point(A("cx"), A("cy")), A("r"), A("r"));
                case "ellipse":
                    return new EllipseGeometry(new Point(A("cx"), A("cy")), A("rx"), A("ry"));
                case "line":
                    return new LineGeometry(new Point(A("x1"), A("y1")), new Point(A("x2"), A("y2")));
                case "polyline":
                case "polygon":
                    var z = Zahlen(Wert(el, "points") ?? "");
                    if (z.Count < 4) return null;
                    var punkte = Enumerable.Range(1, z.Count / 2 - 1).Select(i => new Point(z[2 * i], z[2 * i + 1]));
                    var figur = new PathFigure(new Point(z[0], z[1]), [new PolyLineSegment(punkte, true)], el.Name.LocalName == "polygon");
                    return new PathGeometry([figur]);
                case "path":
                    var d = Wert(el, "d");
                    if (string.IsNullOrWhiteSpace(d)) return null;
                    try
                    {
                        var regel = Wert(el, "fill-rule") ?? FuellRegel(el);
                        return Geometry.Parse((regel == "evenodd" ? "F0 " : "F1 ") + d);
                    }
                    catch (FormatException)
                    {
                        // A path whose data WPF's path syntax cannot read is left out.
                        return null;
                    }
                default:
                    return null;
            }
        }

        private static string? FuellRegel(XElement el) =>
            el.Ancestors().Select(a => Wert(a, "fill-rule")).FirstOrDefault(r => r is not null);

        /// <summary>
        /// Only fill, stroke, stroke-width, linecap and linejoin reach the drawing.
        /// stroke-dasharray, fill-opacity and stroke-opacity are never read, so dashed or
        /// translucent paint comes out solid and opaque. SharpVectors applies these attributes.
        /// </summary>
        private static GeometryDrawing Malen(Geometry geometrie, Dictionary<string, string> stil)
        {
            var fuellung = Farbe(stil["fill"]);
            Pen? stift = null;
            if (Farbe(stil["stroke"]) is { } linie)
            {
                var rund = PenLineCap.Round;
                stift = new Pen(linie, Zahl(stil["stroke-width"], 1))
                {
                    StartLineCap = stil.GetValueOrDefault("stroke-linecap") switch { "round" => rund, "square" => PenLineCap.Square, _ => PenLineCap.Flat },
                    EndLineCap = stil.GetValueOrDefault("stroke-linecap") switch { "round" => rund, "square" => PenLineCap.Square, _ => PenLineCap.Flat },
                    LineJoin = stil.GetValueOrDefault("stroke-linejoin") switch { "round" => PenLineJoin.Round, "bevel" => PenLineJoin.Bevel, _ => PenLineJoin.Miter },
                };
            }
            return new GeometryDrawing(fuellung, stift, geometrie);
        }

        /// <summary>Text is drawn as outlines with its baseline at y; text-anchor and textLength
        /// (spacingAndGlyphs) are applied.</summary>
        private static Drawing? Text(XElement el, Dictionary<string, string> stil)
        {
            var inhalt = el.Value.Trim();
            if (inhalt.Length == 0) return null;
            var familie = stil.GetValueOrDefault("font-family", "Arial").Replace("'", "").Replace("\"", "");
            var gewicht = stil.GetValueOrDefault("font-weight") is "bold" or "bolder" or "600" or "700" or "800" or "900"
                ? FontWeights.Bold : FontWeights.Normal;
            // font-style is not among the inherited names and is not read, so italic text is drawn
            // upright. SharpVectors honours font-style.
            var text = new FormattedText(inhalt, Inv, FlowDirection.LeftToRight,
                new Typeface(new FontFamily(familie), FontStyles.Normal, gewicht, FontStretches.Normal),
                Zahl(stil["font-size"], 16), Brushes.Black, 1.0);
            var breite = text.WidthIncludingTrailingWhitespace;
            var x = Zahl(Wert(el, "x"), 0);
            var y = Zahl(Wert(el, "y"), 0);
            var m = Matrix.Identity;
            if (Wert(el, "textLength") is { } laenge && breite > 0)
            {
                m.Scale(Zahl(laenge, breite) / breite, 1);
                breite = Zahl(laenge, breite);
            }
            var links = stil.GetValueOrDefault("text-anchor") switch { "middle" => x - breite / 2, "end" => x - breite, _ => x };
            m.Translate(links, y - text.Baseline);
            // Text always becomes outline geometry, whatever TextAsGeometry says, whereas
            // SharpVectors keeps it as text when that setting is off.
            var geometrie = text.BuildGeometry(new Point(0, 0));
            geometrie.Transform = new MatrixTransform(m);
            return Malen(geometrie, stil);
        }

        private static Brush? Farbe(string? wert)
        {
            wert = wert?.Trim();
            if (string.IsNullOrEmpty(wert) || wert == "none" || wert.StartsWith("url(", StringComparison.Ordinal)) return null;
            if (wert.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase))
            {
                var teile = wert[4..^1].Split(',').Select(t => t.Trim()).Select(t =>
                    t.EndsWith('%') ? Zahl(t[..^1], 0) * 2.55 : Zahl(t, 0)).ToArray();
                return teile.Length == 3
                    ? new SolidColorBrush(Color.FromRgb((byte)Math.Clamp(teile[0], 0, 255), (byte)Math.Clamp(teile[1], 0, 255), (byte)Math.Clamp(teile[2], 0, 255)))
                    : null;
            }
            if (wert.Length == 4 && wert[0] == '#')
                wert = string.Concat("#", wert[1], wert[1], wert[2], wert[2], wert[3], wert[3]);
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(wert));
            }
            catch (FormatException)
            {
                return Brushes.Black;
            }
        }

        /// <summary>SVG transform list; the rightmost transform applies first.</summary>
        private static Matrix Transformation(string liste)
        {
            var gesamt = Matrix.Identity;
            foreach (System.Text.RegularExpressions.Match t in
                     System.Text.RegularExpressions.Regex.Matches(liste, @"(\w+)\s*\(([^)]*)\)"))
            {
                var z = Zahlen(t.Groups[2].Value);
                double Z(int i, double vorgabe = 0) => i < z.Count ? z[i] : vorgabe;
                var m = Matrix.Identity;
                switch (t.Groups[1].Value)
                {
                    case "matrix" when z.Count == 6: m = new Matrix(z[0], z[1], z[2], z[3], z[4], z[5]); break;
                    case "translate": m.Translate(Z(0), Z(1)); break;
                    case "scale": m.Scale(Z(0, 1), Z(1, Z(0, 1))); break;
                    case "rotate": m.RotateAt(Z(0), Z(1), Z(2)); break;
                    case "skewX": m.Skew(Z(0), 0); break;
                    case "skewY": m.Skew(0, Z(0)); break;
                }
                gesamt = m * gesamt;
            }
            return gesamt;
        }

        /// <summary>An attribute, where a declaration in the style attribute takes precedence.</summary>
        private static string? Wert(XElement el, string name)
        {
            if ((string?)el.Attribute("style") is { } style)
                foreach (var deklaration in style.Split(';'))
                {
                    var teil = deklaration.Split(':', 2);
                    if (teil.Length == 2 && teil[0].Trim() == name) return teil[1].Trim();
                }
            return (string?)el.Attribute(name);
        }

        private static double Zahl(string? wert, double vorgabe) =>
            double.TryParse(wert?.Trim().Replace("px", ""), NumberStyles.Float, Inv, out var z) ? z : vorgabe;

        private static List<double> Zahlen(string text) =>
            System.Text.RegularExpressions.Regex.Matches(text, @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?")
                .Select(m => double.Parse(m.Value, Inv)).ToList();
    }
}
