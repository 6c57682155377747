/*
 * Builds luminaire poles around a crosswalk node and keeps them in step with that crosswalk and
 * its road. The class is a scene node factory: DoRegenerate clears its children and rebuilds one,
 * two or four pole nodes. It places them using the crosswalk's bounding box, the roadways of the
 * enclosing road and the design settings held in the fields. DoOnPropertyChanged and
 * OnCrosswalkPropertyChanged trigger regeneration and share the _skipRegeneration flag so that
 * changes raised during a rebuild do not start another one. Serialize and the nested Activator
 * write and read the settings under matching names, and OnActivated restores the crosswalk
 * subscription after loading.
 */
namespace BuildingDesign.Velnora.LuminaireGroups
{
    using LorsaRa;
    using LorsaRa.Common;
    using LorsaRa.Common.Collections;
    using LorsaRa.Common.Events;
    using LorsaRa.Common.PropertyDefinitions;
    using LorsaRa.Common.XML;
    using LorsaRa.Math.LinearAlgebra;
    using LorsaRa.Math.LinearAlgebra.Geometry;
    using LorsaRa.Modelling.Scene;
    using LorsaRa.Modelling.Scene.Nodes;
    using LorsaRa.Modelling.Scene.Nodes.Factories;
    using LorsaRa.Products.Electrical;
    using BuildingDesign.Project;
    using BuildingDesign.Properties;
    using BuildingDesign.Velnora;
    using BuildingDesign.Velnora.LuminaireModelFactories;
    using BuildingDesign.Velnora.Roads;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
    using System.Linq;
    using static LorsaRa.Common.Qualities.SI.Base;
    using static LorsaRa.Common.Qualities.SI.Derived;
    using Helper = BuildingDesign.Velnora.Helper;

    /// <summary>
    /// The crosswalk <see cref="Luminaire"/> group.
    /// </summary>
    public class CrosswalkLuminaireGroup : SceneNodeFactory<Vector3>, ILuminaireGroup
    {
        /// <summary>
        /// Represents the <see cref="IProperty"/> which specifies the distance of the poles from the crosswalk edge.
        /// </summary>
        public static readonly IProperty CrosswalkEdgeDistanceProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CrosswalkLuminaireGroup>(
            "CrosswalkEdgeDistance",
            true,
            false,
            new LorsaRa.Common.Collections.ResourceValue<string>("CrosswalkEdgeDistance"));

        /// <summary>
        /// Represents the <see cref="IProperty"/> which specifies the luminaire mounting height.
        /// </summary>
        public static readonly IProperty LuminaireHeightProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CrosswalkLuminaireGroup>(
            "LuminaireHeight",
            true,
            false,
            new LorsaRa.Common.Collections.ResourceValue<string>("LuminaireHeight"));

        /// <summary>
        /// Represents the <see cref="IProperty"/> which specifies the angle between pole and pole branch.
        /// </summary>
        public static readonly IProperty PoleBranchAngleProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CrosswalkLuminaireGroup>(
            "PoleBranchAngle",
            true,
            false,
            new LorsaRa.Common.Collections.ResourceValue<string>("PoleBranchAngle"));

        /// <summary>
        /// Represents the <see cref="IProperty"/> which specifies the offset of the luminaire to the road.
        /// </summary>
        public static readonly IProperty LuminaireToRoadOffsetProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CrosswalkLuminaireGroup>(
            "LuminaireToRoadOffset",
            true,
            false,
            new LorsaRa.Common.Collections.ResourceValue<string>("LuminaireToRoadOffset"));

        /// <summary>
        /// Represents the <see cref="IProperty"/> which specifies the distance between the pole and the road.
        /// </summary>
        public static readonly IProperty PoleToRoadDistanceProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CrosswalkLuminaireGroup>(
            "PoleToRoadDistance",
            true,
            false,
            new LorsaRa.Common.Collections.ResourceValue<string>("PoleToRoadDistance"));

        /// <summary>
        /// Represents the <see cref="IProperty"/> which specifies the pole rotation angle.
        /// </summary>
        public static readonly IProperty PoleRotationProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CrosswalkLuminaireGroup>(
            "PoleRotation",
            true,
            false,
            new LorsaRa.Common.Collections.ResourceValue<string>("PoleRotation"));

        /// <summary>
        /// Represents the <see cref="IProperty"/> which specifies the placement of the poles.
        /// </summary>
        public static readonly IProperty PlacementProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CrosswalkLuminaireGroup>(
            "Placement",
            true,
            false,
            new LorsaRa.Common.Collections.ResourceValue<string>("RoadLuminairesPlacement"));

        /// <summary>
        /// Represents the <see cref="IProperty"/> which specifies luminaire rotation angle.
        /// </summary>
        public static readonly IProperty LuminaireRotationProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CrosswalkLuminaireGroup>(
            "LuminaireRotation",
            true,
            false,
            new LorsaRa.Common.Collections.ResourceValue<string>("LuminaireRotation"));

