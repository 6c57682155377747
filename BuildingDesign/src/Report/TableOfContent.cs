using LorsaRa.Common.Collections;
using LorsaRa.UI.WPF.Reports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BuildingDesign.Report;

/// <summary>
/// Table Of Content. Converts report item hierarchy into paginated text.
/// </summary>
public class TableOfContent : Table, IReportControl
	{
	#region Constructors

	/// <summary>
	/// Constructor.
	/// </summary>
	public TableOfContent()
		{
		// Register report control
		LorsaRa.UI.WPF.Reports.Report.AddReportControl(this);

		// Keep rows as close as possible so lines have no space
		CellSpacing = 0;

		// Clear any existing content
		RowGroups.Clear();

		// Add a placeholder for generating content
		TableRowGroup tableRowGroup = new ();

		TableRow tableRow = new ();
		// The placeholder is a report control, so page connection triggers the real content to be
		// built once the report is available.
		tableRow.Cells.Add(new TableCell(new BlockUIContainer(new TableOfContentPlaceHolder(this))));
		tableRowGroup.Rows.Add(tableRow);

		// Register the content
		RowGroups.Add(tableRowGroup);

		// Regenerate the content
		Regenerate();
		}

	#endregion
	#region Attached Properties

	/// <summary>
	/// <see cref="DependencyProperty"/> backing the <see cref="Report"/> property.
	/// </summary>
	public static readonly DependencyProperty ReportProperty =
		DependencyProperty.Register(nameof(Report), typeof(LorsaRa.UI.WPF.Reports.Report),
			typeof(TableOfContent), new PropertyMetadata(null));

	#endregion
	#region Data Properties

	/// <summary>
	/// Indent in device-independent units added per nesting level; depth 2 gives 50.
	/// </summary>
	private static double _spacing = 25.0;

	/// <summary>
	/// Gets or sets the report.
	/// </summary>
	public LorsaRa.UI.WPF.Reports.Report Report
		{
		get => (LorsaRa.UI.WPF.Reports.Report) GetValue(ReportProperty);
		set => SetValue(ReportProperty, value);
		}
	#endregion
	#region Methods

	/// <summary>
	/// Tells the TOC that its page has been connected.
	/// </summary>
	public void OnPageConnected()
		{
		}

	/// <summary>
	/// Tells the TOC that its page has been disconnected.
	/// </summary>
	public void OnPageDisconnected()
		{
		}

	/// <inheritdoc/>
	public void OnFlowDocumentReady()
		{
		}

	class TableOfContentPlaceHolder : ContentControl, IReportControl
		{
		private TableOfContent _tableOfContent;

		public TableOfContentPlaceHolder(TableOfContent tableOfContent)
			{
			// Register report control
			LorsaRa.UI.WPF.Reports.Report.AddReportControl(this);

			_tableOfContent = tableOfContent;
			}

		public void OnFlowDocumentReady()
			{
			}

		public void OnPageConnected()
			{
			// Clear any existing content
			_tableOfContent.RowGroups.Clear();

			// Regenerate the content
			_tableOfContent.Regenerate();
			}

		public void OnPageDisconnected()
			{
			}
		}

	private void Regenerate()
		{
		// The explicit report takes precedence, then the current one. With neither, the table
		// stays empty.
		var report = Report ?? LorsaRa.UI.WPF.Reports.Report.Current;

		if (report is null)
			return;

		var reportSettings = report.ReportSettings as ReportSettings;

		if (reportSettings is null)
			return;

		// Create the content
		var reportTemplate = report.Template;

		List<Tuple<double, Item, string>> items = new ();
		foreach (var item in reportSettings.Items)
			AddItems(items, item, 0.0, reportTemplate);

		TableRowGroup rowGroup = new ();

		// More than 50 entries are split into two halves side by side, with a narrow spacer column
		// between them.
		if (items.Count > 50)
			{
			Columns.Clear();

			Columns.Add(new TableColumn { Width = new GridLength(0.3875, GridUnitType.Star) });
			Columns.Add(new TableColumn { Width = new GridLength(0.0875, GridUnitType.Star) });
			Columns.Add(new TableColumn { Width = new GridLength(0.05, GridUnitType.Star) });
			Columns.Add(new TableColumn { Width = new GridLength(0.3875, GridUnitType.Star) });
			Columns.Add(new TableColumn { Width = new GridLength(0.0875, GridUnitType.Star) });

			// With an odd count, the right half gets one more entry; for 51 items, the left has 25
			// and the right 26, so one extra row with blank left cells is added.
			var median = items.Count / 2;

			for (var i = 0; i < median; i++)
				{
				TableRow tableRow = new ();
				AddCells(items[i], tableRow);
				rowGroup.Rows.Add(tableRow);
				}

			int offset;
			TableRow? tableRow1 = null;
			for (var i = median; i < items.Count; i++)
				{
				offset = i - median;

				// Rows past the left half get three empty cells, for the name, the page and the
				// spacer, to keep the columns aligned.
				if (offset >= rowGroup.Rows.Count)
					{
					tableRow1 = new TableRow();

					tableRow1.Cells.Add(CreateCell(string.Empty, 0));
					tableRow1.Cells.Add(CreateCell(string.Empty, 0));

					tableRow1.Cells.Add(CreateCell(string.Empty, 0));

					rowGroup.Rows.Add(tableRow1);
					}

				else
					{
					tableRow1 = rowGroup.Rows[offset];
					// Spacer cell before the right-hand entry.
					tableRow1.Cells.Add(CreateCell(string.Empty, 0));
					}

				AddCells(items[i], tableRow1!);
				}
			}

		else
			{
			Columns.Clear();
			Columns.Add(new TableColumn { Width = new GridLength(0.8, GridUnitType.Star) });
			Columns.Add(new TableColumn { Width = new GridLength(0.2, GridUnitType.Star) });

			foreach (var item in items)
				{
				TableRow tableRow = new ();
				AddCells(item, tableRow);
				rowGroup.Rows.Add(tableRow);
				}
			}

		RowGroups.Add(rowGroup);
		}

	private static void AddCells(Tuple<double, Item, string> item, TableRow tableRow)
		{
		// The row data context is the item, so bindings on the row can reach it.
		tableRow.DataContext = item.Item2;

		var cell = CreateCell(item.Item2.Name, item.Item1);

		var cell2 = CreateCell(item.Item3, 0);
		cell2.TextAlignment = TextAlignment.Right;

		tableRow.Cells.Add(cell);
		tableRow.Cells.Add(cell2);
		}

	private static TableCell CreateCell(string text, double offset) =>
		new (new Paragraph(new Run(text))) {Padding = new Thickness(offset, 2, 0, 2)};

	private static void AddItems(IList<Tuple<double, Item, string>> items, Item item, double offset,
		LorsaRa.UI.WPF.Reports.ReportTemplate reportTemplate)
		{
		// A disabled or excluded item hides its whole subtree.
		if (!item.AddToTableOfContent || !item.IsEnabled)
			return;

		// See if there is a page index
		var pageIndex = GetPageIndex(item, reportTemplate);

		// Add the item
		items.Add(Tuple.Create(offset, item, pageIndex > -1 ? (pageIndex + 1).ToString() : string.Empty));

		if (item.HasChildren)
			foreach (var child in item.Children)
				AddItems(items, child, offset + _spacing, reportTemplate);
		}

	public static int GetPageIndex(Item reportItem, LorsaRa.UI.WPF.Reports.ReportTemplate reportTemplate)
		{
		if (reportItem == null || reportTemplate == null)
			return -1;

		// Iterate over the page index with data context pairs
		foreach (var pair in reportTemplate.PageIndexToDataContexts)
			if (pair.Value.Contains(reportItem) || pair.Value.Contains(reportItem.Data))
				return pair.Key;

		// Try children
		foreach (var pair in reportTemplate.PageIndexToDataContexts)
			if (reportItem.Data is System.Collections.IEnumerable array)
				// Iterate
				foreach (var enumerable in array)
					if (pair.Value.Contains(enumerable))
						return pair.Key;

		return -1;
		}
	#endregion
	}
