using LorsaRa.Products;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora.LuminaireModelFactories
{
	/// <summary>
	/// A street luminaire: a box with its luminous rectangle underneath, held on a pole branch at
	/// the back end of its length.
	/// </summary>
	public class StreetLuminaireFactory : CuboidFactory
	{
		public StreetLuminaireFactory() : base("Street", Properties.Resources.StreetLuminaire) { }

		/// <summary>
		/// The distance along the branch from the mounting point to the luminous centre: half the
		/// length (width) of the luminaire.
		/// </summary>
		public static double GetPoleBeamToLuminousCenterDistance(Luminaire luminaire) => luminaire == null ? 0 : luminaire.Width() / 2;
	}
}
