/*
 * Drives the map page (Map/map.html) inside the WebView2 control. The program folder is served as
 * https://app.vzplan.local/ (page and catalog signs); custom signs, designed signs and the tiles of
 * the installed map packages come from https://data.vzplan.local/ through WebResourceRequested.
 * C# and the page exchange JSON messages { type, ... }: one message kind per event and method.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Meltavo.VzPlan.Core;
using Meltavo.VzPlan.Core.Geometry;
using Meltavo.VzPlan.Core.Maps;
using Meltavo.VzPlan.Core.Plans;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Meltavo.VzPlan.App.Map;

/// <summary>Verbindung zwischen Hauptfenster und Kartenseite.</summary>
public sealed class MapController
{
    /// <summary>
    /// The app host is mapped to the program folder in InitializeAsync, while the data host has no
    /// folder behind it and is answered only by OnDataRequested.
    /// </summary>
    private const string AppHost = "app.vzplan.local";
    private const string DataHost = "data.vzplan.local";
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, so members such as
    /// selectedPost or MapPost properties reach the page as camelCase keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly WebView2 _view;
    private readonly Func<Guid, string?> _customSvg;
    private readonly Func<string, string?> _designSvg;
    /// <summary>
    /// Completed by the page's "ready" message in OnMessage, or failed when navigation fails;
    /// TrySet calls let a repeated ready or a late failure pass without throwing.
    /// </summary>
    private readonly TaskCompletionSource _pageReady = new();

    /// <summary>
    /// customSvg and designSvg return SVG text for a custom sign id or a design name, or null,
    /// which OnDataRequested turns into a 404 response.
    /// </summary>
    public MapController(WebView2 view, Func<Guid, string?> customSvg, Func<string, string?> designSvg)
    {
        _view = view;
        _customSvg = customSvg;
        _designSvg = designSvg;
    }

    /// <summary>
    /// All events below are raised from OnMessage, one per message type the page sends.
    /// </summary>
    public event Action? MapReady;
    public event Action<double, double, double>? ViewChanged;
    public event Action<double, double, bool>? MapClicked;
    public event Action<double, double, double, bool>? PointerMoved;
    public event Action? PointerLeft;
    public event Action<Guid, bool>? PostSelected;
    public event Action<Guid, double, double>? PostMoved;
    public event Action<Guid>? PostPicked;
    public event Action<double, double>? PointPicked;
    public event Action? InstallMapsRequested;
    public event Action<Guid>? DistanceClicked;
    public event Action<Guid, bool, Guid?, double, double>? DistanceEndMoved;
    public event Action<Guid, IReadOnlyList<GeoPoint>>? DistanceViaChanged;
    public event Action<Guid, double?>? DistanceTapeMoved;
    public event Action<Guid>? DistanceDeleteRequested;
    public event Action<Guid, double, double>? DistanceLabelMoved;
    public event Action<Guid, double>? PostRotated;
    public event Action<Guid, double>? PostScaled;
    public event Action<Guid, double, double>? PostCalloutMoved;
    public event Action<Guid>? PostDeleteRequested;
    public event Action<string>? ShortcutPressed;
    public event Action? EscapePressed;
    public event Action<IReadOnlyList<GeoPoint>, IReadOnlyList<GeoPoint>>? ArrowCreated;
    public event Action<Guid, IReadOnlyList<GeoPoint>, IReadOnlyList<GeoPoint>>? ArrowChanged;
    public event Action<Guid?>? ArrowSelected;
    public event Action<Guid>? ArrowDeleteRequested;
    public event Action<IReadOnlyList<GeoPoint>, bool>? BarrierCreated;
    public event Action<Guid, IReadOnlyList<GeoPoint>, bool>? BarrierChanged;
    public event Action<Guid?>? BarrierSelected;
    public event Action<Guid>? BarrierDeleteRequested;
    /// <summary>
    /// Arguments: decoded image bytes, width, height, ratio, format and whether a legend was
    /// included.
    /// </summary>
    public event Action<byte[], int, int, double, string, bool>? ExportImageReady;
    public event Action? ExportClosed;

    /// <summary>Startet WebView2, richtet die Hosts ein und wartet, bis die Seite bereit ist.</summary>
    public async Task InitializeAsync()
    {
        // CoreWebView2 stays null until this completes; Send silently drops anything sent earlier.
        await _view.EnsureCoreWebView2Async();
        var core = _view.CoreWebView2;
        // Without Allow, pages served from this host could be limited in what they may do with
        // their resources; page, scripts and catalog signs all come from the program folder
        // through this mapping.
        core.SetVirtualHostNameToFolderMapping(AppHost, AppContext.BaseDirectory, CoreWebView2HostResourceAccessKind.Allow);
        // Without this filter WebResourceRequested never fires for the data host; All covers
        // images as well as script fetches.
        core.AddWebResourceRequestedFilter($"https://{DataHost}/*", CoreWebView2WebResourceContext.All);
        // Both handlers are attached before Navigate, so the first tile requests and the page's
        // ready message cannot be missed.
        core.WebResourceRequested += OnDataRequested;
        core.WebMessageReceived += OnMessage;
        // A successful navigation does not complete the task; only the page's own "ready" message
        // in OnMessage does.
        core.NavigationCompleted += (_, e) =>
        {
            if (!e.IsSuccess) _pageReady.TrySetException(new IOException($"Kartenseite nicht geladen: {e.WebErrorStatus}"));
        };
        core.Navigate($"https://{AppHost}/Map/map.html");
        await _pageReady.Task;
    }

    /// <summary>Zeigt die Kacheln der Pakete und stellt die Karte auf Mitte und Zoomstufe.</summary>
    public void Show(IReadOnlyList<MapPackage> packages, double? startZoom, double lat, double lon, PlanningArea? area) =>
        Send("show", new
        {
            packages = packages.Select(p => new
            {
                url = $"https://{DataHost}/tiles/{Uri.EscapeDataString(Path.GetFileName(p.Directory))}/",
                bounds = new[] { p.Manifest.Bounds.MinLon, p.Manifest.Bounds.MinLat, p.Manifest.Bounds.MaxLon, p.Manifest.Bounds.MaxLat },
            }),
            zoom = startZoom,
            lat,
            lon,
            area = area is null ? null : new
            {
                polygons = area.Boundaries.SelectMany(b => b.Polygons).SelectMany(p => p),
                free = area.FreeAreas.Select(b => new[] { b.MinLon, b.MinLat, b.MaxLon, b.MaxLat }),
            },
        });

    /// <summary>
    /// Sends the whole drawing state each time, with selections and the sign scale, so the page can
    /// redraw from this one message.
    /// </summary>
    public void SetPosts(IEnumerable<MapPost> posts, IReadOnlyList<MapDistance> distances, IReadOnlyList<MapBarrier> barriers,
        IReadOnlyList<MapArrow> arrows, Guid? selectedPost, IEnumerable<Guid> selection, Guid? selectedBarrier,
        Guid? selectedArrow, double signScale) =>
        Send("posts", new { posts, distances, barriers, arrows, selectedPost, selection, selectedBarrier, selectedArrow, signScale });

    /// <summary>
    /// An empty object yields a message holding only its type.
    /// </summary>
    public void FitPosts() => Send("fitPosts", new { });

    /// <summary>
    /// Null clears the measuring start point on the page.
    /// </summary>
    public void SetMeasureFrom(GeoPoint? from) => Send("measureFrom", new { point = Point(from) });

    public void SetPickMode(bool on) => Send("pickMode", new { on });

    public void ShowSnap(GeoPoint? point, string? label = null) => Send("snap", new { point = Point(point), label });

    /// <summary>Beim Setzen gehen Klicks in die Karte, nicht an Pfosten oder die Auswahl.</summary>
    public void SetPlacing(bool on) => Send("placing", new { on });

    public void SetDrawingArrow(bool on) => Send("drawArrow", new { on });

    public void SetDrawingBarrier(bool on) => Send("drawBarrier", new { on });

    /// <summary>Öffnet den Exportrahmen; die Seite meldet das fertige Bild oder das Schließen.</summary>
    public void StartExport(double ratio, string note, string format, bool legend, object legendData) =>
        Send("startExport", new { ratio, note, format, legend, legendData });

    public void CancelExport() => Send("cancelExport", new { });

    /// <summary>
    /// Coordinates go out as [lon, lat]; Points in OnMessage reads pairs in the same order, passing
    /// element 1 before element 0 to the GeoPoint constructor.
    /// </summary>
    private static double[]? Point(GeoPoint? p) => p is { } g ? [g.Lon, g.Lat] : null;

    /// <summary>
    /// Every payload is an anonymous object, so it serializes to a JSON object and AsObject
    /// succeeds; the type key is added afterwards and would replace any data member also named
    /// type.
    /// </summary>
    private void Send(string type, object data)
    {
        if (_view.CoreWebView2 is null) return;
        var message = JsonSerializer.SerializeToNode(data, Json)!.AsObject();
        message["type"] = type;
        _view.CoreWebView2.PostWebMessageAsJson(message.ToJsonString());
    }

    /// <summary>Liefert eigene Schilder, Entwürfe und Kartenkacheln aus.</summary>
    private void OnDataRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Segments are unescaped after splitting: for example /tiles/Pkg%20A/12/2200/1343.png
        // gives ["tiles", "Pkg A", "12", "2200", "1343.png"].
        var segments = new Uri(e.Request.Uri).AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        Stream? content = null;
        // SVG is the default; only the tile branch switches to PNG.
        string contentType = "image/svg+xml";
        try
        {
            // The file name without extension must parse as a Guid, so custom/{id}.svg works with
            // any extension; an unknown id leaves content null.
            if (segments is ["custom", var file] && Guid.TryParse(Path.GetFileNameWithoutExtension(file), out var id)
                && _customSvg(id) is { } custom)
                content = new MemoryStream(Encoding.UTF8.GetBytes(custom));
            else if (segments is ["design", var design] && _designSvg(Path.GetFileNameWithoutExtension(design)) is { } svg)
                content = new MemoryStream(Encoding.UTF8.GetBytes(svg));
            else if (segments is ["tiles", var package, var z, var x, var y]
                && !segments.Skip(1).Any(s => s.Contains("..") || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            {
                // The y segment keeps its extension as sent by the page, so the file name on disk
                // must match it exactly.
                var tile = Path.Combine(AppPaths.Default.MapsDirectory, package, "tiles", z, x, y);
                contentType = "image/png";
                // A missing tile leaves content null and yields a 404, which lets the page fall
                // back for areas without data.
                if (File.Exists(tile)) content = File.OpenRead(tile);
            }
        }
        catch (IOException ex)
        {
            // Only IOException is caught and logged; the request still gets a 404 below since
            // content stays null.
            AppLog.Error($"Kartendaten {e.Request.Uri}: {ex.Message}");
        }
        // Headers are separated by newlines; Access-Control-Allow-Origin lets the page, which
        // comes from the app host and so a different origin, read these responses.
        e.Response = _view.CoreWebView2.Environment.CreateWebResourceResponse(content, content is null ? 404 : 200,
            content is null ? "Not Found" : "OK", $"Content-Type: {contentType}\nAccess-Control-Allow-Origin: *");
    }

    /// <summary>
    /// Unknown message types fall through the switch and are ignored; a missing required property
    /// makes GetProperty throw.
    /// </summary>
    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var doc = JsonDocument.Parse(e.WebMessageAsJson);
        var m = doc.RootElement;
        double D(string name) => m.GetProperty(name).GetDouble();
        Guid Id(string name = "id") => m.GetProperty(name).GetGuid();
        // Absent, null or non-string values give null, which the selection events use for clearing
        // a selection.
        Guid? OptId(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetGuid() : null;
        // Only a literal JSON true counts; missing, false or the string "true" all give false.
        bool B(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        // Each element is a two-number array in [lon, lat] order, the same order Point writes.
        IReadOnlyList<GeoPoint> Points(string name) =>
            m.GetProperty(name).EnumerateArray().Select(p => new GeoPoint(p[1].GetDouble(), p[0].GetDouble())).ToList();

        switch (m.GetProperty("type").GetString())
        {
            // The first ready completes a waiting InitializeAsync; later ones, as after a page
            // reload, only raise MapReady again.
            case "ready": _pageReady.TrySetResult(); MapReady?.Invoke(); break;
            case "view": ViewChanged?.Invoke(D("zoom"), D("lat"), D("lon")); break;
            case "click": MapClicked?.Invoke(D("lat"), D("lon"), B("alt")); break;
            case "pointer": PointerMoved?.Invoke(D("lat"), D("lon"), D("zoom"), B("alt")); break;
            case "pointerLeft": PointerLeft?.Invoke(); break;
            case "postSelected": PostSelected?.Invoke(Id(), B("shift")); break;
            case "postMoved": PostMoved?.Invoke(Id(), D("lat"), D("lon")); break;
            case "postPicked": PostPicked?.Invoke(Id()); break;
            case "pointPicked": PointPicked?.Invoke(D("lat"), D("lon")); break;
            case "installMaps": InstallMapsRequested?.Invoke(); break;
            case "distanceClicked": DistanceClicked?.Invoke(Id()); break;
            case "distanceEndMoved": DistanceEndMoved?.Invoke(Id(), B("isFrom"), OptId("postId"), D("lat"), D("lon")); break;
            case "distanceVia": DistanceViaChanged?.Invoke(Id(), Points("via")); break;
            case "distanceTape":
                // The key must exist; a JSON null or any non-number yields null, passed on as no
                // tape offset.
                DistanceTapeMoved?.Invoke(Id(), m.GetProperty("off").ValueKind == JsonValueKind.Number ? D("off") : null);
                break;
            case "distanceDelete": DistanceDeleteRequested?.Invoke(Id()); break;
            case "distanceLabel": DistanceLabelMoved?.Invoke(Id(), D("dx"), D("dy")); break;
            case "postRotated": PostRotated?.Invoke(Id(), D("rotation")); break;
            case "postScaled": PostScaled?.Invoke(Id(), D("scale")); break;
            case "postCallout": PostCalloutMoved?.Invoke(Id(), D("dx"), D("dy")); break;
            case "postDelete": PostDeleteRequested?.Invoke(Id()); break;
            // ShortcutPressed passes the key string exactly as the page sent it.
            case "shortcut": ShortcutPressed?.Invoke(m.GetProperty("key").GetString()!); break;
            case "escape": EscapePressed?.Invoke(); break;
            case "arrowCreated": ArrowCreated?.Invoke(Points("shaft"), Points("head")); break;
            case "arrowChanged": ArrowChanged?.Invoke(Id(), Points("shaft"), Points("head")); break;
            case "arrowSelected": ArrowSelected?.Invoke(OptId("id")); break;
            case "arrowDelete": ArrowDeleteRequested?.Invoke(Id()); break;
            case "barrierCreated": BarrierCreated?.Invoke(Points("points"), B("closed")); break;
            case "barrierChanged": BarrierChanged?.Invoke(Id(), Points("points"), B("closed")); break;
            case "barrierSelected": BarrierSelected?.Invoke(OptId("id")); break;
            case "barrierDelete": BarrierDeleteRequested?.Invoke(Id()); break;
            case "exportImage":
                var data = m.GetProperty("data").GetString()!;
                // The page sends a data URL such as data:image/png;base64,AAAA, and only the part
                // after the first comma is decoded; without a comma IndexOf gives -1, so the whole
                // string is decoded.
                ExportImageReady?.Invoke(Convert.FromBase64String(data[(data.IndexOf(',') + 1)..]), m.GetProperty("width").GetInt32(),
                    m.GetProperty("height").GetInt32(), D("ratio"), m.GetProperty("format").GetString()!, B("legend"));
                break;
            // Raised when the page closes the export frame, whether after an image or after
            // cancelling.
            case "exportClosed": ExportClosed?.Invoke(); break;
        }
    }
}
