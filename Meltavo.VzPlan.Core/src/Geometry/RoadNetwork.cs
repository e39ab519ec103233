/*
 * Builds a flat road model from geographic nodes and ways, then answers snapping, distance,
 * routing and equal-distance queries against it. The constructor projects the nodes around their
 * mean coordinate and splits each way into segments between consecutive distinct nodes. It puts
 * every segment into a 50 m grid and builds a compressed adjacency list of the driveable segments.
 * Queries take candidate segments from the grid and project the point onto them; network distances
 * come from a Dijkstra run seeded at both ends of the snapped segment. After construction nothing
 * changes the arrays or the grid; Load merges SQLite packages into one node dictionary and one way
 * list before constructing.
 */
using Meltavo.VzPlan.Core.Plans;
using Microsoft.Data.Sqlite;

namespace Meltavo.VzPlan.Core.Geometry;

/// <summary>
/// The drivable roads of the measurement area, projected into a local metre plane around the
/// network's centroid (<see cref="LocalProjection"/>): straight segments (one per ordered node
/// pair) in a uniform grid, a projector, and a routing graph. All lengths it reports are metres.
/// </summary>
public sealed class RoadNetwork
{
    /// <summary>
    /// Grid cell edge in metres. A segment is filed in every cell its bounding box touches, so a
    /// diagonal segment from (10,10) to (120,30) lands in cells (0,0), (1,0) and (2,0).
    /// </summary>
    private const double CellSize = 50;

    /// <summary>
    /// Local positions indexed in first-seen order; only nodes referenced by some way that reaches
    /// this constructor get an entry.
    /// </summary>
    private readonly Vec[] _nodes;
    private readonly Road[] _roads;
    /// <summary>
    /// Parallel arrays: segment i runs from node _segFrom[i] to node _segTo[i] and belongs to road
    /// _segRoad[i].
    /// </summary>
    private readonly int[] _segFrom;
    private readonly int[] _segTo;
    private readonly int[] _segRoad;
    /// <summary>
    /// Maps a cell (Cell(x), Cell(y)) to the indices of the segments whose bounding box touches it.
    /// </summary>
    private readonly Dictionary<(int, int), List<int>> _grid = new();

    // Adjacency list for shortest-path queries over the road graph: the segments at node `i`
    // occupy _adjSeg[_adjStart[i]..._adjStart[i + 1]].
    private readonly int[] _adjStart;
    private readonly int[] _adjSeg;

    /// <summary>The projection tying the geographic input frame to this network's local plane.</summary>
    public LocalProjection Projection { get; }

    public int RoadCount => _roads.Length;

    /// <summary>The road for an OSM way id, or null. Linear — for resolving snap results, not hot loops.</summary>
    public Road FindRoad(long wayId) => _roads.FirstOrDefault(r => r.WayId == wayId);

