/*
 * Holds the input of a modal dialog for a luminaire group: its multilingual name as the model and
 * a parent group picked from a given list. The constructor replaces a null name with an empty one
 * and a null list with an empty array, and OK stays disabled until the name's current text is not
 * blank.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Data;
using LorsaRa.UI.WPF.MVVM;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// Asks for the name (<see cref="SimpleViewModelBase{T}.Model"/>) and the parent of a new or
	/// renamed luminaire group; the parent is one of <see cref="AvailableGroups"/>.
	/// </summary>
	public class NewLuminaireGroupViewModel : WindowViewModelBase<MultiCulture<string>>
	{
		public static readonly IProperty ParentGroupIProperty
			= LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<NewLuminaireGroupViewModel>(nameof(ParentGroup), true, false, new ResourceValue<string>("ParentGroup"));

		private Group _parentGroup;

		public NewLuminaireGroupViewModel(MultiCulture<string> name, Group parentGroup, Group[] availableGroups)
		{
			Model = name ?? new MultiCulture<string>(string.Empty);
			AvailableGroups = availableGroups ?? new Group[0];
			_parentGroup = parentGroup;
			NavigationConfiguration.NavigationType = NavigationType.Modal;
		}

		public IReadOnlyList<Group> AvailableGroups { get; }

		public Group ParentGroup
		{
			get => _parentGroup;
			// A change is raised only when a different object is set, so an equal but distinct
			// group instance still counts as a change.
			set => SetValue(nameof(ParentGroup), !ReferenceEquals(_parentGroup, value), value, ref _parentGroup);
		}

		/// <summary>
		/// Returns a fresh array on each read, holding the single property descriptor for
		/// ParentGroup.
		/// </summary>
		public IProperty[] Properties => new[] { ParentGroupIProperty };

		protected override void InitCommands()
		{
			LorsaRa.Common.MVVM.Helper.AddCancelCommand(Commands, () => NavigateBack(false));
			LorsaRa.Common.MVVM.Helper.AddOKCommand(Commands, () => NavigateBack(true), () => !string.IsNullOrWhiteSpace(Model?.CurrentOrDefault()));
		}
	}
}
