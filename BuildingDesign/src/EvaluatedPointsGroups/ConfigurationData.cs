/*
 * Holds how a group's point spacing is configured: a mode plus a padding and a step, both in
 * meters. AvailableProperties offers a different set of editable properties for each mode.
 * Changing the mode raises a change for AvailableProperties so bound editors can rebuild. The
 * static constructor attaches the meter quality and, for the numeric descriptors, a
 * greater-than-zero validation rule. Serialize writes the three values, and the nested Activator
 * rebuilds the object from them in one step.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using static LorsaRa.Common.Qualities.SI.Base;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using LorsaRa.Modelling.WPF;
using BuildingDesign.Properties;
using IO = System.IO;

namespace BuildingDesign.EvaluatedPointsGroups;

public class ConfigurationData : NotifyPropertyChange, ISerializable
{
    #region Properties

    public static readonly IProperty ConfigurationTypeProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ConfigurationData>(
        nameof(ConfigurationType), true, false,
        "Způsob nastavení".Invariant());

    public static readonly IProperty PaddingProperty
        = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ConfigurationData>(nameof(Padding), true, false,
            new ResourceValue<string>(nameof(Resources.Group_GridNodeFactoryPadding)));

    public static readonly IProperty StepProperty
        = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ConfigurationData>(nameof(Step), true, false,
            new ResourceValue<string>(nameof(LorsaRa.Modelling.Properties.Resources.Group_GridNodeFactoryStepProperties)));

    /// <summary>
    /// Binds to the same Padding value as PaddingProperty, but its label carries the Roughly
    /// suffix; ByStep mode shows padding this way.
    /// </summary>
    public static readonly IProperty Padding2Property
        = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ConfigurationData>(nameof(Padding), true, false,
            string.Format("{0} ({1})", Resources.Group_GridNodeFactoryPadding,Resources
                .Roughly).Invariant());

    /// <summary>
    /// Same Step value as StepProperty, labelled as approximate; ByPadding mode shows step this
    /// way.
    /// </summary>
    public static readonly IProperty Step2Property
        = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ConfigurationData>(nameof(Step), true, false,
            string.Format("{0} ({1})", LorsaRa.Modelling.Properties.Resources
                .Group_GridNodeFactoryStepProperties, Resources.Roughly).Invariant());

    #endregion

    #region Constructor

    /// <summary>
    /// New instances start in ByNorm mode with a step and padding of 1.0 m, which pass the
    /// greater-than-zero rule.
    /// </summary>
    public ConfigurationData()
    {
        _configurationType = ConfigurationType.ByNorm;
        _step = 1.0;
        _padding = 1.0;
    }

    /// <summary>
    /// Metadata is registered per descriptor; ConfigurationTypeProperty gets the meter quality but
    /// no validation rule.
    /// </summary>
    static ConfigurationData()
    {
        Metadata.Quality[ConfigurationTypeProperty.Metadata] = Meter;

        Metadata.Quality[PaddingProperty.Metadata] = Meter;
        LorsaRa.Common.WPF.Metadata.ValidationRule[PaddingProperty.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;

        Metadata.Quality[Padding2Property.Metadata] = Meter;
        LorsaRa.Common.WPF.Metadata.ValidationRule[Padding2Property.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;

        Metadata.Quality[StepProperty.Metadata] = Meter;
        LorsaRa.Common.WPF.Metadata.ValidationRule[StepProperty.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;

        Metadata.Quality[Step2Property.Metadata] = Meter;
        LorsaRa.Common.WPF.Metadata.ValidationRule[Step2Property.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;
    }

    #endregion

    #region Public
    public IEnumerable<IProperty> AvailableProperties
    {
        get
        {
            // ByNorm exposes only the mode. ByPadding edits padding exactly and shows step as
            // approximate, and ByStep is the reverse. A mode outside these three yields an empty
            // sequence.
            switch (ConfigurationType)
            {
                case ConfigurationType.ByNorm:
                    yield return ConfigurationTypeProperty;
                    break;
                case ConfigurationType.ByPadding:
                    yield return ConfigurationTypeProperty;
                    yield return PaddingProperty;
                    yield return Step2Property;
                    break;
                case ConfigurationType.ByStep:
                    yield return ConfigurationTypeProperty;
                    yield return Padding2Property;
                    yield return StepProperty;
                    break;
            }
        }
    }
    
    private ConfigurationType _configurationType;
    public ConfigurationType ConfigurationType
    {
        get => _configurationType;
        set => SetValue(nameof(ConfigurationType), value, ref _configurationType);
    }


    private double _padding;

    public double Padding
    {
        get => _padding;
        set => SetValue(nameof(Padding), value, ref _padding);
    }

    private double _step;

    public double Step
    {
        get => _step;
        set => SetValue(nameof(Step), value, ref _step);
    }

    #endregion

    #region ISerializable implementation

    /// <inheritdoc/>
    public void Serialize(ISerializationData data)
    {
        // The names written here are the ones the Activator reads back.
        data.AddValueType(ConfigurationType, nameof(ConfigurationType));
        data.AddValueType(Padding, nameof(Padding));
        data.AddValueType(Step, nameof(Step));
    }

    public class Activator : IObjectActivator
    {
        #region Implementation of IObjectActivator

        /// <summary>
        /// All state is set in CreateObject, so FillProperties is never needed and throws. Missing
        /// values default to ByNorm and 0.0, not the 1.0 the constructor sets. The initializer
        /// writes the fields after the constructor has run, so no change notifications are raised.
        /// </summary>
        public bool CanFillProperties => false;

        /// <inheritdoc />
        public object CreateObject(IDeserializationData data) => new ConfigurationData
        {
            _configurationType = data.GetPropertyValue(nameof(ConfigurationType), ConfigurationType.ByNorm),
            _step = data.GetPropertyValue(nameof(Step), 0.0),
            _padding = data.GetPropertyValue(nameof(Padding), 0.0)
        };

        /// <inheritdoc />
        public void FillProperties(IDeserializationData data, object item) => throw new NotSupportedException();

        #endregion
    }

    protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
    {
        base.DoOnPropertyChanged(propertyName, newValue, oldValue);
        // The available properties depend on the mode, so listeners are told to re-read
        // AvailableProperties.
        if (propertyName == nameof(ConfigurationType))
            OnPropertyChanged(nameof(AvailableProperties));
    }

    #endregion
}
