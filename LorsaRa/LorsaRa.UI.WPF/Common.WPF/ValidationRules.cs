using System;
using System.Globalization;
using System.Net.Mail;
using System.Windows.Controls;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Qualities;
using Resources = LorsaRa.UI.WPF.Properties.Resources;

namespace LorsaRa.Common.WPF
{
	/// <summary>
	/// The range rule of the property views; see <see cref="MVVM.Validation.RangeValidationRule{T}"/>.
	/// </summary>
	public class RangeValidationRule<T> : MVVM.Validation.RangeValidationRule<T> where T : IComparable<T>
	{
		public RangeValidationRule(T minimum, T maximum, bool minimumIncluded = true, bool maximumIncluded = true, IQuality quality = null, IQuality displayQuality = null)
			: base(minimum, maximum, minimumIncluded, maximumIncluded, quality, displayQuality)
		{
		}
	}

	/// <summary>
	/// Lets pass the texts that are not empty.
	/// </summary>
	public class StringValidationRule : ValidationRule
	{
		/// <summary>
		/// Refuses empty and blank texts.
		/// </summary>
		public static StringValidationRule NonEmptyStringValidation { get; } = new StringValidationRule();

		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			return string.IsNullOrWhiteSpace(value as string) ? new ValidationResult(false, Resources.ValueIsRequired) : ValidationResult.ValidResult;
		}
	}

	/// <summary>
	/// Lets pass the multi culture texts that have a text in the current culture.
	/// </summary>
	public class MultiCultureStringValidationRule : ValidationRule
	{
		/// <summary>
		/// Refuses values without a text in the current culture.
		/// </summary>
		public static MultiCultureStringValidationRule NonEmptyValueValidation { get; } = new MultiCultureStringValidationRule();

		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			string text = value is IMultiCulture<string> multiCulture ? multiCulture.CurrentOrDefault() : value as string;
			return string.IsNullOrWhiteSpace(text) ? new ValidationResult(false, Resources.ValueIsRequired) : ValidationResult.ValidResult;
		}
	}

	/// <summary>
	/// Lets pass e-mail addresses (and empty texts).
	/// </summary>
	public class EmailValidationRule : ValidationRule
	{
		public static EmailValidationRule Instance { get; } = new EmailValidationRule();

		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			string text = (value is IMultiCulture<string> multiCulture ? multiCulture.CurrentOrDefault() : value?.ToString())?.Trim();
			if (string.IsNullOrEmpty(text))
			{
				return ValidationResult.ValidResult;
			}
			return MailAddress.TryCreate(text, out MailAddress address) && address.Address == text
				? ValidationResult.ValidResult
				: new ValidationResult(false, Resources.InvalidEmail);
		}
	}

	/// <summary>
	/// Lets pass the values that are set.
	/// </summary>
	public class NullReferenceValidationRule : ValidationRule
	{
		public static NullReferenceValidationRule Instance { get; } = new NullReferenceValidationRule();

		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			return value == null ? new ValidationResult(false, Resources.ValueIsRequired) : ValidationResult.ValidResult;
		}
	}
}
