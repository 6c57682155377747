/*
 * Draws a single point at the camera position held by an evaluated points group. IsCompatible
 * accepts only a CameraPositionNodeView whose node is such a group observing an
 * IlluminationCamera. The base PointViewer then asks for the position and the material.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Scene;
using LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.Velnora.Viewers
{
    public class CameraPositionGeometryViewer : PointViewer
    {
        private PointMaterial<Vector3> _material;

        public CameraPositionGeometryViewer(PointMaterial<Vector3> material)
        {
            _material = material;
        }

        public override bool IsCompatible(ISceneNodeView<Vector3> view)
        {
            var iView = view as BuildingDesign.Velnora.Views.CameraPositionNodeView;
            if (iView != null)
            {
                var iGroup = iView.SceneNode as BuildingDesign.EvaluatedPointsGroups.IEvaluatedPointsGroup;
                if (iGroup != null)
                    return iGroup.ObservedValue is BuildingDesign.Velnora.EvaluatedPoints.ObservedValues.IlluminationCamera;
            }
            return false;

        }

        protected override SharpDX.Vector3 GetPosition(ISceneNodeView<Vector3> nodeView)
        {
            // The casts are not checked here, because IsCompatible has already ensured that the
            // node is a group whose observed value is an IlluminationCamera.
            var iGroup = nodeView.SceneNode as BuildingDesign.EvaluatedPointsGroups.IEvaluatedPointsGroup;
            var camera = iGroup.ObservedValue as BuildingDesign.Velnora.EvaluatedPoints.ObservedValues.IlluminationCamera;
            var p = camera.CameraPosition;
            return p.ToSharpDXVector();
        }

        protected override PointMaterial<Vector3> GetMaterial(ISceneNodeView<Vector3> view)
        {
            // Every view shares the one material passed to the constructor.
            return _material;
        }
    }
}
