/*
 * Keeps the wizard's node in step with the building height typed on the factory page. When the
 * factory reports a BuildingHeight change, the geometry of the parent data's node is resized in
 * place. Every other property change is passed to the base page handling.
 */
using System.ComponentModel;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Building.Factories;
using BuildingDesign.Node.Factories;
using BuildingDesign.Node.Wizard;

namespace BuildingDesign.Building.Wizard;

public class BuildingGeometryFactoryPageData : NodeFactoryPageData
{
    #region Constructors

    public BuildingGeometryFactoryPageData(Data parentData, Factory[] availableNodeFactories, Factory factory) : base(
        parentData, availableNodeFactories, factory)
    {
    }

    #endregion

    protected override void OnNodeFactoryPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BuildingGeometryNodeFactory.BuildingHeight))
        {
            // If there is no parent data, no node, or the node is not a 3D geometry node, the
            // height change is ignored.
            var node = ParentData?.Node as IGeometryNode<Vector3>;
            if (node != null)
            {
                var buildingHeight = (sender as BuildingGeometryNodeFactory).BuildingHeight;
                // Extruded geometry takes the height directly. A cuboid is handled below, and any
                // other geometry type is left unchanged.
                if (node.Geometry is ExtrudedGeometryVector)
                {
                    (node.Geometry as ExtrudedGeometryVector).Height = buildingHeight;
                }
                else if (node.Geometry is Cuboid)
                {
                    // Cuboid stores half extents, so the height is halved: a height of 12 gives
                    // HalfSize.Height 6. The whole size is then assigned back through the HalfSize
                    // setter.
                    var newSize = (node.Geometry as Cuboid).HalfSize;
                    newSize.Height = buildingHeight / 2;
                    (node.Geometry as Cuboid).HalfSize = newSize;
                }
            }
        }
        else
        {
            base.OnNodeFactoryPropertyChanged(sender, e);
        }
    }
}
