/*
 * Groups hand-placed evaluated points as child scene nodes under one observed value, which the
 * group reports and serializes. The public constructor goes through the ObservedValue setter, so
 * the value is checked for null and raised as a change. Cloning and deserialization instead assign
 * the backing field directly and then call RegisterSubChange on it. Property changes are passed to
 * a shared evaluated-points helper after the base handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Project;

namespace BuildingDesign.EvaluatedPointsGroups
{
    public class CustomEvaluatedPointsGroup : SceneNode<Vector3>, IEvaluatedPointsGroup
    {
        private IEvaluatedPointValue _observedValue;

        /// <summary>
        /// The parameterless constructor is private for the Activator, which fills in the observed
        /// value afterwards.
        /// </summary>
        private CustomEvaluatedPointsGroup()
        {
        }

        public CustomEvaluatedPointsGroup(IEvaluatedPointValue observedValue, ISceneNodeLayer sceneNodeLayer)
        {
            ObservedValue = observedValue;
            Project.Helper.SetSemanticFast(this, "EvaluatedPointsGroup");
            Layer = sceneNodeLayer;
        }

        public IEnumerable<IProperty> ReportProperties
        {
            get
            {
                // Each report property of the observed value is wrapped as a sub-property of
                // ObservedValueProperty and listed after the group's own available properties.
                return AvailableProperties.Concat(ObservedValue.ReportProperties.Select(p => LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(Helper.ObservedValueProperty, p)));
            }
        }

        public IEnumerable<EvaluatedPoint> EvaluatedPoints => Children.OfType<EvaluatedPoint>();

        public IEvaluatedPointValue ObservedValue
        {
            get => _observedValue;
            set
            {
                ValidationHelper.ValidateNonNullArgument(value, nameof(ObservedValue));
                // SetValue is told the value changed only when the new instance differs by
                // reference from the stored one.
                SetValue(nameof(ObservedValue), value != _observedValue, value, ref _observedValue);
            }
        }

        public override IEnumerable<IProperty> AvailableProperties
            => base.AvailableProperties.Concat(Helper.ObservedValueProperty, Helper.ObservedValueMaterialProperty);

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);
            data.Add(ObservedValue, nameof(ObservedValue), SerializationType.Children);
        }

        public void AddEvaluatedPoint()
        {
            EvaluatedPoint addedEvaluatedPoint = new EvaluatedPoint(Layer);
            // The new point shares the group's layer. Its default name is built from this group,
            // the EvaluatedPoint type name and the localized Point text.
            addedEvaluatedPoint.Name = Project.Helper.GetDefaultName(this, nameof(BuildingDesign.EvaluatedPoints.EvaluatedPoint), Properties.Resources.Point);
            Children.Add(addedEvaluatedPoint);
        }

        protected override void DoOnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.DoOnPropertyChanged(e);
            BuildingDesign.EvaluatedPoints.Helper.DoOnPropertyChanged(this, e);
        }

        protected override object DoClone(object context)
        {
            var clonedEvaluatedPointsGroup = base.DoClone(context) as CustomEvaluatedPointsGroup;

            // The clone gets its own copy of the observed value rather than sharing this group's
            // instance, and that copy is registered on the clone under the ObservedValue name.
            clonedEvaluatedPointsGroup._observedValue = LorsaRa.Common.Helper.CloneOrDefault(ObservedValue);
            clonedEvaluatedPointsGroup.RegisterSubChange(true, clonedEvaluatedPointsGroup._observedValue, nameof(ObservedValue));

            return clonedEvaluatedPointsGroup;
        }

        public class Activator : SceneNode<Vector3>.Activator
        {
            public override object CreateObject(IDeserializationData data)
                => new CustomEvaluatedPointsGroup();

            public override void FillProperties(IDeserializationData data, object item)
            {
                base.FillProperties(data, item);

                var evaluatedPointsGroup = item as CustomEvaluatedPointsGroup;
                // The field is set directly, so the setter's null check and change notification
                // are skipped. When the data holds no ObservedValue, null is stored.
                evaluatedPointsGroup._observedValue = data.GetPropertyValue(nameof(CustomEvaluatedPointsGroup.ObservedValue), defaultValue: (IEvaluatedPointValue)null);

                evaluatedPointsGroup.RegisterSubChange(true, evaluatedPointsGroup._observedValue, nameof(CustomEvaluatedPointsGroup.ObservedValue));
            }
        }
    }
}
