using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.UserSettings;
using LorsaRa.Common.XML;
using Settings = LorsaRa.UI.WPF.Properties.Settings;

namespace LorsaRa.Common
{
	public abstract partial class AppInitialization
	{
		/// <summary>
		/// Compares quantities by their ids.
		/// </summary>
		sealed class ContextComparer : IEqualityComparer<MultiCultureContext<string>>
		{
			public bool Equals(MultiCultureContext<string> x, MultiCultureContext<string> y) => ReferenceEquals(x, y) || (x != null && y != null && x.Id == y.Id);

			public int GetHashCode(MultiCultureContext<string> obj) => obj?.Id?.GetHashCode() ?? 0;
		}

		/// <summary>
		/// The qualities the user may give the values of a quantity in, such as the units typed
		/// after a number.
		/// </summary>
		public Dictionary<MultiCultureContext<string>, IEnumerable<IQuality>> ContextToQualities { get; } = new Dictionary<MultiCultureContext<string>, IEnumerable<IQuality>>(new ContextComparer());

		/// <summary>
		/// The quality the values of a quantity are shown in where the property sets no display
		/// quality of its own.
		/// </summary>
		public Dictionary<MultiCultureContext<string>, IQuality> ContextToDisplayQuality { get; } = new Dictionary<MultiCultureContext<string>, IQuality>(new ContextComparer());

		/// <summary>
		/// The user settings kept between the runs, by the id of their owner.
		/// </summary>
		public Dictionary<string, IEnumerable<IUserSettings>> UserSettings => LorsaRa.Common.UserSettings.Helper.Settings;

		/// <summary>
		/// The user settings kept under the id <paramref name="id"/>; null when there are none.
		/// </summary>
		public IEnumerable<IUserSettings> TryGetUserSettings(string id)
		{
			return id != null && UserSettings.TryGetValue(id, out IEnumerable<IUserSettings> settings) ? settings : null;
		}

		/// <summary>
		/// Reads the user settings written by <see cref="SaveUserSettings"/> into
		/// <see cref="UserSettings"/>; settings that cannot be read are logged and left out.
		/// </summary>
		public void ParseUserSettings(string serializedUserSettings)
		{
			if (string.IsNullOrWhiteSpace(serializedUserSettings))
			{
				return;
			}
			try
			{
				Reader reader = UserSettingsReader ?? new Reader();
				reader.Activators.AddDictionaryActivator<string, List<IUserSettings>>();
				reader.Activators.AddListActivator<IUserSettings>();
				reader.Read(XDocument.Parse(serializedUserSettings));
				if (reader.Deserialize() is IDictionary<string, List<IUserSettings>> settings)
				{
					foreach (var pair in settings)
					{
						UserSettings[pair.Key] = pair.Value.Where(s => s != null).ToList();
					}
				}
				foreach (Exception exception in reader.Exceptions)
				{
					ApplicationLog.Instance.AddException(exception);
				}
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
			}
		}

		partial void DoSaveUserSettings()
		{
			Writer writer = UserSettingsWriter ?? new Writer();
			var settings = new Dictionary<string, List<IUserSettings>>();
			foreach (var pair in UserSettings)
			{
				if (pair.Key != null && pair.Value != null)
				{
					settings[pair.Key] = pair.Value.Where(s => s != null).ToList();
				}
			}
			Settings.Default.SerializedUserSettings = writer.Serialize(settings).ToString(SaveOptions.DisableFormatting);
		}
	}
}
