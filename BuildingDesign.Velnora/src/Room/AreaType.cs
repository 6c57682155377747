/*
 * Defines a room type that adds no data or behaviour of its own, passing every lighting value to
 * RoomType, and supplies a deserialization activator that produces it.
 */
using LorsaRa.Common.XML;
using System;

namespace BuildingDesign.Velnora.Room
{
    public class AreaType : RoomType
    {
        public AreaType()
        {

        }

        public AreaType(string id, string description, double illuminance, double uniformity, double glareRatio, double colorRenderingIndex)
            : base(id, description, illuminance, uniformity, glareRatio, colorRenderingIndex)
        {
        }
        public new class Activator:RoomType.Activator
        {
            /// <summary>
            /// Returns an empty AreaType for the deserialization data to populate; hiding the base
            /// Activator with new makes this type produce AreaType instances rather than plain
            /// RoomType.
            /// </summary>
            public override object CreateObject(IDeserializationData data)
            {
                return new Room.AreaType();
            }
        }
    }
}
