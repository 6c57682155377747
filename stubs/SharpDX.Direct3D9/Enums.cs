// Stand-in for SharpDX.Direct3D9 (the Direct3D 9 graphics device): its enumerations, with the
// values of Direct3D 9.
using System;

namespace SharpDX.Direct3D9
{
	public enum PrimitiveType
	{
		PointList = 1,
		LineList = 2,
		LineStrip = 3,
		TriangleList = 4,
		TriangleStrip = 5,
		TriangleFan = 6,
	}

	/// <summary>
	/// This stub holds only the cull mode render state, with its Direct3D 9 value; SharpDX's
	/// RenderState lists every render state of the device.
	/// </summary>
	public enum RenderState
	{
		CullMode = 22,
	}

	public enum Cull
	{
		None = 1,
		Clockwise = 2,
		Counterclockwise = 3,
	}

	public enum MultisampleType
	{
		None = 0,
		NonMaskable = 1,
		TwoSamples = 2,
		ThreeSamples = 3,
		FourSamples = 4,
		FiveSamples = 5,
		SixSamples = 6,
		SevenSamples = 7,
		EightSamples = 8,
		NineSamples = 9,
		TenSamples = 10,
		ElevenSamples = 11,
		TwelveSamples = 12,
		ThirteenSamples = 13,
		FourteenSamples = 14,
		FifteenSamples = 15,
		SixteenSamples = 16,
	}

	/// <summary>
	/// Only a few formats are here; SharpDX's Format has every Direct3D 9 surface format.
	/// </summary>
	public enum Format
	{
		Unknown = 0,
		A8R8G8B8 = 21,
		X8R8G8B8 = 22,
		D24S8 = 75,
		D16 = 80,
		Index16 = 101,
		Index32 = 102,
	}

	public enum DeviceType
	{
		Hardware = 1,
		Reference = 2,
		Software = 3,
		NullReference = 4,
	}

	[Flags]
	public enum CreateFlags
	{
		None = 0,
		FpuPreserve = 2,
		Multithreaded = 4,
		SoftwareVertexProcessing = 32,
		HardwareVertexProcessing = 64,
		MixedVertexProcessing = 128,
	}

	public enum SwapEffect
	{
		Discard = 1,
		Flip = 2,
		Copy = 3,
	}

	public enum PresentInterval
	{
		Default = 0,
		One = 1,
		Immediate = int.MinValue,
	}

	[Flags]
	public enum ClearFlags
	{
		None = 0,
		Target = 1,
		ZBuffer = 2,
		Stencil = 4,
	}

	[Flags]
	public enum Usage
	{
		None = 0,
		RenderTarget = 1,
		DepthStencil = 2,
		WriteOnly = 8,
		Dynamic = 512,
	}

	public enum Pool
	{
		Default = 0,
		Managed = 1,
		SystemMemory = 2,
		Scratch = 3,
	}

	[Flags]
	public enum LockFlags
	{
		None = 0,
		ReadOnly = 16,
		NoOverwrite = 4096,
		Discard = 8192,
	}

	[Flags]
	public enum VertexFormat
	{
		None = 0,
		Position = 2,
		Normal = 16,
		Diffuse = 64,
		Texture1 = 256,
	}

	public enum DeclarationType
	{
		Float1 = 0,
		Float2 = 1,
		Float3 = 2,
		Float4 = 3,
		Color = 4,
		Ubyte4 = 5,
		Short2 = 6,
		Short4 = 7,
		Unused = 17,
	}

	public enum DeclarationMethod
	{
		Default = 0,
	}

	public enum DeclarationUsage
	{
		Position = 0,
		BlendWeight = 1,
		BlendIndices = 2,
		Normal = 3,
		PointSize = 4,
		TextureCoordinate = 5,
		Tangent = 6,
		Binormal = 7,
		TessellateFactor = 8,
		PositionTransformed = 9,
		Color = 10,
		Fog = 11,
		Depth = 12,
		Sample = 13,
	}

	public enum ImageFileFormat
	{
		Bmp = 0,
		Jpg = 1,
		Tga = 2,
		Png = 3,
		Dds = 4,
		Ppm = 5,
		Dib = 6,
		Hdr = 7,
		Pfm = 8,
	}

	[Flags]
	public enum ShaderFlags
	{
		None = 0,
		Debug = 1,
		OptimizationLevel3 = 32768,
	}
}
