/*
 * Stores custom signs in SQLite, each row holding the whole sign as JSON next to copies of its id,
 * name and modification time. The constructor creates the folder and table. Every method then
 * opens and disposes its own connection, so no connection is held between calls. Save doubles as
 * insert and update, keyed by the sign's Id.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Meltavo.VzPlan.Core.Catalog;

/// <summary>
/// Table <c>custom_signs</c> in a SQLite database file, one JSON document per sign.
/// </summary>
public sealed class CustomSignRepository
{
    private readonly string _connectionString;

    public CustomSignRepository(string databaseFile)
    {
        // SQLite creates a missing database file but not its folder, so the folder is created
        // first.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databaseFile))!);
        // With pooling off, disposing a connection closes the database file instead of keeping it
        // open in a pool.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile, Pooling = false }.ToString();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS custom_signs (
                id          TEXT PRIMARY KEY,
                name        TEXT NOT NULL,
                modified_at TEXT NOT NULL,
                document    TEXT NOT NULL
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

    public IReadOnlyList<CustomSign> List()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The name column serves this ordering; the signs themselves come from the JSON documents.
        command.CommandText = "SELECT document FROM custom_signs ORDER BY name COLLATE NOCASE";
        using var reader = command.ExecuteReader();
        var signs = new List<CustomSign>();
        while (reader.Read())
            if (JsonSerializer.Deserialize<CustomSign>(reader.GetString(0)) is { } sign) signs.Add(sign);
        return signs;
    }

    /// <summary>
    /// Example: a sign with a blank name and the lines "Anlieger", "" and "frei" is saved as
    /// "Anlieger / frei"; a name with text is kept.
    /// </summary>
    public void Save(CustomSign sign)
    {
        // Title auto-fill: the sign's non-empty lines joined.
        if (string.IsNullOrWhiteSpace(sign.Name)) sign.Name = string.Join(" / ", sign.Lines.Where(l => l.Length > 0));
        // Set before serializing so the column and the JSON document carry the same time; the
        // caller's object is updated too.
        sign.ModifiedAt = DateTimeOffset.Now;
        using var connection = Open();
        using var command = connection.CreateCommand();
        // An existing Id replaces its row, so saving an edited sign never adds a second row.
        command.CommandText = """
            INSERT INTO custom_signs (id, name, modified_at, document) VALUES ($id, $name, $modified, $doc)
            ON CONFLICT(id) DO UPDATE SET name = excluded.name, modified_at = excluded.modified_at, document = excluded.document
            """;
        command.Parameters.AddWithValue("$id", sign.Id.ToString());
        command.Parameters.AddWithValue("$name", sign.Name);
        // Round-trip ISO 8601 text.
        command.Parameters.AddWithValue("$modified", sign.ModifiedAt.ToString("O"));
        command.Parameters.AddWithValue("$doc", JsonSerializer.Serialize(sign));
        command.ExecuteNonQuery();
    }

    public void Delete(Guid id)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // An unknown id deletes nothing and raises no error.
        command.CommandText = "DELETE FROM custom_signs WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString());
        command.ExecuteNonQuery();
    }
}
