using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using WW.Cad.IO;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Tables;
using WW.Math;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;
using Color = WW.Cad.Model.Color;

namespace LorsaRa.Modelling.IO.WWCAD
{
	/// <summary>
	/// A drawing file that cannot be read as a CAD drawing.
	/// </summary>
	public class UnsuportedDXFFileException : Exception
	{
		public UnsuportedDXFFileException(string message, Exception innerException = null)
			: base(message, innerException)
		{
		}
	}

	/// <summary>
	/// The placing of drawings in scenes.
	/// </summary>
	public static class Dxf
	{
		/// <summary>
		/// Turns a drawing, whose third axis is up, into the space of the scene, whose second axis
		/// is up: the drawing's plane becomes the ground.
		/// </summary>
		public static MatrixD3 ImportMatrix => MatrixD3.Rotation(Vector3.E1, -System.Math.PI / 2.0);
	}

	/// <summary>
	/// Reading and writing CAD drawings (DXF; DWG where the CAD library reads it), and turning them
	/// into scene nodes.
	/// </summary>
	public static class Dwg
	{
		#region Files

		/// <summary>
		/// The CAD library used here needs no licence; kept for the program's start.
		/// </summary>
		public static void SetLicence()
		{
		}

		/// <summary>
		/// The drawing of the file <paramref name="path"/>, read by its extension.
		/// </summary>
		public static DxfModel ReadModel(string path)
		{
			try
			{
				if (string.Equals(Path.GetExtension(path), ".dwg", StringComparison.OrdinalIgnoreCase))
				{
					return new DwgReader(path).Read();
				}
				return new DxfReader(path).Read();
			}
			catch (Exception e) when (e is NotSupportedException || e is FormatException || e is InvalidDataException)
			{
				throw new UnsuportedDXFFileException(e.Message, e);
			}
		}

		/// <summary>
		/// Writes <paramref name="model"/> to the file <paramref name="path"/>, by its extension.
		/// </summary>
		public static void WriteModel(string path, DxfModel model)
		{
			if (string.Equals(Path.GetExtension(path), ".dwg", StringComparison.OrdinalIgnoreCase))
			{
				DwgWriter.Write(path, model);
			}
			else
			{
				DxfWriter.Write(path, model);
			}
		}

		/// <summary>
		/// The length in metres of one drawing unit; 1 for unspecified units.
		/// </summary>
		public static double UnitConversionRatio(DrawingUnits units)
		{
			switch (units)
			{
				case DrawingUnits.Inches: return 0.0254;
				case DrawingUnits.Feet: return 0.3048;
				case DrawingUnits.Miles: return 1609.344;
				case DrawingUnits.Millimeters: return 0.001;
				case DrawingUnits.Centimeters: return 0.01;
				case DrawingUnits.Kilometers: return 1000.0;
				case DrawingUnits.Microinches: return 0.0254e-6;
				case DrawingUnits.Mils: return 0.0254e-3;
				case DrawingUnits.Yards: return 0.9144;
				case DrawingUnits.Angstroms: return 1e-10;
				case DrawingUnits.Nanometers: return 1e-9;
				case DrawingUnits.Microns: return 1e-6;
				case DrawingUnits.Decimeters: return 0.1;
				case DrawingUnits.Decameters: return 10.0;
				case DrawingUnits.Hectometers: return 100.0;
				case DrawingUnits.Gigameters: return 1e9;
				case DrawingUnits.AstronomicalUnits: return 1.495978707e11;
				case DrawingUnits.LightYears: return 9.4607304725808e15;
				case DrawingUnits.Parsecs: return 3.0856775814913673e16;
				default: return 1.0;
			}
		}

		#endregion

		#region Import

		/// <summary>
		/// What to read of a drawing and how.
		/// </summary>
		public class InputData
		{
			public InputData(string path, ISurfaceMeshParameters<Vector3> meshParameters, double tolerance = 1e-3, double arrowsSize = 100.0, bool optimizePolylines = true,
				bool importBlocks = true, bool importLayers = true, bool importUnused = false, bool importLayerStates = true, DrawingUnits importUnit = DrawingUnits.Unspecified,
				IColorFactory colorFactory = null)
			{
				Path = path;
				MeshParameters = meshParameters;
				Tolerance = tolerance;
				ArrowsSize = arrowsSize;
				OptimizePolylines = optimizePolylines;
				ImportBlocks = importBlocks;
				ImportLayers = importLayers;
				ImportUnused = importUnused;
				ImportLayerStates = importLayerStates;
				ImportUnit = importUnit;
				ColorFactory = colorFactory ?? new DefaultColorFactory();
			}

