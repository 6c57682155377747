/*
 * Backs a dialog for defining a custom computation mode with a name, a shortcut and a default
 * value. The static constructor builds one property descriptor per value and attaches metadata to
 * each, and AvailableProperties exposes those descriptors to property-driven UI. Setters route
 * through SetValue with a changed flag. The OK command stays disabled until the values pass
 * OnCanOK, and OK and Cancel both close through NavigateBack, differing only in the flag they
 * pass.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.MVVM.Validation;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities.SI;
using LorsaRa.Common.Collections;
using BuildingDesign.Properties;
using LorsaRa.Common.MVVM;

namespace BuildingDesign.Computations
{
    public class ComputationModeViewModel : WindowViewModelBase<object>, IHaveAvailableProperties
    {
        public static readonly IProperty NameIProperty;
        public static readonly IProperty ShortcutIProperty;
        public static readonly IProperty DefaultValueIProperty;

        private string _name;
        private string _shortcut;
        private double _defaultValue;

        /// <summary>
        /// Runs once before any instance exists, so the descriptors and their metadata are in place
        /// before a setter reads a descriptor's Name.
        /// </summary>
        static ComputationModeViewModel()
        {
            NameIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ComputationModeViewModel>(nameof(Name), true, false, new ResourceValue<string>(nameof(Name)),
                null);
            LorsaRa.Common.Metadata.ValueValidator[NameIProperty.Metadata] = StringValidator.NonEmptyStringValidation;

            ShortcutIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ComputationModeViewModel>(nameof(Shortcut), true, false, new ResourceValue<string>(nameof(Shortcut)),
                null);
            LorsaRa.Common.Metadata.ValueValidator[ShortcutIProperty.Metadata] = StringValidator.NonEmptyStringValidation;

            DefaultValueIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ComputationModeViewModel>(nameof(DefaultValue), true, false,
                    new ResourceValue<string>(nameof(DefaultValue)), null);
            // The step of 5, the Effectivity quality and the ZeroToHundertValidationRule are
            // attached only to DefaultValue, while Name and Shortcut get only the non-empty-string
            // validator.
            LorsaRa.Common.Metadata.StepChange[DefaultValueIProperty.Metadata] = (double) 5;
            LorsaRa.Common.Metadata.Quality[DefaultValueIProperty.Metadata] = Derived.Effectivity;
            LorsaRa.Common.WPF.Metadata.ValidationRule[DefaultValueIProperty.Metadata] = BuildingDesign.Helper.ZeroToHundertValidationRule;
        }

        public ComputationModeViewModel()
        {
            WindowTitle = Resources.AddCustomMode;
            WindowIcon = "ComputationMode";
        }

        public string Name
        {
            get { return _name; }
            // The second argument is the change flag, computed with ordinal string comparison, so
            // changing "a" to "A" counts as a change.
            set { SetValue(NameIProperty.Name, _name != value, value, ref _name, false); }
        }

        public string Shortcut
        {
            get { return _shortcut; }
            set { SetValue(ShortcutIProperty.Name, _shortcut != value, value, ref _shortcut, false); }
        }

        public double DefaultValue
        {
            get { return _defaultValue; }
            set { SetValue(DefaultValueIProperty.Name, _defaultValue != value, value, ref _defaultValue, true); }
        }

        public IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                yield return NameIProperty;
                yield return ShortcutIProperty;
                yield return DefaultValueIProperty;
            }
        }

        protected override void InitCommands()
        {
#pragma warning disable VSTHRD101
            LorsaRa.Common.MVVM.Helper.AddOKCommand(Commands, OnOK, OnCanOK);
            LorsaRa.Common.MVVM.Helper.AddCancelCommand(Commands, OnCancel, null);
#pragma warning restore VSTHRD101
        }

        /// <summary>
        /// Example: Name "Daylight", Shortcut "" and DefaultValue 10 give false because Shortcut is
        /// empty; with Shortcut "D" the result is true, and a DefaultValue below 0, such as -1,
        /// gives false.
        /// </summary>
        private bool OnCanOK()
        {
            return !String.IsNullOrEmpty(Name) && !String.IsNullOrEmpty(Shortcut) && DefaultValue >= 0;
        }

        private void OnOK()
        {
            NavigateBack(true);
        }

        private void OnCancel()
        {
            NavigateBack(false);
        }
    
    }
}
