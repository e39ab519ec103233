/*
 * Axis-aligned rectangles as immutable values with derived edges and centre, union, margin growth
 * and edge-inclusive hit tests, plus a sized path record for one line.
 */
namespace Meltavo.VzPlan.Core.Designer;

/// <summary>Achsenparalleles Rechteck.</summary>
public readonly record struct Rechteck(double X, double Y, double Breite, double Hoehe)
{
    public double Rechts => X + Breite;
    public double Unten => Y + Hoehe;
    public double MitteX => X + Breite / 2;
    public double MitteY => Y + Hoehe / 2;

    public Rechteck Vereinigt(Rechteck b)
    {
        double x = Math.Min(X, b.X), y = Math.Min(Y, b.Y);
        // Gives the bounding box of both: (0,0,2,2) with (1,1,3,1) gives (0,0,4,2).
        return new(x, y, Math.Max(Rechts, b.Rechts) - x, Math.Max(Unten, b.Unten) - y);
    }

    /// <summary>
    /// Pushes every side out by rand: rand 1 turns (2,2,4,4) into (1,1,6,6).
    /// </summary>
    public Rechteck Vergroessert(double rand) => new(X - rand, Y - rand, Breite + 2 * rand, Hoehe + 2 * rand);

    public bool Enthaelt(double px, double py) => px >= X && px <= Rechts && py >= Y && py <= Unten;
}

/// <summary>Pfaddaten einer Zeile mit ihrer Breite und Höhe.</summary>
public readonly record struct ZeilenPfad(string PfadDaten, double Breite, double Hoehe);
