/*
 * Keeps the project's selection, the scene editor's selected nodes and the properties panel in
 * step, and handles camera view changes, working-plane orientation, screenshot saving and
 * animation callbacks. A change to Model.SelectedItems is mirrored into the scene manager's
 * selected nodes, then a timer restart defers the properties panel rebuild until changes settle.
 * UpdateLastSelectedNodes, HideBuildingGeometries and HideAllBuildingGeometries share
 * _hiddenFillNodes, the set of building geometry nodes whose view updates are queued while a room
 * inside a building is being worked on. Camera view changes are animated through AnimationManager,
 * and OnAnimationDone resets the trackball and refreshes dimensions once a camera animation ends.
 */
using System;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Common.Documents;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Animations.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using BuildingDesign.Building;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Plugin;
using BuildingDesign.PropertyProviders;
using BuildingDesign.Room;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using LorsaRa.UI.WPF;
using System.Windows;
using LorsaRa.Math;
using LorsaRa.Modelling.Scene.Animations;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.WPF;
using LorsaRa.Modelling.WPF.Scene;
using System.Runtime.Loader;
using LorsaRa.Modelling.Scene.Nodes.D2;
using LorsaRa.Data;
using BuildingDesign.Roof;
using BuildingDesign.Project.Tree;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Linq;
using LorsaRa.Math.LinearAlgebra.Geometry.D2;
using LorsaRa.Modelling.Sharpdx;
using BuildingDesign.Project;
using System.Net.Mail;
using CommunityToolkit.Mvvm.Input;
using System.Xml.Linq;


