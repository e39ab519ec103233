/*
 * Shows the running assembly version, the current license details and one line per installed map
 * package. The License and Maps buttons pass this window to optional callbacks supplied by the
 * caller and then close it. The link and notices handlers start external processes through shell
 * execute.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using Meltavo.VzPlan.Core.Licensing;

namespace Meltavo.VzPlan.App.Dialogs;

/// <summary>Version, license and third-party notices.</summary>
public partial class InfoDialog : Window
{
    private const string NoticesFile = "THIRD-PARTY-NOTICES.md";
    private readonly Action<Window>? _openLicense;
    private readonly Action<Window>? _openMaps;

    private InfoDialog(
        LicenseState license, IReadOnlyList<Core.Maps.MapPackage> packages,
        Action<Window>? openLicense, Action<Window>? openMaps)
    {
        _openLicense = openLicense;
        _openMaps = openMaps;
        InitializeComponent();
        // ToString(3) shows major.minor.build; a missing version leaves just the prefix.
        VersionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        LicenseText.Text = license.Details(System.Globalization.CultureInfo.CurrentCulture);
        LicenseButton.Content = license.IsLicensed ? "Lizenz …" : "Lizenz aktivieren …";
        // Each package line gives region name, OSM data date in short date format and package
        // version.
        MapsText.Text = packages.Count == 0
            ? "Kein Kartenpaket installiert."
            : string.Join("\n", packages.Select(p =>
                $"{p.Manifest.RegionName}: OSM-Datenstand {p.Manifest.OsmDataDate:d}, Paket {p.Manifest.Version}"));
    }

    public static void Open(
        Window owner, LicenseState license, IReadOnlyList<Core.Maps.MapPackage> packages,
        Action<Window>? openLicense = null, Action<Window>? openMaps = null)
    {
        new InfoDialog(license, packages, openLicense, openMaps) { Owner = owner }.ShowDialog();
    }

    private void Maps_Click(object sender, RoutedEventArgs e)
    {
        // The callback runs while this dialog is still open and receives it as owner; the dialog
        // closes after the callback returns, and without a callback the button only closes it.
        _openMaps?.Invoke(this);
        Close();
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        _openLicense?.Invoke(this);
        Close();
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Shell execute opens the address with the system's default handler; marking the event
        // handled stops the hyperlink from navigating on its own.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void Notices_Click(object sender, RoutedEventArgs e)
    {
        var path = Path.Combine(AppContext.BaseDirectory, NoticesFile);
        // Does nothing when the notices file is absent from the application folder; the path is
        // quoted so spaces in the folder name survive.
        if (File.Exists(path))
            Process.Start(new ProcessStartInfo("notepad.exe", $"\"{path}\"") { UseShellExecute = true });
    }
}
