using System;

namespace Meltavo.VzPlan.App.Map;

/// <summary>
/// Dimension line. <see cref="Path"/> is the GPS polyline of points the
/// distance spans. <see cref="AlongRoad"/> marks a distance that follows the
/// road between those points. The line is drawn away from that path in the
/// direction of <see cref="Offset"/>, at the distance <see cref="Off"/> when
/// one is set.
/// </summary>
public sealed record MapDistance(
    Guid Id,
    double[][] Path,
    string Label,
    double[] Offset,
    double? Off,
    bool AlongRoad,
    double[][] Via);
