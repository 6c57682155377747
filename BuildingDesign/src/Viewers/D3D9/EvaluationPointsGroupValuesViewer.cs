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
    ///     GroupTextViewer to show the text of values of the points in EvaluatedPointsGroup
    /// </summary>
    public class EvaluationPointsGroupValuesViewer : GroupTextViewerBase
    {
        /// <summary>
        ///     View representing text of the values of the points in an EvaluatedPointsGroup.
        /// </summary>
        private class View : ViewBase
        {
            /// <summary>
            /// Filter chosen when the viewer was created; CreateTextData still passes it through
            /// GetDisplayedValue, so glare-type groups swap Above and Below per group.
            /// </summary>
            private DisplayedValues _valueType;

            public View(ISceneNode<Vector3> sceneNode, EvaluationPointsGroupValuesViewer sceneNodeViewer,
                ISceneViewer<Vector3> sceneViewer, double interpolationTolerance,
                bool createOutlineMesh, string fallbackFontFamily,
                TextMaterial<Vector3> textMaterial, DisplayedValues valueType, double fontSizeRatio)
                : base(sceneNode, sceneNodeViewer, sceneViewer, interpolationTolerance, createOutlineMesh,
                    fallbackFontFamily, textMaterial, fontSizeRatio)
            {
                this._valueType = valueType;
            }

            /// <summary>
            /// Derived views can create the data that will be shown as text.
            /// </summary>
            /// <returns>Collection of data consisting of texts and transformations</returns>
            public override List<DataWithTransformation> CreateTextData(ISceneNode<Vector3> sceneNode,
                LorsaRa.Modelling.Scene.Materials.TextMaterial<Vector3> material, FontFamily family)
            {
                // Sized for one label per child, though filtered, hidden or NaN points add
                // nothing. Every early exit returns this empty list, never null.
                List<DataWithTransformation> dataWithTransforms = new(sceneNode.Children.Count);

                IEvaluatedPointsGroup evaluationPointsGroup = sceneNode as IEvaluatedPointsGroup;
                DynamicProperty property = evaluationPointsGroup?.ObservedValue?.Property;
                if (property == null)
                {
                    return dataWithTransforms;
                }

                //We check if the values should be shown
                EvaluatedPointValueMaterial g = evaluationPointsGroup.ObservedValue.Material;
                if (Helper.ViewEvaluationPointsValues(g) == false)
                {
                    return dataWithTransforms;
                }


                // The swap depends on the observed value's Id, so it is redone on every text
                // rebuild instead of being fixed at construction.
                DisplayedValues valueType = EvaluationPointsGroupValuesViewer.GetDisplayedValue(_valueType, evaluationPointsGroup.ObservedValue.Id);

                //retrieve proportional relation of font size
                double proportion = g.Value<double>(Helper.EvaluatedPointsFontRatioProperty);

                //Retrieve desired values of group
                double desValue = evaluationPointsGroup.ObservedValue.GetDesiredValue(evaluationPointsGroup);
                // Thresholds are formatted with the same metadata as the point values, so a value
                // and a threshold can be compared as displayed text as well as numerically.
                string desimaltoText = Convert.ToString(LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(desValue, property.Metadata));

                double desMinimalValue = evaluationPointsGroup.ObservedValue.GetDesiredMinimalValue(evaluationPointsGroup);
                string desMinimaltoText = Convert.ToString(LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(desMinimalValue, property.Metadata));

                double desSurrValue = evaluationPointsGroup.ObservedValue.GetSurroundingsDesiredValue(evaluationPointsGroup);
                string desSurroundingsToText = Convert.ToString(LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(desSurrValue, property.Metadata));

                //Convert size to evaled points groups. We have changed this to showcase it's a ratio of the EpGroup and not a size in millieters
                double size = material.Size * this.FontSizeRatio * proportion;

                FontWeight weight = LorsaRa.Modelling.WPF.Helper.Convert(material.Weight);
                FontStyle style = LorsaRa.Modelling.WPF.Helper.Convert(material.Style);
                TextAlignment alignment = LorsaRa.Modelling.WPF.Helper.Convert(material.Box.HorizontalAlignment);
                foreach (ISceneNode<Vector3> childNode in sceneNode.Children)
                {
                    if (childNode.IsEnabledInStructure && childNode.IsVisibleInStructure)
                    {
                        // The raw value is kept as an object because the formatter takes the
                        // unconverted value, while the double is used only for comparisons.
                        object value = childNode.DP[property];

                        double doubleValue = 0;
                        try
                        {
                            //We check if it is possible to convert to double in order to do a check beforehand
                            doubleValue = Convert.ToDouble(value);
                            if (double.IsNaN(doubleValue))
                            {
                                continue;
                            }

                            //Prepare values if node in question is a sureoutnding point
                            double modifiedDesValue = desValue;
                            string modifiedToText = desimaltoText;

                            // Surrounding points replace only the desired value; the minimal value
                            // and its text stay those of the group.
                            double modifiedDesMinimalValue = desMinimalValue;
                            string modifiedMinimalToText = desMinimaltoText;

                            bool isSurroundingPoint = childNode.Value<bool>(EvaluatedPointsGroups.Helper.IsSurroundingPointProperty);
                            if (isSurroundingPoint)
                            {
                                modifiedDesValue = desSurrValue;
                                modifiedToText = desSurroundingsToText;
                            }


                            //We confirmed there are no NaN values
                            string valueToText = Convert.ToString(LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(value, property.Metadata));

                            //Whether to show a point is dependant on what valuetype we try to dispay
                            switch (valueType)
                            {
                                case DisplayedValues.Below:

                                    //Check for minimal value
                                    if (modifiedDesMinimalValue == 0)
                                    {
                                        //There is no minimal value, check for desired value
                                        if (doubleValue < modifiedDesValue && !string.Equals(valueToText, modifiedToText))
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        //There is a minimal value, only values below it are rendered
                                        if(doubleValue < modifiedDesMinimalValue && !string.Equals(valueToText, modifiedMinimalToText)) 
                                        {
                                            break;
                                        }
                                    }
                                    //if nothing broke in the switch proceed to next value                    
                                    continue;

                                case DisplayedValues.Good:
                                    //Check for minimal value
                                    if (modifiedDesMinimalValue == 0)
                                    {
                                        //There is no minimal value, check for desired value
                                        if (string.Equals(valueToText, modifiedToText))
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        //There is a minimal value. Texts equal to the minimal or desired text are shown, other values only between both
                                        if (!(string.Equals(valueToText, modifiedMinimalToText) || string.Equals(valueToText, modifiedToText)))
                                        {
                                            if(doubleValue  < modifiedDesMinimalValue)
                                            {
                                                continue;
                                            }
                                            else if (doubleValue > modifiedDesValue)
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }

                                        break;
                                    }

                                    continue;
                                    //if nothing broke in the switch proceed to next value  

                                case DisplayedValues.Above:
                                    //We only check with desired values
                                    if (doubleValue <= modifiedDesValue || string.Equals(valueToText, modifiedToText))
                                    {
                                        continue;
                                    }                                   
                                    break;
                            }

                            //Measure the text
                            Size2 size2;
                            // The measured extent goes into the label data so layout uses the real
                            // text size rather than an estimate.
                            LorsaRa.Modelling.Sharpdx.Direct3D9.Views.TextMeshData.GetData(valueToText, material, size,
                                out size2);
                            dataWithTransforms.Add(new DataWithTransformation(valueToText,
                                size, material.Box.Size, material.Box.Anchor,
                                size2, family, weight, style, alignment,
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
            ///     Notify the view host that the displayed data was modified 
            /// </summary>
            protected override bool DoOnSceneNodePropertyChanged(object sender, PropertyChangedEventArgs e, String singlePropertyName)
            {
                base.DoOnSceneNodePropertyChanged(sender, e, singlePropertyName);

                // Any changed property whose name contains "Desired" moves the thresholds, so the
                // whole view is recreated and every label is filtered again.
                if (singlePropertyName != null && singlePropertyName.Contains("Desired"))
                {
                    base.SceneViewer.EnqueViewRecreation(base.SceneNode);
                }

                // Always reports the change as handled, whatever the base call returned.
                return true;
            }
        }

        private DisplayedValues _valueType;

        /// <summary>
        /// Create new EvaluationPointsGroupValuesViewer with the given options.
        /// </summary>
        public EvaluationPointsGroupValuesViewer(DisplayedValues valueType, TextMaterial<Vector3> material, double interpolationTolerance,
            bool createOutlineMesh, string fallbackFontFamily = "Calibri", double fontSizeRatio = 1)
            : base(interpolationTolerance, createOutlineMesh, fallbackFontFamily, fontSizeRatio)
        {
            this._valueType = valueType;
            this.TextMaterial = material;
        }

        /// <summary>
        /// The current material supplied with the instance.
        /// </summary>
        public TextMaterial<Vector3> TextMaterial
        {
            get => _textMaterial;
            set
            {
                // A null material is rejected here, so CreateView never hands a null material to a
                // view.
                value.ValidateNonNullArgument("TextMaterial");
                _textMaterial = value;
            }
        }

        private TextMaterial<Vector3> _textMaterial;

        /// <summary>
        /// Is this viewer compatible to this scene node? Attention, implementation
        /// must test for compatibility two reasons: 1) because views are created clone
        /// based and 2) because views are part of project file format.
        /// </summary>
        public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
        {
            // Compatibility needs a group with an observed value and material whose settings
            // enable values; otherwise no view is offered.
            if (!base.IsCompatible(sceneNode))
            {
                return false;
            }

            EvaluatedPointValueMaterial g = (sceneNode as IEvaluatedPointsGroup)?.ObservedValue?.Material;
            if (g == null)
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
                base.CreateOutlineMesh, base.FallbackFontFamily, this.TextMaterial, _valueType, FontSizeRatio)
            {
                BillboardingMode = GetBillboardingMode(node)
            };
        }

        /// <summary>
        /// Method used to determine what values to show based on group orientation and the reorientation of certain scenarios
        /// </summary>
        public static DisplayedValues GetDisplayedValue(DisplayedValues displayedValues, string observedValueId)
        {
            DisplayedValues valueType = displayedValues;

            // These Ids are compared exactly and case-sensitively; any other Id keeps the
            // requested filter.
            if(observedValueId == "UGR" || observedValueId == "UGR_NV361" || observedValueId == "GR")
            {

                //For UGR if we want to show only above (views are reversed) we find the lower bounds and vice versa
                if (valueType == DisplayedValues.Above)
                {
                    valueType = DisplayedValues.Below;
                }
                else if (valueType == DisplayedValues.Below)
                {
                    valueType = DisplayedValues.Above;
                }
            }

            return valueType;
        }
    }
}
