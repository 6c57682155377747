using System;
using System.Globalization;
using LorsaRa.Common.Events;

namespace LorsaRa.Common
{
	/// <summary>
	/// The culture of the user interface of the program.
	/// </summary>
	public static class CultureSelector
	{
		/// <summary>
		/// Raised when <see cref="Culture"/> changes; the value is the culture before the change.
		/// </summary>
		public static event EventHandler<ValueEventArgs<CultureInfo>> CultureChanged;

		/// <summary>
		/// The culture of the user interface; setting it makes it the UI culture of all threads.
		/// </summary>
		public static CultureInfo Culture
		{
			get => CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture;
			set
			{
				ValidationHelper.ValidateNonNullArgument(value, nameof(value));
				var oldCulture = Culture;
				if (oldCulture.Equals(value))
				{
					return;
				}
				CultureInfo.DefaultThreadCurrentUICulture = value;
				CultureInfo.CurrentUICulture = value;
				CultureChanged?.Invoke(null, new ValueEventArgs<CultureInfo>(oldCulture));
			}
		}
	}
}
