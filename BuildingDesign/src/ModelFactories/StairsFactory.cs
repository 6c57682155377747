#region Imports

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;

#endregion

namespace BuildingDesign.ModelFactories
{
  /// <summary>
  /// Object for setting up stairs.
  /// </summary>
  public class StairsFactory : CuboidLikeNodeFactory
  {
    #region

    /// <summary>
    /// Specifies the stairs width.
    /// </summary>
    public static readonly DynamicProperty StairsWidthProperty;

    /// <summary>
    /// Specifies the stairs height.
    /// </summary>
    public static readonly DynamicProperty StairsHeightProperty;

    /// <summary>
    /// Specifies the stairs depth.
    /// </summary>
    public static readonly DynamicProperty StairsDepthProperty;

    /// <summary>
    /// Specifies the stair height.
    /// </summary>
    public static readonly DynamicProperty StairHeightProperty;

    /// <summary>
    /// Specifies the stair depth.
    /// </summary>
    public static readonly DynamicProperty StairDepthProperty;

    /// <summary>
    /// Specifies the number of stairs.
    /// </summary>
    public static readonly DynamicProperty NumberOfStairsProperty;

    /// <summary>
    /// Specifies the type of stairs.
    /// </summary>
    public static readonly DynamicProperty StairsTypeProperty;

    /// <summary>
    /// Enum of stairs types.
    /// </summary>
    public enum StairsType
    {
      /// <summary>
      /// Stairs built from separate steps, each a cuboid
      /// of the given stair height and depth.
      /// </summary>
      First,

      /// <summary>
      /// Stairs extruded from a step profile that is
      /// filled down to the floor.
      /// </summary>
      Second,

      /// <summary>
      /// Stairs extruded from a step profile without
      /// the filled corner below the steps.
      /// </summary>
      Third
    }

    /// <summary>
    /// Registers the stairs properties once per type. Every property is hooked to one static
    /// handler, so a change on any node that carries a value rebuilds that node's geometry.
    /// </summary>
    static StairsFactory()
    {
      DynamicProperty property;
      StairsWidthProperty = property = DynamicProperty.Register<double>
      (
        "StairsWidth",
        0.0
      );
      LorsaRa.Common.Metadata.Name[property.Metadata] = LorsaRa.Common.Properties.Resources.Width;
      LorsaRa.Common.Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
      Helper.InitDimensionPropertyMetadata(property);

      StairsHeightProperty = property = DynamicProperty.Register<double>
      (
        "StairsHeight",
        0.0
      );
      LorsaRa.Common.Metadata.Name[property.Metadata] = LorsaRa.Common.Properties.Resources.Height;
      LorsaRa.Common.Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
      Helper.InitDimensionPropertyMetadata(property);

      StairsDepthProperty = property = DynamicProperty.Register<double>
      (
        "StairsDepth",
        0.0
      );
      LorsaRa.Common.Metadata.Name[property.Metadata] = LorsaRa.Common.Properties.Resources.Depth;
      LorsaRa.Common.Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
      Helper.InitDimensionPropertyMetadata(property);

      StairHeightProperty = property = DynamicProperty.Register<double>
      (
        "StairHeight",
        0.0
      );
      LorsaRa.Common.Metadata.Name[property.Metadata] = Properties.Resources.StairHeight;
      LorsaRa.Common.Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
      Helper.InitDimensionPropertyMetadata(property);

      StairDepthProperty = property = DynamicProperty.Register<double>
      (
          "StairDepth",
          0.0
      );
      LorsaRa.Common.Metadata.Name[property.Metadata] = Properties.Resources.StairDepth;
      LorsaRa.Common.Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
      Helper.InitDimensionPropertyMetadata(property);

      NumberOfStairsProperty = property = DynamicProperty.Register<int>
      (
        "NumberOfStairs",
        0
      );
      LorsaRa.Common.Metadata.Name[property.Metadata] = Properties.Resources.NumberOfStairs;
      LorsaRa.Common.Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
      LorsaRa.Common.WPF.Metadata.ValidationRule[property.Metadata] = Helper.GreaterThanZeroIntValidationRule;
      LorsaRa.Common.Metadata.StepChange[property.Metadata] = 1;

      StairsTypeProperty = property = DynamicProperty.Register<StairsType>
      (
          "StairsType",
          StairsType.Second
      );
      LorsaRa.Common.Metadata.Name[property.Metadata] = LorsaRa.Products.Properties.Resources.Type;
      LorsaRa.Common.Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;

      // --

      StairsWidthProperty.PropertyChanged += OnStairsPropertyValueChanged;
      StairsHeightProperty.PropertyChanged += OnStairsPropertyValueChanged;
      StairsDepthProperty.PropertyChanged += OnStairsPropertyValueChanged;
      NumberOfStairsProperty.PropertyChanged += OnStairsPropertyValueChanged;
      StairHeightProperty.PropertyChanged += OnStairsPropertyValueChanged;
      StairDepthProperty.PropertyChanged += OnStairsPropertyValueChanged;
      StairsTypeProperty.PropertyChanged += OnStairsPropertyValueChanged;
    }

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="StairsFactory"/> class.
    /// </summary>
    public StairsFactory()
    {
    }

