/*
 * Circular node layout that also acts as a group of evaluated points sharing one observed value.
 * CreateInitialized sets the semantic, the layer and an EvaluatedPoint template on that same
 * layer. Children that are EvaluatedPoint instances form the group. The observed value is written
 * as a subobject during serialization, read back by the Activator and cloned with the group, and
 * its report properties are exposed as subproperties of ObservedValueProperty.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Project;

namespace BuildingDesign.EvaluatedPointsGroups;

public class CircularEvaluatedPointsGroup : CircularNodeFactory, IEvaluatedPointsGroup
{
    #region Constructors

    // ReSharper disable once UnusedMember.Local
    private CircularEvaluatedPointsGroup() { }

    /// <summary>
    /// Used by CreateInitialized; assigning through the property rejects a null value. The
    /// parameterless constructor is left for the Activator.
    /// </summary>
    private CircularEvaluatedPointsGroup(IEvaluatedPointValue observedValue)
    {
        ObservedValue = observedValue;
    }

    #endregion

    #region Public
    /// <inheritdoc />
    public IEnumerable<IProperty> ReportProperties =>
        AvailableProperties.Concat(
            ObservedValue.ReportProperties.Select(p => LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(Helper.ObservedValueProperty, p)));

    public IEnumerable<EvaluatedPoint> EvaluatedPoints => Children.OfType<EvaluatedPoint>();

    private IEvaluatedPointValue _observedValue;

    public IEvaluatedPointValue ObservedValue
    {
        get => _observedValue;
        set
        {
            ValidationHelper.ValidateNonNullArgument(value, nameof(ObservedValue));
            // Change is judged by reference, so reassigning the same instance raises no
            // notification, while an equal but distinct instance does.
            SetValue(nameof(ObservedValue), !ReferenceEquals(value, _observedValue),
                value, ref _observedValue);
        }
    }

    /// <inheritdoc />
    public override IEnumerable<IProperty> AvailableProperties =>
        base.AvailableProperties.Concat(
            Helper.ObservedValueProperty,
            Helper.ObservedValueMaterialProperty
        );

    #endregion

    #region Factories

    public static CircularEvaluatedPointsGroup CreateInitialized(IEvaluatedPointValue observedValue,
        ISceneNodeLayer sceneNodeLayer)
    {
        var cg = new CircularEvaluatedPointsGroup(observedValue);
        cg.SetSemantic("EvaluatedPointsGroup");
        cg.Layer = sceneNodeLayer;
        cg.Template = new EvaluatedPoint(sceneNodeLayer);
        return cg;
    }

    #endregion

    /// <inheritdoc />
    public override void Serialize(ISerializationData data)
    {
        base.Serialize(data);
        data.Add(ObservedValue, nameof(ObservedValue), SerializationType.Subobject);
    }

    /// <inheritdoc />
    protected override void DoOnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        base.DoOnPropertyChanged(e);
        // Then applies the evaluated-points helper's shared handling.
        BuildingDesign.EvaluatedPoints.Helper.DoOnPropertyChanged(this, e);
    }

    /// <inheritdoc />
    protected override object DoClone(object context)
    {
        var result = base.DoClone(context) as CircularEvaluatedPointsGroup;

        // The field is set directly, bypassing the setter's null check and notification. The clone
        // gets a clone (or default) of the observed value and registers it under the ObservedValue
        // name.
        result._observedValue = LorsaRa.Common.Helper.CloneOrDefault(ObservedValue);
        result.RegisterSubChange(true, result._observedValue, nameof(ObservedValue));

        return result;
    }

    public class Activator : CircularNodeFactory.Activator
    {
        public override object CreateObject(IDeserializationData data)
        {
            return new CircularEvaluatedPointsGroup();
        }

        public override void FillProperties(IDeserializationData data, object item)
        {
            base.FillProperties(data, item);
            var lpg = (CircularEvaluatedPointsGroup)item;
            // As in DoClone, the field is written without the setter, so the null check is skipped
            // and the value is registered explicitly.
            lpg._observedValue = data.GetPropertyValue<IEvaluatedPointValue>(nameof(ObservedValue));
            lpg.RegisterSubChange(true, lpg._observedValue, nameof(ObservedValue));
        }
    }
}
