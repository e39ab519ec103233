/*
 * Asks for a sign's distance to its reference post, showing the current road and straight-line
 * distances. The user picks one of two measuring modes. Measuring along the road is offered only
 * when a reference road name is given. `Ask` returns the dialog with `Distance` and `AlongRoad`
 * when confirmed, otherwise null.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Meltavo.VzPlan.App.Dialogs;

public partial class RelativeOffsetDialog : Window
{
	public double Distance { get; private set; }

	public bool AlongRoad => AlongRoadOption.IsChecked == true;

	private RelativeOffsetDialog(double? currentRoadDistance, double currentBeeline, string? referenceRoad)
	{
		InitializeComponent();
		var roadMode = referenceRoad is not null;
		InfoText.Text = (currentRoadDistance is { } d ? $"Aktueller Abstand: {d:0} m entlang der Straße, {currentBeeline:0} m Luftlinie."
			: $"Aktueller Abstand: {currentBeeline:0} m Luftlinie (keine Straßenverbindung gefunden).")
			+ (roadMode ? "\nDer Bezugspfosten steht an: " + referenceRoad : "");
		// The box is prefilled with the road distance if known, else the straight-line distance,
		// rounded. For example, 12.6 shows as "13".
		DistanceBox.Text = Math.Round(currentRoadDistance ?? currentBeeline).ToString(CultureInfo.CurrentCulture);
		// Road mode depends only on `referenceRoad`, so along-road stays selectable even when no
		// road distance could be computed.
		if (!roadMode)
		{
			AlongRoadOption.IsEnabled = false;
			BeelineOption.IsChecked = true;
			RoadHint.Text = "Entlang der Straße ist nicht möglich: Der Bezugspfosten steht nicht in Straßennähe oder das Straßennetz ist nicht geladen.";
		}
		Loaded += (_, _) => { DistanceBox.Focus(); DistanceBox.SelectAll(); };
	}

	/// <param name="currentRoadDistance">Aktueller Straßenabstand zum Bezugspfosten oder <c>null</c>, wenn nicht berechenbar.</param>
	/// <param name="currentBeeline">Aktuelle Luftlinie zum Bezugspfosten.</param>
	/// <param name="referenceRoad">Straße, an der der Bezugspfosten steht, oder <c>null</c> (reine Luftlinienmessung).</param>
	public static RelativeOffsetDialog? Ask(Window owner, double? currentRoadDistance, double currentBeeline, string? referenceRoad)
	{
		var dialog = new RelativeOffsetDialog(currentRoadDistance, currentBeeline, referenceRoad) { Owner = owner };
		return dialog.ShowDialog() == true ? dialog : null;
	}

	private void DistanceBox_TextChanged(object sender, TextChangedEventArgs e)
	{
		// Only a positive number in the current culture enables OK; on a German culture "12,5"
		// parses as 12.5.
		OkButton.IsEnabled = double.TryParse(DistanceBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) && value > 0;
	}

	private void Ok_Click(object sender, RoutedEventArgs e)
	{
		// OK is enabled only after the same parse succeeded, so this parse reads validated text;
		// setting `DialogResult` closes the dialog.
		Distance = double.Parse(DistanceBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture);
		DialogResult = true;
	}
}
