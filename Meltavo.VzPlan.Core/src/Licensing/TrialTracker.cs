/*
 * Tracks trial use as a list of calendar dates, stored as JSON in a file and, when one is given,
 * in a mirror. Each read merges both copies, so removing one copy keeps the days listed in the
 * other, and each registration writes the merged list back to both. Once today is counted, the
 * remaining figure includes it: with 14 allowed days the first day returns 14 and the fourteenth
 * returns 1.
 */
using System.Text.Json;

namespace Meltavo.VzPlan.Core.Licensing;

/// <summary>
/// Probezeit: <see cref="TrialDays"/> Nutzungstage, jeder Kalendertag zählt höchstens einmal. Die
/// verbrauchten Tage stehen als JSON in einer Datei und optional in einem zweiten Ort (Registry-Spiegel).
/// </summary>
public sealed class TrialTracker
{
    private string _file;
    private ITrialMirror? _mirror;
    public const int TrialDays = 14;

    private readonly Func<DateOnly> _today;

    public TrialTracker(string filePath, Func<DateOnly>? today = null, ITrialMirror? mirror = null)
    {
        _file = filePath;
        _mirror = mirror;
        // Without a clock the local date is used, so a new day begins at local midnight.
        _today = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
    }

    /// <summary>
    /// Registriert den heutigen Kalendertag als Nutzungstag und liefert die verbleibenden Nutzungstage
    /// einschließlich des heutigen. Ein erneuter Start am selben Tag ändert nichts. Ist die Probezeit
    /// ausgeschöpft, liefert die Methode ohne neue Registrierung <c>0</c>.
    /// </summary>
    public int RegisterUsageAndGetRemainingDays()
    {
        var state = Load();
        var today = _today();
        if (!state.UsedDays.Contains(today))
        {
            // A fifteenth new date is refused without saving, so an exhausted trial is not written
            // again.
            if (state.UsedDays.Count >= TrialDays)
                return 0;
            state.UsedDays.Add(today);
        }
        // Saving even when today is already listed writes the merged union back, so file and
        // mirror catch up with each other.
        Save(state);
        return TrialDays - state.UsedDays.Count + 1;
    }

    /// <summary>Verbleibende Nutzungstage der Probezeit bei berücksichtigtem heutigem Tag (nur Lesen).</summary>
    public int RemainingDays
    {
        get
        {
            var used = Load().UsedDays;
            // Matches what a registration would return: 3 used days excluding today give 14 − 3 =
            // 11, and 3 including today give 14 − 3 + 1 = 12.
            return Math.Max(0, TrialDays - used.Count + (used.Contains(_today()) ? 1 : 0));
        }
    }

    /// <summary>Die Probezeit ist ausgeschöpft und der heutige Tag ist keiner ihrer Nutzungstage.</summary>
    public bool IsExpired
    {
        get
        {
            var used = Load().UsedDays;
            return used.Count >= TrialDays && !used.Contains(_today());
        }
    }

    /// <summary>Verbrauchte Nutzungstage: Vereinigung der Stände aus Datei und Spiegel.</summary>
    private TrialState Load()
    {
        var fromFile = Parse(File.Exists(_file) ? SafeRead(_file) : null);
        var fromMirror = Parse(_mirror?.Read());
        // Union drops dates found in both copies, so each day is counted once.
        return new TrialState { UsedDays = fromFile.UsedDays.Union(fromMirror.UsedDays).Order().ToList() };
    }

    private static TrialState Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new TrialState();
        try
        {
            return JsonSerializer.Deserialize<TrialState>(json) ?? new TrialState();
        }
        catch (JsonException)
        {
            // Beschädigter Stand: vorsorglich als bereits vollständig verbraucht behandeln, damit ein
            // manipulierter Stand die Probezeit nicht zurücksetzt.
            return new TrialState { UsedDays = Enumerable.Range(0, TrialDays).Select(i => DateOnly.MinValue.AddDays(i)).ToList() };
        }
    }
    private static string? SafeRead(string path)
    {
        try { return File.ReadAllText(path); }
        catch (IOException) { return null; }
    }

    private void Save(TrialState state)
    {
        var json = JsonSerializer.Serialize(state);
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, json);
        _mirror?.Write(json);
    }

    private sealed class TrialState
    {
        public List<DateOnly> UsedDays { get; set; } = new();
    }
}
