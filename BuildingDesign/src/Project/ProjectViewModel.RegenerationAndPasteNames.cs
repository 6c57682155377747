/*
 * Coordinates when building geometry is regenerated relative to mouse drags, action-stack
 * transactions, undo/redo and rendering, and adds helpers for working-plane setup, snapping,
 * property lists, selection ranking and naming of pasted copies. Regeneration requests put
 * buildings into _buildingsToRegenerate and attach one completion handler (mouse-up, transaction
 * end, undo or redo completed, or BeforeRendering) to run later, and
 * RegenerateBuildingsToRegenerate empties that collection. Handlers are removed before they are
 * added, so repeated requests keep a single subscription each. Paste naming is a chain:
 * GetPasteIndex parses a trailing "(n)", GetPasteIndexFromSiblings raises the index past matching
 * siblings, and CreateCopyName formats the final name.
 */
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Geometry;
using LorsaRa.Modelling.Scene.Factories;
using static LorsaRa.Common.Actions.ActionStack;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Common;
using BuildingDesign.Services;
using LorsaRa.Common.IO;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Collections;
using LorsaRa.Modelling.Scene.Viewers;
using System.Windows;
using System.Collections.Concurrent;
using LorsaRa.Common.MVVM;
using BuildingDesign.PropertyProviders;