    /// <summary>
    /// A node shared by several ways becomes one vertex, which is what joins the ways at junctions.
    /// Node ids missing from nodes split a way rather than bridging the gap.
    /// </summary>
    public RoadNetwork(IReadOnlyDictionary<long, GeoPoint> nodes,
        IEnumerable<(Road Road, IReadOnlyList<long> NodeIds)> ways)
    {
        // Project around this network's own centroid.
        var origin = nodes.Count == 0
            ? new GeoPoint(0, 0)
            : new GeoPoint(nodes.Values.Average(n => n.Lat), nodes.Values.Average(n => n.Lon));
        // With no nodes the origin falls back to (0,0). The average also counts nodes that no way
        // uses.
        Projection = new LocalProjection(origin.Lat, origin.Lon);

        // Node id to index in localPoints; the projection happens once per id, however many ways
        // share it.
        var projected = new Dictionary<long, int>(nodes.Count);
        var localPoints = new List<Vec>(nodes.Count);
        var roadList = new List<Road>();
        var segFrom = new List<int>();
        var segTo = new List<int>();
        var segRoad = new List<int>();

        foreach (var (road, nodeIds) in ways)
        {
            // Taken before Add, so it equals the road's index in _roads. A road is kept even if
            // none of its node pairs yields a segment.
            var roadIndex = roadList.Count;
            roadList.Add(road);
            int? previous = null;
            foreach (var id in nodeIds)
            {
                if (!nodes.TryGetValue(id, out var geo))
                {
                    previous = null; // missing node: the way breaks here, never substitute
                    continue;
                }
                if (!projected.TryGetValue(id, out var local))
                {
                    local = localPoints.Count;
                    projected[id] = local;
                    localPoints.Add(Projection.ToLocal(geo));
                }
                // The a != local check skips a repeated id: ids [5, 5, 7] give the single segment
                // 5→7.
                if (previous is { } a && a != local)
                {
                    segFrom.Add(a);
                    segTo.Add(local);
                    segRoad.Add(roadIndex);
                }
                previous = local;
            }
        }

        _nodes = localPoints.ToArray();
        _roads = roadList.ToArray();
        _segFrom = segFrom.ToArray();
        _segTo = segTo.ToArray();
        _segRoad = segRoad.ToArray();

        // The grid is filled after the arrays exist, because AddToGrid reads node positions
        // through the segment arrays.
        for (var i = 0; i < _segFrom.Length; i++) AddToGrid(i);

        // CSR adjacency over driveable segments only (dead-end footpaths/steps/paths/cycleways
        // don't route cars), built in two passes: count degrees, prefix-sum, then fill.
        var degree = new int[_nodes.Length + 1];
        // Each driveable segment counts at both of its ends. Neither direction nor the road's
        // oneway flag is consulted, so routing may traverse any driveable segment either way.
        for (var i = 0; i < _segFrom.Length; i++)
            if (_roads[_segRoad[i]].IsDriveable) { degree[_segFrom[i]]++; degree[_segTo[i]]++; }
        // Prefix sum: degrees [2, 1, 3] give _adjStart [0, 2, 3, 6], so node 2's segments sit at
        // _adjSeg[3..6].
        _adjStart = new int[_nodes.Length + 1];
        for (var i = 0; i < _nodes.Length; i++)
            _adjStart[i + 1] = _adjStart[i] + degree[i];
        // The total is twice the number of driveable segments.
        _adjSeg = new int[_adjStart[^1]];
        // A per-node write cursor, cloned so that _adjStart keeps the start offsets.
        var fill = (int[])_adjStart.Clone();
        for (var i = 0; i < _segFrom.Length; i++)
            if (_roads[_segRoad[i]].IsDriveable)
            {
                _adjSeg[fill[_segFrom[i]]++] = i;
                _adjSeg[fill[_segTo[i]]++] = i;
            }
    }

    /// <summary>Reads the road network from a single extract package.</summary>
    public static RoadNetwork Load(string roadsFile) => Load(new[] { roadsFile });

    /// <summary>
    /// Reads the road network from extract packages. Ways repeated across packages are taken
    /// once, from the first package that has them.
    /// </summary>
    public static RoadNetwork Load(IEnumerable<string> roadsFiles)
    {
        var nodes = new Dictionary<long, GeoPoint>();
        var ways = new List<(Road, IReadOnlyList<long>)>();
        // The key combines the way id with the first node and the node count, so the same id with
        // a different node list in another package is kept twice.
        var seenWays = new HashSet<(long WayId, long FirstNode, int NodeCount)>();
        foreach (var file in roadsFiles)
            foreach (var way in ReadPackage(file, nodes))
                if (seenWays.Add((way.Road.WayId, way.NodeIds[0], way.NodeIds.Count)))
                    ways.Add(way);
        return new RoadNetwork(nodes, ways);
    }

    // The package is opened read-only and without pooling: it is only ever read here.
    private static List<(Road Road, IReadOnlyList<long> NodeIds)> ReadPackage(
        string roadsFile, Dictionary<long, GeoPoint> nodes)
    {
        var builder = new SqliteConnectionStringBuilder
            { DataSource = roadsFile, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var conn = new SqliteConnection(builder.ConnectionString);
        conn.Open();

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT id, lat, lon FROM nodes";
            using var reader = cmd.ExecuteReader();
            // Node coordinates share one dictionary, so a node id found in a later package
            // overwrites the earlier position. For nodes the last package wins, for ways the
            // first.
            while (reader.Read())
                nodes[reader.GetInt64(0)] = new GeoPoint(reader.GetDouble(1), reader.GetDouble(2));
        }

        var roads = new Dictionary<long, Road>();
        using (var cmd = conn.CreateCommand())
        {
            // The fifth Road argument is true when the oneway column is "yes", "1" or "-1", or
            // when the highway value is "motorway".
            cmd.CommandText = "SELECT id, highway, name, ref, oneway FROM ways";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                roads[reader.GetInt64(0)] = new Road(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    N(2), N(3),
                    N(4) is "yes" or "1" or "-1" || reader.GetString(1) == "motorway");

            // Maps SQL NULL to null. It is a local function, so it can be used above its
            // declaration and captures the current reader.
            string? N(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
        }

        var refs = new Dictionary<long, List<long>>();
        using (var cmd = conn.CreateCommand())
        {
            // The ORDER BY ensures each way's node list comes out in sequence order.
            cmd.CommandText = "SELECT way_id, node_id FROM way_nodes ORDER BY way_id, seq";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var wayId = reader.GetInt64(0);
                if (!refs.TryGetValue(wayId, out var list)) refs[wayId] = list = new List<long>();
                list.Add(reader.GetInt64(1));
            }
        }

        // References to ways with no row in the ways table are dropped, as are ways with fewer
        // than two references. Ways without any references never appear at all.
        return refs
            .Where(w => roads.ContainsKey(w.Key) && w.Value.Count >= 2)
            .Select(w => (roads[w.Key], (IReadOnlyList<long>)w.Value))
            .ToList();
    }

