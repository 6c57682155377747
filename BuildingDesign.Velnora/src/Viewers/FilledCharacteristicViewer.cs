using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Sharpdx.Scene;
using LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers;
using LorsaRa.Modelling.Sharpdx.Views;
using BuildingDesign.Project;
using BuildingDesign.CAD;
using BuildingDesign.Velnora.LuminaireGroups;
using SharpDX.Direct3D9;
using LorsaRa.Products.Electrical;
using System.ComponentModel;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using BuildingDesign.Velnora.Views;

namespace BuildingDesign.Velnora.Viewers
{
    /// <summary>
    /// Draws the light distribution of a luminaire as a filled mesh with positions and normals,
    /// sharing vertex data through a cache per device and luminaire with its characteristic, flux
    /// and ratio.
    /// </summary>
    public class FilledCharacteristicViewer : FilledGeometryViewer, ICharacteristicViewer, INotifyPropertyChanged
    {
        private static readonly LorsaRa.Modelling.Scene.Viewers.VertexDeclaration _vertexDeclaration =
          new LorsaRa.Modelling.Scene.Viewers.VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement, LorsaRa.Modelling.Sharpdx.Helper.NormalsElement);
        private double _scale;
        private SurfaceMaterial<Vector3> _material;

        /// <summary>
        /// Структура ключа для хранилища мешей в кэше. 
        /// Пара: устройство - светильник
        /// </summary>
        private struct CacheKey : IMeshCacheKey
        {
            private Device _device;
            private Luminaire _luminaire;
            private LuminousCharacteristic _luminousCharacteristic;
            private double _totalFlux;
            private double _ratio;

            public CacheKey(Device device, Luminaire luminaire)
            {
                _device = device;
                _luminaire = luminaire;
                _luminousCharacteristic = luminaire.LuminousCharacteristic;
                _totalFlux = luminaire.TotalFlux;
                _ratio = luminaire.Ratio;
            }

            public Device Device
            {
                get { return _device; }
            }

            /// <summary>
            /// Keys match only for the same device and luminaire instances, so a mesh built on one
            /// device is never reused on another, and only while the luminaire's characteristic,
            /// flux and ratio are those the mesh was built from. Comparing with an object that is
            /// not a CacheKey throws on the cast.
            /// </summary>
            public override bool Equals(object obj)
            {
                CacheKey obj1 = (CacheKey)obj;
                return object.ReferenceEquals(_device, obj1._device) && object.ReferenceEquals(_luminaire, obj1._luminaire)
                    && object.ReferenceEquals(_luminousCharacteristic, obj1._luminousCharacteristic)
                    && _totalFlux == obj1._totalFlux && _ratio == obj1._ratio;
            }
        }

        public FilledCharacteristicViewer(SurfaceMaterial<Vector3> material, double scale)
                    : base(_vertexDeclaration)
        {
            _material = material;
            _scale = scale;
        }

        public double Scale
        {
            get { return _scale; }
            set
            {
                // Raises PropertyChanged only when the value really changes.
                if (value == _scale)
                    return;

                _scale = value;
                NotifyPropertyChanged("Scale");
            }
        }

        public override bool IsCompatible(ISceneNodeView<Vector3> sceneNodeView)
        {
            var geometryNode = sceneNodeView.SceneNode as IGeometryNode<Vector3>;
            if (geometryNode != null && geometryNode.Semantic() == Project.Helper.LuminescentGeometrySemantic)
                return true;
            return false;
        }

