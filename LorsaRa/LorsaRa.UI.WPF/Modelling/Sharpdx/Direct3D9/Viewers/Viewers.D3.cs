// Part of the renderer stand-in: the Direct3D 9 viewers of scenes of the space. Which views each
// viewer takes and the effect values it sets are kept; the stand-in device draws nothing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views.D3;
using SharpDX.Direct3D9;
using SharpDX.Mathematics.Interop;
using VertexDeclaration = LorsaRa.Modelling.Scene.Viewers.VertexDeclaration;

namespace LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3
{
	/// <summary>
	/// Draws the filled surfaces in their colour, without light.
	/// </summary>
	public class ColorWithoutLightingGeometryViewer : GeometryViewer<Vector3>
	{
		public ColorWithoutLightingGeometryViewer(string effectPath, int sortOrder, bool useWithTransparency, VertexDeclaration vertexDeclaration = null)
			: base(vertexDeclaration ?? new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement), effectPath, sortOrder, useWithTransparency, null)
		{
		}

		protected override bool IsCompatible(IGeometry<Vector3> geometry, IMaterial<Vector3> material)
		{
			return base.IsCompatible(geometry, material) && SurfaceFilter.IsFilled(material, UseWithTransparency);
		}
	}

	/// <summary>
	/// Draws the filled surfaces in their colour, lit by an ambient and a diffuse light.
	/// </summary>
	public class ColorWithLightingGeometryViewer : GeometryViewer<Vector3>
	{
		static readonly EffectHandle AmbientLightHandle = new EffectHandle("g_AmbientLight");
		static readonly EffectHandle DiffuseLightHandle = new EffectHandle("g_DiffuseLight");

		public ColorWithLightingGeometryViewer(string effectPath, int sortOrder, bool useWithTransparency = false)
			: base(new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement, LorsaRa.Modelling.Sharpdx.Helper.NormalsElement), effectPath, sortOrder, useWithTransparency, null)
		{
		}

		public RawColor3 AmbientLight { get; set; }

		public RawColor3 DiffuseLight { get; set; }

		protected override bool IsCompatible(IGeometry<Vector3> geometry, IMaterial<Vector3> material)
		{
			return base.IsCompatible(geometry, material) && (SurfaceFilter.IsFilled(material, UseWithTransparency) || !(material is SurfaceMaterial<Vector3> || material is CurveMaterial<Vector3> || material is PointMaterial<Vector3> || material is TextMaterial<Vector3>));
		}

		public override void SetData(Device device, Effect effect, SceneViewer<Vector3> sceneViewer, int pass)
		{
			base.SetData(device, effect, sceneViewer, pass);
			effect.SetValue(AmbientLightHandle, AmbientLight);
			effect.SetValue(DiffuseLightHandle, DiffuseLight);
		}
	}

	/// <summary>
	/// Draws the wires of the surfaces and the curves as thick lines, dashed as their material
	/// tells.
	/// </summary>
	public class WireGeometryViewer : GeometryViewer<Vector3>
	{
		public WireGeometryViewer(string effectPath, int sortOrder)
			: base(new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement, LorsaRa.Modelling.Sharpdx.Helper.NormalsElement), effectPath, sortOrder, false, null)
		{
		}

		/// <summary>
		/// False draws the lines over everything.
		/// </summary>
		public bool EnableDepthTest { get; set; } = true;

		/// <summary>
		/// The length of the dashes to the distance from the camera.
		/// </summary>
		public float DashLengthRatio { get; set; } = 1f;

		protected override bool IsCompatible(IGeometry<Vector3> geometry, IMaterial<Vector3> material)
		{
			return base.IsCompatible(geometry, material) && SurfaceFilter.HasWire(material);
		}
	}

	/// <summary>
	/// Draws the wires of the surfaces and the curves as thin solid lines.
	/// </summary>
	public class ThinWireWithoutDashGeometryViewer : GeometryViewer<Vector3>
	{
		public ThinWireWithoutDashGeometryViewer(string effectPath, int sortOrder, bool useWithTransparency, VertexDeclaration vertexDeclaration = null)
			: base(vertexDeclaration ?? new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement), effectPath, sortOrder, useWithTransparency, null)
		{
		}

		protected override bool IsCompatible(IGeometry<Vector3> geometry, IMaterial<Vector3> material)
		{
			return base.IsCompatible(geometry, material) && SurfaceFilter.HasWire(material);
		}
	}

	/// <summary>
	/// Makes the views of the nodes holding a mesh in the property <see cref="GeometryMeshProperty"/>.
	/// </summary>
	public class GeometryPropertyNodeViewer<V> : SceneNodeViewer<V>
		where V : struct
	{
		public DynamicProperty GeometryMeshProperty { get; set; }

		public override bool IsCompatible(ISceneNode<V> sceneNode)
		{
			return GeometryMeshProperty != null && sceneNode != null && sceneNode.DP.GetValue(GeometryMeshProperty) is IGeometry<V> && base.IsCompatible(sceneNode);
		}

		public override ISceneNodeView<V> CreateView(ISceneNode<V> node, ISceneViewer<V> sceneViewer)
		{
			return new GeometryPropertyNodeView<V>(node, (node as IGeometryNode<V>)?.Material, this, sceneViewer, GeometryMeshProperty);
		}
	}

	/// <summary>
	/// Makes views of the isolines of values of the children of the nodes.
	/// </summary>
	public class NodesToIsolinesViewer : SceneNodeViewer<Vector3>
	{
		/// <param name="material">The material of the isolines.</param>
		/// <param name="channelName">The channel of the values of a mesh of the children.</param>
		/// <param name="valueGetter">The values of the children.</param>
		/// <param name="isoValues">The values of the isolines; null lets the views choose.</param>
		public NodesToIsolinesViewer(CurveMaterial<Vector3> material, string channelName, Func<IList<ISceneNode<Vector3>>, IList<double>> valueGetter, double[] isoValues)
		{
			Material = material;
			ChannelName = channelName;
			ValueGetter = valueGetter;
			IsoValues = isoValues;
		}

		public CurveMaterial<Vector3> Material { get; }

		public string ChannelName { get; }

		public Func<IList<ISceneNode<Vector3>>, IList<double>> ValueGetter { get; }

		public double[] IsoValues { get; }

		public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
		{
			return base.IsCompatible(sceneNode) && sceneNode.HasChildren;
		}

		public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
		{
			return new NodesToIsolinesView(node, Material, ValueGetter, IsoValues, this, sceneViewer);
		}
	}

	/// <summary>
	/// Shows a property of the nodes as a text at their place.
	/// </summary>
	public class NodePropertyViewer : SceneNodeViewer<Vector3>
	{
		public NodePropertyViewer(TextMaterial<Vector3> material, Func<ISceneNode<Vector3>, string> textGetter, string propertyName)
		{
			Material = material;
			TextGetter = textGetter;
			PropertyName = propertyName;
		}

		public TextMaterial<Vector3> Material { get; }

		public Func<ISceneNode<Vector3>, string> TextGetter { get; }

		/// <summary>
		/// The property of the node the text is made of; the text follows its changes.
		/// </summary>
		public string PropertyName { get; }

		public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
		{
			return new View(node, this, sceneViewer);
		}

		class View : TextMeshNodeView<Vector3>
		{
			readonly NodePropertyViewer _viewer;

			public View(ISceneNode<Vector3> sceneNode, NodePropertyViewer viewer, ISceneViewer<Vector3> sceneViewer)
				: base(sceneNode, viewer, sceneViewer, 0.01, false, "Calibri", 1.0)
			{
				_viewer = viewer;
			}

			protected override TextMaterial<Vector3> GetMaterial(ISceneNode<Vector3> sceneNode, bool canCreate)
			{
				return _viewer.Material;
			}

			public override TextMeshData CreateTextMeshData()
			{
				var material = ActualMaterial;
				string text = _viewer.TextGetter?.Invoke(SceneNode);
				var measured = string.IsNullOrEmpty(text) || material == null || TextNode<Vector2>.TextMeasurement == null ? Size2.Zero :
					TextNode<Vector2>.TextMeasurement.Measure(text, material.Family, material.Size, material.Weight, material.Style, 0.0, 1.0);
				return TextMeshData.CreateTextMeshData(text, material, measured, InterpolationTolerance, CreateOutlineMesh, FallbackFontFamily, FontSizeRatio);
			}

			protected override bool DoOnSceneNodePropertyChanged(object sender, PropertyChangedEventArgs e, string singlePropertyName)
			{
				if (base.DoOnSceneNodePropertyChanged(sender, e, singlePropertyName))
				{
					return true;
				}
				if (singlePropertyName == _viewer.PropertyName)
				{
					UpdateViews();
					return true;
				}
				return false;
			}
		}
	}
}

