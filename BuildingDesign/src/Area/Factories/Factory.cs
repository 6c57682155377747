/*
 * Base for area factories. It builds an area node that wraps a single geometry node and places
 * that node under a parent. CreateNode asks the subclass for the geometry and its transformation
 * through CreateAreaGeometry. It returns null when there is no geometry. Otherwise it wraps the
 * geometry in an illuminated node named Area with the "Object" semantic, inside a new area node.
 * AddNodeToParent uses MoveByOthers to choose between the project's move-by-others insertion and a
 * plain append. By default, MoveByOthers holds only for non-interactive factories.
 */
using System;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Node.Factories;
using BuildingDesign.Project;
using BuildingDesign.Properties;

namespace BuildingDesign.Area.Factories
{
    /// <summary>An Area factory</summary>
    public abstract class Factory : BuildingDesign.Node.Factories.Factory
    {
        /// <summary>
        /// Slab thickness shared by the subclasses, both as the extrusion height and as the
        /// downward shift of the transformation.
        /// </summary>
        protected double GeometryHeight => 0.05;

        #region Ctor

        /// <summary>The area factory ctor</summary>
        /// <param name="name">The name</param>
        /// <param name="description">The description</param>
        public Factory(string name, string description = null)
            : base("Area", name, description)
        {
        }

        #endregion Ctor

        #region Properties

        /// <summary>
        /// By default, non-interactive factories are inserted through the move-by-others helper.
        /// </summary>
        public virtual bool MoveByOthers
        {
            get { return !IsInteractive; }
        }

        public override string UserSettingsId
        {
            get { return "AreaFactory"; }
        }

        #endregion Properties

        /// <summary>
        /// The index is passed on only in the MoveByOthers branch; the other branch appends at the
        /// end and ignores it.
        /// </summary>
        public override void AddNodeToParent(ISceneNode<Vector3> nodeParent, ISceneNode<Vector3> sceneNode, int index)
        {
            if (MoveByOthers)
            {
                // Walks up to the first ancestor whose semantic is null or empty. That ancestor is
                // passed to the helper together with the direct parent.
                var parent = nodeParent.FindParent(p => string.IsNullOrEmpty(Project.Helper.Semantic(p as ISceneNode<Vector3>)))
                    as ISceneNode<Vector3>;

                Project.Helper.AddAndMoveByOthers(
                    sceneNode, parent, nodeParent, Helper.InitialWallThickness, Vector3.E1, index, "Area");
            }
            else
            {
                nodeParent.Children.Add(sceneNode);
            }
        }

        /// <summary>Create node</summary>
        /// <returns>The node</returns>
        protected override ISceneNode<Vector3> CreateNode()
        {
            // Null geometry means there is nothing to build, so no node is returned and the
            // transformation is not used.
            var areaGeometry = CreateAreaGeometry(out var areaTransformation);
            if (areaGeometry.IsNull())
            { return null; }

            var geometryNode = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(
                areaGeometry, Project.Helper.CreateGeneralObjectIlluminationMaterial());
            geometryNode.Name = Resources.Area;
            geometryNode.Transformation = areaTransformation;
            Project.Helper.SetSemantic(geometryNode, "Object");

            // The geometry node becomes the only child of a fresh area node, and that area node is
            // what callers insert.
            var result = Project.Helper.CreateAreaNode(null);
            result.Children.Add(geometryNode);

            return result;
        }

        /// <summary>Create the area geometry</summary>
        /// <returns>The area geometry</returns>
        protected abstract IGeometry CreateAreaGeometry(out ITransformation<Vector3, double> areaTransformation);
    }
}
