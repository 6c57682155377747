using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

using LorsaRa.Common.Collections;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.Reports;

namespace BuildingDesign.Report;

public class ItemsList : Section, IReportControl
{
	public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(ItemsList), new PropertyMetadata(null));

	/// <summary>
	/// With a template, every element of the list (such as a page of the computation overview) is
	/// shown by it; without one, the list holds report items shown by their own templates.
	/// </summary>
	public DataTemplate ItemTemplate {
		get => (DataTemplate)GetValue(ItemTemplateProperty);
		set => SetValue(ItemTemplateProperty, value);
	}

	public ItemsList()
	{
		// Inner report adds margins. Set it to zero to prevent this.
		Margin = new Thickness(0);
		Padding = new Thickness(0);

		LorsaRa.UI.WPF.Reports.Report.AddReportControl(this);
	}

	public void OnFlowDocumentReady()
	{
		if (ItemTemplate is not null && DataContext is System.Collections.IEnumerable elements) {
			foreach (var element in elements) {
				if (ItemTemplate.LoadTemplatedContentWithBindings(element) is Block elementContent) {
					Blocks.Add(elementContent);
				}
			}
			return;
		}

		// Nothing is added when the data context is not a list of items or the list is empty.
		if (DataContext is not IList<Item> items || items.IsNullOrEmpty()) {
			return;
		}

		foreach (var item in items) {
			// Disabled items and items without a template are left out of the report.
			if (item.IsEnabled && item.DataTemplate is not null) {
				// Only template content that is a Block can be added to a Section; it starts a new
				// page where the item asks to (StartAtNewPage, or an earlier item NeedsWholePage).
				if (item.DataTemplate.LoadTemplatedContentWithBindings(item) is Block dataTemplateContent) {
					dataTemplateContent.BreakPageBefore = item.BreakPageBefore;
					Blocks.Add(dataTemplateContent);
				}
			}
		}
	}

	public void OnPageConnected()
	{

	}

	public void OnPageDisconnected()
	{

	}
}
