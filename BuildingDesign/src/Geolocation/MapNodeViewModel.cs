/*
 * Lets the user pick a location and preview the map data around it in a 3D viewer before
 * confirming. Typing a query starts a geocoding search whose results become the Model list, and
 * the first result is selected automatically. Selecting a result copies its latitude and
 * longitude. Those, together with the range and the coordinate system, each trigger a debounced
 * download of map data. The data is parsed into scene nodes, centred at the origin and framed by
 * the camera, and the OK command is enabled only once nodes exist and no download is running.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using static LorsaRa.Common.Qualities.SI.Base;
using LorsaRa.Common.UserSettings;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Viewers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BuildingDesign.Geolocation
{
    /// <summary>
    /// View model for map nodes
    /// </summary>
    public class MapNodeViewModel : SimpleViewModelBase<List<GPSCoordinatesWithName>>, IHaveUserSettings
    {
        /// <summary>
        /// Enum specifying types of coordinate systems.
        /// </summary>
        public enum CoordinateTypes
        {
            /// <summary>
            /// WGS84 points are projected through a UTM converter in LoadMapAsync, while S_JTSK
            /// points go through GPSToS_JTSKConverter.
            /// </summary>
            WGS84,
            S_JTSK
        }

        #region Properties

        /// <summary>
        /// Latitude of a map
        /// </summary>
        public static IProperty LatitudeProperty;

        /// <summary>
        /// Longitude of a map
        /// </summary>
        public static IProperty LongitudeProperty;

        /// <summary>
        /// Selected range of an area.
        /// </summary>
        public static IProperty RangeOfAreaProperty;

        /// <summary>
        /// Both loading flags feed OnCanOk, so the constructor registers them for command refresh.
        /// </summary>
        private bool _isLoading;
        private bool _isLoadingMapNodes;
        /// <summary>
        /// Empty marks "no search result chosen"; DoOnPropertyChanged and OnOk both test against
        /// it.
        /// </summary>
        private GPSCoordinatesWithName _selectedItem = GPSCoordinatesWithName.Empty;
        private string _query;
        private double _latitude;
        private double _longitude;
        /// <summary>
        /// The default range is 500 m, in the unit given by RangeOfAreaProperty's metadata.
        /// </summary>
        private double _rangeOfArea = 500;
        /// <summary>
        /// Each pending load owns one token source; starting a new load cancels the previous one,
        /// which gives the 1.5 s debounce.
        /// </summary>
        private CancellationTokenSource _coordinatesLoadingCancellationTokenSource;
        private CancellationTokenSource _mapLoadingCancellationTokenSource;
        private ISceneNode<Vector3>[] _mapNodes;
        private Trackball _trackball;
        private Snapper _snapper;
        private CoordinateTypes _coordinates;
        private CoordinateTypes[] _availableCoordinates;

        static MapNodeViewModel()
        {
            // Registers the editable descriptors with display names, units and spin steps: 0.001°
            // for the coordinates and 10 m for the range.
            LatitudeProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<MapNodeViewModel>(nameof(Latitude));
            Metadata.Name.SetValue(LatitudeProperty.Metadata, new ResourceValue<string>("Latitude"));
            Metadata.StepChange.SetValue(LatitudeProperty.Metadata, 0.001);
            Metadata.Quality.SetValue(LatitudeProperty.Metadata, Units.ArcDegree, null);

            LongitudeProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<MapNodeViewModel>(nameof(Longitude));
            Metadata.Name.SetValue(LongitudeProperty.Metadata, new ResourceValue<string>("Longitude"));
            Metadata.StepChange.SetValue(LongitudeProperty.Metadata, 0.001);
            Metadata.Quality.SetValue(LongitudeProperty.Metadata, Units.ArcDegree, null);

            RangeOfAreaProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<MapNodeViewModel>(nameof(RangeOfArea), resource: new ResourceValue<string>("AreaRange"));
            Metadata.Quality[RangeOfAreaProperty.Metadata] = Meter;
            Metadata.DisplayQuality[RangeOfAreaProperty.Metadata] = Meter;
            Metadata.StepChange[RangeOfAreaProperty.Metadata] = 10.0;
        }
        #endregion Properties

        /// <summary>
        /// Creates a new instance of the <see cref="MapNodeViewModel"/> class.
        /// </summary>
        public MapNodeViewModel()
        {
            // The host owns its own scene manager; DoOnPropertyChanged replaces that manager's
            // Scene whenever MapNodes changes.
            var sceneManager = new SceneManager();
            SceneViewer = new SceneViewerHost(sceneManager)
            {
                ContentViewMode = ContentViewMode.ZoomOnLoad
            };

            //Create Snapper
            _snapper = new Snapper
            {
                IsEnabled = true, EnabledSnapTypes = SnapPointType.Vertex
            };
            // Snapping is limited to vertices of the loaded map geometry.
            _snapper.Subscribe(SceneViewer);

            //Create custom trackball
            _trackball = new Trackball();
            // Only pan and zoom are allowed, so the view keeps the isometric orientation set below
            // and never rotates.
            _trackball.AllowedModes.Clear();
            _trackball.AllowedModes.Add(TrackballModes.Pan);
            _trackball.AllowedModes.Add(TrackballModes.Zoom);
            _trackball.Subscribe(SceneViewer);
            // Each trackball move is folded into the camera by OnTrackballTransformChanged, and
            // the trackball is then reset.
            _trackball.TransformChanged += OnTrackballTransformChanged;
            _trackball.IsEnabled = true;

            var renderWindow = RenderWindowFactory<Vector3>.Instance.CreateRenderWindow(SceneViewer, "RenderWindowWithWhiteBackground");
            // The factory may return null; in that case no camera or render window is attached and
            // the zoom code in DoOnPropertyChanged is skipped.
            if (renderWindow != null)
            {
                // The orthographic camera starts above the origin looking down and forward with Y
                // up, before SetCameraView switches it to the isometric preset.
                var camera = new OrthographicCameraNode(new Vector3(0, 10, 0), new Vector3(0, -1, -1), Vector3.E2, 0.5, 0.125, 1000.0);
                Project.Helper.SetCameraView(camera, CameraView.Isometric);
                // Padding = boundingPadding = new Vector on the same side as the View
                renderWindow.SceneViewer.Padding = new Vector3(0.05, 0.05, 0.1);
                renderWindow.SceneViewer.Camera = camera;
                SceneViewer.AddRenderWindow(renderWindow);
            }
            
            // OnCanOk reads IsLoadingMapNodes and MapNodes, so changes to these properties must
            // re-evaluate the OK command.
            RefreshCommandsOnPropertyChange(nameof(IsLoading));
            RefreshCommandsOnPropertyChange(nameof(IsLoadingMapNodes));
            RefreshCommandsOnPropertyChange(nameof(MapNodes));

            //Coordinates collection
            _availableCoordinates = Enum.GetValues(typeof(CoordinateTypes)).OfType<CoordinateTypes>().ToArray();

            // Loaded last, after the available coordinate list exists; ProcessUserSettings then
            // restores Coordinates.
            this.LoadUserSettings();
        }

        /// <summary>
        /// Gets indication whether the coordinates are loading.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            private set => SetValue(nameof(IsLoading), _isLoading != value
                , value, ref _isLoading);
        }

        public double Latitude
        {
            get { return _latitude; }
            set
            {
                SetValue(nameof(Latitude), _latitude != value
                    , value, ref _latitude);
            }
        }

        public double Longitude
        {
            get { return _longitude; }
            set
            {
                SetValue(nameof(Longitude), _longitude != value
                    , value, ref _longitude);
            }
        }

        /// <summary>
        /// Yields the three registered descriptors in a fixed order: latitude, longitude, range.
        /// </summary>
        public IEnumerable<IProperty> Properties
        {
            get
            {
                yield return LatitudeProperty;
                yield return LongitudeProperty;
                yield return RangeOfAreaProperty;
            }
        }

        /// <summary>
        /// Searching query in the form: street, city, country
        /// </summary>
        public string Query
        {
            get => _query;
            set => SetValue(nameof(Query), _query != value, value, ref _query);
        }

        /// <summary>
        /// Range of an extracted area.
        /// </summary>
        public double RangeOfArea
        {
            get { return _rangeOfArea; }
            set
            {
                SetValue(nameof(RangeOfArea), _rangeOfArea != value
                    , value, ref _rangeOfArea);
            }
        }

        /// <summary>
        /// Gets or sets the selected search result.
        /// </summary>
        public GPSCoordinatesWithName SelectedItem
        {
            get => _selectedItem;
            // Struct-style Equals comparison, so setting an equal value raises no change.
            set => SetValue(nameof(SelectedItem), !value.Equals(_selectedItem)
                , value, ref _selectedItem);
        }

        public bool IsLoadingMapNodes
        {
            get => _isLoadingMapNodes;
            set => SetValue(nameof(IsLoadingMapNodes), _isLoadingMapNodes != value
                , value, ref _isLoadingMapNodes);
        }

        public ISceneNode<Vector3>[] MapNodes
        {
            get => _mapNodes;
            // Reference comparison: a new array with the same nodes still counts as a change and
            // rebuilds the scene.
            set => SetValue(nameof(MapNodes), !ReferenceEquals(_mapNodes, value)
                , value, ref _mapNodes);
        }

        public SceneViewerHost SceneViewer { get; private set; }

        public CoordinateTypes Coordinates
        {
            get => _coordinates;
            set => SetValue(nameof(Coordinates), _coordinates != value
                , value, ref _coordinates);
        }

        public CoordinateTypes[] AvailableCoordinates
        {
            get => _availableCoordinates;
            set => SetValue(nameof(AvailableCoordinates), !ReferenceEquals(_availableCoordinates, value)
                , value, ref _availableCoordinates);
        }

        #region IHaveUserSettings

        /// <summary>
        /// Key under which the stored Coordinates choice is saved and loaded.
        /// </summary>
        public string Id => "MapNodeViewModel";
        #endregion IHaveUserSettings

        /// <summary>
        /// Cleans up the view model.
        /// </summary>
        public override void Clear()
        {
            //Saving last user choices.
            this.StoreSettings();
            
            // Settings are stored before the base clear and the viewer teardown, while Coordinates
            // still holds the user's choice.
            base.Clear();

            // Cancel the loading if active
            CancelCoordinatesLoadingLoading();
            // Pending loads are cancelled before the viewer is disposed, so a finished request
            // does not write into a cleared view model.
            CancelMapLoadingLoading();

            SceneViewer.Dispose();

            _trackball.UnSubscribe(SceneViewer);
            _snapper.UnSubscribe(SceneViewer);
            _trackball.TransformChanged -= OnTrackballTransformChanged;
        }

        public void GetUserSettings(List<IUserSettings> userSettings)
        {
            // Coordinates is the only value persisted between sessions.
            userSettings.Add(Coordinates.ToValueUserSettings(nameof(Coordinates)));
        }

        public void ProcessUserSettings(IEnumerable<IUserSettings> userSettings)
        {
            // Falls back to WGS84 when no stored value exists.
            Coordinates = userSettings.GetSettingsValue(nameof(Coordinates), CoordinateTypes.WGS84);
        }

        /// <summary>
        /// Callback called whenever the bound property is changed.
        /// </summary>
        protected override async void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            // Dispatches the change to the reloading chain. Query reloads coordinates, which sets
            // Model and SelectedItem. SelectedItem sets Latitude and Longitude. Those, like
            // RangeOfArea and Coordinates, reload the map, which sets MapNodes. MapNodes rebuilds
            // the scene. The method is async void, so each await runs independently of the setter
            // that raised it.
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            switch (propertyName)
            {
                case nameof(Query):
                    await LoadCoordinatesAsync();
                    break;

                case nameof(SelectedItem):
                    // The Empty reset from OnModelChanged must not overwrite the coordinates, so
                    // it is ignored here.
                    if (SelectedItem.Equals(GPSCoordinatesWithName.Empty))
                    {
                        return;
                    }

                    // Setting both values starts LoadMapAsync twice; the second call cancels the
                    // first one's delay.
                    Latitude = SelectedItem.Latitude;
                    Longitude = SelectedItem.Longitude;
                    break;

                case nameof(Latitude):
                case nameof(Longitude):
                case nameof(RangeOfArea):
                case nameof(Coordinates):
                    await LoadMapAsync();
                    break;

                case nameof(MapNodes):

                    // Any previous node set is dropped from the scene; when the new value is null
                    // the viewer stays empty.
                    if (oldValue is ISceneNode<Vector3>[] oldNodes)
                    {
                        SceneViewer.SceneManager.Scene = null;
                    }

                    if (newValue is not ISceneNode<Vector3>[] newNodes)
                    {
                        return;
                    }

                    SceneViewer.SceneManager.Scene = new SceneNode<Vector3>(newNodes);
                    //set camera position
                    var globalBoundingBox = SceneViewer.SceneManager.Scene?.GlobalBoundingBox;
                    if (globalBoundingBox != null)
                    {                         
                        //Moving virtual node to 0,0,0
                        SceneViewer.SceneManager.Scene.Transform(MatrixD3.Translation(-globalBoundingBox.Position));

                        globalBoundingBox = SceneViewer.SceneManager.Scene?.GlobalBoundingBox;
                        // The box is recomputed after the move, and its half-size is grown by 10
                        // in Y so that flat map geometry still gets a vertical extent for the
                        // zoom.
                        globalBoundingBox = new BoundingBox(globalBoundingBox.Position, globalBoundingBox.HalfSize + new Vector3(0, 10, 0));
                        var renderWindow = SceneViewer.CurrentRenderWindow;
                        if (renderWindow != null)
                        {
                            renderWindow.SceneViewer.Zoom(globalBoundingBox, SizeModes3D.ViewPadding | SizeModes3D.ViewSize, renderWindow.Host.AspectRatio);
                            // After the zoom the trackball centre and plane are recomputed from
                            // the new camera.
                            ResetTrackball(renderWindow.SceneViewer);
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Constructs commands.
        /// </summary>
        protected override void InitCommands()
        {
            // Cancel closes with a false result; OK is guarded by OnCanOk.
            LorsaRa.Common.MVVM.Helper.AddCancelCommand(Commands, OnCancel);
            LorsaRa.Common.MVVM.Helper.AddOKCommand(Commands, OnOk, OnCanOk);
        }

        protected override void OnModelChanged(List<GPSCoordinatesWithName> newValue, List<GPSCoordinatesWithName> oldValue)
        {
            base.OnModelChanged(newValue, oldValue);
            // A new result list clears the previous selection; LoadCoordinatesAsync then selects
            // the first entry.
            SelectedItem = GPSCoordinatesWithName.Empty;
        }

        private void OnCancel()
        {
            NavigateBack(false);
            Clear();
        }

        private bool OnCanOk()
        {
            return !MapNodes.IsNullOrEmpty() && !IsLoadingMapNodes;
        }

        private void OnOk()
        {
            if (!OnCanOk())
            {
                return;
            }

            // When no search result was chosen, the typed coordinates are wrapped in an unnamed
            // item so that the caller still receives the location.
            if (SelectedItem.Equals(GPSCoordinatesWithName.Empty))
            {
                SelectedItem = new GPSCoordinatesWithName(Latitude, Longitude, string.Empty);
            }

            NavigateBack(true);
            // Clear runs after NavigateBack, so it also saves settings and disposes the viewer.
            Clear();
        }

        private async Task LoadCoordinatesAsync()
        {
            // The map load is cancelled too, because a new query will select new coordinates.
            CancelCoordinatesLoadingLoading();
            CancelMapLoadingLoading();

            // No search runs for an empty query or a non-positive range, but any earlier pending
            // search has already been cancelled above.
            if (string.IsNullOrEmpty(Query) || RangeOfArea <= 0)
            {
                return;
            }

            _coordinatesLoadingCancellationTokenSource = new CancellationTokenSource();
            IsLoading = true;

            try
            {
                // Waits 1.5 s so that fast typing produces only one request; each new keystroke
                // cancels this wait and the method returns. Other exceptions are swallowed, and
                // the search then continues.
                await Task.Delay(1500, _coordinatesLoadingCancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException)
                {
                    return;
                }
            }

            // Setting Model resets SelectedItem through OnModelChanged. The next line then selects
            // the first result, which sets Latitude and Longitude and starts a map load.
            Model = await OSMDataProvider.GetGPSCoordinates(Query);
            SelectedItem = Model?.FirstOrDefault() ?? default;

            IsLoading = false;
        }

        private async Task LoadMapAsync()
        {
            CancelMapLoadingLoading();

            if (RangeOfArea <= 0)
            {
                return;
            }

            // The local copy keeps this call's token source, so the check after the download sees
            // this call's cancellation even if a newer call has replaced the field.
            var mapLoadingCancellationTokenSource = _mapLoadingCancellationTokenSource = new CancellationTokenSource();
            IsLoadingMapNodes = true;

            try
            {
                // Same 1.5 s debounce as the coordinate search: changing latitude, longitude,
                // range or coordinate system within that time restarts the wait.
                await Task.Delay(1500, _mapLoadingCancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException)
                {
                    return;
                }
            }

            var osm = await OSMDataProvider.GetOSMXml(Latitude, Longitude, RangeOfArea);

            // A newer load started during the download, so this result is discarded and MapNodes
            // is left to the newer call.
            if (mapLoadingCancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            if (string.IsNullOrEmpty(osm))
            {
                // A null or empty response clears MapNodes, which empties the scene and disables
                // OK.
                MapNodes = null;
            }
            else
            {
                var parser = new OSMXmlParser();
                Func<double, double, Vector3> GPSConvert = null;
                if (Coordinates == CoordinateTypes.WGS84)
                {
                    var converter = new GpsToUTMConverter();
                    GPSConvert = (latitude, longitude) =>
                        {
                            var result = converter.GpsToUtm(latitude, longitude);
                            // Projects onto the Y = 0 plane with northing negated into Z; for
                            // example, easting 450000 and northing 5540000 give (450000, 0,
                            // -5540000).
                            return new Vector3(result.Easting, 0, -result.Northing);
                        };
                }
                else if (Coordinates == CoordinateTypes.S_JTSK)
                {
                    GPSConvert = (latitude, longitude) => GPSToS_JTSKConverter.GPSToS_JTSK(latitude, longitude);
                }

                // The range is passed squared: 500 m gives 250000.
                var nodes = parser.LoadFile(osm, RangeOfArea * RangeOfArea, GPSConvert);
                MapNodes = nodes?.ToArray();
            }

            IsLoadingMapNodes = false;
        }

        private void CancelCoordinatesLoadingLoading()
        {
            //To stop constant updating.
            if (_coordinatesLoadingCancellationTokenSource != null)
            {
                // Cancelling a source that is already cancelled has no further effect, so repeated
                // calls are harmless.
                _coordinatesLoadingCancellationTokenSource.Cancel();
            }
        }

        private void CancelMapLoadingLoading()
        {
            //To stop constant updating.
            if (_mapLoadingCancellationTokenSource != null)
            {
                _mapLoadingCancellationTokenSource.Cancel();
            }
        }

        private void OnTrackballTransformChanged(object sender, EventArgs e)
        {
            var renderWindow = SceneViewer?.CurrentRenderWindow;
            var sceneViewer = renderWindow?.SceneViewer;
            var camera = sceneViewer?.Camera;
            if (camera == null)
            {
                return;
            }

            // The camera takes the inverse of the trackball motion, so panning or zooming moves
            // the view instead of the scene's geometry.
            var inverseTransform = _trackball.Transform.Inverse;
            //Update camera position.
            if (camera.Transformation != null)
            {
                camera.Transformation = camera.Transformation.Prepend(inverseTransform);
            }
            else
            {
                camera.Transformation = inverseTransform;
            }

            // After its motion is applied to the camera, the trackball is reset so that the next
            // change starts from identity at the new view.
            ResetTrackball(sceneViewer);
        }

        private void ResetTrackball(ISceneViewer<Vector3> sceneViewer)
        {
            //Reset trackball center
            var boundingBox = SceneViewer.Scene?.GlobalBoundingBox;
            if (boundingBox != null)
            {
                sceneViewer.Zoom(boundingBox, SizeModes3D.ScreenCentre, sceneViewer.RenderWindowHost.AspectRatio);
                var center = Vector3.Zero;
                // Transforms the origin, where the scene was centred, into view space, giving the
                // pivot for panning and zooming.
                sceneViewer.Camera.View.TransformPoint(ref center);
                // The working plane has normal Z at distance |center.Z|; for example, a centre of
                // (1, 2, -30) gives a plane at distance 30.
                _trackball.SetWorkingPlane(Vector3.E3, Math.Abs(Vector3.E3.DotProduct(center)));
                _trackball.Center = center;
            }
        }
    }
}
