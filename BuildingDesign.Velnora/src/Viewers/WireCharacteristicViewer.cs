/*
 * Builds the wireframe for a luminaire's light-distribution solid and hands it out as
 * CharacteristicMesh views that share vertex storage through MeshCache. Create and Update both
 * find the luminaire through the luminaire-group ancestor and look the cache up by device and
 * luminaire. On a miss they mesh the luminous characteristic, multiply it by flux and ratio,
 * upload it through DoUpdate and store the result. The Scale property never touches vertices: its
 * change event reaches each CharacteristicMesh, which folds the factor into its transform.
 */
using System.ComponentModel;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Scene;
using LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers;
using LorsaRa.Modelling.Sharpdx.Views;
using BuildingDesign.Project;
using BuildingDesign.Velnora.LuminaireGroups;
using BuildingDesign.Velnora.Views;
using SharpDX.Direct3D9;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

namespace BuildingDesign.Velnora.Viewers
{
  /// <summary>
  /// Draws a luminaire's light-distribution solid as a wireframe. The mesh is cached per Direct3D
  /// device and luminaire with its characteristic, flux and ratio, and Scale is applied later as a
  /// transform, so changing it never rebuilds vertices.
  /// </summary>
  public class WireCharacteristicViewer : SimpleWireGeometryViewer, ICharacteristicViewer
  {
    /// <summary>
    /// Display factor read by CharacteristicMesh when it builds its transform; it is not part of
    /// the cache key.
    /// </summary>
    private double _scale;
    /// <summary>
    /// Supplies both the mesh parameters used by DoCreate and the wire material given to each mesh.
    /// </summary>
    private SurfaceMaterial<Vector3> _material;

    #region ctor
    public WireCharacteristicViewer(SurfaceMaterial<Vector3> material, double scale)
    {
      _material = material;
      _scale = scale;
    }
    #endregion

    #region ICharacteristicViewer Members
    public double Scale
    {
      get { return _scale; }
      set
      {
        // Skipping equal values avoids a change event, and with it a transform update and redraw
        // in every mesh listening to this viewer.
        if (_scale == value)
          return;

        _scale = value;
        NotifyPropertyChanged("Scale");
      }
    }
    #endregion

    #region IGeometryViewer<Vector3> Members
    public override bool IsCompatible(ISceneNodeView<Vector3> sceneNodeView)
    {
      IGeometryNode<Vector3> geometryNode = sceneNodeView.SceneNode as IGeometryNode<Vector3>;

      // Only geometry nodes carrying the luminescent geometry semantic are accepted; other nodes,
      // and nodes that are not geometry nodes, are rejected.
      if (geometryNode != null && Project.Helper.Semantic(geometryNode) == Project.Helper.LuminescentGeometrySemantic)
        return true;

      return false;
    }

    public override Mesh<Vector3> Create(ISceneNodeView<Vector3> view)
    {
      ISurfaceMeshParameters<Vector3> surfaceMeshParameters = _material.MeshParameters;

      ILuminaireGroup luminaireGroup = Project.Helper.FindSemanticParent(view.SceneNode, new string[] { BuildingDesign.Velnora.Helper.LuminaireGroupSemantic }) as ILuminaireGroup;

      Device device = (view.SceneViewer.RenderWindowHost as SharpDXControl).Device;
      CacheKey cacheKey = new CacheKey(device, luminaireGroup.Luminaire);

      // A hit means vertices were already built for this device, luminaire instance and luminaire
      // values, so they are shared instead of rebuilt.
      VerticesStorage verticesStorage = MeshCache<CacheKey, LorsaRa.Products.Electrical.Luminaire>.GetCachedMesh(luminaireGroup.Luminaire, cacheKey);
      // The mesh subscribes to this viewer's change event in its constructor, before it is known
      // whether vertices can be built.
      CharacteristicMesh geometryView = new CharacteristicMesh(_material.Wire, view, this, view.SceneViewer, VertexDeclaration);

      if (verticesStorage == null)
      {
        PolylineMesh mesh = DoCreate(luminaireGroup.Luminaire, surfaceMeshParameters);

        if (!DoUpdate(mesh, geometryView))
        {
          // Dispose removes that subscription; without it the discarded mesh would stay attached
          // to the viewer.
          geometryView.Dispose();
          return null;
        }

        // Only a successful upload is cached, so a failed build leaves no entry and the next call
        // tries again.
        MeshCache<CacheKey, LorsaRa.Products.Electrical.Luminaire>.CacheMesh(luminaireGroup.Luminaire, cacheKey, geometryView.VerticesStorage);
      }
      else
        geometryView.VerticesStorage = verticesStorage;

      return geometryView;
    }

