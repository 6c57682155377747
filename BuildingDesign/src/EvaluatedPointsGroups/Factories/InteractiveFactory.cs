/*
 * Lets the user draw a shape with one of the scene editor's geometry factories and turns the
 * result into an evaluated-points group. DoActivate swaps the chosen factory's add and remove
 * callbacks for its own, saving the originals on the modelling helper's value stack, and snapshots
 * the selection. When that factory reports IsEnabled as false, OnFactoryDisabled restores the
 * callbacks and the selection and then runs the add-group command. CreateNode converts the tagged
 * drawn node into a grid group on its surface.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.WPF;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Node.Factories;
using BuildingDesign.Project;

using Helper = BuildingDesign.Helper;

namespace BuildingDesign.EvaluatedPointsGroups.Factories
{
	public abstract class InteractiveFactory : Factory
	{
		private ISceneNode<Vector3>[] _selectedNodes;

		/// <summary>
		/// Subclasses must return a factory here, because DoActivate dereferences the result
		/// without checking it.
		/// </summary>
		protected virtual ISceneNodeFactory<Vector3> SelectGeometryFactory(ProjectViewModel projectViewModel) => null;
		
		protected InteractiveFactory(string name, string description = null) : base(name, description)
		{
			Preference = 200;
		}

		public override IEnumerable<IProperty> NodeProperties { get; } = Enumerable.Empty<IProperty>();

		public override bool IsInteractive => true;

		/// <summary>
		/// The original callbacks are pushed under fixed keys and must be popped in reverse order,
		/// which OnFactoryDisabled does. The selection is captured before the factory is enabled,
		/// so what gets restored is the selection from before drawing.
		/// </summary>
		protected override void DoActivate()
		{
			var geometryFactory = SelectGeometryFactory(ProjectViewModel);

			ProjectViewModel.SceneEditor.ModellingHelper.PushValue("InteractiveFactory.Factory.AddNodeToEditor", geometryFactory.AddNodeToEditor);
			geometryFactory.AddNodeToEditor = AddNodeToProjectAndSetMaterial;
			ProjectViewModel.SceneEditor.ModellingHelper.PushValue("InteractiveFactory.Factory.RemoveNodeFromEditor", geometryFactory.RemoveNodeFromEditor);
			geometryFactory.RemoveNodeFromEditor = RemoveNodeFromProject;
			geometryFactory.PropertyChanged += OnFactoryPropertyChanged;

			_selectedNodes = ProjectViewModel.SceneManager.SelectedNodes.ToArray();
			geometryFactory.IsEnabled = true;
		}

		/// <summary>
		/// Expects a root child tagged with this factory whose first child is the drawn geometry
		/// node. The wrapper is taken off the root before the geometry check, and null is returned
		/// if any lookup fails.
		/// </summary>
		protected override ISceneNode<Vector3> CreateNode()
		{
			if (ProjectViewModel == null)
				return null;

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
			
			return CreateNode(geometryNode, ProjectViewModel);
		}

		/// <summary>
		/// Keeps ProjectViewModel in a local before clearing it, then yields through a
		/// one-millisecond delay, so the command runs only after the property-change handler has
		/// returned. The command receives this factory and the number 1.
		/// </summary>
		protected virtual async void OnFactoryDisabled(ISceneNodeFactory<Vector3> factory)
		{
			factory.PropertyChanged -= OnFactoryPropertyChanged;
			// AddNodeToEditor and RemoveNodeFromEditor are both restored to the handlers saved in
			// DoActivate.
			factory.RemoveNodeFromEditor = ProjectViewModel.SceneEditor.ModellingHelper.PopValue<Action<ISceneNode<Vector3>, ISceneManager<Vector3>>>("InteractiveFactory.Factory.RemoveNodeFromEditor");
			factory.AddNodeToEditor = ProjectViewModel.SceneEditor.ModellingHelper.PopValue<Action<ISceneNode<Vector3>, ISceneManager<Vector3>>>("InteractiveFactory.Factory.AddNodeToEditor");

			ProjectViewModel.SceneManager.SelectedNodes.SetFrom(_selectedNodes);
			_selectedNodes = null;

			var projectViewModel = ProjectViewModel;
			ProjectViewModel = null;
			Tuple<Factory, int> parameters = Tuple.Create<Factory, int>(this, 1);
			await Task.Delay(1);
			projectViewModel.ExecuteCommand(nameof(ProjectViewModel.AddEvaluatedPointsGroup), parameters);
		}

		protected void AddNodeToProjectAndSetMaterial(ISceneNode<Vector3> sceneNode, ISceneManager<Vector3> sceneManager)
		{
			// Adds the node through the inherited handler and then gives geometry nodes a
			// highlighted curve material; other node types keep their material.
			AddNodeToProject(sceneNode, sceneManager);
			if (sceneNode is IGeometryNode<Vector3>)
				(sceneNode as IGeometryNode<Vector3>).Material = Project.Helper.CreateHighlightedCurveMaterial(null);
		}

		/// <summary>
		/// Shared conversion step: it untags the geometry node, takes it out of the root and the
		/// selection, and wraps it in a grid group on its surface, using the grid configuration
		/// stored in application settings.
		/// </summary>
		protected static ISceneNode<Vector3> CreateNode(IGeometryNode<Vector3> geometryNode, ProjectViewModel projectViewModel)
		{
			var project = projectViewModel.Model;
			geometryNode.DP.ClearValueFast(BuildingDesign.Helper.InteractiveFactoryProperty);
			projectViewModel.SceneEditor.SceneManager.Root.Children.Remove(geometryNode);
			projectViewModel.SceneEditor.SceneManager.SelectedNodes.Remove(geometryNode);
			var evaluatedPointGroup = project.CreateUsingFactory<IEvaluatedPointValue>();
			var gridConfiguration = ApplicationSettings.Instance.GetValue<ConfigurationData>(BuildingDesign.Helper.EvaluatedPointsGroupConfigurationProperty);
			return GridEvaluatedPointsGroupOnSurface.CreateInitialized(evaluatedPointGroup, project.GetLayer(Project.Project.EvaluatedPointsLayerId), gridConfiguration, geometryNode, false);
		}

		private void RemoveNodeFromProject(ISceneNode<Vector3> editedNode, ISceneManager<Vector3> sceneManager)
		{
			// Removes the passed node's parent from the root rather than the node itself, matching
			// the wrapper-around-geometry layout that CreateNode reads.
			var geometryNode = editedNode.Parent;
			sceneManager.Root.Children.Remove(geometryNode);
		}

		private void OnFactoryPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only a change that leaves IsEnabled false starts teardown; every other property
			// change is ignored.
			if (e.PropertyName == nameof(IEnableable.IsEnabled))
			{
				var factory = sender as ISceneNodeFactory<Vector3>;
				if (!factory.IsEnabled)
					OnFactoryDisabled(factory);
			}
		}
	}
}
