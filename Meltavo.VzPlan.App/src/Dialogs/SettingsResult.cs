namespace Meltavo.VzPlan.App.Dialogs;

/// <summary>Result of the workspace + export settings dialog.</summary>
public sealed record SettingsResult(
    double? FixedStartZoom,
    double SignScale,
    double ToolbarScale,
    double DefaultSideOffsetM,
    double ExportPixelRatio,
    string ExportFormat,
    bool ExportLegend,
    string LegendCreator,
    string LegendOrganisation,
    string LegendLogoFile,
    string ExportDirectory,
    string DatabasePath,
    bool CopyDatabase,
    bool ResetLayout);