    #endregion

    #region

    /// <summary>
    /// Name of the object factory.
    /// </summary>
    public override string Name
    {
      get
      {
        return Properties.Resources.Stairs;
      }
    }

    /// <summary>
    /// Identification of the object factory.
    /// </summary>
    public override string Id
    {
      get
      {
        return "Stairs";
      }
    }

    /// <summary>
    /// Create new stairs object.
    /// </summary>
    /// <returns></returns>
    public override ISceneNode<Vector3> CreateObject()
    {
      // The default stairs are Second type with 5 steps. The width is 0, and the stairs depth
      // stays at its registered default of 0.0 because CreateStairs never sets it.
      var result = CreateStairs(0, 0.1, 0.1, 5, 0.25, StairsType.Second);
      result.Name = Properties.Resources.Stairs;

      return result;
    }

    /// <summary>
    /// Create new stairs object.
    /// </summary>
    public static SceneNode<Vector3> CreateStairs(double stairsWidth, double stairsHeight, double stairHeight, 
      int numberOfStairs, double stairDepth, StairsType type)
    {
      var result = new SceneNode<Vector3>();
      result.SetSemanticFast("Object");

      // Create stairs properties
      result.DP.SetValueFast(StairsWidthProperty, stairsWidth);
      result.DP.SetValueFast(StairsHeightProperty, stairsHeight);
      result.DP.SetValueFast(StairHeightProperty, stairHeight);
      result.DP.SetValueFast(NumberOfStairsProperty, numberOfStairs);
      result.DP.SetValueFast(StairDepthProperty, stairDepth);
      result.DP.SetValueFast(StairsTypeProperty, type);

      return result;
    }

    /// <summary>
    /// Validation of selected object.
    /// </summary>
    protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode)
    {
      return true;
    }

    /// <summary>
    /// Actions on property changed.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    /// <param name="newValue">New value.</param>
    /// <param name="oldValue">Old value.</param>
    protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
    {
      base.DoOnPropertyChanged(propertyName, newValue, oldValue);

      // When editing moves to another node, the previously edited node is told to refresh its
      // property list.
      if (propertyName == "EditedNode")
      {
        if (oldValue is ISceneNode<Vector3> node)
        {
          node.DP.NotifyAvailablePropertiesChanged();
        }
      }
    }

    /// <summary>
    /// Update (when changed) position and size.
    /// </summary>
    protected override void UpdatePositionAndSize()
    {
      // The base update runs first so that the size values are stored before the geometry is
      // rebuilt from them.
      base.UpdatePositionAndSize();

      RegenerateStairs(EditedNode);
    }

    /// <summary>
    /// Set size to object to the specified node.
    /// </summary>
    protected override void SetSizeToNode(ISceneNode<Vector3> sceneNode, Size3 halfSize)
    {
      // The manipulation passes half sizes, so they are doubled to get the full width, height and
      // depth.
      sceneNode.SetValue(StairsWidthProperty, halfSize.Width * 2);
      sceneNode.SetValue(StairsHeightProperty, halfSize.Height * 2);
      sceneNode.SetValue(StairsDepthProperty, halfSize.Depth * 2);
    }

    /// <summary>
    /// Determines whether the specified node can create the manipulation nodes.
    /// </summary>
    /// <param name="manipulatedNode">The manipulated node.</param>
    /// <returns> <c>true</c> if the specified node can create the manipulation nodes; otherwise, <c>false</c>.</returns>
	  protected override bool CanCreateManipulationNodes(ISceneNode<Vector3> manipulatedNode)
    {
      // Manipulation handles are offered only for nodes that carry the stairs width property.
      return manipulatedNode.DP.Contains(StairsWidthProperty);
    }

    #endregion

    #region Private methods

    private static void OnStairsPropertyValueChanged(object? sender, PropertyChangedEventArgs e)
    {
      // The sender is cast to a scene node, which is the node whose value changed.
      RegenerateStairs(sender as ISceneNode<Vector3>);
    }
    private static void RegenerateStairs(ISceneNode<Vector3>? stairs)
    {
      // The type decides which builder runs. First uses the per-step height and depth, while
      // Second and Third derive the step size from the overall size and the number of stairs.
      StairsType type = stairs.Value<StairsType>(StairsTypeProperty);
      switch (type)
      {
        case StairsType.First:
          RegenerateStairs1(stairs, stairs.Value<double>(StairsWidthProperty), stairs.Value<double>(StairsDepthProperty), 
            stairs.Value<double>(StairsHeightProperty), stairs.Value<int>(NumberOfStairsProperty),
            stairs.Value<double>(StairHeightProperty), stairs.Value<double>(StairDepthProperty));
          break;
        case StairsType.Second:
          RegenerateStairs2(stairs, stairs.Value<double>(StairsWidthProperty), stairs.Value<double>(StairsDepthProperty), 
            stairs.Value<double>(StairsHeightProperty), stairs.Value<int>(NumberOfStairsProperty), true);
          break;
        case StairsType.Third:
          RegenerateStairs2(stairs, stairs.Value<double>(StairsWidthProperty), stairs.Value<double>(StairsDepthProperty),
            stairs.Value<double>(StairsHeightProperty), stairs.Value<int>(NumberOfStairsProperty), false);
          break;
      }
    }

