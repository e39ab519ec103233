/*
 * Tests road geometry on a small synthetic town: a local metre projection, finding roads near a
 * point, placing and snapping sign posts beside a road or into a junction corner, distances and
 * routes along the road graph, distance labels, and moving callout boxes off roads and other
 * signs. Coordinates are written in local metres and converted through At and Near with the
 * projection centred at 47.66/9.17, so the expected values read as plain east/north metres. Near
 * checks both axes against a tolerance of 5 cm unless a test loosens it.
 */
using Meltavo.VzPlan.Core.Geometry;
using Meltavo.VzPlan.Core.Plans;

namespace Meltavo.VzPlan.Core.Tests;

public class GeometryTests
{
    private static readonly LocalProjection Local = new(47.66, 9.17);

    /// <summary>Hauptstraße west–east through a T-junction with Bahnhofstraße running north,
    /// a footpath, and a street that joins nothing. Coordinates are metres east/north.</summary>
    private static RoadNetwork Town()
    {
        var points = new Dictionary<long, (double X, double Y)>
        {
            [1] = (-100, 0), [2] = (0, 0), [3] = (100, 0), [4] = (0, 100),
            [5] = (300, 300), [6] = (400, 300), [7] = (0, -500), [8] = (100, -500),
        };
        // Each node is stored as a geographic point, so RoadNetwork works on latitude and
        // longitude rather than on the metre values.
        var nodes = points.ToDictionary(p => p.Key, p => Local.ToGeo(new Vec(p.Value.X, p.Value.Y)));
        return new RoadNetwork(nodes, [
            (new Road(1, "residential", "Hauptstraße", null, false), [1, 2, 3]),
            (new Road(2, "residential", "Bahnhofstraße", null, false), [2, 4]),
            (new Road(3, "footway", null, null, false), [5, 6]),
            (new Road(4, "residential", "Seeweg", null, false), [7, 8]),
        ]);
    }

    private static GeoPoint At(double x, double y) => Local.ToGeo(new Vec(x, y));

    private static void Near(double x, double y, GeoPoint actual, double tolerance = 0.05)
    {
        var v = Local.ToLocal(actual);
        Assert.True(Math.Abs(v.X - x) < tolerance && Math.Abs(v.Y - y) < tolerance, $"({v.X:0.00}, {v.Y:0.00}) ≠ ({x}, {y})");
    }

    [Fact]
    public void ProjectionRoundTripsAndMeasuresMetres()
    {
        var point = new GeoPoint(47.7, 9.2);
        var back = Local.ToGeo(Local.ToLocal(point));

        Assert.Equal(point.Lat, back.Lat, 9);
        Assert.Equal(point.Lon, back.Lon, 9);
        // 0.001° of latitude is checked as 111.2 m, compared at zero decimals.
        Assert.Equal(111.2, Local.Distance(new GeoPoint(47.66, 9.17), new GeoPoint(47.661, 9.17)), 0);
    }

    [Fact]
    public void PostIsAlignedBesideTheNearestRoadOnItsOwnSide()
    {
        var roads = Town();
        // From 50/5 Hauptstraße is 5 m away and Bahnhofstraße along x = 0 is 50 m away, so only
        // one road lies within 20 m.
        var hit = Assert.Single(roads.FindNearbyRoads(At(50, 5), 20));
        Assert.Equal("Hauptstraße", hit.Road.DisplayName);

        var north = PostPlacement.AlignToRoad(At(50, 5), 0, hit, 1, roads.Projection);
        // The south post uses its own search result; the side of the road the post starts on
        // decides which edge it lands on and which way it turns.
        var south = PostPlacement.AlignToRoad(At(50, -5), 0, roads.FindNearbyRoads(At(50, -5), 20)[0], 1, roads.Projection);

        // Half width 2.75 m of a residential street plus 1 m side offset; the sign faces the road.
        Near(50, 3.75, north.Position);
        Assert.Equal(270, north.RotationDeg, 3);
        Near(50, -3.75, south.Position);
        Assert.Equal(90, south.RotationDeg, 3);
        // At 50/40 the nearest roads are 40 m and 50 m away, both beyond the 20 m radius.
        Assert.Empty(roads.FindNearbyRoads(At(50, 40), 20));
    }

