/*
 * Sorts sign codes into subject groups and into named code ranges. Subject groups come from the
 * number before the first non-digit, with a few fixed exceptions. A code is read as a group with
 * optional dotted subparts, then a hyphen and a variant; CompareCodes orders codes part by part,
 * and RangeGroup.Contains uses that order to test whether a code lies in a range. SimilarityKey
 * strips sizes, numbers and direction words from titles so that variants of one sign share a key.
 * All members are static and keep no mutable state.
 */
using System.Text.RegularExpressions;

namespace Meltavo.VzPlan.Core.Catalog;

/// <summary>
/// Sachgebietszuordnung und Ordnung der Zeichencodes für den Katalog.
/// </summary>
public static class SignCategories
{
    /// <summary>Codes, deren erste Ziffern ein anderes Sachgebiet erwarten lassen, die
    /// aber zu den Umleitungszeichen gehören.</summary>
    private static readonly HashSet<string> DetourSupplements = ["1000-13", "1000-23", "1000-34"];

    /// <summary>Zeichenreihen, die als einzelner Codebereich geführt werden –
    /// Schlüssel und Bereiche.</summary>
    public static IReadOnlyList<RangeGroup> RangeGroups { get; } =
    [
        new("422-12 … 442-52 (Gefahrgut, wassergefährdende Ladung)",
        [("422-12", "422-15"), ("422-22", "422-25"), ("422-31", "422-31"), ("422-34", "422-34"),
         ("442-11", "442-12"), ("442-21", "442-22"), ("442-51", "442-52")]),
        Range("460-10", "460-50"),
        Range("501-10", "515-12"),
        Range("515-21", "515-22"),
        Range("521-30", "522-38"),
        Range("523-30", "523-31"),
        Range("524-30", "524-33"),
        Range("525-31", "526-33"),
        Range("531-10", "533-22"),
        Range("535-11", "537-31"),
        Range("542-10", "542-11"),
        Range("551-20", "551-23"),
    ];

    /// <summary>
    /// Enum values without an arm, including undefined casts, fall to "Sonstige".
    /// </summary>
    public static string DisplayName(SignCategory category) => category switch
    {
        SignCategory.Gefahrzeichen => "Gefahrzeichen",
        SignCategory.Geschwindigkeit => "Geschwindigkeit",
        SignCategory.GeboteVerbote => "Ge- und Verbote",
        SignCategory.Vorfahrt => "Vorfahrt",
        SignCategory.Umleitung => "Umleitung & Verkehrsführung",
        SignCategory.Verkehrseinrichtungen => "Verkehrseinrichtungen",
        SignCategory.Zusatzzeichen => "Zusatzzeichen",
        _ => "Sonstige",
    };

    /// <summary>
    /// The key reads like "460-10 – 460-50", and the group has a single part bounded by both codes.
    /// </summary>
    private static RangeGroup Range(string from, string to) => new(from + " – " + to, [(from, to)]);

    /// <summary>Schlüssel der Zeichenreihe, zu der der Code gehört; <see langword="null"/>
    /// für Einzelzeichen.</summary>
    public static string? RangeGroupOf(string code) =>
        RangeGroups.FirstOrDefault(g => g.Contains(code))?.Key;

    /// <summary>Sachgebiet nach den Anhang-1-Gruppen der Verordnung.</summary>
    public static SignCategory Categorize(string code)
    {
        // Checked first because these codes start with 1000 and would otherwise fall into
        // Zusatzzeichen.
        if (DetourSupplements.Contains(code)) return SignCategory.Umleitung;
        var number = BaseNumber(code);
        // Arms are tried in order, so the Vorfahrt and Geschwindigkeit numbers inside 101–299 must
        // stay above that range. Example: "274-1" gives 274 and Geschwindigkeit, while "250" gives
        // GeboteVerbote. A code without leading digits gives 0 and lands in Sonstige, as do
        // unlisted numbers such as 350.
        return number switch
        {
            >= 101 and <= 199 => SignCategory.Gefahrzeichen,
            205 or 206 or 208 or 301 or 306 or 307 or 308 => SignCategory.Vorfahrt,
            274 or 278 or 282 or 380 or 381 => SignCategory.Geschwindigkeit,
            >= 101 and <= 299 => SignCategory.GeboteVerbote,
            421 or 422 or 442 => SignCategory.Umleitung,
            >= 454 and <= 468 => SignCategory.Umleitung,
            >= 500 and <= 599 => SignCategory.Umleitung,
            >= 600 and <= 699 => SignCategory.Verkehrseinrichtungen,
            >= 1000 => SignCategory.Zusatzzeichen,
            _ => SignCategory.Sonstige,
        };
    }