        /// <summary>
        /// Represents the <see cref="IProperty"/> which specifies luminaire tilt angle.
        /// </summary>
        public static readonly IProperty LuminaireTiltProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CrosswalkLuminaireGroup>(
            "LuminaireTilt",
            true,
            false,
            new LorsaRa.Common.Collections.ResourceValue<string>("LuminaireTilt"));

        /// <summary>
        /// Represents the <see cref="IProperty"/> which specifies luminaire yaw angle.
        /// </summary>
        public static readonly IProperty LuminaireYawProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CrosswalkLuminaireGroup>(
            "LuminaireYaw",
            true,
            false,
            new LorsaRa.Common.Collections.ResourceValue<string>("LuminaireYaw"));

        /// <summary>
        /// Represents the <see cref="IProperty"/> which specifies the pole beam length.
        /// </summary>
        public static readonly IProperty PoleBeamLengthProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CrosswalkLuminaireGroup>(
            "PoleBeamLength",
            true,
            true,
            new LorsaRa.Common.Collections.ResourceValue<string>("PoleBeamLength"));

        /// <summary>
        /// Represents the <see cref="IProperty"/> which specifies if the luminaire should be reversed.
        /// </summary>
        public static readonly IProperty MirrorChracteristicProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CrosswalkLuminaireGroup>(
            "MirrorChracteristic",
            true,
            false,
            new LorsaRa.Common.Collections.ResourceValue<string>("MirrorChracteristic"));

        /// <summary>
        /// Crosswalk node the poles are laid out against; DoRegenerate copies its transformation
        /// and reads its bounding box, and while it is set the group listens to its PropertyChanged
        /// event.
        /// </summary>
        private ISceneNode<Vector3> _crosswalk;
        private double _crosswalkEdgeDistance;
        private double _luminaireHeight;
        private double _poleBranchAngle;
        private double _luminaireToRoadOffset;
        private double _poleToRoadDistance;
        private double _poleRotation;
        private double _luminaireRotation;
        private double _luminaireTilt;
        private double _luminaireYaw;
        private PlacementType _placement;
        /// <summary>
        /// Reentrancy guard shared by DoOnPropertyChanged and OnCrosswalkPropertyChanged; while
        /// true, further change notifications do not regenerate, so nested changes raised by
        /// Regenerate or by reassigning Crosswalk cannot recurse.
        /// </summary>
        private bool _skipRegeneration;
        /// <summary>
        /// When true, DoRegenerate swaps the main luminaire with its C90-mirrored copy before
        /// handing them to the poles.
        /// </summary>
        private bool _mirrorChracteristic;

