/*
 * Shows a transformation's angle as a one-row report table. Setting Transformation fires
 * OnTransformationChanged, which calls RegenerateContent. RegenerateContent rebuilds the table's
 * single row group from the new value, or empties the table when there is nothing to show. The
 * angle is converted from radians into a display unit taken from view-model metadata.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.MVVM;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;

namespace BuildingDesign.Report;


public class OpeningRotationViewer : Table
{
    /// <summary>
    /// Three columns are added so that the single generated cell can span all of them through
    /// ColumnSpan = 3.
    /// </summary>
    public OpeningRotationViewer()
    {
        base.Margin = new Thickness(0);
        base.Columns.Add(new TableColumn());
        base.Columns.Add(new TableColumn());
        base.Columns.Add(new TableColumn());
    }


    public static readonly DependencyProperty TransformationProperty = DependencyProperty.Register(nameof(Transformation), typeof(ITransformation<Vector3, double>), typeof(OpeningRotationViewer), new PropertyMetadata(null, OnTransformationChanged));

    public ITransformation<Vector3, double> Transformation
    {
        get => (ITransformation<Vector3, double>)GetValue(TransformationProperty);
        set => SetValue(TransformationProperty, value);
    }

    private void RegenerateContent()
    {
        // A null or identity transformation leaves the table with no rows, so nothing is printed.
        if (Transformation == null || Transformation.IsIdentity)
        {
            this.RowGroups.Clear();
            return;
        }

        var d = Transformation.ToTransformationD3();
        var rowGroup = new TableRowGroup();
        // The display unit is read from the metadata of AngleX1I. When none is set it falls back
        // to radians, so the value is shown as stored and followed by the radian shortcut.
        LorsaRa.Common.Helper.GetQualityAndDisplayQuality(TransformationD3ViewModel.AngleX1IProperty.Metadata, null, null, out var _, out var displayQuality);
        displayQuality ??= LorsaRa.Common.Qualities.SI.Derived.Radian;
        var row = new TableRow();
        // AngleX2 is converted from radians to the display unit, formatted with one decimal in the
        // current culture, and followed by a space and the unit shortcut.
        row.Cells.Add(new TableCell(new Paragraph(new Run(
            LorsaRa.Common.Qualities.Helper.Convert<double>(d.AngleX2, LorsaRa.Common.Qualities.SI.Derived.Radian, displayQuality).ToString("F1", System.Globalization.CultureInfo.CurrentCulture) + " " + displayQuality.Shortcut
        ))) { ColumnSpan = 3 });
        rowGroup.Rows.Add(row);

        // Existing rows are cleared first, so the table keeps a single row group.
        this.RowGroups.Clear();
        this.RowGroups.Add(rowGroup);
    }

    private static void OnTransformationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as OpeningRotationViewer).RegenerateContent();
}
