// Stand-in for the DXF reader of the WW CAD library (WW.Cad.IO): reads an ASCII DXF file (any
// version) from its group codes into a DxfModel: the header's units and line type scale, the
// layers, the blocks and the model space entities this library knows (LINE, LWPOLYLINE, 2D and 3D
// POLYLINE, TEXT, MTEXT, INSERT with ATTRIB, ATTDEF). Other entities and objects are passed over.
// Binary DXF is refused with a NotSupportedException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Tables;
using WW.Math;

namespace WW.Cad.IO
{
	public class DxfReader
	{
		private readonly string _path;
		private readonly Stream _stream;
		private List<KeyValuePair<int, string>> _pairs;
		private int _index;
		private DxfModel _model;
		private List<KeyValuePair<DxfInsert, string>> _inserts;

		public DxfReader(string path)
		{
			_path = path ?? throw new ArgumentNullException(nameof(path));
		}

		public DxfReader(Stream stream)
		{
			_stream = stream ?? throw new ArgumentNullException(nameof(stream));
		}

		public DxfModel Read()
		{
			byte[] bytes;
			if (_stream != null)
			{
				using (var memory = new MemoryStream())
				{
					_stream.CopyTo(memory);
					bytes = memory.ToArray();
				}
			}
			else
			{
				bytes = File.ReadAllBytes(_path);
			}

			// This stub refuses binary DXF outright, unlike the WW CAD library's reader, which
			// reads binary as well as ASCII DXF.
			if (bytes.Length >= 18 && Encoding.ASCII.GetString(bytes, 0, 18) == "AutoCAD Binary DXF")
				throw new NotSupportedException("Binary DXF files cannot be read; save the drawing as ASCII DXF.");

			string text;
			try
			{
				// The stub guesses the encoding without reading the header's $DWGCODEPAGE: it
				// tries strict UTF-8 first and falls back to Latin-1 when that fails. The WW CAD
				// library's reader takes the code page of older files from that variable.
				text = new UTF8Encoding(false, true).GetString(bytes);
			}
			catch (DecoderFallbackException)
			{
				text = Encoding.Latin1.GetString(bytes);
			}

			_pairs = Parse(text);
			_index = 0;
			_model = new DxfModel { Filename = _path };
			_inserts = new List<KeyValuePair<DxfInsert, string>>();
			var blockUnits = new Dictionary<string, DrawingUnits>(StringComparer.OrdinalIgnoreCase);

			while (_index < _pairs.Count)
			{
				if (!Is(0, "SECTION"))
				{
					if (Is(0, "EOF"))
						break;
					_index++;
					continue;
				}
				_index++;
				string section = _index < _pairs.Count && _pairs[_index].Key == 2 ? _pairs[_index++].Value : string.Empty;
				switch (section.ToUpperInvariant())
				{
					case "HEADER":
						ReadHeader();
						break;
					case "TABLES":
						ReadTables(blockUnits);
						break;
					case "BLOCKS":
						ReadBlocks();
						break;
					case "ENTITIES":
						ReadEntities(_model.Entities, "ENDSEC");
						break;
				}
				while (_index < _pairs.Count && !Is(0, "ENDSEC"))
					_index++;
				_index++;
			}

			foreach (DxfBlock block in _model.Blocks)
			{
				if (blockUnits.TryGetValue(block.Name, out DrawingUnits units))
					block.BlockUnits = units;
			}
			foreach (KeyValuePair<DxfInsert, string> insert in _inserts)
			{
				if (!_model.Blocks.TryGetValue(insert.Value, out DxfBlock block))
				{
					block = new DxfBlock(insert.Value);
					_model.Blocks.Add(block);
				}
				insert.Key.Block = block;
			}
			return _model;
		}

