/*
 * Turns the outcome of a licence check into what the UI needs: status and export texts, an
 * update-date check and region coverage. Without a licence every region counts as covered and
 * updates are allowed. With a licence, a package key is covered when it is a prefix of a licensed
 * key or the other way round, so licensed "AB" covers "ABC" and licensed "ABC" covers "AB". The
 * update check includes the end date itself.
 */
namespace Meltavo.VzPlan.Core.Licensing;

/// <summary>Ergebnis der Lizenzprüfung für den laufenden Start.</summary>
/// <param name="License">Gültige, signaturgeprüfte Lizenz; <c>null</c> in der Probezeit.</param>
/// <param name="TrialDaysRemaining">Verbleibende Nutzungstage der Probezeit (nur sinnvoll ohne Lizenz).</param>
public sealed record LicenseState(LicenseData? License, int TrialDaysRemaining)
{
    public bool IsLicensed => License != null;

    /// <summary>Es liegt eine Lizenz vor oder die Probezeit ist noch nicht ausgeschöpft.</summary>
    public bool IsUsable => IsLicensed || TrialDaysRemaining > 0;

    public string StatusText => License is { } l
        ? $"Lizenziert für {l.Licensee}"
        : TrialDaysRemaining > 0 ? $"Probeversion – noch {TrialDaysRemaining} Nutzungstage" : "Probezeitraum abgelaufen";

    /// <summary>Hinweis für Exporte/Plananzeige.</summary>
    public string ExportNote => License is { } l ? $"Meltavo Plan · Lizenziert für {l.Licensee}" : "Meltavo Plan · Probeversion";

    /// <summary>Liegt das Datum innerhalb des lizenzierten Update-Zeitraums?</summary>
    public bool UpdatesAllowed(DateOnly today) =>
        License?.UpdatesUntil is not { } until || today <= until;

    /// <summary>Ist die Region durch die Lizenz freigegeben? (Deckungsgleich oder Eltern-Region.)</summary>
    public bool CoversRegion(string packageRegionKey) =>
        License is null || License.RegionKeys.Any(k =>
            k.StartsWith(packageRegionKey, StringComparison.Ordinal) || packageRegionKey.StartsWith(k, StringComparison.Ordinal));

    /// <summary>Details für die Anzeige im Lizenzdialog.</summary>
    public string Details(System.Globalization.CultureInfo culture) =>
        License is not { } l
            ? StatusText
            : $"Lizenznehmer: {l.Licensee}\nLizenznummer: {l.LicenseId} ({l.Edition})\n" +
              $"Regionen: {string.Join(", ", l.RegionKeys.Select(RegionName))}\n" +
              (l.UpdatesUntil is { } until ? "Updates bis: " + until.ToString("d", culture) : "Updates: unbefristet");

    /// <summary>
    /// Labels a region key for the dialog: a KnownRegions entry gives its name; otherwise the first
    /// KnownRegions entry whose key is a prefix of this key is added as parent, e.g. "ABC" under
    /// parent "AB" becomes "&lt;name&gt; (ABC, &lt;parent name&gt;)".
    /// </summary>
    private static string RegionName(string key)
    {
        var satellite = Regions.KnownRegions.Find(key);
        if (satellite != null)
            return $"{satellite.Name} ({key})";
        // Oberregion eines Gemeinde-/Landkreisschlüssels
        var parent = Regions.KnownRegions.All.FirstOrDefault(r => key.StartsWith(r.Key, StringComparison.Ordinal));
        // Falls back to the generic label "Gemeinde" when Municipalities has no entry.
        var name = Regions.Municipalities.Find(key)?.Name ?? "Gemeinde";
        return parent != null ? $"{name} ({key}, {parent.Name})" : $"{name} ({key})";
    }
}
