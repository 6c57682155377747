/*
 * Shows the Polyline of PolylineNodeFactory nodes directly as view geometry, passing no material
 * to the view. NodeView follows the same selection scheme as the grid viewer. With onlySelected
 * set, geometry views exist only while the node is selected; otherwise they are ensured on every
 * update. No geometry is cached: UpdateGeometry reassigns Polyline on each update that reaches it.
 */
using System.Diagnostics.CodeAnalysis;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Common;

namespace BuildingDesign.Viewers
{
	/// <summary>
	/// Represents a <see cref="PolylineNodeFactory"/> factory viewer.
	/// </summary>
	[SuppressMessage("Minor Code Smell", "S3251:Implementations should be provided for \"partial\" methods", Justification = "<Pending>")]
	public class PolylineNodeFactoryViewer : GeometryNodeViewer<Vector3>
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="PolylineNodeFactoryViewer"/> class.
		/// </summary>
		/// <param name="onlySelected">Determines if only renders selected polylines.</param>
		public PolylineNodeFactoryViewer(bool onlySelected)
		{
			_onlySelected = onlySelected;
		}

		#endregion

		#region Methods

		/// <inheritdoc/>
		public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
		{
			// The base check runs first. The node must then be a PolylineNodeFactory with a
			// non-null Polyline.
			if (!base.IsCompatible(sceneNode))
			{
				return false;
			}

			var polylineNodeFactory = sceneNode as PolylineNodeFactory;
			if (polylineNodeFactory.IsNull())
			{
				return false;
			}

			if (polylineNodeFactory.Polyline.IsNull())
			{
				return false;
			}

			return true;
		}

		/// <inheritdoc/>
		public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
		{
			// The view starts without geometry; DoUpdateViews supplies it through UpdateGeometry.
			return new NodeView(node, null, this, sceneViewer, _onlySelected);
		}

		#endregion

		#region Fields

		private bool _onlySelected;

		#endregion

		#region Nested Types

		private class NodeView : GeometryNodeView<Vector3>
		{
			#region Constructors

			/// <summary>
			/// The base receives a null material, so the view is given no material of its own.
			/// </summary>
			public NodeView(
				ISceneNode<Vector3> node,
				IGeometry<Vector3> geometry,
				ISceneNodeViewer<Vector3> sceneNodeViewer,
				ISceneViewer<Vector3> sceneViewer,
				bool onlySelected)
				: base(node, geometry, null, sceneNodeViewer, sceneViewer)
			{
				_onlySelected = onlySelected;
			}

			#endregion

			#region Methods

			/// <inheritdoc/>
			protected override void DoUpdateViews()
			{
				// In selected-only mode, geometry is refreshed only while selected. Views change
				// only when the selection differs from _isSelected.
				if (_onlySelected)
				{
					var isSelected = IsSelected;
					if (isSelected)
					{
						UpdateGeometry();
					}
					// For example, selected before and now unselected disposes the views and
					// records false.
					if (_isSelected != isSelected)
					{
						if (isSelected)
						{
							EnsureGeometryViews(false);
						}
						else
						{
							DisposeGeometryViews();
						}
						_isSelected = isSelected;
					}
				}
				else
				{
					UpdateGeometry();
					EnsureGeometryViews(updateExistingViews: false);
				}
				base.DoUpdateViews();
			}

			/// <inheritdoc/>
			protected override void EnsureGeometryViews(bool updateExistingViews)
			{
				if (_onlySelected)
				{
					// Selection is read from the scene manager's selected set rather than
					// IsSelected.
					var isSelected = SceneViewer.SceneManager.SelectedNodes.Contains(SceneNode);
					if (!isSelected)
					{
						// Views are disposed only if the last recorded state was selected.
						if (_isSelected)
						{
							DisposeGeometryViews();
						}
					}
					else
					{
						base.EnsureGeometryViews(updateExistingViews);
					}
					_isSelected = isSelected;
				}
				else
				{
					base.EnsureGeometryViews(updateExistingViews);
				}
			}

			/// <inheritdoc/>
			protected override void OnIsSelectedChanged()
			{
				base.OnIsSelectedChanged();
				if (_onlySelected)
				{
					// Without this invalidation, a selection change would not lead to views being
					// created or dropped on the next update.
					InvalidateGeometryViews(false);
				}
			}

			#endregion

			#region Helpers

			private void UpdateGeometry()
			{
				var polylineNodeFactory = SceneNode as PolylineNodeFactory;

				// Reassigned on every call, so a replaced Polyline on the factory is picked up at
				// the next update.
				Geometry = polylineNodeFactory.Polyline;
			}

			#endregion

			#region Fields

			/// <summary>
			/// The last selection state acted on, compared in DoUpdateViews to detect a change.
			/// </summary>
			private bool _isSelected;
			private bool _onlySelected;

			#endregion
		}

		#endregion
	}
}
