/*
 * Sets up the Velnora plugin through base-class overrides. It forces many property definitions and
 * illumination-class members to initialize, and it registers menu commands. It also adds plugin
 * properties and XML support to the application settings and assigns ranks that order property
 * groups and properties in the shared comparer. The overrides share only application-wide
 * singletons: AppInitialization.Instance, ApplicationSettings.Instance and
 * PropertiesGroupNameComparer.Instance.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Products.Electrical;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.EvaluatedPointsGroups;
using BuildingDesign.Velnora.ImportLuminaireWizard;
using BuildingDesign.Velnora.LuminaireModelFactories;
using BuildingDesign.Velnora.Roads.IlluminationClasses;
using BuildingDesign.Velnora.UsedLuminairesWizard;
using BuildingDesign.Velnora.Room;

namespace BuildingDesign.Velnora;

public partial class Velnora : PluginBase
{
    /// <summary>
    /// Reading each static member forces its declaring type to run its static initialization, and
    /// the null comparison puts every read to use. Because || short-circuits, evaluation stops at
    /// the first null member, so members after it are not read in that case.
    /// </summary>
    protected override void CallStaticConstructors()
    {
        if (DatabaseEditor.Helper.ItemStateProperty is null
            || IlluminationCamera.IlluminationToCameraDesiredValueProperty is null
            || IlluminationCylindric.IlluminationCylinderDesiredValueProperty is null
            || BuildingDesign.EvaluatedPoints.ObservedValues.IlluminationNormal.IlluminationNormalDesiredAverageValueProperty is null
            || IlluminationSpheric.IlluminationSphereDesiredValueProperty is null
            || IlluminationHemispheric.IlluminationSphereDesiredValueProperty is null
            || IlluminationSemicylindric.IlluminationSemicylinderValueProperty is null
            || CrosswalkIlluminationVertical.CrosswalkIlluminationVerticalMaximalAverageValueProperty is null
            || EscapeRouteIllumination.RouteAxisIlluminationDesiredValueProperty is null
            || RoadBrightness.RoadBrightnessDesiredValueProperty is null
            || UGR.UgrFactorProperty is null
            || UGR_NV361.UgrFactorProperty is null
            || GR.GrFactorProperty is null
            || LorsaRa.Products.Electrical.Helper.LuminaireLampsProperty is null
            || Helper.RoomTypeProperty is null
            || RoomType.IlluminanceProperty is null
            || ItemQuantity<Lamp, double>.ItemProperty is null
            || ItemQuantity<Lamp, int>.ItemProperty is null
            || LorsaRa.Data.ImageAppearance.UriProperty is null
            || LorsaRa.Data.Appearance.NameProperty is null
            || BuildingDesign.Computations.Summary.Item.GroupProperty is null
            || CClass.C0 is null
            || EVClass.EV1 is null
            || HSClass.HS1 is null
            || MClass.M1 is null
            || PClass.P1 is null
            || SCClass.SC1 is null
            || UsedLuminairesViewModel.ImageProperty is null
            || LuminaireData.QuantityProperty is null
            || DatabaseEditor.Helper.LuminairesDatabasePublicationTypeProperty is null
            || EscapeRouteEvaluationPointsGroup.IsEscapeRouteAxisPointProperty is null
            || CuboidFactory.SlantBottomEdgesProperty is null
            || ColumnFactory.LuminousAreaOffsetFromTopProperty is null
            || TorusWithHoleFactory.HoleDiameterProperty is null
            || LuminaireDriverItem.NameProperty is null
            || LuminaireDriverItem.LuminousFluxProperty is null
            || LuminaireDriverItem.ColorTemperatureProperty is null
            || LuminaireDriverItem.PowerProperty is null)
        {
            // The message does not say which member was null, so finding the failing definition
            // means checking the list above one member at a time.
            throw new InvalidOperationException("Static constructors exception.");
        }
    }

    protected override void FillCoreCommands()
    {
        // All three calls add to the same work-plane menu group, so that group also receives the
        // commands from the later calls.
        AddCoreCommands(MenuGroup.WorkPlanesGroupId, new[] { "ShowComputationOverview" });
        // The four compute commands are passed together through IndexedCommandsNames with the
        // index 1, not as a plain string array like the other calls.
        AddCoreCommands(MenuGroup.WorkPlanesGroupId, new IndexedCommandsNames(1, new[] { "Compute", "ComputeArtificialIllumination", "ComputeDaylight", "ComputeInsolation" }));
        AddCoreCommands(MenuGroup.WorkPlanesGroupId, new[]
        {
            "AddEvaluatedPointsGroup",
            "AddEvaluatedPoint",
            "ExportEvaluatedPointsToCAD",
            "ExportEvaluatedPointsToDXF",
            "DisableHiddenPoints",
            "FindEvaluatedPointsWithLowValues",
            "FindEvaluatedPointsWithHighValues",
            "FindEvaluatePointsWithValuesLowerThanSpecified",
            "FindEvaluatePointsWithValuesHigherThanSpecified",
            "FindEvaluatedPointsCloseToTheWalls"
        });
        // Building-group commands are added after all the work-plane commands above.
        AddBuildingGroupCommands();
    }

    protected override void InitApplicationSettings()
    {
        // Helper.AddXMLActivators is added to the reader's Initializators list, and the writer is
        // handed to Helper.AddXMLSerializators, so both the reading and writing sides of the user
        // settings are extended by the plugin's helpers.
        AppInitialization.Instance.UserSettingsReader.Initializators.Add(Helper.AddXMLActivators);
        Helper.AddXMLSerializators(AppInitialization.Instance.UserSettingsWriter);

        // The default list of room-dimension semantics gets "Luminaire" through AddNotContained
        // and is then stored back with SetDefaultValue; for example, a default of ["Room"] becomes
        // ["Room", "Luminaire"], while a list that already holds "Luminaire" is passed in
        // unchanged. A null default is skipped.
        var semantics = ApplicationSettings.Instance.GetDefaultValue<IList<string>>(BuildingDesign.Report.Helper.RoomDimensionSemanticsProperty);
        if (semantics != null)
        {
            LorsaRa.Common.Collections.Helper.AddNotContained<string>(semantics, "Luminaire");
            ApplicationSettings.Instance.SetDefaultValue(BuildingDesign.Report.Helper.RoomDimensionSemanticsProperty, semantics);
        }

        // The current value is handled apart from the default; this list is changed in place by
        // AddNotContained, with no SetValue call after it.
        semantics = ApplicationSettings.Instance.GetValue<IList<string>>(BuildingDesign.Report.Helper.RoomDimensionSemanticsProperty);
        if (semantics != null)
            LorsaRa.Common.Collections.Helper.AddNotContained<string>(semantics, "Luminaire");

        // Properties are registered under category names, and "Computation" receives three
        // separate single-property calls. Computations.Helper.DivisionFactorProperty is also given
        // a rank in InitPropertiesComparer.
        ApplicationSettings.Instance.AddProperties("Computation", new DynamicProperty[] { Computations.Helper.DivisionFactorProperty });
        ApplicationSettings.Instance.AddProperties("Computation", new DynamicProperty[] { BuildingDesign.Room.Helper.IsMaintenanceCalculatedProperty });
        ApplicationSettings.Instance.AddProperties("Computation", new DynamicProperty[] { UGRTable.Helper.SpacingToHeightRatioProperty });
        ApplicationSettings.Instance.AddProperties("EvaluationPointGroups", new DynamicProperty[] { BuildingDesign.Helper.ViewEvaluationPointNormalProperty });
        // Display switches and geometry settings for evaluation point groups: points, values, iso
        // lines, names, group height, UGR arrows, direction count and plane angle.
        ApplicationSettings.Instance.AddProperties("EvaluationPointGroups", new DynamicProperty[]
        {
            (DynamicProperty)Helper.GR_ViewEvaluationPointsProperty,
            (DynamicProperty)Helper.GR_ViewEvaluationPointsValuesProperty,
            (DynamicProperty)Helper.GR_ViewIsoLinesProperty,
            (DynamicProperty)Helper.GR_ViewFilledIsoLinesProperty,
            (DynamicProperty)Helper.GR_ViewNamesProperty,
            (DynamicProperty)Helper.GR_EvaluatedPointsGroupHeightProperty,
            (DynamicProperty)Helper.ViewLessUGRArrowsProperty,
            (DynamicProperty)Helper.GR_DirectionsCountProperty,
            (DynamicProperty)Helper.GR_PlaneAngleProperty
        });
        // Decimal-place settings for each observed value, together with the three CAD export
        // options. The UGR and GR decimal-place properties also receive ranks 100 and 101 in
        // InitPropertiesComparer.
        ApplicationSettings.Instance.AddProperties("ApplicationSettings", new DynamicProperty[]
        {
            (DynamicProperty)Helper.IlluminationNormalNumberOfDecimalPlacesProperty,
            (DynamicProperty)Helper.IlluminationSphericNumberOfDecimalPlacesProperty,
            (DynamicProperty)Helper.IlluminationHemisphericNumberOfDecimalPlacesProperty,
            (DynamicProperty)Helper.IlluminationSemicylindricNumberOfDecimalPlacesProperty,
            (DynamicProperty)Helper.IlluminationCylindricNumberOfDecimalPlacesProperty,
            (DynamicProperty)Helper.IlluminationCameraNumberOfDecimalPlacesProperty,
            (DynamicProperty)Helper.ObtrusiveLightNumberOfDecimalPlacesProperty,
            (DynamicProperty)Helper.UGRNumberOfDecimalPlacesProperty,
            (DynamicProperty)Helper.GRNumberOfDecimalPlacesProperty,
            (DynamicProperty)Helper.ExportLuminaireHeightToCADProperty,
            (DynamicProperty)Helper.ExportLuminaireAttributesToCADProperty,
            (DynamicProperty)Helper.ExportUniversalLuminaireBlocksToCADProperty
        });
        ApplicationSettings.Instance.AddProperties("Report", new DynamicProperty[] { Report.Helper.ShowLuminairePositionsTableProperty });
    }

    protected override void InitPropertiesComparer()
    {
        // Group ranks are keyed by the resource string of each group name. Sport takes
        // int.MinValue and CompleteRoom takes int.MaxValue, the two extremes. The high end reads
        // RouteAxisIllumination (MaxValue-10), RouteBorderIllumination (MaxValue-9),
        // GridNodeFactory (MaxValue-1), CompleteRoom (MaxValue).
        var groupOrder = PropertiesGroupNameComparer.Instance.GroupOrderMap;
        groupOrder[Properties.Resources.Sport] = int.MinValue;
        groupOrder[LorsaRa.Modelling.Properties.Resources.Group_GridNodeFactoryProperties] = int.MaxValue - 1;
        groupOrder[BuildingDesign.Properties.Resources.CompleteRoom] = int.MaxValue;
        groupOrder[Properties.Resources.RouteAxisIllumination] = int.MaxValue - 10;
        groupOrder[Properties.Resources.RouteBorderIllumination] = int.MaxValue - 9;

        // The same singleton is cast to PropertiesNameComparer to reach its PropertyMap; the cast
        // throws InvalidCastException if the instance is not of that type. Keys are property Name
        // strings, so properties with equal names share one entry and a later assignment
        // overwrites an earlier one.
        var propertyOrder = ((PropertiesNameComparer)PropertiesGroupNameComparer.Instance).PropertyMap;
        propertyOrder[Helper.RoomTypeProperty.Name] = int.MinValue + 3;
        // Lamps takes int.MinValue, below RoomType at int.MinValue + 3. Efficiency, computed
        // efficiency and CIE code follow at 1, 2 and 3.
        propertyOrder[Luminaire.LampsProperty.Name] = int.MinValue;
        propertyOrder[LorsaRa.Products.Helper.EfficiencyProperty.Name] = 1;
        propertyOrder[Luminaire.ComputedEfficiencyProperty.Name] = 2;
        propertyOrder[Luminaire.CIECodeProperty.Name] = 3;
        propertyOrder[Luminaire.LuminousCharacteristicProperty.Name] = int.MaxValue - 1;
        // Both Symetry properties get int.MaxValue; if their names are equal, this is one map
        // entry written twice with the same value.
        propertyOrder[Luminaire.SymetryProperty.Name] = int.MaxValue;
        propertyOrder[LuminousCharacteristic.SymetryProperty.Name] = int.MaxValue;
        propertyOrder[LorsaRa.Products.Electrical.Helper.LuminousWidthProperty.Name] = 17;
        propertyOrder[LorsaRa.Products.Electrical.Helper.LuminousDepthProperty.Name] = 18;
        propertyOrder[LorsaRa.Products.Electrical.Helper.LuminousHeightProperty.Name] = 19;
        propertyOrder[LorsaRa.Products.Electrical.Helper.LuminaireLowerSpaceFlowRatioProperty.Name] = int.MaxValue;
        // Ranks 3, 4 and 6 leave 5 for DivisionFactorProperty, set at the end of this method, so
        // the order reads required illuminance, required luminaire count, division factor, flow
        // illuminance. Rank 3 is also CIE code's.
        propertyOrder[Helper.RequiredIlluminanceProperty.Name] = 3;
        propertyOrder[Helper.RequiredLuminaireCountProperty.Name] = 4;
        propertyOrder[Helper.FlowIlluminanceProperty.Name] = 6;
        // The casts to PropertyBase reach Name on these two dimension properties. Their ranks -2
        // and -1 are reused below for the FirstPageData group properties.
        propertyOrder[((PropertyBase)Helper.LuminaireDimensionsProperty).Name] = -2;
        propertyOrder[((PropertyBase)Helper.LuminaireLuminousAreaDimensionsProperty).Name] = -1;
        propertyOrder[FirstPageData.LuminaireGroupIProperty.Name] = -2;
        propertyOrder[FirstPageData.LampGroupIProperty.Name] = -1;

        // Each observed-value type uses the same pattern: desired 100, min 101, max 102, mid 103,
        // uniformity 104 and maintenance factor 105. So within every type the desired value comes
        // first and the maintenance factor last.
        propertyOrder[IlluminationCamera.IlluminationToCameraDesiredValueProperty.Name] = 100;
        propertyOrder[IlluminationCamera.IlluminationToCameraMinValueProperty.Name] = 101;
        propertyOrder[IlluminationCamera.IlluminationToCameraMaxValueProperty.Name] = 102;
        propertyOrder[IlluminationCamera.IlluminationToCameraMidValueProperty.Name] = 103;
        propertyOrder[IlluminationCamera.IlluminationToCameraUniformityProperty.Name] = 104;
        propertyOrder[IlluminationCamera.IlluminationToCameraMaintenanceFactorProperty.Name] = 105;

        propertyOrder[IlluminationCylindric.IlluminationCylinderDesiredValueProperty.Name] = 100;
        propertyOrder[IlluminationCylindric.IlluminationCylinderMinValueProperty.Name] = 101;
        propertyOrder[IlluminationCylindric.IlluminationCylinderMaxValueProperty.Name] = 102;
        propertyOrder[IlluminationCylindric.IlluminationCylinderMidValueProperty.Name] = 103;
        propertyOrder[IlluminationCylindric.IlluminationCylinderUniformityProperty.Name] = 104;
        propertyOrder[IlluminationCylindric.IlluminationCylinderMaintenanceFactorProperty.Name] = 105;

        // Both UGR variants have no uniformity or maintenance factor entries, so their ranks stop
        // at 103.
        propertyOrder[UGR.UgrFactorDesiredValueProperty.Name] = 100;
        propertyOrder[UGR.UgrFactorMinProperty.Name] = 101;
        propertyOrder[UGR.UgrFactorMaxProperty.Name] = 102;
        propertyOrder[UGR.UgrFactorMidProperty.Name] = 103;

        propertyOrder[UGR_NV361.UgrFactorDesiredValueProperty.Name] = 100;
        propertyOrder[UGR_NV361.UgrFactorMinProperty.Name] = 101;
        propertyOrder[UGR_NV361.UgrFactorMaxProperty.Name] = 102;
        propertyOrder[UGR_NV361.UgrFactorMidProperty.Name] = 103;

        propertyOrder[IlluminationSpheric.IlluminationSphereDesiredValueProperty.Name] = 100;
        propertyOrder[IlluminationSpheric.IlluminationSphereMinValueProperty.Name] = 101;
        propertyOrder[IlluminationSpheric.IlluminationSphereMaxValueProperty.Name] = 102;
        propertyOrder[IlluminationSpheric.IlluminationSphereMidValueProperty.Name] = 103;
        propertyOrder[IlluminationSpheric.IlluminationSphereUniformityProperty.Name] = 104;
        propertyOrder[IlluminationSpheric.IlluminationSphereMaintenanceFactorProperty.Name] = 105;

        // Road setup properties reuse the 100–105 range: illumination class, lane count, lane
        // width, traffic directions, then the two P-class computation switches.
        propertyOrder[Helper.IlluminationClassProperty.Name] = 100;
        propertyOrder[Helper.RoadLinesCountProperty.Name] = 101;
        propertyOrder[Helper.RoadLineWidthProperty.Name] = 102;
        propertyOrder[Helper.TraficDirectionsProperty.Name] = 103;
        propertyOrder[Helper.ComputePClassVerticalIlluminationProperty.Name] = 104;
        propertyOrder[Helper.ComputePClassSemicylinderIlluminationProperty.Name] = 105;
        // GR group height takes int.MaxValue, the highest rank in the map.
        propertyOrder[Helper.GR_EvaluatedPointsGroupHeightProperty.Name] = int.MaxValue;
        propertyOrder[Helper.UGRNumberOfDecimalPlacesProperty.Name] = 100;
        propertyOrder[Helper.GRNumberOfDecimalPlacesProperty.Name] = 101;
        // Maintenance ranks are assigned out of textual order: cleaning 11, lamp changing interval
        // 12, functional reliability 13, lamp changing type 14. So reliability falls between the
        // two lamp-changing properties.
        propertyOrder[Helper.CleaningIntervalProperty.Name] = 11;
        propertyOrder[Helper.LampsChangingIntervalProperty.Name] = 12;
        propertyOrder[Helper.LampsChangingTypeProperty.Name] = 14;
        propertyOrder[Helper.FunctionalReliabilityProperty.Name] = 13;
        propertyOrder[Computations.Helper.DivisionFactorProperty.Name] = 5;
    }
}
