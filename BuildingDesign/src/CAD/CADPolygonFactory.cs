/*
 * Builds a polygon scene node from points picked in an attached CAD application. Setting IsEnabled
 * to true starts one pick; the resulting node, if there are at least three points, is passed to
 * AddNodeToEditor. The factory then turns itself off, and that also clears the stored points. It
 * does not subscribe to viewer hosts and has no manipulation or edge templates.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using System;
using System.Collections.Generic;

namespace BuildingDesign.CAD
{
    public class CADPolygonFactory : NotifyPropertyChangeSimple, ISceneNodeFactory<Vector3>
    {
        private IList<Vector3> _points;
        private readonly ISceneManager<Vector3> _sceneManager;
        private bool _isEnabled;
        private Action<ISceneNode<Vector3>, ISceneManager<Vector3>> _addNodeToEditor;

        public CADPolygonFactory(ISceneManager<Vector3> sceneManager)
        {
            _sceneManager = sceneManager;
            IsEnabled = false;
            // Both editor callbacks default to the implementations on CADRectangleFactory.
            AddNodeToEditor = CADRectangleFactory.AddNodeToEditorImplementation;
            RemoveNodeFromEditor = CADRectangleFactory.RemoveNodeFromEditorImplementation;
        }

        public Action<ISceneNode<Vector3>, ISceneManager<Vector3>> AddNodeToEditor
        {
            get => _addNodeToEditor;
            set
            {
                // Null is rejected here, while RemoveNodeFromEditor accepts any value.
                ValidationHelper.ValidateNonNullArgument(value, "AddNodeToEditorAction");
                _addNodeToEditor = value;
            }
        }

        public Action<ISceneNode<Vector3>, ISceneManager<Vector3>> RemoveNodeFromEditor { get; set; }

        public string Name => "CAD Rectangle factory";

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetValue(nameof(IsEnabled), value != _isEnabled, value, ref _isEnabled);
        }

        public ISceneNode<Vector3> ManipulationNodeTemplate { get => null; set => throw new NotSupportedException(); }

        public ISceneNode<Vector3> EdgeMidPointTemplate { get => null; set => throw new NotSupportedException(); }

        public ISceneNode<Vector3> CreateObject()
        {
            // Below three points no polygon can be built, so callers get null and nothing is
            // added.
            if (_points == null || _points.Count < 3)
            {
                return null;
            }

            var polygon = new Polygon(new NotifyChangeList<Vector3>(_points, true));
            // The point order is reversed when the normal points against E2, so the node's outline
            // always faces the E2 side.
            if (polygon.PlaneNormal.DotProduct(Vector3.E2) < 0.0)
            {
                ((PolylineBase<Vector3>)polygon).Points.Reverse();
            }

            var node = polygon.Node3D(null);
            return node;
        }

        public bool Subscribe(ISceneViewerHost<Vector3> observable)
        {
            return false;
        }

        public bool UnSubscribe(ISceneViewerHost<Vector3> observable)
        {
            return false;
        }

        protected override async void DoOnPropertyChanged(string propertyName, object newValue = null,
            object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            switch (propertyName)
            {
                case nameof(IsEnabled):
                    // Enabling starts a pick; disabling only forgets the points from the last
                    // pick.
                    if (IsEnabled)
                    {
                        if (!CADProvider.Instance.TryAttach(out var disposable))
                        {
                            // Resetting IsEnabled re-enters this method through the else branch
                            // and clears _points.
                            IsEnabled = false;
                            return;
                        }

                        using (disposable)
                        {
                            var cadInterop = CADProvider.Instance.ActiveInterop;
                            // Cleared before awaiting, so an earlier pick cannot be reused if this
                            // one fails.
                            _points = null;
                            using (cadInterop.FocusCad())
                            {
                                _points = await cadInterop.GetPointsAsync();
                            }
                        }

                        var node = CreateObject();
                        if (node != null)
                        {
                            AddNodeToEditor(node, _sceneManager);
                        }
                    // Turning itself off makes each enable a single pick, and the resulting else
                    // branch discards the points now that the node has been handed over.
                    IsEnabled = false;
                    }
                    else
                    {
                        _points = null;
                    }

                    break;
            }
        }
    }
}
