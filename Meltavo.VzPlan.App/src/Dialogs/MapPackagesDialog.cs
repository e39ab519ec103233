/*
 * Lists the offline map packages found in the host's maps directory, shows whether the licence
 * covers each one, and lets the user install `.vzmap` files or remove the selected package. Files
 * can be installed through a file picker or by dropping them on the window. Installing and
 * removing are passed to the `IMapPackageHost`; the outcomes then appear in `ResultText`, and
 * `Reload` rebuilds the list from disk. Before installing, each file's manifest version is
 * compared with the installed version of the same region. An older package goes ahead only if the
 * user confirms.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Meltavo.VzPlan.Core.Maps;

namespace Meltavo.VzPlan.App.Dialogs;

public partial class MapPackagesDialog : Window
{
	/// <summary>
	/// One list entry. `Key` is the region key passed to `RemoveMapPackage`, and the other values
	/// are bound to the grid columns by name.
	/// </summary>
	public sealed record Row(string Key, string Name, string DataDate, string Version, string Status);

	private readonly IMapPackageHost _host;

	private MapPackagesDialog(IMapPackageHost host)
	{
		_host = host;
		InitializeComponent();
		Reload();
	}

	public static void Open(Window owner, IMapPackageHost host)
	{
		new MapPackagesDialog(host) { Owner = owner }.ShowDialog();
	}

	private void Reload()
	{
		var license = _host.LicenseState;
		// The rows are rebuilt from the directory on every call, so the list reflects what the
		// host actually installed or removed.
		PackageList.ItemsSource = MapPackage.FindInstalled(_host.MapsDirectory)
			.Select(p => new Row(
				p.Manifest.RegionKey,
				p.Manifest.RegionName,
				p.Manifest.OsmDataDate.ToString("d"),
				p.Manifest.Version,
				license.CoversRegion(p.Manifest.RegionKey) ? "aktiv" : "nicht in der Lizenz"))
			.ToList();
		// Re-evaluated here because the list was just replaced.
		RemoveButton.IsEnabled = PackageList.SelectedItem is not null;
	}

	private void PackageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		RemoveButton.IsEnabled = PackageList.SelectedItem is not null;
	}

	private void Install_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new Microsoft.Win32.OpenFileDialog
		{
			Title = "Kartenpaket einspielen",
			Filter = "Kartenpaket (*.vzmap)|*.vzmap",
			Multiselect = true,
		};
		if (dialog.ShowDialog(this) == true)
		{
			Install(dialog.FileNames);
		}
	}

	private void Window_DragOver(object sender, DragEventArgs e)
	{
		// Any file drop is accepted at this stage; filtering by extension happens in
		// `Window_Drop`.
		e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
		e.Handled = true;
	}

	private void Window_Drop(object sender, DragEventArgs e)
	{
		if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
		{
			// The extension check ignores case, and non-`.vzmap` files are dropped silently; if
			// nothing remains, `Install` returns at once.
			Install(files.Where(f => f.EndsWith(".vzmap", StringComparison.OrdinalIgnoreCase)).ToArray());
		}
	}

	private void Install(IReadOnlyList<string> files)
	{
		if (files.Count == 0)
		{
			return;
		}
		// Maps each installed region key to its version string, used below to detect downgrades.
		var installed = MapPackage.FindInstalled(_host.MapsDirectory)
			.ToDictionary(p => p.Manifest.RegionKey, p => p.Manifest.Version);
		var toInstall = files.Where(file =>
		{
			var manifest = MapPackageFile.ReadManifest(file);
			// A file passes without a prompt if its manifest is unreadable, its region is not
			// installed, or its version is equal or higher, digit runs compared as numbers. Example:
			// installed "1.4", file "1.2" gives a negative result, so the user is asked; installed
			// "1.9", file "1.10" passes.
			static string Zahlen(string v) => System.Text.RegularExpressions.Regex.Replace(v, @"\d+", m => m.Value.PadLeft(20, '0'));
			if (manifest is null || !installed.TryGetValue(manifest.RegionKey, out var current) || string.CompareOrdinal(Zahlen(manifest.Version), Zahlen(current)) >= 0)
			{
				return true;
			}
			// The prompt defaults to No, and only an explicit Yes keeps the older file.
			return MessageBox.Show(this,
				$"Für {manifest.RegionName} ist bereits ein neueres Kartenpaket installiert (Stand {current}).\n" +
				$"Trotzdem das ältere Paket (Stand {manifest.Version}) einspielen?",
				"Kartenpaket einspielen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
		}).ToList();

		// The install runs synchronously on the UI thread, so the wait cursor is shown until the
		// host returns.
		Cursor = Cursors.Wait;
		var results = _host.InstallMapPackages(toInstall);
		Cursor = null;
		ShowResults(results);
		Reload();
	}

	private void Remove_Click(object sender, RoutedEventArgs e)
	{
		if (PackageList.SelectedItem is not Row row)
		{
			return;
		}
		if (MessageBox.Show(this,
			$"Kartenpaket „{row.Name}“ entfernen?\n" +
			"Pläne in dieser Region bleiben erhalten, die Karte wird dort aber nicht mehr angezeigt.",
			"Kartenpaket entfernen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
		{
			return;
		}
		_host.RemoveMapPackage(row.Key);
		// A single local success result is built so that removal uses the same display path as
		// installation.
		ShowResults([new MapInstallResult(true, $"{row.Name} entfernt.", null)]);
		Reload();
	}

	private void ShowResults(IReadOnlyList<MapInstallResult> results)
	{
		if (results.Count == 0)
		{
			return;
		}
		// Each message gets a check or cross prefix. The text turns green only when every result
		// succeeded and firebrick otherwise; an empty list leaves the previous text unchanged.
		ResultText.Text = string.Join("\n", results.Select(r => (r.Success ? "✔ " : "✖ ") + r.Message));
		ResultText.Foreground = results.All(r => r.Success) ? new SolidColorBrush(Color.FromRgb(27, 127, 59)) : Brushes.Firebrick;
		ResultText.Visibility = Visibility.Visible;
	}
}
