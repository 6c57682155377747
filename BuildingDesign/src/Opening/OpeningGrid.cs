/*
 * Lays out an opening frame as a WPF grid, with one star or pixel sized track per frame row and
 * column. A header row and a header column hold the size editors, and each cell gets an opening
 * part control. Setting OpeningFrame rebuilds the content at once and moves a weak property change
 * listener to the new frame. Later changes to the frame, other than to its name, depth or
 * thickness, only set _regenerate and invalidate measure, so the rebuild happens in the next
 * MeasureOverride pass.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LorsaRa.Common.Events;
using LorsaRa.UI.WPF;

namespace BuildingDesign.Opening
{
    public class OpeningGrid : Grid, IWeakEventListener
    {
        public static readonly DependencyProperty OpeningFrameProperty = DependencyProperty.Register("OpeningFrame", 
            typeof (OpeningFrame), typeof (OpeningGrid), new PropertyMetadata(null, OnOpeningFrameChanged));

        /// <summary>
        /// Set by frame changes and cleared only by a completed GenerateContent. A frame without
        /// rows or columns therefore stays pending and is retried on each measure pass.
        /// </summary>
        private bool _regenerate;

        public OpeningFrame OpeningFrame
        {
            get => (OpeningFrame) GetValue(OpeningFrameProperty);
            set => SetValue(OpeningFrameProperty, value);
        }

        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            var propertyName = LorsaRa.Common.Events.Helper.SinglePropertyName(e);
            // Name, depth and thickness changes do not alter the grid's structure, so they do not
            // force a rebuild. Any other property name, including an empty one, does.
            if (propertyName != "Name" && propertyName != "FrameDepth" && propertyName != "FrameThickness")
            {
                InvalidateMeasure();
                _regenerate = true;
            }
            return true;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (_regenerate)
            {
                GenerateContent();
            }

            return base.MeasureOverride(availableSize);
        }

        private void GenerateContent()
        {
            // Tracks and children are cleared before the null check, so an incomplete frame leaves
            // an empty grid.
            RowDefinitions.Clear();
            ColumnDefinitions.Clear();            
            Children.Clear();

            var openingFrame = OpeningFrame;
            if (openingFrame == null || openingFrame.Rows == null || openingFrame.Columns == null)
            {
                return;
            }
            _regenerate = false;
            // Row 0 and column 0 are auto-sized header tracks, so every frame row and column index
            // is shifted by one in the layout.
            RowDefinitions.Add(new RowDefinition(){Height = GridLength.Auto});
            ColumnDefinitions.Add(new ColumnDefinition(){Width = GridLength.Auto});

            for (var index = 0; index < openingFrame.Rows.Length; index++)
            {
                var row = openingFrame.Rows[index];
                RowDefinitions.Add(new RowDefinition() { Height = CreateGridLength(row), MinHeight = 150});
            }

            for (var index = 0; index < openingFrame.Columns.Length; index++)
            {
                var column = openingFrame.Columns[index];
                ColumnDefinitions.Add(new ColumnDefinition() { Width = CreateGridLength(column), MinWidth = 150 });
            }

            // Row editors get no column, so they fall into column 0. Column editors below get no
            // row, so they fall into row 0.
            for (var rowIndex = 0; rowIndex < openingFrame.Rows.Length; rowIndex++)
            {
                var frameControl = new FramePartDataEditor(openingFrame, true, rowIndex) 
                    { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5) };
                SetRow(frameControl, rowIndex + 1);
                Children.Add(frameControl);
            }

            for (var columnIndex = 0; columnIndex < openingFrame.Columns.Length; columnIndex++)
            {
                var frameControl = new FramePartDataEditor(openingFrame, false, columnIndex)
                    { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(5) };
                SetColumn(frameControl, columnIndex + 1);
                Children.Add(frameControl);
            }


            for (var rowIndex = 0; rowIndex < openingFrame.Rows.Length; rowIndex++)
            {
                for (var columnIndex = 0; columnIndex < openingFrame.Columns.Length; columnIndex++)
                {
                    Children.Add(CreateOpeningPartControl(rowIndex, columnIndex));
                }
            }
        }

        /// <summary>
        /// The property is registered only on OpeningGrid, so the cast gets an OpeningGrid here.
        /// </summary>
        private static void OnOpeningFrameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = d as OpeningGrid;
            grid.GenerateContent();

            if (e.OldValue is INotifyPropertyChanged)
            {
                // An empty property name subscribes to changes of every property, and moving the
                // listener keeps the grid from reacting to a frame it no longer shows.
                PropertyChangedEventManager.RemoveListener(e.OldValue as INotifyPropertyChanged, grid, string.Empty);
            }

            if (e.NewValue is INotifyPropertyChanged)
            {
                PropertyChangedEventManager.AddListener(e.NewValue as INotifyPropertyChanged, grid, string.Empty);
            }
        }

        /// <summary>
        /// Relative values become star weights. Any other value type is scaled by 100 into pixels,
        /// so a value of 1.2 gives a 120 pixel track.
        /// </summary>
        private static GridLength CreateGridLength(FramePartData row)
        {
            if (row.ValueType == ValueType.Relative)
            {
                return new GridLength(row.Value, GridUnitType.Star);
            }

            return new GridLength(row.Value * 100, GridUnitType.Pixel);
        }

        private OpeningPartControl CreateOpeningPartControl(int row, int column)
        {
            var openingFrame = OpeningFrame;
            var frameThickness = openingFrame.GetFrameThickness(row, column);
            var description = openingFrame.GetFramePartDescription(row, column);
            var frameControl = new OpeningPartControl(openingFrame, row, column, frameThickness, description);
            SetRow(frameControl, row + 1);
            SetColumn(frameControl, column + 1);
            return frameControl;
        }

    }
}
