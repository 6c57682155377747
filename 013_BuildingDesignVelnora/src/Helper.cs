using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Comparers;
using LorsaRa.Common.IncrementalIdGenerators;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Storage;
using LorsaRa.Common.Strings;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.General;
using LorsaRa.General.Degradations;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.WPF;
using LorsaRa.Math.WPF.Views.Media;
using LorsaRa.Modelling;
using LorsaRa.Physics;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF.Graphics;
using LorsaRa.UI.WPF.Graphics.Tools;
using BuildingDesign.CAD;
using BuildingDesign.Server;
using BuildingDesign.Velnora.Calculations;
using BuildingDesign.Velnora.LuminaireModelFactories;

namespace BuildingDesign.Velnora;

public static partial class Helper
{
    #region Properties

    /// <summary>
    /// Default required illuminance, used as the metadata default of RequiredIlluminanceProperty.
    /// </summary>
    public static readonly double DefaultRequiredIlluminance = 200;

    /// <summary>
    /// Default limits that are used when no glare requirement is set on an object.
    /// </summary>
    public static readonly double DefaultRequiredUGR = 22.0;
    public static readonly double DefaultRequiredGR  = 50.0;

    public static readonly DynamicProperty ViewLessUGRArrowsProperty =
        DynamicProperty.RegisterAttached(nameof (ViewLessUGRArrowsProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));

    public static readonly DynamicProperty ViewGreaterUGRArrowsProperty =
        DynamicProperty.RegisterAttached(nameof (ViewGreaterUGRArrowsProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));

    public static readonly DynamicProperty GR_DirectionsCountProperty =
        DynamicProperty.RegisterAttached(nameof (GR_DirectionsCountProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 0));

    /// <summary>
    /// The default plane starts at 0° and ends at 90°, both converted to radians. The third
    /// argument is passed through unchanged.
    /// </summary>
    public static readonly DynamicProperty GR_PlaneAngleProperty =
        DynamicProperty.RegisterAttached(nameof (GR_PlaneAngleProperty), typeof (AnglePlane), typeof (Helper),
                                         new DynamicPropertyMetadata(
                                             defaultValue:
                                             new AnglePlane(0 * LorsaRa.Math.Constants.DegToRad,
                                                            90 * LorsaRa.Math.Constants.DegToRad, 360)));

    /// <summary>
    /// Unlike most properties in this region, the GR_ view fields from here to
    /// GR_EvaluatedPointsGroupHeightProperty are not readonly.
    /// </summary>
    public static DynamicProperty GR_ViewEvaluationPointsValuesProperty =
        DynamicProperty.RegisterAttached(nameof (GR_ViewEvaluationPointsValuesProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: true));

    public static DynamicProperty GR_ViewEvaluationPointsProperty =
        DynamicProperty.RegisterAttached(nameof (GR_ViewEvaluationPointsProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));

    public static DynamicProperty GR_ViewIsoLinesProperty =
        DynamicProperty.RegisterAttached(nameof (GR_ViewIsoLinesProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));

    public static DynamicProperty GR_ViewFilledIsoLinesProperty =
        DynamicProperty.RegisterAttached(nameof (GR_ViewFilledIsoLinesProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));

    public static DynamicProperty GR_ViewNamesProperty = DynamicProperty.RegisterAttached(nameof (GR_ViewNamesProperty),
                                                                                         typeof (bool), typeof (Helper),
                                                                                         new DynamicPropertyMetadata(
                                                                                             defaultValue: false));

    /// <summary>
    /// Height of the evaluated points group, default 1.0.
    /// </summary>
    public static DynamicProperty GR_EvaluatedPointsGroupHeightProperty =
        DynamicProperty.RegisterAttached(nameof (GR_EvaluatedPointsGroupHeightProperty), typeof (double),
                                         typeof (Helper), new DynamicPropertyMetadata(defaultValue: 1.0));