    public override bool Update(Mesh<Vector3> geometryView, ISceneNodeView<Vector3> view)
    {
      ISurfaceMeshParameters<Vector3> surfaceMeshParameters = _material.MeshParameters;

      ILuminaireGroup luminaireGroup = Project.Helper.FindSemanticParent(view.SceneNode, new string[] { BuildingDesign.Velnora.Helper.LuminaireGroupSemantic }) as ILuminaireGroup;

      var luminousCharacteristic = luminaireGroup.Luminaire.LuminousCharacteristic;
      var totalFlux = luminaireGroup.Luminaire.TotalFlux;
      var ratio = luminaireGroup.Luminaire.Ratio;

      Device device = (view.SceneViewer.RenderWindowHost as SharpDXControl).Device;
      CacheKey cacheKey = new CacheKey(device, luminaireGroup.Luminaire);

      // Same lookup as Create, but the existing mesh is refilled; if flux, ratio or characteristic
      // changed, the new key misses and the vertices are rebuilt.
      VerticesStorage verticesStorage = MeshCache<CacheKey, LorsaRa.Products.Electrical.Luminaire>.GetCachedMesh(luminaireGroup.Luminaire, cacheKey);

      if (verticesStorage == null)
      {
        PolylineMesh mesh = DoCreate(luminaireGroup.Luminaire, surfaceMeshParameters);
        // Unlike Create, failure returns false and leaves the mesh to the caller rather than
        // disposing it.
        if (!DoUpdate(mesh, geometryView))
          return false;

        MeshCache<CacheKey, LorsaRa.Products.Electrical.Luminaire>.CacheMesh(luminaireGroup.Luminaire, cacheKey, geometryView.VerticesStorage);
      }
      else
        geometryView.VerticesStorage = verticesStorage;

      geometryView.Material = _material.Wire;

      return true;
    }

    private PolylineMesh DoCreate(LorsaRa.Products.Electrical.Luminaire luminaire, ISurfaceMeshParameters<Vector3> parameters)
    {
      // The empty polyline mesh comes from the same parameters whose surface mesher then fills it
      // with the luminous characteristic; that mesher must be an IParametricSurfaceMesher.
      PolylineMesh mesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolylineMesh(parameters);

      (parameters.SurfaceMesher as IParametricSurfaceMesher<Vector3>).Mesh(luminaire.LuminousCharacteristic, mesh, parameters);

      // The cached mesh depends on flux and ratio, so the cache key holds them too; a change to
      // those values on the same instance builds new vertices.
      for (int i = 0; i < mesh.Points.Count; i++)
        mesh.Points[i] = mesh.Points[i] * luminaire.TotalFlux * luminaire.Ratio;

      // Example: with TotalFlux 1000 and Ratio 0.8 a characteristic point (0, 0, 1) has become (0,
      // 0, 800); Scale later resizes this only on screen.
      return mesh;
    }
    #endregion

    private void NotifyPropertyChanged(string propertyName)
    {
      // Copying the delegate to a local keeps a handler removed between the null check and the
      // call from causing a null invocation.
      var notifyPropertyChanged = PropertyChanged;

      if (notifyPropertyChanged != null)
        notifyPropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    #region INotifyPropertyChanged Members
    public event PropertyChangedEventHandler PropertyChanged;
    #endregion

    /// <summary>
    /// Equality compares the luminaire by reference, so two equal-valued luminaire instances get
    /// separate cache entries. The characteristic, flux and ratio the mesh is built from are taken
    /// when the key is made, so a change to them on the same luminaire misses the old entry.
    /// </summary>
    private struct CacheKey : IMeshCacheKey
    {
      private Device _device;
      private LorsaRa.Products.Electrical.Luminaire _luminaire;
      private LorsaRa.Products.Electrical.LuminousCharacteristic _luminousCharacteristic;
      private double _totalFlux;
      private double _ratio;

      public CacheKey(Device device, LorsaRa.Products.Electrical.Luminaire luminaire)
      {
        _device = device;
        _luminaire = luminaire;
        // The characteristic is compared by reference, so replacing it with an equal copy still
        // misses; flux and ratio must match exactly.
        _luminousCharacteristic = luminaire.LuminousCharacteristic;
        _totalFlux = luminaire.TotalFlux;
        _ratio = luminaire.Ratio;
      }

      public Device Device
      {
        get { return _device; }
      }

      public override bool Equals(object obj)
      {
        CacheKey cacheKey = (CacheKey)obj;

        return _device == cacheKey._device && object.ReferenceEquals(_luminaire, cacheKey._luminaire)
          && object.ReferenceEquals(_luminousCharacteristic, cacheKey._luminousCharacteristic)
          && _totalFlux == cacheKey._totalFlux && _ratio == cacheKey._ratio;
      }
    }
  }
}
