/*
 * Puts numeric labels along the isolines drawn over a grid of evaluated points. IsCompatible
 * accepts a node only when it is a GridNodeOnSurfaceFactory, its observed value carries an
 * EvaluatedPointValueMaterial, and Helper.ViewIsoLines allows isolines for that material.
 * CreateView hands each View the value type and text material held by the viewer, and sets
 * constrained billboarding. View.CreateTextData builds a triangle mesh from the grid, traces
 * isoline polylines at the iso values, and emits a label at the first point of each polyline and
 * then again each time the accumulated spacing passes a threshold. Property changes whose name
 * contains "Desired" queue the view for recreation.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using LorsaRa.Modelling.WPF;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Views;
using BuildingDesign.Views.D3D9;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Windows.Media;
using Geometry = LorsaRa.Math.LinearAlgebra.Geometry;
using Point = LorsaRa.Math.LinearAlgebra.Geometry.D2.Point;
using Polyline = LorsaRa.Math.LinearAlgebra.Geometry.D3.Polyline;
using SharpDX.Direct3D9;
using Environment = System.Environment;

namespace BuildingDesign.Viewers.D3D9
{
  /// <summary>
  /// Class IsolinesValueViewer.
  /// Implements the <see cref="GroupTextViewerBase" />
  /// </summary>
  /// <seealso cref="GroupTextViewerBase" />
  public class IsolinesValueViewer : GroupTextViewerBase
  {
    /// <summary>
    /// Passed to each View at CreateView time; a View keeps the reference it was given, so
    /// assigning a new material here only affects views created afterwards.
    /// </summary>
    private TextMaterial<Vector3> _textMaterial;
    /// <summary>
    /// Forwarded to every View, which uses it to choose the iso values that isolines are traced at.
    /// </summary>
    private DisplayedValues _valueType;

    /// <summary>
    /// Initializes a new instance of the <see cref="IsolinesValueViewer" /> class.
    /// </summary>
    /// <param name="valueType">Type of the value.</param>
    /// <param name="textMaterial">The text material.</param>
    /// <param name="interpolationTolerance">The interpolation tolerance.</param>
    /// <param name="createOutlineMesh">if set to <c>true</c> [create outline mesh].</param>
    /// <param name="fallbackFontFamily">The fallback font family.</param>
    /// <param name="fontSizeRatio">The font size ratio.</param>
    public IsolinesValueViewer(DisplayedValues valueType, TextMaterial<Vector3> textMaterial, double interpolationTolerance, bool createOutlineMesh, string fallbackFontFamily = "Calibri", double fontSizeRatio = 1.0) : base(interpolationTolerance, createOutlineMesh, fallbackFontFamily, fontSizeRatio)
    {
      _textMaterial = textMaterial;
      _valueType = valueType;
    }

    /// <summary>
    /// Gets or sets the text material.
    /// </summary>
    /// <value>The text material.</value>
    public TextMaterial<Vector3> TextMaterial
    {
      get {return _textMaterial;}
      set 
      {
        // The value is validated as non-null before it is stored, because CreateView hands it
        // straight to new views.
        ValidationHelper.ValidateNonNullArgument(value, nameof(TextMaterial));
        _textMaterial = value;
      }
    }

    /// <summary>
    /// Determines whether the specified scene node is compatible.
    /// </summary>
    /// <param name="sceneNode">The scene node.</param>
    /// <returns><c>true</c> if the specified scene node is compatible, <c>false</c> otherwise.</returns>
    public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
    {
      // The null-conditional chain gives null when the node is not an IEvaluatedPointsGroup or has
      // no observed value or material, and such nodes are rejected at once.
      var material = (sceneNode as IEvaluatedPointsGroup)?.ObservedValue?.Material;

      if (material is null)
        return false;
      
      if(sceneNode is not GridNodeOnSurfaceFactory)
        return false;
      
      // Only an EvaluatedPointValueMaterial gets through; Helper.ViewIsoLines then decides whether
      // isolines, and so their labels, are shown.
      return material is not EvaluatedPointValueMaterial evaluatedPointsMaterial ? false : Helper.ViewIsoLines(evaluatedPointsMaterial);

    }

    /// <summary>
    /// Creates the view.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <param name="sceneViewer">The scene viewer.</param>
    /// <returns>ISceneNodeView&lt;Vector3&gt;.</returns>
    public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
    {
      // FontSizeRatio goes into the View parameter named fontSize, which ViewBase passes on to its
      // base as the font size ratio.
      return new View(node, this, sceneViewer, InterpolationTolerance, CreateOutlineMesh, FallbackFontFamily, _valueType, _textMaterial, FontSizeRatio) { BillboardingMode = BillboardMode.ConstainedBillboarding };
    }

    /// <summary>
    /// Class View.
    /// </summary>
    /// <seealso cref="GroupTextViewerBase.ViewBase" />
    private class View : GroupTextViewerBase.ViewBase
    {
      private DisplayedValues _valueType;

      /// <summary>
      /// Initializes a new instance of the <see cref="View" /> class.
      /// </summary>
      /// <param name="sceneNode">The scene node.</param>
      /// <param name="sceneNodeViewer">The scene node viewer.</param>
      /// <param name="sceneViewer">The scene viewer.</param>
      /// <param name="interpolationTolerance">The interpolation tolerance.</param>
      /// <param name="createOutlineMesh">if set to <c>true</c> [create outline mesh].</param>
      /// <param name="fallbackFontFamily">The fallback font family.</param>
      /// <param name="valueType">The type of the value.</param>
      /// <param name="textMaterial">The text material.</param>
      /// <param name="fontSize">Size of the font.</param>
      public View(ISceneNode<Vector3> sceneNode, IsolinesValueViewer sceneNodeViewer, ISceneViewer<Vector3> sceneViewer, double interpolationTolerance, bool createOutlineMesh, string fallbackFontFamily, DisplayedValues valueType, TextMaterial<Vector3> textMaterial, double fontSize) : base(sceneNode, sceneNodeViewer, sceneViewer, interpolationTolerance, createOutlineMesh, fallbackFontFamily, textMaterial, fontSize)
      {
        _valueType = valueType;
      }


      /// <summary>
      /// Creates the text data.
      /// </summary>
      /// <param name="sceneNode">The scene node.</param>
      /// <param name="material">The material.</param>
      /// <param name="family">The family.</param>
      /// <returns>List&lt;DataWithTransformation&gt;.</returns>
      public override List<DataWithTransformation> CreateTextData(ISceneNode<Vector3> sceneNode, TextMaterial<Vector3> material, FontFamily family)
      {
        var result = new List<DataWithTransformation>();
        var node = sceneNode as IEvaluatedPointsGroup;


        // gridPoints stays null for other group types; it is used only to size the gap between
        // labels below.
        if (!(node is GridEvaluatedPointsGroupInRoom gridPoints))
          gridPoints = null;

        // If isolines are turned off for the material, no labels are produced and the result is
        // empty.
        if (!Helper.ViewIsoLines(node.ObservedValue.Material))
        {
          return result;
        }

        var property = node.ObservedValue.Property;

        // Iso values come from the view's own SceneNode and the chosen value type, not from the
        // sceneNode argument.
        var values = Views.D3D9.EvaluationPointsIsolinesView.GetIsoValues(SceneNode as IEvaluatedPointsGroup, _valueType);
        
        // The grid is turned into a triangle mesh whose vertex values come from
        // EvaluationPointsIsolinesViewer.GetValue; without a mesh there is nothing to trace, so
        // the result is empty.
        TriangleMesh mesh = EvaluationPointsIsolinesView.CreateTriangleMesh(sceneNode as GridNodeOnSurfaceFactory, EvaluationPointsIsolinesViewer.GetValue);

        if (mesh == null)
          return result;

        // Uses the same curve mesh parameters as NodesToIsolinesView, so the traced lines and
        // these labels share one polyline layout.
        var polylineMesh = global::LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolylineMesh(LorsaRa.Modelling.Sharpdx.Direct3D9.Views.D3.NodesToIsolinesView.CurveMeshParameters);
        
        // Fills polylineMesh with one child polyline per traced isoline of the "Values" channel at
        // the requested iso values.
        global::LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.FromDoubleChannelIsolines(polylineMesh, mesh, LorsaRa.Modelling.Sharpdx.Direct3D9.Views.D3.NodesToIsolinesView.CurveMeshParameters, "Values", values);

        var observedValue = node.ObservedValue;
        // Read per child and indexed by the same i as ChildrenIndexes below, giving the iso value
        // of each polyline.
        var channel = polylineMesh.ChildrenChannel<double>("IsoValues");

        // When the channel is missing, the method returns null, not the empty list returned by the
        // other early exits.
        if (channel == null)
          return null;

        // Label spacing: 2.0 without grid data, otherwise an eighth of the grid's width plus
        // depth. With WidthCount 10, WidthStep 0.5, DepthCount 8 and DepthStep 0.5: (5 + 4) / 8 =
        // 1.125.
        var distance = gridPoints == null ? 2.0 : ((gridPoints.WidthCount * gridPoints.WidthStep) + (gridPoints.DepthCount * gridPoints.DepthStep)) / 8.0;
        // Per-material scale factor, multiplied into the font size of every label.
        var fontRatio = observedValue.Material.Value<double>(Helper.EvaluatedPointsFontRatioProperty);

        for (int i = 0; i < polylineMesh.ChildrenIndexes.Count; i++)
        {
          var value = channel[i];
          String text = null;

          // With a property, the value is formatted through its metadata; otherwise the generic
          // value-to-text converter is used with the current culture.
          if (property != null)
          {
            text = System.Convert.ToString(LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(value, property.Metadata, null));
          }
          else
          {
            text = EvaluatedPoints.Helper.ValueToTextConverter.Convert(value, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture) as string;
          }

          // A polyline whose value formats to empty text gets no labels.
          if (string.IsNullOrEmpty(text))
            continue;

          Indexes polylineIndexes = polylineMesh.ChildrenIndexes[i];

          double d = 0;
          var last = Vector3.Zero;

          // The first point of each polyline always gets a label; after that, labels depend on the
          // accumulated spacing.
          bool add = true;

          foreach (var item in polylineIndexes.GetValues<Vector3>(polylineMesh.Points))
          {
            if (add == true)
            {
              // Size example: a material size of 12 with FontSizeRatio 1.0 and fontRatio 0.5 gives
              // 6.
              var size = material.Size * FontSizeRatio * fontRatio;
              // Measures the text to obtain sizeWithContentBox, which is stored on the label data.
              LorsaRa.Modelling.Sharpdx.Direct3D9.Views.TextMeshData.GetData(text, material, size, out Size2 sizeWithContentBox);
              // The label is only translated to the point; its orientation comes from the view's
              // billboarding mode.
              result.Add(new DataWithTransformation(text, size, material.Box.Size, material.Box.Anchor, sizeWithContentBox, family, LorsaRa.Modelling.WPF.Helper.Convert(material.Weight), LorsaRa.Modelling.WPF.Helper.Convert(material.Style), LorsaRa.Modelling.WPF.Helper.Convert(material.Box.HorizontalAlignment), InterpolationTolerance, CreateOutlineMesh, MatrixD3.Translation(item)));
              add = false;
            }
            else
            {
              // Adds the squared distance from the previous point; once the sum passes the spacing
              // value, a label is placed and the sum restarts at zero.
              d = d + item.DistanceSquared(last);
              if (d > distance)
              {
                d = 0;

                var size = material.Size * FontSizeRatio * fontRatio;
                LorsaRa.Modelling.Sharpdx.Direct3D9.Views.TextMeshData.GetData(text, material, size, out Size2 sizeWithContentBox);
                result.Add(new DataWithTransformation(text, size, material.Box.Size, material.Box.Anchor, sizeWithContentBox, family, LorsaRa.Modelling.WPF.Helper.Convert(material.Weight), LorsaRa.Modelling.WPF.Helper.Convert(material.Style), LorsaRa.Modelling.WPF.Helper.Convert(material.Box.HorizontalAlignment), InterpolationTolerance, CreateOutlineMesh, MatrixD3.Translation(item)));
              }
            }

            // Updated after every point, including the first, so each step is measured from the
            // point just before it.
            last = item;
          }

        }

        return result;

      }

      protected override bool DoOnSceneNodePropertyChanged(object sender, PropertyChangedEventArgs e, string singlePropertyName)
      {
        // The base result is not used: this override returns true in every case.
        base.DoOnSceneNodePropertyChanged(sender, e, singlePropertyName);

        if (singlePropertyName != null)
        {
          // Any single changed property whose name contains "Desired" rebuilds the view, so its
          // labels are generated again.
          if (singlePropertyName.Contains("Desired"))
          {
            SceneViewer.EnqueViewRecreation(SceneNode);
          }
        }

        return true;
      }


    }

  }

}
