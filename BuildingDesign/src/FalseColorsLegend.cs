/*
 * Turns an illumination range taken from a 3D view mode into seven evenly spread legend values for
 * a false colors display, and gives the matching unit text. SetModel stores the interior or
 * exterior minimum and maximum as the model tuple. When the model changes, OnModelChanged
 * interpolates that range at fixed fractions and rounds every value to a shared precision.
 * GetFalseColorsLegendQuality is static and independent of the model, choosing luminance or
 * illuminance units from the same view mode.
 */
using System;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Qualities;
using static LorsaRa.Common.Qualities.SI.Derived;
using LorsaRa.Math;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.EvaluatedPoints;

namespace BuildingDesign
{
    /// <summary>Třída reprezentuje model pro false colors legendu.</summary>
    public class FalseColorsLegend : SimpleViewModelBase<Tuple<double, double>>
    {
        #region Properties
        private double _value1;
        /// <summary>Hodnota 1</summary>
        public double Value1
        {
            get
            {
                return _value1;
            }
            set
            {
                // The second argument is the comparison of the new value with the stored field,
                // computed here by each setter; Value2 to Value7 repeat this same pattern.
                SetValue(nameof(Value1), value != _value1, value, ref _value1, true);
            }
        }

        private double _value2;
        /// <summary>Hodnota 2</summary>
        public double Value2
        {
            get
            {
                return _value2;
            }
            set
            {
                SetValue(nameof(Value2), value != _value2, value, ref _value2, true);
            }
        }

        private double _value3;
        /// <summary>Hodnota 3</summary>
        public double Value3
        {
            get
            {
                return _value3;
            }
            set
            {
                SetValue(nameof(Value3), value != _value3, value, ref _value3, true);
            }
        }

        private double _value4;
        /// <summary>Hodnota 4</summary>
        public double Value4
        {
            get
            {
                return _value4;
            }
            set
            {
                SetValue(nameof(Value4), value != _value4, value, ref _value4, true);
            }
        }

        private double _value5;
        /// <summary>Hodnota 5</summary>
        public double Value5
        {
            get
            {
                return _value5;
            }
            set
            {
                SetValue(nameof(Value5), value != _value5, value, ref _value5, true);
            }
        }

        private double _value6;
        /// <summary>Hodnota 6</summary>
        public double Value6
        {
            get
            {
                return _value6;
            }
            set
            {
                SetValue(nameof(Value6), value != _value6, value, ref _value6, true);
            }
        }

        private double _value7;
        /// <summary>Hodnota 7</summary>
        public double Value7
        {
            get
            {
                return _value7;
            }
            set
            {
                SetValue(nameof(Value7), value != _value7, value, ref _value7, true);
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>Naplní model na základě view módu.</summary>
        /// <param name="viewMode">View mód - nesmí být <c>null</c>.</param>
        /// <param name="exterior">Interiér (<c>false</c>)/ Exteriér (<c>true</c>).</param>
        public void SetModel(ViewMode3D viewMode, bool exterior)
        {
            // Validation runs before either branch, so a null view mode never reaches the property
            // reads below.
            ValidationHelper.ValidateNonNullArgument(viewMode, nameof(viewMode));

            // The tuple always holds the minimum in Item1 and the maximum in Item2, which
            // OnModelChanged relies on when it interpolates.
            if (exterior)
            {
                Model = new Tuple<double, double>(viewMode.ExteriorMinIllumination, viewMode.ExteriorMaxIllumination);
            }
            else
            {
                Model = new Tuple<double, double>(viewMode.MinIllumination, viewMode.MaxIllumination);
            }
        }

        /// <summary>Vrací jednotku legendy na základě view módu.</summary>
        /// <param name="viewMode">Hodnota View módu - nesmí být <c>null</c>.</param>
        /// <returns>Jednotka legendy jako string.</returns>
        public static string GetFalseColorsLegendQuality(ViewMode3D viewMode)
        {
            ValidationHelper.ValidateNonNullArgument(viewMode, nameof(viewMode));

            // Luminance mode returns the candela per square meter shortcut passed through
            // FormatQualityShortcut, while the lux shortcut is returned as it stands.
            if (viewMode.ShowLuminanceValues)
            {
                return CandelaPerSquareMeter.Shortcut.FormatQualityShortcut();
            }
            else
            {
                return Lux.Shortcut;
            }
        }

        /// <summary>Inicializuje příkazy.</summary>
        protected override void InitCommands()
        {
        }

        /// <summary>Obsluha události ModelChanged.</summary>
        /// <param name="newValue">Nová hodnota (<c>null</c> pokud vlastnost nějakou hodnotu nemá).</param>
        /// <param name="oldValue">Předchozí hodnota (<c>null</c> pokud vlastnost nějakou hodnotu neměla).</param>
        protected override void OnModelChanged(Tuple<double, double> newValue, Tuple<double, double> oldValue)
        {
            // The base handler runs first, before the seven legend values are recomputed from the
            // new tuple.
            base.OnModelChanged(newValue, oldValue);

            if (newValue != null)
            {
                // The value at ten percent of the range sets the number of decimal places for all
                // seven values; for example a range of 0 to 500 gives 50 here.
                var max = RangeRatio(newValue.Item1, newValue.Item2, 0.10);
                var precision = BuildingDesign.EvaluatedPoints.Helper.GetNumberOfDecimalPlaces(max);
                
                // The fractions 0, 0.1, 0.3, 0.5, 0.7, 0.9 and 1.0 give, for a range of 0 to 500,
                // the values 0, 50, 150, 250, 350, 450 and 500; Value2 reuses the already computed
                // ten percent point.
                this.Value1 = Math.Round(RangeRatio(newValue.Item1, newValue.Item2, 0.0), precision);
                this.Value2 = Math.Round(max, precision);
                this.Value3 = Math.Round(RangeRatio(newValue.Item1, newValue.Item2, 0.30), precision);
                this.Value4 = Math.Round(RangeRatio(newValue.Item1, newValue.Item2, 0.50), precision);
                this.Value5 = Math.Round(RangeRatio(newValue.Item1, newValue.Item2, 0.70), precision);
                this.Value6 = Math.Round(RangeRatio(newValue.Item1, newValue.Item2, 0.90), precision);
                this.Value7 = Math.Round(RangeRatio(newValue.Item1, newValue.Item2, 1.00), precision);
            }
            else
            {
                // A null model clears every legend value to zero, so no stale numbers remain from
                // the previous range.
                this.Value1 = this.Value2 = this.Value3 = this.Value4 = this.Value5 = this.Value6 = this.Value7 = 0.0;
            }
        }

        private static double RangeRatio(double min, double max, double ratio)
        {
            // Linear interpolation between min and max; for min 100, max 300 and ratio 0.3 the
            // result is 100 + 200 × 0.3 = 160, and a min above max yields descending values.
            return min + ((max - min) * ratio);
        }
        #endregion Methods
    }
}
