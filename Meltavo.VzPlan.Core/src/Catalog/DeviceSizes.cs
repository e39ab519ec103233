/*
 * Computes the drawn width factor of a traffic device from its real-world height, looked up by
 * code prefix and scaled against the 700 mm calibration height. Signs of every other category get
 * 1.
 */
namespace Meltavo.VzPlan.Core.Catalog;

/// <summary>
/// Drawn width factors for situation-plan devices (factor 1 = unchanged).
/// Only the traffic-device category carries real-world sizes; all other
/// categories keep their symbol proportions.
/// </summary>
public static class DeviceSizes
{
    /// <summary>The height the traffic devices' SVGs are calibrated to.</summary>
    private const double ReferenceMm = 700;
    private const double MinFactor = .2, MaxFactor = 4;

    // The first matching prefix wins, so the longer prefixes come first:
    // sub-codes of one of the listed devices (e.g. 605-13) keep that height.
    private static readonly (string Prefix, double HeightMm)[] Heights =
    [
        ("600-6", 1000),
        ("600-3", 250),
        ("605-13", 1250), ("605-14", 1250), ("605-23", 1250), ("605-24", 1250),
        ("605", 1000),
        ("610", 750),
        ("615", 1800),
        ("616", 1800),
        ("620", 1000),
        ("625", 500), ("626", 1000),
        ("627-3", 250), ("627", 1000),
        ("628", 1250),
        ("629", 1250),
        ("630", 500),
    ];

    /// <summary>Width factor for <paramref name="sign"/>: 1 = unchanged.</summary>
    public static double WidthFactor(SignDefinition sign)
    {
        if (sign.Category != SignCategory.Verkehrseinrichtungen) return 1;
        // No matching prefix yields the default tuple, whose HeightMm of 0 falls through to factor
        // 1 below.
        double height = Heights.FirstOrDefault(h => sign.Code.StartsWith(h.Prefix, StringComparison.Ordinal)).HeightMm;
        // Example: code 615 has 1800 mm, so with an aspect ratio of 0.5 the factor is 1800 / 700 ×
        // 0.5 ≈ 1.29; results are clamped to 0.2 to 4.
        return height > 0 ? Math.Clamp(height / ReferenceMm * sign.AspectRatio, MinFactor, MaxFactor) : 1;
    }
}
