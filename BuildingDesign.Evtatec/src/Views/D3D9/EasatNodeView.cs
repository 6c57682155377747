/*
 * Draws an EASAT node's protected space as a translucent light yellow surface with a red outline.
 * The geometry is built lazily from GetProtectedSpace in DoUpdateViews. InvalidateGeometry
 * discards it when the node's Easat, ProtectedRadiusReduction or Geometry.Height changes, or when
 * the enclosing Area node's RollingSphereRadius changes. The view subscribes to that Area node in
 * its constructor and unsubscribes in Dispose.
 */
using System.ComponentModel;

using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;

using BuildingDesign.Evtatec.Easat;
using BuildingDesign.Project;

namespace BuildingDesign.Evtatec.Views.D3D9;

/// <summary>
/// Implements a <see cref="SceneNodeViewBase{T}"/> for the <see cref="BuildingDesign.Evtatec.Easat.EasatNode"/> scene node.
/// </summary>
public class EasatNodeView : GeometryNodeView<Vector3>
{
    /// <summary>
    /// Create a new instance of EasatNodeView.
    /// </summary>
    /// <param name="node"> The node for which the ModelView is to be created </param>
    /// <param name="viewer"> The viewer creating this view </param>
    /// <param name="sceneViewer"> The scene viewer displaying this view </param>
    public EasatNodeView(EasatNode node, ISceneNodeViewer<Vector3> viewer, ISceneViewer<Vector3> sceneViewer)
        : base(node, null, CreateProtectedSpaceMaterial(), viewer, sceneViewer)
    {
        // The view listens to the enclosing Area node because its RollingSphereRadius also changes
        // the protected space.
        _areaNode = node.FindSemanticParent("Area");
        _areaNode.PropertyChanged += OnAreaNodePropertyChanged;
    }

    /// <summary>
    /// Covered scene node gets disposed.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        // Unhooking the handler stops the Area node's event from keeping this view alive or
        // calling it after disposal.
        _areaNode.PropertyChanged -= OnAreaNodePropertyChanged;
        _areaNode = null;
    }


    #region Protected SceneNodeViewBase<Vector3> members

    /// <inheritdoc />
    protected override void DoUpdateViews()
    {
        // A null Geometry marks it as stale. It is rebuilt here before the base class draws it.
        if (Geometry == null) { Geometry = CreateGeometry(); }

        base.DoUpdateViews();
    }

    /// <inheritdoc />
    protected override bool DoOnSceneNodePropertyChanged(object sender, PropertyChangedEventArgs e, string singlePropertyName)
    {
        // Properties the base class handles are not looked at again here.
        if (base.DoOnSceneNodePropertyChanged(sender, e, singlePropertyName)) { return true; }

        if (singlePropertyName == "Easat" ||
            singlePropertyName == "ProtectedRadiusReduction")
        {
            InvalidateGeometry();

            return true;
        }
        // This checks the full PropertyName rather than singlePropertyName, so the nested path
        // Geometry.Height is matched.
        if (e.PropertyName == "Geometry.Height")
        {
            InvalidateGeometry();

            return true;
        }

        return false;
    }

    #endregion

    private void InvalidateGeometry()
    {
        Geometry = null;
        // A redraw is forced only for an enabled view. Otherwise the geometry is rebuilt the next
        // time DoUpdateViews runs.
        if (IsEnabled) { SceneViewer.ForceRedraw(); }
    }

    private IGeometry<Vector3> CreateGeometry()
    {
        EasatNode easatNode = SceneNode as EasatNode;
        // If the node is not an EasatNode, Geometry stays null, and DoUpdateViews tries again on
        // every update.
        if (easatNode.IsNull()) { return null; }

        return easatNode.GetProtectedSpace();
    }

    private void OnAreaNodePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "RollingSphereRadius") { InvalidateGeometry(); }
    }

    private static SurfaceMaterial<Vector3> CreateProtectedSpaceMaterial()
    {
        var lineMaterial = new CurveMaterial<Vector3>(1.0, new ColorBrush(Colors.Red), CurveDashStyles.Solid, Helper.DefaultProtectedSpaceCurveMeshParameters);
        var result = new SurfaceMaterial<Vector3>(SurfaceModes.Outline, new ColorBrush(Colors.LightYellow, 0.8, true), Helper.DefaultProtectedSpaceWireMeshParameters, lineMaterial);

        return result;
    }

    private ISceneNode<Vector3> _areaNode;
}
