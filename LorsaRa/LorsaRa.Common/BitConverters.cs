/*
 * Writes double, float, short, int and long values into a byte array at an offset, and reads int
 * and double values back, all through BinaryPrimitives in little-endian order whatever the
 * machine's own byte order. Each call works on the span from offset to the end of the array, so a
 * value that doesn't fit after offset throws.
 */
using System;
using System.Buffers.Binary;

namespace LorsaRa.Common
{
	/// <summary>
	/// Writes numbers into byte buffers, little endian, without allocating.
	/// </summary>
	public static class FastBitConverter
	{
		public static void GetBytes(double value, byte[] buffer, int offset)
		{
			BinaryPrimitives.WriteDoubleLittleEndian(buffer.AsSpan(offset), value);
		}

		public static void GetBytes(float value, byte[] buffer, int offset)
		{
			BinaryPrimitives.WriteSingleLittleEndian(buffer.AsSpan(offset), value);
		}

		public static void GetBytes(short value, byte[] buffer, int offset)
		{
			BinaryPrimitives.WriteInt16LittleEndian(buffer.AsSpan(offset), value);
		}

		public static void GetBytes(int value, byte[] buffer, int offset)
		{
			// For example, writing 1 at offset 4 sets bytes 4 to 7 to 01 00 00 00, and
			// ToInt(buffer, 4) reads 1 back.
			BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(offset), value);
		}

		public static void GetBytes(long value, byte[] buffer, int offset)
		{
			BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(offset), value);
		}
	}

	/// <summary>
	/// Reads numbers from byte buffers, little endian.
	/// </summary>
	public static class ByteConversionHelper
	{
		public static int ToInt(byte[] buffer, int offset)
		{
			return BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset));
		}

		public static double ToDouble(byte[] buffer, int offset)
		{
			return BinaryPrimitives.ReadDoubleLittleEndian(buffer.AsSpan(offset));
		}
	}
}
