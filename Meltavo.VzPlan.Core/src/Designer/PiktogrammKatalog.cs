/*
 * The pictograms (Sinnbilder) the designer offers: SVG files in the shipped folder, one subfolder
 * per group, and in the user's folder of imported ones. A pictogram's key is its group folder and
 * file name; importing copies an SVG file into the user's folder under a free name.
 */
namespace Meltavo.VzPlan.Core.Designer;

/// <summary>Ein Sinnbild mit Kennung, Namen, Beschreibung und Gruppe.</summary>
public sealed record Piktogramm(string Id, string Name, string Beschreibung, string Gruppe);

public sealed class PiktogrammKatalog
{
    public const string ImportGruppe = "Eigene Sinnbilder – importiert";
    private const string ImportOrdner = "importiert";

    private readonly string _mitgeliefert;
    private readonly string _eigene;

    public PiktogrammKatalog(string mitgeliefert, string eigene)
    {
        _mitgeliefert = mitgeliefert;
        _eigene = eigene;
    }

    private IEnumerable<(Piktogramm Piktogramm, string Pfad)> Alle()
    {
        if (Directory.Exists(_mitgeliefert))
            foreach (var datei in Directory.EnumerateFiles(_mitgeliefert, "*.svg", SearchOption.AllDirectories).Order())
            {
                var gruppe = Path.GetFileName(Path.GetDirectoryName(datei))!;
                var name = Path.GetFileNameWithoutExtension(datei);
                yield return (new Piktogramm(gruppe + "/" + name, name, name.Replace('_', ' '), gruppe), datei);
            }
        if (Directory.Exists(_eigene))
            foreach (var datei in Directory.EnumerateFiles(_eigene, "*.svg").Order())
            {
                var name = Path.GetFileNameWithoutExtension(datei);
                yield return (new Piktogramm(ImportOrdner + "/" + name, name, "", ImportGruppe), datei);
            }
    }

    public Piktogramm? Finde(string? id) => Alle().Select(a => a.Piktogramm).FirstOrDefault(p => p.Id == id);

    public string Pfad(Piktogramm piktogramm) => piktogramm.Gruppe == ImportGruppe
        ? Path.Combine(_eigene, piktogramm.Name + ".svg")
        : Path.Combine(_mitgeliefert, piktogramm.Gruppe, piktogramm.Name + ".svg");

    /// <summary>Sinnbilder, deren Name, Beschreibung oder Gruppe den Suchtext enthält; leer = alle.</summary>
    public IReadOnlyList<Piktogramm> Suche(string text) => Alle().Select(a => a.Piktogramm)
        .Where(p => string.IsNullOrWhiteSpace(text)
            || (p.Name + " " + p.Beschreibung + " " + p.Gruppe).Contains(text.Trim(), StringComparison.CurrentCultureIgnoreCase))
        .ToList();

    /// <summary>Kopiert eine SVG-Datei zu den eigenen Sinnbildern; <c>null</c> wenn sie kein SVG ist.</summary>
    public Piktogramm? Importiere(string datei)
    {
        var inhalt = File.ReadAllText(datei);
        if (!inhalt.Contains("<svg", StringComparison.OrdinalIgnoreCase)) return null;
        Directory.CreateDirectory(_eigene);
        var name = Path.GetFileNameWithoutExtension(datei);
        var ziel = name;
        for (var i = 2; File.Exists(Path.Combine(_eigene, ziel + ".svg")); i++) ziel = $"{name}_{i}";
        File.WriteAllText(Path.Combine(_eigene, ziel + ".svg"), inhalt);
        return Finde(ImportOrdner + "/" + ziel);
    }
}
