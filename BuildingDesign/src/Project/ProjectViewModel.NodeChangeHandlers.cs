/*
 * Schedules and runs follow-up work when the project scene changes. Dimension regeneration and
 * overlay updates are debounced: each call cancels the wait still pending from the previous call,
 * so only the latest call does the work. Property-change handlers for scene nodes, levels, room
 * parts, evaluated point groups and DXF nodes turn relevant changes into deferred building
 * regeneration or opening geometry generation, keyed by property name. One-shot handlers for
 * mouse-up, transaction end, undo/redo and wizard completion unsubscribe themselves before acting.
 * The class also decides when the cursor is projected onto the working plane, and registers
 * computation and view-mode toggle commands so that each command id is added only once.
 */
using LorsaRa.Common;
using static LorsaRa.Common.Actions.ActionStack;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.WPF;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Opening;
using BuildingDesign.Project.Tree;
using BuildingDesign.Project.ViewMode;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using ViewModeItem = BuildingDesign.Project.ViewMode.ViewModeItem<LorsaRa.Math.LinearAlgebra.Vector3>;

namespace BuildingDesign.Project
{
	public partial class ProjectViewModel : LorsaRa.Common.MVVM.SimpleViewModelBase<Project>, IWeakEventListener
	{
		/// <summary>
		/// Debounce: calls arriving within DimensionsRegenerationDelay cancel each other's wait.
		/// For example, with a 300 ms delay and calls at 0 ms and 100 ms, the first wait is
		/// cancelled and returns, and the second call regenerates at about 400 ms.
		/// </summary>
		private async void RegenerateDimensionsAfterWhile()
		{
			RegisterChangesForNodesWithDimensions(false);

			// Dimensions are shown for exactly one selected node, so any other selection count
			// clears them and schedules nothing.
			if (SceneEditor!.SceneManager.SelectedNodes.Count != 1)
			{
				SceneEditor.DimensionHelper?.Clear();
				return;
			}

			WillRegenerateDimensions = true;

			if (_dimensionsCancellationTokenSource is not null)
			{
				// Cancelling makes the earlier call's pending Task.Delay throw, so that call
				// leaves through the OperationCanceledException branch. Clearing the field lets
				// this call install its own source.
				_dimensionsCancellationTokenSource.Cancel();
				LorsaRa.Common.Helper.DisposeAndClear(ref _dimensionsCancellationTokenSource);
			}

			CancelOverlayUpdate();

			// With a delay of zero or less, no token source is created and regeneration runs at
			// once.
			if (DimensionsRegenerationDelay > 0)
			{
				_dimensionsCancellationTokenSource = new();

				try
				{
					await Task.Delay(DimensionsRegenerationDelay, _dimensionsCancellationTokenSource.Token);
				}
				catch (Exception exception)
				{
					// Only cancellation ends the method here; if the delay fails in any other way,
					// regeneration still proceeds.
					if (exception is OperationCanceledException)
					{
						return;
					}
				}
			}

			RegenerateDimensions();
			// The field is cleared after use, so the next call finds null and has nothing to
			// cancel.
			LorsaRa.Common.Helper.DisposeAndClear(ref _dimensionsCancellationTokenSource);
		}

		/// <summary>
		/// Uses the same debounce as dimensions, but creates a token source even when
		/// OverlayUpdateDelay is zero. That source is disposed right after the update.
		/// </summary>
		private async void UpdateOverlayAfterWhile()
		{
			if (_overlayUpdateCancellationTokenSource is not null)
			{
				_overlayUpdateCancellationTokenSource.Cancel();
				LorsaRa.Common.Helper.DisposeAndClear(ref _overlayUpdateCancellationTokenSource);
			}

			_overlayUpdateCancellationTokenSource = new();
			WillUpdateOverlay = true;

			if (OverlayUpdateDelay > 0)
			{
				try
				{
					await Task.Delay(OverlayUpdateDelay, _overlayUpdateCancellationTokenSource.Token);
				}
				catch (Exception exception)
				{
					if (exception is OperationCanceledException)
					{
						return;
					}
				}
			}

			// Skipped when there is no scene editor, but the token source is still disposed.
			_sceneEditor?.UpdateOverlay();
			LorsaRa.Common.Helper.DisposeAndClear(ref _overlayUpdateCancellationTokenSource);
		}

