using System;
using System.Collections.Generic;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Views;

namespace LorsaRa.Modelling.Scene.Viewers
{
	/// <summary>
	/// The viewers a scene viewer makes its views with, and the materials: the default ones for
	/// nodes without a material, and those of selected and highlighted nodes.
	/// </summary>
	public class SceneViewMode<V> : DynamicProperties, ISceneViewMode<V>, IHaveDefaultMaterial<V>
		where V : struct
	{
		IMaterial<V> _defaultMaterial;
		TextMaterial<V> _defaultTextMaterial;
		ISceneNodeViewer<V>[] _sceneNodeViewers = new ISceneNodeViewer<V>[0];
		IGeometryViewer<V>[] _geometryViewers = new IGeometryViewer<V>[0];
		EventHandler _viewersChanged;

		public SceneViewMode()
		{
		}

		public SceneViewMode(IMaterial<V> defaultMaterial, TextMaterial<V> textMaterial)
		{
			_defaultMaterial = defaultMaterial;
			_defaultTextMaterial = textMaterial;
		}

		public event EventHandler ViewersChanged
		{
			add => _viewersChanged += value;
			remove => _viewersChanged -= value;
		}

		public IReadOnlyList<ISceneNodeViewer<V>> SceneNodeViewers => _sceneNodeViewers;

		/// <summary>
		/// The geometry viewers in the order they draw in.
		/// </summary>
		public IReadOnlyList<IGeometryViewer<V>> GeometryViewers => _geometryViewers;

		/// <summary>
		/// The material of the nodes without one.
		/// </summary>
		public IMaterial<V> DefaultMaterial
		{
			get => _defaultMaterial;
			set => SetValue(nameof(DefaultMaterial), _defaultMaterial != value, value, ref _defaultMaterial);
		}

		public TextMaterial<V> DefaultTextMaterial
		{
			get => _defaultTextMaterial;
			set => SetValue(nameof(DefaultTextMaterial), _defaultTextMaterial != value, value, ref _defaultTextMaterial);
		}

		/// <summary>
		/// Replaces the viewers; the geometry viewers are kept in the order of their sort order.
		/// </summary>
		public void SetViewers(ISceneNodeViewer<V>[] sceneNodeViewers, IGeometryViewer<V>[] geometryViewers)
		{
			_sceneNodeViewers = sceneNodeViewers ?? new ISceneNodeViewer<V>[0];
			var sorted = new List<IGeometryViewer<V>>(geometryViewers ?? new IGeometryViewer<V>[0]);
			// A stable sort: viewers of the same order draw in the order they were given.
			var indexes = new Dictionary<IGeometryViewer<V>, int>();
			for (int i = 0; i < sorted.Count; i++)
			{
				indexes[sorted[i]] = i;
			}
			sorted.Sort((a, b) => a.SortOrder != b.SortOrder ? a.SortOrder.CompareTo(b.SortOrder) : indexes[a].CompareTo(indexes[b]));
			_geometryViewers = sorted.ToArray();
			_viewersChanged?.Invoke(this, EventArgs.Empty);
		}

		public IMaterial<V> GetActualMaterial(ISceneNodeView<V> sceneNodeView, IMaterial<V> material)
		{
			material ??= DefaultMaterial;
			if (sceneNodeView == null || material == null)
			{
				return material;
			}
			if (sceneNodeView.IsSelected)
			{
				return material is TextMaterial<V> textMaterial ? SelectingMaterial(sceneNodeView, textMaterial) : SelectingMaterial(sceneNodeView, material);
			}
			if (sceneNodeView.IsHighlighted)
			{
				return HighlightingMaterial(sceneNodeView, material);
			}
			return material;
		}

		/// <summary>
		/// The material of a selected node drawn with <paramref name="material"/>.
		/// </summary>
		public virtual IMaterial<V> SelectingMaterial(ISceneNodeView<V> sceneNodeView, IMaterial<V> material)
		{
			return material;
		}

		public virtual TextMaterial<V> SelectingMaterial(ISceneNodeView<V> sceneNodeView, TextMaterial<V> material)
		{
			return material;
		}

		/// <summary>
		/// The material of a highlighted node drawn with <paramref name="material"/>.
		/// </summary>
		public virtual IMaterial<V> HighlightingMaterial(ISceneNodeView<V> sceneNodeView, IMaterial<V> material)
		{
			return material;
		}

		/// <summary>
		/// The material of the edges of a surface drawn with <paramref name="material"/>; by
		/// default the wire of the surface material.
		/// </summary>
		public virtual void CreateCurveMaterial(ISceneNodeView<V> sceneNodeView, SurfaceMaterial<V> material, ref CurveMaterial<V> curveMaterial)
		{
			curveMaterial ??= material?.Wire;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.Add(_defaultMaterial, nameof(DefaultMaterial));
			data.Add(_defaultTextMaterial, nameof(DefaultTextMaterial));
		}

		/// <summary>
		/// A copy with the same viewers and materials and without listeners.
		/// </summary>
		protected override object DoClone(object context)
		{
			var clone = (SceneViewMode<V>)base.DoClone(context);
			clone._viewersChanged = null;
			return clone;
		}

		public new class Activator : DynamicProperties.Activator
		{
			public override object CreateObject(IDeserializationData data) => new SceneViewMode<V>();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var viewMode = (SceneViewMode<V>)item;
				viewMode._defaultMaterial = data.GetPropertyValue(nameof(DefaultMaterial)) as IMaterial<V>;
				viewMode._defaultTextMaterial = data.GetPropertyValue(nameof(DefaultTextMaterial)) as TextMaterial<V>;
			}
		}
	}
}
