using LorsaRa.Common;
using LorsaRa.Lighting.Textures;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Geometry = LorsaRa.Math.LinearAlgebra.Geometry;

namespace LorsaRa.Lighting.Radiosity {
    /// <summary>
    /// Builds the patch sets used by the radiosity code: each surface or opening is meshed into
    /// polygons, and each polygon becomes one patch with its centroid, normal and area.
    /// </summary>
    public static class Helper {
        /// <summary>
        /// The step is passed to MeshParameters, so equal steps share one cached parameter object.
        /// </summary>
        public static PolygonMesh CreateMesh(IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> geometry, double step) {
            var meshParameters = MeshParameters(step);
            return geometry.ToPolygons(meshParameters);
        }

        /// <summary>
        /// The two lists are created fresh here, so the Clear calls that follow have no effect.
        /// Area fractions are worked out against the summed area of every polygon in every mesh.
        /// </summary>
        public static LuminescentSurface CreateSurfaceLevels2(IList<PolygonMesh> meshes, MatrixD3 nodeTransformation) {
            List<Vector3> polygonPoints = new List<Vector3>();
            List<LuminescentElement> surfaceElements = new List<LuminescentElement>();
            polygonPoints.Clear();
            surfaceElements.Clear();
            var totalArea = GetDataFromMeshes(meshes, nodeTransformation, polygonPoints, surfaceElements);
            return CreateLuminescentSurface(surfaceElements, totalArea);
        }

        /// <summary>
        /// Each area fraction is area divided by totalArea; for example, a 0.5 patch on a 2.0
        /// surface gives 0.25. A totalArea of zero gives NaN or infinity, not an exception. The
        /// elements are structs, so each changed copy has to be written back into the list.
        /// </summary>
        public static LuminescentSurface CreateLuminescentSurface(List<LuminescentElement> surfaceElements, double totalArea) {
            for (int i = 0; i < surfaceElements.Count; i++) {
                var surfaceElement = surfaceElements[i];
                surfaceElement.AreaFraction = surfaceElement.Area / totalArea;
                surfaceElements[i] = surfaceElement;
            }

            // The data is split into separate float arrays, one per component, with every array
            // indexed by the same patch index. This narrows the double values to float.
            float[] positionsX1 = new float[surfaceElements.Count];
            float[] positionsX2 = new float[surfaceElements.Count];
            float[] positionsX3 = new float[surfaceElements.Count];
            float[] normalsX1 = new float[surfaceElements.Count];
            float[] normalsX2 = new float[surfaceElements.Count];
            float[] normalsX3 = new float[surfaceElements.Count];
            float[] areas = new float[surfaceElements.Count];
            float[] areaFractions = new float[surfaceElements.Count];

            for (int i = 0; i < surfaceElements.Count; i++) {
                var surfaceElement = surfaceElements[i];
                positionsX1[i] = (float)surfaceElement.Position.X1;
                positionsX2[i] = (float)surfaceElement.Position.X2;
                positionsX3[i] = (float)surfaceElement.Position.X3;
                normalsX1[i] = (float)surfaceElement.Normal.X1;
                normalsX2[i] = (float)surfaceElement.Normal.X2;
                normalsX3[i] = (float)surfaceElement.Normal.X3;
                areas[i] = (float)surfaceElement.Area;
                areaFractions[i] = (float)surfaceElement.AreaFraction;
            }

            return new LuminescentSurface(positionsX1, positionsX2, positionsX3, normalsX1, normalsX2, normalsX3, areas, areaFractions);
        }

        /// <summary>
        /// Appends patches for all meshes to surfaceElements and returns their summed area;
        /// AreaFraction is left at 0 for the caller to fill in. polygonPoints is a scratch buffer
        /// that is cleared for each polygon.
        /// </summary>
        public static double GetDataFromMeshes(IList<PolygonMesh> meshes, MatrixD3 nodeTransformation, List<Vector3> polygonPoints, List<LuminescentElement> surfaceElements) {
            double totalArea = 0;
            foreach (var mesh in meshes) {
                // The mesh's own transformation comes first and the node transformation follows,
                // which puts the points in scene space.
                var meshTransformation = mesh.Transformation.ToMatrixD3() * nodeTransformation;
                // The points are transformed in a copied array, so mesh.Points keeps its local
                // coordinates.
                var positions = mesh.Points.ToArray();
                meshTransformation.TransformPoints(positions);
                // Nothing here ever assigns a value, so every polygon takes its normal from
                // Newell's method.
                Vector3? normal = null;
                surfaceElements.EnsureCapacity(mesh.ChildrenIndexes.Count);
                for (int i = 0; i < mesh.ChildrenIndexes.Count; i++) {
                    var indexedPolygon = mesh.ChildrenIndexes[i];
                    polygonPoints.Clear();
                    indexedPolygon.GetValues(positions, polygonPoints);
                    Vector3 polygonNormal;
                    if (normal != null) {
                        polygonNormal = (Vector3)normal;
                    } else {
                        polygonNormal = Geometry.D3.Helper.NewellsNormal(polygonPoints);
                    }

                    var area = Geometry.D3.Helper.PolygonArea(polygonPoints, polygonNormal);
                    var position = polygonPoints.Average();
                    totalArea += area;
                    surfaceElements.Add(new LuminescentElement(position, polygonNormal, area, 0));
                }
            }

            return totalArea;
        }

