using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LorsaRa.Common.Events;

namespace LorsaRa.Common
{
	/// <summary>
	/// The culture of the user interface of the program and the cultures it is translated into.
	/// </summary>
	public class CultureSelector : NotifyPropertyChange
	{
		IList<CultureInfo> _usableCultures;

		/// <summary>
		/// The culture selector of the program.
		/// </summary>
		public static CultureSelector Instance { get; } = new CultureSelector();

		/// <summary>
		/// Raised when <see cref="Culture"/> changes; the value is the culture before the change.
		/// </summary>
		public event EventHandler<ValueEventArgs<CultureInfo>> CultureChanged;

		/// <summary>
		/// The culture of the user interface; setting it makes it the UI culture of all threads.
		/// </summary>
		public CultureInfo Culture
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
				OnPropertyChanged(nameof(Culture), value, oldCulture);
				CultureChanged?.Invoke(this, new ValueEventArgs<CultureInfo>(oldCulture));
			}
		}

		/// <summary>
		/// The cultures the program is translated into: English and the cultures of the resource
		/// folders beside the program, unless set.
		/// </summary>
		public IList<CultureInfo> UsableCultures
		{
			get => _usableCultures ??= FindTranslatedCultures();
			set => SetValue(nameof(UsableCultures), _usableCultures != value, value, ref _usableCultures);
		}

		static IList<CultureInfo> FindTranslatedCultures()
		{
			var cultures = new List<CultureInfo> { CultureInfo.GetCultureInfo("en") };
			string directory = AppContext.BaseDirectory;
			if (Directory.Exists(directory))
			{
				foreach (string folder in Directory.GetDirectories(directory))
				{
					CultureInfo culture;
					try
					{
						culture = CultureInfo.GetCultureInfo(Path.GetFileName(folder));
					}
					catch (CultureNotFoundException)
					{
						continue;
					}
					if (!culture.Equals(CultureInfo.InvariantCulture) && !cultures.Contains(culture) && Directory.EnumerateFiles(folder, "*.resources.dll").Any())
					{
						cultures.Add(culture);
					}
				}
			}
			return cultures;
		}

		/// <summary>
		/// Makes <paramref name="culture"/> the UI culture of this thread until the result is
		/// disposed (such as while a report is made in its own language); null changes nothing.
		/// </summary>
		public IDisposable SetTemporaryCulture(CultureInfo culture)
		{
			CultureInfo oldCulture = CultureInfo.CurrentUICulture;
			if (culture == null || culture.Equals(oldCulture))
			{
				return new DelegateDisposable(null);
			}
			CultureInfo.CurrentUICulture = culture;
			return new DelegateDisposable(() => CultureInfo.CurrentUICulture = oldCulture);
		}
	}
}