		private static List<KeyValuePair<int, string>> Parse(string text)
		{
			string[] lines = text.Split('\n');
			var pairs = new List<KeyValuePair<int, string>>(lines.Length / 2);
			for (int i = 0; i + 1 < lines.Length; i += 2)
			{
				string code = lines[i].Trim();
				if (code.Length == 0 && i + 2 >= lines.Length)
					break;
				if (!int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
					throw new InvalidDataException($"Line {i + 1} of the DXF file holds no group code: '{code}'.");
				pairs.Add(new KeyValuePair<int, string>(value, Decode(lines[i + 1].TrimEnd('\r'))));
			}
			return pairs;
		}

		private bool Is(int code, string value)
		{
			return _pairs[_index].Key == code && string.Equals(_pairs[_index].Value.Trim(), value, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>The groups from the current one up to the next group 0; the index moves past them.</summary>
		private List<KeyValuePair<int, string>> Groups()
		{
			var groups = new List<KeyValuePair<int, string>>();
			while (_index < _pairs.Count && _pairs[_index].Key != 0)
				groups.Add(_pairs[_index++]);
			return groups;
		}

		private void ReadHeader()
		{
			while (_index < _pairs.Count && !Is(0, "ENDSEC"))
			{
				if (_pairs[_index].Key != 9)
				{
					_index++;
					continue;
				}
				string name = _pairs[_index++].Value.Trim();
				var groups = new List<KeyValuePair<int, string>>();
				while (_index < _pairs.Count && _pairs[_index].Key != 9 && _pairs[_index].Key != 0)
					groups.Add(_pairs[_index++]);
				// Only these four header variables are kept here; the WW CAD library's reader
				// fills in the whole header.
				switch (name.ToUpperInvariant())
				{
					case "$INSUNITS":
						_model.Header.InsUnits = (DrawingUnits)Int(groups, 70, 0);
						break;
					case "$LTSCALE":
						_model.Header.LineTypeScale = Double(groups, 40, 1);
						break;
					case "$EXTMIN":
						_model.Header.ExtMin = Point(groups, 10);
						break;
					case "$EXTMAX":
						_model.Header.ExtMax = Point(groups, 10);
						break;
				}
			}
		}

		private void ReadTables(Dictionary<string, DrawingUnits> blockUnits)
		{
			while (_index < _pairs.Count && !Is(0, "ENDSEC"))
			{
				if (Is(0, "LAYER"))
				{
					_index++;
					List<KeyValuePair<int, string>> groups = Groups();
					string name = Str(groups, 2);
					if (name == null)
						continue;
					DxfLayer layer = Layer(name);
					int index = Int(groups, 62, 7);
					layer.Enabled = index >= 0;
					layer.Color = Has(groups, 420) ? Rgb(Int(groups, 420, 0)) : Color.CreateFromColorIndex((short)System.Math.Abs(index));
				}
				else if (Is(0, "BLOCK_RECORD"))
				{
					_index++;
					List<KeyValuePair<int, string>> groups = Groups();
					string name = Str(groups, 2);
					if (name != null)
						blockUnits[name] = (DrawingUnits)Int(groups, 70, 0);
				}
				else
				{
					// This stub passes over tables other than layers and block records, such as
					// line types and text styles, while the WW CAD library's reader loads them
					// into the model.
					_index++;
				}
			}
		}

		private void ReadBlocks()
		{
			while (_index < _pairs.Count && !Is(0, "ENDSEC"))
			{
				if (!Is(0, "BLOCK"))
				{
					_index++;
					continue;
				}
				_index++;
				List<KeyValuePair<int, string>> groups = Groups();
				string name = Str(groups, 2) ?? string.Empty;
				var block = new DxfBlock(name) { BasePoint = Point(groups, 10) };
				ReadEntities(block.Entities, "ENDBLK");
				_index++;
				Groups();
				// Model and paper space are no blocks of the drawing's own.
				if (name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase)
					|| name.StartsWith("$MODEL_SPACE", StringComparison.OrdinalIgnoreCase) || name.StartsWith("$PAPER_SPACE", StringComparison.OrdinalIgnoreCase))
					continue;
				if (!_model.Blocks.Contains(name))
					_model.Blocks.Add(block);
			}
		}

		/// <summary>Reads entities up to the group (0, end), which is left as the current group.</summary>
		private void ReadEntities(List<DxfEntity> entities, string end)
		{
			while (_index < _pairs.Count && !Is(0, end) && !Is(0, "ENDSEC"))
			{
				string type = _pairs[_index++].Value.Trim().ToUpperInvariant();
				List<KeyValuePair<int, string>> groups = Groups();
				DxfEntity entity = null;
				// Only these seven entity types are built here. Circles, arcs, splines, hatches
				// and the rest leave the entity null and are dropped, whereas the WW CAD library's
				// reader models them.
				switch (type)
				{
					case "LINE":
						entity = new DxfLine(Point(groups, 10), Point(groups, 11));
						break;
					case "LWPOLYLINE":
						entity = ReadLwPolyline(groups);
						break;
					case "POLYLINE":
						entity = ReadPolyline(groups);
						break;
					case "TEXT":
						entity = ReadText(new DxfText(), groups);
						break;
					case "ATTDEF":
						entity = ReadText(new DxfAttributeDefinition { Tag = Str(groups, 2) }, groups);
						break;
					case "MTEXT":
						entity = ReadMText(groups);
						break;
					case "INSERT":
						entity = ReadInsert(groups);
						break;
				}
				// Paper space entities (group 67 = 1) are no part of the model.
				if (entity == null || Int(groups, 67, 0) == 1)
					continue;
				ReadCommon(entity, groups);
				entities.Add(entity);
			}
		}

		private void ReadCommon(DxfEntity entity, List<KeyValuePair<int, string>> groups)
		{
			entity.Layer = Layer(Str(groups, 8) ?? "0");
			if (Has(groups, 420))
			{
				entity.Color = EntityColor.CreateFrom(Rgb(Int(groups, 420, 0)));
			}
			else
			{
				int index = Int(groups, 62, 256);
				entity.Color = index == 256 ? EntityColor.ByLayer : index == 0 ? EntityColor.ByBlock : EntityColor.CreateFromColorIndex((short)System.Math.Abs(index));
			}
		}

		private DxfEntity ReadLwPolyline(List<KeyValuePair<int, string>> groups)
		{
			var polyline = new DxfPolyline2D
			{
				Closed = (Int(groups, 70, 0) & 1) != 0,
				Elevation = Double(groups, 38, 0),
			};
			DxfVertex2D vertex = null;
			foreach (KeyValuePair<int, string> group in groups)
			{
				if (group.Key == 10)
					vertex = polyline.Vertices.Add(ToDouble(group.Value), 0);
				else if (group.Key == 20 && vertex != null)
					vertex.Position = new Point2D(vertex.Position.X, ToDouble(group.Value));
				else if (group.Key == 42 && vertex != null)
					vertex.Bulge = ToDouble(group.Value);
			}
			return polyline;
		}

		/// <summary>A POLYLINE with its VERTEX entities up to SEQEND: a 3D polyline, or a 2D one. Meshes are passed over.</summary>
		private DxfEntity ReadPolyline(List<KeyValuePair<int, string>> groups)
		{
			int flags = Int(groups, 70, 0);
			var vertices = new List<List<KeyValuePair<int, string>>>();
			while (_index < _pairs.Count && Is(0, "VERTEX"))
			{
				_index++;
				vertices.Add(Groups());
			}
			if (_index < _pairs.Count && Is(0, "SEQEND"))
			{
				_index++;
				Groups();
			}
			// This stub drops polygon meshes (flag 16) and polyface meshes (flag 64) after reading
			// their vertices, while the WW CAD library's reader keeps them as entities.
			if ((flags & (16 | 64)) != 0)
				return null;
			if ((flags & 8) != 0)
			{
				var polyline3D = new DxfPolyline3D { Closed = (flags & 1) != 0 };
				foreach (List<KeyValuePair<int, string>> vertex in vertices)
				{
					Point3D p = Point(vertex, 10);
					polyline3D.Vertices.Add(p.X, p.Y, p.Z);
				}
				return polyline3D;
			}
			var polyline2D = new DxfPolyline2D { Closed = (flags & 1) != 0, Elevation = Double(groups, 30, 0) };
			foreach (List<KeyValuePair<int, string>> vertex in vertices)
				polyline2D.Vertices.Add(Double(vertex, 10, 0), Double(vertex, 20, 0)).Bulge = Double(vertex, 42, 0);
			return polyline2D;
		}

		private static DxfText ReadText(DxfText text, List<KeyValuePair<int, string>> groups)
		{
			text.Text = Str(groups, 1) ?? string.Empty;
			text.Position = Point(groups, 10);
			text.Height = Double(groups, 40, 0);
			text.Rotation = Double(groups, 50, 0) * System.Math.PI / 180;
			return text;
		}

		private static DxfEntity ReadMText(List<KeyValuePair<int, string>> groups)
		{
			var builder = new StringBuilder();
			foreach (KeyValuePair<int, string> group in groups)
			{
				if (group.Key == 3)
					builder.Append(group.Value);
			}
			builder.Append(Str(groups, 1));
			return new DxfMText(builder.ToString().Replace("\\P", "\n"), Point(groups, 10), Double(groups, 40, 0))
			{
				ReferenceRectangleWidth = Double(groups, 41, 0),
				Rotation = Double(groups, 50, 0),
			};
		}

		private DxfEntity ReadInsert(List<KeyValuePair<int, string>> groups)
		{
			var insert = new DxfInsert
			{
				InsertionPoint = Point(groups, 10),
				ScaleFactor = new Vector3D(Double(groups, 41, 1), Double(groups, 42, 1), Double(groups, 43, 1)),
				Rotation = Double(groups, 50, 0) * System.Math.PI / 180,
			};
			_inserts.Add(new KeyValuePair<DxfInsert, string>(insert, Str(groups, 2) ?? string.Empty));
			if (Int(groups, 66, 0) == 1)
			{
				while (_index < _pairs.Count && Is(0, "ATTRIB"))
				{
					_index++;
					List<KeyValuePair<int, string>> attributeGroups = Groups();
					var attribute = (DxfAttribute)ReadText(new DxfAttribute { Tag = Str(attributeGroups, 2) }, attributeGroups);
					ReadCommon(attribute, attributeGroups);
					insert.Attributes.Add(attribute);
				}
				if (_index < _pairs.Count && Is(0, "SEQEND"))
				{
					_index++;
					Groups();
				}
			}
			return insert;
		}

		private DxfLayer Layer(string name)
		{
			if (!_model.Layers.TryGetValue(name, out DxfLayer layer))
			{
				layer = new DxfLayer(name);
				_model.Layers.Add(layer);
			}
			return layer;
		}

		private static Color Rgb(int rgb)
		{
			return Color.CreateFromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
		}

		/// <summary>Undoes the \U+XXXX escapes of characters outside the file's code page.</summary>
		private static string Decode(string value)
		{
			if (!value.Contains("\\U+"))
				return value;
			return Regex.Replace(value, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
		}

		private static bool Has(List<KeyValuePair<int, string>> groups, int code)
		{
			return groups.Exists(g => g.Key == code);
		}

		private static string Str(List<KeyValuePair<int, string>> groups, int code)
		{
			foreach (KeyValuePair<int, string> group in groups)
			{
				if (group.Key == code)
					return group.Value;
			}
			return null;
		}

		private static double Double(List<KeyValuePair<int, string>> groups, int code, double defaultValue)
		{
			string value = Str(groups, code);
			return value == null ? defaultValue : ToDouble(value);
		}

		private static int Int(List<KeyValuePair<int, string>> groups, int code, int defaultValue)
		{
			string value = Str(groups, code);
			return value == null ? defaultValue : (int)long.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
		}

		private static Point3D Point(List<KeyValuePair<int, string>> groups, int code)
		{
			return new Point3D(Double(groups, code, 0), Double(groups, code + 10, 0), Double(groups, code + 20, 0));
		}

		private static double ToDouble(string value)
		{
			return double.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
		}
	}
}
