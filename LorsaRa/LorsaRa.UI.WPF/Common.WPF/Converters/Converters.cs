using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using LorsaRa.Common.Collections;

namespace LorsaRa.Common.WPF.Converters
{
	/// <summary>
	/// A converter made of delegates; without the back delegate the value is not converted back.
	/// </summary>
	public class DelegateConverter : IValueConverter
	{
		readonly Func<object, object> _convert;
		readonly Func<object, object> _convertBack;

		public DelegateConverter(Func<object, object> convert, Func<object, object> convertBack = null)
		{
			ValidationHelper.ValidateNonNullArgument(convert, nameof(convert));
			_convert = convert;
			_convertBack = convertBack;
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return _convert(value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return _convertBack == null ? Binding.DoNothing : _convertBack(value);
		}
	}

	/// <summary>
	/// Shows the values of an enumeration as texts; converts the texts back.
	/// </summary>
	public class EnumToTextConverter : IValueConverter
	{
		readonly Type _enumType;
		readonly Func<object, string> _toText;

		EnumToTextConverter(Type enumType, Func<object, string> toText)
		{
			_enumType = enumType;
			_toText = toText;
		}

		/// <summary>
		/// The texts are the resources named "Type_Value" (the value name where there is none).
		/// </summary>
		public static EnumToTextConverter Create(Type enumType)
		{
			ValidationHelper.ValidateNonNullArgument(enumType, nameof(enumType));
			return new EnumToTextConverter(enumType, value =>
			{
				string name = Enum.GetName(enumType, value) ?? value.ToString();
				return ResourceValue<string>.GetValue(enumType.Name + "_" + name) ?? name;
			});
		}

		/// <summary>
		/// The texts are the resource values <paramref name="resource"/> gives for the names
		/// "Type_Value" (the value name where there is none).
		/// </summary>
		public static EnumToTextConverter Create<T>(Func<string, ResourceValueBase<string>> resource) where T : struct, Enum
		{
			ValidationHelper.ValidateNonNullArgument(resource, nameof(resource));
			return new EnumToTextConverter(typeof(T), value =>
			{
				string name = Enum.GetName(typeof(T), value) ?? value.ToString();
				return resource(typeof(T).Name + "_" + name)?.Current ?? name;
			});
		}

		/// <summary>
		/// The texts of the values in the order the enumeration declares them.
		/// </summary>
		public static EnumToTextConverter Create<T>(params string[] texts) where T : struct, Enum
		{
			T[] values = Enum.GetValues<T>();
			return new EnumToTextConverter(typeof(T), value =>
			{
				int index = Array.IndexOf(values, (T)value);
				return index >= 0 && texts != null && index < texts.Length ? texts[index] : value.ToString();
			});
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null || !_enumType.IsInstanceOfType(value))
			{
				return value;
			}
			return _toText(value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (!(value is string text))
			{
				return value;
			}
			foreach (object item in Enum.GetValues(_enumType))
			{
				if (_toText(item) == text)
				{
					return item;
				}
			}
			return Binding.DoNothing;
		}
	}

	/// <summary>
	/// Shows booleans as yes and no.
	/// </summary>
	public class BoolToTextConverter : IValueConverter
	{
		public static BoolToTextConverter Instance { get; } = new BoolToTextConverter();

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is bool b ? (b ? UI.WPF.Properties.Resources.Yes : UI.WPF.Properties.Resources.No) : value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is string text)
			{
				if (text == UI.WPF.Properties.Resources.Yes)
				{
					return true;
				}
				if (text == UI.WPF.Properties.Resources.No)
				{
					return false;
				}
			}
			return Binding.DoNothing;
		}
	}
}
