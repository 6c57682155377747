// Stand-in for the DXF writer of the WW CAD library (WW.Cad.IO): writes a DxfModel as an ASCII
// DXF file of AutoCAD 2000 (AC1015): header (units, line type scale, extents), the tables a
// drawing needs (view port, line types, layers, text style, application id, dimension style, block
// records), the blocks, the model space entities and the root dictionary. Characters outside
// ASCII are written as \U+XXXX.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Tables;
using WW.Math;

namespace WW.Cad.IO
{
	public class DxfWriter
	{
		private readonly StringBuilder _out = new StringBuilder();
		private readonly DxfModel _model;
		private int _handle = 0x20;

		private DxfWriter(DxfModel model)
		{
			_model = model;
		}

		public static void Write(string path, DxfModel model)
		{
			using (FileStream stream = File.Create(path))
			{
				Write(stream, model);
			}
		}

		public static void Write(Stream stream, DxfModel model)
		{
			if (model == null)
				throw new ArgumentNullException(nameof(model));
			var writer = new DxfWriter(model);
			string body = writer.Body();
			var header = new DxfWriter(model);
			header.Header(writer._handle);
			byte[] bytes = Encoding.ASCII.GetBytes(header._out.ToString() + body);
			stream.Write(bytes, 0, bytes.Length);
		}

		private void Header(int handleSeed)
		{
			DxfHeader h = _model.Header;
			Pair(0, "SECTION");
			Pair(2, "HEADER");
			Pair(9, "$ACADVER");
			Pair(1, "AC1015");
			Pair(9, "$DWGCODEPAGE");
			Pair(3, "ANSI_1252");
			Pair(9, "$HANDSEED");
			Pair(5, handleSeed.ToString("X"));
			Pair(9, "$INSUNITS");
			Pair(70, (int)h.InsUnits);
			Pair(9, "$LTSCALE");
			Pair(40, h.LineTypeScale);
			Pair(9, "$EXTMIN");
			Point(10, h.ExtMin);
			Pair(9, "$EXTMAX");
			Point(10, h.ExtMax);
			Pair(0, "ENDSEC");
			Pair(0, "SECTION");
			Pair(2, "CLASSES");
			Pair(0, "ENDSEC");
		}

