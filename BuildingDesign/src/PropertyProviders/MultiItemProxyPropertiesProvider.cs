/*
 * Restricts the available-properties listing to items that are MultiItemProxy instances.
 */
using LorsaRa.Common.PropertyDefinitions;

namespace BuildingDesign.PropertyProviders
{
    public class MultiItemProxyPropertiesProvider : AvailablePropertiesProvider
    {
        #region Overrides of PropertyProvider

        protected override bool DoIsValid(object item)
        {
            return item is MultiItemProxy;
        }

        #endregion
    }
}
