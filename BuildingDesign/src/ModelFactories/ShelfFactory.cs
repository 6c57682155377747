/*
 * Builds and rebuilds a parametric shelf as a scene node whose children are box-shaped panels.
 * Four registered dynamic properties hold the width, height, depth and section count. The static
 * constructor labels these properties for the property editor and hooks each one's change event to
 * a rebuild of the node that raised it. The base cuboid factory's editing paths write the
 * dimensions through SetSizeToNode and then trigger a rebuild here as well. Each rebuild discards
 * all children and recreates the ledges, two sides and a back panel, carrying over the previous
 * materials only when their count matches the new piece count.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Common.WPF;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.ModelFactories
{
    public class ShelfFactory : CuboidLikeNodeFactory
    {
        #region [Propertie]

        /// <summary>
        /// Width dimension property
        /// </summary>
        public static readonly DynamicProperty ShelfWidthProperty = DynamicProperty.Register<double>(
           "ShelfWidth",
           0.0,
           coerceWriteValueCallback: null);

        /// <summary>
        /// Height dimension property
        /// </summary>
        public static readonly DynamicProperty ShelfHeightProperty = DynamicProperty.Register<double>(
           "ShelfHeight",
           0.0,
           coerceWriteValueCallback: null);

        /// <summary>
        /// Depth dimension property
        /// </summary>
        public static readonly DynamicProperty ShelfDepthProperty = DynamicProperty.Register<double>(
           "ShelfDepth",
           0.0,
           coerceWriteValueCallback: null);

        /// <summary>
        /// Shelf sections count property
        /// </summary>
        public static readonly DynamicProperty ShelfSectionsCountProperty = DynamicProperty.Register<int>(
           "ShelfSectionsCount",
           0,
           coerceWriteValueCallback: null);

        #endregion


        #region [Constractor]
        static ShelfFactory()
        {
            LorsaRa.Common.Metadata.Name[ShelfWidthProperty.Metadata] = LorsaRa.Common.Properties.Resources.Width;
            LorsaRa.Common.Metadata.Group[ShelfWidthProperty.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Helper.InitDimensionPropertyMetadata(ShelfWidthProperty);

            LorsaRa.Common.Metadata.Name[ShelfHeightProperty.Metadata] = LorsaRa.Common.Properties.Resources.Height;
            LorsaRa.Common.Metadata.Group[ShelfHeightProperty.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Helper.InitDimensionPropertyMetadata(ShelfHeightProperty);

            LorsaRa.Common.Metadata.Name[ShelfDepthProperty.Metadata] = LorsaRa.Common.Properties.Resources.Depth;
            LorsaRa.Common.Metadata.Group[ShelfDepthProperty.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Helper.InitDimensionPropertyMetadata(ShelfDepthProperty);

            LorsaRa.Common.Metadata.Name[ShelfSectionsCountProperty.Metadata] = Properties.Resources.ShelfSectionsCount;
            LorsaRa.Common.Metadata.Group[ShelfSectionsCountProperty.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            // The section count is restricted to values above zero in the editor and changes in
            // steps of one, since it drives both the ledge spacing divisor and the expected piece
            // count.
            LorsaRa.Common.WPF.Metadata.ValidationRule[ShelfSectionsCountProperty.Metadata] = Helper.GreaterThanZeroIntValidationRule;
            LorsaRa.Common.Metadata.StepChange[ShelfSectionsCountProperty.Metadata] = 1;

            // All four properties share one handler, so changing any single dimension rebuilds the
            // whole shelf of the node that changed.
            ShelfWidthProperty.PropertyChanged += OnShelfPropertyValueChanged;
            ShelfHeightProperty.PropertyChanged += OnShelfPropertyValueChanged;
            ShelfDepthProperty.PropertyChanged += OnShelfPropertyValueChanged;
            ShelfSectionsCountProperty.PropertyChanged += OnShelfPropertyValueChanged;
        }

        #endregion


        #region [Properties]

        /// <summary>
        /// Name
        /// </summary>
        public override string Name => Properties.Resources.Shelf;

        /// <summary>
        /// Id
        /// </summary>
        public override string Id => "Shelf";

        #endregion


        #region [Method]
        /// <inheritdoc/>
        public override ISceneNode<Vector3> CreateObject()
        {
            var node = new SceneNode<Vector3>
            {
                Name = Properties.Resources.Shelf,
            };

            node.SetSemantic("Object");

            // Only height and section count get starting values here; width and depth stay at
            // their registered default of 0 until the node is sized.
            node.DP.SetValueFast(ShelfHeightProperty, 0.1);
            node.DP.SetValueFast(ShelfSectionsCountProperty, 2);

            return node;
        }

        /// <inheritdoc/>
        protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode) => true;

        /// <summary>
        /// Do when property is changed
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="newValue"></param>
        /// <param name="oldValue"></param>
        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            // When the edited node is replaced, the previous node is told its available properties
            // changed, so anything listing its properties can refresh.
            if (propertyName == nameof(EditedNode))
            {
                if (oldValue is ISceneNode<Vector3> oldSceneNode)
                {
                    oldSceneNode.DP.NotifyAvailablePropertiesChanged();
                }
            }
        }

        /// <inheritdoc/>
        protected override void UpdatePositionAndSize()
        {
            base.UpdatePositionAndSize();

            // Runs after the base update so the rebuild reads whatever dimension values the base
            // step has left on the edited node.
            RegenerateShelf(EditedNode);
        }

        /// <inheritdoc/>
        protected override void UpdateManipulatedNode(SceneNodeFactory<Vector3>.SceneNodeData sceneNodeData, int changedNodeIndex)
        {
            base.UpdateManipulatedNode(sceneNodeData, changedNodeIndex);

            // Rebuilds the node carried in the manipulation data rather than EditedNode, after the
            // base has applied the manipulation.
            RegenerateShelf(sceneNodeData.SceneNode);
        }

        /// <inheritdoc/>
        protected override void SetSizeToNode(ISceneNode<Vector3> sceneNode, Size3 halfSize)
        {
            // The factory passes half-sizes, while the shelf properties store full extents; for
            // example, a half-width of 0.5 is stored as a width of 1.0.
            sceneNode.SetValue(ShelfWidthProperty, halfSize.Width * 2);
            sceneNode.SetValue(ShelfHeightProperty, halfSize.Height * 2);
            sceneNode.SetValue(ShelfDepthProperty, halfSize.Depth * 2);
        }

        /// <inheritdoc/>
        protected override bool CanCreateManipulationNodes(ISceneNode<Vector3> manipulatedNode)
        {
            // Manipulation handles are offered only for nodes that carry the shelf width property,
            // which nodes from CreateObject get once they are sized.
            return manipulatedNode.DP.Contains(ShelfWidthProperty);
        }
        /// <summary>
        /// Regenerate shelf based on height, depth and wall thickness
        /// </summary>
        /// <param name="shelf"></param>
        /// <param name="width"></param>
        /// <param name="depth"></param>
        /// <param name="height"></param>
        /// <param name="numberOfLedges"></param>
        /// <param name="ledgeThickness"></param>
        private static void RegenerateShelf(ISceneNode<Vector3> shelf, double width, double depth, double height, int numberOfLedges, double ledgeThickness)
        {
            // Gathers the illumination materials of the current geometry children in child order
            // and skips children whose material is not an illumination material.
            IlluminationMaterial[] materialsArray = shelf.Children.OfType<IGeometryNode<Vector3>>()
                .Select(n => n.Material as IlluminationMaterial)
                .NonNull()
                .ToList()
                .ToArray();


            shelf.Children.Clear();
            List<IlluminationMaterial> materials = [.. materialsArray];
            // A shelf with n sections has n + 1 ledges plus two sides and a back, so n + 4 pieces;
            // 2 sections give 6. If the count differs, for example after the section count
            // changed, all old materials are dropped.
            if (materials.Count != numberOfLedges + 4)
            {
                materials.Clear();
            }
            else
            {
                // When the counts match, the list is reversed before the pieces below draw from it
                // through GetMaterial in creation order: ledges, left side, right side, back.
                materials.Reverse();
            }

            //generate ledges
            var cutboid = new Cuboid(width - ledgeThickness * 2, ledgeThickness, depth - ledgeThickness);
            cutboid.OriginLocation = OriginLocation3D.Coner;
            ISceneNode<Vector3> cutboidNode;

            double step = 0.0;
            // Spacing is chosen so the top ledge ends exactly at the full height. With a height of
            // 0.1, a thickness of 0.02 and 2 sections, the step is 0.04 and ledges sit at y = 0,
            // 0.04 and 0.08, with the top face at 0.10.
            double yStepSise = (height - ledgeThickness) / numberOfLedges;
            for (int i = 0; i <= numberOfLedges; i++)
            {
                cutboidNode = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(cutboid, GetMaterial(materials));
                // The x offset of one thickness places each ledge against the inner face of the
                // left side panel.
                cutboidNode.Transform(MatrixD3.Translation(ledgeThickness, step, 0));
                cutboidNode.SetSemantic("Object");
                step += yStepSise;
                shelf.Children.Add(cutboidNode);
            }

            //generate side rear left
            cutboid = new Cuboid(ledgeThickness, height, depth - ledgeThickness);
            cutboid.OriginLocation = OriginLocation3D.Coner;
            cutboidNode = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(cutboid, GetMaterial(materials));
            cutboidNode.SetSemantic("Object");
            shelf.Children.Add(cutboidNode);

            //generate side rear right
            cutboid = new Cuboid(ledgeThickness, height, depth - ledgeThickness);
            cutboid.OriginLocation = OriginLocation3D.Coner;
            cutboidNode = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(cutboid, GetMaterial(materials));
            // The right side starts at width minus one thickness, so its outer face lands exactly
            // at the full width.
            cutboidNode.Transform(MatrixD3.Translation(width - ledgeThickness, 0, 0));
            cutboidNode.SetSemantic("Object");
            shelf.Children.Add(cutboidNode);

            //generate back wall
            cutboid = new Cuboid(width, height, ledgeThickness);
            cutboid.OriginLocation = OriginLocation3D.Coner;
            cutboidNode = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(cutboid, GetMaterial(materials));
            // The back panel is shifted along negative z by depth minus one thickness, the same
            // distance as the depth given to the ledges and sides.
            cutboidNode.Transform(MatrixD3.Translation(0, 0, -depth + ledgeThickness));
            cutboidNode.SetSemantic("Object");
            shelf.Children.Add(cutboidNode);

        }

        /// <summary>
        /// Regenerate shelf from its property values with a fixed ledge thickness
        /// </summary>
        /// <param name="shelf"></param>
        private static void RegenerateShelf(ISceneNode<Vector3> shelf)
        {
            RegenerateShelf(
                shelf,
                shelf.Value<double>(ShelfWidthProperty),
                shelf.Value<double>(ShelfDepthProperty),
                shelf.Value<double>(ShelfHeightProperty),
                shelf.Value<int>(ShelfSectionsCountProperty),

                0.02
                );
        }

        /// <summary>
        /// Regenerate shelf when one of its properties changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void OnShelfPropertyValueChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Rebuilds the node that raised the change, reading all of its current shelf property
            // values again.
            RegenerateShelf(sender as ISceneNode<Vector3>);
        }
        #endregion
    }
}
