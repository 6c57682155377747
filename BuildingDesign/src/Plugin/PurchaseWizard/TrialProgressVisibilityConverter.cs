/*
 * Hides the trial progress element for the Registered and Comercial states and shows it for every
 * other State. It works one way only through a shared Instance.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BuildingDesign.Plugin.PurchaseWizard
{
    public class TrialProgressVisibilityConverter : IValueConverter
    {
        public static TrialProgressVisibilityConverter Instance = new TrialProgressVisibilityConverter();

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast throws for null or for a value that is not a State.
            var state = (State)value;

            if ((state == State.Registered) || (state == State.Comercial)) { return Visibility.Collapsed; }
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
        #endregion
    }
}
