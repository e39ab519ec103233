/*
 * Vector arithmetic in local meters plus compass conversion, where bearings run clockwise from
 * north and Angles keeps degrees in [0, 360).
 */
namespace Meltavo.VzPlan.Core.Geometry;

/// <summary>Local two-dimensional vector in meters; X east, Y north.</summary>
public readonly record struct Vec(double X, double Y)
{
    public static Vec operator +(Vec a, Vec b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec operator -(Vec a, Vec b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec operator *(Vec a, double f) => new(a.X * f, a.Y * f);
    public double Length => Math.Sqrt(X * X + Y * Y);
    /// <summary>
    /// A near-zero vector normalizes to north instead of dividing by zero.
    /// </summary>
    public Vec Normalized => Length < 1e-9 ? new Vec(0, 1) : this * (1.0 / Length);
    public double Dot(Vec other) => X * other.X + Y * other.Y;
    /// <summary>Compass bearing: 0 = north, 90 = east, clockwise-oriented.</summary>
    public double Bearing => Angles.Normalize(Math.Atan2(X, Y) * 180.0 / Math.PI);
    public static Vec FromBearing(double degrees)
    {
        var r = degrees * Math.PI / 180.0;
        // Sine for X and cosine for Y make 0° north and 90° east, matching Bearing.
        return new Vec(Math.Sin(r), Math.Cos(r));
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append($"X = {X}, Y = {Y}, Length = {Length}, Bearing = {Bearing}");
        return true;
    }
}

public static class Angles
{
    /// <summary>
    /// C# % keeps the dividend's sign, so -90 stays -90 after the first %, then +360 and % give
    /// 270.
    /// </summary>
    public static double Normalize(double degrees) => ((degrees % 360) + 360) % 360;
    public static double Difference(double a, double b)
    {
        var d = Math.Abs(Normalize(a) - Normalize(b));
        // Smallest angle between two bearings: 350 and 10 differ by 340, which is folded to 20.
        return d > 180 ? 360 - d : d;
    }
}
