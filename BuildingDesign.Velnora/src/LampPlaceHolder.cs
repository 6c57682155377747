using LorsaRa.Common;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// A lamp of a luminaire of the database that stands for the lamp the luminaire is sold with;
	/// the luminaire factory puts a plain lamp item in its place in the luminaires it gives.
	/// </summary>
	public class LampPlaceHolder : ItemQuantityWritable<Lamp, int>
	{
		public LampPlaceHolder(Lamp lamp, int quantity)
			: base(lamp, quantity)
		{
		}
	}
}
