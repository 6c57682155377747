/*
 * Edits a GPSCoordinates value through two numeric up/down editors and can fill it by geocoding
 * the current project's address. When an editor's Model changes, its handler sets Latitude or
 * Longitude. DoOnPropertyChanged then rebuilds the edited Model from both fields and pushes them
 * back to the editors. FillValueProperties takes the opposite path when a new value is loaded. The
 * SetFromAddress command builds a query from the address, runs the Bing Maps lookup on the
 * application's background scheduler and copies the result into both fields unless the lookup
 * returned the NaN sentinel.
 */
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Modelling.Properties;
using LorsaRa.UI.WPF;
using BuildingDesign.Project;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace BuildingDesign.Geolocation
{
    public class GPSCoordinatesViewModel : StructEditorViewModel<GPSCoordinates>
    {
        private double _latitude;
        private double _longitude;

        public GPSCoordinatesViewModel()
        {
            LatitudeEditorViewModel = new UpDownDoubleViewModel();
            LongitudeEditorViewModel = new UpDownDoubleViewModel();

            LatitudeEditorViewModel.Step = 0.1;
            LongitudeEditorViewModel.Step = 0.1;

            LatitudeEditorViewModel.PropertyChanged += OnLatitudeViewModelPropertyChanged;
            LongitudeEditorViewModel.PropertyChanged += OnLongitudeViewModelPropertyChanged;
        }

        public double Latitude
        {
            get
            {
                return _latitude;
            }
            set
            {
                // The second argument tells SetValue whether the new value differs from the stored
                // field.
                SetValue("Latitude", _latitude != value, value, ref _latitude);
            }
        }

        public double Longitude
        {
            get
            {
                return _longitude;
            }
            set
            {
                SetValue("Longitude", _longitude != value, value, ref _longitude);
            }
        }
        public UpDownDoubleViewModel LatitudeEditorViewModel { get; private set; }

        public UpDownDoubleViewModel LongitudeEditorViewModel { get; private set; }

        /// <summary>
        /// The handlers are detached before the editors are dropped, so the editors no longer call
        /// back into this view model.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            if (LatitudeEditorViewModel != null)
            {
                LatitudeEditorViewModel.Clear();
                LatitudeEditorViewModel.PropertyChanged -= OnLatitudeViewModelPropertyChanged;

                LatitudeEditorViewModel = null;
            }

            if (LongitudeEditorViewModel != null)
            {
                LongitudeEditorViewModel.Clear();
                LongitudeEditorViewModel.PropertyChanged -= OnLongitudeViewModelPropertyChanged;

                LongitudeEditorViewModel = null;
            }
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            Commands.Add(OnSetFromAddress, null, "SetFromAddress", Properties.Resources.SetFromAddress);
        }

        public override IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                // Empty sequence: this editor contributes no extra properties.
                yield break;
            }
        }

        protected override void FillValueProperties(GPSCoordinates value)
        {
            Latitude = value.Latitude;
            Longitude = value.Longitude;
            // The editors are set directly here because DoOnPropertyChanged forwards to them only
            // when SkipValuePropertyChanged is false.
            LatitudeEditorViewModel.Model = _latitude;
            LongitudeEditorViewModel.Model = _longitude;
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            if (!SkipValuePropertyChanged)
            {
                if (propertyName == "Latitude" || propertyName == "Longitude")
                {
                    // Both fields are read, so a change to one keeps the other's current value in
                    // the new Model.
                    Model = new GPSCoordinates(Latitude, Longitude);

                    LatitudeEditorViewModel.Model = _latitude;
                    LongitudeEditorViewModel.Model = _longitude;
                }
            }
        }

        private async Task OnSetFromAddress()
        {
            // Without a current project of this type there is no address to look up, so the
            // command does nothing.
            BuildingDesign.Project.Project project = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.GetCurrentProject() as BuildingDesign.Project.Project;
            if (project == null)
            {
                return;
            }

            string query;
            if (!GenerateCoordinatesQuery(project.Address, out query))
            {
                return;
            }

            // On failure the lookup yields GPSCoordinates.Empty, whose NaN latitude is checked
            // below so the existing values are kept.
            GPSCoordinates coordinates = await LoadCoordinates(query);

            if (!double.IsNaN(coordinates.Latitude))
            {
                Latitude = coordinates.Latitude;
                Longitude = coordinates.Longitude;
            }
        }

        private Task<GPSCoordinates> LoadCoordinates(string query)
        {
            // The blocking HTTP call in GeocodeUsingBingMaps is handed to Helper.ProcessAsync
            // together with the application's background task scheduler rather than run directly.
            return LorsaRa.Common.Helper.ProcessAsync(query, (string q) => GeocodeUsingBingMaps(q, "YOUR_BING_MAPS_KEY"), AppInitialization<BuildingDesignInitialization>.Instance.BackgroundTaskScheduler);
        }

        private void OnLongitudeViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to the editor's Model value are copied back; other notifications from
            // the editor are ignored.
            if (e.PropertyName == "Model")
            {
                Longitude = LongitudeEditorViewModel.Model;
            }
        }

        private void OnLatitudeViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Model")
            {
                Latitude = LatitudeEditorViewModel.Model;
            }
        }

        /// <summary>
        /// Builds the query part of a Bing Maps Locations request from the non-empty address parts,
        /// joined by "&amp;" in the order country, city, postal code, street. It returns false with
        /// a null query when the address is null or every part is empty. Example: country "US",
        /// city "New York", postal code "10 001" and no street give
        /// "countryRegion=US&amp;locality=New%20York&amp;postalCode=10001".
        /// </summary>
        private static bool GenerateCoordinatesQuery(AddressWithCountry address, out string query)
        {
            query = null;
            if (address == null)
            {
                return false;
            }

            void Add(StringBuilder builder, string value)
            {
                if (builder.Length > 0)
                {
                    builder.Append("&");
                }
                builder.Append(value);
            }
            
            StringBuilder builder = new StringBuilder();

            if (!string.IsNullOrEmpty(address.CountryCode))
            {
                Add(builder, "countryRegion=" + address.CountryCode);
            }

            if (!string.IsNullOrEmpty(address.City.Current))
            {
                Add(builder, "locality=" + address.City.Current);
            }

            if (!string.IsNullOrEmpty(address.ZipCode))
            {
                // Spaces inside the postal code are dropped entirely rather than encoded.
                Add(builder, "postalCode=" + address.ZipCode.Replace(" ", ""));
            }

            if (!string.IsNullOrEmpty(address.Street.Current))
            {
                Add(builder, "addressLine=" + address.Street.Current);
            }

            if (builder.Length > 0)
            {
                // Any remaining spaces become %20 so the text can be appended to the request URL
                // unchanged.
                builder.Replace(" ", "%20");

                query = builder.ToString();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends a GET to the Locations endpoint under the configured base URL and reads the JSON
        /// reply. The statusCode must be "200" and the first resource set must hold at least one
        /// resource, whose point.coordinates array gives latitude at index 0 and longitude at index
        /// 1. Any exception, from the network, a missing JSON member or a cast, is logged and
        /// yields GPSCoordinates.Empty, as does a non-200 or empty result.
        /// </summary>
        private static GPSCoordinates GeocodeUsingBingMaps(string query, string apiKey)
        {
            try
            {
                string url = $"{Properties.Settings.Default.BingMapsUrl}REST/v1/Locations?{query}&output=json&key={apiKey}";
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";

                var response = (HttpWebResponse)request.GetResponse();
                var reader = new System.IO.StreamReader(response.GetResponseStream());
                var json = reader.ReadToEnd();

                Newtonsoft.Json.Linq.JObject resultsObject = Newtonsoft.Json.Linq.JObject.Parse(json);
                Newtonsoft.Json.Linq.JArray resultsArray = (Newtonsoft.Json.Linq.JArray)resultsObject["resourceSets"];
                var statusCode = resultsObject["statusCode"].ToString().Trim();
                var locationArray = (Newtonsoft.Json.Linq.JArray)resultsArray[0]["resources"];

                if (statusCode == "200" && locationArray.Count >= 1)
                {
                    Newtonsoft.Json.Linq.JArray coord = (Newtonsoft.Json.Linq.JArray)locationArray[0]["point"]["coordinates"];

                    var latitude = (double)((Newtonsoft.Json.Linq.JValue)coord[0]).Value;
                    var longitude = (double)((Newtonsoft.Json.Linq.JValue)coord[1]).Value;

                    return new GPSCoordinates(latitude, longitude);
                }
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);
            }

            return GPSCoordinates.Empty;
        }
    }
}
