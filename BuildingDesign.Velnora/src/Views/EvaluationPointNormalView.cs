/*
 * Draws a small ring and a short line at each enabled evaluated point of a group, showing a
 * direction per point: the observed value's normal, or the direction toward its camera position.
 * Material and geometry start empty and are built lazily in UpdateViews. Scene-node property
 * changes only discard the geometry, and the next UpdateViews rebuilds it. The view counts as
 * enabled only for those two observed-value kinds, and only when the helper allows the display for
 * the value's material.
 */
using System.ComponentModel;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Scene.Views;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.Project;
using BuildingDesign.Velnora.EvaluatedPoints;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using IlluminationNormal = BuildingDesign.EvaluatedPoints.ObservedValues.IlluminationNormal;

namespace BuildingDesign.Velnora.Views
{
  public class EvaluationPointNormalView : GeometryNodeView<Vector3>
  {
    #region ctor
    /// <summary>
    /// Geometry and material are passed as null here and filled by UpdateViews.
    /// </summary>
    public EvaluationPointNormalView(IEvaluatedPointsGroup group, ISceneNodeViewer<Vector3> viewer, ISceneViewer<Vector3> sceneViewer)
      : base(group, null, null, viewer, sceneViewer)
    {
    }
    #endregion

    #region GeometryNodeView Members
    public override bool IsEnabled
    {
      get
      {
        if (base.IsEnabled)
        {
          IEvaluatedPointValue observedValue = ((IEvaluatedPointsGroup)SceneNode).ObservedValue;

          if (observedValue is IlluminationNormal || observedValue is IlluminationCamera)
            if (BuildingDesign.Helper.ViewEvaluationPointNormal(observedValue.Material))
              return true;
        }

        return false;
      }
    }

    public override void UpdateViews()
    {
      // GetMaterial returns null without an observed value and material, so the material is
      // retried on later calls; once set, this class never clears it.
      if (Material == null)
        Material = GetMaterial();

      if (Geometry == null)
        Geometry = CreateGeometry();

      base.UpdateViews();
    }

    protected override void OnSceneNodePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      base.OnSceneNodePropertyChanged(sender, e);

      if (e.PropertyName == "ObservedValue.Material.ViewEvaluationPointNormal")
      {
        InvalidateGeometry();
        return;
      }

      if (e.PropertyName == "ObservedValue.Normal")
      {
        InvalidateGeometry();
        return;
      }

      if (e.PropertyName == "ObservedValue.CameraPosition")
      {
        InvalidateGeometry();
        return;
      }

      if (e.PropertyName == "ObservedValue")
      {
        InvalidateGeometry();
        return;
      }

      // Any property whose name starts with Children also discards the geometry.
      if (e.PropertyName.StartsWith("Children"))
        InvalidateGeometry();
    }
    #endregion

    private void InvalidateGeometry()
    {
      Geometry = null;

      // A disabled view only drops its geometry and skips the redraw; the next UpdateViews
      // rebuilds it.
      if (IsEnabled)
        SceneViewer.ForceRedraw();
    }

    private IMaterial<Vector3> GetMaterial()
    {
      var group = SceneNode as IEvaluatedPointsGroup;

      if (group.ObservedValue == null || group.ObservedValue.Material == null)
        return null;

      return Project.Helper.CreateIsolineMaterial(LorsaRa.Common.ApplicationSettings.Instance.GetValue<LorsaRa.Common.Colors.IColor>(BuildingDesign.Helper.DesiredValueColorProperty));
    }

    private IGeometry<Vector3> CreateGeometry()
    {
      var group = SceneNode as IEvaluatedPointsGroup;

      if (group.ObservedValue == null || group.ObservedValue.Material == null)
        return null;

      IlluminationNormal illuminationNormal = group.ObservedValue as IlluminationNormal;
      IlluminationCamera illuminationCamera = group.ObservedValue as IlluminationCamera;

      if (illuminationNormal == null && illuminationCamera == null)
        return null;

      bool normal = illuminationNormal != null;

      ITransformation<Vector3, double> transformation = null;

      // In the normal case one rotation turning E2 toward the normal serves every point; it stays
      // null when the normal already is E2.
      if (normal && illuminationNormal.Normal != Vector3.E2)
        transformation = MatrixD3.Rotation(Vector3.E2, illuminationNormal.Normal, Vector3.Zero);

      var curveMeshParameters = new CurveMeshParameters<Vector3>
      (
        new UniformParametricCurveMesher(0.05),
        new ChannelSetDeclaration<Vector3>(CommonChannels<Vector3>.Position)
      );

      PolylineMesh mesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolylineMesh(curveMeshParameters);

      double step = 1.0;

      if (group is GridEvaluatedPointsGroupInRoom)
      {
        var gridGroup = group as GridEvaluatedPointsGroupInRoom;

        step = gridGroup.DepthStep < gridGroup.WidthStep ? gridGroup.DepthStep : gridGroup.WidthStep;
      }

      foreach (EvaluatedPoint ep in group.EvaluatedPoints)
        if (ep.IsEnabled)
        {
          if (!normal)
          {
            // In the camera case the rotation is rebuilt for each point, aiming E2 from the
            // point's position toward the camera; a point without a transformation is taken at the
            // origin.
            Vector3 position = Vector3.Zero;

            if (ep.Transformation != null)
              ep.Transformation.TransformPoint(ref position);

            transformation = MatrixD3.Rotation(Vector3.E2, illuminationCamera.CameraPosition - position, Vector3.Zero);
          }

          Ellipse ellipse = new Ellipse(step * 0.125);
          ellipse.Transform(MatrixD3.Rotation(Vector3.E1, AngleHelper.PIHalf));

          Line line = new Line(Vector3.Zero, Vector3.E2 * (step * 0.5));

          // Orientation is applied around the origin first, then the point's own transformation
          // moves the marker into place; the reverse order would rotate it about the wrong centre.
          if (transformation != null)
          {
            ellipse.Transform(transformation);
            line.Transform(transformation);
          }

          if (ep.Transformation != null)
          {
            ellipse.Transform(ep.Transformation);
            line.Transform(ep.Transformation);
          }

          // Every marker is appended to the same polyline mesh, so a group with no enabled points
          // yields an empty mesh rather than null.
          ellipse.Mesh(mesh, curveMeshParameters);
          line.Mesh(mesh, curveMeshParameters);
        }

      return mesh;
    }
  }
}
