using System;

namespace LorsaRa.Common
{
	/// <summary>
	/// How a view is fitted to a box: the extents fitted, and whether the camera is moved, its
	/// scale changed, or both.
	/// </summary>
	[Flags]
	public enum SizeModes3D
	{
		None = 0,
		X = 1,
		Y = 2,
		Z = 4,
		XY = X | Y,
		XYZ = X | Y | Z,
		RadiusX = 8,
		RadiusY = 16,
		RadiusZ = 32,
		/// <summary>
		/// The width of the box fills the width of the view.
		/// </summary>
		Width = 64,
		/// <summary>
		/// The height of the box fills the height of the view.
		/// </summary>
		Height = 128,
		Both = Width | Height,
		Translate = 256,
		Scale = 512,
		/// <summary>
		/// The depth of the view is fitted to the box.
		/// </summary>
		ZNear = 1024,
		Distance = 2048,
		Expand = 4096,
		ScreenCentre = 8192,
		ViewPadding = 16384,
		ViewSize = 32768,
		D1 = 65536,
		Fit = Both | Translate | Scale,
		FitMax = Fit,
		FitAll = Fit | XYZ,
		FitSmallest = Fit | Expand,
		Actual = Both | Translate,
		All = FitAll | ZNear,
		Zoom0 = Fit | ZNear,
	}
}
