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
}

/// <summary>Art des Elements.</summary>
public enum ElementArt { Text, Piktogramm, Zeichen, Pfeil, Balken, Streifen }
