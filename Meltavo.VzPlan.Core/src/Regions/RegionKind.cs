/*
 * Distinguishes district regions from town or municipality regions.
 */
namespace Meltavo.VzPlan.Core.Regions;

/// <summary>Art einer Region.</summary>
public enum RegionKind
{
    Landkreis,
    StadtGemeinde,
}
