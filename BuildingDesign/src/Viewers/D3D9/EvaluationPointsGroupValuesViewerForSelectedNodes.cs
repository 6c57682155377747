using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.WPF;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Views.D3D9;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace BuildingDesign.Viewers.D3D9
{
    /// <summary>
    ///     GroupTextViewer to show the text of values of the points in EvaluatedPointsGroup only for seleceted nodes
    /// </summary>
    public class EvaluationPointsGroupValuesViewerForSelectedNodes : GroupTextViewerBase
    {
        /// <summary>
        ///     View representing text of the values of the points in an EvaluatedPointsGroup.
        /// </summary>
        private class View : ViewBase
        {
            public View(ISceneNode<Vector3> sceneNode, EvaluationPointsGroupValuesViewerForSelectedNodes sceneNodeViewer,
                ISceneViewer<Vector3> sceneViewer, double interpolationTolerance,
                bool createOutlineMesh, string fallbackFontFamily,
                TextMaterial<Vector3> textMaterial, double fontSizeRatio)
                : base(sceneNode, sceneNodeViewer, sceneViewer, interpolationTolerance, createOutlineMesh,
                    fallbackFontFamily, textMaterial, fontSizeRatio)
            {
            }

            /// <summary>
            /// Derived views can create the data that will be shown as text.
            /// </summary>
            /// <returns>Collection of data consisting of texts and transformations</returns>
            public override List<DataWithTransformation> CreateTextData(ISceneNode<Vector3> sceneNode,
                LorsaRa.Modelling.Scene.Materials.TextMaterial<Vector3> material, FontFamily family)
            {
                // Every early exit returns this empty list, so the caller always gets a
                // collection.
                List<DataWithTransformation> dataWithTransforms = new(sceneNode.Children.Count);

                IEvaluatedPointsGroup evaluationPointsGroup = sceneNode as IEvaluatedPointsGroup;
                if (evaluationPointsGroup == null)
                {
                    return dataWithTransforms;
                }
                if (evaluationPointsGroup.ObservedValue == null)
                {
                    return dataWithTransforms;
                }

                //We check if the values should be shown
                EvaluatedPointValueMaterial g = evaluationPointsGroup.ObservedValue.Material;
                if (Helper.ViewEvaluationPointsValues(g) == false)
                {
                    return dataWithTransforms;
                }

                DynamicProperty property = evaluationPointsGroup.ObservedValue.Property;
                if (property == null)
                {
                    return dataWithTransforms;
                }

                //retrieve proportional relation of font size
                double proportion = g.Value<double>(Helper.EvaluatedPointsFontRatioProperty);

                //Convert size to evaled points groups. We have changed this to showcase it's a ratio of the EpGroup and not a size in millieters
                double size = material.Size * this.FontSizeRatio * proportion;

                FontWeight weight = LorsaRa.Modelling.WPF.Helper.Convert(material.Weight);
                FontStyle style = LorsaRa.Modelling.WPF.Helper.Convert(material.Style);
                TextAlignment alignment = LorsaRa.Modelling.WPF.Helper.Convert(material.Box.HorizontalAlignment);

                // Read once per rebuild. When the whole group is selected every point is labelled,
                // otherwise only selected children.
                bool selectedParent = SceneViewer.SceneManager.SelectedNodes.Contains(SceneNode);
                foreach (ISceneNode<Vector3> childNode in sceneNode.Children)
                {
                    if (childNode.IsEnabledInStructure && childNode.IsVisibleInStructure)
                    {
                        if (!selectedParent && !SceneViewer.SceneManager.SelectedNodes.Contains(childNode))
                        {
                            continue;
                        }

                        object value = childNode.DP[property];
                        try
                        {
                            // Conversion failure throws, is logged below and skips only this
                            // point; NaN values are skipped quietly.
                            if (double.IsNaN(Convert.ToDouble(value)))
                            {
                                continue;
                            }
                         
                            //We confirmed there are no NaN values
                            string valueToText = Convert.ToString(LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(value, property.Metadata));

                            //Measure the text
                            Size2 textSize;
                            LorsaRa.Modelling.Sharpdx.Direct3D9.Views.TextMeshData.GetData(valueToText, material, size,
                                out textSize);

                            dataWithTransforms.Add(new DataWithTransformation(valueToText,
                                 size, material.Box.Size, material.Box.Anchor,
                                 textSize, family, weight, style, alignment,
                                 InterpolationTolerance, CreateOutlineMesh,
                                 childNode.Transformation.ToMatrixD3()));
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.Instance.AddException(ex);
                        }
                    }
                }

                return dataWithTransforms;
            }

            /// <summary>
            /// Update when no longer selected
            /// </summary>
            protected override void OnIsSelectedChanged()
            {
                base.OnIsSelectedChanged();
                //If it is no longer selected we need to update it to remove text. Otherwise when a seleciton change happens we will update again and this run
                //will be discarded
                if (IsSelected == false)
                {
                    base.SceneViewer.EnqueViewUpdate(this);
                }
            }

            /// <summary>
            ///     Notify the view host that the displayed data was modified 
            /// </summary>
            protected override bool DoOnSceneNodePropertyChanged(object sender, PropertyChangedEventArgs e, String singlePropertyName)
            {
                base.DoOnSceneNodePropertyChanged(sender, e, singlePropertyName);

                // Thresholds are not used for labels in this view, but a "Desired" change still
                // recreates it, as in the filtering viewer.
                if (singlePropertyName != null && singlePropertyName.Contains("Desired"))
                {
                    base.SceneViewer.EnqueViewRecreation(base.SceneNode);
                }

                return true;
            }
        }

        /// <summary>
        /// Create new EvaluationPointsGroupValuesViewerForSelectedNodes with the given options.
        /// </summary>
        public EvaluationPointsGroupValuesViewerForSelectedNodes(TextMaterial<Vector3> material, double interpolationTolerance,
            bool createOutlineMesh, string fallbackFontFamily = "Calibri", double fontSizeRatio = 1.0)
            : base(interpolationTolerance, createOutlineMesh, fallbackFontFamily, fontSizeRatio)
        {
            _material = material;
        }

        /// <summary>
        /// The current material supplied with the instance.
        /// </summary>
        public TextMaterial<Vector3> TextMaterial
        {
            get => _material;
            set
            {
                // Null is rejected for the property, but the constructor stores its argument
                // directly without this check.
                value.ValidateNonNullArgument("value");
                _material = value;
            }
        }
        private TextMaterial<Vector3> _material;

        /// <summary>
        /// Is this viewer compatible to this scene node? Attention, implementation
        /// must test for compatibility two reasons: 1) because views are created clone
        /// based and 2) because views are part of project file format.
        /// </summary>
        public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
        {
            if (!base.IsCompatible(sceneNode))
            {
                return false;
            }

            // Same guard as the filtering viewer: no material or values disabled means no view.
            EvaluatedPointValueMaterial g = (sceneNode as IEvaluatedPointsGroup)?.ObservedValue?.Material;
            if(g == null)
            {
                return false;
            }

            //We check if the values should be shown
            return Helper.ViewEvaluationPointsValues(g);
        }

        /// <summary>
        /// Create a new view instance that is bound to the current viewer. Viewers
        /// must return a view for a particular scene node with a particular viewer
        /// only once.
        /// </summary>
        public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node,
            ISceneViewer<Vector3> sceneViewer)
        {
            return new View(node, this, sceneViewer, base.InterpolationTolerance,
                base.CreateOutlineMesh, base.FallbackFontFamily, _material, FontSizeRatio)
            {
                BillboardingMode = GetBillboardingMode(node)
            };
        }
    }
}