			public string Path { get; }

			public ISurfaceMeshParameters<Vector3> MeshParameters { get; }

			/// <summary>
			/// The distance, in metres, under which points of the drawing are taken for one.
			/// </summary>
			public double Tolerance { get; }

			public double ArrowsSize { get; }

			/// <summary>
			/// True puts the lines and polylines of one layer and colour into shared meshes.
			/// </summary>
			public bool OptimizePolylines { get; }

			/// <summary>
			/// True reads the block references; false leaves them out.
			/// </summary>
			public bool ImportBlocks { get; }

			/// <summary>
			/// True makes one node for each layer of the drawing; false one node for all.
			/// </summary>
			public bool ImportLayers { get; }

			/// <summary>
			/// True keeps the layers without entities.
			/// </summary>
			public bool ImportUnused { get; }

			/// <summary>
			/// True hides the nodes of the layers the drawing turns off.
			/// </summary>
			public bool ImportLayerStates { get; }

			/// <summary>
			/// The units of the drawing; unspecified takes those the drawing names.
			/// </summary>
			public DrawingUnits ImportUnit { get; }

			public IColorFactory ColorFactory { get; }

			/// <summary>
			/// The most points one shared mesh takes.
			/// </summary>
			public int GroupedMeshPointsLimit { get; set; } = int.MaxValue;
		}

		/// <summary>
		/// The scene nodes made of a drawing.
		/// </summary>
		public class Result
		{
			public Result(IList<ISceneNode<Vector3>> sceneNodes, string documentName)
			{
				SceneNodes = sceneNodes;
				DocumentName = documentName;
			}

			public IList<ISceneNode<Vector3>> SceneNodes { get; }

			public string DocumentName { get; }
		}

		/// <summary>
		/// The scene nodes of the drawing of <paramref name="input"/>, in the drawing's axes and in
		/// metres; <paramref name="model"/> is the drawing when it is read already.
		/// </summary>
		public static Result Read(InputData input, DxfModel model = null)
		{
			model ??= ReadModel(input.Path);
			var units = input.ImportUnit != DrawingUnits.Unspecified ? input.ImportUnit : model.Header.InsUnits;
			var converter = new Converter(input, UnitConversionRatio(units));
			return new Result(converter.Convert(model), Path.GetFileNameWithoutExtension(input.Path));
		}

		/// <summary>
		/// Turns the entities of a drawing into nodes: texts into text nodes, lines and polylines
		/// into meshes of polylines (or lines), block references into groups.
		/// </summary>
		sealed class Converter
		{
			readonly InputData _input;
			readonly double _scale;
			readonly Dictionary<string, SceneNodeLayer> _layers = new Dictionary<string, SceneNodeLayer>(StringComparer.OrdinalIgnoreCase);

			public Converter(InputData input, double scale)
			{
				_input = input;
				_scale = scale;
			}

			public IList<ISceneNode<Vector3>> Convert(DxfModel model)
			{
				var result = new List<ISceneNode<Vector3>>();
				if (!_input.ImportLayers)
				{
					var all = new GroupNode { Name = Path.GetFileNameWithoutExtension(_input.Path) };
					all.Layer = Layer(model.Layers.Count > 0 ? model.Layers[0] : new DxfLayer("0"));
					all.Children.AddRange(ConvertEntities(model.Entities, null));
					result.Add(all);
					return result;
				}
				foreach (var layer in model.Layers)
				{
					var entities = model.Entities.Where(e => ReferenceEquals(LayerOf(e, null), layer) || (LayerOf(e, null) == null && layer == model.Layers[0])).ToList();
					if (entities.Count == 0 && !_input.ImportUnused)
					{
						continue;
					}
					var node = new GroupNode { Name = layer.Name, Layer = Layer(layer) };
					if (_input.ImportLayerStates && !layer.Enabled)
					{
						node.IsVisible = false;
					}
					node.Children.AddRange(ConvertEntities(entities, null));
					result.Add(node);
				}
				return result;
			}

			static DxfLayer LayerOf(DxfEntity entity, DxfLayer blockLayer)
			{
				// Entities of layer 0 inside a block take the layer of the block reference.
				if (blockLayer != null && (entity.Layer == null || entity.Layer.Name == "0"))
				{
					return blockLayer;
				}
				return entity.Layer;
			}

