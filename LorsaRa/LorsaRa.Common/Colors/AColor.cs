namespace LorsaRa.Common.Colors
{
	/// <summary>
	/// A colour with an opacity from 0 (transparent) to 1 (opaque).
	/// </summary>
	public class AColor : IColor
	{
		public AColor(double alpha, IColor color)
		{
			ValidationHelper.ValidateNonNullArgument(color, nameof(color));
			Alpha = alpha;
			Color = color;
		}

		public double Alpha { get; }

		public IColor Color { get; }

		public ColorScRGB ToScRGB() => Color.ToScRGB();

		public override string ToString() => $"{Alpha} {Color}";
	}
}
