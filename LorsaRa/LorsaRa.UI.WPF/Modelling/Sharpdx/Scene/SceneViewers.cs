// Part of the renderer stand-in: the viewers, views and meshes of the scene in the form older
// viewers of the program are written on. They are the Direct3D 9 viewers under other names; the
// stand-in device draws nothing.
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using SharpDX.Direct3D9;
using VertexDeclaration = LorsaRa.Modelling.Scene.Viewers.VertexDeclaration;

namespace LorsaRa.Modelling.Sharpdx.Scene
{
	/// <summary>
	/// The vertices of meshes kept for their owners, so that meshes of the same owner share them;
	/// an entry goes with its owner.
	/// </summary>
	public static class MeshCache<TKey, TOwner>
		where TKey : LorsaRa.Math.LinearAlgebra.Geometry.IMeshCacheKey
		where TOwner : class
	{
		static readonly ConditionalWeakTable<TOwner, Dictionary<TKey, LorsaRa.Modelling.Sharpdx.Views.VerticesStorage>> _cache = new ConditionalWeakTable<TOwner, Dictionary<TKey, LorsaRa.Modelling.Sharpdx.Views.VerticesStorage>>();

		/// <summary>
		/// The vertices kept for <paramref name="owner"/> under <paramref name="key"/>; null when there are none.
		/// </summary>
		public static LorsaRa.Modelling.Sharpdx.Views.VerticesStorage GetCachedMesh(TOwner owner, TKey key)
		{
			lock (_cache)
			{
				return owner != null && _cache.TryGetValue(owner, out var entries) && entries.TryGetValue(key, out var storage) ? storage : null;
			}
		}

		public static void CacheMesh(TOwner owner, TKey key, LorsaRa.Modelling.Sharpdx.Views.VerticesStorage storage)
		{
			if (owner == null)
			{
				return;
			}
			lock (_cache)
			{
				_cache.GetOrCreateValue(owner)[key] = storage;
			}
		}
	}

	/// <summary>
	/// The values a geometry view is drawn with by a brush viewer.
	/// </summary>
	public abstract class Effect<V>
		where V : struct
	{
	}

	/// <summary>
	/// The values of the strokes drawn along the edges of a geometry view.
	/// </summary>
	public class ColorStrokeEffect<V> : Effect<V>
		where V : struct
	{
		public IColor Color { get; set; }

		/// <summary>
		/// Half the width of the strokes, in pixels.
		/// </summary>
		public float StrokeHalfWidth { get; set; }
	}
}

namespace LorsaRa.Modelling.Sharpdx.Views
{
	/// <summary>
	/// The vertices of a mesh, shared by the meshes of the same geometry.
	/// </summary>
	public class VerticesStorage
	{
		public VerticesStorage(byte[] vertices, int usedVerticesLength, byte[] indices, int usedIndicesLength, int singleIndexSize, PrimitiveType primitiveType)
		{
			Vertices = vertices;
			UsedVerticesLength = usedVerticesLength;
			Indices = indices;
			UsedIndicesLength = usedIndicesLength;
			SingleIndexSize = singleIndexSize;
			PrimitiveType = primitiveType;
		}

		public byte[] Vertices { get; }

		public int UsedVerticesLength { get; }

		public byte[] Indices { get; }

		public int UsedIndicesLength { get; }

		public int SingleIndexSize { get; }

		public PrimitiveType PrimitiveType { get; }
	}

	/// <summary>
	/// The mesh of a geometry view, placed by <see cref="Transformation"/>.
	/// </summary>
	public class Mesh<V> : LorsaRa.Modelling.Sharpdx.Direct3D9.Views.Mesh<V>
		where V : struct
	{
		VerticesStorage _verticesStorage;

		public Mesh(IMaterial<V> material, ISceneNodeView<V> sceneNodeView, IGeometryViewer<V> viewer, ISceneViewer<V> sceneViewer, VertexDeclaration vertexDeclaration)
			: base(material, sceneNodeView, (LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.GeometryViewer<V>)viewer, vertexDeclaration)
		{
			SceneViewer = sceneViewer;
			UpdateTransformation(sceneNodeView);
		}

		public ISceneViewer<V> SceneViewer { get; }

		/// <summary>
		/// The world matrix of the mesh.
		/// </summary>
		public SharpDX.Matrix Transformation { get; set; } = SharpDX.Matrix.Identity;

		/// <summary>
		/// The vertices of the mesh; setting them shares the vertices of another mesh.
		/// </summary>
		public VerticesStorage VerticesStorage
		{
			get => _verticesStorage;
			set => _verticesStorage = value;
		}

		/// <summary>
		/// Places the mesh where the node of <paramref name="sceneNodeView"/> is.
		/// </summary>
		public virtual void UpdateTransformation(ISceneNodeView<V> sceneNodeView)
		{
			var m = LorsaRa.Modelling.Sharpdx.Helper.ToMatrixD3(sceneNodeView?.GetNodeTransformation());
			var raw = m.ToSharpDXMatrix();
			Transformation = new SharpDX.Matrix(raw.M11, raw.M12, raw.M13, raw.M14, raw.M21, raw.M22, raw.M23, raw.M24, raw.M31, raw.M32, raw.M33, raw.M34, raw.M41, raw.M42, raw.M43, raw.M44);
		}
	}
}

