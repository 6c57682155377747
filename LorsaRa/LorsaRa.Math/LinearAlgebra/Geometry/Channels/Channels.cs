using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;


namespace LorsaRa.Math.LinearAlgebra.Geometry.Channels
{
	/// <summary>
	/// What the values of a channel of a mesh belong to.
	/// </summary>
	public enum ChannelBind
	{
		/// <summary>One value for each point.</summary>
		Position,
		/// <summary>One value for each part (polygon, triangle, polyline).</summary>
		PerIndex,
		/// <summary>One value for each point, taken from the first point where points are merged.</summary>
		First,
		/// <summary>Not kept in the mesh (made when the mesh is drawn).</summary>
		NoBind,
	}

	/// <summary>
	/// Gives the value of a channel for a new point or part.
	/// </summary>
	public interface IValueFiller<V, T>
	{
		T Value(V position);
	}

	/// <summary>
	/// Gives the default value of <typeparamref name="T"/>.
	/// </summary>
	public class DefaultValueFiller<V, T> : IValueFiller<V, T>
	{
		public T Value(V position) => default;
	}

	/// <summary>
	/// A channel a mesh is asked to carry.
	/// </summary>
	public interface IChannelDeclaration<V>
	{
		string Name { get; }

		ChannelBind Bind { get; }

		Type ValueType { get; }

		/// <summary>
		/// A new channel of this declaration with <paramref name="count"/> filled values for the
		/// given positions (or defaults when there are none).
		/// </summary>
		IChannel<string> CreateChannel(int count, IList<V> positions);

		/// <summary>
		/// Adds to <paramref name="channel"/> the value for a new point at <paramref name="position"/>.
		/// </summary>
		void AddValue(IChannel<string> channel, V position);
	}

	/// <summary>
	/// A channel named <see cref="Name"/> of values <typeparamref name="T"/> of meshes in the
	/// vector space <typeparamref name="V"/>.
	/// </summary>
	public class ChannelDeclaration<T, V> : IChannelDeclaration<V>
	{
		readonly IValueFiller<V, T> _filler;

		public ChannelDeclaration(string name, ChannelBind bind, IValueFiller<V, T> filler)
		{
			Name = name;
			Bind = bind;
			_filler = filler ?? new DefaultValueFiller<V, T>();
		}

		public string Name { get; }

		public ChannelBind Bind { get; }

		public Type ValueType => typeof(T);

		public IChannel<string> CreateChannel(int count, IList<V> positions)
		{
			var data = new List<T>(count);
			for (int i = 0; i < count; i++)
			{
				data.Add(positions != null && i < positions.Count ? _filler.Value(positions[i]) : default);
			}
			return new Channel<string, T>(Name, data);
		}

		public void AddValue(IChannel<string> channel, V position)
		{
			((Channel<string, T>)channel).Data.Add(_filler.Value(position));
		}

		public override string ToString() => Name;
	}

	/// <summary>
	/// The channels a mesh is asked to carry.
	/// </summary>
	public class ChannelSetDeclaration<V>
	{
		readonly List<IChannelDeclaration<V>> _channels;

		public ChannelSetDeclaration(params IChannelDeclaration<V>[] channels)
		{
			_channels = channels.Where(c => c != null).ToList();
		}

		public IReadOnlyList<IChannelDeclaration<V>> Channels => _channels;

		public bool Contains(string name) => _channels.Any(c => c.Name == name);

		/// <summary>
		/// Leaves out the channel <paramref name="name"/>; true when there was one.
		/// </summary>
		public bool Remove(string name) => _channels.RemoveAll(c => c.Name == name) > 0;

		/// <summary>
		/// The channels bound to <paramref name="bind"/> other than the position.
		/// </summary>
		public IEnumerable<IChannelDeclaration<V>> Bound(ChannelBind bind)
		{
			return Channels.Where(c => c.Name != CommonChannels<V>.Position.Name && (c.Bind == bind || (bind == ChannelBind.Position && c.Bind == ChannelBind.First)));
		}

		public override string ToString() => string.Join(", ", Channels);
	}

	/// <summary>
	/// The channels every mesh may have.
	/// </summary>
	public static class CommonChannels<V>
	{
		/// <summary>
		/// The points themselves.
		/// </summary>
		public static readonly ChannelDeclaration<V, V> Position = new ChannelDeclaration<V, V>("Positions", ChannelBind.Position, null);
	}

	/// <summary>
	/// The channels of three-dimensional meshes.
	/// </summary>
	public static class CommonChannelsD3
	{
		public static readonly ChannelDeclaration<Vector3, Vector3> Position = CommonChannels<Vector3>.Position;

		/// <summary>
		/// The normal of the surface at each point.
		/// </summary>
		public static readonly ChannelDeclaration<Vector3, Vector3> Normal = new ChannelDeclaration<Vector3, Vector3>("Normals", ChannelBind.Position, null);

		/// <summary>
		/// The normal of each polygon.
		/// </summary>
		public static readonly ChannelDeclaration<Vector3, Vector3> PolygonNormal = new ChannelDeclaration<Vector3, Vector3>("PolygonNormals", ChannelBind.PerIndex, null);

		public static readonly ChannelDeclaration<ColorScRGB, Vector3> Color = new ChannelDeclaration<ColorScRGB, Vector3>("Colors", ChannelBind.Position, null);

		/// <summary>
		/// The value of each isoline.
		/// </summary>
		public static readonly ChannelDeclaration<double, Vector3> IsoValues = new ChannelDeclaration<double, Vector3>("IsoValues", ChannelBind.PerIndex, null);
	}

	/// <summary>
	/// The channels of two-dimensional meshes.
	/// </summary>
	public static class CommonChannelsD2
	{
		public static readonly ChannelDeclaration<Vector2, Vector2> Position = CommonChannels<Vector2>.Position;

		/// <summary>
		/// The position of each point in the texture (the point itself).
		/// </summary>
		public static readonly ChannelDeclaration<Vector2, Vector2> TextureCoordinate = new ChannelDeclaration<Vector2, Vector2>("TextureCoordinates", ChannelBind.Position, new PositionFiller());

		sealed class PositionFiller : IValueFiller<Vector2, Vector2>
		{
			public Vector2 Value(Vector2 position) => position;
		}
	}
}
