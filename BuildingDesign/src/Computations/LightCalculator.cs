/*
 * Coordinates lighting computations for a project: it collects the radiosity and evaluated-points
 * computations prepared for scene nodes, orders them, and wraps them in a MultiComputation. When
 * that run completes, it runs the post-processing steps of the active plugins' computation
 * methods; when it is cancelled, it clears the partial results. A run starts in
 * PrepareComputation, which resets earlier state, suppresses the project's action stack and
 * subscribes to completion. OnComputationCompleted releases that suppression and resets the
 * pending list and tracked nodes. The class also keeps the 3D view mode's interior and exterior
 * illumination ranges and the false-colours legend's visibility and quality label up to date as
 * the view mode changes. Completion and clearing are announced through an event and the
 * weak-reference messenger.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Common.Events;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using static BuildingDesign.Helper;

namespace BuildingDesign.Computations
{
    /// <summary>
    /// Property-change notifications for ShowFalseColorsLegend and
    /// IlluminationValuesQualityShortcut go through SetValue, which is passed whether the value
    /// differs, so unchanged assignments need not notify.
    /// </summary>
    public class LightCalculator : NotifyPropertyChangeSimple
    {
      #region Private Fields

      /// <summary>
      /// Nodes whose views are recreated once the current run finishes. A hash set, so a node added
      /// both through AddComputation and by PrepareComputation is held once.
      /// </summary>
      private HashSet<ISceneNode<Vector3>> _scenes = new HashSet<ISceneNode<Vector3>>();
    /// <summary>
    /// Filled through AddComputation, which is the only member here that adds to it.
    /// PrepareComputation clears it before each run, and OnComputationCompleted clears it after.
    /// </summary>
    private List<IComputation> _pendingComputations = new List<IComputation>();
    /// <summary>
    /// Non-null from a successful PrepareComputation until OnComputationCompleted disposes it. It
    /// doubles as the guard that rejects a second run while one is outstanding.
    /// </summary>
    private IDisposable _actionStackSuppressHelper;
    private bool _showFalseColorsLegend;
    private string _illuminationValuesQualityShortcut;

    #endregion //Private Fields

    #region Constructors

    /// <summary>
    /// Constructor
    /// </summary>
    public LightCalculator(ProjectViewModel projectViewModel)
    {
      ValidationHelper.ValidateNonNullArgument(projectViewModel, "projectViewModel");
      ValidationHelper.ValidateNonNullArgument(projectViewModel.Model, "projectViewModel.Model");

      // Both properties must be assigned before the calls below, which read Project through
      // ViewMode3D.
      Project = projectViewModel.Model;
      ProjectViewModel = projectViewModel;

      // The legend must exist before UpdateIlluminationValuesQualityShortcut, which asks it for
      // the quality label.
      FalseColorsLegend = new FalseColorsLegend();
      UpdateIlluminationValuesQualityShortcut();

      var viewMode = BuildingDesign.Project.Helper.ViewMode3D(projectViewModel.Model);

      // Subscribing keeps the luminance switch, the value ranges and the legend visibility in sync
      // with later view-mode edits.
      viewMode.PropertyChanged += OnViewModePropertyChanged;

      // The second argument is false here; the later refresh in UpdateViewModeIlluminationValues
      // passes true only when no current room is selected.
      FalseColorsLegend.SetModel(viewMode, false);

      EnsureShowFalseColorsLegend();
    }

    #endregion //Constructors

    #region Events

    public event EventHandler ComuptationCompleted;

    #endregion //Events

    #region Public Properties

    /// <summary>
    /// Gets objects implementing <see cref="IComputation"/>, which have ben prepared for computation.
    /// </summary>
    public IEnumerable<IComputation> PendingComputations
    {
      get
      {
        return _pendingComputations;
      }
    }

    /// <summary>
    /// Gets whether this computation calculator contains other unfinished computations.
    /// </summary>
    public bool HasPendingComputations
    {
      get
      {
        // True between preparing computations and either completion or the start of the next
        // preparation.
        return _pendingComputations.Count > 0;
      }
    }

    /// <summary>
    /// Gets computation methods available for the current project
    /// </summary>
    /// <seealso cref="GetComputationMethods(BuildingDesign.Project.Project)"/>
    public IComputationMethod[] ComputationMethods
    {
      get
      {
        // Rebuilt from the active plugins on every read, so methods below copy it into a local
        // before looping.
        return GetComputationMethods(Project);
      }
    }

    /// <summary>
    /// The model of the view.
    /// </summary>
    public BuildingDesign.Project.Project Project { get; }

    /// <summary>
    /// The view model of the view.
    /// </summary>
    public ProjectViewModel ProjectViewModel { get; }

    public FalseColorsLegend FalseColorsLegend { get; }

    public string IlluminationValuesQualityShortcut
    {
      get
      {
        return _illuminationValuesQualityShortcut;
      }

      set
      {
        SetValue(nameof(IlluminationValuesQualityShortcut), _illuminationValuesQualityShortcut != value, value, ref _illuminationValuesQualityShortcut);
      }
    }

        public bool ShowFalseColorsLegend
    {
      get
      {
        return _showFalseColorsLegend;
      }

      set
      {
        SetValue(nameof(ShowFalseColorsLegend), _showFalseColorsLegend != value, value, ref _showFalseColorsLegend);
      }
    }

    #endregion //Public Properties

    #region Public Methods

    /// <summary>
    /// Adds a computation to the pending computations.
    /// </summary>
    /// <param name="computation">The computation to be added.</param>
    public void AddComputation(IComputation computation)
    {
      // Radiosity computations also register their node, so ContainsComputationForNode and view
      // recreation on completion cover it; other computation kinds only join the pending list.
      if (computation is RadiosityComputation)
      {
        _scenes.Add((computation as RadiosityComputation).ComputedNode);
      }

      _pendingComputations.Add(computation);
    }

    /// <summary>
    /// Sorts pending aomputations, so they will be processed in correct order.
    /// </summary>
    public void SortComputations()
    {
      // The comparer takes a snapshot of the current list and derives a fixed order from it. Sort
      // then places each computation by its index in that order.
      var comparer = new Comparer(this._pendingComputations);
      _pendingComputations.Sort(comparer);
    }

        public MultiComputation PrepareComputation(ISceneNode<Vector3> sceneNode, Vector3 offset)
    {
      // A previous run is still outstanding until its completion handler disposes the suppression,
      // so preparation is refused rather than overwriting shared state.
      if (_actionStackSuppressHelper != null)
      {
        throw new InvalidOperationException("Other computation is already running.");
      }

      if (TypeHelper.IsNull(sceneNode))
      {
        return null;
      }

      // Results flagged as obsolete are cleared first, so the new run starts from empty values.
      if (sceneNode.Value<bool>(Helper.ComputationIsObsoleteProperty))
      {
        ClearComputedValues(sceneNode, null);
      }

      _pendingComputations.Clear();
      _scenes.Clear();

      // Receives this calculator; any computations it creates reach _pendingComputations only
      // through AddComputation. This overload does not call SortComputations afterwards.
      RadiosityComputation.Prepare(sceneNode, this, true, true, offset, null);

      // Nothing to compute: null is returned and no suppression is taken, so a later preparation
      // is still allowed.
      if (!HasPendingComputations)
      {
        return null;
      }

      foreach (var computation in PendingComputations)
      {
        if (computation is RadiosityComputation)
        {
          _scenes.Add((computation as RadiosityComputation).ComputedNode);
        }
      }

      // If only non-radiosity computations were prepared, the requested node is tracked anyway so
      // its view is recreated on completion.
      if (_scenes.Count == 0)
      {
        _scenes.Add(sceneNode);
      }

      var multiComputation = new MultiComputation(PendingComputations.ToArray());
      // The handler unsubscribes itself, so each MultiComputation notifies this calculator at most
      // once.
      multiComputation.ComputationCompleted += OnComputationCompleted;

      // Kept open across the whole run and disposed only in OnComputationCompleted. If the
      // returned computation is never run to completion, every later PrepareComputation throws.
      _actionStackSuppressHelper = Project.ActionStack.Suppress();

      return multiComputation;
    }

        public MultiComputation PrepareComputation(IList<ISceneNode<Vector3>> sceneNodes, Vector3 offset, string[] usedMethodIds = null)
    {
      if (_actionStackSuppressHelper != null)
      {
        throw new InvalidOperationException("Other computation is already running.");
      }

      // Null or empty input returns null before any state is cleared.
      if (sceneNodes.IsNullOrEmpty())
      {
        return null;
      }

      _pendingComputations.Clear();
      _scenes.Clear();

      foreach (var sceneNode in sceneNodes)
      {
        if (sceneNode.Value<bool>(Helper.ComputationIsObsoleteProperty))
        {
          ClearComputedValues(sceneNode, null);
        }

        // Unlike the single-node overload, the third argument is false and the caller's method ids
        // are forwarded. Computations from all nodes accumulate in one pending list.
        RadiosityComputation.Prepare(sceneNode, this, false, true, offset, usedMethodIds);
      }

      if (!HasPendingComputations)
      {
        return null;
      }

      // When only evaluated points computations were prepared, the nodes themselves are tracked so
      // that completion still recreates their views.
      if (_scenes.Count == 0)
      {
        foreach (var sceneNode in sceneNodes)
        {
          _scenes.Add(sceneNode);
        }
      }

      // Sorting is needed here because several nodes' computations are mixed. The comparer orders
      // area radiosities first, then connected room groups, then evaluated points.
      SortComputations();

      var multiComputation = new MultiComputation(PendingComputations.ToArray());
      multiComputation.ComputationCompleted += OnComputationCompleted;

      _actionStackSuppressHelper = Project.ActionStack.Suppress();

      return multiComputation;
    }

    /// <summary>
    /// Gets wheter this computation calculator contains computation for the specified scene node.
    /// </summary>
    /// <param name="sceneNode">The node to check for its computation.</param>
    public bool ContainsComputationForNode(ISceneNode<Vector3> sceneNode)
    {
      // Only nodes tracked for the current or last-prepared run count; the set is emptied when a
      // run completes.
      return _scenes.Contains(sceneNode);
    }

    /// <summary>
    /// Gets whether this computation calculator contains computation for the specified scene node.
    /// </summary>
    /// <param name="evaluatedPointsGroup">The node with evaluated points group.</param>
    /// <param name="mode">Illumination mode.</param>
    public bool ContainsComputationForEvaluatedPointsGroup(ISceneNode<Vector3> evaluatedPointsGroup, Mode mode)
    {
      for (int i = 0; i < _pendingComputations.Count; i++)
      {
        if (_pendingComputations[i] is EvaluatedPointsComputation)
        {
          var computation = _pendingComputations[i] as EvaluatedPointsComputation;

          // The mode is matched by reference identity through the object casts, not by any
          // overridden equality.
          if (computation.EvaluatedPointsGroup == evaluatedPointsGroup && (object)computation.Radiosity.Context == (object)mode)
          {
            return true;
          }
        }
      }

      return false;
    }

        public void ClearComputedValues(ISceneNode<Vector3> node, ISceneNode<Vector3> oldParent = null)
    {
      if (TypeHelper.IsNull(node))
      {
        return;
      }

      // The clearing done by the computation methods happens while the action stack is suppressed,
      // and the cleared message is sent only after the suppression ends.
      using (Project.ActionStack.Suppress())
      {        
        var computationMethods = ComputationMethods;

        foreach (var computationMethod in computationMethods)
        {
          computationMethod.ClearComputedValues(ProjectViewModel, node, oldParent);
        }
      }

      RaiseComputationCleared();
    }

        /// <summary>
        /// Clears all illumination data calculated for the specified project.
        /// </summary>
        public void ClearComputedValues()
    {
      // Unlike the single-node overload, this one clears without suppressing the action stack.
      var scene = ProjectViewModel.Model.Scene();
      var computationMethods = ComputationMethods;

      // Clear all areas at first and then all rooms.
      
      var areaPath = scene.FindSemanticPath("Area", false);
      var roomPath = scene.FindSemanticPath("Room", false);

      foreach (var node in areaPath)
      {
        foreach (var computationMethod in computationMethods)
        {
          computationMethod.ClearComputedValues(ProjectViewModel, node, null);
        }
      }

      foreach (var node in roomPath)
      {
        foreach (var computationMethod in computationMethods)
        {
          computationMethod.ClearComputedValues(ProjectViewModel, node, null);
        }
      }

      RaiseComputationCleared();
    }

        /// <summary>
        /// Gets an array of all comutation methods used by plugins used by given project.
        /// </summary>
        /// <param name="project">Project, for anich methods are returned..</param>
        internal static IComputationMethod[] GetComputationMethods(BuildingDesign.Project.Project project)
    {
      // Flattens every active plugin's computation methods into one array in plugin order; a
      // plugin with several methods contributes all of them.
      return BuildingDesign.Project.Helper.ActivePlugins(project).
        SelectMany(p => p.ComputationMethods).
        ToArray();
    }
    
    internal static void ClearComputation(ISceneNode<Vector3> node, IList<Mode> modes)
    {
      // Per-mode results are cleared first, then the mode-less calculation. Passing null modes
      // clears only the latter.
      if (modes != null)
      {
        for (int i = 0; i < modes.Count; i++)
        {
          Helper.ClearLightCalculation(node, modes[i]);
        }
      }

      Helper.ClearLightCalculation(node);
    }

    public void UpdateViewModeIlluminationValues(bool updateViews = false)
    {
      if (Project == null)
      {
        return;
      }

      var viewMode = Project.ViewMode3D();

      // A null render window makes the static overload return early without touching the ranges,
      // but the legend below is still refreshed.
      UpdateViewModeIlluminationValues(Project, viewMode, ProjectViewModel.SceneEditor?.CurrentRenderWindow, updateViews);

      // The second argument is true only when no room is currently selected.
      FalseColorsLegend.SetModel(viewMode, ProjectViewModel.CurrentRoom == null);

      EnsureShowFalseColorsLegend();
    }

        public static void UpdateViewModeIlluminationValues(BuildingDesign.Project.Project project, ViewMode3D viewMode, RenderWindow<Vector3> renderWindow, bool updateViews = false)
    {
      if (project == null || renderWindow == null || viewMode == null)
      {
        return;
      }

      var scene = project.Scene();
      var computationModes = project.ComputationModes();

      if (scene == null || viewMode == null || computationModes == null)
      {
        return;
      }

      // When any road or junction node exists, luminance display is switched off before the values
      // are read, so the ranges are computed from the other value kind.
      if (scene.FindSemanticPath("Road", false).Count > 0 ||
        scene.FindSemanticPath("Junction", false).Count > 0)
      {
        viewMode.ShowLuminanceValues = false;
      }

      var channelName = viewMode.IlluminationGeometryViewer.ChannelName;

      var roomNodes = new List<IGeometryNode<Vector3>>();

      // Room nodes and their values give the interior range, clipped by the view mode's interior
      // margins.
      ValuesHistogram.GetRoomNodes(scene, roomNodes);
      var minMax = ValuesHistogram.GetMinMaxIllumination(ValuesHistogram.GetValues(roomNodes, channelName, computationModes, viewMode.ShowLuminanceValues), viewMode.LowerMargin, viewMode.UpperMargin);
      string[] computedAreas;

      if (updateViews && renderWindow != null)
      {
        foreach (var node in roomNodes)
        {
          renderWindow.SceneViewer.EnqueViewUpdate(node);
        }
      }

      // The same list is reused for the exterior pass, which is why room view updates are queued
      // before clearing it.
      roomNodes.Clear();

      // Exterior areas are the node semantics named by any light computation method as area
      // occlusion nodes, with duplicates removed.
      computedAreas = GetComputationMethods(project).OfType<LightComputationMethod>().
        SelectMany(m => m.AreaOcclusionNodesSemantics).Distinct().ToArray();
      
      ValuesHistogram.GetAreaNodes(scene, computedAreas, roomNodes);

      // Uses the separate exterior margins, so interior and exterior colour scales are
      // independent.
      var minMaxExterior = ValuesHistogram.GetMinMaxIllumination(ValuesHistogram.GetValues(roomNodes, channelName, computationModes, viewMode.ShowLuminanceValues), viewMode.LowerMarginExterior, viewMode.UpperMarginExterior);

      viewMode.MinIllumination = minMax.Item1;
      viewMode.MaxIllumination = minMax.Item2;

      viewMode.ExteriorMinIllumination = minMaxExterior.Item1;
      viewMode.ExteriorMaxIllumination = minMaxExterior.Item2;

      if (updateViews && renderWindow != null)
      {
        foreach (var node in roomNodes)
        {
          renderWindow.SceneViewer.EnqueViewUpdate(node);
        }
      }

      var host = renderWindow?.Host;

      if (host != null)
      {
        // Requests a redraw so the new ranges show up without waiting for other changes.
        host.NeedsRedraw = true;
      }
    }

    private void UpdateIlluminationValuesQualityShortcut()
    {
      var viewMode = Project?.ViewMode3D();

      if (viewMode == null)
      {
        return;
      }

      // Assigning through the property raises a change notification only when the label differs.
      IlluminationValuesQualityShortcut = FalseColorsLegend.GetFalseColorsLegendQuality(viewMode);
    }

    #endregion //Public Methods

    #region Private Methods

    /// <summary>
    /// Treats two plane keys as equal when PlaneD differs by at most 0.01 and the normals are
    /// within one degree (PI/180 radians).
    /// </summary>
    private struct OpeningKey : IEquatable<OpeningKey>
    {
      #region Public Properties

      public double PlaneD { get; set; }

      public Vector3 PlaneNormal { get; set; }

      #endregion //Public Properties

      #region Public Methods

      public override int GetHashCode()
      {
        // A constant hash puts every key in one bucket, so keys that are equal only within
        // tolerance still meet in hashed collections.
        return 0;
      }

      public override bool Equals(object obj)
      {
        return base.Equals(obj);
      }

      public bool Equals(OpeningKey other)
      {
        return DoubleHelper.Equal(PlaneD, other.PlaneD, 0.01) &&
          System.Math.Abs(PlaneNormal.AngleNormalized(other.PlaneNormal)) <= System.Math.PI / 180.0;
      }

      #endregion //Public Methods
    }

    /// <summary>
    /// Compares two computations, so that they can be orded by their computation sequence for proper work of GITentry computation.
    /// </summary>
    private class Comparer : IComparer<IComputation>
    {
      /// <summary>
      /// The final order; Compare uses each computation's index here.
      /// </summary>
      private List<IComputation> _computations;
      /// <summary>
      /// Scratch set of openings already visited during a graph walk, cleared before and after each
      /// walk.
      /// </summary>
      private HashSet<OpeningSide> _openings;

      public Comparer(IList<IComputation> computations)
      {
        _computations = new List<IComputation>(computations.Count);

        // Evaluated-points computations are ordered by SortIndex and appended last, after every
        // radiosity computation.
        var evaluatedPointsGroupsComputations = computations.OfType<EvaluatedPointsComputation>().OrderBy(c => c.SortIndex).ToArray();
        var radiositiesComputations = computations.OfType<RadiosityComputation>().ToList();

        var radiosityOutsideBuilding = new List<RadiosityComputation>();
        var radiosityComputations = new List<RadiosityComputation>();

        // Computations on area nodes are taken out and ordered per node first, so areas precede
        // all room computations.
        var radiositieAreasComputations = radiositiesComputations.Where(c => c.ComputedNode.IsArea()).ToList();
        radiositiesComputations.Remove(radiositieAreasComputations);

        // Sorts computations of each area node.

        foreach (var grp in radiositieAreasComputations.GroupBy(c => c.ComputedNode))
        {
          radiosityComputations.Clear();
          radiosityComputations.AddRange(grp);
          radiosityComputations.Sort(CompareTo);
          _computations.AddRange(radiosityComputations);
        }

        // Following loop groups the remaining computations by the connections of their radiosities.

        _openings = new HashSet<OpeningSide>();

        while (radiositiesComputations.Count > 0)
        {
          radiosityComputations.Clear();
          // Seeds a new group with the last remaining computation. The loop below pulls in every
          // remaining computation on the same node or reachable from the seed's radiosity through
          // openings.
          radiosityComputations.Add(radiositiesComputations[radiositiesComputations.Count - 1]);
          radiositiesComputations.RemoveAt(radiositiesComputations.Count - 1);

          // Iterating backwards keeps the indices valid while items are removed.
          for (int i = radiositiesComputations.Count - 1; i >= 0; i--)
          {
            _openings.Clear();

            if (object.ReferenceEquals(radiosityComputations[0].ComputedNode, radiositiesComputations[i].ComputedNode) ||
                AreConnected(radiosityComputations[0].Radiosity, radiositiesComputations[i].Radiosity, _openings))
            {
              radiosityComputations.Add(radiositiesComputations[i]);
              radiositiesComputations.RemoveAt(i);
            }
          }

          _openings.Clear();
          radiosityComputations.Sort(CompareTo);
          _computations.AddRange(radiosityComputations);
        }

        // Adds all the computations for data evaluated points.

        _computations.AddRange(evaluatedPointsGroupsComputations);
      }

      /// <summary>
      /// Any computation missing from the built order gets index -1 and sorts before all others.
      /// List.Sort is unstable, so the relative order among such items is not kept.
      /// </summary>
      public int Compare(IComputation x, IComputation y)
      {
        var xIndex = _computations.IndexOf(x);
        var yIndex = _computations.IndexOf(y);

        return xIndex.CompareTo(yIndex);
      }

      /// <summary>
      /// For example, two nodes both in pass 2, where one room opens straight to the exterior
      /// (distance 1) and another reaches it only through that room (distance 2): the first sorts
      /// earlier.
      /// </summary>
      private int CompareTo(RadiosityComputation a, RadiosityComputation b)
      {        
        // Computations are ordered by their pass at first. Computations of different nodes
        // with the same pass are then ordered topologically, so that rooms with the shortest
        // path through openings to the exterior will be computed first.

        if (object.ReferenceEquals(a.ComputedNode, b.ComputedNode))
        {
          return a.Pass.CompareTo(b.Pass);
        }
        else
        {
          int passCompareIndex = a.Pass.CompareTo(b.Pass);

          if (passCompareIndex != 0)
          {
            return passCompareIndex;
          }


          int aDistanceToExterior = DistanceToExterior(a.Radiosity, _openings);
          _openings.Clear();
          int bDistanceToExterior = DistanceToExterior(b.Radiosity, _openings);
          _openings.Clear();
          
          return aDistanceToExterior.CompareTo(bDistanceToExterior);
        }
      }

      private static bool AreConnected(Radiosity a, Radiosity b, HashSet<OpeningSide> passedOpenings)
      {
        // Returns false whenever either radiosity has no openings, even if the other one opens
        // onto it.
        if (a.Openings.Count == 0 || b.Openings.Count == 0)
        {
          // There are no openings, or there is no other radiosity.

          return false;
        }

        // a has some openings
        // b has some openings

        // Tries to find opening to b for radiosity a
        foreach (var opening in a.Openings)
        {
          // A direct opening from a to b is checked first, before any recursive search.
          if (ReferenceEquals(opening.OuterRadiosity, b))
          {
            return true;
          }
        }

        // Tries to find recursively reference to radiosity of b.
        foreach (var opening in a.Openings)
        {
          // Marking each opening before recursing stops cycles between rooms that open onto each
          // other from recursing forever.
          if (!passedOpenings.Contains(opening))
          {
            // Checks whether we didn't pass this opening.
            passedOpenings.Add(opening);

            if (AreConnected(opening.OuterRadiosity, b, passedOpenings))
            {
              return true;
            }
          }
        }

        // No path to b found
        return false;
      }

      /// <summary>
      /// Returns 1 when an opening leads straight to an exterior radiosity, otherwise one more than
      /// the smallest distance found through unvisited openings, or int.MaxValue when none reaches
      /// the exterior. For example, room A opening to corridor B, which opens outside, gives B = 1
      /// and A = 2.
      /// </summary>
      private static int DistanceToExterior(Radiosity radiosity, HashSet<OpeningSide> passedOpenings)
      {
        foreach (var opening in radiosity.Openings)
        {
          if (opening.OuterRadiosity.IsExterior == true)
          {
            return 1;
          }
        }

        int distance = int.MaxValue;

        // Tries to find recursively the shortest path to the exterior.
        foreach (var opening in radiosity.Openings)
        {
          if (!passedOpenings.Contains(opening))
          {
            // Checks whether we didn't pass this opening.
            passedOpenings.Add(opening);

            int newDistance = DistanceToExterior(opening.OuterRadiosity, passedOpenings);

            // The int.MaxValue check keeps an unreachable branch from overflowing when 1 is added.
            if (newDistance != int.MaxValue && newDistance + 1 < distance)
            {
              distance = newDistance + 1;
            }
          }
        }

        return distance;
      }
    }

    private void OnComputationCompleted(object sender, ComputationCompletedEventArgs e)
    {      
      var multiComputation = sender as MultiComputation;
      // Unsubscribing first releases the reference from the finished computation to this
      // calculator.
      multiComputation.ComputationCompleted -= OnComputationCompleted;

      var modes = Project.ComputationModes();

      if (!e.Canceled)
      {
        var methods = ComputationMethods;        

        if (modes.IsNullOrEmpty() == false)
        {
          // Area nodes are post-processed before all other nodes; n.Semantic() is called on each
          // tracked node.
          foreach (var scene in _scenes.OrderBy(n => n.Semantic() == "Area" ? -1 : 1))
          {
            var steps = new List<ComputationStep>();

            var applicableMethods = methods.Where(m => m.CanCompute(scene));

            foreach (var method in applicableMethods)
            {
              var methodSteps = method.ProcessSteps;

              for (int i = 0; i < methodSteps.Length; i++)
              {
                var step = methodSteps[i];

                // Steps are de-duplicated by Id, keeping the first method's instance, so a step
                // shared by several methods runs once per node and mode.
                if (steps.Any(s => s.Id == step.Id) == false)
                {
                  steps.Add(step);
                }
              }
            }

            // The steps run in SortOrder regardless of which method supplied them.
            steps.Sort((x, y) => x.SortOrder.CompareTo(y.SortOrder));

            for (int modeIndex = 0; modeIndex < modes.Count; modeIndex++)
            {
              var mode = modes[modeIndex];

              // Prefers the radiosity just computed for this node and mode, matched by reference;
              // otherwise it falls back to the calculation already stored on the node.
              var radiosity = multiComputation.
                Computations.
                OfType<RadiosityComputation>().
                FirstOrDefault(rc => rc.ComputedNode == scene && (object)rc.Radiosity.Context == (object)mode)?.Radiosity;

              if (radiosity == null)
              {
                radiosity = scene.LightCalculation(mode);
              }

              foreach (var step in steps)
              {
                step.Action(scene, radiosity, this);
              }
            }
          }
        }

        foreach (var computationMethod in methods)
        {
          computationMethod.OnComputationCompleted(ProjectViewModel);
        }

        // Methods are notified before the event and the message go out, so listeners see finished
        // post-processing.
        RaiseComuptationCompleted();        
      }
      else
      {
        // On cancellation or failure, an exception result is reported. Then every radiosity node's
        // per-mode results, illuminated meshes and evaluated-point values are cleared so no
        // partial data remains.
        if (e.Result is Exception ex)
        {
        AppInitialization.Instance.IssueReporter.AddToLogAndSendReportAsync(ex, null);
        }

        foreach (var computation in multiComputation.Computations.OfType<RadiosityComputation>())
        {          
          ClearComputation(computation.ComputedNode, modes);
          computation.ComputedNode.ClearIlluminatedMeshes();

          foreach (var group in computation.ComputedNode.GetEnabledEvaluatedPointsGroups())
          {
            group.ObservedValue?.Clear(group, false);
          }
        }       
      }

      // Views are recreated for the tracked nodes in both branches, before the tracking set is
      // emptied.
      var view = ProjectViewModel?.SceneEditor?.CurrentRenderWindow;

      if (view != null)
      {
        foreach (var node in _scenes)
        {
          view.SceneViewer.EnqueViewRecreation(node);
        }
      }

      _scenes.Clear();
      _pendingComputations.Clear();

      // Computations that hold resources are disposed here, after their results have been consumed
      // above.
      foreach (var computation in multiComputation.Computations)
      {
        if (computation is IDisposable)
        {
          (computation as IDisposable).Dispose();
        }
      }

      multiComputation.Dispose();
      // Ending the suppression and nulling the field allows the next PrepareComputation to
      // proceed.
      _actionStackSuppressHelper.Dispose();
      _actionStackSuppressHelper = null;
    }

    private void RaiseComuptationCompleted()
    {
      if (ComuptationCompleted != null)
      {
        ComuptationCompleted(this, EventArgs.Empty);
      }

      // The messenger broadcast reaches recipients registered with the weak-reference messenger,
      // whether or not they subscribe to the event.
      WeakReferenceMessenger.Default.Send(new ComputationCompletedMessage(Project, null));
    }

    private void RaiseComputationCleared()
    {
      WeakReferenceMessenger.Default.Send(new ComputationClearedMessage(Project, null));
    }

    private void OnViewModePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // Switching between luminance and illuminance recomputes both ranges with view updates and
      // refreshes the quality label.
      if (e.SinglePropertyName() == nameof(ViewMode3D.ShowLuminanceValues))
      {
        UpdateViewModeIlluminationValues(true);
        UpdateIlluminationValuesQualityShortcut();
      }

      // Runs after every view-mode property change, since the enabled layers and ranges both
      // affect visibility.
      EnsureShowFalseColorsLegend();
    }

    private void EnsureShowFalseColorsLegend()
    {
      var viewMode = Project?.ViewMode3D();

      if (viewMode == null)
      {
        return;
      }

      // Shown only when the ViewIntensity layer is enabled and at least one range has a positive
      // maximum. With MaxIllumination 0 and ExteriorMaxIllumination 0, the legend is hidden.
      ShowFalseColorsLegend = viewMode.IsEnabled("ViewIntensity") && (viewMode.MaxIllumination > 0 || viewMode.ExteriorMaxIllumination > 0);
    }

      #endregion //Private Methods
  }  // end of class LightCalculator
}  // end of namespace BuildingDesign.Computations
