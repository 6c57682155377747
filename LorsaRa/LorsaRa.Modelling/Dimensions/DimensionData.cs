using System;
using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Materials;

namespace LorsaRa.Modelling.Dimensions
{
	/// <summary>
	/// How the ends of a dimension line are drawn.
	/// </summary>
	public enum DimensionEnd
	{
		/// <summary>A short slanted stroke at each end.</summary>
		Line,
		/// <summary>An arrow at each end.</summary>
		Arrow,
		/// <summary>An arrow at each end, also on a short line.</summary>
		ArrowAndArrow,
		/// <summary>A stroke at the start only.</summary>
		Start,
		/// <summary>A bar across each end.</summary>
		Bottom,
		/// <summary>Arrows on a line long enough for them, strokes on a shorter one.</summary>
		DistanceDependent,
	}

	/// <summary>
	/// A dimension of the scene to be shown: its text and its places.
	/// </summary>
	public interface IDimensionData<V>
		where V : struct
	{
		string Value { get; set; }

		/// <summary>
		/// What the dimension belongs to (a node).
		/// </summary>
		object Tag { get; set; }

		/// <summary>
		/// Moves the places of the dimension by <paramref name="transformation"/>.
		/// </summary>
		void Transform(ITransformation<V, double> transformation);
	}

	/// <summary>
	/// A dimension between two points.
	/// </summary>
	public interface IDimension2Data<V> : IDimensionData<V>
		where V : struct
	{
		List<Dimension2Position<V>> Positions { get; }
	}

	/// <summary>
	/// A place of a label: the point and the direction it is moved away in.
	/// </summary>
	public class Dimension1Position<V>
		where V : struct
	{
		public Dimension1Position(V position, V outgoingDirection)
		{
			Position = position;
			OutgoingDirection = outgoingDirection;
		}

		public V Position { get; set; }

		public V OutgoingDirection { get; set; }
	}

	/// <summary>
	/// A place of a dimension between two points, with the directions the dimension line may be
	/// moved away in, the first preferred.
	/// </summary>
	public class Dimension2Position<V>
		where V : struct
	{
		public Dimension2Position(V pointA, V pointB, V outgoingDirection)
		{
			PointA = pointA;
			PointB = pointB;
			OutgoingDirections.Add(outgoingDirection);
		}

		public V PointA { get; set; }

		public V PointB { get; set; }

		public List<V> OutgoingDirections { get; } = new List<V>();
	}

	/// <summary>
	/// A label (a name, a coordinate) shown at points.
	/// </summary>
	public class Dimension1Data<V> : IDimensionData<V>
		where V : struct
	{
		public string Value { get; set; }

		public object Tag { get; set; }

		public List<Dimension1Position<V>> Positions { get; } = new List<Dimension1Position<V>>();

		public void Transform(ITransformation<V, double> transformation)
		{
			if (transformation == null)
			{
				return;
			}
			foreach (var position in Positions)
			{
				position.Position = transformation.TransformPoint(position.Position);
				position.OutgoingDirection = transformation.TransformVector(position.OutgoingDirection);
			}
		}
	}

	/// <summary>
	/// A dimension between pairs of points.
	/// </summary>
	public class Dimension2Data<V> : IDimension2Data<V>
		where V : struct
	{
		public string Value { get; set; }

		public object Tag { get; set; }

		public List<Dimension2Position<V>> Positions { get; } = new List<Dimension2Position<V>>();

		public void Transform(ITransformation<V, double> transformation)
		{
			if (transformation == null)
			{
				return;
			}
			foreach (var position in Positions)
			{
				position.PointA = transformation.TransformPoint(position.PointA);
				position.PointB = transformation.TransformPoint(position.PointB);
				for (int i = 0; i < position.OutgoingDirections.Count; i++)
				{
					position.OutgoingDirections[i] = transformation.TransformVector(position.OutgoingDirections[i]);
				}
			}
		}
	}

	/// <summary>
	/// Dimensions shown alike: the node made for each, its materials, and how a free place is
	/// looked for (the dimension line is moved away from its points by <see cref="Step"/> from
	/// <see cref="MinimalDistance"/> at most <see cref="MaxSteps"/> times, in the units of the
	/// overlay).
	/// </summary>
	public class DimensionDataBatch<V>
		where V : struct
	{
		readonly Func<TextMaterial<Vector2>, IDimensionData<V>, Dimension> _createDimension;

		/// <param name="createDimension">Makes the node of a dimension with the text material.</param>
		public DimensionDataBatch(Func<TextMaterial<Vector2>, IDimensionData<V>, Dimension> createDimension)
		{
			_createDimension = createDimension;
		}

		/// <summary>
		/// A batch showing each dimension as a dimension line between its points.
		/// </summary>
		public static DimensionDataBatch<V> CreateDimension2Batch()
		{
			return new DimensionDataBatch<V>((material, data) => new Dimension2(material));
		}

		/// <summary>
		/// A batch showing each dimension as a label.
		/// </summary>
		public static DimensionDataBatch<V> CreateDimension1Batch()
		{
			return new DimensionDataBatch<V>((material, data) => new Dimension1WithoutLines(material));
		}

		public TextMaterial<Vector2> TextMaterial { get; set; }

		/// <summary>
		/// The material of the lines and the ends.
		/// </summary>
		public IMaterial<Vector2> Material { get; set; }

		public DimensionEnd DimensionEnd { get; set; }

		public IDimensionData<V>[] DimensionsData { get; set; } = Array.Empty<IDimensionData<V>>();

		/// <summary>
		/// True to leave out the dimensions whose points are hidden behind the scene.
		/// </summary>
		public bool TestVisibility { get; set; } = true;

		/// <summary>
		/// True to keep the dimensions off the nodes of the scene.
		/// </summary>
		public bool TestSceneIntersections { get; set; }

		/// <summary>
		/// True to keep the dimensions off each other.
		/// </summary>
		public bool TestDimensionIntersections { get; set; } = true;

		/// <summary>
		/// True to show a dimension at its farthest place when no free place was found.
		/// </summary>
		public bool AddDimensionIfMaxStepIsReached { get; set; } = true;

		/// <summary>
		/// True to start the search beyond the nodes of the scene in the outgoing direction.
		/// </summary>
		public bool ComputeInitialDimensionDistance { get; set; }

		public double MinimalDistance { get; set; }

		public double Step { get; set; } = 0.002;

		public int MaxSteps { get; set; } = 1;

		internal Dimension CreateDimension(IDimensionData<V> data)
		{
			var dimension = _createDimension(TextMaterial, data);
			if (dimension != null)
			{
				dimension.Material = Material;
				dimension.DimensionEnd = DimensionEnd;
				dimension.Value = data.Value;
				dimension.Tag = data.Tag;
			}
			return dimension;
		}
	}
}