    private void AddToGrid(int segment)
    {
        var a = _nodes[_segFrom[segment]];
        var b = _nodes[_segTo[segment]];
        // Cell range of the segment's bounding box, inclusive at both ends.
        var minX = Cell(Math.Min(a.X, b.X));
        var maxX = Cell(Math.Max(a.X, b.X));
        var minY = Cell(Math.Min(a.Y, b.Y));
        var maxY = Cell(Math.Max(a.Y, b.Y));
        for (var cx = minX; cx <= maxX; cx++)
            for (var cy = minY; cy <= maxY; cy++)
            {
                if (!_grid.TryGetValue((cx, cy), out var bucket)) _grid[(cx, cy)] = bucket = new List<int>();
                bucket.Add(segment);
            }
    }

    /// <summary>
    /// Floor, not truncation, keeps negative coordinates in the right cell: -1 m gives -0.02, which
    /// floors to cell -1, whereas a cast would give 0.
    /// </summary>
    private static int Cell(double v) => (int)Math.Floor(v / CellSize);

    /// <summary>
    /// Returns each segment at most once, from all cells covering the square of half-side radius
    /// around p. The results can lie farther than radius, so callers check distance themselves. The
    /// iterator is lazy and runs again on each enumeration.
    /// </summary>
    private IEnumerable<int> SegmentsNear(Vec p, double radius)
    {
        var seen = new HashSet<int>();
        for (var cx = Cell(p.X - radius); cx <= Cell(p.X + radius); cx++)
            for (var cy = Cell(p.Y - radius); cy <= Cell(p.Y + radius); cy++)
                if (_grid.TryGetValue((cx, cy), out var bucket))
                    foreach (var s in bucket)
                        if (seen.Add(s)) yield return s;
    }

    /// <summary>Projects a point onto a segment; returns the parameter t∈[0,1] and the foot.</summary>
    private (double T, Vec Foot) Project(int s, Vec p)
    {
        var a = _nodes[_segFrom[s]];
        var ab = _nodes[_segTo[s]] - a;
        // Clamping keeps the foot on the segment, and the Math.Max guards against two distinct
        // nodes with the same position. Example: a=(0,0), b=(10,0), p=(4,3) gives t=0.4 and foot
        // (4,0); p=(-5,2) clamps to t=0 and foot a.
        var t = Math.Clamp((p - a).Dot(ab) / Math.Max(ab.Dot(ab), 1e-12), 0, 1);
        return (t, a + ab * t);
    }

    private double SegmentLength(int s) => (_nodes[_segTo[s]] - _nodes[_segFrom[s]]).Length;
    private double SegmentBearing(int s) => (_nodes[_segTo[s]] - _nodes[_segFrom[s]]).Bearing;

    /// <summary>
    /// Nearest points on roads within the radius — one per distinct street, sorted by
    /// distance.
    /// </summary>
    public IReadOnlyList<RoadHit> FindNearbyRoads(GeoPoint point, double radiusM)
    {
        // Non-driveable roads are included. Each GroupKey keeps only its closest segment, and the
        // hit's bearing is that segment's from→to direction.
        var p = Projection.ToLocal(point);
        return SegmentsNear(p, radiusM)
            .Select(s =>
            {
                var proj = Project(s, p);
                return (Segment: s, Foot: proj.Foot, Distance: (proj.Foot - p).Length);
            })
            .Where(x => x.Distance <= radiusM)
            .GroupBy(x => _roads[_segRoad[x.Segment]].GroupKey)
            .Select(g => g.MinBy(x => x.Distance))
            .OrderBy(x => x.Distance)
            .Select(x => new RoadHit(
                _roads[_segRoad[x.Segment]],
                Projection.ToGeo(x.Foot),
                x.Distance,
                SegmentBearing(x.Segment)))
            .ToList();
    }

