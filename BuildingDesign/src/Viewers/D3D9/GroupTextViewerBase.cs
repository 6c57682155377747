using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using LorsaRa.Modelling.WPF;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using System;
using System.Collections.Generic;
using System.Windows;

using System.Windows.Media;

using Environment = System.Environment;
using Point = LorsaRa.Math.LinearAlgebra.Geometry.D2.Point;
using Polyline = LorsaRa.Math.LinearAlgebra.Geometry.D3.Polyline;

namespace BuildingDesign.Viewers.D3D9
{
  /// <summary>
  /// Class GroupTextViewerBase.
  /// </summary>
  public class GroupTextViewerBase : TextMeshNodeViewer<Vector3>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="GroupTextViewerBase" /> class.
    /// </summary>
    /// <param name="interpolationTolerance">The interpolation tolerance.</param>
    /// <param name="createOutlineMesh">if set to <c>true</c> [create outline mesh].</param>
    /// <param name="fallbackFontFamily">The fallback font family.</param>
    /// <param name="fontSizeRatio">The font size ratio.</param>
    public GroupTextViewerBase(double interpolationTolerance, bool createOutlineMesh, string fallbackFontFamily, double fontSizeRatio) : base(interpolationTolerance, createOutlineMesh, fallbackFontFamily, fontSizeRatio) { }

    /// <summary>
    /// Determines whether the specified scene node is compatible.
    /// </summary>
    /// <param name="sceneNode">The scene node.</param>
    /// <returns><c>true</c> if the specified scene node is compatible, <c>false</c> otherwise.</returns>
    public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
    {
      // A node is handled only when it is non-null, enabled in its structure and visible in its
      // structure; a disabled or hidden node, or one under a hidden parent, gets no text view.
      return sceneNode is not null && sceneNode.IsEnabledInStructure && LorsaRa.Modelling.Scene.Nodes.Helper.IsVisibleInStructure(sceneNode);
    }

    /// <summary>
    /// Gets the billboarding mode.
    /// </summary>
    /// <param name="sceneNode">The scene node.</param>
    /// <returns>BillboardMode.</returns>
    protected static BillboardMode GetBillboardingMode(ISceneNode<Vector3> sceneNode)
    {
      // Nodes from the grid-on-surface, polyline and circular factories keep their labels fixed in
      // the scene; every other node gets labels that turn to face the camera.
      return sceneNode is not GridNodeOnSurfaceFactory && sceneNode is not PolylineNodeFactory && sceneNode is not CircularNodeFactory ? BillboardMode.BillboardingToCamera : BillboardMode.NoBillboarding;

    }

    /// <summary>
    /// Class DataWithTransformation.
    /// </summary>
    /// <seealso cref="LorsaRa.Modelling.Sharpdx.Direct3D9.Views.TextMeshData" />
    public class DataWithTransformation : TextMeshData
    {
      /// <summary>
      /// Placement of this one label in the scene, such as a translation to a point on a contour
      /// line.
      /// </summary>
      public MatrixD3 Transformation;
      public DataWithTransformation(string value, double fontSize, Size2 boxSize, RelativePositions anchor, Size2 sizeWithContentBox, FontFamily fontFamily, FontWeight fontWeight, FontStyle fontStyle, TextAlignment textAlignment, double interpolationTolerance, bool outline, MatrixD3 transformation) : base(value, fontSize, boxSize, anchor, sizeWithContentBox, fontFamily, fontWeight, fontStyle, textAlignment, interpolationTolerance, outline) 
      {
        Transformation = transformation;
      }
    }

    /// <summary>
    /// Class ViewBase.
    /// </summary>
    /// <seealso cref="LorsaRa.Modelling.Sharpdx.Direct3D9.Views.TextMeshNodeView{LorsaRa.Math.LinearAlgebra.Vector3}" />
    public abstract class ViewBase : TextMeshNodeView<Vector3>
    {
      /// <summary>
      /// Creates the text data.
      /// </summary>
      /// <param name="sceneNode">The scene node.</param>
      /// <param name="material">The material.</param>
      /// <param name="family">The family.</param>
      /// <returns>List&lt;DataWithTransformation&gt;.</returns>
      public abstract List<DataWithTransformation> CreateTextData(ISceneNode<Vector3> sceneNode, TextMaterial<Vector3> material, FontFamily family);

      /// <summary>
      /// Initializes a new instance of the <see cref="ViewBase" /> class.
      /// </summary>
      /// <param name="sceneNode">The scene node.</param>
      /// <param name="sceneNodeViewer">The scene node viewer.</param>
      /// <param name="sceneViewer">The scene viewer.</param>
      /// <param name="interpolationTolerance">The interpolation tolerance.</param>
      /// <param name="createOutlineMesh">if set to <c>true</c> [create outline mesh].</param>
      /// <param name="fallbackFontFamily">The fallback font family.</param>
      /// <param name="textMaterial">The text material.</param>
      /// <param name="fontSizeRatio">The font size ratio.</param>
      public ViewBase(ISceneNode<Vector3> sceneNode, GroupTextViewerBase sceneNodeViewer, ISceneViewer<Vector3> sceneViewer, double interpolationTolerance, bool createOutlineMesh, string fallbackFontFamily, TextMaterial<Vector3> textMaterial, double fontSizeRatio) : base(sceneNode, sceneNodeViewer, sceneViewer, interpolationTolerance, createOutlineMesh, fallbackFontFamily, fontSizeRatio)
      {
        // The view always draws with this material and never looks it up on the node; see
        // GetMaterial.
        TextMaterial = textMaterial;
      }

      /// <summary>
      /// Gets or sets the billboarding mode.
      /// </summary>
      /// <value>The billboarding mode.</value>
      public BillboardMode BillboardingMode { get; set; }

      /// <summary>
      /// Gets the text material.
      /// </summary>
      /// <value>The text material.</value>
      public TextMaterial<Vector3> TextMaterial { get; }

      /// <summary>
      /// Returns the text material of this view.
      /// </summary>
      /// <param name="sceneNode">The scene node.</param>
      /// <param name="canCreate">The can create.</param>
      /// <returns>TextMaterial&lt;Vector3&gt;.</returns>
      protected override TextMaterial<Vector3> GetMaterial(ISceneNode<Vector3> sceneNode, bool canCreate)
      {
        return TextMaterial;
      }

      /// <summary>
      /// Does if scene node property changed.
      /// </summary>
      /// <param name="sender">The sender.</param>
      /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs" /> instance containing the event data.</param>
      /// <param name="singlePropertyName">Name of the single property.</param>
      /// <returns><c>true</c> if success, <c>false</c> otherwise.</returns>
      protected override bool DoOnSceneNodePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e, string singlePropertyName)
      {

        // Base handling comes first; if it already dealt with the change, stop here so the view is
        // not queued for recreation twice.
        bool val = base.DoOnSceneNodePropertyChanged(sender, e, singlePropertyName);

        if (val)
        {
          return true;
        }

        switch (e.PropertyName)
        {

          // A child being shown, hidden, enabled, disabled or replaced changes which labels exist,
          // so the whole view is rebuilt instead of updated in place.
          case "Children.Item[Int32].IsVisible":
          case "Children.Item[Int32].IsEnabled":
          case "Children.Item[Int32]":
            this.SceneViewer.EnqueViewRecreation(SceneNode);
            return true;

        }

        // False leaves any other property change to the caller.
        return false;
      }


    }
  }
}
