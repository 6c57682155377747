/*
 * Generates evaluated points as a grid on a surface inside a room, from an EvaluatedPoint
 * template, and ties the grid to one observed value. Instances come from CreateInitialized or from
 * the Activator during deserialization; both set the observed value field directly and register it
 * with RegisterSubChange. DeployByStandard sizes the grid steps from a standard spacing, and each
 * regeneration renumbers the points. Cloning copies the observed value, and property changes go to
 * a shared evaluated-points helper.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Project;

namespace BuildingDesign.EvaluatedPointsGroups
{
    public class GridEvaluatedPointsGroupInRoom : GridNodeOnSurfaceInRoomFactory, IEvaluatedPointsGroup
    {
        private IEvaluatedPointValue _observedValue;

        /// <summary>
        /// This is per-type metadata: the Template property is shown disabled, and the inherited
        /// Transformation property is relabelled and grouped with the grid factory properties.
        /// </summary>
        static GridEvaluatedPointsGroupInRoom()
        {
            LorsaRa.Common.Metadata.IsEnabled.SetValue(SceneNodeFactory<Vector3>.TemplateProperty.Metadata, false, typeof(GridEvaluatedPointsGroupInRoom));
            LorsaRa.Common.Metadata.Name.SetValue(SceneNode<Vector3>.TransformationProperty.Metadata, new ResourceValue<string>("NodeFactoryRotation"), typeof(GridEvaluatedPointsGroupInRoom));
            ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(SceneNode<Vector3>.TransformationProperty.Metadata, new ResourceValue<string>("Group_GridNodeFactoryProperties"), typeof(GridEvaluatedPointsGroupInRoom));
        }

        private GridEvaluatedPointsGroupInRoom()
        {
        }

        private GridEvaluatedPointsGroupInRoom(IEvaluatedPointValue observedValue)
        {
            ValidationHelper.ValidateNonNullArgument(observedValue, nameof(observedValue));

            _observedValue = observedValue;
            RegisterSubChange(true, _observedValue, nameof(ObservedValue));

            // The observed value is notified of this group only after its field and sub-change
            // registration are in place.
            observedValue.OnObservedValueChanged(this);
        }

        public IEnumerable<IProperty> ReportProperties
        {
            get
            {
                return AvailableProperties.Concat(ObservedValue.ReportProperties.Select(p => LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(Helper.ObservedValueProperty, p)));
            }
        }

        /// <summary>
        /// Points are found among the direct children by their EvaluatedPoint semantic; OfType then
        /// drops any match that is not an EvaluatedPoint instance.
        /// </summary>
        public IEnumerable<EvaluatedPoint> EvaluatedPoints => Project.Helper.FindDirectSemanticChildren(this, "EvaluatedPoint").OfType<EvaluatedPoint>();

        public IEvaluatedPointValue ObservedValue
        {
            get => _observedValue;
            set
            {
                ValidationHelper.ValidateNonNullArgument(value, nameof(ObservedValue));
                SetValue(nameof(ObservedValue), value != _observedValue, value, ref _observedValue);
            }
        }

        public override IEnumerable<IProperty> AvailableProperties
            => base.AvailableProperties.Concat(Helper.ObservedValueProperty, Helper.ObservedValueMaterialProperty, Helper.PointsProperty);

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);
            data.Add(ObservedValue, nameof(ObservedValue), SerializationType.Children);
        }

        public void DeployByStandard()
        {
            Size2 usableRectangle = UsableRectangle;

            // A NaN usable rectangle leaves the grid untouched.
            if (usableRectangle.IsNaN)
            { return; }

            double standardMaxPartPointsDistance = BuildingDesign.EvaluatedPoints.Helper.GetStandardMaxPointsDistance(usableRectangle.Width, usableRectangle.Height);

            // SkipRegeneration is forced on while the steps and counts change. It is then restored
            // to the caller's setting before the single explicit Regenerate call.
            bool skipRegeneration = SkipRegeneration;
            SkipRegeneration = true;

            // Each step is the standard spacing capped by the rectangle side. For a 3 by 8
            // rectangle and a standard spacing of 5, WidthStep is 3 and DepthStep is 5.
            WidthStep = (standardMaxPartPointsDistance > usableRectangle.Width) ? usableRectangle.Width : standardMaxPartPointsDistance;
            DepthStep = (standardMaxPartPointsDistance > usableRectangle.Height) ? usableRectangle.Height : standardMaxPartPointsDistance;
            ComputeCountFromStep(true, true, true);

            SkipRegeneration = skipRegeneration;
            Regenerate();
        }

        public static GridEvaluatedPointsGroupInRoom CreateInitialized(IEvaluatedPointValue observedValue, ISceneNodeLayer sceneNodeLayer,
            bool skipRegeneration = false)
        {
            var gridEvaluatedPointsGroup = new GridEvaluatedPointsGroupInRoom(observedValue);
            using (gridEvaluatedPointsGroup.SuppressChangeNotifications())
            {
                // Setting these inside the suppression scope keeps the initial skip flag,
                // semantic, template and layer from raising change notifications.
                gridEvaluatedPointsGroup.SkipRegeneration = skipRegeneration;

                Project.Helper.SetSemantic(gridEvaluatedPointsGroup, "EvaluatedPointsGroup");
                gridEvaluatedPointsGroup.Template = new BuildingDesign.EvaluatedPoints.EvaluatedPoint(sceneNodeLayer);
                gridEvaluatedPointsGroup.Layer = sceneNodeLayer;
            }
            return gridEvaluatedPointsGroup;
        }

        protected override void DoRegenerate()
        {
            base.DoRegenerate();

            int index = 1;
            // The foreach casts each child to EvaluatedPoint, so every child must be one. Children
            // are numbered from 1 in child order, as Point 1, Point 2 and so on.
            foreach (EvaluatedPoint evaluatedPoint in Children)
            {
                evaluatedPoint.Name = $"{Properties.Resources.Point} {index++}";
            }
        }

        protected override void DoOnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.DoOnPropertyChanged(e);
            BuildingDesign.EvaluatedPoints.Helper.DoOnPropertyChanged(this, e);
        }

        protected override object DoClone(object context)
        {
            var clonedEvaluatedPointsGroup = base.DoClone(context) as GridEvaluatedPointsGroupInRoom;

            // The clone gets its own copy of the observed value, registered on the clone under the
            // ObservedValue name.
            clonedEvaluatedPointsGroup._observedValue = LorsaRa.Common.Helper.CloneOrDefault(ObservedValue);
            clonedEvaluatedPointsGroup.RegisterSubChange(true, clonedEvaluatedPointsGroup._observedValue, nameof(ObservedValue));

            return clonedEvaluatedPointsGroup;
        }

        public class Activator : GridNodeOnSurfaceInRoomFactory.Activator
        {
            public override object CreateObject(IDeserializationData data)
                => new GridEvaluatedPointsGroupInRoom();

            public override void FillProperties(IDeserializationData data, object item)
            {
                base.FillProperties(data, item);

                var evaluatedPointsGroup = item as GridEvaluatedPointsGroupInRoom;
                // The as cast stores null when the data has no ObservedValue or holds another
                // type, and the setter's null check is skipped.
                evaluatedPointsGroup._observedValue = data.GetPropertyValue(nameof(GridEvaluatedPointsGroupInRoom.ObservedValue)) as IEvaluatedPointValue;

                evaluatedPointsGroup.RegisterSubChange(true, evaluatedPointsGroup._observedValue, nameof(GridEvaluatedPointsGroupInRoom.ObservedValue));
            }
        }
    }
}
