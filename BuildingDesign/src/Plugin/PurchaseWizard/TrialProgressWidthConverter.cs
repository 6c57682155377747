using System;
using System.Globalization;
using System.Windows.Data;

namespace BuildingDesign.Plugin.PurchaseWizard
{
    public class TrialProgressWidthConverter : IMultiValueConverter
    {
        public static TrialProgressWidthConverter Instance = new TrialProgressWidthConverter();

        #region IMultiValueConverter Members
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 2 && values[0] is double && values[1] is int)
            {
                var width = (double)values[0];
                // Progress fills at 10 days: width 200 with 4 days gives 80 pixels, and 12 days
                // stays capped at 200.
                double passedDays = (int)values[1];

                //The width in pixel is given by number of passed days times trial progress length in pixels divided by number of trial days when it would be 100% passed.

                var pixSingleton = Math.Floor(width * Math.Min(1d, (passedDays / 10d)));

                // Negative day counts would give a negative width, so clamp to zero.
                return Math.Max(0d, pixSingleton);
            }
            // Any other count or types, such as unset bindings, leave the target width unchanged.
            return Binding.DoNothing;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
        #endregion
    }
}