			SceneNodeLayer Layer(DxfLayer layer)
			{
				if (!_layers.TryGetValue(layer.Name, out SceneNodeLayer sceneLayer))
				{
					sceneLayer = new SceneNodeLayer(layer.Name);
					_layers.Add(layer.Name, sceneLayer);
				}
				return sceneLayer;
			}

			IColor ColorOf(DxfEntity entity, DxfLayer layer)
			{
				var color = _input.ColorFactory.ConvertEntityColor(entity.Color);
				if (color.Equals(default(ColorSRGB)) && layer != null)
				{
					color = _input.ColorFactory.ConvertColor(layer.Color);
				}
				return color;
			}

			List<ISceneNode<Vector3>> ConvertEntities(IEnumerable<DxfEntity> entities, DxfLayer blockLayer)
			{
				var nodes = new List<ISceneNode<Vector3>>();
				var meshes = new Dictionary<(DxfLayer, IColor), MeshBuilder>();
				foreach (var entity in entities)
				{
					var layer = LayerOf(entity, blockLayer);
					var sceneLayer = layer != null ? Layer(layer) : null;
					switch (entity)
					{
						case DxfLine line:
							AddCurve(nodes, meshes, layer, entity, new[] { Point(line.Start), Point(line.End) }, false);
							break;
						case DxfPolyline2D polyline:
							AddCurve(nodes, meshes, layer, entity, Points(polyline), polyline.Closed);
							break;
						case DxfPolyline3D polyline:
							AddCurve(nodes, meshes, layer, entity, polyline.Vertices.Select(v => Point(v.Position)).ToList(), polyline.Closed);
							break;
						case DxfAttributeDefinition _:
							// The definitions of a block only describe its attributes.
							break;
						case DxfText text:
							nodes.Add(Text(text.Text, text.Position, text.Height, text.Rotation, ColorOf(entity, layer), sceneLayer));
							break;
						case DxfMText text:
							nodes.Add(Text(text.Text, text.InsertionPoint, text.Height, text.Rotation, ColorOf(entity, layer), sceneLayer));
							break;
						case DxfInsert insert when _input.ImportBlocks && insert.Block != null:
							nodes.Add(Insert(insert, layer));
							// The attributes stand in the drawing's axes, beside the block.
							foreach (var attribute in insert.Attributes)
							{
								nodes.Add(Text(attribute.Text, attribute.Position, attribute.Height, attribute.Rotation, ColorOf(attribute, layer), sceneLayer));
							}
							break;
					}
				}
				foreach (var builder in meshes.Values)
				{
					builder.Flush(nodes);
				}
				return nodes;
			}

			void AddCurve(List<ISceneNode<Vector3>> nodes, Dictionary<(DxfLayer, IColor), MeshBuilder> meshes, DxfLayer layer, DxfEntity entity, IList<Vector3> points, bool closed)
			{
				if (points.Count < 2)
				{
					return;
				}
				var color = ColorOf(entity, layer);
				var sceneLayer = layer != null ? Layer(layer) : null;
				if (!_input.OptimizePolylines)
				{
					var builder = new MeshBuilder(this, color, sceneLayer);
					builder.Add(points, closed);
					builder.Flush(nodes);
					return;
				}
				if (!meshes.TryGetValue((layer, color), out MeshBuilder shared))
				{
					shared = new MeshBuilder(this, color, sceneLayer);
					meshes.Add((layer, color), shared);
				}
				if (shared.PointCount > 0 && shared.PointCount + points.Count > _input.GroupedMeshPointsLimit)
				{
					shared.Flush(nodes);
				}
				shared.Add(points, closed);
			}

			/// <param name="rotation">The angle of the baseline from the first axis, in radians.</param>
			ISceneNode<Vector3> Text(string value, Point3D position, double height, double rotation, IColor color, ISceneNodeLayer layer)
			{
				var material = new TextMaterial<Vector3>("Arial", height * _scale, color: color, renderCallback: new ContentBox<Vector3>(Size2.Zero, RelativePositions.LeftBottom, Alignment.Begin, Alignment.Begin));
				var node = new TextNode(value, material)
				{
					Layer = layer,
					Transformation = MatrixD3.Rotation(Vector3.E3, rotation) * MatrixD3.Translation(Point(position)),
				};
				return node;
			}

