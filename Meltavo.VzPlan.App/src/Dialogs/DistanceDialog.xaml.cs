/*
 * Offers two ways to measure between posts, shows both lengths, and suggests a label formatted
 * from the chosen length. A null road length means no road path exists; this disables the
 * along-road option and leaves only the straight line. Ask returns the dialog itself so the caller
 * reads AlongRoad and Label after OK. Edit also shows a Delete button and reports deletion
 * separately from cancel, because both close with DialogResult false.
 */
using System.Windows;
using System.Windows.Controls;
using Meltavo.VzPlan.Core.Geometry;

namespace Meltavo.VzPlan.App.Dialogs;

/// Asks how to measure a distance between two posts: along the road, or in a straight line.
public partial class DistanceDialog : Window
{
    private readonly double? _road;
    private readonly double _beeline;
    private bool _deleteRequested;

    private DistanceDialog(string title, double? road, double beeline, bool alongRoad, string? label)
    {
        _road = road;
        _beeline = beeline;
        InitializeComponent();
        Title = title;
        AlongRoadText.Text = road is double r
            ? $"Entlang der Straße (gefahrene Strecke {r:0} m)"
            : "Entlang der Straße – nicht möglich (kein Straßenweg zwischen den Pfosten gefunden)";
        AlongRoadOption.IsEnabled = road is not null;
        BeelineText.Text = $"Gerade Linie (Luftlinie {beeline:0} m)";
        (alongRoad && road is not null ? AlongRoadOption : BeelineOption).IsChecked = true;
        if (label is not null) LabelBox.Text = label;
        Loaded += (_, _) =>
        {
            LabelBox.Focus();
            LabelBox.SelectAll();
        };
    }

    /// <summary>
    /// Both properties read the controls directly, so callers use them after ShowDialog returned
    /// true.
    /// </summary>
    public bool AlongRoad => AlongRoadOption.IsChecked == true;
    public string Label => LabelBox.Text.Trim();

    public static DistanceDialog? Ask(Window owner, double? road, double beeline)
    {
        // A new distance defaults to along-road whenever a road length is available.
        var dlg = new DistanceDialog("Maß einfügen", road, beeline, alongRoad: road is not null, label: null) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg : null;
    }

    /// <returns>
    /// The edited dialog (OK), or <c>deleted = true</c> when the user removed it; <c>null</c> on cancel.
    /// </returns>
    public static (DistanceDialog? dialog, bool deleted) Edit(
        Window owner, double? road, double beeline, bool alongRoad, string? label)
    {
        var dlg = new DistanceDialog("Maß bearbeiten", road, beeline, alongRoad, label) { Owner = owner };
        dlg.DeleteButton.Visibility = Visibility.Visible;
        var ok = dlg.ShowDialog() == true;
        // Delete also yields DialogResult false, so the flag is checked first; otherwise the OK
        // result decides between the dialog and null.
        return dlg._deleteRequested ? (null, true) : ((ok ? dlg : null), false);
    }

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // Skips calls that arrive before LabelBox is assigned.
        if (LabelBox is null) return;
        // Follow the suggestion only where the user hasn't typed their own text.
        var suggestion = PostPlacement.FormatDistance(AlongRoad ? _road ?? _beeline : _beeline);
        // The label is replaced only if it is empty or still equals the last suggestion; after a
        // suggestion is kept unchanged, switching mode replaces it, but any text the user changed
        // stays.
        if (LabelBox.Text.Length == 0 || LabelBox.Text == _suggestion)
            LabelBox.Text = suggestion;
        // Stored even when not applied, so later comparisons always use the latest suggestion.
        _suggestion = suggestion;
    }

    /// <summary>
    /// Starts empty, so before the first mode change only an empty box counts as untouched.
    /// </summary>
    private string _suggestion = "";

    private void LabelBox_TextChanged(object sender, TextChangedEventArgs e) =>
        OkButton.IsEnabled = Label.Length > 0;

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        _deleteRequested = true;
        DialogResult = false;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
