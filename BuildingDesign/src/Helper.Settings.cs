/*
 * Declares the application's settings as dynamic properties created through Setting, which also
 * gives each one a display name looked up as a resource under its own name. AddApplicationSettings
 * then sorts each of these settings into one group of the settings editor. Further properties are
 * registered directly with DynamicProperty.Register, so they get no such name and belong to no
 * group. The rest are shared read-only values: a number format, range validation rules, frozen
 * brushes and a pen, and resource keys for templates and styles. The static fields here are
 * initialized in their textual order within this file, so a field may only use fields declared
 * above it, as the pen does with the red brush.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Qualities;
using LorsaRa.Data;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign
{
	/// <summary>
	/// The settings of the application (units, the user's company, colours and sizes of the views,
	/// materials of new objects), the properties the application keeps on nodes and materials, the
	/// validation rules and the keys of the shared templates.
	/// </summary>
	public static partial class Helper
	{
		#region Settings

		/// <summary>
		/// The explicit type argument fixes the registered value type as Quality&lt;double&gt;
		/// whatever the default's own type is. Each Setting&lt;...&gt; call below with a null
		/// default needs its type argument for the same reason, since no type can be inferred from
		/// null.
		/// </summary>
		public static readonly DynamicProperty LenghtQualityProperty = Setting<Quality<double>>("LenghtQuality", LorsaRa.Common.Qualities.SI.Base.Meter);
		public static readonly DynamicProperty LenghtDecimalNumbersProperty = Setting("LenghtDecimalNumbers", 2);
		public static readonly DynamicProperty AngleDecimalNumbersProperty = Setting("AngleDecimalNumbers", 1);
		public static readonly DynamicProperty CheckForUpdatesProperty = Setting("CheckForUpdates", true);
		public static readonly DynamicProperty ProxyConfigurationProperty = Setting<ProxySettings>("ProxyConfiguration", null);
		public static readonly DynamicProperty KeyboardShortCutsProperty = Setting<List<KeyboardShortCutItem>>("KeyboardShortCuts", null);
		public static readonly DynamicProperty AntialiasingProperty = Setting<object>("Antialiasing", null);
		/// <summary>
		/// The default is read from ProjectsViewModel at the moment Helper's static fields are
		/// initialized.
		/// </summary>
		public static readonly DynamicProperty BackupDelayProperty = Setting("BackupDelay", BuildingDesign.Project.ProjectsViewModel.DefaultBackupDelay);
		public static readonly DynamicProperty ShowRulerProperty = Setting("ShowRuler", true);

		/// <summary>
		/// All the user settings below default to null, except UseDeliveryAddress, which defaults
		/// to false, so code reading them has to handle a value that was never set.
		/// </summary>
		public static readonly DynamicProperty NameProperty = Setting<IMultiCulture<string>>("Name", null);
		public static readonly DynamicProperty ContactPersonProperty = Setting<string>("ContactPerson", null);
		public static readonly DynamicProperty AddressProperty = Setting<Address>("Address", null);
		public static readonly DynamicProperty EmailProperty = Setting<Email>("Email", null);
		public static readonly DynamicProperty PhoneNumberProperty = Setting<PhoneNumber>("PhoneNumber", null);
		public static readonly DynamicProperty WebSiteProperty = Setting<WebSite>("WebSite", null);
		public static readonly DynamicProperty VATRegistrationNumberProperty = Setting<VATRegistrationNumber>("VATRegistrationNumber", null);
		public static readonly DynamicProperty CompanyRegistrationNumberProperty = Setting<CompanyRegistrationNumber>("CompanyRegistrationNumber", null);
		public static readonly DynamicProperty DeliveryAddressProperty = Setting<Address>("DeliveryAddress", null);
		public static readonly DynamicProperty UseDeliveryAddressProperty = Setting("UseDeliveryAddress", false);
		public static readonly DynamicProperty LogoProperty = Setting<object>("Logo", null);

		/// <summary>
		/// Colours are given as sRGB byte triples: a white background, and red, green and blue for
		/// insufficient, sufficient and desired values.
		/// </summary>
		public static readonly DynamicProperty EditorBackgroundProperty = Setting<IColor>("EditorBackground", new ColorSRGB(255, 255, 255));
		public static readonly DynamicProperty FontSizeProperty = Setting("FontSize", 12.0);
		public static readonly DynamicProperty PointSizeProperty = Setting("PointSize", 5.0);
		public static readonly DynamicProperty LinesThicknessProperty = Setting("LinesThickness", 1.0);
		public static readonly DynamicProperty IsoLinesThicknessProperty = Setting("IsoLinesThickness", 1.0);
		public static readonly DynamicProperty EvaluatedPointsFontRatioProperty = Setting("EvaluatedPointsFontRatio", 1.0);
		public static readonly DynamicProperty InsufficientValueProperty = Setting<IColor>("InsufficientValue", new ColorSRGB(255, 0, 0));
		public static readonly DynamicProperty SufficientValueColorProperty = Setting<IColor>("SufficientValueColor", new ColorSRGB(0, 160, 0));
		public static readonly DynamicProperty DesiredValueColorProperty = Setting<IColor>("DesiredValueColor", new ColorSRGB(0, 0, 255));
		public static readonly DynamicProperty DisplayOnlyDesiredValueIsoliniesProperty = Setting("DisplayOnlyDesiredValueIsolinies", false);
		public static readonly DynamicProperty ShowDimensionsOfSelectedNodesProperty = Setting("ShowDimensionsOfSelectedNodes", true);
		public static readonly DynamicProperty MaxVerticesNumberOfNonConvexDimensionedObjectsProperty = Setting("MaxVerticesNumberOfNonConvexDimensionedObjects", 100);

		public static readonly DynamicProperty SurroundingWidthProperty = Setting("SurroundingWidth", 0.5);
		public static readonly DynamicProperty SurroundingPointsStepProperty = Setting("SurroundingPointsStep", 0.5);
		public static readonly DynamicProperty MinGridNodeStepProperty = Setting("MinGridNodeStep", 0.05);
		public static readonly DynamicProperty MeshStepProperty = Setting("MeshStep", 0.5);
		public static readonly DynamicProperty EvaluatedPointsGroupConfigurationProperty = Setting<ConfigurationData>("EvaluatedPointsGroupConfiguration", null);
		public static readonly DynamicProperty EvaluatedPointsGroupHeightProperty = Setting("EvaluatedPointsGroupHeight", 0.85);
		public static readonly DynamicProperty AlternateDefaultObservedValuesProperty = Setting("AlternateDefaultObservedValues", false);
		public static readonly DynamicProperty ModifyDxfColorsProperty = Setting("ModifyDxfColors", true);

		/// <summary>
		/// All five materials default to null until the user sets them.
		/// </summary>
		public static readonly DynamicProperty GeneralObjectMaterialProperty = Setting<IlluminationMaterial>("GeneralObjectMaterial", null);
		public static readonly DynamicProperty WallsMaterialProperty = Setting<IlluminationMaterial>("WallsMaterial", null);
		public static readonly DynamicProperty FloorMaterialProperty = Setting<IlluminationMaterial>("FloorMaterial", null);
		public static readonly DynamicProperty CeilingMaterialProperty = Setting<IlluminationMaterial>("CeilingMaterial", null);
		public static readonly DynamicProperty OpeningMaterialProperty = Setting<IlluminationMaterial>("OpeningMaterial", null);

		public static readonly DynamicProperty AreaPositionFormatProperty = Setting("AreaPositionFormat", PositionFormat.Letter);
		public static readonly DynamicProperty BuildingPositionFormatProperty = Setting("BuildingPositionFormat", PositionFormat.SingleDigit);
		public static readonly DynamicProperty LevelPositionFormatProperty = Setting("LevelPositionFormat", PositionFormat.SingleDigit);
		public static readonly DynamicProperty ApartmentPositionFormatProperty = Setting("ApartmentPositionFormat", PositionFormat.DoubleDigit);
		public static readonly DynamicProperty RoomPositionFormatProperty = Setting("RoomPositionFormat", PositionFormat.DoubleDigit);

		/// <summary>
		/// Puts the settings of the application in their groups of the settings editor.
		/// </summary>
		public static void AddApplicationSettings(ApplicationSettings settings)
		{
			// Every property created through Setting above is added to exactly one of the seven
			// groups here, 50 in all. A new setting must also be added to a group here, or it is
			// left out of every group.
			settings.AddProperties("General", LenghtQualityProperty, LenghtDecimalNumbersProperty, AngleDecimalNumbersProperty, CheckForUpdatesProperty, ProxyConfigurationProperty, BackupDelayProperty);
			settings.AddProperties("User", NameProperty, ContactPersonProperty, AddressProperty, EmailProperty, PhoneNumberProperty, WebSiteProperty,
				VATRegistrationNumberProperty, CompanyRegistrationNumberProperty, DeliveryAddressProperty, UseDeliveryAddressProperty, LogoProperty);
			settings.AddProperties("Rendering", AntialiasingProperty, ShowRulerProperty, EditorBackgroundProperty, FontSizeProperty, PointSizeProperty, LinesThicknessProperty,
				IsoLinesThicknessProperty, ShowDimensionsOfSelectedNodesProperty, MaxVerticesNumberOfNonConvexDimensionedObjectsProperty);
			settings.AddProperties("EvaluationPointGroups", EvaluatedPointsFontRatioProperty, InsufficientValueProperty, SufficientValueColorProperty,
				DesiredValueColorProperty, DisplayOnlyDesiredValueIsoliniesProperty, SurroundingWidthProperty, SurroundingPointsStepProperty,
				MinGridNodeStepProperty, EvaluatedPointsGroupConfigurationProperty, EvaluatedPointsGroupHeightProperty, AlternateDefaultObservedValuesProperty);
			settings.AddProperties("Materials", GeneralObjectMaterialProperty, WallsMaterialProperty, FloorMaterialProperty, CeilingMaterialProperty, OpeningMaterialProperty);
			settings.AddProperties("Report", AreaPositionFormatProperty, BuildingPositionFormatProperty, LevelPositionFormatProperty, ApartmentPositionFormatProperty, RoomPositionFormatProperty);
			// KeyboardShortCuts and MeshStep are declared among the general and evaluation
			// settings but are grouped under CAD, because a setting's group is decided only here
			// and not by the order of the fields.
			settings.AddProperties("CAD", MeshStepProperty, ModifyDxfColorsProperty, KeyboardShortCutsProperty);
		}

		#endregion

		#region Properties of nodes and materials

		/// <summary>
		/// Unlike the settings, these are registered with DynamicProperty.Register directly, so
		/// they get no Name metadata and AddApplicationSettings does not place them in any group.
		/// </summary>
		public static readonly DynamicProperty UniformityProperty = DynamicProperty.Register("Uniformity", 0.0);
		public static readonly DynamicProperty ViewEvaluationPointsProperty = DynamicProperty.Register("ViewEvaluationPoints", true);
		public static readonly DynamicProperty ViewEvaluationPointsValuesProperty = DynamicProperty.Register("ViewEvaluationPointsValues", true);
		public static readonly DynamicProperty ViewEvaluationPointNormalProperty = DynamicProperty.Register("ViewEvaluationPointNormal", false);
		public static readonly DynamicProperty ViewNamesProperty = DynamicProperty.Register("ViewNames", false);
		public static readonly DynamicProperty ViewIsoLinesProperty = DynamicProperty.Register("ViewIsoLines", false);
		public static readonly DynamicProperty ViewFilledIsoLinesProperty = DynamicProperty.Register("ViewFilledIsoLines", false);
		public static readonly DynamicProperty ComputeSurroundingsProperty = DynamicProperty.Register("ComputeSurroundings", false);
		public static readonly DynamicProperty TmpTransformationProperty = DynamicProperty.Register<ITransformation<Vector3, double>>("TmpTransformation", null);
		public static readonly DynamicProperty InteractiveFactoryProperty = DynamicProperty.Register<object>("InteractiveFactory", null);
		public static readonly DynamicProperty IsOpeningTmpNodeProperty = DynamicProperty.Register("IsOpeningTmpNode", false);
		public static readonly DynamicProperty ExplodedNodeIndexProperty = DynamicProperty.Register("ExplodedNodeIndex", -1);
		public static readonly DynamicProperty DirectionRotatorPointProperty = DynamicProperty.Register<object>("DirectionRotatorPoint", null);
		/// <summary>
		/// These two fields are declared with their value types as DynamicProperty&lt;T&gt;, while
		/// the other fields are declared as plain DynamicProperty.
		/// </summary>
		public static readonly DynamicProperty<Vector3> CADPositionProperty = DynamicProperty.Register("CADPosition", Vector3.Zero);
		public static readonly DynamicProperty<double> CADRotationProperty = DynamicProperty.Register("CADRotation", 0.0);
		public static readonly DynamicProperty CADDrawingOffsetProperty = DynamicProperty.Register("CADDrawingOffset", Vector3.Zero);
		public static readonly DynamicProperty DrawingUnitsProperty = DynamicProperty.Register("DrawingUnits", WW.Cad.Model.DrawingUnits.Meters);

		#endregion

		#region Values, rules and keys

		/// <summary>
		/// The group of the computation properties.
		/// </summary>
		public static readonly IMultiCulture<string> ComputationGroup = new ResourceValue<string>("Computation");

		/// <summary>
		/// This is the standard .NET fixed-point format with two decimals: 3.14159 becomes "3.14"
		/// and 2 becomes "2.00", using the current culture's decimal separator unless a culture is
		/// passed.
		/// </summary>
		public static readonly string NumberStringFormat = "F2";

		/// <summary>
		/// The thickness of the walls of new rooms, in meters.
		/// </summary>
		public static readonly double InitialWallThickness = 0.3;

		/// <summary>
		/// The paired rules pass the same bounds and differ only in the third argument. For
		/// example, GreaterThanZero passes false and GreaterThanOrZero passes true, both with the
		/// lower bound 0.
		/// </summary>
		public static readonly ValidationRule GreaterThanZeroValidationRule = new LorsaRa.Common.WPF.RangeValidationRule<double>(0.0, double.MaxValue, false, true);
		public static readonly ValidationRule GreaterThanOrZeroValidationRule = new LorsaRa.Common.WPF.RangeValidationRule<double>(0.0, double.MaxValue, true, true);
		public static readonly ValidationRule ZeroToOneValidationRule = new LorsaRa.Common.WPF.RangeValidationRule<double>(0.0, 1.0, true, true);
		public static readonly ValidationRule GreaterThanZeroToOneValidationRule = new LorsaRa.Common.WPF.RangeValidationRule<double>(0.0, 1.0, false, true);
		public static readonly ValidationRule GreaterThanOrZeroToOneValidationRule = new LorsaRa.Common.WPF.RangeValidationRule<double>(0.0, 1.0, true, true);
		/// <summary>
		/// For integers, a lower bound of 1 covers "greater than zero", since no int lies between 0
		/// and 1.
		/// </summary>
		public static readonly ValidationRule GreaterThanZeroIntValidationRule = new LorsaRa.Common.WPF.RangeValidationRule<int>(1, int.MaxValue, true, true);
		public static readonly ValidationRule ZeroToHundertValidationRule = new LorsaRa.Common.WPF.RangeValidationRule<double>(0.0, 100.0, true, true);

		/// <summary>
		/// Each brush is frozen before it is stored, so the shared instances cannot be changed and,
		/// being frozen WPF objects, may be used from any thread.
		/// </summary>
		public static readonly Brush BuildingDesignGray = Frozen(new SolidColorBrush(Color.FromRgb(128, 128, 128)));
		public static readonly Brush BuildingDesignRed = Frozen(new SolidColorBrush(Color.FromRgb(200, 30, 30)));
		public static readonly Brush BuildingDesignGreen = Frozen(new SolidColorBrush(Color.FromRgb(30, 150, 30)));
		/// <summary>
		/// BuildingDesignRed must already be initialized here, which its position above guarantees.
		/// GetCurrentValueAsFrozen returns a frozen Freezable, hence the cast to Pen.
		/// </summary>
		public static readonly Pen DnDPen = (Pen)new Pen(BuildingDesignRed, 2.0).GetCurrentValueAsFrozen();

		/// <summary>
		/// XAML must use the same type, Helper, and the same id string in its keys to find this
		/// template and the style below.
		/// </summary>
		public static readonly ComponentResourceKey DefaultWizardControlsTemplateKey = new ComponentResourceKey(typeof(Helper), "DefaultWizardControlsTemplate");
		public static readonly ComponentResourceKey RecentProjectsMenuItemContainerStyleKey = new ComponentResourceKey(typeof(Helper), "RecentProjectsMenuItemContainerStyle");

		#endregion

		/// <summary>
		/// Registers the property as DynamicProperty.Register does and also sets its Name metadata
		/// to a resource value keyed by the same name. For example, "FontSize" yields a property
		/// named FontSize whose display name is looked up under "FontSize".
		/// </summary>
		private static DynamicProperty Setting<T>(string name, T defaultValue)
		{
			var property = DynamicProperty.Register<T>(name, defaultValue);
			LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>(name));
			return property;
		}

		/// <summary>
		/// Freezes the brush in place and returns the same instance, so the call can be used inside
		/// a field initializer.
		/// </summary>
		private static Brush Frozen(Brush brush)
		{
			brush.Freeze();
			return brush;
		}
	}
}
