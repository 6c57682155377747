using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Controls;
using LorsaRa.Common.Qualities;

namespace LorsaRa.Common.MVVM.Validation
{
	/// <summary>
	/// Lets pass the values from <see cref="Minimum"/> to <see cref="Maximum"/>, each end included
	/// or not. The limits are in <see cref="Quality"/>; a value checked is in
	/// <see cref="DisplayQuality"/> (as the user enters it) and is converted before the check. A
	/// text is read as a number of the current culture.
	/// </summary>
	public class RangeValidationRule<T> : ValidationRule where T : IComparable<T>
	{
		public RangeValidationRule(T minimum, T maximum, bool minimumIncluded = true, bool maximumIncluded = true, IQuality quality = null, IQuality displayQuality = null)
		{
			Minimum = minimum;
			Maximum = maximum;
			MinimumIncluded = minimumIncluded;
			MaximumIncluded = maximumIncluded;
			Quality = quality;
			DisplayQuality = displayQuality;
		}

		public T Minimum { get; }

		public T Maximum { get; }

		public bool MinimumIncluded { get; }

		public bool MaximumIncluded { get; }

		public IQuality Quality { get; }

		public IQuality DisplayQuality { get; }

		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			if (!TryRead(value, cultureInfo ?? CultureInfo.CurrentCulture, out T typed))
			{
				return new ValidationResult(false, string.Format(UI.WPF.Properties.Resources.NotANumber, value));
			}
			if (Quality != null && DisplayQuality != null)
			{
				typed = LorsaRa.Common.Qualities.Helper.Convert(typed, DisplayQuality, Quality);
			}
			int fromMinimum = typed.CompareTo(Minimum);
			int toMaximum = typed.CompareTo(Maximum);
			bool valid = (MinimumIncluded ? fromMinimum >= 0 : fromMinimum > 0) && (MaximumIncluded ? toMaximum <= 0 : toMaximum < 0);
			return valid ? ValidationResult.ValidResult : new ValidationResult(false, ErrorText());
		}

		static bool TryRead(object value, CultureInfo culture, out T typed)
		{
			switch (value)
			{
				case T t:
					typed = t;
					return true;
				case string text:
					try
					{
						typed = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, culture, text.Trim());
						return true;
					}
					catch (Exception)
					{
						typed = default;
						return false;
					}
				case IConvertible convertible:
					try
					{
						typed = (T)convertible.ToType(typeof(T), culture);
						return true;
					}
					catch (Exception)
					{
						typed = default;
						return false;
					}
				default:
					typed = default;
					return false;
			}
		}

		/// <summary>
		/// The message of a value out of the range, with the limits in the display quality.
		/// </summary>
		string ErrorText()
		{
			T minimum = Minimum;
			T maximum = Maximum;
			if (Quality != null && DisplayQuality != null)
			{
				minimum = LorsaRa.Common.Qualities.Helper.Convert(minimum, Quality, DisplayQuality);
				maximum = LorsaRa.Common.Qualities.Helper.Convert(maximum, Quality, DisplayQuality);
			}
			return string.Format(UI.WPF.Properties.Resources.ValueOutOfRange, MinimumIncluded ? "<" : "(", minimum, maximum, MaximumIncluded ? ">" : ")");
		}
	}

	/// <summary>
	/// Lets pass the texts that are not empty.
	/// </summary>
	public class StringValidator : ValidationRule
	{
		/// <summary>
		/// Refuses empty and blank texts.
		/// </summary>
		public static StringValidator NonEmptyStringValidation { get; } = new StringValidator();

		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			return string.IsNullOrWhiteSpace(value?.ToString()) ? new ValidationResult(false, UI.WPF.Properties.Resources.ValueIsRequired) : ValidationResult.ValidResult;
		}
	}

	/// <summary>
	/// Checks the properties of a view model with the rules given by property name; a property
	/// is checked again when it changes.
	/// </summary>
	public class ViewModelValidator
	{
		readonly object _viewModel;
		readonly Dictionary<string, string> _errors = new Dictionary<string, string>();

		public ViewModelValidator(object viewModel)
		{
			ValidationHelper.ValidateNonNullArgument(viewModel, nameof(viewModel));
			_viewModel = viewModel;
			if (viewModel is INotifyPropertyChanged notifying)
			{
				notifying.PropertyChanged += (s, e) =>
				{
					if (e.PropertyName != null && PropertyValidators.ContainsKey(e.PropertyName))
					{
						ValidateProperty(e.PropertyName);
					}
				};
			}
		}

		/// <summary>
		/// The rules of the properties, by property name.
		/// </summary>
		public Dictionary<string, ValidationRule> PropertyValidators { get; } = new Dictionary<string, ValidationRule>();

		/// <summary>
		/// The messages of the properties that do not pass their rules, by property name.
		/// </summary>
		public IReadOnlyDictionary<string, string> Errors => _errors;

		/// <summary>
		/// Raised when the result of the check of a property changed.
		/// </summary>
		public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

		/// <summary>
		/// Checks the property named <paramref name="propertyName"/>; true when it passes.
		/// </summary>
		public bool ValidateProperty(string propertyName)
		{
			if (!PropertyValidators.TryGetValue(propertyName, out ValidationRule rule) || rule == null)
			{
				return true;
			}
			PropertyInfo info = _viewModel.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
			object value = info?.GetValue(_viewModel);
			ValidationResult result = rule.Validate(value, CultureInfo.CurrentCulture);
			bool changed;
			if (result.IsValid)
			{
				changed = _errors.Remove(propertyName);
			}
			else
			{
				string message = result.ErrorContent?.ToString() ?? string.Empty;
				changed = !_errors.TryGetValue(propertyName, out string old) || old != message;
				_errors[propertyName] = message;
			}
			if (changed)
			{
				ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
			}
			return result.IsValid;
		}

		/// <summary>
		/// Checks all the properties that have rules.
		/// </summary>
		public void ValidateAllProperties()
		{
			foreach (string propertyName in new List<string>(PropertyValidators.Keys))
			{
				ValidateProperty(propertyName);
			}
		}

		/// <summary>
		/// Checks all the properties; true when all pass.
		/// </summary>
		public bool IsValid()
		{
			ValidateAllProperties();
			return _errors.Count == 0;
		}
	}
}
