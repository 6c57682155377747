// Stand-in for the entities part of the WW CAD library (WW.Cad.Model.Entities): the DXF entities
// that the program draws and imports (lines, 2D and 3D polylines, texts, multiline texts, block
// inserts with their attributes and attribute definitions) and the colour of an entity.
// Angles are in radians (DXF files hold degrees; WW.Cad.IO converts).
using System;
using System.Collections.Generic;
using WW.Cad.Drawing;
using WW.Cad.Model.Tables;
using WW.Math;

namespace WW.Cad.Model.Entities
{
	/// <summary>The colour of an entity: by layer, by block, or a colour of its own.</summary>
	public struct EntityColor
	{
		private const byte ByLayerKind = 0, ByBlockKind = 1, OwnKind = 2;
		private readonly byte _kind;
		private readonly Color _color;

		private EntityColor(byte kind, Color color)
		{
			_kind = kind;
			_color = color;
		}

		public static readonly EntityColor ByLayer = new EntityColor(ByLayerKind, default(Color));

		public static readonly EntityColor ByBlock = new EntityColor(ByBlockKind, default(Color));

		/// <summary>The colour of a new entity: by layer.</summary>
		public static readonly EntityColor Default = ByLayer;

		public static EntityColor CreateFrom(Color color)
		{
			return new EntityColor(OwnKind, color);
		}

		public static EntityColor CreateFromColorIndex(short index)
		{
			return CreateFrom(Color.CreateFromColorIndex(index));
		}

		public static EntityColor CreateFromRgb(byte r, byte g, byte b)
		{
			return CreateFrom(Color.CreateFromRgb(r, g, b));
		}

		public bool IsByLayer => _kind == ByLayerKind;

		public bool IsByBlock => _kind == ByBlockKind;

		/// <summary>The entity's own colour; meaningless when by layer or by block.</summary>
		public Color Color => _color;
	}

	public abstract class DxfEntity
	{
		/// <summary>The layer; null stands for layer 0.</summary>
		public DxfLayer Layer { get; set; }

		public EntityColor Color { get; set; } = EntityColor.Default;

		/// <summary>A copy of the entity for the target drawing of the context.</summary>
		public object Clone(CloneContext context)
		{
			var clone = (DxfEntity)MemberwiseClone();
			clone.Layer = context.Map(Layer);
			clone.CopyParts(context);
			return clone;
		}

		/// <summary>Makes the parts of a fresh memberwise clone its own.</summary>
		internal virtual void CopyParts(CloneContext context)
		{
		}

		internal abstract void AddToBounds(Bounds bounds, Transformation4D transformation);
	}

	public class DxfLine : DxfEntity
	{
		public DxfLine()
		{
		}

		public DxfLine(Point3D start, Point3D end)
		{
			Start = start;
			End = end;
		}

		public Point3D Start { get; set; }

		public Point3D End { get; set; }

		internal override void AddToBounds(Bounds bounds, Transformation4D transformation)
		{
			bounds.Add(transformation.Transform(Start));
			bounds.Add(transformation.Transform(End));
		}
	}

	public class DxfVertex2D
	{
		public DxfVertex2D(double x, double y)
		{
			Position = new Point2D(x, y);
		}

		public Point2D Position { get; set; }

		/// <summary>The tangent of a quarter of the arc angle to the next vertex; 0 for a straight segment.</summary>
		public double Bulge { get; set; }
	}

	public class DxfVertex2DCollection : List<DxfVertex2D>
	{
		public DxfVertex2D Add(double x, double y)
		{
			var vertex = new DxfVertex2D(x, y);
			Add(vertex);
			return vertex;
		}
	}

	/// <summary>A polyline in the XY plane at an elevation (a DXF LWPOLYLINE, or a 2D POLYLINE).</summary>
	public class DxfPolyline2D : DxfEntity
	{
		public DxfVertex2DCollection Vertices { get; private set; } = new DxfVertex2DCollection();

		public bool Closed { get; set; }

		public double Elevation { get; set; }

		internal override void CopyParts(CloneContext context)
		{
			var vertices = new DxfVertex2DCollection();
			foreach (DxfVertex2D v in Vertices)
				vertices.Add(new DxfVertex2D(v.Position.X, v.Position.Y) { Bulge = v.Bulge });
			Vertices = vertices;
		}

		internal override void AddToBounds(Bounds bounds, Transformation4D transformation)
		{
			foreach (DxfVertex2D v in Vertices)
				bounds.Add(transformation.Transform(new Point3D(v.Position.X, v.Position.Y, Elevation)));
		}
	}

	public class DxfVertex3D
	{
		public DxfVertex3D(double x, double y, double z)
		{
			Position = new Point3D(x, y, z);
		}

		public Point3D Position { get; set; }
	}

	public class DxfVertex3DCollection : List<DxfVertex3D>
	{
		public DxfVertex3D Add(double x, double y, double z)
		{
			var vertex = new DxfVertex3D(x, y, z);
			Add(vertex);
			return vertex;
		}
	}

	/// <summary>A polyline through points in space (a DXF 3D POLYLINE).</summary>
	public class DxfPolyline3D : DxfEntity
	{
		public DxfVertex3DCollection Vertices { get; private set; } = new DxfVertex3DCollection();

		public bool Closed { get; set; }

		internal override void CopyParts(CloneContext context)
		{
			var vertices = new DxfVertex3DCollection();
			foreach (DxfVertex3D v in Vertices)
				vertices.Add(v.Position.X, v.Position.Y, v.Position.Z);
			Vertices = vertices;
		}

		internal override void AddToBounds(Bounds bounds, Transformation4D transformation)
		{
			foreach (DxfVertex3D v in Vertices)
				bounds.Add(transformation.Transform(v.Position));
		}
	}

