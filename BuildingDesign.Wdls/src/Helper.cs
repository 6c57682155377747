/*
 * Registers the Wdls dynamic properties with their editor metadata, tells an XML reader how to
 * rebuild Wdls types from saved files, and fills in missing Wdls values on scene areas. The static
 * constructor runs once before any member of the class is used, so the three property fields are
 * fully set up before anything reads them. AddXMLActivators needs to be called on a reader before
 * it loads a project that contains these types.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Qualities;
using SI = LorsaRa.Common.Qualities.SI;
using LorsaRa.Common.WPF;
using LorsaRa.Common.XML;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.Computations;
using BuildingDesign.Daylight;
using BuildingDesign.Daylight.SolarTubes;
using BuildingDesign.Plugin;
using BuildingDesign.Room;
using BuildingDesign.Wdls.EvaluatedPoints.ObservedValues;
using BuildingDesign.Wdls.EvaluatedPointsGroups;
using BuildingDesign.Wdls.Properties;

namespace BuildingDesign.Wdls;

public static class Helper
{
    /// <summary>
    /// Distance tolerance listed in the daylight ratio in room group, with a default of 0.2.
    /// </summary>
    public static readonly DynamicProperty DaylightRatioInTheRoomDistanceToleranceProperty;

    /// <summary>
    /// Outer illuminance in lux, with a default of 5000.
    /// </summary>
    public static readonly DynamicProperty OuterIlluminanceProperty;

    public static readonly DynamicProperty SupplementalIlluminanceNumberOfDecimalPlacesProperty;

    static Helper()
    {
        global::BuildingDesign.Helper.AddDefaultSufix(Resources.WdlsName);
        DynamicProperty dynamicProperty;
        // Group name, such as Computation (Area) plus the default suffix, that OuterIlluminance is
        // given under the "Settings" key below.
        string text = global::BuildingDesign.Helper.AddDefaultSufix(global::BuildingDesign.Properties.Resources.Computation + " (" + global::BuildingDesign.Properties.Resources.Area + ")");
        DaylightRatioInTheRoomDistanceToleranceProperty = dynamicProperty = DynamicProperty.Register("DaylightRatioInTheRoomDistanceTolerance", 0.2, true, null, true);
        LorsaRa.Common.Metadata.Name.SetValue(dynamicProperty.Metadata, new ResourceValue<string>("DistanceTolerance"), null, null);
        ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(dynamicProperty.Metadata, global::BuildingDesign.Daylight.Properties.Resources.DaylightRatioInRoomGroupFactory, null, null);
        // F2 shows two decimals, which matches the 0.05 step: one step up from 0.2 gives 0.25.
        LorsaRa.Common.Metadata.NumberFormat[dynamicProperty.Metadata] = "F2";
        LorsaRa.Common.WPF.Metadata.ValidationRule[dynamicProperty.Metadata] = global::BuildingDesign.Helper.GreaterThanOrZeroValidationRule;
        LorsaRa.Common.Metadata.StepChange[dynamicProperty.Metadata] = 0.05;
        // The property gets two group entries: the shared computation group, and the area group
        // built above under the "Settings" key.
        OuterIlluminanceProperty = dynamicProperty = DynamicProperty.Register("OuterIlluminance", 5000.0, true, null, true);
        LorsaRa.Common.Metadata.Quality[dynamicProperty.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Lux;
        LorsaRa.Common.Metadata.Name.SetValue(dynamicProperty.Metadata, new ResourceValue<string>("OuterIlluminance"), null, null);
        ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(dynamicProperty.Metadata, global::BuildingDesign.Helper.ComputationGroup, null, null);
        ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(dynamicProperty.Metadata, text, null, "Settings");
        // Values are checked against the bounds 0 and 100000.
        LorsaRa.Common.WPF.Metadata.ValidationRule[dynamicProperty.Metadata] = new RangeValidationRule<double>(0.0, 100000.0, true, true, null, null);
        // Registered through the shared decimal-places helper under the supplemental illuminance
        // label.
        SupplementalIlluminanceNumberOfDecimalPlacesProperty = global::BuildingDesign.Helper.RegisterDecimalPlacesProperty("SupplementalIlluminanceNumberOfDecimalPlaces", Resources.SupplementalIlluminance, 1);
    }

    /// <summary>
    /// Keys are full type names, and assigning to a key replaces any entry the reader already held
    /// for that name.
    /// </summary>
    public static void AddXMLActivators(IReader reader)
    {
        reader.XmlParsers["BuildingDesign.Wdls.Openings.GlassType"] = new GlassTypeParser();
        // One activator serves the solar tubes of older files, saved under the Wdls name, and of new ones.
        SolarTube.Activator solarTubeActivator = new SolarTube.Activator();
        reader.Activators["BuildingDesign.Wdls.SolarTubes.SolarTube"] = solarTubeActivator;
        reader.Activators[typeof(SolarTube).ToString()] = solarTubeActivator;
        reader.XmlParsers["BuildingDesign.Wdls.SkyType"] = new EnumXMLParser(typeof(SkyType));
        // The plugin object is rebuilt by the shared plugin activator instead of an activator of
        // its own.
        reader.Activators[typeof(global::BuildingDesign.Wdls.Wdls).ToString()] = PluginBase.Activator.Instance;
        // The groups and observed values that the plugin puts into projects, read back by their own activators.
        reader.Activators[typeof(DaylightRatioInRoomGroup).ToString()] = new DaylightRatioInRoomGroup.Activator();
        reader.Activators[typeof(DaylightRatioOnOpeningsGroup).ToString()] = new DaylightRatioOnOpeningsGroup.Activator();
        reader.Activators[typeof(DaylightNormal).ToString()] = new DaylightNormal.Activator();
        reader.Activators[typeof(DaylightRatioNormal).ToString()] = new DaylightRatioNormal.Activator();
        reader.Activators[typeof(SupplementalIlluminanceNormal).ToString()] = new SupplementalIlluminanceNormal.Activator();
    }

    /// <summary>
    /// Extension method that adds only the Wdls values an area lacks, so values the area already
    /// holds are kept.
    /// </summary>
    public static void SetDefaultAreaWdlsValues(this ISceneNode<Vector3> area)
    {
        // Cleanness is checked separately because its default is fixed at Dirty instead of coming
        // from settings.
        if (!area.DP.Contains(global::BuildingDesign.Room.Helper.CleannessProperty))
        {
            global::BuildingDesign.Room.Helper.SetCleanness(area, Cleanness.Dirty);
        }

        // Runs before the settings copy below, so whatever these computation properties set is not
        // overwritten by it.
        global::BuildingDesign.Computations.Helper.InitComputationProperties(area);
        // Sky type, outer illuminance and mesh step are copied from settings only when the area's
        // dynamic properties do not already contain them.
        global::BuildingDesign.Helper.SetFromSettingsIfNotContained(area.DP, new DynamicProperty[] { global::BuildingDesign.Daylight.Helper.SkyTypeProperty, OuterIlluminanceProperty, global::BuildingDesign.Computations.Helper.ComputeComputationMeshStepProperty });
    }
}
