/*
 * A room-bound group of insolation points whose observed value is either a Mimetra Insolation or
 * an InsolationBalance. The ComputeBalance flag switches between the two by replacing
 * ObservedValue with a freshly initialized value. On regeneration the group collects the room's
 * enabled openings and drops room-to-room ones. Each opening that passes the size, position and
 * point-generation checks becomes a clone of the template, placed and oriented at the opening and
 * carrying the opening's wall normal, node and area.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Insolation;
using BuildingDesign.Insolation.EvaluatedPointsGroups;
using BuildingDesign.Insolation.Properties;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues;
using BuildingDesign.Mimetra.Properties;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.Mimetra.EvaluatedPointsGroups
{
    public class RoomInsolationGroup : RoomInsolationGroupBase
    {
        #region -class Activator

        public new class Activator : RoomInsolationGroupBase.Activator
        {
            #region implemented abstract members of Activator

            public override object CreateObject(IDeserializationData data)
            {
                // Passes the saved value, or null when it is absent, to the base constructor.
                return new RoomInsolationGroup(data.GetPropertyValue<IEvaluatedPointValue>(nameof(ObservedValue),null));
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Assigned once in the static constructor and appended to AvailableProperties.
        /// </summary>
        public static readonly IProperty ComputeBalanceProperty;

        #region construction

        static RoomInsolationGroup()
        {
            IProperty p = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<RoomInsolationGroup>(nameof(ComputeBalance), true, false, new ResourceValue<string>(nameof(BuildingDesign.Mimetra.Properties.Resources.ComputeBalance)));
            ComputeBalanceProperty = p;
            ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(p.Metadata, BuildingDesign.Helper.ComputationGroup);
            ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group)[p.Metadata] = BuildingDesign.Properties.Resources.Computation;
        }

        private RoomInsolationGroup(IEvaluatedPointValue observedValue)
            : base(observedValue)
        {
        }
        /// <summary>
        /// Starts with a plain Insolation value named after the given string. It tags the group
        /// with the EvaluatedPointsGroup semantic and uses a new EvaluatedPoint on the layer as the
        /// template for generated points.
        /// </summary>
        public RoomInsolationGroup(string observedValueName, ISceneNodeLayer layer) : this(BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues.Insolation.CreateInitialized(observedValueName))
        {
            this.SetSemantic("EvaluatedPointsGroup");
            Template = new BuildingDesign.EvaluatedPoints.EvaluatedPoint(layer);
            Layer = layer;
        }

        #endregion

        #region interface

        public bool ComputeBalance
        {
            get
            {
                // Not stored but derived from the type of ObservedValue, so assigning
                // ObservedValue directly also changes this flag.
                return (ObservedValue is BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues.InsolationBalance);
            }
            set
            {
                // A change happens only when value differs from the current flag, so !value equals
                // the current flag and is passed as the old value. The callback then replaces
                // ObservedValue, and the flag follows from the new value's type.
                SetValue<bool>(nameof(ComputeBalance), ComputeBalance != value, value, !value, computeBalance =>
                {
                    if (computeBalance)
                    {
                        ObservedValue = BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues.InsolationBalance.CreateInitialized();
                    }
                    else
                    {
                        // Switching the balance off names the new value after the Insolation
                        // resource text, not after the name given at construction.
                        var measure = BuildingDesign.Insolation.Properties.Resources.Insolation;
                        ObservedValue = BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues.Insolation.CreateInitialized(measure);
                    }
                }, true);
            }
        }
        #endregion

        public override IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                return base.AvailableProperties.Concat(new IProperty[] { ComputeBalanceProperty});
            }
        }

        protected override void DoRegenerate()
        {
            // Without an owning room, nothing is generated.
            var room = Project.Helper.Room(this);
            if (room.IsNull())
                return;

            var openings = new List<IGeometryNode>();
            Opening.Helper.FindEnabledOpeningGeometryNodes(room, openings);
            Opening.Helper.RemoveRoomToRoomOpenings(openings, room);

            LorsaRa.Common.Collections.DynamicProperty glassOffsetProperty = null;
            // When the current project enables points on the opening glass, the glass-to-parapet
            // distance property is passed to point generation. Otherwise null is passed.
            if (((LorsaRa.Data.Project.ProjectsViewModel)AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel).CurrentProjectViewModel?.Model is Project.Project project && project.Value<bool>(Helper.GenerateInsolationPointsOnOppeningGlassProperty))
                glassOffsetProperty = Opening.Helper.GlassToParapetDistanceProperty;

            // Names count only the accepted openings. For example, if the second of three openings
            // fails a check, the points are named 1 and 2.
            var index = 1;
            var context = new SceneNodeCloningContext(false, false);

            foreach (var node in openings)
            {
                Vector3 position, normal, c, wallNormal;
                double area;

                // The && chain short-circuits, so points are generated only for openings that pass
                // both the size and the position checks.
                if ( Helper.IsSizeOpeningValid(node)
                    && Helper.IsPositionOpeningValid(node)
                    && BuildingDesign.Insolation.Helper.GenerateEvaluatedPoint(room, node, glassOffsetProperty, out position, out normal, out c, out wallNormal, out area)
                    )
                {
                    var item = CloneTemplate(context);

                    // R1 is the normalized cross product of the position and normal vectors, R2 is
                    // the normal, and R3 is the negated position. The translation by c then moves
                    // the point into place.
                    var transformation = MatrixD3.Identity;
                    transformation.R1 = new Vector4(position.CrossProduct(normal).Normalized, 0.0);
                    transformation.R2 = new Vector4(normal, 0.0);
                    transformation.R3 = new Vector4(position.Negated, 0.0);
                    transformation.Translate(c);

                    item.Transform(transformation);

                    // Each point keeps its opening's wall normal, node and area as dynamic
                    // properties.
                    item.DP.SetValueFast(BuildingDesign.Insolation.Helper.WallNormalProperty, wallNormal);
                    item.DP.SetValueFast(BuildingDesign.Insolation.Helper.OpeningNodeProperty, node);
                    item.DP.SetValueFast(BuildingDesign.Insolation.Helper.OpeningAreaProperty, area);
                    item.Name = $"{BuildingDesign.Properties.Resources.Point} {index++}";
                    Children.Add(item);
                }
            }
        }

        /// <summary>
        /// Accepts only the two Mimetra value types that ComputeBalance switches between.
        /// </summary>
        protected override bool IsValidObservedValue(IEvaluatedPointValue value)
        {
            return value is BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues.Insolation ||
                value is BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues.InsolationBalance;
        }
    }
}
