/*
 * Holds helpers for the SQLite file. One decides whether a path lies on a network location, which
 * PlanRepository uses to choose its journal mode. The other makes a consistent copy of a database
 * through SQLite's online backup instead of copying the file bytes.
 */
using Microsoft.Data.Sqlite;

namespace Meltavo.VzPlan.Core.Plans;

/// <summary>
/// Useful functions for working with the SQLite file.
/// <para>
/// SQLite has <c>WAL</c> as its fast journaling mode, but WAL needs mmap: the
/// <c>-wal</c>/<c>-shm</c> files live on the share itself and Windows does not
/// keep a memory-mapped network share especially coherent. When the file lies on
/// the network, it is therefore opened without WAL (<c>DELETE</c> journal).
/// </para>
/// </summary>
public static class DatabaseFile
{
    /// <summary>True for UNC paths and mapped network drives.</summary>
    public static bool IsNetworkPath(string path)
    {
        // Resolving to a full path first makes relative paths comparable; a path starting with two
        // backslashes is a UNC share.
        var full = Path.GetFullPath(path);
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            return true; // UNC
        try
        {
            // For drive-letter paths the drive type decides; a root that DriveInfo rejects with
            // ArgumentException counts as local.
            var root = Path.GetPathRoot(full);
            return root != null && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes a consistent copy of <paramref name="source"/> to
    /// <paramref name="target"/> via SQLite's backup API.
    /// </summary>
    public static void Copy(string source, string target)
    {
        // The target folder must exist before SQLite can create the target file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        // The source is opened read-only, and neither connection is pooled, so disposing them
        // releases both files at once.
        var srcCs = new SqliteConnectionStringBuilder()
        {
            DataSource = source,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString();
        var dstCs = new SqliteConnectionStringBuilder
        {
            DataSource = target,
            Pooling = false
        }.ToString();
        using var src = new SqliteConnection(srcCs);
        using var dst = new SqliteConnection(dstCs);
        src.Open();
        dst.Open();
        // Copies every page of the source into the target, replacing what the target held.
        src.BackupDatabase(dst);
    }
}
