/*
 * Builds a building by extruding an outline of points taken from a CAD drawing to the building
 * height. CreateBuildingGeometry derives a translation from the points and returns it as the
 * node's transformation. AddNodeToParent expresses the node in the parent's local frame before
 * inserting it.
 */
using System.Collections.Generic;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;

using Metadata = LorsaRa.Common.Metadata;

namespace BuildingDesign.Building.Factories
{
	public class CADPolygonBuildingGeometryNodeFactory : BuildingGeometryNodeFactory
	{
		#region Points
		public static readonly IProperty PointsProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CADPolygonBuildingGeometryNodeFactory>(nameof(Points));
		#endregion
		#region Points
		private Vector3[] _points;
		#endregion

		static CADPolygonBuildingGeometryNodeFactory()
		{
			var v = Metadata.Name[PointsProperty.Metadata] = BuildingDesign.CAD.Properties.Resources.GetPointsFromCAD;
			Metadata.Group[PointsProperty.Metadata] = BuildingDesign.CAD.Properties.Resources.CADGroup;
			return;
		}
		public CADPolygonBuildingGeometryNodeFactory()
			: base(BuildingDesign.Properties.Resources.PolygonBuildingFactoryName, BuildingDesign.Properties.Resources.CADFactories)
		{
		}

		/// <summary>
		/// Lets a subclass supply its own display name while keeping the CAD group.
		/// </summary>
		public CADPolygonBuildingGeometryNodeFactory(string name)
			: base(name, BuildingDesign.Properties.Resources.CADFactories)
		{
		}

		public override bool IsInteractive => false;

		#region Points
		public Vector3[] Points
		{
			get => _points;
			set
			{
				// The dirty check compares array references, so an edited array assigned again
				// counts as unchanged.
				var isDirty = value != _points;
				SetValue(nameof(Points), isDirty, value, ref _points);
				return;
			}
		}
		#endregion

		public override IEnumerable<IProperty> NodeProperties => base.NodeProperties.Concat(PointsProperty);

		public override bool MoveByOthers => false;

		protected override bool ApplyCADDrawingOffset => true;

		public override string Id => "Building_CADPolygonBuildingGeometryNodeFactory";

		public override void SetDefaultValues()
		{
			base.SetDefaultValues();
			_points = null;
			return;
		}

		public override void AddNodeToParent(ISceneNode<Vector3> nodeParent, ISceneNode<Vector3> sceneNode, int index)
		{
			var transformation = nodeParent.InverseGlobalTransformation;
			if (transformation is not null)
			{
				sceneNode.Transform(transformation);
			}
			base.AddNodeToParent(nodeParent, sceneNode, index);
			return;
		}

		protected override IGeometry CreateBuildingGeometry(out ITransformation<Vector3, double> buildingTransformation)
		{
			buildingTransformation = null;
			// Fewer than three points cannot form a polygon, so no geometry is made and CreateNode
			// returns no node.
			if (_points is null
			 || _points.Length < 3)
			{
				return null;
			}
			var offsetTransformation = Helper.FindOffsetAndMinimizeValues(_points);
			buildingTransformation = MatrixD3.Translation(offsetTransformation);
			var polygon = new Polygon(_points);
			// The outline is flipped when its normal points against E2, so the polygon is never
			// extruded with a normal opposing E2, whatever winding order the points came in.
			if (polygon.PlaneNormal.DotProduct(Vector3.E2) < 0)
			{
				polygon.Flip();
			}
			return new ExtrudedGeometryVector(polygon, BuildingHeight, false);
		}
	}
}
