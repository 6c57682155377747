/*
 * Decides which scene nodes get an evaluation-points view and keeps that view in step with the
 * node's children. IsCompatible admits a node only when the base check passes, the node is an
 * IEvaluatedPointsGroup with an observed material, and Helper.ViewEvaluationPoints accepts that
 * material. CreateView then wraps the node in the nested View. EvaluationPointsGroupGeometryViewer
 * accepts only views of that View type, so this viewer controls which groups have their points
 * drawn.
 */
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using SharpDX.Direct3D9;
using SharpDX.Mathematics.Interop;
using System;
using System.Buffers;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PrimitiveType = SharpDX.Direct3D9.PrimitiveType;

namespace BuildingDesign.Viewers.D3D9;




/// <summary>
/// Creates views for evaluated-points groups whose material enables showing the points.
/// </summary>
public class EvaluationPointsGroupNodeViewer : SceneNodeViewer<Vector3>
{
    public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
    {
        if (!base.IsCompatible(sceneNode))
        {
            return false;
        }
        // A node that is not a group, or has no observed value or no material, yields null here
        // and is rejected.
        var sceneMaterial = (sceneNode as IEvaluatedPointsGroup)?.ObservedValue?.Material;
        if (sceneMaterial == null)
        {
            return false;
        }

        return Helper.ViewEvaluationPoints(sceneMaterial);
    }

    public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
    {
        return new View(node, this, sceneViewer);
    }

    public class View : SceneNodeViewBase<Vector3>
    {
        public View(ISceneNode<Vector3> sceneNode, ISceneNodeViewer<Vector3> sceneNodeViewer, ISceneViewer<Vector3> sceneViewer)
            : base(sceneNode, sceneNodeViewer, sceneViewer)
        {
        }

        /// <summary>
        /// Child visibility, enabled state, transformation, or addition or removal all change the
        /// point buffer, so the whole view is recreated rather than updated.
        /// </summary>
        protected override bool DoOnSceneNodePropertyChanged(object sender, PropertyChangedEventArgs e, string singlePropertyName)
        {
            // Changes the base class handles stop here, so the child checks below run only for the
            // remaining ones.
            if (base.DoOnSceneNodePropertyChanged(sender, e, singlePropertyName))
            {
                return true;
            }
            // nameof(Int32) yields the literal text Int32, so the first name compared is
            // "Children.Item[Int32].IsVisible", a fixed path with no real index in it.
            var propertyName = e.PropertyName;

            // Only those properties are requested
            if (propertyName == $"Children.Item[{nameof(Int32)}].IsVisible" ||
                 propertyName == $"Children.Item[{nameof(Int32)}].IsEnabled" ||
                 propertyName == $"Children.Item[{nameof(Int32)}].Transformation" ||
                 propertyName == $"Children.Item[{nameof(Int32)}]") //added or removed node
            {
                base.SceneViewer.EnqueViewRecreation(base.SceneNode);
                return true;
            }

            // Returning false reports the change as unhandled by this view.
            return false;
        }
    }
}