			ISceneNode<Vector3> Insert(DxfInsert insert, DxfLayer layer)
			{
				var block = insert.Block;
				var node = new GroupNode { Name = block.Name, Layer = layer != null ? Layer(layer) : null };
				node.Children.AddRange(ConvertEntities(block.Entities, layer));
				var scale = insert.ScaleFactor;
				node.Transformation = MatrixD3.Translation(-Point(block.BasePoint))
					* MatrixD3.Scaling(new Vector3(scale.X, scale.Y, scale.Z))
					* MatrixD3.Rotation(Vector3.E3, insert.Rotation)
					* MatrixD3.Translation(Point(insert.InsertionPoint));
				return node;
			}

			Vector3 Point(Point3D point) => new Vector3(point.X * _scale, point.Y * _scale, point.Z * _scale);

			List<Vector3> Points(DxfPolyline2D polyline)
			{
				var points = new List<Vector3>();
				var vertices = polyline.Vertices;
				int count = polyline.Closed ? vertices.Count : vertices.Count - 1;
				for (int i = 0; i < vertices.Count; i++)
				{
					var a = vertices[i];
					points.Add(new Vector3(a.Position.X * _scale, a.Position.Y * _scale, polyline.Elevation * _scale));
					if (i < count && a.Bulge != 0.0)
					{
						var b = vertices[(i + 1) % vertices.Count];
						AddArc(points, a, b, polyline.Elevation);
					}
				}
				return points;
			}

			/// <summary>
			/// Adds the inner points of the arc from vertex <paramref name="a"/> to
			/// <paramref name="b"/>, whose bulge is the tangent of a quarter of its angle.
			/// </summary>
			void AddArc(List<Vector3> points, DxfVertex2D a, DxfVertex2D b, double elevation)
			{
				double angle = 4.0 * System.Math.Atan(a.Bulge);
				double dx = b.Position.X - a.Position.X, dy = b.Position.Y - a.Position.Y;
				double chord = System.Math.Sqrt(dx * dx + dy * dy);
				if (chord == 0.0)
				{
					return;
				}
				double radius = chord / (2.0 * System.Math.Sin(System.Math.Abs(angle) / 2.0));
				double toCenter = radius * System.Math.Cos(angle / 2.0) * System.Math.Sign(a.Bulge);
				double mx = (a.Position.X + b.Position.X) / 2.0, my = (a.Position.Y + b.Position.Y) / 2.0;
				double cx = mx - dy / chord * toCenter, cy = my + dx / chord * toCenter;
				double start = System.Math.Atan2(a.Position.Y - cy, a.Position.X - cx);
				int segments = System.Math.Max(2, (int)System.Math.Ceiling(System.Math.Abs(angle) / (System.Math.PI / 16.0)));
				for (int s = 1; s < segments; s++)
				{
					double t = start + angle * s / segments;
					points.Add(new Vector3((cx + radius * System.Math.Cos(t)) * _scale, (cy + radius * System.Math.Sin(t)) * _scale, elevation * _scale));
				}
			}

			/// <summary>
			/// Collects curves of one colour and layer into a mesh of polylines.
			/// </summary>
			sealed class MeshBuilder
			{
				readonly Converter _converter;
				readonly IColor _color;
				readonly SceneNodeLayer _layer;
				List<Vector3> _points = new List<Vector3>();
				List<IndexPolyline> _polylines = new List<IndexPolyline>();

				public MeshBuilder(Converter converter, IColor color, SceneNodeLayer layer)
				{
					_converter = converter;
					_color = color;
					_layer = layer;
				}

				public int PointCount => _points.Count;

				public void Add(IList<Vector3> points, bool closed)
				{
					var indexes = new List<int>(points.Count + 1);
					double tolerance = _converter._input.Tolerance;
					foreach (var point in points)
					{
						if (indexes.Count > 0 && _points[indexes[indexes.Count - 1]].VectorEqual(point, tolerance))
						{
							continue;
						}
						indexes.Add(_points.Count);
						_points.Add(point);
					}
					if (indexes.Count < 2)
					{
						return;
					}
					if (closed)
					{
						indexes.Add(indexes[0]);
					}
					_polylines.Add(new IndexPolyline(indexes));
				}

				public void Flush(List<ISceneNode<Vector3>> nodes)
				{
					if (_polylines.Count == 0)
					{
						return;
					}
					var material = new CurveMaterial<Vector3>(1.0, new ColorBrush(_color), null, _converter._input.MeshParameters);
					var node = new PolylineMesh(_points, _polylines).Node3D(material);
					node.Layer = _layer;
					nodes.Add(node);
					_points = new List<Vector3>();
					_polylines = new List<IndexPolyline>();
				}
			}
		}

		#endregion
	}
}
