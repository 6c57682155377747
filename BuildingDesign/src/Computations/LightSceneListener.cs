using LorsaRa.Common;
using LorsaRa.Common.Events;
using LorsaRa.Common.WPF;
using LorsaRa.Lighting;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF;
using BuildingDesign.Project;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ISceneNode = LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>;


namespace BuildingDesign.Computations
{
  /// <summary>
  /// Represents a change listener for a light scene.
  /// </summary>
  public class LightSceneListener : IWeakEventListener
  {
    /// <summary>
    /// Compared by suffix against the changed property name, so a nested path such as "Room.Name"
    /// is skipped as well as "Name".
    /// </summary>
    private List<string> _skippedProperties;


    /// <summary>
    /// Initializes a new instance of the <see cref="LightSceneListener"/> class.
    /// </summary>
    public LightSceneListener()
    {
      _skippedProperties = new List<string>();

      // Area properties that should be ignored
      _skippedProperties.Add("Name");
      _skippedProperties.Add("Description");
      _skippedProperties.Add("IsVisible");
      _skippedProperties.Add("IsVisibleInStructure");
      _skippedProperties.Add("Position");
      _skippedProperties.Add("RoomType");
      _skippedProperties.Add("RequiredLuminaireCount");
      _skippedProperties.Add("RequiredIlluminance");
      _skippedProperties.Add("FlowIlluminance");
      _skippedProperties.Add("OpeningPolutionFactor");

      // Semantics of nodes whose changes never invalidate results; entries may be added or removed
      // through the property after construction.
      IgnoredSemantics = new HashSet<string>();
      IgnoredSemantics.Add("Text");
      IgnoredSemantics.Add("EvaluatedPoint");
      IgnoredSemantics.Add("EvaluatedPointsGroup");
    }



    /// <summary>
    /// Occurs when the computation of a scene node becomes obsolete.
    /// </summary>
    public event EventHandler<ValueEventArgs<ISceneNode>> MarkNodeComputationObsolete;

    /// <summary>
    /// Occurs when the computation results for a scene node should be cleared.
    /// </summary>
    public event EventHandler<ValueEventArgs<ISceneNode>> ClearNodeComputation;

    /// <summary>
    /// Occurs when the minimum and maximum illumination values for the current view mode need to be updated.
    /// </summary>
    public event EventHandler<EventArgs> UpdateViewModeMinMaxIllumination;



    /// <summary>
    /// Gets the semantics of nodes whose changes are ignored.
    /// </summary>
    public HashSet<string> IgnoredSemantics { get; }


    /// <summary>
    /// Receives a weak event notification.
    /// </summary>
    /// <param name="managerType">The type of the event manager.</param>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">The event arguments.</param>
    /// <returns>True if the event was handled; otherwise, false.</returns>
    public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
    {
      ISceneNode node = sender as ISceneNode;
      if (node != null)
      {
        // A change that needs clearing on an area is only marked obsolete in deferred mode, and is
        // then treated as unprocessed so the min/max check still runs.
        bool processed = InvalidateComputations(node, e);
        if (processed && Project.Helper.IsArea(node)
          && ApplicationSettings.Instance.GetValue<InvalidationMode>(Computations.Helper.InvalidationModeProperty) == InvalidationMode.Deffered)
        {
          processed = false;
          MarkNodeComputationObsolete?.Invoke(this, new ValueEventArgs<ISceneNode>(node));
        }

        if (processed)
        {
          OnClearNodeComputation(node);
        }
        else
        {
          if (InvalidateMinMaxIllumination(node, e))
          {
            UpdateViewModeMinMaxIllumination?.Invoke(this, EventArgs.Empty);
          }
        }
      }

      // Always reports the event as handled, including for senders that are not scene nodes.
      return true;
    }


    /// <summary>
    /// Raises the ClearNodeComputation event.
    /// </summary>
    /// <param name="node">The node for which the computation should be cleared.</param>
    public void OnClearNodeComputation(ISceneNode node)
    {
      ClearNodeComputation?.Invoke(this, new ValueEventArgs<ISceneNode>(node));
    }

    /// <summary>
    /// Registers or unregisters change notifications for a scene node.
    /// </summary>
    /// <param name="node">The scene node.</param>
    /// <param name="register">If true, registers change notifications; otherwise, unregisters them.</param>
    public void RegisterNodeChanges(ISceneNode node, bool register)
    {
      // Removing first keeps a node from ever holding two subscriptions, so calling this twice
      // with true still yields one notification per change.
      PropertyChangedEventManager.RemoveListener(node, this, string.Empty);
      if (register)
      {
        PropertyChangedEventManager.AddListener(node, this, string.Empty);
      }
    }

    /// <summary>
    /// Registers change listener with project scene.
    /// </summary>
    /// <param name="scene">The project scene.</param>
    /// <param name="computationMethods">The computation methods used in computation result.</param>
    public void RegisterProjectSceneChanges(ISceneNode scene, IComputationMethod[] computationMethods)
    {
      ValidationHelper.ValidateNonNullArgument(scene, nameof(scene));

      List<ISceneNode> areas = Project.Helper.FindSemanticPath(scene, "Area", false);
      HashSet<ISceneNode> rooms = new HashSet<ISceneNode>();
      foreach (ISceneNode area in areas)
      {
        // A node is listened to when at least one computation method asks for it; with an empty
        // method array every area and room is unregistered.
        RegisterNodeChanges(area, computationMethods.Any(m => m.ShouldRegisterNodeChanges(area)));

        // The set is reused across areas, so it is emptied before each lookup fills it.
        rooms.Clear();
        Project.Helper.FindSemanticPath(area, "Room", rooms, false);
        foreach (ISceneNode room in rooms)
        {
          RegisterNodeChanges(room, computationMethods.Any(m => m.ShouldRegisterNodeChanges(room)));
        }
      }
    }