        /// <summary>
        /// Gives each design property its unit quality (Meter for lengths, Radian for angles) and
        /// the design group; Placement and MirrorChracteristic get only the group, and
        /// LuminaireHeight also gets a greater-than-zero validation rule.
        /// </summary>
        static CrosswalkLuminaireGroup()
        {
            Metadata.Quality[CrosswalkEdgeDistanceProperty.Metadata] = Meter;
            Metadata.Group[CrosswalkEdgeDistanceProperty.Metadata] = Resources.Group_Design;

            Metadata.Quality[LuminaireHeightProperty.Metadata] = Meter;
            Metadata.Group[LuminaireHeightProperty.Metadata] = Resources.Group_Design;
            LorsaRa.Common.WPF.Metadata.ValidationRule[LuminaireHeightProperty.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;

            Metadata.Quality[PoleBranchAngleProperty.Metadata] = Radian;
            Metadata.Group[PoleBranchAngleProperty.Metadata] = Resources.Group_Design;

            Metadata.Quality[LuminaireToRoadOffsetProperty.Metadata] = Meter;
            Metadata.Group[LuminaireToRoadOffsetProperty.Metadata] = Resources.Group_Design;

            Metadata.Quality[PoleToRoadDistanceProperty.Metadata] = Meter;
            Metadata.Group[PoleToRoadDistanceProperty.Metadata] = Resources.Group_Design;

            Metadata.Quality[PoleRotationProperty.Metadata] = Radian;
            Metadata.Group[PoleRotationProperty.Metadata] = Resources.Group_Design;

            Metadata.Group[PlacementProperty.Metadata] = Resources.Group_Design;

            Metadata.Quality[LuminaireRotationProperty.Metadata] = Radian;
            Metadata.Group[LuminaireRotationProperty.Metadata] = Resources.Group_Design;

            Metadata.Quality[LuminaireTiltProperty.Metadata] = Radian;
            Metadata.Group[LuminaireTiltProperty.Metadata] = Resources.Group_Design;

            Metadata.Quality[LuminaireYawProperty.Metadata] = Radian;
            Metadata.Group[LuminaireYawProperty.Metadata] = Resources.Group_Design;

            Metadata.Quality[PoleBeamLengthProperty.Metadata] = Meter;
            Metadata.Group[PoleBeamLengthProperty.Metadata] = Resources.Group_Design;

            Metadata.Group[MirrorChracteristicProperty.Metadata] = Resources.Group_Design;
        }

        /// <summary>
        /// The placement of the poles around the crosswalk.
        /// </summary>
        public enum PlacementType
        {
            /// <summary>
            /// Right adds one pole through AddRightPole, Left one through AddLeftPole, Both one of
            /// each, and the last value two of each, one per traffic direction.
            /// </summary>
            Right = 0,
            Left = 1,
            Both = 2,
            BothSidesOfTheRoadBothSidesOfTheCrosswalk = 3,
        }

        /// <summary>
        /// Gets or sets the <see cref="Luminaire"/> for group.
        /// </summary>
        public Luminaire Luminaire
        {
            // The luminaire is not stored in a field; it is the Tag of the Template node, so the
            // result is null whenever there is no template or the tag is not a Luminaire.
            get => (Template as ISceneItem)?.Tag as Luminaire;
            // The change test compares against the getter, so re-assigning the current luminaire
            // does nothing; null clears Template, and any other value is turned into the template
            // node by GridLuminaireGroupInRoom.SetLuminaireNodeAsTemplateValue.
            set => SetValue(nameof(Luminaire), Luminaire != value, value, Luminaire, v =>
            {
                if (v == null)
                {
                    Template = null;
                    return;
                }

                GridLuminaireGroupInRoom.SetLuminaireNodeAsTemplateValue(this, v);
            }, true);
        }

        /// <summary>
        /// Gets or sets the distance of the poles from the crosswalk edge.
        /// </summary>
        public double CrosswalkEdgeDistance
        {
            get => _crosswalkEdgeDistance;
            // Each setting changes only when the new value differs; the resulting notification
            // reaches DoOnPropertyChanged, which regenerates the poles and the enclosing road.
            set => SetValue(nameof(CrosswalkEdgeDistance), _crosswalkEdgeDistance != value, value, ref _crosswalkEdgeDistance, true);
        }

        /// <summary>
        /// Gets or sets the height of the <see cref="Luminaire"/> mounting.
        /// </summary>
        public double LuminaireHeight
        {
            get => _luminaireHeight;
            // Used directly as the pole height when DoRegenerate builds the pole bones data.
            set => SetValue(nameof(LuminaireHeight), _luminaireHeight != value, value, ref _luminaireHeight, true);
        }

        /// <summary>
        /// Gets or sets the angle between pole and pole branch.
        /// </summary>
        public double PoleBranchAngle
        {
            get => _poleBranchAngle;
            // Feeds the bones data, the luminaire generation on each pole and PoleBeamLength; a
            // change also raises a PoleBeamLength notification.
            set => SetValue(nameof(PoleBranchAngle), _poleBranchAngle != value, value, ref _poleBranchAngle, true);
        }

        /// <summary>
        /// Gets or sets the <see cref="LuminaireRotation"/>.
        /// </summary>
        public double LuminaireRotation
        {
            get => _luminaireRotation;
            // Passed unchanged, together with tilt and yaw, to
            // RoadLuminaireGroup.GeneratePoleLuminaires for every pole.
            set => SetValue(nameof(LuminaireRotation), _luminaireRotation != value, value, ref _luminaireRotation, true);
        }

        /// <summary>
        /// Gets or sets the <see cref="LuminaireTilt"/>.
        /// </summary>
        public double LuminaireTilt
        {
            get => _luminaireTilt;
            set => SetValue(nameof(LuminaireTilt), _luminaireTilt != value, value, ref _luminaireTilt, true);
        }

        /// <summary>
        /// Gets or sets the <see cref="LuminaireYaw"/>.
        /// </summary>
        public double LuminaireYaw
        {
            get => _luminaireYaw;
            set => SetValue(nameof(LuminaireYaw), _luminaireYaw != value, value, ref _luminaireYaw, true);
        }

        /// <summary>
        /// Gets or sets the offset of the luminaire to the road.
        /// </summary>
        public double LuminaireToRoadOffset
        {
            get => _luminaireToRoadOffset;
            // Added to PoleToRoadDistance to give the pole reach used by the bones data; a
            // negative sum sets isNegative in DoRegenerate.
            set => SetValue(nameof(LuminaireToRoadOffset), _luminaireToRoadOffset != value, value, ref _luminaireToRoadOffset, true);
        }

        /// <summary>
        /// Gets or sets the distance between the pole and the road.
        /// </summary>
        public double PoleToRoadDistance
        {
            get => _poleToRoadDistance;
            // Besides its part in the reach, this shifts each pole along X3 away from the road
            // edge: by plus this value for right poles and by minus this value for left poles.
            set => SetValue(nameof(PoleToRoadDistance), _poleToRoadDistance != value, value, ref _poleToRoadDistance, true);
        }

        /// <summary>
        /// Gets or sets the rotation of the pole.
        /// </summary>
        public double PoleRotation
        {
            get => _poleRotation;
            // Right poles are rotated about E2 by this angle and left poles by this angle plus π,
            // so the two sides face each other.
            set => SetValue(nameof(PoleRotation), _poleRotation != value, value, ref _poleRotation, true);
        }

        /// <summary>
        /// Gets or sets the <see cref="PlacementType"/>.
        /// </summary>
        public PlacementType Placement
        {
            get => _placement;
            // Changing the placement also changes how many children DoRegenerate expects, which
            // resets their enabled and visible flags.
            set => SetValue(nameof(Placement), _placement != value, value, ref _placement, true);
        }

        /// <summary>
        /// Gets or sets the underlying model.
        /// </summary>
        public ISceneNode<Vector3> Crosswalk
        {
            get => _crosswalk;
            // Reassignment is handled in DoOnPropertyChanged, which moves the PropertyChanged
            // subscription from the old node to the new one and may move the group under the new
            // crosswalk's parent.
            set => SetValue(nameof(Crosswalk), _crosswalk != value, value, ref _crosswalk, false);
        }

        /// <summary>
        /// Gets the length of the pole beam.
        /// </summary>
        public double PoleBeamLength => RoadLuminaireGroup.ComputePoleBeamLength(PoleBranchAngle, PoleToRoadDistance + LuminaireToRoadOffset - StreetLuminaireFactory.GetPoleBeamToLuminousCenterDistance(Luminaire));

        /// <summary>
        /// Gets or sets the default value of whether <see cref="Luminaire"/> should be reversed.
        /// </summary>
        public bool MirrorChracteristic
        {
            get => _mirrorChracteristic;
            // Only swaps which luminaire each pole side receives; the mirrored copy exists only
            // when the luminaire has a luminous characteristic.
            set => SetValue(nameof(MirrorChracteristic), _mirrorChracteristic != value, value, ref _mirrorChracteristic, true);
        }

        /// <inheritdoc/>
        public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(
            PlacementProperty,
            CrosswalkEdgeDistanceProperty,
            LuminaireHeightProperty,
            LuminaireToRoadOffsetProperty,
            PoleToRoadDistanceProperty,
            PoleBeamLengthProperty,
            PoleBranchAngleProperty,
            PoleRotationProperty,
            LuminaireRotationProperty,
            LuminaireTiltProperty,
            LuminaireYawProperty,
            Helper.LuminaireProperty,
            MirrorChracteristicProperty);

        /// <inheritdoc/>
        public override void Serialize(ISerializationData data)
        {
            // Base data is written first; each setting is stored under its property name, which is
            // the key the Activator uses when reading it back.
            base.Serialize(data);
            data.AddValueType(CrosswalkEdgeDistance, nameof(CrosswalkEdgeDistance));
            data.AddValueType(LuminaireHeight, nameof(LuminaireHeight));
            data.AddValueType(PoleBranchAngle, nameof(PoleBranchAngle));
            data.AddValueType(LuminaireToRoadOffset, nameof(LuminaireToRoadOffset));
            data.AddValueType(PoleToRoadDistance, nameof(PoleToRoadDistance));
            data.AddValueType(PoleRotation, nameof(PoleRotation));
            data.AddValueType(Placement, nameof(Placement));
            // The crosswalk is stored with SerializationType.Reference, and the Activator reads it
            // back as a scene node under the same name.
            data.Add(Crosswalk, nameof(Crosswalk), SerializationType.Reference);
            data.Add(MirrorChracteristic, nameof(MirrorChracteristic), SerializationType.Reference);
            data.AddValueType(LuminaireRotation, nameof(LuminaireRotation));
            data.Add(LuminaireTilt, nameof(LuminaireTilt), SerializationType.Reference);
            data.Add(LuminaireYaw, nameof(LuminaireYaw), SerializationType.Reference);
        }

        /// <inheritdoc/>
        public override void OnActivated(IReader reader)
        {
            // Runs after the Activator has filled the fields directly, so no change notifications
            // have set up the crosswalk subscription yet.
            base.OnActivated(reader);

            RegisterSubChange(true, Luminaire);

            // The Activator assigns _crosswalk without going through the setter, so the
            // subscription that DoOnPropertyChanged normally adds must be added here.
            if (Crosswalk != null)
            {
                _crosswalk.PropertyChanged += OnCrosswalkPropertyChanged;
            }
        }

        /// <inheritdoc/>
        protected override void DoOnPropertyChanged(string? propertyName, object? newValue = null, object? oldValue = null)
        {
            // Base handling always runs, even when the guard below stops regeneration.
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            // Set while this method or OnCrosswalkPropertyChanged is rebuilding, so changes raised
            // during that work, such as the Crosswalk assignment in the Parent branch, stop here.
            if (_skipRegeneration)
            {
                return;
            }

            // These properties do not affect geometry, so changing them neither rebuilds the poles
            // nor the road.
            if (propertyName == nameof(IsVisible) || propertyName == nameof(IsVisibleInStructure) || propertyName == nameof(Name) || propertyName == nameof(Description))
            {
                return;
            }

            // The flag is cleared in the finally block, so an exception from Regenerate or the
            // road rebuild cannot leave the group unable to regenerate.
            _skipRegeneration = true;

            try
            {
                // Regenerates first; for a Crosswalk change the setter has already stored the new
                // node, so the rebuild uses it.
                Regenerate();

                if (propertyName == nameof(Crosswalk))
                {
                    // oldValue is the previous crosswalk, so the handler is removed from it to
                    // stop its changes from reaching this group.
                    if (oldValue is ISceneNode<Vector3>)
                    {
                        (oldValue as ISceneNode<Vector3>)!.PropertyChanged -= OnCrosswalkPropertyChanged;
                    }

                    if (Crosswalk != null)
                    {
                        // Keeps the group beside its crosswalk: if their parents differ, the
                        // crosswalk's parent adopts the group through
                        // AddChildAccordingToIsGenerated.
                        if (Parent != Crosswalk.Parent)
                        {
                            Crosswalk.Parent.AddChildAccordingToIsGenerated(this);
                        }

                        Crosswalk.PropertyChanged += OnCrosswalkPropertyChanged;
                    }

                    if (Crosswalk != null)
                    {
                        // The road above the newly assigned crosswalk is rebuilt.
                        RegenerateRoad(Crosswalk.FindSemanticParent("Road"));
                    }
                }
                else if (propertyName == nameof(Parent) && Parent != null)
                {
                    // When the group is moved under a parent that does not hold its crosswalk, it
                    // adopts the first Crosswalk semantic child of that parent, or null if there
                    // is none. The nested Crosswalk change stops at the guard, so the subscription
                    // is moved here by hand.
                    if (Parent != Crosswalk?.Parent)
                    {
                        if (Crosswalk != null)
                        {
                            Crosswalk.PropertyChanged -= OnCrosswalkPropertyChanged;
                        }

                        Crosswalk = Parent.FindSemanticChildren("Crosswalk", false).FirstOrDefault();
                        if (Crosswalk != null)
                        {
                            Crosswalk.PropertyChanged += OnCrosswalkPropertyChanged;
                        }
                    }
                }

                // After every handled change with a crosswalk, the road found above the group
                // itself is rebuilt too.
                if (Crosswalk != null)
                {
                    RegenerateRoad(this.FindSemanticParent("Road"));
                }

                // PoleBeamLength is computed from these three values and the luminaire's
                // beam-to-luminous-center distance, so its notification has to be raised
                // explicitly.
                if (propertyName == nameof(PoleBranchAngle) || propertyName == nameof(LuminaireToRoadOffset) || propertyName == nameof(PoleToRoadDistance))
                {
                    OnPropertyChanged(nameof(PoleBeamLength));
                }
            }
            finally
            {
                // Always re-enables regeneration, including after an exception.
                _skipRegeneration = false;
            }
        }

        /// <inheritdoc/>
        protected override bool PrepareRegeneration() => Template != null && Crosswalk != null;

        /// <inheritdoc/>
        protected override void DoRegenerate()
        {
            // Records each current pole's enabled and visible flags by index before the children
            // are cleared, so the rebuilt poles can keep them when the pole count is unchanged.
            Tuple<bool, bool>[] enabled = Children.Select(ch => Tuple.Create(ch.IsEnabled, ch.IsVisible)).ToArray();

            // Every exit below leaves the group with no children, so a missing crosswalk, bounding
            // box, road, roadway or bones data yields an empty group.
            Children.Clear();

            if (Crosswalk == null)
            {
                return;
            }

            // The group adopts the crosswalk's transformation, so the crosswalk's bounding box
            // corners can be used as local coordinates for the poles.
            Transformation = Crosswalk.Transformation;

            var bbox = Crosswalk.BoundingBox;
            if (bbox == null)
            {
                return;
            }

            // The roadways come from the Road semantic parent of the crosswalk; without a road or
            // any RoadWay the group stays empty.
            var road = Crosswalk.FindSemanticParent("Road");
            if (road == null)
            {
                return;
            }

            var roadways = road.FindSemanticPath("RoadWay");
            if (roadways.Count == 0)
            {
                return;
            }

            // min and max start as the crosswalk box; their X1 values later place the poles at the
            // crosswalk edges.
            var min = bbox.MinCorner;
            var max = bbox.MaxCorner;

            // td1 is the last traffic direction of the first roadway and td2 the first of the last
            // roadway; with a single roadway both come from the same roadway.
            var roadWay1 = roadways.First();
            var roadWay2 = roadways.Last();
            var td1 = roadWay1.Value(Helper.TraficDirectionsProperty).Last();
            var td2 = roadWay2.Value(Helper.TraficDirectionsProperty).First();
            // bb1 and bb2 become the union of the first and last roadway boxes; bb2 starts from
            // the first roadway's max corner before being raised by the second.
            var bb1 = roadWay1.BoundingBox.MinCorner;
            var bb2 = roadWay1.BoundingBox.MaxCorner;
            Vector3.Min(ref bb1, roadWay2.BoundingBox.MinCorner);
            Vector3.Max(ref bb2, roadWay2.BoundingBox.MaxCorner);
            // The X3 range is widened from the crosswalk to the roadways, so poles stand at the
            // road edges; for example a crosswalk spanning -3..3 over roadways spanning -4..5
            // gives min.X3 = -4 and max.X3 = 5.
            min.X3 = bb1.X3;
            max.X3 = bb2.X3;

            // With PoleToRoadDistance 0.5 and the edges above, right poles end at X3 = 5.5 and
            // left poles at X3 = -4.5.
            var poleToRoadVector = new Vector3(0.0, 0.0, PoleToRoadDistance);
            var poleToRoadVectorOpposite = new Vector3(0.0, 0.0, -PoleToRoadDistance);

            var poleHeight = LuminaireHeight;

            // The mount point comes from the template and the luminaire's beam-to-luminous-center
            // distance; all poles share it and the bones data built next.
            var rightMount = RoadLuminaireGroup.GetMountPoint(Template, StreetLuminaireFactory.GetPoleBeamToLuminousCenterDistance(Luminaire));
            // The reach sum decides the sign; for example an offset of -1.5 with a distance of 0.5
            // gives -1, so isNegative is true.
            var isNegative = LuminaireToRoadOffset + PoleToRoadDistance < 0.0;
            // One bones data is built for all poles, using the pole height, the mount point, the
            // reach sum, the branch angle, the constant 1 and bb2.X2 from the roadway union; a
            // null result leaves the group empty.
            var poleNodeData = Roads.Helper.CreateRoadLuminaireBonesData(poleHeight, rightMount, LuminaireToRoadOffset + PoleToRoadDistance, PoleBranchAngle, 1, bb2.X2);
            if (poleNodeData == null)
            {
                return;
            }

            // mirrorLuminaire stays the same instance as the main luminaire unless a luminous
            // characteristic exists; in that case it becomes a clone whose characteristic is
            // mirrored with MirrorC90.
            var mainLuminaire = Luminaire;
            var mirrorLuminaire = mainLuminaire;
            var luminousCharacteristic = mainLuminaire.LuminousCharacteristic;
            if (luminousCharacteristic != null)
            {
                ////needs mirror
                mirrorLuminaire = mainLuminaire.CloneOrDefault();
                mirrorLuminaire.LuminousCharacteristic = luminousCharacteristic.MirrorC90();
            }

            // Swapping here flips which luminaire every pole side gets, without changing the
            // per-pole selection in AddLeftPole and AddRightPole.
            if (MirrorChracteristic)
            {
                LorsaRa.Common.Helper.Swap(ref mainLuminaire, ref mirrorLuminaire);
            }

            switch (Placement)
            {
                case PlacementType.Right:
                    // If the old pole count differs from this placement's count, all poles start
                    // enabled and visible; for example switching from Both (two children) to Right
                    // resets the flags, while Right to Right keeps them.
                    if (enabled.Length != 1)
                    {
                        enabled = new[]
                        {
                            Tuple.Create(true, true)
                        };
                    }
                    AddRightPole(min, max, td2, poleToRoadVector, isNegative, poleNodeData, mainLuminaire, mirrorLuminaire, enabled[0].Item1, enabled[0].Item2);
                    break;
                case PlacementType.Left:
                    if (enabled.Length != 1)
                    {
                        enabled = new[]
                       {
                            Tuple.Create(true, true)
                        };
                    }
                    AddLeftPole(min, max, td1, poleToRoadVectorOpposite, isNegative, poleNodeData, mainLuminaire, mirrorLuminaire, enabled[0].Item1, enabled[0].Item2);
                    break;
                case PlacementType.Both:
                    if (enabled.Length != 2)
                    {
                        enabled = new[]
                       {
                            Tuple.Create(true, true),
                            Tuple.Create(true, true)
                        };
                    }
                    AddRightPole(min, max, td2, poleToRoadVector, isNegative, poleNodeData, mainLuminaire, mirrorLuminaire, enabled[0].Item1, enabled[0].Item2);
                    AddLeftPole(min, max, td1, poleToRoadVectorOpposite, isNegative, poleNodeData, mainLuminaire, mirrorLuminaire, enabled[1].Item1, enabled[1].Item2);
                    break;
                // The fallback array has eight entries, and the first four feed the four poles
                // below.
                case PlacementType.BothSidesOfTheRoadBothSidesOfTheCrosswalk:
                    if (enabled.Length != 4)
                    {
                        enabled = new[]
                       {
                            Tuple.Create(true, true),
                            Tuple.Create(true, true),
                            Tuple.Create(true, true),
                            Tuple.Create(true, true),
                            Tuple.Create(true, true),
                            Tuple.Create(true, true),
                            Tuple.Create(true, true),
                            Tuple.Create(true, true)
                        };
                    }

                    // Each road side gets two poles: one using the road's traffic direction and
                    // one using the opposite direction. Because the direction chooses the X1 edge
                    // (Leftward gives max.X1 plus the edge distance, otherwise min.X1 minus it),
                    // the two poles on a side stand at opposite crosswalk edges.
                    AddRightPole(min, max, td2, poleToRoadVector, isNegative, poleNodeData, mainLuminaire, mirrorLuminaire, enabled[0].Item1, enabled[0].Item2);
                    AddRightPole(min, max, td2 == TraficDirection.Leftward ? TraficDirection.Rightward : TraficDirection.Leftward, poleToRoadVector, isNegative, poleNodeData, mainLuminaire, mirrorLuminaire, enabled[1].Item1, enabled[1].Item2);
                    AddLeftPole(min, max, td1, poleToRoadVectorOpposite, isNegative, poleNodeData, mainLuminaire, mirrorLuminaire, enabled[2].Item1, enabled[2].Item2);
                    AddLeftPole(min, max, td1 == TraficDirection.Leftward ? TraficDirection.Rightward : TraficDirection.Leftward, poleToRoadVectorOpposite, isNegative, poleNodeData, mainLuminaire, mirrorLuminaire, enabled[3].Item1, enabled[3].Item2);
                    break;
                // Any other value adds no poles, leaving the group empty.
                default:
                    break;
            }
        }

        /// <inheritdoc/>
        protected override object? DoClone(object? context)
        {
            // The copy starts with no crosswalk and so no subscription; once it gets a parent, the
            // Parent branch of DoOnPropertyChanged picks that parent's first crosswalk.
            var clone = base.DoClone(context) as CrosswalkLuminaireGroup;
            clone!._crosswalk = null;
            return clone;
        }

        private void OnCrosswalkPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a single property name is examined.
            var propertyName = e.SinglePropertyName();

            // Changes to the crosswalk's transformation, offset or width rebuild the poles, but
            // unlike DoOnPropertyChanged this path does not rebuild the road.
            if (string.Equals(nameof(Crosswalk.Transformation), propertyName) ||
                string.Equals("CrosswalkOffset", propertyName) ||
                string.Equals("CrosswalkWidth", propertyName))
            {
                // A crosswalk change raised while the group is already rebuilding is ignored.
                if (_skipRegeneration)
                {
                    return;
                }

                _skipRegeneration = true;
                Regenerate();
                _skipRegeneration = false;
            }
            else if (propertyName == nameof(Parent) && Parent != Crosswalk.Parent)
            {
                // The group follows its crosswalk when the crosswalk is moved to another parent.
                // If the crosswalk was removed from its parent, the group removes itself inside
                // the scope returned by SuppressCurrentActionStack, which is disposed at the end
                // of the block.
                if (Crosswalk.Parent != null)
                {
                    if (Parent != Crosswalk.Parent)
                    {
                        Crosswalk.Parent.Children.Add(this);
                    }
                }
                else
                {
                    using var _ = BuildingDesignInitialization.SuppressCurrentActionStack();
                    this.RemoveFromParent();
                }
            }
        }

