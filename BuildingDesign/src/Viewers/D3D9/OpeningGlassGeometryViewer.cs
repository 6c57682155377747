using System;
using SharpDX.Direct3D9;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;

namespace BuildingDesign.Viewers.D3D9
{
  /// <summary>
  /// Class OpeningGlassGeometryViewer.
  /// Implements the <see cref="ColorWithoutLightingGeometryViewer" />
  /// </summary>
  /// <seealso cref="ColorWithoutLightingGeometryViewer" />
  public class OpeningGlassGeometryViewer : ColorWithoutLightingGeometryViewer
  {
    /// <summary>
    /// Only an exact SurfaceMaterial&lt;Vector3&gt; qualifies; subclasses fail the type equality
    /// check below.
    /// </summary>
    private static Type _type = typeof(SurfaceMaterial<Vector3>);
    /// <summary>
    /// Culling mode that was active before SetData, kept so UnsetData can put it back.
    /// </summary>
    private Cull _cull;

    /// <summary>
    /// Initializes a new instance of the <see cref="OpeningGlassGeometryViewer" /> class.
    /// </summary>
    /// <param name="effectPath">The effect path.</param>
    /// <param name="sortOrder">The sort order.</param>
    /// <param name="useWithTransparency">if set to <c>true</c> [use with transparency].</param>
    public OpeningGlassGeometryViewer(string effectPath, int sortOrder, bool useWithTransparency) : base(effectPath, sortOrder, useWithTransparency) { }

    /// <summary>
    /// Sets the data.
    /// </summary>
    /// <param name="device">The device.</param>
    /// <param name="effect">The effect.</param>
    /// <param name="sceneViewer">The scene viewer.</param>
    /// <param name="pass">The pass.</param>
    public override void SetData(Device device, Effect effect, SceneViewer<Vector3> sceneViewer, int pass)
    {
      base.SetData(device, effect, sceneViewer, pass);

      // The current mode must be read before switching culling off, so glass can be drawn from
      // both sides and then restored exactly.
      _cull = device.GetRenderState<Cull>(RenderState.CullMode);
      device.SetRenderState(RenderState.CullMode, Cull.None);

    }

    /// <summary>
    /// Unsets the data.
    /// </summary>
    /// <param name="device">The device.</param>
    /// <param name="effect">The effect.</param>
    /// <param name="sceneViewer">The scene viewer.</param>
    public override void UnsetData(Device device, Effect effect, SceneViewer<Vector3> sceneViewer)
    {
      base.UnsetData(device, effect, sceneViewer);

      // Restores what SetData saved; SetData must run first, otherwise this sets the value held
      // before any SetData call.
      device.SetRenderState<Cull>(RenderState.CullMode, _cull);

    }
    /// <summary>
    /// Determines whether the specified scene node view is compatible.
    /// </summary>
    /// <param name="sceneNodeView">The scene node view.</param>
    /// <returns><c>true</c> if the specified scene node view is compatible, <c>false</c> otherwise.</returns>
    public override bool IsCompatible(ISceneNodeView<Vector3> sceneNodeView)
    {
      // Limits this viewer to views made by OpeningGlassMeshViewer, so other surfaces with the
      // same material type are left to other viewers.
      return base.IsCompatible(sceneNodeView) && sceneNodeView.SceneNodeViewer is OpeningGlassMeshViewer;
    }

    /// <summary>
    /// Determines whether the specified geometry is compatible.
    /// </summary>
    /// <param name="geometry">The geometry.</param>
    /// <param name="material">The material.</param>
    /// <returns><c>true</c> if the specified geometry is compatible, <c>false</c> otherwise.</returns>
    protected override bool IsCompatible(IGeometry<Vector3> geometry, IMaterial<Vector3> material)
    {
      // A null material gives a null type and fails the check.
      return !base.IsCompatible(geometry, material) ? false : _type == material?.GetType();
    }
  }
}
