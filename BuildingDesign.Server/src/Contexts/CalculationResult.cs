/*
 * Byte-backed status codes for a calculation, from Unprocessed at 0 to Success at 255.
 */
namespace BuildingDesign.Server.Contexts {
	public enum CalculationResult : byte {
		Unprocessed = 0,
		UnauthorizedRequest = 0x40,
		UnauthorizedProducer = 92,
		Error = 128,
		Success = byte.MaxValue
	}
}