    [Fact]
    public void SnapTakesTheJunctionCornerNearAJunctionAndTheRoadEdgeElsewhere()
    {
        var roads = Town();

        // 5/5 lies in the angle between Hauptstraße and Bahnhofstraße at node 2, so the post goes
        // to the corner 3.75 m from both roads, the same half width plus offset used for edges.
        var corner = roads.SnapPost(At(5, 5), 10, 1)!;
        var edge = roads.SnapPost(At(50, 8), 10, 1)!;

        Assert.Equal(SnapKind.Corner, corner.Kind);
        Near(3.75, 3.75, corner.Point, 0.2);
        Assert.Equal(SnapKind.Edge, edge.Kind);
        Assert.Equal((1L, "Hauptstraße"), (edge.WayId, edge.RoadName));
        Near(50, 3.75, edge.Point);
        // The footway lies only 10 m from 350/310, inside the 20 m radius, yet no snap is
        // returned.
        Assert.Null(roads.SnapPost(At(350, 310), 20, 1));
    }

    [Fact]
    public void DistanceFollowsTheRoads_ViaPointsLengthenIt_UnconnectedOrOffRoadGivesNone()
    {
        var roads = Town();

        // Worked route: 50 m east along Hauptstraße to the junction at 0/0, then 50 m north on
        // Bahnhofstraße, 100 m in all.
        Assert.Equal(100, roads.RoadDistance(At(-50, 2), At(2, 50))!.Value, 1);
        // Through the via point: 130 m east to 80/0, 80 m back to the junction, then 50 m north,
        // 260 m in all; the path must pass the via point.
        var route = roads.RoadRoute(At(-50, 0), [At(80, 0)], At(0, 50))!.Value;
        Assert.Equal(260, route.DistanceM, 1);
        Near(80, 0, route.Path.First(p => Local.ToLocal(p).X > 79));
        // Seeweg shares no node with Hauptstraße, so no route exists between them.
        Assert.Null(roads.RoadDistance(At(-50, 0), At(50, -500)));
        // The footway joins no other way, so a route to it fails even without via points.
        Assert.Null(roads.RoadRoute(At(-50, 0), [], At(350, 300)));
        // Relative offset by beeline keeps the direction and sets the distance.
        Near(21.21, 21.21, PostPlacement.OffsetBeeline(At(0, 0), At(10, 10), 30, Local), 0.1);
    }

    [Fact]
    public void DistancesAreLabelledInGermanSteps()
    {
        // Short distances land on multiples of 5 (87 → 85, 82.5 → 80), 432 lands on a multiple of
        // 10, and 1234 switches to kilometres with one decimal and a comma.
        Assert.Equal("85 m", PostPlacement.FormatDistance(87));
        Assert.Equal("80 m", PostPlacement.FormatDistance(82.5));
        Assert.Equal("430 m", PostPlacement.FormatDistance(432));
        Assert.Equal("1,2 km", PostPlacement.FormatDistance(1234));
    }

    [Fact]
    public void CalloutStaysWhenFree_MovesOffTheRoadAndOtherSigns_GivesUpBeyondReach()
    {
        var roads = Town();
        // Both boxes are 1 × 1 and point north; one sits on the Hauptstraße centre line, the other
        // 20 m north of it.
        var onRoad = new OrientedRect(roads.Projection.ToLocal(At(50, 0)), new Vec(0, 1), 1, 1);
        var free = new OrientedRect(roads.Projection.ToLocal(At(50, 20)), new Vec(0, 1), 1, 1);

        // A box already clear of roads, with no other boxes around, stays where it is: zero
        // offset.
        Assert.Equal(new Vec(0, 0), CalloutPlacement.FindOffset(free, roads.ClearanceToRoads, [], 1, 1, 10));
        var moved = CalloutPlacement.FindOffset(onRoad, roads.ClearanceToRoads, [], 1, 1, 10)!.Value;
        Assert.True(roads.ClearanceToRoads(onRoad.Shift(moved)) >= 1);
        // Clearance is negative for the box on the road, so the previous check shows that the move
        // really left the road.
        Assert.True(roads.ClearanceToRoads(onRoad) < 0);
        // Passing the box itself as an occupied box forces a move even though the roads are far
        // away.
        Assert.NotEqual(new Vec(0, 0), CalloutPlacement.FindOffset(free, roads.ClearanceToRoads, [free], 1, 1, 10));
        // Lowering the last argument from 10 to 2 leaves no acceptable offset for the box on the
        // road, so none is returned.
        Assert.Null(CalloutPlacement.FindOffset(onRoad, roads.ClearanceToRoads, [], 1, 1, 2));
    }
}
