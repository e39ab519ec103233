/*
 * Runs the main planning window: it connects the sign catalog, the post editor and the map
 * controller, and keeps the open plan in step with all three. The constructor stores the services,
 * builds the map controller on the XAML map view, restores the layout from settings and subscribes
 * every event handler. The map itself starts only once the window has loaded; after that,
 * installed map packages are filtered by license and shown, and the last plan is reopened. Edits
 * from the editor or the map end in SavePlan, which records undo, persists the plan, takes a new
 * snapshot and updates the title. RefreshMap then rebuilds the whole map view from the plan.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Meltavo.VzPlan.Core;
using Meltavo.VzPlan.Core.Catalog;
using Meltavo.VzPlan.App.Dialogs;
using Meltavo.VzPlan.Core.Geometry;
using Meltavo.VzPlan.Core.Licensing;
using Meltavo.VzPlan.Core.Maps;
using Meltavo.VzPlan.Core.Plans;
using Meltavo.VzPlan.Core.Settings;
using Meltavo.VzPlan.App.Map;
using Meltavo.VzPlan.App.Services;

namespace Meltavo.VzPlan.App;

public partial class MainWindow : Window, IMapPackageHost
{
    /// <summary>
    /// Undo and redo stacks. OpenPlan resets them and SavePlan records into them before each save.
    /// </summary>
    private readonly List<string> _undo = [];
    private readonly List<string> _redo = [];

    /// <summary>
    /// Cache of road paths, keyed by both end points and three optional parts. A stored value can
    /// be null, so finding a key and getting a usable path are separate checks.
    /// </summary>
    private readonly Dictionary<(GeoPoint, GeoPoint, long?, long?, string?), double[][]?> _roadPaths = [];
    private double _pointerZoom = 16;

    /// <summary>
    /// Ids of posts in the current multi-selection. Deleting any post in this list from the map
    /// deletes the whole selection.
    /// </summary>
    private readonly List<Guid> _selection = [];
    private IReadOnlyList<MapPackage> _packages = [];

    /// <summary>Wird ausgelöst, wenn die Karte bedienbereit ist.</summary>
    public Task Ready => _ready.Task;

    /// <summary>
    /// Completed either by the map's ready event or by a failed initialization, so code awaiting
    /// Ready still continues when the map cannot load. TrySetResult makes a second completion
    /// harmless.
    /// </summary>
    private readonly TaskCompletionSource _ready = new();

    public MainWindow(UserSettings settings, SettingsStore settingsStore, PlanRepository repository,
        SignLibrary signs, Meltavo.VzPlan.Core.Licensing.LicenseManager licenses, LicenseState licenseState)
    {
        _licenses = licenses;
        _licenseState = licenseState;
        _settings = settings;
        _settingsStore = settingsStore;
        _repository = repository;
        _signs = signs;
        // Must run before the map controller is built and the status items are filled, because
        // MapView and those items are created by the XAML.
        InitializeComponent();
        _map = new MapController(MapView, signs.CustomSvg, signs.DesignSvg);
        LicenseStatusItem.Content = licenseState.StatusText;
        // ToString(3) keeps three version parts, for example 1.4.2. If the assembly has no
        // version, only "Version " is shown.
        VersionItem.Content = "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);

        RestoreLayout();
        Catalog.Initialize(signs, _settings.FavoriteSignRefs, _settings.FavoriteCombinations);
        Catalog.CombinationActivated += ActivateCombination;
        // Placing a combination starts a copy placement of a one-post group built from it,
        // labelled with the combination name in German quotes.
        Catalog.CombinationPlaceRequested += combo => StartPlacingCopy(PostGroup.Of(PostFrom(combo)), "„" + combo.Name + "“");
        // Favourite changes are written to the settings store immediately.
        Catalog.FavoritesChanged += () => _settingsStore.Save(_settings);
        Catalog.SignActivated += signRef => PostEditor.AddSign(signRef);
        Catalog.EditCustomSignRequested += EditCustomSign;
        Catalog.DeleteCustomSignRequested += DeleteCustomSign;
        Catalog.EditDesignRequested += nr => OpenDesigner(nr);
        Catalog.DeleteDesignRequested += DeleteDesign;
        // Custom sign edits change which images are resolved, so both the editor and the map are
        // rebuilt.
        signs.CustomSignsChanged += () => { PostEditor.Refresh(); RefreshMap(); };

        PostEditor.Initialize(signs);
        PostEditor.PostChanged += () =>
        {
            // Pending first-sign alignment runs before saving, so the saved state and the undo
            // entry already include it.
            AlignOnFirstSignIfPending(PostEditor.Post);
            SavePlan();
            RefreshMap();
        };
        PostEditor.DeleteRequested += DeleteSelection;
        PostEditor.AlignToFirstRequested += AlignSelectionToFirst;
        PostEditor.HintRequested += SetHint;
        PostEditor.CopyRequested += CopySelectedPost;
        PostEditor.SaveFavoriteRequested += SaveSelectedPostAsFavorite;
        PostEditor.AlignRequested += AlignSelectedPost;
        PostEditor.RelativeOffsetRequested += StartRelativeOffset;
        PostEditor.CalloutResetRequested += () =>
        {
            // Does nothing when no post is selected. Otherwise it moves the callout back onto the
            // post and drops any beside placement.
            if (_selectedPostId is { } id) ModifyPost(id, post =>
            {
                post.CalloutOffsetX = post.CalloutOffsetY = 0;
                post.Beside = null;
            });
        };
        WireMapEvents();
        WireExportEvents();
        WireBarrierEvents();
        WireArrowEvents();

        // Map setup waits for Loaded so that the map control is already part of the displayed
        // window.
        Loaded += async (_, _) => await InitializeMapAsync();
        UpdateTitle();
    }

    private void RestoreLayout()
    {
        Width = _settings.WindowWidth;
        Height = _settings.WindowHeight;
        if (_settings.WindowMaximized) WindowState = WindowState.Maximized;
        // Saved pane widths are raised to the column's MinWidth. A stored width of 0 therefore
        // cannot hide the pane.
        CatalogColumn.Width = new GridLength(Math.Max(CatalogColumn.MinWidth, _settings.CatalogPaneWidth));
        ApplyToolbarScale();
        MagnetButton.IsChecked = _settings.MagnetEnabled;
        PostColumn.Width = new GridLength(Math.Max(PostColumn.MinWidth, _settings.PostPaneWidth));
    }

    private void PaneSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Both widths are read from ActualWidth after the drag, so they record what is really
        // shown.
        _settings.CatalogPaneWidth = CatalogColumn.ActualWidth;
        _settings.PostPaneWidth = PostColumn.ActualWidth;
        _settingsStore.Save(_settings);
    }

    private void WireMapEvents()
    {
        // Only updates the settings in memory; they are persisted when settings are next saved.
        _map.ViewChanged += (zoom, lat, lon) =>
        {
            _settings.LastZoom = zoom;
            _settings.LastCenterLat = lat;
            _settings.LastCenterLon = lon;
        };
        _map.MapClicked += (lat, lon, alt) =>
        {
            // Clicks on the map place nothing unless the place button is checked.
            if (PlaceButton.IsChecked != true) return;
            var point = new GeoPoint(lat, lon);
            // Snapping is skipped only when pasting a single poleless post. Every other placement
            // snaps to the nearest suitable point.
            var snap = _pasteTemplate is { Posts: [var tpl] } && SpecialGraphics.IsPoleless(tpl)
                ? null
                : SnapAt(point, alt);
            HideSnap();
            if (_pasteTemplate is not null) PastePost(snap?.Point ?? point, snap);
            else
            {
                AddPost(lat, lon, snap);
                // Placement mode ends after one post unless repeated placement is on.
                if (!_placeRepeatedly)
                {
                    SetPlacing(false);
                    SetHint(null);
                }
            }
        };
        _map.PointerMoved += OnPointerMoved;
        _map.PointerLeft += HideSnap;
        _map.PostSelected += OnPostClicked;
        _map.PostMoved += MovePost;
        _map.PostPicked += OnPostPicked;
        _map.PointPicked += OnPointPicked;
        // The handlers below are queued on the dispatcher, so dialogs and plan changes run after
        // the map's event callback has returned.
        _map.InstallMapsRequested += () => Dispatcher.BeginInvoke(() => OpenMapPackages(this));
        _map.DistanceClicked += id => Dispatcher.BeginInvoke(() => EditDistance(id));
        _map.DistanceEndMoved += (id, isFrom, postId, lat, lon) =>
            Dispatcher.BeginInvoke(() => MoveDistanceEnd(id, isFrom, postId, new GeoPoint(lat, lon)));
        _map.DistanceViaChanged += (id, via) => Dispatcher.BeginInvoke(() => ChangeDistanceVia(id, via));
        _map.DistanceTapeMoved += (id, off) => Dispatcher.BeginInvoke(() => ChangeDistance(id, d => d.SideOffsetPx = off));
        // Assumes a plan is open, since distances only exist on a plan.
        _map.DistanceDeleteRequested += id => Dispatcher.BeginInvoke(() => ChangeDistance(id, d => _plan!.Distances.Remove(d)));
        _map.PostRotated += (id, rotation) => ModifyPost(id, post =>
        {
            post.RotationDeg = rotation;
            // A manual rotation turns off automatic alignment, so the next editor change does not
            // override it.
            post.AlignOnFirstSign = false;
        });
        _map.PostScaled += (id, scale) => ModifyPost(id, post =>
        {
            // Scale is kept between PostScaleMin and PostScaleMax.
            scale = Math.Clamp(scale, PostScaleMin, PostScaleMax);
            if (post.Beside is { } beside)
            {
                const double baseWidth = 8.0;
                // Only the part of the beside width above the fixed 8 px base scales. For example,
                // 20 px at scale 1 becomes 8 + 12·2/1 = 32 px at scale 2.
                beside.Pixels = baseWidth + (beside.Pixels - baseWidth) * scale / post.Scale;
            }
            post.Scale = scale;
        });
        _map.PostCalloutMoved += (id, dx, dy) => ModifyPost(id, post =>
        {
            // Offsets are rounded to whole pixels. Dragging the callout replaces any beside
            // placement.
            post.CalloutOffsetX = Math.Round(dx);
            post.CalloutOffsetY = Math.Round(dy);
            post.Beside = null;
        });
        _map.PostDeleteRequested += id =>
        {
            if (_selection.Contains(id)) DeleteSelection();
            else DeletePost(id);
        };
        _map.DistanceLabelMoved += MoveDistanceLabel;
        _map.ShortcutPressed += key => Dispatcher.BeginInvoke(() => HandleShortcut(key));
        _map.EscapePressed += () => Dispatcher.BeginInvoke(EscapeModes);
    }

    private async Task InitializeMapAsync()
    {
        // Subscribed before InitializeAsync so that a ready event raised during initialization is
        // not missed.
        _map.MapReady += () => _ready.TrySetResult();
        try
        {
            await _map.InitializeAsync();
        }
        catch (Exception ex)
        {
            // Ready is released even on failure. Maps and the last plan are then not loaded.
            _ready.TrySetResult();
            AppLog.Error($"Karte konnte nicht initialisiert werden: {ex}");
            MessageBox.Show(this, "Die Karte konnte nicht geladen werden:\n" + ex.Message, "RalsaVo",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        ShowMaps();
        // The last plan is reopened only if the repository can still load it.
        if (_settings.LastPlanId is { } id && _repository.Load(id) is { } plan)
            OpenPlan(plan);
    }

    private void ShowMaps()
    {
        // Only packages whose region the license covers are used.
        _packages = MapPackage.FindInstalled(AppPaths.Default.MapsDirectory)
            .Where(p => _licenseState.CoversRegion(p.Manifest.RegionKey)).ToList();
        // With several regions, the oldest OSM date is shown, because that is the least current
        // data on screen.
        RegionStatusItem.Content = _packages.Count switch
        {
            0 => "Kein Kartenpaket",
            1 => $"{_packages[0].Manifest.RegionName} · OSM-Stand {_packages[0].Manifest.OsmDataDate:d}",
            _ => $"{_packages.Count} Regionen · OSM-Stand {_packages.Min(p => p.Manifest.OsmDataDate):d}"
        };
        RegionStatusItem.ToolTip = string.Join("\n", _packages.Select(p =>
            $"{p.Manifest.RegionName}: OSM-Stand {p.Manifest.OsmDataDate:d}"));
        // Null means no planning area applies, and IsInPlanningArea then allows every point.
        _area = PlanningArea.For(_licenseState.License, _packages.Select(p => p.Manifest));
        if (_area is not null)
        {
            RegionStatusItem.Content = "Planungsgebiet: " + _area.Name + " · " + RegionStatusItem.Content;
            RegionStatusItem.ToolTip = "Lizenziert für das Gebiet " + _area.Name + " (ausgegraute Flächen liegen außerhalb)."
                + "\n" + RegionStatusItem.ToolTip;
        }
        // Roads are loaded before the map is shown. The final refresh redraws the plan on the new
        // packages.
        LoadRoadNetwork(_packages);
        _map.Show(_packages, _settings.StartZoom ?? _settings.LastZoom, _settings.LastCenterLat, _settings.LastCenterLon, _area);
        RefreshMap();
    }

    internal void ShowLicenseDialog(Window owner)
    {
        // A non-null dialog result means the license changed, so the state is read again. Both
        // branches reload maps, because packages may have been installed from the dialog.
        if (LicenseDialog.Open(owner, _licenses, false, InstallMapPackages) is not null)
            _licenseState = _licenses.Peek();
        else
        {
            ShowMaps(); // ggf. hinzugekommene Regionen laden
            return;
        }
        LicenseStatusItem.Content = _licenseState.StatusText;
        ShowMaps();
    }

    /// <summary>
    /// Die Lizenz gilt nur für das abonnierte Gebiet: außerhalb wird nichts geplant.
    /// </summary>
    private bool IsInPlanningArea(GeoPoint point)
    {
        // With no area every point is accepted. Otherwise the user gets a hint naming the area.
        if (_area is null || _area.Contains(point)) return true;
        SetHint("Außerhalb des Planungsgebiets (" + _area.Name + ") – die Lizenz gilt nur für dieses Gebiet.");
        return false;
    }

    /// <summary>
    /// Liefert den Schlüssel der Region, in der der Punkt liegt.
    /// Liegt ein Punkt in mehreren, übernimmt die zuerst geladene.
    /// </summary>
    private string RegionKeyAt(GeoPoint point) =>
        _packages.FirstOrDefault(p => p.Manifest.Bounds.Contains(point.Lat, point.Lon))?.Manifest.RegionKey ?? "";

    /// <summary>
    /// Signs without a map URL or resolved sign info are left off the map. Comments always get
    /// the width factor <see cref="CommentBubble.WidthFactor"/>.
    /// </summary>
    private List<MapSign> ToMapSigns(IEnumerable<PostSign> signs) =>
        signs
            .Select(s => new { sign = s, url = _signs.MapUrl(s), info = _signs.Resolve(s) })
            .Where(s => s.url is not null && s.info is not null)
            .Select(s => new MapSign(s.url!, s.info!.AspectRatio,
                s.sign.IsComment ? CommentBubble.WidthFactor : _signs.WidthFactor(s.sign.SignRef),
                s.sign.Covered, s.sign.IsComment, SpecialGraphics.IsPoleless(s.sign), _signs.IsSupplement(s.sign.SignRef),
                s.sign.Existing))
            .ToList();

    private void RefreshMap()
    {
        var posts = _plan?.Posts.Select(p =>
        {
            var sized = ToMapSigns(p.Signs);
            // The beside placement is drawn only while it is anchored at the post's current
            // position, so moving the post hides it.
            var beside = p.Beside is { At: var at } a && at == p.Position
                ? new[] { a.AcrossDeg, a.Meters, a.Pixels, a.AlongDeg, a.AlongPixels } : null;
            var backSigns = ToMapSigns(p.BackSigns);
            // The back side is rotated only when there are back signs and the road lies on the
            // right.
            bool rotate = p.BackSigns.Count > 0 && IsRoadOnRight(p);
            return new MapPost(p.Id, p.Position.Lat, p.Position.Lon, p.RotationDeg, sized,
                new[] { p.CalloutOffsetX, p.CalloutOffsetY }, backSigns, rotate, beside, p.Scale);
        }) ?? [];
        // Distances with an end that cannot be resolved are skipped. Road-following applies only
        // once a road network is loaded.
        var distances = _plan?.Distances
            .Select(d => (d, from: MeasureEndOf(d.FromPostId, d.FromPoint), to: MeasureEndOf(d.ToPostId, d.ToPoint)))
            .Where(x => x.from is not null && x.to is not null)
            .Select(x =>
            {
                var d = x.d;
                var path = DistancePath(d, x.from!, x.to!);
                return new MapDistance(d.Id, path, d.Label, [d.LabelOffsetX, d.LabelOffsetY], d.SideOffsetPx,
                    d.AlongRoad && _roads is not null,
                    d.Via.Select(v => new[] { v.Lon, v.Lat }).ToArray());
            }).ToList();
        _map.SetPosts(posts, distances ?? [], MapBarriers(), MapArrows(), _selectedPostId, _selection, _selectedBarrierId,
            _selectedArrowId, _settings.SignScale);
    }

    private void NewPlan_Click(object sender, RoutedEventArgs e)
    {
        if (CreatePlan() is { } plan) OpenPlan(plan);
    }

    private Plan? CreatePlan()
    {
        // The dialog suggests a unique name and rejects names already taken. Cancelling returns
        // null and creates nothing.
        var name = TextInputDialog.Ask(this, "Neuer Plan", "Name des Verkehrszeichenplans:", _repository.SuggestUniqueName(),
            name => _repository.IsNameTaken(name) ? "Dieser Name ist bereits vergeben." : null);
        if (name is null) return null;
        var plan = new Plan { Name = name };
        // A new plan is saved at once, so it exists in the repository before it is opened.
        _repository.Save(plan);
        return plan;
    }

    private void OpenPlans_Click(object sender, RoutedEventArgs e)
    {
        var dialog = PlanListWindow.Open(this, _repository, CreatePlan, _plan?.Id);
        // If the open plan was deleted in the list, it is closed. If it was renamed, only its name
        // is reloaded, so the in-memory plan is kept.
        if (_plan is not null && dialog.DeletedPlans.Contains(_plan.Id)) OpenPlan(null);
        else if (_plan is not null && dialog.RenamedPlans.Contains(_plan.Id))
            _plan!.Name = _repository.Load(_plan.Id)?.Name ?? _plan.Name;
        if (dialog.PlanToOpen is { } id && _repository.Load(id) is { } plan) OpenPlan(plan);
        UpdateTitle();
    }

    private void OpenPlan(Plan? plan)
    {
        // Any pending pick is cancelled before the plan is swapped, so it cannot act on the new
        // plan.
        CancelPick();
        _plan = plan;
        _settings.LastPlanId = plan?.Id;
        _selectedPostId = null;
        _selectedBarrierId = null;
        _selectedArrowId = null;
        _selection.Clear();
        // Undo history is cleared, and the new plan's state becomes the first snapshot.
        ResetUndo();
        TakeSnapshot();
        PostEditor.Show(null);
        UpdateTitle();
        RefreshMap();
        // The view is fitted only when the plan has posts; otherwise the map keeps its current
        // position.
        if (plan?.Posts.Count > 0) _map.FitPosts();
    }

    private void SavePlan()
    {
        // With no plan open, nothing is recorded or saved.
        if (_plan is null) return;
        // RecordUndo, save, TakeSnapshot: the same snapshot order OpenPlan starts with.
        RecordUndo();
        _repository.Save(_plan);
        TakeSnapshot();
        UpdateTitle();
    }

    private void UpdateTitle()
    {
        Title = _plan is null ? "RalsaVo" : _plan.Name + " – RalsaVo";
        UpdateExportButton();
        // Barriers are listed only when present. The save time uses the short time format of the
        // current culture.
        PlanStatusItem.Content = _plan is null
            ? "Kein Plan geöffnet"
            : $"{_plan.Name} · {_plan.Posts.Count} Pfosten"
              + (_plan.Barriers.Count > 0 ? $" · {_plan.Barriers.Count} Absperrband" : "")
              + $" · gespeichert {_plan.ModifiedAt:t}";
    }
}
