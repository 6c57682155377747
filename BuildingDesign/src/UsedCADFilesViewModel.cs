/*
 * Exposes a list of named URIs to the UI with a single Remove command that deletes the chosen
 * entry from the underlying list.
 */
using System.Collections.Generic;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Properties;

namespace BuildingDesign
{
    public class UsedCADFilesViewModel : SimpleViewModelBase<IList<NamedUri>>
    {
        public UsedCADFilesViewModel(IList<NamedUri> model)
            : base(model)
        {
            NavigationConfiguration.NavigationType = NavigationType.Single;
        }

        protected override void InitCommands()
        {
            Commands.Add<NamedUri>(OnRemove, OnCanRemove, "Remove", Resources.Remove);
        }

        private bool OnCanRemove(NamedUri namedUri)
        {
            // Remove is enabled only when an item is passed and the model list passes the
            // IsNullOrEmpty check as non-empty.
            return namedUri != null && !Model.IsNullOrEmpty();
        }

        private void OnRemove(NamedUri namedUri)
        {
            Model.Remove(namedUri);
        }
    }
}
