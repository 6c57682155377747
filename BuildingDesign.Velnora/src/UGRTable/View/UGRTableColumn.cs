/*
 * Supplies the text of one table cell for each row, looked up by the reflectances and view type
 * set on the column. Each cell reads the bound row's own value dictionary and shows the value with
 * one decimal.
 */
using System.Windows;
using System.Windows.Controls;

namespace BuildingDesign.Velnora.UGRTable.View;

public class UGRTableColumn : DataGridColumn
{
	public static readonly DependencyProperty CeilingReflectanceProperty = DependencyProperty.Register(nameof(CeilingReflectance), typeof(double), typeof(UGRTableColumn), new PropertyMetadata(default(double)));

	public static readonly DependencyProperty FloorReflectanceProperty = DependencyProperty.Register(nameof(FloorReflectance), typeof(double), typeof(UGRTableColumn), new PropertyMetadata(default(double)));

	/// <summary>
	/// Columns that never set ViewType look up crosswise values.
	/// </summary>
	public static readonly DependencyProperty ViewTypeProperty = DependencyProperty.Register(nameof(ViewType), typeof(ViewType), typeof(UGRTableColumn), new PropertyMetadata(ViewType.Crosswise));

	public static readonly DependencyProperty WallsReflectanceProperty = DependencyProperty.Register(nameof(WallsReflectance), typeof(double), typeof(UGRTableColumn), new PropertyMetadata(default(double)));

	public double CeilingReflectance
	{
		get => (double)GetValue(CeilingReflectanceProperty);
		set => SetValue(CeilingReflectanceProperty, value);
	}

	public double FloorReflectance
	{
		get => (double)GetValue(FloorReflectanceProperty);
		set => SetValue(FloorReflectanceProperty, value);
	}

	public ViewType ViewType
	{
		get => (ViewType)GetValue(ViewTypeProperty);
		set => SetValue(ViewTypeProperty, value);
	}

	public double WallsReflectance
	{
		get => (double)GetValue(WallsReflectanceProperty);
		set => SetValue(WallsReflectanceProperty, value);
	}

	protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
	{
		// Editing shows the same read-only text block as display, so a cell never offers an
		// editable control.
		return GenerateElement(cell, dataItem);
	}

	protected override FrameworkElement? GenerateElement(DataGridCell cell, object dataItem)
	{
		// Rows that are not ViewItem instances, or that carry no data (the label rows and blank
		// separator rows), get no cell content.
		ViewItem? row = dataItem as ViewItem;
		if (row == null)
			return null;

		if (row.Data == null)
			return null;

		// Only the ceiling and wall reflectances enter the key, so FloorReflectance takes no part
		// in the lookup. The reflectance rows were built with the default arrangement, so they
		// match here as well.
		Key key = new(row.Arrangement, new Reflectances(CeilingReflectance, WallsReflectance), ViewType);
		// A missing key leaves value at 0, so the cell shows 0.0 in the current culture's number
		// format.
		row.Data.TryGetValue(key, out double value);

		var textElement = new TextBlock();
		textElement.SetValue(TextBlock.TextProperty, value.ToString("N1"));
		textElement.SetValue(TextBlock.MarginProperty, new Thickness(6, 0, 6, 0));
		return textElement;
	}
}
