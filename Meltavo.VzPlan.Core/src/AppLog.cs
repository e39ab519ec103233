/*
 * Appends time-stamped lines to the log file in the data folder. Logging never throws: a line that
 * cannot be written is dropped.
 */
using System.Globalization;

namespace Meltavo.VzPlan.Core;

public static class AppLog
{
    private static readonly object Lock = new();

    /// <summary>Die Logdatei; Standard ist die im Datenordner.</summary>
    public static string File { get; set; } = AppPaths.Default.LogFile;

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message) => Write("FEHLER", message);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(File))!);
                System.IO.File.AppendAllText(File,
                    $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} {level} {message}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