        /// <summary>
        /// Builds one patch set for each distance step. Entry i of distancesSquared pairs with
        /// surfaceLevels[i]. The distances are squared here so that lookups can compare them
        /// against squared distances without a square root.
        /// </summary>
        public static void CreateSurfaceLevels(double[] distanceSteps, double divisionFactor, IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> geometry,
                MatrixD3 nodeTransformation, out float[] distancesSquared, out LuminescentSurface[] surfaceLevels) {
            distancesSquared = new float[distanceSteps.Length];
            surfaceLevels = new LuminescentSurface[distanceSteps.Length];

            for (int i = 0; i < distanceSteps.Length; i++) {
                double dis = distanceSteps[i];
                distancesSquared[i] = (float)(dis * dis);
                surfaceLevels[i] = CreateSurfaceLevel(dis, divisionFactor, geometry, nodeTransformation);
            }
        }

        /// <summary>
        /// A single mesh instance is carried through every level by ref. After the first level is
        /// built, each following level re-meshes into that same object.
        /// </summary>
        public static void CreateOpeningSurfaceLevels(double[] distanceSteps, double divisionFactor, IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> geometry,
                MatrixD3 nodeTransformation,
                out float[] distancesSquared, out OpeningSurface[] surfaceLevels) {
            distancesSquared = new float[distanceSteps.Length];
            surfaceLevels = new OpeningSurface[distanceSteps.Length];

            PolygonMesh mesh = null;
            for (int i = 0; i < distanceSteps.Length; i++) {
                double dis = distanceSteps[i];
                distancesSquared[i] = (float)(dis * dis);
                surfaceLevels[i] = CreateOpeningSurface(dis, divisionFactor, geometry, nodeTransformation, ref mesh);
            }
        }

        /// <summary>
        /// This cache is keyed on the exact double step and is never pruned. It is a plain
        /// Dictionary with no locking.
        /// </summary>
        private static Dictionary<double, SurfaceMeshParameters<Vector3>> _meshParametersCache = new Dictionary<double, SurfaceMeshParameters<Vector3>>();
        public struct LuminescentElement {
            public LuminescentElement(Vector3 position, Vector3 normal, double area, double areaFraction) {
                this.Position = position;
                this.Normal = normal;
                this.Area = area;
                this.AreaFraction = areaFraction;
            }

            public Vector3 Position { get; private set; }

            public Vector3 Normal { get; private set; }

            public double Area { get; private set; }

            public double AreaFraction { get; set; }
        }

        /// <summary>
        /// The mesh step is distance / divisionFactor; for example, a distance of 4 with a factor
        /// of 8 gives a step of 0.5, so farther levels get coarser patches.
        /// </summary>
        public static LuminescentSurface CreateSurfaceLevel(double distance, double divisionFactor, IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> geometry,
                MatrixD3 nodeTransformation) {
            var polygonPoints = new List<Vector3>();
            double totalArea = 0;
            var step = distance / divisionFactor;
            var meshParameters = MeshParameters(step);
            var mesh = geometry.ToPolygons(meshParameters);
            var meshTransformation = mesh.Transformation.ToMatrixD3();
            // Appending the node transformation gives the same local-then-node order used in
            // GetDataFromMeshes.
            meshTransformation.Append(nodeTransformation);
            var positions = mesh.Points;
            // These are the mesh's own points, so the mesh is left in transformed coordinates.
            meshTransformation.TransformPoints(positions);

            Vector3? normal = null;

            // A planar geometry uses one transformed plane normal for every polygon. Any other
            // geometry falls back to a per-polygon Newell normal.
            if (geometry is IPlanarGeometry) {
                normal = ((IPlanarGeometry)geometry).PlaneNormal;
                normal = meshTransformation.TransformVector(normal.Value);
            }

            var positionsX1 = new float[mesh.ChildrenIndexes.Count];
            var positionsX2 = new float[mesh.ChildrenIndexes.Count];
            var positionsX3 = new float[mesh.ChildrenIndexes.Count];
            var normalsX1 = new float[mesh.ChildrenIndexes.Count];
            var normalsX2 = new float[mesh.ChildrenIndexes.Count];
            var normalsX3 = new float[mesh.ChildrenIndexes.Count];
            var areas = new float[mesh.ChildrenIndexes.Count];
            var areaFractions = new float[mesh.ChildrenIndexes.Count];

            for (int i = 0; i < mesh.ChildrenIndexes.Count; i++) {
                var indexedPolygon = mesh.ChildrenIndexes[i];
                polygonPoints.Clear();
                indexedPolygon.GetValues(positions, polygonPoints);
                Vector3 polygonNormal;
                if (normal != null) {
                    polygonNormal = (Vector3)normal;
                } else {
                    polygonNormal = Geometry.D3.Helper.NewellsNormal(polygonPoints);
                }

                var area = Geometry.D3.Helper.PolygonArea(polygonPoints, polygonNormal);
                var position = polygonPoints.Average();
                totalArea += area;
                positionsX1[i] = (float)position.X1;
                positionsX2[i] = (float)position.X2;
                positionsX3[i] = (float)position.X3;
                normalsX1[i] = (float)polygonNormal.X1;
                normalsX2[i] = (float)polygonNormal.X2;
                normalsX3[i] = (float)polygonNormal.X3;
                areas[i] = (float)area;
            }

            // Each fraction is divided by the float total, so the fractions sum to about 1. An
            // empty mesh simply gives empty arrays.
            var ft = (float)totalArea;
            for (int i = 0; i < areas.Length; i++) {
                areaFractions[i] = areas[i] / ft;
            }

            return new LuminescentSurface(positionsX1, positionsX2, positionsX3, normalsX1, normalsX2, normalsX3, areas, areaFractions);
        }

