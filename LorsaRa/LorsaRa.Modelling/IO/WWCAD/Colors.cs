using LorsaRa.Common.Colors;
using WW.Cad.Model;
using WW.Cad.Model.Entities;

namespace LorsaRa.Modelling.IO.WWCAD
{
	/// <summary>
	/// Turns the colours of a CAD drawing into the colours of a scene.
	/// </summary>
	public interface IColorFactory
	{
		ColorSRGB ConvertColor(Color color);

		/// <summary>
		/// The colour of an entity; the default colour (no colour) when the entity takes the colour
		/// of its layer or block.
		/// </summary>
		ColorSRGB ConvertEntityColor(EntityColor color);
	}

	/// <summary>
	/// Takes the colours of the drawing as they are.
	/// </summary>
	public class DefaultColorFactory : IColorFactory
	{
		public ColorSRGB ConvertColor(Color color)
		{
			return new ColorSRGB(color.R, color.G, color.B);
		}

		public ColorSRGB ConvertEntityColor(EntityColor color)
		{
			if (color.IsByLayer || color.IsByBlock)
			{
				return default(ColorSRGB);
			}
			return ConvertColor(color.Color);
		}
	}
}
