/*
 * Supports several editing tasks on the project scene. It finishes the opening tool by turning a
 * temporary rectangle node into a ceiling window inside an undo transaction. It estimates the
 * visible world-space region either by frustum culling or by casting viewport rays, with
 * working-plane intersections as the fallback. It redraws the current rectangular room from two
 * corners picked in the CAD application, and attaches property-change listeners to scene nodes
 * whose semantic has registered handlers. It also records attached CAD documents and delays
 * results-overview regeneration with cancellable token sources.
 */
#region → Using Directives ←

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Animations;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.CAD;
using BuildingDesign.Room.Factories;

#endregion → Using Directives ←

namespace BuildingDesign.Project
{
    /// <summary>
    /// Partial project for SceneEditor, Undo/Redo features and selection.
    /// </summary>
    public partial class ProjectViewModel : SimpleViewModelBase<Project>,
        IWeakEventListener
    {
        #region OPENING TOOL

        /// <summary>
        /// Only an IsEnabled change acts. The handler unsubscribes itself, so it runs once, and
        /// pops the editor callback and snap setting stored in ModellingHelper under these exact
        /// keys, so those keys must have been pushed beforehand.
        /// </summary>
        void OnOpeningRectangleNodeFactoryPropertyChanged(object sender, 
            PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsEnabled")
                return;

            //RectangleNodeFactory
            (sender as RectangleNodeFactory).PropertyChanged -= 
                OnOpeningRectangleNodeFactoryPropertyChanged;
            (sender as SceneNodeFactory<Vector3>).AddNodeToEditor
                = SceneEditor.ModellingHelper
                    .PopValue<Action<ISceneNode<Vector3>,
                            ISceneManager<Vector3>>>
                    ("OpeningNodeFactory.AddNodeToEditor");
            Snapper.Settings.SnapToWorkingPlane 
                = SceneEditor.ModellingHelper.PopValue<bool>
                ("OpeningNodeFactory.SnapToWorkingPlane");
            //RectangleNode
            var openingNode =
                SceneManager.Root.Children
                    .FirstOrDefault(n => 
                        n.Value<bool>(BuildingDesign.Helper.IsOpeningTmpNodeProperty))
                        as GeometryNode<Rectangle>;

            // No temporary node means none was added, for example when the tool was escaped, so
            // the open transaction is dropped.
            if (openingNode == null)
            {
                // escape node not added
                Model.ActionStack.DiscardCurrentTransaction();
                return;
            }

            // The temporary node leaves the scene and the selection before any later check, so it
            // never remains whatever the outcome.
            SceneManager.Root.Children.Remove(openingNode);
            SceneEditor.SceneManager.SelectedNodes
                .Remove(openingNode);

            // A node without a global bounding box has no usable extent, so nothing is placed.
            if (openingNode.GlobalBoundingBox == null)
            {
                Model.ActionStack.DiscardCurrentTransaction();
                return;
            }

            // Corners come in the geometry's own space and are transformed in place to world
            // space; with no global transformation they are used unchanged.
            var corners = openingNode.Geometry.TransformedCorners;
            openingNode.GlobalTransformation?
                .TransformPoints(corners);
            var place = Opening.Helper
                .AddWindowToCeiling(corners, this);

            // The transaction is committed only when a window was created; otherwise it is
            // discarded, so the undo stack gets no empty step.
            if (place != null)
            {
                // select it
                SceneManager.SelectedNodes
                    .SetFrom(place);

                Model.ActionStack.EndTransaction();
            }
            else
                Model.ActionStack.DiscardCurrentTransaction();
        }

        #endregion OPENING TOOL

        /// <summary>
        /// The frustum is set up around the viewport centre with a quarter of the shorter host
        /// side; for an 800×600 host that is centre (400,300) and 150.
        /// </summary>
        IBoundingBox<Vector3> CreateVisibleBoundingBoxUsingFrustum(RenderWindow<Vector3> rw)
        {
            var size = rw.Host.Size; 
            var scale = System.Math.Min(
                size.Width, size.Height);
            var visibles = new List<ISceneNode<Vector3>>();
            Frustum frustum = null;

            LorsaRa.Modelling.Scene.Helper.SetupFrustum(
                rw.SceneViewer.ViewportToWorld,
                (Vector2)(size / 2d), scale / 4d, ref frustum);
            // The hierarchy query tests only bounding-volume corners, so each candidate is checked
            // again below against its own global box.
            SceneManager.BoundingVolumeHierarchy.AddIntersectables(
                visibles, b => 
                frustum.Contains(b.Point1, b.Point2, 
                    testEpsilon: 1e-6));

            if (visibles.Count > 0)
            {
                // Removes the hidden fill node object from the candidates.
                visibles.Remove(_hiddenFillNodes);
                
                // Iterating backwards keeps RemoveAt from skipping the element that shifts into
                // the freed index.
                for (int i = visibles.Count - 1; i >= 0; i--)
                {
                    var w = visibles[i].GlobalBoundingBox;

                    if (w == null)
                    {
                        visibles.RemoveAt(i);
                        continue;
                    }

                    if (!frustum.Contains(
                            w.MinCorner, w.MaxCorner, 
                            testEpsilon: 1e-6))
                        visibles.RemoveAt(i);
                }

                // A node under a Room is replaced by that room, added once through
                // AddNotContained, so a partly visible room contributes its whole box; other nodes
                // stay as they are.
                var semanticNodes = new List<ISceneNode<Vector3>>();

                foreach (var node in visibles)
                {
                    var p = Helper.FindSemanticParent(node, "Room");

                    if (p != null)
                        semanticNodes.AddNotContained(p);
                    else
                        semanticNodes.Add(node);
                }

                // Null boxes are skipped before merging; with no candidates left the method
                // returns null.
                if (semanticNodes.Count > 0)
                    return semanticNodes.Select(n => n.GlobalBoundingBox)
                        .NonNull()
                        .Merge();
            }

            return null;
        }

        /// <summary>
        /// Casts rays through points around the viewport centre and grows a box from every
        /// intersection with geometry nodes. NaN corners mean nothing has been hit yet.
        /// </summary>
        IBoundingBox<Vector3> CreateBoundingVisibleBoundingBoxUsingRayIntersections(
            RenderWindow<Vector3> rw)
        {
            Vector3 minPoint, maxPoint,
                dir = Vector3.Zero;
            var positions = CreateOnViewportPoints(
                rw.Host.Size / 2d, 25);
            var bvh = SceneManager.BoundingVolumeHierarchy;
            var visibles = new List<ISceneNode<Vector3>>();
            Vector3 minCorner = Vector3.NaN,
                maxCorner = Vector3.NaN;
            var intersections = new List<PointIntersection<Vector3>>();

            foreach (Vector2 position in positions)
            {
                // Extract min, max in world space - screen y is inverted!
                LorsaRa.Modelling.Scene.Helper.RayFromViewportToWorld(
                    rw.SceneViewer.ViewportToWorld,
                    position, out minPoint, out dir);
                // The list is reused for each ray, so it is cleared before each query.
                visibles.Clear();
                bvh.AddIntersectables(visibles, ref minPoint, ref dir);

                foreach (var intersectable 
                    in visibles.OfType<IGeometryNode<Vector3>>())
                {
                    if (intersectable.Intersectable == null)
                        continue;

                    intersectable.Intersectable.IntersectionPoints(
                        intersections, minPoint, dir);
                    // Each hit point extends the running min and max corners, and the point list
                    // is cleared for the next node.
                    LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.Grow(intersections,
                        ref minCorner, ref maxCorner);
                    intersections.Clear();
                }
            }

            // After the loop dir holds the last ray's direction, which is compared with the
            // working-plane normal in world space.
            var normal = SceneEditor.WorkingPlane.Geometry.Normal;
                
            SceneEditor.WorkingPlane.GlobalTransformation?
                .TransformVector(ref normal);

            // The fallback's out parameters replace the corners entirely, so any ray hits gathered
            // so far are dropped.
            if (minCorner.IsNaN() ||
                normal.DotProduct(dir) < -0.7)
            {
                // the frame does not contain any item of the
                // scene or dir is "against" the working plane:
                // rays are clipped on the working plane
                GrowBoundingBoxUsingWorkingPlaneIntersections(
                    rw, out minCorner, out maxCorner);
            }
            
            // Still NaN means neither rays nor the working plane produced a point.
            return minCorner.IsNaN() ? 
                null :
                LorsaRa.Math.LinearAlgebra.Geometry.D3.BoundingBox
                    .FromCorners(minCorner, maxCorner);
        }

        /// <summary>
        /// Both corners start as NaN and stay NaN when the working plane is not a 3D plane, when it
        /// is seen nearly edge-on, or when no ray meets it.
        /// </summary>
        public void GrowBoundingBoxUsingWorkingPlaneIntersections(
            RenderWindow<Vector3> rw,
            out Vector3 minCorner, out Vector3 maxCorner)
        {
            minCorner = Vector3.NaN;
            maxCorner = Vector3.NaN;

            if (!(SceneEditor?.WorkingPlane?.Geometry 
                    is LorsaRa.Modelling.WorkingPlane.D3.Plane wp))
                return;
            var plane = wp.Normal; var d = wp.D;
            var tx = SceneEditor.WorkingPlane.GlobalTransformation;

            // The plane is moved into world space so it can be intersected with world-space rays.
            if (tx != null)
                LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane.Transform(
                    tx, ref plane, ref d);

            var vpToW = rw.SceneViewer.ViewportToWorld.ToMatrixD3();
            var dir = Vector3.E3;
            // The look direction defaults to E3 and is taken from the camera only for a projection
            // camera; it serves only for the edge-on test.
            var camera = rw.SceneViewer.Camera as ProjectionCameraNode;

            if (camera != null)
                dir = camera.LookDirection;

            // ignore WP which are roughly orthogonal
            if (System.Math.Abs(plane.DotProduct(dir)) > 0.3)
            {
                var p = Vector3.NaN;

                // dir is overwritten by each ray here, so the edge-on test above used the camera
                // direction, not the rays.
                foreach (var position in CreateOnViewportPoints(
                    rw.Host.Size / 2d, 2))
                {
                    LorsaRa.Modelling.Scene.Helper.RayFromViewportToWorld(
                        vpToW, position, out var minPoint, out dir);

                    // Intersections are accepted along the whole straight line, in both ray
                    // directions, with a 1e-6 tolerance.
                    if (LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane.IntersectionPoint(plane, d, minPoint, dir, 
                        pointValidation: LineTypes.Straight,
                        epsilon: 1e-6, ref p))
                        LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.Grow(
                            p, ref minCorner, ref maxCorner);
                }                
            }
        }

        #region REDRAW FROM CAD

        /// <summary>
        /// Resizes and repositions the current room from two corners picked in CAD, keeping the
        /// room only when its base is a rectangle.
        /// </summary>
        void OnRedrawRoomFromCAD()
        {
            var room = CurrentRoom;
            var box = room?.Geometry?.Base as Rectangle;

            if (box == null)
                return;

            // The attachment is disposed right after the pick, and the CAD window has focus only
            // while the corners are requested.
            if (!CADProvider.Instance.TryAttach(out var attachment, true, null))
                return;

            IList<Vector3> twoCorners = null;

            using (attachment)
            {
                var interop = CADProvider.Instance.ActiveInterop;

                using (interop.FocusCad())
                    twoCorners = interop.GetTwoCorners();
            }

            // A null or empty result, such as a cancelled pick, leaves the room unchanged.
            if (twoCorners.IsNullOrEmpty())
                return;

            // The factory turns the corners into width, length and a world transformation;
            // HalfSize takes half of each value.
            CADCuboidFactory.ProcessCorners(twoCorners.ToArray(),
                out var width, out var length, out var transformation);

            box.HalfSize = new Size2(width / 2, length / 2);
            var m = transformation.ToMatrixD3();
            // Prepending the parent's inverse global transformation makes the world placement a
            // local transformation relative to the parent.
            m.Prepend(room.Parent.InverseGlobalTransformation.ToMatrixD3());
            room.Transformation = m;
            OnZoomSelectedNodesCamera(); // so that we do not loose context
        }

        /// <summary>
        /// Enabled only for exactly one selected item that is a Room with a rectangular base.
        /// </summary>
        bool OnCanReDrawRoomFromCAD()
        {
            var p = Model;

            if (p == null)
                return false;
            if (p.SelectedItems.Count != 1) // simpler
                return false;
            if (!(p.SelectedItems[0] is Room.Room room))
                return false;

            return room.Geometry.Base is Rectangle;
        }

        #endregion REDRAW FROM CAD

        #region AMIN CAMERA

        /// <summary>
        /// A one-shot handler that unsubscribes before switching the current render window to the
        /// orthographic camera.
        /// </summary>
        void SwitchToOrthoWhenAnimationIsDone(object sender,
            AnimationDoneArgs e)
        {
            AnimationManager.AnimationDone -=
                SwitchToOrthoWhenAnimationIsDone;
            DoSethOrthoCamera(SceneEditor.CurrentRenderWindow);
        }

        #endregion AMIN CAMERA

        #region RESULTS

        /// <summary>
        /// Nodes without a semantic are ignored; otherwise every handler registered for that
        /// semantic runs in list order.
        /// </summary>
        void OnObservedNodePropertyChanged(object sender,
            PropertyChangedEventArgs e)
        {
            var n = sender as ISceneNode<Vector3>;
            var semantic = n != null ?
                Helper.Semantic(n) : null;

            if (semantic == null)
                return;

            if (_propertyChangedHandlers.TryGetValue(
                semantic, out var list))
            {
                foreach (var action in list)
                    action(this, n, e);
            }
        }

        /// <summary>
        /// register true attaches listeners; false only detaches them.
        /// </summary>
        void RegisterSceneChanges(Project project, bool register)
        {
            var scene = project != null? 
                Helper.Scene(project) : null;

            if (scene == null)
                return;

            var nodes = new HashSet<ISceneNode<Vector3>>();

            RegisterSceneNodeSemanticChanges(register, scene, nodes);
        }

        /// <summary>
        /// For each registered semantic, the nodes on its semantic path are collected into the
        /// reused buffer. The listener is always removed first, so registering again never doubles
        /// it. The empty property name listens to every property change.
        /// </summary>
        void RegisterSceneNodeSemanticChanges(bool register, 
            ISceneNode<Vector3> scene, HashSet<ISceneNode<Vector3>> nodesBuffer)
        {
            if (scene == null || nodesBuffer == null)
                return;

            nodesBuffer.Clear();

            foreach (var semantic in _propertyChangedHandlers.Keys)
            {
                Helper.FindSemanticPath(scene,
                    semantic, nodesBuffer,
                    false);

                foreach (var node in nodesBuffer)
                {
                    PropertyChangedEventManager.RemoveListener(
                        node, this, string.Empty);
                    
                    if (register)
                    {
                        PropertyChangedEventManager.AddListener(
                            node, this, string.Empty);
                    }
                }

                // Clearing between semantics keeps one semantic's nodes from being handled again
                // under the next one.
                nodesBuffer.Clear();
            }
        }

        #endregion RESULTS

        #region CAD

        /// <summary>
        /// The attached document goes to the front of UsedCADFiles after any entry with the same
        /// name is removed, so the list stays most-recent-first without duplicate names.
        /// </summary>
        void OnCadProviderAttached(object sender, EventArgs e)
        {
            if (!(sender is CADProvider provider) ||
                Model == null)
                return;

            try
            {
                string name = provider.ActiveInterop.Document?.Name;
                string fullName = provider.ActiveInterop.Document?
                    .FullName;

                if (!string.IsNullOrEmpty(name) &&
                    !string.IsNullOrEmpty(fullName))
                {
                    var uri = new NamedUri(
                        new UriContainer(new Uri(fullName)), name);

                    Model.UsedCADFiles.Remove(item =>
                        item.Name == name);
                    Model.UsedCADFiles.Insert(0, uri);
                }
            }
            catch (Exception exception)
            {
                // Any failure, such as a full name that is not a valid Uri, is logged and ends the
                // handler without showing the info text.
                ApplicationLog.Instance.AddException(exception);
                return;
            }

            if (provider.ActiveInterop is CADInteropBase interop)
            {
                // The info text from the CAD interop is shown as the manipulator message and
                // cleared after a delay.
                ManipulatorMessage = interop.CreateInfoText();

                ClearMessageAfterWhile();
            }
        }

        #endregion CAD

        #region REGENERATE

        void CancelDimensionsRegeneration()
        {
            if (_dimensionsCancellationTokenSource != null)
            {
                _dimensionsCancellationTokenSource.Cancel();
            }
        }

        void CancelOverlayUpdate()
        {
            // The pending flag is cleared even when no token source exists.
            WillUpdateOverlay = false;

            if (_overlayUpdateCancellationTokenSource != null)
                _overlayUpdateCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Each call cancels the pending delay, so only the last of a burst regenerates. With a 500
        /// ms delay and three calls 100 ms apart, the first two are cancelled and regeneration runs
        /// about 500 ms after the third. A delay of zero or less regenerates at once.
        /// </summary>
        async void RegenerateResultsOverviewAfterWhile()
        {
            if (_resultsOverviewCancellationTokenSource != null)
            {
                _resultsOverviewCancellationTokenSource.Cancel();

                LorsaRa.Common.Helper.DisposeAndClear(ref _resultsOverviewCancellationTokenSource);
            }

            CancelOverlayUpdate();

            if (ResultsOverviewRegenerationDelay > 0)
            {
                _resultsOverviewCancellationTokenSource
                    = new CancellationTokenSource();

                try
                {
                    await Task.Delay(
                        ResultsOverviewRegenerationDelay,
                        _resultsOverviewCancellationTokenSource.Token);
                }
                catch (Exception e)
                {
                    // A cancelled wait returns without touching the token source, which now
                    // belongs to the newer call; any other exception is ignored and regeneration
                    // proceeds.
                    if (e is OperationCanceledException)
                        return;
                }
            }

            ResultsOverviewViewModel?.Regenerate();

            // The source is disposed and the field cleared once this regeneration has run.
            LorsaRa.Common.Helper.DisposeAndClear(ref _resultsOverviewCancellationTokenSource);
        }

        #endregion REGENERATE
    }
}
