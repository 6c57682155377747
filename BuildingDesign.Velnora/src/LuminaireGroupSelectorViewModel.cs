/*
 * Lets the user pick a luminaire group and, if command creation is enabled, add or rename groups.
 * AvailableGroups is a flat list shared with the caller. New groups are inserted right after their
 * parent so the list reads like a tree, and the margin converter indents each group by its depth.
 * Both commands open a new-group dialog, act only when it returns true, and clear the dialog in
 * every case.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Conditions;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.UserSettings;
using LorsaRa.Data;
using System;
using System.Linq;

namespace BuildingDesign.Velnora
{
	public class LuminaireGroupSelectorViewModel : SimpleViewModelBase<Group>
	{
		private NotifyChangeList<Group> _availableGroups;
		private bool _initCommands;
		/// <summary>
		/// When set, newly created groups are marked as user defined.
		/// </summary>
		private bool _setNewGroupAsUserDefined;

		public LuminaireGroupSelectorViewModel(Group group, bool initCommands, bool setNewGroupAsUserDefined, NotifyChangeList<Group> availableGroups) : base(group)
		{
			_initCommands = initCommands;
			_setNewGroupAsUserDefined = setNewGroupAsUserDefined;
			_availableGroups = availableGroups;
		}

		public NotifyChangeList<Group> AvailableGroups => _availableGroups;

		protected override void InitCommands()
		{
			// Without this flag no commands are registered, so the view only selects.
			if (!_initCommands)
				return;

			LorsaRa.Common.MVVM.Helper.AddAddCommand(Commands, OnAdd);
			LorsaRa.Common.MVVM.Helper.AddEditCommand<Group>(Commands, OnEdit, OnCanEdit);
		}

		private bool OnCanEdit(Group group)
		{
			// General luminaire groups cannot be edited.
			return group != null && !group.Value<bool>(Helper.IsGeneralLuminaireGroupProperty);
		}

		private void OnEdit(Group group)
		{
			var newLuminaireGroupViewModel = new NewLuminaireGroupViewModel(group.Name as MultiCulture<string>, group.Parent, AvailableGroups?.Except(Model).ToArray());
			if (NavigationService.Current.NavigateTo(newLuminaireGroupViewModel, false) == true)
			{
				// Name and parent are written back only when the dialog confirms with true.
				group.Name = newLuminaireGroupViewModel.Model;
				group.SetParent(newLuminaireGroupViewModel.ParentGroup);
			}

			newLuminaireGroupViewModel.Clear();
		}

		private void OnAdd()
		{
			Group group = null;
			// The first available group is preselected as parent in the dialog.
			if (AvailableGroups != null)
				group = AvailableGroups.FirstOrDefault();

			NewLuminaireGroupViewModel newLuminaireGroupViewModel = new NewLuminaireGroupViewModel(null, group, AvailableGroups?.ToArray() ?? Array.Empty<Group>());
				
			if (NavigationService.Current.NavigateTo(newLuminaireGroupViewModel, false) == true)
			{
				var groupName = newLuminaireGroupViewModel.Model.CurrentOrDefault();
				if (newLuminaireGroupViewModel.ParentGroup != null)
				{
					// A child of the chosen parent whose current name equals the entered name is
					// reused instead of adding a duplicate.
					var newGroup = newLuminaireGroupViewModel.ParentGroup.Children?.FirstOrDefault(g => g.Name.CurrentOrDefault() == groupName);
					if (newGroup == null)
					{
						newGroup = new Group(newLuminaireGroupViewModel.Model);
						if (_setNewGroupAsUserDefined)
							newGroup.DP.SetValueFast(Helper.IsUserDefinedGroupProperty, true);
						newLuminaireGroupViewModel.ParentGroup.Children.Add(newGroup);
						if (AvailableGroups != null)
						{
							// Inserted directly after the parent; if the parent is not in the
							// list, IndexOf gives -1 and the group goes to position 0.
							var indexOfParent = AvailableGroups.IndexOf(newLuminaireGroupViewModel.ParentGroup);
							AvailableGroups.Insert(indexOfParent + 1, newGroup);
						}
					}
					Model = newGroup;
				}
				else
				{
					// Without a parent, a same-named group anywhere in the available list is
					// reused.
					var newGroup = AvailableGroups?.FirstOrDefault(g => g.Name.CurrentOrDefault() == groupName);
					if (newGroup == null)
					{
						newGroup = new Group(newLuminaireGroupViewModel.Model);
						// New top-level groups get a freshly created root group as parent, which
						// gives them a depth of one for the margin converter.
						newGroup.SetParent(Helper.CreateRootLuminaireGroup());
						if (_setNewGroupAsUserDefined)
							newGroup.DP.SetValueFast(Helper.IsUserDefinedGroupProperty, true);
						if (AvailableGroups != null)
							AvailableGroups.Add(newGroup);
					}
					Model = newGroup;
				}
			}
			newLuminaireGroupViewModel.Clear();
		}

		public class GroupToMarginConverter : System.Windows.Data.IValueConverter
		{
			public static GroupToMarginConverter Instance = new();

			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				// Non-group values get a zero margin.
				if (value is not Group group)
					return default(System.Windows.Thickness);
				// Starts at -15 so a group without a parent is not indented: a group with no
				// parent gives 0, its child 15 and a grandchild 30.
				double margin = -15;
				while (group != null)
				{
					group = group.Parent;
					margin += 15;
				}

				return new System.Windows.Thickness(margin, 0, 0, 0);
			}

			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				// Only one-way binding is supported.
				throw new NotImplementedException();
			}
		}

	}
}
