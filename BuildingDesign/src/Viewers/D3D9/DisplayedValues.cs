/*
 * Byte-backed classes of displayed values: below, good or above.
 */
namespace BuildingDesign.Viewers.D3D9
{
    public enum DisplayedValues : byte
    {
        Below,
        Good,
        Above
    }
}
