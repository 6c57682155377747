/*
 * Creates and edits a "Tree_Cone" scene object whose geometry is rebuilt from four dynamic
 * dimension properties: width, height, depth and base height. The static constructor registers
 * these properties and subscribes one static handler to each, so setting any of them on a node
 * regenerates that node's children. During interactive editing, SetSizeToNode writes the full
 * dimensions derived from the manipulated half size, and UpdatePositionAndSize regenerates the
 * edited node. Each regeneration replaces the children with a trunk cylinder and, on top of it, a
 * cone extruded from an ellipse.
 */
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using System;
using System.ComponentModel;
using System.Xml.XPath;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.UI.WPF;
using LorsaRa.Lighting.Materials;

namespace BuildingDesign.ModelFactories
{
    using BuildingModelNode = ISceneNode<Vector3>;

    public class TreeFactory : CuboidLikeNodeFactory
    {
        public static readonly DynamicProperty TreeWidthProperty;
        public static readonly DynamicProperty TreeHeightProperty;
        public static readonly DynamicProperty TreeDepthProperty;
        public static readonly DynamicProperty TreeBaseHeightProperty;

        static TreeFactory()
        {
            DynamicProperty p;

            // Each registration defaults to 0, gets a display name and the geometry group, and is
            // passed to Helper.InitDimensionPropertyMetadata.
            TreeWidthProperty = p = DynamicProperty.Register<double>("Tree_ConeWidth", 0d);
            Metadata.Name[p.Metadata] = LorsaRa.Common.Properties.Resources.Width;
            (Metadata.Group as IMetadataKey<string, object>)[p.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Helper.InitDimensionPropertyMetadata(p);

            TreeHeightProperty = p = DynamicProperty.Register<double>("Tree_ConeHeight", 0d);
            Metadata.Name[p.Metadata] = LorsaRa.Common.Properties.Resources.Height;
            (Metadata.Group as IMetadataKey<string, object>)[p.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Helper.InitDimensionPropertyMetadata(p);

            TreeDepthProperty = p = DynamicProperty.Register<double>("Tree_ConeDepth", 0d);
            Metadata.Name[p.Metadata] = LorsaRa.Common.Properties.Resources.Depth;
            (Metadata.Group as IMetadataKey<string, object>)[p.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Helper.InitDimensionPropertyMetadata(p);

            TreeBaseHeightProperty = p = DynamicProperty.Register<double>("Tree_ConeBaseHeight", 0d);
            Metadata.Name[p.Metadata] = BuildingDesign.Properties.Resources.TreeBaseHeight;
            (Metadata.Group as IMetadataKey<string, object>)[p.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Helper.InitDimensionPropertyMetadata(p);

            TreeWidthProperty.PropertyChanged += OnTreePropertyValueChanged;
            TreeHeightProperty.PropertyChanged += OnTreePropertyValueChanged;
            TreeDepthProperty.PropertyChanged += OnTreePropertyValueChanged;
            TreeBaseHeightProperty.PropertyChanged += OnTreePropertyValueChanged;
        }
        
        public TreeFactory()
        {
        }

        public override string Name => Properties.Resources.Tree_Cone;

        public override string Id => "Tree_Cone";

        public override BuildingModelNode CreateObject()
        {
            SceneNode<Vector3> model = new LorsaRa.Modelling.Scene.Nodes.SceneNode<Vector3>();
            model.Name = Properties.Resources.Tree_Cone;
            model.SetSemantic("Object");
            // Only the height is preset; width, depth and base height keep their registered
            // default of 0 until the node is sized.
            model.DP.SetValueFast(TreeHeightProperty, 0.1d);

            return model;
        }

        protected override bool IsNodeValid(BuildingModelNode node)
        {
            // Any node is accepted for editing.
            return true;
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            if (propertyName == "EditedNode" && oldValue is BuildingModelNode n)
            {
                // The node that stops being edited is told that its available properties changed.
                n.DP.NotifyAvailablePropertiesChanged();
            }
        }

        protected override void UpdatePositionAndSize()
        {
            base.UpdatePositionAndSize();

            RegenerateTree(EditedNode);
        }

        protected override void SetSizeToNode(BuildingModelNode node, Size3 halfSize)
        {
            node.DP.SetValue(TreeWidthProperty, halfSize.Width * 2d);
            node.DP.SetValue(TreeHeightProperty, halfSize.Height * 2d);
            node.DP.SetValue(TreeDepthProperty, halfSize.Depth * 2d);

            // Only while the state machine is in its "Height" state does sizing also reset the
            // base height to a tenth of the full height; for example, a half height of 2 gives a
            // height of 4 and a base height of 0.4.
            if (node == EditedNode && StateMachine.State == "Height")
            {
                EditedNode.DP.SetValue(TreeBaseHeightProperty, halfSize.Height * 2d * 0.1);
            }
        }

        protected override bool CanCreateManipulationNodes(BuildingModelNode manipulatedNode)
        {
            // Manipulation handles are offered only for nodes whose property set contains the tree
            // width.
            return manipulatedNode.DP.Contains(TreeWidthProperty);
        }
        
        private static void RegenerateTree(BuildingModelNode table, double width, double depth, double height, double baseHeight)
        {
            // Materials are collected before the children are cleared so a rebuilt tree can reuse
            // them. They are kept, in reversed order, only when exactly two were found; otherwise
            // GetMaterial receives an empty list.
            List<IlluminationMaterial> materials = table.Children.OfType<IGeometryNode<Vector3>>().Select((IGeometryNode<Vector3> n) => n.Material as IlluminationMaterial).NonNull().ToList();
            table.Children.Clear();

            if (materials.Count != 2)
            {
                materials.Clear();
            }
            else
            {
                materials.Reverse();
            }

            BuildingModelNode node = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(new Cylinder(width / 5d, baseHeight, true), GetMaterial(materials));
            node.SetSemantic("Object");
            node.Transform(MatrixD3.Translation(width / 2d, baseHeight / 2d, -depth / 2d));
            table.Children.Add(node);

            // The cone starts at the top of the trunk and takes the remaining height, so a height
            // of 5 with a base height of 0.5 gives a cone 4.5 high.
            node = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(GenerateConeMesh(width, depth, height - baseHeight), GetMaterial(materials));
            node.SetSemantic("Object");
            node.Transform(MatrixD3.Translation(width / 2d, baseHeight, -depth / 2d));
            table.Children.Add(node);
        }

        private static void OnTreePropertyValueChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is treated as the node whose tree property changed.
            RegenerateTree(sender as BuildingModelNode);
        }

        private static void RegenerateTree(BuildingModelNode tree)
        {
            double baseHeight = tree.Value(TreeBaseHeightProperty);
            double h = tree.Value(TreeHeightProperty);

            // A zero or negative base height falls back to a tenth of the height; for example, a
            // height of 3 gives a base height of 0.3.
            if (baseHeight <= 0d)
            {
                baseHeight = h * 0.1;
            }

            RegenerateTree(tree, tree.Value(TreeWidthProperty), tree.Value(TreeDepthProperty), h, baseHeight);
        }

        private static ExtrudedGeometryPoint GenerateConeMesh(double width, double depth, double height)
        {
            // The width × depth ellipse is rotated a quarter turn about E1 before being extruded
            // by the cone height.
            Ellipse curve = new Ellipse(width, depth);
            curve.Transform(MatrixD3.Rotation(Vector3.E1, -System.Math.PI / 2d));

            ExtrudedGeometryPoint result = new ExtrudedGeometryPoint(curve, height);

            return result;
        }
    }
}
