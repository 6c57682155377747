using System;
using System.Collections.Generic;
using System.Linq;

namespace LorsaRa.Math.LinearAlgebra.Geometry
{
	/// <summary>
	/// An axis aligned box: <see cref="Position"/> is its middle, <see cref="HalfSize"/> half its
	/// extent along each axis.
	/// </summary>
	public interface IBoundingBox<V> : ILineIntersectable<V>, ICloneable
	{
		V Position { get; }

		V HalfSize { get; }

		V MinCorner { get; }

		V MaxCorner { get; }

		V Size { get; }

		V[] Corners { get; }

		bool IsEmpty { get; }

		/// <summary>
		/// Grows the box to hold <paramref name="point"/>.
		/// </summary>
		void Include(V point);

		/// <summary>
		/// Grows the box to hold <paramref name="box"/>.
		/// </summary>
		void Include(IBoundingBox<V> box);

		/// <summary>
		/// Moves every face out by the matching component of <paramref name="size"/>.
		/// </summary>
		void Grow(V size);

		/// <summary>
		/// Moves every face out by <paramref name="size"/>.
		/// </summary>
		void Grow(double size);

		/// <summary>
		/// Becomes the axis aligned box of the transformed corners.
		/// </summary>
		void Transform(ITransformation<V, double> transformation);

		bool Intersects(V point, double tolerance);

		/// <summary>
		/// True when the boxes overlap or are closer than <paramref name="tolerance"/>.
		/// </summary>
		bool Intersects(IBoundingBox<V> box, double tolerance = 0.0);
	}

	/// <summary>
	/// An object with a bounding box.
	/// </summary>
	public interface IHaveBoundingRegion<V>
	{
		IBoundingBox<V> BoundingBox { get; }
	}

	/// <summary>
	/// An axis aligned box in the vector space <typeparamref name="V"/>. A new box is empty; it
	/// grows as points and boxes are included.
	/// </summary>
	public class BoundingBox<V> : IBoundingBox<V>
	{
		static readonly VectorSpace<V> S = VectorSpace<V>.Instance;

		V _minCorner;
		V _maxCorner;

		public BoundingBox()
		{
			_minCorner = S.Filled(double.MaxValue);
			_maxCorner = S.Filled(double.MinValue);
		}

		public BoundingBox(V position, V halfSize)
		{
			_minCorner = S.Subtract(position, halfSize);
			_maxCorner = S.Add(position, halfSize);
		}

		public V MinCorner
		{
			get => _minCorner;
			set => _minCorner = value;
		}

		public V MaxCorner
		{
			get => _maxCorner;
			set => _maxCorner = value;
		}

		public V Position
		{
			get => S.Scale(S.Add(_minCorner, _maxCorner), 0.5);
			set
			{
				V halfSize = HalfSize;
				_minCorner = S.Subtract(value, halfSize);
				_maxCorner = S.Add(value, halfSize);
			}
		}

		public V HalfSize
		{
			get => S.Scale(S.Subtract(_maxCorner, _minCorner), 0.5);
			set
			{
				V position = Position;
				_minCorner = S.Subtract(position, value);
				_maxCorner = S.Add(position, value);
			}
		}

		/// <summary>
		/// The extent along each axis; set, it keeps the middle.
		/// </summary>
		public V Size
		{
			get => S.Subtract(_maxCorner, _minCorner);
			set => HalfSize = S.Scale(value, 0.5);
		}