namespace BuildingDesign.Project
{
  /// <summary>
  /// ViewModel of the Project. Its the main model, serves as storage for deeper data - scene, computations, interners,...
  /// </summary>
  public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener
  {
    #region Private Methods

    /// <summary>
    /// Builds the working-plane transform at a manipulation point, or returns null when there is no
    /// node. For a geometry node it starts from the point's global transform and adds a rotation
    /// that takes E2 onto the geometry's plane normal, turned to face the camera. For any other
    /// node only the point's translation is kept.
    /// </summary>
    private LorsaRa.Math.LinearAlgebra.ITransformation<LorsaRa.Math.LinearAlgebra.Vector3,double>? GetWorkingPlaneTransformationFromManipulationPoint(
      LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>? node, 
      LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> manipulationPoint)
    {
      if (node == null)
        return null;

      var planeTransformation = manipulationPoint.GlobalTransformation;

      if (node is IGeometryNode<Vector3> geometryNode)
      {
        var geometry = geometryNode.Geometry;
        // E2 is the default normal for geometries that are neither planar nor extruded.
        var planeNormal = LorsaRa.Math.LinearAlgebra.Vector3.E2;
        if (geometry is IPlanarGeometry planar)
        {
          planeNormal = planar.PlaneNormal;
        }
        else if (geometry is ExtrudedGeometryVector extruded)
        {
          // Requires the extruded geometry's bottom to be planar, because a direct cast throws
          // otherwise. A flipped extrusion uses the opposite normal.
          planeNormal = ((IPlanarGeometry)extruded.Bottom).PlaneNormal;
          if (extruded.Flipped)
            planeNormal.Negate();
        }

        // A zero normal has no rotation from E2, so the plane keeps the point's transform
        // unchanged.
        if (!planeNormal.IsZero)
        {
          if (SceneEditor.CurrentRenderWindow?.SceneViewer?.Camera is ProjectionCameraNode camera)
          {
            var transformedNormal = planeNormal;
            if (planeTransformation != null)
              planeTransformation.TransformVector(ref transformedNormal);
            // The normal is tested after the point's transform so it is compared in the camera's
            // space. A positive dot product with the look direction means it points away from the
            // viewer, so it is flipped. For example, a transformed normal (0,0,1) against look
            // direction (0,0,1) gives 1 > 1e-3 and becomes (0,0,-1). The 1e-3 margin leaves
            // normals nearly perpendicular to the view unchanged.
            if (transformedNormal.DotProduct(camera.LookDirection) > 1e-3)
              planeNormal.Negate();
          }

          if (planeTransformation != null)
            planeTransformation = planeTransformation.Prepend(MatrixD3.RotationFromE2(planeNormal));
          else
            planeTransformation = MatrixD3.RotationFromE2(planeNormal);
        }
      }
      else
      {
        // Drops rotation and scale so a non-geometry node's plane is axis-aligned at the point's
        // position.
        if (planeTransformation != null)
          planeTransformation = MatrixD3.Translation(planeTransformation.ToMatrixD3().Offset);
      }

      return planeTransformation;
    }

    /// <summary>
    /// Switches the current render window to a predefined view. It animates toward a zoomed target
    /// when a visible bounding box is found, and otherwise sets the view directly and auto-zooms.
    /// Does nothing without a current render window.
    /// </summary>
    private void SetCameraView(LorsaRa.Modelling.Scene.CameraView view)
    {
      var rw = _sceneEditor.CurrentRenderWindow;
      if (rw == null)
        return;

      // Suppression keeps the camera changes off the model's action stack.
      using (Model.ActionStack.Suppress())
      {
        _cameraZoomBoundingBox = CreateBoundingVisibleBoundingBoxUsingRayIntersections(rw);
        var oldCamera = rw.SceneViewer.Camera as ProjectionCameraNode;
        if (_cameraZoomBoundingBox != null)
        {
          // The view and zoom are applied to a clone, which becomes the animation's target, so the
          // live camera moves there gradually.
          var tempCamera = oldCamera.CloneOrDefault<ProjectionCameraNode>();

          Helper.SetCameraView(tempCamera, view);
          tempCamera.Zoom(_cameraZoomBoundingBox, rw.SceneViewer.Padding, SizeModes3D.Both, rw.Host.AspectRatio);
          // The animation type follows the old camera, and the clone has the same type.
          if (oldCamera is PerspectiveCameraNode)
            AnimationManager.AddAnimation(new PerspectiveCameraAnimation(oldCamera as PerspectiveCameraNode, tempCamera as PerspectiveCameraNode,
              LongAnimationTime));
          else
            AnimationManager.AddAnimation(new OrthographicCameraAnimation(oldCamera as OrthographicCameraNode, tempCamera as OrthographicCameraNode,
              LongAnimationTime));
          CancelOverlayUpdate();
          // The axis node and snapper use the target camera, because the live camera is still at
          // its old position while the animation runs.
          PlaceAxisNode(null, tempCamera);
          _snapper.ProjectOnWorkingPlane = ShouldProjectOnWorkingPlane(tempCamera);
        }
        else
        {
          // With no bounding box the view is applied to the live camera, and the zoom-animation
          // flag is set before AutoZoomCamera runs.
          _disableZoomAnimation = true;

          Helper.SetCameraView(oldCamera, view);
          ExecuteCommand("AutoZoomCamera", null);
          PlaceAxisNode(null, null);
          RegenerateDimensionsAfterWhile();
          _snapper.ProjectOnWorkingPlane = ShouldProjectOnWorkingPlane(null);
        }
      }
    }

    /// <summary>
    /// Strings, the Project itself, generated scene nodes and null cannot be removed. Any other
    /// object can.
    /// </summary>
    private bool CanRemoveItem(object selectedItem)
    {
      if (selectedItem is string)
        return false;
      if (selectedItem is Project)
        return false;
      if (selectedItem is ISceneNode<Vector3> && (selectedItem as ISceneNode<Vector3>).IsGenerated())
        return false;
      return selectedItem != null;
    }

    /// <summary>
    /// Releases the previous hidden geometry nodes, then hides the building geometry of the
    /// building that owns the last selected node. This happens only when that building contains
    /// rooms.
    /// </summary>
    private void UpdateLastSelectedNodes()
    {
      var rw = SceneEditor.CurrentRenderWindow;
      // Each previously hidden node gets a view update queued before the list is emptied, so those
      // nodes are redrawn.
      if (rw != null && _hiddenFillNodes.Count > 0)
      {
        foreach (var hiddenNode in _hiddenFillNodes)
        {
          rw.SceneViewer.EnqueViewUpdate(hiddenNode);
        }
      }
      _hiddenFillNodes.Clear();

      var project = Model;
      if (project == null)
        return;

      var node = project.SelectedItems.LastOrDefault() as ISceneNode<Vector3>;
      // When the last selected item is not a scene node, the node remembered from an earlier call
      // is used again.
      if (node == null)
        node = _lastSelectedNode;
      if (node == null)
        return;

      _lastSelectedNode = node;

      var semantic = node.Semantic();
      // Selecting the building geometry itself leaves it visible.
      if (semantic == "BuildingGeometry")
        return;

      var building = node.FindSemanticParent("Building");
      // Nodes outside any building, and the building node itself, hide nothing.
      if (building == null || building == node)
        return;

      if (!building.FindSemanticPath("Room", false).IsNullOrEmpty())
        HideBuildingGeometries(rw, building);
    }

    /// <summary>
    /// Adds every direct BuildingGeometry child of the building, with all its descendants, to
    /// _hiddenFillNodes. With no render window the nodes are still recorded, but no view update is
    /// queued.
    /// </summary>
    private void HideBuildingGeometries(RenderWindow<Vector3>? rw, ISceneNode<Vector3> building)
    {
      for (int i = 0; i < building.Children.Count; i++)
      {
        var buildingChild = building.Children[i];
        if (buildingChild.Semantic() == "BuildingGeometry")
        {
          foreach (var child in buildingChild.ThisAndAllChildren())
          {
            _hiddenFillNodes.Add(child);
            if (rw != null)
              rw.SceneViewer.EnqueViewUpdate(child);
          }
        }
      }
    }
 
    /// <summary>
    /// Hides the geometry of every building in the scene, whether or not it contains rooms.
    /// </summary>
    private void HideAllBuildingGeometries()
    {
      var scene = Model?.Scene();
      if (scene == null)
        return;

      var rw = SceneEditor.CurrentRenderWindow;
      foreach (var building in scene.FindSemanticPath("Building", false))
      {
        HideBuildingGeometries(rw, building);
      }
    }

    /// <summary>
    /// Recomputes _canExecuteManipulator. The flag is cleared first, so every early return leaves
    /// it false.
    /// </summary>
    private void UpdateCanExecuteManipulator()
    {
      _canExecuteManipulator = false;
      if (SceneManager == null || SceneManager.SelectedNodes.IsNullOrEmpty())
        return;
      foreach (var node in SceneManager.SelectedNodes)
      {
        // Generated nodes and automatically updated groups block manipulation.
        if ((node).IsGenerated() || node is IAutomaticalyUpdatedGroup)
          return;
      
        // The walk includes the node itself, so any node at or under a GridNodeOnSurfaceFactory
        // blocks manipulation.
        for (ISceneNode<Vector3>? nd = node; nd != null; nd = nd.Parent)
        {
          if (nd is GridNodeOnSurfaceFactory)
            return;
        }
      }

      // Every active plugin must accept the current selection.
      foreach (var plugin in Model.ActivePlugins())
      {
        if (!plugin.CanExecuteManipulator(SceneManager.SelectedNodes))
          return;
      }
      _canExecuteManipulator = true;
    }

    /// <summary>
    /// Mirrors project selection changes into the scene manager's selected nodes. Only ISceneNode
    /// items are copied, and other selected objects stay project-only.
    /// </summary>
    private void OnSelectedItemsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      var projets = Model?.SelectedItems;
      var renderWindowNodes = _sceneEditor?.SceneManager?.SelectedNodes;
      if (projets == null || renderWindowNodes == null)
        return;
      if (!_skipSelectedNodesChange)
      {
        // The flag stays set while the nodes are mirrored, so a nested selection notification
        // raised by this copy is not mirrored again.
        _skipSelectedNodesChange = true;
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
          renderWindowNodes.Clear();
          renderWindowNodes.Add(projets.OfType<ISceneNode<Vector3>>());
        }
        else
        {
          if (e.OldItems != null)
            renderWindowNodes.Remove(e.OldItems.OfType<ISceneNode<Vector3>>());
          if (e.NewItems != null)
            renderWindowNodes.Add(e.NewItems.OfType<ISceneNode<Vector3>>());
        }
        _skipSelectedNodesChange = false;
      }

