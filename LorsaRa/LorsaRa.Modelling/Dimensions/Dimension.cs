using System.Collections.Generic;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using Polygon = LorsaRa.Math.LinearAlgebra.Geometry.D2.Polygon;
using TextNode = LorsaRa.Modelling.Scene.Nodes.D2.TextNode;

namespace LorsaRa.Modelling.Dimensions
{
	/// <summary>
	/// A dimension of the overlay (in the plane of the viewport): its text and its lines, made again
	/// by <see cref="Update"/> from its places.
	/// </summary>
	public abstract class Dimension : SceneNode<Vector2>
	{
		string _value;
		TextNode _textNode;
		List<ISceneNode<Vector2>> _lineNodes = new List<ISceneNode<Vector2>>();

		protected Dimension(TextMaterial<Vector2> textMaterial)
		{
			TextMaterial = textMaterial;
		}

		public TextMaterial<Vector2> TextMaterial { get; set; }

		/// <summary>
		/// The material of the lines and the ends.
		/// </summary>
		public IMaterial<Vector2> Material { get; set; }

		public string Value
		{
			get => _value;
			set
			{
				if (SetValue(nameof(Value), value != _value, value, ref _value))
				{
					Update();
				}
			}
		}

		public DimensionEnd DimensionEnd { get; set; }

		/// <summary>
		/// The size of the marks at the ends.
		/// </summary>
		public double DimensionEndSize { get; set; } = 0.0015;

		/// <summary>
		/// The distance of the text from the dimension line.
		/// </summary>
		public double TextYOffset { get; set; } = 0.001;

		/// <summary>
		/// True to put the text on the other side of the line.
		/// </summary>
		public bool InvertText { get; set; }

		protected TextNode TextNode => _textNode;

		/// <summary>
		/// Makes the lines and the text again.
		/// </summary>
		public void Update()
		{
			foreach (var node in _lineNodes)
			{
				Children.Remove(node);
			}
			_lineNodes.Clear();
			UpdateLines();
			UpdateTextNode();
		}

		/// <summary>
		/// Adds the lines of the dimension (with <see cref="AddLine"/>).
		/// </summary>
		protected abstract void UpdateLines();

		/// <summary>
		/// Places the text; the base makes the text node.
		/// </summary>
		protected virtual void UpdateTextNode()
		{
			if (string.IsNullOrEmpty(_value))
			{
				if (_textNode != null)
				{
					Children.Remove(_textNode);
					_textNode = null;
				}
				return;
			}
			if (_textNode == null)
			{
				_textNode = new TextNode(_value, TextMaterial);
				Children.Add(_textNode);
			}
			_textNode.Value = _value;
		}

		/// <summary>
		/// Adds a line (or, with more points, a filled mark) of the dimension.
		/// </summary>
		protected void AddLine(params Vector2[] points)
		{
			var node = new GeometryNode<Polygon, Vector2>(new Polygon(points), Material);
			_lineNodes.Add(node);
			Children.Add(node);
		}

		/// <summary>
		/// Adds the boxes of the text and the lines of the dimension (in the space of its parent),
		/// which other dimensions keep off.
		/// </summary>
		public virtual void FillBoundingRegion(CompoundBoundingRegion<Vector2> compoundBoundingRegion)
		{
			foreach (var child in Children)
			{
				var box = child.CreateOrientedBoundingBox(child.Transformation.AppendIfNotNull(Transformation));
				if (box != null)
				{
					compoundBoundingRegion.Children.Add(box);
				}
			}
		}

		protected override object DoClone(object context)
		{
			var clone = (Dimension)base.DoClone(context);
			clone._textNode = null;
			clone._lineNodes = new List<ISceneNode<Vector2>>();
			clone.Children.Clear();
			clone.Update();
			return clone;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.Add(_value, nameof(Value));
			data.Add(TextMaterial, nameof(TextMaterial));
			data.Add(Material, nameof(Material));
			data.AddValueType(DimensionEnd, nameof(DimensionEnd));
		}

