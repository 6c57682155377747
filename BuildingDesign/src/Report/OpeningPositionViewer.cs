/*
 * Shows the position of an opening as a one-row table. The row holds the X1 and X3 coordinates of
 * the transformation offset, converted from meters into the display unit, and that unit's
 * shortcut. The table is rebuilt whenever Transformation changes, and stays empty for a null or
 * identity transformation.
 */
using System.Windows;
using System.Windows.Documents;

using LorsaRa.Common;
using LorsaRa.Common.Qualities;
using LorsaRa.Math.LinearAlgebra;

namespace BuildingDesign.Report;

public class OpeningPositionViewer : Table
{
	public OpeningPositionViewer()
	{
		Margin = new Thickness(0);

		// The star widths split the table 2:2:1 between the two coordinates and the unit.
		Columns.Add(new TableColumn() { Width = new GridLength(0.4, GridUnitType.Star) });
		Columns.Add(new TableColumn() { Width = new GridLength(0.4, GridUnitType.Star) });
		Columns.Add(new TableColumn() { Width = new GridLength(0.2, GridUnitType.Star) });
	}

	public ITransformation<Vector3, double> Transformation {
		get => (ITransformation<Vector3, double>)GetValue(TransformationProperty);
		set => SetValue(TransformationProperty, value);
	}

	public static readonly DependencyProperty TransformationProperty = DependencyProperty.Register("Transformation", typeof(ITransformation<Vector3, double>), typeof(OpeningPositionViewer), new PropertyMetadata(null, OnTransformationChanged));

	private void RegenerateContent()
	{
		if (Transformation is null || Transformation.IsIdentity) {
			RowGroups.Clear();
			return;
		}

		var t = Transformation.ToTransformationD3();
		RowGroups.Clear();
		TableRowGroup tableRowGroup = new TableRowGroup();

		var offset = t.Offset;
		// The offset is rotated in place by the CAD rotation before its coordinates are read.
		BuildingDesignInitialization.FromCadRotation.TransformPoint(ref offset);

		// The display unit comes from the metadata of the offset property, with meter as the
		// fallback when none is set.
		LorsaRa.Math.MVVM.TransformationD3ViewModel.OffsetX1IProperty.Metadata.GetQualityAndDisplayQuality(null, null, out var _, out var displayQuality);

		if (displayQuality is null) {
			displayQuality = SI.Base.Meter;
		}

		TableRow tableRow = new TableRow();
		// Each value is shown with one decimal in the current culture. For example, 2.26 m in
		// meters becomes "2.3".
		tableRow.Cells.Add(new TableCell(new Paragraph(new Run(offset.X1.Convert(SI.Base.Meter, displayQuality).ToString("F1", System.Globalization.CultureInfo.CurrentCulture)))));
		tableRow.Cells.Add(new TableCell(new Paragraph(new Run(offset.X3.Convert(SI.Base.Meter, displayQuality).ToString("F1", System.Globalization.CultureInfo.CurrentCulture)))));
		tableRow.Cells.Add(new TableCell(new Paragraph(new Run(displayQuality.Shortcut))));
		tableRowGroup.Rows.Add(tableRow);
		RowGroups.Add(tableRowGroup);
	}

	private static void OnTransformationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var o = d as OpeningPositionViewer;
		o.RegenerateContent();
	}
}
