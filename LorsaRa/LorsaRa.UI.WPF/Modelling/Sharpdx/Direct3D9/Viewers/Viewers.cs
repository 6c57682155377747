// Part of the renderer stand-in: the Direct3D 9 viewers of the nodes and geometries. Which nodes
// and views each viewer takes is kept; their shaders are run by the stand-in device, which draws
// nothing.
using System;
using System.Collections.Generic;
using System.Windows;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using VertexDeclaration = LorsaRa.Modelling.Scene.Viewers.VertexDeclaration;

namespace LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers
{
	/// <summary>
	/// Makes the views of the geometry nodes.
	/// </summary>
	public class GeometryNodeViewer<V> : LorsaRa.Modelling.Scene.Viewers.GeometryNodeViewer<V>
		where V : struct
	{
		public override bool IsCompatible(ISceneNode<V> sceneNode)
		{
			return sceneNode is IGeometryNode<V> && base.IsCompatible(sceneNode);
		}
	}

	/// <summary>
	/// Makes the views of the text nodes: their text as meshes of the glyphs.
	/// </summary>
	public class TextMeshNodeViewer<V> : SceneNodeViewer<V>
		where V : struct
	{
		/// <param name="interpolationTolerance">How far the meshes of the glyphs may be from their outlines.</param>
		/// <param name="createOutlineMesh">True for the outlines of the glyphs, false for the filled glyphs.</param>
		/// <param name="fallbackFontFamily">The family of the text whose family is not installed.</param>
		/// <param name="fontSizeRatio">The size of the text to the size of its material.</param>
		/// <param name="scaleWithView">True when the text keeps its size on the screen as the view zooms.</param>
		/// <param name="faceCamera">True when the text turns to the camera.</param>
		public TextMeshNodeViewer(double interpolationTolerance, bool createOutlineMesh = false, string fallbackFontFamily = "Calibri", double fontSizeRatio = 1.0, bool scaleWithView = false, bool faceCamera = false)
		{
			InterpolationTolerance = interpolationTolerance;
			CreateOutlineMesh = createOutlineMesh;
			FallbackFontFamily = fallbackFontFamily;
			FontSizeRatio = fontSizeRatio;
			ScaleWithView = scaleWithView;
			FaceCamera = faceCamera;
		}

		public double InterpolationTolerance { get; }

		public bool CreateOutlineMesh { get; }

		public string FallbackFontFamily { get; }

		public double FontSizeRatio { get; set; }

		public bool ScaleWithView { get; }

		public bool FaceCamera { get; }

		public override bool IsCompatible(ISceneNode<V> sceneNode)
		{
			return sceneNode is TextNode<V> && base.IsCompatible(sceneNode);
		}

		public override ISceneNodeView<V> CreateView(ISceneNode<V> node, ISceneViewer<V> sceneViewer)
		{
			return new TextMeshNodeView<V>(node, this, sceneViewer, InterpolationTolerance, CreateOutlineMesh, FallbackFontFamily, FontSizeRatio);
		}
	}

	/// <summary>
	/// Makes the views of the text nodes drawn as sprites.
	/// </summary>
	public class TextNodeViewer<V> : SceneNodeViewer<V>
		where V : struct
	{
		public override bool IsCompatible(ISceneNode<V> sceneNode)
		{
			return sceneNode is TextNode<V> && base.IsCompatible(sceneNode);
		}
	}

	/// <summary>
	/// Draws the filled surfaces of meshes with colours per vertex.
	/// </summary>
	public class FilledGeometryViewer<V> : GeometryViewer<V>
		where V : struct
	{
		public FilledGeometryViewer(string effectPath, int sortOrder, bool useWithTransparency, VertexDeclaration vertexDeclaration)
			: base(vertexDeclaration, effectPath, sortOrder, useWithTransparency, null)
		{
		}
	}

	/// <summary>
	/// Draws the points of the views with a point material as sprites.
	/// </summary>
	public class PointSpriteGeometryViewer<V> : GeometryViewer<V>
		where V : struct
	{
		public PointSpriteGeometryViewer(string effectPath, int sortOrder)
			: base(new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement), effectPath, sortOrder, false, null)
		{
		}

