/*
 * Provides the interactive entry for a custom evaluated-points group. Each CreateNode call builds
 * a CustomEvaluatedPointsGroup holding a fresh value from the current project's factory, placed on
 * the project's evaluated-points layer.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Project;
using BuildingDesign.Properties;

namespace BuildingDesign.EvaluatedPointsGroups.Factories
{
	public class CustomFactory : Factory
	{
		public CustomFactory() : base(Resources.CustomEvaluatedPointsGroup, Resources.InteractiveFactories)
		{
		}

		public override bool IsInteractive => true;

		public override string Id => "EvaluatedPointsGroups_CustomFactory";

		protected override ISceneNode<Vector3> CreateNode()
		{
			var project = ProjectViewModel.Model;
			return new CustomEvaluatedPointsGroup(project.CreateUsingFactory<IEvaluatedPointValue>(), project.GetLayer(Project.Project.EvaluatedPointsLayerId));
		}
	}
}
