/*
 * Sets up interactive two-point drawing of an elliptical building by borrowing the scene editor's
 * cylinder factory.
 */
using System.Linq;

using BuildingDesign.Project;

using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Building.Factories
{
	internal class InteractiveEllipseBuildingGeometryNodeFactory : InteractiveFactory
	{
		public InteractiveEllipseBuildingGeometryNodeFactory() : base(BuildingDesign.Properties.Resources.TwoPointsEllipseBuildingGeometryFactoryName, BuildingDesign.Properties.Resources.InteractiveFactories)
		{
		}

		public override string Id => "Building_InteractiveEllipseBuildingGeometryNodeFactory";

		protected override SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3> SelectGeometryFactory(ProjectViewModel projectViewModel)
		{
			// Picks the first registered cylinder factory; FirstOrDefault yields null when the
			// editor has none.
			var geometryFactory = projectViewModel.SceneEditor.Factories.FirstOrDefault(f => f is CylinderNodeFactory);
			return geometryFactory;
		}
	}
}
