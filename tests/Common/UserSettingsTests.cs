/*
 * Tests user settings kept by owner id. StoreSettings records a Wizard's values, and
 * LoadUserSettings hands them through ProcessUserSettings to the next owner with the same Id.
 * GetSettingsValue falls back to the given default.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common.UserSettings;
using Xunit;

namespace BuildingDesign.Tests.Common
{
	public class UserSettingsTests
	{
		class Wizard : IHaveUserSettings
		{
			public double Height = 1.5;

			public string Id => "Tests.Wizard";

			/// <summary>
			/// Height is stored under its name and read back with the current value as default.
			/// </summary>
			public void GetUserSettings(List<IUserSettings> userSettings) => Helper.Add(userSettings, nameof(Height), Height);

			public void ProcessUserSettings(IEnumerable<IUserSettings> userSettings) => Height = userSettings.GetSettingsValue(nameof(Height), Height);
		}

		[Fact]
		public void StoredSettingsComeBackToTheNextOwnerOfTheId()
		{
			Helper.StoreSettings(new Wizard { Height = 2.75 });
			var next = new Wizard();

			Helper.LoadUserSettings(next);

			Assert.Equal(2.75, next.Height);
		}

		[Fact]
		public void MissingOrOtherTypedValueGivesTheDefault()
		{
			// Count holds an int, so asking for a DateTime gives the default, as does asking for
			// the missing Name.
			var settings = new IUserSettings[] { 3.ToValueUserSettings("Count") };

			Assert.Equal(DateTime.MinValue, settings.GetSettingsValue("Count", DateTime.MinValue));
			Assert.Equal("none", settings.GetSettingsValue("Name", "none"));
		}
	}
}
