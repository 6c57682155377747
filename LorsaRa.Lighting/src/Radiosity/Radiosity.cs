/*
 * Computes light arriving at surface elements and evaluation points from luminaires, from the sky
 * and through openings into other spaces, with an Embree scene of the occluding meshes deciding
 * what each point can see. Init must run first: it builds surface elements, the table of sky
 * directions, the Embree scene with its map of transparent instances, the chains of spaces that
 * lead outdoors and the BVHs over openings and geometries. The public Compute methods then run a
 * per-point or per-geometry action in parallel, and each worker has its own IntersectionsContext
 * of pooled arrays that the view-factor and illuminance routines borrow. Rays are traced in
 * packets sized to the SIMD width or one at a time, and with transparency a hit on a transparent
 * instance multiplies a per-channel transmit ratio instead of blocking.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.Computations;
using LorsaRa.Common.Contexts;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes.D3;
using Embree;

namespace LorsaRa.Lighting.Radiosity
{
    /// <summary>
    /// Třída implementující radiositní model osvětlení světla.
    /// </summary>
    public partial class Radiosity : ISerializable
    {
        #region Constants
        /// <summary>
        /// Points closer than 0.1 units (0.01 squared) are left out of the light and view-factor
        /// sums, which keeps the 1/d² terms bounded.
        /// </summary>
        public const float MinAcceptedDistanceSquared = 0.010000001f;
        /// <summary>
        /// 15625 is 125 squared, an upper distance of 125 units.
        /// </summary>
        public const float MaxAcceptedDistanceSquared = 15625;
        /// <summary>
        /// Contributions at or below this count as zero; the ray routines also use it to pick which
        /// targets to trace, so such targets never cost a ray.
        /// </summary>
        public const float MinAcceptedIlluminance = 1E-14f;
        /// <summary>
        /// A cosine at or below 0.0001 (about 89.99 degrees) counts as facing away.
        /// </summary>
        public const float CosinusLimitValue = 0.0001f;
        #endregion

        #region Fields
        public float Tolerance;
        public uint Iterations;
        /// <summary>
        /// -1 on a constructed instance; a deserialized one without this property gets NaN instead.
        /// </summary>
        public float FinalReductionFactor = -1f;
        public float HorizontalPolutionFactor = 1f;
        public float SlantPolutionFactor = 1f;
        public float VerticalPolutionFactor = 1f;

        private List<IlluminatedGeometry> _illuminatedGeometries;

        private List<LuminescentGeometry> _luminescentGeometries;
        private List<LuminescentGeometry> _solarTubeGeometries;
        private List<OpeningSide> _openings;
        private List<IGeometryNode> _openingNodes;

        private ComputationTypeEnum _computationType;
        private bool _isValid;

        // Atributy pro ray-tracing knihovnu Embree.NET
        private Device _device;
        private Embree.Scene _scene;
        private List<SceneNode> _sceneNodes;
        /// <summary>
        /// Set by Init to the largest surface element count of any geometry; LocalThreadInit sizes
        /// each worker's scratch buffers with it.
        /// </summary>
        private int _maxSurfaceElementsInOneIlluminatedGeometry;
        /// <summary>
        /// One weighted sky value per elevation ring, _gammaCount entries, built by InitSky.
        /// </summary>
        private float[] _skyValues;
        /// <summary>
        /// Unit directions to the sky hemisphere stored ring by ring, so index ring * _cCount +
        /// azimuth step; 20 * 80 = 1600 entries with the default resolution.
        /// </summary>
        private float[] _toSkyDirectionsX1;
        private float[] _toSkyDirectionsX2;
        private float[] _toSkyDirectionsX3;
        /// <summary>
        /// Maps an Embree instance id to the per-channel transmission of a transparent occluder; a
        /// hit whose id is missing here is opaque. It is rebuilt by Init and filled by
        /// InitEmbreeData, and any entry switches UseTransparency on.
        /// </summary>
        private Dictionary<uint, Vector3F> _transparencyValues;
        /// <summary>
        /// Geometry pairs marked as not reflecting to each other; CacheKey equality is order-free,
        /// so one entry covers both orders of a pair.
        /// </summary>
        private ConcurrentDictionary<CacheKey, IntersectedNodesResult> _cache = new ConcurrentDictionary<CacheKey, IntersectedNodesResult>();
        #endregion

        #region Static Fields
        /// <summary>
        /// Passed as ParallelOptions.MaxDegreeOfParallelism, where -1 places no limit on the number
        /// of workers.
        /// </summary>
        public static int MaxThreads = -1;
        public static Func<LuminescentGeometry, string> GetExceptionInfoMethod;

        public const int MaxCacheSize = 536_870_897;
        public const int MaxId = 32768;

        /// <summary>
        /// Rays start this far from their origin so the surface they leave is not hit, and segment
        /// queries stop this far short of the target so its own surface does not block.
        /// </summary>
        private const float _surfacePositionOffset = 0.001f;
        private static SceneFlags _embreeSceneFlags;
        private static TraversalFlags _embreeTraversalFlags;
        private static byte _packetSize;

        /// <summary>
        /// Probing resolution (horizontal steps).
        /// </summary>
        public static int _cCount = 80;

        /// <summary>
        /// Probing resolution (vertical steps).
        /// </summary>
        public static int _gammaCount = 20;
        #endregion

        #region Inits
        /// <summary>
        /// Vector&lt;float&gt;.Count is 8 on 256-bit SIMD hardware and 4 on 128-bit, so the packet
        /// size follows the hardware width; for example an AVX2 machine gets 8 and the
        /// Intersects8/Occludes8 paths. _packetSize is set only to 8, 4 or 1 here.
        /// </summary>
        static Radiosity()
        {            
            // Incoherent tells Embree that rays fan out in scattered directions, as the
            // view-factor and sky rays do.
            _embreeSceneFlags = SceneFlags.Incoherent | SceneFlags.HighQuality | SceneFlags.Robust;
            if (System.Numerics.Vector<float>.Count >= 8)
            {
                _packetSize = 8;
                _embreeTraversalFlags = TraversalFlags.Packet8 | TraversalFlags.Packet4 | TraversalFlags.Packet1;
            }
            else if (System.Numerics.Vector<float>.Count >= 4)
            {
                _embreeTraversalFlags = TraversalFlags.Packet4 | TraversalFlags.Packet1;
                _packetSize = 4;
            }
            else
            {
                _embreeTraversalFlags = TraversalFlags.Packet1;
                _packetSize = 1;
            }
        }

        /// <summary>
        /// Used only by the Activator; only the scene-node list is created here, the other
        /// collections stay null until FillProperties or outside code sets them.
        /// </summary>
        private Radiosity()
        {
            _isValid = false;
            _sceneNodes = new List<SceneNode>();
        }

        /// <summary>
        /// Sets up empty collections that outside code fills before Init; the sky model starts as
        /// Sky.OvecastSky and can be replaced before Init, which samples it.
        /// </summary>
        public Radiosity(bool isExterior, IContext<string> context, Vector3 offset, float tolerance = 0.000001F, uint iterations = 1)
        {
            _isValid = true;
            _luminescentGeometries = new List<LuminescentGeometry>();
            _solarTubeGeometries = new List<LuminescentGeometry>();
            _illuminatedGeometries = new List<IlluminatedGeometry>();
            _openings = new List<OpeningSide>();
            _openingNodes = new List<IGeometryNode>();
            OccludingGeometries = new List<OccludingGeometry>();
            _sceneNodes = new List<SceneNode>();
            MeshMap = new Dictionary<PolygonMesh, HashSet<PolygonMesh>>();
            Context = context;
            IsExterior = isExterior;
            Tolerance = tolerance;
            Iterations = iterations;
            SkyCharacteristic = Sky.OvecastSky;
            Offset = offset;
        }
        #endregion

        #region Properties

        public ComputationTypeEnum ComputationType
        {
            get
            {
                return _computationType;
            }
            set
            {
                _computationType = value;
            }
        }

        /// <summary>
        /// Needs the Daylight bit (16) and some path for daylight: an exterior space, openings or
        /// solar tubes. An interior radiosity set to Compound (17) with no openings and no tubes
        /// therefore computes no daylight.
        /// </summary>
        public bool ComputeDaylight
        {
            get { return ((ComputationType & ComputationTypeEnum.Daylight) > 0 && (IsExterior || Openings.Count > 0 || SolarTubeGeometries.Count > 0)); }
        }

        /// <summary>
        /// Needs the Artificial bit (1) and at least one luminaire.
        /// </summary>
        public bool ComputeArtificial
        {
            get { return ((ComputationType & ComputationTypeEnum.Artificial) > 0 && LuminescentGeometries.Count > 0); }
        }

        /// <summary>
        /// Valid only after Init, which creates the dictionary; true as soon as any occluder has a
        /// non-zero transparency spectrum, and it switches every visibility test to multi-hit
        /// tracing.
        /// </summary>
        public bool UseTransparency
        {
            get { return _transparencyValues.Count > 0; }
        }
                
        public bool IsExterior { get; private set; }

        /// <summary>
        /// Vztahuje se k informaci o tom, jestli je radiosita validní.
        /// Pokud je radiosita invalidní, musí se zavolat metoda init, aby se radiosita stala validní.
        /// </summary>
        public bool IsValid
        {
            get { return _isValid; }
        }

        public IContext<string> Context { get; private set; }

        public float OuterIlluminance { get; set; }
        public List<IGeometryNode> OpeningNodes { get { return _openingNodes; } }
        public List<LuminescentGeometry> LuminescentGeometries { get { return _luminescentGeometries; } }  
        
        public List<OpeningSide> Openings { get { return _openings; } }
        public List<LuminescentGeometry> SolarTubeGeometries { get { return _solarTubeGeometries; } }
        public List<IlluminatedGeometry> IlluminatedGeometries { get { return _illuminatedGeometries; } }
        public List<OccludingGeometry> OccludingGeometries { get; private set; }
        public int MaxSurfaceElementsInOneIlluminatedGeometry { get { return _maxSurfaceElementsInOneIlluminatedGeometry; } }
                
        public Vector3 Offset { get; }
        public Func<float, float> SkyCharacteristic;
        public Dictionary<PolygonMesh, HashSet<PolygonMesh>> MeshMap { get; }

        /// <summary>
        /// Set by Init to the last space of each kept chain, the one with an opening straight to an
        /// exterior radiosity.
        /// </summary>
        public Radiosity[] RadiosityLeadingToExterior { get; private set; }
        /// <summary>
        /// Built by Init over the distinct openings of every space in the kept chains; stays null
        /// when this radiosity has no openings.
        /// </summary>
        public BoundingVolumeHierarchy<OpeningSide> OpeningsBVH { get; private set; }
        public BoundingVolumeHierarchy<IlluminatedGeometry> IlluminatedGeometryBVH { get; private set; }
        #endregion

        #region Methods - Ray Intersaction

        /// <summary>
        /// Point-to-point kernel cos1 * cos2 / (π d²), with cos2 taken against the reversed
        /// direction. For cosines 0.5 and 0.8 at d² = 4 it gives 0.4 / (4π) ≈ 0.032; either cosine
        /// at or below CosinusLimitValue gives 0.
        /// </summary>
        public static float ViewFactorRatio(ref Vector3F normalizedDirection, ref Vector3F normal1, ref Vector3F normal2, float distanceSquared)
        {
            var dotProduct1 = normal1.DotProduct(ref normalizedDirection);
            if (dotProduct1 <= CosinusLimitValue)
            {
                return 0;
            }

            float dotProduct2 = -normal2.DotProduct(ref normalizedDirection);
            if (dotProduct2 <= CosinusLimitValue)
            {
                return 0;
            }

            // Close points push the kernel past 1, for example both cosines 1 at d² = 0.25 gives 1
            // / (0.25π) ≈ 1.27, so it is clamped to 1.
            float res = (dotProduct1 * dotProduct2) / (MathF.PI * distanceSquared);

            if (res > 1)
                res = 1;

            return res;

        }

        /// <summary>
        /// Fills the direction, distance and cosine arrays for one source point against every
        /// element of the geometry, then the view factors from them. All the arrays must hold at
        /// least as many entries as the geometry has elements, which is why callers run EnsureSize
        /// first.
        /// </summary>
        private static void ComputeViewFactorRatiosBase(float[] dotProductsA, float[] dotProductsB, float[] distances, float[] distancesSquared,
            float[] directionsX1, float[] directionsX2, float[] directionsX3, float[] viewFactors,
            Vector3F position, Vector3F normal, IlluminatedGeometry illuminatedGeometry)
        {
            var length = illuminatedGeometry.SurfaceElementPositionsX1.Length;

            Helper.ComputeDirectionsFrom(
                position,
                illuminatedGeometry.SurfaceElementPositionsX1, illuminatedGeometry.SurfaceElementPositionsX2, illuminatedGeometry.SurfaceElementPositionsX3,
                directionsX1, directionsX2, directionsX3,
                distancesSquared, distances,
                length);

            Helper.ComputeDotProducts(normal, directionsX1, directionsX2, directionsX3, dotProductsA, length);

            Helper.ComputeDotProducts(
                illuminatedGeometry.SurfaceElementNormalsX1, illuminatedGeometry.SurfaceElementNormalsX2, illuminatedGeometry.SurfaceElementNormalsX3,
                directionsX1, directionsX2, directionsX3,
                dotProductsB,
                length);

            Helper.ComputeViewFactors(dotProductsA, dotProductsB, distancesSquared, viewFactors, length);
        }

        /// <summary>
        /// Leaves in buffers.ViewFactors, per element, the view factor times the element area, with
        /// 0 wherever the element is blocked or negligible.
        /// </summary>
        public void ComputeViewFactorRatiosWithoutTransparency(IntersectionsContext context, Vector3F position, Vector3F normal, IlluminatedGeometry illuminatedGeometry)
        {
            var buffers = context.ViewFactorRatioBuffers;
            buffers.EnsureSize(illuminatedGeometry.SurfaceElementPositionsX1.Length);

            ComputeViewFactorRatiosBase(
                buffers.DotProductsA,
                buffers.DotProductsB,
                buffers.Distances,
                buffers.DistancesSquared,
                buffers.DirectionsX1,
                buffers.DirectionsX2,
                buffers.DirectionsX3,
                buffers.ViewFactors
                , position,
                normal,
                illuminatedGeometry);

            // The area is applied before the occlusion pass, so the MinAcceptedIlluminance cut-off
            // there tests the factor times the area.
            Helper.MultiplySimd(
                buffers.ViewFactors,
                illuminatedGeometry.SurfaceElementAreas,
                illuminatedGeometry.SurfaceElementAreas.Length);

            // Passing the distances bounds each ray at its element, so geometry beyond the element
            // does not block it.
            ApplyTransmitRatioWithoutTransparency(
                position,
                buffers.ViewFactors,
                buffers.DirectionsX1,
                buffers.DirectionsX2,
                buffers.DirectionsX3,
                buffers.Distances,
                buffers,
                illuminatedGeometry.SurfaceElementAreas.Length);
         
        }

        /// <summary>
        /// Gives per element and per channel the view factor times area times transmission in the
        /// three transmitRatio arrays, which must hold at least as many entries as the geometry has
        /// elements; buffers.ViewFactors keeps the plain factors, zeroed where blocked.
        /// </summary>
        public void ComputeViewFactorRatiosWithTransparency(
            IntersectionsContext context,
            Vector3F position,
            Vector3F normal,
            IlluminatedGeometry illuminatedGeometry,
            float[] transmitRatiosX1, float[] transmitRatiosX2, float[] transmitRatiosX3)
        {
            var buffers = context.ViewFactorRatioBuffers;
            buffers.EnsureSize(illuminatedGeometry.SurfaceElementPositionsX1.Length);
            ComputeViewFactorRatiosBase(
                buffers.DotProductsA,
                buffers.DotProductsB,
                buffers.Distances,
                buffers.DistancesSquared,
                buffers.DirectionsX1,
                buffers.DirectionsX2,
                buffers.DirectionsX3,
                buffers.ViewFactors,
                position,
                normal,
                illuminatedGeometry);

            var length = illuminatedGeometry.SurfaceElementPositionsX1.Length;

            // The tracing multiplies each transparent hit into these arrays, so they must start at
            // 1.
            SetArraysToOne(transmitRatiosX1, transmitRatiosX2, transmitRatiosX3, length);

            ApplyTransmitRatioWithTransparency(
                position,
                buffers.ViewFactors,
                transmitRatiosX1,
                transmitRatiosX2,
                transmitRatiosX3,
                buffers.DirectionsX1,
                buffers.DirectionsX2,
                buffers.DirectionsX3,
                buffers.Distances,
                buffers,
                length);

            // Combines transmission with view factor and area, one channel at a time, into the
            // transmit arrays.
            Helper.MultiplySimd(
                transmitRatiosX1,
                buffers.ViewFactors,
                illuminatedGeometry.SurfaceElementAreas,
                length);

            Helper.MultiplySimd(
                transmitRatiosX2,
                buffers.ViewFactors,
                illuminatedGeometry.SurfaceElementAreas,
                length);

            Helper.MultiplySimd(
                transmitRatiosX3,
                buffers.ViewFactors,
                illuminatedGeometry.SurfaceElementAreas,
                length);
        }

        /// <summary>
        /// Records that two geometries need no mutual exchange; AddCloseGeometries then leaves each
        /// out of the other's list.
        /// </summary>
        public void AddIlluminatedGeometriesThatDoNotReflectToEachOther(IlluminatedGeometry illuminatedGeometry, IlluminatedGeometry geometry)
        {
            try
            {
                var key = new CacheKey
                {
                    First = illuminatedGeometry,
                    Second = geometry
                };

                _cache[key] = IntersectedNodesResult.NoIntersection;
            }
            catch (OutOfMemoryException exception)
            {
                ApplicationLog.Instance.AddException(exception);
                // Running out of memory drops every recorded pair, after which AddCloseGeometries
                // returns all geometries again.
                _cache.Clear();
            }
        }

        /// <summary>
        /// For each element, the cosine is taken at the element facing the point and the point is
        /// treated as a receiver without orientation; the factor times element area is stored per
        /// channel, with each element traced by its own single ray.
        /// </summary>
        public void ComputeViewFactorRatios(Vector3F position, IlluminatedGeometry illuminatedGeometry, Vector3F[] viewFactorRatios)
        {
            for (int i = 0; i < illuminatedGeometry.SurfaceElementPositionsX1.Length; i++)
            {
                var viewFactorRatio = Vector3F.Zero;

                AddViewFactorWithoutArea(illuminatedGeometry.GetPosition(i), illuminatedGeometry.GetNormal(i), position, ref viewFactorRatio);

                viewFactorRatio *= illuminatedGeometry.SurfaceElementAreas[i];
                viewFactorRatios[i] = viewFactorRatio;
            }
        }

        /// <summary>
        /// Same as the array-of-vectors overload, but the three channels go to separate arrays,
        /// which must hold at least as many entries as the geometry has elements.
        /// </summary>
        public void ComputeViewFactorRatios(Vector3F position, IlluminatedGeometry illuminatedGeometry, float[] viewFactorRatiosX1, float[] viewFactorRatiosX2, float[] viewFactorRatiosX3)
        {
            for (int i = 0; i < illuminatedGeometry.SurfaceElementPositionsX1.Length; i++)
            {
                var viewFactorRatio = Vector3F.Zero;

                AddViewFactorWithoutArea(illuminatedGeometry.GetPosition(i), illuminatedGeometry.GetNormal(i), position, ref viewFactorRatio);

                viewFactorRatio *= illuminatedGeometry.SurfaceElementAreas[i];

                viewFactorRatiosX1[i] = viewFactorRatio.X1;
                viewFactorRatiosX2[i] = viewFactorRatio.X2;
                viewFactorRatiosX3[i] = viewFactorRatio.X3;
            }
        }

        /// <summary>
        /// Adds the kernel from s1 to s2 with its occlusion or transmission to viewFactor and then
        /// scales the whole accumulated value by the area of s1.
        /// </summary>
        public void ViewFactor(Vector3F s1Position, Vector3F s1Normal, float s1Area, Vector3F s2Position, Vector3F s2Normal, ref Vector3F viewFactor)
        {
            AddViewFactorWithoutArea(ref s1Position, ref s1Normal, ref s2Position, ref s2Normal, ref viewFactor);
            // multiplying by s1 area
            viewFactor = viewFactor * s1Area;
        }

        /// <summary>
        /// Slouží k výpočtu světelného toku bez pomocných atributů vycházejících z vrcholů a ploch.
        /// Slouží spíše k výpočtu hodnot v jednotlivých bodech.
        /// </summary>
        public void CleanLightIlluminance(LuminescentGeometry light, LuminescentSurface luminescentSurface, Vector3F position, Vector3F normal, IntersectionsContext context, ref Vector3F luminance)
        {
            // Works over all sample points of one luminescent surface at once: directions and
            // cosines in bulk, then intensity per sample, illuminance per sample, occlusion and
            // finally the sum into luminance.
            int count = luminescentSurface.PositionsX1.Length;

            // Rented arrays may be longer than count and hold old values, so every loop below is
            // bounded by count, and each array is handed back at the end.
            var intensities = context.RentFloatArray(count);
            var dotProducts = context.RentFloatArray(count);
            var distances = context.RentFloatArray(count);
            var distancesSquared = context.RentFloatArray(count);
            var directionsX1 = context.RentFloatArray(count);
            var directionsX2 = context.RentFloatArray(count);
            var directionsX3 = context.RentFloatArray(count);

            Helper.ComputeDirectionsFrom(position, luminescentSurface.PositionsX1, luminescentSurface.PositionsX2, luminescentSurface.PositionsX3, directionsX1, directionsX2, directionsX3, distancesSquared, distances, count);
            Helper.ComputeDotProducts(normal, directionsX1, directionsX2, directionsX3, dotProducts, count);

            for (int i = 0; i < count; i++)
            {
                var dotProduct = dotProducts[i];
                // Samples behind the receiving surface get no intensity; the luminaire is asked
                // along the negated direction, from the sample toward the receiving point.
                if (dotProduct >= CosinusLimitValue)
                {
                    intensities[i] = light.CleanLuminousIntensity(new Vector3(-directionsX1[i], -directionsX2[i], -directionsX3[i]));
                }
                else
                {
                    intensities[i] = 0;
                }
            }

            // Writes the per-sample illuminance back into intensities, combining intensity, area
            // fraction, cosine and squared distance.
            Helper.ComputeLightIlluminance(intensities, luminescentSurface.AreaFractions, dotProducts, distancesSquared, count);
            
            if (UseTransparency)
            {
                var transmitRatiosX1 = context.RentFloatArray(count);
                var transmitRatiosX2 = context.RentFloatArray(count);
                var transmitRatiosX3 = context.RentFloatArray(count);

                SetArraysToOne(transmitRatiosX1, transmitRatiosX2, transmitRatiosX3, count);

                // The distances stop each ray just short of its light sample, so the luminaire's
                // own geometry at that sample does not block it.
                ApplyTransmitRatioWithTransparency(position, intensities, transmitRatiosX1, transmitRatiosX2, transmitRatiosX3,
                    directionsX1, directionsX2, directionsX3, distances, context.ViewFactorRatioBuffers, count);

                luminance.X1 += Helper.MultiplyAndSumSimd(intensities, transmitRatiosX1, count);
                luminance.X2 += Helper.MultiplyAndSumSimd(intensities, transmitRatiosX2, count);
                luminance.X3 += Helper.MultiplyAndSumSimd(intensities, transmitRatiosX3, count);

                context.Recycle(transmitRatiosX1);
                context.Recycle(transmitRatiosX2);
                context.Recycle(transmitRatiosX3);
            }
            else
            {
                ApplyTransmitRatioWithoutTransparency(position, intensities,
                    directionsX1, directionsX2, directionsX3, distances, context.ViewFactorRatioBuffers, count);

                // The occlusion pass has zeroed blocked samples; samples under the threshold, NaN
                // or closer than 0.1 are also skipped, and the rest add equally to all three
                // channels.
                for (int i = 0; i < count; i++)
                {
                    var intensity = intensities[i];
                    if (intensity > MinAcceptedIlluminance && !float.IsNaN(intensity) && distancesSquared[i] >= MinAcceptedDistanceSquared)
                    {
                        luminance.X1 += intensity;
                        luminance.X2 += intensity;
                        luminance.X3 += intensity;
                    }
                }
            }

            context.Recycle(intensities);
            context.Recycle(dotProducts);
            context.Recycle(distances);
            context.Recycle(distancesSquared);
            context.Recycle(directionsX1);
            context.Recycle(directionsX2);
            context.Recycle(directionsX3);
        }

        /// <summary>
        /// For a light at (0,3,0) and a surface at the origin with normal (0,1,0): direction
        /// (0,-3,0), d² = 9, unit direction (0,-1,0), cosine 1, so the potential value is intensity
        /// * fraction / 9 before the visibility test.
        /// </summary>
        public void CleanLightIlluminance(LuminescentGeometry light, Vector3F luminescentElementPosition, float luminescenetElementAreaFraction, Vector3F surfacePosition, Vector3F surfaceNormal, ref Vector3F illuminance)
        {
            var direction = surfacePosition - luminescentElementPosition;
            var distanceSquared = direction.NormSquared;

            // Normalising before the distance test gives NaN for coincident points, but the test
            // right after returns before that value is used.
            direction /= MathF.Sqrt(distanceSquared);

            if (distanceSquared < MinAcceptedDistanceSquared)
            {
                return;
            }

            // Negated because the direction runs from the light toward the surface, while the
            // surface normal points back toward the light.
            float dotProduct = -surfaceNormal.DotProduct(direction);

            if (dotProduct <= CosinusLimitValue)
            {
                return;
            }

            var potentialIlluminance = light.CleanLuminousIntensity(direction) * luminescenetElementAreaFraction * dotProduct / distanceSquared;

            if (potentialIlluminance < MinAcceptedIlluminance)
            {
                return;
            }

            Vector3F transmitRatio = Vector3F.Zero;
            // An opaque result adds nothing; a transparent one adds the value weighted per
            // channel.
            var intersectionResult = TransmitRatio(luminescentElementPosition, surfacePosition, direction, ref transmitRatio);

            switch (intersectionResult)
            {
                case IntersectedNodesResult.NoIntersection:
                    illuminance.Plus(potentialIlluminance);
                    break;
                case IntersectedNodesResult.TransparentNodesIntersected:
                    Vector3F.AddProduct(ref illuminance, transmitRatio, potentialIlluminance);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Same as the overload with a normal but without any cosine term, so the value is for a
        /// surface facing the light sample head-on.
        /// </summary>
        public void CleanLightIlluminance(LuminescentGeometry light, Vector3F luminescentElementPosition, float luminescenetElementAreaFraction, Vector3F surfacePosition, ref Vector3F illuminance)
        {
            var direction = surfacePosition - luminescentElementPosition;
            var distanceSquared = direction.NormSquared;

            direction /= MathF.Sqrt(distanceSquared);

            if (distanceSquared < MinAcceptedDistanceSquared)
            {
                return;
            }

            var potentialIlluminance = light.CleanLuminousIntensity(direction) * luminescenetElementAreaFraction / distanceSquared;

            if (potentialIlluminance < MinAcceptedIlluminance)
            {
                return;
            }

            Vector3F transmitRatio = Vector3F.Zero;
            var intersectionResult = TransmitRatio(luminescentElementPosition, surfacePosition, direction, ref transmitRatio);

            switch (intersectionResult)
            {
                case IntersectedNodesResult.NoIntersection:
                    illuminance.Plus(potentialIlluminance);
                    break;
                case IntersectedNodesResult.TransparentNodesIntersected:
                    Vector3F.AddProduct(ref illuminance, transmitRatio, potentialIlluminance);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Adds the daylight that reaches an interior element through one opening surface from an
        /// exterior space: view factors from the element to the opening samples, weighted by sample
        /// area, sky luminance and the opening's directional characteristic, then tested against
        /// both this scene and the outer scene.
        /// </summary>
        public void CleanLightIlluminance(
            OpeningSide openingSide,
            OpeningSurface surface,
            IntersectionsContext context,
            List<OpeningSide> openingsChain,
            Vector3F illuminatedElementPosition,
            Vector3F illuminatedElementNormal,
            ref Vector3F illuminance)
        {
            var outerRadiosity = openingSide.OuterRadiosity;
            // Only openings whose outer side is an exterior radiosity contribute here.
            if (outerRadiosity == null || !outerRadiosity.IsExterior)
            {
                return;
            }

            var buffer = context.ViewFactorRatioBuffers;
            // Sized for the largest surface of this opening side, so any of its surfaces fits the
            // buffers.
            buffer.EnsureSize(openingSide.MaxElementsInSurfaceCount());

            Helper.ComputeDirectionsFrom(
                illuminatedElementPosition,
                surface.PositionsX1, surface.PositionsX2, surface.PositionsX3,
                buffer.DirectionsX1, buffer.DirectionsX2, buffer.DirectionsX3,
                buffer.DistancesSquared, buffer.Distances,
                surface.PositionsX1.Length);

            Helper.ComputeDotProducts(
                illuminatedElementNormal,
                buffer.DirectionsX1, buffer.DirectionsX2, buffer.DirectionsX3,
                buffer.DotProductsA,
                surface.PositionsX1.Length);

            Helper.ComputeDotProducts(
                surface.Normal,
                buffer.DirectionsX1, buffer.DirectionsX2, buffer.DirectionsX3,
                buffer.DotProductsB,
                surface.PositionsX1.Length);

            Helper.ComputeViewFactors(
                buffer.DotProductsA, buffer.DotProductsB, buffer.DistancesSquared, buffer.ViewFactors,
                surface.PositionsX1.Length);

            for (int i = surface.PositionsX1.Length - 1; i >= 0; i--)
            {
                var viewInfluence = buffer.ViewFactors[i];
                if (viewInfluence <= 0)
                {
                    continue;
                }

                viewInfluence *= surface.Areas[i];
                // acos of the X2 component is the angle of the ray from the vertical axis, the
                // same zenith measure InitSky uses, so a ray straight up gives 0 and a horizontal
                // one gives π/2.
                viewInfluence *= outerRadiosity.SkyCharacteristic((float)System.Math.Acos(buffer.DirectionsX2[i]));
                // acos(-DotProductsB) is the angle between the opening normal and the reversed
                // ray, the argument the opening characteristic is evaluated at.
                viewInfluence *= openingSide.EvaluateCharacteristic((float)System.Math.Acos(-buffer.DotProductsB[i]));

                // With further spaces along the chain, viewInfluence is passed by reference to be
                // adjusted for their openings.
                if (openingsChain.Count > 0)
                {
                    PlanarEvaluationPoint.CheckOpeningsInOtherRadiosities(
                        illuminatedElementPosition,
                        new Vector3(buffer.DirectionsX1[i], buffer.DirectionsX2[i], buffer.DirectionsX3[i]),
                        openingsChain,
                        ref viewInfluence);
                }

                buffer.ViewFactors[i] = viewInfluence;
            }

            // Four cases follow, by whether this scene and the outer scene have transparent
            // occluders; each tests the interior part of the path in this scene and the exterior
            // part in the outer scene.
            if (!UseTransparency && !outerRadiosity.UseTransparency)
            {
                // Distances are null, so each interior ray runs without a far bound along the
                // whole line through the opening sample.
                ApplyTransmitRatioWithoutTransparency(illuminatedElementPosition, buffer.ViewFactors, buffer.DirectionsX1, buffer.DirectionsX2, buffer.DirectionsX3, null, buffer, surface.PositionsX1.Length);

                for (int i = 0; i < surface.PositionsX1.Length; i++)
                {
                    var viewInfluence = buffer.ViewFactors[i];
                    if (viewInfluence <= MinAcceptedIlluminance || float.IsNaN(viewInfluence))
                    {
                        continue;
                    }

                    // The outer test continues the same direction from the opening sample into the
                    // exterior scene with no far bound, so only a clear path to the sky counts.
                    var direction = new Embree.Vector(buffer.DirectionsX1[i], buffer.DirectionsX2[i], buffer.DirectionsX3[i]);

                    // v tomto okamžiku prvek osvětlují, pokud není scéna protnuta jiným objektem                                        
                    var position = new Embree.Vector(surface.PositionsX1[i], surface.PositionsX2[i], surface.PositionsX3[i]);
                    var ray = new Ray(position, direction);
                    var occuded = outerRadiosity._scene.Occludes(ray, _surfacePositionOffset, float.PositiveInfinity);

                    if (!occuded)
                    {
                        illuminance.Plus(viewInfluence);
                    }
                }
            }
            else if (UseTransparency && !outerRadiosity.UseTransparency)
            {
                // This scene is traced with transparency and the exterior one only for occlusion.
                ApplyTransmitRatio(this, outerRadiosity, true, buffer, surface.PositionsX1, surface.PositionsX2, surface.PositionsX3, illuminatedElementPosition, ref illuminance, buffer.ViewFactors);
            }
            else if (!UseTransparency && outerRadiosity.UseTransparency)
            {
                // The roles are swapped: the exterior scene carries the transparency and this
                // scene only blocks.
                ApplyTransmitRatio(outerRadiosity, this, false, buffer, surface.PositionsX1, surface.PositionsX2, surface.PositionsX3, illuminatedElementPosition, ref illuminance, buffer.ViewFactors);
            }
            else
            {
                // Both scenes have transparency: one transmitRatio, starting at 1, collects the
                // factors of the interior trace from the element and then of the exterior trace
                // from the opening sample.
                var illuminatedPosition = new Embree.Vector(illuminatedElementPosition.X1, illuminatedElementPosition.X2, illuminatedElementPosition.X3);
                for (int i = surface.PositionsX1.Length - 1; i >= 0; i--)
                {
                    var viewInfluence = buffer.ViewFactors[i];
                    if (viewInfluence <= MinAcceptedIlluminance || float.IsNaN(viewInfluence))
                    {
                        continue;
                    }

                    var transmitRatio = Vector3F.One;
                    var direction = new Embree.Vector(buffer.DirectionsX1[i], buffer.DirectionsX2[i], buffer.DirectionsX3[i]);

                    if (IntersectsEmbreeWithTransparency(illuminatedPosition, direction, ref transmitRatio, uint.MaxValue) != IntersectedNodesResult.OpaqueNodesIntersected)
                    {
                        // v tomto okamžiku klíčový proud osvětlují, pokud není scéna protnuta jiným objektem
                        var colectedPosition = new Embree.Vector(surface.PositionsX1[i], surface.PositionsX2[i], surface.PositionsX3[i]);
                        if (outerRadiosity.IntersectsEmbreeWithTransparency(colectedPosition, direction, ref transmitRatio, uint.MaxValue) != IntersectedNodesResult.OpaqueNodesIntersected)
                        {
                            Vector3F.AddProduct(ref illuminance, transmitRatio, viewInfluence);
                        }
                    }
                }
            }
        }








        /// <summary>
        /// Handles a path where one scene has transparent occluders and the other has none. With
        /// firstIsInterior the two positions are swapped, so the occlusion ray starts at the
        /// opening sample in the outer scene and the transparency trace starts at the element in
        /// this scene; without it the element ray is tested for occlusion here and the transparency
        /// trace starts at the opening sample outside.
        /// </summary>
        private static void ApplyTransmitRatio(Radiosity radiosityWithTransparency, Radiosity radiosityWithoutTransparency, bool firstIsInterior, ViewFactorRatioBuffers buffers, float[] surfacePositionsX1, float[] surfacePositionsX2, float[] surfacePositionsX3,
            Vector3F illuminatedElementPosition, ref Vector3F illuminance, float[] intensities)
        {
            for (int i = 0; i < surfacePositionsX1.Length; i++)
            {
                float intensity = intensities[i];
                if (intensity <= MinAcceptedIlluminance || float.IsNaN(intensity))
                {
                    continue;
                }

                var illuminatedPosition = new Embree.Vector(illuminatedElementPosition.X1, illuminatedElementPosition.X2, illuminatedElementPosition.X3);
                var surfacePosition = new Embree.Vector(surfacePositionsX1[i], surfacePositionsX2[i], surfacePositionsX3[i]);
                var direction = new Embree.Vector(buffers.DirectionsX1[i], buffers.DirectionsX2[i], buffers.DirectionsX3[i]);

                if (firstIsInterior)
                {
                    // Swapping puts the start point that belongs to each scene in front of that
                    // scene's test.
                    LorsaRa.Common.Helper.Swap(ref illuminatedPosition, ref surfacePosition);
                }

                var ray = new Ray(illuminatedPosition, direction);

                // Anything in the scene without transparency blocks this sample outright, before
                // any transparency tracing is spent on it.
                if (radiosityWithoutTransparency._scene.Occludes(ray, _surfacePositionOffset, float.PositiveInfinity))
                {
                    continue;
                }

                var transmitRatio = Vector3F.One;
                // Unbounded trace, since the path runs on to the sky.
                var intersectedNodesResult = radiosityWithTransparency.IntersectsEmbreeWithTransparency(surfacePosition, direction, ref transmitRatio, uint.MaxValue);

                if ((intersectedNodesResult == IntersectedNodesResult.TransparentNodesIntersected))
                {
                    // tady je nutnost protínat reflexní transparentní objekty
                    Vector3F.AddProduct(ref illuminance, transmitRatio, intensity);
                }
                else if (intersectedNodesResult == IntersectedNodesResult.NoIntersection)
                {
                    illuminance.Plus(intensity);
                }
            }
        }





        #endregion

        #region Methods - Multi threading
        /// <summary>
        /// Runs computeAction on each point in parallel. Each worker gets one IntersectionsContext
        /// from LocalThreadInit and passes it through every iteration; the empty final delegate
        /// just drops it. Returns true only when the loop ran to the end without a Break.
        /// </summary>
        public bool ComputePoints(IEnumerable<IEvaluationPoint> points, ComputationState computationState, Action<IEvaluationPoint, Radiosity, IntersectionsContext> computeAction)
        {
            ValidationHelper.ValidateNonNullArgument(points, nameof(points));
            ValidationHelper.ValidateNonNullArgument(computationState, nameof(computationState));
            ValidationHelper.ValidateNonNullArgument(computeAction, nameof(computeAction));

            var result = Parallel.ForEach(points, CreateParallelOptions(),
                LocalThreadInit,
                (point, state, context) =>
                {
                    try
                    {
                        computeAction(point, this, context);

                        computationState.IncrementProgress();
                        // Break stops further iterations, leaves IsCompleted false and so makes
                        // the method return false.
                        if (computationState.CancelationPending)
                        {
                            state.Break();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from an action cancels the shared computation state with
                        // that exception instead of escaping from Parallel.ForEach.
                        state.Break();
                        computationState.Cancel(ex);
                    }
                    return context;
                },
                context => { });

            if (result.IsCompleted)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same scheme as ComputePoints, over illuminated geometries.
        /// </summary>
        public bool ComputeGeometries(List<IlluminatedGeometry> geometries, ComputationState computationState, Action<IlluminatedGeometry, Radiosity, IntersectionsContext> computeAction)
        {
            ValidationHelper.ValidateNonNullArgument(geometries, nameof(geometries));
            ValidationHelper.ValidateNonNullArgument(computationState, nameof(computationState));
            ValidationHelper.ValidateNonNullArgument(computeAction, nameof(computeAction));

            var result = Parallel.ForEach(geometries, CreateParallelOptions(),
                LocalThreadInit,
                (geometry, state, context) =>
                {
                    try
                    {
                        computeAction(geometry, this, context);

                        computationState.IncrementProgress();
                        if (computationState.CancelationPending)
                        {
                            state.Break();
                        }
                    }
                    catch (Exception ex)
                    {
                        state.Break();
                        computationState.Cancel(ex);
                    }
                    return context;
                },
                context => { });

            if (result.IsCompleted)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// MaxThreads of -1 leaves the worker count up to the runtime.
        /// </summary>
        public static ParallelOptions CreateParallelOptions()
        {
            return new ParallelOptions
            {
                MaxDegreeOfParallelism = MaxThreads
            };
        }

        /// <summary>
        /// Prepares Embree ray interop for the calling thread; LocalThreadInit runs it for each
        /// worker and InitEmbreeData for the thread that builds the scene.
        /// </summary>
        public void InitThreadData()
        {
            Embree.RTC.RayInterop.Init();
        }
        #endregion

        #region Methods - INDirect Illumination

        /// <summary>
        /// The four methods below run the evaluation point's or geometry's own update in parallel
        /// with the shared worker setup.
        /// </summary>
        public bool ComputeDirectIllumination(IEnumerable<IEvaluationPoint> evaluationPoints, ComputationState computationState)
        {
            return ComputePoints(evaluationPoints, computationState, (p, r, c) => p.UpdateDirectIllumination(r, c));
        }

        public bool ComputeReflectedIllumination(IEnumerable<IEvaluationPoint> evaluationPoints, ComputationState computationState)
        {
            return ComputePoints(evaluationPoints, computationState, (p, r, c) => p.UpdateReflectedIllumination(r, c));
        }

        public bool ComputeDirectIllumination(List<IlluminatedGeometry> illuminatedGeometries, ComputationState computationState)
        {
            return ComputeGeometries(illuminatedGeometries, computationState, (g, r, c) => g.UpdateDirectIllumination(r, c));
        }

        public bool ComputeReflectedIllumination(List<IlluminatedGeometry> illuminatedGeometries, ComputationState computationState)
        {
            return ComputeGeometries(illuminatedGeometries, computationState, (g, r, c) => g.UpdateReflectedIllumination(r, c));
        }

        #endregion

        #region Methods - Daylight

        /// <summary>
        /// Exterior spaces use the exterior update and all others the interior one, which reaches
        /// the sky through openings.
        /// </summary>
        public bool ComputeDirectDaylight(List<IlluminatedGeometry> illuminatedGeometries, ComputationState computationState)
        {
            if (IsExterior)
            {
                return ComputeGeometries(illuminatedGeometries, computationState, (g, r, c) => g.UpdateExteriorDirectDaylight(r, c));
            }

            return ComputeGeometries(illuminatedGeometries, computationState, (g, r, c) => g.UpdateInteriorDirectDaylight(r, c));
        }

        public bool ComputeTransmitDaylight(List<IlluminatedGeometry> illuminatedGeometries, ComputationState computationState)
        {
            return ComputeGeometries(illuminatedGeometries, computationState, (g, r, c) => g.UpdateTransmitDaylight(r, c));
        }

        public bool ComputeReflectedDaylight(List<IlluminatedGeometry> illuminatedGeometries, ComputationState computationState)
        {
            return ComputeGeometries(illuminatedGeometries, computationState, (g, r, c) => g.UpdateReflectedDaylight(r, c));
        }

        public bool ComputeDirectDaylight(IEnumerable<IEvaluationPoint> evaluationPoints, ComputationState computationState)
        {
            return ComputePoints(evaluationPoints, computationState, (p, r, c) => p.UpdateDirectDaylight(r, c));
        }

        public bool ComputeReflectedDaylight(IEnumerable<IEvaluationPoint> evaluationPoints, ComputationState computationState)
        {
            return ComputePoints(evaluationPoints, computationState, (p, r, c) => p.UpdateReflectedDaylight(r, c));
        }

        public bool ComputeTransmitDaylight(IEnumerable<IEvaluationPoint> evaluationPoints, ComputationState computationState)
        {
            return ComputePoints(evaluationPoints, computationState, (p, r, c) => p.UpdateTransmitDaylight(r, c));
        }

        /// <summary>
        /// Sums sky light over the sampled hemisphere for one surface: the cosine against each sky
        /// direction, weighted by that ring's sky value and cut by occlusion or transmission.
        /// dotProductsBuffer must hold _gammaCount * _cCount entries, which are overwritten.
        /// </summary>
        public Vector3F SkyIlluminanceRatio(Vector3F surfacePosition, Vector3F surfaceNormal, float[] dotProductsBuffer, IntersectionsContext context)
        {
            // Every sky direction has a positive X2 component, so a surface facing straight down
            // sees none of them; returning here saves all the rays.
            if (surfaceNormal == Vector3F.E2Negated)
            {
                return Vector3F.Zero;
            }


            Helper.ComputeDotProducts(surfaceNormal, _toSkyDirectionsX1, _toSkyDirectionsX2, _toSkyDirectionsX3, dotProductsBuffer, _toSkyDirectionsX1.Length);

            if (UseTransparency)
            {
                var tX1 = context.RentFloatArray(_toSkyDirectionsX1.Length);
                var tX2 = context.RentFloatArray(_toSkyDirectionsX1.Length);
                var tX3 = context.RentFloatArray(_toSkyDirectionsX1.Length);

                SetArraysToOne(tX1, tX2, tX3, _toSkyDirectionsX1.Length);

                // Null distances leave each ray unbounded, since it runs to the sky.
                ApplyTransmitRatioWithTransparency(
                    surfacePosition,
                    dotProductsBuffer,
                    tX1,
                    tX2,
                    tX3,
                    _toSkyDirectionsX1,
                    _toSkyDirectionsX2,
                    _toSkyDirectionsX3,
                    null,
                    context.ViewFactorRatioBuffers,
                    _toSkyDirectionsX1.Length);

                var result = Vector3F.Zero;
                for (int i = 0; i < _toSkyDirectionsX1.Length; i++)
                {
                    if (dotProductsBuffer[i] > 0)
                    {
                        // i / _cCount is the elevation ring; with _cCount = 80 index 85 lies in
                        // ring 1.
                        var v = _skyValues[i / _cCount];

                        result.X1 += dotProductsBuffer[i] * tX1[i] * v;
                        result.X2 += dotProductsBuffer[i] * tX2[i] * v;
                        result.X3 += dotProductsBuffer[i] * tX3[i] * v;
                    }
                }

                context.Recycle(tX1);
                context.Recycle(tX2);
                context.Recycle(tX3);

                return result;
            }
            else
            {
                // This pass also sets cosines at or below the threshold, including negative ones,
                // to 0, so the sum below needs no sign check.
                ApplyTransmitRatioWithoutTransparency(surfacePosition, dotProductsBuffer, _toSkyDirectionsX1, _toSkyDirectionsX2, _toSkyDirectionsX3, null, context.ViewFactorRatioBuffers, _toSkyDirectionsX1.Length);

                var result = 0f;

                for (int i = 0; i < _toSkyDirectionsX1.Length; i++)
                {
                    result += dotProductsBuffer[i] * _skyValues[i / _cCount];
                }

                // Without transparency the three channels carry the same value.
                return new Vector3F(result);
            }
        }

        #endregion

        #region Methods - Private

        /// <summary>
        /// <para>Slouží k výpočtu vlivu transparentních předmětů mezi body.</para>
        /// <para>Hodnota: 0 - Paprsek mezi body nevidí 1 - Paprsek protne transparentní element s transmisní hodnotou transmitRatio</para>
        /// </summary>
        /// <param name="from">Bod 1</param>
        /// <param name="to">Bod 2</param>
        /// <param name="transmitRatio">Transparentní hodnota</param>
        public IntersectedNodesResult TransmitRatio(Vector3F from, Vector3F to, Vector3F normalizedDirection, ref Vector3F transmitRatio)
        {
            // Without transparency a single occlusion test decides, and the ratio is set to 0 or 1
            // so callers can scale by it either way.
            if (!UseTransparency)
            {
                if (IntersectsEmbree(from, to, normalizedDirection))
                {
                    transmitRatio.Set(0.0f);
                    return IntersectedNodesResult.OpaqueNodesIntersected;
                }
                else
                {
                    transmitRatio.Set(1.0f);
                    return IntersectedNodesResult.NoIntersection;
                }
            }
            else
            {
                // The transparency trace multiplies into transmitRatio, so it starts at 1.
                transmitRatio.Set(1.0f);
                return IntersectsEmbreeWithTransparency(from, to, normalizedDirection, ref transmitRatio, uint.MaxValue);
            }
        }

        /// <summary>
        /// Tests only the open segment from offset to distance minus offset, for example 0.001 to
        /// 1.999 for points 2 apart.
        /// </summary>
        private bool IntersectsEmbree(Vector3F p1, Vector3F p2, Vector3F normalizedDirection)
        {
            var dir = new Embree.Vector(normalizedDirection.X1, normalizedDirection.X2, normalizedDirection.X3);
            var origin = new Embree.Vector(p1.X1, p1.X2, p1.X3);
            var ray = new Ray(origin, dir);
            var distance = p2.Distance(p1);

            return _scene.Occludes(ray, _surfacePositionOffset, distance - _surfacePositionOffset);
        }

        /// <summary>
        /// Follows the line from p1 toward p2 hit by hit. Each hit on a transparent instance
        /// multiplies in its transmission and restarts the trace at the hit point, and the first
        /// opaque hit ends it with ratio 0. For a pane with transmission 0.8 the front face gives
        /// 0.8, the back face of the same instance is skipped, and the clear path after it makes
        /// the result TransparentNodesIntersected with ratio 0.8.
        /// </summary>
        private IntersectedNodesResult IntersectsEmbreeWithTransparency(Vector3F p1, Vector3F p2, Vector3F normalizedDirection, ref Vector3F transmitRatio, uint lastTransparentHitId)
        {
            var dir = new Embree.Vector(normalizedDirection.X1, normalizedDirection.X2, normalizedDirection.X3);
            var origin = new Embree.Vector(p1.X1, p1.X2, p1.X3);
            var ray = new Ray(origin, dir);
            var distance = p2.Distance(p1);

            var hit = _scene.Intersects(ray, _surfacePositionOffset, float.PositiveInfinity);

            // Hits at or beyond the target, less the offset, are ignored.
            if (!float.IsPositiveInfinity(hit.tfar) && hit.tfar < distance - _surfacePositionOffset)
            {
                uint instId = hit.instID;
                if (_transparencyValues.TryGetValue(instId, out var value))
                {
                    // A second hit on the same instance in a row is its far face, so it is not
                    // multiplied in again, and the id is reset so a later hit on that instance
                    // counts anew.
                    if (hit.instID != lastTransparentHitId)
                    {
                        transmitRatio.Product(value);
                    }
                    else
                    {
                        instId = uint.MaxValue;
                    }
                    // Moves the local start point to the hit; the recursion measures the remaining
                    // distance to p2 from there.
                    p1.Plus(normalizedDirection * hit.tfar);

                    if (IntersectsEmbreeWithTransparency(p1, p2, normalizedDirection, ref transmitRatio, instId) == IntersectedNodesResult.OpaqueNodesIntersected)
                    {
                        return IntersectedNodesResult.OpaqueNodesIntersected;
                    }
                    else
                    {
                        return IntersectedNodesResult.TransparentNodesIntersected;
                    }
                }
                else
                {
                    transmitRatio.Set(0.0f);
                    return IntersectedNodesResult.OpaqueNodesIntersected;
                }
            }
            else
            {
                return IntersectedNodesResult.NoIntersection;
            }
        }

        /// <summary>
        /// Same hit-by-hit tracing as the point-to-point overload but with no far bound, for rays
        /// that run on to the sky.
        /// </summary>
        private IntersectedNodesResult IntersectsEmbreeWithTransparency(Embree.Vector position, Embree.Vector direction, ref Vector3F transmitRatio, uint lastTransparentHitId)
        {
            var ray = new Ray(position, direction);
            var hit = _scene.Intersects(ray, _surfacePositionOffset, float.PositiveInfinity);

            if (!float.IsPositiveInfinity(hit.tfar))
            {
                uint instId = hit.instID;
                if (_transparencyValues.TryGetValue(instId, out var value))
                {
                    if (hit.instID != lastTransparentHitId)
                    {
                        transmitRatio.Product(value);
                    }
                    else
                    {
                        instId = uint.MaxValue;
                    }

                    // The next segment starts at the hit point; the ray's own near offset keeps it
                    // from finding the same face again at distance 0.
                    position = new Embree.Vector(position.X + direction.X * hit.tfar, position.Y + direction.Y * hit.tfar, position.Z + direction.Z * hit.tfar);

                    if (IntersectsEmbreeWithTransparency(position, direction, ref transmitRatio, instId) == IntersectedNodesResult.OpaqueNodesIntersected)
                    {
                        return IntersectedNodesResult.OpaqueNodesIntersected;
                    }
                    else
                    {
                        return IntersectedNodesResult.TransparentNodesIntersected;
                    }
                }
                else
                {
                    transmitRatio.Set(0.0f);
                    return IntersectedNodesResult.OpaqueNodesIntersected;
                }
            }
            else
            {
                return IntersectedNodesResult.NoIntersection;
            }
        }

        /// <summary>
        /// Builds the sky table: _gammaCount rings of elevation from near the horizon upward, each
        /// split into _cCount azimuth steps, with one unit direction per cell and one weighted sky
        /// value per ring. SkyCharacteristic is read here, so a new sky model takes effect only on
        /// the next Init.
        /// </summary>
        private void InitSky()
        {
            _skyValues = new float[_gammaCount];
            _toSkyDirectionsX1 = new float[_gammaCount * _cCount];
            _toSkyDirectionsX2 = new float[_gammaCount * _cCount];
            _toSkyDirectionsX3 = new float[_gammaCount * _cCount];

            // Definice vodorovných a kolmých rozlišení viewů.
            float azimuthStep = MathF.PI * 2 / _cCount;
            // Defaults give azimuth and elevation steps of 2π/80 and (π/2)/20, both π/40 ≈ 0.0785;
            // each sample sits at the middle of its cell, so the first ring is at elevation π/80.
            float zenithStep = MathF.PI / 2 / _gammaCount;
            float zenithVal = zenithStep / 2;
            // sin(π/40)² / π ≈ 0.00196 with the defaults, the part of each cell's weight that is
            // the same for every ring.
            float sumOfWeight = (float)(System.Math.Sin(zenithStep) * System.Math.Sin(azimuthStep) / System.Math.PI);
            int counter = 0;

            var qe = SkyCharacteristic;

            for (int i = 0; i < _gammaCount; i++)
            {
                float azimuthVal = azimuthStep / 2;
                // zenithVal is the elevation above the horizon and zenith its complement, the
                // angle from the vertical X2 axis at which the sky model is evaluated.
                float zenith = MathF.PI / 2 - zenithVal;

                // d is the horizontal radius cos(elevation) and y the vertical part
                // sin(elevation), so with the cos and sin of the azimuth below each direction has
                // length 1.
                var d = (float)System.Math.Sin(zenith);
                var y = (float)System.Math.Sin(zenithVal);

                // Cells near the horizon have a larger horizontal radius d and so a larger weight;
                // near the zenith d tends to 0.
                float weightI = sumOfWeight * d;

                // Samotná sumOfWeight * d * QE je konstantní pro každé I
                float skyValue = qe(zenith) * weightI;
                // Every cell in a ring shares this value, which SkyIlluminanceRatio finds again as
                // i / _cCount.
                _skyValues[i] = skyValue;

                for (int j = 0; j < _cCount; j++)
                {
                    var x = (float)System.Math.Cos(azimuthVal) * d;
                    var z = (float)System.Math.Sin(azimuthVal) * d;


                    _toSkyDirectionsX1[counter] = x;
                    _toSkyDirectionsX2[counter] = y;
                    _toSkyDirectionsX3[counter] = z;
                    counter++;
                    azimuthVal += azimuthStep;
                }
                zenithVal += zenithStep;
            }
            zenithVal += zenithStep;
        }

        /// <summary>
        /// Rebuilds the Embree device and scene from OccludingGeometries: each mesh becomes its own
        /// instance, and the instance ids of meshes with a non-zero transparency spectrum go into
        /// _transparencyValues. _transparencyValues must already exist, which Init ensures, and the
        /// scene is committed before anything can trace against it.
        /// </summary>
        private void InitEmbreeData()
        {
            ClearEmbreeData();

            _device = new Device(false);
            _scene = new Embree.Scene(_device, _embreeSceneFlags, _embreeTraversalFlags);
            
            foreach (var geometry in OccludingGeometries)
            {
                var polyMesh = geometry.Mesh;
                // Meshes without points or triangles are left out and so never block a ray.
                if (polyMesh.Points.Count == 0 || polyMesh.ChildrenIndexes.Count == 0)
                {
                    continue;
                }

                // Embree takes flat x, y, z float triples, and the index buffer below flat
                // triangle triples.
                var positions = new float[polyMesh.Points.Count * 3];
                int i = 0;
                foreach (var position in polyMesh.Points)
                {
                    positions[i++] = (float)position.X1;
                    positions[i++] = (float)position.X2;
                    positions[i++] = (float)position.X3;
                }

                var indexes = new int[polyMesh.ChildrenIndexes.Count * 3];
                i = 0;
                foreach (var index in polyMesh.ChildrenIndexes)
                {
                    indexes[i++] = index.Index1;
                    indexes[i++] = index.Index2;
                    indexes[i++] = index.Index3;
                }

                var triangleMesh = new Embree.TriangleMesh(_device, indexes, positions);
                var sceneNode = new SceneNode(_device, _embreeSceneFlags, _embreeTraversalFlags, triangleMesh, Embree.Matrix.Identity);
                _sceneNodes.Add(sceneNode);

                // The id returned here comes back as instID on every hit on this mesh, which is
                // how the trace looks up its transmission.
                var id = _scene.Add(sceneNode);


                var opacityColor = geometry.TransparencySpectrum;
                // A zero spectrum leaves the mesh out of the map, so it blocks as opaque.
                if (!opacityColor.IsZero)
                {
                    _transparencyValues[id] = opacityColor;
                }                
            }

            // The scene is committed before any ray query; CheckLastError then raises any error
            // Embree reported during the build.
            _scene.Commit();
            _device.CheckLastError();

            InitThreadData();

            _isValid = true;
        }

        /// <summary>
        /// Prepares the radiosity for computing, in order: surface elements and the largest element
        /// count, cleared results, a new transparency map, the sky table, the Embree scene that
        /// fills that map, the chains of spaces leading outdoors with their openings BVH, and the
        /// geometry BVH.
        /// </summary>
        public void Init()
        {
            if (IlluminatedGeometries.Count > 0)
            {
                _maxSurfaceElementsInOneIlluminatedGeometry = 0;
                foreach (var i in _illuminatedGeometries)
                {
                    // Elements are created for the current ComputationType, so it must be set
                    // before Init.
                    i.CreateSurfaceElements(ComputationType);
                    if (i.SurfaceElementPositionsX1.Length > _maxSurfaceElementsInOneIlluminatedGeometry)
                    {
                        _maxSurfaceElementsInOneIlluminatedGeometry = i.SurfaceElementPositionsX1.Length;
                    }
                }
            }
            else
            {
                _maxSurfaceElementsInOneIlluminatedGeometry = 0;
            }

            ClearIlluminationValues();

            // A new map rather than a cleared one, so ids from an earlier scene cannot carry over
            // into the one InitEmbreeData is about to build.
            _transparencyValues = new Dictionary<uint, Vector3F>();
            
            InitSky();

            InitEmbreeData();

            // For example, with space A opening to corridor B and to exterior E, and B opening to
            // E: the walk from A gives the chains [A, B] and [A]. Both end in a space with an
            // opening to E, so both are kept and RadiosityLeadingToExterior becomes [B, A].
            List<List<Radiosity>> chains = new List<List<Radiosity>>();
            if (Openings.Count > 0)
            {
                var currentChain = new List<Radiosity>();
                currentChain.Add(this);
                GetRadiosityChains(this, chains, currentChain);
                for (int i = chains.Count - 1; i >= 0; i--)
                {
                    var chain = chains[i];
                    if (chain == null || chains.Count == 0)
                    {
                        chains.RemoveAt(i);
                        continue;
                    }
                    var remove = true;
                    // A chain is kept only when its last space has an opening straight to an
                    // exterior radiosity.
                    foreach (var o in chain[chain.Count - 1].Openings)
                    {
                        if (o.OuterRadiosity.IsExterior)
                        {
                            remove = false;
                            break;
                        }
                    }

                    if (remove)
                    {
                        chains.RemoveAt(i);
                    }
                }


                // Spaces shared by several chains appear more than once, so the openings are made
                // distinct before the BVH is built.
                var openings = chains
                    .SelectMany(i => i)
                    .SelectMany(i2 => i2.Openings)
                    .Distinct()
                    .ToArray();
                var boundingBoxes = new PointTuple<Vector3>[openings.Length];
                for (int i = 0; i < boundingBoxes.Length; i++)
                {
                    var middle = openings[i].Position;
                    var halfSize = (Vector3F)openings[i].BoundingBoxHalfSize;
                    // Each box spans the opening position plus and minus its half size.
                    boundingBoxes[i] = new PointTuple<Vector3>((Vector3)(middle - halfSize), (Vector3)(middle + halfSize));
                }
                OpeningsBVH = new BoundingVolumeHierarchy<OpeningSide>(openings, boundingBoxes);
                RadiosityLeadingToExterior = chains.Select(ch => ch.Last()).ToArray();
            }

            // Built on every Init, with or without openings.
            IlluminatedGeometryBVH = new BoundingVolumeHierarchy<IlluminatedGeometry>(IlluminatedGeometries,
                IlluminatedGeometries.Select(ig => new PointTuple<Vector3>(ig.BoundingBoxMinCorner, ig.BoundingBoxMaxCorner)).ToArray());
        }

        /// <summary>
        /// Reports any pending Embree error before disposing, then frees the device, scene and mesh
        /// geometries; IsValid stays false until InitEmbreeData builds a new scene.
        /// </summary>
        public void ClearEmbreeData()
        {
            _device?.CheckLastError();
            LorsaRa.Common.Helper.DisposeAndClear(ref _device);
            LorsaRa.Common.Helper.DisposeAndClear(ref _scene);

            foreach (var sceneNode in _sceneNodes)
            {
                sceneNode.Geometry.Dispose();
            }

            _sceneNodes.Clear();
            _isValid = false;
        }

        private void ClearIlluminationValues()
        {
            foreach (var geometry in _illuminatedGeometries)
            {
                geometry.ClearIlluminationValues();
            }
        }

        /// <summary>
        /// Vrat velikost viewFactor vektoru.
        /// Využívá se v případě, že máme trojúhelník vzdálen od střeliště a při výpočtu
        /// View Factoru tím bude malé číslo, které při zaokrouhlování s float by bylo 0
        /// </summary>
        public static bool IsViewFactorUsable(ref Vector3F viewFactor)
        {
            // Float sums of tiny factors can round to 0, so a factor counts if any channel exceeds
            // 1E-20.
            return viewFactor.X1 > 1E-20 || viewFactor.X2 > 1E-20 || viewFactor.X3 > 1E-20;
        }

        #region View Factor

        /// <summary>
        /// One-sided kernel cos / (π d²) for a receiving point without orientation; a cosine of 0.5
        /// at d² = 1 gives about 0.159, clamped to 1 for very close points.
        /// </summary>
        private static float ViewFactorRatio(ref Vector3F normalizedDirection, ref Vector3F normal, float distanceSquared)
        {
            var dotProduct = (float)normal.DotProduct(normalizedDirection);
            if (dotProduct <= CosinusLimitValue)
            {
                return 0;
            }

            float res = dotProduct / (MathF.PI * distanceSquared);

            if (res > 1)
                res = 1;

            return res;
        }

        /// <summary>
        /// Too-close and facing-away pairs also report OpaqueNodesIntersected, so callers see them
        /// the same way as blocked ones; only clear or transparent paths add to viewFactor.
        /// </summary>
        private IntersectedNodesResult AddViewFactorWithoutArea(ref Vector3F s1Position, ref Vector3F s1Normal, ref Vector3F s2Position, ref Vector3F s2Normal, ref Vector3F viewFactor)
        {
            Vector3F direction = (s2Position - s1Position);
            var distanceSquared = direction.NormSquared;

            if (distanceSquared < MinAcceptedDistanceSquared)
            {
                return IntersectedNodesResult.OpaqueNodesIntersected;
            }

            // Normalised only after the distance test, so coincident points never divide by 0.
            direction.DivideBy(MathF.Sqrt(distanceSquared));

            var viewFactorRatio = ViewFactorRatio(ref direction, ref s1Normal, ref s2Normal, distanceSquared);
            if (viewFactorRatio <= 0)
            {
                return IntersectedNodesResult.OpaqueNodesIntersected;
            }

            Vector3F transmitRatio = Vector3F.Zero;
            var intersectedNodesResult = TransmitRatio(s1Position, s2Position, direction, ref transmitRatio);

            if (intersectedNodesResult == IntersectedNodesResult.NoIntersection)
            {
                viewFactor.Plus(viewFactorRatio);
            }
            else if (intersectedNodesResult == IntersectedNodesResult.TransparentNodesIntersected)
            {
                Vector3F.AddProduct(ref viewFactor, transmitRatio, viewFactorRatio);
            }

            return intersectedNodesResult;
        }

        /// <summary>
        /// Only s1 has a normal, so the cosine is taken at s1 alone; a blocked path adds nothing.
        /// </summary>
        private void AddViewFactorWithoutArea(Vector3F s1Position, Vector3F s1Normal, Vector3F s2Position, ref Vector3F viewFactor)
        {
            // Dist je distance ^ 2
            Vector3F direction = (s2Position - s1Position);
            var normalizedDirection = direction.Normalized;
            var distanceSquared = direction.NormSquared;

            if (distanceSquared < MinAcceptedDistanceSquared)
            {
                return;
            }

            var viewFactorRatio = ViewFactorRatio(ref normalizedDirection, ref s1Normal, distanceSquared);
            if (viewFactorRatio <= 0)
            {
                return;
            }

            Vector3F transmitRatio = Vector3F.Zero;
            var intersectedNodesResult = TransmitRatio(s1Position, s2Position, normalizedDirection, ref transmitRatio);

            if (intersectedNodesResult == IntersectedNodesResult.NoIntersection)
            {
                viewFactor.Plus(viewFactorRatio);
            }
            else if (intersectedNodesResult == IntersectedNodesResult.TransparentNodesIntersected)
            {
                Vector3F.AddProduct(ref viewFactor, transmitRatio, viewFactorRatio);
            }
        }

        #endregion

        #region Multithreading
        /// <summary>
        /// Runs once per parallel worker: Embree interop for that thread and a fresh context whose
        /// buffers fit the largest geometry.
        /// </summary>
        public IntersectionsContext LocalThreadInit()
        {
            InitThreadData();
            return new IntersectionsContext(MaxSurfaceElementsInOneIlluminatedGeometry);
        }

        /// <summary>
        /// Per-worker pools of reusable arrays and lists with last-in, first-out reuse; each
        /// instance belongs to one worker, and nothing here locks.
        /// </summary>
        public class IntersectionsContext
        {
            private List<List<IlluminatedGeometry>> _illuminatedGeometries;
            private List<Vector3F[]> _valuesArrays;
            private List<float[]> _floatValuesArrays;

            public IntersectionsContext(int viewFactorRatioBuffersSize)
            {
                _valuesArrays = new List<Vector3F[]>();
                _floatValuesArrays = new List<float[]>();
                _illuminatedGeometries = new List<List<IlluminatedGeometry>>();
                ViewFactorRatioBuffers = new ViewFactorRatioBuffers(this, viewFactorRatioBuffersSize);
            }

            public ViewFactorRatioBuffers ViewFactorRatioBuffers { get; private set; }

            public Frustum Frustum;

            /// <summary>
            /// Hands out the most recently returned list, or a new one when none are pooled.
            /// </summary>
            public List<IlluminatedGeometry> RentIlluminatedGeometryList()
            {
                if (_illuminatedGeometries.Count > 0)
                {
                    var index = _illuminatedGeometries.Count - 1;
                    var value = _illuminatedGeometries[index];
                    _illuminatedGeometries.RemoveAt(index);
                    return value;
                }
                return new List<IlluminatedGeometry>();
            }

            /// <summary>
            /// The list is emptied on return, so a rented list always starts empty.
            /// </summary>
            public void Recycle(List<IlluminatedGeometry> list)
            {
                list.Clear();
                _illuminatedGeometries.Add(list);
            }

            /// <summary>
            /// Only the most recently returned array is considered: if it is too small a new array
            /// is made and the pooled one stays, so a pool holding one 50-entry array still gives a
            /// fresh array for a request of 100.
            /// </summary>
            public Vector3F[] RentVector3Array(int size)
            {
                if (_valuesArrays.Count > 0)
                {
                    var index = _valuesArrays.Count - 1;
                    var value = _valuesArrays[index];
                    if (value.Length >= size)
                    {
                        _valuesArrays.RemoveAt(index);
                    }
                    else
                    {
                        value = new Vector3F[size];
                    }
                    return value;
                }
                return new Vector3F[size];
            }

            public void Recycle(Vector3F[] array)
            {
                _valuesArrays.Add(array);
            }

            /// <summary>
            /// Works like RentVector3Array; a returned array may be longer than requested and keeps
            /// its old contents, so callers bound their loops by their own count and set every
            /// entry they read.
            /// </summary>
            public float[] RentFloatArray(int size)
            {
                if (_floatValuesArrays.Count > 0)
                {
                    var index = _floatValuesArrays.Count - 1;
                    var value = _floatValuesArrays[index];
                    if (value.Length >= size)
                    {
                        _floatValuesArrays.RemoveAt(index);
                    }
                    else
                    {
                        value = new float[size];
                    }
                    return value;
                }
                return new float[size];
            }

            public void Recycle(float[] array)
            {
                _floatValuesArrays.Add(array);
            }

            /// <summary>
            /// Looks only at the float pool.
            /// </summary>
            public bool IsEmpty
            {
                get
                {
                    if (_floatValuesArrays.Count > 0)
                    {
                        return false;
                    }

                    return true;
                }
            }
        }

        /// <summary>
        /// Decides one lane step of a transparency trace: false means stop, with no hit
        /// (uint.MaxValue) or an opaque hit that zeroes the view factor. True means keep tracing,
        /// either after multiplying in a transparent instance's transmission or on a repeat hit of
        /// the previous instance, which is its far face and is not counted twice.
        /// </summary>
        private bool Process(uint hitId, uint oldHitId, ref float viewFactorRatio, ref float transmitRatioX1, ref float transmitRatioX2, ref float transmitRatioX3)
        {
            if (hitId == uint.MaxValue)
            {
                return false;
            }
            else if (hitId == oldHitId)
            {
                return true;
            }

            if (_transparencyValues.TryGetValue(hitId, out var t))
            {
                transmitRatioX1 *= t.X1;
                transmitRatioX2 *= t.X2;
                transmitRatioX3 *= t.X3;
                return true;
            }
            else
            {
                viewFactorRatio = 0;
                return false;
            }
        }

        /// <summary>
        /// Gives the starting value of 1 that the transparency traces multiply into.
        /// </summary>
        private static void SetArraysToOne(float[] transmitRatiosX1, float[] transmitRatiosX2, float[] transmitRatiosX3, int length)
        {
            for (int i = 0; i < length; i++)
            {
                transmitRatiosX1[i] = 1;
            }

            for (int i = 0; i < length; i++)
            {
                transmitRatiosX2[i] = 1;
            }

            for (int i = 0; i < length; i++)
            {
                transmitRatiosX3[i] = 1;
            }
        }

        /// <summary>
        /// Same packet scheme as the 8-ray version, with lanes of 16.
        /// </summary>
        private void ApplyTransmitRatioWithTransparency_16(Vector3F position, float[] viewFactors, float[] transmitRatiosX1, float[] transmitRatiosX2, float[] transmitRatiosX3,
            float[] directionsX1, float[] directionsX2, float[] directionsX3, float[] distances, bool[] activity, int length, ViewFactorRatioBuffers buffers)
        {
            var p1 = new Embree.Vector(position.X1, position.X2, position.X3);
            bool b = false;
            for (int i = 0; i < length; i++)
            {
                int j = i % 16;
                float f = viewFactors[i];
                if (f <= MinAcceptedIlluminance || float.IsNaN(f))
                {
                    activity[j] = false;
                    viewFactors[i] = 0;
                }
                else
                {
                    activity[j] = true;
                    b = true;
                }

                if (j == 15 & b)
                {
                    for (int n = 0; n < 16; n++)
                    {
                        buffers.TNear[n] = _surfacePositionOffset;
                        buffers.PreviousGeomIds[n] = uint.MaxValue;
                    }

                    while (b)
                    {
                        b = false;
                        int index = i - 16 + 1;
                        _scene.Intersects16(p1, directionsX1, directionsX2, directionsX3, buffers.TNear, distances, index, activity, buffers.GeomIds, buffers.TFar);

                        for (int n = 0; n < 16; n++)
                        {
                            int j2 = index + n;
                            if (activity[n] && Process(buffers.GeomIds[n], buffers.PreviousGeomIds[n], ref viewFactors[j2], ref transmitRatiosX1[j2], ref transmitRatiosX2[j2], ref transmitRatiosX3[j2]))
                            {
                                b = true;
								buffers.TNear[n] = buffers.TFar[n] + _surfacePositionOffset;
                                
                                if (buffers.PreviousGeomIds[n] != buffers.GeomIds[n])
                                {
                                    buffers.PreviousGeomIds[n] = buffers.GeomIds[n];
                                }
                                else
                                {
                                    buffers.PreviousGeomIds[n] = uint.MaxValue;
                                }
                            }
                            else
                            {
                                activity[n] = false;
                            }
                        }

                    }

                    b = false;
                }
            }


            if ((length % 16) != 0 & b)
            {
                ApplyTransmitRatioWithTransparency_1(
                    position,
                    viewFactors,
                    transmitRatiosX1,
                    transmitRatiosX2,
                    transmitRatiosX3,
                    directionsX1,
                    directionsX2,
                    directionsX3,
                    distances, 
                    length / 16 * 16,
                    length);
            }
        }


        /// <summary>
        /// Traces the elements in packets of 8 rays from one point. Lanes under the threshold or
        /// NaN are zeroed and left inactive, and a packet with no active lane is never traced. Each
        /// traced packet repeats Intersects8 from just past each lane's last hit until no lane
        /// continues, as decided by Process. A remaining partial packet goes to the single-ray
        /// path: with 20 elements, packets start at 0 and 8, and elements 16 to 19 are traced one
        /// by one.
        /// </summary>
        private void ApplyTransmitRatioWithTransparency_8(Vector3F position, float[] viewFactors,
            float[] transmitRatiosX1, float[] transmitRatiosX2, float[] transmitRatiosX3,
            float[] directionsX1, float[] directionsX2, float[] directionsX3, float[] distances,
            bool[] activity, int length, ViewFactorRatioBuffers buffers)
        {
            var p1 = new Embree.Vector(position.X1, position.X2, position.X3);
            bool b = false;
            for (int i = 0; i < length; i++)
            {
                int j = i % 8;
                float f = viewFactors[i];
                if (f <= MinAcceptedIlluminance || float.IsNaN(f))
                {
                    activity[j] = false;
                    viewFactors[i] = 0;
                }
                else
                {
                    activity[j] = true;
                    b = true;
                }

                // A packet is complete at its last lane; b says whether any lane in it is active.
                if (j == 7 & b)
                {
                    // Every lane starts at the near offset with no previous instance, so that
                    // state from an earlier packet cannot carry over.
                    for (int n = 0; n < 8; n++)
                    {
                        buffers.TNear[n] = _surfacePositionOffset;
                        buffers.PreviousGeomIds[n] = uint.MaxValue;
                    }

                    while (b)
                    {
                        b = false;
                        // The first element of the packet; lane n belongs to element index + n.
                        int index = i - 8 + 1;
                        _scene.Intersects8(p1, directionsX1, directionsX2, directionsX3, buffers.TNear, distances, index, activity, buffers.GeomIds, buffers.TFar);

                        for (int n = 0; n < 8; n++)
                        {
                            int j2 = index + n;
                            if (activity[n] && Process(buffers.GeomIds[n], buffers.PreviousGeomIds[n], ref viewFactors[j2], ref transmitRatiosX1[j2], ref transmitRatiosX2[j2], ref transmitRatiosX3[j2]))
                            {
                                b = true;
                                // The next segment of this lane starts just past the hit it has
                                // passed.
                                buffers.TNear[n] = buffers.TFar[n] + _surfacePositionOffset;

                                // After a first hit on an instance its id is kept so that the far
                                // face is not counted; after that repeat hit it is reset, so a
                                // later hit on the same instance counts again.
                                if (buffers.PreviousGeomIds[n] != buffers.GeomIds[n])
                                {
                                    buffers.PreviousGeomIds[n] = buffers.GeomIds[n];
                                }
                                else
                                {
                                    buffers.PreviousGeomIds[n] = uint.MaxValue;
                                }
                            }
                            else
                            {
                                activity[n] = false;
                            }
                        }

                    }

                    // Reset so that, after the loop, b only tells whether the trailing partial
                    // packet has an active lane.
                    b = false;
                }
            }


            if ((length % 8) != 0 & b)
            {
                ApplyTransmitRatioWithTransparency_1(
                    position,
                    viewFactors,
                    transmitRatiosX1,
                    transmitRatiosX2,
                    transmitRatiosX3,
                    directionsX1,
                    directionsX2,
                    directionsX3,
                    distances,
                    length / 8 * 8,
                    length);
            }
        }

        /// <summary>
        /// Same packet scheme as the 8-ray version, with lanes of 4.
        /// </summary>
        private void ApplyTransmitRatioWithTransparency_4(Vector3F position, float[] viewFactors,
            float[] transmitRatiosX1, float[] transmitRatiosX2, float[] transmitRatiosX3,
            float[] directionsX1, float[] directionsX2, float[] directionsX3, float[] distances,
            bool[] activity, int length, ViewFactorRatioBuffers buffers)
        {
            var p1 = new Embree.Vector(position.X1, position.X2, position.X3);
            bool b = false;
            for (int i = 0; i < length; i++)
            {
                int j = i % 4;
                float f = viewFactors[i];
                if (f <= MinAcceptedIlluminance || float.IsNaN(f))
                {
                    activity[j] = false;
                    viewFactors[i] = 0;
                }
                else
                {
                    activity[j] = true;
                    b = true;
                }

                if (j == 3 & b)
                {
                    for (int n = 0; n < 4; n++)
                    {
                        buffers.TNear[n] = _surfacePositionOffset;
                        buffers.PreviousGeomIds[n] = uint.MaxValue;
                    }

                    while (b)
                    {
                        b = false;
                        int index = i - 4 + 1;
                        _scene.Intersects4(p1, directionsX1, directionsX2, directionsX3, buffers.TNear, distances, index, activity, buffers.GeomIds, buffers.TFar);

                        for (int n = 0; n < 4; n++)
                        {
                            int j2 = index + n;
                            if (activity[n] && Process(buffers.GeomIds[n], buffers.PreviousGeomIds[n], ref viewFactors[j2], ref transmitRatiosX1[j2], ref transmitRatiosX2[j2], ref transmitRatiosX3[j2]))
                            {
                                b = true;
                                buffers.TNear[n] = buffers.TFar[n] + _surfacePositionOffset;

                                if (buffers.PreviousGeomIds[n] != buffers.GeomIds[n])
                                {
                                    buffers.PreviousGeomIds[n] = buffers.GeomIds[n];
                                }
                                else
                                {
                                    buffers.PreviousGeomIds[n] = uint.MaxValue;
                                }
                            }
                            else
                            {
                                activity[n] = false;
                            }
                        }

                    }

                    b = false;
                }
            }


            if ((length % 4) != 0 & b)
            {
                ApplyTransmitRatioWithTransparency_1(
                    position,
                    viewFactors,
                    transmitRatiosX1,
                    transmitRatiosX2,
                    transmitRatiosX3,
                    directionsX1,
                    directionsX2,
                    directionsX3,
                    distances,
                    length / 4 * 4,
                    length);
            }
        }

        /// <summary>
        /// Single-ray form of the transparency trace for elements start up to length, used alone
        /// when the packet size is 1 and for the tail after full packets.
        /// </summary>
        private void ApplyTransmitRatioWithTransparency_1(Vector3F position, float[] viewFactors,
            float[] transmitRatiosX1, float[] transmitRatiosX2, float[] transmitRatiosX3,
            float[] directionsX1, float[] directionsX2, float[] directionsX3,
            float[] distances, int start, int length)
        {
            var p1 = new Embree.Vector(position.X1, position.X2, position.X3);
            for (int i = start; i < length; i++)
            {
                var f = viewFactors[i];
                if (f <= MinAcceptedIlluminance || float.IsNaN(f))
                {
                    viewFactors[i] = 0;
                    continue;
                }

                var direction = new Embree.Vector(directionsX1[i], directionsX2[i], directionsX3[i]);
                var ray = new Ray(p1, direction);

                var fromNear = _surfacePositionOffset;
                // With distances the ray stops just short of its target; without them, as for sky
                // rays, it runs without bound.
                var toFar = distances != null ? distances[i] - _surfacePositionOffset : float.PositiveInfinity;
                var result = _scene.Intersects(ray, fromNear, toFar);


                uint oldGeomId = uint.MaxValue;
                uint geomId = result.instID;
                // Each round restarts the same ray just past the last hit, until Process reports a
                // miss or an opaque hit.
                while (Process(geomId, oldGeomId, ref viewFactors[i], ref transmitRatiosX1[i], ref transmitRatiosX2[i], ref transmitRatiosX3[i]))
                {
					fromNear = result.tfar + _surfacePositionOffset;
                    result = _scene.Intersects(ray, fromNear, toFar);
                    
                    if (oldGeomId != geomId )
                    {
                        oldGeomId = geomId;
                    }
                    else
                    {
                        oldGeomId = uint.MaxValue;
                    }
                    geomId = result.instID;
                }
            }
        }

        /// <summary>
        /// _packetSize, fixed by the static constructor, picks the packet path.
        /// </summary>
        private void ApplyTransmitRatioWithTransparency(Vector3F position, float[] viewFactors, float[] transmitRatiosX1, float[] transmitRatiosX2, float[] transmitRatiosX3,
            float[] directionsX1, float[] directionsX2, float[] directionsX3, float[] distances, ViewFactorRatioBuffers buffer, int length)
        {
            if (_packetSize == 16)
            {
                ApplyTransmitRatioWithTransparency_16(position, viewFactors, transmitRatiosX1, transmitRatiosX2, transmitRatiosX3,
                    directionsX1, directionsX2, directionsX3, distances, buffer.Activity16, length, buffer);
            }
            else if (_packetSize == 8)
            {
                ApplyTransmitRatioWithTransparency_8(position, viewFactors, transmitRatiosX1, transmitRatiosX2, transmitRatiosX3,
                    directionsX1, directionsX2, directionsX3, distances, buffer.Activity8, length, buffer);
            }
            else if (_packetSize == 4)
            {
                ApplyTransmitRatioWithTransparency_4(position, viewFactors, transmitRatiosX1, transmitRatiosX2, transmitRatiosX3,
                    directionsX1, directionsX2, directionsX3, distances, buffer.Activity4, length, buffer);
            }
            else
            {
                ApplyTransmitRatioWithTransparency_1(position, viewFactors, transmitRatiosX1, transmitRatiosX2, transmitRatiosX3,
                    directionsX1, directionsX2, directionsX3, distances, 0, length);
            }
        }



        /// <summary>
        /// Single-ray occlusion pass for elements start up to length: zeroes negligible or NaN
        /// factors without casting a ray, and zeroes those whose ray is blocked before its target
        /// (or at all when distances is null).
        /// </summary>
        private void ApplyTransmitRatioWithoutTransparency_1(Vector3F position, float[] viewFactors, float[] directionsX1, float[] directionsX2, float[] directionsX3, float[] distances, int start, int length)
        {
            var p1 = new Embree.Vector(position.X1, position.X2, position.X3);

            for (int i = start; i < length; i++)
            {
                var f = viewFactors[i];
                if (f <= MinAcceptedIlluminance || float.IsNaN(f))
                {
                    viewFactors[i] = 0;
                    continue;
                }
                var direction = new Embree.Vector(directionsX1[i], directionsX2[i], directionsX3[i]);
                var ray = new Ray(p1, direction);

                var occluded = _scene.Occludes(ray, _surfacePositionOffset, distances == null ? float.PositiveInfinity : distances[i] - _surfacePositionOffset);

                if (occluded)
                {
                    viewFactors[i] = 0;
                }
            }
        }

        /// <summary>
        /// Packet form of the occlusion pass with 4 lanes. Occludes4 writes its answer back into
        /// activity, and each lane left true there is treated as blocked and zeroed; packets with
        /// no active lane are skipped, and a partial tail goes to the single-ray path.
        /// </summary>
        private void ApplyTransmitRatioWithoutTransparency_4(Vector3F position, float[] viewFactors, float[] directionsX1, float[] directionsX2, float[] directionsX3, float[] distances, int length, bool[] activity)
        {
            var p1 = new Embree.Vector(position.X1, position.X2, position.X3);
            bool b = false;
            for (int i = 0; i < length; i++)
            {
                int j = i % 4;
                float f = viewFactors[i];
                if (f <= MinAcceptedIlluminance || float.IsNaN(f))
                {
                    activity[j] = false;
                    viewFactors[i] = 0f;
                }
                else
                {
                    activity[j] = true;
                    b = true;
                }

                if (j == 3 & b)
                {
                    // i - 3 is the first element of the packet, matching lane 0.
                    _scene.Occludes4(p1, directionsX1, directionsX2, directionsX3, _surfacePositionOffset, distances, i - 3, activity);

                    for (int k = 0; k < activity.Length; k++)
                    {
                        if (activity[k])
                        {
                            viewFactors[i - 3 + k] = 0f;
                        }
                    }

                    b = false;
                }
            }

            if ((length % 4) != 0 & b)
            {
                ApplyTransmitRatioWithoutTransparency_1(position, viewFactors, directionsX1, directionsX2, directionsX3, distances, (length / 4) * 4, length);
            }
        }

        /// <summary>
        /// Same as the 4-lane occlusion pass, with lanes of 8.
        /// </summary>
        private void ApplyTransmitRatioWithoutTransparency_8(Vector3F position, float[] viewFactors, float[] directionsX1, float[] directionsX2, float[] directionsX3, float[] distances, int length, bool[] activity)
        {
            var p1 = new Embree.Vector(position.X1, position.X2, position.X3);
            bool b = false;
            for (int i = 0; i < length; i++)
            {
                int j = i % 8;
                float f = viewFactors[i];
                if (f <= MinAcceptedIlluminance || float.IsNaN(f))
                {
                    activity[j] = false;
                    viewFactors[i] = 0;
                }
                else
                {
                    activity[j] = true;
                    b = true;
                }

                if (j == 7 & b)
                {
                    _scene.Occludes8(p1, directionsX1, directionsX2, directionsX3, _surfacePositionOffset, distances, i - 7, activity);

                    for (int k = 0; k < activity.Length; k++)
                    {
                        if (activity[k])
                        {
                            viewFactors[i - 7 + k] = 0f;
                        }
                    }

                    b = false;
                }
            }

            if ((length % 8) != 0 & b)
            {
                ApplyTransmitRatioWithoutTransparency_1(position, viewFactors, directionsX1, directionsX2, directionsX3, distances, (length / 8) * 8, length);
            }
        }

        /// <summary>
        /// Same as the 4-lane occlusion pass, with lanes of 16.
        /// </summary>
        private void ApplyTransmitRatioWithoutTransparency_16(Vector3F position, float[] viewFactors, float[] directionsX1, float[] directionsX2, float[] directionsX3, float[] distances, int length, bool[] activity)
        {
            var p1 = new Embree.Vector(position.X1, position.X2, position.X3);
            bool b = false;
            for (int i = 0; i < length; i++)
            {
                int j = i % 16;
                float f = viewFactors[i];
                if (f <= MinAcceptedIlluminance || float.IsNaN(f))
                {
                    activity[j] = false;
                    viewFactors[i] = 0;
                }
                else
                {
                    activity[j] = true;
                    b = true;
                }

                if (j == 15 & b)
                {
                    _scene.Occludes16(p1, directionsX1, directionsX2, directionsX3, _surfacePositionOffset, distances, i - 15, activity);
                    _device.CheckLastError();

                    for (int k = 0; k < activity.Length; k++)
                    {
                        if (activity[k])
                        {
                            viewFactors[i - 15 + k] = 0f;
                        }
                    }

                    b = false;
                }
            }

            if ((length % 16) != 0 & b)
            {
                ApplyTransmitRatioWithoutTransparency_1(position, viewFactors, directionsX1, directionsX2, directionsX3, distances, (length / 16) * 16, length);
            }
        }




        /// <summary>
        /// _packetSize, fixed by the static constructor, picks the packet path.
        /// </summary>
        private void ApplyTransmitRatioWithoutTransparency(Vector3F position, float[] viewFactors, float[] directionsX1, float[] directionsX2, float[] directionsX3, float[] distances, ViewFactorRatioBuffers buffer, int length)
        {
            if (_packetSize == 16)
            {
                ApplyTransmitRatioWithoutTransparency_16(position, viewFactors, directionsX1, directionsX2, directionsX3, distances, length, buffer.Activity16);
            }
            else if (_packetSize == 8)
            {
                ApplyTransmitRatioWithoutTransparency_8(position, viewFactors, directionsX1, directionsX2, directionsX3, distances, length, buffer.Activity8);
            }
            else if (_packetSize == 4)
            {
                ApplyTransmitRatioWithoutTransparency_4(position, viewFactors, directionsX1, directionsX2, directionsX3, distances, length, buffer.Activity4);
            }
            else
            {
                ApplyTransmitRatioWithoutTransparency_1(position, viewFactors, directionsX1, directionsX2, directionsX3, distances, 0, length);
            }
        }








        /// <summary>
        /// Appends to the given list every geometry of this radiosity that is not marked as
        /// non-reflecting with geometry, including geometry itself unless that pair is marked.
        /// </summary>
        public void AddCloseGeometries(IlluminatedGeometry geometry, List<IlluminatedGeometry> illuminatedGeometries)
        {
            // Nothing is marked, so every geometry qualifies.
            if (_cache.Count == 0)
            {
                illuminatedGeometries.AddRange(IlluminatedGeometries);
                return;
            }

            // The key is a struct reused for every lookup, with only Second changed each time.
            var key = new CacheKey
            {
                First = geometry
            };

            foreach (var ig in IlluminatedGeometries)
            {
                key.Second = ig;
                if (!_cache.ContainsKey(key))
                {
                    illuminatedGeometries.Add(ig);
                }
            }
        }

        /// <summary>
        /// Depth-first walk through openings into interior spaces, copying the current chain at
        /// each step. Every chain reached, including the starting one of just the first space, is
        /// added after its extensions, so shorter chains appear as well as the longer ones built
        /// from them.
        /// </summary>
        private static void GetRadiosityChains(Radiosity radiosity, List<List<Radiosity>> chains, List<Radiosity> currentChain)
        {
            if (radiosity.Openings.Count == 0)
            {
                return;
            }
            // Several openings of one space can lead to the same neighbour; that neighbour is
            // followed only once from here.
            var addedRadiosities = new HashSet<Radiosity>();
            foreach (var o in radiosity.Openings)
            {
                if (!addedRadiosities.Contains(o.OuterRadiosity))
                {
                    if (o.OuterRadiosity.IsExterior)
                    {
                        continue;
                    }
                    else if(currentChain.Contains(o.OuterRadiosity))
                    {
                        continue;
                    }
                    else
                    {
                        addedRadiosities.Add(o.OuterRadiosity);
						// Each branch gets its own copy, so sibling branches do not share one
						// list.
						var newList = new List<Radiosity>(currentChain);
						newList.Add(o.OuterRadiosity);
						GetRadiosityChains(o.OuterRadiosity, chains, newList);
                    }
                }
            }

            chains.Add(currentChain);
        }

        #endregion
        #endregion

        #region Cache
        /// <summary>
        /// Pair key whose equality ignores order, so (A, B) and (B, A) find the same cache entry.
        /// </summary>
        public struct CacheKey : IEquatable<CacheKey>
        {
            public IlluminatedGeometry First { get; set; }
            public IlluminatedGeometry Second { get; set; }

            public bool Equals(CacheKey other)
            {
                if (First == other.First && Second == other.Second)
                {
                    return true;
                }
                if (Second == other.First && First == other.Second)
                {
                    return true;
                }
                return false;
            }

            public override bool Equals(object obj)
            {
                return obj is CacheKey && Equals((CacheKey)obj);
            }

            public override int GetHashCode()
            {
                // Adding the two hashes gives the same value in either order, matching Equals;
                // both members must be set before the key is hashed.
                return First.GetHashCode() + Second.GetHashCode();
            }
        }

        /// <summary>
        /// Clears the old cache and then replaces it with a new empty one.
        /// </summary>
        public void InitCache()
        {
            ClearCache();
            _cache = new ConcurrentDictionary<CacheKey, IntersectedNodesResult>();
        }

        public void ClearCache()
        {
            _cache.Clear();
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Saves only the opening nodes, as references, and the scalar settings; geometries,
        /// openings, offset, context and sky model are not written.
        /// </summary>
        public void Serialize(ISerializationData data)
        {
            data.AddArray(OpeningNodes, "OpeningNodes", false, SerializationType.Reference);

            data.AddValueType(Tolerance, "Tolerance");
            data.AddValueType(Iterations, "Iterations");
            data.AddValueType(FinalReductionFactor, "FinalReductionFactor");
            data.AddValueType(IsExterior, "IsExterior");
            data.AddValueType(ComputationType, "ComputationType");
            data.AddValueType(HorizontalPolutionFactor, "HorizontalPolutionFactor");
            data.AddValueType(SlantPolutionFactor, "SlantPolutionFactor");
            data.AddValueType(VerticalPolutionFactor, "VerticalPolutionFactor");
        }

        /// <summary>
        /// Creates the instance with the private constructor and fills it from the saved values;
        /// geometries, openings and context are not restored here.
        /// </summary>
        public class Activator : IObjectActivator
        {
            public bool CanFillProperties => true;

            public object CreateObject(IDeserializationData data)
            {
                var radiosity = new Radiosity();
                return radiosity;
            }

            public void FillProperties(IDeserializationData data, object item)
            {
                var radiosity = item as Radiosity;

                radiosity._openingNodes = data.GetPropertyValue("OpeningNodes", default(List<IGeometryNode>));
                radiosity.Tolerance = data.GetPropertyValue("Tolerance", 0f);
                radiosity.Iterations = data.GetPropertyValue("Iterations", 0u);
                // NaN when the value is missing, not the -1 a constructed instance starts with.
                radiosity.FinalReductionFactor = data.GetPropertyValue("FinalReductionFactor", float.NaN);
                radiosity.IsExterior = data.GetPropertyValue("IsExterior", false);
                // Compound when missing, so both artificial and daylight bits are set.
                radiosity.ComputationType = data.GetPropertyValue("ComputationType", ComputationTypeEnum.Compound);
                radiosity.VerticalPolutionFactor = data.GetPropertyValue("VerticalPolutionFactor", 1f);
                radiosity.SlantPolutionFactor = data.GetPropertyValue("SlantPolutionFactor", 1f);
                radiosity.HorizontalPolutionFactor = data.GetPropertyValue("HorizontalPolutionFactor", 1f);

                // The private constructor leaves these lists null, so they are created here when
                // the saved data did not supply them.
                if (radiosity._openings == null)
                {
                    radiosity._openings = new List<OpeningSide>();
                }

                if (radiosity._openingNodes == null)
                {
                    radiosity._openingNodes = new List<IGeometryNode>();
                }
            }
        }
        #endregion            
    }
}
