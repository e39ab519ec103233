/*
 * Keeps designed signs in one SQLite table keyed by an "E-" number, opening a fresh connection for
 * every call. The constructor creates the folder and table, Lade lists the metadata, and Wert
 * fetches one stored column for LadeEntwurf and LadeSvg. Speichere writes a full row, taking a new
 * number from NaechsteId when needed, and each lookup, save and delete first checks its key
 * against IdMuster.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Meltavo.VzPlan.Core.Designer;

/// <summary>Ein im Designer gespeichertes Schild.</summary>
public sealed record DesignEintrag(
    string Nr,
    string Bezeichnung,
    string Gruppe,
    bool Zusatz,
    double Seitenverhaeltnis,
    DateTimeOffset Geaendert);

/// <summary>
/// Im Designer gestaltete Verkehrszeichen in einer SQLite-Datei (designed_signs).
/// </summary>
public sealed class DesignedSignRepository
{
    private readonly string _connectionString;

    public DesignedSignRepository(string databaseFile)
    {
        // Creates the database file's parent folder so SQLite can create the file on first open;
        // this does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databaseFile))!);
        // With pooling off, disposing a connection closes the file, so nothing stays open between
        // calls.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile, Pooling = false }.ToString();

        using var connection = Open();
        using var command = connection.CreateCommand();
        // IF NOT EXISTS lets each new instance run this against an existing file without touching
        // stored rows.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS designed_signs (
                id          TEXT PRIMARY KEY,
                name        TEXT NOT NULL,
                grp         TEXT NOT NULL,
                supplement  INTEGER NOT NULL,
                aspect      REAL NOT NULL,
                modified_at TEXT NOT NULL,
                design      TEXT NOT NULL,
                svg         TEXT NOT NULL
            );
            """;
        command.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>Alle Zeichen, nach Kennung geordnet.</summary>
    public IReadOnlyList<DesignEintrag> Lade()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, name, grp, supplement, aspect, modified_at FROM designed_signs ORDER BY id";
        using var reader = command.ExecuteReader();

        var eintraege = new List<DesignEintrag>();
        // supplement is stored as 0 or 1 and read back as true for any nonzero value; modified_at
        // is the "O" string written by Speichere.
        while (reader.Read())
            eintraege.Add(new DesignEintrag(
                reader.GetString(0), reader.GetString(1), reader.GetString(2),
                reader.GetInt64(3) != 0, reader.GetDouble(4),
                DateTimeOffset.Parse(reader.GetString(5), System.Globalization.CultureInfo.InvariantCulture)));
        return eintraege;
    }

    /// <summary>Der Entwurf zur Kennung, oder <c>null</c>.</summary>
    public SchildEntwurf? LadeEntwurf(string id)
    {
        var datei = Wert(id, "design");
        // Returns null when no row exists or AusJson yields no draft; the requested key is then
        // set on the draft.
        if (datei is null || SchildEntwurf.AusJson(datei) is not { } entwurf) return null;
        entwurf.Id = id;
        return entwurf;
    }

    public string? LadeSvg(string id) => Wert(id, "svg");

    private string? Wert(string id, string spalte)
    {
        // A key not in the E-#### form returns null without querying the database.
        if (!IdMuster.IsMatch(id)) return null;

        using var connection = Open();
        using var command = connection.CreateCommand();
        // The column name is joined into the SQL text because parameters only carry values; a
        // missing row makes ExecuteScalar return null.
        command.CommandText = "SELECT " + spalte + " FROM designed_signs WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        return command.ExecuteScalar() as string;
    }

    /// <summary>Die nächste freie Kennung <c>E-####</c>.</summary>
    public string NaechsteId()
    {
        // Keys that fail IdMuster are skipped, and the largest number plus one is padded to at
        // least four digits: E-0007 and E-0012 give E-0013, an empty table gives E-0001, and
        // E-12345 gives E-12346. A number too large for int makes int.Parse throw.
        var naechste = Lade()
            .Select(e => IdMuster.Match(e.Nr))
            .Where(m => m.Success)
            .Select(m => int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture))
            .DefaultIfEmpty(0)
            .Max() + 1;
        return $"E-{naechste:0000}";
    }

    /// <summary>
    /// Legt das Zeichen in der Datei ab; vorhandenes mit derselben Kennung wird ersetzt. Das
    /// Seitenverhältnis wird aus dem SVG abgeleitet (Breite zu Höhe).
    /// </summary>
    public DesignEintrag Speichere(SchildEntwurf entwurf, string svg)
    {
        // A null or malformed key is replaced on the draft itself, so the caller sees the new
        // number afterwards.
        if (!IdMuster.IsMatch(entwurf.Id ?? "")) entwurf.Id = NaechsteId();

        // Blank names fall back to the key, and blank groups to "Eigene Schilder"; other values
        // are trimmed.
        var bezeichnung = string.IsNullOrWhiteSpace(entwurf.Name) ? entwurf.Id : entwurf.Name.Trim();
        var gruppe = string.IsNullOrWhiteSpace(entwurf.Gruppe) ? "Eigene Schilder" : entwurf.Gruppe.Trim();

        var eintrag = new DesignEintrag(entwurf.Id, bezeichnung, gruppe, entwurf.Zusatz,
            SvgErzeuger.Seitenverhaeltnis(svg), DateTimeOffset.Now);

        using var connection = Open();
        using var command = connection.CreateCommand();
        // Saving an existing key overwrites every column of that row instead of adding a second
        // one.
        command.CommandText = """
            INSERT INTO designed_signs (id, name, grp, supplement, aspect, modified_at, design, svg)
            VALUES ($id, $name, $grp, $sup, $aspect, $modified, $design, $svg)
            ON CONFLICT(id) DO UPDATE SET name = excluded.name, grp = excluded.grp, supplement = excluded.supplement,
                aspect = excluded.aspect, modified_at = excluded.modified_at, design = excluded.design, svg = excluded.svg
            """;
        command.Parameters.AddWithValue("$id", eintrag.Nr);
        command.Parameters.AddWithValue("$name", eintrag.Bezeichnung);
        command.Parameters.AddWithValue("$grp", eintrag.Gruppe);
        command.Parameters.AddWithValue("$sup", eintrag.Zusatz ? 1 : 0);
        command.Parameters.AddWithValue("$aspect", eintrag.Seitenverhaeltnis);
        command.Parameters.AddWithValue("$modified", eintrag.Geaendert.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$design", entwurf.ZuJson());
        command.Parameters.AddWithValue("$svg", svg);
        command.ExecuteNonQuery();
        return eintrag;
    }

    public void Loesche(string id)
    {
        // Unlike the read methods, a malformed key throws here; a valid key with no row deletes
        // nothing.
        if (!IdMuster.IsMatch(id)) throw new ArgumentException($"Ungültige Kennung: {id}");

        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM designed_signs WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Anchored "E-" plus four or more digits; group 1 holds the number that NaechsteId parses.
    /// </summary>
    private static readonly Regex IdMuster = new(@"^E-(\d{4,})$", RegexOptions.Compiled);
}
