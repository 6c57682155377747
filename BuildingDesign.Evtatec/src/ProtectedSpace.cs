/*
 * Describes a surface of revolution about the vertical axis, built from the same inputs as
 * ObservedValue's protection test: a height, rolling sphere radius, advance time, EasatNode height
 * and reduction flag. Parameter u is the angle from 0 to 2π, and v runs from 0 at full height to 1
 * at the top, where samples collapse onto a single apex. Positions turns each (u, v) pair into a
 * point using Helper.GetProtectionRadius. Normals, bounding-box growth and meshing all build on
 * Positions, while intersection and containment queries report no hits.
 */
using System;
using System.Collections.Generic;


using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Containments;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using D3 = LorsaRa.Math.LinearAlgebra.Geometry.D3;

namespace BuildingDesign.Evtatec
{
    public class ProtectedSpace : Geometry<Vector3>, IParametricSurface<Vector3>
    {
        #region Intersectable

        /// <summary>
        /// Intersection helper whose queries add no intersection points and return false for every
        /// hit or containment test.
        /// </summary>
        public class Intersectable : IIntersectable<Vector3>
        {
            #region IIntersectable<Vector3> Members

            public bool CurveContains(Vector3 point, double tolerance)
            {
                throw new NotImplementedException();
            }

            public void IntersectionPoints(List<PointIntersection<Vector3>> buffer, Vector3 lineStart, Vector3 lineDirection, LineTypes lineType, double tolerance)
            {
            }


            public bool Intersects(Vector3 point, double tolerance)
            {
                return false;
            }


            public bool Intersects(Vector3 lineStart, Vector3 lineDirection, LineTypes lineType, double tolerance)
            {
                return false;
            }


            public bool SolidContains(Vector3 point, double tolerance)
            {
                return false;
            }


            public bool SurfaceContains(Vector3 point, double tolerance)
            {
                throw new NotImplementedException();
            }


            #endregion

        }
        #endregion

        /// <summary>
        /// The five parameters are fixed at construction. Together they determine every position
        /// Positions produces, and they are exactly what FillGeometryHashCode hashes.
        /// </summary>
        private bool _reducedRadius;
        private double _height;
        private double _rollingSphereRadius;
        private double _advanceTime;
        private double _easatHeight;

        public ProtectedSpace(double height, double rollingSphereRadius, double advanceTime, double easatHeight, bool reducedRadius)
        {
            _height = height;
            _rollingSphereRadius = rollingSphereRadius;
            _advanceTime = advanceTime;
            _easatHeight = easatHeight;
            _reducedRadius = reducedRadius;
        }

        /// <summary>
        /// Both parameter ranges are shared by every instance and include their end values.
        /// </summary>
        static ProtectedSpace()
        {
            _vInterval = new DoubleInterval(0, true, 1, true);
            _uInterval = new DoubleInterval(0, true, (2.0 * System.Math.PI), true);
        }

        #region Implementation of IParametricSurface<Vector3>

        public bool UClosed
        {
            get { return true; }
        }
        public IInterval<double> UInterval
        {
            get { return _uInterval; }
        }
        public bool VBeginGrouped
        {
            get { return false; }
        }
        /// <summary>
        /// At v = 1 the height is zero, which Positions maps to one apex point for every u. The v =
        /// 0 end is a full ring.
        /// </summary>
        public bool VEndGrouped
        {
            get { return true; }
        }

        public IInterval<double> VInterval
        {
            get
            {
                return _vInterval;
            }
        }

        /// <summary>
        /// Rows along v: one per step of height, plus one, and never fewer than five. Height 20
        /// with step 2 gives ceil(10) + 1 = 11; height 3 with step 2 gives 3, which is raised to 5.
        /// </summary>
        public int VCount(double step, bool forceSplit)
        {
            var count = Convert.ToInt32(System.Math.Ceiling(_height / step)) + 1;
            if (count < 5)
            {
                count = 5;
            }
            return count;
        }

        /// <summary>
        /// A fixed 36 samples around the axis, whatever the step.
        /// </summary>
        public int UCount(double step, bool forceSplit)
        {
            return 36;
        }
        /// <summary>
        /// Each normal is the unit vector from the local origin to the matching position. Only
        /// entries appended by this call are normalized, so earlier list contents are kept.
        /// </summary>
        public void Normals(bool transform, Vector2[] uvs, IList<Vector3> normals)
        {
            var initialCount = normals.Count;

            Positions(transform, uvs, normals);

            for (int i = initialCount; i < normals.Count; i++)
            {
                normals[i] = normals[i].Normalized;
            }
        }

