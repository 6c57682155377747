/*
 * Builds one evaluated point for each enabled opening of the room that contains this group,
 * excluding openings between rooms. Each point is a clone of the template EvaluatedPoint. It is
 * oriented and placed from the frame that Insolation.Helper.GenerateEvaluatedPoint computes, and
 * tagged with the wall normal and its opening node. The observed value must be the EN 17037
 * Insolation type.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Properties;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EN17037;
using BuildingDesign.EN17037.EvaluatedPoints.ObservedValues;
using BuildingDesign.Insolation;
using System.Collections.Generic;
using BuildingDesign.Insolation.EvaluatedPointsGroups;
using BuildingDesign.EN17037.Computations;
using Props = BuildingDesign.Properties.Resources;

namespace BuildingDesign.EN17037.EvaluatedPointsGroups
{
  public class RoomInsolationGroup : RoomInsolationGroupBase
  {
    private RoomInsolationGroup(IEvaluatedPointValue observedValue) : base(observedValue)
    {
    }

    public RoomInsolationGroup(string observedValueName, ISceneNodeLayer layer)
      : this(BuildingDesign.EN17037.EvaluatedPoints.ObservedValues.Insolation.CreateInitialized(observedValueName))
    {
      this.SetSemantic("EvaluatedPointsGroup");
      Template = new EvaluatedPoint(layer);
      Layer = layer;
    }

    protected override void DoRegenerate()
    {
      var room = Project.Helper.Room(this);
      // Outside a room no points are built.
      if (room.IsNull())
        return;
      
      var openingNodes = new List<IGeometryNode>();
      Opening.Helper.FindEnabledOpeningGeometryNodes(room, openingNodes);
      Opening.Helper.RemoveRoomToRoomOpenings(openingNodes, room);
      
      // The counter advances only for generated points. With three openings where the second
      // fails, the names end in 1 and 2, with no gap.
      var i = 1;
      var cloneContext = new SceneNodeCloningContext(false,
        false);
      foreach (var openingNode in openingNodes)
      {
        if (!Insolation.Helper.GenerateEvaluatedPoint(room,
              (IGeometryNode<Vector3>)openingNode,
              null,
              out var bottomLeft,
              out var horizontal,
              out var origin,
              out var normal,
              out var area))
          // can not generate evaluated point
          continue;

        var clone = CloneTemplate(cloneContext);
        var transformation = MatrixD3.Identity;
        // The rows become the point's local axes. The translation is applied afterwards so the
        // frame ends up at origin.
        transformation.R1 = new Vector4(bottomLeft.CrossProduct(horizontal).Normalized,
          0); // cross product will be transposed, because this is a row-based matrix set
        transformation.R2 = new Vector4(horizontal, 0);
        transformation.R3 = new Vector4(bottomLeft.Negated, 0);
        transformation.Translate(origin);

        clone.Transform(transformation);
        // Stores the wall normal and source opening on the point.
        clone.DP.SetValueFast(Insolation.Helper.WallNormalProperty, normal);
        clone.DP.SetValueFast(Insolation.Helper.OpeningNodeProperty, openingNode);
        clone.Name = $"{Props.Point} {i++}";
        Children.Add(clone);
      }
    }

    protected override bool IsValidObservedValue(IEvaluatedPointValue value)
    {
      // Only the EN 17037 Insolation observed value is accepted.
      return value is EvaluatedPoints.ObservedValues.Insolation;
    }

    public new class Activator : RoomInsolationGroupBase.Activator
    {
      public override object CreateObject(IDeserializationData data)
      {
        // Restores the group from its serialized ObservedValue entry, which may be null.
        return new RoomInsolationGroup(data.GetPropertyValue<IEvaluatedPointValue>("ObservedValue", null));
      }
    }
  }
}
