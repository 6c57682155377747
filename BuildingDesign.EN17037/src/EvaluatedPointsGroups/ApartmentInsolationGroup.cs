/*
 * An evaluated-points group whose observed value is restricted to InsolatedRooms. It never builds
 * points, because DoRegenerate is empty, so its points are whatever EvaluatedPoint children it
 * holds. The observed value is registered as a sub-change source, so edits inside it raise a
 * property change on the group. Serialization writes the value as a child, and the Activator reads
 * it back through the validating constructor. Cloning copies the value and registers the copy on
 * the clone.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Modelling.Properties;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using System.Collections.Generic;
using System.ComponentModel;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using System.Linq;
using ModellingProps = LorsaRa.Modelling.Properties.Resources;
using BuildingDesign.EN17037.EvaluatedPoints.ObservedValues;
using BuildingDesign.Insolation.EvaluatedPoints;
using BuildingDesign.Insolation.EvaluatedPoints.ObservedValues;
using Props = BuildingDesign.Properties.Resources;
using GroupsHelper = BuildingDesign.EvaluatedPointsGroups.Helper;
using PointsHelper = BuildingDesign.EvaluatedPoints.Helper;
using CommonHelper = LorsaRa.Common.Helper;
using PropertyHelper = LorsaRa.Common.PropertyDefinitions.Helper;

namespace BuildingDesign.EN17037.EvaluatedPointsGroups
{
  public class ApartmentInsolationGroup : SceneNodeFactory<Vector3>, IEvaluatedPointsGroup
  {
    static ApartmentInsolationGroup()
    {
      // Hides the template property and turns the transformation property into a rotation setting
      // in the grid factory group. Both changes are keyed on GridEvaluatedPointsGroupInRoom.
      Metadata.IsEnabled.SetValue(TemplateProperty.Metadata, false, typeof(GridEvaluatedPointsGroupInRoom));
      Metadata.Name.SetValue(TransformationProperty.Metadata, Props.NodeFactoryRotation, typeof(GridEvaluatedPointsGroupInRoom));
      ((IMetadataKey<string, object>)Metadata.Group).SetValue(TransformationProperty.Metadata, ModellingProps.Group_GridNodeFactoryProperties, typeof(GridEvaluatedPointsGroupInRoom));
    }

    /// <summary>
    /// Leaves _observedValue unset and registers no sub-change source.
    /// </summary>
    private ApartmentInsolationGroup()
    {
    }

    /// <summary>
    /// Rejects a null value and subscribes to the value's changes, which OnSubChanged relies on.
    /// </summary>
    private ApartmentInsolationGroup(InsolatedRooms observedValue)
    {
      ValidationHelper.ValidateNonNullArgument(observedValue, nameof(observedValue));
      _observedValue = observedValue;
      RegisterSubChange(true, _observedValue, nameof(ObservedValue));
    }

    public new class Activator : SceneNodeFactory<Vector3>.Activator
    {
      /// <summary>
      /// A missing ObservedValue entry yields null, which the constructor's null check then
      /// receives.
      /// </summary>
      public override object CreateObject(IDeserializationData data) =>
        new ApartmentInsolationGroup(data.GetPropertyValue<InsolatedRooms>(nameof(ObservedValue), null));
    }

    /// <summary>
    /// Adds the observed value's report properties, each wrapped as a sub-property of
    /// ObservedValueProperty, after the group's own properties.
    /// </summary>
    public IEnumerable<IProperty> ReportProperties =>
      AvailableProperties.Concat(ObservedValue.ReportProperties.Select(p => PropertyHelper.SubProperty(GroupsHelper.ObservedValueProperty, p, null)));

    public IEnumerable<EvaluatedPoint> EvaluatedPoints => Children.OfType<EvaluatedPoint>();

    private IEvaluatedPointValue _observedValue;

    public IEvaluatedPointValue ObservedValue
    {
      get => _observedValue;
      set
      {
        ValidationHelper.ValidateNonNullArgument(value, nameof(ObservedValue));
        // Non-null values of any other type are ignored without error. A change is reported only
        // when a different instance is assigned.
        if (value is InsolatedRooms)
          SetValue(nameof(ObservedValue), !ReferenceEquals(value, _observedValue), value,
            ref _observedValue);
      }
    }

    public override IEnumerable<IProperty> AvailableProperties =>
      base.AvailableProperties.Concat(GroupsHelper.ObservedValueProperty);

    public static ApartmentInsolationGroup CreateInitialized(ISceneNodeLayer layer)
    {
      var result = new ApartmentInsolationGroup(InsolatedRooms.CreateInitialized());
      result.SetSemantic("EvaluatedPointsGroup");
      result.Layer = layer;
      return result;
    }

    public override void Serialize(ISerializationData data)
    {
      base.Serialize(data);
      data.Add(ObservedValue, nameof(ObservedValue), SerializationType.Child);
    }

    /// <summary>
    /// Intentionally generates nothing, so existing children are left as they are.
    /// </summary>
    protected override void DoRegenerate()
    {
    }

    protected override void DoOnPropertyChanged(PropertyChangedEventArgs e)
    {
      base.DoOnPropertyChanged(e);
      PointsHelper.DoOnPropertyChanged(this, e);
    }

    protected override object DoClone(object context)
    {
      var result = base.DoClone(context) as ApartmentInsolationGroup;
      // The clone needs its own copy, registered on itself, so it listens to its own value rather
      // than the original's.
      result._observedValue = CommonHelper.CloneOrDefault(ObservedValue, null);
      result.RegisterSubChange(true, result._observedValue, nameof(ObservedValue));
      return result;
    }

    protected override void OnSubChanged(object sender, System.EventArgs e, object data)
    {
      base.OnSubChanged(sender, e, data);
      // Only changes from the current observed value produce the "ObservedValue.Material"
      // notification.
      if (ReferenceEquals(sender, _observedValue))
        OnPropertyChanged("ObservedValue.Material", null, null);
    }
  }
}
