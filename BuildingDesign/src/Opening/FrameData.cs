using LorsaRa.Common;

namespace BuildingDesign.Opening
{
	/// <summary>
	/// Reads the parts and thicknesses of an opening's frame in the binary layout that
	/// Helper.AddXMLSerializators writes them in.
	/// </summary>
	public static class FrameData
	{
		/// <summary>
		/// 9 bytes: the value as a double, then the value type as a byte.
		/// </summary>
		public static FramePartData FramePartDataActivator(byte[] bytes, int offset)
		{
			return new FramePartData(ByteConversionHelper.ToDouble(bytes, offset), (ValueType)bytes[offset + 8]);
		}

		/// <summary>
		/// 32 bytes: left, top, right and bottom as doubles.
		/// </summary>
		public static FrameThickness FrameThicknessActivator(byte[] bytes, int offset)
		{
			return new FrameThickness(ByteConversionHelper.ToDouble(bytes, offset), ByteConversionHelper.ToDouble(bytes, offset + 8),
				ByteConversionHelper.ToDouble(bytes, offset + 16), ByteConversionHelper.ToDouble(bytes, offset + 24));
		}
	}
}
