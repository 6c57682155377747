/*
 * Scene node factory that imports a rectangle picked by two corners in an external CAD session. It
 * also supplies the default node insertion and removal helpers that CADPolylineFactory uses.
 * Setting IsEnabled to true runs CreateObject, which attaches to the CAD provider and runs the
 * corner pick on a worker thread while the CAD is focused. CreateObject fits a rectangle to the
 * returned points and builds a centred rectangle node, moved into place by a translation combined
 * with the fitted transformation. Any resulting node goes to AddNodeToEditor, and IsEnabled is
 * then turned back off.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.Events;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;

namespace BuildingDesign.CAD;

public class CADRectangleFactory : NotifyPropertyChangeSimple, ISceneNodeFactory<Vector3>
{
    #region Fields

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
            ValidationHelper.ValidateNonNullArgument(value, "AddNodeToEditorAction");
            _addNodeToEditor = value;
        }
    }

    public Action<ISceneNode<Vector3>, ISceneManager<Vector3>> RemoveNodeFromEditor { get; set; }

    #endregion

    #region Constructors

    public CADRectangleFactory(ISceneManager<Vector3> sceneManager)
    {
        _sceneManager = sceneManager;
        IsEnabled = false;

        // These are defaults that callers may replace; the add delegate only accepts a non-null
        // value.
        AddNodeToEditor = AddNodeToEditorImplementation;
        RemoveNodeFromEditor = RemoveNodeFromEditorImplementation;
    }

    #endregion

    public string Name => "CAD Rectangle factory";

    public bool IsEnabled
    {
        get => _isEnabled;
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

    /// <summary>
    /// Returns null when attaching fails, when fewer than four points come back, or when no
    /// rectangle can be fitted to the points.
    /// </summary>
    public async Task<ISceneNode<Vector3>> CreateObject()
    {
        if (!CADProvider.Instance.TryAttach(out var disposable))
            return null;

        IList<Vector3> points;
        using (disposable)
        {
            var interop = CADProvider.Instance.ActiveInterop;
            using (interop.FocusCad())
            {
                // GetTwoCorners is synchronous, so Task.Run keeps it off the calling thread while
                // the CAD stays focused.
                points = await Task.Run(() => interop.GetTwoCorners());
            }
        }

        if (points == null || points.Count < 4)
            return null;

        // The first three corners define the plane normal that the fitting helper uses to build
        // the rectangle.
        var normal = Plane.NormalFromPoints(points[0], points[1], points[2]);
        var rectangle = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.PolygonPointsToRectangle(points, normal);
        if (rectangle == null)
            return null;

        // The rectangle is rebuilt at the origin at full size, doubling the half size. For
        // example, a half size of 2 by 1.5 gives a 4 by 3 rectangle centred on its origin.
        var rec = new Rectangle(rectangle.HalfSize.Width * 2, rectangle.HalfSize.Height * 2,
            OriginLocation.Center);

        var node = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(rec);
        // Combines a translation to the fitted rectangle's middle with its transformation, if
        // there is one. This puts the centred node where the corners were picked.
        var transformation = LorsaRa.Math.LinearAlgebra.Helper.AppendIfNotNull<Vector3>(
            MatrixD3.Translation(rectangle.NonTransformMiddle), rectangle.Transformation);
        // With no combined transformation, the node stays at the origin.
        if (transformation != null)
            node.Transform(transformation);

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
        if (propertyName == nameof(IsEnabled))
        {
            if (IsEnabled)
            {
                // When CreateObject returns null (failed attach, too few points, or no fit),
                // nothing is added.
                var sceneNode = await CreateObject();
                if (sceneNode != null)
                    AddNodeToEditor(sceneNode, _sceneManager);
                // IsEnabled is reset after every attempt, including failed ones, so enabling acts
                // as a one-shot command.
                IsEnabled = false;
            }
        }
    }

    /// <summary>
    /// Shared insertion rule: with exactly one selected node, the new node becomes its child.
    /// Otherwise it joins the scene root, or becomes the scene itself when there is none. For
    /// example, with two selected nodes the node is added to the scene root.
    /// </summary>
    internal static void AddNodeToEditorImplementation(ISceneNode<Vector3> sceneNode, ISceneManager<Vector3> sceneManager)
    {
        if (sceneNode == null)
            throw new ArgumentException("Unknown item type.");

        if (sceneManager.SelectedNodes.Count != 1)
        {
            if (sceneManager.Scene != null)
                sceneManager.Scene.Children.Add(sceneNode);
            else
                sceneManager.Scene = sceneNode;
        }
        else
            sceneManager.SelectedNodes[0].Children.Add(sceneNode);
    }

    /// <summary>
    /// Only nodes that have a parent are detached; a node without a parent is left as it is.
    /// </summary>
    internal static void RemoveNodeFromEditorImplementation(ISceneNode<Vector3> sceneNode, ISceneManager<Vector3> sceneManager)
    {
        if (sceneNode.Parent != null)
            LorsaRa.Modelling.Scene.Nodes.Helper.RemoveFromParent(sceneNode);
    }
}
