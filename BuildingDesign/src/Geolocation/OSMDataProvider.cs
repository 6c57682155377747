/*
 * Fetches map data and geocoding results over HTTP through the shared server helper, using the
 * deployment's proxy. Both calls return null for invalid input or on any failure, and failures are
 * logged. Map data is requested for a square degree box built around a point from a range in
 * metres.
 */
using LorsaRa.Common;
using LorsaRa.Common.ServerTools;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace BuildingDesign.Geolocation
{
    public static class OSMDataProvider
    {
        public static async Task<string> GetOSMXml(double latitude, double longitude, double areaRange)
        {
            // Rejects NaN inputs and a non-positive range before any request is built.
            if (double.IsNaN(latitude) || double.IsNaN(longitude)
                || double.IsNaN(areaRange) || areaRange <= 0)
            {
                return null;
            }

            GetAreaBoundingBox(latitude, longitude, areaRange, out double left, out double bottom, out double right, out double top);

            // Invariant culture keeps a decimal point in the query, so "14.0045" is never written
            // as "14,0045".
            var culture = CultureInfo.InvariantCulture;
            var sLeft = left.ToString(culture);
            var sBottom = bottom.ToString(culture);
            var sRight = right.ToString(culture);
            var sTop = top.ToString(culture);
            try
            {
                // The bbox is given as minimum longitude, minimum latitude, maximum longitude,
                // maximum latitude.
                return await LorsaRa.Common.ServerTools.Helper.GetResponseAsync($"{Properties.Settings.Default.MapDataUrl}api/0.6/map?bbox={sLeft},{sBottom},{sRight},{sTop}", DeploymentManager.Instance?.Proxy, null);
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);
                return null;
            }
        }

        public static async Task<List<GPSCoordinatesWithName>> GetGPSCoordinates(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return null;
            }

            // Spaces become '+' after escaping; for example, "Main Street, Town" becomes
            // "Main+Street%2C+Town".
            query = Uri.EscapeDataString(query).Replace("%20", "+");

            try
            {
                // Asks for at most 10 JSON results and deserialises them straight into the result
                // list.
                return JsonConvert.DeserializeObject<List<GPSCoordinatesWithName>>(await LorsaRa.Common.ServerTools.Helper.GetResponseAsync($"{Properties.Settings.Default.GeocodingUrl}search?q={query}&format=json&limit=10", DeploymentManager.Instance?.Proxy, "https://www.vendor.example"));
            }
            catch(Exception e)
            {
                ApplicationLog.Instance.AddException(e);
                return null;
            }
        }

        private static void GetAreaBoundingBox(double latitude, double longitude, double rangeOfArea, out double left, out double bottom, out double right, out double top)
        {
            // 111 is equal lengh of 1° on the Earth.
            var rangeOfAreaDegree = rangeOfArea / 1000.0 / 111.0;
            left = longitude - rangeOfAreaDegree;
            right = longitude + rangeOfAreaDegree;
            top = latitude + rangeOfAreaDegree;
            bottom = latitude - rangeOfAreaDegree;
        }
    }
}
