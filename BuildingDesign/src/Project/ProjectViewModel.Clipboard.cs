/*
 * Implements the add-point, settings and clipboard commands of the project view model. OnAddPoint
 * needs exactly one selected node and a factory on the root's factory manipulation child. It opens
 * an undo transaction, turns rectangle bases into polygons or converts cuboid nodes, and asks the
 * factory to add a point. On failure it disposes the transaction; on success it subscribes to the
 * factory's property changes. Settings, copy and paste are disabled while manipulating.
 */
using System;
using System.Linq;

using LorsaRa.Common;
using static LorsaRa.Common.Actions.ActionStack;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;

using BuildingDesign.Properties;
using BuildingDesign.Room;
using BuildingDesign.Services;

using NotifyPropertyChangeSimple = LorsaRa.Common.Events.NotifyPropertyChangeSimple;

namespace BuildingDesign.Project;

public partial class ProjectViewModel : SimpleViewModelBase<Project>, System.Windows.IWeakEventListener
{
	void OnAddPoint(object parameter)
	{
		if (this.SceneManager.SelectedNodes.Count != 1)
			return;

		var fmn = this.SceneManager.Root.Children.FirstOrDefault(n => n.IsFactoryManipulationNode());

		var selectedNode = this.SceneManager.SelectedNodes.FirstOrDefault();

		if (fmn == null || selectedNode == null)
			return;

		var factory = fmn.Value<SceneNodeFactory<Vector3>>(SceneNodeFactory<Vector3>.SceneNodeFactoryProperty);

		if (factory == null)
			return;

		// Opened before any geometry is changed, so conversions below belong to the same undoable
		// step.
		_factoryAction = Model.ActionStack.BeginTransaction(Resources.AddPoint);

		var semantic = Helper.Semantic(selectedNode);

		if (semantic == "Room")
		{
			if (((ExtrudedGeometry)((Room.Room)selectedNode).Geometry).Base is Rectangle rectangle)
			{
				var extrudeGeometry = (ExtrudedGeometry)((Room.Room)selectedNode).Geometry;

				// The rectangle is replaced by a polygon of its transformed corners; other base
				// shapes stay as they are.
				extrudeGeometry.Base = new Polygon((rectangle).TransformedCorners);
			}
		}
		else if (semantic == "BuildingGeometry")
		{
			if (selectedNode is GeometryNode<IGeometry> buildingGeometry)
			{
				if (buildingGeometry.Geometry is ExtrudedGeometryVector extrudedGeometry)
				{
					if (extrudedGeometry.Base is Rectangle baseRectangle)
						extrudedGeometry.Base = new Polygon(baseRectangle.TransformedCorners);
				}
				else if (buildingGeometry.Geometry is Cuboid)
					selectedNode = ConvertNode(fmn, selectedNode, out factory);
			}
		}
		else if (semantic == "Object")
		{
			if ((selectedNode as IGeometryNode<Vector3>).Geometry is Cuboid)
				selectedNode = ConvertNode(fmn, selectedNode, out factory);
		}

		bool result = factory.AddPoint(selectedNode, parameter);

		// A failed add on a grid node is retried on its surface node, after SetTmpTransformation
		// links the two.
		if (!result && selectedNode is GridNodeOnSurfaceFactory gridNodeSurfaceFactory)
		{
			var surfaceNode = gridNodeSurfaceFactory.SurfaceNode;

			SetTmpTransformation(surfaceNode, selectedNode);

			result = factory.AddPoint(surfaceNode, parameter);
		}

		if (!result)
		{
			// Clears the transaction so a failed add leaves no undo entry, and skips the
			// subscription.
			LorsaRa.Common.Helper.DisposeAndClear(ref _factoryAction);
			return;
		}

		factory.PropertyChanged += OnAddPointFactoryPropertyChanged;
	}

	bool OnCanSettings(string parameter)
	{
		return !IsManipulatingOn;
	}

	void OnSettings(string parameter)
	{
		ProjectsViewModel.ShowSettingsViewModel(parameter);
	}

	bool OnCanClipboardCopy()
	{
		return _canRemoveSelectedItems && !IsManipulatingOn;
	}

	void OnClipboardCopy()
	{
		var project = Model;
		// Only selected items that are ISceneNode<Vector3> are copied; others are dropped.
		var selectedNodes = project.SelectedItems.OfType<ISceneNode<Vector3>>().ToArray();

		_clipboardService.Clipboard = new ClipboardData(project, selectedNodes);

		ClipboardCopy?.Invoke(this, EventArgs.Empty);
	}

	bool OnCanClipboardPaste()
	{
		return !TypeHelper.IsNull(_clipboardService.Clipboard) && !IsManipulatingOn;
	}

	void OnClipboardPaste()
	{
		// The flag tells DoClipboardPaste whether the pasted nodes are then dragged.
		DoClipboardPaste(false);
	}

	void OnClipboardPasteAndDrag()
	{
		DoClipboardPaste(true);
	}
}
