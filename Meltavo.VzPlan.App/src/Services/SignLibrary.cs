/*
 * Looks up sign references and turns them into titles, aspect ratios, map URLs and WPF images.
 * Each public lookup (Resolve, MapUrl, Image) tests the reference against a fixed order of kinds:
 * the three "special:" tiles, special boards, custom signs ("CustomSign.ParseRef"), "design:"
 * entries and finally the catalog. Custom signs and designs are held in dictionaries reloaded from
 * their repositories, and each reload raises CustomSignsChanged. Rendered images are kept in one
 * shared cache keyed by reference (or by a prefixed key). Saving, deleting and reloading designs
 * remove the affected keys so the next Image call renders again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using Meltavo.VzPlan.Core.Catalog;
using Meltavo.VzPlan.Core.Designer;
using Meltavo.VzPlan.Core.Plans;
using SharpVectors.Renderers.Wpf;
namespace Meltavo.VzPlan.App.Services;

/// <summary>Merges builtin and custom signs under one lookup address and renders them to WPF images.</summary>
public sealed class SignLibrary
{
    /// <summary>Builtin images, served from the catalog directory.</summary>
    public const string CatalogBaseUrl = "https://app.vzplan.local/catalog/";

    /// <summary>Custom images.</summary>
    public const string CustomBaseUrl = "https://data.vzplan.local/custom/";

    /// <summary>Figure SVGs out of the design library.</summary>
    public const string DesignBaseUrl = "https://data.vzplan.local/design/";

    /// <summary>
    /// Tile drawn as the list image for the cover tape ("special:cover"); it is rendered by
    /// SvgImage under that reference as key.
    /// </summary>
    private static readonly string CoverTileSvg =
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"100\" viewBox=\"0 0 100 100\">"
        + "<circle cx=\"50\" cy=\"50\" r=\"42\" fill=\"#ffffff\" stroke=\"#c1121f\" stroke-width=\"10\"/>"
        + "<g transform=\"rotate(-45 50 50)\">"
        + "<rect x=\"-6\" y=\"44\" width=\"112\" height=\"12\" fill=\"#151515\"/>"
        + "<rect x=\"-6\" y=\"47.3\" width=\"112\" height=\"5.4\" fill=\"#ff4b1f\"/></g></svg>";

    /// <summary>Vorschaukachel für den Schleier (Bestand).</summary>
    internal const string VeilTileSvg =
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"100\" viewBox=\"0 0 100 100\">"
        + "<circle cx=\"50\" cy=\"54\" r=\"34\" fill=\"#ffffff\" stroke=\"#c1121f\" stroke-width=\"9\"/>"
        + "<path d=\"M12,8 Q50,0 88,8 L90,93 Q80,86 70,93 Q60,86 50,93 Q40,86 30,93 Q20,86 10,93 Z\" "
        + "fill=\"#ffffff\" fill-opacity=\"0.74\" stroke=\"#8d96a1\" stroke-width=\"2.5\" "
        + "stroke-linejoin=\"round\"/>"
        + "<path d=\"M30,9 Q27,50 30,89 M50,5 Q53,50 50,89 M70,9 Q73,50 70,89\" fill=\"none\" "
        + "stroke=\"#aab2bc\" stroke-width=\"2\"/></svg>";

    /// <summary>
    /// Tile drawn as the list image for the comment bubble reference; comments placed on a post use
    /// CommentBubble's own SVG instead.
    /// </summary>
    private static readonly string CommentTileSvg =
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"100\" viewBox=\"0 0 100 100\">"
        + "<rect x=\"6\" y=\"22\" width=\"88\" height=\"58\" rx=\"8\" fill=\"#fff7cc\" "
        + "stroke=\"#4a4a4a\" stroke-width=\"4\"/>"
        + "<rect x=\"20\" y=\"34\" width=\"60\" height=\"6\" rx=\"3\" fill=\"#777\"/>"
        + "<rect x=\"20\" y=\"48\" width=\"48\" height=\"6\" rx=\"3\" fill=\"#777\"/>"
        + "<rect x=\"20\" y=\"62\" width=\"54\" height=\"6\" rx=\"3\" fill=\"#999\"/></svg>";

    /// <summary>
    /// Render cache shared by Image, SvgImage, RasterImage and Veiled. A null value is stored too,
    /// so a missing file or failed render is not retried until its key is removed.
    /// </summary>
    private readonly Dictionary<string, ImageSource?> _images = new();
    /// <summary>
    /// Replaced as a whole by ReloadCustom; ToDictionary throws on two signs with the same Id.
    /// </summary>
    private Dictionary<Guid, CustomSign> _custom = new();
    /// <summary>
    /// Keyed by design number; replaced as a whole by ReloadDesigns, and a duplicate number makes
    /// ToDictionary throw.
    /// </summary>
    private Dictionary<string, DesignEintrag> _designs = new();
    private readonly CustomSignRepository _customRepository;

    public SignLibrary(SignCatalog catalog, CustomSignRepository customRepository,
        DesignedSignRepository designRepository)
    {
        Catalog = catalog;
        _customRepository = customRepository;
        Designs = designRepository;
        // Both sets are loaded here so lookups work straight after construction; no handler can be
        // attached yet, so the events raised here reach nobody.
        ReloadCustom();
        ReloadDesigns();
    }

    /// <summary>Referenzen aller Sondergrafiken: Kommentar, Abdeckband, Schleier und
    /// die Sondertafeln.</summary>
    public static IReadOnlyList<string> SpecialRefs { get; } =
        new List<string> { PostSign.CommentRef, PostSign.CoverRef, PostSign.VeilRef }
            .Concat(SpecialGraphics.All.Select(g => g.SignRef)).ToList();

    public SignCatalog Catalog { get; }

    public IReadOnlyCollection<CustomSign> CustomSigns => _custom.Values;

    public DesignedSignRepository Designs { get; }

    public IReadOnlyCollection<DesignEintrag> DesignedSigns => _designs.Values;

    public static string DesignRef(string nr) => DesignRefPrefix + nr;

    public const string DesignRefPrefix = "design:";

    /// <summary>Cache key prefix of the pale copies that Veiled makes.</summary>
    private const string VeiledPrefix = "veiled:";

    /// <summary>
    /// Returns the part after the prefix, compared ordinally: "design:12" gives "12". Any other
    /// reference gives null, so callers fall through to the catalog.
    /// </summary>
    private static string? ParseDesignRef(string signRef) =>
        signRef.StartsWith(DesignRefPrefix, StringComparison.Ordinal)
            ? signRef[DesignRefPrefix.Length..] : null;

    public void ReloadDesigns()
    {
        // Only cache entries of designs are dropped below, plain ("design:") and veiled
        // ("veiled:design:"), because just the designs changed.
        _designs = Designs.Lade().ToDictionary(d => d.Nr);
        foreach (var key in _images.Keys.Where(k => k.StartsWith(DesignRefPrefix, StringComparison.Ordinal)
            || k.StartsWith(VeiledPrefix + DesignRefPrefix, StringComparison.Ordinal)).ToList())
            _images.Remove(key);
        // The same event as for custom signs, so listeners refresh once for either kind of change.
        CustomSignsChanged?.Invoke();
    }

    /// <summary>
    /// Goes to the repository only for a number in the loaded set; an unknown number gives null
    /// without touching it.
    /// </summary>
    public string? DesignSvg(string nr) => _designs.ContainsKey(nr) ? Designs.LadeSvg(nr) : null;

    /// <summary>Event when the set of signs has changed (reload from disk).</summary>
    public event Action? CustomSignsChanged;

    /// <summary>
    /// The order matters. "special:comment" is answered before the special boards are searched.
    /// Cover and veil come after SpecialGraphics.Find, so a board with the same reference would
    /// win. Custom and design references that are no longer loaded return null rather than reaching
    /// the catalog.
    /// </summary>
    public SignInfo? Resolve(string signRef)
    {
        if (signRef == PostSign.CommentRef)
            return new SignInfo(signRef, "Kommentar", "Kommentar als Sprechblase", CommentBubble.AspectRatio("Kommentar"), false);
        var special = SpecialGraphics.Find(signRef);
        if (special is not null)
            return new SignInfo(signRef, special.Code, special.Title, special.Aspect, false);
        if (signRef == PostSign.CoverRef)
            return new SignInfo(signRef, "Abdeckband", "Abdeckband – auf ein Schild am Pfosten ziehen, um es zu streichen", 1, false);
        if (signRef == PostSign.VeilRef)
            return new SignInfo(signRef, "Bestand", "Schleier (Bestand) – auf ein Schild am Pfosten ziehen: vorhandenes Schild blass darstellen", 1, false);
        var custom = CustomSign.ParseRef(signRef);
        if (custom is not null)
        {
            if (!_custom.TryGetValue(custom.Value, out var sign)) return null;
            // The last argument is true only for custom and design entries; for every other kind
            // it is false.
            return new SignInfo(signRef, "Eigenes Zeichen", sign.Name, sign.AspectRatio, true);
        }
        var design = ParseDesignRef(signRef);
        if (design is not null)
        {
            if (!_designs.TryGetValue(design, out var eintrag)) return null;
            return new SignInfo(signRef, design, eintrag.Bezeichnung, eintrag.Seitenverhaeltnis, true);
        }
        var builtin = Catalog.Find(signRef);
        return builtin is null ? null : new SignInfo(signRef, builtin.Code, builtin.Title, builtin.AspectRatio, false);
    }

    /// <summary>
    /// A placed comment takes its title and aspect ratio from its own text, where null text becomes
    /// an empty title, so it never reaches the fixed "special:comment" entry.
    /// </summary>
    public SignInfo? Resolve(PostSign sign) => sign.IsComment
        ? new SignInfo(sign.SignRef, "Kommentar", sign.Text ?? "", CommentBubble.AspectRatio(sign.Text), false)
        : Resolve(sign.SignRef);

    /// <summary>Image URL (https scheme) that the browser map uses.</summary>
    public string? MapUrl(PostSign sign) => sign.IsComment
        ? "data:image/svg+xml;charset=utf-8," + Uri.EscapeDataString(CommentBubble.ToSvg(sign.Text))
        : MapUrl(sign.SignRef);

    /// <summary>WPF image source for a post marker.</summary>
    public ImageSource? Image(PostSign sign) => sign.IsComment
        ? SvgImage("comment:" + sign.Text, CommentBubble.ToSvg(sign.Text))
        : Image(sign.SignRef);

    /// <summary>
    /// Caches by key even when the file is missing (as null). OnLoad reads the whole file during
    /// EndInit, so the file is not held open afterwards, and Freeze makes the bitmap usable from
    /// any thread.
    /// </summary>
    private ImageSource? RasterImage(string key, string file)
    {
        if (_images.TryGetValue(key, out var cached)) return cached;
        ImageSource? image = null;
        if (File.Exists(file))
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(file);
            bitmap.EndInit();
            bitmap.Freeze();
            image = bitmap;
        }
        _images[key] = image;
        return image;
    }

    /// <summary>Pale, greyed and partly transparent copy of an image, as used for an
    /// existing sign under a veil; cached per key.</summary>
    public ImageSource? Veiled(ImageSource? source, string key)
    {
        // Keys get a "veiled:" prefix so the pale copy and the normal image of one sign can both
        // sit in the shared cache.
        if (source is null || source.Width <= 0 || source.Height <= 0) return null;
        key = VeiledPrefix + key;
        if (_images.TryGetValue(key, out var cached)) return cached;
        // Width is fixed at 240 px and height follows the source ratio: a 100×50 source gives
        // 240×120, and a very flat source still gets at least 1 px.
        int w = 240, h = Math.Max(1, (int)Math.Round(w * source.Height / source.Width));
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            context.DrawImage(source, new System.Windows.Rect(0, 0, w, h));
        // Pbgra32 holds premultiplied colour in B, G, R, A order, which is how the loop below
        // reads each pixel.
        var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var px = new byte[w * h * 4];
        bitmap.CopyPixels(px, w * 4, 0);
        // Lightness, faded and partly transparent.
        for (int i = 0; i < px.Length; i += 4)
        {
            double b = px[i], g = px[i + 1], r = px[i + 2], a = px[i + 3];
            // Mixes 26 % luminance with 62 % alpha, clamps to alpha so the premultiplied value
            // stays valid, then scales to 70 %. Opaque white: 66.3 + 158.1 = 224.4, times 0.7
            // gives 157 grey with alpha 178. Opaque black gives 111. Transparent pixels stay 0.
            double value = Math.Clamp(0.26 * (0.2126 * r + 0.7152 * g + 0.0722 * b)
                + 0.62 * a, 0, a) * 0.7;
            px[i] = px[i + 1] = px[i + 2] = (byte)Math.Round(value);
            px[i + 3] = (byte)Math.Round(a * 0.70);
        }
        var result = BitmapSource.Create(w, h, 96, 96,
            PixelFormats.Pbgra32, null, px, w * 4);
        result.Freeze();
        _images[key] = result;
        return result;
    }

    /// <summary>
    /// The key is caller-chosen, and any cached entry wins, so a new SVG passed under an old key is
    /// never rendered. IO, invalid-operation and XML errors cache null.
    /// </summary>
    public ImageSource? SvgImage(string key, string svg)
    {
        if (_images.TryGetValue(key, out var cached)) return cached;
        ImageSource? image = null;
        try { image = Render(new MemoryStream(Encoding.UTF8.GetBytes(svg))); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or XmlException)
        {
            image = null;
        }
        _images[key] = image;
        return image;
    }

    /// <summary>
    /// Null both for a reference that is not a custom one and for a custom id that is no longer
    /// loaded.
    /// </summary>
    public CustomSign? FindCustom(string signRef)
    {
        var id = CustomSign.ParseRef(signRef);
        return id is null ? null : _custom.GetValueOrDefault(id.Value);
    }

    /// <summary>Eigene Zeichen, Zusatzzeichen des Katalogs und als Zusatz markierte
    /// Designs gelten als Zusatz.</summary>
    public bool IsSupplement(string signRef)
    {
        // Any reference that parses as custom counts as a supplement, even when no such sign is
        // loaded; designs need a loaded entry with Zusatz set.
        if (CustomSign.ParseRef(signRef) is not null
            || Catalog.Find(signRef)?.Category == SignCategory.Zusatzzeichen)
            return true;
        var design = ParseDesignRef(signRef);
        return design is not null && _designs.TryGetValue(design, out var eintrag) && eintrag.Zusatz;
    }

    /// <summary>
    /// Special boards use their own factor and catalog signs use DeviceSizes. Custom signs, designs
    /// and unknown references all get 1.
    /// </summary>
    public double WidthFactor(string signRef)
    {
        var special = SpecialGraphics.Find(signRef);
        if (special is not null) return SpecialGraphics.WidthFactor(signRef);
        var regelzeichen = Catalog.Find(signRef);
        return regelzeichen is not null ? DeviceSizes.WidthFactor(regelzeichen) : 1;
    }

    /// <summary>Bildquelle für die Karte.</summary>
    public string? MapUrl(string signRef)
    {
        // Sondergrafiken: Bilddatei aus dem Katalog oder eingebettetes SVG.
        var special = SpecialGraphics.Find(signRef);
        // Boards with an image file point into the catalog URL; the rest are inlined as a
        // percent-escaped SVG data URL.
        if (special is not null)
            return special.ImageFile is { } bild
                ? CatalogBaseUrl + bild
                : "data:image/svg+xml;charset=utf-8," + Uri.EscapeDataString(special.Svg);
        if (CustomSign.ParseRef(signRef) is { } custom)
        {
            if (!_custom.TryGetValue(custom, out var sign)) return null;
            // Revision in query – otherwise an edited sign addresses the image of
            // the first load out of WebView2's HTTP cache.
            return $"{CustomBaseUrl}{custom}.svg?v={sign.ModifiedAt.UtcTicks}";
        }
        var design = ParseDesignRef(signRef);
        if (design is not null)
        {
            if (!_designs.TryGetValue(design, out var eintrag)) return null;
            // Same cache busting as for custom signs, keyed by the design's change time.
            return $"{DesignBaseUrl}{design}.svg?v={eintrag.Geaendert.UtcTicks}";
        }
        var builtin = Catalog.Find(signRef);
        // Null for an unknown reference, so the map gets no image rather than a broken URL.
        return builtin is null ? null : CatalogBaseUrl + builtin.SvgFile;
    }

    public string? CustomSvg(Guid id) => _custom.TryGetValue(id, out var s) ? s.ToSvg() : null;

    /// <summary>WPF image source for the list and details.</summary>
    public ImageSource? Image(string signRef)
    {
        // The three fixed tiles are checked first and cached by SvgImage under their own
        // reference.
        if (signRef == PostSign.CommentRef)
            return SvgImage(signRef, CommentTileSvg);
        if (signRef == PostSign.CoverRef)
            return SvgImage(signRef, CoverTileSvg);
        if (signRef == PostSign.VeilRef)
            return SvgImage(signRef, VeilTileSvg);
        var special = SpecialGraphics.Find(signRef);
        if (special is not null)
            return special.ImageFile is { } file
                ? RasterImage(signRef, Path.Combine(Catalog.Directory, file))
                : SvgImage(signRef, special.Svg);
        // Special boards are cached inside RasterImage and SvgImage; the shared lookup here covers
        // custom, design and catalog images.
        if (_images.TryGetValue(signRef, out var cached)) return cached;
        ImageSource? image = null;
        try
        {
            if (FindCustom(signRef) is { } custom)
            {
                image = Render(new MemoryStream(Encoding.UTF8.GetBytes(custom.ToSvg())));
            }
            else
            {
                var design = ParseDesignRef(signRef);
                // A design reference whose number is not loaded falls through to the catalog
                // lookup in the next branch.
                if (design is not null && DesignSvg(design) is { } svg)
                    image = Render(new MemoryStream(Encoding.UTF8.GetBytes(svg)));
                else if (Catalog.Find(signRef) is { } builtin && File.Exists(Catalog.SvgPath(builtin)))
                    image = Render(File.OpenRead(Catalog.SvgPath(builtin)));
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or XmlException)
        {
            image = null;
        }
        // A reference matching no kind is cached as null too.
        _images[signRef] = image;
        return image;
    }

    /// <summary>
    /// The using block disposes the stream passed in, including the file stream opened for catalog
    /// signs. A reader result of null gives null, and the frozen DrawingImage can be shared across
    /// threads.
    /// </summary>
    private static ImageSource? Render(Stream svg)
    {
        using (svg)
        {
            var settings = new WpfDrawingSettings { IncludeRuntime = false, TextAsGeometry = false };
            using var reader = new SharpVectors.Converters.FileSvgReader(settings, false);
            var drawing = reader.Read(svg);
            if (drawing is null) return null;
            var image = new DrawingImage(drawing);
            image.Freeze();
            return image;
        }
    }

    public void SaveCustom(CustomSign sign)
    {
        _customRepository.Save(sign);
        // The stale renders, plain and veiled, are dropped before the reload, so the next Image call
        // renders the saved version; its map URL changes via ModifiedAt.
        _images.Remove(sign.SignRef);
        _images.Remove(VeiledPrefix + sign.SignRef);
        ReloadCustom();
    }

    public void DeleteCustom(CustomSign sign)
    {
        // Deletion is by Id while the cache is cleared by SignRef, the key Image stores it under.
        _customRepository.Delete(sign.Id);
        _images.Remove(sign.SignRef);
        ReloadCustom();
    }

    private void ReloadCustom()
    {
        // Replaces the set rather than merging it, so deleted signs vanish; every save, delete and
        // the constructor pass through here and raise the event.
        _custom = _customRepository.List().ToDictionary(s => s.Id);
        CustomSignsChanged?.Invoke();
    }
}
