using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using BuildingDesign.Report;
using BuildingDesign.Wdls.Properties;

namespace BuildingDesign.Wdls.EvaluatedPoints.ObservedValues
{
	/// <summary>
	/// Defines an illuminance normal indicator.
	/// </summary>
	/// <seealso cref="IlluminationNormal" />
	public class SupplementalIlluminanceNormal : IlluminationNormal, IReportValuesSource
	{
		static SupplementalIlluminanceNormal()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SupplementalIlluminanceNormal"/> class.
		/// It should be used just for activator.
		/// </summary>
		protected SupplementalIlluminanceNormal()
			: base(nameof(SupplementalIlluminanceNormal), GetSupplementalIlluminance)
		{
		}
		/// <summary>
		/// Gets the observed value name.
		/// </summary>
		/// <value>
		/// The observed value name.
		/// </value>
		public override string Name => Resources.SupplementalIlluminance;

		/// <summary>
		/// Creates the initialized instance.
		/// </summary>
		/// <returns>The illuminance normal.</returns>
		public static SupplementalIlluminanceNormal CreateInitialized()
		{
			var value = new SupplementalIlluminanceNormal();
			value.Material = value.CreateDefaultMaterial();
			value.ValuesProvider = CreateDefaultValuesProvider();
			return value;
		}

		/// <summary>
		/// Called when observed value changed.
		/// </summary>
		/// <param name="group">The group.</param>
		public override void OnObservedValueChanged(IEvaluatedPointsGroup group)
		{
			base.OnObservedValueChanged(group);
			// Every observed-value change resets the desired average to 500.0, overwriting the
			// user's value.
			group.DP.SetValue(IlluminationNormalDesiredAverageValueProperty, 500.0);
		}

		/// <summary>
		/// Determines whether the observed value is compatible with the computation type.
		/// </summary>
		/// <param name="computationType">Type of the computation.</param>
		/// <returns>True if the evaluated value type is compatible with the computation type.</returns>
		public override bool IsCompatible(Radiosity.ComputationTypeEnum computationType)
		{
			return computationType.HasFlag(Radiosity.ComputationTypeEnum.Daylight);
		}

		/// <inheritdoc />
		protected override EvaluatedPointValueMaterial CreateDefaultMaterial()
		{
			var result = base.CreateDefaultMaterial();
			result.SetViewEvaluationPointNormal(ApplicationSettings.Instance.GetValue<bool>(BuildingDesign.Helper.ViewEvaluationPointNormalProperty));
			return result;
		}

		/// <summary>
		/// Computes the uniformity.
		/// </summary>
		/// <param name="minValue">The minimum value.</param>
		/// <param name="medValue">The mid value.</param>
		/// <param name="maxValue">The maximum value.</param>
		/// <returns>The uniformity.</returns>
		protected override double ComputeUniformity(double minValue, double medValue, double maxValue)
		{
			// Uniformity is min / max, with mid unused. For example, 150 and 600 give 0.25. A max
			// of 0 gives NaN or infinity.
			return minValue / maxValue;
		}

		/// <inheritdoc />
		protected override void ComputeAction(IEvaluationPoint point, Radiosity radiosity, Radiosity.IntersectionsContext context)
		{
			// Artificial and daylight contributions are both updated, since supplemental
			// illuminance combines them. With zero radiosity iterations, only the direct terms are
			// computed.
			point.UpdateDirectIllumination(radiosity, context);
			point.UpdateDirectDaylight(radiosity, context);
			if (radiosity.Iterations > 0)
			{
				point.UpdateTransmitDaylight(radiosity, context);
				point.UpdateReflectedIllumination(radiosity, context);
				point.UpdateReflectedDaylight(radiosity, context);
			}
		}

		/// <inheritdoc />
		protected override IList<PropertyValuePair> DoGetReportData(IEvaluatedPointsGroup evaluatedPointsGroup)
		{
			var result = new List<PropertyValuePair>();
			var minValue = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(evaluatedPointsGroup.DP[MinValueProperty], MinValueProperty.Metadata, evaluatedPointsGroup, null);
			var midValue = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(evaluatedPointsGroup.DP[MidValueProperty], MidValueProperty.Metadata, evaluatedPointsGroup, null);
			var maxValue = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(evaluatedPointsGroup.DP[MaxValueProperty], MaxValueProperty.Metadata, evaluatedPointsGroup, null);
			var uniformity = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(evaluatedPointsGroup.DP[UniformityProperty], UniformityProperty.Metadata, evaluatedPointsGroup, null);
			// Unlike the daylight report, values here are formatted with the group as context.
			result.Add(new PropertyValuePair("Emin/Em/Emax: ", $"{minValue}/{midValue}/{maxValue} lx"));
			result.Add(new PropertyValuePair(BuildingDesign.Properties.Resources.Uniformity + ": ", uniformity));
			BuildingDesign.Report.Helper.AddSurfaceGroupData(evaluatedPointsGroup, result);
			return result;
		}

		private static Vector3 GetSupplementalIlluminance(IEvaluationPoint p)
		{
			// Points with no "Area" semantic parent use 5000.0 as the outer illuminance. Otherwise
			// the area's OuterIlluminanceProperty is used.
			double outerIlluminance = 5000.0;
			var area = p.Node.FindSemanticParent("Area");
			if (area != null)
			{
				outerIlluminance = area.Value<double>(Helper.OuterIlluminanceProperty);
			}
			// The outer illuminance is narrowed to float before the compound illumination is
			// computed.
			return (Vector3)p.CompoundIllumination((float)outerIlluminance);
		}

		/// <summary>
		/// Defines instance activator.
		/// </summary>
		public new class Activator : IlluminationNormal.Activator
		{
			/// <summary>
			/// Creates an instance of the specified type containing the specified values.
			/// </summary>
			/// <param name="data">A XmlReader that reads from an XML file.</param>
			/// <returns>The new created instance.</returns>
			public override object CreateObject(IDeserializationData data)
			{
				// Nothing is read from the data because the name is fixed, so Serialize does not
				// need to store one.
				return new SupplementalIlluminanceNormal();
			}

			/// <summary>
			/// Retrieves and sets serialized object properties.
			/// </summary>
			/// <param name="data">The <see cref="IDeserializationData"/> object holding values.</param>
			/// <param name="item">Instance to set the properties.</param>
			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var point = item as SupplementalIlluminanceNormal;
				// Projects saved before version 25 get the default provider only when none was
				// restored.
				if (data.Reader.Version < 25 && point.ValuesProvider == null)
				{
					point.ValuesProvider = CreateDefaultValuesProvider();
				}
			}
		}
	}
}
