/*
 * Extends the shared report view model with two commands: editing one report item, and
 * bulk-editing settings across all report items. Refreshing the template drops the old template,
 * sets up the report items under the report's culture, then runs the base refresh. Both edit
 * commands clear Report.Current while their dialog is open and restore it afterwards. A confirmed
 * bulk edit copies each chosen value to every item that defines that property.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using BuildingDesign.Project;
using BuildingDesign.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BuildingDesign.Report;

/// <summary>
/// View model for the report view.
/// </summary>
public class ReportViewViewModel : LorsaRa.UI.WPF.Reports.ReportViewViewModel
	{
	/// <summary>
	/// Passed to Helper.SetupReportItems on every template refresh.
	/// </summary>
	private ProjectViewModel _projectViewModel;

	/// <summary>
	/// Constructor.
	/// </summary>
	public ReportViewViewModel(string defaultPrinterName, ProjectViewModel projectViewModel)
		: base(defaultPrinterName, false) =>
		_projectViewModel = projectViewModel;

	/// <summary>
	/// Set a value if the source contains the property.
	/// </summary>
	public static void SetValueIfPropertyIsPresent(DynamicProperties source, Item target,
		DynamicProperty property)
		{
		// Items without the property are skipped, so a bulk value only reaches items that define
		// it.
		if (target.Contains(property))
			target.SetValue(property, source.GetValue(property, true));
		}

	/// <summary>
	/// Initializes commands.
	/// </summary>
	protected override void InitCommands()
		{
		base.InitCommands();

		LorsaRa.Common.MVVM.Helper.AddEditCommand<Item>(Commands,
			OnEdit,
			OnCanEdit);
		Commands.Add(OnEditSettings, OnCanEditSettings, "EditSettings",
			Resources.ReportViewerEx_BulkSettings);
		}

	/// <inheritdoc/>
	protected override async System.Threading.Tasks.Task RefreshTemplate()
		{
		// The old template is dropped before the items are set up again.
		if (Report is not null)
			Report.Template = null;

		// Items are set up with the report culture active, and the previous culture returns before
		// the base refresh runs.
		using (CultureSelector.Instance.SetTemporaryCulture(ReportSettings.ReportCulture))
			{ await Helper.SetupReportItems(_projectViewModel, false); }

		await base.RefreshTemplate();
		}

	/// <summary>
	/// Enabled only when the settings are this project's ReportSettings type, the same cast
	/// OnEditSettings repeats.
	/// </summary>
	private bool OnCanEditSettings() =>
		ReportSettings is ReportSettings;

	private void OnEditSettings()
		{
		var reportSettings = ReportSettings as ReportSettings;
		if (reportSettings is null)
			return;

		// Each top-level item is flattened with all its descendants so bulk values also reach
		// nested items.
		var allItems = reportSettings.Items.SelectMany(i => i.ThisAndAllChildren()).ToArray();
		var properties = GetProperties(allItems);

		var item = new DynamicProperties();
		item.SetFromSettings(properties);

		LorsaRa.UI.WPF.Reports.Report.Current = null;
		// The dialog edits a clone, so cancelling leaves the live settings unchanged.
		var groupReportSettingsViewModel = new GroupReportSettingsViewModel(item, reportSettings.Clone() as ReportSettings,
			"Report/ProjectTemplate.xaml");
		// Only a true result applies the values; false or null applies nothing.
		if (NavigationService.Current.NavigateTo(groupReportSettingsViewModel, false) == true)
			ApplySettingsItem(allItems, properties, groupReportSettingsViewModel.Model);

		// Called whether or not the dialog was confirmed.
		groupReportSettingsViewModel.Clear();
		LorsaRa.UI.WPF.Reports.Report.Current = Report;
		}

	/// <summary>
	/// A null item, or one with no property in the Settings group, disables the command.
	/// </summary>
	private bool OnCanEdit(Item item)
		{
		// See if there is a visible report property
		if (item is not null)
			foreach (var property in item.Properties)
				if (IsReportSettingsProperty(property))
					return true;

		return false;
		}

	private void OnEdit(Item item)
		{
		LorsaRa.UI.WPF.Reports.Report.Current = null;

		// Auto-refresh is off while the dialog is open and then restored, so a confirmed edit
		// re-evaluates the template once.
		var autoRefresh = AutoRefresh;
		AutoRefresh = false;

		var itemViewModel =
			new ItemViewModel(item, ReportSettings as ReportSettings, "Report/ItemTemplate.xaml");
		var res = NavigationService.Current.NavigateTo(itemViewModel, true);

		LorsaRa.UI.WPF.AdornerManager.Instance.RemoveAdorner();
		LorsaRa.UI.WPF.Reports.Report.Current = Report;
		AutoRefresh = autoRefresh;

		if (res == true)
			// We should re-evaluate the template
			OnReportSettingsPropertyChanged();
		}

	/// <summary>
	/// Checks every item against every collected property: for example, 3 items and 2 properties
	/// give 6 checks.
	/// </summary>
	private static void ApplySettingsItem(Item[] allItems, DynamicProperty[] properties,
		DynamicProperties item)
		{
		foreach (var child in allItems)
			foreach (var property in properties)
				SetValueIfPropertyIsPresent(item, child, property);
		}

	private static DynamicProperty[] GetProperties(Item[] allItems)
		{
		// A property shared by many items is kept only once.
		var properties = new HashSet<DynamicProperty>();
		foreach (var property in allItems.SelectMany(i => i.Properties))
			if (IsGroupReportSettingsProperty(property))
				properties.Add(property);

		return properties.ToArray();
		}

	/// <summary>
	/// Compares the property's Group metadata with the shared Group_Settings resource string.
	/// </summary>
	private static bool IsReportSettingsProperty(DynamicProperty property) =>
		Equals(((IMetadataKey<string, object>) Metadata.Group)[property.Metadata],
			LorsaRa.Common.Properties.Resources.Group_Settings);

	/// <summary>
	/// Only these four Helper properties are offered in the bulk dialog.
	/// </summary>
	private static bool IsGroupReportSettingsProperty(DynamicProperty property) =>
		property == Helper.InverseRatioProperty ||
		property == Helper.ViewModeProperty ||
		property == Helper.ViewerHeightModeProperty ||
		property == Helper.ShowDescriptionProperty;
	}