		public new abstract class Activator : SceneNode<Vector2>.Activator
		{
			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var dimension = (Dimension)item;
				dimension._value = data.GetPropertyValue<string>(nameof(Value));
				dimension.TextMaterial = data.GetPropertyValue<TextMaterial<Vector2>>(nameof(TextMaterial));
				dimension.Material = data.GetPropertyValue<IMaterial<Vector2>>(nameof(Material));
				dimension.DimensionEnd = data.GetPropertyValue(nameof(DimensionEnd), DimensionEnd.Line);
				// The lines and the text are made again from the places.
				dimension.Children.Clear();
			}
		}
	}

	/// <summary>
	/// A dimension line between two points moved <see cref="Distance"/> away along
	/// <see cref="OutgoingDirection"/>, with extension lines from the points, marks at its ends
	/// (<see cref="CornerA"/>, <see cref="CornerB"/>) and the text over its middle.
	/// </summary>
	public class Dimension2 : Dimension
	{
		Vector2 _pointA;
		Vector2 _pointB;
		Vector2 _outgoingDirection;
		double _distance;

		public Dimension2(TextMaterial<Vector2> textMaterial)
			: base(textMaterial)
		{
		}

		public Vector2 PointA
		{
			get => _pointA;
			set => _pointA = value;
		}

		public Vector2 PointB
		{
			get => _pointB;
			set => _pointB = value;
		}

		/// <summary>
		/// The direction the dimension line is moved away from the points in (normalized).
		/// </summary>
		public Vector2 OutgoingDirection
		{
			get => _outgoingDirection;
			set => _outgoingDirection = value.IsZero ? value : value.Normalized;
		}

		public double Distance
		{
			get => _distance;
			set => _distance = value;
		}

		/// <summary>
		/// True to put the marks outside the line (a line too short for them).
		/// </summary>
		public bool InvertEnds { get; set; }

		/// <summary>
		/// With <see cref="InvertEnds"/>, true to put the text past the end B, false past the end A.
		/// </summary>
		public bool InvertEndsTextToRight { get; set; }

		public Vector2 CornerA => _pointA + _outgoingDirection * _distance;

		public Vector2 CornerB => _pointB + _outgoingDirection * _distance;

		protected override void UpdateLines()
		{
			Vector2 span = _pointB - _pointA;
			if (span.IsZero)
			{
				return;
			}
			Vector2 a = CornerA;
			Vector2 b = CornerB;
			// The extension lines reach a little past the dimension line.
			Vector2 overshoot = _outgoingDirection * DimensionEndSize;
			AddLine(_pointA, a + overshoot);
			AddLine(_pointB, b + overshoot);
			AddLine(a, b);
			Vector2 along = span.Normalized;
			Vector2 across = along.Perpendicular;
			double size = DimensionEndSize;
			var end = DimensionEnd;
			if (end == DimensionEnd.DistanceDependent)
			{
				end = span.Norm > 4 * size ? DimensionEnd.Arrow : DimensionEnd.Line;
			}
			switch (end)
			{
				case DimensionEnd.Arrow:
				case DimensionEnd.ArrowAndArrow:
					Vector2 inward = InvertEnds ? -along : along;
					AddLine(a, a + inward * size + across * (size / 3), a + inward * size - across * (size / 3));
					AddLine(b, b - inward * size + across * (size / 3), b - inward * size - across * (size / 3));
					break;
				case DimensionEnd.Bottom:
					AddLine(a - across * size, a + across * size);
					AddLine(b - across * size, b + across * size);
					break;
				case DimensionEnd.Start:
					AddLine(a - (along + across) * (size / 2), a + (along + across) * (size / 2));
					break;
				default:
					AddLine(a - (along + across) * (size / 2), a + (along + across) * (size / 2));
					AddLine(b - (along + across) * (size / 2), b + (along + across) * (size / 2));
					break;
			}
		}

		protected override void UpdateTextNode()
		{
			base.UpdateTextNode();
			var textNode = TextNode;
			Vector2 span = _pointB - _pointA;
			if (textNode == null || span.IsZero)
			{
				return;
			}
			Vector2 along = span.Normalized;
			// The text reads from left to right (or upwards).
			if (along.X1 < -1e-9 || (System.Math.Abs(along.X1) <= 1e-9 && along.X2 < 0))
			{
				along = -along;
			}
			Vector2 up = along.Perpendicular;
			Vector2 outgoing = _outgoingDirection.IsZero ? up : _outgoingDirection;
			if (InvertText)
			{
				outgoing = -outgoing;
			}
			if (up.DotProduct(outgoing) < 0)
			{
				up = -up;
			}
			Vector2 position = InvertEnds
				? (InvertEndsTextToRight ? CornerB + span.Normalized * (textNode.Size.Width / 2 + DimensionEndSize) : CornerA - span.Normalized * (textNode.Size.Width / 2 + DimensionEndSize))
				: CornerA + span / 2;
			position += outgoing * TextYOffset;
			textNode.Transformation = new MatrixD2(along.X1, along.X2, 0, up.X1, up.X2, 0, position.X1, position.X2, 1);
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_pointA, nameof(PointA));
			data.AddValueType(_pointB, nameof(PointB));
			data.AddValueType(_outgoingDirection, nameof(OutgoingDirection));
			data.AddValueType(_distance, nameof(Distance));
		}

		public new class Activator : Dimension.Activator
		{
			public override object CreateObject(IDeserializationData data) => new Dimension2(null);

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var dimension = (Dimension2)item;
				dimension._pointA = data.GetPropertyValue(nameof(PointA), Vector2.Zero);
				dimension._pointB = data.GetPropertyValue(nameof(PointB), Vector2.Zero);
				dimension._outgoingDirection = data.GetPropertyValue(nameof(OutgoingDirection), Vector2.Zero);
				dimension._distance = data.GetPropertyValue(nameof(Distance), 0.0);
				dimension.Update();
			}
		}
	}

	/// <summary>
	/// A label at a point, moved <see cref="Distance"/> away along
	/// <see cref="OutgoingDirection"/>, without lines.
	/// </summary>
	public class Dimension1WithoutLines : Dimension
	{
		public Dimension1WithoutLines(TextMaterial<Vector2> textMaterial)
			: base(textMaterial)
		{
		}

		public Vector2 Position { get; set; }

		public Vector2 OutgoingDirection { get; set; }

		public double Distance { get; set; }

		protected override void UpdateLines()
		{
		}

		protected override void UpdateTextNode()
		{
			base.UpdateTextNode();
			if (TextNode != null)
			{
				Vector2 direction = OutgoingDirection.IsZero ? Vector2.Zero : OutgoingDirection.Normalized;
				TextNode.Transformation = MatrixD2.Translation((Position + direction * Distance).X1, (Position + direction * Distance).X2);
			}
		}

		public new class Activator : Dimension.Activator
		{
			public override object CreateObject(IDeserializationData data) => new Dimension1WithoutLines(null);
		}
	}
}
