namespace Meltavo.VzPlan.App.Map;
#pragma warning disable SA1313 // positional record components – PascalCase deliberately

/// <summary>A single sign shown on an interactive map post.
/// <paramref name="Covered"/> = covered sign, <paramref name="Comment"/> = comment sign,
/// <paramref name="NoPole"/> = drawn without a pole (see <see cref="Services.SpecialGraphics"/>),
/// <paramref name="Supplement"/> = supplementary sign, <paramref name="Existing"/> = existing signage.
/// <paramref name="Width"/> is the footprint width in map meters.</summary>
public sealed record MapSign(
    string Url, double Aspect, double Width,
    bool Covered = false, bool Comment = false, bool NoPole = false,
    bool Supplement = false, bool Existing = false);

/// <summary>A single post on the map, in map coordinates. <paramref name="Rotation"/> = axis rotation
/// in degrees. <paramref name="Offset"/> and <paramref name="Beside"/> are optional positional offsets,
/// <paramref name="Back"/> = optional second row of signs on the rear of the post,
/// <paramref name="BackLeft"/> = side of that rear row, <paramref name="Size"/> = scale.</summary>
public sealed record MapPost(Guid Id, double Lat, double Lon, double Rotation, IReadOnlyList<MapSign> Signs,
    double[]? Offset = null, IReadOnlyList<MapSign>? Back = null, bool BackLeft = false,
    double[]? Beside = null, double Size = 1);
#pragma warning restore SA1313
