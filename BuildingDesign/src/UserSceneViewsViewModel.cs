/*
 * Keeps the project's list of saved user scene views and moves state between it and the current 3D
 * render window. OnAdd and OnRefresh capture the window's camera and aspect ratio, and Setup
 * captures the project's hidden nodes, enabled view mode items, margins, computation mode and
 * legend type; both run inside named undo transactions. DoView puts that state back, either on the
 * nodes themselves for interactive viewing or through the viewer's visibility predicate while
 * OnSaveAllViews renders each view to a PNG file. During saving, the viewer's camera and predicate
 * are parked in fields and restored in a finally block. SceneNodes offers the room nodes plus a
 * sentinel entry used by the nested converter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Viewers;
using BuildingDesign.Computations;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;

namespace BuildingDesign
{
    public partial class UserSceneViewsViewModel : SimpleViewModelBase<IList<UserSceneView>>
    {
        #region Properties

        private ProjectViewModel _projectViewModel;
        private List<ISceneNode<Vector3>> _sceneNodes;
        /// <summary>
        /// Running 1-based counter used as the file name prefix while saving pictures.
        /// </summary>
        private int _index;
        /// <summary>
        /// Last folder chosen for saving; it becomes the dialog's initial folder next time.
        /// </summary>
        private string _folder;

        public IList<ISceneNode<Vector3>> SceneNodes => _sceneNodes;

        #endregion Properties

        #region Constructor

        public UserSceneViewsViewModel(ProjectViewModel projectViewModel)
        {
            ValidationHelper.ValidateNonNullArgument(projectViewModel, nameof(_projectViewModel));
            _projectViewModel = projectViewModel;

            Model = Project.Helper.UserSceneViews(_projectViewModel.Model);
            _sceneNodes = new List<ISceneNode<Vector3>>();
            _hiddenNodesBuffer = new List<ISceneNode<Vector3>>();
            // SceneNodes is filled at construction, so bindings see the rooms at once.
            UpdateSceneNodes();
        }

        #endregion Constructor

        /// <summary>
        /// Rebuilds SceneNodes in place by collecting, for each "Area" under the scene, the nodes
        /// on its "Room" path. For example, areas with 2 and 3 rooms give 6 entries, with NullNode
        /// as a seventh at the end. The set is cleared per area, so duplicates are only merged
        /// within one area.
        /// </summary>
        public void UpdateSceneNodes()
        {
            _sceneNodes.Clear();

            var scene = Project.Helper.Scene(_projectViewModel.Model);
            var rooms = new HashSet<ISceneNode<Vector3>>();
            foreach (var area in Project.Helper.FindSemanticPath(scene, "Area"))
            {
                Project.Helper.FindSemanticPath(area, "Room", rooms);
                // ReSharper disable once PossibleMultipleEnumeration
                foreach (var room in rooms)
                    _sceneNodes.Add(room);
                // Reset the shared set so the next area starts empty, because FindSemanticPath
                // adds into the set it is given.
                rooms.Clear();
            }

            // Sentinel entry that the converter maps to and from null, so a list can offer "no
            // room".
            _sceneNodes.Add(NodeConverterConverter.NullNode);
        }

        public override void Clear()
        {
            // Base state is cleared first; the references below are then dropped.
            base.Clear();

            _projectViewModel = null;
            _sceneNodes = null;
        }

        #region Commands

        protected override void InitCommands()
        {
            LorsaRa.Common.MVVM.Helper.AddAddCommand(Commands, OnAdd);
            LorsaRa.Common.MVVM.Helper.AddViewCommand<UserSceneView>(Commands, OnView);
            // Refresh has no can-execute delegate, so its handler checks for null arguments
            // itself.
            Commands.Add<UserSceneView>(OnRefresh, null, "Refresh", Properties.Resources.UpdateUserSceneView);

            Commands.Add(OnSaveAllViews, OnCanSaveAllViews, "SaveAllViews",
                LorsaRa.Common.Properties.Resources.UIDocuments_SaveAllCommand);

            LorsaRa.Common.MVVM.Helper.AddRemoveCommand<UserSceneView>(Commands, OnRemove);
        }

        #endregion Commands

        private bool _isSaving;

        /// <summary>
        /// Disabled when there are no views or while a save is running, which keeps the command
        /// from re-entering itself.
        /// </summary>
        private bool OnCanSaveAllViews() => !LorsaRa.Common.Collections.Helper.IsNullOrEmpty(Model) && !_isSaving;

        /// <summary>
        /// Saves a picture of each view, as the current render window shows it, into a folder the
        /// user picks: "1 name.png", "2 name.png"... The camera and the visible nodes of the window
        /// are given back afterwards.
        /// </summary>
        private void OnSaveAllViews()
        {
            var renderWindow = _projectViewModel?.SceneEditor?.CurrentRenderWindow;
            // RenderTargetBitmap needs a positive pixel size, so a missing host or a host under
            // one pixel wide or high ends the save before the dialog opens.
            if (!(renderWindow?.Host is System.Windows.FrameworkElement element) || element.ActualWidth < 1 || element.ActualHeight < 1)
                return;

            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Properties.Resources.SelectFolder, InitialDirectory = _folder };
            // A cancelled dialog leaves _folder unchanged.
            if (dialog.ShowDialog() != true)
                return;
            _folder = dialog.FolderName;

            var sceneViewer = renderWindow.SceneViewer;
            _isSaving = true;
            // Keep the viewer's camera and predicate so the finally block can put them back.
            _tmpCamera = sceneViewer.Camera;
            _visibilityPredicateTmp = sceneViewer.VisibleNodePredicate;
            try
            {
                _index = 0;
                // Iterates over a snapshot of the list.
                foreach (var view in Model.ToArray())
                {
                    // Zero animation time sets the camera at once. Passing false makes hiding go
                    // through the viewer's predicate and leaves the project's camera untouched.
                    DoView(view, 0, false, false);
                    // Forces layout so the element shows the new camera and visibility before it
                    // is rendered.
                    element.UpdateLayout();
                    // At 96 dpi, one device-independent unit maps to one pixel, so the bitmap has
                    // the element's size.
                    var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)element.ActualWidth, (int)element.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(element);
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                    // Pre-increment gives 1-based names: the second view, "Hall", is saved as "2
                    // Hall.png". Invalid characters become '_'.
                    string fileName = LorsaRa.Common.IO.Helper.ReplaceInvalidFileNameChars($"{++_index} {view.Name}.png", '_');
                    // File.Create overwrites an existing file of the same name.
                    using (var stream = System.IO.File.Create(System.IO.Path.Combine(_folder, fileName)))
                        encoder.Save(stream);
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the loop, so later views are not saved; the error is only
                // logged.
                ApplicationLog.Instance.AddException(ex);
            }
            finally
            {
                // Runs even after an exception, so the window's predicate and camera always return
                // to their earlier values.
                sceneViewer.VisibleNodePredicate = _visibilityPredicateTmp;
                sceneViewer.Camera = _tmpCamera;
                _tmpCamera = null;
                _visibilityPredicateTmp = null;
                _isSaving = false;
            }
        }

        #region Commands implementation

        private void OnAdd()
        {
            var currentRw = _projectViewModel.SceneEditor.CurrentRenderWindow;
            if (TypeHelper.IsNull(currentRw))
                return;

            var view = CreateView(currentRw);

            // Wrapped in a transaction named, for example, "Add: name", so the addition undoes as
            // one step.
            var actionName = GetActionName(LorsaRa.Common.Properties.Resources.Add, view);
            using (_projectViewModel.Model.ActionStack.BeginTransaction(actionName))
                Model.Add(view);
        }

        private void OnRefresh(UserSceneView userSceneView)
        {
            if (userSceneView == null)
                return;

            var project = _projectViewModel?.Model;
            if (project == null)
                return;

            var actionName = GetActionName(Properties.Resources.UpdateUserSceneView, userSceneView);
            using (project.ActionStack.BeginTransaction(actionName))
            {
                // Overwrites the view's stored state with the current project state inside the
                // same transaction, so one undo step reverts all of it.
                Setup(userSceneView, _projectViewModel);
                var sceneViewer = _projectViewModel.SceneEditor?.CurrentRenderWindow?.SceneViewer;
                if (sceneViewer != null)
                {
                    // The camera is cloned, so later moves of the viewer's camera do not change
                    // the stored view.
                    userSceneView.Camera = sceneViewer.Camera.Clone() as CameraNode<Vector3>;
                    userSceneView.AspectRatio = sceneViewer.RenderWindowHost.AspectRatio;
                }
            }
        }

        private ICameraNode<Vector3> _tmpCamera;
        private UserSceneView _userSceneView;
        private bool _canBeAsyncCache;
        private bool _canBeAsyncTmp;
        private Predicate<ISceneNode<Vector3>> _visibilityPredicateTmp;
        private List<ISceneNode<Vector3>> _hiddenNodesBuffer;

        private void OnView(UserSceneView userSceneView)
        {
            // Interactive viewing uses a 250 animation time, hides nodes through IsVisible, and
            // writes the camera to the project when no animation runs.
            DoView(userSceneView, 250, true, true);
        }

        private void DoView(UserSceneView userSceneView, double animationTime,
            bool setIsVisibleToNodes, bool setCameraToProject)
        {
            if (userSceneView == null)
                return;

            var sceneViewer = _projectViewModel.SceneEditor?.CurrentRenderWindow?.SceneViewer;
            if (sceneViewer == null)
                return;

            // Every node is made visible first, so only the view's own hidden nodes end up hidden.
            foreach (var item in _projectViewModel.SceneEditor.Scene.ThisAndAllChildren())
                item.IsVisible = true;

            // A set gives fast lookups in the predicate; the lambda captures it and keeps it until
            // the predicate is replaced.
            var hiddenNodes = new HashSet<ISceneNode<Vector3>>(userSceneView.InvisibleNodes);
            // is visible to nodes OR view: depends on whether we are in the normal 3D
            // window or the view to a user view
            if (setIsVisibleToNodes)
            {
                foreach (var node in hiddenNodes)
                    node.IsVisible = false;
            }
            else
            {
                sceneViewer.VisibleNodePredicate = n => !hiddenNodes.Contains(n);
            }

            var project = _projectViewModel.Model;
            // Visibility has already been changed at this point even if the method returns here.
            if (project == null)
                return;

            var viewModeAllVersion3D = Project.Helper.ViewMode3D(project);
            viewModeAllVersion3D.SetEnabledItems(userSceneView.EnabledViewModeItems);

            viewModeAllVersion3D.LowerMargin = userSceneView.LowerMargin;
            viewModeAllVersion3D.UpperMargin = userSceneView.UpperMargin;
            viewModeAllVersion3D.LowerMarginExterior = userSceneView.LowerMarginExterior;
            viewModeAllVersion3D.UpperMarginExterior = userSceneView.UpperMarginExterior;
            viewModeAllVersion3D.ShowLuminanceValues = userSceneView.ShowLuminanceValues;

            if (!TypeHelper.IsNull(userSceneView.ComputationMode))
            {
                var computationModes = Computations.Helper.ComputationModes(project);
                // A stored mode is applied only when the project still lists it; otherwise the
                // current mode stays.
                if (computationModes.Contains(userSceneView.ComputationMode))
                    computationModes.Current = userSceneView.ComputationMode;
            }

            SetCamera(userSceneView, animationTime, sceneViewer, setCameraToProject);
        }

        /// <summary>
        /// Animates only when both cameras are of the same kind and animationTime is positive. For
        /// example, a perspective viewer camera and an orthographic stored camera switch at once.
        /// Only the immediate branch writes the camera to the project.
        /// </summary>
        private void SetCamera(UserSceneView userSceneView, double animationTime, ISceneViewer<Vector3> sceneViewer, 
            bool setToProject)
        {
            var targetCamera = userSceneView.Camera;
            if (targetCamera is PerspectiveCameraNode && sceneViewer.Camera is PerspectiveCameraNode 
                && animationTime > 0)
            {
                var camAnim = new LorsaRa.Modelling.Scene.Animations.D3.PerspectiveCameraAnimation(
                    sceneViewer.Camera as PerspectiveCameraNode,
                    targetCamera as PerspectiveCameraNode,
                    animationTime);
                _projectViewModel.AnimationManager.AddAnimation(camAnim);
            }
            else if (targetCamera is OrthographicCameraNode && sceneViewer.Camera is OrthographicCameraNode
                     && animationTime > 0)
            {
                var camAnim = new LorsaRa.Modelling.Scene.Animations.D3.OrthographicCameraAnimation(
                    sceneViewer.Camera as OrthographicCameraNode,
                    targetCamera as OrthographicCameraNode, 
                    animationTime);
                _projectViewModel.AnimationManager.AddAnimation(camAnim);
            }
            else
            {
                // The viewer gets a clone, so changes there do not alter the stored view's camera.
                targetCamera = targetCamera.Clone() as CameraNode<Vector3>;
                sceneViewer.Camera = targetCamera;

                if (setToProject)
                    Project.Helper.SetCameraFast(_projectViewModel.Model, targetCamera);
            }
        }

        private void OnRemove(UserSceneView userSceneView)
        {
            if (userSceneView != null)
            {
                var actionName = GetActionName(LorsaRa.Common.Properties.Resources.Remove, userSceneView);
                using (_projectViewModel.Model.ActionStack.BeginTransaction(actionName))
                    Model.Remove(userSceneView);
            }
        }

        #endregion Commands implementation

        #region Helper methods

        /// <summary>
        /// Collects the topmost hidden nodes: a hidden node is added and its subtree is not
        /// visited. For example, with visible A, hidden child B and hidden grandchild C, only B is
        /// added.
        /// </summary>
        private static void GetAllHiddenNodes(ISceneNode<Vector3> node, List<ISceneNode<Vector3>> nodes)
        {
            if (!node.IsVisible)
            {
                nodes.Add(node);
                return;
            }

            foreach(var child in node.Children)
                GetAllHiddenNodes(child, nodes);
        }

        private UserSceneView CreateView(RenderWindow<Vector3> rw)
        {
            var clone = rw.SceneViewer.Camera.Clone() as CameraNode<Vector3>;
            // The default name numbers the view as Count + 1; with 3 views the new one ends in
            // "4". After a removal, a name can repeat.
            var userView = new UserSceneView(
                Properties.Resources.UserSceneView + " " + (Model.Count + 1),
                clone, true, rw.Host.AspectRatio);
            Setup(userView, _projectViewModel);
            return userView;
        }

        private static void Setup(UserSceneView userSceneView, ProjectViewModel projectViewModel)
        {
            var project = projectViewModel.Model;
            var scene = Project.Helper.Scene(project);
            userSceneView.SetInvisibleNodes(scene.ThisAndAllChildren()
                .Where(n => !n.IsVisible).ToArray());
            // With no computation modes, this yields null.
            userSceneView.ComputationMode = Computations.Helper.ComputationModes(project)?.Current;

            var viewModeAllVersion3D = Project.Helper.ViewMode3D(project);
            userSceneView.SetEnabledViewModeItems(viewModeAllVersion3D.AllViewModeItems
                .Where(i => i.IsEnabled).Select(i => i.Id));

            userSceneView.ShowLuminanceValues = viewModeAllVersion3D.ShowLuminanceValues;

            userSceneView.LowerMargin = viewModeAllVersion3D.LowerMargin;
            userSceneView.UpperMargin = viewModeAllVersion3D.UpperMargin;
            userSceneView.LowerMarginExterior = viewModeAllVersion3D.LowerMarginExterior;
            userSceneView.UpperMarginExterior = viewModeAllVersion3D.UpperMarginExterior;

            // The legend follows the intensity view mode: Room when a current room is set, Area
            // otherwise, and None when that mode is off.
            if (viewModeAllVersion3D.IsEnabled("ViewIntensity"))
            {
                if (projectViewModel.CurrentRoom == null)
                    userSceneView.FalseColorLegend = UserSceneView.FalseColorLegendType.Area;
                else
                    userSceneView.FalseColorLegend = UserSceneView.FalseColorLegendType.Room;
            }
            else
            {
                userSceneView.FalseColorLegend = UserSceneView.FalseColorLegendType.None;
            }
        }

        /// <summary>
        /// For example, "Remove: View 2", used as the undo transaction's label.
        /// </summary>
        private static string GetActionName(string action, UserSceneView userSceneView) =>
            $"{action}: {userSceneView.Name}";

        #endregion Helper methods

        #region Auxiliary types

        /// <summary>
        /// Lets bindings use NullNode in place of null. Convert turns anything that is not a scene
        /// node, null included, into NullNode. ConvertBack turns NullNode, or anything that is not
        /// a node, back into null.
        /// </summary>
        public class NodeConverterConverter : IValueConverter
        {
            public static ISceneNode<Vector3> NullNode;
            public static NodeConverterConverter Instance;

            static NodeConverterConverter()
            {
                // Built in the static constructor, so NullNode exists before UpdateSceneNodes
                // first appends it.
                NullNode = new SceneNode<Vector3> { Name = LorsaRa.Math.Properties.Resources.End };
                Instance = new NodeConverterConverter();
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value is ISceneNode<Vector3> ? value : NullNode;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var node = value as ISceneNode<Vector3>;
                return node == null || ReferenceEquals(node, NullNode) ? null : node;
            }
        }

        #endregion Auxiliary types
    }
}
