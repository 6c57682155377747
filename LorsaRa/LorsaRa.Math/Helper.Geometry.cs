/*
 * Registers the geometry types with the XML reader and writer, and reads index polygons from raw
 * bytes. Reading uses activators keyed by the type string and parsers for enums and index
 * triangles. Writing uses matching enum writers and a number-array writer for index triangles, so
 * each reader registration has a writer counterpart with the same layout.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

namespace LorsaRa.Math
{
	public static partial class Helper
	{
		/// <summary>
		/// The polygon of the <paramref name="count"/> ints (4 bytes each) at
		/// <paramref name="offset"/> of <paramref name="bytes"/>.
		/// </summary>
		public static IndexPolygon CreateIndexPolygonFromBytes(byte[] bytes, int offset, int count)
		{
			var indexes = new int[count];
			for (int i = 0; i < count; i++)
			{
				// Item i starts at offset + 4 * i, so offset 8 and count 3 read bytes 8 to 19;
				// bytes must hold offset + 4 * count bytes, and a count of zero gives an empty
				// polygon.
				indexes[i] = ByteConversionHelper.ToInt(bytes, offset + 4 * i);
			}
			return new IndexPolygon(indexes);
		}

		static partial void AddXMLActivatorsOfGeometry(int version, IDictionary<string, IObjectActivator> activators, IDictionary<string, IXmlParser> parsers)
		{
			// The key is type.ToString(), the same text Writer.TypeKey writes into each element's
			// type attribute, so a written object finds its activator. Setting by indexer replaces
			// any earlier activator under that key.
			void Add<T>(IObjectActivator activator) => activators[typeof(T).ToString()] = activator;
			Add<Polygon>(new Polygon.Activator());
			Add<Polyline>(new Polyline.Activator());
			Add<Triangle>(new Triangle.Activator());
			Add<LinearAlgebra.Geometry.D2.Polygon>(new LinearAlgebra.Geometry.D2.Polygon.Activator());
			Add<Rectangle>(new Rectangle.Activator());
			Add<Ellipse>(new Ellipse.Activator());
			Add<Cuboid>(new Cuboid.Activator());
			Add<Cylinder>(new Cylinder.Activator());
			Add<Ellipsoid>(new Ellipsoid.Activator());
			Add<LShape>(new LShape.Activator());
			Add<SlantCornerShape>(new SlantCornerShape.Activator());
			Add<ExtrudedGeometryVector>(new ExtrudedGeometryVector.Activator());
			Add<ExtrudedGeometryPoint>(new ExtrudedGeometryPoint.Activator());
			Add<Plane>(new Plane.Activator());
			Add<Line>(new Line.Activator());
			Add<Point>(new Point.Activator());
			Add<PolygonMesh>(new PolygonMesh.Activator());
			Add<TriangleMesh>(new TriangleMesh.Activator());
			Add<PolylineMesh>(new PolylineMesh.Activator());
			Add<LinearAlgebra.Geometry.D2.PolygonMesh>(new LinearAlgebra.Geometry.D2.PolygonMesh.Activator());
			Add<IndexPolygon>(new IndexPolygon.Activator());
			Add<IndexPolyline>(new IndexPolyline.Activator());
			activators.AddNotifyChangeListActivator<IndexPolygon>();
			activators.AddNotifyChangeListActivator<IndexPolyline>();
			activators.AddListActivator<IndexTriangle>();
			parsers.AddEnumParser<LineTypes>();
			parsers.AddEnumParser<GeometryWithBorderModes>();
			parsers.AddEnumParser<OriginLocation>();
			parsers.AddEnumParser<OriginLocation3D>();
			parsers.AddEnumParser<LinearAlgebra.Geometry.D3.CornerShape.Corner>();
			// Reads back the three values written by the IndexTriangle writer below, in the same
			// order, cast to int.
			AddParser(parsers, n => new IndexTriangle((int)n[0], (int)n[1], (int)n[2]));
		}

		static partial void AddXMLSerializatorsOfGeometry(IWriter writer)
		{
			writer.AddEnumXmlWriter<LineTypes>();
			writer.AddEnumXmlWriter<GeometryWithBorderModes>();
			writer.AddEnumXmlWriter<OriginLocation>();
			writer.AddEnumXmlWriter<OriginLocation3D>();
			writer.AddEnumXmlWriter<LinearAlgebra.Geometry.D3.CornerShape.Corner>();
			// The indices go out as three doubles, Index1 to Index3; changing this order or count
			// breaks the parser above.
			AddWriter<IndexTriangle>(writer, t => new double[] { t.Index1, t.Index2, t.Index3 });
		}
	}
}
