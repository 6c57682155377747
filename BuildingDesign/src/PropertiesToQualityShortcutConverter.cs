/*
 * Converts a list of property descriptors into the formatted unit shortcut of the first one whose
 * metadata carries a quality, for one-way display in a binding.
 */
using System;
using System.Collections;
using System.Linq;
using System.Globalization;

using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;

namespace BuildingDesign
{
    public class PropertiesToQualityShortcutConverter : System.Windows.Data.IValueConverter
    {
        public static PropertiesToQualityShortcutConverter Instance = new PropertiesToQualityShortcutConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var sourceList = value as IEnumerable;
            if (sourceList == null)
            {
                return null;
            }

            // Items that are not IProperty are skipped. The loop returns at the first property
            // with a quality, so later ones are ignored, and null comes back when none has one.
            foreach (var property in sourceList.OfType<IProperty>())
            {
                IQuality haveQuality;
                IQuality displayQuality;
                LorsaRa.Common.Helper.GetQualityAndDisplayQuality(property.Metadata, null, null, out haveQuality, out displayQuality);

                // A display quality wins over the stored quality, e.g. a value stored in radians
                // but shown in degrees yields the degree shortcut.
                var quality = displayQuality != null ? displayQuality : haveQuality;
                if (quality != null)
                {
                    return LorsaRa.Common.Qualities.Helper.FormatQualityShortcut(quality.Shortcut);
                }
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
