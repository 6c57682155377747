// Part of the renderer stand-in: the mesh of a geometry view. It keeps the vertex and index data
// a geometry viewer made for it; the stand-in device puts nothing on a graphics card.
using System;
using System.Buffers;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using SharpDX.Direct3D9;
using VertexDeclaration = LorsaRa.Modelling.Scene.Viewers.VertexDeclaration;

namespace LorsaRa.Modelling.Sharpdx.Direct3D9.Views
{
	/// <summary>
	/// The view of a geometry of a node view, drawn by a geometry viewer.
	/// </summary>
	public class Mesh<V> : IGeometryView<V>
		where V : struct
	{
		byte[] _vertices;
		byte[] _indices;

		public Mesh(IMaterial<V> material, ISceneNodeView<V> sceneNodeView, GeometryViewer<V> viewer, VertexDeclaration vertexDeclaration)
		{
			Material = material;
			SceneNodeView = sceneNodeView;
			GeometryViewer = viewer;
			VertexDeclaration = vertexDeclaration;
		}

		public IMaterial<V> Material { get; set; }

		public ISceneNodeView<V> SceneNodeView { get; private set; }

		public GeometryViewer<V> GeometryViewer { get; }

		IGeometryViewer<V> IGeometryView<V>.GeometryViewer => GeometryViewer;

		public VertexDeclaration VertexDeclaration { get; }

		public int UsedVerticesLength { get; private set; }

		public int UsedIndicesLength { get; private set; }

		public int SingleIndexSize { get; private set; }

		public PrimitiveType PrimitiveType { get; private set; }

		/// <summary>
		/// Takes the data of the mesh; the buffers were rented from the shared pool and go back to
		/// it when they are replaced.
		/// </summary>
		public void SetData(byte[] vertices, int usedVerticesLength, byte[] indices, int usedIndicesLength, int singleIndexSize, PrimitiveType primitiveType)
		{
			ReturnBuffers();
			_vertices = vertices;
			_indices = indices;
			UsedVerticesLength = usedVerticesLength;
			UsedIndicesLength = usedIndicesLength;
			SingleIndexSize = singleIndexSize;
			PrimitiveType = primitiveType;
		}

		void ReturnBuffers()
		{
			if (_vertices != null)
			{
				ArrayPool<byte>.Shared.Return(_vertices);
				_vertices = null;
			}
			if (_indices != null)
			{
				ArrayPool<byte>.Shared.Return(_indices);
				_indices = null;
			}
		}

		public virtual void Dispose()
		{
			ReturnBuffers();
			SceneNodeView = null;
		}
	}
}
