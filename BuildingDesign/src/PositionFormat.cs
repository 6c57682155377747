/*
 * Position formats: none, letter, single digit or double digit.
 */
namespace BuildingDesign
{
    public enum PositionFormat
    {
        None,
        Letter,
        SingleDigit,
        DoubleDigit
    }
}
