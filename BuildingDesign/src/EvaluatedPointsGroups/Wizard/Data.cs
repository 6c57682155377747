/*
 * Holds the state of the wizard that creates an evaluated points group. When the wizard's node
 * changes, the old group is detached and removed from its parent through the selected node
 * factory. The new group is added, given a default observed value, tied to a surface, configured
 * and given a height, then watched for observed value changes. Defaults come from application
 * settings and from the observed values that other groups in the same room or area already use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Factories;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Node.Factories;
using BuildingDesign.Node.Wizard;
using BuildingDesign.Project;
using BuildingDesign.Properties;

namespace BuildingDesign.EvaluatedPointsGroups.Wizard;

public class Data : global::BuildingDesign.Node.Wizard.Data
{
   static Data()
   {
      Metadata.Name.SetValue(NodeIProperty.Metadata, Resources.EvaluatedPointsGroup, typeof(Data));
   }

   /// <summary>
   /// Constructor.
   /// </summary>
   public Data(ProjectViewModel projectViewModel, ISceneNode<Vector3> groupParent, params ISceneNode<Vector3>[] shadowGroupParents)
      : base(projectViewModel, groupParent)
   {
      WindowTitle = Resources.NewEvaluatedPointsGroup;

      // A null or empty array leaves ShadowGroupParents null.
      if (shadowGroupParents is { Length: not 0 })
      {
         ShadowGroupParents = shadowGroupParents;
      }
   }

   public ISceneNode<Vector3>[] ShadowGroupParents {get;}

   /// <inheritdoc />
   public override String Context => "EvaluatedPointsGroupsWizard";

   /// <inheritdoc />
   public override Boolean CanFinish()
   {
      // On the base node page, a group without an observed value blocks finishing, and so does a
      // node that is not a group.
      if (CurrentPage is NodeBasePageData)
      {
         IEvaluatedPointsGroup group = Node as IEvaluatedPointsGroup;
         if (group?.ObservedValue is null)
         {
            return false;
         }
      }

      return base.CanFinish();
   }

   /// <inheritdoc />
   public override void Clear()
   {
      if (!Node.IsNull())
      {
         Node.PropertyChanged -= OnNodePropertyChanged;
      }

      base.Clear();
   }

   protected override void OnNodeChanged(ISceneNode<Vector3> oldValue, ISceneNode<Vector3> newValue)
   {
      base.OnNodeChanged(oldValue, newValue);

      // Without a parent or a factory, the node is left alone and no handler is attached.
      if (NodeParent is null)
      {
         return;
      }

      Factory factory = NodeFactoryPage?.NodeFactory;
      if (factory is null)
      {
         return;
      }

      if (oldValue is not null)
      {
         oldValue.PropertyChanged -= OnNodePropertyChanged;
         factory.RemoveNodeFromParent(NodeParent, oldValue);
      }

      if (newValue is not null)
      {
         factory.AddNodeToParent(NodeParent, newValue, -1);
         ProjectViewModel.OnNodeCreated(newValue);
         // The observed value is chosen before the handler is attached at the end, so this
         // assignment does not run OnNodePropertyChanged. UpdateHeight is called directly below
         // instead.
         SelectObservedValue(ProjectViewModel.Model, newValue as IEvaluatedPointsGroup, NodeParent);

         if (newValue is GridEvaluatedPointsGroupInRoom gepg)
         {
            // Room grids are laid on the room's first floor node. Surface grids refresh their
            // transformation from their surface.
            if (NodeParent is Room.Room room)
            {
               gepg.SurfaceNode = room.GetFirstFloorNode();
            }
         }
         else if (newValue is GridEvaluatedPointsGroupOnSurface gepg2)
         {
            gepg2.UpdateTransformationFromSurfaceNode();
         }

         if (newValue is GridNodeOnSurfaceFactory gepdf)
         {
            // Grid groups get the saved evaluated points group configuration, then a default
            // height.
            ConfigurationData cd = ApplicationSettings.Instance.GetValue<ConfigurationData>(global::BuildingDesign.Helper.EvaluatedPointsGroupConfigurationProperty);
            Helper.Configure(gepdf, cd);
            UpdateHeight(newValue as GridNodeOnSurfaceFactory, factory);
         }

         if (!factory.IsInteractive)
         {
            ZoomToParentRoom(newValue);
         }

         newValue.PropertyChanged += OnNodePropertyChanged;
      }
   }

   private void OnNodePropertyChanged(Object sender, PropertyChangedEventArgs e)
   {
      // A new observed value can change the default height and the properties shown on the base
      // page.
      if (e.SinglePropertyName() == nameof(IEvaluatedPointsGroup.ObservedValue))
      {
         UpdateHeight(Node as GridNodeOnSurfaceFactory, NodeFactoryPage?.NodeFactory);
         NodeBasePage?.NotifyPropertiesChanged();
      }
   }

   private static void UpdateHeight(GridNodeOnSurfaceFactory evaluatedPointsGroup, Factory factory)
   {
      if (evaluatedPointsGroup is not null && factory is not null)
      {
         // Only groups from non-interactive factories get a default height. GR, UGR and UGR_NV361
         // take the GR_EvaluatedPointsGroupHeight setting, and AntiPanicIllumination keeps its
         // current height. Any other value, or none, takes the general height setting.
         if (!factory.IsInteractive)
         {
            IEvaluatedPointValue observedValue = (evaluatedPointsGroup as IEvaluatedPointsGroup).ObservedValue;
            if (observedValue?.Id is "GR" or "UGR" or "UGR_NV361")
            {
               ApplicationSettings.Instance.GetValue("GR_EvaluatedPointsGroupHeight", out Double height);
               evaluatedPointsGroup.Height = height;
            }
            else if (observedValue?.Id != "AntiPanicIllumination")
            {
               evaluatedPointsGroup.Height = ApplicationSettings.Instance.GetValue<Double>(global::BuildingDesign.Helper.EvaluatedPointsGroupHeightProperty);
            }
         }
      }
   }

   private static void SelectObservedValue(Project.Project project, IEvaluatedPointsGroup group, ISceneNode<Vector3> roomOrArea)
   {
      if (group.IsNull() || roomOrArea.IsNull() || project is null)
      {
         return;
      }

      // Get used values.
      HashSet<String> usedValues = new();
      // With alternating defaults on, the observed value ids of the other groups found under this
      // room or area are collected, so the new group prefers an id not yet used.
      if (ApplicationSettings.Instance.GetValue<Boolean>(global::BuildingDesign.Helper.AlternateDefaultObservedValuesProperty))
      {
         HashSet<ISceneNode<Vector3>> epgs = new();
         if (roomOrArea.IsRoom())
         {
            roomOrArea.FindSemanticPath("EvaluatedPointsGroup", epgs);
         }
         else
         {
            roomOrArea.FindSemanticPath("EvaluatedPointsGroup", "Room", epgs);
         }
         // The group itself is removed so its own current value does not count as used.
         epgs.Remove(group);
         usedValues.Add(epgs.OfType<IEvaluatedPointsGroup>().Select(g => g.ObservedValue?.Id));
      }

      // Select EPG.
      String[] IDs = null;
      IFactory<IEvaluatedPointValue> selectedFactory = null;
      // Preferred ids in order: stairs groups get only IlluminationNormal, rooms lead with
      // DaylightRatioNormal when they have an opening or solar tube, and areas add GR and
      // Insolation. Other parents get no ids and keep their value.
      if (group is StairsEvaluatedPointsGroup)
      {
         IDs = new[] { "IlluminationNormal" };
      }
      else
      {
         if (roomOrArea.IsRoom())
         {
            if (roomOrArea.FindSemanticPath("Opening").Any() || roomOrArea.FindSemanticChildren("SolarTube").Any())
            {
               IDs = new[] { "DaylightRatioNormal", "IlluminationNormal", "UGR" };
            }
            else
            {
               IDs = new[] { "IlluminationNormal", "UGR", "DaylightRatioNormal" };
            }
         }
         else if (roomOrArea.IsArea())
         {
            IDs = new[] { "IlluminationNormal", "GR", "DaylightRatioNormal", "Insolation" };
         }
      }

      if (IDs is not null)
      {
         selectedFactory = SelectFactory(project, group, usedValues, IDs);
         if (selectedFactory is null)
         {
            // If every preferred id is already used, the search is repeated while ignoring usage.
            // For example, a room whose other groups hold all three ids gets the first available
            // one again.
            usedValues.Clear();
            selectedFactory = SelectFactory(project, group, usedValues, IDs);
         }

         if (selectedFactory is not null)
         {
            // A group already holding the chosen id keeps its instance. An
            // InvalidOperationException during creation or assignment leaves the previous value.
            if (group.ObservedValue?.Id != selectedFactory.Name)
            {
               try
               {
                  group.ObservedValue = selectedFactory.CreateObject();
               }
               catch (InvalidOperationException)
               { }
            }
         }
      }
   }

   /// <summary>
   /// Returns the first factory, in id order, that the group accepts. For each unused id, the
   /// _EN17037 variant is tried before the plain id. When that variant is already used, the plain
   /// id is skipped too.
   /// </summary>
   private static IFactory<IEvaluatedPointValue> SelectFactory(Project.Project project, IEvaluatedPointsGroup group, HashSet<String> usedValues, String[] preferedObservedValues)
   {
      foreach (String id in preferedObservedValues)
      {
         if (!usedValues.Contains(id))
         {
            String id2 = id + "_EN17037";
            if (!usedValues.Contains(id2))
            {

               IFactory<IEvaluatedPointValue> f = project.GetFactory<IEvaluatedPointValue>(id2);
               if (f is not null)
               {
                  if (f is not EvaluatedPointValueFactory epvf || epvf.IsCompatible(group))
                  {
                     return f;
                  }
               }

               f = project.GetFactory<IEvaluatedPointValue>(id);
               if (f is not null)
               {
                  if (f is not EvaluatedPointValueFactory epvf || epvf.IsCompatible(group))
                  {
                     return f;
                  }
               }
            }
         }
      }

      return null;
   }
}
