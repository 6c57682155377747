/*
 * Byte-backed cleanness steps: VeryClean, Clean, Standard and Dirty.
 */
namespace BuildingDesign.Room
{
    public enum Cleanness: byte
    {
        VeryClean, 
        Clean,
        Standard, 
        Dirty
    }
}
