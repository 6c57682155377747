/*
 * Builds a rectangular building whose footprint comes from four corner points picked in a CAD
 * drawing. Assigning Corners recomputes width and depth through OnCornersChanged and keeps the
 * rectangle's placement in _transformation. CreateBuildingGeometry then hands that placement out
 * instead of the cuboid's null transformation. Width and depth are read-only in the grid for this
 * type because they follow from the corners.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;

using BuildingDesign.Project;

using Metadata = LorsaRa.Common.Metadata;

namespace BuildingDesign.Building.Factories
{
	using Properties = BuildingDesign.CAD.Properties.Resources;

	internal class CADCuboidBuildingGeometryNodeFactory : CuboidBuildingGeometryNodeFactory
	{
		#region Corners
		public static readonly IProperty CornersProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CADCuboidBuildingGeometryNodeFactory>(nameof(Corners));
		#endregion
		#region Corners
		private Vector3[] _corners;
		#endregion
		private ITransformation<Vector3, double> _transformation;

		static CADCuboidBuildingGeometryNodeFactory()
		{
			var v = Metadata.Name[CornersProperty.Metadata] = Properties.GetCornersFromCAD;
			Metadata.Group[CornersProperty.Metadata] = Properties.CADGroup;
			Metadata.IsReadOnly.SetValue(BuildingWidthProperty.Metadata, true, typeof(CADCuboidBuildingGeometryNodeFactory));
			Metadata.IsReadOnly.SetValue(BuildingDepthProperty.Metadata, true, typeof(CADCuboidBuildingGeometryNodeFactory));
			return;
		}
		public CADCuboidBuildingGeometryNodeFactory()
			: base(BuildingDesign.Properties.Resources.TwoPointsCuboidBuildingGeometryFactoryName, BuildingDesign.Properties.Resources.CADFactories)
		{
		}

		#region Corners
		public Vector3[] Corners
		{
			get => _corners;
			set
			{
				// Compares array references, so assigning the same array instance again, even
				// after editing its elements, does not recompute the size.
				if (_corners == value)
				{
					return;
				}
				_corners = value;
				OnCornersChanged();
				OnPropertyChanged(nameof(Corners));
			}
		}
		#endregion

		public override IEnumerable<IProperty> NodeProperties => base.NodeProperties.Concat(CornersProperty);

		public override bool MoveByOthers => false;

		protected override bool ApplyCADDrawingOffset => true;

		public override string Id => "Building_CADCuboidBuildingGeometryNodeFactory";

		public override void SetDefaultValues()
		{
			base.SetDefaultValues();
			_transformation = null;
			_corners = null;
			return;
		}

		public override void AddNodeToParent(ISceneNode<Vector3> nodeParent, ISceneNode<Vector3> sceneNode, int index)
		{
			// The parent's inverse global transformation brings the node into the parent's local
			// frame. When the parent has none, the node is added unchanged.
			var transformation = nodeParent.InverseGlobalTransformation;
			if (transformation is not null)
			{
				sceneNode.Transform(transformation);
			}
			base.AddNodeToParent(nodeParent, sceneNode, index);
			return;
		}

		protected override IGeometry CreateBuildingGeometry(out ITransformation<Vector3, double> roomTransformation)
		{
			var geometry = base.CreateBuildingGeometry(out roomTransformation);
			roomTransformation = _transformation;
			return geometry;
		}

		private void OnCornersChanged()
		{
			// Anything other than exactly four corners, including null, resets the footprint to 8
			// by 5.
			if (Corners is null
			 || Corners.Length is not 4)
			{
				BuildingWidth = 8;
				BuildingDepth = 5;
				return;
			}

			var normal = Plane.NormalFromPoints(Corners[0], Corners[1], Corners[2]);
			var rectangle = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.PolygonPointsToRectangle(Corners, normal);
			if (rectangle is null)
			{
				return;
			}

			// The rectangle stores half extents, so half sizes of 4 and 2.5 give a width of 8 and
			// a depth of 5. Its transformation is appended to the CAD rotation.
			BuildingWidth = rectangle.HalfSize.Width * 2;
			BuildingDepth = rectangle.HalfSize.Height * 2;
			_transformation = BuildingDesignInitialization.FromCadRotation.AppendIfNotNull(rectangle.Transformation);

			return;
		}
	}
}
