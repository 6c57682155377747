/*
 * Draws the surface behind a grid factory as black dashed curves. Accepted nodes are enabled,
 * visible GridNodeOnSurfaceFactory nodes whose surface node exists, has no parent and matches the
 * optional semantic filter. Each NodeView builds its geometry lazily: it takes the surface
 * geometry with border mode off, carries it through the surface, temp-to-world and factory
 * transformations, then caches it. Any property change on the surface node clears the cache, and
 * the next DoUpdateViews rebuilds it. With onlySelected set, geometry is built and views exist
 * only while the node is selected; the view tracks the last seen selection state.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using SharpDX.Direct3D9;

namespace BuildingDesign.Viewers
{
	/// <summary>
	/// Represents a <see cref="GridNodeOnSurfaceFactory"/> factory viewer.
	/// </summary>
	[SuppressMessage("Minor Code Smell", "S3251:Implementations should be provided for \"partial\" methods", Justification = "<Pending>")]
	public class GridNodeOnSurfaceFactoryViewer : GeometryNodeViewer<Vector3>
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="GridNodeOnSurfaceFactoryViewer"/> class.
		/// </summary>
		/// <param name="onlySelected">Determines if only renders selected grids.</param>
		/// <param name="semanticFilter">Semantics to filter, with following tags:
		/// Axes -> "IfcGrid Axes"
		/// AxesText -> "IfcGrid Axes Text"
		/// AxisLabels -> "Axis Labels"
		/// </param>
		public GridNodeOnSurfaceFactoryViewer(bool onlySelected, string[] semanticFilter)
		{
			_onlySelected = onlySelected;
			_semanticFilter = semanticFilter;
			// The thickness is read once here. UpdateFromSettings rereads it, but only views
			// created afterwards see the new value, because CreateView bakes it into each
			// material.
			_lineThickness = global::LorsaRa.Common.ApplicationSettings.Instance.GetValue<double>(Helper.LinesThicknessProperty);
		}

		#endregion

		#region Methods

		/// <inheritdoc/>
		public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
		{
			if (sceneNode is null ||
				!sceneNode.IsEnabledInStructure ||
				!sceneNode.IsVisibleInStructure())
			{
				return false;
			}

			var gridNodeOnSurfaceFactory = sceneNode as GridNodeOnSurfaceFactory;
			if (gridNodeOnSurfaceFactory.IsNull())
			{
				return false;
			}

			// The factory must have a surface node, and that surface node must not be attached
			// under a parent.
			if (gridNodeOnSurfaceFactory.SurfaceNode.IsNull() ||
				!gridNodeOnSurfaceFactory.SurfaceNode.Parent.IsNull())
			{
				return false;
			}

			// A null filter accepts every semantic. Otherwise the node's semantic must appear in
			// the array: with a filter of {"IfcGrid Axes"}, a node whose semantic is "Axis Labels"
			// gets index -1 and is rejected.
			if (_semanticFilter != null && Array.IndexOf(_semanticFilter, Project.Helper.Semantic(gridNodeOnSurfaceFactory)) < 0)
			{
				return false;
			}

			return true;
		}

		/// <inheritdoc/>
		public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
		{
			// Each view gets its own curve material: black, long-space dashes, with the thickness
			// current at this call.
			var material = Project.Helper.CreateCurveMaterial(Colors.Black, _lineThickness, true, CurveDashStyles.DashLongSpace, 1);
			// Geometry starts as null; UpdateGeometry fills it in during DoUpdateViews.
			return new NodeView(node, null, material, this, sceneViewer, _onlySelected);
		}

		/// <summary>
		/// Updates the line thickness from the application settings.
		/// </summary>
		public void UpdateFromSettings()
		{
			_lineThickness = global::LorsaRa.Common.ApplicationSettings.Instance.GetValue<double>(Helper.LinesThicknessProperty);
		}

		#endregion

		#region Fields

		private double _lineThickness;

		private bool _onlySelected;
		private string[] _semanticFilter;

		#endregion

		#region Nested Types

		private class NodeView : GeometryNodeView<Vector3>
		{
			#region Constructors

			public NodeView(
				ISceneNode<Vector3> node,
				IGeometry<Vector3> geometry,
				IMaterial<Vector3> material,
				ISceneNodeViewer<Vector3> sceneNodeViewer,
				ISceneViewer<Vector3> sceneViewer,
				bool onlySelected)
				: base(node, geometry, material, sceneNodeViewer, sceneViewer)
			{
				// The subscription lets a change on the surface node drop the cached geometry.
				// Dispose removes it again.
				_onlySelected = onlySelected;
				(SceneNode as GridNodeOnSurfaceFactory).SurfaceNode.PropertyChanged += OnSurfaceNodePropertyChanged;
			}

			#endregion

			#region Methods

			/// <inheritdoc/>
			public override void Dispose()
			{
				(SceneNode as GridNodeOnSurfaceFactory).SurfaceNode.PropertyChanged -= OnSurfaceNodePropertyChanged;
				// The handler is removed before base disposal, so the surface node's event no
				// longer references this view.
				base.Dispose();
			}

			/// <inheritdoc/>
			protected override void DoUpdateViews()
			{
				// In selected-only mode, geometry is built only while selected. Views are created
				// or disposed only when the selection differs from the last recorded state in
				// _isSelected.
				if (_onlySelected)
				{
					var isSelected = IsSelected;
					if (isSelected)
					{
						UpdateGeometry();
					}
					// Going from unselected to selected calls EnsureGeometryViews(false), which
					// reads the selection again from SceneManager.SelectedNodes before creating
					// views.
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
					// Selection comes from the scene manager's selected set here, not from
					// IsSelected.
					var isSelected = SceneViewer.SceneManager.SelectedNodes.Contains(SceneNode);
					if (!isSelected)
					{
						// Views are disposed only when the last recorded state was selected, so
						// repeated calls while unselected do nothing.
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
					// Invalidating makes the next update see the new selection and create or drop
					// views.
					InvalidateGeometryViews(false);
				}
			}

			/// <inheritdoc/>
			protected override void OnGlobalTransformationChanged()
			{
				base.OnGlobalTransformationChanged();
				// The cached geometry is in the factory parent's frame, so a transformation change
				// invalidates the views.
				InvalidateGeometryViews(false);
			}

			#endregion

			#region Helpers

			private void UpdateGeometry()
			{
				// Once built, the geometry is reused until OnSurfaceNodePropertyChanged sets it
				// back to null.
				if (Geometry != null)
				{
					return;
				}
				var gridNodeOnSurfaceFactory = SceneNode as GridNodeOnSurfaceFactory;
				var surfaceGeometry = gridNodeOnSurfaceFactory.SurfaceNode.Geometry.CloneOrDefault(null);

				// Border
				if (surfaceGeometry is IGeometryWithBorderMode)
				{
					(surfaceGeometry as IGeometryWithBorderMode).Mode = GeometryWithBorderModes.None;
				}

				// Transformation
				var tmpToWorldTransformation = Helper.TmpToWorldTransformation(gridNodeOnSurfaceFactory.SurfaceNode);
				// First, transform with transformations that will set geometry into model local coordinate system
				if (tmpToWorldTransformation != null)
				{
					// The surface's own transformation is applied first, then the inverse of the
					// temp-to-world transformation. Swapping the order would compose the
					// transformations differently.
					if (gridNodeOnSurfaceFactory.SurfaceNode.Transformation != null)
					{
						surfaceGeometry.Transform(gridNodeOnSurfaceFactory.SurfaceNode.Transformation);
					}
					surfaceGeometry.Transform(tmpToWorldTransformation.Inverse);
				}
				// Then, transform with transformations that will set geometry into local coordinate system
				else
				{
					if (surfaceGeometry is IGeometryWithBorderMode)
					{
						(surfaceGeometry as IGeometryWithBorderMode).Mode = GeometryWithBorderModes.None;
					}
					if (gridNodeOnSurfaceFactory.SurfaceNode.Transformation != null)
					{
						surfaceGeometry.Transform(gridNodeOnSurfaceFactory.SurfaceNode.Transformation);
					}
				}
				// Finally, transform local coordinate system into factory parent node coordinate system
				if (gridNodeOnSurfaceFactory.Transformation != null)
				{
					// The guard tests Transformation but applies InverseTransformation.
					surfaceGeometry.Transform(gridNodeOnSurfaceFactory.InverseTransformation);
				}

				// Storing the result marks the cache as filled for later updates.
				Geometry = surfaceGeometry;
			}

			private void OnSurfaceNodePropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				// Every property change clears the cache, whatever its name, and the next
				// DoUpdateViews rebuilds it.
				Geometry = null;
			}

			#endregion

			#region Fields

			/// <summary>
			/// The last selection state acted on, used to detect transitions.
			/// </summary>
			private bool _isSelected;
			private bool _onlySelected;

			#endregion
		}

		#endregion
	}
}