    /// <summary>
    /// The foot of the point's perpendicular on the way <paramref name="wayId"/> within the
    /// radius, or null when that way has no segment nearby.
    /// </summary>
    public RoadHit? NearestOnRoad(GeoPoint point, long wayId, double radiusM = 100)
    {
        // The radius only selects grid cells, and no distance check follows. The foot returned can
        // therefore lie somewhat beyond radiusM.
        var p = Projection.ToLocal(point);
        var candidates = SegmentsNear(p, radiusM)
            .Where(s => _roads[_segRoad[s]].WayId == wayId)
            .Select(s =>
            {
                var (_, foot) = Project(s, p);
                return (Segment: s, Foot: foot);
            })
            .ToList();
        if (candidates.Count == 0) return null;
        var best = candidates.MinBy(x => (x.Foot - p).Length);
        return new RoadHit(
            _roads[_segRoad[best.Segment]],
            Projection.ToGeo(best.Foot),
            (best.Foot - p).Length,
            SegmentBearing(best.Segment));
    }

    // Service roads and tracks count as this much farther away when snapping to a road.
    private const double MinorRoadPenaltyM = 25;
    /// <summary>
    /// Bounds in degrees on the counterclockwise gap between adjacent arms in SnapToCorner; nearly
    /// straight-through and nearly doubled-back arm pairs form no corner.
    /// </summary>
    private const double MinCornerAngle = 20, MaxCornerAngle = 160;

    /// <summary>A point snapped onto a driveable segment: its index and the parameter t∈[0,1].</summary>
    private readonly record struct Snap(int Segment, double T);

    /// <summary>
    /// The nearest driveable segment within the radius. A segment of the preferred way wins
    /// over any other; otherwise the distance decides, with service roads and tracks
    /// penalised by <see cref="MinorRoadPenaltyM"/>.
    /// </summary>
    private Snap? SnapToDriveable(Vec p, long? preferredWayId = null, double radius = 60)
        => SegmentsNear(p, radius)
            .Where(s => _roads[_segRoad[s]].IsDriveable)
            .Select(s => (Segment: s, T: Project(s, p).T, Distance: (Project(s, p).Foot - p).Length, Road: _roads[_segRoad[s]]))
            .Where(x => x.Distance <= radius)
            .OrderBy(x => x.Road.WayId == preferredWayId ? 0 : 1)
            .ThenBy(x => x.Distance + (x.Road.Highway is "service" or "track" ? MinorRoadPenaltyM : 0))
            .Select(x => (Snap?)new Snap(x.Segment, x.T))
            .FirstOrDefault();

    /// <summary>The driveable road nearest to a point, or null when none is within reach.</summary>
    public Road? SnappedRoad(GeoPoint point, long? preferredWayId = null)
        => SnapToDriveable(Projection.ToLocal(point), preferredWayId) is { } s ? _roads[_segRoad[s.Segment]] : null;

    /// <summary>
    /// Network distance from a snapped point to every node reachable within
    /// <paramref name="maxDistance"/>, over driveable segments (Dijkstra).
    /// </summary>
    private double[] ShortestDistances(Snap start, double maxDistance, int[]? previous = null)
    {
        // Nodes never reached keep +∞, which callers test with double.IsInfinity.
        var dist = new double[_nodes.Length];
        Array.Fill(dist, double.PositiveInfinity);
        var queue = new PriorityQueue<int, double>();

        // Lazy deletion: a node can be enqueued several times, and only the entry with its current
        // best distance counts. previous, when given, records the node each distance came from.
        void Relax(int node, double g, int from)
        {
            if (g >= dist[node]) return;
            dist[node] = g;
            if (previous != null) previous[node] = from;
            queue.Enqueue(node, g);
        }

        // The search starts at both ends of the snapped segment, charged with the partial length
        // to each. Example: a 100 m segment with T=0.3 seeds the from-node at 30 m and the to-node
        // at 70 m. The -1 marks these as path roots for RoadPath.
        var fromLength = SegmentLength(start.Segment);
        Relax(_segFrom[start.Segment], start.T * fromLength, -1);
        Relax(_segTo[start.Segment], (1 - start.T) * fromLength, -1);
        while (queue.TryDequeue(out var n, out var d))
        {
            // Skips stale queue entries and stops expanding past maxDistance. One relaxation can
            // still set neighbours up to a segment length beyond the limit, so callers compare
            // against it again.
            if (d > dist[n] || d > maxDistance) continue;
            for (var i = _adjStart[n]; i < _adjStart[n + 1]; i++)
            {
                var s = _adjSeg[i];
                // Moves to the segment's other end, since adjacency lists hold each segment at
                // both of its nodes.
                Relax(_segFrom[s] == n ? _segTo[s] : _segFrom[s], d + SegmentLength(s), n);
            }
        }
        return dist;
    }

