/*
 * Flow-document table that lays out one property sub-table per lamp side by side in a single row.
 * Setting Lamps calls RegenerateContent, which adds at least two columns, fills one cell per lamp
 * with an ItemPropertiesTable using the shared style and the lamp report property list, and pads
 * the rest of the row with empty cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.Reports;
using BuildingDesign.Velnora.UsedLuminairesWizard;
using BuildingDesign.Report;

namespace BuildingDesign.Velnora.Report
{
    public class LampsTable : Table
    {

        public static readonly DependencyProperty LampsProperty = DependencyProperty.Register(
            "Lamps", typeof(IList<ItemQuantityWritable<Lamp, int>>), typeof(LampsTable),
            new PropertyMetadata(null, OnLampsChanged));

        public IList<ItemQuantityWritable<Lamp, int>> Lamps
        {
            get { return (IList<ItemQuantityWritable<Lamp, int>>)GetValue(LampsProperty); }
            set { SetValue(LampsProperty, value); }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }

        private void RegenerateContent()
        {
            var lamps = Lamps;
            // A null or empty list leaves the table as it is.
            if (lamps.IsNullOrEmpty())
            {
                return;
            }
            // At least two columns are always added: one lamp gives two columns with one filled
            // and one empty cell, while three lamps give three filled cells.
            var columnsCount = Math.Max(2, lamps.Count);
            for (int i = 0; i < columnsCount; i++)
            {
                Columns.Add(new TableColumn());
            }
            var style = Application.Current.FindResource(BuildingDesign.Report.Helper.ItemPropertiesTableStyleKey) as Style;
            var rowGroup = new TableRowGroup();
            var row = new TableRow();
            for (int l = 0; l < lamps.Count; l++)
            {
                var table = new ItemPropertiesTable();
                // Every sub-table shares the control path LampsTable for user settings.
                LorsaRa.UI.WPF.UserSettings.Helper.SetControlPath(table, "LampsTable");
                table.Item = lamps[l];
                table.ItemProperties = UsedLuminairesEditor.LuminaireLampsReportProperties;
                table.Style = style;
                // Properties are listed in one column, with headers taking half the width.
                table.ColumnCount = 1;
                table.PropertyHeaderWidthRatio = 0.5d;
                table.PropertiesComparer = null;

                row.Cells.Add(new TableCell(table));
            }
            // Empty cells fill the remaining columns so the row covers all of them.
            for (int l = lamps.Count; l < columnsCount; l++)
            {
                row.Cells.Add(new TableCell());
            }

            rowGroup.Rows.Add(row);
            RowGroups.Add(rowGroup);
        }

        private static void OnLampsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as LampsTable).RegenerateContent();
        }
    }
}
