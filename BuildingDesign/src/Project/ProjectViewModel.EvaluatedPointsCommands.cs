/*
 * Commands on the project view model that work on evaluated-point groups and on the current
 * selection. They find points near walls, export groups to a live CAD session or to a DXF file,
 * and remove selected items or single factory points. GetEvaluatedPointsGroupFromSelectedItems
 * feeds the find and both export commands; when the selection yields no groups, it falls back to
 * the groups of the current room or area. CAD export runs as a cancellable task shown through a
 * background-task view model, while DXF export runs inline with a transformation derived from the
 * matching imported drawing. Removal happens inside one action-stack transaction, so it is a
 * single undoable step.
 */
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.IO.WWCAD;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.CAD;
using LorsaRa.UI.WPF;
using BuildingDesign.Project.Tree;
using LorsaRa.Common.Collections;
using LorsaRa.Math;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.WPF;
using LorsaRa.UI.WPF.MVVM;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Room;
using BuildingDesign.Services;
using BuildingDesign.Views;
using Task = System.Threading.Tasks.Task;
using Vector = System.Windows.Vector;


using System.IO;


using System.Windows.Media;


using Helper = BuildingDesign.Helper;
using BuildingDesign.Project.Tree;
using BuildingDesign.Project;



using BuildingDesign.EvaluatedPointsGroups;
using Item = BuildingDesign.Project.Tree.Item;


using BuildingDesign;
using System.Media;
using System.Net.NetworkInformation;
using LorsaRa.Common.IO;
using LorsaRa.Common.Qualities;
using BuildingDesign.Services;


namespace BuildingDesign.Project
{
  public partial class ProjectViewModel : SimpleViewModelBase<BuildingDesign.Project.Project>, IWeakEventListener
  {
    /// <summary>
    /// Replaces the selection with every enabled evaluated point that lies within a user-chosen
    /// distance of a wall, or optionally of an object, in the current room or area.
    /// </summary>
    private void OnFindEvaluatedPointsCloseToTheWalls()
    {
      if (this.CurrentRoomOrArea == null)
        return;

      var evaluatedPointsGroupForSelectedItems = this.GetEvaluatedPointsGroupFromSelectedItems();

      if (evaluatedPointsGroupForSelectedItems.IsNullOrEmpty())
      {
        NavigationService.Current.ShowMessageBox(Properties.Resources.NoEvaluatedPointsGroupsFound, ApplicationInfo.Instance.Name,
          BradazaMessageBoxButton.OK, BradazaMessageBoxImage.Information);
        return;
      }


     
      // The default of 1.0 is clamped by the paddings of the first grid factory only. For example,
      // LeftPadding 0.5 and FrontPadding 0.8 give a starting distance of 0.5.
      var maxDistance = 1.0;
      var factory = evaluatedPointsGroupForSelectedItems.OfType<GridNodeOnSurfaceFactory>()
        .FirstOrDefault();

      if (factory != null)
      {
        maxDistance = Math.Min(maxDistance, factory.LeftPadding);
        maxDistance = Math.Min(maxDistance, factory.FrontPadding);
      }

      // For an area, objects are always included and the user cannot change that. For a room, the
      // checkbox can be toggled.
      var isArea = this.CurrentRoomOrArea.Semantic() == "Area";
      var viewModel = new DistanceViewModel()
      {
        Model = maxDistance,
        WindowTitle = Properties.Resources.FindEvaluatedPointsCloseToTheWalls,
        UseGeneralObjects = isArea,
        CanChangeUseGeneralObjects = !isArea
      };

      // NavigateTo returns a nullable bool, so a false or null result, such as a cancelled dialog,
      // aborts the command.
      if (NavigationService.Current.NavigateTo(viewModel) != true)
        return;

      // The test distance is shrunk by 0.001, so entering 0.5 tests with 0.499.
      maxDistance = viewModel.Model - 0.001;

      var nodes = new List<ISceneNode<Vector3>>();
      var obstacleIntersectables = new List<IIntersectable<Vector3>>();
      // Wall nodes contribute their existing intersectables. Walls without one are skipped rather
      // than failing.
      foreach (var wallNode in this.CurrentRoomOrArea.FindSemanticPath("Wall")
                 .OfType<IGeometryNode>())
      {
        var intersectable = wallNode.Intersectable;
        if (intersectable == null)
          continue;

        obstacleIntersectables.Add(intersectable);
      }

      if (viewModel.UseGeneralObjects)
      {
        foreach (var objNode in this.CurrentRoomOrArea.FindSemanticPath("Object", false))
        {
          // Every geometry node below each object is considered, and disabled ones are skipped.
          foreach (var geometryNode in objNode
                     .ThisAndAllChildren()
                     .OfType<IGeometryNode>())
          {
            if (geometryNode.IsEnabledInStructure == false)
              continue;

            if (geometryNode.Geometry is ExtrudedGeometryVector extrudedGeometryVector)
            {
              // A polygon-based extrusion is cloned before its base is extended by maxDistance, so
              // the geometry in the scene is not changed. The enlarged clone is turned into an
              // intersectable using the node's global transformation.
              if (extrudedGeometryVector.Base is Polygon)
              {
                extrudedGeometryVector = extrudedGeometryVector.CloneOrDefault();
                var polygon = extrudedGeometryVector.Base as Polygon;
                Polygon.Extend(polygon.Points, polygon.PlaneNormal, maxDistance);
                var intersectable = ((Geometry<Vector3>)extrudedGeometryVector).CreateIntersectable(
                  geometryNode.GlobalTransformation);
                if (intersectable == null)
                  continue;

                obstacleIntersectables.Add(intersectable);
                // Continuing here keeps the node's own intersectable from being added as well.
                // When the clone yields no intersectable, the node adds nothing at all.
                continue;
              }
            }

            // Any other geometry uses the node's intersectable unchanged.
            var intersectable2 = geometryNode.Intersectable;
            if (intersectable2 != null)
              obstacleIntersectables.Add(intersectable2);
          }
        }
      }

      foreach (var evaluatedPointsGroup in evaluatedPointsGroupForSelectedItems)
      {
        foreach (var node in evaluatedPointsGroup.Children)
        {
          if (node.IsEnabledInStructure == false)
            continue;

          // A point's position is the origin pushed through its global transformation. With no
          // transformation, it stays at Vector3.Zero.
          var transformedPoint = Vector3.Zero;
          node.GlobalTransformation?.TransformPoint(ref transformedPoint);
          foreach (var obstacleIntersectable in obstacleIntersectables)
          {
            // Breaking on the first hit adds each point once, however many obstacles it touches.
            if (obstacleIntersectable.Intersects(transformedPoint, maxDistance))
            {
              nodes.Add(node);
              break;
            }
          }
        }
      }

      // Clearing first makes this a replacement, so an empty result leaves nothing selected.
      this.Model.SelectedItems.Clear();
      this.Model.SelectedItems.Add(nodes);
    }

