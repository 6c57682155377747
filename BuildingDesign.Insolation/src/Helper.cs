/*
 * Registers the insolation-related dynamic properties and precomputes a table of the times of day,
 * one entry every Step seconds. Some properties belong to a project (date, angle to north, GPS
 * coordinates, meridian convergence, minimal sun height angle, time interval); the others (wall
 * normal, opening area, opening node) are kept out of serialization and disabled in the editor.
 * The project-level change handlers all clear the light calculator's computed values, and the
 * angle and GPS handlers also refresh the north arrow or the derived meridian convergence. The
 * rest of the class holds sun geometry formulas, sun color interpolation, evaluation point
 * placement for openings, and a 2D north arrow overlay that is created, found by its tag and
 * animated into a corner of the render window.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Containments;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D2;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Animations;
using LorsaRa.Modelling.Scene.Animations.D2;
using LorsaRa.Modelling.Scene.Animations.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D2;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Geolocation;
using BuildingDesign.Project;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using SceneNodeTransformationAnimation = LorsaRa.Modelling.Scene.Animations.D2.SceneNodeTransformationAnimation;
using TextNode = LorsaRa.Modelling.Scene.Nodes.D2.TextNode;

namespace BuildingDesign.Insolation
{
	/// <summary>
	/// Every static property below is assigned in the static constructor, so the properties exist
	/// before any handler or helper in this class reads them.
	/// </summary>
	public static class Helper
  {
    #region Static properties

    /// <summary>
    /// Project date, shown as a short date; changing it clears the computed light values.
    /// </summary>
    public static readonly DynamicProperty InsolationDateProperty;

    /// <summary>
    /// Project rotation relative to north, stored in radians; changing it clears the computed light
    /// values and re-animates the north arrow.
    /// </summary>
    public static readonly DynamicProperty AngleToNorthProperty;

    /// <summary>
    /// Vector written by SetWallNormalToPoints; it defaults to zero, is not saved and cannot be
    /// edited.
    /// </summary>
    public static readonly DynamicProperty WallNormalProperty;

    /// <summary>
    /// Its registered name comes from nameof of the field itself; it is neither saved nor editable.
    /// </summary>
    public static readonly DynamicProperty OpeningAreaProperty;

    /// <summary>
    /// Holds a geometry node reference, null by default, and is not serialized.
    /// </summary>
    public static readonly DynamicProperty OpeningNodeProperty;

    public static readonly DynamicProperty GPSCoordinatesProperty;
    /// <summary>
    /// Derived value in radians, shown in degrees and read-only; in the code here it is only
    /// written by OnGPSCoordinatesChanged.
    /// </summary>
    public static readonly DynamicProperty MeridianConvergenceProperty;

    public static readonly DynamicProperty MinimalSunHeightAngleProperty;

    public static readonly DynamicProperty TimeIntervalProperty;

    /// <summary>
    /// Spacing of TimeValues in seconds and the divisor that turns seconds into minutes in
    /// FormatTime.
    /// </summary>
    public const double Step = 60;
    public const double RoomInsolationLimit = 5400;
    public const double MinimalRoomInsolation = 5400;
    public const double MinimalSurfaceInsolation = 10800;
    public const double MinimalSurfaceInsolationPercentage = 50;
    public const double MinimalRoomInsolationBalance = 216000;

    #endregion

    #region Constructor

    static Helper()
    {
      // 60 * 60 * 24 = 86400 seconds.
      double secondsPerDay = 60 * 60 * 24;

      WallNormalProperty = DynamicProperty.Register("WallNormal", Vector3.Zero);
      Metadata.IsEnabled[WallNormalProperty.Metadata] = false;
      WallNormalProperty.SerializeValue = false;
      OpeningAreaProperty = DynamicProperty.Register<double>(nameof(OpeningAreaProperty), 0);
      Metadata.IsEnabled[OpeningAreaProperty.Metadata] = false;
      OpeningAreaProperty.SerializeValue = false;

      InsolationDateProperty = DynamicProperty.RegisterUnset<DateTime>("InsolationDate", typeof(DynamicProperties), false);
      Metadata.Name.SetValue(InsolationDateProperty.Metadata, new ResourceValue<string>("InsolationDate"));
      Metadata.Group.SetValue(InsolationDateProperty.Metadata, BuildingDesign.Helper.ComputationGroup);
      InsolationDateProperty.PropertyChanged += OnInsolationDateChanged;
      // Formats the date with the culture's short date pattern "d"; any value that is not a
      // DateTime shows as an empty string.
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[InsolationDateProperty.Metadata] = (IValueConverter)new DelegateConverter(v => v is DateTime ? ((DateTime)v).ToString("d") : string.Empty);
      
      AngleToNorthProperty = DynamicProperty.RegisterUnset<double>("AngleToNorth", typeof(DynamicProperties), false);
      Metadata.Name.SetValue(AngleToNorthProperty.Metadata, new ResourceValue<string>("AngleToNorth"));
      Metadata.Group.SetValue(AngleToNorthProperty.Metadata, BuildingDesign.Helper.ComputationGroup);
			Metadata.Quality[AngleToNorthProperty.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Radian;
			Metadata.NumberFormat[AngleToNorthProperty.Metadata] = "0.##";
			AngleToNorthProperty.PropertyChanged += OnAngleToNorthChanged;

      OpeningNodeProperty = DynamicProperty.Register<IGeometryNode<Vector3>>("OpeningNode", null);
      Metadata.IsEnabled[OpeningNodeProperty.Metadata] = false;
      OpeningNodeProperty.SerializeValue = false;
      
      GPSCoordinatesProperty = DynamicProperty.RegisterUnset<GPSCoordinates>(nameof(GPSCoordinates), typeof(DynamicProperties), false);
      Metadata.Name.SetValue(GPSCoordinatesProperty.Metadata, new ResourceValue<string>("GPSCoordinates"));
      Metadata.Group[GPSCoordinatesProperty.Metadata] = BuildingDesign.Properties.Resources.Computation;
      GPSCoordinatesProperty.PropertyChanged += OnGPSCoordinatesChanged;
      // Shows both coordinates with their resource labels, rounded to two decimals; values of
      // other types show as empty.
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[GPSCoordinatesProperty.Metadata] = (IValueConverter)new DelegateConverter(v => v is GPSCoordinates g ? $"{LorsaRa.Common.Properties.Resources.Latitude}: {g.Latitude.FormatWithRounding("F2")} {LorsaRa.Common.Properties.Resources.Longitude}: {g.Longitude.FormatWithRounding("F2")}" : string.Empty);
      
      MeridianConvergenceProperty = DynamicProperty.RegisterUnset<double>("MeridianConvergence", typeof(DynamicProperties), false);
      Metadata.Name.SetValue(MeridianConvergenceProperty.Metadata, new ResourceValue<string>("MeridianConvergence"));
      Metadata.Group.SetValue(MeridianConvergenceProperty.Metadata, BuildingDesign.Helper.ComputationGroup);
      Metadata.NumberFormat[MeridianConvergenceProperty.Metadata] = "F2";
      Metadata.Quality[MeridianConvergenceProperty.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Radian;
      Metadata.DisplayQuality[MeridianConvergenceProperty.Metadata] = LorsaRa.Common.Qualities.Units.ArcDegree;
      // Read-only because OnGPSCoordinatesChanged recomputes it from the longitude.
      Metadata.IsReadOnly[MeridianConvergenceProperty.Metadata] = true;

      MinimalSunHeightAngleProperty = DynamicProperty.RegisterUnset<double>("MinimalSunHeightAngle", typeof(DynamicProperties), false);
      Metadata.Name.SetValue(MinimalSunHeightAngleProperty.Metadata, new ResourceValue<string>("MinimalSunHeightAngle"));
      Metadata.Group.SetValue(MinimalSunHeightAngleProperty.Metadata, BuildingDesign.Helper.ComputationGroup);
      Metadata.Group.SetValue(MinimalSunHeightAngleProperty.Metadata, Properties.Resources.Insolation, null, "Settings");
      Metadata.NumberFormat[MinimalSunHeightAngleProperty.Metadata] = "F2";
      Metadata.Quality[MinimalSunHeightAngleProperty.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Radian;
      Metadata.DisplayQuality[MinimalSunHeightAngleProperty.Metadata] = LorsaRa.Common.Qualities.Units.ArcDegree;
      // One degree converted to radians, about 0.01745, as the editor step.
      Metadata.StepChange[MinimalSunHeightAngleProperty.Metadata] = AngleHelper.DegreeToRadian(1);
      // Rejects negative angles through the shared validation rule.
      LorsaRa.Common.WPF.Metadata.ValidationRule[MinimalSunHeightAngleProperty.Metadata] = BuildingDesign.Helper.GreaterThanOrZeroValidationRule;
      MinimalSunHeightAngleProperty.PropertyChanged += OnMinimalSunHeightAngleChanged;

      TimeIntervalProperty = DynamicProperty.RegisterUnset<IIntervalWritable<double>>("TimeInterval", typeof(DynamicProperties), false);
      Metadata.Name.SetValue(TimeIntervalProperty.Metadata, new ResourceValue<string>("TimeInterval"));
      Metadata.Group[TimeIntervalProperty.Metadata] = BuildingDesign.Properties.Resources.Computation;
      // An interval from 0 to 86399 is shown as "0:00 - 23:59"; a value that is not an interval
      // falls back to ToString, and null stays null.
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[TimeIntervalProperty.Metadata] = (IValueConverter)new DelegateConverter(i => i is IInterval<double> interval ? interval.FromValue.FormatTime() + " - " + interval.ToValue.FormatTime() : i?.ToString());


      // create time values of a day
      double time = 0;
      // Both operands are cast to int, so 86400 / 60 gives 1440 entries: 0, 60, 120, ... 86340.
      TimeValues = new double[(int)secondsPerDay / (int)Step];
      for (int i = 0; i < TimeValues.Length; i++)
      {
        TimeValues[i] = time;
        time += Step;
      }
    }

    #endregion

    
    public static double[] TimeValues { get; }

    /// <summary>
    /// 900 is a multiple of Step, 15 table entries.
    /// </summary>
    public static int DefaultTimeIntervalStep => 900;
    /// <summary>
    /// Closed interval covering the whole day up to 86399, so every TimeValues entry falls inside
    /// it; each access builds a new instance.
    /// </summary>
    public static TimeInterval DefaultTimeInterval => new TimeInterval(0, true, 24 * 60 * 60 - 1, true);

    #region Methods

    /// <summary>
    /// Keeps the table entries that the interval contains, preserving their order.
    /// </summary>
    public static double[] ExtractTimeValues(IInterval<double> limitingInterval)
    {
      // With no interval the shared TimeValues array itself is returned, not a copy; otherwise a
      // new filtered array is built.
      return limitingInterval == null ? TimeValues : TimeValues.Where(v => limitingInterval.Contains(v)).ToArray();
    }

    #region FormatTime

    /// <summary>
    /// Splits seconds into whole hours and whole minutes and drops leftover seconds: 45296 gives
    /// hour 12, remainder 2096, minute 34, so "12:34". Hours are not wrapped, so 90000 gives
    /// "25:00".
    /// </summary>
    public static string FormatTime(this double time)
    {
      int hour = (int)(time / (60 * 60));
      int minute = (int)(time % (60 * 60) / Step);
      return $"{hour}:{minute:D2}"; 
    }

    #endregion

    #region EnsureArrowNode

    /// <summary>
    /// Ensures that NorthArrow node exists in the current render window of the scene editor.
    /// If not then insert it into the current render window.
    /// </summary>
    /// <param name="sceneEditor">Scene editor to ensure the arrow node in. </param>
    public static void EnsureArrowNode(ProjectViewModel.ProjectSceneEditor sceneEditor)
    {
      var renderWindow = sceneEditor.CurrentRenderWindow;
      if (renderWindow == null)
        return;

      // The lookup is by tag among the direct children of the 2D root, so only one arrow is ever
      // added through this method.
      var arrowNode = renderWindow.GetNorthArrow();
      if (arrowNode != null)
        return;

      var node = CreateNorthArrow2D();
      var children = renderWindow.SceneViewer2D.SceneManager.Root.Children;
      children.Add(node);
      
      // The new node has never been transformed; this call animates it into the corner and rotates
      // it toward north.
      UpdateNorthArrowTransformation(sceneEditor.ProjectViewModel);
    }

    #endregion

    #region UpdateNorthArrowTransformation

    /// <summary>
    /// Updates the transformation of the north arrow in the current render window according to the settings in the project.
    /// </summary>
    /// <param name="projectViewModel">ProjectViewModel to update arrow transform in. </param>
    public static void UpdateNorthArrowTransformation(ProjectViewModel projectViewModel)
    {
      // A null view model throws, while a missing editor, render window or host size below just
      // returns.
      ValidationHelper.ValidateNonNullArgument(projectViewModel, nameof(projectViewModel));
      
      var sceneEditor = projectViewModel.SceneEditor;
      var renderWindow = sceneEditor?.CurrentRenderWindow;
      // The corner position depends on the host size, so nothing is done until the window has been
      // measured.
      if (renderWindow == null || !renderWindow.Host.HasSize)
        return;

      var arrowNode = renderWindow.GetNorthArrow();
      if (arrowNode == null)
        return; // arrow node does not exist in current render window

      // The project angle is read in radians.
      double angle = (projectViewModel.Model as Project.Project).Value<double>(AngleToNorthProperty);
      var newValue = CreateNorthArowTransformation(renderWindow.SceneViewer.View.ToMatrixD3(), renderWindow.Host.Size, angle);
      // A tolerance of 0.0001 keeps repeated calls with an unchanged view or angle from queuing
      // animations that move nothing.
      if (!newValue.Equals(arrowNode.Transformation.ToMatrixD2(), 0.0001))
      { 
        var arrowAnimation = new SceneNodeTransformationAnimation(arrowNode, newValue, ProjectViewModel.LongAnimationTime);
        projectViewModel.AnimationManager.AddAnimation(arrowAnimation);
      }
    }

    #endregion

    #region RotateCameraToNorth

    public static void RotateCameraToNorth(ProjectViewModel projectViewModel)
    {
      // A null argument falls back to the application's current project view model.
      projectViewModel = projectViewModel ?? BuildingDesignInitialization.Instance.ProjectsViewModel.CurrentProjectViewModel as ProjectViewModel;

      var renderWindow = projectViewModel.SceneEditor.CurrentRenderWindow;
      if (renderWindow == null)
        return;

      double angle = (projectViewModel.Model as Project.Project).Value<double>(AngleToNorthProperty);
      // Works on a copy so the current camera stays untouched as the animation's starting state.
      var newCamera = renderWindow.SceneViewer.Camera.CloneOrDefault(null);
      newCamera.SetCameraView(CameraView.Top);
      // After the top view, the copy is turned about E2 by minus the project angle, so north
      // points up on screen.
      newCamera.Transform(MatrixD3.Rotation(Vector3.E2, -angle));
      // Refits the rotated camera to the scene bounding box with the viewer padding and the host
      // aspect ratio.
      newCamera.Zoom(renderWindow.SceneViewer.SceneBoundingBox, renderWindow.SceneViewer.Padding, SizeModes3D.FitAll, renderWindow.Host.AspectRatio);
      // The animation type is chosen by the camera type; a camera of any other type is left as it
      // is.
      if (newCamera is OrthographicCameraNode)
      {
        var animation = new OrthographicCameraAnimation(renderWindow.SceneViewer.Camera as OrthographicCameraNode, newCamera as OrthographicCameraNode, ProjectViewModel.LongAnimationTime);
        projectViewModel.AnimationManager.AddAnimation(animation);
        return;
      }

      if (newCamera is PerspectiveCameraNode)
      {
        var animation = new PerspectiveCameraAnimation(renderWindow.SceneViewer.Camera as PerspectiveCameraNode, newCamera as PerspectiveCameraNode, ProjectViewModel.LongAnimationTime);
        projectViewModel.AnimationManager.AddAnimation(animation);
      }
    }

    #endregion

    #region SetWallNormalToPoints

    /// <summary>
    /// Gives every point the same wall normal vector, taken from the first point's orientation.
    /// </summary>
    public static void SetWallNormalToPoints(GridNodeOnSurfaceFactory gridNodeOnSurfaceFactory, ISceneNode<Vector3>[] points)
    {
      // Does nothing without a factory or points, or when the factory's surface geometry is not
      // planar.
      if (gridNodeOnSurfaceFactory == null || points.IsNullOrEmpty())
        return;

      var surfaceNode = gridNodeOnSurfaceFactory.SurfaceNode;
      if (!(surfaceNode?.Geometry is IPlanarGeometry))
        return;

      var value = Vector3.E2;
      // If the first point has no global transformation, the untransformed E2 is stored.
      points[0].GlobalTransformation?.TransformVector(ref value);
      foreach (var node in points)
      {
        // The first point's vector is stored on every point, whatever their own transformations.
        node.DP.SetValueFast(WallNormalProperty, value);
      }
    }

    /// <summary>
    /// Only Project senders that have a view model are handled; the cleared values make the next
    /// light computation use the new date.
    /// </summary>
    private static void OnInsolationDateChanged(object sender, PropertyChangedEventArgs e)
    {
      if (!(sender is Project.Project project))
        return;

      var projectViewModel = BuildingDesignInitialization.Instance.ProjectsViewModel.GetProjectViewModel(project) as ProjectViewModel;
      if (projectViewModel == null)
        return;

      projectViewModel.LightCalculator.ClearComputedValues();
    }

    #endregion

		#region OnMinimalSunHeightAngleChanged

		private static void OnMinimalSunHeightAngleChanged(object sender, PropertyChangedEventArgs e)
    {
      if (!(sender is Project.Project project))
        return;

      var projectViewModel = BuildingDesignInitialization.Instance.ProjectsViewModel.GetProjectViewModel(project) as ProjectViewModel;
      if (projectViewModel == null)
        return;

      projectViewModel.LightCalculator.ClearComputedValues();
    }

    #endregion

    #region OnAngleToNorthChanged

    /// <summary>
    /// Besides clearing the computed values, rotates the north arrow to the new angle.
    /// </summary>
    private static void OnAngleToNorthChanged(object sender, PropertyChangedEventArgs e)
    {
      if (!(sender is Project.Project project))
        return;

      var projectViewModel = BuildingDesignInitialization.Instance.ProjectsViewModel.GetProjectViewModel(project) as ProjectViewModel;
      if (projectViewModel == null)
        return;

      projectViewModel.LightCalculator.ClearComputedValues();
      UpdateNorthArrowTransformation(projectViewModel);
    }

    #endregion

    #region OnGPSCoordinatesChanged

		private static void OnGPSCoordinatesChanged(object sender, PropertyChangedEventArgs e)
		{
			if (!(sender is Project.Project project))
				return;

      // Runs before the view model lookup, so the convergence is refreshed even for a project
      // without a view model; the longitude is stored in degrees and converted to radians first.
      project.SetValue(MeridianConvergenceProperty, GetMeridianConvergence(AngleHelper.DegreeToRadian(project.Value<GPSCoordinates>(GPSCoordinatesProperty).Longitude)));
			var projectViewModel = BuildingDesignInitialization.Instance.ProjectsViewModel.GetProjectViewModel(project) as ProjectViewModel;
			if (projectViewModel == null)
				return;

			projectViewModel.LightCalculator.ClearComputedValues();
		}

		#endregion

		/// <summary>
		/// Tag that GetNorthArrow searches for among the 2D root children.
		/// </summary>
		public const string NorthArrowNodeTag = "NorthArrow";
    /// <summary>
    /// Half-length of the arrow cross in scene units, also used as the corner margin.
    /// </summary>
    private const double _arrowSize = 0.01;

    /// <summary>
    /// Interpolation ends for GetSunColor: _yellow for high sun, _red for low sun.
    /// </summary>
    private static Vector3 _yellow = new Vector3(1, 1, 0.2);
    private static Vector3 _red = new Vector3(0.45, 0.25, 0.1);

    #region CreateNorthArrow2D

    /// <summary>
    /// Builds a four-pointed star as a polyline mesh drawn in a color that contrasts with the
    /// editor background, plus an "S" text node, all under one parent tagged NorthArrowNodeTag.
    /// </summary>
    public static ISceneNode<Vector2> CreateNorthArrow2D()
    {
      var polylineParameters = new CurveMeshParameters<Vector2>(new UniformParametricCurveMesher(1), 100);
      var backgroundColor = ApplicationSettings.Instance.GetValue<IColor>(BuildingDesign.Helper.EditorBackgroundProperty);
      var contrastColor = ColorHelper.GetContrastColor(ColorHelper.ToScRGB(backgroundColor));
      var material = new CurveMaterial<Vector2>(1, new ColorBrush(contrastColor), CurveDashStyles.Solid, polylineParameters);

      // 0.01 / 7 is about 0.00143; the four inner corners sit at plus or minus that value on both
      // axes.
      double textSeparationDistance = _arrowSize / 7d;
      var points = new List<Vector2>();
      points.Add(new Vector2(-_arrowSize, 0));
      points.Add(new Vector2(0, -_arrowSize));
      points.Add(new Vector2(_arrowSize, 0));
      points.Add(new Vector2(0, _arrowSize));
      points.Add(new Vector2(-textSeparationDistance, -textSeparationDistance));
      points.Add(new Vector2(textSeparationDistance, -textSeparationDistance));
      points.Add(new Vector2(textSeparationDistance, textSeparationDistance));
      points.Add(new Vector2(-textSeparationDistance, textSeparationDistance));
      var segments = new List<IndexPolyline>();
      // Segments 0-2 and 1-3 are the horizontal and vertical lines of the cross; the third segment
      // runs tip, inner corner, tip, and so on, back to point 0, drawing the star outline.
      segments.Add(new IndexPolyline(0, 2));
      segments.Add(new IndexPolyline(1, 3));
      segments.Add(new IndexPolyline(0, 4, 1, 5, 2, 6, 3, 7, 0));
      

      var x2Node = new SceneNode<Vector2>();
      x2Node.Children.Add(new PolylineMesh(points, segments).Node2D(material));

      var sIndicator = Project.Helper.CreateTextMaterial2D(contrastColor, 10, RelativePositions.BottomCenter);
      var sTextNode = new TextNode("S", sIndicator);
      // Moves the label past the tip at (0, _arrowSize) by the inner offset; the BottomCenter
      // anchor is passed to the text material.
      sTextNode.Transform(MatrixD2.Translation(0, _arrowSize + textSeparationDistance));
      x2Node.Children.Add(sTextNode);
			x2Node.Tag = NorthArrowNodeTag;

			return x2Node;
    }

    #endregion

    #region GetNorthArrow

    /// <summary>
    /// Returns the first direct child of the 2D scene root that carries the arrow tag, or null;
    /// nested nodes are not searched.
    /// </summary>
    public static ISceneNode<Vector2> GetNorthArrow(this RenderWindow<Vector3> renderWindow)
    {
      return renderWindow.SceneViewer2D.SceneManager.Root.Children.FirstOrDefault(n => object.Equals(n.Tag, NorthArrowNodeTag));
    }

    #endregion

    #region GetHeightAngle

    /// <summary>
    /// Solar altitude from sin h = sin(latitude) sin(declination) + cos(latitude) cos(declination)
    /// cos(hourAngle), with all angles in radians; latitude 0, declination 0 and hour angle 0 give
    /// π/2.
    /// </summary>
    public static double GetHeightAngle(double latitude, double declination, double hourAngle)
    {
      return Math.Asin(Math.Sin(latitude) * Math.Sin(declination) + Math.Cos(latitude) * Math.Cos(declination) * Math.Cos(hourAngle));
    }

		#endregion

    #region GetMeridianConvergence

    /// <summary>
    /// Converts radians to degrees, applies (24.8333333 - longitude) / 1.34, and converts back to
    /// radians; a longitude of 14.1° gives about 8.01°, or 0.1398 rad, and 24.8333333° gives zero.
    /// </summary>
    public static double GetMeridianConvergence(double longitude)
    {
      return AngleHelper.DegreeToRadian((24.8333333 - AngleHelper.RadianToDegree(longitude)) / 1.34);
		}

    #endregion

    #region GetSunColor

    /// <summary>
    /// Interpolates linearly between _red and _yellow; 0.27 gives the relative value 0.18 / 0.36 =
    /// 0.5 and the color (0.725, 0.625, 0.15).
    /// </summary>
    public static ColorScRGB GetSunColor(double sunHeightAngle)
    {
      // The angle > 0.45 => Vector(1, 1, 0.2), the angle < 0.09 => Vector(0.45, 0.25, 0.1), somewhere between red and yellow
      const double yellowHeightAngle = 0.45;
      const double redHeightAngle = 0.09;
      double relativeHeightAngle = (sunHeightAngle - redHeightAngle) / (yellowHeightAngle - redHeightAngle);

      // Clamping keeps the color between the two end colors for any angle.
      if (relativeHeightAngle > 1)
        relativeHeightAngle = 1;
      else if (relativeHeightAngle < 0)
        relativeHeightAngle = 0;

      var sunColor = (_yellow - _red) * relativeHeightAngle + _red;
      return new ColorScRGB((float)sunColor.X1, (float)sunColor.X2, (float)sunColor.X3);
    }

    #endregion

    #region GenerateEvaluatedPoint

    /// <summary>
    /// Chooses a point on an extruded opening at which light is evaluated, in the room's
    /// coordinates, together with the up vector and the opening's normal in room space, the wall
    /// normal in global space and the bottom area; it returns false, with every output zero, when
    /// the opening is not an ExtrudedGeometryVector or has no bottom bounding box, and also returns
    /// false when no candidate point lies inside the opening solid.
    /// </summary>
    public static bool GenerateEvaluatedPoint(ISceneNode<Vector3> room, IGeometryNode<Vector3> opening, DynamicProperty glassToParapetDistanceProperty, out Vector3 up, out Vector3 normal, out Vector3 point, out Vector3 wallNormal, out double openingArea)
    {
      wallNormal =  point =  normal = up = Vector3.Zero;
      openingArea = 0;

      if (!(opening.Geometry is ExtrudedGeometryVector extrude))
        return false;

      var bottomBoundingBox = extrude.Bottom.BoundingBox;
      if (bottomBoundingBox == null)
        return false;

      up = Vector3.E2;
      normal = extrude.Top.PlaneNormal.Negated;

      // The parapet distance is capped at the extrusion height.
      double heightAboveParapet = glassToParapetDistanceProperty != null ? opening.Value<double>(glassToParapetDistanceProperty) : 0;
      if (heightAboveParapet > extrude.Height)
        heightAboveParapet = extrude.Height;

      // Starts from the bottom face's bounding box center, moved down to its lowest local X2.
      point = bottomBoundingBox.Position;
      point.X2 = bottomBoundingBox.MinCorner.X2;

      // Without a room transformation, point, normal and up stay in the opening's own coordinates.
      var roomTransformation = opening.Transformation(room);
      if (roomTransformation != null)
      {
        double opening2offset = 0.3;
        roomTransformation.TransformVector(ref normal);
        // A dot product below 0.99 means the normal is more than about 8.1° from vertical, so the
        // opening is treated as a wall opening.
        if (Math.Abs(normal.DotProduct(Vector3.E2)) < 0.99)
        {
          var offset = new Vector3(0, opening2offset, 0);
          bool adjusted = false;
          point += Vector3.E3Negated * heightAboveParapet;
          Vector3 p = roomTransformation.TransformPoint(point);
          // Target room-space height: at least 1.2, and at least 0.3 above the point plus the rise
          // along the normal over the part of the extrusion above the parapet.
          double minHeight = Math.Max(1.2, 0.3 + p.X2 + normal.X2 * (extrude.Height - heightAboveParapet));
          // A point at room height 0.5 with a horizontal normal gives minHeight 1.2; since 0.5 <
          // 0.9, the lift becomes 0.7.
          if (p.X2 < minHeight - opening2offset)
          {
            opening2offset = minHeight - p.X2;
            offset.X2 = opening2offset;
            adjusted = true;
          }

          roomTransformation.TransformVector(ref offset);
          roomTransformation.TransformVector(ref up);
          // Rescales the room-space offset so its vertical part equals the lift; the offset is
          // then mapped back into opening coordinates before it is added.
          if (Math.Abs(offset.X2) > 1e-12)
            offset *= opening2offset / offset.X2;

          roomTransformation?.Inverse.TransformVector(ref offset);
          // An unadjusted offset that points down in local X2, or goes past 75% of the
          // half-height, is dropped in favour of the bottom face middle.
          if (!adjusted && (offset.X2 < -1e-12 || offset.X2 > bottomBoundingBox.HalfSize.X2 * 0.75))
            point = extrude.Bottom.Middle;
          else
            point += offset;

          var surfaceShape = opening.Geometry.CreateIntersectable();
          // Fallback: the bottom face middle shifted by the parapet distance, tried only when the
          // adjusted point lies outside the solid.
          if (!surfaceShape.SolidContains(point))
            point = extrude.Bottom.Middle + Vector3.E3Negated * heightAboveParapet;

          if (!surfaceShape.SolidContains(point))
            return false;
        }
        else
        { 
          point = bottomBoundingBox.Position;
          point.X3 -= heightAboveParapet;
          roomTransformation.TransformVector(ref up);
        }
      }

      wallNormal = Vector3.E3Negated;
      // Unlike normal, which is in room space, the wall normal is taken into global space.
      opening.GlobalTransformation?.TransformVector(ref wallNormal);

      roomTransformation?.TransformPoint(ref point);

      // The opening area is the area of the bottom face.
      openingArea = extrude.Bottom.Area;
      return true;
    }

		#endregion

		/// <summary>
		/// Turns a normal into a horizontal unit vector by zeroing its X2 part and normalizing; the
		/// normal is changed only on success.
		/// </summary>
		public static bool GetHorizontalNormal(ref Vector3 normal)
		{
			// A vector with squared length at or below 1e-9 is rejected as having no direction.
			bool isValid = normal.NormSquared > 1e-9;
			if (isValid)
			{
        // The dot product is read as a cosine, so this is the angle from E2 for a unit normal;
        // normals within 30° of vertical are rejected. (0.707, 0.707, 0) is at 45° and becomes (1,
        // 0, 0).
        if (Math.Acos(normal.DotProduct(Vector3.E2)) > AngleHelper.DegreeToRadian(30))
        { 
				  normal.X2 = 0;
				  normal.Normalize();
        }
        else
          isValid = false;
			}

			return isValid;
		}


		#region GetMinimalSunHeightAngle

		/// <summary>
		/// The arguments come in the order declination, latitude, the reverse of GetHeightAngle.
		/// </summary>
		public static double GetMinimalSunHeightAngle(double declination, double latitude)
		{
      // tan 55° is about 1.428.
      double aspectRatio = Math.Tan(AngleHelper.DegreeToRadian(55));
      
      double a = aspectRatio * aspectRatio * Math.Sin(latitude) * Math.Sin(latitude) + 1;
      double b = -2 * aspectRatio * aspectRatio * Math.Sin(latitude) * Math.Cos(latitude) * Math.Tan(declination);
      double c = aspectRatio * aspectRatio * Math.Cos(latitude) * Math.Cos(latitude) * Math.Tan(declination) * Math.Tan(declination) - 1;
      // Takes the larger root of the quadratic a·x² + b·x + c = 0 as the cosine of an angle; a
      // negative discriminant or a root outside [-1, 1] makes Math.Sqrt or Math.Acos return NaN,
      // which passes through to the result.
      double angle = Math.Acos((-b + Math.Sqrt(b * b - 4 * a * c)) / (2 * a));
      // The same altitude formula as GetHeightAngle, evaluated at that angle plus 22.5°.
      return Math.Asin(Math.Sin(declination) * Math.Sin(latitude) + Math.Cos(declination) * Math.Cos(latitude) * Math.Cos(angle + AngleHelper.DegreeToRadian(22.5)));
    }

		#endregion

		#region CreateNorthArowTransformation

		/// <summary>
		/// Works out the direction the camera faces as a full-turn angle and combines it with the
		/// project angle to give the arrow's rotation.
		/// </summary>
		private static MatrixD2 CreateNorthArowTransformation(MatrixD3 view, Size2 renderWindowSize, double angleToNorth)
    {
      var viewDir = Vector3.E3Negated;
      view.TransformVector(ref viewDir);
      // Projects the direction with Plane.ProjectVectorOnPlane using E3 before the angle to E2 is
      // measured.
      viewDir = Plane.ProjectVectorOnPlane(Vector3.E3, viewDir);
      double viewAngle = 0;
      // A projected length at or below 0.1 (squared 0.01) gives no usable heading, so the view
      // angle stays 0.
      if (viewDir.NormSquared > 0.01)
      {
        viewAngle = LorsaRa.Math.LinearAlgebra.Helper.Angle(viewDir, Vector3.E2);
        // Helper.Angle returns an unsigned angle up to π; a negative X1 mirrors it to 2π minus the
        // angle, covering the full turn.
        if (viewDir.X1 < 0)
          viewAngle = 2 * Math.PI - viewAngle;
      }

      return CreateNorthArowTransformation(renderWindowSize, -angleToNorth - viewAngle);
    }

    /// <summary>
    /// Rotates the arrow by the given angle and then places it in the window's lower right area,
    /// two arrow sizes in from both edges.
    /// </summary>
    private static MatrixD2 CreateNorthArowTransformation(Size2 viewportSize, double angle)
    {
      // move Arrow node to right-down corner of the renderWindow and rotate it so its top points to north using Camera view direction
      double height = LorsaRa.Common.Helper.WPFPointToMeter * (double)viewportSize.Height;
      double width = LorsaRa.Common.Helper.WPFPointToMeter * (double)viewportSize.Width;
      var result = MatrixD2.Rotation(angle);
      // The translation takes the center as origin: x = width/2 - 2·_arrowSize, y = -height/2 +
      // 2·_arrowSize.
      result.Translate(new Vector2(width * 0.5 - _arrowSize - _arrowSize, -height * 0.5 + _arrowSize + _arrowSize));
      return result;
    }

    #endregion

    #endregion
  }
}
