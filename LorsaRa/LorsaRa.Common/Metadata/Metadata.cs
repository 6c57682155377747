using System;
using System.Collections.Generic;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Conditions;
using LorsaRa.Common.PropertyDefinitions;

namespace LorsaRa.Common
{
	/// <summary>
	/// The common metadata keys of properties.
	/// </summary>
	public static partial class Metadata
	{
		/// <summary>
		/// The display name: a text, a resource value or a multi culture text.
		/// </summary>
		public static readonly IMetadataKey<string, object> Name = new StringMetadataKey<object>(nameof(Name));

		/// <summary>
		/// The description: a text, a resource value or a multi culture text.
		/// </summary>
		public static readonly IMetadataKey<string, object> Description = new StringMetadataKey<object>(nameof(Description));

		/// <summary>
		/// The group the property is shown in: a text, a resource value or a multi culture text.
		/// </summary>
		public static readonly IMetadataKey<string, object> Group = new StringMetadataKey<object>(nameof(Group));

		/// <summary>
		/// The row group the property is shown in within its group.
		/// </summary>
		public static readonly IMetadataKey<string, object> RowGroup = new StringMetadataKey<object>(nameof(RowGroup));

		/// <summary>
		/// False hides the property.
		/// </summary>
		public static readonly IMetadataKey<string, bool> IsEnabled = new StringMetadataKey<bool>(nameof(IsEnabled), true);

		/// <summary>
		/// True shows the property without letting the user edit it.
		/// </summary>
		public static readonly IMetadataKey<string, bool> IsReadOnly = new StringMetadataKey<bool>(nameof(IsReadOnly), false);

		/// <summary>
		/// True lets the user replace the value but not edit the value itself.
		/// </summary>
		public static readonly IMetadataKey<string, bool> IsReadOnlyValue = new StringMetadataKey<bool>(nameof(IsReadOnlyValue), false);

		/// <summary>
		/// With <see cref="IsReadOnlyValue"/>, false also keeps the user from replacing the value.
		/// </summary>
		public static readonly IMetadataKey<string, bool> IsReadOnlyValueAccess = new StringMetadataKey<bool>(nameof(IsReadOnlyValueAccess), true);

		/// <summary>
		/// The format of numbers, such as "F2".
		/// </summary>
		public static readonly IMetadataKey<string, string> NumberFormat = new StringMetadataKey<string>(nameof(NumberFormat));

		/// <summary>
		/// The step by which an editor changes a number.
		/// </summary>
		public static readonly IMetadataKey<string, double> StepChange = new StringMetadataKey<double>(nameof(StepChange), 1.0);

		/// <summary>
		/// The validator of the values the user enters.
		/// </summary>
		public static readonly IMetadataKey<string, object> ValueValidator = new StringMetadataKey<object>(nameof(ValueValidator));

		/// <summary>
		/// The greatest number of value suggestions shown.
		/// </summary>
		public static readonly IMetadataKey<string, int> SuggestionsLimit = new StringMetadataKey<int>(nameof(SuggestionsLimit), 0);

		/// <summary>
		/// The factory of the value suggestions service.
		/// </summary>
		public static readonly IMetadataKey<string, object> SuggestionsServiceFactory = new StringMetadataKey<object>(nameof(SuggestionsServiceFactory));

		/// <summary>
		/// The text of the group of <paramref name="property"/> for <paramref name="owner"/> in
		/// <paramref name="context"/>.
		/// </summary>
		public static string GetGroupText(IProperty property, object owner, string context = null)
		{
			ValidationHelper.ValidateNonNullArgument(property, nameof(property));
			return Text(Group.GetValue(property.Metadata, owner, context));
		}

		/// <summary>
		/// The text of a metadata value: a text, a resource value or a multi culture text.
		/// </summary>
		public static string Text(object value)
		{
			switch (value)
			{
				case null:
					return null;
				case string text:
					return text;
				case ResourceValueBase<string> resource:
					return resource.Current;
				case IMultiCulture<string> multiCulture:
					return multiCulture.CurrentOrDefault();
				default:
					return value.ToString();
			}
		}
	}

	/// <summary>
	/// The metadata keys whose values depend on the type of the items.
	/// </summary>
	public static class Metadata<T>
	{
		/// <summary>
		/// The condition that filters items by the property.
		/// </summary>
		public static readonly IMetadataKey<string, ICondition<T>> Condition = new StringMetadataKey<ICondition<T>>(nameof(Condition));
	}
}
