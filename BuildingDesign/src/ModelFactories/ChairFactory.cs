/*
 * Builds a procedural chair as a scene node: the node stores width, height and depth as dynamic
 * properties, and its children are thirteen cuboid parts rebuilt from those three values. The
 * rebuild is reached through three paths: the static PropertyChanged handlers on the size
 * properties, the position-and-size update for the edited node, and the manipulation update for a
 * dragged node. SetSizeToNode turns the half-size it is given into the full dimensions stored on
 * the node. The rebuild reads those dimensions back and uses fixed leg and seat thicknesses of
 * 0.05. Materials found on the old parts carry over to the new ones only when their count matches
 * the part count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using BuildingDesign.Properties;
using LorsaRa.Common;

namespace BuildingDesign.ModelFactories
{
    /// <summary>
    /// Relies on the cuboid-like base class for manipulation and sizing, and adds the chair's own
    /// part layout on top of whatever size that base class sets.
    /// </summary>
    public class ChairFactory : CuboidLikeNodeFactory
    {
        #region Public Static Properties
        /// <summary>
        /// Each of the three size properties holds a full dimension, not a half-size, and defaults
        /// to 0.
        /// </summary>
        public static readonly DynamicProperty ChairWidthProperty;
        public static readonly DynamicProperty ChairHeightProperty;
        public static readonly DynamicProperty ChairDepthProperty;
        #endregion Public Static Properties

        /// <summary>
        /// Every property gets the same setup in the same order: register it, give it a display
        /// name, put it in the geometry group, then apply the shared dimension metadata.
        /// </summary>
        static ChairFactory()
        {
            DynamicProperty p;
            ChairWidthProperty = p = DynamicProperty.Register<double>("ChairWidth", 0, cacheMetadata: true);
            LorsaRa.Common.Metadata.Name[p.Metadata]                              = LorsaRa.Common.Properties.Resources.Width;
            ((IMetadataKey<string, object>) LorsaRa.Common.Metadata.Group)[p.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Helper.InitDimensionPropertyMetadata(p);
            ChairHeightProperty = p = DynamicProperty.Register<double>("ChairHeight", 0, cacheMetadata: true);
            LorsaRa.Common.Metadata.Name[p.Metadata]                              = LorsaRa.Common.Properties.Resources.Height;
            ((IMetadataKey<string, object>) LorsaRa.Common.Metadata.Group)[p.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Helper.InitDimensionPropertyMetadata(p);
            ChairDepthProperty = p = DynamicProperty.Register<double>("ChairDepth", 0, cacheMetadata: true);
            LorsaRa.Common.Metadata.Name[p.Metadata]                              = LorsaRa.Common.Properties.Resources.Depth;
            ((IMetadataKey<string, object>) LorsaRa.Common.Metadata.Group)[p.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Helper.InitDimensionPropertyMetadata(p);
            // The handlers are attached to the property definitions rather than to individual
            // nodes, so a change to any of the three sizes rebuilds the parts of the node that
            // raised it.
            ChairWidthProperty.PropertyChanged     += OnChairPropertyValueChanged;
            ChairHeightProperty.PropertyChanged    += OnChairPropertyValueChanged;
            ChairDepthProperty.PropertyChanged     += OnChairPropertyValueChanged;
        }

        public ChairFactory() { }

        public override string Name => Resources.Chair;

        public override string Id => "Chair";

        /// <summary>
        /// The new node starts with only a height of 0.1, set through SetValueFast, and has no
        /// child parts until a rebuild runs.
        /// </summary>
        public override ISceneNode<Vector3> CreateObject() 
        {
            SceneNode<Vector3>  chair   = new SceneNode<Vector3>()
                                            {
                                                Name            = Resources.Chair
                                            };
            chair.SetSemantic("Object");

            ((DynamicProperties) chair).DP.SetValueFast(ChairHeightProperty, 0.1);

            return chair;
        }

        /// <summary>
        /// Any node is accepted as valid for this factory.
        /// </summary>
        protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode) => true;

        protected override void DoOnPropertyChanged(string propertyName, object? newValue = null, object? oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            // When the edited node is replaced, the previous node is told that its available
            // properties changed, so anything listing them can refresh.
            if(propertyName is nameof(EditedNode))
                if(oldValue is ISceneNode<Vector3> oldEditedNode)
                    ((IHaveDynamicProperties) oldEditedNode).DP.NotifyAvailablePropertiesChanged();
        }

        /// <summary>
        /// The base class first applies the new position and size, and the parts are then rebuilt
        /// from the dimensions now stored on the edited node.
        /// </summary>
        protected override void UpdatePositionAndSize()
        {
            base.UpdatePositionAndSize();

            RegenerateChair(EditedNode);
        }

        /// <summary>
        /// Does the same for a node being manipulated: the base update runs first, and then that
        /// node's parts are rebuilt.
        /// </summary>
        protected override void UpdateManipulatedNode(SceneNodeData sceneNodeData, int changedNodeIndex)
        {
            base.UpdateManipulatedNode(sceneNodeData, changedNodeIndex);

            RegenerateChair(sceneNodeData.SceneNode);
        }

        /// <summary>
        /// The half-size is doubled into the full size. For example, a half-width of 0.4 is stored
        /// as a ChairWidth of 0.8.
        /// </summary>
        protected override void SetSizeToNode(ISceneNode<Vector3> sceneNode, Size3 halfSize)
        {
            sceneNode.SetValue(ChairWidthProperty,  halfSize.Width  * 2);
            sceneNode.SetValue(ChairHeightProperty, halfSize.Height * 2);
            sceneNode.SetValue(ChairDepthProperty,  halfSize.Depth  * 2);
        }

        /// <summary>
        /// Only nodes that carry ChairWidth get manipulation handles, which keeps them off nodes
        /// that other factories made.
        /// </summary>
        protected override bool CanCreateManipulationNodes(ISceneNode<Vector3> manipulatedNode) => manipulatedNode.DP.Contains(ChairWidthProperty);

        /// <summary>
        /// Rebuilds all thirteen parts: the seat, four legs, two back uprights, two back rails, two
        /// side supports and two end rails. Each part is a center-origin cuboid that is moved into
        /// place. The chair spans from x 0 toward +x and from z 0 toward -z.
        /// </summary>
        private static void RegenerateChair(ISceneNode<Vector3> chair, double width, double depth, double height, double legThickness, double deskThickness)
        {
            // Only illumination materials on geometry children are collected, and these are
            // gathered before the children are cleared so they are not lost.
            List<IlluminationMaterial>  materials   = chair.Children.OfType<IGeometryNode<Vector3>>()
                                                            .Select(n => n.Material as IlluminationMaterial)
                                                            .NonNull()
                                                            .ToList();

            chair.Children.Clear();

            // Old materials are reused only when exactly thirteen were collected. Any other count
            // discards them all, so no part gets a material meant for another. The kept list is
            // reversed before the parts below draw from it.
            if(materials.Count is not 13)
                materials.Clear();
            else
                materials.Reverse();

            // Worked example with height 0.9 and both thicknesses 0.05: halfHeight is 0.45, the
            // seat sits at y 0.40, and each leg is 0.40 tall.
            double  halfHeight                  = height               * 0.5;
            Cuboid  deskCuboid                  = new(width,                 deskThickness,    depth)         { OriginLocation    = OriginLocation3D.Center };
            Cuboid  legCuboid                   = new(legThickness,          halfHeight - deskThickness, legThickness)    { OriginLocation    = OriginLocation3D.Center };
            // The back uprights are halfHeight tall and are centred at y = halfHeight, on the rear
            // line z = up.
            Cuboid  constrainLeftRightCuboid    = new(legThickness,          halfHeight,       legThickness)    { OriginLocation    = OriginLocation3D.Center };
            // The rails span the gap between the legs. With a width of 0.5 and a leg thickness of
            // 0.05, each rail is 0.4 long.
            Cuboid  constrainCuboid             = new(width - legThickness*2, deskThickness,    deskThickness)   { OriginLocation    = OriginLocation3D.Center };
            Cuboid  supportCuboid               = new(deskThickness,         deskThickness,    depth-legThickness*2){OriginLocation    = OriginLocation3D.Center };
            Cuboid  backCuboid                  = new(width - legThickness*2, deskThickness,    deskThickness)   { OriginLocation    = OriginLocation3D.Center };

            ISceneNode<Vector3>   node  = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(deskCuboid, GetMaterial(materials));
            node.SetSemantic("Object");
            node.Transform(MatrixD3.Translation(0, halfHeight - deskThickness, 0));
            chair.Children.Add(node);

            // left is the x of the right-hand legs and up is the z of the rear legs. With width
            // and depth both 0.5, left is 0.45 and up is -0.45.
            double  left    = width - legThickness;
            double  up      = -depth + legThickness;
            node    = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(legCuboid, GetMaterial(materials));
            node.SetSemantic("Object");
            node.Transform(MatrixD3.Translation(0, 0, 0));
            chair.Children.Add(node);

            node    = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(legCuboid, GetMaterial(materials));
            node.SetSemantic("Object");
            node.Transform(MatrixD3.Translation(left, 0, 0));
            chair.Children.Add(node);

            node    = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(legCuboid, GetMaterial(materials));
            node.SetSemantic("Object");
            node.Transform(MatrixD3.Translation(0, 0, up));
            chair.Children.Add(node);

            node    = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(legCuboid, GetMaterial(materials));
            node.SetSemantic("Object");
            node.Transform(MatrixD3.Translation(left, 0, up));
            chair.Children.Add(node);

            node    = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(constrainLeftRightCuboid, GetMaterial(materials));
            node.SetSemantic("Object");
            node.Transform(MatrixD3.Translation(0, halfHeight, up));
            chair.Children.Add(node);

            node    = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(constrainLeftRightCuboid, GetMaterial(materials));
            node.SetSemantic("Object");
            node.Transform(MatrixD3.Translation(left, halfHeight, up));
            chair.Children.Add(node);

            // This centres the thinner rail on the thicker upright's line in z. With both
            // thicknesses at 0.05, constrainUp equals up.
            double  constrainUp   = up - (legThickness - deskThickness) * 0.5;
            node    = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(constrainCuboid, GetMaterial(materials));
            node.SetSemantic("Object");
            // The two back rails sit at height minus two and minus six seat thicknesses. With a
            // height of 0.9, that places them at y 0.8 and y 0.6.
            node.Transform(MatrixD3.Translation(legThickness, height - deskThickness * 2, constrainUp));
            chair.Children.Add(node);

            node    = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(constrainCuboid, GetMaterial(materials));
            node.SetSemantic("Object");
            node.Transform(MatrixD3.Translation(legThickness, height - deskThickness * 6, constrainUp));
            chair.Children.Add(node);

            // The side supports run along z, one seat thickness below the seat, at x 0 and at x =
            // width - deskThickness.
            node    = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(supportCuboid, GetMaterial(materials));
            node.SetSemantic("Object");
            node.Transform(MatrixD3.Translation(0, halfHeight - deskThickness - deskThickness, -legThickness));
            chair.Children.Add(node);

            node    = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(supportCuboid, GetMaterial(materials));
            node.SetSemantic("Object");
            node.Transform(MatrixD3.Translation(width - deskThickness, halfHeight - deskThickness - deskThickness, -legThickness));
            chair.Children.Add(node);

            // These two rails lie at the same height as the side supports, at z 0 and at z =
            // -depth + deskThickness.
            node    = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(backCuboid, GetMaterial(materials));
            node.SetSemantic("Object");
            node.Transform(MatrixD3.Translation(legThickness, halfHeight - deskThickness - deskThickness, 0));
            chair.Children.Add(node);

            node    = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(backCuboid, GetMaterial(materials));
            node.SetSemantic("Object");
            node.Transform(MatrixD3.Translation(legThickness, halfHeight - deskThickness - deskThickness, -depth + deskThickness));
            chair.Children.Add(node);
        }

        /// <summary>
        /// The sender is cast to a scene node, and the parts are rebuilt from that node's current
        /// values.
        /// </summary>
        private static void OnChairPropertyValueChanged(object sender, PropertyChangedEventArgs e)
            => RegenerateChair(sender as ISceneNode<Vector3>);

        /// <summary>
        /// Leg and seat thicknesses are fixed at 0.05. Width, depth and height are passed in the
        /// order the full overload expects.
        /// </summary>
        private static void RegenerateChair(ISceneNode<Vector3> chair)
            => RegenerateChair( chair, chair.Value(ChairWidthProperty), chair.Value(ChairDepthProperty), chair.Value(ChairHeightProperty), 0.05, 0.05);
    }
}
