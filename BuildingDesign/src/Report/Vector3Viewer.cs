/*
 * Shows one Vector3 as a single-cell table holding the text "x y z unit". The vector is rotated by
 * the app's CAD rotation, converted from meters to the offset display unit, and printed with one
 * decimal. A change of Vector rebuilds the cell through OnVectorChanged.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using LorsaRa.Common;
using LorsaRa.Common.Qualities;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.MVVM;

namespace BuildingDesign.Report
{
    public class Vector3Viewer : Table
    {
        #region construction
        /// <summary>
        /// creates the vector viewer
        /// </summary>
        public Vector3Viewer()
        {
            Margin = new Thickness(0.0);
            // One column is enough, since all components and the unit go into a single text cell.
            Columns.Add(new TableColumn());
            // A property's default value does not fire its change callback, so the initial content
            // has to be built here.
            RegenerateContent();
        }
        #endregion

        #region properties

        #region Vector property
        /// <summary>
        /// Defaults to the zero vector, which the table shows from the start; a change rebuilds it.
        /// </summary>
        public static readonly DependencyProperty VectorProperty = DependencyProperty.Register("Vector", typeof(Vector3), typeof(Vector3Viewer), new PropertyMetadata(Vector3.Zero, new PropertyChangedCallback(OnVectorChanged)));

        /// <summary>
        /// gets or sets the Vector
        /// </summary>
        public Vector3 Vector
        {
            get { return (Vector3)GetValue(VectorProperty); }
            set { SetValue(VectorProperty, value); }
        }
        #endregion
        #endregion
        #region methods

        private void RegenerateContent()
        {

            Vector3 vector = Vector;
            var rowGroup = new TableRowGroup();

            // The vector is rotated the same way as the offsets in TransformationViewer, so both
            // report in the same axes.
            BuildingDesignInitialization.FromCadRotation.TransformPoint(ref vector);

            IQuality sourceQuality;
            IQuality displayQuality;
            // This reuses the offset metadata of TransformationD3ViewModel, so vectors use the
            // same length unit as transformation offsets. If no unit is set, it falls back to
            // meters.
            TransformationD3ViewModel.OffsetX1IProperty.Metadata.GetQualityAndDisplayQuality(null, null, out sourceQuality, out displayQuality);
            if (displayQuality == null) {
                displayQuality = SI.Base.Meter;
            }
            // Each component is converted separately and joined with spaces. For example, a
            // rotated vector (1, 2.5, 0) shown in meters gives "1.0 2.5 0.0" followed by the meter
            // shortcut, with the current culture's decimal separator.
            string displayString = LorsaRa.Common.Qualities.Helper.Convert<double>(vector.X1, SI.Base.Meter, displayQuality).ToString("F1", CultureInfo.CurrentCulture) +
                                   " " + LorsaRa.Common.Qualities.Helper.Convert<double>(vector.X2, SI.Base.Meter, displayQuality).ToString("F1", CultureInfo.CurrentCulture) +
                                   " " + LorsaRa.Common.Qualities.Helper.Convert<double>(vector.X3, SI.Base.Meter, displayQuality).ToString("F1", CultureInfo.CurrentCulture) +
                                   " " + displayQuality.Shortcut;
            TableRow row = new TableRow();
            row.Cells.Add(new TableCell(new Paragraph(new Run(displayString))));
            rowGroup.Rows.Add(row);

            // Replacing the whole row group keeps the table at exactly one row.
            RowGroups.Clear();
            RowGroups.Add(rowGroup);

        }

        #endregion
        #region event handling

        private static void OnVectorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as Vector3Viewer).RegenerateContent();
        }

        #endregion
    }
}