		public bool IsEmpty
		{
			get
			{
				for (int i = 0; i < S.Dimension; i++)
				{
					if (!(S.Get(_minCorner, i) <= S.Get(_maxCorner, i)))
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// The 2^n corners; bit i of the corner's number chooses the max side along axis i. For a
		/// three-dimensional box the first four have the min X3.
		/// </summary>
		public V[] Corners
		{
			get
			{
				int count = 1 << S.Dimension;
				var corners = new V[count];
				for (int c = 0; c < count; c++)
				{
					V corner = _minCorner;
					for (int i = 0; i < S.Dimension; i++)
					{
						if ((c & (1 << i)) != 0)
						{
							corner = S.Set(corner, i, S.Get(_maxCorner, i));
						}
					}
					corners[c] = corner;
				}
				return corners;
			}
		}

		public void Include(V point)
		{
			_minCorner = S.Min(_minCorner, point);
			_maxCorner = S.Max(_maxCorner, point);
		}

		public void Include(IBoundingBox<V> box)
		{
			if (box == null || box.IsEmpty)
			{
				return;
			}
			Include(box.MinCorner);
			Include(box.MaxCorner);
		}

		public void Grow(V size)
		{
			_minCorner = S.Subtract(_minCorner, size);
			_maxCorner = S.Add(_maxCorner, size);
		}

		public void Grow(double size)
		{
			Grow(S.Filled(size));
		}

		public void Transform(ITransformation<V, double> transformation)
		{
			if (transformation == null || IsEmpty)
			{
				return;
			}
			V[] corners = Corners;
			_minCorner = S.Filled(double.MaxValue);
			_maxCorner = S.Filled(double.MinValue);
			foreach (V corner in corners)
			{
				Include(transformation.TransformPoint(corner));
			}
		}

		public bool Intersects(V point, double tolerance)
		{
			for (int i = 0; i < S.Dimension; i++)
			{
				double p = S.Get(point, i);
				if (p < S.Get(_minCorner, i) - tolerance || p > S.Get(_maxCorner, i) + tolerance)
				{
					return false;
				}
			}
			return true;
		}

		public bool Intersects(IBoundingBox<V> box, double tolerance = 0.0)
		{
			if (box == null || box.IsEmpty || IsEmpty)
			{
				return false;
			}
			return Intersects(_minCorner, _maxCorner, box.MinCorner, box.MaxCorner, tolerance);
		}

		/// <summary>
		/// The slab test: true when the part <paramref name="lineType"/> of the line crosses the
		/// box grown by <paramref name="tolerance"/>.
		/// </summary>
		public bool Intersects(V lineStart, V lineDirection, LineTypes lineType = LineTypes.Ray, double tolerance = 1e-6)
		{
			return !IsEmpty && Helper.LineIntersectsBox(_minCorner, _maxCorner, lineStart, lineDirection, lineType, tolerance);
		}

		/// <summary>
		/// True when the boxes given by their corners overlap or are closer than
		/// <paramref name="tolerance"/>.
		/// </summary>
		public static bool Intersects(V minCorner1, V maxCorner1, V minCorner2, V maxCorner2, double tolerance)
		{
			for (int i = 0; i < S.Dimension; i++)
			{
				if (S.Get(minCorner1, i) > S.Get(maxCorner2, i) + tolerance || S.Get(minCorner2, i) > S.Get(maxCorner1, i) + tolerance)
				{
					return false;
				}
			}
			return true;
		}

		public object Clone()
		{
			return MemberwiseClone();
		}

		public override string ToString()
		{
			return "[" + _minCorner + "; " + _maxCorner + "]";
		}
	}

	/// <summary>
	/// A box aligned with the axes of a transformation: the box from <see cref="LocalMinCorner"/> to
	/// <see cref="LocalMaxCorner"/> in the local space of <see cref="Transformation"/>.
	/// </summary>
	public class OrientedBoundingBox<V> : ICloneable
	{
		static readonly VectorSpace<V> S = VectorSpace<V>.Instance;

		readonly BoundingBox<V> _local;

		public OrientedBoundingBox(IBoundingBox<V> localBox, ITransformation<V, double> transformation)
		{
			_local = new BoundingBox<V>();
			_local.Include(localBox);
			Transformation = transformation;
		}

		public ITransformation<V, double> Transformation { get; private set; }

		public V LocalMinCorner => _local.MinCorner;

		public V LocalMaxCorner => _local.MaxCorner;

		/// <summary>
		/// The corners in the outer space.
		/// </summary>
		public V[] Corners
		{
			get
			{
				V[] corners = _local.Corners;
				Transformation?.TransformPoints(corners);
				return corners;
			}
		}

		/// <summary>
		/// Grows the box (in its own axes) to hold <paramref name="point"/> given in the outer space.
		/// </summary>
		public void Include(V point)
		{
			if (Transformation != null)
			{
				point = Transformation.Inverse.TransformPoint(point);
			}
			_local.Include(point);
		}

		/// <summary>
		/// True when <paramref name="point"/> given in the outer space lies in the box.
		/// </summary>
		public bool Contains(V point, double tolerance)
		{
			if (Transformation != null)
			{
				point = Transformation.Inverse.TransformPoint(point);
			}
			return _local.Intersects(point, tolerance);
		}

		public object Clone()
		{
			return new OrientedBoundingBox<V>(_local, Transformation);
		}
	}

	/// <summary>
	/// A region made of several oriented boxes.
	/// </summary>
	public class CompoundBoundingRegion<V>
	{
		public List<OrientedBoundingBox<V>> Children { get; } = new List<OrientedBoundingBox<V>>();

		public bool Contains(V point, double tolerance)
		{
			return Children.Any(c => c.Contains(point, tolerance));
		}
	}
}
