/*
 * Looks up the entry for a given luminaire in a list of used-luminaire wizard data and returns
 * that entry's position value for a multi-value binding. The shared Instance is used in place of
 * new converters.
 */
using LorsaRa.Common;
using LorsaRa.Products.Electrical;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.Velnora
{
    /// <summary>
    /// Conversion class to convert an <see cref="Luminaire"/> ref to its relative position.
    /// </summary>
    public class LuminairePositionConverter : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// Singleton instance of an <see cref="LuminairePositionConverter"/>.
        /// </summary>
        public static readonly LuminairePositionConverter Instance = new LuminairePositionConverter(); 

        /// <inheritdoc />
        public object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The binding must supply exactly two values, the data list first and the luminaire
            // second; any other count yields null.
            if (values.Length != 2)
                return null;

            IList<UsedLuminairesWizard.LuminaireData> luminaireData = values[0] as IList<UsedLuminairesWizard.LuminaireData>;
            Luminaire luminaire = values[1] as Luminaire;
            if ((luminaireData == null) || (luminaire == null))
                return null;

            // Entries are matched with Helper.EqualsWithOther rather than by reference, and only
            // the first match is used.
            UsedLuminairesWizard.LuminaireData luminaireDataItem = luminaireData.FirstOrDefault(d => Helper.EqualsWithOther(d.Luminaire, luminaire));
            if (luminaireDataItem.IsNull())
                return null;
            // PositionProperty is indexed by the matched entry to read that entry's position.
            return UsedLuminairesWizard.LuminaireData.PositionProperty[luminaireDataItem];
        }

        /// <inheritdoc />
        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
