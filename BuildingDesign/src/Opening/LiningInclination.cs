/*
 * A named set of lining angles in radians that raises change notifications and serializes its Name
 * and Angles as elements. The nested Activator rebuilds an instance through the constructor from
 * the same two keys. CreateDefaultOptions provides the built-in list: a default entry with null
 * angles, a horizontal/vertical entry using -1 and -2 entries, and six fixed four-angle patterns.
 * CoerceAngle maps angles close to a quarter turn to zero.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.XPath;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.XML;

using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;

using BuildingDesign.Properties;

namespace BuildingDesign.Opening
{
    [DebuggerDisplay("{Name}")]
    public class LiningInclination : NotifyPropertyChangeSimple, ISerializable
    {
        /// <summary>
        /// The object is complete after CreateObject, so CanFillProperties is false and
        /// FillProperties has nothing to do.
        /// </summary>
        private class Activator : IObjectActivator
        {
            public bool CanFillProperties => false;

            public object CreateObject(IDeserializationData data)
            {
                // The key names match those written by Serialize.
                return new LiningInclination(data.GetPropertyValue<string>("Name"),
                    data.GetPropertyValue<double[]>("Angles"));
            }

            public void FillProperties(IDeserializationData data,
                object item)
            {
            }
        }

        private string _name;
        private double[] _angles;

        /// <summary>
        /// The name must be non-null and non-empty; angles may be null. The array is stored as
        /// given, without a copy.
        /// </summary>
        public LiningInclination(string name,
            double[] angles)
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(name,
                nameof(name));
            
            _name = name;
            _angles = angles;
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                SetValue(nameof(Name),
                    (_name != value),
                    value,
                    ref _name);
            }
        }

        public double[] Angles
        {
            get
            {
                return _angles;
            }
            set
            {
                // Reference comparison: changing elements of the current array raises no
                // notification, so a new array must be assigned.
                SetValue(nameof(Angles),
                    !(_angles == value),
                    value,
                    ref _angles);
            }
        }

        public void Serialize(ISerializationData data)
        {
            data.Add(Name,
                nameof(Name),
                SerializationType.Element);

            data.AddArray(Angles,
                nameof(Angles),
                false,
                SerializationType.Element);
        }

        /// <summary>
        /// The order is fixed: the default entry, the horizontal/vertical entry, three patterns
        /// alternating an angle with 0, then three uniform patterns. For example, 15° is stored as
        /// about 0.2618 rad.
        /// </summary>
        public static NotifyChangeList<LiningInclination> CreateDefaultOptions()
        {
            double fifteen = AngleHelper.DegreeToRadian(15);
            double thirty = AngleHelper.DegreeToRadian(30);
            double fourtyfive = AngleHelper.DegreeToRadian(45);

            List<LiningInclination> options = new List<LiningInclination>();

            options.Add(CreateDefaultLiningInclination());
            options.Add(CreateHorizontalVerticalLiningInclination());

            options.Add(new LiningInclination("15°, 0°, 15°, 0°",
                new[]
                {
                    fifteen,
                    0,
                    fifteen,
                    0
                }));

            options.Add(new LiningInclination("30°, 0°, 30°, 0°",
                new[]
                {
                    thirty,
                    0,
                    thirty,
                    0
                }));

            options.Add(new LiningInclination("45°, 0°, 45°, 0°",
                new[]
                {
                    fourtyfive,
                    0,
                    fourtyfive,
                    0
                }));

            options.Add(new LiningInclination("15°",
                new[]
                {
                    fifteen,
                    fifteen,
                    fifteen,
                    fifteen
                }));

            options.Add(new LiningInclination("30°",
                new[]
                {
                    thirty,
                    thirty,
                    thirty,
                    thirty
                }));

            options.Add(new LiningInclination("45°",
                new[]
                {
                    fourtyfive,
                    fourtyfive,
                    fourtyfive,
                    fourtyfive
                }));

            return new NotifyChangeList<LiningInclination>(options,
                true);
        }

        public static LiningInclination CreateDefaultLiningInclination()
        {
            // Null angles mark this entry as the default option, which the selector keeps out of
            // the editor.
            return new LiningInclination(LorsaRa.Common.Properties.Resources.Default,
                null);
        }

        public static LiningInclination CreateHorizontalVerticalLiningInclination()
        {
            // The -1 and -2 entries are the values the selector uses to recognise this built-in
            // option.
            return new LiningInclination($"{Resources.LiningAngle_Horizontal}, 0°, {Resources.LiningAngle_Vertical}, 0°",
                new[]
                {
                    -1d,
                    0,
                    -2d,
                    0
                });
        }

        /// <summary>
        /// Angles within one degree (π/180 rad) of +π/2 or -π/2 become 0. For example, 1.56 is
        /// about 0.011 from π/2 and returns 0, while 1.5 is about 0.071 away and is returned
        /// unchanged.
        /// </summary>
        public static double CoerceAngle(double angle)
        {
            if (DoubleHelper.Equal(angle,
                    System.Math.PI / 2,
                    0.017453292519943295)
                || DoubleHelper.Equal(angle,
                    -System.Math.PI / 2,
                    0.017453292519943295))
            {
                return 0;
            }

            return angle;
        }
    }
}
