/*
 * Workspace, export and database settings. The fields are filled from the current settings; OK
 * checks every number in the current culture and stays open with a message when one is not valid.
 * Ask returns the entered values as a SettingsResult, or null when cancelled.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Meltavo.VzPlan.Core.Settings;
using Microsoft.Win32;

namespace Meltavo.VzPlan.App.Dialogs;

public partial class SettingsDialog : Window
{
    private SettingsResult? _result;

    private SettingsDialog(UserSettings settings)
    {
        InitializeComponent();
        StartZoomBox.Text = settings.StartZoom?.ToString(CultureInfo.CurrentCulture) ?? "";
        SignScaleBox.Text = settings.SignScale.ToString(CultureInfo.CurrentCulture);
        ToolbarScaleBox.Text = settings.ToolbarScale.ToString(CultureInfo.CurrentCulture);
        SideOffsetBox.Text = settings.DefaultSideOffsetM.ToString(CultureInfo.CurrentCulture);
        PixelRatioBox.Text = settings.ExportPixelRatio.ToString(CultureInfo.CurrentCulture);
        FormatBox.SelectedIndex = settings.ExportFormat == "jpg" ? 1 : 0;
        LegendCheck.IsChecked = settings.ExportLegend;
        CreatorBox.Text = settings.LegendCreator;
        OrganisationBox.Text = settings.LegendOrganisation;
        LogoBox.Text = settings.LegendLogoFile;
        ExportDirectoryBox.Text = settings.LastExportDirectory ?? "";
        DatabaseBox.Text = settings.DatabasePath;
    }

    public static SettingsResult? Ask(Window owner, UserSettings settings)
    {
        var dialog = new SettingsDialog(settings) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog._result : null;
    }

    /// <summary>Liest eine positive Zahl; sonst Meldung, Fokus auf das Feld und <c>null</c>.</summary>
    private double? Number(TextBox box, string name)
    {
        if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) && value > 0)
            return value;
        MessageBox.Show(this, $"„{box.Text}“ ist keine gültige Zahl für {name}.", "Einstellungen",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        box.Focus();
        box.SelectAll();
        return null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        double? startZoom = null;
        if (StartZoomBox.Text.Trim().Length > 0 && (startZoom = Number(StartZoomBox, "die Startzoomstufe")) is null) return;
        if (Number(SignScaleBox, "die Schildgröße") is not { } signScale) return;
        if (Number(ToolbarScaleBox, "die Größe der Werkzeugleiste") is not { } toolbarScale) return;
        if (Number(SideOffsetBox, "den Seitenabstand") is not { } sideOffset) return;
        if (Number(PixelRatioBox, "die Auflösung") is not { } pixelRatio) return;
        _result = new SettingsResult(startZoom, signScale, toolbarScale, sideOffset, pixelRatio,
            FormatBox.SelectedIndex == 1 ? "jpg" : "png", LegendCheck.IsChecked == true, CreatorBox.Text.Trim(),
            OrganisationBox.Text.Trim(), LogoBox.Text.Trim(), ExportDirectoryBox.Text.Trim(), DatabaseBox.Text.Trim(),
            CopyDatabaseCheck.IsChecked == true, ResetLayoutCheck.IsChecked == true);
        DialogResult = true;
    }

    private void BrowseLogo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Logo für die Legende", Filter = "Bilder (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
        if (dialog.ShowDialog(this) == true) LogoBox.Text = dialog.FileName;
    }

    private void BrowseExportDirectory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Exportordner" };
        if (dialog.ShowDialog(this) == true) ExportDirectoryBox.Text = dialog.FolderName;
    }

    private void BrowseDatabase_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Plandatenbank", Filter = "Plandatenbank (*.db)|*.db", DefaultExt = ".db", OverwritePrompt = false,
        };
        if (dialog.ShowDialog(this) == true) DatabaseBox.Text = dialog.FileName;
    }
}
