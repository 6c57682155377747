/*
 * Supplies a non-interactive factory that creates, in one step, a grid of evaluated points inside
 * a room, using the current project's value factory and its evaluated-points layer.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Project;
using BuildingDesign.Properties;

namespace BuildingDesign.EvaluatedPointsGroups.Factories
{
	public class GridEvaluatedPointsGroupInRoomFactory : Factory
	{
		public GridEvaluatedPointsGroupInRoomFactory() : base(Resources.GridObjectGroup, LorsaRa.Common.Properties.Resources.Group_General)
		{
		}

		public override bool IsInteractive => false;

		public override string Id => "EvaluatedPointsGroups_GridEvaluatedPointsGroupInRoomFactory";

		protected override ISceneNode<Vector3> CreateNode()
		{
			var project = ProjectViewModel.Model;
			// The trailing false goes unchanged to CreateInitialized, which decides what it does.
			return GridEvaluatedPointsGroupInRoom.CreateInitialized(project.CreateUsingFactory<IEvaluatedPointValue>(), project.GetLayer(Project.Project.EvaluatedPointsLayerId), false);
		}
	}
}
