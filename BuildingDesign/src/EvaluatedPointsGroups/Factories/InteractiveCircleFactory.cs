// ReSharper disable StandardHeader
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.WPF;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Node.Factories;
using BuildingDesign.Project;

using Helper = BuildingDesign.Helper; // ReSharper restore StandardHeader

namespace BuildingDesign.EvaluatedPointsGroups.Factories
{
	public class InteractiveCircleFactory : InteractiveFactory
	{
		/// <summary>
		/// Holds the ellipse factory's mode from before activation so that OnFactoryDisabled can
		/// put it back.
		/// </summary>
		private FactoryMode _factoryMode;

		public InteractiveCircleFactory() : base(Properties.Resources.CenterAndRadiusFactoryName, Properties.Resources.InteractiveFactories)
		{
		}

		public override string Id => "EvaluatedPointsGroups_InteractiveCircleFactory";

		/// <summary>
		/// Picks the scene editor's ellipse factory and switches it to the circle center-and-corner
		/// mode after remembering the previous mode. The found factory is dereferenced directly, so
		/// an ellipse factory must be registered.
		/// </summary>
		protected override ISceneNodeFactory<Vector3> SelectGeometryFactory(ProjectViewModel projectViewModel)
		{
			var factory = projectViewModel.SceneEditor.Factories.FirstOrDefault(f => f is EllipseNodeFactory) as EllipseNodeFactory;
			_factoryMode = factory.ActiveFactoryMode;
			factory.ActiveFactoryMode = factory.FactoryModes.First(m => m.Id == "CircleCenterAndCorner");
			return factory;
		}

		/// <summary>
		/// The base handler runs synchronously only up to its Task.Delay await, so the mode is
		/// restored before the evaluated-points command executes.
		/// </summary>
		protected override void OnFactoryDisabled(ISceneNodeFactory<Vector3> factory)
		{
			base.OnFactoryDisabled(factory);
			(factory as EllipseNodeFactory).ActiveFactoryMode = _factoryMode;
		}

		/// <summary>
		/// Extracts the drawn circle the same way the base does, but builds a circular
		/// evaluated-points group sized from the circle's radius instead of a grid on its surface.
		/// </summary>
		protected override ISceneNode<Vector3> CreateNode()
		{
			if (ProjectViewModel == null)
				return null;

			// Only a root child tagged with this factory through InteractiveFactoryProperty is
			// taken.
			var editedNode = ProjectViewModel.SceneEditor.SceneManager.Root.Children.FirstOrDefault(n => n.DP.GetValue(BuildingDesign.Helper.InteractiveFactoryProperty, true) == this);
			if (editedNode == null)
				return null;

			// ReSharper disable once PossibleNullReferenceException
			ProjectViewModel.SceneEditor.SceneManager.Root.Children.Remove(editedNode);

			var geometryNode = editedNode.Children.FirstOrDefault() as IGeometryNode<Vector3>;
			if (geometryNode.IsNull())
				return null;

			if (editedNode.GlobalTransformation != null)
				geometryNode.Transform(editedNode.GlobalTransformation);

			geometryNode.Parent.Children.Remove(geometryNode);
			geometryNode.DP.ClearValueFast(BuildingDesign.Helper.InteractiveFactoryProperty);

			var project = ProjectViewModel.Model;
			geometryNode.DP.ClearValueFast(BuildingDesign.Helper.InteractiveFactoryProperty);
			ProjectViewModel.SceneEditor.SceneManager.Root.Children.Remove(geometryNode);
			ProjectViewModel.SceneEditor.SceneManager.SelectedNodes.Remove(geometryNode);

			var circularGroup = CircularEvaluatedPointsGroup.CreateInitialized(project.CreateUsingFactory<IEvaluatedPointValue>(), project.GetLayer(Project.Project.EvaluatedPointsLayerId));
			var geometry = geometryNode.Geometry as Ellipse<Vector3>;
			// With a half-width of 8, InnerPadding is 2, WidthStep is 8/2 - 8/4 = 2, and there are
			// 4 width steps.
			circularGroup.InnerPadding = geometry.HalfSize.Width / 4;
			circularGroup.WidthStep = geometry.HalfSize.Width / 2 - geometry.HalfSize.Width / 4;
			circularGroup.WidthCount = 4;

			// The circle's center is the origin mapped first through the geometry's own
			// transformation and then through the node's global one.
			Vector3 p = Vector3.Zero;
			geometry.Transformation?.TransformPoint(ref p);
			geometryNode.GlobalTransformation?.TransformPoint(ref p);
			// The group keeps the node's orientation, with its offset moved to the center. The
			// XY-to-XZ conversion is prepended, so it applies before that transformation.
			var nt = geometryNode.GlobalTransformation.ToMatrixD3();
			nt.Offset = p;
			nt.Prepend(MatrixD3.XYToXZ);
			circularGroup.Transformation = nt;

			return circularGroup;
		}

		private bool IsInteractiveNode(ISceneNode<Vector3> n)
		{
			return n.DP.GetValue(BuildingDesign.Helper.InteractiveFactoryProperty, true) == this;
		}
	}
}