		private string Body()
		{
			string modelSpace = NextHandle(), paperSpace = NextHandle();
			var blockRecords = new Dictionary<DxfBlock, string>();
			foreach (DxfBlock block in _model.Blocks)
				blockRecords[block] = NextHandle();

			Pair(0, "SECTION");
			Pair(2, "TABLES");

			string table = BeginTable("VPORT", 1);
			BeginRecord("VPORT", table, "AcDbViewportTableRecord");
			Pair(2, "*Active");
			Pair(70, 0);
			Point2(10, 0, 0);
			Point2(11, 1, 1);
			Point3D min = _model.Header.ExtMin, max = _model.Header.ExtMax;
			Point2(12, (min.X + max.X) / 2, (min.Y + max.Y) / 2);
			double height = System.Math.Max(max.Y - min.Y, (max.X - min.X) / 1.5) * 1.1;
			Pair(40, height > 0 ? height : 10);
			Pair(41, 1.5);
			Pair(0, "ENDTAB");

			table = BeginTable("LTYPE", 3);
			foreach (string name in new[] { "ByBlock", "ByLayer", "Continuous" })
			{
				BeginRecord("LTYPE", table, "AcDbLinetypeTableRecord");
				Pair(2, name);
				Pair(70, 0);
				Pair(3, name == "Continuous" ? "Solid line" : string.Empty);
				Pair(72, 65);
				Pair(73, 0);
				Pair(40, 0.0);
			}
			Pair(0, "ENDTAB");

			// Layers that entities name but the drawing does not hold are written too.
			var layers = new List<DxfLayer>(_model.Layers);
			var entities = new List<DxfEntity>(_model.Entities);
			foreach (DxfBlock block in _model.Blocks)
				entities.AddRange(block.Entities);
			foreach (DxfEntity entity in entities)
			{
				if (entity.Layer != null && !_model.Layers.Contains(entity.Layer.Name) && !layers.Exists(l => string.Equals(l.Name, entity.Layer.Name, StringComparison.OrdinalIgnoreCase)))
					layers.Add(entity.Layer);
			}
			table = BeginTable("LAYER", layers.Count);
			foreach (DxfLayer layer in layers)
			{
				BeginRecord("LAYER", table, "AcDbLayerTableRecord");
				Pair(2, Encode(layer.Name));
				Pair(70, 0);
				int index = layer.Color.IsIndexed ? layer.Color.ColorIndex : 7;
				Pair(62, layer.Enabled ? index : -index);
				if (!layer.Color.IsIndexed)
					Pair(420, layer.Color.Rgb);
				Pair(6, "Continuous");
			}
			Pair(0, "ENDTAB");

			table = BeginTable("STYLE", 1);
			BeginRecord("STYLE", table, "AcDbTextStyleTableRecord");
			Pair(2, "Standard");
			Pair(70, 0);
			Pair(40, 0.0);
			Pair(41, 1.0);
			Pair(50, 0.0);
			Pair(71, 0);
			Pair(42, 2.5);
			Pair(3, "txt");
			Pair(4, string.Empty);
			Pair(0, "ENDTAB");

			BeginTable("VIEW", 0);
			Pair(0, "ENDTAB");
			BeginTable("UCS", 0);
			Pair(0, "ENDTAB");

			table = BeginTable("APPID", 1);
			BeginRecord("APPID", table, "AcDbRegAppTableRecord");
			Pair(2, "ACAD");
			Pair(70, 0);
			Pair(0, "ENDTAB");

			table = BeginTable("DIMSTYLE", 1);
			Pair(100, "AcDbDimStyleTable");
			Pair(0, "DIMSTYLE");
			Pair(105, NextHandle());
			Pair(330, table);
			Pair(100, "AcDbSymbolTableRecord");
			Pair(100, "AcDbDimStyleTableRecord");
			Pair(2, "Standard");
			Pair(70, 0);
			Pair(0, "ENDTAB");

			table = BeginTable("BLOCK_RECORD", 2 + _model.Blocks.Count);
			BlockRecord(table, modelSpace, "*Model_Space", _model.Header.InsUnits);
			BlockRecord(table, paperSpace, "*Paper_Space", _model.Header.InsUnits);
			foreach (DxfBlock block in _model.Blocks)
				BlockRecord(table, blockRecords[block], block.Name, block.BlockUnits);
			Pair(0, "ENDTAB");
			Pair(0, "ENDSEC");

			Pair(0, "SECTION");
			Pair(2, "BLOCKS");
			Block("*Model_Space", modelSpace, new Point3D(), new List<DxfEntity>());
			Block("*Paper_Space", paperSpace, new Point3D(), new List<DxfEntity>());
			foreach (DxfBlock block in _model.Blocks)
				Block(block.Name, blockRecords[block], block.BasePoint, block.Entities);
			Pair(0, "ENDSEC");

			Pair(0, "SECTION");
			Pair(2, "ENTITIES");
			foreach (DxfEntity entity in _model.Entities)
				Entity(entity, modelSpace);
			Pair(0, "ENDSEC");

			string root = NextHandle(), groups = NextHandle();
			Pair(0, "SECTION");
			Pair(2, "OBJECTS");
			Pair(0, "DICTIONARY");
			Pair(5, root);
			Pair(330, "0");
			Pair(100, "AcDbDictionary");
			Pair(281, 1);
			Pair(3, "ACAD_GROUP");
			Pair(350, groups);
			Pair(0, "DICTIONARY");
			Pair(5, groups);
			Pair(330, root);
			Pair(100, "AcDbDictionary");
			Pair(281, 1);
			Pair(0, "ENDSEC");
			Pair(0, "EOF");
			return _out.ToString();
		}

