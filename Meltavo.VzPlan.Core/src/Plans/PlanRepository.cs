/*
 * Stores plans in one SQLite table. Each row holds the whole JSON document plus copies of name,
 * region, time and post count, so listing needs no deserialization. The constructor chooses the
 * journal mode and creates the table; every method then opens its own short-lived, unpooled
 * connection. Names are kept unique case-insensitively by the table constraint and by
 * SuggestUniqueName, which Save and Duplicate use to fill in or derive names.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Meltavo.VzPlan.Core.Plans;

/// <param name="PostCount">Number of posts in the plan, stored when the plan is saved.</param>
public sealed record PlanSummary(Guid Id, string Name, string RegionKey,
                                 DateTimeOffset ModifiedAt, int PostCount);

/// <summary>Access to the plan database.</summary>
public sealed class PlanRepository
{
    /// <summary>
    /// Save and Load share these options, so the JSON that is written and the JSON that is read
    /// agree.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new();

    private readonly string _connectionString;

    /// <remarks>
    /// When the file lies on the network, WAL is not used: SQLite's WAL needs
    /// mmap, and a memory-mapped network share is not especially coherent under
    /// Windows.
    /// </remarks>
    public PlanRepository(string databaseFile)
    {
        // Creates the folder so SQLite can create the file on first use.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databaseFile))!);
        // Pooling is off, so the file is released as soon as each connection is disposed.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFile,
            Pooling = false
        }.ToString();
        JournalMode = DatabaseFile.IsNetworkPath(databaseFile) ? "DELETE" : "WAL";
        EnsureSchema();
    }

    /// <summary>"WAL" (local file) or "DELETE" (network share).</summary>
    public string JournalMode { get; }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private void EnsureSchema()
    {
        using var connection = Open();
        using (var meta = connection.CreateCommand())
        {
            meta.CommandText = "PRAGMA journal_mode = " + JournalMode + ";" + """

                CREATE TABLE IF NOT EXISTS plans (
                    id          TEXT PRIMARY KEY,
                    name        TEXT NOT NULL UNIQUE COLLATE NOCASE,
                    region_key  TEXT NOT NULL,
                    modified_at TEXT NOT NULL,
                    post_count  INTEGER NOT NULL,
                    document    TEXT NOT NULL
                );
                """;
            meta.ExecuteNonQuery();
        }
    }

    public IReadOnlyList<PlanSummary> List()
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Reads only the copied columns, never the JSON document, so listing stays cheap however
        // large the plans are.
        cmd.CommandText = "SELECT id, name, region_key, modified_at, post_count FROM plans ORDER BY modified_at DESC";
        using var reader = cmd.ExecuteReader();
        var result = new List<PlanSummary>();
        while (reader.Read())
            result.Add(new PlanSummary(
                Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetString(2),
                DateTimeOffset.Parse(reader.GetString(3)), reader.GetInt32(4)));
        return result;
    }

    public Plan? Load(Guid id)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT document FROM plans WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        // A missing row gives a null scalar, which becomes a null plan; otherwise the stored
        // document is deserialized in full.
        return cmd.ExecuteScalar() is not string json
            ? null
            : JsonSerializer.Deserialize<Plan>(json, JsonOptions);
    }

    public void Save(Plan plan)
    {
        // A blank or whitespace-only name is replaced by a generated one, such as "Plan <today>",
        // or "Plan <today> (2)" if that is taken.
        if (string.IsNullOrWhiteSpace(plan.Name))
            plan.Name = SuggestUniqueName();
        // The stamp is set on the object before serializing, so the column and the JSON hold the
        // same time; the JSON is written in the current shape, so it gets the current schema number.
        plan.ModifiedAt = DateTimeOffset.Now;
        plan.SchemaVersion = Plan.CurrentSchemaVersion;
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Upserts on id: a new id inserts a row, and an existing id replaces every column. A name
        // that collides case-insensitively with another plan's name still violates UNIQUE and
        // throws SqliteException.
        cmd.CommandText = """
            INSERT INTO plans (id, name, region_key, modified_at, post_count, document)
            VALUES ($id, $name, $region, $modified, $posts, $doc)
            ON CONFLICT(id) DO UPDATE SET
                name = excluded.name, region_key = excluded.region_key, modified_at = excluded.modified_at,
                post_count = excluded.post_count, document = excluded.document
            """;
        cmd.Parameters.AddWithValue("$id", plan.Id.ToString());
        cmd.Parameters.AddWithValue("$name", plan.Name);
        cmd.Parameters.AddWithValue("$region", plan.RegionKey);
        cmd.Parameters.AddWithValue("$modified", plan.ModifiedAt.ToString("O"));
        // The count is a snapshot for the list view and changes only when the plan is saved again.
        cmd.Parameters.AddWithValue("$posts", plan.Posts.Count);
        cmd.Parameters.AddWithValue("$doc", JsonSerializer.Serialize(plan, JsonOptions));
        cmd.ExecuteNonQuery();
    }

    public void Delete(Guid id)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM plans WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        // An unknown id deletes nothing and raises no error.
        cmd.ExecuteNonQuery();
    }

    /// <summary>True when another plan already has this name (case-insensitive, as in SQLite).</summary>
    public bool IsNameTaken(string name, Guid? exceptId = null) =>
        List().Any(p => p.Id != exceptId &&
                        string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Duplicates a plan under a new name.</summary>
    public Plan Duplicate(Guid id)
    {
        // Load returns a fresh object, so changing Id and Name below leaves the stored original
        // untouched.
        var source = Load(id) ?? throw new InvalidOperationException("Plan nicht gefunden.");
        source.Id = Guid.NewGuid();
        // For example, "Main road" becomes "Main road (Kopie)", or "Main road (Kopie) (2)" if that
        // name is taken.
        source.Name = SuggestUniqueName(source.Name + " (Kopie)");
        source.CreatedAt = DateTimeOffset.Now;
        // The new id makes Save insert a new row; nested post ids stay as they were in the source.
        Save(source);
        return source;
    }

    /// <summary>A name that no other plan has yet.</summary>
    public string SuggestUniqueName(string? baseName = null)
    {
        // The default base name carries today's date as yyyy-MM-dd.
        baseName ??= $"Plan {DateTime.Today:yyyy-MM-dd}";
        // Compares case-insensitively, as the NOCASE column does for ASCII letters.
        var taken = List().Select(p => p.Name)
                          .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(baseName)) return baseName;
        // Counts up from 2 until a name is free: with "X" and "X (2)" taken, the result is "X
        // (3)". The loop ends because the set of taken names is finite.
        for (var i = 2; ; i++)
        {
            var candidate = $"{baseName} ({i})";
            if (!taken.Contains(candidate)) return candidate;
        }
    }
}
