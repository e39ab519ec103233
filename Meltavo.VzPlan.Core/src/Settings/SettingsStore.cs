/*
 * Loads and saves UserSettings as an indented JSON file. A missing or unreadable file gives the
 * defaults, so a broken file never stops the program from starting.
 */
using System.Text.Json;

namespace Meltavo.VzPlan.Core.Settings;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _file;

    public SettingsStore(string file) => _file = file;

    public UserSettings Load()
    {
        try
        {
            return File.Exists(_file)
                ? JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(_file), Options) ?? new UserSettings()
                : new UserSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            AppLog.Error($"Einstellungen nicht lesbar ({_file}): {ex.Message}");
            return new UserSettings();
        }
    }

    public void Save(UserSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
        File.WriteAllText(_file, JsonSerializer.Serialize(settings, Options));
    }
}
