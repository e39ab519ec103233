/*
 * Subject groups assigned by SignCategories.Categorize; Sonstige takes codes that match no other
 * group.
 */
namespace Meltavo.VzPlan.Core.Catalog;

/// <summary>Sachgebiet eines Verkehrszeichens.</summary>
public enum SignCategory
{
    Gefahrzeichen,
    Geschwindigkeit,
    GeboteVerbote,
    Vorfahrt,
    Umleitung,
    Verkehrseinrichtungen,
    Zusatzzeichen,
    Sonstige,
}
