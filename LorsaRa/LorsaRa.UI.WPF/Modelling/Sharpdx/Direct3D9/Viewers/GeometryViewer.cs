// Part of the renderer stand-in: the base of the Direct3D 9 geometry viewers. Which views a
// viewer takes, the meshes it makes of them and the data it hands to the effect are kept; the
// effect and the device are stand-ins that draw nothing.
using System;
using System.Buffers;
using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using SharpDX.Direct3D9;
using SharpDX.Mathematics.Interop;
using IGeometry = LorsaRa.Math.LinearAlgebra.Geometry.D3.IGeometry;
using VertexDeclaration = LorsaRa.Modelling.Scene.Viewers.VertexDeclaration;

namespace LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers
{
	/// <summary>
	/// Makes meshes of the geometries of the node views it takes and draws them with its effect.
	/// </summary>
	public class GeometryViewer<V> : IGeometryViewer<V>
		where V : struct
	{
		Effect _effect;

		public GeometryViewer(VertexDeclaration vertexDeclaration, string effectPath, int sortOrder, bool useWithTransparency, Predicate<ISceneNodeView<V>> isSuitable)
		{
			VertexDeclaration = vertexDeclaration;
			EffectPath = effectPath;
			SortOrder = sortOrder;
			UseWithTransparency = useWithTransparency;
			IsSuitable = isSuitable;
		}

		/// <summary>
		/// Tells the views whose meshes are kept for the views made again later; the stand-in
		/// device keeps no meshes on a graphics card, so there is nothing to keep.
		/// </summary>
		public static Predicate<ISceneNodeView<V>> MeshCachePredicate { get; set; }

		/// <summary>
		/// Raised before (true) and after (false) the viewer draws its meshes.
		/// </summary>
		public event Action<Effect, SceneViewer<V>, bool> Rendering;

		public VertexDeclaration VertexDeclaration { get; }

		public string EffectPath { get; }

		public int SortOrder { get; }

		/// <summary>
		/// True for the viewer of the transparent materials, drawn after the opaque ones.
		/// </summary>
		public bool UseWithTransparency { get; }

		/// <summary>
		/// Narrows the views the viewer takes; null takes all.
		/// </summary>
		public Predicate<ISceneNodeView<V>> IsSuitable { get; set; }

		public virtual bool IsCompatible(ISceneNodeView<V> sceneNodeView)
		{
			if (sceneNodeView == null || (IsSuitable != null && !IsSuitable(sceneNodeView)))
			{
				return false;
			}
			var geometryNodeView = sceneNodeView as GeometryNodeView<V>;
			var geometry = geometryNodeView != null ? geometryNodeView.Geometry : (sceneNodeView.SceneNode as IGeometryNode<V>)?.Geometry;
			var material = geometryNodeView != null ? geometryNodeView.ActualMaterial : (sceneNodeView.SceneNode as IGeometryNode<V>)?.Material;
			return IsCompatible(geometry, material);
		}

		/// <summary>
		/// True when the viewer draws <paramref name="geometry"/> with <paramref name="material"/>.
		/// </summary>
		protected virtual bool IsCompatible(IGeometry<V> geometry, IMaterial<V> material)
		{
			return geometry != null;
		}

		public virtual IGeometryView<V> CreateGeometryView(ISceneNodeView<V> sceneNodeView)
		{
			return Create(sceneNodeView);
		}

		public virtual bool UpdateGeometryView(IGeometryView<V> geometryView, ISceneNodeView<V> sceneNodeView)
		{
			return geometryView is Mesh<V> mesh && Update(mesh, sceneNodeView);
		}

		/// <summary>
		/// A mesh of the geometry of <paramref name="view"/>; null when it has none.
		/// </summary>
		public virtual Mesh<V> Create(ISceneNodeView<V> view)
		{
			var mesh = new Mesh<V>(null, view, this, VertexDeclaration);
			if (!Update(mesh, view))
			{
				mesh.Dispose();
				return null;
			}
			return mesh;
		}

		/// <summary>
		/// Fills <paramref name="mesh"/> again from <paramref name="view"/>; false when there is
		/// nothing to show.
		/// </summary>
		public virtual bool Update(Mesh<V> mesh, ISceneNodeView<V> view)
		{
			GetGeometryAndMaterial(view, out IGeometry geometry, out IMaterial<V> material, out IMeshParameters<V> meshParameters);
			if (geometry == null)
			{
				return false;
			}
			mesh.Material = material;
			GetGeometryData(geometry, material, meshParameters, view.SceneViewer, out byte[] vertices, out int usedVerticesLength, out byte[] indices, out int usedIndicesLength, out int singleIndexSize, out PrimitiveType primitiveType);
			mesh.SetData(vertices, usedVerticesLength, indices, usedIndicesLength, singleIndexSize, primitiveType);
			return true;
		}

		/// <summary>
		/// The geometry of <paramref name="view"/> with the material it is drawn with and the
		/// parameters it is meshed with.
		/// </summary>
		protected virtual void GetGeometryAndMaterial(ISceneNodeView<V> view, out IGeometry geometry, out IMaterial<V> material, out IMeshParameters<V> meshParameters)
		{
			var geometryNodeView = view as GeometryNodeView<V>;
			geometry = geometryNodeView != null ? geometryNodeView.Geometry : (view.SceneNode as IGeometryNode<V>)?.Geometry;
			material = geometryNodeView != null ? geometryNodeView.ActualMaterial : (view.SceneNode as IGeometryNode<V>)?.Material;
			meshParameters = material?.MeshParameters;
		}

		/// <summary>
		/// The vertices and indexes of the mesh of <paramref name="geometry"/>; the buffers are
		/// rented from the shared pool. The stand-in device draws nothing, so the base gives none.
		/// </summary>
		protected virtual void GetGeometryData(IGeometry geometry, IMaterial<V> material, IMeshParameters<V> meshParameters, ISceneViewer<V> sceneViewer, out byte[] vertices, out int usedVerticesLength, out byte[] indices, out int usedIndicesLength, out int singleIndexSize, out PrimitiveType primitiveType)
		{
			vertices = null;
			usedVerticesLength = 0;
			indices = null;
			usedIndicesLength = 0;
			singleIndexSize = 0;
			primitiveType = PrimitiveType.TriangleList;
		}

		/// <summary>
		/// The technique of the effect the viewer draws with on <paramref name="sharpDXControl"/>.
		/// </summary>
		protected virtual string GetTechniqueName(SharpDXControl sharpDXControl)
		{
			return "Color";
		}

		/// <summary>
		/// Sets the values of the effect shared by all the meshes.
		/// </summary>
		public virtual void SetData(Device device, Effect effect, SceneViewer<V> sceneViewer, int pass)
		{
			effect.SetValue(Helper.ViewProjectionHandle, sceneViewer.SharpDXViewProjection);
		}

		public virtual void UnsetData(Device device, Effect effect, SceneViewer<V> sceneViewer)
		{
		}

		/// <summary>
		/// Sets the values of the effect of one mesh.
		/// </summary>
		public virtual void UpdateParametersBlock(Mesh<V> mesh, Effect effect)
		{
			effect.SetValue(Helper.WorldHandle, GetTransformation(mesh));
		}

		/// <summary>
		/// The world matrix of <paramref name="geometryView"/>: the transformation of its node
		/// followed by the rendering offset of the viewer.
		/// </summary>
		public virtual RawMatrix GetTransformation(IGeometryView<V> geometryView)
		{
			var view = geometryView.SceneNodeView;
			var m = LorsaRa.Modelling.Sharpdx.Helper.ToMatrixD3(view.GetNodeTransformation());
			var offset = view.SceneViewer.RenderingOffset;
			return m.GetTransformation(offset is Vector3 offset3 ? offset3 : offset is Vector2 offset2 ? new Vector3(offset2, 0) : Vector3.Zero);
		}

		/// <summary>
		/// Draws <paramref name="meshes"/>: the effect gets the values of the viewer and of each
		/// mesh; the stand-in device draws nothing.
		/// </summary>
		internal void Render(SharpDXControl control, SceneViewer<V> sceneViewer, IList<Mesh<V>> meshes)
		{
			var device = control.Device;
			_effect ??= Effect.FromFile(device, EffectPath, ShaderFlags.None);
			_effect.Technique = _effect.GetTechnique(GetTechniqueName(control));
			Rendering?.Invoke(_effect, sceneViewer, true);
			int passes = _effect.Begin();
			for (int pass = 0; pass < System.Math.Max(passes, 1); pass++)
			{
				SetData(device, _effect, sceneViewer, pass);
				foreach (var mesh in meshes)
				{
					UpdateParametersBlock(mesh, _effect);
					_effect.CommitChanges();
				}
				UnsetData(device, _effect, sceneViewer);
			}
			_effect.End();
			Rendering?.Invoke(_effect, sceneViewer, false);
		}
	}
}
