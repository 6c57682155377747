/*
 * Interactive group factory that has the user draw a rectangle with the scene editor's rectangle
 * factory. InteractiveFactory then converts it into a grid group on its surface, and if no
 * rectangle factory is registered, activation fails.
 */
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;

namespace BuildingDesign.EvaluatedPointsGroups.Factories
{
	public class InteractiveRectangleFactory : InteractiveFactory
	{
		public InteractiveRectangleFactory() : base(BuildingDesign.Properties.Resources.TwoPointsRectangleFactoryName, BuildingDesign.Properties.Resources.InteractiveFactories)
		{
		}

		public override string Id => "EvaluatedPointsGroups_InteractiveRectangleFactory";

		protected override ISceneNodeFactory<Vector3> SelectGeometryFactory(ProjectViewModel projectViewModel)
		{
			return projectViewModel.SceneEditor.Factories.FirstOrDefault(f => f is RectangleNodeFactory);
		}
	}
}
