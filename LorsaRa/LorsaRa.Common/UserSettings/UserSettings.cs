using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.XML;

namespace LorsaRa.Common.UserSettings
{
	/// <summary>
	/// A setting the user left behind, such as the last size entered in a wizard; kept between runs.
	/// </summary>
	public interface IUserSettings
	{
		string Name { get; }
	}

	/// <summary>
	/// An object whose settings are kept between runs under its <see cref="Id"/>.
	/// </summary>
	public interface IHaveUserSettings
	{
		string Id { get; }

		/// <summary>
		/// Adds the settings of the object to <paramref name="userSettings"/>.
		/// </summary>
		void GetUserSettings(List<IUserSettings> userSettings);

		/// <summary>
		/// Takes the settings kept for the object.
		/// </summary>
		void ProcessUserSettings(IEnumerable<IUserSettings> userSettings);
	}

	/// <summary>
	/// A setting holding one value.
	/// </summary>
	public class ValueUserSettings<T> : IUserSettings, ISerializable
	{
		public ValueUserSettings(string name, T value)
		{
			ValidationHelper.ValidateNonNullOrEmptyArgument(name, nameof(name));
			Name = name;
			Value = value;
		}

		public string Name { get; }

		public T Value { get; }

		public void Serialize(ISerializationData data)
		{
			data.Add(Name, nameof(Name));
			data.Add(Value, nameof(Value));
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data) => new ValueUserSettings<T>(data.GetPropertyValue<string>(nameof(Name)), data.GetPropertyValue<T>(nameof(Value)));

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	public static partial class Helper
	{
		/// <summary>
		/// The settings kept between runs, by the id of the object they belong to; the application
		/// reads them at its start and writes them at its end.
		/// </summary>
		public static Dictionary<string, IEnumerable<IUserSettings>> Settings { get; } = new Dictionary<string, IEnumerable<IUserSettings>>();

		/// <summary>
		/// Keeps the settings of <paramref name="owner"/> under its id, in place of those kept before.
		/// </summary>
		public static void StoreSettings(this IHaveUserSettings owner)
		{
			ValidationHelper.ValidateNonNullArgument(owner, nameof(owner));
			var userSettings = new List<IUserSettings>();
			owner.GetUserSettings(userSettings);
			Settings[owner.Id] = userSettings;
		}

		/// <summary>
		/// Hands <paramref name="owner"/> the settings kept under its id, if there are any.
		/// </summary>
		public static void LoadUserSettings(this IHaveUserSettings owner)
		{
			if (owner != null && Settings.TryGetValue(owner.Id, out IEnumerable<IUserSettings> userSettings))
			{
				owner.ProcessUserSettings(userSettings);
			}
		}

		/// <summary>
		/// The setting of type T named <paramref name="name"/>, <paramref name="defaultValue"/> when
		/// there is none.
		/// </summary>
		public static T GetSettings<T>(this IEnumerable<IUserSettings> userSettings, string name, T defaultValue = default)
			where T : IUserSettings
		{
			if (userSettings == null)
			{
				return defaultValue;
			}
			foreach (var setting in userSettings.OfType<T>())
			{
				if (setting.Name == name)
				{
					return setting;
				}
			}
			return defaultValue;
		}

		/// <summary>
		/// The value of the setting named <paramref name="name"/>, <paramref name="defaultValue"/> when
		/// there is none or it holds a value of another type.
		/// </summary>
		public static T GetSettingsValue<T>(this IEnumerable<IUserSettings> userSettings, string name, T defaultValue)
		{
			var setting = GetSettings<ValueUserSettings<T>>(userSettings, name, null);
			return setting != null ? setting.Value : defaultValue;
		}

		/// <summary>
		/// The setting named <paramref name="name"/> holding <paramref name="value"/>.
		/// </summary>
		public static ValueUserSettings<T> ToValueUserSettings<T>(this T value, string name) => new ValueUserSettings<T>(name, value);

		/// <summary>
		/// Adds the setting named <paramref name="name"/> holding <paramref name="value"/>.
		/// </summary>
		public static void Add<T>(this List<IUserSettings> userSettings, string name, T value)
		{
			ValidationHelper.ValidateNonNullArgument(userSettings, nameof(userSettings));
			userSettings.Add(new ValueUserSettings<T>(name, value));
		}

		/// <summary>
		/// Registers the activators of the settings of the common value types.
		/// </summary>
		internal static void AddActivators(IDictionary<string, IObjectActivator> activators)
		{
			Add<bool>(activators);
			Add<int>(activators);
			Add<double>(activators);
			Add<string>(activators);
			Add<DateTime>(activators);
			Add<int[]>(activators);
			Add<string[]>(activators);

			static void Add<T>(IDictionary<string, IObjectActivator> activators) => activators[typeof(ValueUserSettings<T>).ToString()] = new ValueUserSettings<T>.Activator();
		}
	}
}
