/*
 * Scene node contract for a group of evaluated points. Besides the scene, notification, cloning,
 * enabling, bounding and transform interfaces it inherits, it enumerates its EvaluatedPoint items,
 * holds a settable observed value and lists report properties.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using System;
using System.Collections.Generic;

namespace BuildingDesign.EvaluatedPointsGroups
{
    public interface IEvaluatedPointsGroup : ISceneNode<Vector3>, ISceneItem, ICloneable, ISuppressChangeNotifications, System.ComponentModel.INotifyPropertyChanged, IHaveAvailableProperties, IParentWritable<ISceneNode<Vector3>>, IChildren<ISceneNode<Vector3>>, IEnableableWritable, IHaveBoundingRegion<Vector3>, IHaveDynamicProperties, ITransformable<Vector3>
    {
        IEnumerable<EvaluatedPoint> EvaluatedPoints { get; }
        /// <summary>
        /// Settable, so a group's observed value can be replaced; that value's queries take the
        /// group as their argument.
        /// </summary>
        IEvaluatedPointValue ObservedValue { get; set; }


        IEnumerable<IProperty> ReportProperties { get; }
    }
}
