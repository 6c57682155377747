/*
 * Maps an email sending state to WPF visibility for the purchase wizard panels. Each instance
 * shows its panel for one state and collapses it for all others, and the three shared instances
 * cover Sending, Succeded and Failed. Conversion works in one direction only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BuildingDesign.Plugin.PurchaseWizard
{
    public class PanelVisibilityConverter : IValueConverter
    {
        public static PanelVisibilityConverter Sending = new PanelVisibilityConverter(EmailSendingState.Sending);
        public static PanelVisibilityConverter Succeded = new PanelVisibilityConverter(EmailSendingState.Succeded);
        public static PanelVisibilityConverter Failed = new PanelVisibilityConverter(EmailSendingState.Failed);



        private EmailSendingState _visibleState;
        public PanelVisibilityConverter(EmailSendingState visibleState)
        {
            _visibleState = visibleState;
        }



        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is unboxed directly, so a bound value that is null or is not an
            // EmailSendingState throws instead of collapsing the panel.
            if ((EmailSendingState)value == _visibleState) return Visibility.Visible;
            else return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
