/*
 * Builds the rows of a computation summary report. Each Item is a dynamic-property row with a
 * name, a context text, a parent scene node, an optional scene node and a group. The static
 * constructor registers the Name, Group and Context properties and gives them captions, filter
 * conditions and a report cell style. The SetValue overloads read doubles from an evaluated points
 * group and store them on the row. A value is stored either as a plain ItemValue or as an
 * ItemValueWithLimit, whose IsValid flag comes from comparing the value with a limit. ItemGroup
 * identifies a group by its scene node alone, and ItemTextCondition lets one search text match
 * either the group name or the item name.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Conditions;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.Text;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.Computations.Summary
{
	/// <summary>
	/// Report row whose cell values live in dynamic properties; SetValue stores formatted ItemValue
	/// or ItemValueWithLimit objects under the given item property.
	/// </summary>
	public class Item: DynamicProperties
	{
		#region Public static class members

		public static readonly IProperty NameProperty;
		public static readonly IProperty GroupProperty;
		public static readonly IProperty ContextProperty;

		#endregion

		#region Static constructor

		/// <summary>
		/// Runs once before the first use of Item; the metadata assignments below need the three
		/// properties created first.
		/// </summary>
		static Item()
		{
			NameProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Item>("Name", true);

			GroupProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Item>("Group", true);

			ContextProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Item>("Context", true);

			LorsaRa.Common.Metadata.Name.SetValue(NameProperty.Metadata, new ResourceValue<string>("Name"));
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.UseTextColumn[NameProperty.Metadata] = true;
			// Filtering on Name goes through ItemTextCondition, so the search text is tested
			// against the group name as well as the item name, ignoring case and accepting partial
			// matches.
			LorsaRa.Common.Metadata<object>.Condition[NameProperty.Metadata] = new ItemTextCondition(new TextCondition
			{
				TextType = FindTextTypes.ArgumentMatch,
				MatchCase = false,
				MatchPart = true
			});

			LorsaRa.Common.Metadata.Name.SetValue(ContextProperty.Metadata, new ResourceValue<string>("Mode"));
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.UseTextColumn[ContextProperty.Metadata] = true;
			// Context is filtered on its own property value only, with the same case-insensitive
			// partial text match.
			LorsaRa.Common.Metadata<object>.Condition[ContextProperty.Metadata] =
				new PropertyCondition<object, string>(ContextProperty, new TextCondition
				{
					TextType = FindTextTypes.ArgumentMatch,
					MatchCase = false,
					MatchPart = true
				});

			// One Style instance is shared by the Name and Context cells: left aligned, gray text
			// and 10 units of left padding.
			var textCellSytle = new Style(typeof(TableCell));
			textCellSytle.Setters.Add(new Setter(TableCell.TextAlignmentProperty, TextAlignment.Left));
			textCellSytle.Setters.Add(new Setter(TableCell.ForegroundProperty, BuildingDesign.Helper.BuildingDesignGray));
			textCellSytle.Setters.Add(new Setter(TableCell.PaddingProperty, new Thickness(10, 0, 0, 0)));
			LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableCellStyle[ContextProperty.Metadata] = textCellSytle;
			LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableCellStyle[NameProperty.Metadata] = textCellSytle;
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Leaves SceneNode null; use the four-argument constructor when the row refers to a
		/// specific node.
		/// </summary>
		public Item(string name, string context, ISceneNode<Vector3> parentNode)
		{
			Name = name;
			Context = context;
			ParentNode = parentNode;
		}

		public Item(string name, string context, ISceneNode<Vector3> parentNode, ISceneNode<Vector3> sceneNode)
		{
			Name = name;
			Context = context;
			ParentNode = parentNode;
			SceneNode = sceneNode;
		}

		#endregion

		#region Public properties

		/// <summary>
		/// Set after construction, for example by PageViewModelBase.UpdateGroups, which derives it
		/// from ParentNode.
		/// </summary>
		public ItemGroup Group { get; set; }

		public string Name { get; private set; }

		public string Context { get; private set; }

		public ISceneNode<Vector3> ParentNode { get; private set; }

		public ISceneNode<Vector3> SceneNode { get; private set; }

		#endregion

		#region Public methods

		/// <summary>
		/// Stores a value row that is checked against a limit. Both numbers are read from the group
		/// and brought into the display quality. A limit of zero or less means there is no limit,
		/// and a plain value is stored. Otherwise validity comes from CompareValues with the given
		/// operator.
		/// </summary>
		public void SetValue(IEvaluatedPointsGroup group, DynamicProperty valueProperty, DynamicProperty desiredValueProperty, DynamicProperty itemProperty, ComparisonOperators comparison)
		{
			double value = LorsaRa.Common.Collections.Helper.Value<double>(group, valueProperty);
			double desiredValue = LorsaRa.Common.Collections.Helper.Value<double>(group, desiredValueProperty);
			LorsaRa.Common.Helper.GetQualityAndDisplayQuality(valueProperty.Metadata, null, null, out IQuality qualityDefault, out IQuality qualityDisplay);

			// Both numbers are converted with the same quality pair, so the comparison in
			// ItemValueWithLimit stays within a single unit.
			if (qualityDefault is not null && qualityDisplay is not null && qualityDefault != qualityDisplay)
			{
				value = LorsaRa.Common.Qualities.Helper.Convert<double>(value, qualityDefault, qualityDisplay);
				desiredValue = LorsaRa.Common.Qualities.Helper.Convert<double>(desiredValue, qualityDefault, qualityDisplay);
			}

			// For example, a desired value of 0 produces a plain ItemValue with no "/ limit" part
			// and no validity check.
			if (desiredValue <= 0)
			{
				SetValue(itemProperty, ItemValue.Create(value, valueProperty.Metadata, group));
				return;
			}

			// The unit shown is the display quality when one exists; otherwise it is the default
			// quality.
			ItemValueWithLimit valueWithLimit = ItemValueWithLimit.Create(value, desiredValue, qualityDisplay ?? qualityDefault, valueProperty.Metadata, desiredValueProperty.Metadata,
				group, (a, b) => LorsaRa.Common.Helper.CompareValues(a, b, comparison));

			SetValue(itemProperty, valueWithLimit);
		}

		/// <summary>
		/// Stores the formatted value without any limit, so the resulting row always has IsValid
		/// set to true.
		/// </summary>
		public void SetValue(IEvaluatedPointsGroup group, DynamicProperty valueProperty, DynamicProperty itemProperty)
		{
			double value = LorsaRa.Common.Collections.Helper.Value<double>(group, valueProperty);

			SetValue(itemProperty, ItemValue.Create(value, valueProperty.Metadata, group));
		}

		/// <summary>
		/// Builds a row that carries an issue description under the validation view model's
		/// IssueDescriptionProperty instead of a numeric value.
		/// </summary>
		public static Item CreateValidationItem(string name, string context, ISceneNode<Vector3> parentNode, ISceneNode<Vector3> sceneNode, string validationError)
		{
			var item = new Item(name, context, parentNode, sceneNode);
			item.SetValueFast(Validation.ViewModel.IssueDescriptionProperty, validationError);

			return item;
		}

		#endregion

		#region ItemTextCondition

		/// <summary>
		/// Item filter that matches when its wrapped text condition accepts either the row's group
		/// name or the row's name.
		/// </summary>
		public class ItemTextCondition: ConditionWithCondition<object, string>
		{
			#region Constructors

			public ItemTextCondition(TextCondition textCondition)
				: base(textCondition, "NameCondition")
			{
				// The wrapped condition must not be null; it is also assigned to Condition after
				// being handed to the base constructor.
				ValidationHelper.ValidateNonNullArgument(textCondition, nameof(textCondition));
				Condition = textCondition;
			}

			#endregion

			#region Public methods

			/// <summary>
			/// The answer comes straight from the wrapped text condition.
			/// </summary>
			public override bool IsAlwaysSatisfied()
			{
				return Condition.IsAlwaysSatisfied();
			}

			public override bool IsSatisfied(object item)
			{
				// Objects that are not Items never match.
				if (item is not Item summaryItem)
					return false;

				// A row without a group passes null to the text condition. The name is only tested
				// when the group name fails.
				string group = summaryItem.Group?.Name;
				if (Condition.IsSatisfied(group))
					return true;

				return Condition.IsSatisfied(summaryItem.Name);
			}

			#endregion
		}

		#endregion
	}

	/// <summary>
	/// Group key for summary rows. Equality and hashing use Node only and ignore Name, so groups
	/// built for the same parent node are equal.
	/// </summary>
	public class ItemGroup: IEquatable<ItemGroup>
	{
		public ItemGroup(ISceneNode<Vector3> node, string name)
		{
			// Node is required to be non-null, which GetHashCode and Equals depend on.
			ValidationHelper.ValidateNonNullArgument(node, nameof(node));
			ValidationHelper.ValidateNonNullOrEmptyArgument(name, nameof(name));

			this.Name = name;
			this.Node = node;
		}

		public ISceneNode<Vector3> Node { get; private set; }
		public string Name { get; private set; }

		public override bool Equals(object obj)
		{
			var other = obj as ItemGroup;
			return this.Equals(other);
		}

		public bool Equals(ItemGroup other)
		{
			// Compares nodes by reference, because == on an interface type is reference equality.
			// A null other gives false, since Node is never null.
			return other?.Node == this.Node;
		}

		public override int GetHashCode()
		{
			return this.Node.GetHashCode();
		}

		public override string ToString()
		{
			return this.Name;
		}
	}
	
	/// <summary>
	/// Formatted value plus an optional unit shortcut for display in a report cell.
	/// </summary>
	public class ItemValue
	{
		public ItemValue(object value, string qualityShortcut, bool isValid)
		{
			Value = value;
			QualityShortcut = qualityShortcut;
			IsValid = isValid;
		}

		public object Value { get; private set; }

		public string QualityShortcut { get; private set; }

		public bool IsValid { get; private set; }

		/// <summary>
		/// For example, Value "12.5" with shortcut "m" gives "12.5 m"; with no shortcut only the
		/// value text is returned.
		/// </summary>
		public override string ToString()
		{
			if (QualityShortcut is not null)
				return Value + " " + QualityShortcut;

			return Value.ToString();
		}

		/// <summary>
		/// Formats the number through the metadata's to-text converter. The unit comes from
		/// DisplayQuality, falls back to Quality, and is null when neither is set. The result is
		/// always valid.
		/// </summary>
		public static ItemValue Create(double value, MetadataCollection valueMetadata, IEvaluatedPointsGroup group)
		{
			object text = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(value, valueMetadata, group, null);

			IQuality shortcutQuality = LorsaRa.Common.Metadata.DisplayQuality[valueMetadata];
			if (shortcutQuality is null)
				shortcutQuality = LorsaRa.Common.Metadata.Quality[valueMetadata];

			var qualityShortcut = shortcutQuality is not null ? LorsaRa.Common.Qualities.Helper.FormatQualityShortcut(shortcutQuality.Shortcut) : null;

			return new ItemValue(text, qualityShortcut, true);
		}
	}

	/// <summary>
	/// Formatted value shown next to a limit, with a flag saying whether the value satisfies that
	/// limit.
	/// </summary>
	public class ItemValueWithLimit
	{
		public ItemValueWithLimit(object value, object limitValue, string qualityShortcut, bool isValid)
		{
			Value = value;
			LimitValue = limitValue;
			IsValid = isValid;
			QualityShortcut = qualityShortcut;
		}

		public object Value { get; private set; }

		public object LimitValue { get; private set; }

		public bool IsValid { get; private set; }

		public string QualityShortcut { get; private set; }

		/// <summary>
		/// For example, Value "12.5", LimitValue "20" and shortcut "m" give "12.5 / 20 m".
		/// </summary>
		public override string ToString()
		{
			if (QualityShortcut is not null)
				return string.Format("{0} / {1} {2}", Value, LimitValue, QualityShortcut);

			return string.Format("{0} / {1}", Value, LimitValue);
		}

		/// <summary>
		/// When both formatted texts parse as doubles, the rounded displayed numbers are compared
		/// instead of the raw ones. So 20.004 shown as "20.00" is judged against a limit of 20 as
		/// 20 versus 20, and the flag agrees with what the user sees. Otherwise the raw doubles are
		/// compared. The unit comes from the quality argument, not from the metadata.
		/// </summary>
		public static ItemValueWithLimit Create(double value, double limitValue, IQuality quality, MetadataCollection valueMetadata, MetadataCollection limitValueMetadata,
			IEvaluatedPointsGroup group, Func<double, double, bool> comparison)
		{
			object valueText = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(value, valueMetadata, group, null);

			object limitText = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(limitValue, limitValueMetadata, group, null);

			bool isValid;
			if (valueText is string valueTextString && limitText is string limitTextString && double.TryParse(valueTextString, out double valueTextNumerical) && double.TryParse(limitTextString, out double limitTextNumerical))
				isValid = comparison(valueTextNumerical, limitTextNumerical);
			else
				isValid = comparison(value, limitValue);

			string unitString = quality is not null ? LorsaRa.Common.Qualities.Helper.FormatQualityShortcut(quality.Shortcut) : null;

			return new ItemValueWithLimit(valueText, limitText, unitString, isValid);
		}

		/// <summary>
		/// Range check that is valid when lower &lt;= value &lt;= upper, both ends inclusive. The
		/// limit is shown as "&lt;lower - upper&gt;". Parsed display text is preferred, as in the
		/// single-limit overload. If the upper text is not a string, the cast yields null, TryParse
		/// fails, and the raw numbers are used.
		/// </summary>
		public static ItemValueWithLimit Create(double value, double lowerLimit, double upperLimit, MetadataCollection valueMetadata, MetadataCollection limitValueMetadata,
			IEvaluatedPointsGroup group)
		{
			object valueText = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(value, valueMetadata, group, null);
			object lowerLimitText = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(lowerLimit, limitValueMetadata, group, null);
			object upperLimitText = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(upperLimit, limitValueMetadata, group, null);

			bool isValid;
			if (valueText is string valueTextString && lowerLimitText is string lowerLimitTextString && double.TryParse(valueTextString, out double valueTextNumerical)
			    && double.TryParse(lowerLimitTextString, out double lowerLimitTextNumerical) && double.TryParse(upperLimitText as string, out double upperLimitTextNumerical))
				isValid = valueTextNumerical >= lowerLimitTextNumerical && valueTextNumerical <= upperLimitTextNumerical;
			else
				isValid = value >= lowerLimit && value <= upperLimit;

			IQuality shortcutQuality = LorsaRa.Common.Metadata.DisplayQuality[valueMetadata];
			if (shortcutQuality is null)
				shortcutQuality = LorsaRa.Common.Metadata.Quality[valueMetadata];

			var qualityShortcut = shortcutQuality is not null ? LorsaRa.Common.Qualities.Helper.FormatQualityShortcut(shortcutQuality.Shortcut) : null;

			return new ItemValueWithLimit(valueText, $"<{lowerLimitText} - {upperLimitText}>", qualityShortcut, isValid);
		}

		/// <summary>
		/// Generic variant that formats with FormatValue and compares the raw typed values
		/// directly, without parsing the displayed text.
		/// </summary>
		public static ItemValueWithLimit CreateGeneric<T>(T value, T limitValue, MetadataCollection valueMetadata, MetadataCollection limitValueMetadata,
			IEvaluatedPointsGroup group, Func<T, T, bool> comparison)
		{
			object valueText = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValue(value, valueMetadata, group, null, null);
			object limitText = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValue(limitValue, limitValueMetadata, group, null, null);

			bool isValid = comparison(value, limitValue);

			IQuality shortcutQuality = LorsaRa.Common.Metadata.DisplayQuality[valueMetadata];
			if (shortcutQuality is null)
				shortcutQuality = LorsaRa.Common.Metadata.Quality[valueMetadata];

			var qualityShortcut = shortcutQuality is not null ? LorsaRa.Common.Qualities.Helper.FormatQualityShortcut(shortcutQuality.Shortcut) : null;

			return new ItemValueWithLimit(valueText, limitText, qualityShortcut, isValid);
		}
	}

}
