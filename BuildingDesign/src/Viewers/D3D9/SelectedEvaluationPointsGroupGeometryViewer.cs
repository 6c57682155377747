/*
 * Builds evaluation-point geometry only for selected groups. The class inherits all rendering from
 * EvaluationPointsGroupGeometryViewer and changes just the geometry-creation test, which first
 * applies the base rules and then requires the child or its view's node to be in the scene
 * manager's selection.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using LorsaRa.Modelling.WorkingPlane;
using BuildingDesign.Project;
using BuildingDesign.Room;
using System;
using System.Linq;
using System.Windows.Media.Media3D;

namespace BuildingDesign.Viewers.D3D9
{
    public class SelectedEvaluationPointsGroupGeometryViewer : EvaluationPointsGroupGeometryViewer
    {
        /// <summary>
        /// The effect path, sort order and point material go to the base viewer unchanged; no state
        /// of its own is added.
        /// </summary>
        public SelectedEvaluationPointsGroupGeometryViewer(string effectPath, int sortOrder, PointMaterial<Vector3> pointMaterial) : base(effectPath, sortOrder, pointMaterial)
        {
        }

        protected override bool CreateGeometry(ISceneNode<Vector3> child, ISceneNodeView<Vector3> sceneNodeView)
        {
            // A base rejection always wins, so selecting a node can't bring back points that the
            // base check refuses.
            if (!base.CreateGeometry(child, sceneNodeView))
                return false;
            // Points appear only when this child or its owning node is in the current selection,
            // after the base check passes.
            return sceneNodeView.SceneViewer.SceneManager.SelectedNodes.Contains(child)
                || sceneNodeView.SceneViewer.SceneManager.SelectedNodes.Contains(sceneNodeView.SceneNode);
        }
    }
}
