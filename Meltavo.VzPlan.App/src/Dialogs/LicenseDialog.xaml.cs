/*
 * Shows the current license state and accepts license files and map packages, either dropped on
 * the window or chosen in a file picker, routing both through HandleFiles. Files not ending in
 * .vzmap are license candidates, and only the first is passed to LicenseManager.Activate. A
 * successful activation updates heading and status and is kept in ActivatedLicense for Open to
 * return. Map packages go to a caller-supplied installer whose per-file results are shown with the
 * license message; without an installer they are ignored.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using Meltavo.VzPlan.Core;
using Meltavo.VzPlan.Core.Licensing;
using Meltavo.VzPlan.Core.Maps;
using Microsoft.Win32;

namespace Meltavo.VzPlan.App.Dialogs;

/// <summary>
/// Activation. License files (*.vzlic) and map packages (*.vzmap) can be dragged onto the
/// window or picked in a file dialog.
/// License and map handling are deliberately independent.
/// </summary>
public partial class LicenseDialog : Window
{
    /// <summary>Raw brushes for the green/red status text.</summary>
    private static readonly Brush Success = new SolidColorBrush(Color.FromRgb(0x1B, 0x7F, 0x3B));
    /// <summary>
    /// HandleFiles compares the current text color against Failure by reference to detect an
    /// earlier failure, so ShowResult must receive these exact instances.
    /// </summary>
    private static readonly Brush Failure = Brushes.Firebrick;

    private readonly LicenseManager _manager;
    /// <summary>
    /// Here this only sets the close button's caption; what closing means is left to the caller of
    /// Open.
    /// </summary>
    private readonly bool _startupBlocked;
    /// <summary>
    /// Null means dropped or picked map packages are ignored.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, IReadOnlyList<MapInstallResult>>? _installMaps;

    private LicenseDialog(LicenseManager manager, bool startupBlocked,
        Func<IReadOnlyList<string>, IReadOnlyList<MapInstallResult>>? installMaps)
    {
        _manager = manager;
        _startupBlocked = startupBlocked;
        _installMaps = installMaps;
        InitializeComponent();
        CloseButton.Content = startupBlocked ? "Beenden" : "Schließen";
        // State is read through Peek both here and after a successful activation.
        ShowState(manager.Peek());
    }

    /// <summary>The newly activated license, or null when the dialog was closed without activating.</summary>
    public LicenseData? ActivatedLicense { get; private set; }

    /// <summary>Opens the dialog; returns the activated license if one was accepted.</summary>
    public static LicenseData? Open(
        Window? owner, LicenseManager manager, bool startupBlocked = false,
        Func<IReadOnlyList<string>, IReadOnlyList<MapInstallResult>>? installMaps = null)
    {
        var dialog = new LicenseDialog(manager, startupBlocked, installMaps);
        // Without an owner the dialog is centered on the screen.
        if (owner is not null) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        return dialog.ActivatedLicense;
    }

    private void ShowState(LicenseState state)
    {
        // States are checked in order: licensed, otherwise still usable as a trial, otherwise
        // expired.
        if (state.IsLicensed)
        {
            HeadingText.Text = "RalsaVo ist aktiviert";
            IntroText.Text = "Eine neue Lizenzdatei (z. B. nach Verlängerung) können Sie jederzeit hier einspielen.";
        }
        else if (state.IsUsable)
        {
            HeadingText.Text = "Probeversion";
            IntroText.Text =
                "Voller Funktionsumfang für 14 Nutzungstage. Danach ist eine Lizenz erforderlich.";
        }
        else
        {
            HeadingText.Text = "Der Probezeitraum ist abgelaufen";
            IntroText.Text = "Bitte aktivieren Sie RalsaVo mit Ihrer Lizenzdatei, um weiterzuarbeiten. Ihre Pläne bleiben erhalten.";
        }
        StateText.Text = state.Details(System.Globalization.CultureInfo.CurrentCulture);
    }

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Lizenzdatei auswählen",
            Filter = "Lizenz und Kartenpakete|*.vzlic;*.vzmap|Alle Dateien (*.*)|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) == true) HandleFiles(dialog.FileNames);
    }

    /// <summary>Sorts the given files: license candidates (.vzlic) are activated, map packages
    /// (.vzmap) are handed to the map installer.</summary>
    private void HandleFiles(IReadOnlyList<string> files)
    {
        // Extensions match case-insensitively; every other file, including picks made with the
        // all-files filter, becomes a license candidate.
        var maps = files.Where(f => f.EndsWith(".vzmap", StringComparison.OrdinalIgnoreCase)).ToList();
        // Except also drops duplicate paths.
        var candidates = files.Except(maps).ToList();

        // Only the first candidate is tried; further non-map files are ignored.
        foreach (var file in candidates.Take(1))
            TryActivate(file);

        // Returns before touching the result text when there is nothing to install or no
        // installer.
        if (maps.Count == 0 || _installMaps is null) return;
        var results = _installMaps(maps);
        var message = string.Join("\n", results.Select(r => (r.Success ? "✔ " : "✖ ") + r.Message));
        // Map results are appended only when a license candidate was handled in this call and its
        // message is visible; otherwise they replace the text. Green needs every install to
        // succeed and, when a license candidate was handled, its color not to be Failure, so a
        // rejected license plus a successful map stays red.
        ShowResult(
            (ResultText.Visibility == Visibility.Visible && candidates.Count > 0 ? ResultText.Text + "\n" : "") + message,
            results.All(r => r.Success) && (candidates.Count == 0 || ResultText.Foreground != Failure) ? Success : Failure);
    }

    // ---------------------------------------------------------------- Drag & Drop

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, as a copy; anything else shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // The pattern requires a non-empty string array, so empty or other drop data is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
            HandleFiles(files);
    }

    // ---------------------------------------------------------------- activation

    private void TryActivate(string file)
    {
        LicenseData? accepted;
        try
        {
            // Activate returns null for a rejected file; only I/O and access errors are caught
            // here, so other exceptions leave this method.
            accepted = _manager.Activate(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowResult("Die Lizenzdatei konnte nicht gespeichert werden: " + ex.Message, Failure);
            return;
        }
        if (accepted is null)
        {
            // Rejections are logged with the file path before the message is shown.
            AppLog.Info("Lizenzaktivierung abgelehnt: " + file);
            ShowResult("Diese Datei ist keine gültige Lizenz für RalsaVo (ungültig, verändert oder beschädigt).", Failure);
            return;
        }
        ActivatedLicense = accepted;
        AppLog.Info("Lizenz aktiviert: " + accepted.LicenseId + " für " + accepted.Licensee);
        // State is read again so the heading switches to the activated view.
        ShowState(_manager.Peek());
        ShowResult("Vielen Dank! RalsaVo ist jetzt für " + accepted.Licensee + " aktiviert.", Success);
        // After activation in the startup case the close button reads as continuing instead of
        // quitting.
        CloseButton.Content = _startupBlocked ? "Weiter" : "Schließen";
    }

    private void ShowResult(string text, Brush color)
    {
        ResultText.Text = text;
        ResultText.Foreground = color;
        // Once shown, the result text stays visible; later calls overwrite its text and color.
        ResultText.Visibility = Visibility.Visible;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
