/*
 * Defines a daylight-based illumination normal for evaluated-point groups, created either through
 * CreateInitialized or by its nested Activator during deserialization. For each evaluation point
 * it gathers the direct daylight, and the transmitted and reflected daylight only after radiosity
 * has iterated. It also keeps each group's desired average value tied to the outer illuminance of
 * the enclosing area. Group results are turned into report rows of minimum, average and maximum
 * illuminance in lux, plus uniformity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.Daylight;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using BuildingDesign.Report;

namespace BuildingDesign.Wdls.EvaluatedPoints.ObservedValues
{
    /// <summary>
    /// Illumination normal computed from daylight
    /// </summary>
    public class DaylightNormal : IlluminationNormal, IReportValuesSource
    {
        private string _name;

        #region Construction
        public class Activator : IlluminationNormal.Activator
        {
            public override object CreateObject(IDeserializationData data)
            {
                // When the stored data has no "Name" value, the localized daylight resource string
                // is used as the name.
                var illuminationNormal = new DaylightNormal(data.GetPropertyValue("Name", (string)null) ?? BuildingDesign.Daylight.Properties.Resources.Daylight);
                return illuminationNormal;
            }

            // Avoid creation of empty ValuesProvider by the base class
            public override void FillProperties(IDeserializationData data, object item)
            {
                base.FillProperties(data, item);
                var norm = item as DaylightNormal;

                // Only data read with a reader version below 25 gets a default values provider,
                // and only if the base class left it null.
                if (data.Reader.Version < 25
                 && norm.ValuesProvider == null)
                {
                    norm.ValuesProvider = CreateDefaultValuesProvider();
                }
            }
        }

        /// <summary>
        /// Leaves Material and ValuesProvider unset; CreateInitialized or the Activator fills them
        /// in. GetDaylight is handed to the base constructor as the per-point daylight function.
        /// </summary>
        protected DaylightNormal(string name) : base("DaylightNormal", GetDaylight, null)
        {
            _name = name;
        }

        static DaylightNormal()
        {
        }

        /// <summary>
        /// Material is assigned before ValuesProvider because CreateDefaultMaterial is an instance
        /// method called on the new object.
        /// </summary>
        public static DaylightNormal CreateInitialized(string name)
        {
            var result = new DaylightNormal(name);

            result.Material = result.CreateDefaultMaterial();
            result.ValuesProvider = CreateDefaultValuesProvider();

            return result;
        }
        #endregion

        #region Properties
        public override string Name
        {
            get { return _name; }
        }
        #endregion

        public static void SetNumberFormat()
        {
        }

        #region Methods

        public override void OnObservedValueChanged(IEvaluatedPointsGroup group)
        {
            base.OnObservedValueChanged(group);
            // set the desired average minimum to the group dynamic properties
            group.SetValue(IlluminationNormalDesiredAverageValueProperty, GetDefaultDesiredValue(group));
        }

        public override void OnEvaluatedPointsGroupPropertyChanged(IEvaluatedPointsGroup group, PropertyChangedEventArgs e)
        {
            base.OnEvaluatedPointsGroupPropertyChanged(group, e);

            // Only a change of Parent triggers a recompute, because the desired value comes from
            // the area the group belongs to.
            if (e.SinglePropertyName() == "Parent")
            {
                // set the desired average minimum to the group dynamic properties
                group.SetValue(IlluminationNormalDesiredAverageValueProperty, GetDefaultDesiredValue(group));
            }
        }

        /// <summary>
        /// Only the computations with daylight, which the daylight method sets, are accepted.
        /// </summary>
        public override bool IsCompatible(Radiosity.ComputationTypeEnum computationType)
        {
            // HasFlag accepts any combined computation type that includes the Daylight flag, not
            // only Daylight alone.
            return computationType.HasFlag(Radiosity.ComputationTypeEnum.Daylight);
        }

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);

            // Writes the name so that the Activator can read it back under the same "Name" key.
            data.Add(Name, "Name");
        }

        protected override EvaluatedPointValueMaterial CreateDefaultMaterial()
        {
            var material = base.CreateDefaultMaterial();

            // view point normals if enabled
            BuildingDesign.Helper.SetViewEvaluationPointNormal(material, LorsaRa.Common.ApplicationSettings.Instance.GetValue<bool>(BuildingDesign.Helper.ViewEvaluationPointNormalProperty));

            return material;
        }

        protected override double ComputeUniformity(double minValue, double medValue, double maxValue)
        {
            // Uniformity here is minimum over maximum, ignoring the average; for example, 200 /
            // 800 = 0.25.
            return minValue / maxValue;
        }

        protected override void ComputeAction(IEvaluationPoint point, Radiosity radiosity, Radiosity.IntersectionsContext context)
        {
            // Direct daylight is always updated, while transmitted and reflected daylight need at
            // least one radiosity iteration.
            point.UpdateDirectDaylight(radiosity, context);
            if (radiosity.Iterations > 0)
            {
                point.UpdateTransmitDaylight(radiosity, context);
                point.UpdateReflectedDaylight(radiosity, context);
            }
        }

        protected override IList<PropertyValuePair> DoGetReportData(IEvaluatedPointsGroup evaluatedPointsGroup)
        {
            var values = new List<PropertyValuePair>();

            // Each value is read from the group's DP store and formatted with the text converter
            // from that property's metadata.
            var minValue = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(evaluatedPointsGroup.DP[this.MinValueProperty], this.MinValueProperty.Metadata, evaluatedPointsGroup, null);
            var medValue = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(evaluatedPointsGroup.DP[this.MidValueProperty], this.MidValueProperty.Metadata, evaluatedPointsGroup, null);
            var maxValue = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(evaluatedPointsGroup.DP[this.MaxValueProperty], this.MaxValueProperty.Metadata, evaluatedPointsGroup, null);
            var uniformanzVal = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(evaluatedPointsGroup.DP[this.UniformityProperty], this.UniformityProperty.Metadata, evaluatedPointsGroup, null);

            values.Add(new PropertyValuePair("Emin/Em/Emax: ", $"{minValue}/{medValue}/{maxValue} lx"));
            values.Add(new PropertyValuePair(BuildingDesign.Properties.Resources.Uniformity + ": ", uniformanzVal));

            // Surface group data is appended after the illuminance and uniformity rows, so those
            // two rows always come first.
            BuildingDesign.Report.Helper.AddSurfaceGroupData(evaluatedPointsGroup, values);

            return values;
        }
        #endregion

        #region Helper methods
        /// <summary>
        /// Falls back to 5000 when the group has no area. The result is 1.5 times the outer
        /// illuminance: 5000 gives 7500, and 10000 gives 15000.
        /// </summary>
        private static double GetDefaultDesiredValue(IEvaluatedPointsGroup group)
        {
            double result = 5000;

            var area = BuildingDesign.Project.Helper.Area(group);
            if (area != null)
            {
                result = area.Value<double>(Helper.OuterIlluminanceProperty);
            }

            return 1.5 * result;
        }

        private static Vector3 GetDaylight(IEvaluationPoint p)
        {
            double result = 5000;

            // Searches the point's node ancestry for a semantic parent named "Area"; without one,
            // 5000 is used.
            var area = BuildingDesign.Project.Helper.FindSemanticParent(p.Node, "Area");
            if (area != null)
            {
                result = area.Value<double>(Helper.OuterIlluminanceProperty);
            }

            // The outer illuminance is narrowed to float before being passed to the point's
            // Daylight method.
            var v = (Vector3)p.Daylight((float)result);
            return v;
        }
        #endregion
    }
}
