/*
 * Shows the sun in the 3D view. When the item is enabled, it adds a yellow sphere at the sun's
 * position for RealSunTime and a dashed gray loop of the sun's path over the whole day. When it is
 * disabled, both are removed by their fixed node names. AddSunPosition stores the view mode that
 * every later step reads, so RealSunTime changes move the sphere only after a first enable.
 * Location, date and angle to north are read from the project model on each update, and the sphere
 * moves by animation.
 */
using System;
using System.Collections.Generic;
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
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Geolocation;
using BuildingDesign.Insolation;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;

namespace BuildingDesign.Mimetra
{
    public class SunPositionViewModeItem : ViewModeItem<Vector3>
    {
        public new class Activator : ViewModeItem<Vector3>.Activator
        {
            /// <summary>
            /// Missing properties fall back to the localized resource name, a RealSunTime of 0.0
            /// and a disabled item; the initializer overwrites the constructor's noon default.
            /// </summary>
            public override object CreateObject(IDeserializationData data)
            {
                return new SunPositionViewModeItem(
                        data.GetPropertyValue<string>("Name", null) ?? Insolation.Properties.Resources.ShowSunPosition)
                    {
                        _realSunTime = data.GetPropertyValue("RealSunTime", 0.0),
                        IsEnabled = data.GetPropertyValue("IsEnabled", false)
                    };
            }
        }

        public SunPositionViewModeItem(string name)
            : base(DefaultId, name)
        {
            // Seconds since midnight, the same unit GenerateSunTrajectory passes to
            // GetToSunDirection; 12*3600 = 43200 is noon.
            _realSunTime = 12.0*3600;

            OnEnabled.Add(AddSunPosition);
            OnDisabled.Add(RemoveSunPosition);
        }

        public const string DefaultId = "SunPosition";
        private static readonly string _trajectoryNodeId = "SunPositionTrajectoryNode";
        private static readonly string _sunNodeId = "SunPositionNode";

        private ViewMode3D _viewMode;

        private double _realSunTime;

        public double RealSunTime
        {
            get { return _realSunTime; }
            set { SetValue(nameof(RealSunTime), (_realSunTime!=value), value, ref _realSunTime); }
        }

        #region ISerializable

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);

