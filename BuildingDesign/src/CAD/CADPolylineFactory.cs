/*
 * Scene node factory that imports a polygon from a polyline picked in an external CAD session.
 * Setting IsEnabled to true starts the import: the property-change handler attaches to the CAD
 * provider, focuses the CAD, and awaits the polyline points. It then builds a polygon node from
 * those points and passes the node to AddNodeToEditor. Finally it turns IsEnabled back off, so
 * enabling works as a one-shot command. If attaching fails, IsEnabled is simply reset. Node
 * insertion and removal default to the static helpers of CADRectangleFactory.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;

namespace BuildingDesign.CAD;

public class CADPolylineFactory : NotifyPropertyChangeSimple, ISceneNodeFactory<Vector3>
{
    #region Fields

    /// <summary>
    /// Holds the points of the last CAD pick. They are cleared before each pick and whenever the
    /// factory is disabled, and CreateObject reads them.
    /// </summary>
    private IList<Vector3> _points;

    private ISceneManager<Vector3> _sceneManager;

    private bool _isEnabled;

    private Action<ISceneNode<Vector3>, ISceneManager<Vector3>> _addNodeToEditor;

    #endregion

    #region Properties

    public Action<ISceneNode<Vector3>, ISceneManager<Vector3>> AddNodeToEditor
    {
        get => _addNodeToEditor;
        set
        {
            // Null is rejected, so the import handler can call the delegate without a null check.
            ValidationHelper.ValidateNonNullArgument(value, "AddNodeToEditorAction");
            _addNodeToEditor = value;
        }
    }

    public Action<ISceneNode<Vector3>, ISceneManager<Vector3>> RemoveNodeFromEditor { get; set; }

    #endregion

    #region Constructors

    public CADPolylineFactory(ISceneManager<Vector3> sceneManager)
    {
        _sceneManager = sceneManager;
        IsEnabled = false;

        AddNodeToEditor = CADRectangleFactory.AddNodeToEditorImplementation;
        RemoveNodeFromEditor = CADRectangleFactory.RemoveNodeFromEditorImplementation;
    }

    #endregion

    public string Name => "CAD Polyline factory";

    public bool IsEnabled
    {
        get => _isEnabled;
        // The second argument tells SetValue whether the value actually differs from the stored
        // one.
        set =>
            SetValue(nameof(IsEnabled), !(value == _isEnabled), value, ref _isEnabled);
    }

    public ISceneNode<Vector3> ManipulationNodeTemplate
    {
        get => null;
        set => throw new NotImplementedException();
    }

    public ISceneNode<Vector3> EdgeMidPointTemplate
    {
        get => null;
        set => throw new NotImplementedException();
    }

    public ISceneNode<Vector3> CreateObject()
    {
        // A polygon needs at least three points, so no points or fewer than three give null and
        // nothing is added.
        if (_points == null || _points.Count < 3)
            return null;

        var polygon = new Polygon(new NotifyChangeList<Vector3>(_points, true));
        // Orients the polygon so its normal does not point against Vector3.E2. If the dot product
        // is negative (for example −0.5), the point order is reversed, which flips the normal.
        if (polygon.PlaneNormal.DotProduct(Vector3.E2) < 0)
        {
            LorsaRa.Common.Collections.Helper.Reverse(polygon.Points);
        }
        return LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(polygon);
    }

    public bool Subscribe(ISceneViewerHost<Vector3> observable)
    {
        return false;
    }

    public bool UnSubscribe(ISceneViewerHost<Vector3> observable)
    {
        return false;
    }

    /// <summary>
    /// As an async void handler, it resumes after the CAD pick completes, long after the IsEnabled
    /// setter has returned.
    /// </summary>
    protected override async void DoOnPropertyChanged(string propertyName, object newValue = null,
        object oldValue = null)
    {
        base.DoOnPropertyChanged(propertyName, newValue, oldValue);
        if (propertyName == nameof(IsEnabled))
        {
            if (IsEnabled)
            {
                if (!CADProvider.Instance.TryAttach(out var disposable))
                {
                    // Resetting IsEnabled re-enters this handler in the disabled branch, which
                    // clears _points.
                    IsEnabled = false;
                    return;
                }

                using (disposable)
                {
                    var interop = CADProvider.Instance.ActiveInterop;
                    // Cleared before the pick so a failed pick leaves no stale points for
                    // CreateObject.
                    _points = null;
                    using (interop.FocusCad())
                    {
                        _points = await interop.GetPointsFromPolylineAsync();
                    }
                }

                var sceneNode = CreateObject();
                if (sceneNode != null)
                    AddNodeToEditor(sceneNode, _sceneManager);
                // Disabling after each pick makes enabling a one-shot import. Re-entering the else
                // branch also clears _points.
                IsEnabled = false;
            }
            else
                _points = null;
        }
    }
}
