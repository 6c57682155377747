using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Geometry = LorsaRa.Math.LinearAlgebra.Geometry;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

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

        /// <summary>
        /// Cosine of the view factor dot product limit.
        /// </summary>
        public const float ViewFactorDotProductLimit = 0.008726389f; // cos 89.5°.

        /// <summary>
        /// Adds two arrays and Multiply by another - array operation SIMD.
        /// </summary>
        /// <param name="a">The first vector array to add.</param>
        /// <param name="b">The second vector array to add.</param>
        /// <param name="c">Third vector array to multiply.</param>
        /// <param name="usedLength">Used length of input arrays.</param>
        /// <returns>The total of the sums of corresponding elements of the first two arrays, each multiplied by the element of the third array.</returns>
        public static float AddAndMultiplySimd(float[] a, float[] b, float[] c, int usedLength)
        {
            // Whole blocks of Vector<float>.Count lanes are handled first; the remainder
            // (usedLength modulo the lane count) goes through the scalar tail loop. With 8 lanes
            // and usedLength 20, that is 2 blocks of 8 and a tail of 4.
            int iterations = usedLength / Vector<float>.Count;
            int length = Vector<float>.Count;
            Vector<float> result0 = Vector<float>.Zero;
            var index = 0;
            for (var i = 0; i < iterations; i++)
            {
                // Each load reads Count floats from index, so every array must hold at least
                // iterations * Count elements; a shorter array throws instead of truncating.
                var vectorA = new Vector<float>(a, index);
                var vectorB = new Vector<float>(b, index);
                var vectorC = new Vector<float>(c, index);
                // Per lane this is (a + b) * c, the same formula as the scalar tail, so both parts
                // add comparable terms.
                vectorA += vectorB; vectorA *= vectorC;
                result0 += vectorA; index += length;
            }
            // The lane partial sums are reduced here. Float addition in this order can differ
            // slightly from a plain sequential sum.
            var result = 0.0f;
            for (var i = 0; i < length; i++)
                result += result0[i];
            // The tail starts exactly where the vector blocks stopped. A usedLength of zero or
            // below the lane count skips the vector loop and does all the work here.
            for (var i = iterations * length; i < usedLength; i++)
                result += (a[i] + b[i]) * c[i];
            return result;
        }

        /// <summary>
        /// Multiplies array components and sum products SIMD (total dot product).
        /// </summary>
        /// <param name="a">The first vector array to multiply.</param>
        /// <param name="b">The second vector array to multiply.</param>
        /// <param name="usedLength">Used length of input arrays.</param>
        /// <returns>The sum of the products of corresponding components in the two arrays.</returns>
        public static float MultiplyAndSumSimd(float[] a, float[] b, int usedLength)
        {
            // Same block-plus-tail split as AddAndMultiplySimd. A usedLength of 0 returns 0.
            int iterations = usedLength / Vector<float>.Count;
            int length = Vector<float>.Count;
            Vector<float> result0 = Vector<float>.Zero;
            var index = 0;
            for (var i = 0; i < iterations; i++)
            {
                var vectorA = new Vector<float>(a, index);
                var vectorB = new Vector<float>(b, index);
                vectorA *= vectorB;
                result0 += vectorA; index += length;
            }
            // Reducing the lanes before the tail keeps the tail products out of the vector
            // accumulator.
            var result = 0.0f;
            for (var i = 0; i < length; i++)
                result += result0[i];
            for (var i = iterations * length; i < usedLength; i++)
                result += a[i] * b[i];
            return result;
        }

        /// <summary>
        /// Sums all components of the first array SIMD (total sum of a vector).
        /// </summary>
        /// <param name="a">The array of floats to sum.</param>
        /// <param name="usedLength">Used length of the input array.</param>
        /// <returns>The sum of the components of the array.</returns>
        public static float SumSimd(float[] a, int usedLength)
        {
            // Same block-plus-tail split. With usedLength 0 the result is 0, and elements past
            // usedLength are never read.
            int iterations = usedLength / Vector<float>.Count;
            int length = Vector<float>.Count;
            Vector<float> result0 = Vector<float>.Zero;
            var index = 0;
            for (var i = 0; i < iterations; i++)
            {
                var vectorA = new Vector<float>(a, index);
                result0 += vectorA; index += length;
            }
            var result = 0.0f;
            for (var i = 0; i < length; i++)
                result += result0[i];
            for (var i = iterations * length; i < usedLength; i++)
                result += a[i];
            return result;
        }

        /// <summary>
        /// Multiplies two vectors SIMD.
        /// </summary>
        /// <param name="a">The first vector array to multiply, where the result will be saved.</param>
        /// <param name="c">The second vector array to multiply.</param>
        /// <param name="usedLength">Used length of input arrays.</param>
        public static void MultiplySimd(float[] a, float[] c, int usedLength)
        {
            // The product is written back into a in place; c is only read.
            int iterations = usedLength / Vector<float>.Count;
            int length = Vector<float>.Count;
            var index = 0;
            for (var i = 0; i < iterations; i++)
            {
                Vector<float> vectorA = new Vector<float>(a, index);
                Vector<float> vectorC = new Vector<float>(c, index);
                vectorA *= vectorC;
                // Each block is stored back to the same index it was loaded from, so a block never
                // overlaps the next one read.
                vectorA.CopyTo(a, index);
                index += length;
            }
            for (var i = iterations * length; i < usedLength; i++)
                a[i] *= c[i];
        }

        /// <summary>
        /// Multiplies two vectors SIMD.
        /// </summary>
        /// <param name="a">The first vector array to multiply.</param>
        /// <param name="b">The second vector array to multiply.</param>
        /// <param name="c">The third vector array to multiply.</param>
        /// <param name="usedLength">Used length of input arrays.</param>
        public static void MultiplySimd(float[] a, float[] b, float[] c, int usedLength)
        {
            // Only a is overwritten, with a * b * c per element. b and c are left unchanged.
            int iterations = usedLength / Vector<float>.Count;
            int length = Vector<float>.Count;
            var index = 0;
            for (var i = 0; i < iterations; i++)
            {
                Vector<float> vectorA = new Vector<float>(a, index);
                Vector<float> vectorB = new Vector<float>(b, index);
                Vector<float> vectorC = new Vector<float>(c, index);
                vectorA *= vectorB;
                vectorA *= vectorC;
                vectorA.CopyTo(a, index);
                index += length;
            }
            for (var i = iterations * length; i < usedLength; i++)
                a[i] *= b[i] * c[i];
        }

        /// <summary>
        /// Computes the directions between a given position and all elements SIMD. This computation uses Vectors to reach higher performance.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="positionsX1">The positions to compare X1 components (k1 * 3D-vector).</param>
        /// <param name="positionsX2">The positions to compare X2 components (k2 * 3D-vector).</param>
        /// <param name="positionsX3">The positions to compare X3 components (k3 * 3D-vector).</param>
        /// <param name="directionsX1">An array to store the X1 components of the directions</param>
        /// <param name="directionsX2">An array to store the X2 components of the directions</param>
        /// <param name="directionsX3">An array to store the X3 components of the directions</param>
        /// <param name="distancesSquared">An array to store the squared distances between the given position and other ones.</param>
        /// <param name="distances">An array to store the distances between the given position and other ones.</param>
        /// <param name="usedLenght">The amount of useful results on result</param>
        public static void ComputeDirectionsFrom(Vector3F position, float[] positionsX1, float[] positionsX2, float[] positionsX3,
            float[] directionsX1, float[] directionsX2, float[] directionsX3, float[] distancesSquared, float[] distances, int usedLenght)
        {
            // Positions come as separate X1, X2, X3 arrays (structure of arrays), so each axis
            // loads as one contiguous vector.
            int iterations = usedLenght / Vector<float>.Count;
            int length = Vector<float>.Count;
            // The source position is broadcast into every lane, so each lane subtracts it from a
            // different target.
            Vector<float> vector1 = new(position.X1);
            Vector<float> vector2 = new(position.X2);
            Vector<float> vector3 = new(position.X3);
            var index = 0;
            for (var i = 0; i < iterations; i++)
            {
                Vector<float> vector4 = new Vector<float>(positionsX1, index);
                Vector<float> vector5 = new Vector<float>(positionsX2, index);
                Vector<float> vector6 = new Vector<float>(positionsX3, index);
                Vector<float> directionX1 = vector4 - vector1;
                Vector<float> directionX2 = vector5 - vector2;
                Vector<float> directionX3 = vector6 - vector3;
                Vector<float> square1 = Vector.Multiply(directionX1, directionX1);
                Vector<float> square2 = Vector.Multiply(directionX2, directionX2);
                Vector<float> square3 = Vector.Multiply(directionX3, directionX3);
                // The squared distance is stored separately because the view-factor and
                // illuminance formulas divide by it directly.
                Vector<float> distancesQuared = square1 + square2 + square3;
                distancesQuared.CopyTo(distancesSquared, index);
                Vector<float> distancesAux = Vector.SquareRoot(distancesQuared);
                distancesAux.CopyTo(distances, index);
                // When a target coincides with the position, the distance is 0 and the direction
                // becomes NaN from 0/0. Callers must handle that case through distancesSquared.
                directionX1 /= distancesAux;
                directionX2 /= distancesAux;
                directionX3 /= distancesAux;
                directionX1.CopyTo(directionsX1, index);
                directionX2.CopyTo(directionsX2, index);
                directionX3.CopyTo(directionsX3, index);
                index += length;
            }
            // The scalar tail mirrors the vector path, including the division by a zero distance.
            for (var i = iterations * length; i < usedLenght; i++)
            {
                float directionX1 = positionsX1[i] - position.X1;
                float directionX2 = positionsX2[i] - position.X2;
                float directionX3 = positionsX3[i] - position.X3;
                distancesSquared[i] = directionX1 * directionX1 + directionX2 * directionX2 + directionX3 * directionX3;
                float distance = (float)System.Math.Sqrt(distancesSquared[i]);
                distances[i] = distance;
                directionsX1[i] = directionX1 / distance;
                directionsX2[i] = directionX2 / distance;
                directionsX3[i] = directionX3 / distance;
            }
        }

        /// <summary>
        /// Computes the 'dot' products between a vector and each vector of a list. The workload is distributed among SIMD vectors.
        /// </summary>
        /// <param name="vectorA">The base vector to compute 'dot' products.</param>
        /// <param name="vectorBX1">The X1 components of the vectors to multiply.</param>
        /// <param name="vectorBX2">The X2 components of the vectors to multiply.</param>
        /// <param name="vectorBX3">The X3 components of the vectors to multiply.</param>
        /// <param name="result">The array containing the dot products results.</param>
        /// <param name="usedLenght">The amount of useful results on result</param>
        public static void ComputeDotProducts(Vector3F vectorA, float[] vectorBX1, float[] vectorBX2, float[] vectorBX3, float[] result, int usedLenght)
        {
            int iterations = usedLenght / Vector<float>.Count;
            int length = Vector<float>.Count;
            // vectorA is broadcast, so each lane holds its dot product with one element of the B
            // arrays.
            Vector<float> vector10 = new Vector<float>(vectorA.X1);
            Vector<float> vector11 = new Vector<float>(vectorA.X2);
            Vector<float> vector12 = new Vector<float>(vectorA.X3);
            var index = 0;
            for (var i = 0; i < iterations; i++)
            {
                Vector<float> vector20 = new Vector<float>(vectorBX1, index);
                Vector<float> vector21 = new Vector<float>(vectorBX2, index);
                Vector<float> vector22 = new Vector<float>(vectorBX3, index);
                Vector<float> d = vector20 * vector10 + vector21 * vector11 + vector22 * vector12;
                d.CopyTo(result, index);
                index += length;
            }
            for (var i = iterations * length; i < usedLenght; i++)
                result[i] = vectorA.X1 * vectorBX1[i] + vectorA.X2 * vectorBX2[i] + vectorA.X3 * vectorBX3[i];
        }

        /// <summary>
        /// Computes the 'dot' products between two lists of vectors SIMD.
        /// </summary>
        /// <param name="aX1">The X1 components of the first vector array to multiply.</param>
        /// <param name="aX2">The X2 components of the first vector array to multiply.</param>
        /// <param name="aX3">The X3 components of the first vector array to multiply.</param>
        /// <param name="bX1">The X1 components of the second vector array to multiply.</param>
        /// <param name="bX2">The X2 components of the second vector array to multiply.</param>
        /// <param name="bX3">The X3 components of the second vector array to multiply.</param>
        /// <param name="result">The result.</param>
        /// <param name="usedLenght">The amount of useful results on result</param>
        public static void ComputeDotProducts(float[] aX1, float[] aX2, float[] aX3, float[] bX1, float[] bX2, float[] bX3, float[] result, int usedLenght)
        {
            // Element i of a is paired only with element i of b. All six arrays must cover
            // usedLenght.
            int iterations = usedLenght / Vector<float>.Count;
            int length = Vector<float>.Count;
            var index = 0;
            for (var i = 0; i < iterations; i++)
            {
                Vector<float> vector10 = new Vector<float>(aX1, index);
                Vector<float> vector11 = new Vector<float>(aX2, index);
                Vector<float> vector12 = new Vector<float>(aX3, index);
                Vector<float> vector20 = new Vector<float>(bX1, index);
                Vector<float> vector21 = new Vector<float>(bX2, index);
                Vector<float> vector22 = new Vector<float>(bX3, index);
                Vector<float> r = vector20 * vector10 + vector21 * vector11 + vector22 * vector12;
                r.CopyTo(result, index);
                index += length;
            }
            for (var i = iterations * length; i < usedLenght; i++)
                result[i] = aX1[i] * bX1[i] + aX2[i] * bX2[i] + aX3[i] * bX3[i];
        }

        /// <summary>
        /// Computes the view factors between a source area and the elements SIMD.
        /// </summary>
        /// <param name="dotA">The dot products between the directions from the source area to the receiving elements and the source area normal.</param>
        /// <param name="dotB">The dot products between the directions from the receiving elements to the source area and the element normals.</param>
        /// <param name="distanceSquared">The squared distances between the source area and the receiving elements.</param>
        /// <param name="result">The result.</param>
        /// <param name="usedLenght">The amount of useful results on result</param>
        public static void ComputeViewFactors(float[] dotA, float[] dotB, float[] distanceSquared, float[] result, int usedLenght)
        {
            // Lanes with a dot product at or below cos 89.5° (about 0.0087) are treated as not
            // facing and give 0.
            Vector<float> vector100 = new Vector<float>(ViewFactorDotProductLimit);
            int iterations = usedLenght / Vector<float>.Count;
            int length = Vector<float>.Count;
            Vector<float> vector101 = new Vector<float>((float)System.Math.PI);
            Vector<float> vector102 = new Vector<float>(-1f);
            Vector<float> vector103 = new Vector<float>(1f);
            var index = 0;
            for (var i = 0; i < iterations; i++)
            {
                Vector<float> vector16 = new Vector<float>(dotA, index);
                Vector<float> vector17 = new Vector<float>(dotB, index);
                Vector<float> vector18 = new Vector<float>(distanceSquared, index);
                // dotB is measured against the direction from the source, so a receiver that faces
                // the source has a negative dotB. Negating it makes facing receivers positive.
                vector17 *= vector102;
                // Zero distance masks the lane. The division below still runs for it and can give
                // Inf or NaN, which the select then replaces with 0.
                Vector<int> vector19 = Vector.Equals(vector18, Vector<float>.Zero);
                Vector<int> vector20 = Vector.GreaterThan(vector16, vector100);
                Vector<int> vector21 = Vector.GreaterThan(vector17, vector100);
                // Point-to-point form cosA * cosB / (π r²). Example: cosA = cosB = 1, r² = 1 gives
                // about 0.318.
                Vector<float> vector22 = vector16 * vector17 / (vector101 * vector18);
                vector22 = Vector.ConditionalSelect(vector19, Vector<float>.Zero, vector22);
                vector22 = Vector.ConditionalSelect(vector20, vector22, Vector<float>.Zero);
                vector22 = Vector.ConditionalSelect(vector21, vector22, Vector<float>.Zero);
                // Near contact, the r² denominator can push the value above 1. It is clamped to 1,
                // the same as in the scalar tail.
                vector22 = Vector.Min(vector103, vector22);
                vector22.CopyTo(result, index);
                index += length;
            }
            // The scalar tail applies the same three rejections and the same clamp as the vector
            // masks.
            for (var i = iterations * length; i < usedLenght; i++)
                if ((dotA[i] <= ViewFactorDotProductLimit) || (-dotB[i] <= ViewFactorDotProductLimit) || (distanceSquared[i] == 0.0))
                    result[i] = 0.0f;
                else
                {
                    result[i] = dotA[i] * -dotB[i] / (float)System.Math.PI / distanceSquared[i];
                    if (result[i] > 1.0f) result[i] = 1.0f;
                }
        }


        /// <summary>
        /// Computes the illuminance that a light emission component generates on the element SIMD.
        /// </summary>
        /// <param name="intensities">The intensity from the source area to the receiving elements.</param>
        /// <param name="areaFractions">The surface area of the unit.</param>
        /// <param name="dotB">The dot products between the directions from the receiving elements to the source area and the element normals.</param>
        /// <param name="distancesSquared">The squared distances between the source area and the receiving elements.</param>
        /// <param name="usedLenght">The amount of useful results on result</param>
        public static void ComputeLightIlluminance(float[] intensities, float[] areaFractions, float[] dotB, float[] distancesSquared, int usedLenght)
        {
            // The result overwrites intensities in place. The other three arrays are only read.
            int iterations = usedLenght / Vector<float>.Count;
            int length = Vector<float>.Count;
            var index = 0;
            for (var i = 0; i < iterations; i++)
            {
                Vector<float> intensitiesV = new Vector<float>(intensities, index);
                Vector<float> areaFractionsV = new Vector<float>(areaFractions, index);
                Vector<float> dotBV = new Vector<float>(dotB, index);
                Vector<float> distancesSquaredV = new Vector<float>(distancesSquared, index);
                // No guard is applied here. A zero squared distance gives Inf or NaN, so zero
                // distances must be kept out of the used range before this call.
                intensitiesV *= areaFractionsV * dotBV / distancesSquaredV;
                intensitiesV.CopyTo(intensities, index);
                index += length;
            }
            for (var i = iterations * length; i < usedLenght; i++)
                intensities[i] *= areaFractions[i] * dotB[i] / distancesSquared[i];
        }
    }
}
