/*
 * Backs a window that asks for a distance in meters, held in the double Model, along with a flag
 * for using general objects whose editability a caller can switch off. The static constructor
 * describes Model for the property UI: meters, one decimal place, 0.25 per step and a
 * greater-than-zero validation rule.
 */
using System.Windows.Controls;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.WPF;
using BuildingDesign;
using static LorsaRa.Common.Qualities.SI.Base;

namespace BuildingDesign.EvaluatedPointsGroups
{
    public class DistanceViewModel : WindowViewModelBase<double>
    {
        public static readonly IProperty ModelProperty;
        public static readonly IProperty UseGeneralObjectsProperty;

        private bool _useGeneralObjects;
        /// <summary>
        /// Starts true, so the UseGeneralObjects option stays editable unless a caller sets this to
        /// false.
        /// </summary>
        private bool _canChangeUseGeneralObjects = true;

        static DistanceViewModel()
        {
            ModelProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<DistanceViewModel>(
                nameof(Model), true, false,
                new ResourceValue<string>("Distance"));

            LorsaRa.Common.Metadata.Quality[ModelProperty.Metadata] = Meter;
            LorsaRa.Common.Metadata.NumberFormat[ModelProperty.Metadata] = "F1";
            LorsaRa.Common.Metadata.StepChange[ModelProperty.Metadata] = 0.25;
            LorsaRa.Common.WPF.Metadata.ValidationRule[ModelProperty.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;

            UseGeneralObjectsProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<DistanceViewModel>(
                nameof(UseGeneralObjects), true, false,
                new ResourceValue<string>(nameof(UseGeneralObjects)));
        }

        public bool UseGeneralObjects
        {
            get => _useGeneralObjects;
            set => SetValue(nameof(UseGeneralObjects), _useGeneralObjects != value, value, ref _useGeneralObjects);
        }

        public bool CanChangeUseGeneralObjects
        {
            get => _canChangeUseGeneralObjects;
            set => SetValue(nameof(CanChangeUseGeneralObjects), _canChangeUseGeneralObjects != value, value, ref _canChangeUseGeneralObjects);
        }

        protected override void InitCommands()
        {
            Commands.AddOKCommand(OnOk, OnCanOk);
            Commands.AddCancelCommand(OnCancel);
        }

        private void OnCancel()
        {
            // Cancel and OK differ only in the flag passed to NavigateBack.
            NavigateBack(false);
        }

        private bool OnCanOk()
        {
            // OK is enabled for any non-negative Model, so 0 enables it and -0.25 disables it.
            return Model >= 0;
        }

        private void OnOk()
        {
            NavigateBack(true);
        }
    }
}