namespace LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D2
{
	/// <summary>
	/// Draws the filled surfaces of the overlay in their colour.
	/// </summary>
	public class ColorWithoutLightingGeometryViewer : GeometryViewer<Vector2>
	{
		public ColorWithoutLightingGeometryViewer(string effectPath, int sortOrder, bool useWithTransparency)
			: base(new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement2D), effectPath, sortOrder, useWithTransparency, null)
		{
		}

		protected override bool IsCompatible(IGeometry<Vector2> geometry, IMaterial<Vector2> material)
		{
			return base.IsCompatible(geometry, material) && SurfaceFilter.IsFilled(material, UseWithTransparency);
		}
	}

	/// <summary>
	/// Draws the wires and curves of the overlay as thin lines, dashed as their material tells.
	/// </summary>
	public class ThinWireWithDashGeometryViewer : GeometryViewer<Vector2>
	{
		public ThinWireWithDashGeometryViewer(string effectPath, int sortOrder, bool useWithTransparency)
			: base(new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement2D), effectPath, sortOrder, useWithTransparency, null)
		{
		}

		protected override bool IsCompatible(IGeometry<Vector2> geometry, IMaterial<Vector2> material)
		{
			return base.IsCompatible(geometry, material) && SurfaceFilter.HasWire(material);
		}
	}
}
