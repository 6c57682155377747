/*
 * HeightMap holds a flat outline (BoundaryPoints), extra interior points (InnerPoints) and a
 * Height, and turns them into a solid in Mesh. Mesh Delaunay-triangulates the points into a floor,
 * copies the floor up by Height along the second axis as a top, and joins the two with one quad
 * per outer edge. Edits to either point list, or a new Height, clear the cached PolygonMesh and
 * raise a mesh-changed notice, so the next read rebuilds it through D3Helper.ToPolygons. Snapping,
 * Border and Intersection all read that cached mesh. Serialize writes the two lists and the
 * height, and Activator reads them back under the same names into the private constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.XML;
using LorsaRa.Math;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using BuildingDesign.Properties;
using CommonHelper = LorsaRa.Common.Helper;
using CollectionsHelper = LorsaRa.Common.Collections.Helper;
using LinearAlgebraHelper = LorsaRa.Math.LinearAlgebra.Helper;
using PropertyHelper = LorsaRa.Common.PropertyDefinitions.Helper;
using D3Helper = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper;

namespace BuildingDesign
{
    /// <summary>
    /// HeightMap represents a closed planar surface that can be (unevenly) extruded upwards.
    /// </summary>
    public class HeightMap : Geometry<Vector3>, ISolid, IGeometryWithSurfaceBorder
    {
        #region Static properties
        /// <summary>
        /// Property descriptors for the two point lists and the height, exposed through
        /// AvailableProperties.
        /// </summary>
        public static readonly IProperty InnerPointsProperty;
        public static readonly IProperty BoundaryPointsProperty;
        public static readonly IProperty HeightProperty;

        /// <summary>
        /// Registers each property under the same name the setters and serializer use; only Height
        /// is tagged with metres as its quality.
        /// </summary>
        static HeightMap()
        {
            BoundaryPointsProperty = PropertyHelper.PropertyOf<HeightMap>("BoundaryPoints", false, true, new ResourceValue<string>("BoundaryPoints"));
            InnerPointsProperty = PropertyHelper.PropertyOf<HeightMap>("InnerPoints", false, true, new ResourceValue<string>("InnerPoints"));
            HeightProperty = PropertyHelper.PropertyOf<HeightMap>("Height", true, false, new ResourceValue<string>("Height"));
            Metadata.Quality[HeightProperty.Metadata] = SI.Base.Meter;
        }

        #endregion

        #region Member fields

        /// <summary>
        /// Lazily built mesh of this geometry; stays null until PolygonMesh is read and is reset to
        /// null by InvalidateCachedValues.
        /// </summary>
        private PolygonMesh _polygonMesh;
        private double _height;

        #endregion

        #region Constructors

        /// <summary>
        /// Starts with empty point lists and zero height, which leaves IsValidSurface and
        /// IsValidSolid false until at least three boundary points are added.
        /// </summary>
        public HeightMap()
            : this(new NotifyChangeList<Vector3>(false),
                   new NotifyChangeList<Vector3>(false),
                   0)
        {
        }

        /// <summary>
        /// Shared by the public constructor and Activator; subscribing to both lists routes their
        /// change events into OnSubChanged, which drops the cached mesh.
        /// </summary>
        private HeightMap(NotifyChangeList<Vector3> boundaryPoints, NotifyChangeList<Vector3> innerPoints, double height)
        {
            this.BoundaryPoints = boundaryPoints;
            this.InnerPoints = innerPoints;
            _height = height;

            RegisterSubChanged(true, this.BoundaryPoints, "BoundaryPoints");
            RegisterSubChanged(true, this.InnerPoints, "InnerPoints");
        }

        #endregion

        #region Properties
        
        public override int Dimension
        {
            get { return 3; }
        }

        public override string Name
        {
            get { return Resources.UnevenlyExtrudedGeometry; }
        }

        public override bool IsTransformable
        {
            get { return true; }
        }

        public NotifyChangeList<Vector3> BoundaryPoints { get; private set; }

        public NotifyChangeList<Vector3> InnerPoints { get; private set; }


        public double Height
        {
            get { return _height; }
            // SetValue only raises a change when the value differs, and the "Height" name is what
            // DoOnPropertyChanged matches to rebuild the mesh.
            set { SetValue("Height", _height != value, value, ref _height); }
        }

        public bool IsValidSolid
        {
            // Needs a closed outline of three or more boundary points and a strictly positive
            // height; a flat map with Height 0 is a surface but not a solid.
            get { return IsValidSurface && Height > 0; }
        }

        public bool HasBorder
        {
            get { return BoundaryPoints.Count > 2; }
        }

        public override IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                return base.AvailableProperties.Concat(new[] { BoundaryPointsProperty, InnerPointsProperty, HeightProperty });
            }
        }

        IEnumerable<ISurface<Vector3>> IGeometryWithSurfaceBorder.Border
        {
            // Exposes the whole cached mesh, floor, top and walls, as one surface.
            get { return new[] { PolygonMesh }; }
        }

        #endregion

        #region Public methods

        public override void AddSnapData(SnapData<Vector3> snapData)
        {
            var polygonMesh = PolygonMesh;
            // Uses the triangulated mesh when it has faces; otherwise falls back to the raw
            // points, for example while fewer than three boundary points exist.
            if (polygonMesh != null && polygonMesh.ChildrenCount != 0)
            {
                polygonMesh.AddSnapData(snapData);
            }
            else
            {
                snapData.Corners.AddRange(BoundaryPoints);
                snapData.Corners.AddRange(InnerPoints);
                // Adds edges only between consecutive boundary points, so four points give three
                // edges and the last point is not joined back to the first.
                for (int i = 1; i < BoundaryPoints.Count; i++)
                {
                    snapData.Edges.Add(new PointTuple<Vector3>(BoundaryPoints[i - 1], BoundaryPoints[i]));
                }
            }
        }

        public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation)
        {
            // Builds a new polygon mesh on every call instead of reusing the cached, optimised
            // PolygonMesh.
            return D3Helper.ToPolygons(this, Project.Helper.SimpleMeshParameters).CreateIntersectable(transformation);
        }

        public override bool Equals(IGeometry other, Tolerances tolerances)
        {
            var p = other as HeightMap;
            if (p == null)
                return false;
            // Height and every point are compared with the same distance tolerance; lists of
            // different length or order count as different.
            if (!DoubleHelper.Equal(Height, p.Height, tolerances.DistanceTolerance))
                return false;
            return LinearAlgebraHelper.ListEquals(BoundaryPoints, p.BoundaryPoints, tolerances.DistanceTolerance) && LinearAlgebraHelper.ListEquals(InnerPoints, p.InnerPoints, tolerances.DistanceTolerance);
        }

        public override void FillGeometryHashCode(GeometryValueHash hash)
        {
            // Point bytes go in list order and the height last, so reordering the points changes
            // the hash.
            for (int i = 0; i < BoundaryPoints.Count; i++)
            {
                BoundaryPoints[i].AddBytes(hash.ValueHashCodes);
            }
            for (int i = 0; i < InnerPoints.Count; i++)
            {
                InnerPoints[i].AddBytes(hash.ValueHashCodes);
            }
            BitConverter.GetBytes(Height).CopyTo(hash.ValueHashCodes);
        }

        public override void GrowBoundingBox(ref Vector3 minCorner, ref Vector3 maxCorner, ITransformation<Vector3, double> transformation)
        {
            D3Helper.Grow(BoundaryPoints, ref minCorner, ref maxCorner, transformation);
            D3Helper.Grow(InnerPoints, ref minCorner, ref maxCorner, transformation);
            // The height is transformed as a direction, without translation, and added to the max
            // corner only; points spanning y 0 to 2 with Height 3 give a max y of 5.
            var p = new Vector3(0, Height, 0);
            if (transformation != null)
                transformation.TransformVector(ref p);
            maxCorner = maxCorner + p;
        }

        public override void Serialize(ISerializationData data)
        {
            // These keys must match the names read back in Activator.CreateObject.
            data.AddArray(BoundaryPoints, "BoundaryPoints");
            data.AddArray(InnerPoints, "InnerPoints");
            data.AddValueType(Height, "Height");
        }

        public PlaneIntersection Intersection(Vector3 normal, double d, double tolerance)
        {
            return this.PolygonMesh.Intersection(normal, d, tolerance);
        }

        public void Flip()
        {
            
        }

        public void Mesh(IMesh<Vector3> mesh, ISurfaceMeshParameters<Vector3> parameters)
        {
            // Surface meshes take the surface channels; any other mesh needs curve parameters, and
            // the cast throws if parameters is not ICurveMeshParameters.
            var targetGeometry = mesh is ISurface<Vector3> ? parameters.RequiredSurfaceChannels : ((ICurveMeshParameters<Vector3>)parameters).RequiredCurveChannels;
            var vertices = new Vector3[3];

            var delauanyTrinagulation = new DelaunayTriangulation();
            // Boundary points are added first, so they occupy the lowest indices that
            // BoundaryIndexes then marks as the outline.
            delauanyTrinagulation.Points.Add(BoundaryPoints);
            delauanyTrinagulation.Points.Add(InnerPoints);
            delauanyTrinagulation.BoundaryIndexes.AddRange(CollectionsHelper.GenerateIndices(0, BoundaryPoints.Count - 1));
            var triangles = new List<IndexTriangle>();
            delauanyTrinagulation.Triangulate(triangles, 1, 0);

            // Heights at or below this value are treated as flat: only the floor is meshed, facing
            // the other way.
            var eps = 0.0001;
            var hashset = new HashSet<IndexLine>();
            var lines = new IndexLine[3];
            foreach (var t in triangles)
            {
                vertices[0] = delauanyTrinagulation.Points[t.Index1];
                vertices[1] = delauanyTrinagulation.Points[t.Index2];
                vertices[2] = delauanyTrinagulation.Points[t.Index3];

                var normal = Plane.NormalFromPoints(vertices[0], vertices[1], vertices[2]);
                // Swapping the first and third vertex reverses a triangle's winding; an extruded
                // floor is turned so its normal's second component is not positive, a flat one so
                // it is not negative.
                if (Height > eps)
	            {
                    if (normal.X2 > 0)
                    {
                        CommonHelper.Swap(ref vertices[0], ref vertices[2]);
                    }
	            }
                else
	            {
                    if (normal.X2 < 0)
                    {
                        CommonHelper.Swap(ref vertices[0], ref vertices[2]);
                    }
	            }
                SimpleMesher.MeshPolygon(vertices, MatrixD3.Identity, mesh, targetGeometry);

                // Each edge is toggled in the set in either direction, so edges shared by two
                // triangles cancel; triangles (0,1,2) and (0,2,3) leave 0-1, 1-2, 2-3 and 3-0, the
                // outer perimeter.
                lines[0].Index1 = t.Index1;
                lines[0].Index2 = t.Index2;
                lines[1].Index1 = t.Index2;
                lines[1].Index2 = t.Index3;
                lines[2].Index1 = t.Index3;
                lines[2].Index2 = t.Index1;
                foreach (var line in lines)
                {
                    if (hashset.Contains(line))
                        hashset.Remove(line);
                    else
                    {
                        var reversedLine = new IndexLine(line.Index2, line.Index1);
                        if (hashset.Contains(reversedLine))
                            hashset.Remove(reversedLine);
                        else
                            hashset.Add(line);
                    }
                }
            }

            // An empty set means no triangles were produced; only a two-point outline going into a
            // PolylineMesh is then meshed, as a single line, and no top or walls are built.
            if (hashset.Count == 0)
            {
                if (mesh is PolylineMesh && BoundaryPoints.Count == 2)
                {
                    var l = new Line(BoundaryPoints[0], BoundaryPoints[1]);
                    l.Mesh(mesh, (ICurveMeshParameters<Vector3>)parameters);
                }

                return;
            }
            if (Height > eps)
            {
                // Offset that lifts floor points to the top; reading Index3 before Index2 reverses
                // the floor's winding before the normal check settles it.
                var t = new Vector3(0, Height, 0);
                foreach (var triangle in triangles)
                {
                    vertices[0] = delauanyTrinagulation.Points[triangle.Index1] + t;
                    vertices[1] = delauanyTrinagulation.Points[triangle.Index3] + t;
                    vertices[2] = delauanyTrinagulation.Points[triangle.Index2] + t;
                    var normal = Plane.NormalFromPoints(vertices[0], vertices[1], vertices[2]);
                    if(normal.X2 < 0 )
                    {
                        CommonHelper.Swap(ref vertices[0], ref vertices[2]);
                    }
                    SimpleMesher.MeshPolygon(vertices, MatrixD3.Identity, mesh, targetGeometry);
                }
                //Find edges used only once (perimeter)
                List<Vector3> perimeter = new List<Vector3>();
                // Chains the leftover edges into one ordered ring, starting from any edge and
                // repeatedly appending the far end of an edge that touches the chain's last point.
                var idLine = hashset.First();
                perimeter.Add(delauanyTrinagulation.Points[idLine.Index1]);
                perimeter.Add(delauanyTrinagulation.Points[idLine.Index2]);
                hashset.Remove(idLine);
                while (hashset.Count > 0)
                {
                    foreach (var line in hashset)
                    {
                        var first = delauanyTrinagulation.Points[line.Index1];
                        var second = delauanyTrinagulation.Points[line.Index2];
                        // Matching is by position within 1e-12, not by index, so coincident points
                        // at different indices still connect.
                        if (perimeter.Last().VectorEqual(first, 1E-12))
                        {
                            perimeter.Add(second);
                            idLine = line;
                            break;
                        }
                        if (perimeter.Last().VectorEqual(second, 1E-12))
                        {
                            perimeter.Add(first);
                            idLine = line;
                            break;
                        }
                    }
                    // When no remaining edge touches the chain's end, idLine still names an edge
                    // already removed, Remove returns false and the walk stops.
                    if (!hashset.Remove(idLine))
                        break;
                }
                // Fixes the ring's direction by Newell's normal so the wall quads get a consistent
                // winding.
                if(D3Helper.NewellsNormal(perimeter).X2 < 0)
                    perimeter.Reverse();
                // A closed walk ends on its starting point; dropping that copy lets the
                // wrap-around case below build the closing wall without a zero-length quad.
                if (perimeter[0].VectorEqual(perimeter.Last(), 1E-12))
                    perimeter.RemoveAt(perimeter.Count - 1);

                // One quad per ring edge: the two floor points, then the same points lifted by
                // Height in reverse order.
                for (int i = 0; i < perimeter.Count; i++)
                {
                    if (i == perimeter.Count - 1)
                        SimpleMesher.MeshPolygon(new[] { perimeter[i], perimeter[0], perimeter[0] + t, perimeter[i] + t }, MatrixD3.Identity, mesh, targetGeometry);
                    else
                        SimpleMesher.MeshPolygon(new[] { perimeter[i], perimeter[i + 1], perimeter[i + 1] + t, perimeter[i] + t }, MatrixD3.Identity, mesh, targetGeometry);
                }
            }
            var surfaceMesher = parameters.SurfaceMesher as UniformParametricSurfaceMesher;
            // With ForceSplit, every face already in the mesh is meshed again with these
            // parameters and the originals are then removed.
            if (surfaceMesher != null && surfaceMesher.ForceSplit)
            {
                var polygonMesh = mesh as PolygonMesh;
                if (polygonMesh != null)
                {
                    // Count is taken before re-meshing, so faces appended by the loop are not
                    // visited again.
                    int count = polygonMesh.ChildrenCount;
                    for (int i = 0; i < count; i++)
                    {
                        polygonMesh.CreateGeometry(i).Mesh(polygonMesh, parameters);
                    }
                    // Removing from the last index down keeps the lower indices of the remaining
                    // originals valid.
                    for (int i = count - 1; i >= 0; i--)
                    {
                        polygonMesh.RemoveChild(i);
                    }
                }
                else
                {
                    var triangleMesh = mesh as TriangleMesh;
                    if (triangleMesh != null)
                    {
                        int count = triangleMesh.ChildrenCount;
                        for (int i = 0; i < count; i++)
                        {
                            triangleMesh.CreateGeometry(i).Mesh(triangleMesh, parameters);
                        }
                        for (int i = count - 1; i >= 0; i--)
                        {
                            triangleMesh.RemoveChild(i);
                        }
                    }
                }
            }
        }

        #endregion

        #region Protected properties

        protected PolygonMesh PolygonMesh
        {
            get {
                // Built once on first read and reused until InvalidateCachedValues clears it; the
                // optimisation pass runs on each rebuild.
                if (_polygonMesh == null)
                {
                    _polygonMesh = D3Helper.ToPolygons(this, Project.Helper.SimpleMeshParameters);
                    _polygonMesh.Optimize(new SurfaceMeshOptimizationParameters(true, false, new Tolerances(0.0001, 0.001, 0), false));
                }
                return _polygonMesh;
            }
        }

        #endregion

        #region Public Properties
        
        public bool IsValidSurface
        {
            // Same rule as HasBorder: three or more boundary points.
            get { return BoundaryPoints.Count > 2; }
        }

        #endregion

        #region Protected methods

        public override void InvalidateCachedValues()
        {
            base.InvalidateCachedValues();
            // Dropping the cache makes the next PolygonMesh read rebuild from the current points
            // and height.
            _polygonMesh = null;
        }

        protected override object DoClone(object context)
        {
            HeightMap clone = base.DoClone(context) as HeightMap;
            // The clone gets new list instances and its own subscriptions, so later edits to the
            // clone's points reach the clone's handlers rather than the original's.
            clone.BoundaryPoints = new NotifyChangeList<Vector3>(BoundaryPoints, false);
            clone.InnerPoints = new NotifyChangeList<Vector3>(InnerPoints, false);
            clone.RegisterSubChanged(true, clone.BoundaryPoints, "BoundaryPoints");
            clone.RegisterSubChanged(true, clone.InnerPoints, "InnerPoints");
            return clone;
        }

        protected override void DoTransform(ITransformation<Vector3, double> transformation)
        {
            // Points are transformed in place; Height is left unchanged, so the extrusion stays
            // along the second axis.
            transformation.TransformPoints(BoundaryPoints);
            transformation.TransformPoints(InnerPoints);
        }

        protected override void OnSubChanged(object sender, EventArgs e, object data)
        {
            base.OnSubChanged(sender, e, data);
            // Only changes coming from the two point lists rebuild the mesh; other sub-changes
            // just go to the base handler.
            if (sender == this.BoundaryPoints || sender == this.InnerPoints)
            {
                InvalidateCachedValues();
                OnMeshChanged();
            }
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            // Height changes take the same path as point edits: clear the cache, then signal that
            // the mesh changed.
            if (propertyName == "Height")
            {
                InvalidateCachedValues();
                OnMeshChanged();
            }
        }

        #endregion

        #region Serialization

        public new class Activator : Geometry<Vector3>.Activator
        {
            public override object CreateObject(IDeserializationData data)
            {
                // Reads the keys written by Serialize; a missing height defaults to 0.
                NotifyChangeList<Vector3> boundaryPoints = data.GetPropertyValue<NotifyChangeList<Vector3>>("BoundaryPoints", null);
                NotifyChangeList<Vector3> innerPoints = data.GetPropertyValue<NotifyChangeList<Vector3>>("InnerPoints", null);
                double height = data.GetPropertyValue<double>("Height", 0);

                return new HeightMap(boundaryPoints, innerPoints, height);
            }

            /// <summary>
            /// Left empty because CreateObject already passes every stored value to the
            /// constructor.
            /// </summary>
            public override void FillProperties(IDeserializationData data, object item)
            {
            }
        }

        #endregion
    }
}
