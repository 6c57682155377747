/*
 * Byte-backed kinds of computation: artificial lighting, daylight and insolation.
 */
namespace BuildingDesign.Computations
{
    public enum ComputationType: byte
    {
        ArtificialLighting,
        Daylight,
        Insolation
    }
}
