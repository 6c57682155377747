/*
 * Shows the sun as a coloured sphere, together with its daily path, in a 3D view mode that can be
 * switched on and off. Enabling stores the view mode, then finds the sun node by its fixed name or
 * creates it, positions it and adds a trajectory polyline. Disabling removes both nodes by name.
 * RealSunTime is serialized, and changing it moves the sun while a view mode is attached. Every
 * position lies on a sphere around the centre of the visible scene's bounding box, computed from
 * the project's date, GPS coordinates and angle to north.
 */
using System;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.XML;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Animations.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Geolocation;
using BuildingDesign.Insolation;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;
using InsolationHelper = BuildingDesign.Insolation.Helper;

namespace BuildingDesign.EN17037;

public class SunPositionViewModeItem : ViewModeItem<Vector3>
{
    /// <summary>
    /// These fixed node names are the only way the item finds its scene nodes again when it updates
    /// or removes them.
    /// </summary>
    private static readonly string _trajectoryNodeId = "SunPositionTrajectoryNode_EN17037";

    private static readonly string _sunNodeId = "SunPositionNode_EN17037";

    public const string DefaultId = "SunPosition_EN17037";

    private ViewMode3D _viewMode;
    
    /// <summary>
    /// Seconds since midnight. The default of 12 * 3600 = 43200 is noon.
    /// </summary>
    private double _realSunTime;

    public class Activator : ViewModeItem<Vector3>.Activator
    {
        /// <summary>
        /// Restores the name, falling back to the localized default, along with RealSunTime (0 if
        /// absent) and IsEnabled (false if absent). The time is written to the field directly, so
        /// restoring it raises no property change.
        /// </summary>
        public override object CreateObject(IDeserializationData data)
        {
            return new SunPositionViewModeItem(data.GetPropertyValue<string>(nameof(ViewModeItem<Vector3>.Name)) ?? BuildingDesign.Insolation.Properties.Resources.ShowSunPosition)
            {
                _realSunTime = data.GetPropertyValue(nameof(RealSunTime), 0d),
                IsEnabled = data.GetPropertyValue(nameof(ViewModeItem<Vector3>.IsEnabled), false)
            };
        }
    }

    public SunPositionViewModeItem(string name)
        : base(DefaultId, name)
    {
        _realSunTime = 12d * 3600d;
        // The handlers are registered here so that enabling and disabling add and remove this
        // instance's nodes.
        OnEnabled.Add(AddSunPosition);
        OnDisabled.Add(RemoveSunPosition);
    }

    public double RealSunTime
    {
        get { return _realSunTime; }
        set
        {
            // The inequality flag tells SetValue whether the value actually changed, so assigning
            // the same time counts as no change.
            SetValue(nameof(RealSunTime), _realSunTime != value, value, ref _realSunTime);
        }
    }

    public override void Serialize(ISerializationData data)
    {
        base.Serialize(data);

        // Written under the same names that the Activator reads back. Name is stored as an
        // attribute.
        data.AddValueType(RealSunTime, nameof(RealSunTime));
        data.Add(Name, nameof(Name), SerializationType.Attribute);
    }

    /// <summary>
    /// The clone must not share the view mode or the handlers of the source. The enable and disable
    /// handlers are rebound to the clone's own methods; otherwise toggling the clone would add or
    /// remove the original's nodes. Both handler lists are cleared before the rebind.
    /// </summary>
    public override object Clone()
    {
        var clone = base.Clone() as SunPositionViewModeItem;
        clone._viewMode = null;
        clone.OnEnabled.Clear();
        clone.OnEnabled.Add(clone.AddSunPosition);
        clone.OnDisabled.Clear();
        clone.OnDisabled.Add(clone.RemoveSunPosition);
        return clone;
    }

    protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
    {
        base.DoOnPropertyChanged(propertyName, newValue, oldValue);

        // Repositions only when a view mode has been stored and the sun node is a direct child of
        // the scene root.
        if (propertyName == nameof(RealSunTime) && _viewMode != null)
            if (_viewMode?.SceneViewerHost?.SceneManager?.Root?.Children.FirstOrDefault(n => n.Name == _sunNodeId) is GeometryNode<Ellipsoid> node)
                SetSunPosition(node);
    }
    
    private void RemoveSunPosition(ViewMode3D mode)
    {
        // Uses the stored view mode rather than the mode argument, and leaves _viewMode set, so
        // later time changes still search the scene but no longer find a node.
        var root = _viewMode?.SceneViewerHost?.SceneManager?.Root;
        if (root != null)
        {
            root.Children.Remove(n => n.Name == _sunNodeId);
            root.Children.Remove(n => n.Name == _trajectoryNodeId);
        }
    }

