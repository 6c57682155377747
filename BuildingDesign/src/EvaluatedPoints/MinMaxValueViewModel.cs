/*
 * Dialog view model holding a single integer, 3 by default, that must be at least 1 and is kept
 * between sessions as the user setting "Model". OK is enabled only while the validator passes and
 * navigates back with true; Cancel navigates back with false. Clear stores the settings before the
 * base clears the view model.
 */
using System.Collections.Generic;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.MVVM.Validation;
using LorsaRa.Common.UserSettings;

namespace BuildingDesign.EvaluatedPoints
{
    public class MinMaxValueViewModel : WindowViewModelBase<int>, IHaveUserSettings
    {
        public MinMaxValueViewModel()
            : base(3)
        {
            // Settings are loaded first, so ValidateAllProperties checks whatever value loading
            // left in Model.
            this.LoadUserSettings();
            this.Validator = new ViewModelValidator(this);
            this.Validator.PropertyValidators["Model"] = new RangeValidationRule<int>(1, int.MaxValue);
            this.Validator.ValidateAllProperties();
        }

        static MinMaxValueViewModel()
        {
            LorsaRa.Common.Metadata.StepChange[MinMaxValueViewModel.ModelProperty.Metadata] = 1d;
        }

        public ViewModelValidator Validator { get; }

        public string Id
        {
            get { return "MinMaxEvaluatedPointValue"; }
        }

        public void GetUserSettings(List<IUserSettings> userSettings)
        {
            userSettings.Add(LorsaRa.Common.UserSettings.Helper.ToValueUserSettings(this.Model, "Model"));
        }

        public void ProcessUserSettings(IEnumerable<IUserSettings> userSettings)
        {
            // Falls back to 3 when no Model setting is stored, matching the constructor default.
            this.Model = LorsaRa.Common.UserSettings.Helper.GetSettingsValue(userSettings, "Model", 3);
        }

        public override void Clear()
        {
            this.StoreSettings();
            base.Clear();
        }

        protected override void InitCommands()
        {
            LorsaRa.Common.MVVM.Helper.AddOKCommand(this.Commands, OnOK, OnCanOK);
            LorsaRa.Common.MVVM.Helper.AddCancelCommand(this.Commands, OnCancel, null);
        }

        private bool OnCanOK()
        {
            return Validator.IsValid();
        }

        private void OnCancel()
        {
            this.NavigateBack(false);
        }

        private void OnOK()
        {
            this.NavigateBack(true);
        }
    }
}
