/*
 * Holds the small nested types of the radiosity solver: flag values that pick what is computed,
 * the three outcomes of a visibility trace, a geometry index span, and one block of scratch arrays
 * for view-factor work. ViewFactorRatioBuffers rents eight float arrays from its
 * IntersectionsContext when it is built. EnsureSize grows all eight together when a larger
 * geometry or opening surface comes along, and Clear hands them back to that context's pool. Its
 * fixed lane arrays hold the per-ray state of Embree packets of up to 16 rays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using Embree;

namespace LorsaRa.Lighting.Radiosity
{
    partial class Radiosity
    {
        /// <summary>
        /// Single-bit values can be combined; a combined value is matched bit by bit with the &amp;
        /// tests in Radiosity.ComputeDaylight and ComputeArtificial.
        /// </summary>
        [Flags]
        public enum ComputationTypeEnum
        {
            None = 0,
            Artificial = 1,
            // A radiosity that receives light from outside through openings: the daylight one.
            LightReceiving = Daylight,
            // The computation kinds that the plugins' observed values ask for (IsCompatible); the
            // daylight factor on floors and windows and the daylight ratios come from the daylight one.
            Floor = Daylight,
            Window = Daylight,
            RT = Daylight,
            RG = Daylight,
            // Declared after its other names, as the value of a Flags enum is written (ToString)
            // under the last of them: projects keep naming it Daylight.
            Daylight = 16,
            /// <summary>
            /// 17 is Artificial (1) plus Daylight (16), so a radiosity set to Compound passes both
            /// the artificial-light and the daylight bit tests.
            /// </summary>
            Compound = 17,
            Iso = 8192,
            Insolation = 16384,
            RadiosityUsingDeviceCoords = 32768,
            PhotonMapping = 65536,
            PhotonMappingWithCaching = 131072,
        }

        /// <summary>
        /// The result of tracing between two points: the path is clear, the path crosses only
        /// instances listed as transparent so a per-channel transmit ratio applies, or the path is
        /// blocked and contributes nothing.
        /// </summary>
        public enum IntersectedNodesResult : byte
        {
            NoIntersection,
            TransparentNodesIntersected,
            OpaqueNodesIntersected
        }

        /// <summary>
        /// FacingDown and FacingUp are separate bits, so a value of 3 means both are set.
        /// </summary>
        [Flags]
        private enum SkipType
        {
            None = 0,
            FacingDown = 1,
            FacingUp = 2,
        }

        /// <summary>
        /// Pairs a geometry with two integer bounds that cannot change after construction; nothing
        /// here checks that From is at most To or that either bound lies inside the geometry.
        /// </summary>
        public class RangeItem
        {
            public RangeItem(IlluminatedGeometry geometry, int from, int to)
            {
                Geometry = geometry;
                From = from;
                To = to;
            }

            public IlluminatedGeometry Geometry { get; private set; }
            public int From { get; private set; }
            public int To { get; private set; }
        }


        /// <summary>
        /// Scratch arrays for one source point against many targets (surface elements or opening
        /// samples), indexed by target: direction components, distances, two cosines and the
        /// resulting view factor. Each call overwrites them, so results must be read before the
        /// same context computes again.
        /// </summary>
        public class ViewFactorRatioBuffers
        {
            private IntersectionsContext _context;
            private float[] _viewFactors;
            private float[] _directionsX1;

            private float[] _directionsX2;

            private float[] _directionsX3;

            private float[] _distancesSquared;

            private float[] _distances;

            private float[] _dotProductsA;
            private float[] _dotProductsB;


            /// <summary>
            /// Lane masks for ray packets of 16, 8 and 4: a lane set to false is skipped by the
            /// packet query, and the occlusion queries write their per-lane answer back into the
            /// same array.
            /// </summary>
            public bool[] Activity16 { get; } = new bool[16];
            public bool[] Activity8 { get; } = new bool[8];
            public bool[] Activity4 { get; } = new bool[4];
            /// <summary>
            /// Emptied by Clear along with the arrays being returned.
            /// </summary>
            public List<OpeningSide> OpeningsBuffer { get; } = new List<OpeningSide>();

            /// <summary>
            /// Every array is rented at no less than size, so a later EnsureSize only has to act
            /// when a target set is larger than this.
            /// </summary>
            public ViewFactorRatioBuffers(IntersectionsContext context, int size)
            {
                _context = context;
                ViewFactors = context.RentFloatArray(size);
                DirectionsX1 = context.RentFloatArray(size);
                DirectionsX2 = context.RentFloatArray(size);
                DirectionsX3 = context.RentFloatArray(size);

                DistancesSquared = context.RentFloatArray(size);
                Distances = context.RentFloatArray(size);
                DotProductsA = context.RentFloatArray(size);
                DotProductsB = context.RentFloatArray(size);
            }

            /// <summary>
            /// Per-lane state of a transparency packet trace: the instance hit, the instance hit
            /// before it, where the next segment starts and where the last hit lay. Sixteen entries
            /// fit the largest packet, so the 8- and 4-ray paths use only a prefix.
            /// </summary>
            public uint[] GeomIds { get; } = new uint[16];
            public uint[] PreviousGeomIds { get; } = new uint[16];
            public float[] TNear { get; } = new float[16];
            public float[] TFar { get; } = new float[16];



            public float[] ViewFactors
            {
                get => _viewFactors;
                private set => _viewFactors = value;
            }

            public float[] DirectionsX1
            {
                get => _directionsX1;
                private set => _directionsX1 = value;
            }

            public float[] DirectionsX2
            {
                get => _directionsX2;
                private set => _directionsX2 = value;
            }

            public float[] DirectionsX3
            {
                get => _directionsX3;
                private set => _directionsX3 = value;
            }

            public float[] DistancesSquared
            {
                get => _distancesSquared;
                private set => _distancesSquared = value;
            }

            public float[] Distances
            {
                get => _distances;
                private set => _distances = value;
            }

            public float[] DotProductsA
            {
                get => _dotProductsA;
                private set => _dotProductsA = value;
            }

            public float[] DotProductsB
            {
                get => _dotProductsB;
                private set => _dotProductsB = value;
            }

            /// <summary>
            /// Gives all eight arrays back to the context pool and then drops the references, so
            /// this object no longer reaches arrays that a later RentFloatArray may give to other
            /// code. The buffers must not be used after this, since EnsureSize reads
            /// ViewFactors.Length.
            /// </summary>
            public void Clear()
            {
                _context.Recycle(ViewFactors);
                _context.Recycle(DirectionsX1);
                _context.Recycle(DirectionsX2);
                _context.Recycle(DirectionsX3);
                _context.Recycle(DistancesSquared);
                _context.Recycle(Distances);
                _context.Recycle(DotProductsA);
                _context.Recycle(DotProductsB);
                OpeningsBuffer.Clear();

                ViewFactors = null;
                DirectionsX1 = null;
                DirectionsX2 = null;
                DirectionsX3 = null;
                DistancesSquared = null;
                Distances = null;
                DotProductsA = null;
                DotProductsB = null;
            }

            /// <summary>
            /// Only ViewFactors is checked, which holds because all eight arrays start at the same
            /// size and are always resized together.
            /// </summary>
            public void EnsureSize(int arrayLength)
            {
                if (ViewFactors.Length >= arrayLength) return;

                // Array.Resize makes a new array and copies the old contents, so for example 100
                // elements grown to 150 keep their first 100 values; the replaced arrays are not
                // handed back to the pool, the new ones are on Clear.
                Array.Resize(ref _viewFactors, arrayLength);
                Array.Resize(ref _directionsX1, arrayLength);
                Array.Resize(ref _directionsX2, arrayLength);
                Array.Resize(ref _directionsX3, arrayLength);
                Array.Resize(ref _distancesSquared, arrayLength);
                Array.Resize(ref _distances, arrayLength);
                Array.Resize(ref _dotProductsA, arrayLength);
                Array.Resize(ref _dotProductsB, arrayLength);
            }
        }
    }
}
