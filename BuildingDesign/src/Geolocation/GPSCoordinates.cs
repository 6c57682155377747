/*
 * Stores a latitude/longitude pair and lets the XML serialization layer write it and rebuild it.
 * Serialize writes both values under the keys "Latitude" and "Longitude". The nested Activator
 * reads the same keys back and constructs a new value in one step, so it never fills an existing
 * instance.
 */
using LorsaRa.Common.XML;
using System;

namespace BuildingDesign.Geolocation
{
    public struct GPSCoordinates : ISerializable, ICloneable
    {
        /// <summary>
        /// NaN in both parts marks "no coordinates"; callers test the latitude with double.IsNaN.
        /// </summary>
        public static GPSCoordinates Empty = new GPSCoordinates(double.NaN, double.NaN);
        
        public GPSCoordinates(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; private set; }

        public double Longitude { get; private set; }

        public void Serialize(ISerializationData data)
        {
            data.Add(Latitude, "Latitude");
            data.Add(Longitude, "Longitude");
        }

        public object Clone()
        {
            return new GPSCoordinates(Latitude, Longitude);
        }

        public class Activator : IObjectActivator
        {
            public bool CanFillProperties
            {
                get
                {
                    return false;
                }
            }

            public object CreateObject(IDeserializationData data)
            {
                // These keys must match the ones written by Serialize; a missing key yields 0
                // rather than NaN.
                return new GPSCoordinates(
                    data.GetPropertyValue("Latitude", 0d),
                    data.GetPropertyValue("Longitude", 0d));
            }

            public void FillProperties(IDeserializationData data, object item)
            {
                throw new NotSupportedException();
            }
        }
    }
}