    /// <summary>
    /// Defaults to 50 km/h. This value and the road parameters below are registered with Register
    /// rather than RegisterAttached.
    /// </summary>
    public static readonly DynamicProperty MC_DesignOrLimitSpeedProperty =
        DynamicProperty.Register(nameof (Helper.MC_DesignOrLimitSpeedProperty), typeof (LengthUnit), typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: new LengthUnit(AlsoKnowns.KilometersPerHour,
                                                                 50)));

    public static readonly DynamicProperty M_RoadTypeProperty =
        DynamicProperty.Register(nameof (Helper.M_RoadTypeProperty), typeof (Helper.RoadTypeEnum), typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: Helper.RoadTypeEnum.ExpressRoad));

    public static readonly DynamicProperty M_TrafficVolumeTwoLinesProperty =
        DynamicProperty.Register(nameof (Helper.M_TrafficVolumeTwoLinesProperty), typeof (Helper.TrafficVolumeEnum),
                                 typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: Helper.TrafficVolumeEnum.Middle));

    public static readonly DynamicProperty M_TrafficVolumeMultilineProperty =
        DynamicProperty.Register(nameof (Helper.M_TrafficVolumeMultilineProperty), typeof (Helper.TrafficVolumeEnum),
                                 typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: Helper.TrafficVolumeEnum.Middle));

    public static readonly DynamicProperty C_TrafficVolumeProperty =
        DynamicProperty.Register(nameof (Helper.C_TrafficVolumeProperty), typeof (Helper.TrafficVolumeEnum),
                                 typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: Helper.TrafficVolumeEnum.Middle));

    public static readonly DynamicProperty MC_TrafficCompositionProperty =
        DynamicProperty.Register(nameof (Helper.MC_TrafficCompositionProperty), typeof (Helper.TrafficCompositionEnum),
                                 typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: Helper.TrafficCompositionEnum.Mixed));

    public static readonly DynamicProperty MC_CarriagewaySeparationProperty =
        DynamicProperty.Register(nameof (Helper.MC_CarriagewaySeparationProperty),
                                 typeof (Helper.CarriagewaySeparationEnum), typeof (Helper),
                                 new DynamicPropertyMetadata(
                                     defaultValue: Helper.CarriagewaySeparationEnum.Combined_In_The_Middle_Or_Raised_Earth_Berm));

    public static readonly DynamicProperty M_JunctionTypeProperty =
        DynamicProperty.Register(nameof (Helper.M_JunctionTypeProperty), typeof (Helper.JunctionTypesEnum),
                                 typeof (Helper),
                                 new DynamicPropertyMetadata(
                                     defaultValue: Helper.JunctionTypesEnum.Traffic_Lights_Or_Signal_Controlled));

    public static readonly DynamicProperty M_JunctionDensityIntersectionsProperty =
        DynamicProperty.Register(nameof (Helper.M_JunctionDensityIntersectionsProperty),
                                 typeof (Helper.DensityEnum), typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: Helper.DensityEnum.High));

    public static readonly DynamicProperty M_JunctionDensityInterchangesProperty =
        DynamicProperty.Register(nameof (Helper.M_JunctionDensityInterchangesProperty), typeof (Helper.DensityEnum),
                                 typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: Helper.DensityEnum.High));

    public static readonly DynamicProperty MCP_ParkedVehiclesProperty =
        DynamicProperty.Register(nameof (Helper.MCP_ParkedVehiclesProperty),
                                 typeof (Helper.ParkingRepresentationEnum), typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: Helper.ParkingRepresentationEnum.Even));

    public static readonly DynamicProperty MCP_AmbientLuminosityProperty =
        DynamicProperty.Register(nameof (Helper.MCP_AmbientLuminosityProperty),
                                 typeof (Helper.AmbientLuminosityEnum), typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: Helper.AmbientLuminosityEnum.Urban));

    public static readonly DynamicProperty MC_NavigationalTaskProperty =
        DynamicProperty.Register(nameof (Helper.MC_NavigationalTaskProperty), typeof (Helper.NavigationalTaskEnum),
                                 typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: Helper.NavigationalTaskEnum.No));


    /// <summary>
    /// The pedestrian parameters below are registered with Register, the same as the road
    /// parameters above.
    /// </summary>
    public static readonly DynamicProperty P_TravelSpeedProperty =
        DynamicProperty.Register(nameof (Helper.P_TravelSpeedProperty), typeof (Helper.TravelSpeedEnum), typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: Helper.TravelSpeedEnum.Low_Speed));

    public static readonly DynamicProperty P_UseIntensityProperty =
        DynamicProperty.Register(nameof (Helper.P_UseIntensityProperty), typeof (Helper.UseIntensityEnum), typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: Helper.UseIntensityEnum.Daily_Sporadic));

    public static readonly DynamicProperty P_TrafficCompositionProperty =
        DynamicProperty.Register(nameof (Helper.P_TrafficCompositionProperty),
                                 typeof (Helper.PedestrianTrafficCompositionEnum), typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: Helper.PedestrianTrafficCompositionEnum.Mixed));

    public static readonly DynamicProperty P_FacialRecognitionProperty =
        DynamicProperty.Register(nameof (Helper.P_FacialRecognitionProperty),
                                 typeof (Helper.FacialRecognitionEnum), typeof (Helper),
                                 new DynamicPropertyMetadata(defaultValue: Helper.FacialRecognitionEnum.Not_Necessary));

    public static readonly DynamicProperty GlareIndexClassProperty =
        DynamicProperty.RegisterAttached(nameof (GlareIndexClassProperty), typeof (GlareIndexClassEnum), typeof (Helper),
                                         new DynamicPropertyMetadata(
                                             defaultValue: GlareIndexClassEnum.Evaluated_Luminaires));

    /// <summary>
    /// The default comes from DefaultRequiredIlluminance, so changing that constant changes the
    /// default for every object that has no value set.
    /// </summary>
    public static readonly DynamicProperty RequiredIlluminanceProperty =
        DynamicProperty.RegisterAttached(nameof (RequiredIlluminanceProperty), typeof (double), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: DefaultRequiredIlluminance));

    public static readonly DynamicProperty RequiredLuminaireCountProperty =
        DynamicProperty.RegisterAttached(nameof (RequiredLuminaireCountProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 1));

    public static readonly DynamicProperty FlowIlluminanceProperty =
        DynamicProperty.RegisterAttached(nameof (FlowIlluminanceProperty), typeof (double), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 1));

    public static readonly DynamicProperty IsGeneralLuminaireGroupProperty =
        DynamicProperty.RegisterAttached(nameof (IsGeneralLuminaireGroupProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));

    public static readonly DynamicProperty IsUserDefinedGroupProperty =
        DynamicProperty.RegisterAttached(nameof (IsUserDefinedGroupProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));

    /// <summary>
    /// The default body color is the gray entry of the default color table, chosen by its id.
    /// </summary>
    public static readonly DynamicProperty LuminaireBodyColorProperty =
        DynamicProperty.RegisterAttached(nameof (LuminaireBodyColorProperty), typeof (ColorIndex), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: new ColorTableIndex(ColorTableDefaults.Colors,
                                                                          (uint) ColorTableDefaultId.Gray)));

    public static readonly DynamicProperty ExportLuminaireHeightToCADProperty =
        DynamicProperty.RegisterAttached(nameof (ExportLuminaireHeightToCADProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: true));

    public static readonly DynamicProperty ExportLuminaireAttributesToCADProperty =
        DynamicProperty.RegisterAttached(nameof (ExportLuminaireAttributesToCADProperty), typeof (bool),
                                         typeof (Helper), new DynamicPropertyMetadata(defaultValue: true));

    public static readonly DynamicProperty ExportUniversalLuminaireBlocksToCADProperty =
        DynamicProperty.RegisterAttached(nameof (ExportUniversalLuminaireBlocksToCADProperty), typeof (bool),
                                         typeof (Helper), new DynamicPropertyMetadata(defaultValue: false));

    /// <summary>
    /// The default is the default value of ProductLine.
    /// </summary>
    public static readonly DynamicProperty ProductLineProperty =
        DynamicProperty.RegisterAttached(nameof (ProductLineProperty), typeof (ProductLine), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: default));

    /// <summary>
    /// The URI properties default to null, so readers must handle an absent link.
    /// </summary>
    public static readonly DynamicProperty DataSheetUriProperty =
        DynamicProperty.RegisterAttached(nameof (DataSheetUriProperty), typeof (string), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: null));

    public static readonly DynamicProperty ManualUriProperty =
        DynamicProperty.RegisterAttached(nameof (ManualUriProperty), typeof (string), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: null));

    public static readonly DynamicProperty WebSiteUriProperty =
        DynamicProperty.RegisterAttached(nameof (WebSiteUriProperty), typeof (string), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: null));

    public static readonly DynamicProperty RoomTypeProperty =
        DynamicProperty.RegisterAttached(nameof (RoomTypeProperty), typeof (Helper.RoomTypeSpecEnum), typeof (Helper),
                                         new DynamicPropertyMetadata(
                                             defaultValue: Helper.RoomTypeSpecEnum.Outer_Space));

    public static readonly DynamicProperty EvaluatedPointsGroupRoomTypeProperty =
        DynamicProperty.RegisterAttached(nameof (EvaluatedPointsGroupRoomTypeProperty), typeof (Helper.RoomTypeSpecEnum),
                                         typeof (Helper),
                                         new DynamicPropertyMetadata(
                                             defaultValue: Helper.RoomTypeSpecEnum.Outer_Space));

    public static readonly DynamicProperty CleaningIntervalProperty =
        DynamicProperty.RegisterAttached(nameof (CleaningIntervalProperty), typeof (Helper.CleaningIntervalEnum),
                                         typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: Helper.CleaningIntervalEnum.Medium));

    //UsedLuminairesProperty
    public static readonly DynamicProperty UsedLuminairesProperty =
        DynamicProperty.RegisterAttached(nameof (UsedLuminairesProperty), typeof (ObservableCollection<uint>),
                                         typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: new ObservableCollection<uint>()));
    /// <summary>
    /// Defaults to false, so the used luminaires list is regenerated unless this is set.
    /// </summary>
    public static readonly DynamicProperty DoNotRegenerateUsedLuminairesProperty =
        DynamicProperty.RegisterAttached(nameof (DoNotRegenerateUsedLuminairesProperty), typeof (bool), typeof(Helper),
        new DynamicPropertyMetadata(defaultValue: false));

    //LampsChangingTypeProperty
    public static readonly DynamicProperty LampsChangingTypeProperty =
        DynamicProperty.RegisterAttached(nameof (LampsChangingTypeProperty), typeof (Helper.LampsChangingTypeEnum),
                                         typeof (Helper),
                                         new DynamicPropertyMetadata(
                                             defaultValue: Helper.LampsChangingTypeEnum.Mixed));
    //LampsChangingIntervalProperty
    public static readonly DynamicProperty LampsChangingIntervalProperty =
        DynamicProperty.RegisterAttached(nameof (LampsChangingIntervalProperty), typeof (Helper.LampsChangingIntervalEnum),
                                         typeof (Helper),
                                         new DynamicPropertyMetadata(
                                             defaultValue: Helper.LampsChangingIntervalEnum.Two_Years_Or_More));
    

    // FunctionalReliabilityProperty
    public static readonly DynamicProperty FunctionalReliabilityProperty =
        DynamicProperty.RegisterAttached(nameof (FunctionalReliabilityProperty),
                                         typeof (Helper.FunctionalReliabilityEnum), typeof (Helper),
                                         new DynamicPropertyMetadata(
                                             defaultValue: Helper.FunctionalReliabilityEnum.Good));
    
    // MaintenanceFactorProperty
    public static readonly DynamicProperty MaintenanceFactorProperty =
        DynamicProperty.RegisterAttached(nameof (MaintenanceFactorProperty), typeof (Helper.MaintenanceFactorClassEnum),
                                         typeof (Helper),
                                         new DynamicPropertyMetadata(
                                             defaultValue: Helper.MaintenanceFactorClassEnum.Evaluated));

    /// <summary>
    /// An id of 0 is the default, and VelnoraIdComparer treats all such objects as equal.
    /// </summary>
    public static readonly DynamicProperty VelnoraIdProperty =
        DynamicProperty.RegisterAttached(nameof (VelnoraIdProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 0));
    
    /// <summary>
    /// Null by default; luminaires without a characteristic table keep null.
    /// </summary>
    public static readonly DynamicProperty CharacteristicTableProperty =
        DynamicProperty.RegisterAttached(nameof (CharacteristicTableProperty), typeof (IlluminanceCharacteristicData),
                                         typeof (Helper),
                                         new DynamicPropertyMetadata(
                                             defaultValue: null));

    /// <summary>
    /// The default 1.0 is used when no maintenance factor is set directly.
    /// </summary>
    public static readonly DynamicProperty DirectMaintenanceFactorProperty =
        DynamicProperty.RegisterAttached(nameof (DirectMaintenanceFactorProperty), typeof (double), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 1.0));

    public static readonly DynamicProperty LuminaireMaintenanceTypeProperty =
        DynamicProperty.RegisterAttached(nameof (LuminaireMaintenanceTypeProperty), typeof (string), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: null));

    /// <summary>
    /// An id of 0 is the default, meaning no value has been set.
    /// </summary>
    public static readonly DynamicProperty LuminousCharacteristicIdProperty =
        DynamicProperty.RegisterAttached(nameof (LuminousCharacteristicIdProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 0));

    public static readonly DynamicProperty ElproCADBlockProperty =
        DynamicProperty.RegisterAttached(nameof (ElproCADBlockProperty), typeof (CADBlock), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: null));

    public static readonly DynamicProperty LampsAreInFreeDBProperty =
        DynamicProperty.RegisterAttached(nameof (LampsAreInFreeDBProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));

    public static readonly DynamicProperty CreateUgrEvaluatePointsProperty =
        DynamicProperty.RegisterAttached(nameof (CreateUgrEvaluatePointsProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));

    public static readonly DynamicProperty CreateWallEvaluatePointsProperty =
        DynamicProperty.RegisterAttached(nameof (CreateWallEvaluatePointsProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));
    
    public static readonly DynamicProperty CreateCeilingEvaluatePointsProperty =
        DynamicProperty.RegisterAttached(nameof (CreateCeilingEvaluatePointsProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));
    
    public static readonly DynamicProperty CreateCylindricEvaluatePointsProperty =
        DynamicProperty.RegisterAttached(nameof (CreateCylindricEvaluatePointsProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));
    
    public static readonly DynamicProperty LuminaireModelFactoryIdProperty =
        DynamicProperty.RegisterAttached(nameof (LuminaireModelFactoryIdProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 0));
    public static readonly DynamicProperty SourceFileNameProperty =
        DynamicProperty.RegisterAttached(nameof (SourceFileNameProperty), typeof (string), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: null));
    
    public static readonly DynamicProperty IsSupplierPinnedProperty =
        DynamicProperty.RegisterAttached(nameof (IsSupplierPinnedProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));

    /// <summary>
    /// Vector3.Zero is the default normal and has no direction.
    /// </summary>
    public static readonly DynamicProperty ViewEvaluationPointCameraNormalProperty =
        DynamicProperty.RegisterAttached(nameof (ViewEvaluationPointCameraNormalProperty), typeof (Vector3), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: Vector3.Zero));
    
    public static readonly DynamicProperty IsRoomWallEvaluationPointGroupProperty =
        DynamicProperty.RegisterAttached(nameof (IsRoomWallEvaluationPointGroupProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));

    /// <summary>
    /// With the defaults, 2 lines of 3.5 m (see RoadLineWidthProperty) give a combined width of 7
    /// m.
    /// </summary>
    public static readonly DynamicProperty RoadLinesCountProperty =
        DynamicProperty.RegisterAttached(nameof (RoadLinesCountProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 2));
    
    /// <summary>
    /// The width is stored in meters using the metric system factor; 3.5 is a length in those
    /// units, not a raw double.
    /// </summary>
    public static readonly DynamicProperty RoadLineWidthProperty =
        DynamicProperty.RegisterAttached(nameof (RoadLineWidthProperty), typeof (LengthUnit), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: new LengthUnit(LorsaRa.Math.Constants.MetricSystemFactor,
                                                                                                 AlsoKnowns.Meters, 3.5)));

    public static readonly DynamicProperty IlluminationClassProperty =
        DynamicProperty.RegisterAttached(nameof (IlluminationClassProperty), typeof (IlluminationClassesEnum),
                                         typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: IlluminationClassesEnum.R3));

    public static readonly DynamicProperty TraficDirectionsProperty =
        DynamicProperty.RegisterAttached(nameof (TraficDirectionsProperty), typeof (TrafficDirectionsEnum),
                                         typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: TrafficDirectionsEnum.Two_Directions));

    public static readonly DynamicProperty ComputePClassVerticalIlluminationProperty =
        DynamicProperty.RegisterAttached(nameof (ComputePClassVerticalIlluminationProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));
    
    public static readonly DynamicProperty ComputePClassSemicylinderIlluminationProperty =
        DynamicProperty.RegisterAttached(nameof (ComputePClassSemicylinderIlluminationProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: false));
    
    public static readonly DynamicProperty RoadWayClassProperty =
        DynamicProperty.RegisterAttached(nameof (RoadWayClassProperty), typeof (RoadWayClassEnum),
                                         typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: RoadWayClassEnum.A2));

    /// <summary>
    /// Null by default, meaning the group is not tied to a road.
    /// </summary>
    public static readonly DynamicProperty EvaluatedPointsGroupRoadOwnerProperty =
        DynamicProperty.RegisterAttached(nameof (EvaluatedPointsGroupRoadOwnerProperty), typeof (IRoad),
                                         typeof (Helper),
                                         new DynamicPropertyMetadata(
                                             defaultValue: null));
    
    /// <summary>
    /// An int that defaults to 0.
    /// </summary>
    public static readonly DynamicProperty RoadRegenerationSuppressProperty =
        DynamicProperty.RegisterAttached(nameof (RoadRegenerationSuppressProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 0));

    /// <summary>
    /// Stored as a plain double (2.5), unlike CrosswalkOffsetProperty, which carries a length unit.
    /// </summary>
    public static readonly DynamicProperty CrosswalkWidthProperty =
        DynamicProperty.RegisterAttached(nameof (CrosswalkWidthProperty), typeof (double), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 2.5));

    /// <summary>
    /// The offset defaults to 0 m, with the same units as the road line width.
    /// </summary>
    public static readonly DynamicProperty CrosswalkOffsetProperty =
        DynamicProperty.RegisterAttached(nameof (CrosswalkOffsetProperty), typeof (LengthUnit), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: new LengthUnit(LorsaRa.Math.Constants.MetricSystemFactor,
                                                                                                  AlsoKnowns.Meters, 0)));
    
    public static readonly DynamicProperty CrosswalkIlluminationRequirementProperty =
        DynamicProperty.RegisterAttached(nameof (CrosswalkIlluminationRequirementProperty), typeof (CrosswalkIlluminationRequirementEnum), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: CrosswalkIlluminationRequirementEnum.Within_Edge_And_Adjacent_Carriageway_Area));
    
    public static readonly DynamicProperty TrafficLightingSituationProperty =
        DynamicProperty.RegisterAttached(nameof (TrafficLightingSituationProperty), typeof (TrafficLightingSituationEnum), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: TrafficLightingSituationEnum.No));
    
    /// <summary>
    /// The four edge ratio groups all default to 0.0.
    /// </summary>
    public static readonly DynamicProperty EdgeIlluminationRatioGroup1Property =
        DynamicProperty.RegisterAttached(nameof (EdgeIlluminationRatioGroup1Property), typeof (double), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 0.0));
    
    public static readonly DynamicProperty EdgeIlluminationRatioGroup2Property =
        DynamicProperty.RegisterAttached(nameof (EdgeIlluminationRatioGroup2Property), typeof (double), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 0.0));
    
    public static readonly DynamicProperty EdgeIlluminationRatioGroup3Property =
        DynamicProperty.RegisterAttached(nameof (EdgeIlluminationRatioGroup3Property), typeof (double), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 0.0));
    
    public static readonly DynamicProperty EdgeIlluminationRatioGroup4Property =
        DynamicProperty.RegisterAttached(nameof (EdgeIlluminationRatioGroup4Property), typeof (double), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 0.0));

    // CrosswalkAdditionalAreaGroupsProperty
    public static readonly DynamicProperty CrosswalkAdditionalAreaGroupsProperty =
        DynamicProperty.RegisterAttached(nameof (CrosswalkAdditionalAreaGroupsProperty), typeof (IReadOnlyList<IEvaluatedPointsGroup>), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: null));

    // ReportCrosswalkEvaluatedPointsGroupsProperty
    public static readonly DynamicProperty ReportCrosswalkEvaluatedPointsGroupsProperty =
        DynamicProperty.RegisterAttached(nameof (ReportCrosswalkEvaluatedPointsGroupsProperty), typeof (bool), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: true));

    // UGRNumberOfDecimalPlacesProperty
    public static readonly DynamicProperty UGRNumberOfDecimalPlacesProperty =
        DynamicProperty.RegisterAttached(nameof (UGRNumberOfDecimalPlacesProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 1));
    
    // GRNumberOfDecimalPlacesProperty
    public static readonly DynamicProperty GRNumberOfDecimalPlacesProperty =
        DynamicProperty.RegisterAttached(nameof (GRNumberOfDecimalPlacesProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 1));
    
    // IlluminationSphericNumberOfDecimalPlacesProperty
    public static readonly DynamicProperty IlluminationSphericNumberOfDecimalPlacesProperty =
        DynamicProperty.RegisterAttached(nameof (IlluminationSphericNumberOfDecimalPlacesProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 2));
    
    // IlluminationSemicylindricNumberOfDecimalPlacesProperty
    public static readonly DynamicProperty IlluminationSemicylindricNumberOfDecimalPlacesProperty =
        DynamicProperty.RegisterAttached(nameof (IlluminationSemicylindricNumberOfDecimalPlacesProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 2));
    
    // IlluminationHemisphericNumberOfDecimalPlacesProperty
    public static readonly DynamicProperty IlluminationHemisphericNumberOfDecimalPlacesProperty =
        DynamicProperty.RegisterAttached(nameof (IlluminationHemisphericNumberOfDecimalPlacesProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 2));
    
    // IlluminationCylindricNumberOfDecimalPlacesProperty
    public static readonly DynamicProperty IlluminationCylindricNumberOfDecimalPlacesProperty =
        DynamicProperty.RegisterAttached(nameof (IlluminationCylindricNumberOfDecimalPlacesProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 2));
    
    // IlluminationCameraNumberOfDecimalPlacesProperty
    public static readonly DynamicProperty IlluminationCameraNumberOfDecimalPlacesProperty =
        DynamicProperty.RegisterAttached(nameof (IlluminationCameraNumberOfDecimalPlacesProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 2));
    
    // ObtrusiveLightNumberOfDecimalPlacesProperty
    public static readonly DynamicProperty ObtrusiveLightNumberOfDecimalPlacesProperty =
        DynamicProperty.RegisterAttached(nameof (ObtrusiveLightNumberOfDecimalPlacesProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 2));
    
    // IlluminationNormalNumberOfDecimalPlacesProperty
    public static readonly DynamicProperty IlluminationNormalNumberOfDecimalPlacesProperty =
        DynamicProperty.RegisterAttached(nameof (IlluminationNormalNumberOfDecimalPlacesProperty), typeof (int), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 2));
    
    /// <summary>
    /// Upward light defaults to 0.0.
    /// </summary>
    public static readonly DynamicProperty UpwardLightProperty =
        DynamicProperty.RegisterAttached(nameof (UpwardLightProperty), typeof (double), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: 0.0));
    
    #endregion

    /// <summary>
    /// Resolves the luminaire behind a procedural result. A null input gives null, and a result
    /// that is itself a BrushLuminaire is returned as is. Otherwise the first BrushLuminaire among
    /// the parents found by the modifier search is returned, or null if there is none or the search
    /// finds nothing.
    /// </summary>
    public static readonly IProperty LuminaireProperty =
        AbstractProperties.RegisterAbstractProperty(typeof (Helper), nameof (LuminaireProperty),
                                                    (Func<IProceduralResult, BrushLuminaire>) (procedural =>
                                                                                                   {
                                                                                                       if (procedural == null)
                                                                                                           return null;
                                                                                                       if (procedural is BrushLuminaire twoTileLuminaire)
                                                                                                           return twoTileLuminaire;
                                                                                                       return LuminaireHelper2.TryFindProceduralModifierComponent<IParent>(procedural)?.FirstOrDefault(parent => parent is BrushLuminaire) as BrushLuminaire;
                                                                                                   }));

    /// <summary>
    /// The default size is 0.2 on each axis in the default units. The luminous area uses the same
    /// default.
    /// </summary>
    public static readonly DimensionsProperty LuminaireDimensionsProperty =
        DynamicProperty.RegisterAttached(nameof (LuminaireDimensionsProperty), typeof (LengthUnitTuple3), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: new LengthUnitTuple3(LengthUnitTuple3.DefaultUnits, 0.2, 0.2, 0.2)));

    public static readonly DimensionsProperty LuminaireLuminousAreaDimensionsProperty =
        DynamicProperty.RegisterAttached(nameof (LuminaireLuminousAreaDimensionsProperty), typeof (LengthUnitTuple3), typeof (Helper),
                                         new DynamicPropertyMetadata(defaultValue: new LengthUnitTuple3(LengthUnitTuple3.DefaultUnits, 0.2, 0.2, 0.2)));

    /// <summary>
    /// These semantic names are plain strings, so they must match wherever they are compared.
    /// </summary>
    public const string LuminaireSemantic = "Luminaire";

    public const string LuminaireGeometrySemantic = "LuminaireGeometry";

    public const string LuminairePoleSemantic = "LuminairePole";
    public const string LuminaireGroupSemantic = "LuminaireGroup";

    public const string RoadSemantic = "Road";
    public const string RoadWaySemantic = "RoadWay";
    public const string SidewalkSemantic = "Sidewalk";
    public const string RoadEmptyLineSemantic = "RoadEmptyLine";
    public const string CrosswalkSemantic = "Crosswalk";
    public const string JunctionSemantic = "Junction";

    /// <summary>
    /// A fixed id, so the luminaire layer is the same across sessions and files.
    /// </summary>
    public static readonly Guid LuminaireLayerId = Guid.Parse("E25832DB-7E1D-420C-8925-D16472101FFC");

    /// <summary>
    /// The root luminaire group and the root lamp group share the value 999 but are separate
    /// constants, so either can change without affecting the other.
    /// </summary>
    public const int RootLuminaireGroupId = 999;
    public const int RootLampGroupId = 999;
    /// <summary>
    /// RadToDeg and DegToRad cancel, so the step is 1/36 rad (about 1.59°). Both conversions are
    /// kept so the step still reads as an angle; dropping only one of them would scale every mesh
    /// position below.
    /// </summary>
    public static readonly double CharacteristicMeshStep = 1.0 / 36.0 * Constants.RadToDeg * Constants.DegToRad;

