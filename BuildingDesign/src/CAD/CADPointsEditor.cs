/*
 * Adds a WPF control that fetches points from the attached CAD application and writes them into a
 * ValueControl found in its template. The fetch runs through GetPointsFromCADCommand, either on
 * request or once when the control loads with an empty value and AutoGetPoints set.
 * CADPointsGetType picks how points are asked for, from a single confirmed point to a whole
 * polyline. Results are queued on the dispatcher and, for free point lists, cleaned up before they
 * are stored.
 */
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.UI.WPF;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BuildingDesign.CAD
{
    public class CADPointsEditor : Control
    {
        /// <summary>
        /// Bound in the constructor to OnGetPointsFromCAD, so the command only runs for this
        /// control and its descendants.
        /// </summary>
        public static readonly RoutedUICommandEx GetPointsFromCADCommand =
            new RoutedUICommandEx(Properties.Resources.GetPointsFromCAD, null, "GetPointsFromCAD",
                typeof(CADPointsEditor));

        public static readonly DependencyProperty CADEndCommandProperty =
            DependencyProperty.Register("CADEndCommand", typeof(bool), typeof(CADPointsEditor),
                                        new PropertyMetadata(false));

        public static readonly DependencyProperty CADPointsGetTypeProperty =
            DependencyProperty.Register(nameof(CADPointsGetType), typeof(CADPointsGetTypes), typeof(CADPointsEditor),
                                        new PropertyMetadata(CADPointsGetTypes.TwoPoints));

        public static readonly DependencyProperty AutoGetPointsProperty =
            DependencyProperty.Register(nameof(AutoGetPoints), typeof(bool), typeof(CADPointsEditor),
                                        new PropertyMetadata(true));

        private ValueControl _valueControl;

        static CADPointsEditor()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CADPointsEditor),
                new FrameworkPropertyMetadata(typeof(CADPointsEditor)));
        }

        public CADPointsEditor()
        {
            CommandBindings.Add(new CommandBinding(GetPointsFromCADCommand, OnGetPointsFromCAD));
            Loaded += OnLoaded;
        }

        public CADPointsGetTypes CADPointsGetType
        {
            get => (CADPointsGetTypes)GetValue(CADPointsGetTypeProperty);
            set => SetValue(CADPointsGetTypeProperty, value);
        }

        public bool AutoGetPoints
        {
            get => (bool)GetValue(AutoGetPointsProperty);
            set => SetValue(AutoGetPointsProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Resolved after the template is applied; SetPoints and OnLoaded depend on this
            // reference.
            _valueControl = this.FindChild<ValueControl>();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The handler removes itself, so the automatic fetch happens at most once per control
            // instance even if it is loaded again.
            Loaded -= OnLoaded;
            if (_valueControl != null && _valueControl.Value == null && AutoGetPoints)
            {
                GetPointsFromCADCommand.Execute(false, this);
            }
        }

        private async void OnGetPointsFromCAD(object sender, ExecutedRoutedEventArgs e)
        {
            // If no CAD application can be attached, nothing is asked for and the current value
            // stays.
            if (!CADProvider.Instance.TryAttach(out var disposable))
            {
                return;
            }
            using (disposable)
            {
                var cadInterop = CADProvider.Instance.ActiveInterop;
                // CAD keeps focus only while the points are being picked; leaving this scope
                // releases it before the attachment is disposed.
                using (cadInterop.FocusCad())
                {
                    switch (CADPointsGetType)
                    {
                        case CADPointsGetTypes.ConfirmPoint:
                            // Blocking picks run on a worker thread so the UI thread stays free;
                            // the Points and Polyline modes already return tasks and are awaited
                            // directly.
                            var point = await Task.Run(() => cadInterop.GetOnePoint(LorsaRa.Modelling.Properties.Resources
                                                                                             .SceneNodeFactory_ConfirmPoint));
                            // A NaN point means no point was confirmed, and the value is left
                            // untouched.
                            if (!point.IsNaN())
                            {
                                OnNewPointsCollection(new[] { point });
                            }
                            break;

                        case CADPointsGetTypes.TwoCorners:
                            // Unlike ConfirmPoint, these results are passed on unchecked, so a
                            // null array clears the value.
                            OnNewPointsCollection(await Task.Run(() => cadInterop.GetTwoCorners()));
                            break;

                        case CADPointsGetTypes.TwoPoints:
                            OnNewPointsCollection(await Task.Run(() => cadInterop.GetTwoPoints()));
                            break;

                        case CADPointsGetTypes.Points:
                            OnNewPointsCollection(await cadInterop.GetPointsAsync());
                            break;

                        case CADPointsGetTypes.Polyline:
                            OnNewPointsCollection(await cadInterop.GetPointsFromPolylineAsync());
                            break;
                    }
                }
            }
        }

        private void OnNewPointsCollection(Vector3[] points)
        {
            // SetPoints is queued rather than run inline, so the ValueControl is written on the
            // control's dispatcher.
            Dispatcher.BeginInvoke(() => SetPoints(points));
        }

        private void SetPoints(Vector3[] points)
        {
            // Only free point picking is sanitized as a polygon; the two-point, two-corner and
            // polyline results are stored as returned.
            if (points != null && CADPointsGetType == CADPointsGetTypes.Points)
            {
                var list = new List<Vector3>(points);
                Project.Helper.SanitizePolygon(list);
                points = list.ToArray();
            }

            _valueControl.Value = points;
        }
    }
}
