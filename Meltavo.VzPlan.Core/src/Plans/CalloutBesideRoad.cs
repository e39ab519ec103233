/*
 * Plain saved numbers that place a post's callout beside its road: angles, metre and pixel
 * distances, and an anchor point.
 */
namespace Meltavo.VzPlan.Core.Plans;

/// <summary>
/// Placement of a post's callout relative to the road beside it. Saved with the plan.
/// </summary>
public sealed class CalloutBesideRoad
{
    public double AcrossDeg { get; set; }
    public double Meters { get; set; }
    public double Pixels { get; set; }
    public double AlongDeg { get; set; }
    public double AlongPixels { get; set; }
    public GeoPoint At { get; set; }
}