        /// <summary>
        /// Builds a pole at the left road edge (min.X3, shifted by the negative pole-to-road
        /// vector) with X2 taken from max. Its crosswalk edge along X1 is chosen by traffic
        /// direction; for example with X1 spanning 10..14 and an edge distance of 1, Leftward gives
        /// 15 and Rightward gives 9.
        /// </summary>
        private void AddLeftPole(
            Vector3 min,
            Vector3 max,
            TraficDirection traficDirection,
            Vector3 poleToRoadVectorLeft,
            bool isNegative,
            LuminairePoleData poleNodeData,
            Luminaire rightLuminaire,
            Luminaire leftLuminaire,
            bool isEnabled,
            bool isVisible)
        {
            var node = CreatePoleNode(poleNodeData, 0);
            var translation2 = new Vector3(max.X1, max.X2, min.X3);
            if (traficDirection == TraficDirection.Leftward)
            {
                translation2.X1 = max.X1 + CrosswalkEdgeDistance;
            }
            else
            {
                translation2.X1 = min.X1 - CrosswalkEdgeDistance;
            }

            // The rotation comes first and the translation is appended, so the pole turns about
            // its own base before it is moved; the extra π makes left poles face the opposite way
            // to right poles.
            var matrix2 = MatrixD3.Rotation(Vector3.E2, PoleRotation + Math.PI);
            matrix2.Append(MatrixD3.Translation(translation2 + poleToRoadVectorLeft));
            node.Transform(matrix2);

            // Luminaires are attached to the already placed node, so they inherit its
            // transformation.
            RoadLuminaireGroup.GeneratePoleLuminaires(Template, poleNodeData, node, isNegative, PoleBranchAngle, LuminaireTilt, LuminaireRotation, LuminaireYaw);

            // Luminaire tags are replaced after generation; on this side Rightward gets
            // leftLuminaire and any other direction gets rightLuminaire, the reverse of
            // AddRightPole.
            foreach (var child in node.Children)
            {
                if (child.Tag is Luminaire)
                {
                    if (traficDirection == TraficDirection.Rightward)
                    {
                        child.Tag = leftLuminaire;
                    }
                    else
                    {
                        child.Tag = rightLuminaire;
                    }
                }
            }

            // Restores the enabled and visible flags recorded for this pole index before the node
            // joins the group.
            node.IsEnabled = isEnabled;
            node.IsVisible = isVisible;
            Children.Add(node);
        }

