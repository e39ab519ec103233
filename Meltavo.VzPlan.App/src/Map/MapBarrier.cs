using System;

namespace Meltavo.VzPlan.App.Map;

/// <summary>
/// A barrier for routed paths: a polyline, or a closed polygon when
/// <see cref="Closed"/> is set, that a generated route must not cross.
/// </summary>
public sealed record MapBarrier(Guid Id, double[][] Points, bool Closed);
