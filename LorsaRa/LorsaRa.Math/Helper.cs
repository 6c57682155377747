/*
 * Registers how the mathematical types are stored in the XML documents of Writer and Reader. On
 * the writing side, each value type gets a value writer that turns it into a fixed list of
 * numbers. On the reading side, a parser keyed by the same type text as Writer.TypeKey
 * (type.ToString()) rebuilds the value from those numbers by position. Point lists and arrays use
 * fixed byte sizes per item. A change on one side needs the matching change on the other, or
 * stored documents no longer read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using LorsaRa.Common;
using LorsaRa.Common.Containments;
using LorsaRa.Common.XML;
using LorsaRa.Math.GeometricAlgebra;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Math
{
	/// <summary>
	/// Registration of the XML activators, parsers and writers of the mathematical types. Vectors,
	/// matrices, sizes and intervals are written as the invariant text of their numbers; lists and
	/// arrays of points as binary content. The geometry adds its own types through the partial
	/// methods below.
	/// </summary>
	public static partial class Helper
	{
		#region XML

		/// <summary>
		/// Registers the parsers and activators of the mathematical types for reading a document.
		/// </summary>
		public static void AddXMLActivators(int version, IDictionary<string, IObjectActivator> activators, IDictionary<string, IXmlParser> parsers)
		{
			// Each parser reads the numbers in the order its writer emits them. For example, "1 2
			// 3" becomes n = [1, 2, 3] and then a Vector3 of (1, 2, 3). Text with too few numbers
			// throws IndexOutOfRangeException.
			AddParser(parsers, n => new Vector2(n[0], n[1]));
			AddParser(parsers, n => new Vector3(n[0], n[1], n[2]));
			AddParser(parsers, n => new Vector3F((float)n[0], (float)n[1], (float)n[2]));
			AddParser(parsers, n => new Vector4(n[0], n[1], n[2], n[3]));
			AddParser(parsers, n => new Size2(n[0], n[1]));
			AddParser(parsers, n => new Size3(n[0], n[1], n[2]));
			AddParser(parsers, n => new Quaternion(n[0], n[1], n[2], n[3]));
			AddParser(parsers, n => new MatrixD2(n[0], n[1], n[2], n[3], n[4], n[5], n[6], n[7], n[8]));
			// Sixteen numbers in the writer's order, row by row from M11 to M44.
			AddParser(parsers, n => new MatrixD3(n[0], n[1], n[2], n[3], n[4], n[5], n[6], n[7], n[8], n[9], n[10], n[11], n[12], n[13], n[14], n[15]));
			// The numbers n[3] to n[5] are the ones written as AngleX1, AngleX2 and AngleX3, in
			// that order.
			AddParser(parsers, n => new TransformationD3(new Vector3(n[0], n[1], n[2]), n[3], n[4], n[5], new Vector3(n[6], n[7], n[8])));

			// The flags are stored as 1 or 0, and any nonzero value reads as included. For
			// example, "0 1 5 0" gives 0 included and 5 excluded.
			AddParser(parsers, n => new Interval<double>(n[0], n[1] != 0.0, n[2], n[3] != 0.0));
			// The bounds were widened to double when written, and the cast truncates them back to
			// int.
			AddParser(parsers, n => new Interval<int>((int)n[0], n[1] != 0.0, (int)n[2], n[3] != 0.0));
			AddParser(parsers, n => new DoubleInterval(n[0], n[1] != 0.0, n[2], n[3] != 0.0));
			AddParser(parsers, n => new TimeInterval(n[0], n[1] != 0.0, n[2], n[3] != 0.0));

			// The size per item is three doubles of 8 bytes, which is 24 bytes. It must equal the
			// size given to the matching serializator.
			activators.AddBinaryListActivator(ReadVector3, 3 * sizeof(double));
			activators.AddBinaryArrayActivator(ReadVector3, 3 * sizeof(double));
			activators.AddBinaryListActivator(ReadVector2, 2 * sizeof(double));
			activators.AddBinaryArrayActivator(ReadVector2, 2 * sizeof(double));
			activators.AddListActivator<ITransformation<Vector3, double>>();
			activators.AddArrayActivator<ITransformation<Vector3, double>>();

			// If no part of Helper implements this partial method, the call does nothing.
			AddXMLActivatorsOfGeometry(version, activators, parsers);
		}

		/// <summary>
		/// Registers the writers of the mathematical types for writing a document.
		/// </summary>
		public static void AddXMLSerializators(IWriter writer)
		{
			AddWriter<Vector2>(writer, v => new[] { v.X1, v.X2 });
			AddWriter<Vector3>(writer, v => new[] { v.X1, v.X2, v.X3 });
			// The floats are widened to double, and the parser casts them back to float, so the
			// stored values come back unchanged.
			AddWriter<Vector3F>(writer, v => new double[] { v.X1, v.X2, v.X3 });
			AddWriter<Vector4>(writer, v => new[] { v.X1, v.X2, v.X3, v.X4 });
			AddWriter<Size2>(writer, s => new[] { s.Width, s.Height });
			AddWriter<Size3>(writer, s => new[] { s.Width, s.Height, s.Depth });
			AddWriter<Quaternion>(writer, q => new[] { q.X, q.Y, q.Z, q.W });
			AddWriter<MatrixD2>(writer, m => new[] { m.M11, m.M12, m.M13, m.M21, m.M22, m.M23, m.M31, m.M32, m.M33 });
			AddWriter<MatrixD3>(writer, m => new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 });
			AddWriter<TransformationD3>(writer, t => new[] { t.Offset.X1, t.Offset.X2, t.Offset.X3, t.AngleX1, t.AngleX2, t.AngleX3, t.Scale.X1, t.Scale.X2, t.Scale.X3 });

			AddWriter<Interval<double>>(writer, IntervalNumbers);
			// The int bounds become doubles, and inclusion becomes 1 or 0, matching the order that
			// the Interval<int> parser reads.
			AddWriter<Interval<int>>(writer, i => new double[] { i.FromValue, i.FromIncluded ? 1 : 0, i.ToValue, i.ToIncluded ? 1 : 0 });
			AddWriter<DoubleInterval>(writer, IntervalNumbers);
			AddWriter<TimeInterval>(writer, IntervalNumbers);

			writer.AddBinaryListSerializator<Vector3>(WriteVector3, 3 * sizeof(double));
			writer.AddBinaryArraySerializator<Vector3>(WriteVector3, 3 * sizeof(double));
			writer.AddBinaryListSerializator<Vector2>(WriteVector2, 2 * sizeof(double));
			writer.AddBinaryArraySerializator<Vector2>(WriteVector2, 2 * sizeof(double));

			AddXMLSerializatorsOfGeometry(writer);
		}

		/// <summary>
		/// Registers the activators and parsers of the geometry types.
		/// </summary>
		static partial void AddXMLActivatorsOfGeometry(int version, IDictionary<string, IObjectActivator> activators, IDictionary<string, IXmlParser> parsers);

		/// <summary>
		/// Registers the serializators and value writers of the geometry types.
		/// </summary>
		static partial void AddXMLSerializatorsOfGeometry(IWriter writer);

		private static double[] IntervalNumbers(Interval<double> interval)
		{
			return new[] { interval.FromValue, interval.FromIncluded ? 1.0 : 0.0, interval.ToValue, interval.ToIncluded ? 1.0 : 0.0 };
		}

		private static void AddWriter<T>(IWriter writer, Func<T, double[]> numbers)
		{
			// Each writer replaces any earlier one for the same type. Format "R" gives round-trip
			// text, and the numbers are joined by single spaces.
			writer.XmlWriters[typeof(T)] = new DelegateXmlWriter<T>((item, w, xmlWriter) =>
				xmlWriter.WriteString(string.Join(" ", numbers(item).Select(n => n.ToString("R", CultureInfo.InvariantCulture)))));
		}

		private static void AddParser<T>(IDictionary<string, IXmlParser> parsers, Func<double[], T> create)
		{
			parsers[typeof(T).ToString()] = new DelegateXmlParser((reader, xmlReader) =>
			{
				// Null separators split on any whitespace, and RemoveEmptyEntries drops the gaps
				// left by repeated spaces or line breaks. Empty content gives an empty array.
				var numbers = xmlReader.ReadElementContentAsString()
					.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
					.Select(t => LorsaRa.Common.XML.Helper.ParseDouble(t, reader.Culture))
					.ToArray();
				return create(numbers);
			});
		}

		private static Vector3 ReadVector3(byte[] buffer, int offset)
		{
			// The three doubles lie 8 bytes apart, at offset, offset + 8 and offset + 16, which is
			// the layout the list and array activators step through in 24-byte items.
			return new Vector3(ByteConversionHelper.ToDouble(buffer, offset), ByteConversionHelper.ToDouble(buffer, offset + 8), ByteConversionHelper.ToDouble(buffer, offset + 16));
		}

		private static void WriteVector3(Vector3 v, byte[] buffer, int offset)
		{
			v.GetBytes(buffer, offset);
		}

		private static Vector2 ReadVector2(byte[] buffer, int offset)
		{
			return new Vector2(ByteConversionHelper.ToDouble(buffer, offset), ByteConversionHelper.ToDouble(buffer, offset + 8));
		}

		private static void WriteVector2(Vector2 v, byte[] buffer, int offset)
		{
			// Each coordinate is written at its own 8-byte slot, the same offsets that ReadVector2
			// reads.
			FastBitConverter.GetBytes(v.X1, buffer, offset);
			FastBitConverter.GetBytes(v.X2, buffer, offset + 8);
		}

		#endregion
	}
}
