/*
 * The layout of the program's data folder under the user's local application data: plan
 * database, designed signs, custom signs, pictograms, map packages, settings, log and licence.
 */
namespace Meltavo.VzPlan.Core;

public sealed class AppPaths
{
    public AppPaths(string dataDirectory) => DataDirectory = dataDirectory;

    public static AppPaths Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Meltavo", "VzPlan"));

    public string DataDirectory { get; }
    public string PlanDatabase => Path.Combine(DataDirectory, "plaene.db");
    public string DesignDatabase => Path.Combine(DataDirectory, "designs.db");
    public string CustomSignsDirectory => Path.Combine(DataDirectory, "eigene-zeichen");
    public string PictogramDirectory => Path.Combine(DataDirectory, "sinnbilder");
    public string MapsDirectory => Path.Combine(DataDirectory, "karten");
    public string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    public string LogFile => Path.Combine(DataDirectory, "vzplan.log");
    public string LicenseFile => Path.Combine(DataDirectory, "lizenz.lic");
}
