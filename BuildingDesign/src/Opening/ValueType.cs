/*
 * Byte-backed choice between relative and absolute values.
 */
namespace BuildingDesign.Opening
{
    public enum ValueType: byte
    {
        Relative,
        Absolute
    }
}
