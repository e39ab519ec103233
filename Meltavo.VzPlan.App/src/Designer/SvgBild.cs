/*
 * Renders SVG text into a frozen WPF drawing, wraps that drawing as a scalable image source, and
 * rasterizes it into a bitmap of a requested pixel width. Each step builds on the one before it:
 * Png calls Vorschau, which calls Zeichnung. A parse failure at the bottom therefore comes back as
 * null at every level.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Meltavo.VzPlan.Core.Designer;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace Meltavo.VzPlan.App.Designer;

/// <summary>
/// WPF-Seite der SVG-Verarbeitung: rendert SVG-Text zu Zeichnung, Vorschau und PNG.
/// Die Darstellung übernimmt SharpVectors (Text wird als Geometrie gerendert).
/// Die Datei wird nicht nachbearbeitet.
/// </summary>
public static class SvgBild
{
    /// <summary>
    /// A new settings object is built on each access, so every reader gets its own instance.
    /// TextAsGeometry turns SVG text into outlines.
    /// </summary>
    private static WpfDrawingSettings Einstellungen
        => new() { IncludeRuntime = false, TextAsGeometry = true, OptimizePath = true };

    /// <summary>SVG-Text als WPF-DrawingGroup; null wenn die Datei nicht gelesen werden kann.</summary>
    public static DrawingGroup? Zeichnung(string svg)
    {
        try
        {
            using var reader = new FileSvgReader(Einstellungen, false);
            using var quelle = new StringReader(svg);
            var zeichnung = reader.Read(quelle);
            // Freezing makes the drawing immutable, which lets a frozen Freezable be shared across
            // threads and reused as an image source.
            zeichnung?.Freeze();
            return zeichnung;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException
                                        or System.Xml.XmlException or IOException)
        {
            // Only the four listed exception types become null; any other exception reaches the
            // caller.
            return null;
        }
    }

    /// <summary>Skalierbare Darstellung für die Vorschau.</summary>
    public static ImageSource? Vorschau(string svg)
    {
        var zeichnung = Zeichnung(svg);
        return zeichnung is null ? null : new DrawingImage(zeichnung);
    }

    /// <summary>PNG-Export: Ausgabe breitePx Pixel breit, Höhe proportional.</summary>
    public static BitmapSource? Png(string svg, double breiteDesign, double hoeheDesign, int breitePx)
    {
        var quelle = Vorschau(svg);
        if (quelle is null || breiteDesign <= 0 || hoeheDesign <= 0) return null;
        // The height keeps the design aspect ratio. For example, a 600×900 design at 400 px gives
        // 400*900/600 = 600 px. Max keeps at least one pixel for very flat designs.
        var hoehePx = Math.Max(1, (int)Math.Round(breitePx * hoeheDesign / breiteDesign));
        var bild = new Image { Source = quelle, Stretch = Stretch.Fill, Width = breitePx, Height = hoehePx };
        // The Image is not in a visual tree, so it must be measured and arranged by hand to get a
        // size before RenderTargetBitmap can draw it.
        bild.Measure(new Size(breitePx, hoehePx));
        bild.Arrange(new Rect(0, 0, breitePx, hoehePx));
        bild.UpdateLayout();
        // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly
        // breitePx by hoehePx.
        var ziel = new RenderTargetBitmap(breitePx, hoehePx, 96, 96, PixelFormats.Pbgra32);
        ziel.Render(bild);
        ziel.Freeze();
        return ziel;
    }
}
