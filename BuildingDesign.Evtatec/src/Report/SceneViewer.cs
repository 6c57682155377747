/*
 * Sets up the camera of a report scene viewer for a top or front orthographic view, then zooms it
 * so every EASAT protected space fits in the picture. DoAddRenderWindow reads TopView only when a
 * render window is added. Changing TopView afterwards does not change an existing camera in this
 * code, so it must be set first, as SceneViewerContainer does in its initializer. UpdateOverlay
 * clears the 2D overlay scene. It then widens the scene's bounding box by each node's protected
 * space and zooms to the result.
 */
using System.Linq;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D2;
using LorsaRa.Modelling.Scene.Nodes.D3;

using BuildingDesign.Evtatec.Easat;
using BuildingDesign.Report;

namespace BuildingDesign.Evtatec.Report;

/// <summary>
/// Implements an <see cref="ReportSceneViewerHostBase"/> for the report of <see cref="Evtatec"/>
/// </summary>
public class SceneViewer : ReportSceneViewerHostBase
{
    /// <summary>
    /// Tells whether to display the top or the front view.
    /// </summary>
    public bool TopView
    {
        get { return _topView; }
        // The second argument tells SetValue whether the value actually changes.
        set { SetValue(nameof(TopView), _topView != value, value, ref _topView); }
    }

    private bool _topView = true;

    #region Protected SceneViewerHostBase<Vector2/Vector3> members

    /// <inheritdoc />
    protected override void DoAddRenderWindow(RenderWindow<Vector3> renderWindow)
    {
        base.DoAddRenderWindow(renderWindow);
        if (renderWindow != null)
        {
            renderWindow.SceneViewer.Padding = new Vector3(0.1, 0.1, 0.1);
            var position = Vector3.Zero;
            // By default this is the front view: looking along negative Z with Y pointing up.
            var direction = Vector3.E3Negated;
            var up = Vector3.E2;
            if (TopView)
            {
                // The top view looks down along negative Y, and negative Z becomes screen-up.
                direction = Vector3.E2Negated;
                up = Vector3.E3Negated;
            }
            renderWindow.SceneViewer.Camera = new OrthographicCameraNode(position, direction, up, 0.5, 0.125, 1000.0);
            renderWindow.SceneViewer2D.Camera = new CameraNode(0.5);
        }
    }

    /// <inheritdoc />
    protected override void UpdateOverlay(RenderWindow<Vector3> currentRenderWindow, ISceneNode<Vector3> scene, Item item)
    {
        if (currentRenderWindow.IsNull() || scene.IsNull()) { return; }

        Size2 renderWindowSize = currentRenderWindow.Host.Size;
        // A window with zero width or height would make the aspect ratio below divide by zero, so
        // nothing is done.
        if (!renderWindowSize.HasArea) { return; }
        currentRenderWindow.SceneViewer2D.SceneManager.Scene.Children.Clear();

        // For example, an 800 by 600 window gives 1.333.
        double aspectRatio = renderWindowSize.Width / renderWindowSize.Height;
        IBoundingBox<Vector3> zoomBB = currentRenderWindow.SceneViewer.SceneBoundingBox.CloneOrDefault();

        foreach (var easatNode in scene.AllChildren(n => n is EasatNode).OfType<EasatNode>())
        {
            var protectedSpace = easatNode.GetProtectedSpace()?.BoundingBox;
            if (protectedSpace == null) { continue; }
            // Replaces the box with a cube at the same position whose half size on every axis is
            // the largest absolute half-size component. For example, half sizes (2, -5, 3) give a
            // cube of half size 5.
            var bb = new BoundingBox(protectedSpace.Position, new Vector3(protectedSpace.HalfSize.AbsMaxComponent));
            if (easatNode.GlobalTransformation != null)
            {
                // Moves the cube into global coordinates before it widens the zoom box.
                bb.Transform(easatNode.GlobalTransformation);
                zoomBB.Include(bb);
            }
            else { zoomBB.Include(bb); }

        }
        currentRenderWindow.SceneViewer.Zoom(zoomBB, SizeModes3D.Distance, aspectRatio);
    }

    #endregion
}