    /// <summary>
    /// Network distance between two points along the road, or null when either is off-road or
    /// there is no connection within <paramref name="maxDistance"/>. Each point is snapped to
    /// its nearest driveable segment (opt. biased toward a preferred way); ways are modelled as
    /// centrelines, so crossing between a way's two sides is not counted.
    /// </summary>
    public double? RoadDistance(GeoPoint from, GeoPoint to,
        long? fromWayId = null, long? toWayId = null, double maxDistance = 20_000)
    {
        if (SnapToDriveable(Projection.ToLocal(from), fromWayId) is not { } a) return null;
        if (SnapToDriveable(Projection.ToLocal(to), toWayId) is not { } b) return null;
        // On a shared segment the distance is taken straight along it: T 0.2 and 0.7 on a 40 m
        // segment give 20 m, and no route through the network is tried.
        if (a.Segment == b.Segment) return Math.Abs(a.T - b.T) * SegmentLength(a.Segment);

        var dist = ShortestDistances(a, maxDistance);
        var len = SegmentLength(b.Segment);
        // The target can be reached through either end of its segment. Example: ends at 120 m and
        // 90 m, len 50, T=0.4 give min(120+20, 90+30) = 120 m.
        var best = Math.Min(dist[_segFrom[b.Segment]] + b.T * len,
                            dist[_segTo[b.Segment]] + (1 - b.T) * len);
        return double.IsInfinity(best) || best > maxDistance ? null : best;
    }

    /// <summary>
    /// The route along the road from one point through the via points to another, with its
    /// length. Null when any point is off-road or a leg is unreachable within the limit.
    /// </summary>
    public (IReadOnlyList<GeoPoint> Path, double DistanceM)? RoadRoute(GeoPoint from,
        IReadOnlyList<GeoPoint> via, GeoPoint to, long? fromWayId = null, long? toWayId = null)
    {
        // The stops are visited in order, and each consecutive pair forms one leg.
        List<GeoPoint> stops = [from, .. via, to];
        var path = new List<GeoPoint>();
        var distance = 0.0;
        for (var i = 0; i < stops.Count - 1; i++)
        {
            // The preferred way ids apply only to the very first stop and the very last stop.
            var route = RoadPath(stops[i], stops[i + 1], i == 0 ? fromWayId : null,
                i == stops.Count - 2 ? toWayId : null);
            // Each leg is snapped and searched twice, once for the polyline and once for its
            // length. RoadPath uses its default 20 km limit.
            if (route == null || RoadDistance(stops[i], stops[i + 1],
                    i == 0 ? fromWayId : null, i == stops.Count - 2 ? toWayId : null) is not { } legDistance)
                return null;
            // Each later leg starts at the foot the previous leg ended on, since both snap the
            // same stop with no preferred way, so that point is skipped.
            path.AddRange(path.Count == 0 ? route : route.Skip(1));
            distance += legDistance;
        }
        return (path, distance);
    }

    /// <summary>
    /// The polyline along the road between two points: from the first snap foot through the
    /// nodes of the shortest connection to the second snap foot. Null when either point is
    /// off-road or the connection is longer than <paramref name="maxDistance"/>.
    /// </summary>
    public IReadOnlyList<GeoPoint>? RoadPath(GeoPoint from, GeoPoint to,
        long? fromWayId = null, long? toWayId = null, double maxDistance = 20_000)
    {
        if (SnapToDriveable(Projection.ToLocal(from), fromWayId) is not { } a) return null;
        if (SnapToDriveable(Projection.ToLocal(to), toWayId) is not { } b) return null;

        // The position at parameter T along the snapped segment.
        Vec PointOf(Snap snap) =>
            _nodes[_segFrom[snap.Segment]] + (_nodes[_segTo[snap.Segment]] - _nodes[_segFrom[snap.Segment]]) * snap.T;

        var path = new List<Vec> { PointOf(a) };
        // On a shared segment the path is just the two feet.
        if (a.Segment != b.Segment)
        {
            // the shortest route from a to b along the road
            var previous = new int[_nodes.Length];
            // previous is written only for nodes that were relaxed. Backtracking starts from a
            // reached node and stops at a seed end, whose previous is -1.
            var dist = ShortestDistances(a, maxDistance, previous);
            var len = SegmentLength(b.Segment);
            var viaFrom = dist[_segFrom[b.Segment]] + b.T * len;
            var viaTo = dist[_segTo[b.Segment]] + (1 - b.T) * len;
            if (double.IsInfinity(Math.Min(viaFrom, viaTo)) || Math.Min(viaFrom, viaTo) > maxDistance) return null;
            var route = new List<Vec>();
            // Starts from whichever end of b's segment gives the shorter total, then walks back
            // until previous is -1, at an end of a's segment.
            for (var n = viaFrom <= viaTo ? _segFrom[b.Segment] : _segTo[b.Segment]; n >= 0; n = previous[n])
                route.Add(_nodes[n]);
            // The walk collects nodes target-first, so the list is reversed before going between
            // the two feet.
            route.Reverse();
            path.AddRange(route);
        }
        path.Add(PointOf(b));
        // Converted back to geographic points only at the end; all path building is done in the
        // local plane.
        return path.Select(Projection.ToGeo).ToList();
    }

