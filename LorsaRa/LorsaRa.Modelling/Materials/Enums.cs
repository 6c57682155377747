using System;

namespace LorsaRa.Modelling.Materials
{
	/// <summary>
	/// What of a surface is drawn: its faces, its wire and its border.
	/// </summary>
	[Flags]
	public enum SurfaceModes
	{
		None = 0,
		Front = 1,
		Back = 2,
		Both = Front | Back,
		Fill = Both,
		Wire = 4,
		Border = 8,
		Interior = 16,
		Outline = 32,
		Solid = Fill | Border,
		SolidFill = Fill | Interior,
		WireAndFillOnly = Fill | Wire,
	}

	/// <summary>
	/// The placement of content along one axis of a box.
	/// </summary>
	public enum Alignment
	{
		Begin,
		Center,
		End,
	}

	public enum FontWeights
	{
		Thin = 100,
		ExtraLight = 200,
		Light = 300,
		Normal = 400,
		Medium = 500,
		SemiBold = 600,
		Bold = 700,
		ExtraBold = 800,
		Black = 900,
	}

	public enum FontStyles
	{
		Normal,
		Italic,
		Oblique,
	}

	public enum FontStretches
	{
		UltraCondensed = 1,
		ExtraCondensed,
		Condensed,
		SemiCondensed,
		Normal,
		Medium = Normal,
		SemiExpanded,
		Expanded,
		ExtraExpanded,
		UltraExpanded,
	}

	[Flags]
	public enum TextDecorations
	{
		None = 0,
		Underline = 1,
		Strikethrough = 2,
		OverLine = 4,
	}
}
