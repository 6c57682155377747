using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Containments;
using LorsaRa.Common.XML;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

namespace LorsaRa.Math.LinearAlgebra.Geometry
{
	/// <summary>
	/// A surface given by the functions of two parameters u and v.
	/// </summary>
	public interface IParametricSurface<V>
	{
		IInterval<double> UInterval { get; }

		IInterval<double> VInterval { get; }

		/// <summary>
		/// True when the surface closes in u (the last column meets the first).
		/// </summary>
		bool UClosed { get; }

		/// <summary>
		/// True when all points at the start of v are one point.
		/// </summary>
		bool VBeginGrouped { get; }

		/// <summary>
		/// True when all points at the end of v are one point.
		/// </summary>
		bool VEndGrouped { get; }

		/// <summary>
		/// The number of cells along u for the mesh step <paramref name="step"/>.
		/// </summary>
		int UCount(double step, bool forceSplit);

		int VCount(double step, bool forceSplit);

		void Positions(bool transform, Vector2[] uvs, IList<V> positions);

		void Normals(bool transform, Vector2[] uvs, IList<V> normals);

		void TextureCoordinates(Vector2[] uvs, IList<Vector2> textureCoordinates);
	}

	/// <summary>
	/// A mesh: points and parts made of them (polygons, triangles or polylines), with channels of
	/// further values of the points and of the parts.
	/// </summary>
	public interface IMesh<V> : IGeometry<V>
	{
		IList<V> Points { get; }

		int ChildrenCount { get; }

		/// <summary>
		/// The indexes of the points of the part at <paramref name="index"/>.
		/// </summary>
		IIndexes GetChildrenIndexesAt(int index);

		/// <summary>
		/// Adds a planar face given by its corners (counterclockwise about its normal) with the
		/// normal at each corner and its texture coordinates (both may be null), and makes the
		/// channels of <paramref name="channels"/>. A polygon mesh adds one polygon, a triangle
		/// mesh triangles, a polyline mesh the closed outline.
		/// </summary>
		void AddSurfacePart(IList<V> points, IList<V> normals, IList<Vector2> textureCoordinates, ChannelSetDeclaration<V> channels);

		/// <summary>
		/// Adds a polyline (closed: the last point joins the first); surface meshes leave it out.
		/// </summary>
		void AddCurvePart(IList<V> points, bool closed, ChannelSetDeclaration<V> channels);
	}

	/// <summary>
	/// A mesh of polygons.
	/// </summary>
	public interface IPolygonMesh<V> : IMesh<V>, IGeometryWithTransformation<V>
	{
	}

	/// <summary>
	/// Meshes parametric surfaces into grids.
	/// </summary>
	public static class ParametricSurfaceMesher
	{
		/// <summary>
		/// Adds the surface as <paramref name="uCount"/> by <paramref name="vCount"/> cells, each a
		/// face with the surface normals at its corners; cells collapsing to a point at a grouped
		/// end become triangles.
		/// </summary>
		public static void Mesh<V>(IParametricSurface<V> surface, IMesh<V> mesh, ISurfaceMeshParameters<V> parameters, int uCount, int vCount)
		{
			var s = VectorSpace<V>.Instance;
			uCount = System.Math.Max(1, uCount);
			vCount = System.Math.Max(1, vCount);
			double u0 = surface.UInterval.FromValue, u1 = surface.UInterval.ToValue;
			double v0 = surface.VInterval.FromValue, v1 = surface.VInterval.ToValue;
			var uvs = new Vector2[(uCount + 1) * (vCount + 1)];
			for (int j = 0; j <= vCount; j++)
			{
				for (int i = 0; i <= uCount; i++)
				{
					uvs[j * (uCount + 1) + i] = new Vector2(u0 + (u1 - u0) * i / uCount, v0 + (v1 - v0) * j / vCount);
				}
			}
			var positions = new List<V>(uvs.Length);
			var normals = new List<V>(uvs.Length);
			surface.Positions(true, uvs, positions);
			surface.Normals(true, uvs, normals);
			List<Vector2> textures = null;
			if (parameters.RequiredSurfaceChannels.Contains(CommonChannelsD2.TextureCoordinate.Name))
			{
				textures = new List<Vector2>(uvs.Length);
				surface.TextureCoordinates(uvs, textures);
			}
			var cellPoints = new List<V>(4);
			var cellNormals = new List<V>(4);
			var cellTextures = textures == null ? null : new List<Vector2>(4);
			for (int j = 0; j < vCount; j++)
			{
				for (int i = 0; i < uCount; i++)
				{
					cellPoints.Clear();
					cellNormals.Clear();
					cellTextures?.Clear();
					int[] corners = { j * (uCount + 1) + i, j * (uCount + 1) + i + 1, (j + 1) * (uCount + 1) + i + 1, (j + 1) * (uCount + 1) + i };
					foreach (int c in corners)
					{
						// Corners that coincide with the one before (a grouped end) are left out.
						if (cellPoints.Count > 0 && s.Distance(cellPoints[cellPoints.Count - 1], positions[c]) < 1e-12)
						{
							continue;
						}
						cellPoints.Add(positions[c]);
						cellNormals.Add(normals[c]);
						cellTextures?.Add(textures[c]);
					}
					if (cellPoints.Count > 3 && s.Distance(cellPoints[0], cellPoints[cellPoints.Count - 1]) < 1e-12)
					{
						cellPoints.RemoveAt(cellPoints.Count - 1);
						cellNormals.RemoveAt(cellNormals.Count - 1);
						cellTextures?.RemoveAt(cellTextures.Count - 1);
					}
					if (cellPoints.Count >= 3)
					{
						mesh.AddSurfacePart(cellPoints, cellNormals, cellTextures, parameters.RequiredSurfaceChannels);
					}
				}
			}
		}
	}

