/*
 * Generates the mesh for a roof built over a base polygon, with one editable record of slope
 * angle, horizontal offset and vertical offset per base edge. Mesh first resizes that list to the
 * edge count through UpdateEdgesData. CreateRoof then raises and offsets the edges into eave
 * segments, tilts one plane per segment, intersects neighbouring planes into hip lines, and
 * triangulates the resulting faces (plus a flat cap where the roof reaches MaxHeight). Those faces
 * go into a shared list of point arrays, which Mesh welds into indexed faces and closes by
 * chaining any unpaired edges. Most static helpers share the _tolerance field, and FillRoofParts
 * writes each face's top height back into the edge records.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.XML;
using LorsaRa.Math;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BuildingDesign.Roof
{
    public class PolygonRoof : Roof
    {
        /// <summary>
        /// Per-edge roof settings. The position in EdgesData ties an entry to the base edge with
        /// the same index in the polygon's segment order.
        /// </summary>
        public class EdgeData : NotifyPropertyChange, ISerializable
        {
            /// <summary>
            /// Deserialization writes the backing fields directly rather than going through the
            /// setters, so loading raises no change notifications. A value missing from the data
            /// becomes 0.0. For Angle this overrides the 45° set by the constructor, so an entry
            /// without a stored angle loads as a flat slope.
            /// </summary>
            public class Activator : IObjectActivator
            {
                public bool CanFillProperties
                {
                    get { return true; }
                }
                public object CreateObject(IDeserializationData data)
                {
                    return new EdgeData();
                }
                public void FillProperties(IDeserializationData data, object item)
                {
                    (item as EdgeData)._angle = data.GetPropertyValue<double>(nameof(Angle), 0.0);
                    (item as EdgeData)._horizontalOffset = data.GetPropertyValue<double>(nameof(HorizontalOffset), 0.0);
                    (item as EdgeData)._verticalOffset = data.GetPropertyValue<double>(nameof(VerticalOffset), 0.0);
                    (item as EdgeData)._height = data.GetPropertyValue<double>(nameof(Height), 0.0);
                }
            }

            /// <summary>
            /// Property descriptors built once in the static constructor. They carry the editor
            /// metadata (validation, unit, step, format) for the matching instance properties.
            /// </summary>
            public static IProperty AngleProperty;
            public static IProperty HorizontalOffsetProperty;
            public static IProperty VerticalOffsetProperty;
            public static IProperty HeightProperty;

            static EdgeData()
            {
                // Angle is stored in radians. The rule below limits it to the closed range 0..π.
                // The step of 5° is about 0.0873 rad.
                IProperty angleProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<EdgeData>(nameof(Angle), true, false, new ResourceValue<string>("RoofAngle"));
                AngleProperty = angleProperty;

                LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[angleProperty.Metadata] = true;

                LorsaRa.Common.WPF.Metadata.ValidationRule[angleProperty.Metadata] = new LorsaRa.Common.WPF.RangeValidationRule<double>(0.0, Math.PI, true, true, null, null);
                LorsaRa.Common.Metadata.StepChange[angleProperty.Metadata] = AngleHelper.DegreeToRadian(5.0);
                LorsaRa.Common.Metadata.Quality[angleProperty.Metadata] = SI.Derived.Radian;
                LorsaRa.Common.Metadata.NumberFormat[angleProperty.Metadata] = "0.##";

                // Both offsets are in meters and use the shared greater-than-or-zero rule in the
                // editor. The mesh code still handles negative horizontal offsets when they reach
                // it through the model.
                IProperty horizontalOffsetProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<EdgeData>(nameof(HorizontalOffset), true, false, new ResourceValue<string>("RoofHorizontalOffset"));
                HorizontalOffsetProperty = horizontalOffsetProperty;

                LorsaRa.Common.WPF.Metadata.ValidationRule[horizontalOffsetProperty.Metadata] = Helper.GreaterThanOrZeroValidationRule;
                LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[horizontalOffsetProperty.Metadata] = true;

                LorsaRa.Common.Metadata.Quality[horizontalOffsetProperty.Metadata] = SI.Base.Meter;

                IProperty verticalOffsetProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<EdgeData>(nameof(VerticalOffset), true, false, new ResourceValue<string>("RoofVerticalOffset"));
                VerticalOffsetProperty = verticalOffsetProperty;

                LorsaRa.Common.WPF.Metadata.ValidationRule[verticalOffsetProperty.Metadata] = Helper.GreaterThanOrZeroValidationRule;
                LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[verticalOffsetProperty.Metadata] = true;

                LorsaRa.Common.Metadata.Quality[verticalOffsetProperty.Metadata] = SI.Base.Meter;

                // Height differs from the other properties in the third PropertyOf argument. It is
                // shown with the "F0" format, so only the whole-number part is displayed.
                IProperty heightProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<EdgeData>(nameof(Height), true, true, new ResourceValue<string>("RidgeHeight"));
                HeightProperty = heightProperty;

                LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[heightProperty.Metadata] = true;

                LorsaRa.Common.Metadata.Quality[heightProperty.Metadata] = SI.Base.Meter;
                LorsaRa.Common.Metadata.NumberFormat[heightProperty.Metadata] = "F0";
            }

            /// <summary>
            /// A new edge starts at 45°, which is about 0.785 rad, with no offsets. UpdateEdgesData
            /// uses this constructor when the base polygon gains edges.
            /// </summary>
            public EdgeData()
            {
                _angle = AngleHelper.DegreeToRadian(45f);
                _horizontalOffset = 0;
                _verticalOffset = 0;
                _height = 0;
            }

            /// <summary>
            /// Height always starts at 0. It only receives a value when FillRoofParts writes back
            /// the top of the generated face.
            /// </summary>
            public EdgeData(double angle, double horizontalOffset, double verticalOffset)
            {
                _angle = angle;
                _horizontalOffset = horizontalOffset;
                _verticalOffset = verticalOffset;
                _height = 0;
            }

            private double _angle;
            private double _horizontalOffset;
            private double _verticalOffset;
            private double _height;

            /// <summary>
            /// Each setter goes through SetValue, so edits raise property-change notifications. The
            /// owning roof receives them through RegisterSubChanged on the list.
            /// </summary>
            public double Angle
            {
                get => _angle;
                set => SetValue(nameof(Angle), value, ref _angle);
            }
            public double HorizontalOffset
            {
                get { return _horizontalOffset; }
                set
                {
                    SetValue(nameof(HorizontalOffset), value, ref _horizontalOffset);
                }
            }
            public double VerticalOffset
            {
                get => _verticalOffset;
                set => SetValue(nameof(VerticalOffset), value, ref _verticalOffset);
            }
            /// <summary>
            /// Computed output rather than design input: FillRoofParts sets it to the highest point
            /// of this edge's roof face plus the mesh height offset.
            /// </summary>
            public double Height
            {
                get => _height;
                set => SetValue(nameof(Height), value, ref _height);
            }

            /// <summary>
            /// The names written here are the same keys the nested Activator reads back, so
            /// renaming a property changes the stored format.
            /// </summary>
            public void Serialize(ISerializationData data)
            {
                data.AddValueType<double>(Angle, nameof(Angle));
                data.AddValueType<double>(HorizontalOffset, nameof(HorizontalOffset));
                data.AddValueType<double>(VerticalOffset, nameof(VerticalOffset));
                data.AddValueType<double>(Height, nameof(Height));
            }
        }

        /// <summary>
        /// Restores a PolygonRoof by running the base roof's property loading, then attaching the
        /// stored edge list.
        /// </summary>
        public class Activator : Roof.Activator
        {
            public override object CreateObject(IDeserializationData data)
            {
                return new PolygonRoof();
            }
            public override void FillProperties(IDeserializationData data, object item)
            {
                base.FillProperties(data, item);

                PolygonRoof roof = item as PolygonRoof;
                // When the data has no EdgesData entry, the field ends up null, not an empty list.
                roof._edgesData = data.GetPropertyValue<NotifyChangeList<EdgeData>>(nameof(EdgesData), null);

                // Re-registering is needed because the list assigned above is a different instance
                // from the one hooked up in the constructor. Without it, edits to loaded edges
                // would not reach the roof's change handling.
                roof.RegisterSubChanged(true, roof._edgesData,
                    nameof(EdgesData));
            }
        }

        /// <summary>
        /// Starts with an empty edge list. Mesh fills it to match the base polygon's edge count.
        /// </summary>
        public PolygonRoof()
        {
            _edgesData = new NotifyChangeList<EdgeData>();

            RegisterSubChanged(true, _edgesData, nameof(EdgesData));
        }

        private NotifyChangeList<EdgeData> _edgesData;
        /// <summary>
        /// The setter is private. Outside code edits the entries or the list contents rather than
        /// replacing the list, which keeps the RegisterSubChanged hookup valid.
        /// </summary>
        public NotifyChangeList<EdgeData> EdgesData
        {
            get => _edgesData;
            private set => SetValue(nameof(EdgesData), value, ref _edgesData, true);
        }

        /// <summary>
        /// Returns false, leaving the mesh to the caller, in several cases: every edge angle is
        /// π/2, no base polygon is found, no faces are produced, or an open edge that is not level
        /// remains after closing. Otherwise it fills the mesh, welds points and transforms the
        /// result through Roof.TransformAndPrepareMesh.
        /// </summary>
        public override bool Mesh(PolygonMesh mesh, LorsaRa.Modelling.Scene.Nodes.ISceneNode<Vector3> baseNode, bool isCeiling, double heightOffset)
        {
            // Rejects only a non-empty list where every angle equals π/2 within 1e-12. In that
            // case every roof plane would be vertical.
            if (!ValidateEdgesData())
            {
                return false;
            }

            // Welding and mesh optimization use a distance of 1e-3 and an angle of 1°. These are
            // looser than the 1e-4 used by the geometric helpers, so near-coincident points from
            // separate faces merge.
            Tolerances tolerance = new Tolerances(1e-3, AngleHelper.DegreeToRadian(1.0), 0);

            IGeometry<Vector3> geometry = Roof.BaseGeometry(baseNode);
            LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon polygon = BasePolygon(geometry);
            if (polygon == null)
            {
                return false;
            }
            // A ceiling is built from the reversed outline, so every face orientation derived from
            // the polygon flips. InvalidateCachedValues makes the plane normal and other derived
            // values recompute for the new order.
            if (isCeiling)
            {
                polygon.Points.Reverse();
                polygon.InvalidateCachedValues();
            }
            // This has to run before CreateRoof, which indexes EdgesData by segment. It adds or
            // drops entries so the counts match.
            UpdateEdgesData(geometry, polygon);

            List<Vector3[]> roofParts = new List<Vector3[]>();

            CreateRoof(polygon,
                                  isCeiling,
                                  roofParts, heightOffset);

            // An empty result also covers the case where CreateRoof stopped because the raised
            // eaves already reach MaxHeight.
            if (roofParts.Count == 0)
            {
                return false;
            }

            // The welding below needs a List it can append to. When mesh.Points is not one, the
            // position channel's backing list is used instead.
            List<Vector3> meshPoints = mesh.Points as List<Vector3>;
            if (meshPoints == null)
            {
                meshPoints = (mesh.PointsChannelData<Vector3>(LorsaRa.Math.LinearAlgebra.Geometry.Channels.CommonChannelsD3.Position.Name) as ChannelList<Vector3, string>).GetItems() as List<Vector3>;
            }
            foreach (Vector3[] part in roofParts)
            {
                // Each face point is replaced by the index of an existing point within 1e-3, or by
                // a newly appended one. For example, a hip corner produced at (2, 3, 1.0004) by
                // one face and (2, 3, 1.0) by its neighbour gets a single index, so the faces
                // share an edge.
                mesh.Add(part.Select(p => meshPoints.AddNotContainedAndFindIndex(p, tolerance.DistanceTolerance)).ToArray());
            }
            mesh.Optimize(new LorsaRa.Math.LinearAlgebra.Geometry.SurfaceMeshOptimizationParameters(true, true, tolerance, true));

            // The loop below keeps edges that no second face covers in the opposite direction.
            // Each new directed edge a→b is stored as b→a, and a later a→b… b→a pair cancels it.
            // Edges with both ends on the base plane (within 1e-6) are never recorded, so open
            // bottom edges are ignored.
            Vector3 basePolygonNormal = polygon.PlaneNormal;
            double oneE6 = 1e-6;
            double basePolygonD = polygon.PlaneD;
            HashSet<IndexLine> remainingEdges = new HashSet<IndexLine>();
            foreach (IndexLine line in mesh.ChildrenIndexes.SelectMany(ch => IndexLine.Segments(ch.Data, true)))
            {
                // If Remove succeeds, the matching opposite edge was already seen and the pair is
                // closed. Otherwise the edge is recorded as open.
                if (remainingEdges.Remove(line) == false)
                {
                    if (LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane.PointDistance(basePolygonNormal, basePolygonD, mesh.Points[line.Index1]) > oneE6 ||
                        LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane.PointDistance(basePolygonNormal, basePolygonD, mesh.Points[line.Index2]) > oneE6)
                    {
                        remainingEdges.Add(new IndexLine(line.Index2, line.Index1));
                    }
                }
            }

            // Holds the positions of one loop at a time, used for its Newell normal. After the
            // chaining, the leftover-edge check reuses it for line endpoints.
            List<Vector3> merge = new List<Vector3>();
            if (remainingEdges.Count > 0)
            {
                //it is necessary to make polygons set circle way,
                //as for each triangle must be created positive polygon and negative polygon
                //of linked vertexes
                //flip operation can be used so, that after flip left is not equal to the right

                List<int> restored = new List<int>();
                List<IndexLine> removed = new List<IndexLine>();
                bool checkAgain = true;
                // Each round grows one chain from the first open edge in a single pass over the
                // set. Edges that arrive before their neighbour in iteration order are missed, and
                // the round ends without a polygon if the chain stays at two points.
                while (checkAgain && remainingEdges.Count > 0)
                {
                    checkAgain = false;
                    restored.Clear();
                    removed.Clear();
                    // The seed edge is also visited by the loop below. Both of its ends are at the
                    // chain ends, so it lands in removed a second time, along with any edge that
                    // closes the loop.
                    removed.Add(remainingEdges.First());
                    restored.Add(removed[0].Index1);
                    restored.Add(removed[0].Index2);
                    foreach (IndexLine line in remainingEdges)
                    {
                        int index1 = restored.IndexOf(line.Index1);
                        int index2 = restored.IndexOf(line.Index2);

                        // IndexOf returns -1 for a vertex not yet in the chain, and -1 never
                        // counts as an end. An edge touching the chain only at an inner vertex is
                        // therefore left for a later round.
                        bool index1AtEnds = (index1 == 0) || (index1 == restored.Count - 1);
                        bool index2AtEnds = (index2 == 0) || (index2 == restored.Count - 1);
                        if (index1AtEnds && index2AtEnds)
                        {
                            removed.Add(line);
                            continue;
                        }
                        else if (!index1AtEnds && !index2AtEnds)
                        {
                            continue;
                        }

                        // Exactly one endpoint is at a chain end here. The other vertex extends
                        // the chain on that side. For example, chain [4, 7] and edge 9→4 match at
                        // position 0 by Index2, so 9 is inserted in front, giving [9, 4, 7].
                        if (index1AtEnds)
                        {
                            if (index1 == 0)
                            {
                                restored.Insert(0, line.Index2);
                            }
                            else
                            {
                                restored.Add(line.Index2);
                            }
                            removed.Add(line);
                        }
                        else if (index2AtEnds)
                        {
                            if (index2 == 0)
                            {
                                restored.Insert(0, line.Index1);
                            }
                            else
                            {
                                restored.Add(line.Index1);
                            }
                            removed.Add(line);
                        }
                    }

                    // A chain of three or more vertices becomes a capping face. Its consumed edges
                    // leave the set, and another round starts.
                    if (restored.Count > 2)
                    {
                        //poly is ready for creating the closed polygon
                        for (int i = 0; i < restored.Count; i++)
                        {
                            merge.Add(mesh.Points[restored[i]]);
                        }
                        Vector3 normal = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.NewellsNormal(merge);
                        // The loop is reversed when the X2 component of its Newell normal is
                        // negative. This makes every added cap face point toward non-negative X2.
                        if (normal.X2 < 0)
                        {
                            restored.Reverse();
                        }
                        mesh.ChildrenIndexes.Add(new IndexPolygon(restored.ToArray()));
                        remainingEdges.Remove(removed);
                        merge.Clear();
                        checkAgain = true;
                    }
                }
            }
            // Whatever could not be chained must be level. If the two endpoints of any leftover
            // edge differ in distance to the base plane by more than 1e-12, the whole mesh is
            // rejected.
            if (remainingEdges.Count > 0)
            {
                foreach (IndexLine line in remainingEdges)
                {
                    //due to exact double compare issues ...
                    merge.Clear();
                    line.GetValues(mesh.Points, merge);
                    double pointDistance = LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane.PointDistance(basePolygonNormal, basePolygonD, merge[0]);
                    for (int i = 1; i < merge.Count; i++)
                    {
                        if (!DoubleHelper.Equal(LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane.PointDistance(polygon.PlaneNormal, polygon.PlaneD, merge[i]), pointDistance, 1e-12))
                        {
                            return false;
                        }
                    }
                }
            }

            // The caps added above can be degenerate or duplicated, so the mesh is cleaned and
            // optimized again before the final placement.
            mesh.RemoveInvalidParts();
            mesh.Optimize(new LorsaRa.Math.LinearAlgebra.Geometry.SurfaceMeshOptimizationParameters(true, true, tolerance, true));
            Roof.TransformAndPrepareMesh(mesh, baseNode, isCeiling, Vector3.Zero);

            return true;
        }

        protected override void DoOnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.DoOnPropertyChanged(e);
        }
      
        /// <summary>
        /// Writes only the edge list, without notifications, and the MaxHeight value.
        /// </summary>
        public override void Serialize(ISerializationData data)
        {
            data.AddArray<EdgeData>(EdgesData, nameof(EdgesData), false);
            data.AddValueType(MaxHeight, nameof(MaxHeight));
        }
        
        /// <summary>
        /// The edge list is cloned in depth so the copy can be edited independently. It is
        /// registered again because RegisterSubChanged is tied to a specific list instance.
        /// </summary>
        protected override object DoClone(object context)
        {
            PolygonRoof result = base.DoClone(context) as PolygonRoof;
            result._edgesData = ((NotifyPropertyChange)EdgesData).Clone(true) as NotifyChangeList<EdgeData>;
            result.RegisterSubChanged(true, result._edgesData,
                                      nameof(EdgesData));

            return result;
        }
        /// <summary>
        /// Appends every face, as a point array, to roofParts. The order is bottom parts, vertical
        /// eave walls, one face per eave segment, then any MaxHeight cap faces. FillRoofParts
        /// relies on this order, using the per-edge faces before the cap to select cap triangles.
        /// </summary>
        private void CreateRoof(LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon polygon,
                                          bool isCeiling,
                                          List<Vector3[]> roofParts,
                                          double heightOffset)
        {
            DelaunayTriangulation triangulation = new DelaunayTriangulation();

            // Works on a copy, so the offsets never change the polygon that Mesh later uses as the
            // base plane reference. Consecutive duplicate points are removed so that segment
            // indices match the edge data entries.
            LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon basePolygon = polygon.Clone() as LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon;
            basePolygon.Points.RemoveSucceedingDuplicates();
            if (HasHorizontalOffset(EdgesData))
            {
                // Each edge is moved by its own HorizontalOffset, taken in list order, so the
                // array length equals the edge count.
                LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon.Extend(basePolygon.Points, basePolygon.PlaneNormal, EdgesData.Select(d => d.HorizontalOffset).ToArray());
            }
            // Eave segments: the offset outline's edges, with each endpoint raised along the plane
            // normal by the larger vertical offset of the two edges meeting there.
            PointTuple<Vector3>[] segments = GetBaseSegments(basePolygon, EdgesData);
            // If even the lowest eave point is within 1e-12 of MaxHeight or above it, nothing is
            // generated and roofParts stays empty.
            if (segments.Min(l => Math.Min(l.Point1.X2, l.Point2.X2)) >= MaxHeight - 1e-12)
            {
                return;
            }
            AddRoofBottomParts(polygon, basePolygon, isCeiling, roofParts, triangulation, EdgesData);
            
            //add vertical parts
            AddRoofVerticalParts(basePolygon, segments, isCeiling, roofParts, EdgesData);

            //construct roof planes
            LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane[] planes = CreateRoofPlanes(basePolygon.PlaneNormal, EdgesData, segments);
            // One hip line per eave corner. Line i starts at segment i's first point and runs
            // along the intersection of planes i-1 and i.
            Tuple<Vector3, Vector3>[] lines = CreatePlaneIntersections(basePolygon.PlaneNormal, segments, planes, EdgesData);

            IList<LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon> roofPolygons = CreateRoofPolygons(segments, lines, MaxHeight, triangulation);

            // Where two non-neighbouring faces cross, cut segments become triangulation
            // constraints on both faces. This lets each face be trimmed at the crossing.
            List<PointTuple<Vector3>>[] intersectionConstraints = CreateIntersectionConstraints(roofPolygons);
            FillRoofParts(isCeiling, roofParts, triangulation, segments, roofPolygons, intersectionConstraints, EdgesData, heightOffset);
        }

        /// <summary>
        /// Adds a wall under each raised eave segment, from the offset outline up to the raised
        /// segment. The wall has four points, or three when one end is not raised. Segments whose
        /// raised ends both have X2 equal to 0 are skipped.
        /// </summary>
        private void AddRoofVerticalParts(LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon basePolygon, PointTuple<Vector3>[] segments, bool isCeiling, List<Vector3[]> roofParts, NotifyChangeList<EdgeData> edgesData)
        {
            // This checks the EdgesData property, not the edgesData argument. When no edge is
            // raised, no walls are added.
            if (EdgesData.All(d => d.VerticalOffset <= 0))
            {
                return;
            }

            // The walls pair the unraised edges with the raised segments by index. Both come from
            // the same basePolygon.TupleSegments, so the indices line up.
            PointTuple<Vector3>[] baseSegments = basePolygon.TupleSegments.ToArray();
            List<Vector3> part = new List<Vector3>();
            for (int i = 0; i < segments.Length; i++)
            {
                if (DoubleHelper.Equal0(segments[i].Point1.X2, 1e-12) && DoubleHelper.Equal0(segments[i].Point2.X2, 1e-12))
                {
                    continue;
                }
                part.Clear();
                part.Add(baseSegments[i].Point1);
                part.Add(baseSegments[i].Point2);

                // A raised point equal to the base point within 1e-12 is left out, which gives a
                // triangle. For example, offsets 0 and 0.5 at the two ends produce base1, base2
                // and raised2.
                if (!part[1].VectorEqual(segments[i].Point2, 1e-12))
                {
                    part.Add(segments[i].Point2);
                }
                if (!part[0].VectorEqual(segments[i].Point1, 1e-12))
                {
                    part.Add(segments[i].Point1);
                }
                if (isCeiling)
                {
                    part.Reverse();
                }
                roofParts.Add(part.ToArray());
            }
        }

        /// <summary>
        /// Runs with notifications suppressed, so resizing the list during meshing raises no change
        /// events from the list.
        /// </summary>
        private void UpdateEdgesData(IGeometry<Vector3> geometry, LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon polygon)
        {
            using (EdgesData.SuppressChangeNotifications())
            {
                // A circular base, either an ellipse or an extrusion of one, keeps exactly one
                // entry. CreateRoofPlanes and VerticalOffsetAt then apply that entry's values to
                // every segment.
                if (geometry is Ellipse ellipse || geometry is ExtrudedGeometry eGeom && eGeom.Base is Ellipse)
                {
                    //circle specific data
                    if (EdgesData.Count > 1)
                    {
                        EdgesData.RemoveToEnd(1);
                    }
                    else if (EdgesData.Count < 1)
                    {
                        EdgesData.Add(new EdgeData());
                    }
                    return;
                }

                // Segments with zero direction (repeated points) get no entry. For example, five
                // points where two coincide give four entries.
                int dataCount = polygon.TupleSegments.Count(s => !s.Direction.IsZero);
                for (int i = EdgesData.Count; i < dataCount; i++)
                {
                    EdgesData.Add(new EdgeData());
                }
                // Extra entries are dropped from the end, so settings of the remaining leading
                // edges are kept. A polygon going from six to four edges loses entries 5 and 4.
                for (int i = EdgesData.Count - 1; i >= dataCount; i--)
                {
                    EdgesData.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns true for an empty list or when at least one angle differs from π/2 by more than
        /// 1e-12. It returns false only when every edge is vertical.
        /// </summary>
        private bool ValidateEdgesData()
        {
            bool dataOk = EdgesData.Count == 0;
            for (int i = 0; i < EdgesData.Count; i++)
            {
                if (!DoubleHelper.Equal(Math.PI / 2, EdgesData[i].Angle, 1e-12))
                {
                    dataOk = true;
                    break;
                }
            }
            return dataOk;
        }

        /// <summary>
        /// Triangulates each face polygon with its cut constraints and keeps only the triangles
        /// that belong to the visible roof. The kept triangles are merged into polygons and
        /// appended to roofParts. For per-edge faces, the part's top height is also written into
        /// the edge data.
        /// </summary>
        private static void FillRoofParts(bool isCeiling, 
                                          List<Vector3[]> roofParts,
                                          DelaunayTriangulation triangulation,
                                          PointTuple<Vector3>[] segments,                                           
                                          IList<LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon> polygons,
                                          List<PointTuple<Vector3>>[] intersectionConstraints, 
                                          NotifyChangeList<EdgeData> edgesData,
                                          double heightOffset)
        {
            List<IndexTriangle> triangles = new List<IndexTriangle>();
            List<Vector3> triangle = new List<Vector3>(3);
            List<int> part_t = new List<int>();

            // The cut constraints were computed with the same 1e-4 tolerance, so the triangulation
            // intersects them consistently.
            triangulation.ConstraintIntersectionTolerance = _tolerance;

            // Stays -1 until the first cap polygon is reached. It then holds the number of parts
            // created before the caps, which limits the search in UseTriangle to bottom, wall and
            // per-edge faces.
            int polygonsLimit = -1;

            for (int i = 0; i < polygons.Count; i++)
            {
                triangles.Clear();

                LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon p = polygons[i];
                List<PointTuple<Vector3>> intersectionConstraints_i = intersectionConstraints[i];
                // Splits the constraints where they cross each other, so the triangulation
                // receives non-overlapping segments.
                LorsaRa.Math.LinearAlgebra.Geometry.Helper.SelfIntersect(intersectionConstraints_i, _tolerance);

                triangulation.Clear();
                List<IndexTriangle> result = LorsaRa.Math.LinearAlgebra.Geometry.Helper.Triangulate(triangulation, null, p.Points, intersectionConstraints_i);
                
                if (result != null)
                {
                    // The first segments.Length polygons are the per-edge faces. The kept region
                    // starts from triangles touching either end of that face's eave segment.
                    if (i < segments.Length)
                    {
                        //remove other triangles from polygon except those, that are connected with limiting lines
                        PointTuple<Vector3> seg = segments[i];
                        // These lookups use exact point equality. If an eave point is not found,
                        // the index is -1 and matches no triangle.
                        var i1 = triangulation.Points.IndexOf(seg.Point1);
                        var i2 = triangulation.Points.IndexOf(segments[i].Point2);
                        for (int j = result.Count - 1; j >= 0; j--)
                        {
                            IndexTriangle tri = result[j];
                            if (tri.Index1 == i1 || tri.Index1 == i2 ||
                                tri.Index2 == i1 || tri.Index2 == i2 ||
                                tri.Index3 == i1 || tri.Index3 == i2)
                            {
                                triangles.Add(tri);
                                result.RemoveAt(j);
                            }
                        }
                    }
                    else
                    {
                        //prior parts are created from polygons, mark their count for further processing
                        //(fixing floating point incompatibility in calculations)
                        if (polygonsLimit < 0)
                        {
                            polygonsLimit = roofParts.Count;
                        }
                        // Cap triangles are kept only when all three corners lie on faces built
                        // before the caps.
                        for (int j = result.Count - 1; j >= 0; j--)
                        {
                            triangle.Clear();
                            IndexTriangle tri = result[j];
                            tri.GetValues(triangulation.Points, triangle);
                            if (UseTriangle(roofParts, triangle, polygonsLimit))
                            {
                                triangles.Add(tri);
                                result.RemoveAt(j);
                            }
                        }
                    }

                    // The loop bound is re-read every pass, so triangles added inside are
                    // processed too. The kept region grows across every edge that is not a
                    // constraint, and stops at cut lines.
                    for (int j = 0; j < triangles.Count; j++)
                    {
                        IndexTriangle tri = triangles[j];

                        part_t.Clear();
                        part_t.Add(tri.Index1);
                        part_t.Add(tri.Index2);
                        part_t.Add(tri.Index3);

                        // add also triangles, that are missing any constraint (when there are forming cut corners and are missing constraint line to next triangle)
                        foreach (var line in IndexLine.Segments(part_t, true))
                        {
                            // Constraints can be stored in either direction, so both orientations
                            // are checked before treating an edge as crossable.
                            IndexLine oppositeLine = new IndexLine(line.Index2, line.Index1);

                            if (triangulation.EdgeConstraints.Contains(line) || triangulation.EdgeConstraints.Contains(oppositeLine))
                            {
                                continue;
                            }

                            // At most one neighbour is taken per edge. It is removed from result
                            // so that it cannot be added twice.
                            var neighbour = result.Where(tr => LorsaRa.Common.Collections.Helper.Contains(IndexLine.Segments(tr.ToArray(), true), oppositeLine, null));
                            if (neighbour.Any())
                            {
                                IndexTriangle first = neighbour.First();
                                triangles.Add(first);
                                result.Remove(first);
                            }
                        }
                    }

                    foreach (IndexPolygon restored in triangles.RestorePolygon())
                    {
                        Vector3[] roofPart = restored.GetValues(triangulation.Points).ToArray();
                        if (isCeiling)
                        {
                            LorsaRa.Common.Collections.Helper.Reverse(roofPart);
                        }
                        // With more than one restored polygon for a face, the last one written
                        // decides the stored Height. The list's notifications are suppressed
                        // around the write.
                        if (i >= 0 && i < edgesData.Count)
                        {
                            using (edgesData.SuppressChangeNotifications())
                            {
                                // For example, with heightOffset 2.5 and a face whose highest X2
                                // is 3.2, Height becomes 5.7.
                                edgesData[i].Height = heightOffset + roofPart.Max(v => v.X2);
                            }
                        }
                        roofParts.Add(roofPart);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true once three of the triangle's points each lie on one of the first
        /// polygonsLimit parts, within _tolerance. The odd name missingPointCount actually counts
        /// points that were found.
        /// </summary>
        private static bool UseTriangle(List<Vector3[]> polygons, List<Vector3> trianglePoints, int polygonsLimit)
        {
            int missingPointCount = 0;
            foreach (Vector3 p in trianglePoints)
            {
                for (int i = 0; i < polygonsLimit; i++)
                {
                    if (polygons[i].Contains(p, _tolerance))
                    {
                        missingPointCount++;
                        break;
                    }
                }
                if (missingPointCount == 3)
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// constructs cuts of polygons, each cut (line segment) is the closest point of intersection from the part of line (path) of next polygon.
        /// </summary>
        private static List<PointTuple<Vector3>>[] CreateIntersectionConstraints(IList<LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon> polygons)
        {
            // Each list starts empty, so faces without crossings pass an empty constraint list to
            // the triangulation.
            List<PointTuple<Vector3>>[] intersectionConstraints = new List<PointTuple<Vector3>>[polygons.Count];
            intersectionConstraints.Fill(i => new List<PointTuple<Vector3>>());
            IIntersectable<Vector3>[] intersectables = polygons.Select(p => p.CreateIntersectable()).ToArray();
            PointTuple<Vector3>[][] tupleSegments = polygons.Select(p => p.TupleSegments).ToArray();

            VectorEqualityComparer<Vector3> comparer = new VectorEqualityComparer<Vector3>(_tolerance);
            List<PointIntersection<Vector3>> intersections = new List<PointIntersection<Vector3>>();
            List<Vector3> cutIntersections = new List<Vector3>();
            
            // The inner loop starts at i + 2, so consecutive faces, which share a hip line, are
            // never cut against each other.
            for (int i = 0; i < polygons.Count - 1; i++)
            {
                IIntersectable<Vector3> i1 = intersectables[i];
                for (int j = i + 2; j < polygons.Count; j++)
                {
                    //cut last and first
                    if (i == 0 && j == polygons.Count - 1)
                    {
                        continue;
                    }
                    List<PointTuple<Vector3>> intersectionConstraintsI = intersectionConstraints[i];
                    int constraintCount = intersectionConstraintsI.Count;
                    LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon.IntersectionCuts(i1, intersectables[j], 
                                                                                    tupleSegments[i], tupleSegments[j],        
                                                                                    polygons[i].PlaneNormal, polygons[j].PlaneNormal,
                                                                                    _tolerance, false,
                                                                                    comparer,
                                                                                    intersections, cutIntersections, intersectionConstraintsI);
                    // The cuts IntersectionCuts appended to face i's list are also copied to face
                    // j, so both faces are trimmed along the same segment.
                    for (int k = constraintCount; k < intersectionConstraintsI.Count; k++)
                    {
                        intersectionConstraints[j].Add(intersectionConstraintsI[k]);
                    }
                }
            }
            return intersectionConstraints;
        }

        /// <summary>
        /// returns polygon for each base line segment. Each polygon represent all base line segment and other planes intersections up to certain watched height
        /// (polygon is the cut of most high structure, that can be perceived from top and also result cut is equal or cover all other sub-structures too - cut
        /// is there also necessary, because the waring of angle of planes (normal vectors rotation) changes the shape of planes.
        /// Polylines are later on merged (triangulated) together. 
        /// </summary>
        private static IList<LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon> CreateRoofPolygons(PointTuple<Vector3>[] segments, 
                                                                Tuple<Vector3, Vector3>[] lines,
                                                                double maxHeight,
                                                                DelaunayTriangulation triangulation)
        {
            // Values below 1e-4, positive infinity and NaN all mean no height limit.
            // double.MaxValue then stands for that case in the tests below.
            if (maxHeight < _tolerance || double.IsPositiveInfinity(maxHeight) || double.IsNaN(maxHeight))
            {
                maxHeight = double.MaxValue;
            }
            List<LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon> polys = new List<LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon>(lines.Length);
            List<Vector3> maxHeightPolygonPoints = new List<Vector3>();
            Vector3 intersection = Vector3.Zero;
            // Face i is bounded by its eave segment and the hip lines at its two ends: line i at
            // the first point, and line i+1 (wrapping to 0) at the second.
            for (int i = 0; i < lines.Length; i++)
            {
                Tuple<Vector3, Vector3> l1 = lines[i];
                Tuple<Vector3, Vector3> l2;
                if (i == lines.Length - 1)
                {
                    l2 = lines[0];
                }
                else
                {
                    l2 = lines[i + 1];
                }
                PointTuple<Vector3> seg = segments[i];
                // When both hip lines meet below the limit, the face is a triangle with the
                // meeting point as apex. This is the usual hipped-roof case.
                if (LorsaRa.Math.LinearAlgebra.Geometry.D3.Line.LinesIntersectionPoint(l1.Item1, l1.Item2, LineTypes.Infinite,
                                                                           l2.Item1, l2.Item2, LineTypes.Infinite, _tolerance, ref intersection) && intersection.X2 < maxHeight)
                {
                    polys.Add(new LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon(new Vector3[] { seg.Point1, seg.Point2, intersection }));
                }
                else
                {
                    //create with extended point lengths by 100 units (for triangulation creation - it needs two triangles), than will be prepared to triangle later
                    Vector3[] poly = new Vector3[4] { seg.Point1, seg.Point2, l2.Item1 + l2.Item2 * 100, l1.Item1 + l1.Item2 * 100 };
                    // With a height limit, the far points are replaced by what Plane31Intersection
                    // returns for maxHeight. Those points are also collected once each (within
                    // 1e-6) to outline the flat cap.
                    if (maxHeight != double.MaxValue)
                    {
                        if (LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane.Plane31Intersection(maxHeight, l1.Item1, l1.Item2, LineTypes.Infinite, ref intersection))
                        {
                            poly[3] = intersection;
                            maxHeightPolygonPoints.AddNotContained(intersection, VectorEqualityComparer<Vector3>.Comparer1E6Instance);
                        }
                        if (LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane.Plane31Intersection(maxHeight, l2.Item1, l2.Item2, LineTypes.Infinite, ref intersection))
                        {
                            poly[2] = intersection;
                            maxHeightPolygonPoints.AddNotContained(intersection, VectorEqualityComparer<Vector3>.Comparer1E6Instance);
                        }
                    }
                    polys.Add(new LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon(poly));
                }
            }

            // At least three distinct limit points are needed to make a cap. The cap triangles are
            // appended after the per-edge faces.
            if (maxHeightPolygonPoints.Count > 2)
            {
                triangulation.Clear();
                List<IndexTriangle> triangulated = null;                
                //triangulate needs at least three points!
                List<PointTuple<Vector3>> tupleSegments = LorsaRa.Math.LinearAlgebra.Geometry.PolylineBase<Vector3>.CreateTupleSegments(maxHeightPolygonPoints.ToArray(), false).ToList();
                int constraintCount = tupleSegments.Count;

                LorsaRa.Math.LinearAlgebra.Geometry.Helper.SelfIntersect(tupleSegments, _tolerance);
                bool reverseResult = false;
                // SelfIntersect adds segments where the outline crosses itself. When fewer than
                // two were added, the points are triangulated as a plain boundary. Otherwise a
                // constrained triangulation is used and each triangle is flipped.
                if ((tupleSegments.Count - constraintCount) < 2)
                {
                    triangulation.Points.Add(maxHeightPolygonPoints);
                    for (int i = 0; i < maxHeightPolygonPoints.Count; i++)
                    {
                        triangulation.BoundaryIndexes.Add(i);
                    }
                    triangulated = new List<IndexTriangle>();
                    //function returns nothing
                    triangulation.Triangulate(triangulated, 0);
                }
                else
                {
                    triangulated = LorsaRa.Math.LinearAlgebra.Geometry.Helper.Triangulate(triangulation, null, null, tupleSegments);
                    reverseResult = true;
                }
                foreach (IndexTriangle triangle in triangulated)
                {
                    LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon poly = new LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon(triangle.GetValues(triangulation.Points).ToArray());
                    if (reverseResult)
                    {
                        poly.Flip();
                    }
                    polys.Add(poly);
                }

                triangulation.Clear();
            }
            return polys;
        }

        /// <summary>
        /// For a roof, the bottom is the offset outline with its point order reversed. This orients
        /// it opposite to the roof faces. For a ceiling, the bottom fills only the area between the
        /// original and the offset outlines.
        /// </summary>
        private static void AddRoofBottomParts(LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon polygon,
                                                            LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon basePolygon,
                                                            bool isCeiling,
                                                            List<Vector3[]> roofParts,
                                                            DelaunayTriangulation triangulation,
                                                            IList<EdgeData> edgesdata)
        {
            if (!isCeiling)
            {
                Vector3[] bottomPart = new Vector3[basePolygon.Points.Count];
                for (int i = 0; i < basePolygon.Points.Count; i++)
                {
                    bottomPart[bottomPart.Length - 1 - i] = basePolygon.Points[i];
                }
                roofParts.Add(bottomPart);
            }
            else
            {
                //ceiling needs correct polygons
                if (edgesdata.All(d => d.HorizontalOffset > 0) || edgesdata.All(d => d.HorizontalOffset < 0))
                {
                    roofParts.Add(basePolygon.SegmentPoints.Concat(Enumerable.Reverse(polygon.SegmentPoints)).ToArray());
                    return;
                }

                // With mixed signs, or some zero offsets, the outlines can cross. Their segments
                // are triangulated together, and triangles whose centres are inside both outlines
                // or outside both are dropped. This leaves only the area covered by exactly one of
                // them. With all offsets zero, no bottom part is added.
                if (edgesdata.Any(d => d.HorizontalOffset != 0))
                {
                    triangulation.Clear();

                    IIntersectable<Vector3> ip = polygon.CreateIntersectable();
                    IIntersectable<Vector3> ib = basePolygon.CreateIntersectable();
                    List<PointTuple<Vector3>> tupleSegments =
                        LorsaRa.Common.Collections.Helper.Concat(polygon.TupleSegments, basePolygon.TupleSegments).ToList();
                    LorsaRa.Math.LinearAlgebra.Geometry.Helper.SelfIntersect(tupleSegments, _tolerance);
                    List<IndexTriangle> triangulated = LorsaRa.Math.LinearAlgebra.Geometry.Helper.Triangulate(triangulation, null, null, tupleSegments);
                    if (triangulated != null)
                    {
                        List<Vector3> points = new List<Vector3>();
                        for (int i = triangulated.Count - 1; i >= 0; i--)
                        {
                            IndexTriangle t = triangulated[i];
                            points.Clear();
                            t.GetValues(triangulation.Points, points);
                            Vector3 average = points.Average();
                            bool pInside = ip.SurfaceContains(average, _tolerance);
                            bool bInside = ib.SurfaceContains(average, _tolerance);
                            if (pInside == bInside)
                            {
                                triangulated.RemoveAt(i);
                            }
                        }

                        foreach (IndexPolygon restored in triangulated.RestorePolygon())
                        {
                            Vector3[] roofPart = restored.GetValues(triangulation.Points).ToArray();
                            // Whether the part reaches outside the original outline, compared with
                            // whether its Newell normal opposes the base normal, decides if the
                            // point order is reversed.
                            bool someInside = roofPart.Any(p => !ip.SurfaceContains(p, _tolerance));
                            bool orientationDif = (LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.NewellsNormal(roofPart).DotProduct(basePolygon.PlaneNormal)) < 0;
                            if (isCeiling)
                            {
                                if (someInside == orientationDif)
                                {
                                    LorsaRa.Common.Collections.Helper.Reverse(roofPart);
                                }
                            }
                            else
                            {
                                if (someInside != orientationDif)
                                {
                                    LorsaRa.Common.Collections.Helper.Reverse(roofPart);
                                }
                            }
                            roofParts.Add(roofPart);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each returned line starts at the corner before segment i. Its direction lies along the
        /// meeting of planes i-1 and i, and points to the side of the base normal.
        /// </summary>
        private static Tuple<Vector3, Vector3>[] CreatePlaneIntersections(Vector3 basePolygonNormal, PointTuple<Vector3>[] segments, LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane[] planes, IList<EdgeData> edgesData)
        {
            Tuple<Vector3, Vector3>[] lines = new Tuple<Vector3, Vector3>[segments.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane plane1 = planes[i];
                LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane plane2;
                if (i == 0)
                {
                    plane2 = planes.Last();
                }
                else
                {
                    plane2 = planes[i - 1];
                }
                // The cross product of the two normals lies in both planes. Its sign is then set
                // so the line rises away from the base rather than into it.
                Vector3 direction = plane2.Normal.CrossProduct(plane1.Normal);
                Vector3 dir = Vector3.Zero;
                if (!direction.IsZero)
                {
                    dir = direction.Normalized;
                    if (dir.DotProduct(basePolygonNormal) < 0)
                    {
                        dir.Negate();
                    }
                }
                else
                {
                    // Parallel planes have no intersection direction. A perpendicular to the
                    // previous plane's normal is used instead.
                    dir = plane2.Normal.Perpendicular;
                }

                Vector3 pointOnLine = segments[i].Point1;
                lines[i] = new Tuple<Vector3, Vector3>(pointOnLine, dir.Normalized);
            }
            return lines;
        }

        /// <summary>
        /// Tilts the base plane about each eave segment by that edge's angle. At 0 the plane stays
        /// parallel to the base, and at π/2 it stands perpendicular to it. Segments beyond the edge
        /// data use the last entry's angle.
        /// </summary>
        private static LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane[] CreateRoofPlanes(Vector3 basePolygonNormal, IList<EdgeData> edgesData, PointTuple<Vector3>[] segments)
        {
            LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane[] planes = new LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane[segments.Length];
            for (int i = 0; i < planes.Length; i++)
            {
                Vector3 point = segments[i].Point1;
                double angle;
                if (i >= edgesData.Count)
                {
                    angle = edgesData.Last().Angle;
                }
                else
                {
                    angle = edgesData[i].Angle;
                }
                Vector3 direction = segments[i].Direction;
                Vector3 projectedDir = LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane.ProjectVectorOnPlane(basePolygonNormal, direction);
                // The rotation axis is the segment direction flattened onto the base plane,
                // passing through the segment's first point. This makes the slope angle measured
                // from the base, not from a sloping eave.
                MatrixD3 rotMat = MatrixD3.Rotation(projectedDir, angle, point);
                // If a raised eave is tilted by more than 0.01° compared with its flattened
                // direction, an extra rotation carries the flattened direction onto the real one.
                // The plane then follows the sloping eave.
                if (projectedDir.Angle(direction) > AngleHelper.DegreeToRadian(1e-2))
                {
                    rotMat.Append(MatrixD3.Rotation(projectedDir, direction, Vector3.Zero));
                }
                planes[i] = new LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane(point, rotMat.TransformVector(basePolygonNormal));
            }
            return planes;
        }

        /// <summary>
        /// True as soon as any edge has a non-zero horizontal offset, which triggers Polygon.Extend
        /// in CreateRoof.
        /// </summary>
        private static bool HasHorizontalOffset(NotifyChangeList<EdgeData> edgesData)
        {
            foreach (EdgeData item in edgesData)
            {
                if (item.HorizontalOffset != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the outline's segments with each end pushed along the plane normal. Each end's
        /// height is the larger vertical offset of the two edges meeting at that corner.
        /// </summary>
        private static PointTuple<Vector3>[] GetBaseSegments(LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon basePolygon,
                                                                    IList<EdgeData> edgesData)
        {
            PointTuple<Vector3>[] segments = basePolygon.TupleSegments.ToArray();
            Vector3 direction = (basePolygon.PlaneNormal);
            for (int i = 0; i < segments.Length; i++)
            {
                double height1 = 0.0, height2 = 0.0;
                if (i == 0)
                {
                    // Each raised end takes the larger eave of the two edges meeting there, so
                    // neighboring strips share the corner point; a segment without its own edge
                    // setting uses the last one.
                    height1 = Math.Max(VerticalOffsetAt(edgesData, i), edgesData.Last().VerticalOffset);
                    height2 = Math.Max(VerticalOffsetAt(edgesData, i), VerticalOffsetAt(edgesData, i + 1));
                }
                else if (i < segments.Length - 1)
                {
                    // For a triangle with offsets [0.5, 0, 1], segment 0 rises by 1 and 0.5,
                    // segment 1 by 0.5 and 1, and segment 2 by 1 and 1. Every shared corner
                    // therefore gets one height.
                    height1 = Math.Max(VerticalOffsetAt(edgesData, i - 1), VerticalOffsetAt(edgesData, i));
                    height2 = Math.Max(VerticalOffsetAt(edgesData, i), VerticalOffsetAt(edgesData, i + 1));
                }
                else
                {
                    height1 = Math.Max(VerticalOffsetAt(edgesData, i - 1), VerticalOffsetAt(edgesData, i));
                    height2 = Math.Max(VerticalOffsetAt(edgesData, i), edgesData[0].VerticalOffset);
                }

                Vector3 point1 = segments[i].Point1;
                Vector3 point2 = segments[i].Point2;

                point1 += direction * height1;
                point2 += direction * height2;
                segments[i] = new PointTuple<Vector3>(point1, point2);
            }
            return segments;
        }

        /// <summary>
        /// Indices past the end of the list fall back to the last entry. The list must therefore be
        /// non-empty, or Last throws.
        /// </summary>
        private static double VerticalOffsetAt(IList<EdgeData> edgesData, int i)
        {
            return i < edgesData.Count ? edgesData[i].VerticalOffset : edgesData.Last().VerticalOffset;
        }

        /// <summary>
        /// The geometric tolerance shared by the static helpers for triangulation, intersections
        /// and point containment.
        /// </summary>
        private static double _tolerance = 1e-4;
    }

}
