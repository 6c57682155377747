using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using CommonMetadata = LorsaRa.Common.Metadata;

namespace LorsaRa.UI.WPF.PropertyDefinitions
{
	/// <summary>
	/// The texts of property values as the views show them: numbers in the display quality and
	/// number format of the property, or the text of its to-text converter.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// The quality the values of the property are stored in and the quality they are shown
		/// in: the display quality of the metadata, else the display quality the application sets
		/// for the quantity (<see cref="AppInitialization.ContextToDisplayQuality"/>), else the
		/// stored quality.
		/// </summary>
		public static void GetQualities(MetadataCollection metadata, object owner, string context, out IQuality quality, out IQuality displayQuality)
		{
			quality = null;
			displayQuality = null;
			if (metadata == null)
			{
				return;
			}
			quality = CommonMetadata.Quality.GetValue(metadata, owner, context);
			displayQuality = CommonMetadata.DisplayQuality.GetValue(metadata, owner, context);
			if (displayQuality == null && quality != null && AppInitialization.Instance != null
				&& AppInitialization.Instance.ContextToDisplayQuality.TryGetValue(quality.Context, out IQuality applicationQuality)
				&& applicationQuality != null && applicationQuality.Context.Id == quality.Context.Id)
			{
				displayQuality = applicationQuality;
			}
			displayQuality ??= quality;
		}

		/// <summary>
		/// The text of <paramref name="value"/>: a number converted from the quality of the
		/// metadata to its display quality and written in its number format (without the unit),
		/// the current text of a multi culture text, else the value itself.
		/// </summary>
		public static object FormatValue(object value, MetadataCollection metadata, object owner = null, string context = null, CultureInfo culture = null)
		{
			culture ??= CultureInfo.CurrentCulture;
			switch (value)
			{
				case null:
					return null;
				case double number:
					return FormatNumber(number, metadata, owner, context, culture);
				case float number:
					return FormatNumber(number, metadata, owner, context, culture);
				case decimal number:
					return FormatNumber((double)number, metadata, owner, context, culture);
				case int number:
					return FormatInteger(number, metadata, owner, context, culture);
				case long number:
					return FormatInteger(number, metadata, owner, context, culture);
				case IMultiCulture<string> text:
					return text.CurrentOrDefault();
				default:
					return value;
			}
		}

		static string FormatNumber(double number, MetadataCollection metadata, object owner, string context, CultureInfo culture)
		{
			string format = null;
			if (metadata != null)
			{
				GetQualities(metadata, owner, context, out IQuality quality, out IQuality displayQuality);
				if (quality != null && displayQuality != null && !double.IsNaN(number))
				{
					number = LorsaRa.Common.Qualities.Helper.Convert(number, quality, displayQuality);
				}
				format = CommonMetadata.NumberFormat.GetValue(metadata, owner, context);
			}
			return LorsaRa.Common.Helper.FormatWithRounding(number, string.IsNullOrEmpty(format) ? "G" : format, culture);
		}

		static string FormatInteger(long number, MetadataCollection metadata, object owner, string context, CultureInfo culture)
		{
			string format = metadata != null ? CommonMetadata.NumberFormat.GetValue(metadata, owner, context) : null;
			if (string.IsNullOrEmpty(format))
			{
				return number.ToString(culture);
			}
			return format.StartsWith("F", StringComparison.OrdinalIgnoreCase) || format.StartsWith("N", StringComparison.OrdinalIgnoreCase)
				? number.ToString("F0", culture)
				: number.ToString(format, culture);
		}

		/// <summary>
		/// The text the to-text converter of the metadata gives for <paramref name="value"/>; where
		/// there is none, <see cref="FormatValue"/>.
		/// </summary>
		public static object FormatValueWithToTextConverter(this object value, MetadataCollection metadata, object owner = null, string context = null)
		{
			var converter = metadata != null ? Metadata.ToTextConverter.GetValue(metadata, owner, context) : null;
			if (converter != null)
			{
				return converter.Convert(value, typeof(string), null, CultureInfo.CurrentCulture);
			}
			return FormatValue(value, metadata, owner, context, null);
		}

		/// <summary>
		/// The text of <paramref name="value"/> of <paramref name="property"/>; with
		/// <paramref name="showQuality"/>, followed by the unit it is shown in.
		/// </summary>
		public static object FormatPropertyValue(object value, IProperty property, object owner = null, string context = null, bool showQuality = true, CultureInfo culture = null)
		{
			ValidationHelper.ValidateNonNullArgument(property, nameof(property));
			var converter = Metadata.ToTextConverter.GetValue(property.Metadata, owner, context);
			if (converter != null)
			{
				return converter.Convert(value, typeof(string), null, culture ?? CultureInfo.CurrentCulture);
			}
			object text = FormatValue(value, property.Metadata, owner, context, culture);
			if (!showQuality || text == null || !IsNumber(value))
			{
				return text;
			}
			GetQualities(property.Metadata, owner, context, out _, out IQuality displayQuality);
			return string.IsNullOrEmpty(displayQuality?.Shortcut) ? text : text + " " + LorsaRa.Common.Qualities.Helper.FormatQualityShortcut(displayQuality.Shortcut);
		}

		/// <summary>
		/// The text of the value of <paramref name="property"/> of <paramref name="owner"/>; null
		/// where the owner has no such value.
		/// </summary>
		public static object GetPropertyValue(IProperty property, object owner, string context = null, bool showQuality = true, CultureInfo culture = null)
		{
			ValidationHelper.ValidateNonNullArgument(property, nameof(property));
			if (owner == null || !property.TryGetValue(owner, out object value))
			{
				return null;
			}
			return FormatPropertyValue(value, property, owner, context, showQuality, culture);
		}

		/// <summary>
		/// The name of <paramref name="property"/> with the unit its values are shown in, such as
		/// "Height [mm]".
		/// </summary>
		public static string NameWithDisplayQuality(IProperty property, object owner = null, string context = null)
		{
			ValidationHelper.ValidateNonNullArgument(property, nameof(property));
			string name = property.NameWithMetadata(owner, context);
			GetQualities(property.Metadata, owner, context, out _, out IQuality displayQuality);
			return string.IsNullOrEmpty(displayQuality?.Shortcut) ? name : $"{name} [{LorsaRa.Common.Qualities.Helper.FormatQualityShortcut(displayQuality.Shortcut)}]";
		}

		/// <summary>
		/// Lets <paramref name="properties"/> be edited in place: their editors are shown at once,
		/// without a viewer to click first.
		/// </summary>
		public static void SetupDirectEditor(IEnumerable<IProperty> properties)
		{
			ValidationHelper.ValidateNonNullArgument(properties, nameof(properties));
			foreach (IProperty property in properties.Where(p => p != null))
			{
				Metadata.ShowEditorDirectly[property.Metadata] = true;
			}
		}

		internal static bool IsNumber(object value) => value is double || value is float || value is decimal || value is int || value is long || value is short || value is byte;

		internal static bool IsNumberType(Type type)
		{
			type = Nullable.GetUnderlyingType(type) ?? type;
			return type == typeof(double) || type == typeof(float) || type == typeof(decimal) || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte);
		}
	}
}
