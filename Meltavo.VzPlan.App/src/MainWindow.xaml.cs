/*
 * Implements the main window's handlers for pasting copied post groups, saving and applying
 * favourite sign combinations, keyboard shortcuts, image export, and aligning posts to the loaded
 * road network. Pasting re-projects every template post around the click position and rebuilds its
 * distance lines against the new post ids before saving and selecting the result. Export runs in
 * two steps: the export button hands settings to the map, and the map's events return the rendered
 * bytes for the save dialog, with the `_exporting` flag disabling drawing tools in between. Road
 * alignment depends on `_roads`, which loads in the background. `_alignCycle` remembers the
 * candidate roads, so repeated clicks on an unchanged post step through them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Meltavo.VzPlan.App.Controls;
using Meltavo.VzPlan.App.Designer;
using Meltavo.VzPlan.App.Dialogs;
using Meltavo.VzPlan.App.Map;
using Meltavo.VzPlan.App.Services;
using Meltavo.VzPlan.Core;
using Meltavo.VzPlan.Core.Catalog;
using Meltavo.VzPlan.Core.Designer;
using Meltavo.VzPlan.Core.Geometry;
using Meltavo.VzPlan.Core.Licensing;
using Meltavo.VzPlan.Core.Maps;
using Meltavo.VzPlan.Core.Plans;
using Meltavo.VzPlan.Core.Settings;

namespace Meltavo.VzPlan.App;

/// <summary>
/// Hauptfenster: Karten-Workspace mit Schilderkatalog.
/// </summary>
public partial class MainWindow : Window, IMapPackageHost
{
    /// <summary>Kopierte Pfosten samt Maßketten relativ zum ersten Pfosten an der Zielposition einfügen.</summary>
    private void PastePost(GeoPoint position, SnapResult? snap = null)
    {
        // The template is read once into a local, so the whole paste works from one consistent
        // group.
        var template = _pasteTemplate;
        if (template?.Posts is not { Count: > 0 })
            return;

        // Each post is expressed in a local frame around the first template post, then converted
        // back to geographic coordinates around the target. This keeps distances and bearings
        // between the posts while the first post lands exactly on the click position.
        var origin = template.Posts[0].Position;
        var from = new LocalProjection(origin.Lat, origin.Lon);
        var to = new LocalProjection(position.Lat, position.Lon);
        var moved = template.Posts
            .Select(p => (Post: p, Target: to.ToGeo(from.ToLocal(p.Position))))
            .ToList();
        // The paste is all-or-nothing: if any moved post would leave the planning area, nothing is
        // added.
        if (moved.Any(x => !IsInPlanningArea(x.Target)))
            return;

        EnsurePlan();
        // Maps template post ids to copy ids, so the distance annotations below can be re-pointed
        // to the new posts.
        var ids = new Dictionary<Guid, Guid>();
        foreach (var (source, target) in moved)
        {
            var copy = source.Clone();
            ids[source.Id] = copy.Id;
            copy.Position = target;
            // The copy has been moved away from the road its source was aligned to, so that road
            // link and the pending first-sign alignment are dropped.
            copy.AlignedWayId = null;
            copy.AlignOnFirstSign = false;
            // Snapping only applies to a single pasted post. A multi-post group keeps its copied
            // relative layout unchanged.
            if (snap is not null && template.Posts.Count == 1)
            {
                // Uses the post's own side offset if it has one, otherwise the default from
                // settings.
                ApplySnap(copy, snap, copy.SideOffsetM ?? _settings.DefaultSideOffsetM);
                AutoCallout(copy);
            }
            _plan!.Posts.Add(copy);
        }

        // A distance is copied only when both of its end posts were in the template; a distance
        // that references any other post is skipped.
        foreach (var distance in template.Distances)
        {
            if (ids.TryGetValue(distance.FromPostId, out var fromId) && ids.TryGetValue(distance.ToPostId, out var toId))
            {
                _plan!.Distances.Add(new DistanceAnnotation
                {
                    FromPostId = fromId,
                    ToPostId = toId,
                    Label = distance.Label,
                    AlongRoad = distance.AlongRoad,
                    LabelOffsetX = distance.LabelOffsetX,
                    LabelOffsetY = distance.LabelOffsetY,
                    SideOffsetPx = distance.SideOffsetPx,
                    Via = distance.Via.ToList(),
                });
            }
        }

        // The region key is set only when the plan has none yet, taken from the paste position.
        if (string.IsNullOrEmpty(_plan!.RegionKey))
            _plan.RegionKey = RegionKeyAt(position);
        SavePlan();
        // After the paste, the selection is replaced by the newly created posts.
        _selection.Clear();
        _selection.AddRange(ids.Values);
        ApplySelection();
    }

    /// <summary>Beschilderung des ausgewählten Pfostens als benannte Favoriten-Kombination speichern.</summary>
    private void SaveSelectedPostAsFavorite()
    {
        var post = SelectedPost;
        // A post with only back signs is accepted, but the suggested name below is built from the
        // front signs only, so it can be empty.
        if (post is null || post.Signs.Count + post.BackSigns.Count == 0)
        {
            SetHint("Der Pfosten hat noch keine Schilder.");
            return;
        }

        // Each front sign contributes one label: its reference if it cannot be resolved,
        // "Kommentar" for comments, the title for custom signs, otherwise its code. Two signs give
        // a suggestion such as "A + B".
        string suggestion = string.Join(" + ", post.Signs.Select(s =>
            _signs.Resolve(s) is not { } info ? s.SignRef
            : s.IsComment ? "Kommentar"
            : info.IsCustom ? info.Title : info.Code));
        string? name = TextInputDialog.Ask(this, "Als Favorit speichern", "Name der Schilderkombination:", suggestion, null);
        // Null means the dialog was cancelled; nothing is stored.
        if (name is null) return;

        var copy = post.Clone();
        // The favourite takes its sign lists from the clone rather than from the selected post
        // itself. Settings are saved before the catalog refreshes its favourites.
        _settings.FavoriteCombinations.Add(new FavoriteCombination { Name = name, Signs = copy.Signs, BackSigns = copy.BackSigns });
        _settingsStore.Save(_settings);
        Catalog.RefreshFavorites();
        SetHint($"„{name}“ unter Favoriten gespeichert – Doppelklick oder Ziehen auf einen Pfosten fügt sie ein.");
    }

    /// <summary>
    /// A temporary post is built from the combination and then cloned, so the sign lists are taken
    /// from the clone.
    /// </summary>
    private static SignPost PostFrom(FavoriteCombination combination) =>
        new SignPost { Signs = combination.Signs, BackSigns = combination.BackSigns }.Clone();

    /// <summary>Kombination an den ausgewählten Pfosten anfügen oder als neuen Pfosten platzieren.</summary>
    private void ActivateCombination(FavoriteCombination combination)
    {
        // With a post selected, the combination is appended to that post; otherwise it is placed
        // as a new single-post group.
        if (SelectedPost is not null)
        {
            PostEditor.AddCombination(combination, null);
            return;
        }
        StartPlacingCopy(PostGroup.Of(PostFrom(combination)), $"„{combination.Name}“");
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tastatur der Eingabefelder nicht stören.
        if (Keyboard.FocusedElement is System.Windows.Controls.TextBox)
            return;

        // Escape during export cancels the export first and takes precedence over leaving the
        // other modes.
        if (e.Key is Key.Escape && _exporting)
        {
            _map.CancelExport();
            e.Handled = true;
            return;
        }
        if (e.Key is Key.Escape && (PlaceButton.IsChecked == true || _pick is not null
                || BarrierButton.IsChecked == true || ArrowButton.IsChecked == true))
        {
            EscapeModes();
            e.Handled = true;
            return;
        }
        // Without Ctrl, keys pass through unhandled.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            return;

        // The Shift-guarded arm must come before plain Z, so that Ctrl+Shift+Z maps to redo like
        // Ctrl+Y.
        var key = e.Key switch
        {
            Key.Z when (Keyboard.Modifiers & ModifierKeys.Shift) != 0 => "y",
            Key.Z => "z",
            Key.Y => "y",
            Key.C => "c",
            Key.V => "v",
            _ => null,
        };
        // Unmapped Ctrl combinations are left unhandled for other controls.
        if (key is null) return;

        HandleShortcut(key);
        e.Handled = true;
    }

    /// <summary>
    /// Strg+Z/Y – Rückgängig/Wiederholen, Strg+C/V – Pfosten kopieren/einfügen.
    /// </summary>
    private void HandleShortcut(string key)
    {
        switch (key)
        {
            case "z": Undo(); break;
            case "y": Redo(); break;
            case "c": CopySelectedPost(); break;
            case "v": PasteFromClipboard(); break;
        }
    }

    private void WireExportEvents()
    {
        // Map events are queued onto the window's dispatcher, so saving and UI updates run on the
        // UI thread.
        _map.ExportImageReady += (content, width, height, ratio, format, legend) =>
            Dispatcher.BeginInvoke(() => SaveExport(content, width, height, ratio, format, legend));
        _map.ExportClosed += () => Dispatcher.BeginInvoke(() => SetExporting(false));
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Export does not start without a plan or without posts, barriers and arrows.
        if (_plan is null || _plan.Posts.Count + _plan.Barriers.Count + _plan.Arrows.Count == 0)
            return;

        SetPlacing(false);
        CancelPick();
        SetExporting(true);
        // The legend data is passed as an anonymous object, with the date formatted as
        // day.month.year.
        _map.StartExport(_settings.ExportPixelRatio, _licenseState.ExportNote, _settings.ExportFormat, _settings.ExportLegend,
            new
            {
                planName = _plan.Name,
                date = DateTime.Today.ToString("dd.MM.yyyy"),
                creator = _settings.LegendCreator,
                organisation = _settings.LegendOrganisation,
                logo = LogoDataUrl(),
            });
    }

    /// <summary>Logo der Legende als Data-URL; null = keines hinterlegt.</summary>
    private string? LogoDataUrl()
    {
        var file = _settings.LegendLogoFile;
        if (file is null || !File.Exists(file))
            return null;

        // Only .jpg and .jpeg are labelled JPEG; every other extension is labelled PNG.
        string mime = Path.GetExtension(file).ToLowerInvariant() is ".jpg" or ".jpeg" ? "image/jpeg" : "image/png";
        return $"data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(file))}";
    }

    private void SetExporting(bool on)
    {
        if (on)
        {
            // Entering export ends barrier and arrow drawing and clears their selection before the
            // tools are disabled below.
            if (BarrierButton.IsChecked == true) SetDrawingBarrier(false);
            if (ArrowButton.IsChecked == true) SetDrawingArrow(false);
            if (_selectedBarrierId is not null || _selectedArrowId is not null) SelectBarrier(null);
        }

        _exporting = on;
        // Placing, measuring and drawing stay disabled for exactly as long as the export runs.
        PlaceButton.IsEnabled = MeasureButton.IsEnabled = BarrierButton.IsEnabled = ArrowButton.IsEnabled = !on;
        UpdateExportButton();
        UpdateAlignmentUi();
        SetHint(on ? "Export: Format und Legende wählen, Rahmen anpassen, dann „Exportieren …“ (Esc bricht ab)" : null);
    }

    /// <summary>
    /// If `_plan` is null, the lifted sum is null and the comparison is false, so the button is
    /// disabled; otherwise any post, barrier or arrow enables it.
    /// </summary>
    private void UpdateExportButton() =>
        ExportButton.IsEnabled = !_exporting
            && _plan?.Posts.Count + _plan?.Barriers.Count + _plan?.Arrows.Count > 0;

    private void SaveExport(byte[] content, int width, int height, double ratio, string format, bool legend)
    {
        // The chosen ratio, format and legend flag are kept in settings even if the save dialog is
        // cancelled.
        SetExporting(false);
        _settings.ExportPixelRatio = ratio;
        _settings.ExportFormat = format;
        _settings.ExportLegend = legend;

        // Any format other than "svg" or "jpg" falls back to PNG.
        var (label, filter, extension) = format switch
        {
            "svg" => ("SVG", "SVG-Vektorgrafik (*.svg)|*.svg", ".svg"),
            "jpg" => ("JPEG", "JPEG-Bild (*.jpg)|*.jpg;*.jpeg", ".jpg"),
            _ => ("PNG", "PNG-Bild (*.png)|*.png", ".png"),
        };
        var lastDirectory = _settings.LastExportDirectory;
        // Uses the last export folder if it still exists, otherwise the user's Pictures folder.
        var directory = lastDirectory is not null && Directory.Exists(lastDirectory)
            ? lastDirectory
            : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

        var dialog = new SaveFileDialog
        {
            Title = $"Verkehrszeichenplan als {label} speichern",
            Filter = filter,
            DefaultExt = extension,
            InitialDirectory = directory,
            FileName = SafeFileName(_plan?.Name ?? "Verkehrszeichenplan") + extension,
            AddExtension = true,
            OverwritePrompt = true,
        };
        // Cancelling the dialog discards the rendered bytes.
        if (dialog.ShowDialog(this) != true)
        {
            SetHint("Export abgebrochen.");
            return;
        }

        try
        {
            File.WriteAllBytes(dialog.FileName, content);
            // The folder is remembered only after a successful write.
            _settings.LastExportDirectory = Path.GetDirectoryName(dialog.FileName);
            SetHint($"Exportiert: {Path.GetFileName(dialog.FileName)} ({width} × {height} px)");
            // Size is logged in whole kilobytes by integer division; for example, 1500 bytes gives
            // 1 KB.
            AppLog.Info($"{format.ToUpperInvariant()} exportiert: {dialog.FileName} ({width}×{height}, {content.Length / 1024} KB)");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are shown as a message; other exceptions propagate.
            MessageBox.Show(this, "Die Datei konnte nicht gespeichert werden:\n" + ex.Message, "Export",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Replaces every character not allowed in file names with '_'. For example, "Abschnitt 3/4"
    /// becomes "Abschnitt 3_4"; a result that is empty after trimming falls back to the default
    /// name.
    /// </summary>
    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return safe.Length != 0 ? safe : "Verkehrszeichenplan";
    }

    /// <summary>
    /// A non-empty id refers to a post and ignores the point, returning null if the post is
    /// missing; an empty id uses the free point, or null if there is none.
    /// </summary>
    private MeasureEnd? MeasureEndOf(Guid postId, GeoPoint? point) =>
        postId != Guid.Empty
            ? FindPost(postId) is { } p ? new MeasureEnd(p.Id, p.Position, p.AlignedWayId) : null
            : point is { } pos ? new MeasureEnd(null, pos, null) : null;

    /// <summary>Aktuell ausgewählter Pfosten; null = keiner.</summary>
    private SignPost? SelectedPost => _plan?.Posts.FirstOrDefault(p => p.Id == _selectedPostId);

    /// <summary>Meter-Zahl mit ein bis zwei Nachkommastellen.</summary>
    private static string FormatMeters(double value) =>
        value.ToString("0.0#", CultureInfo.CurrentCulture);

    /// <summary>Lädt die Straßennetze der übergebenen Karten (ohne UI-Blockade).</summary>
    private async void LoadRoadNetwork(IReadOnlyList<MapPackage> packages)
    {
        // The old network and alignment cycle are cleared first, so alignment is unavailable while
        // loading or when no road file exists.
        _roads = null;
        _alignCycle = null;
        UpdateAlignmentUi();
        var files = packages.Select(p => p.RoadsFile).Where(File.Exists).ToList();
        if (files.Count == 0) return;
        try
        {
            // Loading runs on a worker thread; the await resumes on the UI thread to refresh the
            // alignment UI. A load for maps that were replaced meanwhile is discarded.
            var roads = await Task.Run(() => RoadNetwork.Load(files));
            if (packages != _packages) return;
            _roads = roads;
            UpdateAlignmentUi();
        }
        catch (Exception ex)
        {
            AppLog.Error($"Straßennetz nicht ladbar ({string.Join(", ", files)}): {ex}");
            SetHint("Straßennetz konnte nicht geladen werden – Ausrichten nicht möglich.");
        }
    }

    private void UpdateAlignmentUi()
    {
        // An aligned post whose road is not in the network shows "Straße"; an unaligned post shows
        // no label.
        var label = SelectedPost?.AlignedWayId is { } id
            ? _roads?.FindRoad(id)?.DisplayName ?? "Straße"
            : null;
        // Alignment is offered only while a network is loaded and no export is running.
        PostEditor.SetAlignment(label, _roads is not null && !_exporting);
    }

    /// <summary>„Ausrichten“: Pfosten an der nächstgelegenen Straße ausrichten (mit Hinweis).</summary>
    private void AlignSelectedPost()
    {
        if (_roads is null || SelectedPost is not { } post)
            return;

        // Wiederholtes Anklicken führt bei derselben Position durch alle erreichbaren Straßen.
        var previous = _alignCycle;
        // The cycle continues only if the same post still has the position, rotation and callout
        // offsets recorded after the last click; any change starts a fresh search. For example,
        // with 3 roads and index 2, the next click wraps to index 0.
        var cycle = previous is not null && previous.PostId == post.Id && previous.Origin == post.Position
                    && previous.Rotation == post.RotationDeg && previous.OffsetX == post.CalloutOffsetX
                    && previous.OffsetY == post.CalloutOffsetY
            ? previous with { Index = (previous.Index + 1) % previous.Hits.Count }
            : new AlignCycle(post.Id, post.Position, AlignCandidates(post),
                 0, 0, 0, 0);

        if (cycle.Hits.Count == 0)
        {
            // The search radius is shown rounded to whole metres.
            MessageBox.Show(this, $"Im Umkreis von {AlignSearchRadiusM:0} m wurde keine Straße gefunden.",
                "An Straße ausrichten", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var hit = cycle.Hits[cycle.Index];
        ModifyPost(post.Id, p =>
        {
            // Alignment here uses side offset 0 and keeps the current position; only rotation,
            // road link and callout change.
            var placement = PostPlacement.AlignToRoad(p.Position, p.RotationDeg, hit, 0, _roads.Projection);
            p.RotationDeg = placement.RotationDeg;
            p.AlignedWayId = hit.Road.WayId;
            p.AlignOnFirstSign = false;
            CalloutBesideRoad(p, hit);
        });
        // Stores the rotation and callout offsets as read after the change, so the next click can
        // tell whether the post was touched in between.
        _alignCycle = cycle with { Rotation = post.RotationDeg, OffsetX = post.CalloutOffsetX, OffsetY = post.CalloutOffsetY };

        SetHint(cycle.Hits.Count > 1
            ? $"Ausgerichtet an {hit.Road.DisplayName} ({cycle.Index + 1}/{cycle.Hits.Count}) – erneut klicken für die nächste Straße"
            : $"Ausgerichtet an {hit.Road.DisplayName}");
    }

    /// <summary>Straßen für den Ausrichtungs-Zyklus: nur fahrbare, falls vorhanden, sonst alle.</summary>
    private IReadOnlyList<RoadHit> AlignCandidates(SignPost post)
    {
        var hits = _roads!.FindNearbyRoads(post.Position, AlignSearchRadiusM);
        var driveable = hits.Where(h => h.Road.IsDriveable).ToList();
        // Driveable roads are preferred; if none is nearby, every road found is offered.
        return driveable.Count > 0 ? driveable : hits;
    }

    /// <summary>
    /// Pfosten an seiner ausgerichteten Straße mit dem Seitenabstand neu platzieren;
    /// false, wenn keine Straße dafür gefunden wird.
    /// </summary>
    private bool ReapplyOffset(SignPost post, double offset)
    {
        // Returns false when no network is loaded, when the post is not aligned, or when
        // NearestOnRoad with limit 100 finds no point on the post's own way.
        if (_roads is null || post.AlignedWayId is not { } wayId
            || _roads.NearestOnRoad(post.Position, wayId, 100) is not { } hit)
            return false;

        var placement = PostPlacement.AlignToRoad(post.Position, post.RotationDeg, hit, offset,
            _roads.Projection);
        post.Position = placement.Position;
        post.RotationDeg = placement.RotationDeg;
        post.SideOffsetM = offset;
        return true;
    }

    private void ApplyDefaultOffset(double value)
    {
        // Changes below 0.001 m count as no change.
        if (Math.Abs(value - _settings.DefaultSideOffsetM) < 0.001)
            return;

        // The new default is stored before asking, so it applies to future alignments even if the
        // user answers No.
        _settings.DefaultSideOffsetM = value;
        var aligned = _plan?.Posts.Where(p => p.AlignedWayId is not null).ToList() ?? [];
        // With no aligned posts or no road network, there is nothing to reposition.
        if (aligned.Count == 0 || _roads is null)
            return;

        var message = aligned.Count == 1
            ? $"Soll der ausgerichtete Pfosten im aktuellen Plan auf {FormatMeters(value)} m Seitenabstand gesetzt werden?"
            : $"Sollen alle {aligned.Count} ausgerichteten Pfosten im aktuellen Plan auf {FormatMeters(value)} m Seitenabstand gesetzt werden?";
        if (MessageBox.Show(this, message + "\n\nBei „Nein“ gilt der neue Wert nur für Pfosten, die künftig ausgerichtet werden. Andere Pläne bleiben unverändert.",
                "Seitenabstand geändert", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
            return;

        // Alle an der jeweiligen Straße ausrichten (nicht nur den gerade bearbeiteten Pfosten).
        var applied = aligned.Count(p => ReapplyOffset(p, value));
        // The count includes only posts whose road was found. For example, if 5 posts are aligned
        // and one road lookup fails, the hint reports 4.
        SavePlan();
        PostEditor.Refresh();
        UpdateAlignmentUi();
        RefreshMap();
        SetHint($"Seitenabstand bei {applied} Pfosten angepasst.");
    }

    /// <summary>
    /// Pfosten-Klick aus der Karte: als Messpunkt an der Pfostenposition übernehmen.
    /// </summary>
    private void OnPostPicked(Guid target) => Dispatcher.BeginInvoke(() =>
    {
        // A picked id that matches no post is ignored.
        if (MeasureEndOf(target, null) is { } end)
            HandlePick(end);
    });

    /// <summary>Freie Kartenposition: Messpunkt beim Messen, sonst Auswahl abbrechen.</summary>
    private void OnPointPicked(double lat, double lon) => Dispatcher.BeginInvoke(() =>
    {
        // While measuring, a free map point becomes a measure end without a post; for any other
        // pick purpose, the click cancels the pick.
        if (_pick is PickPurpose.MeasureFirst or PickPurpose.MeasureSecond)
            HandlePick(new MeasureEnd(null, new GeoPoint(lat, lon), null));
        else
            CancelPick();
    });

    // --- Pfosten setzen, auswählen, bearbeiten -------------------------------------

    /// <summary>Breite eines Schilds mit Breitenfaktor 1 in Bildpunkten, wie map.html es zeichnet.</summary>
    private const double SignBasePx = 32;

    /// <summary>Die gewählten Pfosten in Auswahlreihenfolge; der erste ist die Vorlage.</summary>
    private IEnumerable<SignPost> SelectedPosts => _selection.Select(FindPost).OfType<SignPost>();

    private SignPost? FindPost(Guid id) => _plan?.Posts.FirstOrDefault(p => p.Id == id);

    /// <summary>Legt einen Plan an, wenn keiner offen ist; bricht der Anwender ab, bleibt es ohne.</summary>
    private void EnsurePlan()
    {
        if (_plan is null && CreatePlan() is { } plan) OpenPlan(plan);
    }

    /// <summary>Überträgt <see cref="_selection"/> auf Editor und Karte.</summary>
    private void ApplySelection()
    {
        _selection.RemoveAll(id => FindPost(id) is null);
        _selectedPostId = _selection.Count > 0 ? _selection[0] : null;
        if (_selection.Count > 1 && SelectedPost is { } first)
            PostEditor.ShowMultiple(_selection.Count,
                first.Signs.FirstOrDefault() is { } sign ? _signs.Resolve(sign)?.Code ?? sign.SignRef : "Pfosten ohne Schild");
        else PostEditor.Show(SelectedPost);
        UpdateAlignmentUi();
        RefreshMap();
    }

    /// <summary>Klick auf einen Pfosten; mit Umschalt/Strg kommt er zur Auswahl hinzu oder fällt heraus.</summary>
    private void OnPostClicked(Guid id, bool shift) => Dispatcher.BeginInvoke(() =>
    {
        if (_pick is not null || FindPost(id) is null) return;
        _selectedBarrierId = null;
        _selectedArrowId = null;
        if (!shift) _selection.Clear();
        if (!_selection.Remove(id)) _selection.Add(id);
        ApplySelection();
    });

    private void AddPost(double lat, double lon, SnapResult? snap)
    {
        var post = new SignPost { Position = new GeoPoint(lat, lon) };
        if (snap is not null) ApplySnap(post, snap, _settings.DefaultSideOffsetM);
        if (!IsInPlanningArea(post.Position)) return;
        EnsurePlan();
        if (_plan is null) return;
        if (string.IsNullOrEmpty(_plan.RegionKey)) _plan.RegionKey = RegionKeyAt(post.Position);
        _plan.Posts.Add(post);
        SavePlan();
        _selection.Clear();
        _selection.Add(post.Id);
        ApplySelection();
    }

    private void MovePost(Guid id, double lat, double lon)
    {
        var position = new GeoPoint(lat, lon);
        if (!IsInPlanningArea(position)) { RefreshMap(); return; }
        ModifyPost(id, post => post.Position = position);
    }

    /// <summary>Ändert einen Pfosten, speichert den Plan und zeichnet Editor und Karte neu.</summary>
    private void ModifyPost(Guid id, Action<SignPost> change)
    {
        if (FindPost(id) is not { } post) return;
        change(post);
        SavePlan();
        if (id == _selectedPostId) PostEditor.Refresh();
        UpdateAlignmentUi();
        RefreshMap();
    }

    private void DeletePosts(IReadOnlyCollection<Guid> ids)
    {
        if (_plan is null || _plan.Posts.RemoveAll(p => ids.Contains(p.Id)) == 0) return;
        // Maße, deren Ende an einem gelöschten Pfosten hing, verlieren ihren Bezug.
        _plan.Distances.RemoveAll(d => ids.Contains(d.FromPostId) || ids.Contains(d.ToPostId));
        SavePlan();
        ApplySelection();
        SetHint((ids.Count == 1 ? "Pfosten" : $"{ids.Count} Pfosten") + " gelöscht (Strg+Z macht es rückgängig).");
    }

    private void DeletePost(Guid id) => DeletePosts([id]);

    private void DeleteSelection() => DeletePosts(SelectedPosts.Select(p => p.Id).ToList());

    private void MoveDistanceLabel(Guid id, double dx, double dy) => ChangeDistance(id, d =>
    {
        d.LabelOffsetX = Math.Round(dx);
        d.LabelOffsetY = Math.Round(dy);
    });

    /// <summary>„An Vorlage ausrichten“: alle gewählten Pfosten drehen wie der zuerst gewählte.</summary>
    private void AlignSelectionToFirst()
    {
        var posts = SelectedPosts.ToList();
        if (posts.Count < 2) return;
        foreach (var post in posts.Skip(1))
        {
            post.RotationDeg = posts[0].RotationDeg;
            post.AlignOnFirstSign = false;
        }
        SavePlan();
        RefreshMap();
        SetHint($"{posts.Count - 1} Pfosten an der Vorlage ausgerichtet.");
    }

    /// <summary>Ein eingerasteter Pfosten ohne Schilder richtet sich mit dem ersten Schild an seiner Straße aus.</summary>
    private void AlignOnFirstSignIfPending(SignPost? post)
    {
        if (post is not { AlignOnFirstSign: true } || post.Signs.Count + post.BackSigns.Count == 0) return;
        if (!ReapplyOffset(post, post.SideOffsetM ?? _settings.DefaultSideOffsetM)) return;
        post.AlignOnFirstSign = false;
        AutoCallout(post);
    }

    /// <summary>Meter je Bildpunkt beim Zoom der Karte (Web-Mercator, 512er-Kacheln).</summary>
    private double MetersPerPixel(double lat) =>
        40075016.686 * Math.Cos(lat * Math.PI / 180) / (512 * Math.Pow(2, _pointerZoom));

    /// <summary>Breite und Höhe des Schilderstapels in Bildpunkten.</summary>
    private (double Width, double Height) StackSizePx(SignPost post)
    {
        var signs = ToMapSigns(post.Signs);
        var size = SignBasePx * _settings.SignScale * post.Scale;
        return (signs.Select(s => s.Width * size).DefaultIfEmpty().Max(), signs.Sum(s => s.Width * size / s.Aspect));
    }

    /// <summary>Rückt die Schilder so weit ab, dass sie weder Fahrbahn noch andere Pfosten verdecken.</summary>
    private void AutoCallout(SignPost post)
    {
        if (_roads is null || StackSizePx(post).Height <= 0) return;
        var projection = _roads.Projection;
        var metersPerPixel = MetersPerPixel(post.Position.Lat);
        OrientedRect Frame(SignPost p)
        {
            var (width, height) = StackSizePx(p);
            var center = projection.ToLocal(p.Position) + new Vec(p.CalloutOffsetX, -p.CalloutOffsetY) * metersPerPixel;
            return new OrientedRect(center, new Vec(0, 1), height / 2 * metersPerPixel, width / 2 * metersPerPixel);
        }
        var others = _plan?.Posts.Where(p => p.Id != post.Id).Select(Frame).ToList() ?? [];
        post.CalloutOffsetX = post.CalloutOffsetY = 0;
        post.Beside = null;
        if (CalloutPlacement.FindOffset(Frame(post), _roads.ClearanceToRoads, others, CalloutMarginPx * metersPerPixel,
                CalloutStepPx * metersPerPixel, CalloutMaxPx * metersPerPixel) is not { } offset) return;
        post.CalloutOffsetX = Math.Round(offset.X / metersPerPixel);
        post.CalloutOffsetY = Math.Round(-offset.Y / metersPerPixel);
    }

    /// <summary>Setzt die Schilder neben die Fahrbahn auf der Seite des Pfostens: vom Pfosten bis zum
    /// Fahrbahnrand in Metern, dann 8 px Abstand und der halbe Stapel in Bildpunkten.</summary>
    private void CalloutBesideRoad(SignPost post, RoadHit hit)
    {
        var projection = _roads!.Projection;
        var edge = projection.ToLocal(PostPlacement.AlignToRoad(post.Position, post.RotationDeg, hit, 0, projection).Position);
        var across = (edge - projection.ToLocal(hit.Point)).Normalized;
        var (width, height) = StackSizePx(post);
        post.CalloutOffsetX = post.CalloutOffsetY = 0;
        post.Beside = new Core.Plans.CalloutBesideRoad
        {
            AcrossDeg = across.Bearing,
            Meters = Math.Max(0, (edge - projection.ToLocal(post.Position)).Dot(across)),
            Pixels = 8 + Math.Abs(across.X) * width / 2 + Math.Abs(across.Y) * height / 2,
            AlongDeg = hit.SegmentBearing,
            AlongPixels = 0,
            At = post.Position,
        };
    }

    // --- Modi ----------------------------------------------------------------------

    private void SetPlacing(bool on)
    {
        PlaceButton.IsChecked = on;
        _map.SetPlacing(on);
        if (on) return;
        _pasteTemplate = null;
        _placeRepeatedly = false;
        HideSnap();
    }

    private void PlaceButton_Click(object sender, RoutedEventArgs e)
    {
        if (PlaceButton.IsChecked != true)
        {
            SetPlacing(false);
            SetHint(null);
            return;
        }
        if (BarrierButton.IsChecked == true) SetDrawingBarrier(false);
        if (ArrowButton.IsChecked == true) SetDrawingArrow(false);
        CancelPick();
        SetPlacing(true);
        // Mit Umschalt bleibt das Setzen für weitere Pfosten an.
        _placeRepeatedly = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        SetHint("In die Karte klicken, um einen Pfosten zu setzen (Esc bricht ab).");
    }

    /// <summary>Esc: Setzen, Einfügen, Messen, Absperrband und Pfeil beenden.</summary>
    private void EscapeModes()
    {
        SetPlacing(false);
        if (_pick is not null) CancelPick();
        if (BarrierButton.IsChecked == true) SetDrawingBarrier(false);
        if (ArrowButton.IsChecked == true) SetDrawingArrow(false);
        SetHint(null);
    }

    private void ApplyToolbarScale() =>
        Toolbar.LayoutTransform = new ScaleTransform(_settings.ToolbarScale, _settings.ToolbarScale);

    // --- Zeichen, Designer, Menü ----------------------------------------------------

    private void EditCustomSign(CustomSign? sign)
    {
        if (CustomSignDialog.Edit(this, sign) is { } edited) _signs.SaveCustom(edited);
    }

    private void DeleteCustomSign(CustomSign sign)
    {
        if (MessageBox.Show(this, $"Eigenes Zeichen „{sign.Name}“ löschen? Pfosten, die es tragen, zeigen es danach nicht mehr.",
                "Eigenes Zeichen löschen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            _signs.DeleteCustom(sign);
    }

    /// <summary>Öffnet den Designer (ein Fenster); gespeicherte Zeichen erscheinen sofort im Katalog.</summary>
    private void OpenDesigner(string? nr = null)
    {
        if (_designer is null)
        {
            _sinnbilder ??= new PiktogrammKatalog(Path.Combine(AppContext.BaseDirectory, "sinnbilder"), AppPaths.Default.PictogramDirectory);
            _designer = new DesignerFenster(_signs, _signs.Designs, _sinnbilder, _signs.ReloadDesigns) { Owner = this };
            _designer.Closed += (_, _) => _designer = null;
            _designer.Show();
        }
        _designer.Activate();
        if (nr is not null) _designer.Oeffne(nr);
    }

    private void DeleteDesign(string nr)
    {
        if (MessageBox.Show(this, $"Designer-Zeichen {nr} löschen? Pfosten, die es tragen, zeigen es danach nicht mehr.",
                "Designer-Zeichen löschen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _signs.Designs.Loesche(nr);
        _signs.ReloadDesigns();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void NewCustomSign_Click(object sender, RoutedEventArgs e) => EditCustomSign(null);

    private void Designer_Click(object sender, RoutedEventArgs e) => OpenDesigner();

    private void MapPackages_Click(object sender, RoutedEventArgs e) => OpenMapPackages(this);

    private void License_Click(object sender, RoutedEventArgs e) => ShowLicenseDialog(this);

    private void Info_Click(object sender, RoutedEventArgs e) =>
        InfoDialog.Open(this, _licenseState, _packages, ShowLicenseDialog, OpenMapPackages);

    /// <summary>Einstellungen übernehmen; eine andere Plandatenbank gilt nach einem Neustart.</summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (SettingsDialog.Ask(this, _settings) is not { } result) return;
        _settings.StartZoom = result.FixedStartZoom;
        _settings.SignScale = result.SignScale;
        _settings.ToolbarScale = result.ToolbarScale;
        ApplyToolbarScale();
        _settings.ExportPixelRatio = result.ExportPixelRatio;
        _settings.ExportFormat = result.ExportFormat;
        _settings.ExportLegend = result.ExportLegend;
        _settings.LegendCreator = result.LegendCreator;
        _settings.LegendOrganisation = result.LegendOrganisation;
        _settings.LegendLogoFile = result.LegendLogoFile;
        _settings.LastExportDirectory = result.ExportDirectory.Length > 0 ? result.ExportDirectory : null;
        if (result.ResetLayout)
        {
            var defaults = new UserSettings();
            _settings.CatalogPaneWidth = defaults.CatalogPaneWidth;
            _settings.PostPaneWidth = defaults.PostPaneWidth;
            CatalogColumn.Width = new GridLength(defaults.CatalogPaneWidth);
            PostColumn.Width = new GridLength(defaults.PostPaneWidth);
        }
        ApplyDefaultOffset(result.DefaultSideOffsetM);

        bool databaseChanged = result.DatabasePath != _settings.DatabasePath;
        if (databaseChanged && result.CopyDatabase && result.DatabasePath.Length > 0)
        {
            var current = _settings.DatabasePath.Length > 0 ? _settings.DatabasePath : AppPaths.Default.PlanDatabase;
            try
            {
                DatabaseFile.Copy(current, result.DatabasePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Data.Common.DbException)
            {
                MessageBox.Show(this, "Die Plandatenbank konnte nicht kopiert werden:\n" + ex.Message, "Einstellungen",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                databaseChanged = false;
            }
        }
        if (databaseChanged) _settings.DatabasePath = result.DatabasePath;
        _settingsStore.Save(_settings);
        RefreshMap();
        if (databaseChanged && MessageBox.Show(this, "Die neue Plandatenbank wird nach einem Neustart verwendet. Jetzt neu starten?",
                "Einstellungen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _restartAfterClose = true;
            Close();
        }
    }

    /// <summary>Merkt Fenstergröße und Spaltenbreiten für den nächsten Start.</summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        _settings.WindowWidth = bounds.Width;
        _settings.WindowHeight = bounds.Height;
        _settings.WindowMaximized = WindowState == WindowState.Maximized;
        _settings.CatalogPaneWidth = CatalogColumn.ActualWidth;
        _settings.PostPaneWidth = PostColumn.ActualWidth;
        _settingsStore.Save(_settings);
        _designer?.Close();
        if (_restartAfterClose && Environment.ProcessPath is { } exe) System.Diagnostics.Process.Start(exe);
    }
}
