namespace BuildingDesign.Viewers.D3D9;

using System;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.WorkingPlane.D3;

/// <summary>
/// Represents a working plane viewer.
/// </summary>


public class WorkingPlaneViewer : LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.GeometryNodeViewer<Vector3>
{
    /// <inheritdoc /> 
    public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
    {
        // Only working planes whose plane geometry has polar snapping off are accepted here, so
        // polar snap planes are left to a different viewer. The base check still applies after
        // that.
        if (sceneNode is WorkingPlane<Vector3> workingPlaneGeometryNode && workingPlaneGeometryNode.Geometry is Plane plane && plane.UsePolarSnapPoints == false)
        {
            // The plane type alone is not enough; the base viewer's own compatibility rules must
            // also pass.
            return base.IsCompatible(sceneNode);
        }

        // This also covers nodes that are not working planes and working planes whose geometry is
        // not a Plane.
        return false;
    }

    /// <inheritdoc />
    public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
    {
        // Geometry and material are passed as null, so the view starts without them.
        return new View(node, null, null, this, sceneViewer);
    }

    /// <summary>
    /// Represents a view of WorkingPlaneViewer class
    /// </summary>

    public class View : LorsaRa.Modelling.Sharpdx.Direct3D9.Views.GeometryNodeView<Vector3>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="View"/> class
        /// with the specified <see cref="ISceneNodeViewer{T}"/> and <see cref="LorsaRa.Modelling.Scene.Nodes.ISceneNode{TVector}" />.
        /// </summary>
        /// <param name="sceneNode">A scene node.</param>
        /// <param name="geometry">A geometry.</param>
        /// <param name="material">A material.</param>
        /// <param name="sceneNodeViewer">A scene node viewer.</param>
        /// <param name="sceneViewer">A scene viewer.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="sceneNode" /> is <see langword="null" />.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="sceneNodeViewer" /> is <see langword="null" />.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="sceneViewer" /> is <see langword="null" />.</exception>
        public View(ISceneNode<Vector3> sceneNode, LorsaRa.Math.LinearAlgebra.Geometry.IGeometry<Vector3> geometry, LorsaRa.Modelling.Scene.Materials.IMaterial<Vector3> material, ISceneNodeViewer<Vector3> sceneNodeViewer, ISceneViewer<Vector3> sceneViewer)
            : base(sceneNode, geometry, material, sceneNodeViewer, sceneViewer) { }

        /// <inheritdoc />
        protected override bool DoOnSceneNodePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e, string? singlePropertyName)
        {
            // The names are matched as exact nested paths from the node's geometry. A rename of
            // either property on Plane silently stops the redraw.
            if (e.PropertyName == "Geometry.SnapPointsStep" || e.PropertyName == "Geometry.UsePolarSnapPoints")
            {
                // A change in snap step or polar mode only queues a parameter update for the
                // plane's views, so the redraw happens later rather than inside the event.
                this.EnqueGeometryViewsParametersBlockUpdate();
            }

            // The base handler always runs too, whether or not this view queued an update.
            return base.DoOnSceneNodePropertyChanged(sender, e, singlePropertyName);
        }
    }
}