		/// <summary>
		/// With the translator enabled, projection is used unless every translated node is an
		/// evaluated point. Without the translator, it depends on the camera: a top orthographic
		/// view projects, and otherwise the first enabled observer that is a rotator or a
		/// measurement decides.
		/// </summary>
		private bool ShouldProjectOnWorkingPlane(ICameraNode<LorsaRa.Math.LinearAlgebra.Vector3>? camera)
		{
			if (Translator!.IsEnabled)
			{
				if (Translator.TranslatedNodes is not null)
				{
					// All returns true for an empty collection, so an empty TranslatedNodes list
					// also disables projection.
					if (Translator.TranslatedNodes.All(n => n.Semantic() == "EvaluatedPoint"))
					{
						return false;
					}
				}

				return true;
			}
			else
			{
				// When no camera is passed, the current render window's camera is used; if there
				// is none, no projection happens.
				camera ??= _sceneEditor?.CurrentRenderWindow?.SceneViewer?.Camera;

				if (camera is null)
				{
					return false;
				}

				if (camera.IsOrthoCameraTopView())
				{
					return true;
				}

				foreach (var observer in Observers!)
				{
					if (observer.IsEnabled)
					{
						if (observer is Rotator)
						{
							return true;
						}

						if (observer is AngleMeasurement || observer is LorsaRa.Modelling.Scene.D3.DistanceMeasurement)
						{
							// Returns at the first enabled measurement, so observers after it are
							// never examined; measurements project only with an orthographic
							// camera.
							return camera is OrthographicCameraNode ? true : false;
						}
					}
				}

				return false;
			}
		}

		private void EnsureRenderingOffset()
		{
			BuildingDesign.Helper.EnsureRenderingOffset(_sceneEditor?.Scene, _sceneEditor?.CurrentRenderWindow?.SceneViewer);
		}

		private void ProjectCursorPositionToWorkingPlane()
		{
			// Replaces the cursor's world position with its projection onto the editor's working
			// plane; the scene editor must be set.
			_sceneEditor!.CursorPositionInWorld = LorsaRa.Modelling.Scene.D3.Snapper.DoProjectOnWorkingPlane(_sceneEditor.WorkingPlane, _sceneEditor.CursorPositionInWorld);
		}

		/// <summary>
		/// Adds one command per computation method, using the method id as the command id. Ids that
		/// already exist are skipped, so repeated calls add no duplicates.
		/// </summary>
		private void AddComputationCommands()
		{
			if (LightCalculator is null) return;

			foreach (var method in LightCalculator.ComputationMethods)
			{
				if (Commands.FirstOrDefault(method.Id) is null)
				{
					// The lambda captures the loop variable, so each command computes its own
					// method.
					Commands.Add(async () => { await OnComputeMethod(method.Id); }, null, method.Id, method.Name);
				}
			}
		}

		/// <summary>
		/// Combines regular and additional view mode items and registers a command for each, with
		/// id "Toggle_" plus the item id. Existing ids are skipped.
		/// </summary>
		private void AddToggleViewModeItemsCommands()
		{
			var viewMode3D = Model?.ViewMode3D();

			if (viewMode3D is null) return;

			var vmItems = ((IEnumerable<ViewModeItem>)viewMode3D.ViewModeItems).Concat(viewMode3D.AdditionalViewModeItems);
			if (vmItems is null) return;

			foreach (var viewModeItem in vmItems)
			{
				string commandId = "Toggle_" + viewModeItem.Id;

				if (Commands.FirstOrDefault(commandId) is null)
				{
					Commands.Add(() => { OnToggleViewModeItem(viewModeItem.Id); }, null, commandId, viewModeItem.Name);
				}
			}
		}

