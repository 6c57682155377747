using System.Configuration;

namespace LorsaRa.UI.WPF.Properties
{
	/// <summary>
	/// The settings of the user kept by the library between the starts of the application.
	/// </summary>
	public sealed class Settings : ApplicationSettingsBase
	{
		public static Settings Default { get; } = (Settings)Synchronized(new Settings());

		/// <summary>
		/// The user settings of the application, as XML.
		/// </summary>
		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string SerializedUserSettings
		{
			get => (string)this[nameof(SerializedUserSettings)];
			set => this[nameof(SerializedUserSettings)] = value;
		}

		/// <summary>
		/// The places, sizes and states of the windows, by name.
		/// </summary>
		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string WindowStates
		{
			get => (string)this[nameof(WindowStates)];
			set => this[nameof(WindowStates)] = value;
		}

		/// <summary>
		/// The culture of the user interface; empty for the culture of the system.
		/// </summary>
		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string Culture
		{
			get => (string)this[nameof(Culture)];
			set => this[nameof(Culture)] = value;
		}

		/// <summary>
		/// The mail server the application sends through; this machine unless set.
		/// </summary>
		[UserScopedSetting]
		[DefaultSettingValue("localhost")]
		public string SmtpHost
		{
			get => (string)this[nameof(SmtpHost)];
			set => this[nameof(SmtpHost)] = value;
		}

		[UserScopedSetting]
		[DefaultSettingValue("25")]
		public int SmtpPort
		{
			get => (int)this[nameof(SmtpPort)];
			set => this[nameof(SmtpPort)] = value;
		}

		/// <summary>
		/// The image search service asked for images of luminaires; empty: none. It answers
		/// "?q=text" with a JSON list of images (title, url, width, height).
		/// </summary>
		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string ImageSearchAddress
		{
			get => (string)this[nameof(ImageSearchAddress)];
			set => this[nameof(ImageSearchAddress)] = value;
		}
	}
}