	/// <summary>A single line text, placed at its position (its first alignment point).</summary>
	public class DxfText : DxfEntity
	{
		public DxfText()
		{
		}

		public DxfText(string text, Point3D position, double height)
		{
			Text = text;
			Position = position;
			Height = height;
		}

		public string Text { get; set; }

		public Point3D Position { get; set; }

		public double Height { get; set; }

		/// <summary>The angle of the text's baseline from the X axis, in radians.</summary>
		public double Rotation { get; set; }

		/// <summary>The placement of the text: from text coordinates (baseline along X) to the drawing's.</summary>
		public Matrix4D Transform
		{
			get { return (Transformation4D.Translation(Position - new Point3D()) * Transformation4D.RotateZ(Rotation)).Matrix; }
		}

		/// <summary>Moves the text by the transformation: its position, the direction of its baseline and its height.</summary>
		public void TransformMe(TransformConfig config, Transformation4D transformation)
		{
			Vector3D baseline = transformation.Transform(new Vector3D(System.Math.Cos(Rotation), System.Math.Sin(Rotation), 0));
			Vector3D up = transformation.Transform(new Vector3D(-System.Math.Sin(Rotation), System.Math.Cos(Rotation), 0));
			Position = transformation.Transform(Position);
			Rotation = System.Math.Atan2(baseline.Y, baseline.X);
			Height *= up.GetLength();
		}

		internal override void AddToBounds(Bounds bounds, Transformation4D transformation)
		{
			bounds.Add(transformation.Transform(Position));
		}
	}

	/// <summary>The definition of an attribute in a block: its tag and default text.</summary>
	public class DxfAttributeDefinition : DxfText
	{
		public DxfAttributeDefinition()
		{
		}

		public DxfAttributeDefinition(string tag, string defaultText, Point3D position, double height) : base(defaultText, position, height)
		{
			Tag = tag;
		}

		public string Tag { get; set; }
	}

	/// <summary>An attribute of an insert: the text given to the tag of an attribute definition.</summary>
	public class DxfAttribute : DxfText
	{
		public string Tag { get; set; }
	}

	/// <summary>A multiline text, placed at its insertion point (its top left corner).</summary>
	public class DxfMText : DxfEntity
	{
		public DxfMText()
		{
		}

		public DxfMText(string text, Point3D insertionPoint, double height)
		{
			Text = text;
			InsertionPoint = insertionPoint;
			Height = height;
		}

		public string Text { get; set; }

		public Point3D InsertionPoint { get; set; }

		public double Height { get; set; }

		/// <summary>The width at which lines wrap; 0 for none.</summary>
		public double ReferenceRectangleWidth { get; set; }

		/// <summary>In radians.</summary>
		public double Rotation { get; set; }

		internal override void AddToBounds(Bounds bounds, Transformation4D transformation)
		{
			bounds.Add(transformation.Transform(InsertionPoint));
		}
	}

	/// <summary>A block placed in the drawing: moved, turned (radians) and scaled, with its attributes.</summary>
	public class DxfInsert : DxfEntity
	{
		public DxfInsert()
		{
		}

		public DxfInsert(DxfBlock block)
		{
			Block = block;
		}

		public DxfBlock Block { get; set; }

		public Point3D InsertionPoint { get; set; }

		public double Rotation { get; set; }

		public Vector3D ScaleFactor { get; set; } = new Vector3D(1, 1, 1);

		/// <summary>The attributes, in drawing coordinates.</summary>
		public List<DxfAttribute> Attributes { get; private set; } = new List<DxfAttribute>();

		/// <summary>Adds an attribute for the definition with the given text, where the definition stands in the block.</summary>
		public DxfAttribute AddAttribute(DxfAttributeDefinition definition, string text)
		{
			var attribute = new DxfAttribute
			{
				Tag = definition.Tag,
				Text = text,
				Position = definition.Position,
				Height = definition.Height,
				Rotation = definition.Rotation,
				Layer = definition.Layer,
				Color = definition.Color,
			};
			Attributes.Add(attribute);
			return attribute;
		}

		/// <summary>
		/// Places the attributes at the insertion point, turned with the insert (not scaled). Their
		/// offsets in the block are left to the caller, who reads them from the attributes'
		/// <see cref="DxfText.Transform"/> before and adds them scaled as it needs.
		/// </summary>
		public void ApplyBasicBlockInsertionTransformationToAttributes()
		{
			foreach (DxfAttribute attribute in Attributes)
			{
				attribute.Position = InsertionPoint;
				attribute.Rotation += Rotation;
			}
		}

		/// <summary>From block coordinates to the drawing: base point to insertion point, scaled, then turned.</summary>
		internal Transformation4D GetTransformation()
		{
			return Transformation4D.Translation(InsertionPoint - new Point3D())
				* Transformation4D.RotateZ(Rotation)
				* Transformation4D.Scaling(ScaleFactor)
				* Transformation4D.Translation(new Point3D() - (Block?.BasePoint ?? new Point3D()));
		}

		internal override void CopyParts(CloneContext context)
		{
			Block = context.Map(Block);
			var attributes = new List<DxfAttribute>();
			foreach (DxfAttribute attribute in Attributes)
				attributes.Add((DxfAttribute)attribute.Clone(context));
			Attributes = attributes;
		}

		internal override void AddToBounds(Bounds bounds, Transformation4D transformation)
		{
			if (Block != null)
			{
				Transformation4D t = transformation * GetTransformation();
				foreach (DxfEntity entity in Block.Entities)
				{
					if (!(entity is DxfAttributeDefinition))
						entity.AddToBounds(bounds, t);
				}
			}
			foreach (DxfAttribute attribute in Attributes)
				attribute.AddToBounds(bounds, transformation);
		}
	}
}
