/*
 * ListItem fills its blocks from ContentTemplate each time the template changes. When OnlyEnabled
 * is set, a disabled Item shows nothing. NavigationTextBlock handles a click on an item's text by
 * searching the report template's page-to-data map for the first page that shows the item. It then
 * asks, through the weak messenger, for the report to go to that page.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

using LorsaRa.Common;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.Reports;

namespace BuildingDesign.Report;

public class ListItem : System.Windows.Documents.ListItem
{
	public static readonly DependencyProperty ContentTemplateProperty = DependencyProperty.Register("ContentTemplate", typeof(DataTemplate), typeof(ListItem), new PropertyMetadata(OnContentTemplateChanged));

	public DataTemplate ContentTemplate {
		get => (DataTemplate)GetValue(ContentTemplateProperty);
		set => SetValue(ContentTemplateProperty, value);
	}

	public static readonly DependencyProperty OnlyEnabledProperty = DependencyProperty.Register("OnlyEnabled", typeof(bool), typeof(ListItem), new PropertyMetadata(true));

	public bool OnlyEnabled {
		get => (bool)GetValue(OnlyEnabledProperty);
		set => SetValue(OnlyEnabledProperty, value);
	}

	/// <summary>
	/// Blocks are cleared first, so a disabled item ends up empty. The content is rebuilt only on a
	/// template change, not on a DataContext change.
	/// </summary>
	private static void OnContentTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		ListItem i = d as ListItem;
		i.Blocks.Clear();

		if (i.OnlyEnabled) {
			Item item = i.DataContext as Item;
			if (item is not null && item.IsEnabled == false) {
				return;
			}
		}

		DataTemplate newTemplate = e.NewValue as DataTemplate;
		if (newTemplate is not null) {
			if (newTemplate.LoadTemplatedContentWithBindings(i.DataContext) is Block contentBlock) {
				i.Blocks.Add(contentBlock);
			}
		}
	}
}

public class NavigationTextBlock : System.Windows.Controls.TextBlock
{
	public static readonly DependencyProperty ReportTemplateProperty = DependencyProperty.Register("ReportTemplate", typeof(ReportTemplate), typeof(NavigationTextBlock));

	public ReportTemplate ReportTemplate {
		get => (ReportTemplate)GetValue(ReportTemplateProperty);
		set => SetValue(ReportTemplateProperty, value);
	}

	protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonUp(e);

		Item item = DataContext as Item;
		if (item.IsNull()) {
			return;
		}

		NavigateToItem(item);
	}

	/// <summary>
	/// Pages are checked in ascending key order. A page matches if it shows the item, its Data, or
	/// an element of Data. The message sends Key + 1, so key 0 is sent as page 1. If no page
	/// matches, children are tried depth-first and the first hit wins.
	/// </summary>
	private bool NavigateToItem(Item item)
	{
		ReportTemplate template = ReportTemplate;
		if (template is null) {
			return false;
		}

		var pageIndexToDataContexts = template.PageIndexToDataContexts;
		if (pageIndexToDataContexts.Count == 0) {
			return false;
		}

		List<object> dataContexts = [];
		dataContexts.Add(item);
		dataContexts.Add(item.Data);
		if (item.Data is IEnumerable) {
			foreach (var i in item.Data as IEnumerable) {
				dataContexts.Add(i);
			}
		}

		foreach (var keyValue in pageIndexToDataContexts.OrderBy(i => i.Key)) {
			if (keyValue.Value.Any(dataItem => dataContexts.Contains(dataItem))) {
				CommunityToolkit.Mvvm.Messaging.IMessengerExtensions.Send(CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default, new GoToReportPageMessage(keyValue.Key + 1));
				return true;
			}
		}

		foreach (var child in item.Children) {
			if (NavigateToItem(child)) {
				return true;
			}
		}

		return false;
	}
}
