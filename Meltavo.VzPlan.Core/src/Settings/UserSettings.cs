/*
 * What the program remembers between starts: window and pane layout, the last map view and plan,
 * workspace and export choices, and the favourite signs and sign combinations of the catalog.
 */
using Meltavo.VzPlan.Core.Plans;

namespace Meltavo.VzPlan.Core.Settings;

/// <summary>Benutzereinstellungen, als JSON gespeichert.</summary>
public sealed class UserSettings
{
    public double WindowWidth { get; set; } = 1400;
    public double WindowHeight { get; set; } = 900;
    public bool WindowMaximized { get; set; }
    public double CatalogPaneWidth { get; set; } = 320;
    public double PostPaneWidth { get; set; } = 340;
    public double ToolbarScale { get; set; } = 1.0;

    /// <summary>Fester Start-Zoom; <c>null</c> = die zuletzt gezeigte Ansicht.</summary>
    public double? StartZoom { get; set; }
    public double LastZoom { get; set; } = 15;
    public double LastCenterLat { get; set; } = 47.69;
    public double LastCenterLon { get; set; } = 9.17;
    public Guid? LastPlanId { get; set; }
    /// <summary>Pfad der Plandatenbank; leer = der Standardort.</summary>
    public string DatabasePath { get; set; } = "";

    public double SignScale { get; set; } = 1.0;
    public double DefaultSideOffsetM { get; set; } = 1.5;
    public bool MagnetEnabled { get; set; } = true;

    public double ExportPixelRatio { get; set; } = 2;
    /// <summary>"png" oder "jpg".</summary>
    public string ExportFormat { get; set; } = "png";
    public bool ExportLegend { get; set; } = true;
    public string LegendCreator { get; set; } = "";
    public string LegendOrganisation { get; set; } = "";
    public string LegendLogoFile { get; set; } = "";
    public string? LastExportDirectory { get; set; }

    public List<string> FavoriteSignRefs { get; set; } = [];
    public List<FavoriteCombination> FavoriteCombinations { get; set; } = [];
}

/// <summary>Eine gemerkte Schildkombination eines Pfostens.</summary>
public sealed class FavoriteCombination
{
    public string Name { get; set; } = "";
    public List<PostSign> Signs { get; set; } = [];
    public List<PostSign> BackSigns { get; set; } = [];
}