namespace LorsaRa.Modelling.Sharpdx.Scene.Views
{
	/// <summary>
	/// The view of a node that shows a geometry with a material.
	/// </summary>
	public class GeometryNodeView<V> : LorsaRa.Modelling.Sharpdx.Direct3D9.Views.GeometryNodeView<V>
		where V : struct
	{
		public GeometryNodeView(LorsaRa.Modelling.Scene.Nodes.ISceneNode<V> sceneNode, IGeometry<V> geometry, IMaterial<V> material, ISceneNodeViewer<V> sceneNodeViewer, ISceneViewer<V> sceneViewer)
			: base(sceneNode, geometry, material, sceneNodeViewer, sceneViewer)
		{
		}
	}
}

namespace LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers
{
	using LorsaRa.Modelling.Sharpdx.Views;

	/// <summary>
	/// A geometry viewer making its meshes with <see cref="Create"/> and <see cref="Update"/>.
	/// </summary>
	public class GeometryViewer<V> : LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.GeometryViewer<V>, INotifyPropertyChanged
		where V : struct
	{
		public GeometryViewer(VertexDeclaration vertexDeclaration)
			: base(vertexDeclaration, null, 0, false, null)
		{
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void NotifyPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public override IGeometryView<V> CreateGeometryView(ISceneNodeView<V> sceneNodeView)
		{
			return Create(sceneNodeView);
		}

		public override bool UpdateGeometryView(IGeometryView<V> geometryView, ISceneNodeView<V> sceneNodeView)
		{
			return geometryView is Mesh<V> mesh && Update(mesh, sceneNodeView);
		}

		/// <summary>
		/// A mesh of the geometry of <paramref name="view"/>; null when it has none.
		/// </summary>
		public new virtual Mesh<V> Create(ISceneNodeView<V> view)
		{
			GetGeometryAndMaterial(view, out var geometry, out var material, out _);
			var mesh = new Mesh<V>(material, view, this, view.SceneViewer, VertexDeclaration);
			if (!DoUpdate(geometry as IMesh<V>, mesh))
			{
				mesh.Dispose();
				return null;
			}
			return mesh;
		}

		/// <summary>
		/// Fills <paramref name="geometryView"/> again from <paramref name="view"/>; false when there
		/// is nothing to show.
		/// </summary>
		public virtual bool Update(Mesh<V> geometryView, ISceneNodeView<V> view)
		{
			GetGeometryAndMaterial(view, out var geometry, out var material, out _);
			geometryView.Material = material;
			geometryView.UpdateTransformation(view);
			return DoUpdate(geometry as IMesh<V>, geometryView);
		}

		/// <summary>
		/// Puts the points and parts of <paramref name="mesh"/> into <paramref name="geometryView"/>;
		/// false when there is no mesh.
		/// </summary>
		protected bool DoUpdate(IMesh<V> mesh, Mesh<V> geometryView)
		{
			if (mesh == null || geometryView == null)
			{
				return false;
			}
			// The vertices may be shared through the mesh cache: they are not taken from the pool.
			int usedVerticesLength = mesh.Points.Count * VertexDeclaration.Stride;
			byte[] vertices = new byte[usedVerticesLength];
			mesh.UpdatePointsMethod(VertexDeclaration, vertices);
			var parts = new List<IIndexes>(mesh.ChildrenCount);
			for (int i = 0; i < mesh.ChildrenCount; i++)
			{
				parts.Add(mesh.GetChildrenIndexesAt(i));
			}
			parts.FillIndices(out byte[] rented, out int usedIndicesLength, out int singleIndexSize);
			byte[] indices = new byte[usedIndicesLength];
			Array.Copy(rented, indices, usedIndicesLength);
			ArrayPool<byte>.Shared.Return(rented);
			var primitiveType = mesh is LorsaRa.Math.LinearAlgebra.Geometry.D3.PolylineMesh ? PrimitiveType.LineList : PrimitiveType.TriangleList;
			geometryView.VerticesStorage = new VerticesStorage(vertices, usedVerticesLength, indices, usedIndicesLength, singleIndexSize, primitiveType);
			return true;
		}
	}

	/// <summary>
	/// Draws the wires of the surfaces and the curves as thick lines.
	/// </summary>
	public class WireGeometryViewer : GeometryViewer<Vector3>
	{
		public WireGeometryViewer()
			: base(new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement, LorsaRa.Modelling.Sharpdx.Helper.NormalsElement))
		{
		}
	}