	/// <summary>
	/// The base of the meshes: the points (a list, or a <see cref="ChannelList{T, K}"/> when the
	/// points have channels) and the parts <typeparamref name="I"/>, each a geometry
	/// <typeparamref name="G"/>.
	/// </summary>
	public abstract class Mesh<G, I, V> : GeometryWithTransformation<V>, IMesh<V>
		where I : IIndexes
	{
		private protected static readonly VectorSpace<V> S = VectorSpace<V>.Instance;

		IList<V> _points;
		IList<I> _children;

		protected Mesh(IList<V> points, IList<I> children)
		{
			_points = points ?? new List<V>();
			_children = children ?? new List<I>();
		}

		public IList<V> Points => _points;

		public IList<I> ChildrenIndexes => _children;

		public int ChildrenCount => _children.Count;

		/// <summary>
		/// The channels of the points; null when the points have none.
		/// </summary>
		public ChannelCollection<string> PointsChannels => (_points as ChannelList<V, string>)?.Channels;

		/// <summary>
		/// The channels of the parts; null when the parts have none.
		/// </summary>
		public ChannelCollection<string> ChildrenChannels => (_children as ChannelList<I, string>)?.Channels;

		public override int Dimension => S.Dimension;

		public override bool IsTransformable => true;

		#region Channels

		/// <summary>
		/// The values of the point channel <paramref name="name"/>; the points themselves for the
		/// position channel; null when there is no such channel.
		/// </summary>
		public IList<T> PointsChannelData<T>(string name)
		{
			if (name == CommonChannels<V>.Position.Name)
			{
				return _points as IList<T>;
			}
			return PointsChannel<T>(name)?.Data;
		}

		public Channel<string, T> PointsChannel<T>(string name)
		{
			return PointsChannels?.Channel(name) as Channel<string, T>;
		}

		public Channel<string, T> ChildrenChannel<T>(string name)
		{
			return ChildrenChannels?.Channel(name) as Channel<string, T>;
		}

		/// <summary>
		/// Gives every channel a value for each point and part: points added to the list of
		/// items itself get default values.
		/// </summary>
		protected internal void SyncChannels()
		{
			if (_points is ChannelList<V, string> points)
			{
				foreach (IChannel<string> channel in points.Channels)
				{
					while (channel.Count < points.Count)
					{
						channel.AddDefault();
					}
				}
			}
			if (_children is ChannelList<I, string> children)
			{
				foreach (IChannel<string> channel in children.Channels)
				{
					while (channel.Count < children.Count)
					{
						channel.AddDefault();
					}
				}
			}
		}

		/// <summary>
		/// Makes the channels of <paramref name="channels"/> that the mesh does not have yet.
		/// </summary>
		public void EnsureChannels(ChannelSetDeclaration<V> channels)
		{
			if (channels == null)
			{
				return;
			}
			foreach (IChannelDeclaration<V> declaration in channels.Bound(ChannelBind.Position))
			{
				if (!(_points is ChannelList<V, string>))
				{
					_points = new ChannelList<V, string>(_points);
				}
				var list = (ChannelList<V, string>)_points;
				if (list.Channels.Channel(declaration.Name) == null)
				{
					list.Channels.Add(declaration.CreateChannel(list.Count, list));
				}
			}
			foreach (IChannelDeclaration<V> declaration in channels.Bound(ChannelBind.PerIndex))
			{
				if (!(_children is ChannelList<I, string>))
				{
					_children = new ChannelList<I, string>(_children);
				}
				var list = (ChannelList<I, string>)_children;
				if (list.Channels.Channel(declaration.Name) == null)
				{
					list.Channels.Add(declaration.CreateChannel(list.Count, null));
				}
			}
		}

		#endregion

		#region Parts

		protected internal int AddPoint(V point)
		{
			_points.Add(point);
			return _points.Count - 1;
		}

		protected internal void AddChild(I child)
		{
			_children.Add(child);
		}

		public abstract void AddSurfacePart(IList<V> points, IList<V> normals, IList<Vector2> textureCoordinates, ChannelSetDeclaration<V> channels);

		public abstract void AddCurvePart(IList<V> points, bool closed, ChannelSetDeclaration<V> channels);

		/// <summary>
		/// The part at <paramref name="index"/> as a geometry.
		/// </summary>
		public abstract G CreateGeometry(int index);

		public IIndexes GetChildrenIndexesAt(int index) => _children[index];

		/// <summary>
		/// Removes the part (its points stay).
		/// </summary>
		public void RemoveChild(int index)
		{
			_children.RemoveAt(index);
			InvalidateCachedValues();
		}

		public void Clear()
		{
			_points.Clear();
			_children.Clear();
			InvalidateCachedValues();
		}

		/// <summary>
		/// The part made of <paramref name="indexes"/>.
		/// </summary>
		protected internal abstract I CreateChild(IList<int> indexes);

		/// <summary>
		/// Adds a copy of each of the <paramref name="count"/> parts of <paramref name="mesh"/>
		/// from <paramref name="start"/> on, with their own copies of their points and the values
		/// of the channels both meshes have; with <paramref name="flip"/> the parts turn the other
		/// way.
		/// </summary>
		public void ImportChildren(Mesh<G, I, V> mesh, int start, int count, bool flip = false)
		{
			ITransformation<V, double> transformation = mesh.Transformation;
			if (Transformation != null)
			{
				transformation = transformation.AppendIfNotNull(InverseTransformation);
			}
			SyncChannels();
			mesh.SyncChannels();
			var ownChannels = PointsChannels;
			var otherChannels = mesh.PointsChannels;
			var indexes = new List<int>();
			int firstImportedPoint = _points.Count;
			for (int c = start; c < start + count && c < mesh._children.Count; c++)
			{
				I part = mesh._children[c];
				indexes.Clear();
				for (int k = 0; k < part.Count; k++)
				{
					int index = part[k];
					V point = mesh._points[index];
					if (transformation != null)
					{
						point = transformation.TransformPoint(point);
					}
					if (_points is ChannelList<V, string> list)
					{
						list.GetItems().Add(point);
						foreach (IChannel<string> channel in ownChannels)
						{
							IChannel<string> source = otherChannels?.Channel(channel.Id);
							if (source != null && source.ItemType == channel.ItemType)
							{
								channel.AddFrom(source, index);
							}
							else
							{
								channel.AddDefault();
							}
						}
					}
					else
					{
						_points.Add(point);
					}
					indexes.Add(_points.Count - 1);
				}
				if (flip)
				{
					indexes.Reverse();
				}
				_children.Add(CreateChild(indexes));
			}
			OnChildrenImported(firstImportedPoint, flip);
			InvalidateCachedValues();
		}

		/// <summary>
		/// Adds a copy of the part <paramref name="index"/> of <paramref name="mesh"/>.
		/// </summary>
		public void ImportChildren(Mesh<G, I, V> mesh, int index)
		{
			ImportChildren(mesh, index, 1);
		}

		/// <summary>
		/// Called after parts were imported (their points from <paramref name="firstPoint"/> on);
		/// derived meshes set their normals.
		/// </summary>
		protected virtual void OnChildrenImported(int firstPoint, bool flipped)
		{
		}

		/// <summary>
		/// Gives every part its own copies of its points (with their channel values).
		/// </summary>
		protected internal void EnsurePointsAreNotShared()
		{
			var used = new bool[_points.Count];
			for (int c = 0; c < _children.Count; c++)
			{
				I part = _children[c];
				bool copied = false;
				var indexes = new int[part.Count];
				for (int k = 0; k < part.Count; k++)
				{
					int index = part[k];
					if (used[index])
					{
						index = CopyPoint(index);
						copied = true;
					}
					else
					{
						used[index] = true;
					}
					indexes[k] = index;
				}
				if (copied)
				{
					ReplaceChild(c, indexes);
				}
				if (_points.Count > used.Length)
				{
					Array.Resize(ref used, _points.Count);
					for (int k = 0; k < indexes.Length; k++)
					{
						used[indexes[k]] = true;
					}
				}
			}
			InvalidateCachedValues();
		}

		/// <summary>
		/// Adds a copy of the point (with its channel values); returns its index.
		/// </summary>
		protected internal int CopyPoint(int index)
		{
			SyncChannels();
			if (_points is ChannelList<V, string> list)
			{
				return list.AddCopyOf(index);
			}
			_points.Add(_points[index]);
			return _points.Count - 1;
		}

		/// <summary>
		/// Replaces the indexes of the part <paramref name="index"/> (its part channel values stay).
		/// </summary>
		protected internal void ReplaceChild(int index, IList<int> indexes)
		{
			_children[index] = CreateChild(indexes);
		}

		/// <summary>
		/// Keeps only the parts for which <paramref name="keep"/> holds, with their channel values.
		/// </summary>
		protected internal void KeepChildren(Func<int, bool> keep)
		{
			for (int c = _children.Count - 1; c >= 0; c--)
			{
				if (!keep(c))
				{
					_children.RemoveAt(c);
				}
			}
		}

		/// <summary>
		/// Keeps the points at <paramref name="indexes"/> (in that order, with their channel
		/// values) and renumbers the parts by <paramref name="map"/> (old index to new).
		/// </summary>
		protected internal void RebuildPoints(IList<int> indexes, int[] map)
		{
			SyncChannels();
			if (_points is ChannelList<V, string> list)
			{
				var rebuilt = new ChannelList<V, string>(indexes.Select(i => list[i]).ToList());
				foreach (IChannel<string> channel in list.Channels)
				{
					rebuilt.Channels.Add(channel.Select(indexes));
				}
				_points = rebuilt;
			}
			else
			{
				var items = indexes.Select(i => _points[i]).ToList();
				if (_points is List<V> own)
				{
					own.Clear();
					own.AddRange(items);
				}
				else
				{
					_points = items;
				}
			}
			for (int c = 0; c < _children.Count; c++)
			{
				I part = _children[c];
				var renumbered = new int[part.Count];
				for (int k = 0; k < part.Count; k++)
				{
					renumbered[k] = map[part[k]];
				}
				_children[c] = CreateChild(renumbered);
			}
			InvalidateCachedValues();
		}

		#endregion

		#region Transformation

		/// <summary>
		/// Tells that the points or parts were changed from outside.
		/// </summary>
		public void NotifyMeshChanged()
		{
			InvalidateCachedValues();
			OnMeshChanged();
		}

		/// <summary>
		/// Moves the points (and turns the normal channels) without telling anyone.
		/// </summary>
		public void TransformAndApplyWithoutNotification(ITransformation<V, double> transformation)
		{
			if (transformation == null)
			{
				return;
			}
			IList<V> items = _points is ChannelList<V, string> list ? list.GetItems() : _points;
			transformation.TransformPoints(items);
			TransformChannels(transformation);
			InvalidateCachedValues();
		}

		/// <summary>
		/// Turns the values of the channels that are directions (normals).
		/// </summary>
		protected virtual void TransformChannels(ITransformation<V, double> transformation)
		{
		}

		/// <summary>
		/// Moves the points by the mesh's own transformation, which is then dropped.
		/// </summary>
		public void ApplyTransformation(bool notify = true)
		{
			if (Transformation == null)
			{
				return;
			}
			TransformAndApplyWithoutNotification(Transformation);
			if (notify)
			{
				Transformation = null;
			}
			else
			{
				ResetTransformation();
			}
		}

		protected override void DoTransform(ITransformation<V, double> transformation)
		{
			if (Transformation == null)
			{
				TransformAndApplyWithoutNotification(transformation);
			}
			else
			{
				base.DoTransform(transformation);
			}
		}

		#endregion

		#region Geometry

		public override void GrowBoundingBox(ref V minCorner, ref V maxCorner, ITransformation<V, double> transformation)
		{
			ITransformation<V, double> total = Total(transformation);
			foreach (I part in _children)
			{
				for (int k = 0; k < part.Count; k++)
				{
					V point = _points[part[k]];
					if (total != null)
					{
						point = total.TransformPoint(point);
					}
					minCorner = S.Min(minCorner, point);
					maxCorner = S.Max(maxCorner, point);
				}
			}
		}

		protected override void GrowLocalBoundingBox(ref V minCorner, ref V maxCorner)
		{
			foreach (I part in _children)
			{
				for (int k = 0; k < part.Count; k++)
				{
					minCorner = S.Min(minCorner, _points[part[k]]);
					maxCorner = S.Max(maxCorner, _points[part[k]]);
				}
			}
		}

		public override void AddSnapData(SnapData<V> snapData)
		{
			var edges = new HashSet<IndexLine>();
			foreach (I part in _children)
			{
				for (int k = 0; k < part.Count; k++)
				{
					int next = k + 1 < part.Count ? part[k + 1] : part[0];
					if (k + 1 == part.Count && !IsClosed(part))
					{
						break;
					}
					var edge = new IndexLine(System.Math.Min(part[k], next), System.Math.Max(part[k], next));
					if (edge.Index1 != edge.Index2 && edges.Add(edge))
					{
						snapData.Edges.Add(new PointTuple<V>(TransformedPoint(edge.Index1), TransformedPoint(edge.Index2)));
					}
				}
			}
			var corners = new HashSet<int>();
			foreach (IndexLine edge in edges)
			{
				corners.Add(edge.Index1);
				corners.Add(edge.Index2);
			}
			snapData.Corners.AddRange(corners.Select(TransformedPoint));
		}

		V TransformedPoint(int index)
		{
			return Transformation == null ? _points[index] : Transformation.TransformPoint(_points[index]);
		}

		/// <summary>
		/// True when the last point of the part joins the first (always for surfaces).
		/// </summary>
		protected virtual bool IsClosed(I part) => true;

		public override bool Equals(IGeometry other, Tolerances tolerances)
		{
			if (!(other is Mesh<G, I, V> mesh) || mesh.GetType() != GetType() || mesh._points.Count != _points.Count || mesh._children.Count != _children.Count)
			{
				return false;
			}
			for (int i = 0; i < _points.Count; i++)
			{
				if (S.Distance(mesh._points[i], _points[i]) > tolerances.DistanceTolerance)
				{
					return false;
				}
			}
			for (int c = 0; c < _children.Count; c++)
			{
				I a = _children[c];
				I b = mesh._children[c];
				if (a.Count != b.Count)
				{
					return false;
				}
				for (int k = 0; k < a.Count; k++)
				{
					if (a[k] != b[k])
					{
						return false;
					}
				}
			}
			return Equals(Transformation, mesh.Transformation);
		}

		public override void FillGeometryHashCode(GeometryValueHash hash)
		{
			foreach (V point in _points)
			{
				for (int i = 0; i < S.Dimension; i++)
				{
					hash.ValueHashCodes.AddRange(BitConverter.GetBytes(S.Get(point, i)));
				}
			}
			foreach (I part in _children)
			{
				for (int k = 0; k < part.Count; k++)
				{
					hash.ValueHashCodes.AddRange(BitConverter.GetBytes(part[k]));
				}
				hash.ValueHashCodes.Add(0xFF);
			}
		}

		public override void Serialize(ISerializationData data)
		{
			data.AddReferenceType(_points, "Points");
			data.AddReferenceType(_children, "Children");
			SerializeTransformation(data);
		}

		protected void Deserialize(IDeserializationData data)
		{
			_points = data.GetPropertyValue<IList<V>>("Points", null) ?? new List<V>();
			_children = data.GetPropertyValue<IList<I>>("Children", null) ?? new List<I>();
			DeserializeTransformation(data);
		}

		protected override object DoClone(object context)
		{
			var clone = (Mesh<G, I, V>)base.DoClone(context);
			if (_points is ChannelList<V, string> points)
			{
				var list = new ChannelList<V, string>(new List<V>(points.GetItems()));
				foreach (IChannel<string> channel in points.Channels)
				{
					list.Channels.Add(channel.Select(Enumerable.Range(0, channel.Count)));
				}
				clone._points = list;
			}
			else
			{
				clone._points = new List<V>(_points);
			}
			if (_children is ChannelList<I, string> children)
			{
				var list = new ChannelList<I, string>(children.GetItems().Select(c => CreateChild(Indexes(c))).ToList());
				foreach (IChannel<string> channel in children.Channels)
				{
					list.Channels.Add(channel.Select(Enumerable.Range(0, channel.Count)));
				}
				clone._children = list;
			}
			else
			{
				clone._children = _children.Select(c => CreateChild(Indexes(c))).ToList();
			}
			return clone;
		}

		protected internal static int[] Indexes(I part)
		{
			var result = new int[part.Count];
			for (int k = 0; k < part.Count; k++)
			{
				result[k] = part[k];
			}
			return result;
		}

		#endregion

		#region Optimization

		/// <summary>
		/// Repairs the mesh: merges points closer than the distance tolerance (the first point's
		/// channel values kept), drops repeated successive indexes and, for degenerate repair,
		/// parts with too few distinct points, and finally the points no part uses.
		/// </summary>
		public virtual void Optimize(MeshOptimizationParameters parameters)
		{
			double tolerance = parameters.Tolerances.DistanceTolerance;
			int[] map = Enumerable.Range(0, _points.Count).ToArray();
			if (parameters.Duplicates)
			{
				map = MergeMap(tolerance);
			}
			for (int c = 0; c < _children.Count; c++)
			{
				I part = _children[c];
				var indexes = new List<int>(part.Count);
				for (int k = 0; k < part.Count; k++)
				{
					int index = map[part[k]];
					if (indexes.Count == 0 || indexes[indexes.Count - 1] != index)
					{
						indexes.Add(index);
					}
				}
				if (IsClosed(part) && indexes.Count > 1 && indexes[0] == indexes[indexes.Count - 1])
				{
					indexes.RemoveAt(indexes.Count - 1);
				}
				ReplaceChild(c, indexes);
			}
			if (parameters.Degenerate)
			{
				KeepChildren(c => IsValidPart(_children[c], parameters.Tolerances));
			}
			RemoveUnusedPoints();
		}

		/// <summary>
		/// True when the part has enough distinct points (and area) to be kept.
		/// </summary>
		protected abstract bool IsValidPart(I part, Tolerances tolerances);

		/// <summary>
		/// Maps each point to the first point closer than <paramref name="tolerance"/> (found in a
		/// grid of cells of that size).
		/// </summary>
		protected internal int[] MergeMap(double tolerance)
		{
			var map = new int[_points.Count];
			double cell = System.Math.Max(tolerance, 1e-12) * 2;
			var grid = new Dictionary<(long, long, long), List<int>>();
			for (int i = 0; i < _points.Count; i++)
			{
				V p = _points[i];
				long cx = (long)System.Math.Floor(S.Get(p, 0) / cell);
				long cy = (long)System.Math.Floor(S.Get(p, 1) / cell);
				long cz = S.Dimension > 2 ? (long)System.Math.Floor(S.Get(p, 2) / cell) : 0;
				int found = -1;
				for (long x = cx - 1; x <= cx + 1 && found < 0; x++)
				{
					for (long y = cy - 1; y <= cy + 1 && found < 0; y++)
					{
						for (long z = cz - 1; z <= cz + 1 && found < 0; z++)
						{
							if (grid.TryGetValue((x, y, z), out List<int> list))
							{
								foreach (int j in list)
								{
									if (S.Distance(_points[j], p) <= tolerance)
									{
										found = j;
										break;
									}
								}
							}
						}
					}
				}
				if (found >= 0)
				{
					map[i] = found;
					continue;
				}
				map[i] = i;
				if (!grid.TryGetValue((cx, cy, cz), out List<int> own))
				{
					grid[(cx, cy, cz)] = own = new List<int>();
				}
				own.Add(i);
			}
			return map;
		}

		/// <summary>
		/// Drops the points no part uses.
		/// </summary>
		protected internal void RemoveUnusedPoints()
		{
			var used = new bool[_points.Count];
			foreach (I part in _children)
			{
				for (int k = 0; k < part.Count; k++)
				{
					used[part[k]] = true;
				}
			}
			if (used.All(u => u))
			{
				return;
			}
			var keep = new List<int>();
			var map = new int[_points.Count];
			for (int i = 0; i < used.Length; i++)
			{
				map[i] = used[i] ? keep.Count : -1;
				if (used[i])
				{
					keep.Add(i);
				}
			}
			RebuildPoints(keep, map);
		}

		#endregion

		public abstract class MeshActivator : Activator
		{
			public override bool CanFillProperties => true;

			public override void FillProperties(IDeserializationData data, object item)
			{
				((Mesh<G, I, V>)item).Deserialize(data);
			}
		}
	}
}
