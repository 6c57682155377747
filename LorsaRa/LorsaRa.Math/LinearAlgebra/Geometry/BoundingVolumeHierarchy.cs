using System;
using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

namespace LorsaRa.Math.LinearAlgebra.Geometry
{
	/// <summary>
	/// A binary tree of axis aligned boxes over items, each given with its box, for finding the
	/// items a line, a box or a region may touch without testing all of them. The items are kept
	/// reordered so that each node holds a contiguous range of them.
	/// </summary>
	public class BoundingVolumeHierarchy<T, V>
	{
		static readonly VectorSpace<V> S = VectorSpace<V>.Instance;

		/// <summary>
		/// A node holds the items from <see cref="DataStartIndex"/> on when it is a leaf
		/// (<see cref="DataCount"/> of them); an inner node holds none itself.
		/// </summary>
		public class Node
		{
			public V MinCorner { get; internal set; }

			public V MaxCorner { get; internal set; }

			public int DataStartIndex { get; internal set; }

			public int DataCount { get; internal set; }

			public Node Left { get; internal set; }

			public Node Right { get; internal set; }

			/// <summary>
			/// Adds (start, count) of this node and each node under it that holds items, depth
			/// first, left before right.
			/// </summary>
			public void AddNodeParts(List<Tuple<int, int>> parts)
			{
				if (DataCount > 0)
				{
					parts.Add(new Tuple<int, int>(DataStartIndex, DataCount));
				}
				Left?.AddNodeParts(parts);
				Right?.AddNodeParts(parts);
			}
		}

		/// <summary>
		/// The number of items a node holds at most unless a split predicate is given.
		/// </summary>
		public const int DefaultLeafSize = 4;

		readonly T[] _data;
		readonly PointTuple<V>[] _boxes;
		readonly Node _root;

		/// <summary>
		/// Builds the tree over <paramref name="items"/>, the box of item i being
		/// <paramref name="boxes"/>[i] (min and max corner). Nodes with more than
		/// <see cref="DefaultLeafSize"/> items are split.
		/// </summary>
		public BoundingVolumeHierarchy(IList<T> items, IList<PointTuple<V>> boxes)
			: this(items, boxes, node => node.DataCount > DefaultLeafSize)
		{
		}

		/// <summary>
		/// Builds the tree; a node is split in two while <paramref name="split"/> holds for it
		/// (and it has more than one item).
		/// </summary>
		public BoundingVolumeHierarchy(IList<T> items, IList<PointTuple<V>> boxes, Func<Node, bool> split)
		{
			if (items.Count != boxes.Count)
			{
				throw new ArgumentException("One box is needed for each item.");
			}
			_data = new T[items.Count];
			_boxes = new PointTuple<V>[items.Count];
			for (int i = 0; i < items.Count; i++)
			{
				_data[i] = items[i];
				_boxes[i] = boxes[i];
			}
			_root = Build(0, _data.Length, split);
		}

		public int Count => _data.Length;

		public Node GetRoot() => _root;

		/// <summary>
		/// The items in the order of the tree: a node's items are
		/// <c>GetData()[DataStartIndex .. DataStartIndex + DataCount - 1]</c>.
		/// </summary>
		public T[] GetData() => _data;