    /// <summary>Teil des Codes vor dem Bindestrich, die Zeichenreihe ohne
    /// Variantenangabe.</summary>
    public static string VariantGroupOf(string code)
    {
        var index = code.IndexOf('-');
        return index < 0 ? code : code[..index];
    }

    /// <summary>Bildet aus einem Zeicheninhalt einen Vergleichsschlüssel: Varianten
    /// unterscheiden sich nur durch Maße, Zahlen und wechselnde Richtungs- oder
    /// Abschnittsangaben.</summary>
    public static string SimilarityKey(string title)
    {
        // Sizes such as "600 x 300" are removed first, because dropping the digits alone would
        // leave a stray letter "x" in the key.
        var key = Regex.Replace(title.ToLowerInvariant(), @"\d+\s*x\s*\d+", " ");
        key = Regex.Replace(key, @"\d+", " ");
        key = Regex.Replace(key, @"\b(aufstellung|links|rechts|linksweisend|rechtsweisend|geradeaus|zunächst|anfang|mitte|ende)\b", " ");
        // Any run of non-letters becomes one space before trimming. Example: "Aufstellung links
        // 600 x 300 mm" ends as "mm".
        return Regex.Replace(key, @"[^\p{L}]+", " ").Trim();
    }

    public static int BaseNumber(string code)
    {
        var i = 0;
        while (i < code.Length && char.IsAsciiDigit(code[i])) i++;
        // Only the leading ASCII digits count: "205.1-10" gives 205 and "A1" gives 0.
        return i == 0 ? 0 : int.Parse(code.AsSpan(0, i));
    }

    /// <summary>Ordnet Zeichencodes aufsteigend: die Hauptzeichen folgen ihrer Zahl, die
    /// Sondervarianten einer Zeichenreihe werden nach ihrer Zahl dahinter sortiert.</summary>
    public static int CompareCodes(string a, string b)
    {
        // Groups compare by their dot-separated parts first, so "274-53" comes before "274.1-10"
        // because fewer parts win after the equal "274". Only equal groups fall through to the
        // variant.
        var byGroup = CompareParts(VariantGroupOf(a).Split('.'), VariantGroupOf(b).Split('.'));
        return byGroup != 0 ? byGroup : CompareParts(VariantPart(a), VariantPart(b));
    }

    /// <summary>Teil des Codes nach dem Bindestrich; leer, wenn der Code keine
    /// Variantenangabe hat.</summary>
    private static string[] VariantPart(string code)
    {
        var index = code.IndexOf('-');
        // An empty array makes a code without a variant sort before every variant of its group,
        // e.g. "274" before "274-5".
        return index < 0 ? [] : [code[(index + 1)..]];
    }

    private static int CompareParts(string[] a, string[] b)
    {
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            // Parts compare as numbers only when both parse, so "5" precedes "50"; otherwise
            // ordinal text order applies.
            var cmp = int.TryParse(a[i], out var na) && int.TryParse(b[i], out var nb)
                ? na.CompareTo(nb)
                : string.CompareOrdinal(a[i], b[i]);
            if (cmp != 0) return cmp;
        }

        // When the common prefix is equal, the shorter list sorts first.
        return a.Length.CompareTo(b.Length);
    }

    /// <summary>Eine Zeichenreihe mit Schlüssel aus einem oder mehreren, durch je zwei
    /// Zeichencodes begrenzten Abschnitten.</summary>
    public sealed record RangeGroup(string Key, IReadOnlyList<(string From, string To)> Parts)
    {
        /// <summary>
        /// Both bounds are inclusive. Example: "521-33" lies in 521-30 – 522-38 because its variant
        /// 33 is at least 30 and its group 521 is below 522.
        /// </summary>
        public bool Contains(string code) =>
            Parts.Any(p => CompareCodes(p.From, code) <= 0 && CompareCodes(code, p.To) <= 0);
    }

}