namespace BuildingDesign.Project
{
    public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener
    {
        public void SetActionTransaction(NewTransactionRecord transactionRecord)
        {
            // Null is rejected, and a second call while a record is held throws, so the record can
            // only be set again after _actionTransaction has been cleared.
            ValidationHelper.ValidateNonNullArgument(transactionRecord, nameof(transactionRecord));
            if (_actionTransaction != null)
                throw new InvalidOperationException("_actionTransaction is already set.");
            _actionTransaction = transactionRecord;
        }
        public bool IsFillVisible(ISceneNode<Vector3> node)
        {
            // A node counts as fill-visible unless it is listed in _hiddenFillNodes;
            // SnapperHitTestPredicate relies on this check.
            return !_hiddenFillNodes.Contains(node);
        }
        void SetWorkingPlaneTransformationFromNode(ISceneNode<Vector3> sceneNode)
        {
            // The camera is null when there is no render window or when the current camera is not
            // orthographic, and that null is passed on to AppendCameraTransformation.
            var centerCamera = (SceneEditor?.CurrentRenderWindow?.SceneViewer.Camera) as OrthographicCameraNode;
            ITransformation<Vector3, double> transformation = GetWorkingPlaneTransformationFromNode(sceneNode);
            transformation = AppendCameraTransformation(transformation, centerCamera, sceneNode?.BoundingBox);
            DoSetWorkingPlaneTransformation(transformation);
        }

        /// <summary>
        /// Clears ManipulatorMessage ten seconds after the most recent call, because each call
        /// cancels and disposes the token source of the previous pending wait.
        /// </summary>
        public async void ClearMessageAfterWhile()
        {
            if (_messageClearCancellationTokenSource != null)
            {
                _messageClearCancellationTokenSource.Cancel();
                _messageClearCancellationTokenSource.Dispose();
            }
            _messageClearCancellationTokenSource = new CancellationTokenSource();
            try
            {
                await Task.Delay(10000, _messageClearCancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                // A cancelled wait returns without touching the message or the field, because the
                // field now holds the newer call's token source. Any other exception falls
                // through, and the message is cleared anyway.
                if (ex is OperationCanceledException)
                    return;
            }
            ManipulatorMessage = null;
            LorsaRa.Common.Helper.DisposeAndClear(ref _messageClearCancellationTokenSource);
        }
        public void EndTransactionOnWizardCompleted()
        {
            // Removing the handler before adding it keeps exactly one OnWizardFinished
            // subscription, however many times this method is called.
            WizardFinished -= OnWizardFinished;
            WizardFinished += OnWizardFinished;
        }

        /// <summary>
        /// Branches are checked in order: a translator drag with the left button down, a
        /// transaction, an undo, a redo, and otherwise the next render. In the drag and transaction
        /// cases the nearest Wall, Ceiling or Floor ancestor is regenerated at once with an
        /// OpeningRegenerationContext of true, and the full building waits for the completion
        /// event. Undo and redo only queue the building.
        /// </summary>
        public void RegenerateBuildingAfterTransactionEnds(ISceneNode<Vector3> sceneNode, ISceneNode<Vector3> building)
        {
            if (building == null)
                return;
            ISceneNode<Vector3> semanticParent = global::BuildingDesign.Project.Helper.FindSemanticParent(sceneNode, "Wall", "Ceiling", "Floor");

            if (Translator.IsEnabled && NavigationService.Current.IsMouseLeftButtonDown())
            {
                // Buildings that the translator is moving are not queued. Nothing happens either
                // when TranslatedNodes is null.
                if (Translator.TranslatedNodes != null && !Translator.TranslatedNodes.Contains(building))
                {
                    _buildingsToRegenerate.Add(building);

                    SceneEditor.SceneViewerMouseLeftButtonUp -= OnSceneEditorMouseLeftButtonUp;
                    SceneEditor.SceneViewerMouseLeftButtonUp += OnSceneEditorMouseLeftButtonUp;

                    if (semanticParent != null)
                    {
                        var context = new OpeningRegenerationContext(true);
                        RegenerateGeometryMeshes(semanticParent, building, context);
                        var rw = SceneEditor.CurrentRenderWindow?.SceneViewer;
                        rw?.EnqueViewRecreation(semanticParent);
                    }
                }
            }
            else if (Model.ActionStack.IsTransactionInProgress)
            {
                _buildingsToRegenerate.Add(building);

                Model.ActionStack.TransactionEnd -= OnTransactionEnd;
                Model.ActionStack.TransactionEnd += OnTransactionEnd;

                if (semanticParent != null)
                {
                    var context = new OpeningRegenerationContext(true);
                    RegenerateGeometryMeshes(semanticParent, building, context);
                    var rw = SceneEditor.CurrentRenderWindow?.SceneViewer;
                    rw?.EnqueViewRecreation(semanticParent);
                }
            }
            else if (Model.ActionStack.IsUndoInProgress())
            {
                _buildingsToRegenerate.Add(building);

                Model.ActionStack.UndoCompleted -= OnUndoOrRedoCompleted;
                Model.ActionStack.UndoCompleted += OnUndoOrRedoCompleted;
            }
            else if (Model.ActionStack.IsRedoInProgress())
            {
                _buildingsToRegenerate.Add(building);

                Model.ActionStack.RedoCompleted -= OnUndoOrRedoCompleted;
                Model.ActionStack.RedoCompleted += OnUndoOrRedoCompleted;
            }
            else
            {
                // With no drag and no transaction running, the building is queued and a redraw is
                // requested, so regeneration runs from BeforeRendering. When there is no render
                // window, the building is regenerated immediately.
                var host = SceneEditor.CurrentRenderWindow;
                if (host != null)
                {
                    host.Host.BeforeRendering -= RegenerateBuildingsToRegenerateBeforeRendering;
                    host.Host.BeforeRendering += RegenerateBuildingsToRegenerateBeforeRendering;

                    _buildingsToRegenerate.Add(building);

                    host.Host.NeedsRedraw = true;
                }
                else
                {
                    var rw = host?.SceneViewer;
                    var context = new OpeningRegenerationContext(false);
                    RegenerateGeometryMeshes(semanticParent, building, context);
                    rw?.EnqueViewRecreation(building);
                }
            }
        }
        public void RegenerateBuildingsToRegenerate()
        {
            // Every queued building is fully regenerated, with no semantic parent and a context of
            // false. The collection is cleared afterwards, so each request is handled once.
            var context = new OpeningRegenerationContext(false);
            var rw = SceneEditor.CurrentRenderWindow?.SceneViewer;
            foreach (var building in _buildingsToRegenerate)
            {
                RegenerateGeometryMeshes(null, building, context);
                rw?.EnqueViewRecreation(building);
            }
            _buildingsToRegenerate.Clear();
        }

        /// <summary>
        /// Starts a translator drag of the given nodes as if the mouse had been pressed at the
        /// first node's origin. It returns silently when no Translator or Snapper observer exists.
        /// </summary>
        public void StartDragging(ISceneNode<Vector3>[] sceneNodes)
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(sceneNodes, nameof(sceneNodes));
            var translator = Observers.OfType<Translator>().FirstOrDefault();
            var snapper = Observers.OfType<Snapper>().FirstOrDefault();
            if (translator == null || snapper == null)
                return;
            // The first node's world origin is projected to viewport coordinates. It stays in
            // world coordinates if no viewer transformation is available.
            var startMouseDown = sceneNodes[0].GlobalTransformation.ToMatrixD3().Offset;
            ITransformation<Vector3, double> worldToViewport = SceneEditor?.CurrentRenderWindow?.SceneViewer?.WorldToViewport;
            if (worldToViewport != null)
            {
                worldToViewport.TransformPoint(ref startMouseDown);
            }
            // Snapper hit-testing of scene nodes is switched off while the cursor is set and
            // translation starts, then restored at the end.
            var snap = snapper.Settings.HitTestSceneNodes;
            snapper.Settings.HitTestSceneNodes = false;
            SceneEditor.CursorPositionOnViewportWithoutSnap = startMouseDown.X12;
            Model.SelectedItems.SetFrom(sceneNodes);
            translator.StartTranslatingSelectedNodes();
            // The first node must have a parent. A parent without a global transformation gives a
            // mouse-down position of zero.
            var parentTransform = sceneNodes[0].Parent.GlobalTransformation;
            if (parentTransform != null)
                translator.MouseDownPosition = parentTransform.ToMatrixD3().Offset;
            else
                translator.MouseDownPosition = Vector3.Zero;
            translator.AutoReset = false;
            snapper.Settings.HitTestSceneNodes = snap;
        }

        public IBoundingBox<Vector3> GetBoundingBoxForDepthZoom()
        {
            // The scene's visible bounding box is widened by the edited node's box. When the scene
            // has no box, a unit box around the working plane's origin is used instead.
            var boundingBox = SceneManager?.Scene?.VisibleGlobalBoundingBox;
            var node = (ActiveFactory as SceneNodeFactory<Vector3>)?.EditedNode;
            var editedNodeBB = node != null ? LorsaRa.Modelling.Scene.Nodes.Helper.GetBoundingBox(node, false, false, node?.GlobalTransformation) as BoundingBox : null;

            if (boundingBox == null)
            {
                if (SceneEditor?.WorkingPlane != null)
                {
                    var center = Vector3.Zero;
                    SceneEditor.WorkingPlane.GlobalTransformation?.TransformPoint(ref center);
                    boundingBox = new BoundingBox(center, Vector3.One);
                }
            }

            // A missing edited-node box, or one with zero half size, leaves the scene box as it
            // is. Include is then applied to the CloneOrDefault result rather than to the box read
            // from the scene.
            if (editedNodeBB == null || editedNodeBB.HalfSize.IsZero)
                return boundingBox;

            boundingBox = boundingBox.CloneOrDefault();
            boundingBox.Include(editedNodeBB);
            return boundingBox;
        }
        public List<IProperty> GetProperties(object selectedValue)
        {
            // Properties whose IsEnabled metadata is false for this value in the
            // "ProjectPropertiesControl" context are removed, and the rest are sorted by group
            // name.
            var properties = BaseAndHostPropertiesProvider.PropertiesOf(selectedValue).ToList();
            properties.Remove(p => !Metadata.IsEnabled.GetValue(p.Metadata, selectedValue, "ProjectPropertiesControl"));

            properties.Sort(PropertiesGroupNameComparer.Instance);

            return properties;
        }

        public bool SnapperHitTestPredicate(ISceneNode<Vector3> sceneNode)
        {
            // A node can be hit by the snapper only if its fill is visible and its semantic is not
            // in _hiddenSemantics.
            if (!IsFillVisible(sceneNode))
                return false;
            string semantics = global::BuildingDesign.Project.Helper.Semantic(sceneNode);
            return !_hiddenSemantics.Contains(semantics);
        }
        /// <summary>
        /// Picks a snap step from the view and applies it to each WorkingPlane that is a direct
        /// child of the root. For example, an orthographic viewport of 12 by 9 gives 9/15 = 0.6,
        /// which rounds to 0.5. A perspective cursor distance of 45 gives 1.5, which rounds to 1.0.
        /// </summary>
        public void UpdateWorkingPlaneSnapStep()
        {
            var renderWindow = SceneEditor?.CurrentRenderWindow;
            if (renderWindow == null)
                return;
            var camera = renderWindow.SceneViewer.Camera;
            double snapStep = 0.0;
            if (camera is OrthographicCameraNode cam2d)
            {
                var viewPortSize = cam2d.GetViewportSize(renderWindow.Host.AspectRatio);
                snapStep = RoundWorkingPlaneStep(Math.Min(viewPortSize.Width, viewPortSize.Height) / 15.0);
            }
            else if (camera is PerspectiveCameraNode)
            {
                var cursor = SceneEditor.CursorPositionInWorld;
                var cameraPosition = camera.GlobalTransformation.ToMatrixD3().Offset;
                snapStep = RoundWorkingPlaneStep(cursor.Distance(cameraPosition) / 30.0);
            }
            // Any other camera type leaves the step at 0, so the working planes are not changed.
            if (snapStep > 0.0)
            {
                foreach (var ch in SceneManager.Root.Children)
                {
                    if (ch is WorkingPlane wp)
                    {
                        wp.Geometry.SnapPointsStep = snapStep;
                    }
                }
            }
        }

        public void EnqueMinMaxIlluminationUpdateOnNextRender()
        {
            // The flag prevents a second BeforeRendering subscription. It is set only when a
            // render window exists, so without one nothing is queued.
            if (WillUpdateMinMaxIllumination)
                return;
            var host = SceneEditor?.CurrentRenderWindow;
            if (host != null)
            {
                WillUpdateMinMaxIllumination = true;
                host.Host.BeforeRendering += OnBeforeRendering;
                host.Host.NeedsRedraw = true;
            }
        }

        /// <summary>
        /// Returns numberOfSamples squared points on a grid from 0 to twice the half size on each
        /// axis, with x in the outer loop. For example, a half size of 5 by 5 with 3 samples gives
        /// a step of 5 and coordinates 0, 5 and 10.
        /// </summary>
        public static Vector2[] CreateOnViewportPoints(Size2 halfSize, int numberOfSamples)
        {
            var center = new Vector2(halfSize.Width, halfSize.Height);

            double dX = 2 * halfSize.Width / (numberOfSamples - 1);
            double dY = 2 * halfSize.Height / (numberOfSamples - 1);
            double x = -halfSize.Width;
            double y = -halfSize.Height;
            Vector2[] points = new Vector2[numberOfSamples * numberOfSamples];
            int i = 0;
            for (int nX = 0; nX < numberOfSamples; nX++)
            {
                y = -halfSize.Height;
                for (int nY = 0; nY < numberOfSamples; nY++)
                {
                    points[i++] = new Vector2(center.X1 + x, center.X2 + y);
                    y += dY;
                }
                x += dX;
            }
            return points;
        }

        /// <summary>
        /// Gives each node a selection rank. Semantic checks come before the factory-manipulation
        /// check, so a manipulation node with a known semantic gets the semantic rank. Objects rank
        /// 5 inside a Room and 15 outside one.
        /// </summary>
        public static int GetNodeSelectionIndex(ISceneNode<Vector3> node)
        {
            if (node == null)
                return int.MaxValue;
            string semantics = global::BuildingDesign.Project.Helper.Semantic(node);
            if (string.Equals(semantics, "Wall") || string.Equals(semantics, "Floor") || string.Equals(semantics, "Ceiling"))
                return 10;
            if (string.Equals(semantics, "BuildingGeometry"))
                return 20;
            if (semantics == "Opening")
                return -5;
            if (semantics == "Object")
            {
                var parentRoom = global::BuildingDesign.Project.Helper.FindSemanticParent(node, "Room");
                if (parentRoom == null)
                    return 15;
                return 5;
            }
            if (LorsaRa.Modelling.Scene.Helper.IsFactoryManipulationNode(node))
                return -10;
            if (node is WorkingPlane)
                return int.MaxValue - 1;
            return 0;
        }

        /// <summary>
        /// Returns one more than a trailing bracketed number, or 2 when there is none. For example,
        /// "Wall (3)" gives 4 with base "Wall", "Wall (x)" gives 2 with the full name as base, and
        /// "(3)" is not parsed because the bracket must not be at position 0.
        /// </summary>
        public static int GetPasteIndex(string name, out string namePartWithoutIndex)
        {
            // It generates numbers after the name => sw-32717 - Copied node options get created on wrong location when Walls or Faces/Ceilings are copy-pasted multiple times
            int index = 1;
            namePartWithoutIndex = name;
            if (!string.IsNullOrEmpty(name))
            {
                var indexOpenBracket = name.LastIndexOf('(');
                var indexCloseBracket = name.LastIndexOf(')');
                if (indexOpenBracket > 0 && indexCloseBracket > 0 && indexCloseBracket > indexOpenBracket)
                {
                    // Only the last "(" and the last ")" are used, so "Wall (3) copy" gives 4 with
                    // base "Wall", and the text after the bracket is dropped.
                    if (!int.TryParse(name.Substring(indexOpenBracket + 1, indexCloseBracket - indexOpenBracket - 1), out index))
                    {
                        index = 1;
                        namePartWithoutIndex = name;
                    }
                    else
                        namePartWithoutIndex = name.Substring(0, indexOpenBracket).TrimEnd();
                }
            }
            // index is specific
            // so it is needed to go to a new one
            index++;
            return index;
        }
        public static string CreateCopyName(string name, int index)
        {
            // Produces the "(n)" suffix form that GetPasteIndex parses; for example, "Wall" with 4
            // gives "Wall (4)".
            return $"{name} ({index})";
        }

        /// <summary>
        /// Raises the index to the highest GetPasteIndex result among siblings with the same base
        /// name, skipping the copied node itself. For example, with siblings "Wall (2)" and "Wall
        /// (5)" and a starting index of 2, the result is 6.
        /// </summary>
        public static int GetPasteIndexFromSiblings(ISceneNode<Vector3> copiedNode, IList<ISceneNode<Vector3>> siblings, int index, string namePart)
        {
            ValidationHelper.ValidateNonNullArgument(siblings, nameof(siblings));
            foreach (var node in siblings)
            {
                if (node != copiedNode)
                {
                    var i = GetPasteIndex(node.Name, out string partWithoutNumber);
                    if (i > index)
                    {
                        if (partWithoutNumber == namePart)
                        {
                            index = i;
                        }
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Rounds down to the nearest value on a fixed ladder, and anything at or below 0.01
        /// becomes 0.005. The comparisons are strict, so exactly 50 maps to 20.
        /// </summary>
        public static double RoundWorkingPlaneStep(double step)
        {
            if (step > 100.0) return 100.0;
            if (step > 50.0) return 50.0;
            if (step > 20.0) return 20.0;
            if (step > 10.0) return 10.0;
            if (step > 5.0) return 5.0;
            if (step > 2.0) return 2.0;
            if (step > 1.0) return 1.0;
            if (step > 0.5) return 0.5;
            if (step > 0.2) return 0.2;
            if (step > 0.1) return 0.1;
            if (step > 0.05) return 0.05;
            if (step > 0.02) return 0.02;
            if (step > 0.01) return 0.01;
            return 0.005;
        }
        static void SortNodeChildrensByPosition(ISceneNode<Vector3> node)
        {
            // Guard clause
            if (TypeHelper.IsNull(node))
                return;
            if (!node.HasChildren)
                return;

            // Sorting uses the Position property: numbers when every child's value parses as an
            // int, otherwise a string comparison.
            var children = node.Children as NotifyChangeList<ISceneNode<Vector3>>;

            bool allChildrenHasPosition = true;
            int position = 0;
            foreach (var ch in children)
            {
                // The first value that does not parse ends the scan and selects the string
                // ordering.
                if (!int.TryParse(ch.DP.Value<string>(Helper.PositionProperty), out position))
                {
                    allChildrenHasPosition = false;
                    break;
                }
            }
            if (allChildrenHasPosition)
            {
                //https://stackoverflow.com/questions/16318007/int-tryparse-vs-int-parse
                children.SortWithNotifications((ch1, ch2) => int.Parse(ch1.DP.Value<string>(Helper.PositionProperty)).CompareTo(int.Parse(ch2.Value<string>(Helper.PositionProperty))));
            }
            else
            {
                children.SortWithNotifications((ch1, ch2) => string.Compare(ch1.DP.Value<string>(Helper.PositionProperty), ch2.Value<string>(Helper.PositionProperty)));
            }
        }
    }
}