        /// <summary>
        /// Same steps as AddLeftPole, but the pole starts at max.X3 and is shifted outward by the
        /// positive vector. It is rotated by PoleRotation alone, and Rightward gets rightLuminaire,
        /// which is the main luminaire unless MirrorChracteristic swapped them.
        /// </summary>
        private void AddRightPole(Vector3 min, Vector3 max, TraficDirection traficDirection, Vector3 poleToRoadVectorRight, bool isNegative, LuminairePoleData poleNodeData, Luminaire rightLuminaire, Luminaire leftLuminaire, bool isEnabled, bool isVisible)
        {
            var node = CreatePoleNode(poleNodeData, 0);
            var translation = new Vector3(max.X1, max.X2, max.X3);
            if (traficDirection == TraficDirection.Leftward)
            {
                translation.X1 = max.X1 + CrosswalkEdgeDistance;
            }
            else
            {
                translation.X1 = min.X1 - CrosswalkEdgeDistance;
            }

            var matrix2 = MatrixD3.Rotation(Vector3.E2, PoleRotation);
            matrix2.Append(MatrixD3.Translation(translation + poleToRoadVectorRight));
            node.Transform(matrix2);

            RoadLuminaireGroup.GeneratePoleLuminaires(Template, poleNodeData, node, isNegative, PoleBranchAngle, LuminaireTilt, LuminaireRotation, LuminaireYaw);

            foreach (var child in node.Children)
            {
                if (child.Tag is Luminaire)
                {
                    if (traficDirection == TraficDirection.Rightward)
                    {
                        child.Tag = rightLuminaire;
                    }
                    else
                    {
                        child.Tag = leftLuminaire;
                    }
                }
            }

            node.IsEnabled = isEnabled;
            node.IsVisible = isVisible;
            Children.Add(node);
        }