    /// <summary>
    /// The point <paramref name="distance"/> metres from <paramref name="reference"/> by
    /// road that best fits <paramref name="post"/>: of the candidates from
    /// <see cref="PointsAtRoadDistance"/>, one on the post's own street first, then one on
    /// the reference's street, and among equals the one closest to the post.
    /// </summary>
    public RoadHit? PointAtRoadDistanceOnSameStreet(
        GeoPoint reference, double distance, GeoPoint post,
        long? referenceWayId = null, long? postWayId = null)
    {
        // The streets are resolved only after hits are found, so an empty result costs no extra
        // snapping.
        var hits = PointsAtRoadDistance(reference, distance, referenceWayId);
        if (hits.Count == 0) return null;
        // Computed only now: SnappedRoad does its own grid work, and the hit path never needed it.
        var postStreet = SnappedRoad(post, postWayId)?.GroupKey;
        var referenceStreet = SnappedRoad(reference, referenceWayId)?.GroupKey;
        var postLocal = Projection.ToLocal(post);
        // Preference is 0 when a hit is on both streets, 1 on the post's only, 2 on the
        // reference's only and 3 on neither. Tuples compare element by element, so distance to the
        // post only breaks ties.
        return hits.MinBy(h => (
            Preference: (h.Road.GroupKey == postStreet ? 0 : 2) + (h.Road.GroupKey == referenceStreet ? 0 : 1),
            Distance: (Projection.ToLocal(h.Point) - postLocal).Length));
    }

    /// <summary>
    /// Every point at <paramref name="distance"/> metres from a point, measured along the
    /// road network over driveable segments. Points closer than a metre to one already found
    /// count once, so a node on the radius is not reported once per connected segment.
    /// </summary>
    public IReadOnlyList<RoadHit> PointsAtRoadDistance(GeoPoint from, double distance, long? fromWayId = null)
    {
        if (SnapToDriveable(Projection.ToLocal(from), fromWayId) is not { } start)
            return [];

        // Dijkstra stops expanding at distance + 1 m, which is enough to know every node's
        // distance up to the requested one.
        var fromDistance = ShortestDistances(start, distance + 1);
        var startLength = SegmentLength(start.Segment);
        var hits = new List<RoadHit>();

        void Add(int hitSegment, Vec point)
        {
            // Drops a point within 1 m of one already kept. It checks every earlier hit, so the
            // cost grows with the square of the hit count.
            if (hits.Any(r => (Projection.ToLocal(r.Point) - point).Length < 1)) return;
            hits.Add(new RoadHit(
                _roads[_segRoad[hitSegment]],
                Projection.ToGeo(point),
                distance,
                SegmentBearing(hitSegment)));
        }

        // Every segment is scanned, not only those near the start, because the hits can lie
        // anywhere within the road distance.
        for (var segment = 0; segment < _segFrom.Length; segment++)
        {
            if (!_roads[_segRoad[segment]].IsDriveable) continue;
            var length = SegmentLength(segment);
            List<double> parameters = [];
            // The point reached through the from-end: with that end at 80 m, a 50 m segment and
            // distance 100 m, t = 20/50 = 0.4.
            if (fromDistance[_segFrom[segment]] <= distance
                    && distance < fromDistance[_segFrom[segment]] + length)
                parameters.Add((distance - fromDistance[_segFrom[segment]]) / length);
            // The same through the to-end, measured backwards: with that end at 90 m, t = 1 −
            // 10/50 = 0.8.
            if (fromDistance[_segTo[segment]] <= distance
                    && distance < fromDistance[_segTo[segment]] + length)
                parameters.Add(1 - (distance - fromDistance[_segTo[segment]]) / length);
            // On the start segment the target can lie inside it, reached without passing a node,
            // so both directions from start.T are tried.
            if (segment == start.Segment)
            {
                parameters.Add(start.T + distance / length);
                parameters.Add(start.T - distance / length);
            }
            foreach (var t in parameters.Where(t => t >= 0 && t <= 1))
            {
                // The shortest way to the candidate, over either end. A point found from the
                // longer side is then dropped by the 0.5 m check below.
                var measured = Math.Min(
                    fromDistance[_segFrom[segment]] + t * length,
                    fromDistance[_segTo[segment]] + (1 - t) * length);
                // On the start segment the direct run from the snapped point is also a route.
                // startLength equals length here.
                if (segment == start.Segment) measured = Math.Min(measured,
                    Math.Abs(t - start.T) * startLength);
                // Keep only points whose shortest road distance is the requested one.
                if (Math.Abs(measured - distance) > 0.5) continue;
                var segmentStart = _nodes[_segFrom[segment]];
                Add(segment, segmentStart + (_nodes[_segTo[segment]] - segmentStart) * t);
            }
        }
        return hits;
    }

