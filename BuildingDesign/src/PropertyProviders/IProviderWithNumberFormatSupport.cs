/*
 * Lets a provider accept a number format string through SetNumberFormat.
 */
namespace BuildingDesign.PropertyProviders
{
    public interface IProviderWithNumberFormatSupport
    {
        void SetNumberFormat(string numberFormat);
    }
}