    private bool OnCanExportEvaluatedPointsToCAD()
    {
      if (IsManipulatingOn)
        return false;

      // Export is disabled while manipulating. Otherwise the result is the cached flag.
      return _canExportEvaluatedPointsGroupToCad;
    }

    private async Task OnExportEvaluatedPointsToCAD()
    {
      var evaluatedPointsGroupForSelectedItems = this.GetEvaluatedPointsGroupFromSelectedItems();
      if (evaluatedPointsGroupForSelectedItems.Length == 0)
        return;

      // No groups or a failed attach ends the command silently. The attach handle is disposed only
      // after the awaited export and the switch back to CAD.
      if (!CADProvider.Instance.TryAttach(out var disposable))
        return;

      using (disposable)
      {
        var cadInterop = CADProvider.Instance.ActiveInterop;
        await this.ExportEvaluatedPointGroupsToCad(Tuple.Create(evaluatedPointsGroupForSelectedItems, cadInterop, new CancellationTokenSource()));
        cadInterop.SwitchToCad();
      }
    }

    /// <summary>
    /// Collects distinct groups from the selection. A selected evaluated point contributes its
    /// parent group, while any other node is searched for groups beneath it. The hash set removes
    /// duplicates, and an empty array is returned when there is no project.
    /// </summary>
    public IEvaluatedPointsGroup[] GetEvaluatedPointsGroupFromSelectedItems()
    {
      var project = this.Model;
      if (project == null)
        return Array.Empty<IEvaluatedPointsGroup>();

      var sceneNodes = this.GetSelectedNodes(project.SelectedItems, project);
      var sceneNodesHashSet = new HashSet<IEvaluatedPointsGroup>();
      foreach (var node in sceneNodes)
      {
        if (node.Semantic() == "EvaluatedPoint")
        {
          sceneNodesHashSet.AddNotNull(node.FindSemanticParent("EvaluatedPointsGroup") as IEvaluatedPointsGroup);
        }
        else
        {
          node.FindSemanticPath("EvaluatedPointsGroup", null, sceneNodesHashSet, true, false);
        }
      }

      // The room or area fallback applies only when the selection yielded nothing.
      if(sceneNodesHashSet.Count == 0 && this.CurrentRoomOrArea != null)
      {
        this.CurrentRoomOrArea.FindSemanticPath("EvaluatedPointsGroup", null, sceneNodesHashSet, true, false);
      }
      
      return sceneNodesHashSet.ToArray();
    }