		Node Build(int start, int count, Func<Node, bool> split)
		{
			var node = new Node { DataStartIndex = start, DataCount = count };
			V min = S.Filled(double.MaxValue);
			V max = S.Filled(double.MinValue);
			V centerMin = min;
			V centerMax = max;
			for (int i = start; i < start + count; i++)
			{
				min = S.Min(min, _boxes[i].Point1);
				max = S.Max(max, _boxes[i].Point2);
				V center = Center(i);
				centerMin = S.Min(centerMin, center);
				centerMax = S.Max(centerMax, center);
			}
			node.MinCorner = min;
			node.MaxCorner = max;
			if (count < 2 || !split(node))
			{
				return node;
			}

			// The items are split at the median of their box centers along the longest axis of
			// the centers.
			int axis = 0;
			double extent = -1;
			for (int a = 0; a < S.Dimension; a++)
			{
				double e = S.Get(centerMax, a) - S.Get(centerMin, a);
				if (e > extent)
				{
					extent = e;
					axis = a;
				}
			}
			var order = new int[count];
			var keys = new double[count];
			for (int i = 0; i < count; i++)
			{
				order[i] = start + i;
				keys[i] = S.Get(Center(start + i), axis);
			}
			Array.Sort(keys, order);
			var data = new T[count];
			var boxes = new PointTuple<V>[count];
			for (int i = 0; i < count; i++)
			{
				data[i] = _data[order[i]];
				boxes[i] = _boxes[order[i]];
			}
			Array.Copy(data, 0, _data, start, count);
			Array.Copy(boxes, 0, _boxes, start, count);

			int half = count / 2;
			node.DataCount = 0;
			node.Left = Build(start, half, split);
			node.Right = Build(start + half, count - half, split);
			return node;
		}

		V Center(int i) => S.Scale(S.Add(_boxes[i].Point1, _boxes[i].Point2), 0.5);

		/// <summary>
		/// Adds the items whose boxes the part <paramref name="lineType"/> of the line meets.
		/// </summary>
		public void AddIntersectables(List<T> result, ref V lineStart, ref V lineDirection, LineTypes lineType = LineTypes.Ray, double tolerance = 1e-6)
		{
			V start = lineStart;
			V direction = lineDirection;
			AddIntersectables(result, (min, max) => Helper.LineIntersectsBox(min, max, start, direction, lineType, tolerance));
		}

		/// <summary>
		/// Adds the items whose boxes are closer than <paramref name="distance"/> to the box from
		/// <paramref name="minCorner"/> to <paramref name="maxCorner"/>.
		/// </summary>
		public void AddIntersectables(List<T> result, ref V minCorner, ref V maxCorner, double distance)
		{
			V boxMin = minCorner;
			V boxMax = maxCorner;
			AddIntersectables(result, (min, max) => BoundingBox<V>.Intersects(min, max, boxMin, boxMax, distance));
		}

		/// <summary>
		/// Adds the items whose boxes are closer than <paramref name="tolerance"/> to
		/// <paramref name="box"/>.
		/// </summary>
		public void AddIntersectables(List<T> result, IBoundingBox<V> box, double tolerance)
		{
			if (box == null || box.IsEmpty)
			{
				return;
			}
			V boxMin = box.MinCorner;
			V boxMax = box.MaxCorner;
			AddIntersectables(result, (min, max) => BoundingBox<V>.Intersects(min, max, boxMin, boxMax, tolerance));
		}

		/// <summary>
		/// Adds the items whose boxes (min and max corner) fulfil <paramref name="boxTest"/>; a
		/// node whose box fails it is skipped with all under it.
		/// </summary>
		public void AddIntersectables(List<T> result, Func<PointTuple<V>, bool> boxTest)
		{
			AddIntersectables(result, (min, max) => boxTest(new PointTuple<V>(min, max)));
		}

		protected void AddIntersectables(List<T> result, Func<V, V, bool> boxTest)
		{
			if (_root == null || _data.Length == 0)
			{
				return;
			}
			var stack = new Stack<Node>();
			stack.Push(_root);
			while (stack.Count > 0)
			{
				Node node = stack.Pop();
				if (!boxTest(node.MinCorner, node.MaxCorner))
				{
					continue;
				}
				for (int i = node.DataStartIndex; i < node.DataStartIndex + node.DataCount; i++)
				{
					if (node.DataCount == 1 || boxTest(_boxes[i].Point1, _boxes[i].Point2))
					{
						result.Add(_data[i]);
					}
				}
				if (node.Right != null)
				{
					stack.Push(node.Right);
				}
				if (node.Left != null)
				{
					stack.Push(node.Left);
				}
			}
		}
	}
}