            data.AddValueType(RealSunTime, nameof(RealSunTime));
        }

        #endregion

        public override object Clone()
        {
            // The copy starts detached from any view mode and gets enable/disable handlers bound
            // to itself, so enabling it works on the copy's own state.
            var result = base.Clone() as SunPositionViewModeItem;

            result._viewMode = null;
            result.OnEnabled.Clear();
            result.OnEnabled.Add(result.AddSunPosition);
            result.OnDisabled.Clear();
            result.OnDisabled.Add(result.RemoveSunPosition);

            return result;
        }


        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            // Only RealSunTime changes move the sphere, and only once a view mode is attached; if
            // the sun node is no longer a direct child of the root, nothing happens.
            if ((propertyName == nameof(RealSunTime)) && (_viewMode!=null))
            {
                var sunNode = _viewMode?.SceneViewerHost?.SceneManager.Root.Children.FirstOrDefault(n => n.Name==_sunNodeId) as GeometryNode<Ellipsoid>;
                if (sunNode != null)
                    SetSunPosition(sunNode);
            }
        }

        private void RemoveSunPosition(ViewMode3D mode)
        {
            // Works on the view mode stored by AddSunPosition; before the first enable it is null
            // and nothing is removed.
            var root = _viewMode?.SceneViewerHost?.SceneManager?.Root;
            if (root!=null)
            {
                root.Children.Remove(n => n.Name == _sunNodeId);
                root.Children.Remove(n => n.Name == _trajectoryNodeId);
            }
        }

        private void AddSunPosition(ViewMode3D mode)
        {
            _viewMode = mode;

            // A sun node already in the scene is reused and only repositioned, so enabling twice
            // does not add a second sphere.
            var sunNode = _viewMode?.SceneViewerHost?.SceneManager.Root.Children.FirstOrDefault(n => n.Name==_sunNodeId) as GeometryNode<Ellipsoid>;
            if (sunNode == null)
            {
                sunNode = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(new Ellipsoid(5.0),
                                        Project.Helper.CreateSurfaceMaterial(ColorHelper.ToScRGB(Colors.Yellow), 1.0));
                sunNode.Name = _sunNodeId;

                SetSunPosition(sunNode);

                _viewMode.SceneViewerHost.SceneManager.Root.Children.Add(sunNode);
            }
            else
            {
                SetSunPosition(sunNode);
            }

            // A new trajectory node is built on every enable; disabling removes every root child
            // with the trajectory name.
            GenerateSunTrajectory();
        }



        private void GenerateSunTrajectory()
        {
            var box = _viewMode.SceneViewerHost?.SceneManager?.Scene?.VisibleGlobalBoundingBox;
            if (box == null)
                return;

            // Trajectory radius is twice the box half-diagonal, at least 25: a norm of 10 gives
            // 25, a norm of 40 gives 80. SetSunPosition uses the same formula, so the sphere sits
            // on this loop.
            var radius = System.Math.Max(box.HalfSize.Norm*2.0, 25.0);           

            GPSCoordinates coordinates = _viewMode.ProjectViewModel.Model.Value<GPSCoordinates>(Insolation.Helper.GPSCoordinatesProperty);
            DateTime date = _viewMode.ProjectViewModel.Model.Value<DateTime>(Insolation.Helper.InsolationDateProperty);
            double angle = _viewMode.ProjectViewModel.Model.Value<double>(Insolation.Helper.AngleToNorthProperty);

            // 96 samples 900 s (15 min) apart, from 0 to 85500 s, then the midnight point repeated
            // to close the loop: 97 points in all.
            List<Vector3> points = new List<Vector3>(24*60/15 + 1);
            for (int i=0; i<24*60*60; i+=900)
            {
                Vector3 vector;
                Helper.GetToSunDirection(coordinates, date.Day, date.Month, i, angle, 0.0, out vector);

                points.Add(box.Position + vector*radius);
            }
            points.Add(points[0]);

            var trajectory = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(
                    new Polyline(new NotifyChangeList<Vector3>(points, false)),
                    Project.Helper.CreateCurveMaterialFromApplicationSettings(Colors.Gray, 1.0, true, CurveDashStyles.DashDot, 1.0));
            trajectory.Name = _trajectoryNodeId;

            _viewMode.SceneViewerHost.SceneManager.Root.Children.Add(trajectory);
        }


        private void SetSunPosition(GeometryNode<Ellipsoid> sunNode)
        {
            var box = _viewMode.SceneViewerHost.SceneManager?.Scene?.VisibleGlobalBoundingBox;
            if (box == null)
                return;
            
            var distance = box.HalfSize.Norm;
            // Sphere radius is a tenth of the half-diagonal, clamped to [1, 5]: a norm of 30 gives
            // 3, 4 gives 1, 100 gives 5.
            var radius = distance/10;
            if (radius<1.0)
                radius = 1.0;
            else if (radius>5.0)
                radius = 5.0;

            sunNode.Geometry.HalfSize = new Size3(radius);

            var scaledRadius = System.Math.Max(distance*2.0, 25.0);

            GPSCoordinates coordinates = _viewMode.ProjectViewModel.Model.Value<GPSCoordinates>(Insolation.Helper.GPSCoordinatesProperty);
            DateTime date = _viewMode.ProjectViewModel.Model.Value<DateTime>(Insolation.Helper.InsolationDateProperty);
            double angle = _viewMode.ProjectViewModel.Model.Value<double>(Insolation.Helper.AngleToNorthProperty);
            Vector3 vector;
            Helper.GetToSunDirection(coordinates, date.Day, date.Month, RealSunTime, angle, 0.0, out vector);            

            // The color follows the X2 component of the sun direction. The material is swapped for
            // a changed clone, and only when it is a surface material.
            var sunColor = Insolation.Helper.GetSunColor(vector.X2);
            var material = sunNode.Material as SurfaceMaterial<Vector3>; ;
            if (material != null)
                sunNode.Material = material.CloneWithChange(new ColorBrush(sunColor));

            var matrix = MatrixD3.Translation(box.Position + vector * scaledRadius);

            // An existing animation restarts from the node's current global transform, so quick
            // RealSunTime changes continue from wherever the sphere is; otherwise a new one runs
            // for LongAnimationTime.
            var animation = _viewMode.ProjectViewModel.AnimationManager.GetObjectAnimation<LorsaRa.Modelling.Scene.Animations.D3.SceneNodeTransformationAnimation>(sunNode);
            if (animation == null)
            {
                _viewMode.ProjectViewModel.AnimationManager.AddAnimation(
                        new LorsaRa.Modelling.Scene.Animations.D3.SceneNodeTransformationAnimation(sunNode, matrix, ProjectViewModel.LongAnimationTime));
            }
            else
            {
                animation.Reset(((ISceneNode<Vector3>)sunNode).GlobalTransformation.ToMatrixD3(), matrix);
            }
        }
    }
}
