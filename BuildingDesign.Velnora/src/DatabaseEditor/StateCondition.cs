/*
 * Filter condition over editor items that matches on the chosen StateOptions value: a stored item
 * state, the item's validation result, or everything. The nested converter turns a StateOptions
 * value into a localized label for display. State is serialized after the base data, and both the
 * nested Activator and DoClone restore it. With All, the condition accepts every item.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Conditions;
using LorsaRa.Common.XML;
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace BuildingDesign.Velnora.DatabaseEditor;

public class StateCondition : Condition<object>
{
    public class StateToTextConverter : IValueConverter
    {
        public static StateToTextConverter Instance = new StateToTextConverter();

        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values that are not StateOptions, such as null, are returned unchanged, as are enum
            // values without a case below.
            if (value is not StateOptions state)
                return value;

            switch (state)
            {
                case StateOptions.New:
                    return Properties.Resources.LuminaireState_New;
                case StateOptions.Removed:
                    return Properties.Resources.LuminaireState_Removed;
                case StateOptions.Replaced:
                    return Properties.Resources.LuminaireState_Replaced;
                case StateOptions.Changed:
                    return Properties.Resources.LuminaireState_Changed;
                case StateOptions.Invalid:
                    return Properties.Resources.InvalidItems;
                case StateOptions.Valid:
                    return Properties.Resources.ValidItems;
                case StateOptions.All:
                    return Properties.Resources.AllItems;

                default:
                    return value;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the one-way conversion to text is supported.
            throw new NotSupportedException();
        }

        #endregion Implementation of IValueConverter
    }

    private StateOptions _state;

    /// <summary>
    /// Array of all state options.
    /// </summary>
    public static StateOptions[] AllOptions = Enum.GetValues(typeof(StateOptions)).OfType<StateOptions>().ToArray();

    /// <summary>
    /// Condition state.
    /// </summary>
    public StateOptions State
    {
        get => _state;
        set => SetValue(propertyName: nameof(State), newValue: value, oldValue: ref _state);
    }

    /// <summary>
    /// Condition instance.
    /// </summary>
    public ICondition? Condition => this;

    /// <inheritdoc />
    public override bool IsAlwaysSatisfied()
    {
        // Agrees with IsSatisfied, which returns true for every item when State is All.
        return State == StateOptions.All;
    }

    /// <inheritdoc />
    public override bool IsSatisfied(object item)
    {
        switch (State)
        {
            case StateOptions.New:
                // The State type is qualified by namespace here because, inside this class, the
                // name State refers to the property.
                return (item as DynamicProperties).Value<State>(Helper.ItemStateProperty) == DatabaseEditor.State.New;
            case StateOptions.Removed:
                return (item as DynamicProperties).Value<State>(Helper.ItemStateProperty) == DatabaseEditor.State.Removed;
            case StateOptions.Replaced:
                return (item as DynamicProperties).Value<State>(Helper.ItemStateProperty) == DatabaseEditor.State.Replaced;
            case StateOptions.Changed:
                return (item as DynamicProperties).Value<State>(Helper.ItemStateProperty) == DatabaseEditor.State.Changed;
            case StateOptions.Invalid:
                // An item counts as invalid when its validation state text is non-empty, such as a
                // stored validation message. Valid is the exact complement, matching null or empty
                // text.
                return !string.IsNullOrEmpty((item as DynamicProperties).Value<string>(Helper.ValidationStateProperty));
            case StateOptions.Valid:
                return string.IsNullOrEmpty((item as DynamicProperties).Value<string>(Helper.ValidationStateProperty));
            case StateOptions.All:
                return true;
            default:
                return true;
        }
    }

    /// <inheritdoc />
    public override void Serialize(ISerializationData data)
    {
        base.Serialize(data);
        data.Add(State, nameof(State), SerializationType.Value);
    }

    /// <inheritdoc />
    public override void Clear()
    {
        // Resetting to All leaves a condition that accepts every item.
        State = StateOptions.All;
    }

    /// <inheritdoc />
    protected override object DoClone(object context)
    {
        // Copies the field directly, bypassing the SetValue call in the State setter.
        return new StateCondition { _state = _state };
    }

    public class Activator : Condition<object>.Activator
    {
        /// <inheritdoc />
        public override object CreateObject(IDeserializationData data)
        {
            // A missing State property falls back to All, so such data yields a condition that
            // filters nothing.
            return new StateCondition { _state = data.GetPropertyValue(nameof(State), StateOptions.All) };
        }
    }
}