#pragma warning disable CS0162
    /// <summary>
    /// Every generated position has the form (cos a·sin a, sin a·sin a, cos a), with a = k·step, so
    /// it lies on the unit sphere: cos²a·sin²a + sin²a·sin²a + cos²a = 1. For k = 9, a = 0.25 rad
    /// and the point is about (0.239, 0.061, 0.969). The first entry, (0, 0, 1), is the same form
    /// with k = 0.
    /// </summary>
    public static readonly SurfaceMeshParameters<Vector3> CharacteristicMeshParameters = new SurfaceMeshParameters<Vector3>
    {
        Positions = new[]
                    {
                        new Vector3(0, 0, 1),
                        new Vector3(Math.Cos(CharacteristicMeshStep * 9.0)    * Math.Sin(CharacteristicMeshStep * 9.0),
                                    Math.Sin(CharacteristicMeshStep * 9.0)    * Math.Sin(CharacteristicMeshStep * 9.0),
                                    Math.Cos(CharacteristicMeshStep * 9.0)),
                        new Vector3(Math.Cos(CharacteristicMeshStep * 19.0)    * Math.Sin(CharacteristicMeshStep * 19.0),
                                    Math.Sin(CharacteristicMeshStep * 19.0)    * Math.Sin(CharacteristicMeshStep * 19.0),
                                    Math.Cos(CharacteristicMeshStep * 19.0)),
                        new Vector3(Math.Cos(CharacteristicMeshStep * 29.0)    * Math.Sin(CharacteristicMeshStep * 29.0),
                                    Math.Sin(CharacteristicMeshStep * 29.0)    * Math.Sin(CharacteristicMeshStep * 29.0),
                                    Math.Cos(CharacteristicMeshStep * 29.0)),
                        new Vector3(Math.Cos(CharacteristicMeshStep * 89.0)    * Math.Sin(CharacteristicMeshStep * 89.0),
                                    Math.Sin(CharacteristicMeshStep * 89.0)    * Math.Sin(CharacteristicMeshStep * 89.0),
                                    Math.Cos(CharacteristicMeshStep * 89.0)),
                        new Vector3(Math.Cos(CharacteristicMeshStep * 79.0)    * Math.Sin(CharacteristicMeshStep * 79.0),
                                    Math.Sin(CharacteristicMeshStep * 79.0)    * Math.Sin(CharacteristicMeshStep * 79.0),
                                    Math.Cos(CharacteristicMeshStep * 79.0)),
                        new Vector3(Math.Cos(CharacteristicMeshStep * 69.0)    * Math.Sin(CharacteristicMeshStep * 69.0),
                                    Math.Sin(CharacteristicMeshStep * 69.0)    * Math.Sin(CharacteristicMeshStep * 69.0),
                                    Math.Cos(CharacteristicMeshStep * 69.0)),
                        new Vector3(Math.Cos(CharacteristicMeshStep * 59.0)    * Math.Sin(CharacteristicMeshStep * 59.0),
                                    Math.Sin(CharacteristicMeshStep * 59.0)    * Math.Sin(CharacteristicMeshStep * 59.0),
                                    Math.Cos(CharacteristicMeshStep * 59.0)),
                        new Vector3(Math.Cos(CharacteristicMeshStep * 49.0)    * Math.Sin(CharacteristicMeshStep * 49.0),
                                    Math.Sin(CharacteristicMeshStep * 49.0)    * Math.Sin(CharacteristicMeshStep * 49.0),
                                    Math.Cos(CharacteristicMeshStep * 49.0)),
                        new Vector3(Math.Cos(CharacteristicMeshStep * 39.0)    * Math.Sin(CharacteristicMeshStep * 39.0),
                                    Math.Sin(CharacteristicMeshStep * 39.0)    * Math.Sin(CharacteristicMeshStep * 39.0),
                                    Math.Cos(CharacteristicMeshStep * 39.0))
                    },
        UMode     = PrimitiveSpacing.Point,
        UStep     = CharacteristicMeshStep,
        UEnd      = CharacteristicMeshStep * 10.0
    };