	/// <summary>
	/// Draws the wires of the surfaces and the curves as thin lines.
	/// </summary>
	public class SimpleWireGeometryViewer : GeometryViewer<Vector3>
	{
		public SimpleWireGeometryViewer()
			: base(new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement))
		{
		}
	}

	/// <summary>
	/// Draws the filled surfaces.
	/// </summary>
	public class FilledGeometryViewer : GeometryViewer<Vector3>
	{
		public FilledGeometryViewer(VertexDeclaration vertexDeclaration)
			: base(vertexDeclaration)
		{
		}
	}

	/// <summary>
	/// Draws one point for each node view it takes, at the place and with the material it gives.
	/// </summary>
	public class PointViewer : GeometryViewer<Vector3>
	{
		public PointViewer()
			: base(new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement))
		{
		}

		protected virtual SharpDX.Vector3 GetPosition(ISceneNodeView<Vector3> nodeView)
		{
			return SharpDX.Vector3.Zero;
		}

		protected virtual PointMaterial<Vector3> GetMaterial(ISceneNodeView<Vector3> view)
		{
			return null;
		}

		public override Mesh<Vector3> Create(ISceneNodeView<Vector3> view)
		{
			var material = GetMaterial(view);
			if (material == null)
			{
				return null;
			}
			var mesh = new Mesh<Vector3>(material, view, this, view.SceneViewer, VertexDeclaration);
			return Update(mesh, view) ? mesh : null;
		}

		public override bool Update(Mesh<Vector3> geometryView, ISceneNodeView<Vector3> view)
		{
			var position = GetPosition(view);
			byte[] vertices = new byte[VertexDeclaration.Stride];
			new Vector3(position.X, position.Y, position.Z).GetBytesAsFloats(vertices, 0);
			geometryView.Material = GetMaterial(view);
			geometryView.VerticesStorage = new VerticesStorage(vertices, vertices.Length, null, 0, 0, PrimitiveType.PointList);
			return true;
		}
	}

	/// <summary>
	/// Sets the colour and the width of the strokes along the edges of the geometry views from
	/// their materials.
	/// </summary>
	public class ColorStrokeViewer
	{
		/// <summary>
		/// Narrows the geometry views the viewer takes; null takes all.
		/// </summary>
		public Predicate<IGeometryView<Vector3>> IsSuitable { get; set; }

		/// <summary>
		/// Sets the values of <paramref name="brushView"/> for <paramref name="view"/> drawn with
		/// <paramref name="material"/>; false when the view has no strokes.
		/// </summary>
		public virtual bool Update(IGeometryView<Vector3> view, IMaterial<Vector3> material, LorsaRa.Modelling.Sharpdx.Scene.Effect<Vector3> brushView)
		{
			var curve = material as CurveMaterial<Vector3> ?? (material as SurfaceMaterial<Vector3>)?.Wire;
			if (curve == null || !(brushView is LorsaRa.Modelling.Sharpdx.Scene.ColorStrokeEffect<Vector3> stroke) || (IsSuitable != null && !IsSuitable(view)))
			{
				return false;
			}
			stroke.Color = (curve.Brush as ColorBrush)?.Color;
			stroke.StrokeHalfWidth = (float)(curve.Thickness / 2.0);
			return true;
		}
	}

	/// <summary>
	/// Shows a scene of the space through a projection camera.
	/// </summary>
	public class SceneViewer : LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3.SceneViewer
	{
		public SceneViewer(ISceneViewMode<Vector3> sceneViewMode)
			: base(sceneViewMode)
		{
		}
	}
}

namespace LorsaRa.Modelling.Sharpdx.Scene.D2.Viewers
{
	/// <summary>
	/// Shows a scene of the plane (the overlay of a render window).
	/// </summary>
	public class SceneViewer : LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D2.SceneViewer
	{
		public SceneViewer(ISceneViewMode<Vector2> sceneViewMode)
			: base(sceneViewMode)
		{
		}
	}
}
