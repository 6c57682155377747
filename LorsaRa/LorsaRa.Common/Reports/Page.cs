using System;

namespace LorsaRa.Common.Reports
{
	public enum PageOrientation
	{
		Portrait,
		Landscape,
	}

	/// <summary>
	/// The paper sizes offered for reports.
	/// </summary>
	public enum PageMediaSizeName
	{
		ISOA3,
		ISOA4,
		NorthAmerica11x17,
		NorthAmerica8x11,
		NorthAmerica5x7,
	}

	/// <summary>
	/// The size of a page in millimeters, width across and height down in portrait.
	/// </summary>
	public struct PageSize : IEquatable<PageSize>
	{
		public PageSize(double width, double height)
		{
			Width = width;
			Height = height;
		}

		/// <summary>
		/// ISO A4.
		/// </summary>
		public static PageSize Default => new PageSize(210, 297);

		public double Width { get; }

		public double Height { get; }

		public bool Equals(PageSize other) => Width == other.Width && Height == other.Height;

		public override bool Equals(object obj) => obj is PageSize other && Equals(other);

		public override int GetHashCode() => HashCode.Combine(Width, Height);

		public override string ToString() => $"{Width} x {Height} mm";
	}

	/// <summary>
	/// The margins of a page in millimeters.
	/// </summary>
	public struct Margin : IEquatable<Margin>
	{
		public Margin(double left, double top, double right, double bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		/// <summary>
		/// 20 mm on each side.
		/// </summary>
		public static Margin Default => new Margin(20, 20, 20, 20);

		public double Left { get; }

		public double Top { get; }

		public double Right { get; }

		public double Bottom { get; }

		/// <summary>
		/// The margins <paramref name="factor"/> times as wide.
		/// </summary>
		public Margin Multiple(double factor) => new Margin(Left * factor, Top * factor, Right * factor, Bottom * factor);

		public bool Equals(Margin other) => Left == other.Left && Top == other.Top && Right == other.Right && Bottom == other.Bottom;

		public override bool Equals(object obj) => obj is Margin other && Equals(other);

		public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
	}

	/// <summary>
	/// A paper size with its name.
	/// </summary>
	public class PageSizeWithName
	{
		public PageSizeWithName(PageMediaSizeName name)
		{
			Name = name;
			switch (name)
			{
				case PageMediaSizeName.ISOA3:
					Size = new PageSize(297, 420);
					break;
				case PageMediaSizeName.ISOA4:
					Size = PageSize.Default;
					break;
				case PageMediaSizeName.NorthAmerica11x17:
					Size = new PageSize(279.4, 431.8);
					break;
				case PageMediaSizeName.NorthAmerica8x11:
					Size = new PageSize(215.9, 279.4);
					break;
				case PageMediaSizeName.NorthAmerica5x7:
					Size = new PageSize(127, 177.8);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(name), name, null);
			}
		}

		public PageMediaSizeName Name { get; }

		public PageSize Size { get; }

		public override string ToString() => Name.ToString();
	}
}
