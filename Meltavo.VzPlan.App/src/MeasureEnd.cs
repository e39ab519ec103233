using Meltavo.VzPlan.Core.Plans;

namespace Meltavo.VzPlan.App;

/// <summary>
/// One end of a measurement: a post (with the way it is aligned to) or a free point in the map.
/// </summary>
public sealed record MeasureEnd(Guid? PostId, GeoPoint Position, long? WayId);
