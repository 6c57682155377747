namespace LorsaRa.Common.Colors
{
	/// <summary>
	/// A colour in any of the colour spaces.
	/// </summary>
	public interface IColor
	{
		/// <summary>
		/// The colour in the linear scRGB space, without its opacity.
		/// </summary>
		ColorScRGB ToScRGB();
	}
}