		/// <summary>
		/// An additional item has its IsEnabled flag flipped, while a regular item is passed to
		/// SetEnabledItem rather than flipped. An id found in both lists gets both actions, and an
		/// unknown id does nothing.
		/// </summary>
		private void OnToggleViewModeItem(string id)
		{
			var viewMode3D = Model?.ViewMode3D();

			if (viewMode3D is null) return;

			//toggle additional view mode item, if any
			int index = viewMode3D.AdditionalViewModeItems.IndexOf(i => i.Id == id);

			if (index >= 0)
			{
				viewMode3D.AdditionalViewModeItems[index].IsEnabled = !viewMode3D.AdditionalViewModeItems[index].IsEnabled;
			}

			//toggle view mode item, if any
			index = viewMode3D.ViewModeItems.IndexOf(i => i.Id == id);

			if (index >= 0)
			{
				viewMode3D.SetEnabledItem(viewMode3D.ViewModeItems[index].Id);
			}
		}

		/// <summary>
		/// Builds a temporary summary view model, regenerates its results page, turns off reopening
		/// after computation, runs the "ComputeMethod_" command for the method, then clears the
		/// temporary view model.
		/// </summary>
		private async Task OnComputeMethod(string methodId)
		{
			var vm = new Computations.Summary.ViewModel(this) { Model = Model };
			var resultsVM = vm.PageViewModels.OfType<Computations.Summary.Results.ViewModel>().FirstOrDefault();
			await resultsVM.RegenerateAsync();
			resultsVM.OpenAgainAfterComputationIsDone = false;
			string commandId = "ComputeMethod_" + methodId;
			resultsVM.ExecuteCommand(commandId, commandId);
			vm.Clear();
		}

		/// <summary>
		/// Forwards to the tree view model's command of the same name; the tree view model must be
		/// set.
		/// </summary>
		private void OnClear()
		{
			TreeViewModel!.ExecuteCommand("Clear");
		}

		private void OnSearch()
		{
			TreeViewModel!.ExecuteCommand("Search");
		}

		private void OnHideMessages()
		{
			BuildingDesignInitialization.Instance.WelcomePage.ExecuteCommand("SetMessagesDateTime");
		}

		/// <summary>
		/// Only a change of IsEnabled to false detaches this handler and disposes the pending
		/// factory action; other property changes while disabled are ignored.
		/// </summary>
		private void OnAddPointFactoryPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			var factory = sender as SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3>;

			if (!factory.IsEnabled)
			{
				if (e.SinglePropertyName() == "IsEnabled")
				{
					factory.PropertyChanged -= OnAddPointFactoryPropertyChanged;
					LorsaRa.Common.Helper.DisposeAndClear(ref _factoryAction);
				}
			}
		}

		/// <summary>
		/// Replaces a cuboid geometry node with an extruded polygon node in the same parent slot
		/// and selects it. The base polygon is the cuboid's first four transformed corners and the
		/// height is twice the half-height, so a half-height of 1.5 gives an extrusion of 3. The
		/// factory is read from the first root child that is a factory manipulation node.
		/// </summary>
		private ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> ConvertNode(ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> manipulationNode, ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> node, out SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3>? factory)
		{
			var geometryNode = node as IGeometryNode<LorsaRa.Math.LinearAlgebra.Vector3>;
			var cuboid = geometryNode.Geometry as Cuboid;
			var extrudedVectorNode = new GeometryNode<ExtrudedGeometryVector>
			(
				new ExtrudedGeometryVector
				(
					new Polygon(cuboid.TransformedCorners.Take(4).ToArray()),
					cuboid.HalfSize.Height * 2
				),
				geometryNode.Material
			);
			//copy dynamic properties, e.g. levelProperty
			node.DP.CopyTo(extrudedVectorNode.DP);
			extrudedVectorNode.Name = node.Name;
			extrudedVectorNode.Description = node.Description;
			extrudedVectorNode.Tag = node.Tag;
			extrudedVectorNode.Transformation = node.Transformation;

			//replace node with extrudedVectorNode
			var index = node.Parent.Children.IndexOf(node);
			// Writing to the same index keeps the sibling order.
			node.Parent.Children[index] = extrudedVectorNode;
			Model.SelectedItems.SetFrom(extrudedVectorNode);
			node = extrudedVectorNode;

			//for add point command			
			manipulationNode = SceneManager.Root.Children.FirstOrDefault(n => n.IsFactoryManipulationNode());
			factory = manipulationNode.Value<SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3>>(SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3>.SceneNodeFactoryProperty);

			return node;
		}

