/*
 * Serializes a list of mixed math values to XML and reads it back, checking that each item comes
 * back equal. The writer needs the basic-type and math serializers. The reader needs the matching
 * activators and parsers, plus a list activator for the outer List<object>, before Deserialize can
 * rebuild the items.
 */
using System.Collections.Generic;
using LorsaRa.Common.Containments;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using Xunit;

namespace BuildingDesign.Tests.Math
{
	public class XmlTests
	{
		[Fact]
		public void TransformationsPointsAndIntervalsRoundTrip()
		{
			// The exact equality checked below means the text form must keep values with many
			// digits, tiny values and huge values without loss.
			var matrix = MatrixD3.Rotation(new Vector3(1, 2, 3), 0.1234567890123) * MatrixD3.Translation(1e-7, 12345.678, -3);
			var parts = new TransformationD3(new Vector3(1, 2, 3), 0.1, 0.2, 0.3, new Vector3(2, 2, 2));
			var points = new List<Vector3> { new Vector3(1.5, -2, 1e300), Vector3.E3 };
			var items = new List<object> { matrix, parts, points, new TimeInterval(0, true, 86399, false) };

			var writer = new Writer();
			LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(writer);
			LorsaRa.Math.Helper.AddXMLSerializators(writer);
			var reader = new Reader();
			LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(0, reader.Activators, reader.XmlParsers);
			reader.Activators.AddListActivator<object>();
			LorsaRa.Math.Helper.AddXMLActivators(0, reader.Activators, reader.XmlParsers);
			reader.Read(writer.Serialize(items));
			var read = (List<object>)reader.Deserialize();

			Assert.Empty(reader.Exceptions);
			Assert.Equal(matrix, read[0]);
			// The parts are compared through their matrices rather than as TransformationD3
			// values.
			Assert.True(((ITransformation<Vector3, double>)read[1]).ToMatrixD3().Equals(parts.Matrix));
			Assert.Equal(points, (List<Vector3>)read[2]);
			var interval = (TimeInterval)read[3];
			// The open and closed ends survive: the start 0 is inside and the end 86399 is not.
			Assert.True(interval.Contains(0) && !interval.Contains(86399));
		}
	}
}
