/*
 * An indoor reference area whose illuminance depends on its vertical flag and its name. Serialize
 * writes every constructor argument under a named key. The nested Activator rebuilds the object by
 * reading those same keys into the constructor, so the key strings in Serialize and CreateObject
 * must stay identical.
 */
using LorsaRa.Common.XML;
using Resx = BuildingDesign.Velnora.Properties.Resources;

namespace BuildingDesign.Velnora.Sport
{
    public class BoxingArea : ReferenceArea
    {
        /// <summary>
        /// The location is always Indoor and the flag false in the base call; only the ranges, name
        /// and vertical flag vary between instances.
        /// </summary>
        public BoxingArea(ISportRequirements parent
            , double lengthFrom, double lengthTo, double widthFrom, double widthTo
            , int lengthPointsNumberFrom, int lengthPointsNumberTo, int widthPointsNumberFrom, int widthPointsNumberTo
            , string name = null, bool isAreaVertical = false)
            : base(parent, lengthFrom, lengthTo, widthFrom, widthTo, 
                  lengthPointsNumberFrom, lengthPointsNumberTo, widthPointsNumberFrom, widthPointsNumberTo, 
                  SportLocation.Indoor, false, name, isAreaVertical)
        {
        }

        /// <summary>
        /// The checks run in order: vertical first, then the training-area name, then the parent's
        /// value. With a parent horizontal illuminance of 1000, a vertical area gets 500. A
        /// horizontal area named as training areas gets 300 whatever the parent says, and any other
        /// area gets 1000.
        /// </summary>
        public override double Illuminance
        {
            get
            {
                if (IsAreaVertical)
                {
                    return 0.5 * Parent.HorizontalIlluminance;
                }

                // Plain string equality against the resource text, so the area must have been
                // named with exactly that string.
                if (Name == Resx.SportTrainingAreas)
                {
                    return 300;
                }

                return Parent.HorizontalIlluminance;
            }
        }

        /// <summary>
        /// Location and the base flag are not written, because the constructor always fixes them.
        /// </summary>
        public override void Serialize(ISerializationData data)
        {
            data.AddReferenceType(Parent, "Parent");
            data.AddValueType(Length.FromValue, "LengthFrom");
            data.AddValueType(Length.ToValue, "LengthTo");
            data.AddValueType(Width.FromValue, "WidthFrom");
            data.AddValueType(Width.ToValue, "WidthTo");
            data.AddValueType(LengthPointsNumber.FromValue, "LengthPointsNumberFrom");
            data.AddValueType(LengthPointsNumber.ToValue, "LengthPointsNumberTo");
            data.AddValueType(WidthPointsNumber.FromValue, "WidthPointsNumberFrom");
            data.AddValueType(WidthPointsNumber.ToValue, "WidthPointsNumberTo");
            data.AddReferenceType(Name, "Name");
            data.AddValueType(IsAreaVertical, "IsAreaVertical");
        }

        public class Activator : IObjectActivator
        {
            /// <summary>
            /// False because the object is built entirely in CreateObject; FillProperties is not
            /// used.
            /// </summary>
            public bool CanFillProperties => false;

            public object CreateObject(IDeserializationData data)
            {
                // The second arguments also fix each read's type: 0.0 reads doubles, 0 reads ints,
                // and the casts and explicit type argument read the parent and the name.
                return new BoxingArea(
                    data.GetPropertyValue("Parent", (ISportRequirements)null),
                    data.GetPropertyValue("LengthFrom", 0.0),
                    data.GetPropertyValue("LengthTo", 0.0),
                    data.GetPropertyValue("WidthFrom", 0.0),
                    data.GetPropertyValue("WidthTo", 0.0),
                    data.GetPropertyValue("LengthPointsNumberFrom", 0),
                    data.GetPropertyValue("LengthPointsNumberTo", 0),
                    data.GetPropertyValue("WidthPointsNumberFrom", 0),
                    data.GetPropertyValue("WidthPointsNumberTo", 0),
                    data.GetPropertyValue<string>("Name", null),
                    data.GetPropertyValue("IsAreaVertical", false));
            }

            public void FillProperties(IDeserializationData data, object item)
            {
                // Unsupported, in line with CanFillProperties being false.
                throw new System.NotSupportedException();
            }
        }
    }
}