		/// <summary>
		/// Events without a single property name are treated as nested changes and dispatched on
		/// the parent property name. Direct changes are dispatched on the property name itself.
		/// </summary>
		private void OnSceneNodePropertyChanged(ProjectViewModel projectViewModel, ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode, PropertyChangedEventArgs e)
		{
			var singlePropertyName = e.SinglePropertyName();

			if (singlePropertyName is null)
			{
				var subPropertyArguments = (SubPropertyChangedEventArgs)e;

				switch (subPropertyArguments.ParentPropertyName)
				{
					case "Geometry":
					case "Roof":
						RegenerateBuildingAfterTransactionEnds(sceneNode, sceneNode.Building());
						break;
					case nameof(SceneNode<LorsaRa.Math.LinearAlgebra.Vector3>.Children):
						// A change in a room's children does not regenerate its building.
						if (sceneNode.Semantic() != "Room")
						{
							RegenerateBuildingAfterTransactionEnds(sceneNode, sceneNode.Building());
						}
						break;
					case string parentPropertyName when parentPropertyName == BuildingDesign.Opening.Helper.LiningAnglesConfigurationProperty.Name:
						RegenerateBuildingAfterTransactionEnds(sceneNode, sceneNode.Building());
						break;
					case "OpeningFrame":
						GenerateOpeningGlassAndFrameGeometriesWhenTransactionEnds(sceneNode);
						break;
					case "Template":
						if (subPropertyArguments.Arguments.SinglePropertyName() == "OpeningFrame")
						{
							// A nested OpeningFrame change on a factory's template first ensures
							// the template's frame material, then schedules glass and frame
							// generation.
							EnsureFrameMaterial((sceneNode as LorsaRa.Modelling.Scene.Nodes.Factories.SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3>).Template);
							GenerateOpeningGlassAndFrameGeometriesWhenTransactionEnds(sceneNode);
						}
						break;
				}
			}
			else
			{
				switch (singlePropertyName)
				{
					case "IsEnabledInStructure":
					case "Transformation":
					case string propertyName when propertyName == BuildingDesign.Opening.Helper.LiningAnglesConfigurationProperty.Name
						|| propertyName == BuildingDesign.Opening.Helper.LiningDirectionProperty.Name
						|| propertyName == BuildingDesign.Opening.Helper.GlassToParapetDistanceProperty.Name:
						RegenerateBuildingAfterTransactionEnds(sceneNode, sceneNode.Building());
						break;
					case "Parent":
						// Only the building the node left is scheduled here, found through the old
						// parent carried in the event.
						if (((LorsaRa.Common.Events.PropertyChangedEventArgs)e).OldValue is ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> oldParent)
						{
							RegenerateBuildingAfterTransactionEnds(oldParent, oldParent.Building());
						}
						break;
					case "OpeningFrame":
						GenerateOpeningGlassAndFrameGeometriesWhenTransactionEnds(sceneNode);
						break;
				}
			}
		}

