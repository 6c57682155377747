using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using UIResources = LorsaRa.UI.WPF.Properties.Resources;
using CommonResources = LorsaRa.Common.Properties.Resources;

namespace LorsaRa.Common.MVVM
{
	/// <summary>
	/// The editor of the application settings: a copy of the settings
	/// (<see cref="ApplicationSettings.GetDataForEditor"/>) shown one group at a time; "OK" takes the
	/// edited values into the settings, "Cancel" leaves them.
	/// </summary>
	public class ApplicationSettingsViewModel : WindowViewModelBase<DynamicProperties>
	{
		string _initialGroup;
		string _selectedGroup;
		IPropertyProvider _propertiesProvider;

		public ApplicationSettingsViewModel()
		{
			WindowTitle = CommonResources.Group_Settings;
		}

		/// <summary>
		/// The groups of the settings, in the order they were added.
		/// </summary>
		public string[] Groups => ApplicationSettings.Instance.Settings.Select(p => p.Value).Distinct().ToArray();

		/// <summary>
		/// The group shown first; null for the first group.
		/// </summary>
		public string InitialGroup
		{
			get => _initialGroup;
			set
			{
				if (SetValue(nameof(InitialGroup), _initialGroup != value, value, ref _initialGroup) && value != null)
				{
					SelectedGroup = value;
				}
			}
		}

		/// <summary>
		/// The group shown.
		/// </summary>
		public string SelectedGroup
		{
			get => _selectedGroup ?? Groups.FirstOrDefault();
			set
			{
				if (SetValue(nameof(SelectedGroup), _selectedGroup != value, value, ref _selectedGroup))
				{
					_propertiesProvider = null;
					OnPropertyChanged(nameof(PropertiesProvider));
				}
			}
		}

		/// <summary>
		/// Gives the settings of the group shown.
		/// </summary>
		public IPropertyProvider PropertiesProvider => _propertiesProvider ??= new GroupProvider(SelectedGroup);

		protected override void InitCommands()
		{
			base.InitCommands();
			Commands.Add(OnOK, null, "OK", UIResources.OK);
			Commands.Add(() => NavigateBack(false), null, "Cancel", CommonResources.Cancel);
		}

		void OnOK()
		{
			if (Model != null)
			{
				ApplicationSettings.Instance.SetFromEditor(Model);
			}
			NavigateBack(true);
		}

		sealed class GroupProvider : PropertyProvider
		{
			readonly string _group;

			public GroupProvider(string group)
			{
				_group = group;
			}

			protected override bool DoIsValid(object item) => true;

			protected override void DoPropertiesOf(object item, List<IProperty> properties)
			{
				properties.AddRange(ApplicationSettings.Instance.Settings.Where(p => p.Value == _group).Select(p => p.Key.Property));
			}
		}
	}

	/// <summary>
	/// The keyboard shortcuts of the commands.
	/// </summary>
	public static class KeyboardShortcutsViewModel
	{
		/// <summary>
		/// Adds to the stored <paramref name="shortcuts"/> the commands of
		/// <paramref name="defaultShortcuts"/> they lack (commands added since they were stored),
		/// with their default shortcuts.
		/// </summary>
		public static void FillShorcutData(List<KeyboardShortCutItem> shortcuts, IEnumerable<KeyboardShortCutItem> defaultShortcuts)
		{
			ValidationHelper.ValidateNonNullArgument(shortcuts, nameof(shortcuts));
			foreach (var item in defaultShortcuts ?? Enumerable.Empty<KeyboardShortCutItem>())
			{
				if (item != null && !shortcuts.Contains(item))
				{
					shortcuts.Add(item);
				}
			}
		}
	}
}