        /// <summary>
        /// Depth below the top is _height * (1 - v). With _height 20, v = 0.25 gives 15, placed at
        /// y = _easatHeight - 15 on a circle whose radius comes from Helper.GetProtectionRadius.
        /// Depths below 2 collapse to the apex (0, _easatHeight, 0), so the tip is a single point
        /// rather than a small ring.
        /// </summary>
        public void Positions(bool transform, Vector2[] uvs, IList<Vector3> positions)
        {
            foreach (Vector2 uv in uvs)
            {
                var realHeight = _height * (1 - uv.X2);
                if (realHeight < 2)
                {
                    positions.Add(new Vector3(0, _easatHeight, 0));
                }
                else
                {
                    var projectedRadius = Helper.GetProtectionRadius(realHeight, _rollingSphereRadius, _advanceTime, _reducedRadius);
                    // u = 0 lies on +z and u = π/2 lies on +x.
                    var x = projectedRadius * System.Math.Sin(uv.X1);
                    var z = projectedRadius * System.Math.Cos(uv.X1);
                    var y = _easatHeight - realHeight;
                    positions.Add(new Vector3(x, y, z));
                }
                
            }
        }

        /// <summary>
        /// Texture coordinates are the raw (u, v) pairs, so u spans 0 to 2π rather than 0 to 1.
        /// </summary>
        public void TextureCoordinates(Vector2[] uvs, IList<Vector2> textureCoordinates)
        {
            foreach (Vector2 uv in uvs)
            {
                textureCoordinates.Add(uv);
            }
        }

        #endregion

        #region PrivateVariables
        static readonly IInterval<double> _vInterval;
        static readonly IInterval<double> _uInterval;
        #endregion

        #region Implementation of IGeometry<Vector3>

        public override int Dimension
        {
            get
            {
                return 3;
            }
        }
        public override bool IsTransformable
        {
            get
            {
                return false;
            }
        }
        public override string Name
        {
            get
            {
                return string.Empty;
            }
        }

        #endregion

        #region Implementación de IGeometry

        

        public override bool Equals(IGeometry other, Tolerances tolerances)
        {
            throw new NotImplementedException();
        }


        public override void Serialize(ISerializationData data)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region ISurface<Vector3> Members

        public bool IsValidSurface
        {
            get { return true; }
        }

        #endregion

        #region IBounded<Vector3> Members

        public IEnumerable<ICurve<Vector3>> Border
        {
            get { return null; }
        }


        public bool HasBorder
        {
            get { return false; }
        }

        #endregion

        #region ISurface<Vector3> Members

        public Vector3 ClosestPointTo(Vector3 point)
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// No point is reported as lying on the surface.
        /// </summary>
        public bool Contains(Vector3 point, double tolerance)
        {
            return false;
        }


        public void Flip()
        {
        }

        #endregion

        #region IMeshable<ISurfaceMeshParameters<Vector3>,Vector3> Members

        /// <summary>
        /// Meshing is handed to the mesher carried in the parameters, which receives this surface.
        /// </summary>
        public void Mesh(IMesh<Vector3> mesh, ISurfaceMeshParameters<Vector3> parameters)
        {
            parameters.SurfaceMesher.Mesh(this, mesh, parameters);
        }

        #endregion

        #region Métodos Protegidos

        public override void AddSnapData(SnapData<Vector3> snapData)
        {
        }


        /// <summary>
        /// The box is grown from the few sample positions returned by GetBoundingPoints, not from
        /// the whole surface, each passed through the given transformation.
        /// </summary>
        public override void GrowBoundingBox(ref Vector3 minCorner, ref Vector3 maxCorner, ITransformation<Vector3, double> transformation)
        {
            D3.Helper.Grow(GetBoundingPoints(), ref minCorner, ref maxCorner, transformation);
        }


        /// <summary>
        /// Bytes of all five parameters are appended in a fixed order, so spaces built with equal
        /// values produce equal hash input.
        /// </summary>
        public override void FillGeometryHashCode(GeometryValueHash hash)
        {
            hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_reducedRadius));
            hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_height));
            hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_rollingSphereRadius));
            hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_advanceTime));
            hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_easatHeight));
        }



        #endregion
        protected override void DoTransform(ITransformation<Vector3, double> transformation)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Each call returns a new helper.
        /// </summary>
        public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation)
        {
            return new Intersectable();
        }

        /// <summary>
        /// Samples the v = 0 ring, where depth is greatest, at the four quarter angles and again at
        /// 2π (the same point as 0), plus the apex at u = 0, v = 1.
        /// </summary>
        private Vector3[] GetBoundingPoints()
        {
            var result = new List<Vector3>();
            var uvs = new Vector2[]
            {
                new Vector2(0, 0),
                new Vector2(System.Math.PI/2, 0),
                new Vector2(System.Math.PI, 0),
                new Vector2(System.Math.PI*3/2, 0),
                new Vector2(System.Math.PI*2, 0),
                new Vector2(0, 1),
            };

            Positions(true, uvs, result);

            return result.ToArray();
        }
    }
}
