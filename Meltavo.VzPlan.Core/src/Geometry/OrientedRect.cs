/*
 * Models a rotated rectangle by its center, facing direction and half extents. It tests whether a
 * point lies inside, whether another rectangle overlaps it, and how far a line segment is from it.
 * Corners feeds both the overlap projection and the edge walk of the distance test.
 */
namespace Meltavo.VzPlan.Core.Geometry;

/// <summary>Rectangle with local orientation.</summary>
public readonly record struct OrientedRect(Vec Center, Vec Up, double HalfLength, double HalfWidth)
{
    /// <summary>
    /// Up turned a quarter clockwise: Up (0,1) gives Right (1,0). The half extents are in meters
    /// only if Up has unit length.
    /// </summary>
    public Vec Right => new(Up.Y, -Up.X);

    public OrientedRect Shift(Vec offset) => this with { Center = Center + offset };

    public IReadOnlyList<Vec> Corners =>
    [
        Center + Up * HalfLength + Right * HalfWidth,
        Center + Up * HalfLength - Right * HalfWidth,
        Center - Up * HalfLength - Right * HalfWidth,
        Center - Up * HalfLength + Right * HalfWidth
    ];

    public bool Contains(Vec p)
    {
        var d = p - Center;
        return Math.Abs(d.Dot(Up)) <= HalfLength && Math.Abs(d.Dot(Right)) <= HalfWidth;
    }

    public bool Overlaps(OrientedRect other)
    {
        // Separating-axis test over the four edge directions; the strict comparison below makes
        // rectangles that merely touch count as overlapping.
        foreach (var axis in new[] { Up, Right, other.Up, other.Right })
        {
            var (min1, max1) = Projection(this, axis);
            var (min2, max2) = Projection(other, axis);
            if (max1 < min2 || max2 < min1) return false;
        }
        return true;
    }

    internal static (double Min, double Max) Projection(OrientedRect r, Vec axis)
    {
        var projections = r.Corners.Select(c => c.Dot(axis)).ToList();
        return (projections.Min(), projections.Max());
    }

    public double DistanceTo(Vec a, Vec b)
    {
        // Example: center (0,0), Up (0,1), HalfLength 2, HalfWidth 1, segment (3,0)-(5,0): no
        // endpoint is inside, the nearest edge is at x = 1, and the result is 2.
        if (Contains(a) || Contains(b)) return 0;
        var corners = Corners;
        var distance = double.MaxValue;
        for (var i = 0; i < 4; i++)
            distance = Math.Min(distance, SegmentDistance(a, b, corners[i], corners[(i + 1) % 4]));
        return distance;
    }

    private static double SegmentDistance(Vec p1, Vec p2, Vec q1, Vec q2)
    {
        if (Intersect(p1, p2, q1, q2)) return 0;
        return Math.Min(
            Math.Min(PointSegment(p1, q1, q2), PointSegment(p2, q1, q2)),
            Math.Min(PointSegment(q1, p1, p2), PointSegment(q2, p1, p2)));
    }

    private static double PointSegment(Vec p, Vec a, Vec b)
    {
        var d = b - a;
        var length2 = d.Dot(d);
        var t = length2 < 1e-12 ? 0 : Math.Clamp((p - a).Dot(d) / length2, 0, 1);
        return (a + d * t - p).Length;
    }

    private static bool Intersect(Vec p1, Vec p2, Vec q1, Vec q2)
    {
        double Cross(Vec o, Vec e, Vec f) => (e.X - o.X) * (f.Y - o.Y) - (e.Y - o.Y) * (f.X - o.X);
        var d1 = Cross(q1, q2, p1);
        var d2 = Cross(q1, q2, p2);
        var d3 = Cross(p1, p2, q1);
        var d4 = Cross(p1, p2, q2);
        // Only proper crossings count; touching or collinear segments fall through to the endpoint
        // distances in SegmentDistance, which then yield zero.
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }
}
