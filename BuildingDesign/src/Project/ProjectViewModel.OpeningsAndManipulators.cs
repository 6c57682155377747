/*
 * Covers placing openings on walls, turning each drawn planar opening into an extruded opening
 * node, deciding when manipulator commands may run, and switching the current view between
 * perspective and orthographic projection. OnAddOpening turns on the semantic selector. When the
 * selector turns itself off with a wall selected, it hooks the opening factory, saves the snap
 * predicate and AddNodeToEditor on the ModellingHelper stack, and limits snapping to that wall.
 * Each drawn node opens an undo transaction, ModellingFinished converts the node and closes the
 * transaction, and disabling the factory restores the saved values. The camera switches share
 * _cameraZoomBoundingBox, which SetOrthoCamera fills and DoSethOrthoCamera uses once and clears.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Common.Qualities;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Animations;
using LorsaRa.Modelling.Scene.Animations.D3;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using BuildingDesign.Computations;
using BuildingDesign.Opening;
using BuildingDesign.Properties;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using LorsaRa.Common;
using System;

namespace BuildingDesign.Project
{
	public partial class ProjectViewModel : LorsaRa.Common.MVVM.SimpleViewModelBase<BuildingDesign.Project.Project>, System.Windows.IWeakEventListener
	{
		/// <summary>
		/// Starts the two-stage opening workflow: the user first picks a wall with the semantic
		/// selector, and only after that does the opening factory start drawing on the chosen wall.
		/// </summary>
		private void OnAddOpening(BuildingDesign.Project.ProjectViewModel projectViewModel, SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3> factory)
		{
			// The wall is later read from SelectedNodes, so clearing it here keeps a stale
			// selection from being taken as the wall.
			projectViewModel.SceneEditor.SceneManager.SelectedNodes.Clear();
			SemanticSelector semanticSelector = projectViewModel.Observers.FirstOrDefault((LorsaRa.Modelling.Scene.ObserverBase<LorsaRa.Math.LinearAlgebra.Vector3> f) => f is SemanticSelector) as SemanticSelector;
			semanticSelector.IsEnabled = true;
			projectViewModel.IsManipulatingOn = true;
			// Declared as null before it is assigned so the delegate can refer to itself and
			// unsubscribe once it has run.
			PropertyChangedEventHandler drawAction = null;
			drawAction = delegate(object s, PropertyChangedEventArgs ea)
			{
				// Only the selector turning IsEnabled off matters, because that marks the end of
				// wall picking.
				if (!(ea.PropertyName != "IsEnabled"))
				{
					if (!(s as SemanticSelector).IsEnabled)
					{
						SemanticSelector semanticSelector2 = s as SemanticSelector;
						// Unsubscribing first means each OnAddOpening call reacts to exactly one
						// end of selection.
						semanticSelector2.PropertyChanged -= drawAction;
						// The first selected node becomes the host wall; if nothing is selected,
						// the factory is never enabled and drawing does not start.
						ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> wall = semanticSelector2.Observable.SceneManager.SelectedNodes.FirstOrDefault<ISceneNode<Vector3>>();
						if (!wall.IsNull<LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>>())
						{
							// Removing each handler before adding it keeps a single subscription
							// even when the same factory is used for several openings in a row.
							factory.PropertyChanged -= new PropertyChangedEventHandler(this.OnOpeningFactoryPropertyChanged);
							factory.PropertyChanged += new PropertyChangedEventHandler(this.OnOpeningFactoryPropertyChanged);
							factory.ModellingFinished -= new EventHandler(this.OnOpeningFactoryModellingFinished);
							factory.ModellingFinished += new EventHandler(this.OnOpeningFactoryModellingFinished);
							// Both values are pushed under fixed keys and popped by the same keys
							// in OnOpeningFactoryPropertyChanged, so the key strings must match
							// exactly.
							projectViewModel.SceneEditor.ModellingHelper.PushValue<Predicate<LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>>>("projectViewModel.Snapper.Settings.HitTestPredicate", projectViewModel.Snapper.Settings.HitTestPredicate);
							projectViewModel.SceneEditor.ModellingHelper.PushValue<Action<LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>, LorsaRa.Modelling.Scene.ISceneManager<LorsaRa.Math.LinearAlgebra.Vector3>>>("OpeningFactory.AddNodeToEditor", factory.AddNodeToEditor);
							// The closure captures wall, so while drawing, snapping hits only the
							// chosen wall.
							projectViewModel.Snapper.Settings.HitTestPredicate = ((LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> i) => i == wall);
							projectViewModel.IsDrawingWindow = true;
							// Every node the factory creates first opens an undo transaction;
							// OnOpeningFactoryModellingFinished closes it after the conversion.
							factory.AddNodeToEditor = delegate(LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode, LorsaRa.Modelling.Scene.ISceneManager<LorsaRa.Math.LinearAlgebra.Vector3> sceneManager)
							{
								projectViewModel.Model.ActionStack.BeginTransaction(Resources.AddOpening);
								this.AddOpeningNode(wall, sceneNode, sceneManager);
							};
							// Enabled last so that all hooks and overrides are in place before the
							// first drawing input arrives.
							factory.IsEnabled = true;
						}
					}
				}
			};
			semanticSelector.PropertyChanged += drawAction;
		}
		/// <summary>
		/// Attaches a freshly drawn node under the wall: names it, tags it with the "Opening"
		/// semantic, assigns the openings layer, makes it the only selected node, then reports it
		/// through OnNodeCreated.
		/// </summary>
		private void AddOpeningNode(LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> wall, LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode, LorsaRa.Modelling.Scene.ISceneManager<LorsaRa.Math.LinearAlgebra.Vector3> sceneManager)
		{
			IGeometryNode geometryNode = sceneNode as IGeometryNode;
			geometryNode.Name = Resources.Opening;
			geometryNode.SetSemantic("Opening");
			wall.Children.Add(geometryNode);
			geometryNode.Layer = base.Model.GetLayer(BuildingDesign.Project.Project.OpeningsLayerId);
			((IList<LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>>)sceneManager.SelectedNodes).SetFrom<LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>>(geometryNode);
			this.OnNodeCreated(geometryNode);
		}
		/// <summary>
		/// Runs when the factory finishes a shape and converts its edited node; if that node is not
		/// a geometry node, the method returns without converting.
		/// </summary>
		private void OnOpeningFactoryModellingFinished(object sender, EventArgs e)
		{
			IGeometryNode geometryNode = ((sender as SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3>).EditedNode as IGeometryNode);
			if (geometryNode == null)
			{
				return;
			}
			this.ConvertPlanarGeometryNodeToOpeningNode(geometryNode);
			// Closes the transaction opened in AddNodeToEditor, so the added planar node and its
			// conversion belong to one transaction.
			this.Model.ActionStack.EndTransaction();
		}
		/// <summary>
		/// Ends the opening session when the factory is disabled: unhooks both handlers, restores
		/// the values pushed in OnAddOpening, and clears IsDrawingWindow.
		/// </summary>
		private void OnOpeningFactoryPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3> sceneNodeFactory = (sender as SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3>);
			if (!(e.PropertyName != "IsEnabled"))
			{
				if (!sceneNodeFactory.IsEnabled)
				{
					sceneNodeFactory.PropertyChanged -= new PropertyChangedEventHandler(this.OnOpeningFactoryPropertyChanged);
					sceneNodeFactory.ModellingFinished -= new EventHandler(this.OnOpeningFactoryModellingFinished);
					// Values are popped in the reverse of the push order, AddNodeToEditor first
					// and then the hit test predicate.
					sceneNodeFactory.AddNodeToEditor = this.SceneEditor.ModellingHelper.PopValue<Action<LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>, LorsaRa.Modelling.Scene.ISceneManager<LorsaRa.Math.LinearAlgebra.Vector3>>>("OpeningFactory.AddNodeToEditor");
					this.Snapper.Settings.HitTestPredicate = this.SceneEditor.ModellingHelper.PopValue<Predicate<LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>>>("projectViewModel.Snapper.Settings.HitTestPredicate");
					this.IsDrawingWindow = false;
				}
			}
		}
		/// <summary>
		/// Replaces a planar opening with an extruded solid under the same parent. Nothing happens
		/// if the node has no parent or its geometry is not extrudable.
		/// </summary>
		private void ConvertPlanarGeometryNodeToOpeningNode(IGeometryNode planarOpeningNode)
		{
			ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode = planarOpeningNode.Parent;
			if (sceneNode == null)
			{
				return;
			}
			IExtrudable extrudable = (planarOpeningNode.Geometry as IExtrudable);
			if (extrudable == null)
			{
				return;
			}
			// Makes the profile face against the wall. Both normals are brought into the parent's
			// frame, and if they point the same way the profile is flipped: a wall normal (0,0,1)
			// with an opening normal (0,0,1) gives a dot product of 1, so it flips, while (0,0,-1)
			// gives -1 and it stays. A parent without planar geometry always causes a flip.
			if (sceneNode is IGeometryNode && (sceneNode as IGeometryNode).Geometry is IPlanarGeometry)
			{
				Vector3 planeNormal = ((sceneNode as IGeometryNode).Geometry as IPlanarGeometry).PlaneNormal;
				Vector3 planeNormal2 = extrudable.PlaneNormal;
				if (planarOpeningNode.HasTransformation)
				{
					planarOpeningNode.Transformation.TransformVector(ref planeNormal2);
				}
				if (sceneNode.HasTransformation)
				{
					sceneNode.Transformation.TransformVector(ref planeNormal);
					sceneNode.Transformation.TransformVector(ref planeNormal2);
				}
				if (planeNormal.DotProduct(planeNormal2) > 0.0)
				{
					extrudable.Flip();
				}
			}
			else
			{
				extrudable.Flip();
			}
			// The lining thickness is estimated from the bounding volume hierarchy while the
			// planar node is still attached to its parent.
			double thickness = BuildingDesign.Opening.Helper.EstimateOpeningLiningThickness(this.SceneManager.BoundingVolumeHierarchy, planarOpeningNode, true);
			sceneNode.Children.Remove(planarOpeningNode);
			// The profile is extruded by the estimated thickness and the result is then flipped.
			ExtrudedGeometryVector extrudedGeometryVector = new ExtrudedGeometryVector(extrudable, thickness, false);
			extrudedGeometryVector.Flip();
			GeometryNode<ExtrudedGeometryVector> geometryNode = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D<ExtrudedGeometryVector>(extrudedGeometryVector, Helper.CreateOpeningLiningIlluminationMaterial());
			ITransformation<LorsaRa.Math.LinearAlgebra.Vector3, double> transformation = planarOpeningNode.Transformation;
			// For a MatrixD3, the M43 entry is set to zero and the result is assigned back to
			// transformation so that this modified value is what gets applied; any other
			// transformation type is used unchanged.
			if (transformation is MatrixD3 matrixD)
			{
				matrixD.M43 = 0.0;
				transformation = matrixD;
			}
			geometryNode.Transformation = transformation;
			// The default name is derived from the wall's parent, the scope that holds the walls.
			geometryNode.Name = BuildingDesign.Project.Helper.GetDefaultName(sceneNode.Parent, "Opening", Resources.Opening, false);
			geometryNode.SetSemantic("Opening");
			sceneNode.Children.Add(geometryNode);
			BuildingDesign.Project.Project model = this.Model;
			geometryNode.Layer = model.GetLayer(BuildingDesign.Project.Project.OpeningsLayerId);
			((IList<object>)model.SelectedItems).SetFrom(geometryNode);
			this.OnNodeCreated(geometryNode);
		}
		private void OnCanSetManipulatingInXY(object sender, CanExecuteRoutedEventArgs e)
		{
			// The XY command is available only while a manipulation is active and the selected
			// item is a scene node.
			e.CanExecute = (this.SelectedItem is LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> && this.IsManipulatingOn);
		}
		private bool OnCanStopManipulating()
		{
			// Stopping is refused while a computation view model is present, even during a
			// manipulation.
			return this.IsManipulatingOn && this.ComputationViewModel == null;
		}
		private void OnStopManipulating()
		{
			this.StopManipulators();
			this.UpdateManipulationNodes();
		}
		/// <summary>
		/// The centered translator needs the base manipulator conditions and a non-empty selection
		/// that holds no node with the "Opening" semantic. Items that are not scene nodes have a
		/// null semantic and do not block it.
		/// </summary>
		private bool OnCanCenterTranslator(LorsaRa.Modelling.Scene.ObserverBase<LorsaRa.Math.LinearAlgebra.Vector3> manipulator)
		{
			if (!this.OnCanManipulator(manipulator))
			{
				return false;
			}
			LorsaRa.Common.Collections.NotifyChangeList<object> selectedItems = base.Model?.SelectedItems;
			if (selectedItems.IsNullOrEmpty<object>())
			{
				return false;
			}
			foreach (object obj in selectedItems)
			{
				ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode = obj as LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>;
				string semantic = sceneNode == null ? null : sceneNode.Semantic();
				string value = "Opening";
				if (semantic == value)
				{
					return false;
				}
			}
			return true;
		}
		private bool OnCanManipulator(LorsaRa.Modelling.Scene.ObserverBase<LorsaRa.Math.LinearAlgebra.Vector3> manipulator)
		{
			// Shared gate: no manipulation already running, manipulators allowed by
			// _canExecuteManipulator, and a manipulator given.
			return !this.IsManipulatingOn && this._canExecuteManipulator && manipulator != null;
		}
		/// <summary>
		/// The rotator needs every selected node to share one parent: nodes A and B under wall W
		/// pass, but A under W and C under another wall fail. A single selected node always passes.
		/// </summary>
		private bool OnCanRotator(LorsaRa.Modelling.Scene.ObserverBase<LorsaRa.Math.LinearAlgebra.Vector3> manipulator)
		{
			if (!this.OnCanManipulator(manipulator))
			{
				return false;
			}
			if (this.SceneManager.SelectedNodes.Count == 0)
			{
				return false;
			}
			LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode = this.SceneManager.SelectedNodes[0].Parent;
			for (int i = 1; i < this.SceneManager.SelectedNodes.Count; i++)
			{
				if (this.SceneManager.SelectedNodes[i].Parent != sceneNode)
				{
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Does not use OnCanManipulator and ignores its argument. It requires a selected scene
		/// node whose semantic is null or does not contain "Group".
		/// </summary>
		private bool OnCanDirectionPointRotator(LorsaRa.Modelling.Scene.ObserverBase<LorsaRa.Math.LinearAlgebra.Vector3> manipulator)
		{
			if (this.IsManipulatingOn)
			{
				return false;
			}
			LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode = this.SelectedItem as LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>;
			if (this._canExecuteManipulator && !sceneNode.IsNull<LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>>())
			{
				string text = sceneNode.Semantic();
				if (text == null || !text.Contains("Group"))
				{
					return true;
				}
			}
			return false;
		}
		private bool OnCanMeasureManipulator(object parameter)
		{
			return !this.IsManipulatingOn;
		}
		private bool OnCanGridNodeItemsRotation(object parameter)
		{
			return this.SelectedItem is GridNodeFactory && !this.IsManipulatingOn;
		}
		private bool OnCanSetOrigin(LorsaRa.Modelling.Scene.ObserverBase<LorsaRa.Math.LinearAlgebra.Vector3> obj)
		{
			// Allowed only for exactly one selected node for which OriginSelector yields points.
			return this.SceneManager.SelectedNodes.Count == 1 && OriginSelector.GetPoints(this.SceneManager.SelectedNodes[0]) != null;
		}
		/// <summary>
		/// Activates the matching observer with undo recording suppressed. It clears the
		/// manipulation nodes and the snapper's ignored nodes, enables the observer, sets AutoReset
		/// for a Translator, and gives a DistanceMeasurement the length quality from the
		/// application settings. The loop stops at the first match.
		/// </summary>
		private void OnManipulatorCommand(LorsaRa.Modelling.Scene.ObserverBase<LorsaRa.Math.LinearAlgebra.Vector3> manipulator)
		{
			using (base.Model.ActionStack.Suppress())
			{
				for (int i = 0; i < this._sceneEditor.Observers.Count; i++)
				{
					LorsaRa.Modelling.Scene.ObserverBase<LorsaRa.Math.LinearAlgebra.Vector3> observerBase = this._sceneEditor.Observers[i] as LorsaRa.Modelling.Scene.ObserverBase<LorsaRa.Math.LinearAlgebra.Vector3>;
					if (observerBase == manipulator)
					{
						this.RemoveManipulationNodes();
						this.Snapper.Settings.IgnoredNodes.Clear();
						observerBase.IsEnabled = true;
						if (observerBase is Translator)
						{
							(observerBase as Translator).AutoReset = true;
						}
						else
						{
							DistanceMeasurement distanceMeasurement = observerBase as DistanceMeasurement;
							if (distanceMeasurement != null)
							{
								distanceMeasurement.DisplayQuality = ApplicationSettings.Instance.GetValue<IQuality>(BuildingDesign.Helper.LenghtQualityProperty);
								return;
							}
						}
						break;
					}
				}
			}
		}
		/// <summary>
		/// Does nothing unless the current window shows a projection camera that is not already
		/// perspective. The visible bounding box is captured from the old camera before it is
		/// replaced, and the new camera keeps the old transformation.
		/// </summary>
		internal void SetPerspectiveCamera()
		{
			RenderWindow<LorsaRa.Math.LinearAlgebra.Vector3> renderWindow = this._sceneEditor.CurrentRenderWindow;
			if (renderWindow == null)
			{
				return;
			}
			RenderWindow<LorsaRa.Math.LinearAlgebra.Vector3> renderWindow2 = renderWindow;
			ProjectionCameraNode projectionCameraNode;
			if ((projectionCameraNode = (renderWindow2.SceneViewer.Camera as ProjectionCameraNode)) == null)
			{
				return;
			}
			if (!(projectionCameraNode is PerspectiveCameraNode))
			{
				using (base.Model.ActionStack.Suppress())
				{
					this._cameraZoomBoundingBox = this.CreateBoundingVisibleBoundingBoxUsingRayIntersections(renderWindow);
					PerspectiveCameraNode perspectiveCameraNode = new PerspectiveCameraNode(Vector3.E2, Vector3.E2Negated, Vector3.E3Negated, 45.0, 0.25, 1000.0)
					{
						Transformation = projectionCameraNode.Transformation
					};
					renderWindow2.SceneViewer.Camera = perspectiveCameraNode;
					Helper.SetCameraFast(base.Model, perspectiveCameraNode);
					if (this._cameraZoomBoundingBox != null)
					{
						LorsaRa.Math.LinearAlgebra.Geometry.IBoundingBox<LorsaRa.Math.LinearAlgebra.Vector3> sceneBoundingBox = renderWindow2.SceneViewer.SceneBoundingBox;
						if (sceneBoundingBox != null)
						{
							// The box grows by a vector whose second component is the scene's half
							// size on that axis; for example, a half size of 5 gives (0, 5, 0).
							this._cameraZoomBoundingBox.Grow(new Vector3(0.0, sceneBoundingBox.HalfSize.X2, 0.0));
						}
						perspectiveCameraNode.Zoom(this._cameraZoomBoundingBox, renderWindow2.SceneViewer.Padding, LorsaRa.Common.SizeModes3D.FitMax, renderWindow2.Host.AspectRatio);
					}
					else
					{
						// With no visible box to fit, the auto zoom command runs with its
						// animation turned off.
						this._disableZoomAnimation = true;
						base.ExecuteCommand("AutoZoomCamera", null);
					}
					this.ResetTrackball(renderWindow2.SceneViewer);
					this.Snapper.ProjectOnWorkingPlane = this.ShouldProjectOnWorkingPlane(perspectiveCameraNode);
					this.PlaceAxisNode(null, perspectiveCameraNode);
				}
				// Runs after the suppression scope, once the camera change is complete.
				this.RegenerateDimensionsAfterWhile();
			}
		}
		/// <summary>
		/// When a visible box is found, it zooms a clone of the current camera onto that box,
		/// animates toward the clone and subscribes SwitchToOrthoWhenAnimationIsDone. The box stays
		/// stored in _cameraZoomBoundingBox. Without a box, it switches immediately through
		/// DoSethOrthoCamera.
		/// </summary>
		internal void SetOrthoCamera()
		{
			RenderWindow<LorsaRa.Math.LinearAlgebra.Vector3> renderWindow = this._sceneEditor.CurrentRenderWindow;
			if (renderWindow == null)
			{
				return;
			}
			RenderWindow<LorsaRa.Math.LinearAlgebra.Vector3> renderWindow2 = renderWindow;
			ProjectionCameraNode projectionCameraNode;
			if ((projectionCameraNode = (renderWindow2.SceneViewer.Camera as ProjectionCameraNode)) == null)
			{
				return;
			}
			if (!(projectionCameraNode is OrthographicCameraNode))
			{
				using (base.Model.ActionStack.Suppress())
				{
					this._cameraZoomBoundingBox = this.CreateBoundingVisibleBoundingBoxUsingRayIntersections(renderWindow);
					if (this._cameraZoomBoundingBox != null)
					{
						ProjectionCameraNode std = projectionCameraNode.CloneOrDefault<ProjectionCameraNode>(null);
						std.SetView(Vector3.E2Negated, Vector3.E3Negated);
						std.Zoom(this._cameraZoomBoundingBox, renderWindow2.SceneViewer.Padding, LorsaRa.Common.SizeModes3D.Actual, renderWindow2.Host.AspectRatio);
						this.AnimationManager.AddAnimation(new PerspectiveCameraAnimation(projectionCameraNode as PerspectiveCameraNode, std as PerspectiveCameraNode, BuildingDesign.Project.ProjectViewModel.LongAnimationTime));
						this.AnimationManager.AnimationDone += new EventHandler<AnimationDoneArgs>(this.SwitchToOrthoWhenAnimationIsDone);
						this.CancelOverlayUpdate();
					}
					else
					{
						this.DoSethOrthoCamera(renderWindow2);
					}
				}
			}
		}
		/// <summary>
		/// Builds an orthographic camera that keeps the current near and far distances. Without a
		/// stored box, it uses the iso view fitted to the scene's bounding box. Otherwise it grows
		/// the stored box by 100 on the second axis, fits to it, and clears the field so the box is
		/// used only once.
		/// </summary>
		private void DoSethOrthoCamera(RenderWindow<LorsaRa.Math.LinearAlgebra.Vector3> rw)
		{
			if (rw == null)
			{
				return;
			}
			ProjectionCameraNode projectionCameraNode = (rw.SceneViewer.Camera as ProjectionCameraNode);
			OrthographicCameraNode orthographicCameraNode = new OrthographicCameraNode(Vector3.E2, Vector3.E2Negated, Vector3.E3Negated, 0.5, projectionCameraNode.NearPlaneDistance, projectionCameraNode.FarPlaneDistance);
			if (this._cameraZoomBoundingBox == null)
			{
				orthographicCameraNode.SetCameraView(CameraView.Iso);
				orthographicCameraNode.Zoom(rw.SceneViewer.SceneBoundingBox, rw.SceneViewer.Padding, LorsaRa.Common.SizeModes3D.FitMax, rw.Host.AspectRatio);
			}
			else
			{
				this._cameraZoomBoundingBox.Grow(new Vector3(0.0, 100.0, 0.0));
				orthographicCameraNode.Zoom(this._cameraZoomBoundingBox, rw.SceneViewer.Padding, LorsaRa.Common.SizeModes3D.FitMax, rw.Host.AspectRatio);
				this._cameraZoomBoundingBox = null;
			}
			rw.SceneViewer.Camera = orthographicCameraNode;
			Helper.SetCameraFast(base.Model, orthographicCameraNode);
			this.ResetTrackball(rw.SceneViewer);
			this.Snapper.ProjectOnWorkingPlane = this.ShouldProjectOnWorkingPlane(orthographicCameraNode);
			this.RegenerateDimensionsAfterWhile();
		}
		/// <summary>
		/// True only when the editor, current window, viewer and camera all exist and the camera is
		/// perspective; a null anywhere in that chain gives false.
		/// </summary>
		private bool OnCanSetCameraViewFromSurface()
		{
			PerspectiveCameraNode result;
			if (this.SceneEditor == null)
			{
				result = null;
			}
			else
			{
				RenderWindow<LorsaRa.Math.LinearAlgebra.Vector3> currentRenderWindow = this.SceneEditor.CurrentRenderWindow;
				if (currentRenderWindow == null)
				{
					result = null;
				}
				else
				{
					var sceneViewer = currentRenderWindow.SceneViewer;
					if (sceneViewer == null)
					{
						result = null;
					}
					else
					{
						ICameraNode<LorsaRa.Math.LinearAlgebra.Vector3> camera = sceneViewer.Camera;
						result = (camera as PerspectiveCameraNode);
					}
				}
			}
			return result != null;
		}
	}
}
