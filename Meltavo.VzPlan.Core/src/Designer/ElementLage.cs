/*
 * Enums for where a designer element sits on the sign and what kind of element it is.
 */
namespace Meltavo.VzPlan.Core.Designer;

/// <summary>
/// Lage des Elements im Schild.
/// </summary>
public enum ElementLage
{
    Box,
    GanzesSchild,
    UntereHaelfte,
    ObereHaelfte,
    Mittellinie,
    Frei = Box,
    Komplett = GanzesSchild,
}

/// <summary>Art des Elements.</summary>
public enum ElementArt
{
    Text, Piktogramm, Zeichen, Pfeil, Balken, Streifen,
    /// <summary>Ein ganzes Zeichen aus dem Katalog.</summary>
    Katalog = Zeichen,
    /// <summary>Ein Sinnbild (Piktogramm).</summary>
    Sinnbild = Piktogramm,
    Symbol = Piktogramm,
}
