/*
 * Nudges a sign rectangle away from conflicts by calling the road-clearance callback and the
 * overlap test for each candidate shift. The rectangle passed in is not changed; only the shift
 * vector is returned.
 */
namespace Meltavo.VzPlan.Core.Geometry;

/// <summary>
/// Sucht für ein Schild einen kollisionsfreien Versatz: Ist die Ausgangslage frei,
/// bleibt sie; sonst wird in wachsenden Abständen (step bis maxDistance) in
/// 10°-Schritten gesucht, und je Abstand gewinnt die freie Lage mit dem größten
/// Abstand zur Fahrbahn. Findet sich keine, ist das Ergebnis null.
/// </summary>
public static class CalloutPlacement
{
    public static Vec? FindOffset(OrientedRect signs,
                                  Func<OrientedRect, double> roadClearance,
                                  IReadOnlyList<OrientedRect> others,
                                  double margin,
                                  double step,
                                  double maxDistance)
    {
        bool Free(OrientedRect r) => roadClearance(r) >= margin && others.All(o => !o.Overlaps(r));
        if (Free(signs)) return new Vec(0, 0);
        // Example: step 0.5 and maxDistance 2 try rings 0.5, 1, 1.5 and 2, with 36 bearings in
        // each.
        for (var distance = step; distance <= maxDistance; distance += step)
        {
            Vec? best = null;
            var bestClearance = double.MinValue;
            for (var degrees = 0; degrees < 360; degrees += 10)
            {
                var offset = Vec.FromBearing(degrees) * distance;
                var moved = signs.Shift(offset);
                if (!Free(moved)) continue;
                var clearance = roadClearance(moved);
                // The strict comparison keeps the lowest bearing on ties. The first ring with any
                // free spot wins, even if a farther ring would clear the road more.
                if (clearance > bestClearance) { bestClearance = clearance; best = offset; }
            }
            if (best is not null) return best;
        }
        return null;
    }
}