      SelectedItem = projets.FirstOrDefault();

      // Stop then Start restarts the interval, so a burst of selection changes triggers one
      // properties update after the last change.
      _propertiesControlValueTimer.Stop();
      _propertiesControlValueTimer.Start();
    }

    private void OnPropertiesControlValueTimer(object sender, EventArgs e)
    {
      // The timer stops itself, so each restart yields one update.
      _propertiesControlValueTimer.Stop();
      UpdateFromSelectedItems();
    }

    /// <summary>
    /// Chooses what the properties panel shows. No selection gives nothing, one item gives the item
    /// itself, and several items give a proxy over their shared properties. Also decides whether
    /// the panel is read-only.
    /// </summary>
    private void UpdateFromSelectedItems()
    {
      object? model = null;
      var isReadOnly = false;
      var selectedItems = Model.SelectedItems;
      if (selectedItems.Count == 0)
      {
        model = null;
        SelectedItem = null;
      }
      else if (selectedItems.Count == 1)
      {
        model = SelectedItem = selectedItems[0];
      }
      else
      {
        const string context = "ProjectPropertiesControl";
        var propertyProvider = BaseAndHostPropertiesProvider;
        // Only the first item's properties that are enabled in this panel's context are
        // candidates. The other items are checked just for containing each candidate.
        var properties = propertyProvider.PropertiesOf(selectedItems[0]).Where(p => Metadata.IsEnabled.GetValue(p.Metadata, LorsaRa.Common.PropertyDefinitions.Helper.GetSubPropertyParentValue(selectedItems[0], p), context));
        var propertyLists = Model.SelectedItems.Skip(1).Select(o => propertyProvider.PropertiesOf(o)).ToArray();
        var commonProperties = new List<IProperty>();
        foreach (var property in properties)
        {
          // A property is shared only if every other item lists it. For example, first item
          // {A,B,C}, second {A,C} and third {C,A} give shared {A,C}.
          if (propertyLists.All(list => list.Contains(property)))
            commonProperties.Add(property);
        }
        // If no property is shared, the panel is left empty.
        if (commonProperties.Count > 0)
          model = new MultiItemProxy(selectedItems.ToArray(), commonProperties.ToArray(), Model.ActionStack);
        else
          model = null;
      }

      // The panel is read-only if any selected node is disabled in the structure, or is generated
      // and its semantic is not in EditableWhenGeneratedSemantics. One such node is enough.
      foreach (var item in selectedItems)
      {
        if (item is ISceneNode<Vector3> node)
        {
          if (!node.IsEnabledInStructure)
          {
            isReadOnly = true;
            break;
          }
          if (!EditableWhenGeneratedSemantics.Contains(node.Semantic()) && node.IsGenerated())
          {
            isReadOnly = true;
            break;
          }
        }
      }
      PropertiesControlSelectedItem = null;
      PropertiesControlReadOnly = isReadOnly;
      if (model is Roof.Roof)
      {
        // A Roof is edited through its parent Room in the tree. A roof without a Room parent
        // leaves the panel empty.
        var parent = TreeViewModel.FindTreeViewItem(model)?.Parent?.Tag as Room.Room;
        if (parent != null)
          PropertiesControlSelectedItem = new Roof.RoofViewModel(this, parent);
      }
      else if (model is Roof.RoofNode)
      {
        PropertiesControlSelectedItem = new RoofViewModel(this, model as RoofNode);
      }
      else if (model != null)
      {
        PropertiesControlSelectedItem = new ObjectPropertiesViewModel()
        {
          Model = model,
          Properties = GetProperties(model)
        };
      }
      else
      {
        PropertiesControlSelectedItem = null;
      }
    }

    /// <summary>
    /// Starts a computation for one node with the given methods. The progress view is shown before
    /// the computation starts. If preparation returns null, nothing is shown or run.
    /// </summary>
    private void ComputeNode(ISceneNode<Vector3> node, params string[] usedMethods)
    {
      Focus();
      StopManipulators();
      var offset = GetComputationOffset();
      var calculation = _lightCalculator.PrepareComputation(new List<ISceneNode<Vector3>>(1) {node}, offset, usedMethods);
      if (calculation != null)
      {
        NavigationService.Current.NavigateTo(new Computations.ComputationProgressViewModel(this, calculation, false), false);
        calculation.ComputeAsync();
      }
    }

    #endregion

    #region SharpDX methods

    private void OnSharpDXControlRenderingDone(object sender, EventArgs e)
    {
      var control = sender as SharpDXControl;
      // The handler removes itself, so one subscription saves one screenshot.
      control.RenderingDone -= OnSharpDXControlRenderingDone;

      _sceneEditor.CursorNode.IsVisible = true;

      var title = Model.Name.CurrentOrDefault();
      // Without a project name, the current project's name from the projects view model is used as
      // the default file name.
      if (title.IsNullOrEmpty())
        title = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.Model.Current.Name;
      var fileData = NavigationService.Current.ShowSaveDialog(new SaveDialogData(ApplicationInfo.Instance.Name, BuildingDesign.Properties.Resources.SaveScreenshot_Filter, title));
      // A cancelled dialog or an empty path saves nothing.
      if (fileData == null || string.IsNullOrEmpty(fileData.Path))
        return;

      try
      {
        // The rendered surface is written as PNG. Failures are logged and not rethrown.
        SharpDX.Direct3D9.Surface.ToFile(control.RenderSurface, fileData.Path, SharpDX.Direct3D9.ImageFileFormat.Png);
      }
      catch (Exception ex)
      {
        ApplicationLog.Instance.AddException(ex);
      }
    }

    #endregion

    #region Animation handlers

    /// <summary>
    /// Any new animation marks every render window for redraw.
    /// </summary>
    private void OnAnimationAdded(object sender, EventArgs e)
    {
      foreach (var renderWindow in SceneEditor.RenderWindows)
        renderWindow.Host.NeedsRedraw = true;
    }

    private void OnAnimationDone(object sender, AnimationDoneArgs e)
    {
      // Only camera animations need the trackball reset and dimension refresh.
      if (!((e.Animation as IObjectAnimation)?.AnimatedObject is ICameraNode<Vector3>))
        return;
      var renderWindow = SceneEditor.CurrentRenderWindow;
      if (renderWindow == null)
        return;

      var scene = renderWindow?.SceneViewer;
      if (scene != null)
        ResetTrackball(scene);
      // Dimensions are regenerated only for orthographic cameras.
      if (renderWindow.SceneViewer.Camera is OrthographicCameraNode)
        RegenerateDimensionsAfterWhile();
    }

    #endregion
  }
}
