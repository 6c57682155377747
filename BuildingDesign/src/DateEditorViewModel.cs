/*
 * A dialog view model over a DateTime model with a single "SetToday" command, labelled from the
 * Today resource, which sets the model to the current date with the time at midnight.
 */
using LorsaRa.Common.MVVM;
using System;

namespace BuildingDesign
{
    public class DateEditorViewModel : SimpleViewModelBase<DateTime>
    {
        public DateEditorViewModel()
        {
            base.NavigationConfiguration.NavigationType = NavigationType.Dialog;
        }

        protected override void InitCommands()
        {
            base.Commands.Add(OnSetToday, null, "SetToday", Properties.Resources.Today, null);
        }

        private void OnSetToday()
        {
            base.Model = DateTime.Today;
        }
    }
}
