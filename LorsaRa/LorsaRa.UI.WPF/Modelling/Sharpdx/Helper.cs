// Part of the renderer stand-in: conversions to the SharpDX types the Direct3D 9 viewers hand to
// the (stand-in) device, and the vertex elements of their buffers.
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Modelling.Scene.Viewers;
using SharpDX.Mathematics.Interop;

namespace LorsaRa.Modelling.Sharpdx
{
	public static class Helper
	{
		public static readonly IVertexElement PositionsElement = new VertexElement<Vector3, RawVector3>("Position", ElementUsage.Position, ChannelBind.Position, (a, b) => { });

		public static readonly IVertexElement PositionsElement2D = new VertexElement<Vector2, RawVector2>("Position", ElementUsage.Position, ChannelBind.Position, (a, b) => { });

		public static readonly IVertexElement NormalsElement = new VertexElement<Vector3, RawVector3>("Normal", ElementUsage.Normal, ChannelBind.Position, (a, b) => { });

		public static readonly IVertexElement ColorsElement = new VertexElement<IColor, RawColor4>("Color", ElementUsage.Color, ChannelBind.Position, (a, b) => { });

		/// <summary>
		/// Marks a render window host that draws for a report: it draws at once, at the report
		/// resolution.
		/// </summary>
		public static readonly DependencyProperty IsUsedInReportProperty = DependencyProperty.RegisterAttached(
			"IsUsedInReport", typeof(bool), typeof(Helper), new FrameworkPropertyMetadata(false));

		public static bool GetIsUsedInReport(DependencyObject element)
		{
			return (bool)element.GetValue(IsUsedInReportProperty);
		}

		public static void SetIsUsedInReport(DependencyObject element, bool value)
		{
			element.SetValue(IsUsedInReportProperty, value);
		}

		public static RawMatrix ToSharpDXMatrix(this MatrixD3 m)
		{
			return new RawMatrix
			{
				M11 = (float)m.M11, M12 = (float)m.M12, M13 = (float)m.M13, M14 = (float)m.M14,
				M21 = (float)m.M21, M22 = (float)m.M22, M23 = (float)m.M23, M24 = (float)m.M24,
				M31 = (float)m.M31, M32 = (float)m.M32, M33 = (float)m.M33, M34 = (float)m.M34,
				M41 = (float)m.M41, M42 = (float)m.M42, M43 = (float)m.M43, M44 = (float)m.M44,
			};
		}

		public static RawMatrix ToSharpDXMatrix(this ITransformation<Vector3, double> transformation)
		{
			return transformation.ToMatrixD3().ToSharpDXMatrix();
		}

		/// <summary>
		/// The matrix of a transformation of the plane or of the space, as a matrix of the space.
		/// </summary>
		internal static MatrixD3 ToMatrixD3<V>(ITransformation<V, double> transformation)
		{
			switch (transformation)
			{
				case null:
					return MatrixD3.Identity;
				case ITransformation<Vector3, double> t3:
					return t3.ToMatrixD3();
				case MatrixD2 m:
					return new MatrixD3(m.M11, m.M12, 0, m.M13, m.M21, m.M22, 0, m.M23, 0, 0, 1, 0, m.M31, m.M32, 0, m.M33);
				case ITransformation<Vector2, double> t2:
					var o = t2.TransformPoint(Vector2.Zero);
					var x = t2.TransformVector(new Vector2(1, 0));
					var y = t2.TransformVector(new Vector2(0, 1));
					return new MatrixD3(x.X1, x.X2, 0, 0, y.X1, y.X2, 0, 0, 0, 0, 1, 0, o.X1, o.X2, 0, 1);
				default:
					return MatrixD3.Identity;
			}
		}

		/// <summary>
		/// The matrix drawn with: <paramref name="m"/> followed by the move by the rendering offset.
		/// </summary>
		public static RawMatrix GetTransformation(this MatrixD3 m, Vector3 renderingOffset)
		{
			return (m * MatrixD3.Translation(renderingOffset)).ToSharpDXMatrix();
		}

		public static SharpDX.Vector3 ToSharpDXVector(this Vector3 v)
		{
			return new SharpDX.Vector3((float)v.X1, (float)v.X2, (float)v.X3);
		}

		public static RawColor4 ToSharpDXColor(this IColor color)
		{
			var c = ColorHelper.ToScRGB(color);
			float alpha = color is AColor a ? (float)a.Alpha : 1f;
			return new RawColor4(c.R, c.G, c.B, alpha);
		}

		/// <summary>
		/// A colour given by its red, green and blue shares.
		/// </summary>
		public static RawColor4 ToSharpDXColor(this Vector3 spectrum)
		{
			return new RawColor4((float)spectrum.X1, (float)spectrum.X2, (float)spectrum.X3, 1f);
		}

		/// <summary>
		/// Writes the coordinates as floats into <paramref name="buffer"/> at <paramref name="offset"/>.
		/// </summary>
		public static void GetBytesAsFloats(this Vector3 v, byte[] buffer, int offset)
		{
			FastBitConverter.GetBytes((float)v.X1, buffer, offset);
			FastBitConverter.GetBytes((float)v.X2, buffer, offset + 4);
			FastBitConverter.GetBytes((float)v.X3, buffer, offset + 8);
		}

		/// <summary>
		/// Writes the coordinates and a third zero as floats into <paramref name="buffer"/>.
		/// </summary>
		public static void GetBytesAsFloatsWithZeroX3(this Vector2 v, byte[] buffer, int offset)
		{
			FastBitConverter.GetBytes((float)v.X1, buffer, offset);
			FastBitConverter.GetBytes((float)v.X2, buffer, offset + 4);
			FastBitConverter.GetBytes(0f, buffer, offset + 8);
		}

		/// <summary>
		/// The indexes of the parts as a buffer rented from the shared pool: two bytes an index
		/// when they all fit, four otherwise.
		/// </summary>
		public static void FillIndices<I>(this IList<I> parts, out byte[] indices, out int usedIndicesLength, out int singleIndexSize)
			where I : IIndexes
		{
			int count = 0;
			int max = 0;
			foreach (var part in parts)
			{
				count += part.Count;
				for (int i = 0; i < part.Count; i++)
				{
					max = System.Math.Max(max, part[i]);
				}
			}
			singleIndexSize = max > short.MaxValue ? 4 : 2;
			usedIndicesLength = count * singleIndexSize;
			indices = ArrayPool<byte>.Shared.Rent(System.Math.Max(usedIndicesLength, 1));
			int offset = 0;
			foreach (var part in parts)
			{
				for (int i = 0; i < part.Count; i++)
				{
					if (singleIndexSize == 2)
					{
						FastBitConverter.GetBytes((short)part[i], indices, offset);
					}
					else
					{
						FastBitConverter.GetBytes(part[i], indices, offset);
					}
					offset += singleIndexSize;
				}
			}
		}

		/// <summary>
		/// Writes the points of <paramref name="mesh"/> as the positions of the vertices laid out by
		/// <paramref name="vertexDeclaration"/>; the other elements are left to the viewers.
		/// </summary>
		public static void UpdatePointsMethod<V>(this IMesh<V> mesh, VertexDeclaration vertexDeclaration, byte[] vertices)
		{
			int stride = vertexDeclaration.Stride;
			for (int i = 0; i < mesh.Points.Count; i++)
			{
				switch (mesh.Points[i])
				{
					case Vector3 p3:
						p3.GetBytesAsFloats(vertices, i * stride);
						break;
					case Vector2 p2:
						p2.GetBytesAsFloatsWithZeroX3(vertices, i * stride);
						break;
				}
			}
		}
	}
}
