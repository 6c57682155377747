/*
 * Four protection levels stored as bytes, numbered 1 to 4.
 */
namespace BuildingDesign.Evtatec
{
    public enum ProtectionLevels : byte
    {
        I = 1,
        II = 2,
        III = 3,
        IV = 4
    }
}