		/// <summary>
		/// Passes null as the node, so the level's whole building is scheduled.
		/// </summary>
		private void OnLevelPropertyChanged(ProjectViewModel projectViewModel, ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode, PropertyChangedEventArgs e)
		{
			switch (e.SinglePropertyName())
			{
				case "IsEnabledInStructure":
				case "Transformation":
					RegenerateBuildingAfterTransactionEnds(null, sceneNode.Building());
					break;
			}
		}

		/// <summary>
		/// Room parts react to IsEnabled rather than IsEnabledInStructure.
		/// </summary>
		private void OnRoomPartPropertyChanged(ProjectViewModel projectViewModel, ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode, PropertyChangedEventArgs e)
		{
			switch (e.SinglePropertyName())
			{
				case "IsEnabled":
				case "Transformation":
					RegenerateBuildingAfterTransactionEnds(null, sceneNode.Building());
					break;
			}
		}

		private void OnEvaluatedPointsGroupPropertyChanged(ProjectViewModel projectViewModel, ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode, PropertyChangedEventArgs e)
		{
			switch (e.SinglePropertyName())
			{
				case "IsEnabled":
				case "ObservedValue":
					RegenerateResultsOverviewAfterWhile();
					break;
				case null:
					var subArguments = e.SubArguments();

					if (subArguments.SinglePropertyName() == "NeedsUpdate")
					{
						// Refreshes when NeedsUpdate becomes false, or when it becomes true while
						// the overview already has items. A true value with an empty overview is
						// ignored.
						if (!(bool)((LorsaRa.Common.Events.PropertyChangedEventArgs)subArguments).NewValue || !ResultsOverviewViewModel.Items.IsNullOrEmpty())
						{
							RegenerateResultsOverviewAfterWhile();
						}
					}
					break;
			}
		}

		/// <summary>
		/// A DrawingUnits change re-imports the drawing from the path held in Tag, with the same
		/// transformation and the new units. On success, the new node replaces the old one at the
		/// same index inside a transaction begun from the last action. On failure, the old units
		/// are restored, the last undo action is removed and the selection is cleared.
		/// </summary>
		private void OnDXFNodePropertyChanged(ProjectViewModel projectViewModel, ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode, PropertyChangedEventArgs e)
		{
			if (e.SinglePropertyName() == "DrawingUnits")
			{
				var propertyChangedEventArgs = e as LorsaRa.Common.Events.PropertyChangedEventArgs;

				if (propertyChangedEventArgs is not null)
				{
					var requestForTableRow = CreateColorFactory();
					var dxfNode = _cadDrawingService.ImportCADDrawing(sceneNode.Tag as string, sceneNode.Transformation, requestForTableRow, sceneNode.Value<WW.Cad.Model.DrawingUnits>(BuildingDesign.Helper.DrawingUnitsProperty));

					if (dxfNode is not null)
					{
						using (Model.ActionStack.BeginTransactionFromLastAction())
						{
							var index = sceneNode.Parent.Children.IndexOf(sceneNode);
							sceneNode.Parent.Children[index] = dxfNode;
							OnNodeCreated(dxfNode);

							SceneEditor.SceneManager.SelectedNodes.SetFrom(dxfNode);
						}
					}
					else
					{
						sceneNode.DP.SetValueFast(BuildingDesign.Helper.DrawingUnitsProperty, (WW.Cad.Model.DrawingUnits)propertyChangedEventArgs.OldValue);
						Model.ActionStack.RemoveLastUndoAction();
						SceneEditor.SceneManager.SelectedNodes.Clear();
					}
				}
			}
		}

