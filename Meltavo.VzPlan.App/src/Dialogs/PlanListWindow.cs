/*
 * Modal list of the plans in a `PlanRepository`, filtered by name, with open, new, rename,
 * duplicate and delete actions. Each change is written straight to the repository and followed by
 * `Reload`, which re-reads the list, reapplies the filter and restores a selection. The caller
 * reads the outcome after `Open` returns. `PlanToOpen` is set only by opening or creating a plan.
 * `DeletedPlans` and `RenamedPlans` collect the ids changed while the window was shown, for
 * example so the caller can react to a plan it currently has open.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Meltavo.VzPlan.Core.Plans;

namespace Meltavo.VzPlan.App.Dialogs;

/// <summary>
/// Liste aller gespeicherten Pläne. <see cref="PlanToOpen"/> gibt den zu öffnenden Plan zurück.
/// </summary>
public partial class PlanListWindow : Window
{
	private readonly PlanRepository _repository;
	private readonly Func<Plan> _createPlan;
	/// <summary>
	/// Unfiltered list from the last `Reload`; `ApplyFilter` derives the shown items from it.
	/// </summary>
	private IReadOnlyList<PlanSummary> _all = Array.Empty<PlanSummary>();

	/// <summary>Vom Nutzer im Fenster gelöschte Pläne.</summary>
	public HashSet<Guid> DeletedPlans { get; } = new();

	/// <summary>Vom Nutzer im Fenster umbenannte Pläne.</summary>
	public HashSet<Guid> RenamedPlans { get; } = new();

	private PlanListWindow(PlanRepository repository, Func<Plan> createPlan, Guid? currentPlanId)
	{
		_repository = repository;
		_createPlan = createPlan;
		InitializeComponent();

		Reload(currentPlanId);
		// Focus is set once the window is loaded, so the keyboard works on the list right away.
		Loaded += (_, _) => PlanList.Focus();
	}

	public Guid? PlanToOpen { get; private set; }

	public static PlanListWindow Open(Window owner, PlanRepository repository, Func<Plan> createPlan, Guid? currentPlanId)
	{
		var window = new PlanListWindow(repository, createPlan, currentPlanId) { Owner = owner };
		window.ShowDialog();
		// The closed window is returned so the caller can read `PlanToOpen` and the change sets.
		return window;
	}

	private PlanSummary? Selected => PlanList.SelectedItem as PlanSummary;

	private void Reload(Guid? select = null)
	{
		_all = _repository.List();
		ApplyFilter();
		// Selects the shown plan with the requested id if one exists, otherwise the first shown
		// item. With no items the selection is null, which disables the selection buttons.
		PlanList.SelectedItem = PlanList.Items.Cast<PlanSummary>().FirstOrDefault(p => p.Id == select) ?? (PlanList.Items.Count > 0 ? PlanList.Items[0] : null);
		UpdateButtons();
	}

	private void ApplyFilter()
	{
		var filter = FilterBox.Text.Trim();
		// An empty or whitespace filter shows the full list. Otherwise the match is a
		// case-insensitive substring in the current culture, so "bau" matches "Baustelle Nord".
		PlanList.ItemsSource = string.IsNullOrEmpty(filter)
			? _all
			: _all.Where(p => p.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)).ToList();
	}

	private void UpdateButtons()
	{
		var hasSelection = Selected is not null;
		// These four actions need a selected plan; "New" stays enabled at all times.
		OpenButton.IsEnabled = RenameButton.IsEnabled = DuplicateButton.IsEnabled = DeleteButton.IsEnabled = hasSelection;
	}

	private void FilterBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

	private void PlanList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

	private void PlanList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
	{
		if (Selected is not null)
		{
			Open_Click(sender, e);
		}
	}

	private void Open_Click(object sender, RoutedEventArgs e)
	{
		var summary = Selected;
		if (summary is null)
		{
			return;
		}
		PlanToOpen = summary.Id;
		Close();
	}

	private void New_Click(object sender, RoutedEventArgs e)
	{
		var plan = _createPlan();
		// A null result, such as a cancelled creation, leaves the window open.
		if (plan is null)
		{
			return;
		}
		PlanToOpen = plan.Id;
		Close();
	}

	private void Rename_Click(object sender, RoutedEventArgs e)
	{
		var summary = Selected;
		if (summary is null)
		{
			return;
		}
		var name = TextInputDialog.Ask(this, "Plan umbenennen", "Neuer Name:", summary.Name,
			n => _repository.IsNameTaken(n, summary.Id) ? "Dieser Name ist bereits vergeben." : null);
		if (name is null)
		{
			return;
		}
		// The full plan is loaded, renamed and saved. If it cannot be loaded, nothing is changed
		// or recorded.
		var plan = _repository.Load(summary.Id);
		if (plan is null)
		{
			return;
		}
		plan.Name = name;
		_repository.Save(plan);
		RenamedPlans.Add(plan.Id);
		Reload(plan.Id);
	}

	private void Duplicate_Click(object sender, RoutedEventArgs e)
	{
		var summary = Selected;
		if (summary is null)
		{
			return;
		}
		// The copy is selected after the list is reloaded.
		var copy = _repository.Duplicate(summary.Id);
		Reload(copy.Id);
	}

	private void Delete_Click(object sender, RoutedEventArgs e)
	{
		var summary = Selected;
		if (summary is null)
		{
			return;
		}
		if (MessageBox.Show(this, $"Plan „{summary.Name}“ endgültig löschen?",
			"Plan löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
		{
			return;
		}
		_repository.Delete(summary.Id);
		DeletedPlans.Add(summary.Id);
		// No id is passed, because the deleted plan is gone; the first remaining item gets
		// selected.
		Reload();
	}
}
