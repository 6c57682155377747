/*
 * Opens the lining editor on a copy of the configuration list and, when the editor returns true,
 * writes the result back. Built-in entries are left out of the editor and placed again in front of
 * the edited ones. The editor is cleared afterwards whatever the result.
 */
using System.Collections.Generic;
using System.Linq;

using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;

namespace BuildingDesign.Opening
{
    public class LiningConfigurationSelectorViewModel : SimpleViewModelBase<LiningInclination>
    {
        public LiningConfigurationSelectorViewModel(IList<LiningInclination> availableConfigurations,
            LiningInclination configuration) : base(configuration)
        {
            AvailableConfigurations = availableConfigurations;

            NavigationConfiguration.NavigationType = NavigationType.ReplaceDialog;
        }

        public IList<LiningInclination> AvailableConfigurations { get; private set; }

        protected override void InitCommands()
        {
            Commands.AddEditCommand(OnEdit,
                OnCanEdit);
        }

        private bool OnCanEdit()
        {
            return true;
        }

        private void OnEdit()
        {
            List<LiningInclination> inclinations = AvailableConfigurations == null
                ? new List<LiningInclination>()
                : new List<LiningInclination>(AvailableConfigurations);

            // Entries with null angles or with -1 or -2 among their angles are the built-in
            // options created by LiningInclination, and they are kept out of the editor.
            LiningInclination[] defaultInclinations = inclinations.Where(lining => (lining.Angles == null)
                    || lining.Angles.Any(a => (a == -1) || (a == -2))).ToArray();

            inclinations.Remove(defaultInclinations);

            LiningInclination current = Model;

            // If the current model is one of the built-in entries or is not in the list, the
            // editor starts on the first editable entry, or on null when there is none.
            if (!inclinations.Contains(Model))
            {
                current = inclinations.FirstOrDefault();
            }

            LiningConfigurationEditorViewModel liningConfigurationEditorViewModel =
                new LiningConfigurationEditorViewModel(inclinations,
                    current);

            bool? result = NavigationService.Current.NavigateTo(liningConfigurationEditorViewModel,
                false);

            // The list is a copy, so additions and removals reach AvailableConfigurations only
            // here; the inclination objects themselves are shared with the editor.
            if (result == true)
            {
                AvailableConfigurations.SetFrom(defaultInclinations.Concat(liningConfigurationEditorViewModel.AvailableInclinations)
                    .ToList());

                Model = liningConfigurationEditorViewModel.Model;
            }

            liningConfigurationEditorViewModel.Clear();
        }
    }
}
