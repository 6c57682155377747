/*
 * A table row holds an arrangement, a header and its values, plus two cell converters. The
 * converters take a cell and its row and set border thickness and text alignment by display
 * position. Each one returns Binding.DoNothing, which leaves the target unchanged, unless it
 * receives exactly a cell and a row. Converting back always throws, so both converters work one
 * way only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BuildingDesign.Velnora.UGRTable.View;

public class ViewItem
{
	public ViewItem(Arrangement arrangement, string header, Dictionary<Key, double> data)
	{
		Arrangement = arrangement;
		Data = data;
		Header = header;
	}

	public Arrangement Arrangement { get; }
	public Dictionary<Key, double> Data { get; }
	public string Header { get; set; }

	public class BorderThicknessConverter : IMultiValueConverter
	{
		public static BorderThicknessConverter Instance = new BorderThicknessConverter();

		public object? Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if (values != null && values.Length == 2)
			{
				var c = values[0] as DataGridCell;
				var r = values[1] as DataGridRow;
				if (c != null && r != null)
				{
					int column = c.Column.DisplayIndex;
					int row = r.GetIndex();

					// The corner cases are tested before the plain column and row cases so that a
					// corner gets both edges. For example, row 4 in column 10 gets top and right.
					// Row 26 in column 3 gets only the bottom edge, and row 12 in column 6 gets
					// only the left.
					if ((row == 0 || row is 4 or 5) && column is 0 or 1 or 6)
					{
						return new Thickness(1, 1, 0, 0);
					}
					if ((row == 0 || row is 4 or 5) && column is 10)
					{
						return new Thickness(0, 1, 1, 0);
					}
					if (row is 26 && column is 10)
					{
						return new Thickness(0, 0, 1, 1);
					}
					if (row is 26 && column is 0 or 1 or 6)
					{
						return new Thickness(1, 0, 0, 1);
					}
					// Columns 0, 1 and 6 start a vertical line on their left, and column 10 closes
					// the grid on its right.
					if (column is 0 or 1 or 6)
					{
						return new Thickness(1, 0, 0, 0);
					}
					if (column is 10)
					{
						return new Thickness(0, 0, 1, 0);
					}
					// Rows 0, 4 and 5 draw a top edge, and row 26 draws the bottom edge.
					if (row is 4 or 0 or 5)
					{
						return new Thickness(0, 1, 0, 0);
					}
					if (row is 26)
					{
						return new Thickness(0, 0, 0, 1);
					}

					return new Thickness(0);
				}
			}
			return Binding.DoNothing;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	public class TextAlignmentConverter : IMultiValueConverter
	{
		public static TextAlignmentConverter Instance = new TextAlignmentConverter();

		public object? Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if (values != null && values.Length == 2)
			{
				var c = values[0] as DataGridCell;
				var r = values[1] as DataGridRow;
				if (c != null && r != null)
				{
					int column = c.Column.DisplayIndex;
					int row = r.GetIndex();

					// In the first column, row 0 is left-aligned, row 4 is centered and every
					// other row is right-aligned. All other columns are centered.
					if (column == 0)
					{
						return row switch
						{
							0 => TextAlignment.Left,
							4 => TextAlignment.Center,
							_ => TextAlignment.Right,
						};
					}
					else
						return TextAlignment.Center;
				}
			}
			return Binding.DoNothing;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
