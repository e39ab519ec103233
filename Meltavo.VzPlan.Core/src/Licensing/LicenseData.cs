namespace Meltavo.VzPlan.Core.Licensing;

/// <summary>Inhalt einer Meltavo-Plan-Lizenz.</summary>
/// <param name="RegionKeys">Zur Nutzung freigegebene Regionen (Bundesland-, Landkreis- oder Gemeindeschlüssel).</param>
/// <param name="UpdatesUntil">Letztes Nutzungsdatum für Kartenpakete und Updates; <c>null</c> = unbefristet.</param>
public sealed record LicenseData(
    string LicenseId,
    string Licensee,
    string Edition,
    IReadOnlyList<string> RegionKeys,
    DateOnly IssuedOn,
    DateOnly? UpdatesUntil);
