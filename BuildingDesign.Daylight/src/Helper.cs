/*
 * Registers the daylight dynamic properties in the static constructor and gives each its metadata:
 * display name, computation and settings groups, validation rule, step size, number format and
 * table-editor visibility. Most are also handed to the project node factory. The static fields
 * keep those property objects, and the static constructor runs before any member is first used, so
 * the fields are set whenever the extension methods read or write node values through them.
 * Opening defaults go to geometry nodes found by descending through children, room defaults go to
 * the room itself, and solar tubes get a cosine intensity curve.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WPF;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Products.Electrical;
using BuildingDesign.Computations;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using BuildingDesign.Room;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Metadata = LorsaRa.Common.Metadata;
using WpfMetadata = LorsaRa.Common.WPF.Metadata;
using PropertyDefinitions = LorsaRa.UI.WPF.PropertyDefinitions;

namespace BuildingDesign.Daylight
{
    public static class Helper
    {
        #region Fields
        /// <summary>
        /// Each property field is assigned exactly once, in the static constructor. It then serves
        /// as the key for attaching metadata and for reading and writing values on scene nodes.
        /// </summary>
        public static readonly DynamicProperty OpeningDivisionFactorProperty;
        public static readonly DynamicProperty GlassCountProperty;
        public static readonly DynamicProperty GlassReductionFactorProperty;
        public static readonly DynamicProperty RegulationReductionFactorProperty;
        public static readonly DynamicProperty BuildingReductionFactorProperty;
        public static readonly DynamicProperty GlassTypeProperty;

        /// <summary>
        /// Sky, pollution and solar tube properties; all but SkyType are registered through
        /// RegisterUnset below, which receives no default value.
        /// </summary>
        public static readonly DynamicProperty SkyTypeProperty;
        public static readonly DynamicProperty OpeningPolutionFactorProperty;
        public static readonly DynamicProperty SolarTubeTopReductionFactorProperty;
        public static readonly DynamicProperty SolarTubeBottomReductionFactorProperty;
        public static readonly DynamicProperty SolarTubeShieldingFactorProperty;
        public static readonly DynamicProperty SolarTubeReductionFactor;

        /// <summary>
        /// Decimal-place settings for displayed daylight ratio and daylight values, created by the
        /// shared BuildingDesign helper rather than by a direct Register call.
        /// </summary>
        public static readonly DynamicProperty DaylightRatioNormalNumberOfDecimalPlacesProperty;
        public static readonly DynamicProperty DaylightNormalNumberOfDecimalPlacesProperty;

        #endregion //Fields

        #region Constructors
        static Helper()
        {
            // One local variable serves every registration block. It is assigned together with the
            // field so the following metadata calls can use a short name, and the next block
            // reuses it, so a call placed after a new Register line applies to the newer property.
            DynamicProperty property;
            // One settings group, built by adding the default suffix to "WDLS", is shared by every
            // property that is also placed under "Settings".
            var settingsGroup = BuildingDesign.Helper.AddDefaultSufix("WDLS");

            // Every Register and RegisterUnset call here passes jobTransferable true, no coerce
            // callback and appHasToBeRestartedAfterSettingChange true. The opening division factor
            // defaults to 30.
            OpeningDivisionFactorProperty = property = DynamicProperty.Register<double>(
                                name: "OpeningDivisionFactor",
                                defaultValue: 30d,
                                jobTransferable: true,
                                coerceWriteValueCallback: null,
                                appHasToBeRestartedAfterSettingChange: true);
            // The two Group calls after the name pass BuildingDesign.Helper.ComputationGroup with
            // null trailing arguments and then the WDLS settings group with "Settings" as the last
            // argument. The pollution factor and the four solar tube properties get only the
            // computation group.
            Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("OpeningDivisionFactor"), default, default);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, settingsGroup, null, "Settings");
            // Requests that the editor be shown directly; SkyType receives the same flag.
            PropertyDefinitions.Metadata.ShowEditorDirectly[property.Metadata] = true;
            // Ten of the twelve properties registered in this constructor go through this node
            // factory call.
            Project.Helper.AddNodeFactoryProperty(property);

            // Glass count is an integer that defaults to 2, is validated against the range 0 to 10
            // and is edited in steps of 1.
            GlassCountProperty = property = DynamicProperty.Register<int>(
                name: "GlassCount",
                defaultValue: 2,
                jobTransferable: true,
                coerceWriteValueCallback: null,
                appHasToBeRestartedAfterSettingChange: true);
            Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("GlassCount"), default, default);
            WpfMetadata.ValidationRule[property.Metadata] = new RangeValidationRule<int>(0, 10);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            Metadata.StepChange[property.Metadata] = 1;
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, settingsGroup, null, "Settings");
            Project.Helper.AddNodeFactoryProperty(property);

            // Glass reduction factor defaults to 0.92 and is edited in 0.01 steps. It shares
            // BuildingDesign.Helper.GreaterThanZeroToOneValidationRule with the other reduction
            // factors below.
            GlassReductionFactorProperty = property = DynamicProperty.Register<double>(
                name: "GlassReductionFactor",
                defaultValue: 0.92,
                jobTransferable: true,
                coerceWriteValueCallback: null,
                appHasToBeRestartedAfterSettingChange: true);
            Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("GlassReductionFactor"), default, default);
            Metadata.StepChange[property.Metadata] = 0.01;
            WpfMetadata.ValidationRule[property.Metadata] = BuildingDesign.Helper.GreaterThanZeroToOneValidationRule;
            Metadata.StepChange[property.Metadata] = 0.01;
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, settingsGroup, null, "Settings");
            Project.Helper.AddNodeFactoryProperty(property);

            // Regulation and building reduction factors both default to 1.
            RegulationReductionFactorProperty = property = DynamicProperty.Register<double>(
                name: "RegulationReductionFactor",
                defaultValue: 1d,
                jobTransferable: true,
                coerceWriteValueCallback: null,
                appHasToBeRestartedAfterSettingChange: true);
            Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("RegulationReductionFactor"), default, default);
            Metadata.StepChange[property.Metadata] = 0.01;
            Metadata.StepChange[property.Metadata] = 0.05;
            WpfMetadata.ValidationRule[property.Metadata] = BuildingDesign.Helper.GreaterThanZeroToOneValidationRule;
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, settingsGroup, null, "Settings");
            Project.Helper.AddNodeFactoryProperty(property);

            BuildingReductionFactorProperty = property = DynamicProperty.Register<double>(
                name: "BuildingReductionFactor",
                defaultValue: 1d,
                jobTransferable: true,
                coerceWriteValueCallback: null,
                appHasToBeRestartedAfterSettingChange: true);
            Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("BuildingReductionFactor"), default, default);
            Metadata.StepChange[property.Metadata] = 0.01;
            WpfMetadata.ValidationRule[property.Metadata] = BuildingDesign.Helper.GreaterThanZeroToOneValidationRule;
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            Metadata.StepChange[property.Metadata] = 0.05;
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, settingsGroup, null, "Settings");
            Project.Helper.AddNodeFactoryProperty(property);

            // default(GlassType) gives the enum's zero value as the default; SkyType is set up the
            // same way.
            GlassTypeProperty = property = DynamicProperty.Register<GlassType>(
                name: "GlassType",
                defaultValue: default(GlassType),
                jobTransferable: true,
                coerceWriteValueCallback: null,
                appHasToBeRestartedAfterSettingChange: true);
            Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("GlassType"), default, default);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, settingsGroup, null, "Settings");
            // The text converter turns each GlassType member name into a resource value keyed by
            // that same name. SkyType gets the same converter for its own enum.
            PropertyDefinitions.Metadata.ToTextConverter[property.Metadata] = EnumToTextConverter.Create<GlassType>(name => new ResourceValue<string>(name));
            Project.Helper.AddNodeFactoryProperty(property);

            SkyTypeProperty = property = DynamicProperty.Register<SkyType>(
                name: "SkyType",
                defaultValue: default(SkyType),
                jobTransferable: true,
                coerceWriteValueCallback: null,
                appHasToBeRestartedAfterSettingChange: true);
            Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("SkyType"), default, default);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            PropertyDefinitions.Metadata.ToTextConverter[property.Metadata] = EnumToTextConverter.Create<SkyType>(name => new ResourceValue<string>(name));
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, settingsGroup, null, "Settings");
            PropertyDefinitions.Metadata.ShowEditorDirectly[property.Metadata] = true;

            // The pollution factor has no default value, DynamicProperties as owner type and
            // displayed false. It is marked read-only and formatted with four decimals, and its
            // display-name key is "PolutionFactor" rather than the property name.
            OpeningPolutionFactorProperty = property = DynamicProperty.RegisterUnset<double>(
                name: "OpeningPolutionFactor",
                ownerType: typeof(DynamicProperties),
                displayed: false,
                jobTransferable: true,
                coerceWriteValueCallback: null,
                appHasToBeRestartedAfterSettingChange: true);
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("PolutionFactor"), default, default);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            Metadata.NumberFormat[property.Metadata] = "F4";

            // The three solar tube factors and the overall solar tube reduction factor all follow
            // one pattern. Each has no default value, a two-decimal format, the
            // greater-than-zero-to-one rule, steps of 0.05 and registration with the node factory.
            SolarTubeTopReductionFactorProperty = property = DynamicProperty.RegisterUnset<double>(
                name: "SolarTubeTopReductionFactor",
                ownerType: typeof(DynamicProperties),
                displayed: false,
                jobTransferable: true,
                coerceWriteValueCallback: null,
                appHasToBeRestartedAfterSettingChange: true);
            Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("SolarTubeTopReductionFactor"), default, default);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            Metadata.NumberFormat[property.Metadata] = "F2";
            WpfMetadata.ValidationRule[property.Metadata] = BuildingDesign.Helper.GreaterThanZeroToOneValidationRule;
            Metadata.StepChange[property.Metadata] = 0.05;
            Project.Helper.AddNodeFactoryProperty(property);

            SolarTubeBottomReductionFactorProperty = property = DynamicProperty.RegisterUnset<double>(
                name: "SolarTubeBottomReductionFactor",
                ownerType: typeof(DynamicProperties),
                displayed: false,
                jobTransferable: true,
                coerceWriteValueCallback: null,
                appHasToBeRestartedAfterSettingChange: true);
            Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("SolarTubeBottomReductionFactor"), default, default);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            Metadata.NumberFormat[property.Metadata] = "F2";
            WpfMetadata.ValidationRule[property.Metadata] = BuildingDesign.Helper.GreaterThanZeroToOneValidationRule;
            Metadata.StepChange[property.Metadata] = 0.05;
            Project.Helper.AddNodeFactoryProperty(property);

            SolarTubeShieldingFactorProperty = property = DynamicProperty.RegisterUnset<double>(
                name: "SolarTubeShieldingFactor",
                ownerType: typeof(DynamicProperties),
                displayed: false,
                jobTransferable: true,
                coerceWriteValueCallback: null,
                appHasToBeRestartedAfterSettingChange: true);
            Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("SolarTubeShieldingFactor"), default, default);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            Metadata.NumberFormat[property.Metadata] = "F2";
            WpfMetadata.ValidationRule[property.Metadata] = BuildingDesign.Helper.GreaterThanZeroToOneValidationRule;
            Metadata.StepChange[property.Metadata] = 0.05;
            Project.Helper.AddNodeFactoryProperty(property);

            // nameof yields "SolarTubeReductionFactor", the field's own name, which also serves as
            // the display-name resource key.
            SolarTubeReductionFactor = property = DynamicProperty.RegisterUnset<double>(
                name: nameof(SolarTubeReductionFactor),
                ownerType: typeof(DynamicProperties),
                displayed: false,
                jobTransferable: true,
                coerceWriteValueCallback: null,
                appHasToBeRestartedAfterSettingChange: true);
            Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("SolarTubeReductionFactor"), default, default);
            ((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            Metadata.NumberFormat[property.Metadata] = "F2";
            WpfMetadata.ValidationRule[property.Metadata] = BuildingDesign.Helper.GreaterThanZeroToOneValidationRule;
            Metadata.StepChange[property.Metadata] = 0.05;
            Project.Helper.AddNodeFactoryProperty(property);

            // At this point property still refers to SolarTubeReductionFactor, the last one
            // registered.
            BDMetadata.ShowInTableEditor[property.Metadata] = true;

            // Both decimal-place settings are created by
            // BuildingDesign.Helper.RegisterDecimalPlacesProperty. Each call passes a setting
            // name, a resource label and 1 as the last argument.
            DaylightRatioNormalNumberOfDecimalPlacesProperty = BuildingDesign.Helper.RegisterDecimalPlacesProperty("DaylightRatioNormalNumberOfDecimalPlaces", Properties.Resources.DaylightRatio, 1);
            DaylightNormalNumberOfDecimalPlacesProperty = BuildingDesign.Helper.RegisterDecimalPlacesProperty("DaylightNormalNumberOfDecimalPlaces", Properties.Resources.Daylight, 1);

            // Marks the properties for the table editor; the pollution factor and the two
            // decimal-place settings are not in this list.
            BDMetadata.ShowInTableEditor[OpeningDivisionFactorProperty.Metadata] = true;
            BDMetadata.ShowInTableEditor[SkyTypeProperty.Metadata] = true;
            BDMetadata.ShowInTableEditor[GlassCountProperty.Metadata] = true;
            BDMetadata.ShowInTableEditor[GlassReductionFactorProperty.Metadata] = true;
            BDMetadata.ShowInTableEditor[BuildingReductionFactorProperty.Metadata] = true;
            BDMetadata.ShowInTableEditor[RegulationReductionFactorProperty.Metadata] = true;
            BDMetadata.ShowInTableEditor[GlassTypeProperty.Metadata] = true;
            BDMetadata.ShowInTableEditor[SolarTubeTopReductionFactorProperty.Metadata] = true;
            BDMetadata.ShowInTableEditor[SolarTubeReductionFactor.Metadata] = true;
            BDMetadata.ShowInTableEditor[SolarTubeBottomReductionFactorProperty.Metadata] = true;
            BDMetadata.ShowInTableEditor[SolarTubeShieldingFactorProperty.Metadata] = true;
        }
        #endregion //Constructors

        #region Methods
        /// <summary>
        /// Reads the opening division factor stored on the given node. SetOpeningDivisionFactor
        /// writes the same property, so the two round-trip.
        /// </summary>
        public static double OpeningDivisionFactor(this ISceneNode<Vector3> area)
        {
            return area.Value<double>(OpeningDivisionFactorProperty);
        }

        public static void SetOpeningDivisionFactor(this ISceneNode<Vector3> area, double divisionFactor)
        {
            area.SetValue(OpeningDivisionFactorProperty, divisionFactor);
        }

        /// <summary>
        /// Builds a rotationally symmetric intensity curve with a single C-plane at angle 0, where
        /// the intensity at each angle equals the cosine of that angle.
        /// </summary>
        public static LuminousCharacteristic CreateSolarTubeCharacteristic()
        {
            var IntCurve = new LuminousCharacteristic(LuminousCharacteristic.Symetries.Rotationally);

            IntCurve.LuminousIntensities = new LuminousCharacteristic.CPlanesList();
            var co1 = new List<LuminousCharacteristic.CPlane.Item>();

            // Samples whole degrees 0 through 90 inclusive, 91 points in all. For example, 0
            // degrees gives 1, 60 gives 0.5, and 90 gives cos(π/2), which is about 6e-17 in double
            // precision rather than exactly 0.
            for (int ang = 0; ang <= 90; ang++)
            {
                // Each angle is converted to radians once and used both as the item's angle and as
                // the argument to Math.Cos.
                var rang = AngleHelper.DegreeToRadian(ang);
                co1.Add(new LuminousCharacteristic.CPlane.Item(rang, Math.Cos(rang)));
            }

            // The items are copied into an array for the C-plane. With rotational symmetry, this
            // one plane at angle 0 describes the whole distribution.
            IntCurve.LuminousIntensities.Add(new LuminousCharacteristic.CPlane(0, co1.ToArray()));

            return IntCurve;
        }

        /// <summary>
        /// Walks down from the given node. A node implementing IGeometryNode gets the glass,
        /// construction, regulation, building and glass type values through
        /// SetFromSettingsIfNotContained, and its children are not visited. Any other node passes
        /// the call on to each child in turn.
        /// </summary>
        public static void SetDefaultOpeningWdlsValues(this ISceneNode<Vector3> opening)
        {
            if (opening is IGeometryNode)
            {
                opening.DP.SetFromSettingsIfNotContained(
                GlassCountProperty,
                GlassReductionFactorProperty,
                Opening.Helper.ConstructionReductionFactorProperty,
                RegulationReductionFactorProperty,
                BuildingReductionFactorProperty,
                GlassTypeProperty);
            }
            else
            {
                // A non-geometry node with no children ends the recursion without changes, and
                // nesting depth sets the recursion depth.
                foreach (var child in opening.Children)
                {
                    SetDefaultOpeningWdlsValues(child);
                }
            }
        }

        /// <summary>
        /// Fills room defaults in this order: cleanness if absent, then the computation properties,
        /// then the division factor and computation mesh step through
        /// SetFromSettingsIfNotContained.
        /// </summary>
        public static void SetDefaultRoomDaylightValues(this BuildingDesign.Room.Room room)
        {
            // Contains is checked first, so a cleanness already set on the room is kept; only a
            // room without one receives Cleanness.Standard.
            if (room.Contains(BuildingDesign.Room.Helper.CleannessProperty) == false)
            {
                room.SetCleanness(Cleanness.Standard);
            }

            BuildingDesign.Computations.Helper.InitComputationProperties(room);
            room.SetFromSettingsIfNotContained(
                OpeningDivisionFactorProperty,
                BuildingDesign.Computations.Helper.ComputeComputationMeshStepProperty);
        }
        #endregion //Methods
    }
}