        private static ISceneNode<Vector3> CreatePoleNode(LuminairePoleData poleNodeData, int i)
        {
            // The pole is named from the LuminairePole resource followed by i + 1; both callers
            // pass 0, so the suffix is 1. It is also marked as generated.
            var node = poleNodeData.CreateLuminairePoleNode();
            node.Name = $"{Properties.Resources.LuminairePole} {i + 1}";
            node.SetIsGeneratedFast(true);
            return node;
        }

        /// <summary>
        /// A null road is ignored, and the road is rebuilt only when the current project view model
        /// is a ProjectViewModel; otherwise nothing happens.
        /// </summary>
        private static void RegenerateRoad(ISceneNode<Vector3>? road)
        {
            if (road == null)
            {
                return;
            }

            if (((LorsaRa.Data.Project.ProjectsViewModel)AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel).CurrentProjectViewModel is ProjectViewModel viewModel)
            {
                Roads.Helper.RegenerateRoad(viewModel, road, true);
            }
        }

        /// <summary>
        /// Creates and fills <see cref="CrosswalkLuminaireGroup"/> instances on deserialization.
        /// </summary>
        public class Activator : SceneNodeFactory<Vector3>.Activator
        {
            /// <inheritdoc/>
            public override object CreateObject(IDeserializationData data) => new CrosswalkLuminaireGroup();