    /// <summary>
    /// Unregisters change listener from project scene.
    /// </summary>
    /// <param name="scene">The project scene.</param>
    public void UnRegisterProjectSceneChanges(ISceneNode scene)
    {
      ValidationHelper.ValidateNonNullArgument(scene, nameof(scene));

      List<ISceneNode> areas = Project.Helper.FindSemanticPath(scene, "Area", false);
      HashSet<ISceneNode> rooms = new HashSet<ISceneNode>();
      foreach (ISceneNode area in areas)
      {
        RegisterNodeChanges(area, false);

        rooms.Clear();
        Project.Helper.FindSemanticPath(area, "Room", rooms, false);
        foreach (ISceneNode room in rooms)
        {
          RegisterNodeChanges(room, false);
        }
      }
    }


    /// <summary>
    /// Returns true when the change affects lighting results and they must be cleared; false when
    /// it can be ignored.
    /// </summary>
    private bool InvalidateComputations(ISceneNode node, EventArgs e)
    {
      string name = LorsaRa.Common.Events.Helper.PropertyName(e);
      // A notification without a property name is taken as a change of everything.
      if (string.IsNullOrEmpty(name))
      {
        return true;
      }

      if (name.StartsWith("Parent."))
      {
        return false;
      }
      if (name.Contains("IlluminatedMesh@"))
      {
        return false;
      }


      // Suffix matching also catches names that merely end with a skipped name, such as
      // "DisplayName" ending with "Name".
      foreach (string skippedPropName in _skippedProperties)
      {
        if (name.EndsWith(skippedPropName))
        {
          return false;
        }
      }


      bool isArea = Project.Helper.IsArea(node);
      bool containsOpenings = false;
      bool containsLevels = false;
      foreach (ISceneNode sender in LorsaRa.Common.Events.Helper.SubSenders(e).OfType<ISceneNode>())
      {
        string semantic = sender.Semantic();
        if (IgnoredSemantics.Contains(semantic))
        {
          return false;
        }
        // Changes coming from a node disabled in structure are ignored, unless the change is the
        // one that enables or disables it.
        if (!sender.IsEnabledInStructure
          && !name.EndsWith(nameof(ISceneNode.IsEnabled))
          && !name.EndsWith(nameof(ISceneNode.IsEnabledInStructure)))
        {
          return false;
        }

        if (isArea)
        {
          if (semantic == "Opening")
          {
            containsOpenings = true;
          }
          else if (semantic == "Level")
          {
            containsLevels = true;
          }
        }
      }


      // Only the last argument of the chain is checked for an indexed collection change.
      IndexedItemsChangedEventArgs<int> ce = e.Arguments().Last() as IndexedItemsChangedEventArgs<int>;
      if (ce != null)
      {
        if (ce.Change == ItemsChanges.ValueChanged)
        {
          return false;
        }

        ISceneNode changed = ce.NewValue as ISceneNode;
        if (changed != null && IgnoredSemantics.Contains(changed.Semantic()))
        {
          return false;
        }

        // For a removed or replaced room, the result depends on whether it had openings: with
        // openings the change reaches neighbouring rooms and results are cleared.
        changed = ce.OldValue as ISceneNode;
        if (changed != null)
        {
          if (changed.Semantic() == "Room")
          {
            // This overwrites any opening flag set from the sub-senders above.
            containsOpenings = ContainsOpenings(changed);
          }

          if (!changed.IsEnabledInStructure || IgnoredSemantics.Contains(changed.Semantic()))
          {
            return false;
          }
        }
      }

      // An object with a relationship to other rooms has been changed
      if (containsOpenings)
      {
        return true;
      }

      // A level has been changed
      if (containsLevels)
      {
        return false;
      }

      return true;
    }

    private static bool ContainsOpenings(ISceneNode room)
    {
      foreach (ISceneNode node in room.Children)
      {
        string semantic = node.Semantic();
        if (semantic == "Wall" 
         || semantic == "Floor" 
         || semantic == "Ceiling")
        {
          // Either an opening child or an opening geometry mesh property counts as an opening.
          if (Project.Helper.FindDirectSemanticChildren(node, "Opening").Any()
           || node.DP.Contains(Opening.Helper.GeometryMeshProperty))
          {
            return true;
          }
        }
      }

      return false;
    }

    private static bool InvalidateMinMaxIllumination(ISceneNode node, EventArgs e)
    {
      if (!Project.Helper.IsRoomOrArea(node))
      {
        return false;
      }

      // Any changes in rooms and areas can have an impact on the min and max illuminances.
      // Change in area or room visibility, change of illumination mode and color, change of semantics, 
      // addition or removal of an item, node is enabled or disabled in structure, etc.
      string name = LorsaRa.Common.Events.Helper.SinglePropertyName(e);
      // Only a change of visibility in structure triggers a refresh; the comment above lists wider
      // causes than this check covers.
      return name == nameof(ISceneNode.IsVisibleInStructure);
    }
  }
}
