using Meltavo.VzPlan.Core.Geometry;
using Meltavo.VzPlan.Core.Plans;

namespace Meltavo.VzPlan.App;

/// <summary>
/// State of repeated „Ausrichten“ clicks on one post: the roads found at <see cref="Origin"/>, the
/// one used last, and the rotation and callout offsets the post had after that click.
/// </summary>
public sealed record AlignCycle(Guid PostId, GeoPoint Origin, IReadOnlyList<RoadHit> Hits, int Index,
    double Rotation, double OffsetX, double OffsetY);
