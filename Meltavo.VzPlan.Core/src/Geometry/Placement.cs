/*
 * Moves a post beside a road hit, onto a cross line through a reference point, or a set distance
 * along a beeline, and formats distances for display. Each computation converts positions to a
 * flat local plane through a LocalProjection, does vector maths there, and converts the result
 * back to a GeoPoint. AlignToRoad takes the road's nearest point and segment bearing from the
 * caller's RoadHit, and its base lateral distance from Road.HalfWidthM. Calls share no state apart
 * from the cached German culture.
 */
using Meltavo.VzPlan.Core.Plans;

namespace Meltavo.VzPlan.Core.Geometry;

/// Position plus rotation of a placed object – the part snap-to-street touches, the rest
/// of the object stays as authored.
public readonly record struct Placement(GeoPoint Position, double RotationDeg);

/// <summary>
/// Where a placed object belongs: along a road at a configurable lateral distance,
/// pointing along the road. Pure maths over two positions and the road geometry – no
/// geocoding, no throttling, no external calls; callers provide the road hit
/// (<see cref="RoadHit"/>) themselves.
/// </summary>
public static class PostPlacement
{
    /// <summary>
    /// A fixed German culture makes distances print with a decimal comma, e.g. 1234 m becomes "1,2
    /// km", whatever the thread culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo German =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Closer to the road than this and the previous direction is ignored.</summary>
    private const double OnRoadTolerance = 0.3;

    /// <summary>
    /// Positions <paramref name="post"/> next to <paramref name="road"/>'s segment, keeping
    /// the side it stands on (fallback: current direction, else north). The new position is
    /// road eye plus perpendicular * (<c>HalfWidthM + sideOffsetM</c>).
    /// </summary>
    public static Placement AlignToRoad(
        GeoPoint post,
        double currentRotationDeg,
        RoadHit road,
        double sideOffsetM,
        LocalProjection projection)
    {
        var eye = projection.ToLocal(road.Point);
        // This vector runs from the road's nearest point to the post. Its length decides whether
        // the post's position shows which side of the road it is on.
        var toPost = projection.ToLocal(post) - eye;

        // closer to the road than this and the position says nothing about a side
        var direction = toPost.Length >= OnRoadTolerance
            ? toPost.Normalized
            : Vec.FromBearing(currentRotationDeg + 90);

        // kept side: the perpendicular lying closer to the current direction
        var oldRotation = direction.Bearing - 90;
        // Picks whichever of the two road directions lies within 90 degrees of the old rotation.
        // For example, a segment bearing of 30 and a post lying at bearing 300 from the eye give
        // an oldRotation of 210, so the axis flips to 210 and the side vector at 300 points back
        // toward the post.
        var axis = Angles.Difference(road.SegmentBearing, oldRotation) <= 90
            ? road.SegmentBearing
            : road.SegmentBearing + 180;

        var side = Vec.FromBearing(axis + 90);
        // The distance from the eye is half width plus offset, so a primary road with sideOffsetM
        // 1 puts the post 4.5 m out.
        var position = eye + side * (road.Road.HalfWidthM + sideOffsetM);
        // The rotation faces along the chosen axis, so posts on opposite sides of a road face
        // opposite ways.
        return new Placement(projection.ToGeo(position), Angles.Normalize(axis));
    }

    /// <summary>
    /// Foot of the perpendicular through <paramref name="reference"/>: <paramref name="post"/>
    /// sits across (or along) the cross direction with its rotation, so a dragged post runs
    /// above the roadway instead of veering onto it.
    /// </summary>
    public static GeoPoint OntoCrossLine(
        GeoPoint reference, double rotationDeg, GeoPoint post)
    {
        var origin = new LocalProjection(reference.Lat, reference.Lon);
        var normal = Vec.FromBearing(rotationDeg + 90);
        // Projects the post onto the normal through the origin, which drops its component along
        // the rotation direction.
        var foot = normal * origin.ToLocal(post).Dot(normal);
        return origin.ToGeo(foot);
    }

    /// <summary>
    /// Point on the beeline from <paramref name="reference"/> through <paramref name="post"/>,
    /// <paramref name="distanceM"/> meters out along the positive direction (measured in the
    /// local plane). <paramref name="projection"/> must be anchored at the reference.
    /// </summary>
    public static GeoPoint OffsetBeeline(
        GeoPoint reference, GeoPoint post, double distanceM, LocalProjection projection)
    {
        var origin = projection.ToLocal(reference);
        // Only the post's direction counts here; its distance from the reference is replaced by
        // distanceM.
        var direction = (projection.ToLocal(post) - origin).Normalized;
        return projection.ToGeo(origin + direction * distanceM);
    }

    /// <summary>
    /// Below 100 m rounded to 5 m steps, below 1 km rounded to 10 m steps, above that in
    /// kilometers with one decimal.
    /// </summary>
    public static string FormatDistance(double meters)
    {
        // Math.Round rounds halves to even, so 82.5 m gives 80 m while 87.5 m gives 90 m, and 87 m
        // is 17.4 steps, hence "85 m". Negative input also lands in this branch.
        if (meters < 100) return string.Create(German, $"{Math.Round(meters / 5) * 5:0} m");
        if (meters < 1000) return string.Create(German, $"{Math.Round(meters / 10) * 10:0} m");
        return string.Create(German, $"{meters / 1_000:0.0} km");
    }
}
