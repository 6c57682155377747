using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.XML;

namespace LorsaRa.Math.LinearAlgebra.Geometry
{
	/// <summary>
	/// A mesh part given by the indexes of its points in the point list of the mesh.
	/// </summary>
	public interface IIndexes
	{
		int Count { get; }

		int this[int index] { get; }

		/// <summary>
		/// Adds the points of the part, in order, to <paramref name="target"/>.
		/// </summary>
		void GetValues<V>(IList<V> points, ICollection<V> target);
	}

	/// <summary>
	/// A part with any number of indexes (a polygon or a polyline).
	/// </summary>
	public abstract class Indexes : IIndexes, IEquatable<Indexes>, ISerializable
	{
		protected Indexes(IEnumerable<int> indexes)
		{
			Data = new List<int>(indexes);
		}

		public List<int> Data { get; }

		public int Count => Data.Count;

		public int this[int index] => Data[index];

		public IEnumerable<V> GetValues<V>(IList<V> points)
		{
			return Data.Select(i => points[i]);
		}

		public void GetValues<V>(IList<V> points, ICollection<V> target)
		{
			foreach (int i in Data)
			{
				target.Add(points[i]);
			}
		}

		public int[] ToArray() => Data.ToArray();

		/// <summary>
		/// Writes the indexes (4 bytes each) at <paramref name="offset"/> of <paramref name="buffer"/>.
		/// </summary>
		public void AddBytes(byte[] buffer, int offset)
		{
			for (int i = 0; i < Data.Count; i++)
			{
				FastBitConverter.GetBytes(Data[i], buffer, offset + 4 * i);
			}
		}

		public void Serialize(ISerializationData data)
		{
			data.AddArray(Data, nameof(Data));
		}

		/// <summary>
		/// Reads the indexes written by <see cref="Serialize"/>.
		/// </summary>
		public abstract class IndexesActivator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				return Create(data.GetPropertyValue<IEnumerable<int>>(nameof(Data), null) ?? Enumerable.Empty<int>());
			}

			protected abstract Indexes Create(IEnumerable<int> indexes);

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}

		public bool Equals(Indexes other)
		{
			return other != null && other.GetType() == GetType() && Data.SequenceEqual(other.Data);
		}

		public override bool Equals(object obj) => Equals(obj as Indexes);

		public override int GetHashCode()
		{
			int hash = 17;
			foreach (int i in Data)
			{
				hash = hash * 31 + i;
			}
			return hash;
		}

		public override string ToString() => string.Join(" ", Data);
	}

	/// <summary>
	/// A polygon of a mesh: its corner indexes in order (counterclockwise seen from the side its
	/// normal points to).
	/// </summary>
	public class IndexPolygon : Indexes
	{
		public IndexPolygon(params int[] indexes)
			: base(indexes)
		{
		}

		public IndexPolygon(IEnumerable<int> indexes)
			: base(indexes)
		{
		}

		public class Activator : IndexesActivator
		{
			protected override Indexes Create(IEnumerable<int> indexes) => new IndexPolygon(indexes);
		}
	}

	/// <summary>
	/// A polyline of a mesh: its point indexes in order (closed when the last equals the first).
	/// </summary>
	public class IndexPolyline : Indexes
	{
		public IndexPolyline(params int[] indexes)
			: base(indexes)
		{
		}

		public IndexPolyline(IEnumerable<int> indexes)
			: base(indexes)
		{
		}

		public class Activator : IndexesActivator
		{
			protected override Indexes Create(IEnumerable<int> indexes) => new IndexPolyline(indexes);
		}
	}

	/// <summary>
	/// A triangle of a mesh.
	/// </summary>
	public struct IndexTriangle : IIndexes, IEquatable<IndexTriangle>
	{
		public int Index1;
		public int Index2;
		public int Index3;

		public IndexTriangle(int index1, int index2, int index3)
		{
			Index1 = index1;
			Index2 = index2;
			Index3 = index3;
		}

		public int Count => 3;

		public int this[int index]
		{
			get
			{
				switch (index)
				{
					case 0: return Index1;
					case 1: return Index2;
					case 2: return Index3;
					default: throw new ArgumentOutOfRangeException(nameof(index));
				}
			}
		}

		public IEnumerable<V> GetValues<V>(IList<V> points)
		{
			yield return points[Index1];
			yield return points[Index2];
			yield return points[Index3];
		}

		public void GetValues<V>(IList<V> points, ICollection<V> target)
		{
			target.Add(points[Index1]);
			target.Add(points[Index2]);
			target.Add(points[Index3]);
		}

		/// <summary>
		/// Writes the three points into <paramref name="target"/> (an array of three).
		/// </summary>
		public void GetValues<V>(IList<V> points, V[] target)
		{
			target[0] = points[Index1];
			target[1] = points[Index2];
			target[2] = points[Index3];
		}

		public int[] ToArray() => new[] { Index1, Index2, Index3 };

		public bool Equals(IndexTriangle other) => Index1 == other.Index1 && Index2 == other.Index2 && Index3 == other.Index3;

		public override bool Equals(object obj) => obj is IndexTriangle other && Equals(other);

		public override int GetHashCode() => HashCode.Combine(Index1, Index2, Index3);

		public override string ToString() => Index1 + " " + Index2 + " " + Index3;
	}

	/// <summary>
	/// A segment of a mesh from the point <see cref="Index1"/> to <see cref="Index2"/>. Two lines
	/// are equal only with the same direction.
	/// </summary>
	public struct IndexLine : IIndexes, IEquatable<IndexLine>
	{
		public int Index1;
		public int Index2;

		public IndexLine(int index1, int index2)
		{
			Index1 = index1;
			Index2 = index2;
		}

		public int Count => 2;

		public int this[int index] => index == 0 ? Index1 : index == 1 ? Index2 : throw new ArgumentOutOfRangeException(nameof(index));

		public IndexLine Reversed => new IndexLine(Index2, Index1);

		public void GetValues<V>(IList<V> points, ICollection<V> target)
		{
			target.Add(points[Index1]);
			target.Add(points[Index2]);
		}

		/// <summary>
		/// The segments between the successive indexes; with <paramref name="closed"/> also the
		/// one from the last back to the first.
		/// </summary>
		public static IEnumerable<IndexLine> Segments(IList<int> indexes, bool closed)
		{
			for (int i = 1; i < indexes.Count; i++)
			{
				yield return new IndexLine(indexes[i - 1], indexes[i]);
			}
			if (closed && indexes.Count > 2)
			{
				yield return new IndexLine(indexes[indexes.Count - 1], indexes[0]);
			}
		}

		public bool Equals(IndexLine other) => Index1 == other.Index1 && Index2 == other.Index2;

		public override bool Equals(object obj) => obj is IndexLine other && Equals(other);

		public override int GetHashCode() => HashCode.Combine(Index1, Index2);

		public override string ToString() => Index1 + " " + Index2;
	}
}