#pragma warning restore CS0162

    /// <summary>
    /// The curve runs from the origin to the unit Z point with step 1.0, which covers the single
    /// unit segment in one step.
    /// </summary>
    public static readonly CurveMeshParameters<Vector3> CharacteristicCurveMeshParameters = new CurveMeshParameters<Vector3>
                                                                                            {
                                                                                                Positions = new[]
                                                                                                            {
                                                                                                                Vector3.Zero,
                                                                                                                Vector3.E3
                                                                                                            },
                                                                                                Mode = PrimitiveSpacing.Point,
                                                                                                Step = 1.0
                                                                                            };

    public static DelegateConverter CIECodeConverter;

    public static ComponentResourceKey LuminaireNodeTooltipTemplateKey;

    public static IValueConverter ElProCADBlockViewerConverter;

    /// <summary>
    /// Equality here depends only on the VelnoraIdProperty value. Any two objects that both still hold
    /// the default 0 compare equal, so this comparer is only meaningful once ids have been
    /// assigned.
    /// </summary>
    public static readonly IEqualityComparer<DynamicProperties> VelnoraIdComparer =
        new MemberComparer(new IMemberAccessor[]
                           {
                               new PropertyAccessor(VelnoraIdProperty)
                           });

    /// <summary>
    /// Holds the luminaire model factories. Null until it is assigned.
    /// </summary>
    private static ILuminaireModelFactory[] _luminaireModelFactories;

    /// <summary>
    /// The supplier ids 9996 to 9999 mark pseudo-suppliers and must stay distinct from each other
    /// and from InvalidLuminaireProducerId. A real supplier id in this range would be mistaken for
    /// one of them.
    /// </summary>
    public const int CustomLuminaireUploadsProducerId = 9996;
    public const int UserProducerId = 9999;
    public const int ProjectLuminairesProducerId = 9998;
    public const int RecentlyUsedLuminairesProducerId = 9997;
    /// <summary>
    /// Used for a luminaire whose supplier id is not valid. It lies outside the reserved 9996–9999
    /// range.
    /// </summary>
    private const int InvalidLuminaireProducerId = 99999;
}
