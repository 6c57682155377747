/*
 * Models a luminaire as a product with a list of lamps and quantities, a list of driver items, a
 * scaling Ratio and a LuminousCharacteristic, and defines the property descriptors through which
 * the generic property system reads these values. The static constructor builds every descriptor
 * and its display metadata once, and AvailableProperties exposes them for each instance.
 * Photometric figures such as the CIE code, cone fluxes, half-luminosity angle and intensity class
 * are derived lazily from the characteristic scaled by Ratio, then cached in private fields.
 * DoOnPropertyChanged clears those caches when Ratio or LuminousCharacteristic changes. Serialize
 * and the nested Activator write and read the same keys, and three nested read-only Property
 * subclasses build display strings from the lamp list.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Containments;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorsaRa.Common.Qualities;
using SI = LorsaRa.Common.Qualities.SI;
using LorsaRa.Data;

namespace LorsaRa.Products.Electrical
{
    /// <summary>
    /// Represents a  luminaire.
    /// </summary>
    public class Luminaire : SimpleProduct
    {
        /// <summary>
        /// Declared with new, so it hides an inherited member of the same name; code that reaches
        /// the descriptor through Luminaire gets the one created in the static constructor.
        /// </summary>
        public static readonly new IProperty LampsProperty;
        public static readonly IProperty DriverProperty;
        public static readonly IProperty DriverTextProperty;
        public static readonly IProperty RatioProperty;
        public static readonly IProperty LuminousCharacteristicProperty;
        public static readonly IProperty LampTypeProperty;
        public static readonly IProperty HasElectronicBallastProperty;
        public static readonly IProperty CIECodeProperty;
        public static readonly IProperty ComputedEfficiencyProperty;
        public static readonly IProperty MaxLuminousityProperty;
        public static readonly IProperty PowerTextProperty;
        /// <summary>
        /// Not created through PropertyOf: the static constructor builds it as a sub-property of
        /// LuminousCharacteristicProperty.
        /// </summary>
        public static readonly IProperty SymetryProperty;
        
        public static readonly IProperty ImageProperty;

        /// <summary>
        /// Descriptors for the derived cone and useful-flux values. Each is flagged read-only and
        /// placed in the efficiency group. The relative ones use the Effectivity quality with one
        /// decimal, and the absolute ones use lumen with no decimals.
        /// </summary>
        public static readonly IProperty RelativeFluxConeAnglePiHalveProperty;
        public static readonly IProperty AbsoluteFluxConeAnglePiHalveProperty;
        public static readonly IProperty RelativeFluxConeAngleTwoThirdsPiProperty;
        public static readonly IProperty AbsoluteFluxConeAngleTwoThirdsPiProperty;
        public static readonly IProperty RelativeUsefulLuminousFluxProperty;
        public static readonly IProperty AbsoluteUsefulLuminousFluxProperty;
        public static readonly IProperty HalfLuminosityAngleProperty;
        public static readonly IProperty LuminousIntensityClassProperty;

        /// <summary>
        /// Four cones measured from gamma 0, reaching 41.4°, 60°, 75.5° and 90°, each closed at
        /// both ends. CIECode reads the flux returned for these intervals by index, so reordering
        /// or removing an entry shifts every value it derives.
        /// </summary>
        public static DoubleInterval[] CieCodeIntervals = new DoubleInterval[] {
            new DoubleInterval( 0.0, true, AngleHelper.DegreeToRadian( 41.4 ), true ),
            new DoubleInterval( 0.0, true, MathHelper.PI / 3.0, true ),
            new DoubleInterval( 0.0, true, AngleHelper.DegreeToRadian( 75.5 ), true ),
            new DoubleInterval( 0.0, true, MathHelper.PIBy2, true )
        };
        /// <summary>
        /// Two cones, reaching 45° and 60°. RelativeFluxConeAnglePiHalve uses the flux at index 0
        /// and RelativeFluxConeAngleTwoThirdsPi the flux at index 1.
        /// </summary>
        public static DoubleInterval[] FluxConeAngleIntervals = new DoubleInterval[] {
            new DoubleInterval( 0, true, AngleHelper.DegreeToRadian( 45.0 ), true ),
            new DoubleInterval( 0, true, MathHelper.PI / 3.0, true ),
        };

        /// <summary>
        /// Runs once, before the first use of Luminaire and after the static array initializers
        /// above. Each block creates one descriptor with PropertyOf or PropertyOfReadOnly, stores
        /// it in its static field, and then sets metadata through the shared property variable.
        /// </summary>
        static Luminaire()
        {
            IProperty property;

            // Group resource values shared by all descriptors below. groupAngularProperty carries
            // the Group_Technical key, which most descriptors here use.
            var groupAngularProperty = new LorsaRa.Common.Collections.ResourceValue<string>( "Group_Technical" );
            var groupGeneral = new LorsaRa.Common.Collections.ResourceValue<string>( "Group_General" );
            var groupEfficiencyCharacteristics = new LorsaRa.Common.Collections.ResourceValue<string>( "Group_EfficiencyCharacteristics" );

            property = LampsProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Luminaire>( "Lamps", false, true, new LorsaRa.Common.Collections.ResourceValue<string>( "Lamps" ) );
            property.Metadata.SetValue( Metadata.Group, groupAngularProperty );

            property = DriverProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Luminaire>( "Driver", false, true, new LorsaRa.Common.Collections.ResourceValue<string>( "Driver" ) );
            property.Metadata.SetValue( Metadata.Group, groupAngularProperty );

            // Uses the same display resource as Driver. Its value comes from the DriverText
            // getter, which has no setter.
            property = DriverTextProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Luminaire>( "DriverText", false, true, new LorsaRa.Common.Collections.ResourceValue<string>( "Driver" ) );
            property.Metadata.SetValue( Metadata.Group, groupAngularProperty );
            // Sets IsEnabled to false on the descriptor's metadata rather than through the shared
            // property variable.
            Metadata.IsEnabled.SetValue(DriverTextProperty.Metadata, false);

            property = RatioProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<Luminaire>( "Ratio", new LorsaRa.Common.Collections.ResourceValue<string>( "Ratio" ) );
            property.Metadata.SetValue( Metadata.Group, groupAngularProperty );

            property = HasElectronicBallastProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<Luminaire>( "HasElectronicBallast", new LorsaRa.Common.Collections.ResourceValue<string>( "ElectronicBallast" ) );
            property.Metadata.SetValue( Metadata.Group, groupAngularProperty );

            property = LuminousCharacteristicProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<Luminaire>( "LuminousCharacteristic", new LorsaRa.Common.Collections.ResourceValue<string>( "LuminousCharacteristic" ) );
            property.Metadata.SetValue( Metadata.Group, groupAngularProperty );

            property = CIECodeProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<Luminaire>( "CIECode", new LorsaRa.Common.Collections.ResourceValue<string>( "CIECode" ) );
            property.Metadata.SetValue( Metadata.Group, groupEfficiencyCharacteristics );

            // Created through PropertyOfReadOnly and then also marked IsReadOnly explicitly. It
            // carries the Effectivity quality and is formatted with one decimal.
            property = ComputedEfficiencyProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<Luminaire>("ComputedEfficiency", new LorsaRa.Common.Collections.ResourceValue<string>("ComputedEfficiency"));
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.Quality[property.Metadata] = SI.Derived.Effectivity;
            property.Metadata.SetValue(Metadata.Group, groupAngularProperty);
            Metadata.NumberFormat[property.Metadata] = "F1";

            property = MaxLuminousityProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<Luminaire>( "MaxLuminousity", new LorsaRa.Common.Collections.ResourceValue<string>( "MaxLuminousity" ) );
            property.Metadata.SetValue( Metadata.Group, groupAngularProperty );
            // MaxLuminousity is shown with no decimals followed by a cd/klm suffix in the format
            // string.
            Metadata.NumberFormat[property.Metadata] = "0 cd/klm";

            // Created with addShortcut false, so the power text carries no trailing " W".
            property = PowerTextProperty = new PowerTextIProperty( false );
            property.Metadata.SetValue( Metadata.Group, groupAngularProperty );

            // LampTypeIProperty computes its text from the lamps and refuses writes.
            property = LampTypeProperty = new LampTypeIProperty();
            property.Metadata.SetValue( Metadata.Group, groupAngularProperty );

            // Must come after LuminousCharacteristicProperty is assigned, because that descriptor
            // is the parent passed here. The result exposes the characteristic's own
            // SymetryProperty through the luminaire.
            SymetryProperty = LorsaRa.Common.PropertyDefinitions.Helper.SubProperty( LuminousCharacteristicProperty, LuminousCharacteristic.SymetryProperty );


            // Image is created writable and is the only descriptor here placed in the general
            // group.
            property = ImageProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Luminaire>( "Image", false, false, new ResourceValue<string>("Image"));
            property.Metadata.SetValue( Metadata.Group, groupGeneral );

            // Each relative/absolute pair below shares the same pattern: read-only, efficiency
            // group, and one decimal with Effectivity for the relative value versus no decimals
            // with Lumen for the absolute one.
            property = RelativeFluxConeAnglePiHalveProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Luminaire>( "RelativeFluxConeAnglePiHalve", false, false, new ResourceValue<string>( "RelativeFluxConeAnglePiHalve" ) );
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.NumberFormat[property.Metadata] = "F1";
            Metadata.Quality[property.Metadata] = SI.Derived.Effectivity;
            property.Metadata.SetValue( Metadata.Group, groupEfficiencyCharacteristics );
            property = AbsoluteFluxConeAnglePiHalveProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Luminaire>( "AbsoluteFluxConeAnglePiHalve", false, false, new ResourceValue<string>( "AbsoluteFluxConeAnglePiHalve" ) );
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.NumberFormat[property.Metadata] = "F0";
            Metadata.Quality[property.Metadata] = SI.Derived.Lumen;
            property.Metadata.SetValue( Metadata.Group, groupEfficiencyCharacteristics );

            property = RelativeFluxConeAngleTwoThirdsPiProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Luminaire>( "RelativeFluxConeAngleTwoThirdsPi", false, false, new ResourceValue<string>( "RelativeFluxConeAngleTwoThirdsPi" ) );
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.NumberFormat[property.Metadata] = "F1";
            Metadata.Quality[property.Metadata] = SI.Derived.Effectivity;
            property.Metadata.SetValue( Metadata.Group, groupEfficiencyCharacteristics );
            property = AbsoluteFluxConeAngleTwoThirdsPiProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Luminaire>( "AbsoluteFluxConeAngleTwoThirdsPi", false, false, new ResourceValue<string>( "AbsoluteFluxConeAngleTwoThirdsPi" ) );
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.NumberFormat[property.Metadata] = "F0";
            Metadata.Quality[property.Metadata] = SI.Derived.Lumen;
            property.Metadata.SetValue( Metadata.Group, groupEfficiencyCharacteristics );

            property = RelativeUsefulLuminousFluxProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Luminaire>( "RelativeUsefulLuminousFlux", false, false, new ResourceValue<string>( "RelativeUsefulLuminousFlux" ) );
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.NumberFormat[property.Metadata] = "F1";
            Metadata.Quality[property.Metadata] = SI.Derived.Effectivity;
            property.Metadata.SetValue( Metadata.Group, groupEfficiencyCharacteristics );
            property = AbsoluteUsefulLuminousFluxProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Luminaire>( "AbsoluteUsefulLuminousFlux", false, false, new ResourceValue<string>( "AbsoluteUsefulLuminousFlux" ) );
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.NumberFormat[property.Metadata] = "F0";
            Metadata.Quality[property.Metadata] = SI.Derived.Lumen;
            property.Metadata.SetValue( Metadata.Group, groupEfficiencyCharacteristics );

            // Stored in radians, while DisplayQuality requests arc degrees, so an angle of PI/3 is
            // displayed as 60.0 with the F1 format.
            property = HalfLuminosityAngleProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Luminaire>( "HalfLuminosityAngle", false, false, new ResourceValue<string>( "HalfLuminosityAngle" ) );
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.NumberFormat[property.Metadata] = "F1";
            Metadata.Quality[property.Metadata] = SI.Derived.Radian;
            Metadata.DisplayQuality[property.Metadata] = Units.ArcDegree;
            property.Metadata.SetValue( Metadata.Group, groupEfficiencyCharacteristics );

            // The intensity class text gets a separate description resource and sits in the
            // technical group rather than with the other derived values.
            property = LuminousIntensityClassProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Luminaire>( "LuminousIntensityClass", false, false, new ResourceValue<string>( "LuminousIntensityClass" ) );
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.Description.SetValue( property.Metadata, new ResourceValue<string>( "LuminousIntensityClassDescription" ), null );
            property.Metadata.SetValue( Metadata.Group, groupAngularProperty );

            // Also places the efficiency and lower-space flow ratio descriptors declared in Helper
            // into the efficiency group, passing typeof(Luminaire) along with the value.
            LorsaRa.Products.Helper.EfficiencyProperty.Metadata.SetValue( Metadata.Group, groupEfficiencyCharacteristics, typeof( Luminaire ) );
            Helper.LuminaireLowerSpaceFlowRatioProperty.Metadata.SetValue( Metadata.Group, groupEfficiencyCharacteristics, typeof( Luminaire ) );
        }
        /// <summary>
        /// Starts at 1, so every scaled value equals the raw characteristic value until a ratio is
        /// assigned.
        /// </summary>
        private double _ratio = 1;
        private NotifyChangeList<ItemQuantityWritable<Lamp, int>> _lamps;
        private NotifyChangeList<LuminaireDriverItem> _driver;
        private LuminousCharacteristic _luminousCharacteristic;
        private bool _hasElectronicBallast;
        /// <summary>
        /// Cache for CIECode, where null means not yet computed. The next fields act the same way:
        /// _relativeFluxConeAngle… and _halfLuminosityAngle use 0 as the marker, and
        /// _luminousIntensityClass uses null or empty. DoOnPropertyChanged resets all of them.
        /// </summary>
        private double[] _cieCode;
        private Uri _image;
        private double _relativeFluxConeAnglePiHalve;
        private double _relativeFluxConeAngleTwoThirdsPi;
        private double _halfLuminosityAngle;
        private string _luminousIntensityClass;


        /// <summary>
        /// Initializes a new instance of the <see cref="Luminaire"/> class.
        /// </summary>
        public Luminaire()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Luminaire"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="type">The type.</param>
        public Luminaire( IMultiCulture<string> name, IMultiCulture<string> type )
            : base( name, type )
        {
        }


        /// <summary>
        /// Gets or sets the lamps.
        /// </summary>
        /// <value>
        /// The lamps.
        /// </value>
        public new NotifyChangeList<ItemQuantityWritable<Lamp, int>> Lamps
        {
            get { return _lamps; }
            // The inequality check compares list references, so assigning the same list instance
            // again reports no change.
            set { SetValue("Lamps", _lamps != value, value, ref _lamps, true); }
        }

        /// <summary>
        /// Gets or sets the ratio.
        /// </summary>
        /// <value>
        /// The ratio.
        /// </value>
        public double Ratio
        {
            get { return _ratio; }
            // A reported "Ratio" change makes DoOnPropertyChanged clear every cached photometric
            // value, because each of them is scaled by Ratio.
            set { SetValue("Ratio", _ratio != value, value, ref _ratio, false); }
        }


        /// <summary>
        /// Gets or sets the luminous characteristic.
        /// </summary>
        /// <value>
        /// The luminous characteristic.
        /// </value>
        public LuminousCharacteristic LuminousCharacteristic
        {
            get { return _luminousCharacteristic; }
            // A reported "LuminousCharacteristic" change clears the same caches as Ratio, since
            // all derived values are read from the characteristic.
            set { SetValue("LuminousCharacteristic", _luminousCharacteristic != value, value, ref _luminousCharacteristic, true); }
        }


        /// <summary>
        /// Gets or sets a value indicating whether this instance has ballast.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has ballast; otherwise, <c>false</c>.
        /// </value>
        public bool HasElectronicBallast
        {
            get { return _hasElectronicBallast; }
            set { SetValue("HasElectronicBallast", _hasElectronicBallast != value, value, ref _hasElectronicBallast, false); }
        }

        public NotifyChangeList<LuminaireDriverItem> Driver
        {
            get { return _driver; }
            // Like Lamps, this compares list references. DriverText reads this list each time and
            // caches nothing.
            set { SetValue( "Driver", _driver != value, value, ref _driver, true ); }
        }

        /// <summary>
        /// Gets the total flux of the lamps in lm.
        /// <para>This assumes the Lamps property is set</para>
        /// </summary>
        /// <value>
        /// The total flux.
        /// </value>
        public double TotalFlux
        {
            get
            {
                // Returns 0 for a null or empty list. Otherwise it sums LuminousFlux times
                // Quantity: two entries of 1000 lm × 1 and 500 lm × 2 give 3000. Not cached, so
                // lamp edits show up on the next read.
                var readonlyLamps = Lamps;
                if (readonlyLamps.IsNullOrEmpty())
                {
                    return 0.0;
                }
                double result = 0.0;
                foreach (var lampQuantity in readonlyLamps)
                {
                    // Like the text builders and GetLampInputPowerSum, this loop skips null
                    // entries and entries with a null Item.
                    if (lampQuantity?.Item != null)
                    {
                        result += lampQuantity.Item.LuminousFlux * lampQuantity.Quantity;
                    }
                }
                return result;
            }
        }

        public string DriverText
        {
            get
            {
                // Scans every driver item for the lowest and highest Power and ColorTemperature.
                // It formats power first and colour temperature second, separated by ", ".
                if( !_driver.IsNullOrEmpty() )
                {
                    // Minimums start at double.MaxValue and maximums at 0, so the first item
                    // always replaces the minimums.
                    var minPower = double.MaxValue;
                    var maxPower = 0.0;
                    var minColorTemperature = double.MaxValue;
                    var maxColorTemperature = 0.0;
                    foreach( var item in _driver )
                    {
                        if( item.Power < minPower )
                        {
                            minPower = item.Power;
                        }
                        if( item.Power > maxPower )
                        {
                            maxPower = item.Power;
                        }
                        if( item.ColorTemperature < minColorTemperature )
                        {
                            minColorTemperature = item.ColorTemperature;
                        }
                        if( item.ColorTemperature > maxColorTemperature )
                        {
                            maxColorTemperature = item.ColorTemperature;
                        }
                    }

                    var powerText = string.Empty;
                    // A spread above 0.001 shows as "min - max", otherwise only the minimum.
                    // Drivers at 10 W/3000 K and 20 W/3000 K give "10 - 20 W, 3000 K".
                    if( System.Math.Abs( maxPower - minPower ) > 0.001 )
                    {
                        // Uses the default double ToString, so the decimal separator follows the
                        // current culture.
                        powerText = minPower.ToString() + " - " + maxPower.ToString() + " W";
                    }
                    else
                    {
                        powerText = minPower.ToString() + " W";
                    }
                    if( System.Math.Abs( maxColorTemperature - minColorTemperature ) > 0.001 )
                    {
                        if( !string.IsNullOrEmpty( powerText ) )
                        {
                            powerText += ", ";
                        }
                        powerText += minColorTemperature.ToString() + " - " + maxColorTemperature.ToString() + " K";
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty( powerText ) )
                        {
                            powerText += ", ";
                        }
                        powerText += minColorTemperature.ToString() + " K";
                    }
                    return string.IsNullOrEmpty( powerText ) ? "Driver" : powerText;
                }
                // No driver items yields the fixed text "Driver".
                return "Driver";
            }
        }

        /// <summary>
        /// Gets the maximum luminous intensity in candela per kilolumen (cd/klm)
        /// </summary>
        /// <value>
        /// The maximum luminousity.
        /// </value>
        public double MaxLuminousity
        {
            get
            {
                // Scales the characteristic's maximum by Ratio, so a maximum of 400 with Ratio 0.5
                // gives 200. Returns 0 when no characteristic is set.
                var luminuousCharacteristic = LuminousCharacteristic;
                if( luminuousCharacteristic != null )
                {
                    return luminuousCharacteristic.MaxLuminousity * Ratio;
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the computed efficiency.
        /// </summary>
        /// <value>
        /// The computed efficiency.
        /// </value>
        public double ComputedEfficiency
        {
            get
            {
                // Reads entry 4 of CIECode, which CIECode has already divided by 10. Returns 0
                // when the code cannot be built or has fewer than five entries.
                var cieCode = CIECode;
                if( cieCode != null && cieCode.Length >= 5 )
                {
                    return cieCode[4];
                }
                return 0;
            }
        }

        public double RelativeFluxConeAnglePiHalve
        {
            get
            {
                // A cached value of 0 also means "not computed", so a result that really is 0 is
                // recomputed on every read. Example: index-0 flux 500, Ratio 1 and
                // ComputedEfficiency 90 give 500 × 1 × 90 × 0.001 = 45.
                if( _relativeFluxConeAnglePiHalve == 0 && LuminousCharacteristic != null )
                {
                    var portion = LuminousCharacteristic.GetFlux( FluxConeAngleIntervals );
                    if( portion != null && portion.Count() >= 1 )
                    {
                        _relativeFluxConeAnglePiHalve = portion[0] * Ratio * ComputedEfficiency * 0.001;
                    }
                }
                return _relativeFluxConeAnglePiHalve;
            }
        }

        /// <summary>
        /// The factor 0.01 applies the relative value as a percentage of TotalFlux: 2000 lm at 45
        /// gives 900 lm. Not cached, so it follows lamp changes at once.
        /// </summary>
        public double AbsoluteFluxConeAnglePiHalve => TotalFlux * RelativeFluxConeAnglePiHalve * 0.01;

        public double RelativeFluxConeAngleTwoThirdsPi
        {
            get
            {
                // Calls GetFlux on its own instead of sharing the result with
                // RelativeFluxConeAnglePiHalve, and reads index 1, the 60° cone. It uses the same
                // 0-as-uncomputed marker.
                if( _relativeFluxConeAngleTwoThirdsPi == 0 && LuminousCharacteristic != null )
                {
                    var portion = LuminousCharacteristic.GetFlux( FluxConeAngleIntervals );
                    if( portion != null && portion.Count() >= 2 )
                    {
                        _relativeFluxConeAngleTwoThirdsPi = portion[1] * Ratio * ComputedEfficiency * 0.001;
                    }
                }
                return _relativeFluxConeAngleTwoThirdsPi;
            }
        }

        /// <summary>
        /// Same percentage step as the 45° case: 2000 lm at 70 gives 1400 lm.
        /// </summary>
        public double AbsoluteFluxConeAngleTwoThirdsPi => TotalFlux * RelativeFluxConeAngleTwoThirdsPi * 0.01;

        public double RelativeUsefulLuminousFlux
        {
            get
            {
                var result = 0.0;
                // When the 60° cone value is at least 80, the half-luminosity angle picks the
                // cone. At PI/2 or wider it takes the 60° value, otherwise the 45° value. Below 80
                // the result is a fixed 100. Example: cone values 70 and 85 with a half angle of
                // 0.8 rad give 70.
                if( RelativeFluxConeAngleTwoThirdsPi >= 80.0 )
                {
                    if( HalfLuminosityAngle >= MathHelper.PIBy2 )
                    {
                        result = RelativeFluxConeAngleTwoThirdsPi;
                    }
                    else
                    {
                        result = RelativeFluxConeAnglePiHalve;
                    }
                }
                else
                {
                    result = 100;
                }
                return result;
            }
        }

        /// <summary>
        /// When RelativeUsefulLuminousFlux falls back to 100, this equals TotalFlux.
        /// </summary>
        public double AbsoluteUsefulLuminousFlux => TotalFlux * RelativeUsefulLuminousFlux * 0.01;

        public double HalfLuminosityAngle
        {
            get
            {
                // Returns 0 without a characteristic and without touching the cache. Otherwise it
                // asks the characteristic once and keeps the answer until DoOnPropertyChanged
                // resets it to 0.
                if( LuminousCharacteristic.IsNull() )
                {
                    return 0.0;
                }
                if( _halfLuminosityAngle == 0.0 )
                {
                    _halfLuminosityAngle = LuminousCharacteristic.GetHalfLuminosityAngle();
                }
                return _halfLuminosityAngle;
            }
        }


        /// <summary>
        /// 10-value classification of the luminous intensity
        /// </summary>
        /// <value>
        /// The luminous intensity class.
        /// </value>
        public string LuminousIntensityClass
        {
            get
            {
                // Built only when nothing is cached and a characteristic exists. The class index
                // from GetLuminousIntensityClass gets the prefix "G*", so index 4 is stored as
                // "G*4".
                if( string.IsNullOrEmpty( _luminousIntensityClass ) && !LuminousCharacteristic.IsNull() )
                {
                    var classIndex = GetLuminousIntensityClass();
                    if( classIndex == -1 )
                    {
                        _luminousIntensityClass = null;
                    }
                    _luminousIntensityClass = "G*" + classIndex;
                }
                return _luminousIntensityClass;
            }
        }

        /// <summary>
        /// Gets the CIE code.
        /// </summary>
        /// <value>
        /// The CIE code.
        /// </value>
        public double[] CIECode
        {
            get
            {
                // Computed once per characteristic and Ratio. Worked example with Ratio 1 and raw
                // values 30, 50, 70, 80 and 900: the result is 37.5, 62.5, 87.5, about 8.9, and
                // 90.
                if( _cieCode == null && LuminousCharacteristic != null )
                {
                    // The array returned by GetFlux is scaled and rewritten in place, then kept as
                    // the cache, so every caller gets that same instance until the cache is
                    // cleared. The indexing below reads up to entry 4.
                    var portionInDegree = LuminousCharacteristic.GetFlux( CieCodeIntervals );
                    if( portionInDegree != null )
                    {
                        // Scaling by Ratio cancels out in the percentages of entries 0 to 3 and
                        // changes only entry 4.
                        for( var index = 0; index < portionInDegree.Length; index++ )
                        {
                            portionInDegree[index] = portionInDegree[index] * Ratio;
                        }
                        // Entries 0 to 2 become percentages of entry 3, and only afterwards is
                        // entry 3 turned into a percentage of entry 4. This order matters because
                        // entry 3 must still hold its raw value while it serves as the divisor. A
                        // zero divisor sets the dependent entries to 0 instead of dividing.
                        if( portionInDegree[3] != 0 )
                        {
                            portionInDegree[0] = portionInDegree[0] / portionInDegree[3] * 100.0;
                            portionInDegree[1] = portionInDegree[1] / portionInDegree[3] * 100.0;
                            portionInDegree[2] = portionInDegree[2] / portionInDegree[3] * 100.0;
                        }
                        else
                        {
                            portionInDegree[0] = portionInDegree[1] = portionInDegree[2] = 0.0;
                        }
                        if( portionInDegree[4] != 0 )
                        {
                            portionInDegree[3] = portionInDegree[3] / portionInDegree[4] * 100.0;
                        }
                        else
                        {
                            portionInDegree[3] = 0;
                        }
                        // Entry 4 is divided by 10 last, after it has served as a divisor.
                        // ComputedEfficiency returns this value.
                        portionInDegree[4] /= 10.0;
                        _cieCode = portionInDegree;
                    }
                }
                return _cieCode;
            }
        }

        public Uri Image
        {
            get { return _image; }
            set { SetValue("Image", _image != value, value, ref _image, false); }
        }

        public override IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                // Appends this type's descriptors to the base set on every read, in the order
                // listed here.
                return base.AvailableProperties.Concat( new IProperty[] { LampsProperty, DriverProperty, DriverTextProperty, RatioProperty, LuminousCharacteristicProperty, SymetryProperty, MaxLuminousityProperty, ComputedEfficiencyProperty, CIECodeProperty, HasElectronicBallastProperty, ImageProperty, RelativeFluxConeAnglePiHalveProperty, AbsoluteFluxConeAnglePiHalveProperty, RelativeFluxConeAngleTwoThirdsPiProperty, AbsoluteFluxConeAngleTwoThirdsPiProperty, RelativeUsefulLuminousFluxProperty, AbsoluteUsefulLuminousFluxProperty, HalfLuminosityAngleProperty, LuminousIntensityClassProperty } );
            }
        }

        /// <summary>
        /// Lazy iterator over the descriptors derived from the characteristic, in a fixed order.
        /// Every enumeration yields all nine again.
        /// </summary>
        public static IEnumerable<IProperty> UsefulFluxProperties
        {
            get
            {
                yield return ComputedEfficiencyProperty;
                yield return CIECodeProperty;
                yield return RelativeFluxConeAnglePiHalveProperty;
                yield return AbsoluteFluxConeAnglePiHalveProperty;
                yield return RelativeFluxConeAngleTwoThirdsPiProperty;
                yield return AbsoluteFluxConeAngleTwoThirdsPiProperty;
                yield return RelativeUsefulLuminousFluxProperty;
                yield return AbsoluteUsefulLuminousFluxProperty;
                yield return HalfLuminosityAngleProperty;
            }
        }

        /// <summary>
        /// Gets the luminousity, returns 0 if <see cref="LuminousCharacteristic"/> if not set.
        /// </summary>
        /// <param name="c">The C angle in radian.</param>
        /// <param name="gama">The gamma angle in radian.</param>
        /// <returns></returns>
        public double GetLuminousity( double c, double gama )
        {
            // Returns 0 without a characteristic. Otherwise it returns the characteristic's value
            // at (c, gama) multiplied by Ratio, so every sampling method below sees scaled values.
            if( LuminousCharacteristic == null )
            {
                return 0;
            }
            return LuminousCharacteristic.Evaluate( c, gama ) * Ratio;
        }

        /// <summary>
        /// Returns the luminaire luminous intensity class (G*0..G*6) or -1 if there is no <see cref="LuminousCharacteristic"/> property.
        /// </summary>
        /// <returns></returns>
        public int GetLuminousIntensityClass()
        {
            // Samples the scaled characteristic on a grid, with gamma from 70° to 180° in 1° steps
            // and C in 5° steps. It keeps the highest value seen at or beyond 70°, 80°, 90° and
            // 95°, then lets the static overload map those four maxima to a class.
            if( LuminousCharacteristic.IsNull() )
            {
                return -1;
            }

            double cStep = 5.0 * MathHelper.PI / 180.0;
            double gamaStep = MathHelper.PI / 180.0;

            double gamaByMin = AngleHelper.DegreeToRadian( 70.0 );
            double gamaByMin80 = AngleHelper.DegreeToRadian( 80.0 );
            double gamaByMin90 = AngleHelper.DegreeToRadian( 90.0 );
            double gamaByMin95 = AngleHelper.DegreeToRadian( 95.0 );

            double cMin;
            double cMax;
            // The symmetry decides which C range is sampled: 0 to PI for C0, -PI/2 to PI/2 for
            // C90, 0 to PI/2 for C0 and C90, only C = 0 for rotational symmetry, and -PI to PI
            // otherwise.
            switch( LuminousCharacteristic.Symetry )
            {
                case LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.C0Symetry:
                    cMin = 0.0;
                    cMax = MathHelper.PI;
                    break;
                case LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.C90Symetry:
                    cMin = -MathHelper.PIBy2;
                    cMax = MathHelper.PIBy2;
                    break;
                case LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.C0andC90Symetry:
                    cMin = 0.0;
                    cMax = MathHelper.PIBy2;
                    break;
                case LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.Rotationally:
                    cMin = 0;
                    cMax = 0;
                    break;
                default:
                    cMin = -MathHelper.PI;
                    cMax = MathHelper.PI;
                    break;
            }

            var maxLuminousityAbove70 = 0.0;
            var maxLuminousityAbove80 = 0.0;
            var maxLuminousityAbove90 = 0.0;
            var maxLuminousityAbove95 = 0.0;
            for( double gamma = gamaByMin; gamma <= MathHelper.PI; gamma += gamaStep )
            {
                for( double c = cMin; c <= cMax; c += cStep )
                {
                    var luminousity = GetLuminousity( c, gamma + 0.000001 );//add 0.000001 rad for solving problem with interpolation of lamps with no rays on 90 degrees
                    // Every sample counts toward the 70° maximum. The later checks add a sample to
                    // the 80°, 90° and 95° maxima only once gamma has reached those angles, so
                    // each maximum covers a nested, shrinking range.
                    if( luminousity > maxLuminousityAbove70 )
                    {
                        maxLuminousityAbove70 = luminousity;
                    }
                    if( gamma >= gamaByMin80 && luminousity > maxLuminousityAbove80 )
                    {
                        maxLuminousityAbove80 = luminousity;
                    }
                    if( gamma >= gamaByMin90 && luminousity > maxLuminousityAbove90 )
                    {
                        maxLuminousityAbove90 = luminousity;
                    }
                    if( gamma >= gamaByMin95 && luminousity > maxLuminousityAbove95 )
                    {
                        maxLuminousityAbove95 = luminousity;
                    }
                }
            }
            return GetLuminousIntensityClass( maxLuminousityAbove70, maxLuminousityAbove80, maxLuminousityAbove90, maxLuminousityAbove95 );
        }

        /// <summary>
        /// Gets the maximum gama luminousity value for specific C plane.
        /// </summary>
        /// <param name="gama">The gamma angle in radian.</param>
        /// <returns>
        /// If Luminous Characteristic is not set or empty, the C angle is -1 and Luminousity is -1
        /// </returns>
        public LuminousCharacteristic.CPlane.Item GetMaximumGamaLuminousity( double gama )
        {
            // Starts with C -1 and luminosity -1, which is returned unchanged when there is no
            // characteristic.
            var maximumGamaLuminousity = -1.0;
            var result = new LuminousCharacteristic.CPlane.Item( maximumGamaLuminousity, -1.0 );

            if( LuminousCharacteristic.IsNull() )
            {
                return result;
            }

            // C is sampled every 2°, a finer grid than the 5° used by GetLuminousIntensityClass.
            // The symmetry switch below selects the same ranges as in that method.
            double cStep = 2.0 * MathHelper.PI / 180.0;

            double cMin;
            double cMax;
            switch( LuminousCharacteristic.Symetry )
            {
                case LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.C0Symetry:
                    cMin = 0.0;
                    cMax = MathHelper.PI;
                    break;
                case LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.C90Symetry:
                    cMin = -MathHelper.PIBy2;
                    cMax = MathHelper.PIBy2;
                    break;
                case LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.C0andC90Symetry:
                    cMin = 0.0;
                    cMax = MathHelper.PIBy2;
                    break;
                case LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.Rotationally:
                    cMin = 0;
                    cMax = 0;
                    break;
                default:
                    cMin = -MathHelper.PI;
                    cMax = MathHelper.PI;
                    break;
            }

            // Once a characteristic exists, the running maximum starts at 0. If no sample exceeds
            // 0, the result is C -1 with luminosity 0.
            var luminosity = 0.0;

            for( double c = cMin; c <= cMax; c += cStep )
            {
                var luminsityTmp = GetLuminousity( c, gama );
                // The strict comparison keeps the first C that reaches the maximum when several C
                // planes tie.
                if( luminsityTmp > luminosity )
                {
                    maximumGamaLuminousity = c;
                    luminosity = luminsityTmp;
                }
            }
            // The first argument is the C angle in radians and the second the luminosity found
            // there.
            return new LuminousCharacteristic.CPlane.Item( maximumGamaLuminousity, luminosity );
        }


        /// <summary>
        /// Returns the luminaire luminous intensity class (G*0..G*6).
        /// </summary>
        /// <param name="maxLuminousityAbove70">The maximum luminousity above70 degrees.</param>
        /// <param name="maxLuminousityAbove80">The maximum luminousity above80 degrees.</param>
        /// <param name="maxLuminousityAbove90">The maximum luminousity above90 degrees.</param>
        /// <param name="maxLuminousityAbove95">The maximum luminousity above95 degrees.</param>
        /// <returns></returns>
        public static int GetLuminousIntensityClass( double maxLuminousityAbove70, double maxLuminousityAbove80, double maxLuminousityAbove90, double maxLuminousityAbove95 )
        {
            // Checks classes from the strictest, 6, downward and returns the first whose limits
            // all hold; anything failing class 1 is 0. Example: maxima 400, 90, 5 and 0.5 fail
            // classes 6 and 5 on the 350 limit at 70°, then pass class 4.
            if( maxLuminousityAbove70 <= 350 && maxLuminousityAbove80 <= 100 && maxLuminousityAbove90 <= 1 && maxLuminousityAbove95 <= 1 )
            {
                return 6;
            }
            if( maxLuminousityAbove70 <= 350 && maxLuminousityAbove80 <= 100 && maxLuminousityAbove90 <= 10 && maxLuminousityAbove95 <= 1 )
            {
                return 5;
            }
            if( maxLuminousityAbove70 <= 500 && maxLuminousityAbove80 <= 100 && maxLuminousityAbove90 <= 10 && maxLuminousityAbove95 <= 1 )
            {
                return 4;
            }
            // From class 3 down, only the 80° and 90° maxima are checked, so the 70° and 95°
            // values no longer matter.
            if( maxLuminousityAbove80 <= 100 && maxLuminousityAbove90 <= 20 )
            {
                return 3;
            }
            if( maxLuminousityAbove80 <= 150 && maxLuminousityAbove90 <= 30 )
            {
                return 2;
            }
            if( maxLuminousityAbove80 <= 200 && maxLuminousityAbove90 <= 50 )
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Sums Quantity times InputPower() over the lamps, skipping null entries and entries with
        /// a null Item. A missing list gives 0. Example: 2 × 14 W plus 1 × 28 W gives 56.
        /// </summary>
        public double GetLampInputPowerSum()
        {
            double inputPower = 0;
            var lamps = this?.Lamps;
            if( lamps != null )
            {
                for( int i = 0; i < lamps.Count; i++ )
                {
                    var lampItem = lamps[i];
                    if( lampItem != null )
                    {
                        var lamp = lampItem.Item;
                        if( lamp != null )
                        {
                            inputPower += lampItem.Quantity * lamp.InputPower();
                        }
                    }
                }
            }
            return inputPower;
        }

        /// <summary>
        /// Writes after the base data, under the same keys the Activator reads back. The cached
        /// photometric values are not written and are rebuilt on demand after loading.
        /// </summary>
        public override void Serialize( ISerializationData data )
        {
            base.Serialize( data );
            data.AddArray<ItemQuantity<Lamp, int>>( _lamps, "Lamps", false, SerializationType.Typed );
            data.AddArray( _driver, "Driver", false, SerializationType.Typed );
            data.AddValueType( _ratio, "Ratio" );
            data.AddValueType( _hasElectronicBallast, "HasElectronicBallast" );
            data.AddReferenceType( _luminousCharacteristic, "LuminousCharacteristic" );
            data.AddReferenceType( this.Image, "Image" );
        }

        protected override object DoClone( object context = null )
        {
            // The clone's Lamps and Driver fields are replaced with CloneOrDefault results and
            // registered through RegisterSubChange on the clone itself, the same registration the
            // Activator performs after loading.
            var luminaire = base.DoClone( context ) as Luminaire;
            luminaire._lamps = LorsaRa.Common.Helper.CloneOrDefault( _lamps );
            luminaire.RegisterSubChange( true, luminaire._lamps, "Lamps" );
            luminaire._driver = LorsaRa.Common.Helper.CloneOrDefault( _driver );
            luminaire.RegisterSubChange( true, luminaire._driver, "Driver" );
            return luminaire;
        }
        protected override void DoOnPropertyChanged( string propertyName, object newValue = null, object oldValue = null )
        {
            base.DoOnPropertyChanged( propertyName, newValue, oldValue );
            // Every cached value is derived from the characteristic and Ratio, so a change to
            // either resets all caches to their not-computed markers. TotalFlux and the absolute
            // values are not cached and need no reset here.
            if( propertyName == "Ratio" || propertyName == "LuminousCharacteristic" )
            {
                _cieCode = null;
                _relativeFluxConeAnglePiHalve = 0.0;
                _relativeFluxConeAngleTwoThirdsPi = 0.0;
                _halfLuminosityAngle = 0.0;
                _luminousIntensityClass = null;
            }
        }
        /// <summary>
        /// Deserialization entry point. CreateObject returns an empty luminaire, and FillProperties
        /// assigns its fields directly rather than through the setters.
        /// </summary>
        public class Activator : SimpleProduct.Activator
        {
            public override object CreateObject( IDeserializationData data )
            {
                return new Luminaire();
            }

            public override void FillProperties( IDeserializationData data, object item )
            {
                base.FillProperties( data, item );

                var luminaire = item as Luminaire;
                // The direct casts expect Ratio stored as a double and the lists stored with
                // exactly these types. HasElectronicBallast and Image are read with defaults of
                // false and null.
                luminaire._ratio = (double)data.GetPropertyValue( "Ratio" );
                luminaire._lamps = (NotifyChangeList<ItemQuantityWritable<Lamp, int>>)data.GetPropertyValue( "Lamps" );
                luminaire._driver = (NotifyChangeList<LuminaireDriverItem>)data.GetPropertyValue( "Driver" );
                luminaire._luminousCharacteristic = (LuminousCharacteristic)data.GetPropertyValue( "LuminousCharacteristic" );
                luminaire._hasElectronicBallast = data.GetPropertyValue<bool>( "HasElectronicBallast", false );
                luminaire._image = data.GetPropertyValue<Uri>( "Image", null );
                // Registration follows the field assignments so that it receives the lists just
                // loaded.
                luminaire.RegisterSubChange( true, luminaire._lamps, "Lamps" );
                luminaire.RegisterSubChange( true, luminaire._driver, "Driver" );

                // For data older than SupportMaterial with Appearances present, the image read
                // above is replaced by the Uri value of the first ImageAppearance, or by null when
                // there is none.
                if( data.Reader.Version < SerializationBase.SupportMaterial )
                {
                    var appearances = (IEnumerable<IAppearance>)data.GetPropertyValue( "Appearances" );
                    if( appearances != null )
                    {
                        luminaire._image = appearances.OfType<ImageAppearance>().FirstOrDefault()?.Uri?.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Read-only computed descriptor whose value is text built from the owner's lamps. GetValue
        /// yields false and null for owners that are not a Luminaire, and SetValue throws
        /// NotSupportedException.
        /// </summary>
        public class LampTypeIProperty : LorsaRa.Common.PropertyDefinitions.Property
        {
            /// <summary>
            /// One builder per descriptor instance, cleared at the start of each build and reused
            /// across reads.
            /// </summary>
            private StringBuilder _stringBuilder;
            public LampTypeIProperty()
                : base( "LampType", null, typeof( Luminaire ), new MetadataCollection() )
            {
                LorsaRa.Common.Metadata.Name.SetValue( this.Metadata, new ResourceValue<string>( "LampType" ) );
                _stringBuilder = new StringBuilder();
            }

            protected override object GetDefaultValue( object owner )
            {
                return null;
            }

            protected override bool GetIsReadOnly( object owner )
            {
                return true;
            }

            protected override bool GetValue( object owner, out object value, bool throwExceptionIfNotFound )
            {
                if( !( owner is Luminaire luminaire ) )
                {
                    value = null;
                    return false;
                }
                value = CreateLampsTypeText( luminaire, _stringBuilder );
                return true;
            }

            protected override Type GetValueType( object owner )
            {
                return typeof( string );
            }

            protected override void SetValue( object owner, object value )
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Joins entries with ", " and adds a "quantity x " prefix only when Quantity is not 1.
            /// Lamps of type A with quantity 1 and type B with quantity 2 give "A, 2 x B". Entries
            /// without a lamp or with a null or empty type are left out, and the current-culture
            /// Type text is used.
            /// </summary>
            private static string CreateLampsTypeText( Luminaire luminaire, StringBuilder builder )
            {
                builder.Clear();
                var lamps = luminaire?.Lamps;
                if( lamps != null )
                {
                    for( int i = 0; i < lamps.Count; i++ )
                    {
                        var lampItem = lamps[ i ];
                        if( lampItem != null )
                        {
                            var lamp = lampItem.Item;
                            if( lamp != null && !lamp.Type.IsNullOrEmpty() )
                            {
                                if( i > 0 )
                                {
                                    builder.Append( ", " );
                                }
                                if( lampItem.Quantity == 1 )
                                {
                                    builder.Append( lamp.Type.Current );
                                }
                                else
                                {
                                    builder.Append( lampItem.Quantity );
                                    builder.Append( " x " );
                                    builder.Append( lamp.Type.Current );
                                }
                            }
                        }
                    }
                }
                return builder.ToString();
            }
        }

        public class PowerTextIProperty : LorsaRa.Common.PropertyDefinitions.Property
        {
            private StringBuilder _stringBuilder;
            /// <summary>
            /// Decides whether " W" is appended to non-empty text. The static constructor builds
            /// this descriptor with false.
            /// </summary>
            bool _addShortcut;
            public PowerTextIProperty( bool addShortcut )
                : base( "PowerText", null, typeof( Luminaire ), new MetadataCollection() )
            {
                LorsaRa.Common.Metadata.Name.SetValue( this.Metadata, new ResourceValue<string>( "InputPower" ) );
                _stringBuilder = new StringBuilder();
                _addShortcut = addShortcut;
            }

            protected override object GetDefaultValue( object owner )
            {
                return null;
            }

            protected override bool GetIsReadOnly( object owner )
            {
                return true;
            }

            protected override bool GetValue( object owner, out object value, bool throwExceptionIfNotFound )
            {
                if( !( owner is Luminaire luminaire ) )
                {
                    value = null;
                    return false;
                }
                value = CreatePowerText( luminaire, _stringBuilder, _addShortcut );
                return true;
            }

            protected override Type GetValueType( object owner )
            {
                return typeof( string );
            }

            protected override void SetValue( object owner, object value )
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Joins InputPower() values with " + ", each formatted with one decimal and prefixed
            /// by "quantity x " when Quantity is not 1. One lamp at 14 W and two at 28 W give "14.0
            /// + 2 x 28.0", plus " W" when addShortcut is set. An empty list gives an empty string
            /// with no suffix.
            /// </summary>
            private static string CreatePowerText( Luminaire luminaire, StringBuilder builder, bool addShortcut )
            {
                builder.Clear();
                var lamps = luminaire?.Lamps;
                if( lamps != null )
                {
                    for( int i = 0; i < lamps.Count; i++ )
                    {
                        var lampItem = lamps[ i ];
                        if( lampItem != null )
                        {
                            var lamp = lampItem.Item;
                            if( lamp != null )
                            {
                                if( i > 0 )
                                {
                                    builder.Append( " + " );
                                }
                                if( lampItem.Quantity == 1 )
                                {
                                    builder.Append( lamp.InputPower().ToString( "F1" ) );
                                }
                                else
                                {
                                    builder.Append( lampItem.Quantity );
                                    builder.Append( " x " );
                                    builder.Append( lamp.InputPower().ToString( "F1" ) );
                                }
                            }
                        }
                    }
                }
                if( addShortcut && builder.Length > 0 )
                {
                    builder.Append( " W" );
                }

                return builder.ToString();
            }
        }

        public class LuminousFluxTextIProperty : LorsaRa.Common.PropertyDefinitions.Property
        {
            private StringBuilder _stringBuilder;
            /// <summary>
            /// Decides whether " Lm" is appended to non-empty flux text.
            /// </summary>
            bool _addShortcut;
            public LuminousFluxTextIProperty( bool addShortcut )
                : base( "LuminousFluxText", null, typeof( Luminaire ), new MetadataCollection() )
            {
                LorsaRa.Common.Metadata.Name.SetValue( this.Metadata, new ResourceValue<string>( "LuminousFlux_Name" ) );
                _stringBuilder = new StringBuilder();
                _addShortcut = addShortcut;
            }

            protected override object GetDefaultValue( object owner )
            {
                return null;
            }

            protected override bool GetIsReadOnly( object owner )
            {
                return true;
            }

            protected override bool GetValue( object owner, out object value, bool throwExceptionIfNotFound )
            {
                if( !( owner is Luminaire luminaire ) )
                {
                    value = null;
                    return false;
                }
                value = CreateLuminousFluxText( luminaire, _stringBuilder, _addShortcut );
                return true;
            }

            protected override Type GetValueType( object owner )
            {
                return typeof( string );
            }

            protected override void SetValue( object owner, object value )
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Same layout as the power text but using LuminousFlux. One lamp of 1200 lm and three
            /// of 800 lm give "1200.0 + 3 x 800.0", plus " Lm" when addShortcut is set. Number
            /// formatting follows the current culture.
            /// </summary>
            private static string CreateLuminousFluxText( Luminaire luminaire, StringBuilder builder, bool addShortcut )
            {
                builder.Clear();
                var lamps = luminaire?.Lamps;
                if( lamps != null )
                {
                    for( int i = 0; i < lamps.Count; i++ )
                    {
                        var lampItem = lamps[ i ];
                        if( lampItem != null )
                        {
                            var lamp = lampItem.Item;
                            if( lamp != null )
                            {
                                if( i > 0 )
                                {
                                    builder.Append( " + " );
                                }
                                if( lampItem.Quantity == 1 )
                                {
                                    builder.Append( lamp.LuminousFlux.ToString( "F1" ) );
                                }
                                else
                                {
                                    builder.Append( lampItem.Quantity );
                                    builder.Append( " x " );
                                    builder.Append( lamp.LuminousFlux.ToString( "F1" ) );
                                }
                            }
                        }
                    }
                }
                if( addShortcut && builder.Length > 0 )
                {
                    builder.Append( " Lm" );
                }
                return builder.ToString();
            }
        }
    }
}
