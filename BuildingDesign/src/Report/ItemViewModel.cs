/*
 * Edits a report item in a dialog by working on a clone, so the original changes only when OK
 * copies the clone back. Cancel leaves the original untouched. A weak property-changed listener on
 * the clone refreshes AvailableProperties, so the editor shows or hides properties as the values
 * change. A report preview is built on the clone and laid out for the page size of the report
 * settings.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.UI.WPF.Reports;

namespace BuildingDesign.Report;

public class ItemViewModel : WindowViewModelBase<DynamicProperties>, IWeakEventListener
{
	/// <summary>
	/// Model is the clone returned by CloneOrDefault, while _item keeps the original for OnOk. The
	/// empty property name subscribes to every property change.
	/// </summary>
	public ItemViewModel(DynamicProperties item, ReportSettings reportSettings, string reportTemplateFileName) : base(item.CloneOrDefault())
	{
		WindowTitle = LorsaRa.Common.Properties.Resources.Group_Settings;
		// The report settings field must be set before the Report is created, because its
		// initializer reads ReportSettings.
		_reportSettings = reportSettings;
		_reportTemplateFileName = reportTemplateFileName;
		_item = item;

		if (Model is not null) {
			AvailableProperties = Model.AvailableProperties.ToArray();

			PropertyChangedEventManager.AddListener(Model, this, "");
		}

		LorsaRa.UI.WPF.Reports.Report report = new LorsaRa.UI.WPF.Reports.Report() {
			ReportSettings = ReportSettings, DataContext = Model,
			CreateReportTemplateFunc = r => DocumentFactory.CreateReportTemplate(r, reportTemplateFileName)
		};

		if (reportSettings is not null) {
			var size = reportSettings.ActualPageWithoutMarginAndBorderSize;
			Model?.UpdateConfiguration(size);
		}

		ReportViewViewModel = new LorsaRa.UI.WPF.Reports.ReportViewViewModel() {
			Report = report, ReportSettings = reportSettings, AutoRefresh = false
		};
	}

	/// <summary>
	/// A new array with the same names in the same order is ignored. For example, replacing [A, B]
	/// with a fresh [A, B] raises no change, so bound editors are not rebuilt.
	/// </summary>
	public LorsaRa.Common.PropertyDefinitions.IProperty[] AvailableProperties {
		get => _availableProperties;
		set {
			if (value == _availableProperties) {
				return;
			}

			if (value is not null && _availableProperties is not null && value.Length == _availableProperties.Length) {
				bool same = true;
				for (int i = 0; i < value.Length; i++) {
					if (value[i].Name != _availableProperties[i].Name) {
						same = false;
						break;
					}
				}

				if (same) {
					return;
				}
			}

			SetValue(nameof(AvailableProperties), value, ref _availableProperties);
		}
	}

	public DynamicProperties Item => _item;
	public ReportSettings ReportSettings => _reportSettings;
	public string ReportTemplateFileName => _reportTemplateFileName;

	public LorsaRa.UI.WPF.Reports.ReportViewViewModel ReportViewViewModel { get; }

	public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
	{
		DoReceiveWeakEvent(e);
		return true;
	}

	public override void Clear()
	{
		base.Clear();
		ReportViewViewModel.Clear();
	}

	/// <summary>
	/// Any change on the model, such as switching the view mode, recomputes the property list. The
	/// setter then drops the update if the names stay the same.
	/// </summary>
	protected virtual void DoReceiveWeakEvent(EventArgs e)
	{
		if (Model is not null) {
			AvailableProperties = Model.AvailableProperties.ToArray();
		} else {
			AvailableProperties = null;
		}
	}

	protected override void InitCommands()
	{
		Commands.AddOKCommand(OnOk);
		Commands.AddCancelCommand(OnCancel);
	}

	/// <summary>
	/// The listener moves from the old model to the new one, so only the current model's changes
	/// refresh the list.
	/// </summary>
	protected override void OnModelChanged(DynamicProperties newValue, DynamicProperties oldValue)
	{
		base.OnModelChanged(newValue, oldValue);

		if (oldValue is not null) {
			PropertyChangedEventManager.RemoveListener(oldValue, this, "");
		}

		if (newValue is not null) {
			AvailableProperties = newValue.AvailableProperties.ToArray();
			PropertyChangedEventManager.AddListener(newValue, this, "");
		}
	}

	/// <summary>
	/// Writes the edited clone back into the original item, then closes with true; Cancel closes
	/// with null.
	/// </summary>
	private void OnOk()
	{
		Model.CopyTo(Item, false);
		NavigateBack(true);
	}

	private void OnCancel()
	{
		NavigateBack(null);
	}

	private ReportSettings _reportSettings;
	private LorsaRa.Common.PropertyDefinitions.IProperty[] _availableProperties;
	private DynamicProperties _item;
	private string _reportTemplateFileName;
}