    private void AddSunPosition(ViewMode3D mode)
    {
        // Stored so that later RealSunTime changes and the position helpers can reach the scene.
        _viewMode = mode;

        // Reuses an existing sun node, so enabling again does not add a second sphere.
        if (_viewMode?.SceneViewerHost?.SceneManager?.Root?.Children.FirstOrDefault(n => n.Name == _sunNodeId) is not GeometryNode<Ellipsoid> node)
        {
            // The initial radius of 5 is replaced by SetSunPosition, which sizes the sphere to the
            // scene.
            node = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(new Ellipsoid(5d), BuildingDesign.Project.Helper.CreateSurfaceMaterial(ColorHelper.ToScRGB(Colors.Yellow)));
            node.Name = _sunNodeId;
            SetSunPosition(node);

            _viewMode.SceneViewerHost.SceneManager.Root.Children.Add(node);
        }
        else
            SetSunPosition(node);

        // A new trajectory is built on every enable. The disable handler removes it by its name.
        GenerateSunTrajectory();
    }

    private void GenerateSunTrajectory()
    {
        // Without a visible bounding box, no trajectory is drawn.
        var box = _viewMode.SceneViewerHost?.SceneManager?.Scene?.VisibleGlobalBoundingBox;
        if (box == null)
            return;

        // Twice the box's half-diagonal, but at least 25, so the path stays around the model. For
        // example, a norm of 8 gives 25, and a norm of 40 gives 80.
        var radius = System.Math.Max(box.HalfSize.Norm * 2d, 25d);

        var coords = _viewMode.ProjectViewModel.Model.Value<GPSCoordinates>(InsolationHelper.GPSCoordinatesProperty);
        var date = _viewMode.ProjectViewModel.Model.Value<DateTime>(InsolationHelper.InsolationDateProperty);
        var angleToNorth = _viewMode.ProjectViewModel.Model.Value<double>(InsolationHelper.AngleToNorthProperty);

        // Sampling every 15 minutes gives 86400 / 900 = 96 points, plus one closing point, for 97.
        var points = new System.Collections.Generic.List<Vector3>(97);
        for (int time = 0; time < 24 * 3600; time += 15 * 60)
        {
            Helper.GetToSunDirection(coords, date.Day, date.Month, time, angleToNorth, 0d, out Vector3 toSun);
            points.Add(box.Position + toSun * radius);
        }

        // Repeating the first point closes the polyline into a loop.
        points.Add(points[0]);

        var node = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(new Polyline(new NotifyChangeList<Vector3>(points, false)), BuildingDesign.Project.Helper.CreateCurveMaterialFromApplicationSettings(Colors.Gray, 1d, true, CurveDashStyles.DashDot, 1d));
        node.Name = _trajectoryNodeId;

        _viewMode.SceneViewerHost.SceneManager.Root.Children.Add(node);
    }

    private void SetSunPosition(GeometryNode<Ellipsoid> sunNode)
    {
        var box = _viewMode.SceneViewerHost?.SceneManager?.Scene?.VisibleGlobalBoundingBox;
        if (box == null)
            return;

        var boxSize = box.HalfSize.Norm;
        // The sun's size is a tenth of the half-diagonal, clamped to the range 1 to 5. A norm of
        // 30 gives 3, a norm of 80 gives 8, clamped to 5, and a norm of 4 gives 0.4, raised to 1.
        var size = boxSize / 10d;
        
        if (size < 1d)
            size = 1d;
        else if (size > 5d)
            size = 5d;

        sunNode.Geometry.HalfSize = new Size3(size);

        // Uses the same radius formula as GenerateSunTrajectory, so for an unchanged box the sun
        // sits on the same sphere as the drawn path.
        var radius = System.Math.Max(boxSize * 2d, 25d);

        var coords = _viewMode.ProjectViewModel.Model.Value<GPSCoordinates>(InsolationHelper.GPSCoordinatesProperty);
        var date = _viewMode.ProjectViewModel.Model.Value<DateTime>(InsolationHelper.InsolationDateProperty);
        var angleToNorth = _viewMode.ProjectViewModel.Model.Value<double>(InsolationHelper.AngleToNorthProperty);

        Helper.GetToSunDirection(coords, date.Day, date.Month, RealSunTime, angleToNorth, 0d, out Vector3 toSun);
        // The colour is chosen from the X2 component of the sun direction.
        ColorScRGB color = InsolationHelper.GetSunColor(toSun.X2);

        // The sphere's colour changes only when its material is a surface material, which is then
        // replaced by a copy carrying the new brush.
        if (sunNode.Material is SurfaceMaterial<Vector3> sm)
            sunNode.Material = sm.CloneWithChange(new ColorBrush(color));

        // This is an absolute target position, the box centre plus the direction times the radius,
        // not an offset from the current position.
        var translation = MatrixD3.Translation(box.Position + toSun * radius);

        // The sun moves by animation rather than jumping. An existing animation restarts from the
        // node's current global transform toward the new target; otherwise a new one is added.
        var animation = _viewMode.ProjectViewModel.AnimationManager.GetObjectAnimation<SceneNodeTransformationAnimation>(sunNode);
        if (animation == null)
            _viewMode.ProjectViewModel.AnimationManager.AddAnimation(new SceneNodeTransformationAnimation(sunNode, translation, ProjectViewModel.LongAnimationTime));
        else
            animation.Reset(sunNode.GlobalTransformation.ToMatrixD3(), translation);
    }
}