    private Task<bool> ExportEvaluatedPointGroupsToCad(
      Tuple<IEvaluatedPointsGroup[], ICADInterop, CancellationTokenSource> data)
    {
      // The task is only constructed here. It is passed by ref, together with the token source, to
      // the background-task view model. Cancellation is checked between groups, so a group already
      // being exported finishes; the result is false when cancelled and true when all groups were
      // exported.
      var task = new Task<bool>(o =>
        {
          var tuple = o as Tuple<IEvaluatedPointsGroup[], ICADInterop, CancellationTokenSource>;

          foreach (var t in tuple.Item1)
          {
            if (tuple.Item3.IsCancellationRequested)
              return false;

            // The identity matrix exports scene coordinates unchanged.
            this._evaluatedPointsGroupsExportService.ExportEvaluatedPointsToCAD(tuple.Item2, t, MatrixD3.Identity);
            this.OnExportEvaluationPointGrouptoCAD(t);
          }

          return true;
        }
        , data);

      NavigationService.Current.NavigateTo(
        BuildingDesign.Helper.CreateBackgroundTaskViewModel(ref task, Properties.Resources.ExportEvaluatedPointsToCAD,
          data.Item3), false);
      return task;
    }

    private void OnExportEvaluatedPointsToDXF()
    {
      var evaluatedPointsGroupForSelectedItems = this.GetEvaluatedPointsGroupFromSelectedItems();
      if (evaluatedPointsGroupForSelectedItems.Length == 0)
        return;

      // The length quality from the settings is handed to the DXF interop together with the
      // project name.
      var lenghtQuality =
        ApplicationSettings.Instance.GetValue<IQuality<double>>(BuildingDesign.Helper.LenghtQualityProperty);
      var dxfInterop = new DXFCADInterop(Properties.Resources.SelectOriginalDrawing,
        Properties.Resources.ExportEvaluatedPointsToDXF,
        Properties.Resources.DwgOrDxfFiles, this.Model.Name.CurrentOrDefault(), Properties.Resources.ExportFailed,
        lenghtQuality);
      if (!CADProvider.Instance.TryAttach(out var disposable, false, dxfInterop))
        return;

      // The transformation is computed from the attached drawing's file name before any group is
      // written, and every group shares it.
      var transformation = this.GetDxfTransformation((string)dxfInterop.Document.Filename);
      using (disposable)
      {
        foreach (var evaluatedPointsGroup in evaluatedPointsGroupForSelectedItems)
        {
          this._evaluatedPointsGroupsExportService.ExportEvaluatedPointsToCAD(dxfInterop, evaluatedPointsGroup,
            transformation);
          this.OnExportEvaluationPointGrouptoCAD(evaluatedPointsGroup);
        }
      }
    }

    public MatrixD3 GetDxfTransformation(string fileName)
    {

      // Looks for the imported DXF node whose Tag equals the file name. Without a match, the
      // points are written untransformed.
      var scene3DNode = this.Model.Scene().FindSemanticPath("Dxf", false)
        .FirstOrDefault(n => (string)n.Tag == fileName);


      if (scene3DNode == null)
        return MatrixD3.Identity;


      // Combines the node's placement with the inverse of Dxf.ImportMatrix and returns the inverse
      // of that product. The result maps scene coordinates back into the drawing's own
      // coordinates.
      var matrixD3 = scene3DNode.Transformation.ToMatrixD3();
      matrixD3.Prepend(Dxf.ImportMatrix.Inverse);
      return matrixD3.Inverse;
    }

    private bool OnCanRemove()
    {
      return this._canRemoveSelectedItems && !IsManipulatingOn;
    }