        /// <summary>
        /// Opening geometry has to be planar, and its plane normal is transformed and stored once
        /// for the whole opening. When mesh is non-null it is cleared and re-meshed in place, and
        /// the caller keeps that instance.
        /// </summary>
        public static OpeningSurface CreateOpeningSurface(double distance, double divisionFactor, IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> geometry,
                MatrixD3 nodeTransformation, ref PolygonMesh mesh) {
            ValidationHelper.ValidateNonNullArgument(geometry, nameof(geometry));
            Vector3 normal;
            if (geometry is IPlanarGeometry planarGeometry) {
                normal = planarGeometry.PlaneNormal;
            } else
                throw new InvalidOperationException("Opening geometry has to be planar geometry. geometry type: " + geometry.GetType().FullName + ".");
            var step = distance / divisionFactor;
            List<Vector3> polygonPoints = new List<Vector3>(4);
            double totalArea = 0;
            var meshParameters = MeshParameters(step);
            if (mesh == null)
                mesh = geometry.ToPolygons(meshParameters);
            else {
                mesh.Clear();
                geometry.Mesh(mesh, meshParameters);
                Debug.Assert(mesh.Points.Count == 4, "Opening mesh should have only 4 points.");
            }

            var meshTransformation = mesh.Transformation.ToMatrixD3();
            meshTransformation.Append(nodeTransformation);
            var positions = mesh.Points;
            meshTransformation.TransformPoints(positions);
            // The normal has to be transformed before the area loop, because PolygonArea uses it
            // to measure every polygon.
            meshTransformation.TransformVector(ref normal);
            var positionsX1 = new float[mesh.ChildrenIndexes.Count];
            var positionsX2 = new float[mesh.ChildrenIndexes.Count];
            var positionsX3 = new float[mesh.ChildrenIndexes.Count];
            var areas = new float[mesh.ChildrenIndexes.Count];
            for (int i = 0; i < mesh.ChildrenIndexes.Count; i++) {
                var indexedPolygon = mesh.ChildrenIndexes[i];
                polygonPoints.Clear();
                indexedPolygon.GetValues(positions, polygonPoints);
                var area = Geometry.D3.Helper.PolygonArea(polygonPoints, normal);
                var position = polygonPoints.Average();
                totalArea += area;
                positionsX1[i] = (float)position.X1;
                positionsX2[i] = (float)position.X2;
                positionsX3[i] = (float)position.X3;
                areas[i] = (float)area;
            }

            return new OpeningSurface(positionsX1, positionsX2, positionsX3, (Vector3F)normal, areas);
        }

        public static void SetToZero(double[] array) {
            for (int i = 0; i < array.Length; i++) {
                array[i] = 0;
            }
        }

        public static SurfaceMeshParameters<Vector3> MeshParameters(double step) {
            if (!_meshParametersCache.TryGetValue(step, out SurfaceMeshParameters<Vector3> meshParameters)) {
                // Both the curve mesher and the surface mesher use the same step, and both declare
                // only the Position channel.
                meshParameters = new SurfaceMeshParameters<Vector3>(new UniformParametricCurveMesher(step), new UniformParametricSurfaceMesher(step, true), new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position),
                    new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position), 100);
                _meshParametersCache[step] = meshParameters;
            }

            return meshParameters;
        }
    }
}
