/*
 * Shows a transformation as a flow-document table with up to two rows, offset and rotation angles.
 * Each row has three value cells and a unit cell. Setting Transformation fires
 * OnTransformationChanged, which rebuilds the table through RegenerateContent. ShowOffset and
 * ShowAngles have no change callback, so a change to either of them only shows after the next
 * change of Transformation. Offsets are read in meters and angles in radians. Both are converted
 * to the display units from TransformationD3ViewModel's metadata and printed with one decimal.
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
    public class TransformationViewer : Table
    {
        #region construction
        /// <summary>
        /// creates the transformation viewer
        /// </summary>
        public TransformationViewer()
        {
            // The three value columns get equal star weights and the unit column a narrower one.
            // The weights add up to 0.99, so each value column gets about 28% of the width and the
            // unit column about 15%.
            Margin = new Thickness(0.0);
            Columns.Add(new TableColumn() { Width = new GridLength(0.28, GridUnitType.Star) });
            Columns.Add(new TableColumn() { Width = new GridLength(0.28, GridUnitType.Star) });
            Columns.Add(new TableColumn() { Width = new GridLength(0.28, GridUnitType.Star) });
            Columns.Add(new TableColumn() { Width = new GridLength(0.15, GridUnitType.Star) });
        }
        #endregion

        #region properties

        #region Transformation property
        /// <summary>
        /// The default is null, which shows an empty table. The callback runs only when the
        /// effective value changes, so setting an equal value again does not rebuild the table.
        /// </summary>
        public static readonly DependencyProperty TransformationProperty = DependencyProperty.Register("Transformation", typeof(ITransformation<Vector3, double>), typeof(TransformationViewer), new PropertyMetadata(null, new PropertyChangedCallback(OnTransformationChanged)));

        /// <summary>
        /// gets or sets the Transformation
        /// </summary>
        public ITransformation<Vector3, double> Transformation
        {
            get { return (ITransformation<Vector3, double>)GetValue(TransformationProperty); }
            set { SetValue(TransformationProperty, value); }
        }
        #endregion
        #region ShowOffset property
        /// <summary>
        /// There is no change callback here, so toggling this only takes effect on the next
        /// rebuild.
        /// </summary>
        public static readonly DependencyProperty ShowOffsetProperty = DependencyProperty.Register("ShowOffset", typeof(bool), typeof(TransformationViewer), new PropertyMetadata(true));
        /// <summary>
        /// gets or sets the ShowOffset
        /// </summary>
        public bool ShowOffset
        {
            get { return (bool)GetValue(ShowOffsetProperty); }
            set { SetValue(ShowOffsetProperty, value); }
        }

        public static readonly DependencyProperty ShowAnglesProperty = DependencyProperty.Register("ShowAngles", typeof(bool), typeof(TransformationViewer), new PropertyMetadata(true)); 
        public bool ShowAngles
        {
            get { return (bool)GetValue(ShowAnglesProperty); }
            set { SetValue(ShowAnglesProperty, value); }
        }
        #endregion

        #endregion
        #region methods

        private void RegenerateContent()
        {
            // A missing or identity transformation clears all rows, so nothing is shown rather
            // than a row of zeros.
            if (Transformation == null || Transformation.IsIdentity) {
                RowGroups.Clear();
                return;
            }


            // The D3 form exposes the Offset and the separate axis angles that the rows below
            // read.
            TransformationD3 t3D = Transformation.ToTransformationD3();

            TableRowGroup rowGroup = new TableRowGroup();
            TableRow row = null;


            if (ShowOffset) {
                Vector3 offset = t3D.Offset;
                // The offset is rotated by the app's CAD rotation before display, so the shown
                // axes differ from the stored ones.
                BuildingDesignInitialization.FromCadRotation.TransformPoint(ref offset);

                IQuality sourceQuality;
                IQuality displayQuality;
                // One display unit, taken from the X1 offset metadata, is used for all three
                // components. If none is set, it falls back to meters, the unit the offset is
                // stored in.
                TransformationD3ViewModel.OffsetX1IProperty.Metadata.GetQualityAndDisplayQuality(null, null, out sourceQuality, out displayQuality);
                if (displayQuality == null) {
                    displayQuality = SI.Base.Meter;
                }
                row = new TableRow();
                // "F1" with the current culture rounds to one decimal and uses the user's decimal
                // separator, so 2.36 m shown in meters becomes "2.4".
                row.Cells.Add(new TableCell(new Paragraph(new Run(LorsaRa.Common.Qualities.Helper.Convert<double>(offset.X1, SI.Base.Meter, displayQuality).ToString("F1", CultureInfo.CurrentCulture)))));
                row.Cells.Add(new TableCell(new Paragraph(new Run(LorsaRa.Common.Qualities.Helper.Convert<double>(offset.X2, SI.Base.Meter, displayQuality).ToString("F1", CultureInfo.CurrentCulture)))));
                row.Cells.Add(new TableCell(new Paragraph(new Run(LorsaRa.Common.Qualities.Helper.Convert<double>(offset.X3, SI.Base.Meter, displayQuality).ToString("F1", CultureInfo.CurrentCulture)))));
                // The fourth cell shows the unit shortcut, which matches the narrower fourth
                // column.
                row.Cells.Add(new TableCell(new Paragraph(new Run(displayQuality.Shortcut))));
                rowGroup.Rows.Add(row);
            }

            if (ShowAngles) {
                IQuality sourceQuality;
                IQuality displayQuality;
                // The angle unit comes from the X1 angle metadata and falls back to radians, in
                // which the angles are stored.
                TransformationD3ViewModel.AngleX1IProperty.Metadata.GetQualityAndDisplayQuality(null, null, out sourceQuality, out displayQuality);
                if (displayQuality == null) {
                    displayQuality = SI.Derived.Radian;
                }
                row = new TableRow();
                // The cells are filled in the order AngleX1, AngleX3, AngleX2.
                row.Cells.Add(new TableCell(new Paragraph(new Run(LorsaRa.Common.Qualities.Helper.Convert<double>(t3D.AngleX1, SI.Derived.Radian, displayQuality).ToString("F1", CultureInfo.CurrentCulture)))));
                row.Cells.Add(new TableCell(new Paragraph(new Run(LorsaRa.Common.Qualities.Helper.Convert<double>(t3D.AngleX3, SI.Derived.Radian, displayQuality).ToString("F1", CultureInfo.CurrentCulture)))));
                row.Cells.Add(new TableCell(new Paragraph(new Run(LorsaRa.Common.Qualities.Helper.Convert<double>(t3D.AngleX2, SI.Derived.Radian, displayQuality).ToString("F1", CultureInfo.CurrentCulture)))));
                row.Cells.Add(new TableCell(new Paragraph(new Run(displayQuality.Shortcut))));
                rowGroup.Rows.Add(row);
            }

            // Clearing and then adding leaves exactly one row group. If both flags are false, an
            // empty group still replaces the old rows.
            RowGroups.Clear();
            RowGroups.Add(rowGroup);

        }

        #endregion
        #region event handling

        /// <summary>
        /// The callback is static, as the dependency property registration requires, so it goes
        /// through the sender to reach the instance.
        /// </summary>
        private static void OnTransformationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TransformationViewer).RegenerateContent();
        }

        #endregion
    }
}