    private void OnRemove()
    {
      var model = Model;
      string actionName;
      // The question names the item count only when more than one item is selected.
      if (model.SelectedItems.Count > 1)
      {
        actionName = string.Format(Properties.Resources.RemoveItemsQuestion, model.SelectedItems.Count);
      }
      else
      {
        actionName = Properties.Resources.RemoveItemQuestion;
      }

      // Only an explicit No cancels.
      if (NavigationService.Current.ShowMessageBox(actionName, ApplicationInfo.Instance.Name,
          BradazaMessageBoxButton.YesNo, BradazaMessageBoxImage.Question) == BradazaMessageBoxResult.No)
      {
        return;
      }

      StopManipulators();
      ISceneNode<Vector3> sceneNode = null;
      // The item to select afterwards is looked up before anything is removed, while the selected
      // items are still in the tree.
      var parentItem = TreeViewModel.FindItemToSelect(model.SelectedItems);
      object objToSelect = null;
      if(parentItem != null)
        objToSelect = parentItem.Tag;
     

      var name1 = BuildingDesign.Helper.GetActionName(LorsaRa.Common.Properties.Resources.Remove, model.SelectedItems);
      using (model.ActionStack.BeginTransaction(name1))
      {
        // The selection is copied before clearing so that the loop does not iterate a collection
        // being emptied.
        var array = model.SelectedItems.ToArray();
        model.SelectedItems.Clear();
        foreach (var obj in array)
        {
          // Only scene nodes that still have a parent are detached. sceneNode keeps the last
          // removed node's parent as a fallback selection, and a building rebuild is queued to run
          // after the transaction when the removed semantic affects the mesh.
          if (obj is ISceneNode<Vector3> sceneNode1 && sceneNode1.IsNotNull() &&
              (sceneNode1.Parent.IsNotNull()))
          {
            sceneNode = sceneNode1.Parent;
            OnNodeRemoving(sceneNode1);
            sceneNode1.Parent.Children.Remove(sceneNode1);
            var semantic = sceneNode1.Semantic();
            if (AffectsGeometryMesh(semantic))
            {
              this.RegenerateBuildingAfterTransactionEnds(null, sceneNode.Building());
            }
          }

          else if (obj is Roof.Roof)
          {
            // A roof is removed by clearing the Roof of the room that is its parent in the tree.
            var room = TreeViewModel.FindTreeViewItem(obj)?.Parent?.Tag as Room.Room;
            if (room != null)
              room.Roof = null;
          }
        }

        if (objToSelect == null)
          objToSelect = sceneNode;

        UIElement element = null;
        if(objToSelect != null)
        {
          // The fallback is selected only if it is still in the tree; otherwise the selection ends
          // up empty. Focus goes to the tree view when one is found and to this view otherwise.
          if (TreeViewModel.FindTreeViewItem(objToSelect) != null)
          {
            model.SelectedItems.SetFrom(objToSelect);
            element = TreeViewModel.FindViewHost(true)?.FindChild<TreeViewEx>();
          }
          else
          {
            model.SelectedItems.Clear();
          }
        }
        else
          model.SelectedItems.Clear();

        model.UpdateSceneLayers();
        UpdateCurrentNodes();
        if (element != null)
          element.Focus();
        else
          Focus();
      }

      // Runs after the transaction has closed.
      RegenerateResultsOverviewAfterWhile();
    }


    private bool OnCanRemovePoint()
    {
      if (IsManipulatingOn)
        return false;

      // Exactly one highlighted node is required, and it must be a factory manipulation node.
      if (SceneManager.HighlightedNodes.Count == 1)
        return SceneManager.HighlightedNodes[0].IsFactoryManipulationNode();

      return false;
    }

    private void OnRemovePoint()
    {
      if (SceneManager.HighlightedNodes.Count != 1)
        return;

      var node = SceneManager.HighlightedNodes[0];
      // Nodes that carry no factory are ignored. The removal is wrapped in a transaction so that
      // it can be undone.
      if (node.Value(SceneNodeFactory<Vector3>.SceneNodeFactoryProperty) is not SceneNodeFactory<Vector3> factory)
        return;

      using (this.Model.ActionStack.BeginTransaction(Properties.Resources.RemovePoint))
        factory.RemovePoint(node);
    }

    private bool OnCanAddPoint(object parameter)
    {
      if (IsManipulatingOn)
        return false;

      // Adding a point needs exactly one selected item and any factory manipulation node among the
      // root's direct children.
      if (this.Model.SelectedItems.Count != 1)
        return false;

      return SceneManager.Root.Children.Any(n => n.IsFactoryManipulationNode());
    }
  }
}
