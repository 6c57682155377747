/*
 * Declares the program's registry of typed dynamic properties as static readonly descriptors, most
 * made by Register or RegisterUnset and then set up through a fluent chain. That chain sets the
 * caption, group, unit quality, number format, validation rule, clone mode and serialization. The
 * descriptors are built by static field initializers, which within this file run top to bottom, so
 * a field that reads another static value, as several read glareKey, must stay below it. Values
 * are read by indexing a descriptor with an owner, as CreateELProCADBlockList does with
 * ElproCADBlockProperty. Alongside the properties are mesh settings for luminaire characteristics,
 * two display converters, an id-based equality comparer and two private extension helpers that
 * attach search and column-width metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Conditions;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.Text;
using LorsaRa.Common.WPF;
using LorsaRa.Common.WPF.Converters;

using LorsaRa.Data;


using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;

using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF.PropertyDefinitions;

using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Velnora.EvaluatedPoints;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.LuminaireGroups;
using BuildingDesign.Velnora.Roads;
using BuildingDesign.Velnora.Roads.IlluminationClasses;
using BuildingDesign.Velnora.Roads.TrafficLightingSituation;
using BuildingDesign.Velnora.UsedLuminairesWizard;
using System.Linq.Expressions;

using static LorsaRa.Common.Collections.DynamicProperty;

using Properties = BuildingDesign.Velnora.Properties;
using SIBase = LorsaRa.Common.Qualities.SI.Base;
using SIDerived = LorsaRa.Common.Qualities.SI.Derived;
using System.Collections.Immutable;
using BuildingDesign.Velnora.ImportLuminaireWizard;
using BuildingDesign.Velnora.Room;
using System.Windows.Media;
using System.Xml.Serialization;
namespace BuildingDesign.Velnora;

public static partial class Helper
{

    /// <summary>
    /// Shared requirement defaults. Being static readonly rather than const, their values are read
    /// at run time instead of being copied into the calling code when it is compiled.
    /// </summary>
    public static readonly double DefaultRequiredIlluminance = 500.0;
    public static readonly double DefaultRequiredUGR = 19.0;
    public static readonly double DefaultRequiredGR = 50.0;

    #region Luminaires characteristic

    #region fields

    /// <summary>
    /// Fixed identifier for the luminaire layer, parsed once from its braced string form, so every
    /// lookup by this field sees the same id on every run.
    /// </summary>
    public static readonly Guid LuminaireLayerId = new("{692351D4-A30F-42CE-BCB6-B02224C7E7E6}");

    /// <summary>
    /// Angular step for meshing luminous characteristics. π/24 is 7.5 degrees, so a full 2π sweep
    /// is cut into 48 segments and a half turn into 24.
    /// </summary>
    public static readonly double CharacteristicMeshStep = Math.PI / 24;

    /// <summary>
    /// Surface meshing settings. The curve mesher and the surface mesher share the 7.5 degree step.
    /// Curve output declares only the position channel, while surface output declares position and
    /// normal, so only the surface mesh carries normals.
    /// </summary>
    public static readonly SurfaceMeshParameters<Vector3> CharacteristicMeshParameters
        = new(
            new UniformParametricCurveMesher(CharacteristicMeshStep),
            new UniformParametricSurfaceMesher(CharacteristicMeshStep, false),
            new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position),
            new ChannelSetDeclaration<Vector3>(
                CommonChannelsD3.Position,
                CommonChannelsD3.Normal),
            100);

    /// <summary>
    /// Curve-only counterpart of the settings above, with the same step and the same position
    /// channel, so a characteristic meshed as curves is sampled at the same angles as its surface.
    /// </summary>
    public static readonly CurveMeshParameters<Vector3> CharacteristicCurveMeshParameters
        = new(
            new UniformParametricCurveMesher(CharacteristicMeshStep),
            new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position),
            100);

    #endregion fields

    #region converters

    /// <summary>
    /// Formats a double array as whole numbers joined by " | ". For example, {12.4, 80.6, 3} gives
    /// "12 | 81 | 3", because F0 rounds each value to no decimals.
    /// </summary>
    public static readonly DelegateConverter CIECodeConverter = new(v =>
    {
        // The type pattern also fails on null, so null, a value of another type and an empty array
        // all produce the empty string instead of throwing.
        if (v is not double[] dd || dd.Length == 0)
        {
            return string.Empty;
        }

        // The first value is written without a separator, so " | " only ever appears between
        // values. A one-element array {12.4} gives just "12".
        string s = dd[0].ToString("F0");
        foreach (double i in dd.Skip(1))
        {
            s += $" | {i:F0}";
        }

        return s;
    });

    #endregion converters

    #region DataGrid

    /// <summary>
    /// ComponentResourceKey pairs the Helper type with this name, so a resource declared under the
    /// same type and name is found as the luminaire node tooltip template when the key is looked
    /// up.
    /// </summary>
    public static readonly ComponentResourceKey LuminaireNodeTooltipTemplateKey = new(typeof(Helper), "LuminaireNodeTooltipTemplate");

    /// <summary>
    /// Builds a new ElProCADBlockViewer on every conversion. The block name is taken with "as
    /// string", so a value that is not a string leaves the viewer's ElproCADBlock null instead of
    /// throwing.
    /// </summary>
    static readonly DelegateConverter ElProCADBlockViewerConverter = new DelegateConverter(v =>
        new ElProCADBlockViewer()
        {
            ElproCADBlock = v as string
        });

    /// <summary>
    /// The ElproCAD blocks already given to the luminaires of the current project, sorted, to pick
    /// one from.
    /// </summary>
    public static List<string> CreateELProCADBlockList()
    {
        // Every step of this chain is null-conditional and the cast uses "as". A missing
        // initialization instance, no projects view model, no current project, or a current
        // project view model of another type therefore all end as null here.
        var projectViewModel = AppInitialization<BuildingDesignInitialization>.Instance?.ProjectsViewModel?.CurrentProjectViewModel as BuildingDesign.Project.ProjectViewModel;
        // Without a project model there are no luminaires to read, so the caller gets an empty
        // list rather than null.
        if (projectViewModel?.Model == null)
            return [];
        // Reads the ElproCADBlock value from each used luminaire, drops null and empty names,
        // removes duplicates and sorts with the default string comparer. For example, blocks "B",
        // "", "A", "B" become the list "A", "B".
        return LuminaireData.GetUsedLuminaires(projectViewModel.Model, false, false).Select(d => ElproCADBlockProperty[d.Luminaire, null] as string)
            .Where(b => !string.IsNullOrEmpty(b)).Distinct().Order().ToList();
    }

    #endregion DataGrid

    #region Id comparer

    /// <summary>
    /// Two property sets count as equal when their VelnoraId values match, whatever else differs.
    /// GetHashCode follows whatever ComparisonHelper derives from this predicate.
    /// </summary>
    public static readonly IEqualityComparer<DynamicProperties> VelnoraIdComparer
        = ComparisonHelper.ToEqualityComparer<DynamicProperties>(
            (a, b) => VelnoraId(a) == VelnoraId(b));

    #endregion Id comparer

    #endregion Luminaires characteristic

    #region DataModelling

    #region EvaluatedPoint properties

    #region EvaluatedPoint attributes

    /// <summary>
    /// Room type in the general group. Its default is flagged with DefaultValueMainUnset, and the
    /// value follows the Clone clone mode, the same pair of settings the lighting category property
    /// below uses.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<RoomType> RoomTypeProperty
        = Register<RoomType>(
                    "RoomType",
                    default,
                    DefaultValueMainUnset: true)
                .ActivateCloneBehavior(CloneBehaviorModes.Clone)
                .SetName(new ResourceValue<string>("Type"))
                .SetGroup(new ResourceValue<string>("Group_General"))
                .SetIsEnabled();

    /// <summary>
    /// Registered on DynamicProperties with no default and serialized. It is captioned
    /// "LightingCategory" while its registered key stays "EvaluatedPointsGroupRoomType": the first
    /// argument is the key, and SetName only sets the displayed text. Changes to the value are
    /// routed to OnEvaluatedPointsGroupRoomTypeChanged through the attached listener.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<RoomType> EvaluatedPointsGroupRoomTypeProperty
        = RegisterUnset<RoomType>(
                "EvaluatedPointsGroupRoomType",
                typeof(DynamicProperties),
                readOnly: false,
                serializeValue: true)
            .ActivateCloneBehavior(CloneBehaviorModes.Clone)
            .AttachPropertyChangedListener(OnEvaluatedPointsGroupRoomTypeChanged)
            .SetName(new ResourceValue<string>("LightingCategory"))
            .SetGroup(new ResourceValue<string>("Group_General"))
            .SetIsEnabled();

    #endregion EvaluatedPoint attributes

    #region hidden properties

    #region Maintenance

    /// <summary>
    /// Cleaning interval for scene nodes, with its quality set to months and a default of 12. The
    /// greater-than-zero rule rejects an interval of 0 or below.
    /// </summary>
    public static readonly IProperty<double> CleaningIntervalProperty
        = Register<double>(
                "CleaningInterval",
                typeof(SceneNode<Vector3>),
                12.0)
            .SetName(new ResourceValue<string>("CleaningInterval"))
            .SetGroup(new ResourceValue<string>("Group_Maintenance"))
            .SetQuality(Units.Month)
            .ForceShowEditorDirectly()
            .SetValidationRule(BuildingDesign.Helper.GreaterThanZeroValidationRule);

    /// <summary>
    /// Lamp replacement mode for scene nodes, starting at the enum's default member. It sits in the
    /// maintenance group next to the two intervals.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<LampsChanging> LampsChangingTypeProperty
        = Register<LampsChanging>(
                "LampsChangingType",
                typeof(SceneNode<Vector3>),
                default)
            .SetName(new ResourceValue<string>("LampsChangingType"))
            .ForceShowEditorDirectly()
            .SetGroup(new ResourceValue<string>("Group_Maintenance"));

    /// <summary>
    /// Lamp replacement interval, with its quality set to hours. It is checked by the same
    /// greater-than-zero rule as the cleaning interval.
    /// </summary>
    public static readonly IProperty<double> LampsChangingIntervalProperty
        = Register<double>(
                "LampsChangingInterval",
                typeof(SceneNode<Vector3>),
                0.0)
            .SetName(new ResourceValue<string>("LampsChangingInterval"))
            .SetGroup(new ResourceValue<string>("Group_Maintenance"))
            .SetQuality(Units.Hour)
            .ForceShowEditorDirectly()
            .SetValidationRule(BuildingDesign.Helper.GreaterThanZeroValidationRule);

    /// <summary>
    /// Functional reliability as an Effectivity quality, checked by a range rule from 0 to 100. The
    /// default of 100 sits at the top of that range.
    /// </summary>
    public static readonly IProperty<double> FunctionalReliabilityProperty
        = Register<double>(
                "FunctionalReliability",
                typeof(SceneNode<Vector3>),
                100.0)
            .SetName(new ResourceValue<string>("FunctionalReliability"))
            .SetGroup(new ResourceValue<string>("Group_Maintenance"))
            .SetQuality(SIDerived.Effectivity)
            .ForceShowEditorDirectly()
            .SetValidationRule(new RangeValidationRule<double>(0, 100, false, true, null, null));

    /// <summary>
    /// Maintenance factor, default 0.8. Each step change moves it by 0.05, and F3 shows three
    /// decimals, so one step up from the default displays "0.850". The validation rule is the
    /// greater-than-zero-to-one rule from BuildingDesign.Helper.
    /// </summary>
    public static readonly IProperty<double> MaintenanceFactorProperty
        = Register<double>(
                "MaintenanceFactor",
                typeof(SceneNode<Vector3>),
                0.8)
            .SetName(new ResourceValue<string>("MaintenanceFactor"))
            .SetGroup(new ResourceValue<string>("Group_Maintenance"))
            .SetStepChange(0.05)
            .SetNumberFormat("F3")
            .ForceShowEditorDirectly()
            .SetValidationRule(BuildingDesign.Helper.GreaterThanZeroToOneValidationRule);

    /// <summary>
    /// Luminaire-owned characteristic table text with no default. It is marked read-only and
    /// disabled, and unlike its neighbours it gets no group.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<string> CharacteristicTableProperty
        = Register<string>(
                    "CharacteristicTable",
                    typeof(Luminaire), default)
                .SetName(new ResourceValue<string>("CharacteristicTable"))
                .SetIsReadOnly()
                .SetIsEnabled(false);

    /// <summary>
    /// Luminaire maintenance category, starting at LongLifeNoIMLocation. It is disabled and has no
    /// group of its own.
    /// </summary>
    public static readonly IProperty<LuminaireMaintenanceType> LuminaireMaintenanceTypeProperty
        = Register(
                    "LuminaireMaintenanceType",
                    typeof(Luminaire),
                    LuminaireMaintenanceType.LongLifeNoIMLocation)
                .SetName(new ResourceValue<string>("LuminaireMaintenanceType"))
                .SetIsEnabled(false)
                .ForceShowEditorDirectly();

    /// <summary>
    /// Glare index class for luminaires, in the technical group and read-only. Its description
    /// joins the localized "By" text with the fixed reference " EN 13201-2/A".
    /// </summary>
    public static readonly IReadOnlyProperty<string> GlareIndexClassProperty
        = Register<string>(
                    "GlareIndexClass",
                    typeof(Luminaire), default)
                .SetName(new ResourceValue<string>("GlareIndexClass"))
                .SetDescription(new ResourceValue<string>("By") + " EN 13201-2/A")
                .SetGroup(new ResourceValue<string>("Group_Technical"))
                .SetIsReadOnly();

    #endregion Maintenance

    #region Road lighting situation

    /// <summary>
    /// Inputs of the road lighting situation. Apart from the carriageway separation flag, each one
    /// registers only a key and an enum default, sets a caption and applies SetIsReadOnly_Value,
    /// and none passes an owner type. This one starts at Moderate.
    /// </summary>
    public static readonly IProperty<Roads.TrafficLightingSituation.DesignOrLimitSpeed> MC_DesignOrLimitSpeedProperty
        = Register(
                    "DesignOrLimitSpeed",
                    Roads.TrafficLightingSituation.DesignOrLimitSpeed.Moderate)
                .SetName(new ResourceValue<string>("DesignOrLimitSpeed"))
                .SetIsReadOnly_Value();

    /// <summary>
    /// This property, the multiline one and C_TrafficVolume all show the caption "TrafficVolume"
    /// but are registered under separate keys. Their values are therefore kept apart, and renaming
    /// one key leaves the other two untouched.
    /// </summary>
    public static readonly IProperty<Roads.TrafficLightingSituation.TrafficVolumeTwoLines> M_TrafficVolumeTwoLinesProperty
        = Register(
                    "TrafficVolumeTwoLines",
                    Roads.TrafficLightingSituation.TrafficVolumeTwoLines.Moderate)
                .SetName(new ResourceValue<string>("TrafficVolume"))
                .SetIsReadOnly_Value();

    public static readonly IProperty<Roads.TrafficLightingSituation.TrafficVolumeMultiline> M_TrafficVolumeMultilineProperty
        = Register(
                    "M_TrafficVolumeMultiline",
                    Roads.TrafficLightingSituation.TrafficVolumeMultiline.Moderate)
                .SetName(new ResourceValue<string>("TrafficVolume"))
                .SetIsReadOnly_Value();

    public static readonly IProperty<Roads.TrafficLightingSituation.TrafficVolume> C_TrafficVolumeProperty
        = Register(
                    "C_TrafficVolume",
                    Roads.TrafficLightingSituation.TrafficVolume.Moderate)
                .SetName(new ResourceValue<string>("TrafficVolume"))
                .SetIsReadOnly_Value();

    /// <summary>
    /// Road type starts at TwoLane.
    /// </summary>
    public static readonly IProperty<Roads.TrafficLightingSituation.RoadType> M_RoadTypeProperty
        = Register(
                    "RoadType",
                    Roads.TrafficLightingSituation.RoadType.TwoLane)
                .SetName(new ResourceValue<string>("RoadType"))
                .SetIsReadOnly_Value();

    /// <summary>
    /// Registered as "MC_TrafficComposition" so it stays separate from "P_TrafficComposition"
    /// below, although both are captioned "TrafficComposition". It defaults to Mixed.
    /// </summary>
    public static readonly IProperty<Roads.TrafficLightingSituation.MC_TrafficComposition> MC_TrafficCompositionProperty
        = Register(
                    "MC_TrafficComposition",
                    Roads.TrafficLightingSituation.MC_TrafficComposition.Mixed)
                .SetName(new ResourceValue<string>("TrafficComposition"))
                .SetIsReadOnly_Value();

    /// <summary>
    /// The only boolean in this group. It defaults to false and calls SetIsReadOnly(false) instead
    /// of SetIsReadOnly_Value.
    /// </summary>
    public static readonly IProperty<bool> MC_CarriagewaySeparationProperty
        = Register(
            "CarriagewaySeparation",
            false)
        .SetName(new ResourceValue<string>("CarriagewaySeparation"))
        .SetIsReadOnly(false);

    /// <summary>
    /// Junction type starts at Intersection. The two junction density properties that follow share
    /// the caption "JunctionDensity", one for intersections and one for interchanges, under
    /// distinct keys.
    /// </summary>
    public static readonly IProperty<Roads.TrafficLightingSituation.JunctionType> M_JunctionTypeProperty
        = Register(
                    "JunctionType",
                    Roads.TrafficLightingSituation.JunctionType.Intersection)
                .SetName(new ResourceValue<string>("JunctionType"))
                .SetIsReadOnly_Value();

    public static readonly IProperty<Roads.TrafficLightingSituation.JunctionDensityIntersections> M_JunctionDensityIntersectionsProperty
        = Register(
                    "JunctionDensityIntersections",
                    Roads.TrafficLightingSituation.JunctionDensityIntersections.Moderate)
                .SetName(new ResourceValue<string>("JunctionDensity"))
                .SetIsReadOnly_Value();

    public static readonly IProperty<Roads.TrafficLightingSituation.JunctionDensityInterchanges> M_JunctionDensityInterchangesProperty
        = Register(
                    "JunctionDensityInterchanges",
                    Roads.TrafficLightingSituation.JunctionDensityInterchanges.Moderate)
                .SetName(new ResourceValue<string>("JunctionDensity"))
                .SetIsReadOnly_Value();

    /// <summary>
    /// Parked vehicles start at Present, and ambient luminosity in the next field starts at
    /// Moderate.
    /// </summary>
    public static readonly IProperty<Roads.TrafficLightingSituation.ParkedVehicles> MCP_ParkedVehiclesProperty
        = Register(
                    "ParkedVehicles",
                    Roads.TrafficLightingSituation.ParkedVehicles.Present)
                .SetName(new ResourceValue<string>("ParkedVehicles"))
                .SetIsReadOnly_Value();

    public static readonly IProperty<Roads.TrafficLightingSituation.AmbientLuminosity> MCP_AmbientLuminosityProperty
        = Register(
                    "AmbientLuminosity",
                    Roads.TrafficLightingSituation.AmbientLuminosity.Moderate)
                .SetName(new ResourceValue<string>("AmbientLuminosity"))
                .SetIsReadOnly_Value();

    /// <summary>
    /// Navigational task starts at Difficult.
    /// </summary>
    public static readonly IProperty<NavigationalTask> MC_NavigationalTaskProperty
        = Register(
                    "NavigationalTask",
                    NavigationalTask.Difficult)
                .SetName(new ResourceValue<string>("NavigationalTask"))
                .SetIsReadOnly_Value();

    /// <summary>
    /// The P_ inputs start at low travel speed, normal use intensity, pedestrians with cyclists and
    /// motorised traffic, and facial recognition not necessary.
    /// </summary>
    public static readonly IProperty<TravelSpeed> P_TravelSpeedProperty
        = Register(
                    "TravelSpeed",
                    TravelSpeed.Low)
                .SetName(new ResourceValue<string>("TravelSpeed"))
                .SetIsReadOnly_Value();

    public static readonly IProperty<UseIntensity> P_UseIntensityProperty
        = Register(
                    "UseIntensity",
                    UseIntensity.Normal)
                .SetName(new ResourceValue<string>("UseIntensity"))
                .SetIsReadOnly_Value();

    /// <summary>
    /// Key carries the P_ prefix so it does not collide with "MC_TrafficComposition" above.
    /// </summary>
    public static readonly IProperty<P_TrafficComposition> P_TrafficCompositionProperty
        = Register(
                    "P_TrafficComposition",
                    P_TrafficComposition.PedestriansCyclistsMotorised)
                .SetName(new ResourceValue<string>("TrafficComposition"))
                .SetIsReadOnly_Value();

    public static readonly IProperty<FacialRecognition> P_FacialRecognitionProperty
        = Register(
                    "FacialRecognition",
                    FacialRecognition.NotNecessary)
                .SetName(new ResourceValue<string>("FacialRecognition"))
                .SetIsReadOnly_Value();

    #endregion Road lighting situation

    #region Advanced export
    /// <summary>
    /// Contains unique identification used for exchanging luminaire data over network
    /// </summary>
    public static readonly IProperty<int> VelnoraIdProperty
        = Register<int>("VelnoraId")
            .WithTextCondition(FindTextTypes.Integer | FindTextTypes.IntegerWithGroupSeparators)
            .WithSizeToHeaderColumn()
            .SetName("VelnoraId")
            .SetIsEnabled(false)
            .SetUseTextColumn();
    /// <summary>
    /// Contains maintenance factor including sensitivity analysis stuff.
    /// </summary>
    public static readonly IProperty<double> DirectMaintenanceFactorProperty
        = Register<double>("DirectMaintenanceFactor")
            .SetNumberFormat("F3")
            .SetName(new ResourceValue<string>("DirectMaintenanceFactor"))
            .SetGroup(new ResourceValue<string>("Group_Maintenance"))
            .SetIsReadOnly()
            .ForceShowEditorDirectly();

    #endregion Advanced export

    #endregion hidden properties

    #region visible properties

    #region Median illuminance

    /// <summary>
    /// Required illuminance in lux for the design group, registered with no default. Every write
    /// passes through the coercion below before it is stored.
    /// </summary>
    public static readonly IProperty<double> RequiredIlluminanceProperty
        = Register<double>(
                "RequiredIlluminance", 
                CoerceWriteValue: (owner, p, newValue, oldValue) =>
                {
                    // Only a double above zero is kept. Writing 350 stores 350, while writing 0,
                    // -5 or a non-double value returns oldValue, so the stored value stays as it
                    // was.
                    if (newValue is double d && !(d <= 0))
                        return newValue;
                    return oldValue;
                })
            .SetName(new ResourceValue<string>("RequiredIlluminance"))
            .SetIsReadOnly_Value(false)
            .SetGroup(new ResourceValue<string>("Group_Design"))
            .SetQuality(SIDerived.Lux);

    /// <summary>
    /// Required point count computed from evaluated points group rectangle dimensions and
    /// required minimal mean illuminance.
    /// </summary>
    public static readonly IProperty<int> RequiredLuminaireCountProperty
        = Register<int>("RequiredLuminaireCount")
            .SetIsReadOnly()
            .SetName(new ResourceValue<string>("FlowCalculationRequiredLuminaireCount"))
            .SetGroup(new ResourceValue<string>("Group_Design"));

    /// <summary>
    /// Name of the ElproCAD block assigned to a luminaire, editable in the technical group.
    /// CreateELProCADBlockList reads it back from every used luminaire to offer the names already
    /// in use.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<string> ElproCADBlockProperty
        = Register<string>(
                "ElproCADBlock",
                typeof(Luminaire), default)
            .SetName(new ResourceValue<string>("ElproCADBlock"))
            .SetGroup(new ResourceValue<string>("Group_Technical"))
            .SetIsReadOnly(false);

    /// <summary>
    /// Computed illuminance in lux, read-only, shown with one decimal, so 512.34 displays as
    /// "512.3".
    /// </summary>
    public static readonly IProperty<double> FlowIlluminanceProperty
        = Register<double>(
                "FlowIlluminance")
            .SetIsReadOnly()
            .SetName(new ResourceValue<string>("FlowIlluminance"))
            .SetGroup(new ResourceValue<string>("Group_Design"))
            .SetQuality(SIDerived.Lux)
            .SetNumberFormat("F1");

    #endregion Median illuminance

    #region UGR evaluated points

    #region DataGrid indexes

    /// <summary>
    /// Id of given luminous characteristic
    /// </summary>
    public static readonly IProperty<int> LuminousCharacteristicIdProperty = Register<int>("LuminousCharacteristicId")
        .SetIsEnabled(false);

    /// <summary>
    /// Group key built from the localized Glare text plus the default suffix. Static initializers
    /// here run in textual order, so this field must stay above every property that passes
    /// glareKey; otherwise those properties would read null.
    /// </summary>
    static readonly string glareKey = BuildingDesign.Helper.AddDefaultSufix(BuildingDesign.Properties.Resources.Glare);

    /// <summary>
    /// Indicates if arrows of lesser UGR values are viewed.
    /// </summary>
    public static readonly IProperty<bool> ViewLessUGRArrowsProperty
        = Register<bool>("ViewLessUGRArrows", true)
            .SetName(new ResourceValue<string>("DisplayLessUGRArrows"))
            .SetIsReadOnly(false)
            .SetGroup(BuildingDesign.Properties.Resources.ViewEvaluationPointsSettings)
            .SetGroup(glareKey, "Settings");

    /// <summary>
    /// Indicates if direction vector arrows are viewed.
    /// </summary>
    public static readonly IProperty<bool> ViewGreaterUGRArrowsProperty
        = Register<bool>("ViewGreaterUGRArrows", true)
            .SetName(new ResourceValue<string>("DisplayGreaterUGRArrows"))
            .SetIsReadOnly(false)
            .SetGroup(glareKey)
            .SetGroup(glareKey, "Settings");

    /// <summary>
    /// Indicates if view camera normal arrow are viewed.
    /// </summary>
    public static readonly IProperty<bool> ViewEvaluationPointCameraNormalProperty
        = Register<bool>("ViewEvaluationPointCameraNormal")
            .SetName(new ResourceValue<string>("DisplayNormals"))
            .SetIsReadOnly(false)
            .SetGroup(BuildingDesign.Properties.Resources.ViewEvaluationPointsSettings)
            .SetGroup(BuildingDesign.Helper.AddDefaultSufix(BuildingDesign.Properties.Resources.Illumination), "Settings");

    #region Wall Evaluation points group

    /// <summary>
    /// Flag on Subject objects, serialized and disabled. Its value is turned into text through
    /// BoolToTextConverter and placed in a text column.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<bool> LampsAreInFreeDBProperty
        = Register<bool>(
                "LampsAreInFreeDB",
                typeof(Subject),
                false,
                serializeValue: true)
            .SetIsEnabled(false)
            .SetName("LampsAreInFreeDB")
            .SetToTextConverter(BoolToTextConverter.Instance)
            .SetUseTextColumn();

    #endregion Wall Evaluation points group

    #endregion DataGrid indexes

    #region room

    /// <summary>
    /// This flag and the next three are room options, one per kind of evaluation point set to
    /// create. Each is false by default, serialized with the room and grouped under the
    /// CompleteRoom caption.
    /// </summary>
    public static readonly IProperty<bool> CreateUgrEvaluatePointsProperty
        = Register<bool>(
                "CreateUgrEvaluatePoints",
                typeof(BuildingDesign.Room.Room),
                false,
                serializeValue: true)
            .SetName(new ResourceValue<string>("CreateUgrEvaluatePoints"))
            .SetGroup(BuildingDesign.Properties.Resources.CompleteRoom);

    /// <summary>
    /// Same pattern as the UGR option above, for wall evaluation points.
    /// </summary>
    public static readonly IProperty<bool> CreateWallEvaluatePointsProperty
        = Register<bool>(
                "CreateWallEvaluatePoints",
                typeof(BuildingDesign.Room.Room),
                false,
                serializeValue: true)
            .SetName(new ResourceValue<string>("CreateWallEvaluatePoints"))
            .SetGroup(BuildingDesign.Properties.Resources.CompleteRoom);

    /// <summary>
    /// Same pattern, for ceiling evaluation points.
    /// </summary>
    public static readonly IProperty<bool> CreateCeilingEvaluatePointsProperty
        = Register<bool>(
                "CreateCeilingEvaluatePoints",
                typeof(BuildingDesign.Room.Room),
                false,
                serializeValue: true)
            .SetName(new ResourceValue<string>("CreateCeilingEvaluatePoints"))
            .SetGroup(BuildingDesign.Properties.Resources.CompleteRoom);

    /// <summary>
    /// Same pattern, for cylindric evaluation points.
    /// </summary>
    public static readonly IProperty<bool> CreateCylindricEvaluatePointsProperty
        = Register<bool>(
                "CreateCylindricEvaluatePoints",
                typeof(BuildingDesign.Room.Room),
                false,
                serializeValue: true)
            .SetName(new ResourceValue<string>("CreateCylindricEvaluatePoints"))
            .SetGroup(BuildingDesign.Properties.Resources.CompleteRoom);

    #endregion room

    #endregion UGR evaluated points

    #region Luminaires in room

    /// <summary>
    /// Luminaire group property built by PropertyOf from LuminaireSemantic, with the same semantic
    /// text as its caption. NullReferenceValidationRule.Instance is attached as its validation
    /// rule.
    /// </summary>
    public static readonly IProperty<ILuminaireGroup> LuminaireProperty
        = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ILuminaireGroup>(
            LuminaireSemantic,
            true,
            false,
            new ResourceValue<string>(LuminaireSemantic))
        .SetGroup(LorsaRa.Common.Properties.Resources.Group_General)
        .SetValidationRule(NullReferenceValidationRule.Instance);

    /// <summary>
    /// List of used luminaires held on a Project, null until assigned and disabled.
    /// </summary>
    public static readonly IProperty<IList<LuminaireData>> UsedLuminairesProperty
        = Register<IList<LuminaireData>>("UsedLuminaires", typeof(Project.Project), null)
            .SetIsEnabled(false);

    /// <summary>
    /// Disabled flag excluded from serialization, so a value set while working is not written out
    /// with the rest of the properties.
    /// </summary>
    public static readonly IProperty<bool> DoNotRegenerateUsedLuminairesProperty
        = Register<bool>("DoNotRegenerateUsedLuminaires")
            .SetSerializeValue(false)
            .SetIsEnabled(false);

    public static readonly IProperty<bool> IsRoomWallEvaluationPointGroupProperty
        = Register<bool>("IsRoomWallEvaluationPointGroup")
            .SetIsEnabled(false);

    /// <summary>
    /// Composite width x depth x height property over the three product dimension properties. The
    /// length quality is read from ApplicationSettings once, when this static field initializes, so
    /// a later change of that setting does not reach this descriptor. If the stored quality is not
    /// an IQuality&lt;double&gt;, the "as" cast passes null. The caption formats the three
    /// localized words with "{0} x {1} x {2}", giving for example "Width x Depth x Height".
    /// </summary>
    public static readonly IProperty<Dimensions<IQuality<double>, double>> LuminaireDimensionsProperty
        = new DimensionsProperty(
            "Dimensions",
            ApplicationSettings.Instance.GetValue<IQuality>(BuildingDesign.Helper.LenghtQualityProperty) as IQuality<double>,
            LorsaRa.Products.Helper.WidthProperty, LorsaRa.Products.Helper.DepthProperty, LorsaRa.Products.Helper.HeightProperty)
            .SetGroup(new ResourceValue<string>("Group_Dimensions"))
            .SetName(LorsaRa.Common.Collections.Helper.MultiCultureFormat(
                "{0} x {1} x {2}",
                new ResourceValue<string>("Width"),
                new ResourceValue<string>("Depth"),
                new ResourceValue<string>("Height")));

    /// <summary>
    /// Same composite for the luminous area, built over the luminous width, depth and height
    /// properties, with the length quality captured in the same way at initialization.
    /// </summary>
    public static readonly IProperty<Dimensions<IQuality<double>, double>> LuminaireLuminousAreaDimensionsProperty
        = new DimensionsProperty(
            "LuminousAreaDimensions",
            ApplicationSettings.Instance.GetValue<IQuality>(BuildingDesign.Helper.LenghtQualityProperty) as IQuality<double>,
            LorsaRa.Products.Electrical.Helper.LuminousWidthProperty,
            LorsaRa.Products.Electrical.Helper.LuminousDepthProperty,
            LorsaRa.Products.Electrical.Helper.LuminousHeightProperty)
            .SetGroup(new ResourceValue<string>("Group_Dimensions"))
            .SetName(new ResourceValue<string>("LuminousArea"));

    /// <summary>
    /// Nullable model factory id, captioned with the modelling Model resource and disabled.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<string?> LuminaireModelFactoryIdProperty
        = Register<string?>("LuminaireModelFactoryId")
            .SetName(LorsaRa.Modelling.Properties.Resources.Model)
            .SetIsEnabled(false);

    #region FlowLightManagement
    /// <summary>
    /// General-group and user-defined-group markers for luminaire groups, both disabled and given
    /// no caption here.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<bool> IsGeneralLuminaireGroupProperty
        = Register<bool>("IsGeneralLuminaireGroup")
            .SetIsEnabled(false);

    public static readonly IReadOnlyDynamicProperty<bool> IsUserDefinedGroupProperty
        = Register<bool>("IsUserDefinedGroup")
            .SetIsEnabled(false);

    #endregion FlowLightManagement

    /// <summary>
    /// Source file name, matched in text searches by the PhisFilePath and PhisRelativeFilePath text
    /// types through WithTextCondition. It is shown in a text column captioned with the File
    /// resource.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<string?> SourceFileNameProperty
        = Register<string?>("SourceFileName")
        .WithTextCondition(FindTextTypes.PhisFilePath | FindTextTypes.PhisRelativeFilePath)
        .SetIsEnabled(false)
        .SetName(LorsaRa.UI.WPF.Properties.Resources.File)
        .SetUseTextColumn();

    /// <summary>
    /// Body colour defaults to sRGB (230, 230, 230), a light grey with three equal channels.
    /// </summary>
    public static readonly IProperty<IColor> LuminaireBodyColorProperty = Register<IColor>(
            "LuminaireBodyColor",
            new ColorSRGB(230, 230, 230))
        .SetName(LorsaRa.Common.Properties.Resources.Color)
        .SetGroup(LorsaRa.Common.Properties.Resources.Group_Technical);

    #endregion Luminaires in room

    #endregion visible properties

    #endregion EvaluatedPoint properties

    #region Road properties

    #region Lane

    /// <summary>
    /// Lane count, default 1, with integer step changes of 1. The integer greater-than-zero rule
    /// rejects 0 lanes.
    /// </summary>
    public static readonly IProperty<int> RoadLinesCountProperty
        = Register<int>("RoadLinesCount", 1)
            .SetName(Properties.Resources.RoadLinesCount)
            .SetValidationRule(BuildingDesign.Helper.GreaterThanZeroIntValidationRule)
            .SetGroup(new ResourceValue<string>("Group_Design"))
            .SetStepChange(1);

    /// <summary>
    /// Lane width in meters, default 3. Step changes are 0.25 m, so two steps up give 3.5 m.
    /// </summary>
    public static readonly IProperty<double> RoadLineWidthProperty
        = Register<double>("RoadLineWidth", 3)
            .SetName(Properties.Resources.RoadLineWidth)
            .SetValidationRule(BuildingDesign.Helper.GreaterThanZeroValidationRule)
            .SetGroup(new ResourceValue<string>("Group_Design"))
            .SetQuality(SIBase.Meter)
            .SetStepChange(0.25);

    /// <summary>
    /// Illumination class of the road, following the Clone clone mode. Each change reaches
    /// OnIlluminationClassChanged through the attached listener.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<IlluminationClassBase?> IlluminationClassProperty
        = Register<IlluminationClassBase?>("IlluminationClass")
            .ActivateCloneBehavior(CloneBehaviorModes.Clone)
            .SetName(Properties.Resources.RoadWayClass)
            .SetGroup(new ResourceValue<string>("Group_Design"))
            .SetIsReadOnly_Value()
            .AttachPropertyChangedListener(OnIlluminationClassChanged);

    /// <summary>
    /// Traffic directions as a nullable array in the design group.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<TraficDirection[]?> TraficDirectionsProperty
        = Register<TraficDirection[]?>("TraficDirections")
            .SetName(Properties.Resources.TraficDirections)
            .SetGroup(new ResourceValue<string>("Group_Design"))
            .SetIsReadOnly_Value();

    #endregion Lane

    #region Pole parameters

    /// <summary>
    /// Registered unset on DynamicProperties, like its semicylinder sibling below. Both attach the
    /// same ComputePClassVerticalIlluminationChanged listener, so a change to either property
    /// reaches that one handler.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<IlluminationClassBase?> ComputePClassVerticalIlluminationProperty
        = RegisterUnset<IlluminationClassBase?>(
                        "ComputePClassVerticalIllumination",
                        typeof(DynamicProperties),
                        DefaultValueMainUnset: true)
                    .ActivateCloneBehavior(CloneBehaviorModes.Clone)
                    .AttachPropertyChangedListener(ComputePClassVerticalIlluminationChanged)
                    .SetName(Properties.Resources.IlluminationVertical)
                    .SetGroup(new ResourceValue<string>("Group_Design"))
                    .SetIsReadOnly_Value();

    /// <summary>
    /// Class definition for computation of obligatory Vertical semicylindrical illumination.
    /// the value is specified depending on local regulations or user wants.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<IlluminationClassBase?> ComputePClassSemicylinderIlluminationProperty
        = RegisterUnset<IlluminationClassBase?>(
                        "ComputePClassSemicylinderIllumination",
                        typeof(DynamicProperties),
                        DefaultValueMainUnset: true)
                    .ActivateCloneBehavior(CloneBehaviorModes.Clone)
                    .AttachPropertyChangedListener(ComputePClassVerticalIlluminationChanged)
                    .SetName(Properties.Resources.IlluminationSemicylindric)
                    .SetGroup(new ResourceValue<string>("Group_Design"))
                    .SetIsReadOnly_Value();

    #endregion Pole parameters

    #region Surface

    /// <summary>
    /// Road surface table, captioned RoadSurface though registered as "RoadWayClass". It follows
    /// the Clone clone mode.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<RTable?> RoadWayClassProperty
        = Register<RTable?>(
            "RoadWayClass",
            default)
        .ActivateCloneBehavior(CloneBehaviorModes.Clone)
        .SetName(Properties.Resources.RoadSurface)
        .SetGroup(new ResourceValue<string>("Group_Design"))
        .SetIsReadOnly_Value();

    #region Outer lanes

    /// <summary>
    /// Compute illumination ratio for above standard requirement on outer lanes
    /// </summary>
    public static readonly IProperty<IEvaluatedPointsGroup?> EdgeIlluminationRatioGroup1Property
        = Register<IEvaluatedPointsGroup?>(
                "EdgeIlluminationRatioGroup1",
                default)
            .SetIsEnabled(false);

    /// <summary>
    /// Compute illumination ratio for above standard requirement on outer lanes
    /// </summary>
    public static readonly IProperty<IEvaluatedPointsGroup?> EdgeIlluminationRatioGroup2Property
        = Register<IEvaluatedPointsGroup?>(
                "EdgeIlluminationRatioGroup2",
                default)
            .SetIsEnabled(false);

    /// <summary>
    /// Compute illumination ratio for above standard requirement on outer lanes
    /// </summary>
    public static readonly IProperty<IEvaluatedPointsGroup?> EdgeIlluminationRatioGroup3Property
        = Register<IEvaluatedPointsGroup?>(
                "EdgeIlluminationRatioGroup3",
                default)
            .SetIsEnabled(false);

    /// <summary>
    /// Compute illumination ratio for above standard requirement on outer lanes
    /// </summary>
    public static readonly IProperty<IEvaluatedPointsGroup?> EdgeIlluminationRatioGroup4Property
        = Register<IEvaluatedPointsGroup?>(
                "EdgeIlluminationRatioGroup4",
                default)
            .SetIsEnabled(false);

    #endregion Outer lanes

    #region Pedestrian crossings

    /// <summary>
    /// Evaluated points groups, which lays on forwards appertain to same crossing
    /// </summary>
    public static readonly IProperty<IEvaluatedPointsGroup[]?> CrosswalkAdditionalAreaGroupsProperty
        = Register<IEvaluatedPointsGroup[]?>(
                "CrosswalkAdditionalAreaGroups",
                default)
            .SetIsEnabled(false);

    #endregion Pedestrian crossings

    /// <summary>
    /// Scene node owning an evaluated points group on a road, null by default. It follows the Clone
    /// clone mode and is disabled.
    /// </summary>
    public static readonly IProperty<ISceneNode<Vector3>?> EvaluatedPointsGroupRoadOwnerProperty
        = Register<ISceneNode<Vector3>?>(
                "EvaluatedPointsGroupRoadOwner",
                default,
                true,
                null,
                false)
            .ActivateCloneBehavior(CloneBehaviorModes.Clone)
            .SetIsEnabled(false);

    /// <summary>
    /// Holds an IDisposable tied to road regeneration. Unlike the Clone-mode road properties around
    /// it, it uses the Ignore clone mode and is not serialized.
    /// </summary>
    public static readonly IProperty<IDisposable?> RoadRegenerationSuppressProperty
        = Register<IDisposable?>("RoadRegenerationSuppress")
            .SetIsEnabled(false)
            .ActivateCloneBehavior(CloneBehaviorModes.Ignore)
            .SetSerializeValue(false);

    /// <summary>
    /// Traffic lighting situation of a road, nullable and disabled.
    /// </summary>
    public static IReadOnlyDynamicProperty<Roads.TrafficLightingSituation.TrafficLightingSituation?> TrafficLightingSituationProperty
        = Register<Roads.TrafficLightingSituation.TrafficLightingSituation?>("TrafficLightingSituation")
            .SetIsEnabled(false);

    /// <summary>
    /// Registered under the key "IsProducerPinned", so any lookup by key must use that string, not
    /// the field name. It is not serialized and uses the Ignore clone mode.
    /// </summary>
    public static IReadOnlyDynamicProperty<bool> IsSupplierPinnedProperty
        = Register<bool>("IsProducerPinned")
            .SetIsEnabled(false)
            .SetSerializeValue(false)
            .ActivateCloneBehavior(CloneBehaviorModes.Ignore);

    #endregion Surface

    #region General road surface lighting evaluation task

    /// <summary>
    /// Count of the direction
    /// </summary>
    public static readonly IProperty<int> GR_DirectionsCountProperty
        = Register<int>("GR_DirectionsCount", 8)
            .SetName(new ResourceValue<string>("UGRDirectionCount"))
            .SetGroup(glareKey)
            .SetValidationRule(new RangeValidationRule<int>(1, int.MaxValue, true, false, null, null))
            .SetStepChange(1);

    /// <summary>
    /// Plane angle stored in radians and displayed in degrees. The step change is one degree
    /// converted to radians, about 0.01745, so each step shows as 1°.
    /// </summary>
    public static readonly IProperty<double> GR_PlaneAngleProperty
        = Register<double>("GR_PlaneAngle")
            .SetQuality(SIDerived.Radian)
            .SetDisplayQuality(Units.ArcDegree)
            .SetName(new ResourceValue<string>("UGRPlaneAngle"))
            .SetGroup(glareKey)
            .SetStepChange(AngleHelper.DegreeToRadian(1));

    #endregion General road surface lighting evaluation task

    #region Wall illumination evaluation tasks

    /// <summary>
    /// Display toggles grouped under glareKey and "Settings". Of these five, only
    /// GR_ViewEvaluationPoints passes a default of true.
    /// </summary>
    public static readonly IProperty<bool> GR_ViewEvaluationPointsValuesProperty
        = Register<bool>("GR_ViewEvaluationPointsValues")
            .SetIsReadOnly(false)
            .SetName(new ResourceValue<string>("DisplayEvaluationPointsValues"))
            .SetGroup(glareKey, "Settings");

    public static readonly IProperty<bool> GR_ViewEvaluationPointsProperty
        = Register<bool>("GR_ViewEvaluationPoints", true)
            .SetIsReadOnly(false)
            .SetName(new ResourceValue<string>("DisplayEvaluationPoints"))
            .SetGroup(glareKey, "Settings");

    public static readonly IProperty<bool> GR_ViewIsoLinesProperty
        = Register<bool>("GR_ViewIsoLines")
            .SetIsReadOnly(false)
            .SetName(new ResourceValue<string>("DisplayIsoLines"))
            .SetGroup(glareKey, "Settings");

    public static readonly IProperty<bool> GR_ViewFilledIsoLinesProperty
        = Register<bool>("GR_ViewFilledIsoLines")
            .SetIsReadOnly(false)
            .SetName(new ResourceValue<string>("DisplayFilledIsoLines"))
            .SetGroup(glareKey, "Settings");

    public static readonly IProperty<bool> GR_ViewNamesProperty
        = Register<bool>("GR_ViewNames")
            .SetIsReadOnly(false)
            .SetName(new ResourceValue<string>("DisplayNames"))
            .SetGroup(glareKey, "Settings");

    /// <summary>
    /// Evaluation height, default 1.2. It reuses the metadata of the product Height property and
    /// then sets its own group.
    /// </summary>
    public static readonly IProperty<double> GR_EvaluatedPointsGroupHeightProperty
        = Register<double>("GR_EvaluatedPointsGroupHeight", 1.2)
            .UseMetadata(LorsaRa.Products.Helper.HeightProperty.Metadata)
            .SetGroup(glareKey, "Settings");

    #endregion Wall illumination evaluation tasks

    #region Crosswalks

    /// <summary>
    /// Crosswalk width
    /// </summary>
    public static readonly IProperty<double> CrosswalkWidthProperty
        = RegisterUnset<double>("CrosswalkWidth")
            .SetName(new ResourceValue<string>("Width"))
            .SetValidationRule(BuildingDesign.Helper.GreaterThanZeroValidationRule)
            .SetGroup(new ResourceValue<string>("Group_Design"))
            .SetQuality(SIBase.Meter)
            .SetStepChange(0.25);

    /// <summary>
    /// Crosswalk center offset
    /// </summary>
    public static readonly IProperty<double> CrosswalkOffsetProperty
        = RegisterUnset<double>("CrosswalkOffset")
            .SetName(new ResourceValue<string>("Offset"))
            .SetValidationRule(BuildingDesign.Helper.GreaterThanOrZeroValidationRule)
            .SetGroup(new ResourceValue<string>("Group_Design"))
            .SetQuality(SIBase.Meter)
            .SetStepChange(0.25);

    /// <summary>
    /// Crosswalk illumination requirement, registered unset and nullable, in the design group.
    /// </summary>
    public static readonly IReadOnlyDynamicProperty<CrosswalkRequirement?> CrosswalkIlluminationRequirementProperty
        = RegisterUnset<CrosswalkRequirement?>("CrosswalkIlluminationRequirement")
            .SetName(new ResourceValue<string>("CrosswalkIlluminationRequirement"))
            .SetGroup(new ResourceValue<string>("Group_Design"));

    /// <summary>
    /// Evaluated points groups, which makes part of active project computation report
    /// </summary>
    public static readonly IProperty<HashSet<IEvaluatedPointsGroup>?> ReportCrosswalkEvaluatedPointsGroupsProperty
        = Register<HashSet<IEvaluatedPointsGroup>?>(
                "ReportCrosswalkEvaluatedPointsGroups",
                default)
            .ActivateCloneBehavior(CloneBehaviorModes.Clone)
            .SetSerializeValue(false)
            .SetIsEnabled(false);

    #endregion Crosswalks

    #region CAD

    #region Layouts

    /// <summary>
    /// Export luminaire height to CAD
    /// </summary>
    public static readonly IProperty<bool> ExportLuminaireHeightToCADProperty
        = Register<bool>("ExportLuminaireHeightToCAD", true)
            .SetName(new ResourceValue<string>("ExportLuminaireHeightToCAD"))
            .SetGroup("CAD");

    /// <summary>
    /// Export some ELUMDAT attributes to CAD
    /// </summary>
    public static readonly IProperty<bool> ExportLuminaireAttributesToCADProperty
        = Register<bool>("ExportLuminaireAttributesToCADProperty", true)
            .SetName(new ResourceValue<string>("ExportLuminaireAttributesToCAD"))
            .SetGroup("CAD");

    /// <summary>
    /// Export only generic luminaires to CAD
    /// </summary>
    public static readonly IProperty<bool> ExportUniversalLuminaireBlocksToCADProperty
        = Register<bool>("ExportUniversalLuminaireBlocksToCAD", false)
            .SetName(new ResourceValue<string>("ExportUniversalLuminaireBlocksToCAD"))
            .SetGroup("CAD");

    #endregion Layouts

    #endregion CAD

    #region number of decimal places

    /// <summary>
    /// Display precision settings. Each is made by RegisterDecimalPlacesProperty from a key, a
    /// caption string and a count, here 1 for UGR values.
    /// </summary>
    public static readonly IProperty<int> UGRNumberOfDecimalPlacesProperty
        = BuildingDesign.Helper.RegisterDecimalPlacesProperty(
            "UGRNumberOfDecimalPlaces",
            Properties.Resources.UgrFactor,
            1);

    public static readonly IProperty<int> GRNumberOfDecimalPlacesProperty
        = BuildingDesign.Helper.RegisterDecimalPlacesProperty(
            "GRNumberOfDecimalPlaces",
            Properties.Resources.GrFactor,
            1);

    public static readonly IProperty<int> IlluminationSphericNumberOfDecimalPlacesProperty
        = BuildingDesign.Helper.RegisterDecimalPlacesProperty(
            "IlluminationSphericNumberOfDecimalPlaces",
            Properties.Resources.IlluminationSpheric,
            1);

    public static readonly IProperty<int> IlluminationSemicylindricNumberOfDecimalPlacesProperty
        = BuildingDesign.Helper.RegisterDecimalPlacesProperty(
            "IlluminationSemicylindricNumberOfDecimalPlaces",
            Properties.Resources.IlluminationSemicylindric,
            1);

    public static readonly IProperty<int> IlluminationHemisphericNumberOfDecimalPlacesProperty
        = BuildingDesign.Helper.RegisterDecimalPlacesProperty(
            "IlluminationHemisphericNumberOfDecimalPlaces",
            Properties.Resources.IlluminationHemispheric,
            1);

    public static readonly IProperty<int> IlluminationCylindricNumberOfDecimalPlacesProperty
        = BuildingDesign.Helper.RegisterDecimalPlacesProperty(
            "IlluminationCylindricNumberOfDecimalPlaces",
            Properties.Resources.IlluminationCylindric,
            1);

    public static readonly IProperty<int> IlluminationCameraNumberOfDecimalPlacesProperty
        = BuildingDesign.Helper.RegisterDecimalPlacesProperty(
            "IlluminationCameraNumberOfDecimalPlaces",
            Properties.Resources.IlluminationToCamera,
            1);

    /// <summary>
    /// Passes -1 where its neighbours pass 1; RegisterDecimalPlacesProperty alone decides how that
    /// count is used.
    /// </summary>
    public static readonly IProperty<int> IlluminationNormalNumberOfDecimalPlacesProperty
        = BuildingDesign.Helper.RegisterDecimalPlacesProperty(
            "IlluminationNormalNumberOfDecimalPlaces",
            BuildingDesign.Properties.Resources.IlluminationNormal,
            -1);

    /// <summary>
    /// Caption fetched through ResourceValue&lt;string&gt;.GetValue. Like the Properties.Resources
    /// captions above, its text is read once, when the field initializes.
    /// </summary>
    public static readonly IProperty<int> ObtrusiveLightNumberOfDecimalPlacesProperty
        = BuildingDesign.Helper.RegisterDecimalPlacesProperty(
            "ObtrusiveLightNumberOfDecimalPlaces",
            ResourceValue<string>.GetValue("ObtrusiveLight"),
            1);

    #endregion number of decimal places

    #region internals

    /// <summary>
    /// Product line text in several cultures, read-only and disabled in the technical group. The
    /// data sheet, manual and web site URI properties below follow the same pattern with their own
    /// captions.
    /// </summary>
    public static readonly IReadOnlyProperty<IMultiCulture<string>?> ProductLineProperty
        = Register<IMultiCulture<string>?>("ProductLine")
            .SetIsEnabled(false)
            .SetGroup(new ResourceValue<string>("Group_Technical"))
            .SetName(new ResourceValue<string>("ProductLine"))
            .SetIsReadOnly();

    public static readonly IReadOnlyProperty<IMultiCulture<string>?> DataSheetUriProperty
        = Register<IMultiCulture<string>?>("DataSheetUri")
            .SetIsEnabled(false)
            .SetGroup(new ResourceValue<string>("Group_Technical"))
            .SetName(new ResourceValue<string>("DataSheet"))
            .SetIsReadOnly();

    public static readonly IReadOnlyProperty<IMultiCulture<string>?> ManualUriProperty
        = Register<IMultiCulture<string>?>("ManualUri")
            .SetIsEnabled(false)
            .SetGroup(new ResourceValue<string>("Group_Technical"))
            .SetName(new ResourceValue<string>("Manual"))
            .SetIsReadOnly();

    public static readonly IReadOnlyProperty<IMultiCulture<string>?> WebSiteUriProperty
        = Register<IMultiCulture<string>?>("WebSiteUri")
            .SetIsEnabled(false)
            .SetGroup(new ResourceValue<string>("Group_Technical"))
            .SetName(new ResourceValue<string>("WebSite"))
            .SetIsReadOnly();

    /// <summary>
    /// Upward light share as an Effectivity quality with one decimal. It is registered unset,
    /// read-only and placed in ComputationGroup.
    /// </summary>
    public static readonly IProperty<double> UpwardLightProperty
        = RegisterUnset<double>("UpwardLight")
            .SetName(new ResourceValue<string>("UpwardLight"))
            .SetGroup(BuildingDesign.Helper.ComputationGroup)
            .SetIsReadOnly()
            .SetQuality(SIDerived.Effectivity)
            .SetNumberFormat("F1");

    #endregion internals

    #endregion Road properties

    #endregion DataModelling

    #region metadata helpers

    /// <summary>
    /// Attaches a text search condition to the property's metadata; the condition matches on part
    /// of the text and only for the given text types. Because the entry is set through an indexer,
    /// a second call for the same property replaces the first. Being generic over T keeps the
    /// caller's concrete type, so the fluent chain can continue with type-specific calls
    /// afterwards.
    /// </summary>
    static T WithTextCondition<T>(this T property, FindTextTypes textType)
        where T : DynamicProperty
    {
        // The condition is keyed by property.Metadata and built over property.Property, so it is
        // attached to this one property only.
        LorsaRa.Common.Metadata<object>.Condition[property.Metadata] = new PropertyCondition<object, string>(
            property.Property,
            new TextCondition()
            {
                MatchPart = true,
                TextType = textType
            });
        return property;
    }

    /// <summary>
    /// Sets this property's data grid column width to SizeToHeader, so the column is sized by its
    /// header rather than its cells. Like WithTextCondition, it returns the same instance for
    /// chaining.
    /// </summary>
    static T WithSizeToHeaderColumn<T>(this T property)
        where T : DynamicProperty
    {
        LorsaRa.UI.WPF.PropertyDefinitions.Metadata.PropertyTableColumnWidth[property.Metadata] = DataGridLength.SizeToHeader;
        return property;
    }

    #endregion metadata helpers
}
