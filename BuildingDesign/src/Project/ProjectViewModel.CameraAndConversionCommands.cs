using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Animations.D3;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using BuildingDesign.Properties;

using Plane = LorsaRa.Modelling.WorkingPlane.D3.Plane;

namespace BuildingDesign.Project
{
  public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener
  {
    private void OnSetCameraViewFromSurface()
    {
      PlanarGeometrySelector selector = Observers.OfType<PlanarGeometrySelector>().First();
      OnManipulatorCommand(selector);
      selector.PropertyChanged += SetCameraOnSelectorDisabled;
    }

    private void SetCameraOnSelectorDisabled(object sender, PropertyChangedEventArgs e)
    {
      RenderWindow<Vector3> currentRenderWindow = _sceneEditor?.CurrentRenderWindow;
      Project project = Model;
      PerspectiveCameraNode currentCamera = project?.Camera() as PerspectiveCameraNode;

      if (currentRenderWindow is null
       || currentCamera is null)
        return;

      PlanarGeometrySelector selector = sender as PlanarGeometrySelector;
      IGeometryNode<Vector3> planarGeometryNode = selector.PlanarGeometryNode;

      if (planarGeometryNode is null)
        return;

      // Only the transition of IsEnabled to false triggers the camera move; other property changes
      // on the selector are ignored and the handler stays attached.
      if (e.SinglePropertyName() == "IsEnabled" && selector.IsEnabled == false)
      {
        // Detaching here makes the camera move run once per OnSetCameraViewFromSurface call.
        selector.PropertyChanged -= SetCameraOnSelectorDisabled;

        // The camera looks against the surface normal, i.e. straight onto the front of the
        // surface.
        Vector3 cameraForward = planarGeometryNode.WorldSpacePlaneNormal().Negated;

        // The animation interpolates from the current camera to a modified clone, so the current
        // camera is not changed directly.
        PerspectiveCameraNode nextCamera = currentCamera.CloneOrDefault(null);
        nextCamera.SetView(cameraForward, Vector3.E2);

        nextCamera.Zoom(planarGeometryNode.GlobalBoundingBox, currentRenderWindow.SceneViewer.Padding, SizeModes3D.Both, currentRenderWindow.Host.AspectRatio);

        AnimationManager.AddAnimation(new PerspectiveCameraAnimation(currentCamera, nextCamera, LongAnimationTime));
      }
    }

    private void OnAutoZoomCamera()
    {
      RenderWindow<Vector3> currentRenderWindow = _sceneEditor.CurrentRenderWindow;
      ZoomCamera(currentRenderWindow.SceneViewer.SceneBoundingBox, currentRenderWindow);
    }

    private bool OnCanZoomSelectedNodesCamera()
    {
      if (SceneEditor is null)
        return false;

      return SceneEditor.SceneManager.SelectedNodes.Count > 0;
    }

    private bool OnCanSetCameraView()
    {
      if (_sceneEditor is null)
        return false;

      return _sceneEditor.CurrentRenderWindow != null;
    }

    private void OnZoomSelectedNodesCamera()
    {
      // NaN corners mark an empty box; if no selected node grows it, minCorner stays NaN and no
      // zoom happens.
      Vector3 minCorner = Vector3.NaN;
      Vector3 maxCorner = Vector3.NaN;

      foreach (ISceneNode<Vector3> node in _sceneEditor.SceneManager.SelectedNodes)
      {
        node.GrowBoundingBox(ref minCorner, ref maxCorner, true, true, node.GlobalTransformation);
      }

      if (minCorner.IsNaN() == false)
      {
        BoundingBox boundingBox = new BoundingBox();
        boundingBox.MinCorner = minCorner;
        boundingBox.MaxCorner = maxCorner;

        ZoomCamera(boundingBox, _sceneEditor.CurrentRenderWindow);
      }
    }

    /// <summary>
    /// Factory commands are unavailable while manipulating, without a current room or area, or
    /// while any factory observer is already enabled.
    /// </summary>
    private bool OnCanFactoryCommand()
    {
      if (IsManipulatingOn || CurrentRoomOrArea is null)
        return false;

      // No other factory may be active.
      for (int i = 0; i < _sceneEditor.Observers.Count(); i++)
      {
        var factory = _sceneEditor.Observers[i] as SceneNodeFactory<Vector3>;

        if (!(factory is null) && factory.IsEnabled)
          return false;
      }

      return true;
    }

    private void ActivateFactory(string factoryId)
    {
      StopManipulators();

      // Fish out the one factory that has the ID the command wants
      foreach (var factory in _sceneEditor.Factories)
      {
        if (factory.Id == factoryId)
        {
          // A transaction is opened only if none is running, so an already open transaction is
          // reused instead of nested.
          if (!Model.ActionStack.IsTransactionInProgress)
            _factoryAction = Model.ActionStack.BeginTransaction(factory.Name);

          factory.IsEnabled = true;
          break;
        }
      }
    }

    /// <summary>
    /// Enabled only for exactly one selected, non-generated scene node whose semantic is one of the
    /// listed kinds.
    /// </summary>
    private bool OnCanCreateGridNodeObject()
    {
      if (IsManipulatingOn)
        return false;

      Project m = Model;

      if (TypeHelper.IsNull(m) || m.SelectedItems.Count != 1)
        return false;

      ISceneNode<Vector3> node = m.SelectedItems[0] as ISceneNode<Vector3>;


      if (TypeHelper.IsNull(node) || node.IsGenerated())
        return false;

      var semanticName = node.Semantic();

      return semanticName == "Object" || semanticName == "BuildingGeometry" || semanticName == "Opening" || semanticName == "SolarTube" || semanticName == "RemovedPart" || semanticName == "AddedPart";
    }

    /// <summary>
    /// Creates a grid object as a sibling and replaces the current object in the project - SelectedItem
    /// </summary>
    private void OnCreateGridNodeObject()
    {
      Project projectModel = Model;

      // All steps of the replacement run in one transaction so they form a single undoable action.
      using (projectModel.ActionStack.BeginTransaction(Resources.CreateGridNodeObject))
      {
        ISceneNode<Vector3> selectedSceneNode = SelectedItem as ISceneNode<Vector3>;
        string semantic = selectedSceneNode.Semantic();

        // Keep the same layer
        ISceneNodeLayer layer = selectedSceneNode.Layer;

        // Create a copy of the node with a grid.
        var boundingBox = ((IHaveBoundingRegion<Vector3>)selectedSceneNode).BoundingBox;

        Vector3 widthDirection = Vector3.E3Negated;

        // For openings orient them so the group always lies perpendicular to the opening.
        if (semantic == "Opening")
          widthDirection = Vector3.E2;

        GridNodeFactory nodeFactory = new GridNodeFactory(Vector3.E1, widthDirection)
        {
          WidthCount = 2,
          DepthCount = 2,
          Name = $"{Resources.GridObjectGroup} - {projectModel.GetSemanticName(semantic)}"
        };

        nodeFactory.SetSemantic(semantic);

        nodeFactory.Layer = layer;

        if (boundingBox != null)
        {
          // Each step is three half-sizes, i.e. one and a half times the object's extent, leaving
          // half an extent of gap. A box with half-size X1 = 2 gives WidthStep 6.
          nodeFactory.WidthStep = Math.Abs(boundingBox.HalfSize.X1 * 3);
          // The depth step uses the extent along widthDirection, so for openings it measures along
          // E2 instead of along negated E3.
          nodeFactory.DepthStep = Math.Abs(boundingBox.HalfSize.DotProduct(widthDirection) * 3);
        }

        // Create a matrixD3 from the transformation of the selected node
        MatrixD3 tmatrix = selectedSceneNode.Transformation.ToMatrixD3();
        // Save the translation. The factory should align along the x-Axis always.
        Vector3 translation = tmatrix.Offset;
        // Remove the offset of the transformation
        tmatrix.Offset = Vector3.Zero;

        // Rotate the items by the saved transformation
        nodeFactory.ItemRotation = tmatrix;
        // The factory carries only the translation, so the grid is laid out along its own axes and
        // the rotation is applied per item through ItemRotation.
        nodeFactory.Transformation = MatrixD3.Translation(translation);

        //Set the template without a transformation
        selectedSceneNode.Transformation = null;
        // The template properties are copied after its transformation is cleared, so the factory
        // sees the node without its old placement.
        selectedSceneNode.CopyItemTemplatePropertiesToNodeFactory(nodeFactory);
        nodeFactory.Template = selectedSceneNode;

        ISceneNode<Vector3> parent = selectedSceneNode.Parent;

        // Move out the current node
        selectedSceneNode.SetParent(null, true);

        // Add the new factory to the parent of the replaced node.
        parent.Children.Add(nodeFactory);

        // Move the factory node to the current selection
        projectModel.SelectedItems.SetFrom(nodeFactory);

        // Delete the old one
        parent.Children.Remove(selectedSceneNode);

        // Notify the rendering window that a new node has been created.
        OnNodeCreated(nodeFactory);
      }
    }

    /// <summary>
    /// The selected nodes that a conversion works on: one parent, one semantic, none generated.
    /// </summary>
    private List<ISceneNode<Vector3>> SelectedNodesToConvert()
    {
      var nodes = Model?.SelectedItems.OfType<ISceneNode<Vector3>>().ToList() ?? new List<ISceneNode<Vector3>>();
      return IsManipulatingOn || nodes.Any(n => n.IsGenerated() || n.Parent != nodes[0].Parent || n.Semantic() != nodes[0].Semantic()) ? new List<ISceneNode<Vector3>>() : nodes;
    }

    /// <summary>
    /// Objects in a room, or the room's parts of the other kind, may become room objects or room cutouts.
    /// </summary>
    private bool OnCanConvertToRoomPart(string semantic)
    {
      var nodes = SelectedNodesToConvert();
      return nodes.Count > 0 && nodes[0].Semantic() is "Object" or "RoomObject" or "RoomCutout" && nodes[0].Semantic() != semantic && Helper.CanInsert(nodes[0].Parent?.Semantic(), semantic);
    }

    private void OnConvertToRoomPart(string semantic, string actionName)
    {
      using (Model.ActionStack.BeginTransaction(actionName))
      {
        foreach (var node in SelectedNodesToConvert())
          ConvertNode(node, semantic);
      }
    }

    /// <summary>
    /// The semantic is changed between two refreshes of the tree and the view, as a drop in the tree does it;
    /// the stack records the second as done, so it is run here (the node stays with its parent, whose tree
    /// items are re-read).
    /// </summary>
    private void ConvertNode(ISceneNode<Vector3> node, string semantic)
    {
      Model.ActionStack.Add(new ConvertToRoomObjectAction(this, node));
      node.SetSemantic(semantic);
      var refresh = new ConvertToRoomObjectAction(this, node);
      Model.ActionStack.Add(refresh);
      refresh.Redo();
    }

    private bool OnCanConvertToRemovedPart()
    {
      var nodes = SelectedNodesToConvert();
      return nodes.Count > 0 && Helper.CanInsert(nodes[0].Semantic(), "RemovedPart");
    }

    /// <summary>
    /// The selected objects or building geometries become removed parts of the compound geometry
    /// (CSGNode) of the first sibling of their semantic they intersect. A sibling that is not a
    /// compound geometry yet is replaced by a new one, and becomes its added part.
    /// </summary>
    private void OnConvertToRemovedPart()
    {
      var removedParts = SelectedNodesToConvert();
      string semantic = removedParts[0].Semantic();
      var parent = removedParts[0].Parent;
      var target = CSGNode.FindIntersectedNodes(SceneManager, removedParts.ToArray(), semantic).FirstOrDefault(n => n.Parent == parent && n.Semantic() == semantic);
      if (target == null)
        return;

      using (Model.ActionStack.BeginTransaction(Resources.ConvertToCutout))
      {
        if (target is not CSGNode csgNode)
        {
          csgNode = new CSGNode(new PolygonMesh(), (target as IGeometryNode<Vector3>)?.Material) { Name = target.Name, Layer = target.Layer };
          csgNode.SetSemantic(semantic);
          parent.Children.Add(csgNode);
          // Followed from now on, so the parts added below regenerate the building.
          OnNodeCreated(csgNode);
          ConvertNode(target, "AddedPart");
          csgNode.Children.Add(target);
        }

        foreach (var node in removedParts)
        {
          ConvertNode(node, "RemovedPart");
          csgNode.Children.Add(node);
        }
      }
    }

    private void OnSceneViewerMouseLeftButtonUp(object sender, EventArgs e)
    {
      // The translator is reset only if it was working on nodes other than the current selection;
      // those nodes become snap targets again.
      if (_translator != null && _translator.IsEnabled && _translator.TranslatedNodes != _sceneEditor.SceneManager.SelectedNodes)
      {
        _translator.IsEnabled = false;

        if (_translator.TranslatedNodes != null)
        {
          foreach (var translatedNode in _translator.TranslatedNodes)
          {
            RemoveNodeFromSnapperIgnoredNodes(translatedNode);
          }
        }

        _translator.TranslatedNodes = _sceneEditor.SceneManager.SelectedNodes;
      }
      else if (IsManipulatingOn && SceneManager.IsBVHRegenerationSuppressed)
      {
        SceneManager.RegenerateBVHIfSuppressed();

        foreach (ISceneNode<Vector3> node in SceneManager.SelectedNodes)
        {
          GenerateLineSnapNodes(node);
        }
      }

      Rotator rotator = Observers.OfType<Rotator>().FirstOrDefault();

      // Mirrors the mouse-down step: nodes hidden from the snapper during rotation are restored.
      if (rotator?.IsEnabled == true && rotator.StateMachine.State == "Rotation")
      {
        foreach (var node in SceneManager.SelectedNodes)
        {
          RemoveNodeFromSnapperIgnoredNodes(node);
        }
      }

      // Without an active factory the suppression helper is renewed, which lets any deferred
      // regeneration run and starts a new suppression.
      if (ActiveFactory == null && _bvhRegenerationSuppressHelper != null)
      {
        _bvhRegenerationSuppressHelper.Dispose();
        _bvhRegenerationSuppressHelper = SceneManager.SuppressBVHRegeneration();
      }

      // The property-changing handler is only wanted while the left button is held.
      this.SceneEditor.PropertyChanging -= OnSceneViewerPropertyChanging;

      this.ResetTrackball();
    }

    private void OnSceneViewerMouseButtonUp(object sender, EventArgs e) => this.UpdateOverlayAfterWhile();

    private void AddNodeToSnapperIgnoredNodes(ISceneNode<Vector3> translatedNode)
    {
      Snapper.Settings.IgnoredNodes.Add(translatedNode.ThisAndAllChildren());
    }

    private void RemoveNodeFromSnapperIgnoredNodes(ISceneNode<Vector3> translatedNode)
    {
      Snapper.Settings.IgnoredNodes.Remove(translatedNode.ThisAndAllChildren());
    }

    private void OnSceneViewerMouseLeftButtonDown(object sender, EventArgs e)
    {
      this.ResetTrackball();

      Rotator rotator = Observers.OfType<Rotator>().FirstOrDefault();

      if (rotator?.IsEnabled == true && rotator.StateMachine.State == "Rotation")
      {
        foreach (var node in SceneManager.SelectedNodes)
        {
          AddNodeToSnapperIgnoredNodes(node);
        }
      }

      // Removing before adding keeps a single subscription if a button-up was missed.
      this.SceneEditor.PropertyChanging -= OnSceneViewerPropertyChanging;
      this.SceneEditor.PropertyChanging += OnSceneViewerPropertyChanging;

      // Only for a plane working plane: the plane is moved to the cursor position under the press.
      if (_translator.IsEnabled && _sceneEditor.WorkingPlane.Geometry is Plane)
      {
        IList<ISceneNode<Vector3>> translatedNodes = _translator.TranslatedNodes;
        // TranslatedNodes is cleared while the plane moves so the nodes are not moved with it,
        // then restored.
        _translator.TranslatedNodes = null;
        // For the plane it would always return 0 vector so turn it off now.
        bool snapProject = Snapper.ProjectOnWorkingPlane;
        Snapper.ProjectOnWorkingPlane = false;
        Snapper.UpdateFromOldCursorPosition();

        MatrixD3 tmatrix = _sceneEditor.WorkingPlane.Transformation.ToMatrixD3();
        tmatrix.Offset = ((SceneViewerHost<Vector3>)_sceneEditor).CursorPositionInWorld;
        DoSetWorkingPlaneTransformation(tmatrix);

        // The projection setting is restored after the plane update.
        Snapper.ProjectOnWorkingPlane = snapProject;
        _translator.TranslatedNodes = translatedNodes;
      }
    }

    private void OnSceneViewerMouseRightButtonDown(object sender, EventArgs e) => this.ResetTrackball();

    private void OnSceneViewerPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.SinglePropertyName() == nameof(SceneViewerHost<Vector3>.CursorPositionInWorld))
      {
        _currentAreaPositionViewModel.CursorPositionInWorld = SceneEditor.CursorPositionInWorld;
      }
    }

    /// <summary>
    /// Only acts while the left button is down, the translator is idle, and the unsnapped viewport
    /// cursor changes.
    /// </summary>
    private void OnSceneViewerPropertyChanging(object sender, PropertyChangedEventArgs e)
    {
      if (this._translator.IsEnabled || !NavigationService.Current.IsMouseLeftButtonDown())
        return;

      if (e.SinglePropertyName() != nameof(_sceneEditor.CursorPositionOnViewportWithoutSnap))
        return;

      if (this._sceneEditor.SceneManager.HighlightedNodes.Count > 0)
      {
        //Cancel the manipulation if the transformation by hit should be ignored 
        if (this.SceneManager.HighlightedNodes.All(n => n.IsFactoryManipulationNode()))
        {
          // The old cursor position is used so the translation starts where the button was
          // pressed.
          this._cursorPosition = (Vector2)(e as LorsaRa.Common.Events.PropertyChangedEventArgs).OldValue;

          _ignoredNodesCache.Clear();
          _ignoredNodesCache.Add(_snapper.Settings.IgnoredNodes);

          // The flag is set only around enabling the translator and cleared again right after.
          _skipManipulationNodesUpdate = true;
          this._translator.TranslatedNodes = this.SceneManager.HighlightedNodes.ToArray();
          this._translator.IsEnabled = true;
          this._translator.AutoReset = false;

          _cursorPosition = null;
          _skipManipulationNodesUpdate = false;
        }
      }
    }
  }
}