    private static void RegenerateStairs1(ISceneNode<Vector3> stairs, double width, double depth,
      double height, int numberOfStairs, double stairHeight, double stairDepth)
    {
      // Try to load materials from an existing node.
      List<IlluminationMaterial> materials = stairs.Children
        .OfType<IGeometryNode<Vector3>>()
        .Select(n => n.Material as IlluminationMaterial)
        .NonNull().ToList();

      // Remove existing stairs.
      stairs.Children.Clear();

      // Existing colours are reused only when there is exactly one per step. Otherwise the list is
      // emptied and GetMaterial gets no colours to reuse.
      if (materials.Count != numberOfStairs)
      {
        materials.Clear();
      }
      else
      {
        materials.Reverse(); // keep colors
      }

      // The origin is the bottom centre, so each translation places the underside of a step at
      // that position.
      Cuboid cuboid = new Cuboid(width, stairHeight, stairDepth);
      cuboid.OriginLocation = OriginLocation3D.BottomCenter;

      // Generate stairs.
      Vector3 position = Vector3.Zero;
      // Offset between consecutive steps. The first step stands at the origin and the last reaches
      // the full height and depth, so the span is divided by numberOfStairs - 1. Example: height
      // 1.0, stairHeight 0.2 and 5 stairs give a rise of 0.2; depth 1.25 and stairDepth 0.25 give
      // a run of 0.25 towards negative Z.
      Vector3 step = new Vector3(0.0, (height - stairHeight) / (numberOfStairs - 1), -(depth - stairDepth) / (numberOfStairs - 1));

      for (int i = 0; i < numberOfStairs; i++)
      {
        ISceneNode<Vector3> child = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(cuboid, GetMaterial(materials));
        child.SetSemantic("Object");

        child.Transform(MatrixD3.Translation(position));
        stairs.Children.Add(child);

        position.Plus(step);
      }
    }

    private static void RegenerateStairs2(ISceneNode<Vector3> stairs, double width, double depth,
      double height, int numberOfStairs, bool fillCorner)
    {
      // Heights below 0.1 are raised to 0.1, so the profile never collapses to zero height.
      if (height < 0.1)
      {
        height = 0.1;
      }

      // Rise and run per step. Example: height 1.0, depth 1.25 and 5 stairs give 0.2 and 0.25.
      double stepHeight = height / numberOfStairs;
      double stepDepth = depth / numberOfStairs;
      List<Vector3> polygon = new List<Vector3>();

      // Create polygon

      polygon.Add(Vector3.Zero);

      // Builds a staircase outline in the Y-Z plane. Each step adds a vertical edge and then a
      // horizontal edge towards negative Z.
      for (int i = 0; i < numberOfStairs; i++)
      {
        polygon.Add(polygon.Last() + new Vector3(0.0, stepHeight, 0.0));
        polygon.Add(polygon.Last() + new Vector3(0.0, 0.0, -stepDepth));
      }

      if (fillCorner)
      {
        // Drops straight from the top back edge to the floor, so the profile closes as a solid
        // wedge. X3 here is the Z-like third component of the last point.
        polygon.Add(new Vector3(0.0, 0.0, polygon.Last().X3));
      }
      else
      {
        // Without the fill, the outline steps down by one rise and returns to one run in front of
        // the start. The result is a sloped slab one step thick.
        polygon.Add(polygon.Last() + new Vector3(0.0, -stepHeight, 0.0));
        polygon.Add(polygon[0] + new Vector3(0.0, 0.0, -stepDepth));
      }

      // The winding order is reversed before extrusion. The extrusion length is the stairs width.
      polygon.Reverse();

      // Generate node
      ExtrudedGeometryVector geometry = new ExtrudedGeometryVector(new Polygon(polygon.ToArray()), width, false);

      // Try to load materials from an existing node.
      List<IlluminationMaterial> materials = stairs.Children
        .OfType<IGeometryNode<Vector3>>()
        .Select(n => n.Material as IlluminationMaterial)
        .NonNull().ToList();

      // Remove existing stairs.
      stairs.Children.Clear();

      // This style has a single child, so a colour is kept only when exactly one material was
      // found.
      if (materials.Count != 1)
      {
        materials.Clear();
      }
      else
      {
        materials.Reverse(); // keep colors
      }

      ISceneNode<Vector3> child = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(geometry, GetMaterial(materials));
      child.SetSemantic("Object");
      stairs.Children.Add(child);
    }

    #endregion
  }
}
