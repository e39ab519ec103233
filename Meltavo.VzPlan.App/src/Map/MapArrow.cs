using System;

namespace Meltavo.VzPlan.App.Map;

/// <summary>
/// A map arrow. <see cref="Shaft"/> runs along the drawn feature;
/// <see cref="Head"/> is the barb at its end.
/// </summary>
public sealed record MapArrow(Guid Id, double[][] Shaft, double[][] Head, double Width);
