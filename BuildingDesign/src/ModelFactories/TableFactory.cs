/*
 * Builds a table as a scene node whose nine child cuboids (a top, four legs and four rails) are
 * rebuilt from five size properties registered on the class. The static constructor registers
 * those properties and subscribes one handler to each, so a change to any of them rebuilds the
 * node it came from. Resizing through the inherited cuboid-like manipulation writes width, height
 * and depth from a half size, and UpdatePositionAndSize rebuilds the edited node as well. Each
 * rebuild reads the node's current values, drops its old children and reuses their illumination
 * materials when there were exactly nine.
 */
using System;
using System.Linq;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Properties;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.ModelFactories {
  public class TableFactory : CuboidLikeNodeFactory {
    public static readonly DynamicProperty TableWidthProperty;
    public static readonly DynamicProperty TableHeightProperty;
    public static readonly DynamicProperty TableDepthProperty;
    public static readonly DynamicProperty TableThicknessProperty;
    public static readonly DynamicProperty TableLegThicknessProperty;

    static TableFactory() {
      // Each of the five properties is registered with a default of 0.0, named from resources, put
      // in the Geometry group and given dimension metadata; the same local is reused for each
      // registration.
      var property = TableWidthProperty = DynamicProperty.Register("TableWidth", 0.0, true);
      LorsaRa.Common.Metadata.Name[property.Metadata] = Resources.Width;
      ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group)[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
      Helper.InitDimensionPropertyMetadata(property);

      property = TableHeightProperty = DynamicProperty.Register("TableHeight", 0.0, true);
      LorsaRa.Common.Metadata.Name[property.Metadata] = Resources.Height;
      ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group)[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
      Helper.InitDimensionPropertyMetadata(property);

      property = TableDepthProperty = DynamicProperty.Register("TableDepth", 0.0, true);
      LorsaRa.Common.Metadata.Name[property.Metadata] = Resources.Depth;
      ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group)[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
      Helper.InitDimensionPropertyMetadata(property);

      property = TableThicknessProperty = DynamicProperty.Register("TableThickness", 0.0, true);
      LorsaRa.Common.Metadata.Name[property.Metadata] = Properties.Resources.TableThickness;
      ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group)[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
      Helper.InitDimensionPropertyMetadata(property);

      property = TableLegThicknessProperty = DynamicProperty.Register("TableLegThickness", 0.0, true);
      LorsaRa.Common.Metadata.Name[property.Metadata] = Properties.Resources.LegThickness;
      ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group)[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
      Helper.InitDimensionPropertyMetadata(property);

      // All five properties share one handler, so editing any size or thickness rebuilds the whole
      // table geometry rather than patching one part.
      TableWidthProperty.PropertyChanged += OnTablePropertyValueChanged;
      TableHeightProperty.PropertyChanged += OnTablePropertyValueChanged;
      TableDepthProperty.PropertyChanged += OnTablePropertyValueChanged;

      TableThicknessProperty.PropertyChanged += OnTablePropertyValueChanged;
      TableLegThicknessProperty.PropertyChanged += OnTablePropertyValueChanged;
    }

    public override string Name => Properties.Resources.Table;

    public override string Id => "Table";

    public override ISceneNode<Vector3> CreateObject() {
      var result = new SceneNode<Vector3> {
        Name = Properties.Resources.Table
      };
      BuildingDesign.Project.Helper.SetSemantic(result, "Object");
      // Width and depth are not set here and stay at their registered default of 0.0, while
      // height, top thickness and leg thickness get starting values.
      result.DP.SetValueFast(TableHeightProperty, 0.1);
      result.DP.SetValueFast(TableThicknessProperty, 0.02);
      result.DP.SetValueFast(TableLegThicknessProperty, 0.1);

      return result;
    }

    protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode) {
      return true;
    }

    /// <summary>
    /// Runs the base handling first, then reacts only to an EditedNode change.
    /// </summary>
    protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null) {
      base.DoOnPropertyChanged(propertyName, newValue, oldValue);

      //update properties available only when node is present in the scene
      if (propertyName == "EditedNode") {
        // oldValue is the node that was being edited before the switch; it is told to refresh its
        // available properties, and the null-conditional call skips this when there was no
        // previous node.
        var editedNode = oldValue as ISceneNode<Vector3>;
        editedNode?.DP.NotifyAvailablePropertiesChanged();
      }
    }

    protected override void UpdatePositionAndSize() {
      base.UpdatePositionAndSize();

      // Rebuilding after the base update makes the children match whatever size the base step has
      // just written.
      RegenerateTable(EditedNode);
    }

    protected override void SetSizeToNode(ISceneNode<Vector3> sceneNode, Size3 halfSize) {
      // The manipulator supplies half extents, so each is doubled: a half width of 0.6 becomes a
      // table width of 1.2.
      sceneNode.SetValue(TableWidthProperty, halfSize.Width * 2);
      sceneNode.SetValue(TableHeightProperty, halfSize.Height * 2);
      sceneNode.SetValue(TableDepthProperty, halfSize.Depth * 2);
    }

    protected override bool CanCreateManipulationNodes(ISceneNode<Vector3> manipulatedNode) {
      // Manipulation handles are offered only for nodes carrying the table width property, that
      // is, nodes set up as tables.
      return manipulatedNode.DP.Contains(TableWidthProperty);
    }

    private static void RegenerateTable(ISceneNode<Vector3> table, double width, double depth, double height, double deskThickness,
      double legThickness) {
      // Collects the non-null illumination materials of the current geometry children before they
      // are removed, so user-assigned materials can survive the rebuild.
      var illuminationMaterials = table.Children.OfType<IGeometryNode<Vector3>>().Select(n => n.Material as IlluminationMaterial).NonNull()
        .ToList();
      table.Children.Clear();
      // Nine parts are built below, one GetMaterial call each; the old list is kept, reversed,
      // only when it has one material per part, and otherwise emptied.
      if (illuminationMaterials.Count != 9) {
        illuminationMaterials.Clear();
      } else {
        illuminationMaterials.Reverse();
      }

      // Legs and rails are inset from the edges by a sixth of the width and depth; for width 1.2
      // and depth 0.6 the insets are 0.2 and 0.1.
      const int legSizeDivider = 6;
      // Legs stop under the top: height 0.75 with thickness 0.02 gives legs 0.73 tall.
      double legHeight = height - deskThickness;

      Cuboid cuboidTop = new Cuboid(width, deskThickness, depth) {
        OriginLocation = OriginLocation3D.CuboidCentre
      };

      // Rail running along the depth, half a leg thick, one leg thickness tall; its length is
      // depth minus both insets minus one leg thickness, so depth 0.6 and leg 0.1 give 0.6 - 0.2 -
      // 0.1 = 0.3.
      Cuboid cuboidLeg = new Cuboid(
        legThickness / 2,
        legThickness,
        depth - (depth / legSizeDivider * 2) - legThickness) {
        OriginLocation = OriginLocation3D.CuboidCentre
      };

      // Rail running along the width, with the same rule: width 1.2 and leg 0.1 give 1.2 - 0.4 -
      // 0.1 = 0.7.
      Cuboid cuboidLeg2 = new Cuboid(width - (width / legSizeDivider * 2) - legThickness, legThickness, legThickness / 2) {
        OriginLocation = OriginLocation3D.CuboidCentre
      };

      // Square vertical leg, reused for all four legs.
      Cuboid cuboidLeg3 = new Cuboid(legThickness, legHeight, legThickness) {
        OriginLocation = OriginLocation3D.CuboidCentre
      };

      var table3D = cuboidTop.Node3D(GetMaterial(illuminationMaterials));
      BuildingDesign.Project.Helper.SetSemantic(table3D, "Object");
      // The top is lifted by the leg height so it rests on the legs.
      table3D.Transform(MatrixD3.Translation(0, legHeight, 0));
      table.Children.Add(table3D);

      table3D = cuboidLeg3.Node3D(GetMaterial(illuminationMaterials));
      BuildingDesign.Project.Helper.SetSemantic(table3D, "Object");
      // First leg; x is the inset minus half the leg, z the negative inset plus half the leg. With
      // width 1.2, depth 0.6 and leg 0.1 the four legs sit at x 0.15 or 0.95 and z -0.05 or -0.45.
      table3D.Transform(MatrixD3.Translation(width / legSizeDivider - cuboidLeg3.HalfSize.Width, 0,
        -depth / legSizeDivider + cuboidLeg3.HalfSize.Depth));
      table.Children.Add(table3D);

      table3D = cuboidLeg3.Node3D(GetMaterial(illuminationMaterials));
      BuildingDesign.Project.Helper.SetSemantic(table3D, "Object");
      table3D.Transform(MatrixD3.Translation(width - (width / legSizeDivider) - cuboidLeg3.HalfSize.Width, 0,
        -depth / legSizeDivider + cuboidLeg3.HalfSize.Depth));
      table.Children.Add(table3D);

      table3D = cuboidLeg3.Node3D(GetMaterial(illuminationMaterials));
      BuildingDesign.Project.Helper.SetSemantic(table3D, "Object");
      table3D.Transform(MatrixD3.Translation(width / legSizeDivider - cuboidLeg3.HalfSize.Width, 0,
        -depth + (depth / legSizeDivider) + cuboidLeg3.HalfSize.Depth));
      table.Children.Add(table3D);

      table3D = cuboidLeg3.Node3D(GetMaterial(illuminationMaterials));
      BuildingDesign.Project.Helper.SetSemantic(table3D, "Object");
      table3D.Transform(MatrixD3.Translation(width - (width / legSizeDivider) - cuboidLeg3.HalfSize.Width, 0,
        -depth + (depth / legSizeDivider) + cuboidLeg3.HalfSize.Depth));
      table.Children.Add(table3D);

      table3D = cuboidLeg.Node3D(GetMaterial(illuminationMaterials));
      BuildingDesign.Project.Helper.SetSemantic(table3D, "Object");
      // Depth rails are raised to legHeight minus one leg thickness (twice the rail's half
      // height), so their top is level with the tops of the legs.
      table3D.Transform(MatrixD3.Translation(width - (width / legSizeDivider), legHeight - (cuboidLeg.HalfSize.Height * 2),
        -(depth / legSizeDivider) - cuboidLeg3.HalfSize.Depth));
      table.Children.Add(table3D);

      table3D = cuboidLeg.Node3D(GetMaterial(illuminationMaterials));
      BuildingDesign.Project.Helper.SetSemantic(table3D, "Object");
      // Twice the rail's half width is half a leg thickness, so this x works out to the width
      // inset minus half a leg.
      table3D.Transform(MatrixD3.Translation(width / legSizeDivider - legThickness + (cuboidLeg.HalfSize.Width * 2),
        legHeight - (cuboidLeg.HalfSize.Height * 2), -(depth / legSizeDivider) - cuboidLeg3.HalfSize.Depth));
      table.Children.Add(table3D);

      table3D = cuboidLeg2.Node3D(GetMaterial(illuminationMaterials));
      BuildingDesign.Project.Helper.SetSemantic(table3D, "Object");
      // Width rails start half a leg past the width inset and are placed at the front and back leg
      // rows, using the same z offsets as the legs.
      table3D.Transform(MatrixD3.Translation(width / legSizeDivider + cuboidLeg3.HalfSize.Width, legHeight - (cuboidLeg.HalfSize.Height * 2),
        -(depth / legSizeDivider) + cuboidLeg3.HalfSize.Depth));
      table.Children.Add(table3D);

      table3D = cuboidLeg2.Node3D(GetMaterial(illuminationMaterials));
      BuildingDesign.Project.Helper.SetSemantic(table3D, "Object");
      table3D.Transform(MatrixD3.Translation(width / legSizeDivider + cuboidLeg3.HalfSize.Width, legHeight - (cuboidLeg.HalfSize.Height * 2),
        -depth + (depth / legSizeDivider) + cuboidLeg3.HalfSize.Depth));
      table.Children.Add(table3D);
    }

    private static void OnTablePropertyValueChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
      // The sender is the node whose property changed; it is rebuilt from all of its current
      // values.
      RegenerateTable(sender as ISceneNode<Vector3>);
    }

    private static void RegenerateTable(ISceneNode<Vector3> table) {
      // Arguments follow the worker's order (width, depth, height), which differs from the order
      // the properties are declared in.
      RegenerateTable(table,
        table.Value(TableWidthProperty),
        table.Value(TableDepthProperty),
        table.Value(TableHeightProperty),
        table.Value(TableThicknessProperty),
        table.Value(TableLegThicknessProperty));
    }
  }
}
