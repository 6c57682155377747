/*
 * Supplies the illumination minimum, average, maximum and uniformity values that a summary item
 * shows for an evaluated-points group. The public constructor registers four entries. AddValues
 * walks them, writes values only when the group's observed value is computed, and lists every
 * entry's item property in either case. The average has its own rule: it passes only between the
 * desired value and 1.5 times that value, and is shown with that range. The nested Activator
 * rebuilds the provider during deserialization from either a DataItem list or a tuple list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.XML;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using PropertyDefinitionsHelper = LorsaRa.UI.WPF.PropertyDefinitions.Helper;

namespace BuildingDesign.Velnora.Roads
{
	public class PClassIlluminationValuesProvider : ValuesProvider
	{
		public PClassIlluminationValuesProvider()
		{
			Add(IlluminationNormal.IlluminationNormalMinValueProperty, IlluminationNormal.IlluminationNormalDesiredMinimalValueProperty, EvaluatedPointValue.SummaryItemMinimalValueProperty, ComparisonOperators.PositiveTolerance);
			Add(IlluminationNormal.IlluminationNormalMidValueProperty, IlluminationNormal.IlluminationNormalDesiredAverageValueProperty, EvaluatedPointValue.SummaryItemAverageValueProperty, ComparisonOperators.PositiveTolerance);
			// Maximum has no desired-value property, so AddValues takes the plain branch and shows
			// it with no limit or pass check.
			Add(IlluminationNormal.IlluminationNormalMaxValueProperty, EvaluatedPointValue.SummaryItemMaximalValueProperty);
			Add(IlluminationNormal.IlluminationNormalUniformityProperty, IlluminationNormal.DesiredUniformityProperty, EvaluatedPointValue.SummaryItemUniformityProperty, ComparisonOperators.PositiveTolerance);
		}

		/// <summary>
		/// Only the Activator calls this, to restore deserialized entries instead of the four
		/// defaults.
		/// </summary>
		private PClassIlluminationValuesProvider(List<DataItem> data) : base(data)
		{
		}

		public override void AddValues(Item item, IList<IProperty> properties, IEvaluatedPointsGroup group)
		{
			// Evaluated once per call and shared by every entry.
			bool calculated = group.ObservedValue.IsComputed(group);
			foreach (DataItem values in Data)
			{
				if (calculated)
				{
					if (values.DesiredValueProperty != null)
					{
						// The average bypasses the entry's comparison operator and uses the
						// two-sided range check in SetAverageItemValue instead.
						if (values.ValueProperty == IlluminationNormal.IlluminationNormalMidValueProperty)
						{
							SetAverageItemValue(item, group, values);
						}
						else
						{
							item.SetValue(group, values.ValueProperty, values.DesiredValueProperty, values.ItemProperty, values.ValueComparison);
						}
					}
					else
					{
						item.SetValue(group, values.ValueProperty, values.ItemProperty);
					}
				}

				// This runs even for groups that are not computed, so the property list is filled
				// whether or not values were set.
				properties.AddNotContained(values.ItemProperty.Property);
			}
		}

		private static void SetAverageItemValue(Item item, IEvaluatedPointsGroup group, DataItem propertiesItem)
		{
			double value = group.Value<double>(propertiesItem.ValueProperty);
			double desiredValue = group.Value<double>(propertiesItem.DesiredValueProperty);

			// The display quality takes priority, and the base quality is the fallback; with
			// neither, no unit shortcut is shown.
			IQuality qulityInterface = LorsaRa.Common.Metadata.DisplayQuality[propertiesItem.ValueProperty.Metadata];
			if (qulityInterface == null)
				qulityInterface = LorsaRa.Common.Metadata.Quality[propertiesItem.ValueProperty.Metadata];

			string shortcutText = qulityInterface != null ? LorsaRa.Common.Qualities.Helper.FormatQualityShortcut(qulityInterface.Shortcut) : null;
			object userValue = PropertyDefinitionsHelper.FormatValueWithToTextConverter(value, propertiesItem.ValueProperty.Metadata, group);
			object userDesiredValue = PropertyDefinitionsHelper.FormatValueWithToTextConverter(desiredValue, propertiesItem.DesiredValueProperty.Metadata, group);
			// The upper bound is formatted the same way as the desired value, so the limit text
			// matches what the user sees.
			object desiredValueRange = PropertyDefinitionsHelper.FormatValueWithToTextConverter(desiredValue * 1.5, propertiesItem.DesiredValueProperty.Metadata, group);

			bool passed;
			// Pass/fail is judged on the formatted texts when both parse as numbers (current
			// culture), so the result agrees with the shown figures. If formatting rounds 9.96 to
			// "10" against a desired 10, it passes, although the raw 9.96 would fail. Otherwise
			// the raw doubles are compared.
			if (userValue is string sUserValue && userDesiredValue is string sDesiredValue && double.TryParse(sUserValue, out double doubleValue) && double.TryParse(sDesiredValue, out double doubleDesiredValue))
			{
				// Both bounds are inclusive. With a desired value of 10, averages from 10 to 15
				// pass, while 9.9 and 15.1 fail.
				passed = doubleValue >= doubleDesiredValue && doubleValue <= doubleDesiredValue * 1.5;
			}
			else
			{
				passed = value >= desiredValue && value <= desiredValue * 1.5;
			}

			// With a desired value of 10 this gives "<10 - 15>".
			string limit = $"<{userDesiredValue} - {desiredValueRange}>";
			ItemValueWithLimit itemValue = new ItemValueWithLimit(userValue, limit, shortcutText, passed);
			item.SetValue(propertiesItem.ItemProperty, itemValue);
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				// The constructor is chosen by the runtime type of the stored "_data" value. Null
				// or any other type yields a provider with the default four entries.
				object _data = data.GetPropertyValue("_data");
				if (_data is List<DataItem>)
				{
					return new PClassIlluminationValuesProvider(_data as List<DataItem>);
				}
				else if (_data is List<Tuple<DynamicProperty, DynamicProperty, DynamicProperty, ComparisonOperators>>)
				{
					List<Tuple<DynamicProperty, DynamicProperty, DynamicProperty, ComparisonOperators>> __data = _data as List<Tuple<DynamicProperty, DynamicProperty, DynamicProperty, ComparisonOperators>>;
					List<DataItem> __tmpData = new List<DataItem>();
					// Tuple items map in order to value property, desired-value property, item
					// property and comparison.
					__tmpData.AddRange(__data.Select(t => new DataItem()
					{
						ValueProperty = t.Item1,
						DesiredValueProperty = t.Item2,
						ItemProperty = t.Item3,
						ValueComparison = t.Item4
					}));
					return new PClassIlluminationValuesProvider(__tmpData);
				}
				return new PClassIlluminationValuesProvider();
			}

			public void FillProperties(IDeserializationData data, object item)
			{
				throw new NotImplementedException();
			}
		}
	}
}
