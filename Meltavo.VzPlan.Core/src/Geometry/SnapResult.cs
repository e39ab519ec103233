namespace Meltavo.VzPlan.Core.Geometry;

/// <summary>
/// Ergebnis des Anheftens eines Schilds an eine Straße.
/// </summary>
public sealed record SnapResult(
    Plans.GeoPoint Point,
    SnapKind Kind,
    long WayId,
    double RotationDeg,
    string RoadName);