    /// <summary>
    /// Service roads and tracks are left out of corner forming even though they are driveable.
    /// </summary>
    private static bool FormsCorners(Road road) => road.IsDriveable && road.Highway is not ("service" or "track");

    /// <summary>
    /// Snaps a requested post onto the road: onto a junction corner within reach when there
    /// is one, otherwise beside the nearest driveable road.
    /// </summary>
    public SnapResult? SnapPost(GeoPoint point, double radiusM, double sideOffsetM)
        => SnapToCorner(point, radiusM, sideOffsetM) ?? SnapToEdge(point, radiusM, sideOffsetM);

    /// <summary>
    /// A post at a junction: the corner between two adjacent arms, offset by each road's half
    /// width plus <paramref name="sideOffsetM"/>, nearest to the request within the radius.
    /// Of the two arms, the one whose edge line the request is nearest to is the crossed road;
    /// the post is aligned with it.
    /// </summary>
    private SnapResult? SnapToCorner(GeoPoint point, double radiusM, double sideOffsetM)
    {
        // The search is widened by 12 m plus the offset, because the corner sits beside the node
        // while the request is measured against the corner.
        var p = Projection.ToLocal(point);
        var search = radiusM + 12 + sideOffsetM;
        // Endpoints of nearby segments of any kind are taken as candidates; Arms keeps only the
        // corner-forming ones.
        var nodes = SegmentsNear(p, search).SelectMany(s => new[] { _segFrom[s], _segTo[s] }).Distinct();
        SnapResult? best = null;
        // Corners farther than radiusM never win, and a later corner at an equal distance replaces
        // the earlier one.
        var closest = radiusM;
        foreach (var node in nodes)
        {
            var arms = Arms(node);
            // Fewer than three corner-forming arms is not treated as a junction.
            if (arms.Count < 3) continue;
            for (var i = 0; i < arms.Count; i++)
            {
                var a = arms[i];
                // The modulo pairs the last arm with the first, closing the ring around the node.
                var b = arms[(i + 1) % arms.Count];

                // Counterclockwise gap from a to b in degrees. Example: a at 170°, b at −170°
                // gives (−340 + 360) % 360 = 20, exactly MinCornerAngle, so the corner is tested.
                var gap = (b.Angle - a.Angle + 360) % 360;
                if (gap < MinCornerAngle || gap > MaxCornerAngle) continue;
                if (Corner(node, a, b, sideOffsetM) is not { } corner) continue;

                var distance = (corner - p).Length;
                if (distance > closest) continue;

                // Compares the request's distance to a's offset edge line and to b's offset edge
                // line, the same lines Corner intersects. The nearer one's road becomes the
                // crossed road; a tie goes to a.
                var crossed = DistanceToLine(p, _nodes[node] + Perp(a.Direction) * (_roads[a.Road].HalfWidthM + sideOffsetM), a.Direction)
                    <= DistanceToLine(p, _nodes[node] - Perp(b.Direction) * (_roads[b.Road].HalfWidthM + sideOffsetM), b.Direction)
                    ? a : b;

                closest = distance;
                // The post stands on the corner, its rotation following the crossed road.
                var position = Projection.ToGeo(corner);
                var wayId = _roads[crossed.Road].WayId;
                // Uses NearestOnRoad's default 100 m radius around the corner. When no segment of
                // the crossed way is found, the rotation stays 0.
                var nearest = NearestOnRoad(position, wayId);
                var rotation = nearest != null ? PostPlacement.AlignToRoad(position, 0, nearest, sideOffsetM, Projection).RotationDeg : 0;
                best = new SnapResult(position, SnapKind.Corner, wayId, rotation, _roads[crossed.Road].DisplayName);
            }
        }
        return best;
    }

