/*
 * Holds an arrow drawn on the map: the shaft as a list of points, and the head as two points
 * stored beside it.
 */
namespace Meltavo.VzPlan.Core.Plans;

public sealed class ArrowMark
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public List<GeoPoint> Shaft { get; set; } = [];   // the line as drawn
    public GeoPoint HeadLeft { get; set; }     // left point of the head
    public GeoPoint HeadRight { get; set; }    // right point of the head
}
