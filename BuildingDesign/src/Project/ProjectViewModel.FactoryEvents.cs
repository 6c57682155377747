/*
 * Sets up the project view model's interaction layer. This covers a selector that filters hits by
 * semantic visibility, a service collection that active plugins can extend, camera updates driven
 * by the trackball, and the handlers that run when a scene node factory is enabled, disabled,
 * finished or canceled. Enabling a factory disables the other observers and saves their IsEnabled
 * values in the modelling helper's value store. Disabling the factory pops those values back.
 * Finished nodes get an illumination material and may be moved into the room that contains them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using static LorsaRa.Common.Actions.ActionStack;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Animations;
using LorsaRa.Modelling.Scene.Animations.D3;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.WorkingPlane;
using LorsaRa.Modelling.WorkingPlane.D3;
using BuildingDesign.Building;
using BuildingDesign.Building.Factories;
using BuildingDesign.CAD;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.Computations.Summary.Validation;
using BuildingDesign.Plugin;
using BuildingDesign.Room;
using BuildingDesign.Room.Factories;
using BuildingDesign.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using WW.Cad.IO;
using static BuildingDesign.Helper;
using Binding = System.Windows.Data.Binding;
using Colors = LorsaRa.Common.Colors;
using Random = System.Random;
using RenderWindow = LorsaRa.Modelling.Scene.RenderWindow<LorsaRa.Math.LinearAlgebra.Vector3>;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Selector = LorsaRa.Modelling.Scene.D3.Selector;
using Vector2 = LorsaRa.Math.LinearAlgebra.Vector2;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

namespace BuildingDesign.Project
{
	public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener
	{
		/// <summary>
		/// Builds a selector whose hovered fill is translucent green and whose selected fill is
		/// translucent blue, and registers it as a manipulator.
		/// </summary>
		private void InitSelector()
		{
			var activeFill = new SurfaceMaterial<Vector2>(SurfaceModes.Fill, new ColorBrush(Colors.Colors.Green, 0.3, true),
			                                              surfaceMeshParameters: Helper.SurfaceMeshParametes2D,
			                                              curveMaterial: new CurveMaterial<Vector2>(1, new ColorBrush(Colors.Colors.Green), meshParameters: Helper.SurfaceMeshParametes2D));
			var selectedFill = new SurfaceMaterial<Vector2>(SurfaceModes.Fill, new ColorBrush(Colors.Colors.Blue, 0.3, true),
			                                                surfaceMeshParameters: Helper.SurfaceMeshParametes2D,
			                                                curveMaterial: new CurveMaterial<Vector2>(1, new ColorBrush(Colors.Colors.Blue), meshParameters: Helper.SurfaceMeshParametes2D));

			Selector selector = new Selector(activeFill, selectedFill) { HitTestOnlyIncomingNormal = true };
			selector.EnableBoxSelection = true;
			selector.IsEnabled = true;
			selector.SceneNodePredicate = intersectable =>
			{
				// The property pattern is a null check. A null node skips this block and is
				// accepted.
				if (intersectable is { } sceneNode)
				{
					var semantic = Helper.Semantic(sceneNode);
					if (!string.IsNullOrEmpty(semantic))
						return !_hiddenSemantics.Contains(semantic) && IsFillVisible(sceneNode);
				}

				// Nodes without a semantic are always selectable. Nodes with a semantic are
				// selectable only if that semantic is not hidden and the node's fill is visible.
				return true;
			};
			selector.SceneNodeIndexGetter = GetNodeSelectionIndex;
			selector.MinDepthDifference   = 0.001;

			selector.HitTestTolerance = 0.0001;
			AddManipulator(selector);
		}


		private void InitServices()
		{
			ServiceCollection = new ServiceCollection();
			ServiceCollection.AddTransient<INodeValidationService, NodeValidationService>();
			
			foreach (IPlugin plugin in Helper.ActivePlugins(Model))
			{
				plugin.InitServices(ServiceCollection);
			}

			// This must run after the plugin loop so that registrations added by plugins reach the
			// provider.
			RebuildServiceProvider();
		}
		
		private void OnTrackballTransformChanged(object sender, EventArgs e)
		{
			var window = SceneEditor.CurrentRenderWindow;
			if (window is null)
				return;

			var   camera    = window.SceneViewer.Camera;
			// The inverse of the trackball transform is what gets applied to the camera. All
			// camera changes happen inside the action stack's Suppress scope.
			var   transform = _trackball.Transform.Inverse;
			using (Model.ActionStack.Suppress())
			{
				if (_trackball.ActiveMode == TrackballModes.Animated)
				{
					var cameraM      = _animationManager.GetObjectAnimation<SceneNodeTransformationAnimation>(camera);
					if (cameraM != null)
					{
						// An animation is already running, so the new step is appended to its
						// pending target rather than to the camera's current pose. It then
						// restarts from the current pose, so quick successive moves accumulate
						// instead of being lost.
						transform.Append(cameraM.TransformationAnimation.TargetValue);
						cameraM.Reset(camera.Transformation.ToMatrixD3(), transform);
					}
					else
					{
						transform.Append(camera.Transformation.ToMatrixD3());
						// With no running animation, the target is built from the current camera
						// transformation and a new animation with a duration value of 300 is
						// started.
						_animationManager.AddAnimation(new SceneNodeTransformationAnimation(camera, transform, 300));
					}
				}
				else
				{
					// Non-animated mode applies the transform at once. A camera with no
					// transformation simply takes the transform itself.
					if (camera.Transformation != null)
						camera.Transformation = camera.Transformation.Prepend(transform);
					else
						camera.Transformation = transform;
				}
			}
		}

		private void ZoomCameraDepth()
		{
			var window = SceneEditor?.CurrentRenderWindow;
			var box    = GetBoundingBoxForDepthZoom();
			// Nothing happens when there is no render window or no bounding box to fit.
			if (window is not null && box is not null)
				window.SceneViewer.Zoom(box, SizeModes3D.ZNear, window.Host.AspectRatio);
		}

		private void GenerateOpeningGlassAndFrameGeometriesWhenTransactionEnds(ISceneNode<Vector3> opening)
		{
			if (Model is null)
				return;

			if (Model.ActionStack.IsUndoInProgress())
			{
				// While an undo is running, the opening is queued and regenerated in
				// OnUndoOrRedoCompleted. Removing the handler before adding it keeps a single
				// subscription even when several openings are queued during the same undo.
				_openingsToRegenerate.Add(opening);
				Model.ActionStack.UndoCompleted -= OnUndoOrRedoCompleted;
				Model.ActionStack.UndoCompleted += OnUndoOrRedoCompleted;
			}
			else if (Model.ActionStack.IsRedoInProgress())
			{
				_openingsToRegenerate.Add(opening);
				Model.ActionStack.RedoCompleted -= OnUndoOrRedoCompleted;
				Model.ActionStack.RedoCompleted += OnUndoOrRedoCompleted;
			}
			else
			{
				// Outside undo and redo, geometry is regenerated at once for the opening and every
				// geometry node beneath it, and its view is queued for recreation.
				GenerateOpeningGlassAndFrameGeometries(LorsaRa.Common.Collections.Helper.ThisAndAllChildren(opening).OfType<IGeometryNode>().ToList());
				SceneEditor?.CurrentRenderWindow?.SceneViewer?.EnqueViewRecreation(opening);
			}
		}

		private void OnSnapperPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Snapper.IsEnabled))
			{
				// The snapper and the first 3D selector among the observers are kept mutually
				// exclusive. Enabling snapping disables selection, and disabling it re-enables
				// selection.
				var slRefreshBehavior = _observers.OfType<Selector<Vector3>>().FirstOrDefault();
				if (slRefreshBehavior != null && sender is Snapper s)
					slRefreshBehavior.IsEnabled = !s.IsEnabled;
			}
		}


		private void DisableOtherObservers(ObserverBase<Vector3> observer)
		{
			// The flag stays true only while this loop toggles observers, marking these IsEnabled
			// changes as internal.
			_skipManipulatorPropertyChange = true;
			foreach (var o in Observers)
			{
				// The trackball and the snapper are never disabled here. Only observers that are
				// currently enabled are saved and turned off, under a key formed from the
				// observer's string.
				if (o != observer && o is not (Trackball or LorsaRa.Modelling.Scene.D3.Snapper) && o.IsEnabled)
				{
					_sceneEditor.ModellingHelper.PushValue($"{o}.IsEnabled", o.IsEnabled);
					o.IsEnabled = false;
				}
			}
			_skipManipulatorPropertyChange = false;
		}

		private void PopIsEnabledOnObservers(ObserverBase<Vector3> observer)
		{
			_skipManipulatorPropertyChange = true;
			foreach (var o in Observers)
			{
				// TryPopValue fails for observers that were not saved by DisableOtherObservers, so
				// those keep their current state.
				if (o != observer && o is not (Trackball or LorsaRa.Modelling.Scene.D3.Snapper) && _sceneEditor.ModellingHelper.TryPopValue<bool>($"{o}.IsEnabled", out var v))
				{
					o.IsEnabled = v;
				}
			}
			_skipManipulatorPropertyChange = false;
		}

		private void OnFactoryModellingCanceled(object sender, EventArgs e)
		{
			if (_factoryAction != null)
			{
				// The pending factory action is discarded and the field cleared, so that later
				// disposal in OnNodeFactoryPropertyChanged finds nothing.
				_factoryAction.Discard();
				_factoryAction = null;
			}
		}

		private void OnFactoryModellingFinished(object sender, EventArgs e)
		{
			if (sender is not SceneNodeFactory<Vector3> factory)
				return;

			if (factory.EditedNode is not IGeometryNode<Vector3> node)
				return;

			if (node.Geometry is Polygon p)
			{
				// Il prompt è capace di generare delle forme con gli ultimi due punti coincidenti
				Helper.SanitizePolygon(p.Points);
			}

			// This replaces whatever material the factory assigned, for every finished geometry
			// node.
			node.Material = Helper.CreateGeneralObjectIlluminationMaterial();

			// Let's check that the node hasn't been generated in an LT. If so we shouldn't assume it will fit correctly into the room and move it around.
			if (!LorsaRa.Modelling.Scene.Nodes.Helper.IsGenerated(node) && node is not GridNodeOnSurfaceInRoomFactory)
			{
				TryMoveNodeToProperRoom(node);
			}
		}

		private void TryMoveNodeToProperRoom(ISceneNode<Vector3> node)
		{
			// Tutti i tipi di nodi vanno spostati all'interno delle room corrette. È il caso dell'aggiunta di Furniture
			// alla Building 
			
			// Get closed room and its parent
			_roomLookupService.FindSpatialRoomParent(node, out var closedRoom, out var parentRoom);

			// The node is moved only when both the enclosing room and its parent are found.
			if(closedRoom != null && parentRoom is not null)
			{
				// Compensate the transformation of the sceneNodeParent and fix the floor level misalignments
				var nodeToChange = node;

				if(node is GridNodeOnSurfaceFactory pointOnSurfaceFactory)
				{
					// For a grid-on-surface factory, the transformation applies to its surface
					// node, but the factory node itself is the one reparented.
					nodeToChange = pointOnSurfaceFactory.SurfaceNode;
				}

				if (nodeToChange is not null)
				{
					// The closed room's global transformation is applied, then the parent room's
					// inverse, so the node keeps its world position under the new parent. For
					// example, if the closed room is raised by 3 and the parent by 1, a local
					// height of 0 becomes 3 and then 2, which is still world height 3.
					if (closedRoom.GlobalTransformation != null)
						nodeToChange.Transform(closedRoom.GlobalTransformation);
					if (parentRoom.GlobalTransformation != null)
						nodeToChange.Transform(parentRoom.InverseGlobalTransformation);
				}
				// Transfer the node to the other room
				node.RemoveFromParent();
					parentRoom.Children.Add(node);

				// The user is told which node moved from which room to which, and the message
				// clears after a delay.
				var message = string.Format(Properties.Resources.NodeParentFixed, node.Name, closedRoom.Name, parentRoom.Name);

				ManipulatorMessage = message;
				ClearMessageAfterWhile();
			}
		}

		private void OnNodeFactoryPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var factory = sender as SceneNodeFactory<Vector3>;

			if (e.PropertyName == nameof(SceneNodeFactory<Vector3>.IsEnabled))
			{
				// When this factory's IsEnabled changes, the manipulating state follows it.
				IsManipulatingOn = factory.IsEnabled;

				if (factory.IsEnabled)
				{
					ActiveFactory = factory;
					DisableOtherObservers(factory);
					// The snapper's ignored nodes are cleared. Extra snap lines are then generated
					// according to whether the edited node's interactive factory property holds a
					// room factory or a building factory.
					Snapper.Settings.IgnoredNodes.Clear();

					var p = factory.EditedNode.Value<object>(BuildingDesign.Helper.InteractiveFactoryProperty);
					if (p is BuildingDesign.Room.Factories.InteractiveFactory)
						GenerateRoomLineSnapNodes();
					else if (p is BuildingDesign.Building.Factories.InteractiveFactory)
						GenerateBuildingLineSnapNodes();
				}
				else
				{
					// Any pending factory action is disposed. ActiveFactory is cleared only if it
					// still points to this factory, so another factory that became active in the
					// meantime is not cleared.
					LorsaRa.Common.Helper.DisposeAndClear(ref _factoryAction);
					if (ActiveFactory == factory)
						ActiveFactory = null;
					PopIsEnabledOnObservers(factory);
					UpdateManipulationNodes();
				}

				UpdateEnabledSnapTypes();
			}
			else if (e.PropertyName == nameof(SceneNodeFactory<Vector3>.EditedNode) )
			{
				// A change of edited node triggers a delayed regeneration of dimensions.
				RegenerateDimensionsAfterWhile();
			}
		}

		private void SetWorkingPlaneTransformationFromFactoryManipulationNode(ISceneNode<Vector3> sceneNode, ISceneNode<Vector3> manipulationPoint, bool setMaxDistanceFromWorkingPlane)
		{
			// Snapping is projected onto the working plane for the whole drag.
			_snapper.ProjectOnWorkingPlane = true;
			
			if (sceneNode is GridNodeOnSurfaceFactory pointOnSurfaceFactory)
			{
				sceneNode = pointOnSurfaceFactory.SurfaceNode;
			}

			Vector3 constraint = LorsaRa.Modelling.Scene.Nodes.Helper.ManipulationPointMoveConstraint(manipulationPoint);

			if (constraint.IsZero)
			{
				// When the manipulation point has no move constraint, the working plane is derived
				// from the point and node. If requested, the snapper's maximum distance from that
				// plane is saved and set to 0.
				DoSetWorkingPlaneTransformation(GetWorkingPlaneTransformationFromManipulationPoint(sceneNode, manipulationPoint));
				if (setMaxDistanceFromWorkingPlane)
				{
					_sceneEditor.ModellingHelper.PushValue("MaxDistanceFromWorkingPlane", _snapper.MaxDistanceFromWorkingPlane);
					_snapper.MaxDistanceFromWorkingPlane = 0;
				}
			}
			else
			{
				// For a constrained point, the current working plane and the node hit-test setting
				// are saved under these keys before being replaced.
				_sceneEditor.ModellingHelper.PushValue("OrthoWallWorkingPlane", _sceneEditor.WorkingPlane);
				_sceneEditor.ModellingHelper.PushValue("HitTestSceneNodes", _snapper.Settings.HitTestSceneNodes);
				_snapper.Settings.HitTestSceneNodes = false;

				// The new working plane is a trunk line through the point's global offset along
				// the constraint direction, which limits the drag to that axis.
				var line = new LorsaRa.Modelling.WorkingPlane.D3.Line(manipulationPoint.GlobalTransformation.ToMatrixD3().Offset, constraint, LineTypes.Trunk);
				var wp   = new WorkingPlane(line) { Material = Helper.CreateLineWorkingPlaneMaterial() };

				ModifyWorkingPlane(() => _sceneEditor.WorkingPlane = wp);
			}
		}
	}
}