    private SnapResult? SnapToEdge(GeoPoint point, double radiusM, double sideOffsetM)
    {
        SnapResult? best = null;
        var bestScore = double.MaxValue;
        // The distance checked below is taken from the aligned position that AlignToRoad returns,
        // not from the road foot, so the road search reaches beyond radiusM.
        foreach (var hit in FindNearbyRoads(point, radiusM + 8 + sideOffsetM)
            .Where(h => h.Road.IsDriveable))
        {
            var placement = PostPlacement.AlignToRoad(point, 0, hit, sideOffsetM, Projection);
            var distance = Projection.Distance(placement.Position, point);
            if (distance > radiusM) continue;
            // Service roads and tracks count 3 m farther: a track hit at 5 m scores 8 and loses to
            // a street at 7 m.
            var score = distance + (hit.Road.Highway is "service" or "track" ? 3 : 0);
            // On equal scores the earlier hit stays, which is the closer one in FindNearbyRoads
            // order.
            if (score >= bestScore) continue;
            bestScore = score;
            best = new SnapResult(placement.Position, SnapKind.Edge, hit.Road.WayId, placement.RotationDeg, hit.Road.DisplayName);
        }
        return best;
    }

    /// <summary>Distance from the post frame to the nearest carriageway edge; negative on the road itself.</summary>
    public double ClearanceToRoads(OrientedRect rect)
    {
        // Searches 15 m beyond the larger half-extent of the rectangle.
        var search = Math.Max(rect.HalfLength, rect.HalfWidth) + 15;
        var clearance = double.MaxValue;
        foreach (var s in SegmentsNear(rect.Center, search))
        {
            var road = _roads[_segRoad[s]];
            if (road.IsDriveable)
                clearance = Math.Min(clearance, rect.DistanceTo(_nodes[_segFrom[s]], _nodes[_segTo[s]]) - road.HalfWidthM);
        }
        return clearance;
    }

    /// <summary>
    /// Road is an index into _roads, Direction a unit vector pointing away from the node, and Angle
    /// its direction in degrees in (−180, 180].
    /// </summary>
    private sealed record Arm(int Road, Vec Direction, double Angle);

    private List<Arm> Arms(int node)
    {
        var arms = new List<Arm>();
        for (var i = _adjStart[node]; i < _adjStart[node + 1]; i++)
        {
            var s = _adjSeg[i];
            if (!FormsCorners(_roads[_segRoad[s]])) continue;
            // Points from the node toward the segment's other end, whichever end of the segment
            // the node is.
            var direction = (_nodes[_segFrom[s] == node ? _segTo[s] : _segFrom[s]] - _nodes[node]).Normalized;
            arms.Add(new Arm(_segRoad[s], direction, Math.Atan2(direction.Y, direction.X) * 180 / Math.PI));
        }
        // Ascending angle puts the arms in counterclockwise order, so consecutive entries are
        // neighbouring arms.
        arms.Sort((x, y) => x.Angle.CompareTo(y.Angle));
        return arms;
    }

    /// <summary>
    /// Turns v 90° counterclockwise.
    /// </summary>
    private static Vec Perp(Vec v) => new(-v.Y, v.X);

    /// <summary>Where the offset edge lines of two adjacent arms meet, ahead along arm <paramref name="a"/>; null otherwise.</summary>
    private Vec? Corner(int node, Arm a, Arm b, double sideOffsetM)
    {
        // ca lies beside the node on the counterclockwise side of arm a, and cb on the clockwise
        // side of arm b. Each is moved out by that road's half width plus the offset, and the edge
        // lines run through them parallel to their arms.
        var ca = _nodes[node] + Perp(a.Direction) * (_roads[a.Road].HalfWidthM + sideOffsetM);
        var cb = _nodes[node] - Perp(b.Direction) * (_roads[b.Road].HalfWidthM + sideOffsetM);
        // A cross product near zero means the arms are parallel, and their edge lines never meet.
        var cross = a.Direction.X * b.Direction.Y - a.Direction.Y * b.Direction.X;
        if (Math.Abs(cross) < 1e-6) return null;
        var d = cb - ca;
        // Solves ca + a·t = cb + b·u for t using 2-D cross products.
        var t = (d.X * b.Direction.Y - d.Y * b.Direction.X) / cross;
        // A negative t would put the meeting point behind the node on arm a, so it yields no
        // corner.
        return t >= 0 ? ca + a.Direction * t : null;
    }

    private static double DistanceToLine(Vec p, Vec origin, Vec direction)
    {
        // The cross product gives the perpendicular distance only because Arms passes unit-length
        // directions.
        var d = p - origin;
        return Math.Abs(d.X * direction.Y - d.Y * direction.X);
    }
}
