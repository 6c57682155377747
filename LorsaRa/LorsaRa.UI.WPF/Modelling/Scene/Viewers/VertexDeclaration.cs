using System;
using System.Linq;
using System.Runtime.InteropServices;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;

namespace LorsaRa.Modelling.Scene.Viewers
{
	/// <summary>
	/// What a value of a vertex is used for by the shaders.
	/// </summary>
	public enum ElementUsage
	{
		Position,
		Normal,
		Color,
		Specular,
		TextureCoordinate,
	}

	/// <summary>
	/// A value of each vertex of a vertex buffer.
	/// </summary>
	public interface IVertexElement
	{
		string Name { get; }

		ElementUsage Usage { get; }

		/// <summary>
		/// Where the value comes from in a mesh.
		/// </summary>
		ChannelBind Bind { get; }

		/// <summary>
		/// The size of the value in the buffer, in bytes.
		/// </summary>
		int Size { get; }
	}

	/// <summary>
	/// A value of type <typeparamref name="T"/> of a mesh written to the buffer as a
	/// <typeparamref name="TRaw"/>.
	/// </summary>
	public class VertexElement<T, TRaw> : IVertexElement
		where TRaw : struct
	{
		public VertexElement(string name, ElementUsage usage, ChannelBind bind, Action<T, TRaw> converter)
		{
			Name = name;
			Usage = usage;
			Bind = bind;
			Converter = converter;
		}

		public string Name { get; }

		public ElementUsage Usage { get; }

		public ChannelBind Bind { get; }

		public Action<T, TRaw> Converter { get; }

		public int Size => Marshal.SizeOf<TRaw>();
	}

	/// <summary>
	/// The layout of the vertices of a vertex buffer: its elements one after another.
	/// </summary>
	public class VertexDeclaration
	{
		public VertexDeclaration(params IVertexElement[] elements)
		{
			Elements = elements ?? new IVertexElement[0];
			Stride = Elements.Sum(e => e.Size);
		}

		public IVertexElement[] Elements { get; }

		/// <summary>
		/// The size of a vertex in bytes.
		/// </summary>
		public int Stride { get; }

		/// <summary>
		/// Where <paramref name="element"/> starts in a vertex, -1 when it is not part of it.
		/// </summary>
		public int GetOffset(IVertexElement element)
		{
			int offset = 0;
			foreach (var e in Elements)
			{
				if (e == element)
				{
					return offset;
				}
				offset += e.Size;
			}
			return -1;
		}
	}
}