            /// <inheritdoc/>
            public override void FillProperties(IDeserializationData data, object item)
            {
                // Values are written to the backing fields instead of the properties, so loading
                // raises no change notifications and starts no regeneration; missing entries
                // default to 0.0, PlacementType.Right, null and false.
                base.FillProperties(data, item);

                var group = item as CrosswalkLuminaireGroup;
                group!._crosswalkEdgeDistance = data.GetPropertyValue<double>(nameof(CrosswalkEdgeDistance), 0.0);
                group._luminaireHeight = data.GetPropertyValue<double>(nameof(LuminaireHeight), 0.0);
                group._poleBranchAngle = data.GetPropertyValue<double>(nameof(PoleBranchAngle), 0.0);
                group._luminaireToRoadOffset = data.GetPropertyValue<double>(nameof(LuminaireToRoadOffset), 0.0);
                group._poleToRoadDistance = data.GetPropertyValue<double>(nameof(PoleToRoadDistance), 0.0);
                group._poleRotation = data.GetPropertyValue<double>(nameof(PoleRotation), 0.0);
                group._luminaireRotation = data.GetPropertyValue<double>(nameof(LuminaireRotation), 0.0);
                group._luminaireTilt = data.GetPropertyValue<double>(nameof(LuminaireTilt), 0.0);
                group._luminaireYaw = data.GetPropertyValue<double>(nameof(LuminaireYaw), 0.0);
                group._placement = data.GetPropertyValue<PlacementType>(nameof(Placement), PlacementType.Right);
                group._crosswalk = data.GetPropertyValue<ISceneNode<Vector3>>(nameof(Crosswalk), null);
                group._mirrorChracteristic = data.GetPropertyValue<bool>(nameof(MirrorChracteristic), false);

                // Files read with a reader version below 68 have the stored mirror flag inverted
                // after reading.
                if (data.Reader.Version < 68)
                {
                    group._mirrorChracteristic = !group._mirrorChracteristic;
                }
            }
        }
    }
}
