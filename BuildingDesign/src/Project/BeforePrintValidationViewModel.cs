/*
 * Dialog model holding a list of strings. It lets the user print, cancel, or open the computation
 * overview. NavigateBack receives true only from the Print command. That command is enabled only
 * when canPrint was true at construction, and the flag never changes afterwards.
 */
namespace BuildingDesign.Project {
    using LorsaRa.Common;
    using LorsaRa.Common.MVVM;
    using LorsaRa.UI.WPF.Properties;
    using System.Collections.Generic;

    public class BeforePrintValidationViewModel : WindowViewModelBase<List<string>> {
        private ProjectViewModel _projectViewModel;

        private bool _canPrint;

        public BeforePrintValidationViewModel(ProjectViewModel projectViewModel, bool canPrint) {
            ValidationHelper.ValidateNonNullArgument(projectViewModel, "projectViewModel");

            WindowTitle = ApplicationInfo.Instance?.Name;
            WindowIcon = "Print";

            _projectViewModel = projectViewModel;
            _canPrint = canPrint;
        }

        public override void Clear() {
            base.Clear();
            _projectViewModel = null;
        }

        protected override void InitCommands() {
            LorsaRa.Common.MVVM.Helper.AddCancelCommand(Commands, OnCancel);
            Commands.Add(OnPrint, OnCanPrint, "Print", Resources.ReportPrint_PrintCommand);
            Commands.Add(OnShowComputationOverview, null, "ShowComputationOverview", BuildingDesign.Properties.Resources.ShowComputationOverview);
        }

        private bool OnCanPrint() {
            return _canPrint;
        }

        private void OnPrint() {
            NavigateBack(true);
            Clear();
        }

        private void OnCancel() {
            NavigateBack(false);
            Clear();
        }

        private void OnShowComputationOverview() {
            NavigateBack(false);
            // This call must run before Clear, which sets _projectViewModel to null. The dialog is
            // left first with false, the same result as Cancel.
            _projectViewModel.ExecuteCommand("ShowComputationOverview", null);
            Clear();
        }
    }
}
