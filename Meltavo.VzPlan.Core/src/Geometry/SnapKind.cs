/*
 * Tells whether a snap targets a corner or an edge.
 */
namespace Meltavo.VzPlan.Core.Geometry;

/// <summary>Art des Einrastens: an einer Ecke oder an einer Kante.</summary>
public enum SnapKind
{
    Corner,

    Edge,
}
