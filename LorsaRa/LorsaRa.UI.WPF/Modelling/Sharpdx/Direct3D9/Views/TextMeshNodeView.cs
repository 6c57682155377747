// Part of the renderer stand-in: the text of text mesh views. The text is laid out and measured;
// the glyphs are not meshed, since nothing is drawn.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using IGeometry = LorsaRa.Math.LinearAlgebra.Geometry.D3.IGeometry;

namespace LorsaRa.Modelling.Sharpdx.Direct3D9.Views
{
	/// <summary>
	/// A text laid out for meshing: the text, its font and size and its box.
	/// </summary>
	public class TextMeshData : IGeometry
	{
		public TextMeshData(string value, double fontSize, Size2 boxSize, RelativePositions anchor, Size2 sizeWithContentBox, FontFamily fontFamily, FontWeight fontWeight, FontStyle fontStyle, TextAlignment textAlignment, double interpolationTolerance, bool outline)
		{
			Value = value;
			FontSize = fontSize;
			BoxSize = boxSize;
			Anchor = anchor;
			SizeWithContentBox = sizeWithContentBox;
			FontFamily = fontFamily;
			FontWeight = fontWeight;
			FontStyle = fontStyle;
			TextAlignment = textAlignment;
			InterpolationTolerance = interpolationTolerance;
			Outline = outline;
		}

		public string Value { get; }

		public double FontSize { get; }

		public Size2 BoxSize { get; }

		public RelativePositions Anchor { get; }

		public Size2 SizeWithContentBox { get; }

		public FontFamily FontFamily { get; }

		public FontWeight FontWeight { get; }

		public FontStyle FontStyle { get; }

		public TextAlignment TextAlignment { get; }

		public double InterpolationTolerance { get; }

		public bool Outline { get; }

		bool IGeometry.IsTransformable => false;

		int IGeometry.Dimension => 2;

		string IGeometry.Name => Value;

		/// <summary>
		/// The size of <paramref name="text"/> in <paramref name="material"/> at
		/// <paramref name="size"/> with the margins of the box of the material.
		/// </summary>
		public static void GetData<V>(string text, TextMaterial<V> material, double size, out Size2 sizeWithContentBox)
		{
			var measurement = TextNode<Vector2>.TextMeasurement;
			var measured = measurement == null || string.IsNullOrEmpty(text) ? Size2.Zero : measurement.Measure(text, material?.Family, size, material?.Weight ?? LorsaRa.Modelling.Materials.FontWeights.Normal, material?.Style ?? LorsaRa.Modelling.Materials.FontStyles.Normal, 0.0, 1.0);
			double margin = 2.0 * (material?.Box?.Margin ?? 0.0) * size;
			sizeWithContentBox = new Size2(measured.Width + margin, measured.Height + margin);
		}

		/// <summary>
		/// The data of <paramref name="value"/> in <paramref name="material"/>; null without a
		/// text or a material.
		/// </summary>
		public static TextMeshData CreateTextMeshData<V>(string value, TextMaterial<V> material, Size2 text2dSize, double interpolationTolerance, bool createOutlineMesh, string fallbackFontFamily, double fontSizeRatio)
		{
			if (string.IsNullOrEmpty(value) || material == null)
			{
				return null;
			}
			double size = material.Size * fontSizeRatio;
			GetData(value, material, size, out Size2 sizeWithContentBox);
			var family = LorsaRa.Modelling.WPF.Helper.GetFontFamily(material.Family) ?? LorsaRa.Modelling.WPF.Helper.GetFontFamily(fallbackFontFamily);
			var box = material.Box;
			return new TextMeshData(value, size, box?.Size ?? text2dSize, box?.Anchor ?? RelativePositions.Center, sizeWithContentBox, family,
				LorsaRa.Modelling.WPF.Helper.Convert(material.Weight), LorsaRa.Modelling.WPF.Helper.Convert(material.Style),
				LorsaRa.Modelling.WPF.Helper.Convert(box?.HorizontalAlignment ?? LorsaRa.Modelling.Materials.Alignment.Begin), interpolationTolerance, createOutlineMesh);
		}

