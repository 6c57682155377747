/*
 * Computes, for each apartment, the floor area of its rooms that count as insolated, the total
 * counted room area and the desired insolated area, and stores all three as dynamic properties on
 * the apartment's evaluated-points group. Update only subscribes a handler to the light
 * calculator's completion event. When the calculator finishes, the handler classifies each room
 * through its Insolation or InsolationBalance group and sums floor areas taken from meshed floor
 * geometry. The required share is one half, or one third when a building is found that is not
 * marked secluded. A nested values provider later reads the stored areas to build a summary item
 * with a pass check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using SI = LorsaRa.Common.Qualities.SI;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Insolation.EvaluatedPoints.ObservedValues;
using BuildingDesign.Project;
using BuildingDesign.Report;
using BuildingDesign.Room;
using ResourcesP = BuildingDesign.Mimetra.Properties.Resources;
using Item = BuildingDesign.Computations.Summary.Item;

namespace BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues
{
    public class InsolationArea : EvaluatedPointValue
    {
        /// <summary>
        /// Built once in the static constructor and reused for both meshing passes in
        /// GetFloorPartUsedForInsolation, so the static constructor must have run before any floor
        /// is meshed.
        /// </summary>
        private static SurfaceMeshParameters<Vector3> _solidMeshParameters;

        public static readonly DynamicProperty InsolatedAreaProperty;

        public override string Name
        {
            get
            {
                return ResourcesP.InsolatedArea;
            }
        }

        public override double[] DefaultIsoValues
        {
            get
            {
                // The result is one area per group, not a field over points, so there are no
                // default iso levels.
                return new double[] { };
            }
        }

        public override DynamicProperty Property
        {
            get { return InsolatedAreaProperty; }
        }

        #region Default values

        public static InsolationArea CreateInitialized()
        {
            return new InsolationArea()
            {
                ValuesProvider = new InsolationAreaValuesProvider(),
            };
        }

        /// <summary>
        /// Reads the stored total area, so it is 0 until the completion handler has run. Example: a
        /// total area of 60 m² in a building that is not secluded gives 60 × 1/3 = 20 m².
        /// </summary>
        public double GetDefaultDesiredValue(IEvaluatedPointsGroup group)
        {
            return group.Value<double>(AreaProperty) * GetRequiredInsolationAreaRatio(group);
        }
        #endregion
        protected InsolationArea()
            : base("InsolationArea")
        {
        }

        public override ComputationResult Compute(Computation computation)
        {
            // Reports success without doing any work, because the values are written by the
            // completion handler instead.
            return new ComputationResult(true, null);
        }

        public override IComputation[] Update(IEvaluatedPointsGroup group, LightCalculator calculator)
        {
            // Removing before adding keeps a single subscription from this instance, however often
            // Update runs; returning null queues no computations.
            calculator.ComuptationCompleted -= OnComputationCompleted;
            calculator.ComuptationCompleted += OnComputationCompleted;
            return null;
        }

        public override IComputation CreateComputation(IEvaluatedPointsGroup group, Radiosity radiosity)
        {
            return null;
        }

        public override bool IsComputed(IEvaluatedPointsGroup group)
        {
            // The insolated area is the marker value; the total and desired areas are written in
            // the same step as it.
            return group.DP.Contains(InsolatedAreaProperty);
        }

        public override void Clear(IEvaluatedPointsGroup group, bool clearDesiredValue)
        {
            base.Clear(group, clearDesiredValue);
            // All three values written by the completion handler are cleared together, so none of
            // them is left over from an earlier run.
            group.DP.ClearValueFast(InsolatedAreaProperty);
            group.DP.ClearValueFast(AreaProperty);
            group.DP.ClearValueFast(InsolatedAreaDesiredProperty);
        }

        public override bool IsCompatible(Radiosity.ComputationTypeEnum computationType)
        {
            // Only these three calculation types accept this value; every other type is rejected.
            switch (computationType)
            {
                case Radiosity.ComputationTypeEnum.RadiosityUsingDeviceCoords:
                case Radiosity.ComputationTypeEnum.PhotonMapping:
                case Radiosity.ComputationTypeEnum.PhotonMappingWithCaching:
                    return true;

                default: return false;
            }
        }

        static InsolationArea()
        {
            // The item property and InsolatedAreaProperty share the same resource name object
            // created on the next line, so the summary column and the group property show the same
            // label.
            SumaryItemInsolationAreaItemProperty = DynamicProperty.Register<ItemValueWithLimit>("InsolationAreaItem", typeof(Item), null, true);
            ResourceValue<string> result = new ResourceValue<string>("InsolatedArea");

            InsolatedAreaProperty = DynamicProperty.Register("InsolationArea", 0.0, true);
            Metadata.Group[InsolatedAreaProperty.Metadata] = BuildingDesign.Properties.Resources.Computation;
            Metadata.Name.SetValue(InsolatedAreaProperty.Metadata, result);
            Metadata.IsReadOnly[InsolatedAreaProperty.Metadata] = true;
            Metadata.Quality[InsolatedAreaProperty.Metadata] = SI.Derived.SquareMeter;
            Metadata.NumberFormat[InsolatedAreaProperty.Metadata] = "F1";

            InsolatedAreaDesiredProperty = DynamicProperty.Register("DesiredInsolatedArea", 0.0, true);
            Metadata.IsReadOnly[InsolatedAreaDesiredProperty.Metadata] = true;
            Metadata.Name.SetValue(InsolatedAreaDesiredProperty.Metadata, new ResourceValue<string>("DesiredValue"));
            Metadata.Group[InsolatedAreaDesiredProperty.Metadata] = BuildingDesign.Properties.Resources.Computation;
            Metadata.Quality[InsolatedAreaDesiredProperty.Metadata] = SI.Derived.SquareMeter;
            Metadata.NumberFormat[InsolatedAreaDesiredProperty.Metadata] = "F1";

            AreaProperty = DynamicProperty.Register("Area", 0.0, true);
            Metadata.Group[AreaProperty.Metadata] = BuildingDesign.Properties.Resources.Computation;
            Metadata.Name[AreaProperty.Metadata] = LorsaRa.Math.Properties.Resources.Area;
            Metadata.IsReadOnly[AreaProperty.Metadata] = true;
            Metadata.Quality[AreaProperty.Metadata] = SI.Derived.SquareMeter;
            Metadata.NumberFormat[AreaProperty.Metadata] = "F1";

            Metadata.Name.SetValue(SumaryItemInsolationAreaItemProperty.Metadata, result);
            Metadata.NumberFormat[SumaryItemInsolationAreaItemProperty.Metadata] = "F1";

            BuildingDesign.Report.Helper.InitParagraphAllocator(SumaryItemInsolationAreaItemProperty.Property);
            // The fixed-count mesher is passed as both mesher arguments of the shared floor mesh
            // parameters.
            var mesher = SimpleMesher.FixedCount(BuildingDesign.Project.Helper.ElementsCount, BuildingDesign.Project.Helper.DefaultMeshStep);
            _solidMeshParameters = new SurfaceMeshParameters<Vector3>(mesher, mesher, 100.0);
        }

        private void OnComputationCompleted(object sender, EventArgs e)
        {
            (sender as LightCalculator).ComuptationCompleted -= OnComputationCompleted;
            // Apartments are visited one at a time, and each apartment's result goes only to its
            // own InsolationArea group; apartments without such a group are skipped.
            foreach (ISceneNode<Vector3> apartmentNode in (sender as LightCalculator).Project.Scene().FindSemanticPath("Apartment", false))
            {
                IEvaluatedPointsGroup group = apartmentNode.FindSemanticPath("EvaluatedPointsGroup", false).OfType<IEvaluatedPointsGroup>().FirstOrDefault(g => g.ObservedValue is InsolationArea);
                if (group.IsNull())
                {
                    continue;
                }
                List<ISceneNode<Vector3>> rooms = apartmentNode.FindSemanticPath("Room", true);
                // d collects insolated room area and d2 non-insolated room area; a room with
                // neither kind of group adds to neither.
                double d = 0.0;
                double d2 = 0.0;
                foreach (ISceneNode<Vector3> room in rooms)
                {
                    IEnumerable<IEvaluatedPointsGroup> enumerable = room.FindSemanticPath("EvaluatedPointsGroup", false).OfType<IEvaluatedPointsGroup>();
                    double insolated = 0.0;
                    double notInsolated = 0.0;
                    // Both calls add to the same two accumulators. Example: a room of 15 m² that
                    // passes the interval check but fails the balance check ends with insolated =
                    // 15 and notInsolated = 15, and then counts once, in d.
                    ProcessInsolationGroups(ref insolated, ref notInsolated, room, enumerable);
                    ProcessInsolationBalanceGroups(ref insolated, ref notInsolated, room, enumerable);
                    // A room holding both kinds of group counts once, as insolated when either
                    // group finds it so.
                    if (insolated > 0.0)
                        d += GetRoomArea(room);
                    else if (notInsolated > 0.0)
                        d2 += GetRoomArea(room);
                }
                double requiredInsolationAreaRatio = GetRequiredInsolationAreaRatio(group);
                group.DP.SetValueFast(InsolatedAreaProperty, d);
                // Example: d = 40 and d2 = 20 store a total of 60 and, in a building that is not
                // secluded, a desired area of 60 × 1/3 = 20.
                group.DP.SetValueFast(AreaProperty, d + d2);
                group.DP.SetValueFast(InsolatedAreaDesiredProperty, (d + d2) * requiredInsolationAreaRatio);
            }
        }


        /// <summary>
        /// Uses only the first InsolationBalance group of the room. A value below the minimal
        /// balance counts the room as not insolated; a value equal to it or above counts it as
        /// insolated.
        /// </summary>
        private static void ProcessInsolationBalanceGroups(ref double insolatedArea, ref double notInsolatedArea, ISceneNode<Vector3> room, IEnumerable<IEvaluatedPointsGroup> groups)
        {
            IEvaluatedPointsGroup group = groups.FirstOrDefault(g => g.ObservedValue is InsolationBalance);
            if (group != null)
            {
                InsolationBalance insolationBalance = group.ObservedValue as InsolationBalance;
                if (group.Value<double>(insolationBalance.Property) < BuildingDesign.Insolation.Helper.MinimalRoomInsolationBalance)
                {
                    notInsolatedArea += GetRoomArea(room);
                    return;
                }
                insolatedArea += GetRoomArea(room);
            }
        }

        /// <summary>
        /// Uses only the first Insolation group of the room. A missing interval, or an interval
        /// shorter than the room limit, counts the room as not insolated.
        /// </summary>
        private static void ProcessInsolationGroups(ref double insolatedArea, ref double notInsolatedArea, ISceneNode<Vector3> room, IEnumerable<IEvaluatedPointsGroup> groups)
        {
            IEvaluatedPointsGroup group = groups.FirstOrDefault(g => g.ObservedValue is Insolation);
            if (group != null)
            {
                InsolationInterval insolationInterval = group.Value<InsolationInterval>(InsolationBase.InsolationProperty);
                if (insolationInterval == null || insolationInterval.InsolationLength < BuildingDesign.Insolation.Helper.RoomInsolationLimit)
                {
                    notInsolatedArea += GetRoomArea(room);
                    return;
                }
                insolatedArea += GetRoomArea(room);
            }
        }

        /// <summary>
        /// Nodes that are not rooms, and rooms without a floor mesh, contribute 0.
        /// </summary>
        private static double GetRoomArea(ISceneNode<Vector3> roomNode)
        {
            Room.Room room = roomNode as Room.Room;
            if (room.IsNull())
            {
                return 0.0;
            }
            PolygonMesh floorPartUsedForInsolation = GetFloorPartUsedForInsolation(room);
            if (floorPartUsedForInsolation == null)
            {
                return 0.0;
            }
            return floorPartUsedForInsolation.Area;
        }

        /// <summary>
        /// Each meshable floor node is meshed into a scratch mesh, moved by that node's own
        /// transformation, and then meshed into polygonMesh2. polygonMesh2 is not cleared inside
        /// the loop, so it receives the output of every floor node. A room without floor nodes
        /// yields an empty mesh.
        /// </summary>
        public static PolygonMesh GetFloorPartUsedForInsolation(Room.Room room)
        {
            _ = room.Geometry.Height;
            PolygonMesh polygonMesh = new PolygonMesh(new List<Vector3>(), new List<IndexPolygon>());
            PolygonMesh polygonMesh2 = new PolygonMesh(new List<Vector3>(), new List<IndexPolygon>());
            foreach (IGeometryNode<Vector3> item in room.FindSemanticPath("Floor", false).OfType<IGeometryNode<Vector3>>())
            {
                if (item.Geometry is IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> meshable)
                {
                    // The scratch mesh is cleared for each node, so a floor that was already
                    // transformed is not transformed again with the next node.
                    polygonMesh.Clear();
                    meshable.Mesh(polygonMesh, _solidMeshParameters);
                    polygonMesh.TransformAndApplyWithoutNotification(item.Transformation);
                    polygonMesh.Mesh(polygonMesh2, _solidMeshParameters);
                }
            }
            // A translation does not change the area, so this 0.1 lift along Y leaves the result
            // of GetRoomArea unchanged.
            polygonMesh2.TransformAndApplyWithoutNotification(MatrixD3.Translation(0.0, 0.1, 0.0));
            return polygonMesh2;
        }

        public static double GetRequiredInsolationAreaRatio(IEvaluatedPointsGroup group)
        {
            // Stays 0.5 when no building is found or the building is marked secluded.
            double result = 0.5;
            ISceneNode<Vector3> sceneNode = group.Building();
            if (sceneNode != null && !sceneNode.Value<bool>(Helper.IsBuildingSecludedProperty))
            {
                result = 0.33333333333333331;
            }
            return result;
        }

        protected override DynamicProperty DesiredValueProperty
        {
            get { return InsolatedAreaDesiredProperty; }
        }

        /// <summary>
        /// No surroundings target exists for this value.
        /// </summary>
        protected override DynamicProperty DesiredSurroundingsValueProperty
        {
            get { return null; }
        }

        /// <summary>
        /// Min, mid and max all point to the single insolated area, because each group holds one
        /// value and not a spread over points.
        /// </summary>
        protected override DynamicProperty MinValueProperty
        {
            get { return InsolatedAreaProperty; }
        }

        protected override DynamicProperty MidValueProperty
        {
            get { return InsolatedAreaProperty; }
        }

        protected override DynamicProperty MaxValueProperty
        {
            get { return InsolatedAreaProperty; }
        }

        protected override EvaluatedPointValueMaterial CreateDefaultMaterial()
        {
            return new EvaluatedPointValueMaterial();
        }


        public static readonly DynamicProperty AreaProperty;

        public static readonly DynamicProperty InsolatedAreaDesiredProperty;

        public static DynamicProperty SumaryItemInsolationAreaItemProperty;

        public class Activator : EvaluatedPointValue.Activator
        {
            public override object CreateObject(IDeserializationData data)
            {
                return new InsolationArea();
            }

            public override void FillProperties(IDeserializationData data, object item)
            {
                base.FillProperties(data, item);
                InsolationArea insolationArea = item as InsolationArea;
                // Data read with a reader version below 25 may lack a values provider, so a new
                // one is attached only in that case.
                if (data.Reader.Version < 25 && insolationArea.ValuesProvider == null)
                {
                    insolationArea.ValuesProvider = new InsolationAreaValuesProvider();
                }
            }
        }

        /// <summary>
        /// Holds no state: Serialize writes nothing, and its Activator rebuilds an empty instance.
        /// </summary>
        public class InsolationAreaValuesProvider : IValuesProvider, ISerializable
        {
            public void AddValues(Item item, IList<IProperty> properties, IEvaluatedPointsGroup group)
            {
                double area = group.Value<double>(AreaProperty);
                // An item value is set only when the total area is positive. The property is still
                // added to the list below, so the column exists even for groups without a value.
                if (area > 0.0)
                {
                    double insolatedArea = group.Value<double>(InsolatedAreaProperty);
                    // The ratio is read once and captured in the check. For example, if the check
                    // gets 25 and 60 with a ratio of one third, it passes because 25 ≥ 20.
                    double areaRatio = InsolationArea.GetRequiredInsolationAreaRatio(group);
                    MetadataCollection metadataCollection = InsolatedAreaProperty.Metadata;
                    ((DynamicProperties)item).SetValue(SumaryItemInsolationAreaItemProperty, ItemValueWithLimit.Create(insolatedArea, area, Metadata.Quality[metadataCollection], metadataCollection, metadataCollection, group, (double a, double b) => a >= b * areaRatio));
                }
                properties.AddNotContained(SumaryItemInsolationAreaItemProperty.Property);
            }

            public void Serialize(ISerializationData data)
            {
            }

            public class Activator : IObjectActivator
            {
                public bool CanFillProperties
                {
                    // There are no stored properties to fill, so FillProperties is empty.
                    get { return false; }
                }

                public object CreateObject(IDeserializationData data)
                {
                    return new InsolationAreaValuesProvider();
                }

                public void FillProperties(IDeserializationData data, object item)
                {
                }
            }
        }
    }
}
