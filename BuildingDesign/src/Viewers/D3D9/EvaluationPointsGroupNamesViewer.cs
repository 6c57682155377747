/*
 * Shows each evaluation point's name as text at the point's position, for groups whose observed
 * material has names switched on. IsCompatible accepts a node only when the base check passes and
 * Helper.ViewNames returns true for the group's material. CreateView builds a View from the
 * viewer's current settings and gives it the node's billboarding mode. View.CreateTextData then
 * makes one text entry for each enabled, visible child. Its font size comes from the text
 * material, the viewer's ratio and the group material's own ratio, and its placement comes from
 * the child's transformation.
 */
using System;
using System.Collections.Generic;
using SharpDX.Mathematics.Interop;
using SharpDX.Direct3D9;
using System.Windows;
using System.Windows.Media;
using LorsaRa.Common.Collections;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using LorsaRa.Modelling.WPF;
using PrimitiveType = SharpDX.Direct3D9.PrimitiveType;
using System.Windows.Documents;
using Bugsnag.Payload;
using LorsaRa.Common;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using LorsaRa.Modelling.Sharpdx;

namespace BuildingDesign.Viewers.D3D9;




public class EvaluationPointsGroupNamesViewer : GroupTextViewerBase
{
    private TextMaterial<Vector3> textMaterial;

    public EvaluationPointsGroupNamesViewer(TextMaterial<Vector3> textMaterial, double interpolationTolerance, bool createOutlineMesh, string fallbackFontFamily = "Calibri", double fontSizeRatio = 1)
    : base(interpolationTolerance, createOutlineMesh, fallbackFontFamily, fontSizeRatio)
    {
        this.TextMaterial = textMaterial;
    }

    /// <summary>
    /// Hides the base TextMaterial with a setter that rejects null, so the constructor also throws
    /// when passed null.
    /// </summary>
    public new TextMaterial<Vector3> TextMaterial
    {
        get => textMaterial;
        set
        {
            ValidationHelper.ValidateNonNullArgument(value, nameof(value));

            textMaterial = value;
        }
    }

    public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
    {
        if (!base.IsCompatible(sceneNode))
        {
            return false;
        }

        // Nodes that are not groups, or that lack an observed value or material, end up here as
        // null and are rejected.
        var sceneMaterial = (sceneNode as IEvaluatedPointsGroup)?.ObservedValue?.Material;
        if (sceneMaterial == null)
        {
            return false;
        }

        return Helper.ViewNames(sceneMaterial);
    }

    public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
    {
        // The View receives the viewer's interpolation tolerance, outline flag, fallback font,
        // text material and font size ratio as they are at creation time.
        var geometryView = new View(node, this, sceneViewer, this.InterpolationTolerance, this.CreateOutlineMesh, this.FallbackFontFamily, this.TextMaterial, this.FontSizeRatio);
        geometryView.BillboardingMode = GroupTextViewerBase.GetBillboardingMode(node);

        return geometryView;
    }

    public class View : GroupTextViewerBase.ViewBase
    {
        public View(ISceneNode<Vector3> sceneNode, EvaluationPointsGroupNamesViewer sceneNodeViewer, ISceneViewer<Vector3> sceneViewer, double interpolationTolerance, bool createOutlineMesh, string fallbackFontFamily, TextMaterial<Vector3> textMaterial, double fontSizeRatio)
        : base(sceneNode, sceneNodeViewer, sceneViewer, interpolationTolerance, createOutlineMesh, fallbackFontFamily, textMaterial, fontSizeRatio)
        {
        }

        public override List<DataWithTransformation> CreateTextData(ISceneNode<Vector3> sceneNode, TextMaterial<Vector3> material, FontFamily family)
        {
            // One entry per child is the most that can be produced.
            List<DataWithTransformation> textData = new List<DataWithTransformation>(sceneNode.Children.Count /*overkill but possible*/);

            var group = sceneNode as IEvaluatedPointsGroup;
            // A non-group node, a missing observed value, or names turned off all return an empty
            // list rather than throwing.
            if (group == null)
            {
                return textData;
            }

            if (group.ObservedValue == null)
            {
                return textData;
            }

            if (!Helper.ViewNames(group.ObservedValue.Material))
            {
                return textData;
            }

            // The group's own font ratio multiplies the viewer's ratio; for example, size 12,
            // viewer ratio 1 and group ratio 0.5 give a font size of 6.
            var fontSizeRatio = group.ObservedValue.Material.Value<double>(Helper.EvaluatedPointsFontRatioProperty);
            // Weight, style and alignment are converted once and shared by every point's text.
            var weight = material.Weight.Convert();
            var style = material.Style.Convert();
            var horizontalAlignment = material.Box.HorizontalAlignment.Convert();
            var fontSize = material.Size * this.FontSizeRatio * fontSizeRatio;

            foreach (ISceneNode<Vector3> evaluationPoint in sceneNode.Children)
            {
                // Disabled or hidden evaluation points get no label.
                if (evaluationPoint.IsEnabledInStructure && evaluationPoint.IsVisibleInStructure)
                {
                    var text = evaluationPoint.Name;
                    // Measures the name so that textSize can be used for box layout and anchoring.
                    TextMeshData.GetData(text, material, fontSize, out var textSize);
                    // The child's full transformation places the label at the point.
                    textData.Add(new GroupTextViewerBase.DataWithTransformation(text, fontSize, material.Box.Size, material.Box.Anchor, textSize, family, weight, style, horizontalAlignment, InterpolationTolerance, CreateOutlineMesh, evaluationPoint.Transformation.ToMatrixD3()));
                }
            }

            return textData;
        }

    }
}
