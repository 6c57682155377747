/*
 * Holds a flow-method calculation's result: the constructor stores its four arguments in get-only
 * properties, pairing the status code with illumination, luminaire count and the authorized
 * producer.
 */
using BuildingDesign.Server.Contexts;

namespace BuildingDesign.Server.Velnora {
	public class FlowMethodCalculationOutput
	{
		public FlowMethodCalculationOutput (CalculationResult result, string authorizedLuminaireProducer, double illumination, int luminairesCount)
		{
			AuthorizedLuminaireProducer = authorizedLuminaireProducer;
			Illumination = illumination;
			LuminairesCount = luminairesCount;
			Result = result;
		}

		public string AuthorizedLuminaireProducer { get; }
		public double Illumination { get; }
		public int LuminairesCount { get; }
		public CalculationResult Result { get; }
	}
}
