/*
 * Keeps one process-wide Direct3D container and one device container, created by Init and disposed
 * by Clear, and builds every render window around them so that editor, report and generic viewers
 * share the same graphics device. Each factory pairs a SharpDX control with a 3D scene viewer and
 * a 2D scene viewer; they differ in background, view mode, camera and padding. The editor and
 * generic windows attach a shared handler that turns certain property changes into a scene
 * rebuild. After the first device initialization, a handler either drops multisampling when no
 * device was produced, or picks an antialiasing mode while the "MultisamplingOptionsDetected" user
 * setting is not yet true. It then logs adapter data and publishes the supported modes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Documents;
using LorsaRa.Common.UserSettings;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.UI.WPF.MVVM;
using LorsaRa.UI.WPF.Reports;
using BuildingDesign.Computations;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.Report;
using BuildingDesign.Viewers;
using SharpDX.Direct3D9;
using CameraNode2D = LorsaRa.Modelling.Scene.Nodes.D2.CameraNode;
using SceneViewer2D = LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D2.SceneViewer;
using SceneViewer3D = LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3.SceneViewer;

namespace BuildingDesign.Project
{
    /// <summary>
    /// Holds the application Sharp DX objects, with a target to be shared into the whole application.
    /// </summary>
    public static class D3D9Helper
    {
        /// <summary>
        /// Shared by every SharpDXControl built here; set by Init and disposed and set to null by
        /// Clear, so windows created before Init or after Clear receive null containers.
        /// </summary>
        static Direct3DContainer _direct3DContainer;
        static DeviceContainer _deviceContainer;

        // *****************************************************************************************
        /// <summary>
        /// Gets the device container.
        /// </summary>
        public static DeviceContainer DeviceContainer
        {
            get { return _deviceContainer; }
        }

        public static Direct3DContainer Direct3DContainer
        {
            get { return _direct3DContainer; }
        }

        // *****************************************************************************************
        /// <summary>
        /// Initializes the shared objects.
        /// </summary>
        public static void Init()
        {
            // This setting may hold a mode written by OnDeviceInitialized in an earlier run,
            // either the NoMultisampling fallback or the detected middle mode.
            var antialiasingMode = ApplicationSettings.Instance
                .GetValue<MultisampleMode>(BuildingDesign.Helper.AntialiasingProperty);

            _direct3DContainer = new Direct3DContainer(false);
            _deviceContainer = new DeviceContainer(false, true, antialiasingMode);

            // The handler detaches itself at the end of each path it takes, so it reacts only to
            // the first initialization.
            _deviceContainer.DeviceInitialized += OnDeviceInitialized;
        }

        /// <summary>
        /// Clears the shared objects.
        /// </summary>
        public static void Clear()
        {
            // The device container is released before the Direct3D container it is initialized
            // against; nulling both fields makes a second Clear call do nothing.
            if (_deviceContainer != null)
            {
                _deviceContainer.DeviceInitialized -= OnDeviceInitialized;
                _deviceContainer.Dispose();
                _deviceContainer = null;
            }

            if (_direct3DContainer != null)
            {
                _direct3DContainer.Dispose();
                _direct3DContainer = null;
            }
        }

        // *****************************************************************************************
        /// <summary>
        /// Creates the render window for the project editor.
        /// </summary>
        public static RenderWindow<Vector3> CreateProjectRenderWindow(
            ISceneViewerHost<Vector3> sceneViewerHost)
        {
            // A ProjectSceneEditor host supplies its view model directly; for other hosts, or when
            // that property is null, the view model is looked up among the parents of the current
            // render window's host element.
            var projectViewModel = (sceneViewerHost is ProjectViewModel.ProjectSceneEditor ?
                (sceneViewerHost as ProjectViewModel.ProjectSceneEditor).ProjectViewModel : null) ??
                (sceneViewerHost.CurrentRenderWindow?.Host as DependencyObject).
                FindParentViewModel<ProjectViewModel>();

            if (projectViewModel == null)
            {
                return null;
            }

            var model = projectViewModel.Model;
            if (model == null)
            {
                return null;
            }

            // Editor windows use the user-configured background colour, unlike report windows,
            // which always use white.
            SharpDXControl sharpDXControl = new SharpDXControl(_direct3DContainer, _deviceContainer)
            {
                BackgroundColor = ApplicationSettings.Instance.GetValue<IColor>
                (BuildingDesign.Helper.EditorBackgroundProperty)
            };

            // The view mode and 3D camera come from the model, while the 2D overlay gets a fixed
            // camera of 0.5.
            ViewMode3D sceneViewMode = Helper.ViewMode3D(model);
            SceneViewer<Vector2> sceneViewer2d = new SceneViewer2D(Helper.CreateSceneViewMode2D());
            sceneViewer2d.Camera = new CameraNode2D(0.5);
            // Both the 2D and 3D viewers forward their update requests to the shared handler, so
            // listed property changes in either one cause a rebuild.
            sceneViewer2d.UpdateRequestEvent += OnSceneViewerUpdateRequestEvent<Vector2>;
            SceneViewer<Vector3> sceneViewer = new SceneViewer3D(sceneViewMode);
            sceneViewer.Padding = Vector3.One;
            sceneViewer.Camera = Helper.Camera(model);
            sceneViewer.UpdateRequestEvent += OnSceneViewerUpdateRequestEvent<Vector3>;
            // The nested initializer sets Padding on the object returned by the window's
            // SceneViewer property; it does not assign a new viewer.
            return new RenderWindow<Vector3>(sharpDXControl, sceneViewer, sceneViewer2d)
            {
                SceneViewer = { Padding = new Vector3(0.1, 0.1, 0.1) }
            };
        }

        // *****************************************************************************************
        /// <summary>
        /// Creates the render window for the report viewer.
        /// </summary>
        public static RenderWindow<Vector3> CreateReportViewer(
            ISceneViewerHost<Vector3> sceneViewerHost)
        {
            // With no current report there is nothing to render, so no window is created.
            var report = LorsaRa.UI.WPF.Reports.Report.Current;
            if (report == null)
            {
                return null;
            }

            Project project = null;
            // A report bound to a document takes its project from the document data; otherwise the
            // currently open project is used. In either case, data that is not a Project ends with
            // a null window.
            if (report.DataContext is IDocument)
            {
                project = (report.DataContext as IDocument).Data as Project;
            }
            else
            {
                project = BuildingDesignInitialization.Instance.ProjectsViewModel.
                    GetCurrentProject() as Project;
            }

            if (project == null)
            {
                return null;
            }

            // Stored item names exist only for hosts derived from ReportSceneViewerHostBase that
            // have an Item; for other hosts the list is null.
            var enabledViewModeItems = (sceneViewerHost as ReportSceneViewerHostBase)?.Item?
                .Value<string[]>(Report.Helper.EnabledViewModeItemsProperty);

            ReportViewMode sceneViewMode = new(Helper.ViewMode3D(project));
            // ViewWireGeometry is set before the stored names are enabled one by one; with no
            // stored list, only this call shapes the item set.
            sceneViewMode.SetEnabledItem("ViewWireGeometry");

            if (enabledViewModeItems != null)
            {
                foreach (var item in enabledViewModeItems)
                {
                    sceneViewMode.Enable(item);
                }
            }

            // This grid viewer is bound to the "EvaluatedPointsGroup" name and is added to the
            // buffer before the rebuild below.
            sceneViewMode.SceneNodeViewersBuffer.Add(
                new GridNodeOnSurfaceFactoryViewer(false, new[] { "EvaluatedPointsGroup" }));

            // The rebuild runs after the items and the extra viewer are configured, so the
            // resulting view mode includes them.
            sceneViewMode.ReCreateViewMode();
            return CreateReportRenderWindow(sceneViewerHost, sceneViewMode);
        }

        // *****************************************************************************************
        public static RenderWindow<Vector3> CreateReportRoomViewerRenderWindow(
            ISceneViewerHost<Vector3> sceneViewerHost)
        {
            // Builds on the report viewer, so the same project lookup and null cases apply, and
            // then replaces both cameras.
            RenderWindow<Vector3> renderWindow = CreateReportViewer(sceneViewerHost);
            if (renderWindow == null)
            {
                return null;
            }

            // The orthographic camera is then set to the bottom view by Helper.SetCameraView,
            // which overrides the report view mode's camera.
            OrthographicCameraNode camera = new OrthographicCameraNode(Vector3.Zero, Vector3.E2Negated, Vector3.E3Negated, 0.5, 0.125d, 1000d);
            Helper.SetCameraView(camera, CameraView.Bottom);
            CameraNode2D camera2D = new CameraNode2D(0.5d);
            renderWindow.SceneViewer.Camera = camera;
            renderWindow.SceneViewer2D.Camera = camera2D;

            // Only a RoomViewerHost supplies a visibility filter; other hosts keep the viewer's
            // existing predicate.
            RoomViewerHost host = sceneViewerHost as RoomViewerHost;
            if (host != null)
            {
                renderWindow.SceneViewer.VisibleNodePredicate = host.VisibleNodePredicate;
            }

            return renderWindow;
        }

        // *****************************************************************************************
        public static RenderWindow<Vector3> CreateReportUserSceneViewRenderWindow(
            ISceneViewerHost<Vector3> sceneViewerHost)
        {
            Project project = BuildingDesignInitialization.Instance.ProjectsViewModel.
                GetCurrentProject() as Project;
            if (project == null)
            {
                return null;
            }

            // The view mode returned by CloneOrDefault is the one adjusted below; a null result,
            // from either the project lookup or the clone, gives no window.
            ViewMode3D sceneViewMode = Helper.ViewMode3D(project)?.CloneOrDefault();
            if (sceneViewMode == null)
            {
                return null;
            }

            // The window is created before the view mode is adjusted. The viewer holds this same
            // view mode object, and LightCalculator below needs the window.
            RenderWindow<Vector3> renderWindow = CreateReportRenderWindow(
                sceneViewerHost, sceneViewMode);

            // Hosts that are not UserSceneViewViewer get the window with the cloned view mode left
            // as it is.
            if (sceneViewerHost is UserSceneViewViewer)
            {
                UserSceneView userSceneView = (sceneViewerHost as UserSceneViewViewer).UserSceneView;

                sceneViewMode.LowerMargin = userSceneView.LowerMargin;
                sceneViewMode.UpperMargin = userSceneView.UpperMargin;
                sceneViewMode.LowerMarginExterior = userSceneView.LowerMarginExterior;
                sceneViewMode.UpperMarginExterior = userSceneView.UpperMarginExterior;
                sceneViewMode.ShowLuminanceValues = userSceneView.ShowLuminanceValues;
                sceneViewMode.SetEnabledItems(userSceneView.EnabledViewModeItems);

                // Both working-plane viewers reject every node, so working-plane content is not
                // drawn in this view.
                sceneViewMode.WorkingPlaneNodeViewer.IsSuitable = node => false;
                sceneViewMode.WorkingPlaneGeometryViewer.IsSuitable = nodeView => false;

                // The illuminated mesh property is switched to the one for the saved computation
                // mode's Id; without a computation mode the view mode keeps its current property.
                if (userSceneView.ComputationMode != null)
                {
                    sceneViewMode.IlluminatedNodeViewer.GeometryMeshProperty =
                        LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty.ForContext(userSceneView.ComputationMode.Id);
                }

                LightCalculator.UpdateViewModeIlluminationValues(project,
                    sceneViewMode, renderWindow, false);

                // The HashSet copies InvisibleNodes once, so later changes to that collection do
                // not affect this window; it also keeps the per-node visibility check to a hash
                // lookup.
                HashSet<ISceneNode<Vector3>> hiddenNodes = new HashSet<ISceneNode<Vector3>>(
                    userSceneView.InvisibleNodes);
                renderWindow.SceneViewer.Camera = userSceneView.Camera;
                renderWindow.SceneViewer.VisibleNodePredicate = node => !hiddenNodes.Contains(node);
                renderWindow.SceneViewer2D.Camera = new CameraNode2D(0.5);
            }

            return renderWindow;
        }

        // *****************************************************************************************
        public static RenderWindow<Vector3> CreateReportRenderWindow(
            ISceneViewerHost<Vector3> sceneViewerHost, ViewMode3D sceneViewMode)
        {
            // Report rendering uses a white background, runs synchronously (CanBeAsync is false)
            // and uses the DPI from the report settings.
            SharpDXControl sharpDXControl = new SharpDXControl(_direct3DContainer, _deviceContainer)
            {
                BackgroundColor = Colors.White,
                CanBeAsync = false,
                DPI = ApplicationSettings.Instance.GetValue<int>(Report.Helper.ReportDPIProperty)
            };

            // Flags the control as used in a report, as opposed to the interactive editor.
            LorsaRa.Modelling.Sharpdx.Helper.SetIsUsedInReport(sharpDXControl, true);

            SceneViewer<Vector2> sceneViewer2d = new SceneViewer2D(Helper.CreateSceneViewMode2D());
            sceneViewer2d.Camera = new CameraNode2D(0.5);
            SceneViewer<Vector3> sceneViewer = new SceneViewer3D(sceneViewMode);
            // No update-request handler is attached here, unlike the editor and generic windows,
            // so property changes do not trigger a rebuild through this class.
            return new RenderWindow<Vector3>(sharpDXControl, sceneViewer, sceneViewer2d)
            {
                SceneViewer = { Padding = new Vector3(0.02, 0.02, 10d) }
            };
        }

        // *****************************************************************************************
        public static RenderWindow<Vector3> CreateRenderWindowWithWhiteBackground(
            ISceneViewerHost<Vector3> sceneViewerHost)
        {
            // Same window as the configured-colour overload, but always with a white background.
            return CreateRenderWindow(sceneViewerHost, Colors.White);
        }

        // *****************************************************************************************
        public static RenderWindow<Vector3> CreateRenderWindow(
            ISceneViewerHost<Vector3> sceneViewerHost)
        {
            return CreateRenderWindow(sceneViewerHost,
                ApplicationSettings.Instance.GetValue<IColor>(BuildingDesign.Helper.EditorBackgroundProperty));
        }

        // *****************************************************************************************
        private static RenderWindow<Vector3> CreateRenderWindow(
            ISceneViewerHost<Vector3> sceneViewerHost, IColor backround)
        {
            // The generic window gets a fresh, initialized view mode set to geometry view and
            // rebuilt before the host is assigned, independent of any project.
            ViewMode3D sceneViewMode = ViewMode3D.CreateInitialized();
            sceneViewMode.SetViewGeometry();
            sceneViewMode.ReCreateViewMode();
            sceneViewMode.SceneViewerHost = sceneViewerHost;

            Direct3DContainer direct3dContainer = Direct3DContainer;
            DeviceContainer deviceContainer = DeviceContainer;

            // The control is told not to initialize a depth surface.
            SharpDXControl sharpDXControl = new SharpDXControl(direct3dContainer, deviceContainer)
            {
                BackgroundColor = backround,
                InitializeDepthSurface = false
            };

            SceneViewer<Vector2> sceneViewer2D = new SceneViewer2D(Helper.CreateSceneViewMode2D());
            sceneViewer2D.Camera = new CameraNode2D(0.5);
            SceneViewer<Vector3> sceneViewer = new SceneViewer3D(sceneViewMode);
            // Only the 3D viewer is wired to the update handler here; the 2D overlay's requests
            // are not handled by this class.
            sceneViewer.UpdateRequestEvent += OnSceneViewerUpdateRequestEvent<Vector3>;

            return new RenderWindow<Vector3>(sharpDXControl, sceneViewer, sceneViewer2D);
        }

        // *****************************************************************************************
        /// <summary>
        /// Called when scene viewer update request event is raised.
        /// </summary>
        private static void OnSceneViewerUpdateRequestEvent<V>(object sender,
            SceneViewer<V>.UpdateRequestEventArgs e) where V : struct, IVector<V, double>
        {
            // Changes to these exact property names request a full rebuild instead of the viewer's
            // default handling; other names fall through to the prefix check.
            switch (e.Args.PropertyName)
            {
                case "Layer.IsVisible":
                case "Layer":
                case "IsEnabledInStructure":
                case "IsVisibleInStructure":
                case "Position":
                case "OpeningFrameMaterial":
                    e.RequestRecreate();
                    break;
            }

            // Any name beginning with "ObservedValue" also requests a rebuild, for example
            // "ObservedValueMax".
            if (e.Args.PropertyName.StartsWith("ObservedValue"))
            {
                e.RequestRecreate();
            }
        }

        // *****************************************************************************************
        private static void OnDeviceInitialized(object sender, System.EventArgs e)
        {
            // A null Device after initialization means no device was produced with the current
            // parameters.
            DeviceContainer deviceContainer = sender as DeviceContainer;
            if (deviceContainer.Device == null)
            {
                // If multisampling was requested, the device is initialized again without it, and
                // NoMultisampling is saved so that the next Init also starts without it.
                if (deviceContainer.PresentParameters.MultiSampleType != MultisampleType.None ||
                    deviceContainer.PresentParameters.MultiSampleQuality != 0)
                {
                    deviceContainer.SetMultisampleMode(MultisampleMode.NoMultisampling);
                    deviceContainer.Initialize(_direct3DContainer);
                    deviceContainer.DeviceInitialized -= OnDeviceInitialized;

                    ApplicationSettings.Instance.SetValue(BuildingDesign.Helper.AntialiasingProperty,
                        MultisampleMode.NoMultisampling);
                }
                else
                {
                    // Without multisampling there is no fallback left, so the handler only
                    // detaches itself.
                    deviceContainer.DeviceInitialized -= OnDeviceInitialized;
                }

                // Returning here skips detection and logging, which need a device.
                return;
            }

            bool settingsDetected = false;
            IEnumerable<IUserSettings> settings;
            // When the "Initialization" group is missing, the out parameter leaves settings null,
            // which the branch below handles.
            if (BuildingDesignInitialization.Instance.UserSettings.TryGetValue(
                "Initialization", out settings))
            {
                // The stored flag is read with false as its default, so detection runs until the
                // flag has been saved as true.
                settingsDetected = settings.GetSettingsValue<bool>(
                    "MultisamplingOptionsDetected", settingsDetected);
            }

            if (!settingsDetected)
            {
                // The flag is saved before detection runs: a new array is created when the group
                // is missing, and otherwise the flag is appended to the existing settings with
                // Concat.
                if (settings == null)
                {
                    settings = new IUserSettings[]
                    {
                        true.ToValueUserSettings("MultisamplingOptionsDetected")
                    };
                }
                else
                {
                    settings = settings.Concat(new IUserSettings[]
                    {
                        true.ToValueUserSettings("MultisamplingOptionsDetected")
                    });
                }

                BuildingDesignInitialization.Instance.UserSettings[
                    "Initialization"] = settings;

                // Detection runs only when the device currently has no multisampling, so a mode
                // the user configured earlier is left alone.
                if (_deviceContainer.PresentParameters.MultiSampleType == MultisampleType.None)
                {
                    deviceContainer.UpdateUsableMultiSampleModes(_direct3DContainer);
                    if (!_deviceContainer.SupportedMultisampleModes.IsNullOrEmpty())
                    {
                        // The middle entry of the supported modes is chosen: with 5 modes the
                        // index is 5 / 2 = 2, the third; with 4 modes it is also 2, the upper of
                        // the two middle ones.
                        MultisampleMode multisampleMode = _deviceContainer
                            .SupportedMultisampleModes[_deviceContainer.SupportedMultisampleModes.Length / 2];
                        ApplicationSettings.Instance.SetValue(BuildingDesign.Helper.AntialiasingProperty, multisampleMode);

                        // The chosen mode is saved before the device is released, switched to that
                        // mode and initialized again against the shared Direct3D container.
                        deviceContainer.ReleaseDevice();
                        deviceContainer.SetMultisampleMode(multisampleMode);
                        deviceContainer.Initialize(_direct3DContainer);
                    }
                }
            }

            deviceContainer.DeviceInitialized -= OnDeviceInitialized;

            // Writes the device's available texture memory, then one line for each adapter with
            // its description and driver version, to the shared log.
            BuildingDesignInitialization.Instance.SharpDXLogData.Add(
                "AvailableTextureMemory         : " + deviceContainer.Device.AvailableTextureMemory.ToString());
            if (_direct3DContainer.Direct3D != null && _direct3DContainer.Direct3D.Adapters != null)
            {
                foreach (AdapterInformation adp in _direct3DContainer.Direct3D.Adapters)
                {
                    BuildingDesignInitialization.Instance.SharpDXLogData.Add(
                        "Adapter                        : " +
                        adp.Details.Description + ", " + adp.Details.DriverVersion?.ToString());
                }
            }

            // The supported modes are queried again from the final device, and the published list
            // is cleared and refilled so it matches that device.
            deviceContainer.UpdateUsableMultiSampleModes(_direct3DContainer);
            BuildingDesignInitialization.Instance.SupportedMultiSampleTypes.Clear();
            foreach (MultisampleMode multisampleMode in _deviceContainer.SupportedMultisampleModes)
            {
                BuildingDesignInitialization.Instance.SupportedMultiSampleTypes.Add(multisampleMode);
            }
        }
    }
}
