/*
 * Holds a coordinate pair with a display name, which Newtonsoft.Json maps from the JSON members
 * "lat", "lon" and "display_name". Equality tolerates tiny differences in the coordinates and
 * treats two NaN values as equal, so two Empty values compare equal.
 */
using LorsaRa.Common;
using System.Diagnostics;
using Newtonsoft.Json;
using System;

namespace BuildingDesign.Geolocation
{
    [DebuggerDisplay("{Name}")]
    public struct GPSCoordinatesWithName : IEquatable<GPSCoordinatesWithName>
    {
        public static GPSCoordinatesWithName Empty = new GPSCoordinatesWithName(double.NaN, double.NaN, string.Empty);

        public GPSCoordinatesWithName(double latitude, double longitude, string name)
        {
            Latitude = latitude;
            Longitude = longitude;
            Name = name;
        }

        [JsonProperty(PropertyName = "lat")]
        public double Latitude { get; private set; }

        [JsonProperty(PropertyName = "lon")]
        public double Longitude { get; private set; }

        [JsonProperty(PropertyName = "display_name")]
        public string Name { get; private set; }

        public object Clone()
        {
            return new GPSCoordinatesWithName(Latitude, Longitude, Name);
        }

        public bool Equals(GPSCoordinatesWithName other)
        {
            return AreEquals(Latitude, other.Latitude) && AreEquals(Longitude, other.Longitude) && string.Equals(Name, other.Name);
        }

        public override int GetHashCode()
        {
            // Sums the three component hashes; a null name adds 0.
            return Latitude.GetHashCode() + Longitude.GetHashCode() + (Name?.GetHashCode() ?? 0);
        }

        /// <summary>
        /// Two NaNs count as equal, and NaN never equals a number. Otherwise DoubleHelper.Equal
        /// compares with a tolerance of 1e-10, so 1.0 and 1.0 + 1e-12 match.
        /// </summary>
        private bool AreEquals(double x, double y)
        {
            if (double.IsNaN(x))
            {
                return double.IsNaN(y);
            }
            if (double.IsNaN(y))
            {
                return false;
            }

            return DoubleHelper.Equal(x, y, 1e-10);
        }
    }
}
