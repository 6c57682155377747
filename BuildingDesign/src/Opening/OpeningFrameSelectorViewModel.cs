/*
 * Shows the selected opening frame in a pop-up and opens the frame editor on demand, taking back
 * the edited list and selection only when the editor closes with a true result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Modelling;
using BuildingDesign.Properties;

namespace BuildingDesign.Opening
{
    public class OpeningFrameSelectorViewModel : SimpleViewModelBase<OpeningFrame>
    {
        public OpeningFrameSelectorViewModel(IList<OpeningFrame> availableConfigurations, OpeningFrame openingFrame) : base(openingFrame)
        {
            AvailableConfigurations = availableConfigurations;
            NavigationConfiguration.NavigationType = NavigationType.PopUp;
        }

        public IList<OpeningFrame> AvailableConfigurations
        {
            get;
            private set;
        }
        
        protected override void InitCommands()
        {
            Commands.AddEditCommand(OnEdit, OnCanEdit);
        }

        private bool OnCanEdit()
        {
            return true;
        }

        private void OnEdit()
        {
            // The editor gets a copy of the list, or an empty list when there is none, so its
            // changes stay separate until they are confirmed below.
            var viewModel = new OpeningFrameEditorViewModel(AvailableConfigurations == null ? new List<OpeningFrame>() : AvailableConfigurations.ToList(), Model);
            if (NavigationService.Current.NavigateTo(viewModel, false).GetValueOrDefault())
            {
                AvailableConfigurations.SetFrom(viewModel.AvailableFrames);
                Model = viewModel.Model;
            }

            // Runs whether or not the edit was confirmed, after any results have been read from
            // the editor.
            viewModel.Clear();
        }
    }
}
