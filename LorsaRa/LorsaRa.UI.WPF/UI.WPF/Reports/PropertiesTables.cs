using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;

namespace LorsaRa.UI.WPF.Reports
{
	/// <summary>
	/// A report table of the values of properties: the text of a value is its current culture
	/// text for multi culture values, else its text; the cells take the style set in
	/// <see cref="Metadata.PropertiesTableCellStyle"/> for their property.
	/// </summary>
	public abstract class PropertiesTableBase : Table, IReportControl
	{
		protected PropertiesTableBase()
		{
			Report.AddReportControl(this);
		}

		public virtual void OnFlowDocumentReady()
		{
			GenerateContent();
		}

		/// <summary>
		/// Fills the table.
		/// </summary>
		protected abstract void GenerateContent();

		protected static TableCell CreateCell(string text, IProperty property, bool header)
		{
			var paragraph = new Paragraph(new Run(text ?? string.Empty));
			if (header)
			{
				paragraph.FontWeight = FontWeights.SemiBold;
			}
			var cell = new TableCell(paragraph);
			var style = property != null ? Metadata.PropertiesTableCellStyle[property.Metadata] : null;
			if (style != null && !header)
			{
				cell.Style = style;
			}
			return cell;
		}

		/// <summary>
		/// The cell of the value of <paramref name="property"/> of <paramref name="owner"/>: the view
		/// that the <see cref="Metadata.ReportTemplate"/> of the property makes of the value where it
		/// makes a block, else the text of the value.
		/// </summary>
		protected static TableCell CreateValueCell(IProperty property, object owner)
		{
			DataTemplate template = owner != null ? Metadata.ReportTemplate.GetValue(property.Metadata, owner, "Report") : null;
			if (template != null && property.TryGetValue(owner, out object value) && value != null && template.LoadTemplatedContentWithBindings(value) is Block block)
			{
				var cell = new TableCell(block);
				var style = Metadata.PropertiesTableCellStyle[property.Metadata];
				if (style != null)
				{
					cell.Style = style;
				}
				return cell;
			}
			return CreateCell(ValueText(property, owner), property, false);
		}

		protected static string ValueText(IProperty property, object owner)
		{
			if (owner == null || !property.TryGetValue(owner, out object value) || value == null)
			{
				return string.Empty;
			}
			return value is IMultiCulture<string> text ? text.CurrentOrDefault() : value.ToString();
		}
	}

	/// <summary>
	/// A table of the properties of one item: a header cell and a value cell each property, in
	/// <see cref="ColumnCount"/> pairs of columns.
	/// </summary>
	public class ItemPropertiesTable : PropertiesTableBase
	{
		public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(nameof(Item), typeof(object), typeof(ItemPropertiesTable), new PropertyMetadata(null));

		public static readonly DependencyProperty ItemPropertiesProperty = DependencyProperty.Register(nameof(ItemProperties), typeof(IEnumerable<IProperty>), typeof(ItemPropertiesTable), new PropertyMetadata(null));

		public object Item
		{
			get => GetValue(ItemProperty);
			set => SetValue(ItemProperty, value);
		}

		/// <summary>
		/// The properties shown; null shows the available properties of the item.
		/// </summary>
		public IEnumerable<IProperty> ItemProperties
		{
			get => (IEnumerable<IProperty>)GetValue(ItemPropertiesProperty);
			set => SetValue(ItemPropertiesProperty, value);
		}

		/// <summary>
		/// The number of pairs of header and value columns.
		/// </summary>
		public int ColumnCount { get; set; } = 1;

		/// <summary>
		/// The share of the width of a pair that its header column takes.
		/// </summary>
		public double PropertyHeaderWidthRatio { get; set; } = 0.5;

		/// <summary>
		/// Orders the properties; null keeps their order.
		/// </summary>
		public IComparer<IProperty> PropertiesComparer { get; set; }

		protected override void GenerateContent()
		{
			Columns.Clear();
			RowGroups.Clear();
			var properties = (ItemProperties ?? (Item as IHaveAvailableProperties)?.AvailableProperties ?? Enumerable.Empty<IProperty>()).ToList();
			if (PropertiesComparer != null)
			{
				properties.Sort(PropertiesComparer);
			}
			int columnCount = System.Math.Max(1, ColumnCount);
			for (int c = 0; c < columnCount; c++)
			{
				Columns.Add(new TableColumn { Width = new GridLength(PropertyHeaderWidthRatio, GridUnitType.Star) });
				Columns.Add(new TableColumn { Width = new GridLength(1 - PropertyHeaderWidthRatio, GridUnitType.Star) });
			}
			var group = new TableRowGroup();
			TableRow row = null;
			for (int i = 0; i < properties.Count; i++)
			{
				if (i % columnCount == 0)
				{
					row = new TableRow();
					group.Rows.Add(row);
				}
				row.Cells.Add(CreateCell(properties[i].NameWithQualityFromMetadata(Item), properties[i], true));
				row.Cells.Add(CreateValueCell(properties[i], Item));
			}
			RowGroups.Add(group);
		}
	}

	/// <summary>
	/// A table of items: a column each property (of the width set in
	/// <see cref="Metadata.PropertiesTableColumnWidth"/>), a header row, then a row each item.
	/// </summary>
	public class ItemsPropertiesTable : PropertiesTableBase
	{
		public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(nameof(Items), typeof(IEnumerable), typeof(ItemsPropertiesTable), new PropertyMetadata(null));

		public static readonly DependencyProperty ItemsPropertiesProperty = DependencyProperty.Register(nameof(ItemsProperties), typeof(IEnumerable<IProperty>), typeof(ItemsPropertiesTable), new PropertyMetadata(null));

		public IEnumerable Items
		{
			get => (IEnumerable)GetValue(ItemsProperty);
			set => SetValue(ItemsProperty, value);
		}

		public IEnumerable<IProperty> ItemsProperties
		{
			get => (IEnumerable<IProperty>)GetValue(ItemsPropertiesProperty);
			set => SetValue(ItemsPropertiesProperty, value);
		}

		protected override void GenerateContent()
		{
			Columns.Clear();
			RowGroups.Clear();
			var properties = (ItemsProperties ?? Enumerable.Empty<IProperty>()).ToList();
			if (properties.Count == 0 || Items == null)
			{
				return;
			}
			foreach (var property in properties)
			{
				Columns.Add(new TableColumn { Width = Metadata.PropertiesTableColumnWidth[property.Metadata] });
			}
			var header = new TableRowGroup();
			var headerRow = new TableRow();
			foreach (var property in properties)
			{
				headerRow.Cells.Add(CreateCell(property.NameWithQualityFromMetadata(), property, true));
			}
			header.Rows.Add(headerRow);
			RowGroups.Add(header);
			var body = new TableRowGroup();
			foreach (object item in Items)
			{
				var row = new TableRow { DataContext = item };
				foreach (var property in properties)
				{
					row.Cells.Add(CreateValueCell(property, item));
				}
				body.Rows.Add(row);
			}
			RowGroups.Add(body);
		}
	}
}
