/*
 * Handles drawing of direction arrows and barrier tape, undo/redo of plan edits, and copying and
 * pasting groups of posts. Map events are queued onto the window's dispatcher and then change
 * `_plan`: they add, change or delete entries, save the plan and update the arrow or barrier
 * selection. Undo keeps whole-plan JSON strings on two stacks. `RecordUndo` compares the current
 * plan against `_snapshot`, which is the state taken at the last load, save or history step. A
 * copy builds a `PostGroup` in `_clipboard`, and pasting starts placing mode with that group as
 * `_pasteTemplate`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Meltavo.VzPlan.App.Designer;
using Meltavo.VzPlan.App.Map;
using Meltavo.VzPlan.App.Services;
using Meltavo.VzPlan.Core.Designer;
using Meltavo.VzPlan.Core.Geometry;
using Meltavo.VzPlan.Core.Licensing;
using Meltavo.VzPlan.Core.Plans;
using Meltavo.VzPlan.Core.Settings;

namespace Meltavo.VzPlan.App;

public partial class MainWindow : Window, Dialogs.IMapPackageHost
{
    // --- Pfeile --------------------------------------------------------------------

    /// <summary>Strichbreite des Pfeils im Verhältnis zur Länge der halben Spitze.</summary>
    private const double ArrowWidthPerHead = 0.28;

    /// <summary>
    /// At most one of `_selectedArrowId` and `_selectedBarrierId` is set, because `SelectArrow`
    /// clears the barrier id and `SelectBarrier` clears the arrow id.
    /// </summary>
    private Guid? _selectedArrowId;
    private Guid? _selectedBarrierId;

    // --- Rückgängig / Wiederholen ----------------------------------------------------

    private const int MaxUndoSteps = 100;
    /// <summary>
    /// JSON of the plan at the last `TakeSnapshot` or history step. `RecordUndo` pushes it onto the
    /// undo stack when the plan now differs, and `_snapshotPlanId` ties it to one plan.
    /// </summary>
    private string? _snapshot;
    private Guid? _snapshotPlanId;

    // --- Kopieren / Einfügen ---------------------------------------------------------

    private PostGroup? _clipboard;
    /// <summary>
    /// Group being placed while paste mode is active, assigned by `StartPlacingCopy`. It is kept
    /// apart from `_clipboard`.
    /// </summary>
    private PostGroup? _pasteTemplate;

    /// <summary>
    /// While set, undo, redo and starting a paste do nothing.
    /// </summary>
    private bool _exporting;

    private const double AlignSearchRadiusM = 50d;
    private RoadNetwork? _roads;
    private AlignCycle? _alignCycle;
    private PickPurpose? _pick;
    private MeasureEnd? _pickFirst;
    private const double SnapRadiusPx = 20d;
    private const double CalloutMarginPx = 6d;
    private const double CalloutStepPx = 4d;
    private const double CalloutMaxPx = 160d;
    private const double PostScaleMin = 0.3;
    private const double PostScaleMax = 3d;
    private bool _restartAfterClose;
    private readonly UserSettings _settings;
    private readonly SettingsStore _settingsStore;
    private readonly PlanRepository _repository;
    private readonly SignLibrary _signs;
    private readonly MapController _map;
    private PlanningArea? _area;
    private readonly LicenseManager _licenses;
    private LicenseState _licenseState;
    private Plan? _plan;
    private Guid? _selectedPostId;
    private bool _placeRepeatedly;
    private DesignerFenster? _designer;
    private PiktogrammKatalog? _sinnbilder;

    private void WireArrowEvents()
    {
        // `BeginInvoke` queues each handler on the window's dispatcher, so the plan changes on the
        // UI thread after the map's event call has returned.
        _map.ArrowCreated += (shaft, head) =>
            Dispatcher.BeginInvoke(() => AddArrow(shaft, head));
        _map.ArrowChanged += (id, shaft, head) =>
            Dispatcher.BeginInvoke(() => ChangeArrow(id, shaft, head));
        _map.ArrowSelected += id =>
            Dispatcher.BeginInvoke(() => SelectArrow(id));
        _map.ArrowDeleteRequested += id =>
            Dispatcher.BeginInvoke(() => DeleteArrow(id));
    }

    /// <summary>
    /// `IsChecked` already holds the toggled state when `Click` fires, so the button's new state
    /// switches the mode.
    /// </summary>
    private void ArrowButton_Click(object sender, RoutedEventArgs e) => SetDrawingArrow(ArrowButton.IsChecked == true);

    /// <summary>
    /// Switching on ends post placing, any pending pick and barrier drawing, and clears the arrow
    /// selection. Switching off only unchecks the button, stops map drawing and clears the hint.
    /// </summary>
    private void SetDrawingArrow(bool on)
    {
        if (on)
        {
            SetPlacing(false);
            CancelPick();
            // The barrier mode is switched off only when it is active. Its off path does not call
            // back here, so the two modes cannot recurse.
            if (BarrierButton.IsChecked == true)
            {
                SetDrawingBarrier(false);
            }

            SelectArrow(null);
        }

        ArrowButton.IsChecked = on;
        _map.SetDrawingArrow(on);
        SetHint(on
            ? "Pfeil: mit gedrückter Maustaste vom Schwanz zur Spitze ziehen, ohne abzusetzen eine halbe Spitze zeichnen und loslassen. Esc bricht ab."
            : null);
    }

    /// <summary>Strichbreite aus dem Abstand zwischen Schaftende und linker Spitze (mindestens 0,2 m).</summary>
    private static double ArrowWidth(IReadOnlyList<GeoPoint> shaft, GeoPoint headLeft)
    {
        // The projection is centred on the shaft tip, the last shaft point. The width is the
        // tip-to-left-head distance times 0.28, but never below 0.2 m. Example: a 2 m half head
        // gives 0.56 m, while 0.5 m gives 0.14, which is raised to 0.2.
        var tip = shaft[shaft.Count - 1];
        var projection = new LocalProjection(tip.Lat, tip.Lon);
        return Math.Max(0.2, projection.Distance(tip, headLeft) * ArrowWidthPerHead);
    }

    /// <summary>
    /// Arrows with fewer than two shaft points are skipped. Points are passed as [lon, lat] pairs,
    /// and the result is an empty list when no plan exists.
    /// </summary>
    private List<MapArrow> MapArrows() =>
        _plan?.Arrows
            .Where(a => a.Shaft.Count >= 2)
            .Select(a => new MapArrow(
                a.Id,
                a.Shaft.Select(p => new[] { p.Lon, p.Lat }).ToArray(),
                new[] { new[] { a.HeadLeft.Lon, a.HeadLeft.Lat }, new[] { a.HeadRight.Lon, a.HeadRight.Lat } },
                ArrowWidth(a.Shaft, a.HeadLeft)))
            .ToList()
        ?? new List<MapArrow>();

    private void AddArrow(IReadOnlyList<GeoPoint> shaft, IReadOnlyList<GeoPoint> head)
    {
        // Drawing mode ends before validation, so each activation yields at most one arrow.
        // Rejected input is dropped without a hint.
        SetDrawingArrow(false);
        // The shaft needs two points and the head exactly two, and every point must lie inside the
        // planning area.
        if (shaft.Count < 2 || head.Count != 2 || !shaft.Concat(head).All(IsInPlanningArea))
        {
            return;
        }

        // `EnsurePlan` may create a plan, yet `_plan` can still be null afterwards, so it is
        // checked again.
        EnsurePlan();
        if (_plan is null)
        {
            return;
        }

        var arrow = new ArrowMark { Shaft = shaft.ToList(), HeadLeft = head[0], HeadRight = head[1] };
        // The region key is taken from the first shaft point only while the plan has none, so
        // later drawings never change it.
        if (string.IsNullOrEmpty(_plan.RegionKey))
        {
            _plan.RegionKey = RegionKeyAt(shaft[0]);
        }

        _plan.Arrows.Add(arrow);
        SavePlan();
        SelectArrow(arrow.Id);
        SetHint("Pfeil gezeichnet – ziehen verschiebt ihn, die Punkte an Spitze und Schwanz ändern Größe und Richtung (Entf löscht).");
    }

    private void ChangeArrow(Guid id, IReadOnlyList<GeoPoint> shaft, IReadOnlyList<GeoPoint> head)
    {
        var arrow = _plan?.Arrows.FirstOrDefault(a => a.Id == id);
        if (arrow is null)
        {
            return;
        }

        // An edit with too few points or a point outside the area is not stored. `RefreshMap` runs
        // either way.
        if (shaft.Count >= 2 && head.Count == 2 && shaft.Concat(head).All(IsInPlanningArea))
        {
            arrow.Shaft = shaft.ToList();
            arrow.HeadLeft = head[0];
            arrow.HeadRight = head[1];
            SavePlan();
        }

        RefreshMap();
    }

    private void SelectArrow(Guid? id)
    {
        // While a pick is pending, map selections are ignored so the pick keeps control of clicks.
        if (_pick is not null)
        {
            return;
        }

        _selectedBarrierId = null;
        // An id is kept only if an arrow with it exists in the plan; an unknown id or null leaves
        // nothing selected.
        _selectedArrowId = id is { } selected && _plan?.Arrows.Any(a => a.Id == selected) == true ? selected : null;
        // Post selection is cleared so that an arrow and posts are never selected together.
        _selection.Clear();
        ApplySelection();
    }

    private void DeleteArrow(Guid id)
    {
        // `RemoveAll` returns how many arrows were removed; zero means the id is unknown, so
        // nothing is saved and the selection stays.
        if (_plan is null || _plan.Arrows.RemoveAll(a => a.Id == id) == 0)
        {
            return;
        }

        SavePlan();
        SelectArrow(null);
        SetHint("Pfeil gelöscht (Strg+Z macht es rückgängig).");
    }

    // --- Absperrband -----------------------------------------------------------------

    private void WireBarrierEvents()
    {
        _map.BarrierCreated += (points, closed) =>
            Dispatcher.BeginInvoke(() => AddBarrier(points, closed));
        _map.BarrierChanged += (id, points, closed) =>
            Dispatcher.BeginInvoke(() => ChangeBarrier(id, points, closed));
        _map.BarrierSelected += id =>
            Dispatcher.BeginInvoke(() => SelectBarrier(id));
        _map.BarrierDeleteRequested += id =>
            Dispatcher.BeginInvoke(() => DeleteBarrier(id));
    }

    private void BarrierButton_Click(object sender, RoutedEventArgs e) => SetDrawingBarrier(BarrierButton.IsChecked == true);

    private void SetDrawingBarrier(bool on)
    {
        if (on)
        {
            SetPlacing(false);
            CancelPick();
            if (ArrowButton.IsChecked == true)
            {
                SetDrawingArrow(false);
            }

            SelectBarrier(null);
        }

        BarrierButton.IsChecked = on;
        _map.SetDrawingBarrier(on);
        SetHint(on
            ? "Absperrband: Linksklick setzt Ecken, Rechtsklick beendet (ab drei Ecken als Bereich). Umschalt: rechtwinklig. Esc bricht ab."
            : null);
    }

    /// <summary>
    /// Unlike arrows, barriers are not filtered by point count here; `AddBarrier` and
    /// `ChangeBarrier` only store two or more points.
    /// </summary>
    private List<MapBarrier> MapBarriers() =>
        _plan?.Barriers
            .Select(b => new MapBarrier(b.Id, b.Points.Select(p => new[] { p.Lon, p.Lat }).ToArray(), b.Closed))
            .ToList()
        ?? new List<MapBarrier>();

    private bool AllInPlanningArea(IReadOnlyList<GeoPoint> points) => points.All(IsInPlanningArea);

    private void AddBarrier(IReadOnlyList<GeoPoint> points, bool closed)
    {
        SetDrawingBarrier(false);
        // A tape needs at least two corners, all inside the planning area.
        if (points.Count < 2 || !AllInPlanningArea(points))
        {
            return;
        }

        EnsurePlan();
        if (_plan is null)
        {
            return;
        }

        // ein geschlossener Bereich braucht mindestens drei Ecken
        var barrier = new BarrierTape { Points = points.ToList(), Closed = closed && points.Count >= 3 };
        if (string.IsNullOrEmpty(_plan.RegionKey))
        {
            _plan.RegionKey = RegionKeyAt(points[0]);
        }

        _plan.Barriers.Add(barrier);
        SavePlan();
        SelectBarrier(barrier.Id);
        SetHint("Absperrband gezeichnet – Ecken und Mittelpunkte lassen sich ziehen, das Band verschieben (Entf löscht).");
    }

    private void ChangeBarrier(Guid id, IReadOnlyList<GeoPoint> points, bool closed)
    {
        var barrier = _plan?.Barriers.FirstOrDefault(b => b.Id == id);
        if (barrier is null)
        {
            return;
        }

        if (points.Count >= 2 && AllInPlanningArea(points))
        {
            barrier.Points = points.ToList();
            // `closed` counts only with three or more corners. Example: finishing after two
            // corners with `closed` true still stores an open line.
            barrier.Closed = closed && points.Count >= 3;
            SavePlan();
        }

        RefreshMap();
    }

    private void SelectBarrier(Guid? id)
    {
        if (_pick is not null)
        {
            return;
        }

        _selectedBarrierId = id is { } selected && _plan?.Barriers.Any(b => b.Id == selected) == true ? selected : null;
        _selectedArrowId = null;
        _selection.Clear();
        ApplySelection();
    }

    private void DeleteBarrier(Guid id)
    {
        if (_plan is null || _plan.Barriers.RemoveAll(b => b.Id == id) == 0)
        {
            return;
        }

        SavePlan();
        SelectBarrier(null);
        SetHint("Absperrband gelöscht (Strg+Z macht es rückgängig).");
    }

    // --- Rückgängig / Wiederholen ----------------------------------------------------

    private void ResetUndo()
    {
        // Clears both stacks. With `_snapshot` null, `RecordUndo` records nothing until
        // `TakeSnapshot` runs again.
        _undo.Clear();
        _redo.Clear();
        _snapshot = null;
        _snapshotPlanId = _plan?.Id;
    }

    private void UpdateUndoButtons()
    {
        UndoButton.IsEnabled = _undo.Count > 0;
        RedoButton.IsEnabled = _redo.Count > 0;
    }

    /// <summary>Den Stand vor einer bereits ausgeführten Veränderung festhalten.</summary>
    private void RecordUndo()
    {
        if (_plan is null)
        {
            return;
        }

        // bei einem anderen Plan beginnt die Historie von vorne
        if (_snapshotPlanId != _plan.Id)
        {
            // The first edit seen for another plan only resets the history and records no step,
            // since the old snapshot belongs to the previous plan.
            ResetUndo();
            return;
        }

        // Whole JSON strings are compared, so a save that changed nothing adds no undo step.
        var now = Serialize(_plan);
        if (_snapshot is not null && now != _snapshot)
        {
            _undo.Add(_snapshot);
            // The stack is capped at 100 entries by dropping the oldest at index 0. Example: the
            // 101st entry removes the first one.
            if (_undo.Count > MaxUndoSteps)
            {
                _undo.RemoveAt(0);
            }

            _redo.Clear(); // eine neue Bearbeitung verwirft den "Wiederholen"-Weg
        }
    }

    /// <summary>Den gerade geladenen oder gespeicherten Stand als neuen Merkpunkt ablegen.</summary>
    private void TakeSnapshot()
    {
        // With no plan the snapshot is null, and `RecordUndo` then pushes nothing.
        _snapshot = _plan is null ? null : Serialize(_plan);
        _snapshotPlanId = _plan?.Id;
        UpdateUndoButtons();
    }

    private static string Serialize(Plan plan) => JsonSerializer.Serialize(plan);

    private void UndoButton_Click(object sender, RoutedEventArgs e) => Undo();

    private void RedoButton_Click(object sender, RoutedEventArgs e) => Redo();

    private void Undo() => StepHistory(_undo, _redo, "Rückgängig gemacht");

    private void Redo() => StepHistory(_redo, _undo, "Wiederhergestellt");

    /// <summary>Einen Schritt aus einem Stapel zurückholen und den anderen Stapel füllen.</summary>
    private void StepHistory(List<string> from, List<string> to, string hint)
    {
        // Nothing happens without a plan, with an empty source stack or during export.
        if (_plan is null || from.Count == 0 || _exporting)
        {
            return;
        }

        CancelPick();
        // The current state goes onto the opposite stack before it is replaced. Example: 3 undo
        // and 0 redo entries become 2 and 1 after an undo.
        to.Add(Serialize(_plan));

        // The top entry (`from[^1]`) becomes a new `Plan` object that replaces `_plan`, and it is
        // written straight to the repository.
        _plan = JsonSerializer.Deserialize<Plan>(from[^1])!;
        from.RemoveAt(from.Count - 1);
        _repository.Save(_plan);

        // The snapshot is set to the restored state, so a later `RecordUndo` compares against it
        // and the restore itself is not recorded as an edit.
        _snapshot = Serialize(_plan);
        _snapshotPlanId = _plan.Id;
        ApplySelection();
        UpdateTitle();
        UpdateUndoButtons();
        SetHint($"{hint} ({_undo.Count} Schritt(e) zurück möglich)");
    }

    // --- Kopieren / Einfügen ---------------------------------------------------------

    /// <summary>Die gewählten Pfosten samt der Bemaßungen zwischen ihnen in die Zwischenablage legen.</summary>
    private void CopySelectedPost()
    {
        var selected = SelectedPosts.ToList();
        if (selected.Count == 0 || _plan is null)
        {
            SetHint("Zum Kopieren zuerst einen Pfosten auswählen (mehrere mit Strg+Klick).");
            return;
        }

        // Only distances with both ends among the selected posts are copied. Example: with A and B
        // selected, A–B is kept and A–C is dropped.
        var ids = selected.Select(p => p.Id).ToHashSet();
        var bemassungen = _plan.Distances
            .Where(d => ids.Contains(d.FromPostId) && ids.Contains(d.ToPostId))
            .Select(d => new DistanceAnnotation
            {
                FromPostId = d.FromPostId,
                ToPostId = d.ToPostId,
                Label = d.Label,
                AlongRoad = d.AlongRoad,
                LabelOffsetX = d.LabelOffsetX,
                LabelOffsetY = d.LabelOffsetY,
                SideOffsetPx = d.SideOffsetPx,
                Via = d.Via.ToList()
            })
            .ToList();
        var posts = selected
            .Select(p =>
            {
                // The clone gets the original id back, so the copied distances' `FromPostId` and
                // `ToPostId` still match posts inside the group.
                var copy = p.Clone();
                copy.Id = p.Id;
                return copy;
            })
            .ToList();
        // The group replaces any earlier clipboard content, and pasting becomes available from now
        // on.
        _clipboard = new PostGroup(posts, bemassungen);
        PasteButton.IsEnabled = true;
        SetHint((selected.Count == 1 ? "Pfosten" : $"{selected.Count} Pfosten")
            + " kopiert – Strg+V (oder „Einfügen“) und in die Karte klicken. Esc beendet das Einfügen.");
    }

    /// <summary>Den kopierten Pfosten auf der Karte einsetzen.</summary>
    private void PasteFromClipboard()
    {
        if (_clipboard is null)
        {
            SetHint("Es ist noch kein Pfosten kopiert (Pfosten auswählen, Strg+C).");
            return;
        }

        // Only the wording of the hint depends on whether one or several posts were copied.
        StartPlacingCopy(_clipboard, _clipboard.Posts.Count == 1
            ? "den kopierten Pfosten"
            : $"die {_clipboard.Posts.Count} kopierten Pfosten");
    }

    private void PasteButton_Click(object sender, RoutedEventArgs e) => PasteFromClipboard();

    /// <summary>Den Einfügemodus für eine kopierte Pfostengruppe starten.</summary>
    private void StartPlacingCopy(PostGroup template, string what)
    {
        // During export the paste request is ignored without a hint.
        if (_exporting)
        {
            return;
        }

        // A pending pick is cancelled, placing mode is switched on, and only then is the template
        // set. Per the hint, clicks can insert the group several times until Esc.
        CancelPick();
        SetPlacing(true);
        _pasteTemplate = template;
        SetHint("In die Karte klicken, um " + what + " einzufügen – mehrfach möglich, Esc beendet.");
    }
}