		private string BeginTable(string name, int count)
		{
			string handle = NextHandle();
			Pair(0, "TABLE");
			Pair(2, name);
			Pair(5, handle);
			Pair(330, "0");
			Pair(100, "AcDbSymbolTable");
			Pair(70, count);
			return handle;
		}

		private void BeginRecord(string type, string table, string subclass)
		{
			Pair(0, type);
			Pair(5, NextHandle());
			Pair(330, table);
			Pair(100, "AcDbSymbolTableRecord");
			Pair(100, subclass);
		}

		private void BlockRecord(string table, string handle, string name, DrawingUnits units)
		{
			Pair(0, "BLOCK_RECORD");
			Pair(5, handle);
			Pair(330, table);
			Pair(100, "AcDbSymbolTableRecord");
			Pair(100, "AcDbBlockTableRecord");
			Pair(2, Encode(name));
			Pair(70, (int)units);
		}

		private void Block(string name, string record, Point3D basePoint, List<DxfEntity> entities)
		{
			Pair(0, "BLOCK");
			Pair(5, NextHandle());
			Pair(330, record);
			Pair(100, "AcDbEntity");
			Pair(8, "0");
			Pair(100, "AcDbBlockBegin");
			Pair(2, Encode(name));
			Pair(70, 0);
			Point(10, basePoint);
			Pair(3, Encode(name));
			Pair(1, string.Empty);
			foreach (DxfEntity entity in entities)
				Entity(entity, record);
			Pair(0, "ENDBLK");
			Pair(5, NextHandle());
			Pair(330, record);
			Pair(100, "AcDbEntity");
			Pair(8, "0");
			Pair(100, "AcDbBlockEnd");
		}

		private string BeginEntity(string type, DxfEntity entity, string owner)
		{
			string handle = NextHandle();
			Pair(0, type);
			Pair(5, handle);
			Pair(330, owner);
			Pair(100, "AcDbEntity");
			Pair(8, Encode(entity.Layer?.Name ?? "0"));
			EntityColor color = entity.Color;
			if (color.IsByBlock)
			{
				Pair(62, 0);
			}
			else if (!color.IsByLayer)
			{
				Pair(62, color.Color.IsIndexed ? color.Color.ColorIndex : 7);
				if (!color.Color.IsIndexed)
					Pair(420, color.Color.Rgb);
			}
			return handle;
		}

