/*
 * Byte-backed choice between illumination and luminaires count as the desired value.
 */
namespace BuildingDesign.Server.Contexts {
	public enum DesiredValueType : byte {
		Illumination		= 0x0,
		LuminairesCount		= 0x01,
	}
}