		protected override bool IsCompatible(IGeometry<V> geometry, IMaterial<V> material)
		{
			return base.IsCompatible(geometry, material) && material is PointMaterial<V>;
		}
	}

	/// <summary>
	/// Draws the text of the text nodes as sprites facing the camera.
	/// </summary>
	public class TextSpriteViewer<V> : GeometryViewer<V>
		where V : struct
	{
		public TextSpriteViewer(string effectPath, int sortOrder)
			: base(new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement), effectPath, sortOrder, false, null)
		{
		}

		public override bool IsCompatible(ISceneNodeView<V> sceneNodeView)
		{
			return sceneNodeView?.SceneNodeViewer is TextNodeViewer<V> && (IsSuitable == null || IsSuitable(sceneNodeView));
		}
	}

	/// <summary>
	/// Draws the filled glyphs of the text mesh views.
	/// </summary>
	public class TextMeshFilledGeometryViewer<V> : GeometryViewer<V>
		where V : struct
	{
		public TextMeshFilledGeometryViewer(string effectPath, int sortOrder, bool useWithTransparency = false, VertexDeclaration vertexDeclaration = null)
			: base(vertexDeclaration ?? new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement), effectPath, sortOrder, useWithTransparency, null)
		{
		}

		public override bool IsCompatible(ISceneNodeView<V> sceneNodeView)
		{
			return sceneNodeView is TextMeshNodeView<V> textView && !textView.CreateOutlineMesh && (IsSuitable == null || IsSuitable(sceneNodeView));
		}

		protected override void GetGeometryAndMaterial(ISceneNodeView<V> view, out IGeometry geometry, out IMaterial<V> material, out IMeshParameters<V> meshParameters)
		{
			var textView = (TextMeshNodeView<V>)view;
			material = textView.ActualMaterial;
			meshParameters = null;
			geometry = material == null ? null : textView.CreateTextMeshData();
		}

		/// <summary>
		/// The triangles of the filled glyphs of <paramref name="data"/>; the buffers are reused
		/// between calls. The stand-in lays out no glyphs: there are none.
		/// </summary>
		public static void CreateTextFillGeometry(TextMeshData data, List<Vector2> pointsBuffer, List<Indices> indicesBuffer, out Vector2[] vertices, out IndexTriangle[] indices)
		{
			vertices = null;
			indices = null;
		}
	}

	/// <summary>
	/// Draws the outlines of the glyphs of the text mesh views.
	/// </summary>
	public class TextMeshOutlineGeometryViewer<V> : GeometryViewer<V>
		where V : struct
	{
		public TextMeshOutlineGeometryViewer(string effectPath, int sortOrder, bool useWithTransparency = false, VertexDeclaration vertexDeclaration = null)
			: base(vertexDeclaration ?? new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement), effectPath, sortOrder, useWithTransparency, null)
		{
		}

		public override bool IsCompatible(ISceneNodeView<V> sceneNodeView)
		{
			return sceneNodeView is TextMeshNodeView<V> textView && textView.CreateOutlineMesh && (IsSuitable == null || IsSuitable(sceneNodeView));
		}

		protected override void GetGeometryAndMaterial(ISceneNodeView<V> view, out IGeometry geometry, out IMaterial<V> material, out IMeshParameters<V> meshParameters)
		{
			var textView = (TextMeshNodeView<V>)view;
			material = textView.ActualMaterial;
			meshParameters = null;
			geometry = material == null ? null : textView.CreateTextMeshData();
		}

		/// <summary>
		/// The polylines of the outlines of the glyphs of <paramref name="data"/>; the buffers are
		/// reused between calls. The stand-in lays out no glyphs: there are none.
		/// </summary>
		public static void CreateTextOutlineGeometry(TextMeshData data, List<Vector2> pointsBuffer, List<Indices> indicesBuffer, out Vector2[] vertices, out IndexPolyline[] indices)
		{
			vertices = null;
			indices = null;
		}
	}

	/// <summary>
	/// The indexes of a contour of a glyph while the glyph is triangulated.
	/// </summary>
	public class Indices : List<int>
	{
	}

	/// <summary>
	/// Which surfaces the colour viewers take: a fill of the opacity they are made for.
	/// </summary>
	internal static class SurfaceFilter
	{
		public static bool IsFilled<V>(IMaterial<V> material, bool transparent)
		{
			if (material is SurfaceMaterial<V> surface && (surface.Mode & SurfaceModes.Fill) != 0)
			{
				double opacity = (surface.Fill as ColorBrush)?.Opacity ?? 1.0;
				return opacity < 1.0 == transparent;
			}
			return false;
		}

		public static bool HasWire<V>(IMaterial<V> material)
		{
			return material is CurveMaterial<V> || (material is SurfaceMaterial<V> surface && (surface.Mode & SurfaceModes.Wire) != 0 && surface.Wire != null);
		}
	}
}