		/// <summary>
		/// Any other entity type falls through this switch and is left out without notice in this
		/// stub, unlike the library, which writes every entity type it models.
		/// </summary>
		private void Entity(DxfEntity entity, string owner)
		{
			switch (entity)
			{
				case DxfLine line:
					BeginEntity("LINE", line, owner);
					Pair(100, "AcDbLine");
					Point(10, line.Start);
					Point(11, line.End);
					break;
				case DxfPolyline2D polyline:
					BeginEntity("LWPOLYLINE", polyline, owner);
					Pair(100, "AcDbPolyline");
					Pair(90, polyline.Vertices.Count);
					Pair(70, polyline.Closed ? 1 : 0);
					Pair(38, polyline.Elevation);
					foreach (DxfVertex2D vertex in polyline.Vertices)
					{
						Point2(10, vertex.Position.X, vertex.Position.Y);
						if (vertex.Bulge != 0)
							Pair(42, vertex.Bulge);
					}
					break;
				case DxfPolyline3D polyline:
					string handle = BeginEntity("POLYLINE", polyline, owner);
					Pair(100, "AcDb3dPolyline");
					Pair(66, 1);
					Point(10, new Point3D());
					Pair(70, 8 | (polyline.Closed ? 1 : 0));
					foreach (DxfVertex3D vertex in polyline.Vertices)
					{
						BeginEntity("VERTEX", polyline, handle);
						Pair(100, "AcDbVertex");
						Pair(100, "AcDb3dPolylineVertex");
						Point(10, vertex.Position);
						Pair(70, 32);
					}
					SeqEnd(polyline, handle);
					break;
				case DxfAttributeDefinition definition:
					BeginEntity("ATTDEF", definition, owner);
					Text(definition);
					Pair(100, "AcDbAttributeDefinition");
					Pair(3, Encode(definition.Tag ?? string.Empty));
					Pair(2, Encode(definition.Tag ?? string.Empty));
					Pair(70, 0);
					break;
				case DxfText text:
					BeginEntity("TEXT", text, owner);
					Text(text);
					Pair(100, "AcDbText");
					break;
				case DxfMText mtext:
					BeginEntity("MTEXT", mtext, owner);
					Pair(100, "AcDbMText");
					Point(10, mtext.InsertionPoint);
					Pair(40, mtext.Height);
					Pair(41, mtext.ReferenceRectangleWidth);
					Pair(71, 1);
					string value = Encode(mtext.Text ?? string.Empty).Replace("\r\n", "\\P").Replace("\n", "\\P");
					for (; value.Length > 250; value = value.Substring(250))
						Pair(3, value.Substring(0, 250));
					Pair(1, value);
					Pair(50, mtext.Rotation);
					break;
				case DxfInsert insert:
					string insertHandle = BeginEntity("INSERT", insert, owner);
					Pair(100, "AcDbBlockReference");
					if (insert.Attributes.Count > 0)
						Pair(66, 1);
					Pair(2, Encode(insert.Block?.Name ?? string.Empty));
					Point(10, insert.InsertionPoint);
					Pair(41, insert.ScaleFactor.X);
					Pair(42, insert.ScaleFactor.Y);
					Pair(43, insert.ScaleFactor.Z);
					Pair(50, insert.Rotation * 180 / System.Math.PI);
					if (insert.Attributes.Count == 0)
						break;
					foreach (DxfAttribute attribute in insert.Attributes)
					{
						BeginEntity("ATTRIB", attribute, insertHandle);
						Text(attribute);
						Pair(100, "AcDbAttribute");
						Pair(2, Encode(attribute.Tag ?? string.Empty));
						Pair(70, 0);
					}
					SeqEnd(insert, insertHandle);
					break;
			}
		}

		private void Text(DxfText text)
		{
			Pair(100, "AcDbText");
			Point(10, text.Position);
			Pair(40, text.Height);
			Pair(1, Encode(text.Text ?? string.Empty));
			Pair(50, text.Rotation * 180 / System.Math.PI);
			Pair(7, "Standard");
		}

		private void SeqEnd(DxfEntity entity, string owner)
		{
			Pair(0, "SEQEND");
			Pair(5, NextHandle());
			Pair(330, owner);
			Pair(100, "AcDbEntity");
			Pair(8, Encode(entity.Layer?.Name ?? "0"));
		}

		private string NextHandle()
		{
			return (_handle++).ToString("X");
		}

		private void Point(int code, Point3D p)
		{
			Pair(code, p.X);
			Pair(code + 10, p.Y);
			Pair(code + 20, p.Z);
		}

		private void Point2(int code, double x, double y)
		{
			Pair(code, x);
			Pair(code + 10, y);
		}

		private void Pair(int code, double value)
		{
			Pair(code, value.ToString("0.0##############", CultureInfo.InvariantCulture));
		}

		private void Pair(int code, int value)
		{
			Pair(code, value.ToString(CultureInfo.InvariantCulture));
		}

		private void Pair(int code, string value)
		{
			_out.Append(code.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append("\r\n").Append(value).Append("\r\n");
		}

		/// <summary>Writes characters outside ASCII as \U+XXXX.</summary>
		private static string Encode(string value)
		{
			var builder = new StringBuilder(value.Length);
			foreach (char c in value)
			{
				if (c < 128)
					builder.Append(c);
				else
					builder.Append("\\U+").Append(((int)c).ToString("X4"));
			}
			return builder.ToString();
		}
	}
}
