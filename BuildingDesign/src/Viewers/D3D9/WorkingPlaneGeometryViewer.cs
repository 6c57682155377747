/*
 * Draws the working plane as a large rectangle with a grid shader, for WorkingPlaneViewer views
 * only. In each pass, SetData either blanks the view matrix when rendering is off, or passes the
 * cursor position, the world-to-viewport matrix and a visibility distance to the shader. For each
 * mesh, the snap step is sent and the rectangle is oriented onto the plane. CursorPosition and
 * RenderingEnabled are set from outside and read on every pass.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using LorsaRa.Modelling.WorkingPlane;
using SharpDX.Direct3D9;
using SharpDX.Mathematics.Interop;
using SemanticSharpdxHelper = LorsaRa.Modelling.Sharpdx.Helper;
using PlaneSharpdx = LorsaRa.Modelling.WorkingPlane.D3.Plane;


namespace BuildingDesign.Viewers.D3D9
{
    public class WorkingPlaneGeometryViewer : ColorWithoutLightingGeometryViewer
    {
        #region constructors
        public WorkingPlaneGeometryViewer(string effectPath, int sortOrder, bool useWithTransparency) : base(effectPath, sortOrder, useWithTransparency)
        {
            this.RenderingEnabled = true;
        }
        #endregion
        #region properties
        /// <summary>
        /// These handles are static, shared by all instances, and must match the variable names in
        /// the effect file.
        /// </summary>
        private static EffectHandle StepHandle = new EffectHandle("g_Step");
        private static EffectHandle CursorPositionHandle = new EffectHandle("g_CursorPosition");
        private static EffectHandle WorldToViewportHandle = new EffectHandle("g_WorldToViewport");

        private static EffectHandle MaxVisibleDistanceFromCursorHandle = new EffectHandle("g_maxVisibleDistanceFromCursor");
        private static RawMatrix ZeroMatrix = SemanticSharpdxHelper.ToSharpDXMatrix(MatrixD3.Zero);

        /// <summary>
        /// Read on each SetData call and passed to the shader together with the maximum visible
        /// distance.
        /// </summary>
        public RawVector3 CursorPosition { get; set; }
        public bool RenderingEnabled { get; set; }
        #endregion

        #region methods
        public override bool IsCompatible(ISceneNodeView<Vector3> sceneNodeView)
        {
            return sceneNodeView is WorkingPlaneViewer.View;
        }

        public override void SetData(Device device, Effect effect, LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.SceneViewer<Vector3> sceneViewer, int pass)
        {
            // When rendering is disabled, only the zero matrix is written to the view parameter
            // and base.SetData is skipped, so no other parameter is updated for this pass.
            if (!RenderingEnabled)
            {
                effect.SetValue(LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.ViewHandle, ZeroMatrix);
                return;
            }
            // Perspective cameras limit the grid to 150 units from the cursor; orthographic
            // cameras lift that limit.
            var maximunVisibledistance = 150f;
            base.SetData(device, effect, sceneViewer, pass);
            if (sceneViewer.Camera is LorsaRa.Modelling.Scene.Nodes.D3.OrthographicCameraNode _)
            {
                maximunVisibledistance = float.MaxValue; // La grilla se dibuja completamente dependiendo del zoom no por la distancia de la camara.
            }
            effect.SetValue(CursorPositionHandle, CursorPosition);
            effect.SetValue(WorldToViewportHandle, sceneViewer.WorldToViewport.ToSharpDXMatrix());
            // Culling is turned off so the plane shows from either side.
            device.SetRenderState(RenderState.CullMode, Cull.None);
            effect.SetValue(MaxVisibleDistanceFromCursorHandle, maximunVisibledistance);
        }

        /// <summary>
        /// For meshes, the node's geometry is cast to a working-plane Plane. The code composes a
        /// rotation taking E2 to the plane normal, a shift of -D along that normal and the node
        /// transformation, then applies the scene's rendering offset. Other geometry views use the
        /// base transformation.
        /// </summary>
        public override RawMatrix GetTransformation(IGeometryView<Vector3> geometryView)
        {
            if (geometryView is Mesh<Vector3> mesh)
            {
                var workingPlane = ((LorsaRa.Modelling.Scene.Nodes.D3.WorkingPlane)geometryView.SceneNodeView.SceneNode).Geometry as LorsaRa.Modelling.WorkingPlane.D3.Plane;
                Vector3 normal = workingPlane.Normal;
                MatrixD3 m = geometryView.SceneNodeView.GetNodeTransformation().ToMatrixD3();
                var d = (MatrixD3.RotationFromE2(normal) * MatrixD3.Translation(normal * workingPlane.D * -1) * m);

                return d.GetTransformation(mesh.SceneNodeView.SceneViewer.RenderingOffset);
            }
            return base.GetTransformation(geometryView);
        }

        public override void UpdateParametersBlock(Mesh<Vector3> mesh, Effect effect)
        {
            base.UpdateParametersBlock(mesh, effect);
            // Sent once per mesh: the plane's snap-point spacing, cast to float.
            effect.SetValue(StepHandle, (float)((LorsaRa.Modelling.Scene.Nodes.D3.WorkingPlane)mesh.SceneNodeView.SceneNode).Geometry.SnapPointsStep);
        }

        protected override void GetGeometryAndMaterial(ISceneNodeView<Vector3> view, out IGeometry geometry, out IMaterial<Vector3> material, out IMeshParameters<Vector3> meshParameters)
        {
            // Keeps the base mesh parameters but replaces the geometry with a Rectangle built from
            // 1000 and turned by the inverse of XYToXZ. The material is replaced with a surface
            // material in the rotator background color.
            base.GetGeometryAndMaterial(view, out geometry, out material, out meshParameters);
            var r = new LorsaRa.Math.LinearAlgebra.Geometry.D3.Rectangle(1000)
            {
                Transformation = MatrixD3.XYToXZ.Inverse
            };
            geometry = r;
            material = Project.Helper.CreateSurfaceMaterial(DefaultMaterials.RotatorBackgroundColor, .75);
        }
        #endregion
    }
}
