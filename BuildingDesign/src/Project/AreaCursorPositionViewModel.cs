/*
 * Keeps Model set to the cursor position expressed in a chosen scene node's coordinates, and a
 * timer refreshes it rather than each change of the inputs. The constructor starts a
 * DispatcherTimer that ticks every 100 ms, so up to ten times a second, on the dispatcher of the
 * thread that created it. Each tick reads CursorPositionInWorld and Area and converts the point.
 * Clear stops the timer and detaches the handler.
 */
namespace BuildingDesign.Project {
    using LorsaRa.Common.MVVM;
    using LorsaRa.Math.LinearAlgebra;
    using LorsaRa.Modelling.Scene.Nodes;
    using System;
    using System.Windows.Threading;

    public class AreaCursorPositionViewModel : SimpleViewModelBase<Vector3> {

        private DispatcherTimer _timer;

        private ISceneNode<Vector3> _area;

        private Vector3 _cursorPositionInWorld;

        public AreaCursorPositionViewModel() {
            _timer = new DispatcherTimer();
            _timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            _timer.Tick += OnTimerElapsed;
            _timer.Start();
        }

        public Vector3 CursorPositionInWorld {
            get {
                return _cursorPositionInWorld;
            }
            set {
                SetValue("CursorPositionInWorld", _cursorPositionInWorld != value, value, ref _cursorPositionInWorld, false);
            }
        }

        public ISceneNode<Vector3> Area {
            get {
                return _area;
            }
            set {
                SetValue("Area", _area != value, value, ref _area, false);
            }
        }

        public override void Clear() {
            base.Clear();
            _timer.Stop();
            _timer.Tick -= OnTimerElapsed;
            _timer = null;
        }

        protected override void InitCommands() {
        }

        private void OnTimerElapsed(object sender, EventArgs e) {
            Vector3 pointInArea = CursorPositionInWorld;
            var inverseGlobalTransformation = Area?.InverseGlobalTransformation;
            // If Area or its inverse transformation is null, the world position is passed on
            // unconverted.
            inverseGlobalTransformation?.TransformPoint(ref pointInArea);
            Model = pointInArea;
        }
    }
}
