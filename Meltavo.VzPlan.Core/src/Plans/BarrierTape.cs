/*
 * Stores barrier tape as a line through ordered points, optionally closed.
 */
namespace Meltavo.VzPlan.Core.Plans;

// Line marking of barrier tape, optionally closed.
public sealed class BarrierTape
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public List<GeoPoint> Points { get; set; } = [];
    public bool Closed { get; set; }
}
