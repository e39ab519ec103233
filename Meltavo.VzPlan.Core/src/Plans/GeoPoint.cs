namespace Meltavo.VzPlan.Core.Plans;

/// <summary>A position on the map.</summary>
public readonly record struct GeoPoint(double Lat, double Lon);