		public object Clone() => MemberwiseClone();

		public bool Equals(IGeometry other) => ReferenceEquals(this, other);

		public bool Equals(IGeometry other, Tolerances tolerances) => Equals(other);

		public void FillGeometryHashCode(GeometryValueHash hash)
		{
		}

		public void InvalidateCachedValues()
		{
		}
	}

	/// <summary>
	/// The view of a text node as meshes of its glyphs.
	/// </summary>
	public class TextMeshNodeView<V> : SceneNodeViewBase<V>, IGeometryViewsOwner<V>
		where V : struct
	{
		readonly List<IGeometryView<V>> _geometryViews = new List<IGeometryView<V>>();

		public TextMeshNodeView(ISceneNode<V> sceneNode, ISceneNodeViewer<V> sceneNodeViewer, ISceneViewer<V> sceneViewer, double interpolationTolerance, bool createOutlineMesh, string fallbackFontFamily, double fontSizeRatio)
			: base(sceneNode, sceneNodeViewer, sceneViewer)
		{
			InterpolationTolerance = interpolationTolerance;
			CreateOutlineMesh = createOutlineMesh;
			FallbackFontFamily = fallbackFontFamily;
			FontSizeRatio = fontSizeRatio;
		}

		public double InterpolationTolerance { get; }

		public bool CreateOutlineMesh { get; }

		public string FallbackFontFamily { get; }

		public double FontSizeRatio { get; }

		/// <summary>
		/// The material the text is drawn with, as the node is selected and highlighted.
		/// </summary>
		public TextMaterial<V> ActualMaterial
		{
			get
			{
				var material = GetMaterial(SceneNode, true) ?? SceneViewer?.SceneViewMode?.DefaultTextMaterial;
				var viewMode = SceneViewer?.SceneViewMode;
				return viewMode == null || material == null ? material : viewMode.GetActualMaterial(this, material) as TextMaterial<V> ?? material;
			}
		}

		IEnumerable<IGeometryView<V>> IGeometryViewsOwner<V>.GeometryViews => _geometryViews;

		/// <summary>
		/// The material of the text of <paramref name="sceneNode"/>; with
		/// <paramref name="canCreate"/> one may be made for it.
		/// </summary>
		protected virtual TextMaterial<V> GetMaterial(ISceneNode<V> sceneNode, bool canCreate)
		{
			return (sceneNode as TextNode<V>)?.Material;
		}

		/// <summary>
		/// The text of the view laid out; null when there is none.
		/// </summary>
		public virtual TextMeshData CreateTextMeshData()
		{
			var textNode = SceneNode as TextNode<V>;
			var material = ActualMaterial;
			if (textNode == null || material == null)
			{
				return null;
			}
			return TextMeshData.CreateTextMeshData(textNode.Value, material, textNode.Size, InterpolationTolerance, CreateOutlineMesh, FallbackFontFamily, FontSizeRatio);
		}

		protected override void DoUpdateViews()
		{
			foreach (var geometryView in _geometryViews)
			{
				geometryView.Dispose();
			}
			_geometryViews.Clear();
			var viewers = SceneViewer?.SceneViewMode?.GeometryViewers;
			if (viewers == null)
			{
				return;
			}
			foreach (var viewer in viewers)
			{
				if (viewer.IsCompatible(this))
				{
					var geometryView = viewer.CreateGeometryView(this);
					if (geometryView != null)
					{
						_geometryViews.Add(geometryView);
					}
				}
			}
			SceneViewer.ForceRedraw();
		}

		public override void Dispose()
		{
			foreach (var geometryView in _geometryViews)
			{
				geometryView.Dispose();
			}
			_geometryViews.Clear();
			base.Dispose();
		}
	}
}
