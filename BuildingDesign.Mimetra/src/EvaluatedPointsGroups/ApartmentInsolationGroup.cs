/*
 * A scene-node group that holds evaluated points together with one observed value. It is created
 * with an InsolationArea and saved with that value. The Activator rebuilds the group from saved
 * data. The private constructor checks the value and registers it for sub-change events, and
 * OnSubChanged turns those events into a property change on the group. DoRegenerate is empty, so
 * the group's points are whatever EvaluatedPoint children it already holds.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues;
using BuildingDesign.Mimetra.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using System.Linq;

namespace BuildingDesign.Mimetra.EvaluatedPointsGroups
{
    public class ApartmentInsolationGroup : SceneNodeFactory<Vector3>, IEvaluatedPointsGroup
    {
        #region -class Activator

        public new class Activator : SceneNodeFactory<Vector3>.Activator
        {
            #region implemented abstract members of Activator

            public override object CreateObject(IDeserializationData data)
            {
                // Reads the saved ObservedValue as an InsolationArea, with null as the default, so
                // a missing value reaches the constructor's non-null check.
                return new ApartmentInsolationGroup(data.GetPropertyValue<InsolationArea>(nameof(ObservedValue), null));
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// OnSubChanged compares this field by reference to tell changes of the value apart from
        /// other sub-changes.
        /// </summary>
        private IEvaluatedPointValue _observedValue;

        #region construction

        static ApartmentInsolationGroup()
        {
            LorsaRa.Common.Metadata.IsEnabled.SetValue(TemplateProperty.Metadata, false, typeof(GridEvaluatedPointsGroupInRoom));
            LorsaRa.Common.Metadata.Name.SetValue(TransformationProperty.Metadata, BuildingDesign.Properties.Resources.NodeFactoryRotation, typeof(GridEvaluatedPointsGroupInRoom));
            ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(TransformationProperty.Metadata, LorsaRa.Modelling.Properties.Resources.Group_GridNodeFactoryProperties, typeof(GridEvaluatedPointsGroupInRoom));
        }

        private ApartmentInsolationGroup()
        {
        }
        private ApartmentInsolationGroup(InsolationArea observedValue)
        {
            ValidationHelper.ValidateNonNullArgument(observedValue, "observedValue");
            _observedValue = observedValue;
            // This registration routes the value's change events to OnSubChanged. Without it,
            // edits inside the value would not raise a property change on the group.
            RegisterSubChange(true, _observedValue, nameof(ObservedValue));
        }

        #endregion

        #region implimented abstract members of SceneNodeFactory<Vector3,MatrixDN,double>

        public IEnumerable<LorsaRa.Common.PropertyDefinitions.IProperty> ReportProperties
        {
            get
            {
                // Appends the observed value's own report properties to the group's available
                // properties. Each one is wrapped as a sub-property of the ObservedValue property.
                return AvailableProperties.Concat(ObservedValue.ReportProperties.Select(p => BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty.SubProperty(p)));
            }
        }

        #endregion

        #region implimentation of IEvaluatedPointGroup

        public IEnumerable<EvaluatedPoint> EvaluatedPoints
        {
            get { return Children.OfType<EvaluatedPoint>(); }
        }

        public IEvaluatedPointValue ObservedValue
        {
            get
            {
                return _observedValue;
            }
            set
            {
                ValidationHelper.ValidateNonNullArgument(value, "ObservedValue");
                // Values that are not Mimetra Insolation are ignored without an error, so the
                // property keeps its old value.
                if (value is BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues.Insolation)
                    SetValue<IEvaluatedPointValue>(nameof(ObservedValue), _observedValue != value, value, ref _observedValue, true);
            }
        }

        #endregion
        
        public override IEnumerable<LorsaRa.Common.PropertyDefinitions.IProperty> AvailableProperties
        {
            get
            {
                // Exposes ObservedValue as one extra property on top of the base list.
                return base.AvailableProperties.Concat(new IProperty[] { BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty });
            }
        }

        #region interface

        /// <summary>
        /// Builds a group with a freshly initialized InsolationArea, tags it with the
        /// EvaluatedPointsGroup semantic, and places it on the given layer.
        /// </summary>
        public static ApartmentInsolationGroup CreateInitialized(ISceneNodeLayer layer)
        {
            var group = new ApartmentInsolationGroup(InsolationArea.CreateInitialized());
            group.SetSemantic("EvaluatedPointsGroup");
            group.Layer = layer;
            return group;
        }

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);
            // Written as an optional attribute under the same name that the Activator reads back.
            data.Add(ObservedValue, nameof(ObservedValue), SerializationType.AttributeOptional);
        }
        #endregion

        /// <summary>
        /// Empty, so regeneration creates no points for this group.
        /// </summary>
        protected override void DoRegenerate()
        { }

        protected override void DoOnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.DoOnPropertyChanged(e);
            // Runs the base handling first, then the shared evaluated-point handler.
            BuildingDesign.EvaluatedPoints.Helper.DoOnPropertyChanged(this, e);
        }

        protected override object DoClone(object context)
        {
            var group = base.DoClone(context) as ApartmentInsolationGroup;
            // The clone takes the result of CloneOrDefault and registers it itself. Without that
            // registration, changes to the clone's value would not reach the clone's OnSubChanged.
            group._observedValue = ObservedValue.CloneOrDefault(null);
            group.RegisterSubChange(true, group._observedValue, nameof(ObservedValue));

            return group;
        }

        protected override void OnSubChanged(object sender, EventArgs e, object data)
        {
            base.OnSubChanged(sender, e, data);
            if (sender == _observedValue)
            {
                // Every change inside the observed value is reported as a change of
                // ObservedValue.Material, with null as the second argument.
                this.OnPropertyChanged($"{nameof(ObservedValue)}.Material", null);
            }
        }
    }
}
