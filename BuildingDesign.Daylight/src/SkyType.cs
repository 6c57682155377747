/*
 * Byte-backed sky conditions: UniformlyOvercast is 0, UniformlySnowy is 1.
 */
namespace BuildingDesign.Daylight;

public enum SkyType : byte
{
    UniformlyOvercast, 
    UniformlySnowy
}