		/// <summary>
		/// A pasted grid factory is configured from the evaluated points group settings stored in
		/// application settings.
		/// </summary>
		private void OnNotePastedWhenMultiselect(object? arg1, SceneNodePastedEventArgs? arg2)
		{
			if (arg2?.PastedNode is GridNodeOnSurfaceFactory gridNodeOnSurfaceFactory)
			{
				var configurationData = LorsaRa.Common.ApplicationSettings.Instance.GetValue<ConfigurationData>(BuildingDesign.Helper.EvaluatedPointsGroupConfigurationProperty);
				BuildingDesign.EvaluatedPointsGroups.Helper.Configure(gridNodeOnSurfaceFactory, configurationData);
			}
		}

		/// <summary>
		/// Unsubscribes before acting, so each subscription triggers building regeneration only
		/// once.
		/// </summary>
		private void OnSceneEditorMouseLeftButtonUp(object? sender, EventArgs e)
		{
			SceneEditor.SceneViewerMouseLeftButtonUp -= OnSceneEditorMouseLeftButtonUp;
			RegenerateBuildingsToRegenerate();
		}

		private void OnTransactionEnd(object? sender, EventArgs e)
		{
			Model.ActionStack.TransactionEnd -= OnTransactionEnd;
			RegenerateBuildingsToRegenerate();
		}

		/// <summary>
		/// Both undo and redo subscriptions are removed together. Besides the buildings, each
		/// opening queued for regeneration gets its glass and frame geometry rebuilt and its view
		/// recreated.
		/// </summary>
		private void OnUndoOrRedoCompleted(object? sender, EventArgs e)
		{
			Model.ActionStack.UndoCompleted -= OnUndoOrRedoCompleted;
			Model.ActionStack.RedoCompleted -= OnUndoOrRedoCompleted;
			RegenerateBuildingsToRegenerate();

			foreach (var openingNode in _openingsToRegenerate)
			{
				GenerateOpeningGlassAndFrameGeometries(openingNode.ThisAndAllChildren().OfType<IGeometryNode>().ToList());
				SceneEditor?.CurrentRenderWindow?.SceneViewer?.EnqueViewRecreation(openingNode);
			}
		}

		/// <summary>
		/// Stop followed by Start restarts the timer's interval, so a burst of changes refreshes
		/// the properties control once. A nested OpeningFrame change always restarts it; a nested
		/// Template change does so only when its inner arguments qualify.
		/// </summary>
		private void OnSelectedSceneNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (RegeneratePropertiesControl(e))
			{
				_propertiesControlValueTimer.Stop();
				_propertiesControlValueTimer.Start();
			}
			else if (e is SubPropertyChangedEventArgs subPropertyChangedEventArgs)
			{
				switch (subPropertyChangedEventArgs.ParentPropertyName)
				{
					case "OpeningFrame":
					case "Template" when RegeneratePropertiesControl(subPropertyChangedEventArgs.Arguments):
						_propertiesControlValueTimer.Stop();
						_propertiesControlValueTimer.Start();
						break;
				}
			}
		}

		/// <summary>
		/// Unsubscribes, then ends the open action stack transaction if there is a model and an
		/// action stack.
		/// </summary>
		private void OnWizardFinished(object sender, WizardEventArgs e)
		{
			WizardFinished -= OnWizardFinished;
			Model?.ActionStack?.EndTransaction();
		}

		/// <summary>
		/// Moves the PropertyChanged subscription from the old area to the new one.
		/// CurrentRoomOrArea prefers the current room and falls back to the area.
		/// </summary>
		private void OnCurrentAreaChanged(ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>? oldValue, ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>? newValue)
		{
			if (oldValue is not null)
			{
				oldValue.PropertyChanged -= OnCurrentAreaPropertyChanged;
			}

			if (newValue is not null)
			{
				newValue.PropertyChanged += OnCurrentAreaPropertyChanged;
			}

			var currentRoomOrArea = CurrentRoom;
			CurrentRoomOrArea = currentRoomOrArea ?? CurrentArea;
			//update axis node when area has changed
			PlaceAxisNode(null, null);
			//if project opens, trackball should be centered according to area, not scene (save from last closing)
			ResetTrackball();
		}
	}
}
