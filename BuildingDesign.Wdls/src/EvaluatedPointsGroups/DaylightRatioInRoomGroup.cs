/*
 * Generates daylight-ratio evaluation points inside a room. For each wall that carries an opening,
 * it picks a point near the bottom of the wall and moves it into the room. It then casts rays
 * along the wall in both directions and places one point on each side at height 0.85. Pairs that
 * nearly coincide are merged, and each remaining point becomes a clone of the template attached as
 * a child. Regeneration runs when the parent changes and is skipped while AutoRegenerate is off.
 * The observed value is fixed once created, copied on clone, restored on deserialization, and its
 * changes are re-raised as "ObservedValue.Material".
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;

using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories;

using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using BuildingDesign.Room;
using BuildingDesign.Wdls.EvaluatedPoints.ObservedValues;

namespace BuildingDesign.Wdls.EvaluatedPointsGroups
{
    public class DaylightRatioInRoomGroup : SceneNodeFactory<Vector3>, IEvaluatedPointsGroup, IAutomaticalyUpdatedGroup
    {
        /// <summary>
        /// Used by the Activator during deserialization, where the observed value and
        /// AutoRegenerate are filled in afterwards by FillProperties.
        /// </summary>
        private DaylightRatioInRoomGroup()
        {
            _autoRegenerate = true;
        }

        /// <summary>
        /// Registers the observed value as a sub-change source so its edits reach OnSubChanged,
        /// then tells the value about this group before regeneration is enabled.
        /// </summary>
        private DaylightRatioInRoomGroup(IEvaluatedPointValue observedValue)
        {
            _observedValue = observedValue;
            RegisterSubChanged(true, _observedValue, nameof(ObservedValue));

            _observedValue.OnObservedValueChanged(this);

            _autoRegenerate = true;
        }

        /// <summary>
        /// Lists the group's own available properties, followed by each report property of the
        /// observed value wrapped as a sub-property of ObservedValueProperty.
        /// </summary>
        public IEnumerable<IProperty> ReportProperties=>AvailableProperties.Concat(ObservedValue.ReportProperties.Select(p => BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty.SubProperty(p)));

		public IEnumerable<EvaluatedPoint> EvaluatedPoints => Children.OfType<EvaluatedPoint>();

        /// <summary>
        /// Adds the observed value, its material and AutoRegenerate, and removes
        /// TransformationProperty so no rotation is offered for this group.
        /// </summary>
        public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[]{BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty, BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueMaterialProperty, AutoRegenerateProperty}).Except(TransformationProperty);



        public IEvaluatedPointValue ObservedValue	   
        {
            get => _observedValue;
            // The value can only be set by the constructor, DoClone or FillProperties, which all
            // write the field directly and register it for sub-changes.
            set => throw new InvalidOperationException("Observed value of this group can't be changed.");
        }
        
        public static readonly IProperty AutoRegenerateProperty;
        
        public bool AutoRegenerate
        {
            get => _autoRegenerate;
            // Toggling this also flips the generated flag on existing children in
            // DoOnPropertyChanged.
            set => SetValue(nameof(AutoRegenerate), _autoRegenerate != value, value, ref _autoRegenerate);
        }

        /// <summary>
        /// Builds a ready-to-use group: a DaylightRatioNormal observed value that shows point
        /// values and points, with isolines, filled isolines, normals and names display cleared,
        /// plus an EvaluatedPoint template on the given layer.
        /// </summary>
        public static DaylightRatioInRoomGroup CreateInitialized(ISceneNodeLayer layer)
	    {
            DaylightRatioNormal observedValue = DaylightRatioNormal.CreateInitialized(Daylight.Properties.Resources.DaylightRatio);
            BuildingDesign.Helper.SetViewEvaluationPointsValues(observedValue.Material, true);
            BuildingDesign.Helper.SetViewEvaluationPoints(observedValue.Material, true);

            observedValue.Material.ClearValueFast(BuildingDesign.Helper.ViewIsoLinesProperty);
            observedValue.Material.ClearValueFast(BuildingDesign.Helper.ViewFilledIsoLinesProperty);
            observedValue.Material.ClearValueFast(BuildingDesign.Helper.ViewEvaluationPointNormalProperty);
            observedValue.Material.ClearValueFast(BuildingDesign.Helper.ViewNamesProperty);

		    DaylightRatioInRoomGroup group = new DaylightRatioInRoomGroup(observedValue);

            group.SetSemantic("EvaluatedPointsGroup");
            group.Template = new EvaluatedPoint(layer);
            group.Layer = layer;

            return group;
	    }

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);

            // Stored under the same keys that Activator.FillProperties reads, where a missing
            // AutoRegenerate falls back to true.
            data.Add(ObservedValue, "ObservedValue", SerializationType.Node);
            data.AddValueType(AutoRegenerate, "AutoRegenerate");
        }

        protected override bool PrepareRegeneration()
        {
            // With AutoRegenerate off, the existing children are kept as they are instead of being
            // regenerated.
            if (!AutoRegenerate)
                return false;

            return base.PrepareRegeneration();
        }

        protected override void DoRegenerate()
        {
            // Points are produced only when the parent is a Room with a "Floor" geometry child;
            // otherwise the method returns without adding children.
            if (!(Parent is Room.Room room)) return;

            IGeometryNode<Vector3> floorNode = room.FirstOrDefaultDirectSemanticChild("Floor") as IGeometryNode<Vector3>;
            if (floorNode == null) return;

            List<PointTuple<Vector3>> points = new List<PointTuple<Vector3>>();

            HashSet<IGeometryNode<Vector3>> wallsWithOpenings = GetWallsWithOpenings(room);

            List<Vector3> checkPoints = new List<Vector3>();
            Vector3 floorNormal = floorNode.WorldSpacePlaneNormal();
            foreach (IGeometryNode<Vector3> wall in wallsWithOpenings)
            {
                checkPoints.Clear();

                // A horizontal direction along the wall: for a wall normal (1,0,0) and a floor
                // normal (0,1,0), the cross product is (0,0,1).
                Vector3 wallOrthogonal = wall.WorldSpacePlaneNormal().CrossProduct(floorNormal).Normalized;

                // Adds three points: one near the bottom centre of the wall and one a quarter of
                // the width to each side. Geometry that is neither a rectangle nor a polygon, or
                // that has no bounding box, adds none, and such walls are skipped.
                AddCheckPoints(wall, wallOrthogonal, checkPoints);

                if (checkPoints.Count == 0)
                    continue;
                
                // The average distance to the room's walls over the three check points, halved and
                // capped at 3, sets how far the point moves off the wall. For example, an average
                // of 5 gives 2.5, and an average of 8 gives 3.
                double posOffset = GetDistanceFromCheckPoints(room, wall.WorldSpacePlaneNormal(), checkPoints, true) / 2;
                posOffset = Math.Min(posOffset, 3);
                // Only the centre check point is kept; the two side points were needed just for
                // the averaged depth above.
                checkPoints.RemoveToEnd(1);
                checkPoints[0] = checkPoints[0] + wall.WorldSpacePlaneNormal() * posOffset; // Position is moved towards the wall center

                // The largest reach along the wall in each direction, measured from the moved
                // point.
                double dist = GetDistanceFromCheckPoints(room, wallOrthogonal, checkPoints, false);
                double dist2 = GetDistanceFromCheckPoints(room, wallOrthogonal.Negated, checkPoints, false);

                // Each reach is shortened by 1, or set to 0 when it is 1 or less. For example, 4.2
                // becomes 3.2 and 0.7 becomes 0.
                if (dist > 1)
                    dist--;
                else
                    dist = 0;
                 if (dist2 > 1)
                    dist2--;
                else
                    dist2 = 0;

                // The point and direction are computed in world space and are converted into the
                // room's local space when the room has an inverse global transformation. The
                // world-space reaches are then applied along the converted direction.
                ITransformation<Vector3, double> globTransformation = room.InverseGlobalTransformation;
                
                if (globTransformation != null)
                {
                    checkPoints[0] = globTransformation.TransformPoint(checkPoints[0]);
                    globTransformation.TransformVector(ref wallOrthogonal);
                }
                Vector3 point1 = checkPoints[0];
                Vector3 point2 = checkPoints[0];

                // The height X2 is replaced by a fixed 0.85, overriding the near-floor height
                // chosen in AddCheckPoints.
                point1.X2 = 0.85;
                point1 += wallOrthogonal * dist; // orthogonal from the wall towards right
                point2.X2 = 0.85;
                point2 += wallOrthogonal.Negated * dist2; // orthogonal from the wall towards left
                points.Add(new PointTuple<Vector3>(point1, point2));
            }

            // The setting is squared because it is compared against DistanceSquared. For example,
            // a tolerance of 0.5 becomes 0.25.
            double tolerance = Math.Pow(ApplicationSettings.Instance.GetValue<double>(Helper.DaylightRatioInTheRoomDistanceToleranceProperty), 2);
            List<PointTuple<Vector3>> joinList = new List<PointTuple<Vector3>>();
            // Later pairs whose Point1 and Point2 both lie within tolerance of this pair's Point1
            // and Point2 are removed and averaged into it. A pair stored in reversed order is not
            // matched.
            for (int i = 0; i < points.Count; i++)
            {
                PointTuple<Vector3> point = points[i];

                joinList.Clear();
                joinList.Add(point);

                // Walks backwards so that RemoveAt(j) does not shift entries that are still to be
                // checked. Because j stays above i, the current index remains valid.
                for (int j = points.Count - 1; j > i; j--)
                {
                    PointTuple<Vector3> point2 = points[j];
                    // Matches are compared against the original pair, not against the running
                    // average.
                    if (point.Point1.DistanceSquared(point2.Point1) < tolerance && point.Point2.DistanceSquared(point2.Point2) < tolerance)
                    {
                        joinList.Add(point2);
                        points.RemoveAt(j);
                    }
                }

                if (joinList.Count > 1)
                {
                    Vector3 newPoint1 = LorsaRa.Math.LinearAlgebra.Helper.Average(joinList.Select(p => p.Point1).ToArray());
                    Vector3 newPoint2 = LorsaRa.Math.LinearAlgebra.Helper.Average(joinList.Select(p => p.Point2).ToArray());
                    points[i] = new PointTuple<Vector3>(newPoint1, newPoint2);
                }
            }

            // Every pair yields two children numbered consecutively, so three pairs produce points
            // 1 to 6. All clones share one cloning context.
            int pointNumber = 1;
            SceneNodeCloningContext context = new SceneNodeCloningContext();
            foreach (PointTuple<Vector3> point in points)
            {
                ISceneNode<Vector3> child = CloneTemplate(context);
                child.Transform(MatrixD3.Translation(point.Point1));
                child.Name = BuildingDesign.Properties.Resources.Point + " " + pointNumber++;
                Children.Add(child);

                child = CloneTemplate(context);
                child.Transform(MatrixD3.Translation(point.Point2));
                child.Name = BuildingDesign.Properties.Resources.Point + " " + pointNumber++;
                Children.Add(child);
            }
        }
    
        /// <summary>
        /// Collects walls that hold enabled openings other than room-to-room ones; the HashSet
        /// keeps a wall shared by several openings only once. An opening in a sloped ceiling is
        /// mapped to the first rectangular room wall that lies under that ceiling.
        /// </summary>
        private HashSet<IGeometryNode<Vector3>> GetWallsWithOpenings(Room.Room room)
        {
            List<IGeometryNode> openings = new List<IGeometryNode>();
            HashSet<IGeometryNode<Vector3>> walls = new HashSet<IGeometryNode<Vector3>>();

            // Ceiling openings are considered only when the room has at least one ceiling whose
            // normal points mostly downward, with a dot product with -E2 above 0.9.
            bool processCeilings = room.FindSemanticPath("Ceiling").Any(c => c.WorldSpacePlaneNormal().DotProduct(Vector3.E2Negated) > 0.9);

            BuildingDesign.Opening.Helper.FindEnabledOpeningGeometryNodes(room, openings);
            BuildingDesign.Opening.Helper.RemoveRoomToRoomOpenings(openings, room);

            foreach (IGeometryNode opening in openings)
            {
                // Windows and doors
                if (opening.FindSemanticParent(BuildingDesign.Project.Helper.WallsSemantics) is IGeometryNode<Vector3> parentNode)
                {
                    if (parentNode.Semantic() == "Wall")
                        walls.Add(parentNode);
                    else if (parentNode.Semantic() == "Ceiling" && processCeilings)
                    {
                        // Check whether it is not a flat ceiling
                        if (parentNode.WorldSpacePlaneNormal().DotProduct(Vector3.E2Negated) < 0.9) 
                        {
                            IIntersectable<Vector3> ceilingIntersectable = parentNode.CreateIntersectable();
                            foreach (IGeometryNode<Vector3> wallNode in room.Walls)
                            {
                                IBoundingBox<Vector3> boundingBox = wallNode.BoundingBox;
                                if (boundingBox != null && wallNode.Geometry is Rectangle rectangle)
                                {
                                    Vector3 point = boundingBox.Position;
                                    Vector3 normal = (wallNode.Geometry as Rectangle).PlaneNormal;
                                    wallNode.Transformation?.TransformVector(ref normal);

                                    // Move slightly away from the center => in order not to get the BB center in intersection
                                    point += normal * 0.1;

                                    if (ceilingIntersectable.Intersects(point, Vector3.E2, LineTypes.Ricochet))
                                    {
                                        walls.Add(wallNode);
                                        // Stops at the first wall found, so each ceiling opening
                                        // contributes at most one wall.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return walls;
        }

        /// <summary>
        /// Casts a ray from each check point along the given direction against every wall with an
        /// intersectable and collects the hit distances. It returns their average or their maximum,
        /// or 0 when there are no hits.
        /// </summary>
        private static double GetDistanceFromCheckPoints(Room.Room room, Vector3 normal,
            IList<Vector3> checkPoints, bool average)
        {
            List<PointIntersection<Vector3>> intersections = new List<PointIntersection<Vector3>>();
            List<double> distances = new List<double>();
            foreach (IGeometryNode node in room.Walls.OfType<IGeometryNode>())
            {
                IIntersectable<Vector3> intersectable = node.Intersectable;

                if (intersectable == null) continue;

                foreach (Vector3 point in checkPoints)
                {
                    intersectable.IntersectionPoints(intersections, point, normal, LineTypes.Ricochet);

                    foreach (PointIntersection<Vector3> i in intersections)
                    {
	                    // Hits with an undefined or zero normal carry no usable facing and are
	                    // ignored.
	                    if (i.Normal.IsNaN())
		                    continue;

	                    if (i.Normal.IsZero)
		                    continue;

	                    // Keeps only surfaces facing back against the ray.
	                    if (i.Normal.DotProduct(normal) > 0) // towards wall
		                    continue;

	                    // Equal distances are kept once, so the average is over distinct values.
	                    // For example, hits at 2, 2 and 4 average to 3, not 2.67.
	                    distances.AddNotContained(i.Point.Distance(point));
                    }
                    // The same intersection buffer is reused for every ray, so it is emptied after
                    // each point.
                    intersections.Clear();
                }
            }

            if (distances.Count > 0)
            {
                if (average)
                    return distances.Average();
                else
                    return distances.Max();
            }
            return 0;
        }

        /// <summary>
        /// The side points are computed from points[0], so callers must pass an empty list, which
        /// is why DoRegenerate clears it for each wall.
        /// </summary>
        private static void AddCheckPoints(IGeometryNode<Vector3> wall, Vector3 wallOrthogonal, IList<Vector3> points)
        {
            if (wall.Geometry is Rectangle rectangle)
            {
                IBoundingBox<Vector3> boundingBox = wall.GetGlobalBoundingBoxOfThisNode();
                if (boundingBox == null) return;
                
                // Half of the half-width, which is a quarter of the wall width. For example, a
                // 4-wide wall gives HalfSize 2 and an offset of 1.
                double halfWidth = rectangle.HalfSize.Width * 0.5;

                Vector3 point1 = boundingBox.Position;
                // Lowers the height by the box half-height less 0.05. For example, a position at
                // 1.5 with a half-height of 1.5 ends at 0.05.
                point1.X2 -= boundingBox.HalfSize.X2 - 0.05; // SPECIFIC for WDLS and IESVE - receiving evaluated points in 0.0 not on 0.05
                points.Add(point1);
                points.Add(points[0] + wallOrthogonal * halfWidth);
                points.Add(points[0] - wallOrthogonal * halfWidth);
            }
            else if (wall.Geometry is Polygon polygon)
            {
                IBoundingBox<Vector3> boundingBox = wall.GetGlobalBoundingBoxOfThisNode();
                if (boundingBox == null) return;

                // For polygons, the width comes from the polygon's own bounding box along X1
                // rather than from the global box.
                double halfWidth = polygon.BoundingBox.HalfSize.X1 * 0.5;

                Vector3 point1 = boundingBox.Position;
                point1.X2 -= boundingBox.HalfSize.X2 - 0.05; // SPECIFIC for WDLS and IESVE - receiving evaluated points in 0.0 not on 0.05
                points.Add(point1);
                points.Add(points[0] + wallOrthogonal * halfWidth);
                points.Add(points[0] - wallOrthogonal * halfWidth);
            }
        }

        void IAutomaticalyUpdatedGroup.Regenerate() => Regenerate();

        /// <summary>
        /// Moving the group to another parent regenerates it, because the points depend on the
        /// room's floor and walls.
        /// </summary>
        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            
            if(propertyName == nameof(Parent))
            {
                Regenerate();
            }
            else if(propertyName == nameof(AutoRegenerate))
            {
                // Children are marked as generated only while AutoRegenerate is on, matching the
                // gate in PrepareRegeneration.
                foreach (ISceneNode<Vector3> node in Children)
                {
                    node.SetIsGenerated(AutoRegenerate);
                }
            }
        }

        protected override void DoOnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.DoOnPropertyChanged(e);
            // Also passes the event to the handler shared by evaluated-point groups.
            BuildingDesign.EvaluatedPoints.Helper.DoOnPropertyChanged(this, e);
        }

        protected override object DoClone(object context)
        {
            DaylightRatioInRoomGroup clone = base.DoClone(context) as DaylightRatioInRoomGroup;
            // The clone holds the result of CloneOrDefault instead of the original's reference and
            // listens to it, so its sub-change events come from its own value.
            clone._observedValue = ObservedValue.CloneOrDefault();
            clone.RegisterSubChange(true, clone._observedValue, nameof(ObservedValue));
            return clone;
        }
        
        protected override void OnSubChanged(object sender, EventArgs e, object data)
        {
            base.OnSubChanged(sender, e, data);

            // Edits inside the observed value are reported as a change of
            // "ObservedValue.Material".
            if (sender == _observedValue)
                OnPropertyChanged("ObservedValue.Material");
        }

        /// <summary>
        /// Deserialization creates the group with the parameterless constructor and then restores
        /// its fields from the stored data.
        /// </summary>
        public new class Activator : SceneNodeFactory<Vector3>.Activator
        {
	        public override object CreateObject(IDeserializationData data)
	        {
                return new DaylightRatioInRoomGroup();
	        }

	        public override void FillProperties(IDeserializationData data, object item)
	        {
                    base.FillProperties(data, item);
		
			        DaylightRatioInRoomGroup group = item as DaylightRatioInRoomGroup;
                    // Defaults to true when the stored data has no AutoRegenerate entry.
                    group._autoRegenerate = data.GetPropertyValue(nameof(AutoRegenerate), true);
                    group._observedValue = data.GetPropertyValue(nameof(ObservedValue)) as IEvaluatedPointValue;
                    group.RegisterSubChange(true, group._observedValue, nameof(ObservedValue));
	        }
        }

        private IEvaluatedPointValue _observedValue;
        private bool _autoRegenerate;

        static DaylightRatioInRoomGroup()
        {
            // The Template and Transformation metadata adjustments here are registered for the
            // GridEvaluatedPointsGroupInRoom type.
            Metadata.IsEnabled.SetValue(TemplateProperty.Metadata, false, typeof(GridEvaluatedPointsGroupInRoom));
            Metadata.Name.SetValue(TransformationProperty.Metadata, BuildingDesign.Properties.Resources.NodeFactoryRotation, typeof(GridEvaluatedPointsGroupInRoom));
            Metadata.Group.SetValue(TransformationProperty.Metadata, LorsaRa.Modelling.Properties.Resources.Group_GridNodeFactoryProperties, typeof(GridEvaluatedPointsGroupInRoom));

            // Defined here so that AvailableProperties can include it, with a resource-based name
            // and the "Group_Design" group.
            AutoRegenerateProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<DaylightRatioInRoomGroup>(nameof(AutoRegenerate));
            Metadata.Name.SetValue(AutoRegenerateProperty.Metadata, new ResourceValue<string>(nameof(AutoRegenerate)));
            Metadata.Group.SetValue(AutoRegenerateProperty.Metadata, new ResourceValue<string>("Group_Design"));
        }
    }
}
