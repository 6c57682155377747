using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

using LorsaRa.Common.Collections;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.Reports;

namespace BuildingDesign.Report;

public class ItemsList : Section, IReportControl
{
	public ItemsList()
	{
		// Inner report adds margins. Set it to zero to prevent this.
		Margin = new Thickness(0);
		Padding = new Thickness(0);

		LorsaRa.UI.WPF.Reports.Report.AddReportControl(this);
	}

	public void OnFlowDocumentReady()
	{
		// Nothing is added when the data context is not a list of items or the list is empty.
		if (DataContext is not IList<Item> items || items.IsNullOrEmpty()) {
			return;
		}

		foreach (var item in items) {
			// Disabled items and items without a template are left out of the report.
			if (item.IsEnabled && item.DataTemplate is not null) {
				// Only template content that is a Block can be added to a Section.
				if (item.DataTemplate.LoadTemplatedContentWithBindings(item) is Block dataTemplateContent) {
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
