/*
 * Handles the map gestures for measuring and for relative offsetting, creates and edits distance
 * entries, computes road and beeline distances, and snaps posts to roads. StartPick stores the
 * purpose in _pick and switches the map to pick mode. Each click then reaches HandlePick, which
 * goes MeasureFirst → MeasureSecond → AddDistance, or OffsetReference → OffsetRelativeTo.
 * CancelPick resets _pick, _pickFirst, the map state and the measure button. Edits to an entry
 * recompute its measure and replace the label only while it still equals the old automatic text,
 * then save the plan and redraw the map. Road routes drawn on the map are cached in _roadPaths.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Meltavo.VzPlan.App.Dialogs;
using Meltavo.VzPlan.App.Map;
using Meltavo.VzPlan.Core;
using Meltavo.VzPlan.Core.Geometry;
using Meltavo.VzPlan.Core.Maps;
using Meltavo.VzPlan.Core.Plans;
using Meltavo.VzPlan.Core.Settings;
using Meltavo.VzPlan.Core.Catalog;
using Microsoft.Win32;

namespace Meltavo.VzPlan.App;

public partial class MainWindow : Window, IMapPackageHost
{
    /// <summary>Beantwortet einen Klick, der für einen Pfosten gedacht war.</summary>
    private void HandlePick(MeasureEnd target)
    {
        // Clicks are ignored unless a gesture is active.
        if (_pick is not { } purpose) return;
        // A click that matches no case leaves the gesture running so the user can click again, for
        // example a second click on the first post, or a reference click on a free point or on the
        // selected post.
        switch (purpose)
        {
            case PickPurpose.MeasureFirst:
                _pickFirst = target;
                // The first end is stored before the purpose switches, so the MeasureSecond case
                // can read it from _pickFirst.
                _pick = PickPurpose.MeasureSecond;
                _map.SetMeasureFrom(target.Position);
                SetHint("Maß: zweiten Pfosten oder Punkt anklicken (Esc bricht ab)");
                break;
            // The measure is refused only when both ends are the same post. Two free points, or a
            // post and a point, are accepted.
            case PickPurpose.MeasureSecond when _pickFirst is { } first
            && !(first.PostId is { } a && target.PostId is { } b && a == b):
                CancelPick();
                // CancelPick has already cleared _pickFirst, so the ends come from the captured
                // locals. The dialog in AddDistance therefore opens with the gesture already
                // ended.
                AddDistance(first, target);
                break;
            // Free points carry no PostId, so only a click on a post other than the selected one
            // counts as a reference.
            case PickPurpose.OffsetReference when target.PostId is Guid refId && refId != _selectedPostId:
                CancelPick();
                OffsetRelativeTo(refId);
                break;
        }
    }

    /// <summary>Start einer Karten-Geste; die übrigen werden zuerst abgebrochen.</summary>
    private void StartPick(PickPurpose purpose, string hint)
    {
        // Barrier drawing, arrow drawing and placing are switched off first, so only one map
        // gesture runs at a time.
        if (BarrierButton.IsChecked == true) SetDrawingBarrier(false);
        if (ArrowButton.IsChecked == true) SetDrawingArrow(false);
        SetPlacing(false);
        _pick = purpose;
        _map.SetPickMode(true);
        SetHint(hint);
    }

    /// <summary>Bricht die laufende Messung ab.</summary>
    private void CancelPick()
    {
        // CancelPick serves both for an abort and for ending a completed gesture, and it also
        // unchecks the measure button.
        _map.SetMeasureFrom(null);
        _pick = null;
        _pickFirst = null;
        MeasureButton.IsChecked = false;
        _map.SetPickMode(false);
        SetHint(null);
    }

    private void SetHint(string? text) => HintItem.Content = text;

    private void MeasureButton_Click(object sender, RoutedEventArgs e)
    {
        // The toggle has already changed state when Click fires, so unchecked means the user ends
        // the measurement.
        if (MeasureButton.IsChecked != true)
        {
            CancelPick();
            return;
        }

        var selected = SelectedPost;
        if (selected is not null)
        {
            // A selected post becomes the first end, so the gesture starts directly at the second
            // step.
            StartPick(PickPurpose.MeasureSecond, "Maß: zweiten Pfosten oder Punkt anklicken (Esc bricht ab)");
            _pickFirst = new MeasureEnd(selected.Id, selected.Position, selected.AlignedWayId);
            _map.SetMeasureFrom(selected.Position);
        }
        else
        {
            StartPick(PickPurpose.MeasureFirst, "Maß: ersten Pfosten oder Punkt in der Karte anklicken (Esc bricht ab)");
        }
        MeasureButton.IsChecked = true;
    }

    /// <summary>Straßenmaß und Luftlinie zwischen zwei Punkten mit eigenem Bezug.</summary>
    private (double? Road, double Beeline) Distances(SignPost a, SignPost b) =>
        Distances(new MeasureEnd(a.Id, a.Position, a.AlignedWayId), new MeasureEnd(b.Id, b.Position, b.AlignedWayId));

    private (double? Road, double Beeline) Distances(MeasureEnd a, MeasureEnd b)
    {
        // Without a road network the beeline uses a projection centred on the first end. In that
        // case the road distance is null through the null-conditional call.
        var projection = _roads?.Projection ?? new LocalProjection(a.Position.Lat, a.Position.Lon);
        // The road distance can be null when there are no roads or no route is found. The beeline
        // is always a number.
        return (_roads?.RoadDistance(a.Position, b.Position, a.WayId, b.WayId), projection.Distance(a.Position, b.Position));
    }

    /// <summary>Hält eine gemessene Strecke im Plan fest.</summary>
    private void AddDistance(MeasureEnd from, MeasureEnd to)
    {
        // Pfosten haben schon beim Anlegen außerhalb nichts zu suchen; ein Punkt, den ein Via
        // oder ein späteres Versetzen dorthin setzt, wird nachträglich abgelehnt.
        if (!IsInPlanningArea(from.Position) || !IsInPlanningArea(to.Position)) return;
        var (road, beeline) = Distances(from, to);
        // A cancelled dialog returns null, and nothing is stored.
        var ask = DistanceDialog.Ask(this, road, beeline);
        if (ask is null) return;
        EnsurePlan();
        // EnsurePlan can still leave no plan, so the plan is checked again before it is written
        // to.
        if (_plan is null) return;
        // Each end is stored either as a post id with a null point, or as Guid.Empty with a fixed
        // position. MeasureEndOf later resolves an end from this pair.
        _plan.Distances.Add(new DistanceAnnotation
        {
            FromPostId = from.PostId ?? Guid.Empty,
            ToPostId = to.PostId ?? Guid.Empty,
            FromPoint = from.PostId is null ? from.Position : null,
            ToPoint = to.PostId is null ? to.Position : null,
            Label = ask.Label,
            AlongRoad = ask.AlongRoad
        });
        SavePlan();
        RefreshMap();
    }

    /// <summary>Straßenverlauf einer Strecke in der Karte (LngLat); ohne Pfad die Luftlinie.</summary>
    private double[][] DistancePath(DistanceAnnotation distance, MeasureEnd from, MeasureEnd to)
    {
        // Map coordinates are LngLat pairs, so Lon comes before Lat.
        var straight = new[] { new[] { from.Position.Lon, from.Position.Lat },
                               new[] { to.Position.Lon, to.Position.Lat } };
        // Entries not measured along the road, and plans without a road network, are drawn as a
        // straight line.
        if (!distance.AlongRoad || _roads is null) return straight;
        // The key holds both positions, both way ids and the via list joined by ";". Moving an end
        // or changing the via points therefore yields a new key and a new route.
        var key = (from.Position, to.Position, from.WayId, to.WayId, string.Join(";", distance.Via));
        if (!_roadPaths.TryGetValue(key, out var path))
        {
            var route = _roads.RoadRoute(from.Position, distance.Via, to.Position, from.WayId, to.WayId);
            // The route is framed by the exact end positions, so the line reaches the posts even
            // when the route starts on the roadway. A failed route is cached as null, so it is not
            // recomputed on every redraw.
            path = route is { } r && r.Path is not null
                ? new List<double[]> { straight[0] }
                    .Concat(r.Path.Select(p => new[] { p.Lon, p.Lat }))
                    .Append(straight[1]).ToArray()
                : null;
            // Once the cache holds more than 500 routes it is emptied completely before the new
            // entry is added.
            if (_roadPaths.Count > 500) _roadPaths.Clear();
            _roadPaths[key] = path;
        }
        return path ?? straight;
    }

    /// <summary>Ob die Fahrbahn von der Schildseite des Pfostens aus gesehen rechts liegt.</summary>
    private bool IsRoadOnRight(SignPost post)
    {
        if (_roads is null) return false;
        // The way the post is aligned to is preferred, searched within 100. Otherwise the first
        // road found within AlignSearchRadiusM is used. With no road at all the result is false.
        var snapped = post.AlignedWayId is { } wayId
            ? _roads.NearestOnRoad(post.Position, wayId, 100)
            : null;
        snapped ??= _roads.FindNearbyRoads(post.Position, AlignSearchRadiusM).FirstOrDefault();
        if (snapped is null) return false;
        var projection = new LocalProjection(post.Position.Lat, post.Position.Lon);
        var toRoad = projection.ToLocal(snapped.Point);
        // The sign side points at rotation + 90. A positive dot product means the snapped road
        // point lies on that side. Example: rotation 0 gives a sign side at bearing 90; a road
        // point at bearing 90 gives true, one at bearing 270 gives false.
        var signSide = Vec.FromBearing(post.RotationDeg + 90);
        return toRoad.Dot(signSide) > 0;
    }

    /// <summary>Gemessenes Maß, mit dem ein Eintrag beschriftet wird: das Straßenmaß, wenn der
    /// Eintrag der Straße folgt und es sich berechnen lässt, sonst die Luftlinie.</summary>
    private double Measured(DistanceAnnotation distance, MeasureEnd from, MeasureEnd to)
    {
        var (road, beeline) = Distances(distance, from, to);
        // The beeline is used when the entry is not measured along the road or no road distance
        // can be computed.
        return distance.AlongRoad && road is { } r ? r : beeline;
    }

    /// <summary>Maße eines Eintrags – mit Zwischenpunkten entlang des eingetragenen Verlaufs,
    /// ohne sie der kürzeste Straßenweg zwischen den Enden.</summary>
    private (double? Road, double Beeline) Distances(DistanceAnnotation distance, MeasureEnd from, MeasureEnd to)
    {
        // Without via points the entry is measured like a new one, on the shortest road path.
        if (distance.Via.Count == 0) return Distances(from, to);
        var projection = _roads?.Projection ?? new LocalProjection(from.Position.Lat, from.Position.Lon);
        // With via points the road distance is the length of the route through them, or null
        // without roads or a route. The beeline still joins the ends directly and ignores the via
        // points.
        var route = _roads?.RoadRoute(from.Position, distance.Via, to.Position, from.WayId, to.WayId);
        return (route?.DistanceM, projection.Distance(from.Position, to.Position));
    }

    /// <summary>Ändert den Verlauf eines Eintrags; führt über die neuen Punkte kein Straßenweg,
    /// bleibt er unverändert.</summary>
    private void ChangeDistanceVia(Guid id, IReadOnlyList<GeoPoint> via)
    {
        // Unknown entries and ends that cannot be resolved leave everything unchanged.
        if (_plan?.Distances.FirstOrDefault(d => d.Id == id) is not { } distance) return;
        if (MeasureEndOf(distance.FromPostId, distance.FromPoint) is not { } from) return;
        if (MeasureEndOf(distance.ToPostId, distance.ToPoint) is not { } to) return;
        // Ein Via-Punkt außerhalb des Plangebiets – Weg und Maß stünden dann im Leeren.
        if (!via.All(IsInPlanningArea)) { RefreshMap(); return; }

        // The old measure is taken before the change, so the code can tell whether the label is
        // still the automatic one.
        var before = PostPlacement.FormatDistance(Measured(distance, from, to));
        var previous = distance.Via;
        distance.Via = via.ToList();
        // Nur ein Maß machen, das sich auch berechnen lässt – ohne Straßenweg bleibt es,
        // wie es war, statt ins Leere zu messen.
        if (distance.Via.Count > 0 && Distances(distance, from, to).Road is null)
        {
            // The previous list is put back, and the map is redrawn from the unchanged entry.
            distance.Via = previous;
            RefreshMap();
            SetHint("Über diesen Punkt führt kein Straßenweg – die Strecke bleibt unverändert.");
            return;
        }
        var after = PostPlacement.FormatDistance(Measured(distance, from, to));
        // Only a label equal to the formatted old measure is replaced. A label the user typed
        // stays, and the hint points this out.
        if (distance.Label == before) distance.Label = after;

        SavePlan();
        RefreshMap();
        // An empty via list means the entry follows the shortest road path again.
        SetHint(distance.Via.Count == 0
            ? $"Strecke wieder auf dem kürzesten Weg: {after}."
            : distance.Label == after
                ? $"Strecke geändert: {after}."
                : $"Strecke geändert: {after} – die eigene Beschriftung „{distance.Label}“ bleibt.");
    }

    /// <summary>Ein Ende des Eintrags wird gezogen: auf einem anderen Pfosten oder irgendwohin.</summary>
    private void MoveDistanceEnd(Guid id, bool isFrom, Guid? postId, GeoPoint point)
    {
        if (_plan?.Distances.FirstOrDefault(d => d.Id == id) is not { } distance) return;
        if (MeasureEndOf(distance.FromPostId, distance.FromPoint) is not { } from) return;
        if (MeasureEndOf(distance.ToPostId, distance.ToPoint) is not { } to) return;
        // A drop on a post that MeasureEndOf can resolve binds the end to that post. Any other
        // drop becomes a free point without a way id.
        var target = postId is { } dropPostId && MeasureEndOf(dropPostId, null) is { } end
            ? end
            : new MeasureEnd(null, point, null);
        // The check compares only post ids, so free points at the same position as the other end
        // are not rejected here.
        var other = isFrom ? to : from;
        // Ein Ende außerhalb des Plangebiets oder auf dem Pfosten des anderen Endes ergäbe
        // kein sinnvolles Maß.
        if (!IsInPlanningArea(target.Position) || (target.PostId is { } targetId && targetId == other.PostId))
        { RefreshMap(); return; }

        var before = PostPlacement.FormatDistance(Measured(distance, from, to));
        if (isFrom)
        {
            // Same encoding as in AddDistance: either a post id or a fixed point.
            distance.FromPostId = target.PostId ?? Guid.Empty;
            distance.FromPoint = target.PostId is null ? target.Position : null;
            // The local end is replaced so the new measure uses the moved end.
            from = target;
        }
        else
        {
            distance.ToPostId = target.PostId ?? Guid.Empty;
            distance.ToPoint = target.PostId is null ? target.Position : null;
            to = target;
        }
        var after = PostPlacement.FormatDistance(Measured(distance, from, to));
        if (distance.Label == before) distance.Label = after;

        SavePlan();
        RefreshMap();
        SetHint(distance.Label == after
            ? $"Maß neu gemessen: {after}."
            : $"Maß neu gemessen: {after} – die eigene Beschriftung „{distance.Label}“ bleibt.");
    }

    /// <summary>Ändert einen Eintrag und speichert den Plan.</summary>
    private void ChangeDistance(Guid id, Action<DistanceAnnotation> change)
    {
        if (_plan?.Distances.FirstOrDefault(d => d.Id == id) is not { } distance) return;
        // The delegate changes the entry as it likes; the measure and label are not recomputed
        // here.
        change(distance);
        SavePlan();
        RefreshMap();
    }

    private void EditDistance(Guid id)
    {
        if (_plan?.Distances.FirstOrDefault(d => d.Id == id) is not { } distance) return;
        if (MeasureEndOf(distance.FromPostId, distance.FromPoint) is not { } from) return;
        if (MeasureEndOf(distance.ToPostId, distance.ToPoint) is not { } to) return;
        var (road, beeline) = Distances(distance, from, to);
        // Edit returns either the delete flag, or new values, or neither when the dialog is
        // cancelled. In the last case nothing is saved.
        var (ask, delete) = DistanceDialog.Edit(this, road, beeline, distance.AlongRoad, distance.Label);
        if (delete) _plan.Distances.Remove(distance);
        else if (ask is not null)
        {
            distance.Label = ask.Label;
            distance.AlongRoad = ask.AlongRoad;
        }
        else return;
        SavePlan();
        RefreshMap();
    }

    /// <summary>Neues Maß eines (auszuwählenden) Bezugspfostens zum ausgewählten Pfosten.</summary>
    private void StartRelativeOffset()
    {
        if (SelectedPost is null || _plan?.Posts.Count < 2)
        {
            SetHint("Zum Versetzen wird ein zweiter Pfosten als Bezug benötigt.");
            return;
        }
        StartPick(PickPurpose.OffsetReference, "Relativ versetzen: Bezugspfosten anklicken (Esc bricht ab)");
    }

    private void OffsetRelativeTo(Guid referenceId)
    {
        if (SelectedPost is not { } post) return;
        if (_plan?.Posts.FirstOrDefault(p => p.Id == referenceId) is not { } reference) return;

        // The current road and beeline distances from the reference to the selected post are
        // passed to the dialog.
        var (road, beeline) = Distances(reference, post);
        // The dialog gets the name of the reference's road; it is null without roads or without a
        // snapped road.
        var referenceName = _roads?.SnappedRoad(reference.Position, reference.AlignedWayId)?.DisplayName;
        var dialog = RelativeOffsetDialog.Ask(this, road, beeline, referenceName);
        if (dialog is null) return;

        // The beeline branch also runs when the user asks for along-road but no road network is
        // loaded.
        if (!dialog.AlongRoad || _roads is null)
        {
            var projection = _roads?.Projection ?? new LocalProjection(reference.Position.Lat, reference.Position.Lon);
            ModifyPost(post.Id, p =>
            {
                p.Position = PostPlacement.OffsetBeeline(reference.Position, p.Position, dialog.Distance, projection);
                // Die Richtung ist jetzt selbst bestimmt; eine alte Straßenausrichtung gilt nicht mehr.
                p.AlignedWayId = null;
            });
            SetHint($"Pfosten {dialog.Distance:0} m Luftlinie vom Bezugspfosten gesetzt.");
            return;
        }

        // Zielpunkt entlang derselben Straße vom Bezugspfosten aus; ausgerichtet wird wie beim
        // Ausrichten an der Straße.
        var roadProjection = _roads.Projection;
        // The target point lies the chosen distance from the reference along the same street. The
        // current position and both way ids are passed to the search.
        var target = _roads.PointAtRoadDistanceOnSameStreet(
            reference.Position, dialog.Distance, post.Position, reference.AlignedWayId, post.AlignedWayId);
        if (target is null)
        {
            // When no point is found the post stays where it is.
            MessageBox.Show(this, $"In {dialog.Distance:0} m Entfernung entlang der Straße wurde kein Punkt gefunden.",
                "Relativ versetzen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The vector runs from the target to the reference, so its bearing points back toward the
        // reference.
        var away = roadProjection.ToLocal(reference.Position) - roadProjection.ToLocal(target.Point);
        var chosen = away.Bearing;
        var roadBearing = target.SegmentBearing;
        // Of the road bearing and its opposite, the one within 90 degrees of the direction to the
        // reference becomes the sign normal. Example: road bearing 30 and away bearing 200 differ
        // by 170, so the normal is 210.
        var signNormal = Angles.Difference(roadBearing, chosen) <= 90 ? roadBearing : roadBearing + 180;
        // A point off the target at bearing signNormal + 90 is handed to AlignToRoad as the
        // sign-side position.
        var signGeo = roadProjection.ToGeo(roadProjection.ToLocal(target.Point) + Vec.FromBearing(signNormal + 90));
        // The post's own side offset takes precedence over the default. It is stored back into the
        // post together with the new way id.
        var offset = post.SideOffsetM ?? _settings.DefaultSideOffsetM;
        var placement = PostPlacement.AlignToRoad(signGeo, signNormal, target, offset, roadProjection);
        ModifyPost(post.Id, p =>
        {
            p.Position = placement.Position;
            p.RotationDeg = placement.RotationDeg;
            p.AlignedWayId = target.Road.WayId;
            p.SideOffsetM = offset;
        });
        SetHint($"Pfosten {dialog.Distance:0} m entlang {target.Road.DisplayName} vom Bezugspfosten gesetzt.");
    }

    /// <summary>Schaltet das magnetische Platzieren an und aus – eine einzige Magnet-Einstellung.</summary>
    private void MagnetButton_Click(object sender, RoutedEventArgs e)
    {
        // The toggle state is saved to the settings at once.
        _settings.MagnetEnabled = MagnetButton.IsChecked == true;
        _settingsStore.Save(_settings);
        SetHint(_settings.MagnetEnabled
            ? "Magnetisch platzieren an: Pfosten rasten an Einmündungsecken und am Fahrbahnrand ein (Alt gedrückt = frei)."
            : "Magnetisch platzieren aus: Pfosten werden frei gesetzt (Alt gedrückt = magnetisch).");
    }

    /// <summary>Ob Snapping für einen Setzvorgang gilt: <see cref="UserSettings.MagnetEnabled"/>,
    /// Alt kehrt es um.</summary>
    private bool MagnetActive(bool alt) => _roads is not null && _settings.MagnetEnabled ^ alt;

    /// <summary>Zu rastender Ort unter einem Kartenpunkt; <c>null</c>, wenn der Magnet nicht greift
    /// oder kein Ort im Radius liegt. Der Radius entspricht <see cref="SnapRadiusPx"/> Bildpunkten
    /// beim aktuellen Zoom, begrenzt auf 1 bis 40 m. <paramref name="sideOffsetM"/> ersetzt den
    /// Standard-Seitenabstand.</summary>
    private SnapResult? SnapAt(GeoPoint point, bool alt, double? sideOffsetM = null)
    {
        if (!MagnetActive(alt)) return null;
        // This gives Web Mercator metres per pixel: the equatorial circumference times
        // cos(latitude), divided by 512 · 2^zoom. Example: at latitude 0 and zoom 17, 40075016.686
        // / 67108864 ≈ 0.597 m per pixel.
        var metersPerPixel = MetersPerPixel(point.Lat);
        var radius = Math.Clamp(SnapRadiusPx * metersPerPixel, 1, 40);
        // _roads is non-null here, because MagnetActive returns false without roads.
        return _roads!.SnapPost(point, radius, sideOffsetM ?? _settings.DefaultSideOffsetM);
    }

    /// <summary>Pointer in der Karte bewegt: zeigt unter aktivem Magneten den einrastenden Ort.</summary>
    private void OnPointerMoved(double lat, double lon, double zoom, bool alt)
    {
        // The zoom is kept in _pointerZoom, which SnapAt reads to turn the pixel radius into
        // metres.
        _pointerZoom = zoom;
        var snap = SnapAt(new GeoPoint(lat, lon), alt);
        // Without a snap the marker and its label are cleared. A corner and a road edge get
        // different labels.
        _map.ShowSnap(snap?.Point, snap is null ? null
            : snap.Kind == SnapKind.Corner ? $"Ecke · {snap.RoadName}"
            : $"Fahrbahnrand · {snap.RoadName}");
    }

    private void HideSnap() => _map.ShowSnap(null);

    /// <summary>Übernimmt das Einrast-Ergebnis in einen Pfosten. Mit Schildern übernimmt er die
    /// Drehung des Fangs (<see cref="SnapResult.RotationDeg"/>), ohne richtet er sich später am
    /// ersten Schild aus.</summary>
    private static void ApplySnap(SignPost post, SnapResult snap, double sideOffsetM)
    {
        // Position, way and side offset are always taken from the snap.
        post.Position = snap.Point;
        post.AlignedWayId = snap.WayId;
        post.SideOffsetM = sideOffsetM;
        // Only a post with front or back signs takes the snap rotation. An empty post is marked to
        // align on its first sign instead.
        if (post.Signs.Count + post.BackSigns.Count > 0)
        {
            post.RotationDeg = snap.RotationDeg;
            post.AlignOnFirstSign = false;
        }
        else
        {
            post.AlignOnFirstSign = true;
        }
    }

    // --- Kartenpakete (IMapPackageHost) ----------------------------------------------

    Core.Licensing.LicenseState IMapPackageHost.LicenseState => _licenseState;

    string IMapPackageHost.MapsDirectory => AppPaths.Default.MapsDirectory;

    /// <summary>Spielt die Pakete ein; danach werden Straßennetz und Planungsgebiet neu geladen.</summary>
    public IReadOnlyList<MapInstallResult> InstallMapPackages(IReadOnlyList<string> files)
    {
        var results = files.Select(f => MapPackage.Install(f, AppPaths.Default.MapsDirectory)).ToList();
        ShowMaps();
        return results;
    }

    void IMapPackageHost.RemoveMapPackage(string regionKey)
    {
        MapPackage.Remove(AppPaths.Default.MapsDirectory, regionKey);
        ShowMaps();
    }

    private void OpenMapPackages(Window owner) => MapPackagesDialog.Open(owner, this);
}
