/*
 * A WPF control that edits a single row or column entry of an OpeningFrame and writes each change
 * straight back into the frame. The constructor copies the entry at the given index into the Value
 * and ValueType dependency properties. After that, any change to either property goes through
 * OnValueChanged, which rebuilds the frame's row or column list inside an undoable transaction.
 * ValueIProperty switches between a meters descriptor and a percentage descriptor to match the
 * current ValueType, so the bound editor shows the right unit, step, format and range. The nested
 * converters turn ValueType into a bool or a tooltip text for the control's bindings.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM.Validation;
using LorsaRa.Common.PropertyDefinitions;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using static LorsaRa.Common.Qualities.SI.Base;
using BuildingDesign.Properties;

namespace BuildingDesign.Opening
{
    public class FramePartDataEditor : Control
    {
        public static readonly DependencyProperty ValueProperty;
        public static readonly DependencyProperty ValueTypeProperty;
        public static readonly DependencyProperty ValueIPropertyProperty;

        public static readonly IProperty ValueAsPercentageIProperty;
        public static readonly IProperty ValueAsMetersIProperty;

        static FramePartDataEditor()
        {
            // Both Value and ValueType share OnValueChanged, so changing either one rewrites the
            // frame entry.
            ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double), typeof(FramePartDataEditor), new PropertyMetadata(0.0, OnValueChanged));
            ValueTypeProperty = DependencyProperty.Register(nameof(ValueType), typeof(Opening.ValueType), typeof(FramePartDataEditor), new PropertyMetadata(Opening.ValueType.Relative, OnValueChanged));
            ValueIPropertyProperty = DependencyProperty.Register(nameof(ValueIProperty), typeof(IProperty), typeof(FramePartDataEditor), new PropertyMetadata(null));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FramePartDataEditor), new FrameworkPropertyMetadata(typeof(FramePartDataEditor)));

            // Both descriptors wrap the same Value property and differ only in metadata. This one
            // suits relative entries: step 0.05, two decimals, range 0 to 100.
            ValueAsPercentageIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<FramePartDataEditor>(nameof(Value), true, false, new ResourceValue<string>("Value"));
            Metadata.StepChange[ValueAsPercentageIProperty.Metadata] = 0.05;
            Metadata.NumberFormat[ValueAsPercentageIProperty.Metadata] = "F2";
            Metadata.ValueValidator[ValueAsPercentageIProperty.Metadata] = new RangeValidationRule<double>(0, 100, false, true);

            // Descriptor for absolute entries: stored in meters, shown in the length unit taken
            // from application settings, step 0.1, one decimal, and no upper bound.
            ValueAsMetersIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<FramePartDataEditor>(nameof(Value), true, false, new ResourceValue<string>("Value"));
            Metadata.StepChange[ValueAsMetersIProperty.Metadata] = 0.1;
            Metadata.NumberFormat[ValueAsMetersIProperty.Metadata] = "F1";
            Metadata.Quality[ValueAsMetersIProperty.Metadata] = Meter;
            Metadata.DisplayQuality[ValueAsMetersIProperty.Metadata] = ApplicationSettings.Instance.GetValue<LorsaRa.Common.Qualities.Quality<double>>(BuildingDesign.Helper.LenghtQualityProperty);
            Metadata.ValueValidator[ValueAsMetersIProperty.Metadata] = new RangeValidationRule<double>(0, double.PositiveInfinity, false, false);
        }

        /// <summary>
        /// Value and ValueType are assigned while _frame is still null, so the change callbacks
        /// they trigger return early and do not write back to the frame. If the chosen list is
        /// null, both keep their defaults and ValueIProperty stays null.
        /// </summary>
        public FramePartDataEditor(OpeningFrame frame, bool row, int index)
        {
            var dimensions = row ? frame.Rows : frame.Columns;

            if(dimensions != null)
            {
                // The index is not range-checked here, so it must be valid for the chosen list.
                Value = dimensions[index].Value;
                ValueType = dimensions[index].ValueType;
                ValueIProperty = ValueType == Opening.ValueType.Absolute ? ValueAsMetersIProperty : ValueAsPercentageIProperty;
            }

            _frame  = frame;
            _row    = row;
            _index  = index;
        }

        public double Value
        {
            get
            {
                return (double)GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }

        public Opening.ValueType ValueType
        {
            get
            {
                return (Opening.ValueType)GetValue(ValueTypeProperty);
            }
            set
            {
                SetValue(ValueTypeProperty, value);
            }
        }

        public IProperty ValueIProperty
        {
            get
            {
                return (IProperty)GetValue(ValueIPropertyProperty);
            }
            set
            {
                SetValue(ValueIPropertyProperty, value);
            }
        }

        /// <summary>
        /// Runs after every Value or ValueType change made once construction has finished.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var @this = d as FramePartDataEditor;
            if (@this._frame == null)
                return;

            // The whole rewrite is one transaction named after the frame, so a single edit can be
            // undone as one step.
            using (BuildingDesignInitialization.BeginTransactionOnCurrentActionStack(string.Format(Properties.Resources.FrameConfigurationChangeFormat, @this._frame.Name)))
            {
                if (@this._row)
                {
                    // The list is copied with ToArray and the copy is edited, then Set is called
                    // with the new rows and the existing columns and thickness. For example,
                    // changing row 1 to 0.3 Relative replaces only rows[1].
                    var rows = @this._frame.Rows.ToArray();
                    rows[@this._index] = new FramePartData(@this.Value, @this.ValueType);
                    @this._frame.Set(rows, @this._frame.Columns, @this._frame.FrameThickness);
                }
                else
                {
                    var columns = @this._frame.Columns.ToArray();
                    columns[@this._index] = new FramePartData(@this.Value, @this.ValueType);
                    @this._frame.Set(@this._frame.Rows, columns, @this._frame.FrameThickness);
                }
            }

            // Chooses the descriptor again, because a ValueType change must also switch the unit
            // and validation shown in the editor.
            @this.ValueIProperty = @this.ValueIProperty = @this.ValueType == Opening.ValueType.Absolute ? ValueAsMetersIProperty : ValueAsPercentageIProperty;
        }
    
        /// <summary>
        /// Maps Absolute to true and anything else of type ValueType to false. ConvertBack maps
        /// true to Absolute and false to Relative. Input of any other type returns
        /// Binding.DoNothing, so the binding target is left as it is.
        /// </summary>
        public class ValueTypeConverter : IValueConverter
        {
            public static ValueTypeConverter Instance = new ValueTypeConverter();

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                switch (value)
                {
                    case Opening.ValueType type: return type == Opening.ValueType.Absolute;
                    default: return Binding.DoNothing;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                switch (value)
                {
                    case bool b: return b ? Opening.ValueType.Absolute : Opening.ValueType.Relative;
                    default: return Binding.DoNothing;
                }
            }
        }

        /// <summary>
        /// One-way converter that returns the resource text for an absolute or relative entry.
        /// ConvertBack throws because the tooltip is never written back.
        /// </summary>
        public class ValueTypeToTooltipConverter : IValueConverter
        {
            public static ValueTypeToTooltipConverter Instance = new ValueTypeToTooltipConverter();

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                switch (value)
                {
                    case Opening.ValueType type: return type == Opening.ValueType.Absolute ? Properties.Resources.FrameAbsoluteValue : Properties.Resources.FrameRelativeValue;
                    default: return Binding.DoNothing;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Frame being edited. It stays null during construction, which is what stops the change
        /// callbacks from writing back.
        /// </summary>
        private OpeningFrame _frame;
        /// <summary>
        /// True edits frame.Rows, false edits frame.Columns.
        /// </summary>
        private bool _row;
        /// <summary>
        /// Position of the edited entry in that list.
        /// </summary>
        private int _index;
    }
}
