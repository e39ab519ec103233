/*
 * Decides on each start whether a verified licence exists or the trial applies. Every access to
 * CurrentLicense re-reads and re-verifies the stored file. When none is found, Evaluate counts
 * today as a trial day, while Peek only reads the remaining days. Activate verifies a candidate
 * file before copying it over the stored one.
 */
namespace Meltavo.VzPlan.Core.Licensing;

/// <summary>Bewertet die vorliegende Lizenz (gespeicherte <c>.vzlic</c>) und führt die Probezeit.</summary>
public sealed class LicenseManager
{
    private readonly string _licenseFile;
    /// <summary>
    /// PEM public key handed to LicenseFile.Verify on every read.
    /// </summary>
    private readonly string _publicKeyPem;
    private readonly TrialTracker _trial;

    public const string FileExtension = ".vzlic";

    /// <param name="licenseFile">Ort der gespeicherten Lizenz.</param>
    public LicenseManager(string licenseFile, string publicKeyPem, TrialTracker trial)
    {
        _licenseFile = licenseFile;
        _publicKeyPem = publicKeyPem;
        _trial = trial;
    }

    /// <summary>Die aktuell gültige Lizenz oder <c>null</c>; fehlende/ungültige Lizenzdateien zählen als keine Lizenz.</summary>
    public LicenseData? CurrentLicense => Read(_licenseFile);

    /// <summary>Bewertung für den laufenden Start: mit Lizenz ohne Zeitbegrenzung, sonst Probezeit fortschreiben.</summary>
    public LicenseState Evaluate() =>
        CurrentLicense is { } license
            ? new LicenseState(license, 0)
            : new LicenseState(null, _trial.RegisterUsageAndGetRemainingDays());

    /// <summary>Nur lesende Bewertung (z. B. für die Lizenzanzeige) ohne Verbrauch eines Probetags.</summary>
    public LicenseState Peek() =>
        CurrentLicense is { } license
            ? new LicenseState(license, 0)
            : new LicenseState(null, _trial.RemainingDays);

    /// <summary>Installiert eine Lizenzdatei; liefert die gültigen Lizenzdaten oder <c>null</c>, ohne eine vorhandene Lizenz zu verwerfen.</summary>
    public LicenseData? Activate(string sourceFile)
    {
        // Verification happens before any write, so an invalid file leaves the installed licence
        // untouched.
        var data = Read(sourceFile);
        if (data is null)
            return null;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_licenseFile))!);
        // The raw file is copied unchanged, so the stored licence stays verifiable with the same
        // public key.
        File.Copy(sourceFile, _licenseFile, overwrite: true);
        return data;
    }

    /// <summary>Liest und prüft eine <c>.vzlic</c>; <c>null</c> bei fehlender, kaputter oder ungültiger Signatur.</summary>
    private LicenseData? Read(string file)
    {
        try
        {
            return File.Exists(file) ? LicenseFile.FromJson(File.ReadAllText(file))?.Verify(_publicKeyPem) : null;
        }
        catch (IOException)
        {
            // Read errors such as a locked file count as no licence rather than failing the
            // evaluation.
            return null;
        }
    }
}