        public override Mesh<Vector3> Create(ISceneNodeView<Vector3> view)
        {
            ISurfaceMeshParameters<Vector3> parameters = _material.MeshParameters;

            // The node must sit under a luminaire group and the host must be a SharpDXControl;
            // otherwise the member accesses below throw.
            ILuminaireGroup luminaireGroup = view.SceneNode.FindSemanticParent(Helper.LuminaireGroupSemantic) as ILuminaireGroup;

            //извлечение устройства из 3Д контекста
            LorsaRa.Modelling.Sharpdx.SharpDXControl control = view.SceneViewer.RenderWindowHost as LorsaRa.Modelling.Sharpdx.SharpDXControl;
            Device device = control.Device;
            
            //формирование ключа по данным
            CacheKey key = new CacheKey(device, luminaireGroup.Luminaire);

            CharacteristicMesh geometryView = new CharacteristicMesh(_material, view, this, view.SceneViewer, VertexDeclaration);
            //извлечение кэшированного в кэше меша
            VerticesStorage vStorage = LorsaRa.Modelling.Sharpdx.Scene.MeshCache<CacheKey, Luminaire>.GetCachedMesh(luminaireGroup.Luminaire, key);
            // On a cache miss the mesh is built, uploaded and its storage cached; on a hit the
            // cached vertex storage is shared instead of rebuilt.
            if (vStorage == null)
            {
                //Если меша нет в кэше, то создаётся
                var mesh =  DoCreate(luminaireGroup.Luminaire, parameters);

                // A failed upload disposes the new mesh and returns null, leaving the cache
                // untouched.
                if (!DoUpdate(mesh, geometryView))
                {
                    geometryView.Dispose();
                    return null;
                }

                LorsaRa.Modelling.Sharpdx.Scene.MeshCache<CacheKey, Luminaire>.CacheMesh(luminaireGroup.Luminaire, key, geometryView.VerticesStorage);
            }
            else
            {
                geometryView.VerticesStorage = vStorage;
            }


            return geometryView;
        }

        public override bool Update(Mesh<Vector3> geometryView, ISceneNodeView<Vector3> view)
        {
            ISurfaceMeshParameters<Vector3> parameters = _material.MeshParameters;

            ILuminaireGroup luminaireGroup = view.SceneNode.FindSemanticParent(Helper.LuminaireGroupSemantic) as ILuminaireGroup;
            //извлечение устройства из 3Д контекста
            LorsaRa.Modelling.Sharpdx.SharpDXControl control = view.SceneViewer.RenderWindowHost as LorsaRa.Modelling.Sharpdx.SharpDXControl;
            Device device = control.Device;
            //формирование ключа по данным
            CacheKey key = new CacheKey(device, luminaireGroup.Luminaire);


            //извлечение кэшированного в кэше меша
            VerticesStorage vStorage = LorsaRa.Modelling.Sharpdx.Scene.MeshCache<CacheKey, Luminaire>.GetCachedMesh(luminaireGroup.Luminaire, key);
            // A cached storage is reused only while the luminaire's flux and ratio are those it
            // was built from.
            if (vStorage == null)
            {
                //Если меша нет в кэше, то создаётся
                var mesh = DoCreate(luminaireGroup.Luminaire, parameters);

                // On failure the material is left unchanged and nothing is cached.
                if (!DoUpdate(mesh, geometryView))
                    return false;

                LorsaRa.Modelling.Sharpdx.Scene.MeshCache<CacheKey, Luminaire>.CacheMesh(luminaireGroup.Luminaire, key, geometryView.VerticesStorage);
            }
            else
            {
                geometryView.VerticesStorage = vStorage;
            }

            geometryView.Material = _material;
            return true;
        }
        
        /// <summary>
        /// Meshes the luminous characteristic, then scales every point by flux times ratio; for
        /// example a point at distance 0.01 with flux 1000 and ratio 0.5 ends up at distance 5. The
        /// surface mesher must be parametric, or the cast gives null and the call throws.
        /// </summary>
        private TriangleMesh DoCreate(Luminaire luminaire, ISurfaceMeshParameters<Vector3> parameters)
        {
            TriangleMesh result = parameters.CreateTriangleMesh();
            (parameters.SurfaceMesher as IParametricSurfaceMesher<Vector3>).Mesh(luminaire.LuminousCharacteristic, result, parameters);
            for (int n = 0; n < result.Points.Count; n++)
            {
                result.Points[n] = result.Points[n] * luminaire.TotalFlux* luminaire.Ratio;
            }
            return result;
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
