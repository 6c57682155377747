/*
 * Builds and refreshes the tree of report items for a building-design project, and produces the
 * dimension annotations drawn in report views. The static constructor registers the dynamic
 * properties that report items carry, together with their editor metadata. The Setup, Add and
 * Ensure methods find an existing item by its Id string and by the scene node stored in its Data,
 * or create one, and then refresh its name, template and sort index on every call.
 * SetupReportItems runs the plugins, rebuilds user scene view items, prunes and sorts the tree,
 * and finally calls UpdateConfiguration so that viewer heights and scales follow the page size.
 * The dimension methods turn geometry into IDimensionData lists, format lengths through the
 * application's length quality, and wrap the lists in DimensionDataBatch objects with fixed
 * styling.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Properties;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.Reports;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Data;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Dimensions;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D2;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.UI.WPF;
using BuildingDesign.EvaluatedPointsGroups;
using static BuildingDesign.Opening.OpeningDimension;
using BuildingDesign.Project;
using BuildingDesign.Roof;
using BuildingDesign.Room;
using BuildingDesign.Viewers.D3D9;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace BuildingDesign.Report
{
	public static class Helper
	{
		/// <summary>
		/// Assigned in the static constructor: an EnumToTextConverter over the room Cleanness enum
		/// that turns each enum member name into a string resource value looked up under that name.
		/// </summary>
		public static EnumToTextConverter RoomCleanessToTextConverter;

		/// <summary>
		/// Assigned in the static constructor as a one-way DelegateConverter. An Address becomes
		/// the concatenation of city, street and zip code, and any other value, including null, is
		/// returned unchanged.
		/// </summary>
		public static IValueConverter AddressConverter;

		/// <summary>
		/// The Id strings below are compared with Item.Id throughout this class, but the lookups
		/// use the literal strings rather than these constants, so renaming a constant without
		/// changing the matching literals stops existing items from being found.
		/// </summary>
		public const string BuildingItemId = "BuildingItem";

		public const string ComputationOverviewId = "ComputationOverview";

		public const string RoomItemId = "RoomItem";

		public const string RoomFloorPlanItemId = "RoomFloorPlanItem";

		public const string EvaluatedPointsGroupId = "EvaluatedPointsGroup";

		/// <summary>
		/// Set to 1000 in the static constructor.
		/// </summary>
		public static readonly int ReportItemSortIndexStep;

		/// <summary>
		/// Set to 1000000 in the static constructor. AddUserSceneViews adds a running counter to it
		/// for views that cannot take a sort index from a parent item: the first such view gets
		/// 1000000 and the second 1000001.
		/// </summary>
		public static readonly int UserSceneViewsSortIndex;

		/// <summary>
		/// Set to 140 in the static constructor and used by SetupAreaFloorPlanItem;
		/// SetupLevelFloorPlanItem writes the literal 140 instead of reading this field.
		/// </summary>
		public static readonly int RoomFloorPlanSortIndex;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.InverseRatioProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty InverseRatioProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ViewerHeightProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ViewerHeightProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ViewerNeedsWholePageProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ViewerNeedsWholePageProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ReportSceneProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ReportSceneProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ReportSurfaceNodeProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ReportSurfaceNodeProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.RoomDimensionSemanticsProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty RoomDimensionSemanticsProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.RoomNameDimensionSemanticsProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty RoomNameDimensionSemanticsProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.AreaDimensionSemanticsProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty AreaDimensionSemanticsProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.AreaNameDimensionSemanticsProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty AreaNameDimensionSemanticsProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ViewModeProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ViewModeProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.SurfaceNodeViewModeProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty SurfaceNodeViewModeProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ViewerHeightModeProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ViewerHeightModeProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.VisibleLayersProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty VisibleLayersProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.SemanticToDimensionsTypeProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty SemanticToDimensionsTypeProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.PropertyValuesProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty PropertyValuesProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ComputationOverviewSummaryProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ComputationOverviewSummaryProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.CameraViewProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty CameraViewProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.HeaderItemPropertiesProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty HeaderItemPropertiesProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ShowDxfDrawingsInReportProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ShowDxfDrawingsInReportProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ShowPropertiesProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ShowPropertiesProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ShowModelProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ShowModelProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ShowDescriptionProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ShowDescriptionProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ReportDPIProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ReportDPIProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ReportDefaultHeaderProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ReportDefaultHeaderProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ShowMakerProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ShowMakerProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.ShowInvestorProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty ShowInvestorProperty;

		/// <summary>
		/// Identifies the dynamic <see cref="P:BuildingDesign.Report.Helper.EnabledViewModeItemsProperty" /> property.
		/// </summary>
		public static readonly DynamicProperty EnabledViewModeItemsProperty;

		/// <summary>
		/// Five semantic names assigned in the static constructor, in the order Wall, Luminaire,
		/// SolarTube, EvaluatedPoint, Object.
		/// </summary>
		public static string[] PositionDimensionSemantics;

		/// <summary>
		/// Three semantic names assigned in the static constructor: Object, Luminaire, SolarTube.
		/// </summary>
		public static string[] NameDimensionSemantics;

		/// <summary>
		/// Each of these properties builds a new ComponentResourceKey on every access. WPF compares
		/// such keys by owning type and resource id, so resource lookups still match the same style
		/// or template.
		/// </summary>
		public static ComponentResourceKey HeaderStyleKey => new ComponentResourceKey(typeof(Helper), "HeaderStyleKey");

		public static ComponentResourceKey ItemPropertiesTableStyleKey => new ComponentResourceKey(typeof(Helper), "ItemPropertiesTableStyle");

		public static ComponentResourceKey ItemsPropertiesTableStyleKey => new ComponentResourceKey(typeof(Helper), "ItemsPropertiesTableStyle");

		public static ComponentResourceKey TableCellStyleKey => new ComponentResourceKey(typeof(Helper), "TableCellStyle");

		public static ComponentResourceKey ItemPropertiesCellStyleKey => new ComponentResourceKey(typeof(Helper), "ItemPropertiesCellStyle");

		public static ComponentResourceKey ItemPropertiesHeaderCellStyleKey => new ComponentResourceKey(typeof(Helper), "ItemPropertiesHeaderCellStyle");

		public static ComponentResourceKey ItemPropertiesHeaderCellStyleWithoutBorderKey => new ComponentResourceKey(typeof(Helper), "ItemPropertiesHeaderCellStyleWithoutBorder");

		public static ComponentResourceKey ItemsPropertiesHeaderCellStyleKey => new ComponentResourceKey(typeof(Helper), "ItemsPropertiesHeaderCellStyle");

		public static ComponentResourceKey TitlePageTemplateKey => new ComponentResourceKey(typeof(Helper), "TitlePageTemplate");

		public static ComponentResourceKey PageBorderTemplateKey => new ComponentResourceKey(typeof(Helper), "PageBorderTemplate");

		public static ComponentResourceKey ListBoxItemContainerStyleKey => new ComponentResourceKey(typeof(Helper), "ListBoxItemContainerStyle");

		/// <summary>
		/// Each template property calls FindDataTemplate again on every access, keyed on the
		/// BuildingDesignInitialization type. Nothing is cached, so callers that assign a template
		/// repeatedly repeat the lookup each time.
		/// </summary>
		public static DataTemplate UserSceneViewTemplate => LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "UserSceneViewTemplate");

		public static DataTemplate EvaluatedPointGroupReportTemplate => LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "EvaluatedPointGroupReportTemplate");

		public static DataTemplate SimpleEvaluatedPointGroupReportTemplate => LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "SimpleEvaluatedPointGroupReportTemplate");

		public static DataTemplate BuildingReportTemplate => LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "BuildingReportTemplate");

		public static DataTemplate LevelReportTemplate => LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "LevelReportTemplate");

		public static DataTemplate LevelFloorPlanReportTemplate => LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "LevelFloorPlanReportTemplate");

		public static DataTemplate RoomReportTemplate => LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "RoomReportTemplate");

		public static DataTemplate RoomViewReportTemplate => LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "RoomViewReportTemplate");

		public static DataTemplate TableOfContentReportTemplate => LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "TableOfContentTemplate");

		public static DataTemplate ComputationOverviewTemplate => LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "ComputationOverviewTemplate");

		/// <summary>
		/// Runs once, before the first access to any static member. It therefore fills every
		/// readonly field and registers every dynamic property before any Setup method reads them.
		/// </summary>
		static Helper()
		{
			Helper.ReportItemSortIndexStep = 1000;
			Helper.UserSceneViewsSortIndex = 1000000;
			Helper.RoomFloorPlanSortIndex = 140;
			// The back-conversion delegate is null, so this converter only works in the
			// source-to-target direction.
			Helper.AddressConverter = new DelegateConverter((object o) => o is Address address ? LorsaRa.Common.Collections.Helper.Concat(address.City.CurrentOrDefault(), address.Street.CurrentOrDefault(), address.ZipCode) : o, null);
			Helper.PositionDimensionSemantics = new string[5]
			{
				"Wall",
				"Luminaire",
				"SolarTube",
				"EvaluatedPoint",
				"Object"
			};
			Helper.NameDimensionSemantics = new string[3]
			{
				"Object",
				"Luminaire",
				"SolarTube"
			};
			// The lambda wraps each enum member name in a ResourceValue<string>, so the text shown
			// is the resource stored under that name.
			Helper.RoomCleanessToTextConverter = EnumToTextConverter.Create<global::BuildingDesign.Room.Cleanness>((string name) => new ResourceValue<string>(name));
			// Registered with default AutoZoom and placed in the settings group.
			// UpdateInverseRatioFromViewMode reads this value to decide whether to clear or
			// compute InverseRatio.
			DynamicProperty viewMode = Helper.ViewModeProperty = DynamicProperty.Register<ViewModes>("ViewMode", ViewModes.AutoZoom, isMutallyInclusive: true);
			Metadata.Group[viewMode.Metadata] = Resources.Group_Settings;
			Metadata.Name.SetValue(viewMode.Metadata, new ResourceValue<string>("ViewMode"));
			// The default is Auto. GetBoundingBoxForEstimations uses the scene's own bounding box
			// while the value is Auto, and otherwise may zoom to a grid surface.
			DynamicProperty surfaceNodeViewMode = Helper.SurfaceNodeViewModeProperty = DynamicProperty.Register<SurfaceNodeViewModes>("SurfaceNodeViewMode", SurfaceNodeViewModes.Auto, isMutallyInclusive: true);
			Metadata.Group[surfaceNodeViewMode.Metadata] = Resources.Group_Settings;
			Metadata.Name.SetValue(surfaceNodeViewMode.Metadata, new ResourceValue<string>("SurfaceNodeViewMode"));
			// The default is Auto. UpdateViewerHeight switches on this value, and only the
			// HalfPage, WholePage and Auto cases write a height.
			DynamicProperty viewerHeightMode = Helper.ViewerHeightModeProperty = DynamicProperty.Register<ViewerHeightMode>("ViewerHeightMode", ViewerHeightMode.Auto, isMutallyInclusive: true);
			Metadata.Group[viewerHeightMode.Metadata] = Resources.Group_Settings;
			Metadata.Name.SetValue(viewerHeightMode.Metadata, new ResourceValue<string>("ViewerHeightMode"));
			// ReportScene and ReportSurfaceNode hold scene nodes. Their clone behaviour is set to
			// the Reference mode and they are disabled in metadata, like the other computed,
			// node-valued properties registered below.
			Helper.ReportSceneProperty = DynamicProperty.Register<ISceneNode<Vector3>>("ReportScene");
			Helper.ReportSceneProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.Reference;
			Metadata.IsEnabled[Helper.ReportSceneProperty.Metadata] = false;
			Helper.ReportSurfaceNodeProperty = DynamicProperty.Register<ISceneNode<Vector3>>("ReportSurfaceNode");
			Helper.ReportSurfaceNodeProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.Reference;
			Metadata.IsEnabled[Helper.ReportSurfaceNodeProperty.Metadata] = false;
			// Holds the header property list that SetupAreaHeaderReportItem recomputes on every
			// call, so it is not serialized.
			Helper.HeaderItemPropertiesProperty = DynamicProperty.Register<IProperty[]>("HeaderItemProperties");
			Helper.HeaderItemPropertiesProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.Reference;
			Metadata.IsEnabled[Helper.HeaderItemPropertiesProperty.Metadata] = false;
			Helper.HeaderItemPropertiesProperty.SerializeValue = false;
			// The default is NaN. UpdateInverseRatioFromViewMode either clears this value or sets
			// it to an estimated ratio between 200 and 500, or to 50 as the UseRatio fallback. Its
			// display name comes from the Property_Scale_DisplayName resource.
			DynamicProperty inverseRatio = Helper.InverseRatioProperty = DynamicProperty.Register<double>("InverseRatio", double.NaN, isMutallyInclusive: true);
			Metadata.Group[inverseRatio.Metadata] = Resources.Group_Settings;
			Metadata.Name.SetValue(inverseRatio.Metadata, new ResourceValue<string>("Property_Scale_DisplayName"));
			// The default is 400. The property is disabled in metadata because UpdateViewerHeight
			// overwrites it from the page height and ViewerHeightMode.
			Helper.ViewerHeightProperty = DynamicProperty.Register<double>("ViewerHeight", 400.0, isMutallyInclusive: true);
			Metadata.IsEnabled[Helper.ViewerHeightProperty.Metadata] = false;
			// Defaults to false and is not serialized, because UpdateViewerHeight sets or clears
			// it every time the configuration is refreshed.
			DynamicProperty viewerNeedsWholePage = Helper.ViewerNeedsWholePageProperty = DynamicProperty.Register<bool>("ViewerNeedsWholePage", false, isMutallyInclusive: true);
			Metadata.IsEnabled[viewerNeedsWholePage.Metadata] = false;
			viewerNeedsWholePage.SerializeValue = false;
			// This property is registered under the name "DimensionSemantics". The same
			// DynamicProperty object is the key that SetDimensionSemanticsFromApplicationSettings
			// uses to read defaults from ApplicationSettings, so the four semantics properties
			// work both as report item settings and as application settings.
			DynamicProperty roomDimensionSemantics = Helper.RoomDimensionSemanticsProperty = DynamicProperty.Register<IList<string>>("DimensionSemantics", null, isMutallyInclusive: true);
			Metadata.Group[roomDimensionSemantics.Metadata] = Resources.Group_Settings;
			// The display name joins two resource strings with " - ", giving a name for the
			// semantics category followed by the scope (Rooms or Areas).
			Metadata.Name.SetValue(roomDimensionSemantics.Metadata, $"{BuildingDesign.Properties.Resources.DimensionSemantics} - {BuildingDesign.Properties.Resources.Rooms}");
			Metadata.IsReadOnlyValue[roomDimensionSemantics.Metadata] = false;
			Metadata.IsReadOnlyValueAccess[roomDimensionSemantics.Metadata] = true;
			DynamicProperty roomNameDimensionSemantics = Helper.RoomNameDimensionSemanticsProperty = DynamicProperty.Register<IList<string>>("NameDimensionSemantics", null, isMutallyInclusive: true);
			Metadata.Group[roomNameDimensionSemantics.Metadata] = Resources.Group_Settings;
			Metadata.Name.SetValue(roomNameDimensionSemantics.Metadata, $"{BuildingDesign.Properties.Resources.NameDimensionSemantics} - {BuildingDesign.Properties.Resources.Rooms}");
			Metadata.IsReadOnlyValue[roomNameDimensionSemantics.Metadata] = false;
			Metadata.IsReadOnlyValueAccess[roomNameDimensionSemantics.Metadata] = true;
			DynamicProperty areaDimensionSemantics = Helper.AreaDimensionSemanticsProperty = DynamicProperty.Register<IList<string>>("AreaDimensionSemantics", null, isMutallyInclusive: true);
			Metadata.Group[areaDimensionSemantics.Metadata] = Resources.Group_Settings;
			Metadata.Name.SetValue(areaDimensionSemantics.Metadata, $"{BuildingDesign.Properties.Resources.DimensionSemantics} - {BuildingDesign.Properties.Resources.Areas}");
			Metadata.IsReadOnlyValue[areaDimensionSemantics.Metadata] = false;
			Metadata.IsReadOnlyValueAccess[areaDimensionSemantics.Metadata] = true;
			DynamicProperty areaNameDimensionSemantics = Helper.AreaNameDimensionSemanticsProperty = DynamicProperty.Register<IList<string>>("AreaNameDimensionSemantics", null, isMutallyInclusive: true);
			Metadata.Group[areaNameDimensionSemantics.Metadata] = Resources.Group_Settings;
			Metadata.Name.SetValue(areaNameDimensionSemantics.Metadata, $"{BuildingDesign.Properties.Resources.NameDimensionSemantics} - {BuildingDesign.Properties.Resources.Areas}");
			Metadata.IsReadOnlyValue[areaNameDimensionSemantics.Metadata] = false;
			Metadata.IsReadOnlyValueAccess[areaNameDimensionSemantics.Metadata] = true;
			// Filled with cloned layers by AddVisibleLayersProperty. The list value stays writable
			// in metadata, while value access is marked read-only, matching the semantics lists
			// above.
			DynamicProperty visibleLayers = Helper.VisibleLayersProperty = DynamicProperty.Register<IList<ISceneNodeLayer>>("VisibleLayers", null, isMutallyInclusive: true);
			Metadata.Group[visibleLayers.Metadata] = Resources.Group_Settings;
			Metadata.Name.SetValue(visibleLayers.Metadata, new ResourceValue<string>("Layers"));
			Metadata.IsReadOnlyValue[visibleLayers.Metadata] = false;
			Metadata.IsReadOnlyValueAccess[visibleLayers.Metadata] = true;
			// The five Show flags all default to true and sit in the settings group.
			// AddEvaluatedPointsGroups forces ShowProperties and ShowModel to true on the items it
			// creates.
			DynamicProperty showProperties = Helper.ShowPropertiesProperty = DynamicProperty.Register<bool>("ShowProperties", true, isMutallyInclusive: true);
			Metadata.Group[showProperties.Metadata] = Resources.Group_Settings;
			Metadata.Name.SetValue(showProperties.Metadata, new ResourceValue<string>("Properties"));
			DynamicProperty showModel = Helper.ShowModelProperty = DynamicProperty.Register<bool>("ShowModel", true, isMutallyInclusive: true);
			Metadata.Group[showModel.Metadata] = Resources.Group_Settings;
			Metadata.Name.SetValue(showModel.Metadata, new ResourceValue<string>("Model"));
			DynamicProperty showDescription = Helper.ShowDescriptionProperty = DynamicProperty.Register<bool>("ShowDescription", true, isMutallyInclusive: true);
			Metadata.Group[showDescription.Metadata] = Resources.Group_Settings;
			Metadata.Name.SetValue(showDescription.Metadata, new ResourceValue<string>("Description"));
			DynamicProperty showMaker = Helper.ShowMakerProperty = DynamicProperty.Register<bool>("ShowMaker", true, isMutallyInclusive: true);
			Metadata.Group[showMaker.Metadata] = Resources.Group_Settings;
			Metadata.Name.SetValue(showMaker.Metadata, new ResourceValue<string>("Maker"));
			DynamicProperty showInvestor = Helper.ShowInvestorProperty = DynamicProperty.Register<bool>("ShowInvestor", true, isMutallyInclusive: true);
			Metadata.Group[showInvestor.Metadata] = Resources.Group_Settings;
			Metadata.Name.SetValue(showInvestor.Metadata, new ResourceValue<string>("Investor"));
			// The default is 300 and the display name comes from the DPI resource. Unlike the
			// lists above, this value is read-only while its value access is writable.
			DynamicProperty reportDpi = Helper.ReportDPIProperty = DynamicProperty.Register<int>("ReportDPI", 300, isMutallyInclusive: true);
			Metadata.Name[reportDpi.Metadata] = global::BuildingDesign.Properties.Resources.DPI;
			Metadata.IsReadOnly[reportDpi.Metadata] = false;
			Metadata.IsReadOnlyValue[reportDpi.Metadata] = true;
			Metadata.IsReadOnlyValueAccess[reportDpi.Metadata] = false;
			Metadata.Group[reportDpi.Metadata] = Resources.Group_Settings;
			// Registered under the name "Header", with the localized Report_DefaultHeader string
			// as its default.
			DynamicProperty reportDefaultHeader = Helper.ReportDefaultHeaderProperty = DynamicProperty.Register<string>("Header", global::BuildingDesign.Properties.Resources.Report_DefaultHeader, isMutallyInclusive: true);
			Metadata.Name[reportDefaultHeader.Metadata] = global::BuildingDesign.Properties.Resources.Report_Header;
			Metadata.IsReadOnly[reportDefaultHeader.Metadata] = false;
			Metadata.IsReadOnlyValue[reportDefaultHeader.Metadata] = true;
			Metadata.IsReadOnlyValueAccess[reportDefaultHeader.Metadata] = false;
			Metadata.Group[reportDefaultHeader.Metadata] = Resources.Group_Settings;
			// Registered through the positional Register overload. AddComputationOverviewItem sets
			// it to an empty string when it first creates the overview item.
			DynamicProperty computationOverviewSummary = Helper.ComputationOverviewSummaryProperty = DynamicProperty.Register<string>("ComputationOverviewSummary", null, true, null, true);
			Metadata.Name[computationOverviewSummary.Metadata] = LorsaRa.Common.Properties.Resources.Memo;
			Metadata.IsReadOnly[computationOverviewSummary.Metadata] = false;
			Metadata.IsReadOnlyValue[computationOverviewSummary.Metadata] = true;
			Metadata.IsReadOnlyValueAccess[computationOverviewSummary.Metadata] = false;
			Metadata.Group[computationOverviewSummary.Metadata] = Resources.Group_Settings;
			// Rebuilt on each run by AddEvaluatedPointsGroups and SetupLevelFloorPlanItem. It is
			// therefore not serialized, it is cloned by reference, and it is disabled in the
			// editor.
			Helper.PropertyValuesProperty = DynamicProperty.Register<IList<PropertyValuePair>>("PropertyValues", null, true, null, true);
			Helper.PropertyValuesProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.Reference;
			Helper.PropertyValuesProperty.SerializeValue = false;
			Metadata.IsEnabled[Helper.PropertyValuesProperty.Metadata] = false;
			// SetupLevelFloorPlanItem sets this to a single "ViewPositions" entry, while the area
			// floor plan and evaluated-points setups clear it. The value is computed, so it is not
			// serialized.
			Helper.EnabledViewModeItemsProperty = DynamicProperty.Register<string[]>("EnabledViewModeItems", null, true, null, true);
			Helper.EnabledViewModeItemsProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.Reference;
			Helper.EnabledViewModeItemsProperty.SerializeValue = false;
			Metadata.IsEnabled[Helper.EnabledViewModeItemsProperty.Metadata] = false;
			// The default is Top. SetupAreaFloorPlanItem writes Top explicitly on every call, and
			// CreateCameraView turns the enum into a view matrix.
			Helper.CameraViewProperty = DynamicProperty.Register<CameraView>("CameraView", CameraView.Top, true, null, true);
			Metadata.IsEnabled[Helper.CameraViewProperty.Metadata] = false;
			// The default is false. The value stays writable and is shown in the settings group
			// under its own resource name.
			DynamicProperty showDxfDrawingsInReport = Helper.ShowDxfDrawingsInReportProperty = DynamicProperty.Register<bool>("ShowDxfDrawingsInReport", false, isMutallyInclusive: true);
			Metadata.IsReadOnly[showDxfDrawingsInReport.Metadata] = false;
			Metadata.Name.SetValue(showDxfDrawingsInReport.Metadata, new ResourceValue<string>("ShowDxfDrawingsInReport"));
			Metadata.Group[showDxfDrawingsInReport.Metadata] = Resources.Group_Settings;
		}

		/// <summary>
		/// Chooses a planar geometry from the surface node. It takes the geometry itself when it
		/// has border corners and is planar, or otherwise the base of an ExtrudedGeometry. Any
		/// other geometry adds nothing. The surface node becomes the tag on the generated dimension
		/// data.
		/// </summary>
		public static void GetDimensionsData(IGeometryNode<Vector3> surfaceNode, ISceneNode<Vector3> parent, List<IDimensionData<Vector3>> dimensionData, bool addPolygonBoundingDimensionsIfneccessary = true)
		{
			ValidationHelper.ValidateNonNullArgument(surfaceNode, "surfaceNode");
			ValidationHelper.ValidateNonNullArgument(parent, "parent");
			ValidationHelper.ValidateNonNullArgument(dimensionData, "dimensionBatches");
			IPlanarGeometry planarGeometry = null;
			if (surfaceNode.Geometry is IGeometryWithBorderCorners<Vector3> && surfaceNode.Geometry is IPlanarGeometry)
			{
				planarGeometry = (surfaceNode.Geometry as IPlanarGeometry);
			}
			else if (surfaceNode.Geometry is ExtrudedGeometry)
			{
				planarGeometry = (surfaceNode.Geometry as ExtrudedGeometry).Base;
			}
			if (planarGeometry != null)
			{
				// GetTransformation chains the geometry's own transformation, the surface node's
				// local transformation and the parent's global transformation, in that order. Null
				// links are skipped.
				ITransformation<Vector3, double> transformation = Helper.GetTransformation(surfaceNode, parent, planarGeometry);
				Helper.AddDimensions(planarGeometry, transformation, dimensionData, surfaceNode, addPolygonBoundingDimensionsIfneccessary);
			}
		}

		/// <summary>
		/// Adds one dimension data entry for the node's geometry, expressed in world space through
		/// the node's global transformation. The type checks run in a fixed order and the first
		/// match returns. Geometry that matches no type falls back to its bounding box, and nothing
		/// is added when that box is null.
		/// </summary>
		public static void AddDimensions(IGeometryNode<Vector3> geometryNode, List<IDimensionData<Vector3>> dimensionData)
		{
			IGeometry<Vector3> geometry;
			// A roof node is measured by the geometry of its base node instead of its own
			// geometry.
			if (geometryNode is RoofNode roofNode)
			{
				geometry = roofNode.BaseNode.Geometry;
			}
			else
			{
				geometry = geometryNode.Geometry;
			}
			if (geometry is Cuboid cuboid)
			{
				// The local middle offset is applied first, then the cuboid's own transformation,
				// then the node's global transformation, so the dimension box is centred on the
				// cuboid.
				ITransformation<Vector3, double> transformation = MatrixD3.Translation(cuboid.NonTransformMiddle).AppendIfNotNull(cuboid.Transformation).AppendIfNotNull(geometryNode.GlobalTransformation);
				dimensionData.Add(LorsaRa.Modelling.Dimensions.D3.Helper.CuboidDimensionsData(cuboid.HalfSize, FormatDimensionText, transformation, null, addWidth: true, addHeight: true, addDepth: true));
				return;
			}
			if (geometry is Ellipsoid ellipsoid)
			{
				// An ellipsoid is measured like a cuboid of the same half size, giving width,
				// height and depth.
				ITransformation<Vector3, double> transformation = ellipsoid.Transformation.AppendIfNotNull(geometryNode.GlobalTransformation);
				dimensionData.Add(LorsaRa.Modelling.Dimensions.D3.Helper.CuboidDimensionsData(ellipsoid.HalfSize, FormatDimensionText, transformation, null, addWidth: true, addHeight: true, addDepth: true));
				return;
			}
			if (geometry is Cylinder cylinder)
			{
				// The dimension box uses the base half width and half depth, and half the cylinder
				// height on the Y axis.
				Size2 halfBaseSize = cylinder.HalfBaseSize;
				MatrixD3 matrix = LorsaRa.Math.LinearAlgebra.Helper.ToMatrixD3(cylinder.Transformation);
				// Cylinders that are not bidirectional get an extra Y translation of half their
				// height: a cylinder of height 2 is shifted by 1 before the node's global
				// transformation is appended.
				if (!cylinder.Bidirectional)
				{
					matrix.Append(MatrixD3.Translation(0.0, cylinder.Height / 2.0, 0.0));
				}
				matrix.Append(LorsaRa.Math.LinearAlgebra.Helper.ToMatrixD3(geometryNode.GlobalTransformation));
				dimensionData.Add(LorsaRa.Modelling.Dimensions.D3.Helper.CylinderDimensionsData(new Size3(halfBaseSize.Width, cylinder.Height / 2.0, halfBaseSize.Height), FormatDimensionText, FormatDiameterDimensionText, matrix));
				return;
			}
			// For this geometry only the top face is dimensioned, through the planar overload,
			// with the bounding-box fallback disabled and no tag.
			if (geometry is ExtrudedGeometryVector extrudedGeometryVector)
			{
				ITransformation<Vector3, double> transformation = extrudedGeometryVector.Transformation.AppendIfNotNull(geometryNode.GlobalTransformation);
				Helper.AddDimensions(extrudedGeometryVector.Top, transformation, dimensionData, null, addPolygonBoundingDimensionsIfneccessary: false);
				return;
			}
			if (geometry is Rectangle rectangle)
			{
				ITransformation<Vector3, double> transformation = MatrixD3.Translation(rectangle.NonTransformMiddle).AppendIfNotNull(rectangle.Transformation).AppendIfNotNull(geometryNode.GlobalTransformation);
				dimensionData.Add(LorsaRa.Modelling.Dimensions.D3.Helper.RectangleDimensionsData(rectangle.HalfSize, FormatDimensionText, transformation));
				return;
			}
			if (geometry is Ellipse ellipse)
			{
				ITransformation<Vector3, double> transformation = ellipse.Transformation.AppendIfNotNull(geometryNode.GlobalTransformation);
				// Circles get a single diameter label formatted by FormatDiameterDimensionText.
				// Non-circular ellipses are measured like a rectangle of the same half size.
				if (ellipse.IsCircle)
				{
					dimensionData.Add(LorsaRa.Modelling.Dimensions.D3.Helper.CircleDimensionsData(ellipse.HalfSize.Width, FormatDiameterDimensionText, transformation));
					return;
				}
				dimensionData.Add(LorsaRa.Modelling.Dimensions.D3.Helper.RectangleDimensionsData(ellipse.HalfSize, FormatDimensionText, transformation));
				return;
			}
			IBoundingBox<Vector3> boundingBox = geometry.BoundingBox;
			if (boundingBox != null)
			{
				// TranslatePrepend places the box position before the global transformation, so
				// the cuboid is first moved to the box centre in node space and then carried to
				// world space.
				MatrixD3 matrix = LorsaRa.Math.LinearAlgebra.Helper.ToMatrixD3(geometryNode.GlobalTransformation);
				matrix.TranslatePrepend(boundingBox.Position);
				Vector3 halfSize = boundingBox.HalfSize;
				// The three components of the Vector3 half size map to width, height and depth of
				// the Size3.
				dimensionData.Add(LorsaRa.Modelling.Dimensions.D3.Helper.CuboidDimensionsData(new Size3(halfSize.X1, halfSize.X2, halfSize.X3), FormatDimensionText, matrix));
			}
		}

		/// <summary>
		/// Adds dimension data for one planar geometry under a transformation supplied by the
		/// caller. Rectangles and ellipses put their own transformation first, while triangles and
		/// polygons use the given transformation directly. Planar types not listed here add
		/// nothing.
		/// </summary>
		public static void AddDimensions(IPlanarGeometry geometry, ITransformation<Vector3, double> transformation, List<IDimensionData<Vector3>> dimensionData, object tag, bool addPolygonBoundingDimensionsIfneccessary)
		{
			if (geometry is Rectangle)
			{
				Rectangle rectangle = geometry as Rectangle;
				transformation = rectangle.Transformation.AppendIfNotNull(transformation);
				Helper.AddDimensionsData(rectangle.HalfSize, rectangle.NonTransformMiddle, transformation, dimensionData, tag);
				return;
			}
			if (geometry is Ellipse)
			{
				Ellipse ellipse = geometry as Ellipse;
				transformation = ellipse.Transformation.AppendIfNotNull(transformation);
				// Here a circle is detected by comparing the two half sizes with
				// DoubleHelper.Equal, rather than through the IsCircle flag used in the node-based
				// overload.
				if (DoubleHelper.Equal(ellipse.HalfSize.Width, ellipse.HalfSize.Height))
				{
					dimensionData.Add(LorsaRa.Modelling.Dimensions.D3.Helper.CircleDimensionsData(ellipse.HalfSize.Width, FormatDiameterDimensionText, transformation, tag));
				}
				else
				{
					dimensionData.Add(LorsaRa.Modelling.Dimensions.D3.Helper.RectangleDimensionsData(ellipse.HalfSize, FormatDimensionText, transformation, tag));
				}
				return;
			}
			if (geometry is Triangle)
			{
				Triangle triangle = geometry as Triangle;
				dimensionData.Add(LorsaRa.Modelling.Dimensions.D3.Helper.PolygonDimensionsData(triangle.BorderCorners, triangle.PlaneNormal, FormatDimensionText, transformation, tag));
				return;
			}
			if (geometry is Polygon)
			{
				Polygon polygon = geometry as Polygon;
				Vector3 planeNormal = polygon.PlaneNormal;
				// A polygon gets a full outline dimension only when its plane normal is valid and
				// it is convex, or when its vertex count is at most the application setting. With
				// a setting of 8, a non-convex polygon with 10 points falls through to the
				// bounding-box branch.
				if (!planeNormal.IsNaN() && (polygon.IsConvex || polygon.Points.Count <= ApplicationSettings.Instance.GetValue<int>(BuildingDesign.Helper.MaxVerticesNumberOfNonConvexDimensionedObjectsProperty)))
				{
					dimensionData.Add(LorsaRa.Modelling.Dimensions.D3.Helper.PolygonDimensionsData(polygon.Points, planeNormal, FormatDimensionText, transformation, tag));
				}
				else if (addPolygonBoundingDimensionsIfneccessary)
				{
					IBoundingBox<Vector3> boundingBox = geometry.BoundingBox;
					if (boundingBox != null)
					{
						// The rotation is prepended to the transformation. The box half size is
						// passed through the rotation and its first two components are kept; Abs
						// is needed because a rotated vector can have negative components.
						MatrixD3 rotation = MatrixD3.RotationFromE3(planeNormal);
						transformation = transformation.Prepend(rotation);
						Vector2 halfSize = rotation.TransformVector(boundingBox.HalfSize).X12;
						halfSize.Abs();
						// Passing the box position through the inverse rotation means that, once
						// AddDimensionsData prepends the centre translation and the rotation
						// follows, the rectangle centre lands back on the box position before the
						// caller's transformation applies.
						Helper.AddDimensionsData(new Size2(halfSize), rotation.Inverse.TransformPoint(boundingBox.Position), transformation, dimensionData, tag);
					}
				}
			}
		}

		/// <summary>
		/// Creates the standard two-point dimension batch: black text of size 7, black lines, and
		/// no visibility test. Dimension-intersection testing is always on, and scene-intersection
		/// testing is optional. The numeric placement settings differ from the position batch below
		/// only in MinimalDistance (0.006 here, 0.004 there).
		/// </summary>
		public static DimensionDataBatch<Vector3> CreateDimensionBatch(IDimensionData<Vector3>[] dimensions, bool testSceneIntersections = false, DimensionEnd endStyle = DimensionEnd.Line)
		{
			DimensionDataBatch<Vector3> dimensionDataBatch = DimensionDataBatch<Vector3>.CreateDimension2Batch();
			dimensionDataBatch.TextMaterial = BuildingDesign.Project.Helper.CreateDimension2TextMaterial(Colors.Black, 7.0);
			dimensionDataBatch.Material = BuildingDesign.Project.Helper.CreateDimensionsMaterial(Colors.Black);
			dimensionDataBatch.TestVisibility = false;
			dimensionDataBatch.DimensionEnd = endStyle;
			dimensionDataBatch.DimensionsData = dimensions;
			dimensionDataBatch.MaxSteps = 30;
			dimensionDataBatch.MinimalDistance = 0.006;
			dimensionDataBatch.Step = 0.002;
			dimensionDataBatch.TestSceneIntersections = testSceneIntersections;
			dimensionDataBatch.TestDimensionIntersections = true;
			return dimensionDataBatch;
		}

		/// <summary>
		/// Creates a one-point label batch with gray text and no line material. All visibility and
		/// intersection tests are off and the minimal distance is zero, so labels are placed where
		/// their data says.
		/// </summary>
		public static DimensionDataBatch<Vector3> CreateDimension1Batch(IDimensionData<Vector3>[] dimensionData)
		{
			DimensionDataBatch<Vector3> dimensionDataBatch = DimensionDataBatch<Vector3>.CreateDimension1Batch();
			dimensionDataBatch.TextMaterial = BuildingDesign.Project.Helper.CreateDimension1TextMaterial(Colors.Gray, 7.0);
			dimensionDataBatch.TestVisibility = false;
			dimensionDataBatch.TestDimensionIntersections = false;
			dimensionDataBatch.TestSceneIntersections = false;
			dimensionDataBatch.DimensionsData = dimensionData;
			dimensionDataBatch.MinimalDistance = 0.0;
			return dimensionDataBatch;
		}

		/// <summary>
		/// The factory gives every entry a Dimension1WithoutLines element. Both intersection tests
		/// are on, and AddDimensionIfMaxStepIsReached is false, so this batch is set not to add a
		/// label once MaxSteps is reached.
		/// </summary>
		public static DimensionDataBatch<Vector3> CreatePositionsDimensionBatch(IDimensionData<Vector3>[] dimensions)
		{
			return new DimensionDataBatch<Vector3>((TextMaterial<Vector2> material, IDimensionData<Vector3> d) => new Dimension1WithoutLines(material))
			{
				TextMaterial = BuildingDesign.Project.Helper.CreateDimension1TextMaterial(Colors.Black, 7.0),
				Material = BuildingDesign.Project.Helper.CreateDimensionsMaterial(Colors.Black),
				TestVisibility = false,
				DimensionEnd = DimensionEnd.Line,
				DimensionsData = dimensions,
				MaxSteps = 30,
				MinimalDistance = 0.004,
				Step = 0.002,
				TestSceneIntersections = true,
				TestDimensionIntersections = true,
				AddDimensionIfMaxStepIsReached = false
			};
		}

		/// <summary>
		/// Refreshes the whole report tree. The order matters: plugins first, because they create
		/// the items that user scene views attach to; then pruning, sorting and page-break
		/// handling; and last the viewer configuration, which reads the final page size.
		/// </summary>
		public static async Task SetupReportItems(BuildingDesign.Project.ProjectViewModel projectViewModel, bool sort)
		{
			ValidationHelper.ValidateNonNullArgument(projectViewModel, "projectViewModel");
			ValidationHelper.ValidateNonNullArgument(projectViewModel.Model, "projectViewModel.Model");
			global::BuildingDesign.Project.Project project = projectViewModel.Model;
			foreach (BuildingDesign.Plugin.IPlugin plugin in BuildingDesign.Project.Helper.ActivePlugins(projectViewModel.Model))
			{
				// Plugins are awaited one after another, in the order ActivePlugins returns them.
				await plugin.SetupReportItems(projectViewModel);
			}
			Helper.AddUserSceneViews(project);
			// The loop runs backwards so that RemoveAt does not shift items that have not been
			// checked yet. Only root-level building items without children are removed.
			for (int index = project.ReportSettings.Items.Count - 1; index >= 0; index--)
			{
				if (project.ReportSettings.Items[index].Id == "BuildingItem" && !project.ReportSettings.Items[index].HasChildren)
				{
					project.ReportSettings.Items.RemoveAt(index);
				}
			}
			if (sort)
			{
				Helper.SortItems(project.ReportSettings.Items, project);
			}
			// Only the first enabled item after the table of contents is forced onto a new page,
			// because the loop breaks on the first match.
			if (project.ReportSettings.TableOfContentItemIsEnabled)
			{
				Item tocItem = project.ReportSettings.TableOfContentItem;
				for (int index = project.ReportSettings.Items.IndexOf(tocItem) + 1; index < project.ReportSettings.Items.Count; index++)
				{
					if (project.ReportSettings.Items[index].IsEnabled)
					{
						project.ReportSettings.Items[index].StartAtNewPage = true;
						break;
					}
				}
			}
			// The size excludes margin and border. UpdateConfiguration is applied at every depth
			// of the tree, so nested viewers are refreshed too.
			PageSize size = project.ReportSettings.ActualPageWithoutMarginAndBorderSize;
			foreach (Item rootItem in project.ReportSettings.Items)
			{
				foreach (Item child in rootItem.ThisAndAllChildren())
				{
					child.UpdateConfiguration(size);
				}
			}
		}

		/// <summary>
		/// The height must be updated first: UpdateInverseRatioFromViewMode reads
		/// ViewerHeightProperty both to resolve the Auto view mode and to estimate the ratio.
		/// </summary>
		public static void UpdateConfiguration(this DynamicProperties child, PageSize size)
		{
			UpdateViewerHeight(child, size.Height);
			UpdateInverseRatioFromViewMode(child, size.Width, size.Height);
		}

		/// <summary>
		/// Finds the item with Id "TableOfContent" in the root list or creates it. Only a newly
		/// created item gets the sort index int.MinValue + 1, the new-page flag and the whole-page
		/// flag. Name and template are reassigned on every call.
		/// </summary>
		public static void AddTableOfContentItem(global::BuildingDesign.Project.Project project)
		{
			Item item = project.ReportSettings.Items.FirstOrDefault((Item i) => i.Id == "TableOfContent");
			if (item == null)
			{
				item = new Item(project, "TableOfContent", isEnabled: true, storeData: true, addToTableOfContent: true);
				item.SortIndex = int.MinValue + 1;
				item.StartAtNewPage = true;
				item.NeedsWholePage = true;
				project.ReportSettings.Items.Add(item);
			}
			item.Name = LorsaRa.Common.Properties.Resources.Content;
			item.DataTemplate = TableOfContentReportTemplate;
		}

		/// <summary>
		/// Regenerates the results summary and splits its items into report pages. Each page is
		/// stored as a tuple of the page's summary items, the shared column properties, and a flag
		/// that is false only for the first page. An existing item keeps its sort index and summary
		/// text; name, data and template are refreshed on every call.
		/// </summary>
		public static async Task AddComputationOverviewItem(BuildingDesign.Project.ProjectViewModel projectViewModel)
		{
			ValidationHelper.ValidateNonNullArgument(projectViewModel, "projectViewModel");
			Item reportItem = projectViewModel.Model.ReportSettings.Items.FirstOrDefault((Item i) => i.Id == "ComputationOverview");
			if (reportItem == null)
			{
				reportItem = new Item(projectViewModel.Model, "ComputationOverview", isEnabled: true, storeData: false, addToTableOfContent: true);
				reportItem.SetValueFast(ComputationOverviewSummaryProperty, string.Empty);
				reportItem.SortIndex = 50;
				projectViewModel.Model.ReportSettings.Items.Add(reportItem);
			}
			reportItem.Name = BuildingDesign.Properties.Resources.ResultsOverview;
			BuildingDesign.Computations.Summary.Results.ViewModel viewModel = new BuildingDesign.Computations.Summary.Results.ViewModel();
			viewModel.ProjectViewModel = projectViewModel;
			await viewModel.RegenerateAsync();
			IList<BuildingDesign.Computations.Summary.Item> summaryItems = viewModel.Model;
			List<Tuple<List<BuildingDesign.Computations.Summary.Item>, IProperty[], bool>> pages = new List<Tuple<List<BuildingDesign.Computations.Summary.Item>, IProperty[], bool>>();
			if (summaryItems != null)
			{
				// The item properties are cloned with forced metadata, and the column widths are
				// then written onto these clones. One array is shared by every page.
				IProperty[] propertiesArray = (from p in viewModel.ItemsProperties
				select p.CloneWithForcedMetadata()).ToArray();
				Helper.SetComputationOverviewPropertyWidths(propertiesArray);
				HashSet<string> groups = new HashSet<string>();
				int i = 0;
				// A page is closed once the estimated row count exceeds 52. An item with an empty
				// name counts as one row, otherwise as ceil(name length / 34) rows. Each distinct
				// group name on the page adds one more row.
				int maxRows = 52;
				while (i < summaryItems.Count)
				{
					groups.Clear();
					int pageSize = maxRows;
					if (i + maxRows > summaryItems.Count)
					{
						pageSize = summaryItems.Count - i;
					}
					List<BuildingDesign.Computations.Summary.Item> page = new List<BuildingDesign.Computations.Summary.Item>(pageSize);
					int j;
					double rows = 0.0;
					for (j = 0; j < pageSize; j++)
					{
						BuildingDesign.Computations.Summary.Item summaryItem = summaryItems[j + i];
						page.Add(summaryItem);
						groups.Add(summaryItem.Group.Name);
						// The check runs after the item has been added but before its own rows are
						// counted, so the item that overflows the page stays on it. With one group
						// and 70-character names, each item costs 3 rows: at j = 18 the sum is 54
						// + 1 = 55, which is over 52, so the page holds 19 items.
						if (rows + (double)groups.Count > (double)maxRows)
						{
							break;
						}
						if (string.IsNullOrEmpty(summaryItem.Name))
						{
							rows += 1.0;
						}
						else
						{
							rows += System.Math.Ceiling((double)summaryItem.Name.Length / 34.0);
						}
					}
					// When the loop breaks at j, the page holds j + 1 items. When it runs to the
					// end, j equals pageSize. Min covers both cases: 60 one-row items in one group
					// give pages of 52 and 8.
					i += System.Math.Min(j + 1, pageSize);
					pages.Add(Tuple.Create(page, propertiesArray, pages.Count > 0));
				}
			}
			if (pages.Count > 0)
			{
				// No summary items, or a null model, leaves Data null instead of an empty list.
				reportItem.Data = pages;
			}
			else
			{
				reportItem.Data = null;
			}
			viewModel.Clear();
			reportItem.DataTemplate = ComputationOverviewTemplate;
		}

		/// <summary>
		/// Synchronises report items for the enabled evaluated-points groups that are direct
		/// children of the parent node, optionally filtered by the predicate. Items are matched by
		/// Id and by the node reference in Data. Settings copied at creation are kept later, while
		/// name, template, sort index and computed values are refreshed on every call.
		/// </summary>
		public static void AddEvaluatedPointsGroups(ISceneNode<Vector3> parent, Item parentReportItem, global::BuildingDesign.Project.Project project, Predicate<ISceneNode<Vector3>> predicate)
		{
			foreach (ISceneNode<Vector3> node in BuildingDesign.Project.Helper.FindDirectSemanticChildren(parent, "EvaluatedPointsGroup"))
			{
				if (!node.IsEnabledInStructure)
				{
					continue;
				}
				if (predicate != null)
				{
					if (!predicate(node))
					{
						continue;
					}
				}
				// Every node found with this semantic must be an IEvaluatedPointsGroup; otherwise
				// the access to ObservedValue below throws NullReferenceException.
				Item reportItem = parentReportItem.Children.FirstOrDefault((Item i) => string.Equals(i.Id, "EvaluatedPointsGroup") && i.Data == node);
				// Groups under a room do not go into the table of contents, while groups under
				// other parents do.
				bool addToTableOfContent = !BuildingDesign.Project.Helper.IsRoom(parent);
				IEvaluatedPointsGroup evaluatedPointsGroup = node as IEvaluatedPointsGroup;
				IList<PropertyValuePair> reportData = ((evaluatedPointsGroup.ObservedValue as IReportValuesSource)?.GetReportData(evaluatedPointsGroup));
				// When the observed value supplies report data, the item uses the simple template
				// with a property table. Otherwise it uses the full template without one.
				if (reportData != null)
				{
					if (reportItem == null)
					{
						// A new item starts enabled only when the node is visible.
						reportItem = new Item(project, "EvaluatedPointsGroup", node.IsVisible, storeData: true, addToTableOfContent);
						reportItem.Data = node;
						// Room grid factories do not take SurfaceNodeViewMode from the settings.
						if (!(node is GridNodeOnSurfaceInRoomFactory))
						{
							BuildingDesign.Helper.SetFromSettings(reportItem, new DynamicProperty[] { SurfaceNodeViewModeProperty });
						}
						BuildingDesign.Helper.SetFromSettings(reportItem, new DynamicProperty[] { ViewerHeightModeProperty, ViewModeProperty, ShowDescriptionProperty });
						reportItem.SetValueFast(ReportSceneProperty, parent);
						reportItem.SetValueFast(ReportSurfaceNodeProperty, node);
						parentReportItem.Children.Add(reportItem);
					}
					else
					{
						// For an existing item only the table-of-contents flag is updated, so view
						// settings chosen in the report editor survive the refresh.
						reportItem.AddToTableOfContent = addToTableOfContent;
					}
					// Dimension semantics are only filled in when the item has no value yet; see
					// SetDimensionSemanticsFromApplicationSettings.
					Helper.SetDimensionSemanticsFromApplicationSettings(project, reportItem, Helper.RoomDimensionSemanticsProperty);
					Helper.SetDimensionSemanticsFromApplicationSettings(project, reportItem, Helper.RoomNameDimensionSemanticsProperty);
					reportItem.ClearValueFast(EnabledViewModeItemsProperty);
					reportItem.SetValueFast(PropertyValuesProperty, reportData);
					reportItem.Name = global::BuildingDesign.EvaluatedPointsGroups.Helper.GetFormatedName(node, project);
					reportItem.DataTemplate = SimpleEvaluatedPointGroupReportTemplate;
					reportItem.SortIndex = Item.GetIndexOfNodeItem(node, 150);
				}
				else
				{
					if (reportItem == null)
					{
						reportItem = new Item(project, "EvaluatedPointsGroup", node.IsVisible, storeData: true, addToTableOfContent);
						reportItem.Data = node;
						reportItem.SetValueFast(ReportSceneProperty, parent);
						reportItem.SetValueFast(ReportSurfaceNodeProperty, node);
						// ShowProperties and ShowModel are forced to true only on creation. This
						// branch copies room dimension semantics but not room name semantics.
						reportItem.SetValueFast(ShowPropertiesProperty, true);
						reportItem.SetValueFast(ShowModelProperty, true);
						BuildingDesign.Helper.SetFromSettings(reportItem, new DynamicProperty[] { ViewModeProperty, ShowDescriptionProperty });
						parentReportItem.Children.Add(reportItem);
					}
					else
					{
						reportItem.AddToTableOfContent = addToTableOfContent;
					}
					Helper.SetDimensionSemanticsFromApplicationSettings(project, reportItem, Helper.RoomDimensionSemanticsProperty);
					reportItem.ClearValueFast(EnabledViewModeItemsProperty);
					reportItem.Name = global::BuildingDesign.EvaluatedPointsGroups.Helper.GetFormatedName(node, project);
					reportItem.DataTemplate = EvaluatedPointGroupReportTemplate;
					reportItem.SortIndex = Item.GetIndexOfNodeItem(node, 150);
				}
			}
		}

		/// <summary>
		/// For each building on the area's semantic path, attaches evaluated-points groups to a
		/// root building item and to a nested item for each building geometry. Stale children are
		/// pruned before groups are added. A geometry item left without children is removed, while
		/// an empty root building item stays until SetupReportItems prunes it.
		/// </summary>
		public static void AddBuildingEvaluatedPointGroups(BuildingDesign.Project.ProjectViewModel projectViewModel, global::BuildingDesign.Project.Project project, ISceneNode<Vector3> area, Predicate<ISceneNode<Vector3>> predicate)
		{
			foreach (ISceneNode<Vector3> building in BuildingDesign.Project.Helper.FindSemanticPath(area, "Building"))
			{
				Item buildingItem = Helper.SetupBuildingItem(projectViewModel.Model, building);
				Helper.RemoveDeletedOrDisabledSceneNodeItems(buildingItem.Children, building);
				Helper.AddEvaluatedPointsGroups(building, buildingItem, project, predicate);
				foreach (ISceneNode<Vector3> buildingGeometry in BuildingDesign.Project.Helper.FindSemanticPath(building, "BuildingGeometry"))
				{
					Item geometryItem = Helper.SetupBuildingGeometryItem(projectViewModel.Model, buildingGeometry, buildingItem.Children);
					Helper.RemoveDeletedOrDisabledSceneNodeItems(geometryItem.Children, buildingGeometry);
					Helper.AddEvaluatedPointsGroups(buildingGeometry, geometryItem, project, predicate);
					if (geometryItem.Children.Count == 0)
					{
						buildingItem.Children.Remove(geometryItem);
					}
				}
			}
		}

		/// <summary>
		/// The floor plan item is created inside the header item's children, so it appears under
		/// the area's header in the tree.
		/// </summary>
		public static Item SetupAreaHeaderAndFloorPlanItem(ISceneNode<Vector3> area, IList<Item> parentChildren, BuildingDesign.Project.ProjectViewModel projectViewModel)
		{
			Item result = Helper.SetupAreaHeaderReportItem(area, parentChildren, projectViewModel);
			Helper.SetupAreaFloorPlanItem(area, result.Children, projectViewModel.Model);
			return result;
		}

		/// <summary>
		/// Finds or creates the area's header item by Id "RoomItem" and by the area node in Data.
		/// Only new items get StartAtNewPage, the collapsed state and ShowDescription from the
		/// settings. Header properties, name, template and sort index are rebuilt on every call.
		/// </summary>
		public static Item SetupAreaHeaderReportItem(ISceneNode<Vector3> area, IList<Item> parentChildren, BuildingDesign.Project.ProjectViewModel projectViewModel)
		{
			Item item = parentChildren.FirstOrDefault((Item i) => i.Id == "RoomItem" && i.Data == area);
			if (item == null)
			{
				item = new Item(projectViewModel.Model, "RoomItem", isEnabled: true, storeData: true, addToTableOfContent: true)
				{
					Data = area,
					StartAtNewPage = true,
					IsExpanded = false
				};
				BuildingDesign.Helper.SetFromSettings(item, new DynamicProperty[] { ShowDescriptionProperty });
				parentChildren.Add(item);
			}
			// The header shows every property the provider returns for the area, except the
			// position property and any property whose IsEnabled metadata is false for the area in
			// the "Report" context.
			List<IProperty> properties = projectViewModel.BaseAndHostPropertiesProvider.PropertiesOf(area).ToList();
			properties.Remove(BuildingDesign.Project.Helper.PositionProperty.Property);
			properties.Remove((IProperty editorModelProperty) => !Metadata.IsEnabled.GetValue(editorModelProperty.Metadata, area, "Report"));
			// This uses SetValue instead of the SetValueFast used elsewhere.
			item.SetValue(HeaderItemPropertiesProperty, properties.ToArray());
			item.Name = projectViewModel.Model.GetNodeText(area);
			item.DataTemplate = RoomReportTemplate;
			item.SortIndex = Item.GetIndexOfNodeItem(area, 1000);
			return item;
		}

		/// <summary>
		/// Finds the floor plan item by Id and by the area stored in ReportScene, not in Data.
		/// Layers and dimension semantics are only filled when missing. A node that is neither a
		/// room nor an area gets no semantics.
		/// </summary>
		public static Item SetupAreaFloorPlanItem(ISceneNode<Vector3> area, IList<Item> parentChildren, global::BuildingDesign.Project.Project project)
		{
			Item item = parentChildren.FirstOrDefault((Item i) => LorsaRa.Common.Collections.Helper.Value<ISceneNode<Vector3>>(i, ReportSceneProperty) == area && i.Id == "RoomFloorPlanItem");
			if (item == null)
			{
				item = new Item(project, "RoomFloorPlanItem", isEnabled: true, storeData: true, addToTableOfContent: false);
				BuildingDesign.Helper.SetFromSettings(item, new DynamicProperty[] { ViewerHeightModeProperty, ViewModeProperty });
				item.SetValueFast(ReportSceneProperty, area);
				parentChildren.Add(item);
			}
			Helper.AddVisibleLayersProperty(item, project.SceneLayers);
			// Rooms and areas take their defaults from separate settings properties, so each scope
			// keeps its own choice of dimension semantics.
			if (BuildingDesign.Project.Helper.IsRoom(area))
			{
				Helper.SetDimensionSemanticsFromApplicationSettings(project, item, Helper.RoomDimensionSemanticsProperty);
				Helper.SetDimensionSemanticsFromApplicationSettings(project, item, Helper.RoomNameDimensionSemanticsProperty);
			}
			else if (BuildingDesign.Project.Helper.IsArea(area))
			{
				Helper.SetDimensionSemanticsFromApplicationSettings(project, item, Helper.AreaDimensionSemanticsProperty);
				Helper.SetDimensionSemanticsFromApplicationSettings(project, item, Helper.AreaNameDimensionSemanticsProperty);
			}
			item.ClearValueFast(EnabledViewModeItemsProperty);
			item.Name = Resources.FloorPlan;
			// CameraView is set to Top on every call, so a floor plan always looks from above.
			item.SetValueFast(CameraViewProperty, CameraView.Top);
			item.DataTemplate = RoomViewReportTemplate;
			item.SortIndex = Helper.RoomFloorPlanSortIndex;
			return item;
		}

		/// <summary>
		/// Works like SetupAreaFloorPlanItem for a level node. In addition it builds a legend that
		/// pairs each enabled room's position text with its name, and enables only the
		/// "ViewPositions" view mode item.
		/// </summary>
		public static Item SetupLevelFloorPlanItem(ISceneNode<Vector3> level, IList<Item> parentChildren, global::BuildingDesign.Project.Project project)
		{
			Item item = parentChildren.FirstOrDefault((Item i) => LorsaRa.Common.Collections.Helper.Value<ISceneNode<Vector3>>(i, ReportSceneProperty) == level && i.Id == "LevelFloorPlanItem");
			if (item == null)
			{
				item = new Item(project, "LevelFloorPlanItem", isEnabled: true, storeData: true, addToTableOfContent: false);
				BuildingDesign.Helper.SetFromSettings(item, new DynamicProperty[] { ViewModeProperty, ViewerHeightModeProperty, ViewModeProperty });
				item.SetValueFast(ReportSceneProperty, level);
				parentChildren.Add(item);
			}
			Helper.AddVisibleLayersProperty(item, project.SceneLayers);
			if (BuildingDesign.Project.Helper.IsRoom(level))
			{
				Helper.SetDimensionSemanticsFromApplicationSettings(project, item, Helper.RoomDimensionSemanticsProperty);
				Helper.SetDimensionSemanticsFromApplicationSettings(project, item, Helper.RoomNameDimensionSemanticsProperty);
			}
			else if (BuildingDesign.Project.Helper.IsArea(level))
			{
				Helper.SetDimensionSemanticsFromApplicationSettings(project, item, Helper.AreaDimensionSemanticsProperty);
				Helper.SetDimensionSemanticsFromApplicationSettings(project, item, Helper.AreaNameDimensionSemanticsProperty);
			}
			List<PropertyValuePair> propertyValues = new List<PropertyValuePair>();
			// The rooms come from the level's semantic path. Each one must implement
			// IEnableableWritable and ISceneItem for the casts below.
			List<ISceneNode<Vector3>> rooms = BuildingDesign.Project.Helper.FindSemanticPath(level, "Room");
			for (int i = 0; i < rooms.Count; i++)
			{
				if (((IEnableableWritable)rooms[i]).IsEnabled)
				{
					propertyValues.Add(new PropertyValuePair(RoomPositionNodeViewer.View.GetCompletePositionText(rooms[i]) + ": ", ((ISceneItem)rooms[i]).Name));
				}
			}
			item.SetValueFast(EnabledViewModeItemsProperty, new string[1]
			{
				"ViewPositions"
			});
			item.SetValueFast(PropertyValuesProperty, propertyValues);
			item.Name = Resources.FloorPlan;
			item.DataTemplate = LevelFloorPlanReportTemplate;
			item.SortIndex = 140;
			return item;
		}

		/// <summary>
		/// Walks the list backwards and removes items whose scene node is disabled or no longer
		/// sits under the expected parent. The node is taken from Data, or from Item1 when Data is
		/// a node tuple; items with any other Data are kept.
		/// </summary>
		public static void RemoveDeletedOrDisabledSceneNodeItems(IList<Item> items, ISceneNode<Vector3> parentNode, int parentLevel = 1)
		{
			if (LorsaRa.Common.Collections.Helper.IsNullOrEmpty(items))
			{
				return;
			}
			// The scene is taken from the first item's project, so every item in the list is
			// expected to belong to that project.
			ISceneNode<Vector3> scene = BuildingDesign.Project.Helper.Scene(items[0].Project);
			for (int index = items.Count - 1; index >= 0; index--)
			{
				Item item = items[index];
				ISceneNode<Vector3> node = item.Data as ISceneNode<Vector3>;
				if (node == null)
				{
					node = (item.Data as Tuple<ISceneNode<Vector3>, ISceneNode<Vector3>>)?.Item1;
				}
				if (node == null)
				{
					continue;
				}
				bool remove = !((IEnableableWritable)node).IsEnabled;
				if (!remove)
				{
					if (LorsaRa.Common.TypeHelper.IsNull(parentNode))
					{
						// Without a parent node, an item is kept only while its node's root is the
						// project's scene.
						remove = !(node.Root<ISceneNode<Vector3>>() == scene);
					}
					else
					{
						ISceneNode<Vector3> ancestor = node;
						// The node itself counts as step 0. With parentLevel 1, the item is kept
						// when the node is the parent or its direct child; a grandchild reaches i
						// == parentLevel without a match and is removed. The break on a match
						// comes before that check, so a match at the last step keeps the item.
						for (int i = 0; i <= parentLevel; i++)
						{
							if (ancestor == parentNode)
							{
								break;
							}
							if (i == parentLevel)
							{
								remove = true;
							}
							ancestor = ancestor.Parent;
							if (ancestor == null)
							{
								remove = true;
								break;
							}
						}
					}
				}
				if (remove)
				{
					items.RemoveAt(index);
				}
			}
		}

		/// <summary>
		/// Finds or creates the root-level building item, matched by Id and by the building node in
		/// Data. Name, template and sort index are refreshed on every call.
		/// </summary>
		public static Item SetupBuildingItem(global::BuildingDesign.Project.Project project, ISceneNode<Vector3> building)
		{
			Item item = project.ReportSettings.Items.FirstOrDefault((Item i) => i.Id == "BuildingItem" && i.Data == building);
			if (item == null)
			{
				item = new Item(project, "BuildingItem", isEnabled: true, storeData: true, addToTableOfContent: true)
				{
					Data = building
				};
				project.ReportSettings.Items.Add(item);
			}
			item.Name = project.GetNodeText(building);
			item.DataTemplate = BuildingReportTemplate;
			item.SortIndex = Item.GetIndexOfNodeItem(building);
			return item;
		}

		/// <summary>
		/// Works like SetupBuildingItem but searches and adds in the given parent list. Geometry
		/// items therefore share the "BuildingItem" Id and the building template.
		/// </summary>
		public static Item SetupBuildingGeometryItem(global::BuildingDesign.Project.Project project, ISceneNode<Vector3> building, IList<Item> parentItems)
		{
			Item item = parentItems.FirstOrDefault((Item i) => i.Id == "BuildingItem" && i.Data == building);
			if (item == null)
			{
				item = new Item(project, "BuildingItem", isEnabled: true, storeData: true, addToTableOfContent: true)
				{
					Data = building
				};
				parentItems.Add(item);
			}
			item.Name = project.GetNodeText(building);
			item.DataTemplate = BuildingReportTemplate;
			item.SortIndex = Item.GetIndexOfNodeItem(building);
			return item;
		}

		/// <summary>
		/// The existing child is matched by Data alone, whatever its Id. The level's floor plan
		/// item is set up inside it on every call.
		/// </summary>
		public static Item EnsureLevelItem(global::BuildingDesign.Project.Project project, Item buildingItem, ISceneNode<Vector3> level)
		{
			Item item = buildingItem.Children.FirstOrDefault((Item i) => i.Data == level);
			if (item == null)
			{
				item = new Item(project, "LevelItem", isEnabled: true, storeData: true, addToTableOfContent: true)
				{
					Data = level
				};
				buildingItem.Children.Add(item);
			}
			item.Name = project.GetNodeText(level);
			item.DataTemplate = LevelReportTemplate;
			item.SortIndex = Item.GetIndexOfNodeItem(level);
			Helper.SetupLevelFloorPlanItem(level, item.Children, project);
			return item;
		}

		/// <summary>
		/// Treats the value as metres and converts it to the length quality from application
		/// settings. Anything above int.MaxValue becomes the Infinity resource text. Otherwise
		/// Convert.ToInt32 rounds half to even, so a converted 12.5 prints as 12 and 13.5 as 14.
		/// NaN, or a value below int.MinValue, makes Convert.ToInt32 throw OverflowException.
		/// </summary>
		public static string FormatDimensionText(double value)
		{
			IQuality lengthQuality = ApplicationSettings.Instance.GetValue<IQuality>(BuildingDesign.Helper.LenghtQualityProperty);
			value = LorsaRa.Common.Qualities.Helper.Convert<double>(value, LorsaRa.Common.Qualities.SI.Base.Meter, lengthQuality);
			if (value > 2147483647.0)
			{
				return global::LorsaRa.Common.Properties.Resources.Infinity;
			}
			return Convert.ToInt32(value).ToString();
		}

		/// <summary>
		/// Same conversion and limits as FormatDimensionText, with "Ø " put in front of the rounded
		/// number.
		/// </summary>
		public static string FormatDiameterDimensionText(double value)
		{
			IQuality lengthQuality = ApplicationSettings.Instance.GetValue<IQuality>(BuildingDesign.Helper.LenghtQualityProperty);
			value = LorsaRa.Common.Qualities.Helper.Convert<double>(value, LorsaRa.Common.Qualities.SI.Base.Meter, lengthQuality);
			if (value > 2147483647.0)
			{
				return global::LorsaRa.Common.Properties.Resources.Infinity;
			}
			return $"Ø {Convert.ToInt32(value)}";
		}

		/// <summary>
		/// Makes the report layout build paragraphs for this property's values through
		/// CreateItemValueParagraph, which colours limit values green or red.
		/// </summary>
		public static void InitParagraphAllocator(IProperty property)
		{
			global::LorsaRa.UI.WPF.Reports.Metadata.ParagraphAllocator[property.Metadata] = Helper.CreateItemValueParagraph;
		}

		/// <summary>
		/// Rebuilds all user scene view items from the project's view list. Each view's saved
		/// ViewerHeightMode is kept across the rebuild, and HalfPage is the default for views
		/// without one. A view whose scene node matches an item's Data is nested under that item;
		/// otherwise it goes to the root list.
		/// </summary>
		private static void AddUserSceneViews(global::BuildingDesign.Project.Project project)
		{
			ISceneNode<Vector3> parent = BuildingDesign.Project.Helper.Scene(project);
			NotifyChangeList<Item> items = project.ReportSettings.Items;
			Dictionary<UserSceneView, ViewerHeightMode> viewerHeightModes = new Dictionary<UserSceneView, ViewerHeightMode>();
			NotifyChangeList<UserSceneView> userSceneViews = BuildingDesign.Project.Helper.UserSceneViews(project);
			// The height modes are read before the items are removed, keyed by the UserSceneView
			// in Item2 of each item's tuple.
			foreach (UserSceneViewItem sceneViewItem in from i in items.SelectMany((Item item) => item.ThisAndAllChildren()).OfType<UserSceneViewItem>()
				where (object)(i.Data as Tuple<ISceneNode<Vector3>, UserSceneView>)?.Item2 != null && i.Contains(Helper.ViewerHeightModeProperty)
				select i)
			{
				viewerHeightModes[((Tuple<ISceneNode<Vector3>, UserSceneView>)sceneViewItem.Data).Item2] = sceneViewItem.Value<ViewerHeightMode>(Helper.ViewerHeightModeProperty);
			}
			items.Remove((Item i) => i.Id == "UserSceneView");
			// This flattened list is built after the root removal, and nested "UserSceneView"
			// items are then detached through ParentItem. The list also serves the parent lookup
			// below, which compares Data with the view's scene node.
			List<Item> allItems = items.SelectMany((Item i) => i.ThisAndAllChildren()).ToList();
			for (int index = allItems.Count - 1; index >= 0; index--)
			{
				Item item = allItems[index];
				if (item.Id == "UserSceneView")
				{
					item.ParentItem?.Children.Remove(item);
				}
			}
			int nextSortIndex = 0;
			foreach (UserSceneView view in userSceneViews)
			{
				UserSceneViewItem userViewItem = null;
				Item parentItem = null;
				int sortIndex = -1;
				if (view.SceneNode != null)
				{
					parentItem = allItems.FirstOrDefault((Item i) => i.Data == view.SceneNode);
					if (parentItem != null && parentItem.Children.Count > 0)
					{
						// When the parent has children, the new item sorts right after the last of
						// them: children with indices 140, 1000 and 2500 give 2501.
						sortIndex = parentItem.Children.Max((Item i) => i.SortIndex) + 1;
					}
				}
				// A view without a scene node, without a matching parent, or whose parent has no
				// children gets the large base index plus the counter. In the last case it is
				// still added under that parent.
				if (sortIndex < 0)
				{
					sortIndex = Helper.UserSceneViewsSortIndex + nextSortIndex++;
				}
				userViewItem = new UserSceneViewItem(project, view, LorsaRa.Common.TypeHelper.IsNull(parentItem));
				// Data always pairs the scene root with the view, so no later AddUserSceneViews
				// call matches a user view item as a parent through this tuple.
				userViewItem.Data = new Tuple<ISceneNode<Vector3>, UserSceneView>(parent, view);
				userViewItem.Name = view.Name;
				userViewItem.DataTemplate = UserSceneViewTemplate;
				userViewItem.SortIndex = sortIndex;
				if (!viewerHeightModes.TryGetValue(view, out ViewerHeightMode value))
				{
					value = ViewerHeightMode.HalfPage;
				}
				userViewItem.SetValueFast(ViewerHeightModeProperty, value);
				if (parentItem != null)
				{
					parentItem.Children.Add(userViewItem);
				}
				else
				{
					items.Add(userViewItem);
				}
			}
		}

		/// <summary>
		/// Sorts each level of the tree recursively using Item's own ordering. Change notifications
		/// are suppressed only during the Sort call on each list.
		/// </summary>
		private static void SortItems(NotifyChangeList<Item> items, global::BuildingDesign.Project.Project project)
		{
			using (items.SuppressChangeNotifications())
			{
				items.Sort();
			}
			for (int i = 0; i < items.Count; i++)
			{
				Helper.SortItems(items[i].Children, project);
			}
		}

		/// <summary>
		/// The chain starts with the geometry's own transformation when it has one, then appends
		/// the surface node's local transformation and the parent's global transformation, skipping
		/// nulls.
		/// </summary>
		private static ITransformation<Vector3, double> GetTransformation(IGeometryNode<Vector3> surfaceNode, ISceneNode<Vector3> parent, IGeometry<Vector3> geometry)
		{
			ITransformation<Vector3, double> transformation = null;
			if (geometry is IGeometryWithTransformation<Vector3>)
			{
				transformation = (geometry as IGeometryWithTransformation<Vector3>).Transformation;
			}
			transformation = transformation.AppendIfNotNull(surfaceNode.Transformation);
			return transformation.AppendIfNotNull(parent.GlobalTransformation);
		}

		/// <summary>
		/// Builds one-point labels for the coordinates of matching nodes along the camera's
		/// horizontal and vertical axes. The coordinates are measured from the minimum corner of
		/// the walls' extent in view space. It returns early when semantics is empty or no extent
		/// can be found. Only entries added by this call are transformed afterwards.
		/// </summary>
		public static void AddPositionDimensions1(ISceneNode<Vector3> root, ISceneNode<Vector3> transformationRoot, IList<string> semantics, ITransformation<Vector3, double> transformation, MatrixD3 cameraView, List<IDimensionData<Vector3>> dimensions, Predicate<ISceneNode<Vector3>> nodePredicate)
		{
			if (LorsaRa.Common.Collections.Helper.IsNullOrEmpty(semantics))
			{
				return;
			}
			// Normalising the three rows and zeroing the offset leaves a pure rotation, so the
			// view matrix and its inverse keep distances unchanged.
			MatrixD3 worldToView = cameraView;
			worldToView.R1 = worldToView.R1.Normalized;
			worldToView.R2 = worldToView.R2.Normalized;
			worldToView.R3 = worldToView.R3.Normalized;
			worldToView.Offset = Vector3.Zero;
			MatrixD3 viewToWorld = worldToView.Inverse;
			Vector3 minCorner = Vector3.Zero;
			Vector3 maxCorner = Vector3.Zero;
			if (!Helper.GetMinMax(transformationRoot, ref minCorner, ref maxCorner))
			{
				return;
			}
			// Coordinates are merged within a tolerance of 0.001. The hash truncates value * 1000,
			// so 1.2004 and 1.2006 both hash to 1200 and count as one coordinate.
			IEqualityComparer<double> equalityComparer = ComparisonHelper.ToEqualityComparer<double>((a, b) => DoubleHelper.Equal(a, b, 0.001), (a) => (int)(a * 1000.0));
			HashSet<double> xValues = new HashSet<double>(equalityComparer);
			HashSet<double> yValues = new HashSet<double>(equalityComparer);
			Vector3 right = Vector3.E1;
			Vector3 up = Vector3.E2;
			BoundingBox boundingBox = new BoundingBox
			{
				MinCorner = minCorner,
				MaxCorner = maxCorner
			};
			// After this transform the box's minimum corner is the view-space origin that
			// AddPositionCoordinates measures from.
			boundingBox.Transform(worldToView);
			Helper.AddPositionCoordinates(root, transformationRoot, semantics, right, up, xValues, yValues, boundingBox.MinCorner, worldToView, nodePredicate);
			// minCorner is reassigned to the view-space minimum mapped back to world space. The
			// lambdas below capture the variable and run after this line, so they use the
			// world-space value.
			minCorner = boundingBox.MinCorner;
			maxCorner = boundingBox.MaxCorner;
			viewToWorld.TransformPoint(ref minCorner);
			viewToWorld.TransformPoint(ref maxCorner);
			int count = dimensions.Count;
			// Each x coordinate becomes a label at the world-space minimum corner plus x along the
			// view's X axis, with its outgoing direction along the view's negative Y. The y
			// coordinates use the view's Y axis and point along the view's negative X.
			Helper.CreateDimensions1FromDimensionData(dimensions, xValues, delegate(double x1)
			{
				Vector3 offset = new Vector3(x1, 0.0, 0.0);
				viewToWorld.TransformVector(ref offset);
				return minCorner + offset;
			}, viewToWorld.TransformVector(Vector3.E2Negated));
			Helper.CreateDimensions1FromDimensionData(dimensions, yValues, delegate(double x1)
			{
				Vector3 offset = new Vector3(0.0, x1, 0.0);
				viewToWorld.TransformVector(ref offset);
				return minCorner + offset;
			}, viewToWorld.TransformVector(Vector3.E1Negated));
			if (transformation != null)
			{
				// Starting at count keeps dimensions that were already in the list from being
				// transformed a second time.
				for (int i = count; i < dimensions.Count; i++)
				{
					dimensions[i].Transform(transformation);
				}
			}
		}

		/// <summary>
		/// Adds a single label with the node's report text at the centre of its global bounding
		/// box, or at the origin when the node has no box. An unnamed node adds nothing; the check
		/// casts the node to ISceneItem.
		/// </summary>
		public static void GetNameDimensionsData(global::BuildingDesign.Project.Project project, ISceneNode<Vector3> sceneNode, List<IDimensionData<Vector3>> dimensionData)
		{
			if (string.IsNullOrEmpty(((ISceneItem)sceneNode).Name))
			{
				return;
			}
			Vector3 position = Vector3.Zero;
			IBoundingBox<Vector3> boundingBox = sceneNode.GlobalBoundingBox;
			if (boundingBox != null)
			{
				position = boundingBox.Position;
			}
			Dimension1Data<Vector3> nameDimension = new Dimension1Data<Vector3>();
			nameDimension.Value = project.GetNodeText(sceneNode, "Report");
			nameDimension.Tag = sceneNode;
			nameDimension.Positions.Add(new Dimension1Position<Vector3>(position, Vector3.Zero));
			dimensionData.Add(nameDimension);
		}

		/// <summary>
		/// Deletes, from every dimension at index count or later, each outgoing direction equal to
		/// planeNormal within 1e-12. Every entry in that range must be a Dimension2Data, otherwise
		/// the `as` cast yields null and the inner loop throws.
		/// </summary>
		public static void RemoveDimensions(List<IDimensionData<Vector3>> dimensions2, int count, Vector3 planeNormal)
		{
			for (int i = count; i < dimensions2.Count; i++)
			{
				Dimension2Data<Vector3> dimension = dimensions2[i] as Dimension2Data<Vector3>;
				for (int j = 0; j < dimension.Positions.Count; j++)
				{
					// The loop runs backwards so that RemoveAt does not skip the next direction.
					for (int k = dimension.Positions[j].OutgoingDirections.Count - 1; k >= 0; k--)
					{
						if (LorsaRa.Math.LinearAlgebra.Helper.VectorEqual<Vector3>(dimension.Positions[j].OutgoingDirections[k], planeNormal, 1e-12))
						{
							dimension.Positions[j].OutgoingDirections.RemoveAt(k);
						}
					}
				}
			}
		}

		/// <summary>
		/// Appends grid settings rows for a surface grid group: a blank separator pair, then
		/// height, padding and step. Groups that are not GridNodeOnSurfaceFactory add nothing.
		/// </summary>
		public static void AddSurfaceGroupData(IEvaluatedPointsGroup group, List<PropertyValuePair> result)
		{
			ValidationHelper.ValidateNonNullArgument(group, "group");
			ValidationHelper.ValidateNonNullArgument(result, "result");
			GridNodeOnSurfaceFactory factory = group as GridNodeOnSurfaceFactory;
			if (factory == null)
			{
				return;
			}
			double height = factory.Height;
			// For grids that are not in a room, whose transformation keeps the Y axis within a dot
			// product of 0.999 of up, and that have children, the reported height is replaced by
			// the Y offset of the first child measured from the factory's parent.
			if (!(factory is GridNodeOnSurfaceInRoomFactory))
			{
				SceneNode<Vector3> factoryNode = factory;
				ITransformation<Vector3, double> transformation = factoryNode.Transformation;
				if (factoryNode.Children.Count > 0 && transformation != null)
				{
					if (transformation.TransformVector(Vector3.E2).DotProduct(Vector3.E2) > 0.999)
					{
						height = LorsaRa.Math.LinearAlgebra.Helper.ToMatrixD3(LorsaRa.Modelling.Scene.Nodes.Helper.Transformation<Vector3>(factoryNode.Children[0], factoryNode.Parent)).Offset.X2;
					}
				}
			}
			object heightText = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatPropertyValue(height, GridNodeOnSurfaceFactory.HeightProperty, factory, null, true, null);
			object padding = LorsaRa.UI.WPF.PropertyDefinitions.Helper.GetPropertyValue(GridNodeOnSurfaceFactory.LeftPaddingProperty, factory, null, false, null);
			// Padding and step read "left x front" and "width x depth". When the first value is
			// null, the string starts with " x ".
			padding = padding?.ToString() + " x " + LorsaRa.UI.WPF.PropertyDefinitions.Helper.GetPropertyValue(GridNodeOnSurfaceFactory.FrontPaddingProperty, factory, null, true, null)?.ToString();
			object step = LorsaRa.UI.WPF.PropertyDefinitions.Helper.GetPropertyValue(GridNodeFactory<Vector3>.WidthStepProperty, factory, null, false, null);
			step = step?.ToString() + " x " + LorsaRa.UI.WPF.PropertyDefinitions.Helper.GetPropertyValue(GridNodeFactory<Vector3>.DepthStepProperty, factory, null, true, null)?.ToString();
			result.Add(new PropertyValuePair(null, null));
			result.Add(new PropertyValuePair(LorsaRa.Common.Properties.Resources.Height + ": ", heightText));
			result.Add(new PropertyValuePair(BuildingDesign.Properties.Resources.Group_GridNodeFactoryPadding + ": ", padding));
			result.Add(new PropertyValuePair(LorsaRa.Modelling.Properties.Resources.Group_GridNodeFactoryStepProperties + ": ", step));
		}

		/// <summary>
		/// Sets the viewer height from the page height and ViewerHeightMode. Nothing happens unless
		/// the page height is positive and the item has a ViewerHeightMode. For a page height of
		/// 1000, half page is round(500 − 85) = 415 and whole page is round(1000 − 95) = 905.
		/// </summary>
		public static void UpdateViewerHeight(DynamicProperties item, double pageHeight)
		{
			if (pageHeight <= 0.0 || item == null || !item.Contains(ViewerHeightModeProperty))
			{
				return;
			}
			int wholePageMargin = 95;
			int halfPageMargin = 85;
			ViewerHeightMode heightMode = LorsaRa.Common.Collections.Helper.Value<ViewerHeightMode>(item, ViewerHeightModeProperty);
			double halfPageHeight = System.Math.Round(pageHeight / 2.0 - halfPageMargin);
			double wholePageHeight = System.Math.Round(pageHeight - wholePageMargin);
			switch (heightMode)
			{
				case ViewerHeightMode.HalfPage:
					item.SetValue(ViewerHeightProperty, halfPageHeight);
					item.ClearValueFast(ViewerNeedsWholePageProperty);
					break;
				case ViewerHeightMode.WholePage:
					item.SetValue(ViewerHeightProperty, wholePageHeight);
					item.SetValueFast(ViewerNeedsWholePageProperty, true);
					break;
				// Auto picks whole page when page height / box half depth is below 100. With a
				// page height of 1000, a half depth above 10 chooses whole page. A null box, or a
				// half depth of 0 (which gives infinity), keeps half page.
				case ViewerHeightMode.Auto:
					{
						IBoundingBox<Vector3> boundingBox = GetBoundingBoxForEstimations(item);
						if (boundingBox != null && pageHeight / boundingBox.HalfSize.X3 < 100.0)
						{
							item.SetValue(ViewerHeightProperty, wholePageHeight);
							item.SetValueFast(ViewerNeedsWholePageProperty, true);
						}
						else
						{
							item.SetValue(ViewerHeightProperty, halfPageHeight);
							item.ClearValueFast(ViewerNeedsWholePageProperty);
						}
						break;
					}
			}
		}

		/// <summary>
		/// Resolves the view mode and then clears or fills InverseRatio. Nothing happens unless
		/// both page dimensions are positive and the item has a ViewMode.
		/// </summary>
		public static void UpdateInverseRatioFromViewMode(DynamicProperties item, double pageWidth, double pageHeight)
		{
			if (pageWidth <= 0.0 || pageHeight <= 0.0 || item == null || !item.Contains(ViewModeProperty))
			{
				return;
			}
			ViewModes viewMode = LorsaRa.Common.Collections.Helper.Value<ViewModes>(item, ViewModeProperty);
			// Auto falls back to AutoZoom for a half-page viewer, or for an automatic height that
			// fits half the page: a page height of 1000 with a viewer height of 415 ≤ 500 gives
			// AutoZoom.
			if (viewMode == ViewModes.Auto)
			{
				ViewerHeightMode heightMode = LorsaRa.Common.Collections.Helper.Value<ViewerHeightMode>(item, ViewerHeightModeProperty);
				if (heightMode == ViewerHeightMode.HalfPage)
				{
					viewMode = ViewModes.AutoZoom;
				}
				else if (heightMode == ViewerHeightMode.Auto && LorsaRa.Common.Collections.Helper.Value<double>(item, ViewerHeightProperty) <= pageHeight / 2.0)
				{
					viewMode = ViewModes.AutoZoom;
				}
			}
			switch (viewMode)
			{
				case ViewModes.AutoZoom:
					item.ClearValue(InverseRatioProperty);
					break;
				case ViewModes.UseRatio:
					// UseRatio computes a ratio only when none is stored, so a ratio the user set
					// is kept. The estimate uses the report scene's box, and 50 is used when the
					// estimate returns 0.
					if (!item.Contains(InverseRatioProperty))
					{
						IBoundingBox<Vector3> sceneBoundingBox = LorsaRa.Common.Collections.Helper.Value<ISceneNode<Vector3>>(item, ReportSceneProperty)?.BoundingBox;
						double viewerHeight = LorsaRa.Common.Collections.Helper.Value<double>(item, ViewerHeightProperty);
						double ratio = EstimateReportViewerRatio(sceneBoundingBox, pageWidth, viewerHeight);
						if (ratio <= 0.0)
						{
							ratio = 50.0;
						}
						LorsaRa.Common.Collections.Helper.SetValue<double>(item, InverseRatioProperty, ratio);
					}
					break;
				case ViewModes.Auto:
					{
						IBoundingBox<Vector3> boundingBox = GetBoundingBoxForEstimations(item);
						double viewerHeight = LorsaRa.Common.Collections.Helper.Value<double>(item, ViewerHeightProperty);
						// The viewer height is passed as the page height, so the ratio is
						// estimated for the space the viewer actually occupies.
						double ratio = EstimateReportViewerRatio(boundingBox, pageWidth, viewerHeight);
						if (ratio > 0.0)
						{
							LorsaRa.Common.Collections.Helper.SetValue<double>(item, InverseRatioProperty, ratio);
						}
						else
						{
							item.ClearValue(InverseRatioProperty);
						}
						break;
					}
			}
		}

		/// <summary>
		/// Returns the ratio of scene extent to page size in metres, using box width (X1) against
		/// page width and box depth (X3) against viewer height. The larger ratio wins. Results
		/// below 200 return 0, meaning no ratio, and results above 500 are capped at 500.
		/// </summary>
		public static double EstimateReportViewerRatio(IBoundingBox<Vector3> sceneBoundingBox, double pageWidth, double pageHeight)
		{
			if (sceneBoundingBox == null || pageWidth <= 0.0 || pageHeight <= 0.0)
			{
				return 0.0;
			}
			double widthRatio = 2.0 * sceneBoundingBox.HalfSize.X1 / (LorsaRa.Common.Helper.WPFPointToMeter * pageWidth);
			double heightRatio = 2.0 * sceneBoundingBox.HalfSize.X3 / (LorsaRa.Common.Helper.WPFPointToMeter * pageHeight);
			// The cast truncates the maximum to an int, and integer division then rounds it down
			// to a multiple of 50: 237.9 becomes 237, and 237 / 50 * 50 = 200.
			int ratio = (int)System.Math.Max(widthRatio, heightRatio) / 50 * 50;
			if (ratio < 200)
			{
				return 0.0;
			}
			if (ratio > 500)
			{
				return 500.0;
			}
			return ratio;
		}

		/// <summary>
		/// Creates the item's layer list if it is missing and adds a clone of each building-design
		/// layer not yet present, matched by Guid Id. Layers already in the list keep their
		/// visibility, so report choices survive new layers being added.
		/// </summary>
		public static void AddVisibleLayersProperty(Item areaItem, IList<ISceneNodeLayer> layers)
		{
			ValidationHelper.ValidateNonNullArgument(areaItem, "areaItem");
			ValidationHelper.ValidateNonNullArgument(layers, "layers");
			IList<ISceneNodeLayer> visibleLayers = LorsaRa.Common.Collections.Helper.Value<IList<ISceneNodeLayer>>(areaItem, VisibleLayersProperty);
			if (visibleLayers == null)
			{
				visibleLayers = new NotifyChangeList<ISceneNodeLayer>(layers.Count, true);
				areaItem.SetValueFast(VisibleLayersProperty, visibleLayers);
			}
			foreach (ISceneNodeLayer layer in layers)
			{
				if (BuildingDesign.Project.Helper.IsBuildingDesignLayer(layer) && !visibleLayers.Any((ISceneNodeLayer l) => ((IId<Guid>)l).Id == ((IId<Guid>)layer).Id))
				{
					ISceneNodeLayer layerCopy = LorsaRa.Common.Helper.CloneOrDefault<ISceneNodeLayer>(layer, null);
					// Each newly added clone is visible except the evaluated-points layer, which
					// starts hidden in report views.
					layerCopy.IsVisible = ((IId<Guid>)layer).Id != global::BuildingDesign.Project.Project.EvaluatedPointsLayerId;
					LorsaRa.Common.Collections.Helper.AddNotContained(visibleLayers, layerCopy);
				}
			}
		}

		/// <summary>
		/// The points array must hold at least two entries. The direction is taken from the first
		/// two points before sorting, and the caller's array is then sorted in place by projection
		/// onto it. For points at x = 0, 3 and 1, dimensions are added for 0 to 1 and for 1 to 3.
		/// </summary>
		public static void AddDimensions(this List<IDimensionData<Vector3>> dimensionData, Vector3[] points, Vector3 outgoingDirection, MatrixD3 toWorldTransformation)
		{
			Vector3 direction = points[1] - points[0];
			Array.Sort(points, (Vector3 a, Vector3 b) => a.DotProduct(direction).CompareTo(b.DotProduct(direction)));
			for (int i = 0; i < points.Length - 1; i++)
			{
				dimensionData.AddDimension(points[i], points[i + 1], outgoingDirection, toWorldTransformation);
			}
		}

		/// <summary>
		/// The text comes from the distance in local coordinates, before toWorldTransformation is
		/// applied, so any scaling in that transformation does not change the label.
		/// </summary>
		public static void AddDimension(this List<IDimensionData<Vector3>> dimensionData, Vector3 pointA, Vector3 pointB, Vector3 outgoingDirection, MatrixD3 toWorldTransformation)
		{
			Dimension2Data<Vector3> dimension = new Dimension2Data<Vector3>();
			dimension.Value = FormatDimensionText(pointA.Distance(pointB));
			dimension.Positions.Add(new Dimension2Position<Vector3>(toWorldTransformation.TransformPoint(pointA), toWorldTransformation.TransformPoint(pointB), toWorldTransformation.TransformVector(outgoingDirection)));
			dimensionData.Add(dimension);
		}

		/// <summary>
		/// Maps the enum to a view matrix built from two axis vectors. Top uses −E2 with −E3, and
		/// Bottom uses E2 with E3. Any value not listed returns the identity matrix.
		/// </summary>
		public static MatrixD3 CreateCameraView(CameraView view)
		{
			MatrixD3 viewMatrix = MatrixD3.Identity;
			switch (view)
			{
				case CameraView.Front:
					viewMatrix = ProjectionCameraNode.CreateViewMatrix(Vector3.E3Negated, Vector3.E2);
					break;
				case CameraView.Back:
					viewMatrix = ProjectionCameraNode.CreateViewMatrix(Vector3.E3, Vector3.E2);
					break;
				case CameraView.Left:
					viewMatrix = ProjectionCameraNode.CreateViewMatrix(Vector3.E1, Vector3.E2);
					break;
				case CameraView.Right:
					viewMatrix = ProjectionCameraNode.CreateViewMatrix(Vector3.E1Negated, Vector3.E2);
					break;
				case CameraView.Top:
					viewMatrix = ProjectionCameraNode.CreateViewMatrix(Vector3.E2Negated, Vector3.E3Negated);
					break;
				case CameraView.Bottom:
					viewMatrix = ProjectionCameraNode.CreateViewMatrix(Vector3.E2, Vector3.E3);
					break;
			}
			return viewMatrix;
		}

		/// <summary>
		/// From the end of the list down to startIndex, moves each two-point position whose
		/// endpoints share the same X2 within 0.001 into a new OpeningDimensionData. The new entry
		/// copies the dimension's value and tag, takes bottomValue, and is appended to the list.
		/// </summary>
		public static void GenerateOpeningDimensionDataFromHorizontalDimensions(List<IDimensionData<Vector3>> dimensionData, int startIndex, string bottomValue)
		{
			ValidationHelper.ValidateNonNullArgument(dimensionData, "dimensionData");
			ValidationHelper.ValidateArgument(startIndex, 0, ComparisonOperators.GreaterThanOrEqual, "startIndex");
			// The upper bound is read once, before any entry is appended, so appended opening
			// entries are never revisited. The original dimension stays in the list even when all
			// its positions are moved out.
			for (int i = dimensionData.Count - 1; i >= startIndex; i--)
			{
				if (dimensionData[i] is OpeningDimensionData)
				{
					continue;
				}
				Dimension2Data<Vector3> dimension = dimensionData[i] as Dimension2Data<Vector3>;
				if (dimension == null)
				{
					continue;
				}
				OpeningDimensionData openingDimension = null;
				for (int j = dimension.Positions.Count - 1; j >= 0; j--)
				{
					if (System.Math.Abs(dimension.Positions[j].PointA.X2 - dimension.Positions[j].PointB.X2) < 0.001)
					{
						if (openingDimension == null)
						{
							openingDimension = new OpeningDimensionData
							{
								Value = dimension.Value,
								Tag = dimension.Tag,
								BottomValue = bottomValue
							};
						}
						openingDimension.Positions.Add(dimension.Positions[j]);
						dimension.Positions.RemoveAt(j);
					}
				}
				if (openingDimension != null)
				{
					dimensionData.Add(openingDimension);
				}
			}
		}

		/// <summary>
		/// Grows a box from each direct wall child using that wall's own transformation, and falls
		/// back to the root's bounding box when no wall contributed. Returns false only when there
		/// are no walls and the root has no box.
		/// </summary>
		private static bool GetMinMax(ISceneNode<Vector3> root, ref Vector3 minCorner, ref Vector3 maxCorner)
		{
			Vector3 min = Vector3.NaN;
			Vector3 max = Vector3.NaN;
			foreach (ISceneNode<Vector3> wall in BuildingDesign.Project.Helper.FindDirectSemanticChildren(root, BuildingDesign.Project.Helper.WallsSemantics))
			{
				wall.GrowBoundingBoxByThisNode(ref min, ref max, wall.Transformation);
			}
			if (!min.IsNaN())
			{
				minCorner = min;
				maxCorner = max;
			}
			else
			{
				IBoundingBox<Vector3> boundingBox = root.BoundingBox;
				if (boundingBox == null)
				{
					return false;
				}
				minCorner = boundingBox.MinCorner;
				maxCorner = boundingBox.MaxCorner;
			}
			return true;
		}

		/// <summary>
		/// Collects coordinates relative to origin, measured along right and up after the
		/// worldToView transform, for enabled, visible nodes whose semantic is in the list and that
		/// pass the predicate.
		/// </summary>
		private static void AddPositionCoordinates(ISceneNode<Vector3> root, ISceneNode<Vector3> transformationRoot, IList<string> semantics, Vector3 right, Vector3 up, HashSet<double> xValues, HashSet<double> yValues, Vector3 origin, ITransformation<Vector3, double> worldToView, Predicate<ISceneNode<Vector3>> nodePredicate)
		{
			foreach (ISceneNode<Vector3> node in root.ThisAndAllChildren())
			{
				string semantic = BuildingDesign.Project.Helper.Semantic(node);
				if (!node.IsEnabledInStructure || !node.IsVisibleInStructure || !semantics.Contains(semantic) || (nodePredicate != null && !nodePredicate(node)))
				{
					continue;
				}
				// Walls add no coordinates even when listed; they only shape the extent through
				// GetMinMax.
				if (semantic == "Wall")
				{
					continue;
				}
				// Objects and openings add both bounding-box corners, moved from the parent's
				// space into transformationRoot space, so each contributes two x values and two y
				// values.
				if (semantic == "Object" || semantic == "Opening")
				{
					IBoundingBox<Vector3> boundingBox = node.BoundingBox;
					if (boundingBox == null)
					{
						continue;
					}
					ITransformation<Vector3, double> transformation = LorsaRa.Modelling.Scene.Nodes.Helper.Transformation<Vector3>(node.Parent, transformationRoot);
					if (transformation != null)
					{
						boundingBox = LorsaRa.Math.LinearAlgebra.Geometry.Helper.TransformClone<IBoundingBox<Vector3>, Vector3>(boundingBox, transformation);
					}
					Vector3 minCorner = boundingBox.MinCorner;
					Vector3 maxCorner = boundingBox.MaxCorner;
					if (worldToView != null)
					{
						worldToView.TransformPoint(ref minCorner);
						worldToView.TransformPoint(ref maxCorner);
					}
					Vector3 minOffset = minCorner - origin;
					Vector3 maxOffset = maxCorner - origin;
					xValues.Add(minOffset.DotProduct(right));
					xValues.Add(maxOffset.DotProduct(right));
					yValues.Add(minOffset.DotProduct(up));
					yValues.Add(maxOffset.DotProduct(up));
					continue;
				}
				// Other semantics add the single point at the node's local origin, expressed in
				// transformationRoot space.
				ITransformation<Vector3, double> nodeTransformation = LorsaRa.Modelling.Scene.Nodes.Helper.Transformation<Vector3>(node, transformationRoot);
				Vector3 position = Vector3.Zero;
				if (nodeTransformation != null)
				{
					nodeTransformation.TransformPoint(ref position);
				}
				if (worldToView != null)
				{
					worldToView.TransformPoint(ref position);
				}
				Vector3 offset = position - origin;
				xValues.Add(offset.DotProduct(right));
				yValues.Add(offset.DotProduct(up));
			}
		}

		/// <summary>
		/// Adds one label per value in ascending order. The text formats the value as metres, and
		/// the position comes from vectorAllocator.
		/// </summary>
		private static void CreateDimensions1FromDimensionData(List<IDimensionData<Vector3>> dimensions, HashSet<double> values, Func<double, Vector3> vectorAllocator, Vector3 outgoingDirection)
		{
			foreach (double item in from x in values
			orderby x
			select x)
			{
				Dimension1Data<Vector3> dimension1Data = new Dimension1Data<Vector3>();
				dimension1Data.Value = Helper.FormatDimensionText(item);
				dimension1Data.Positions.Add(new Dimension1Position<Vector3>(vectorAllocator(item), outgoingDirection));
				dimensions.Add(dimension1Data);
			}
		}

		/// <summary>
		/// Returns the report scene's box when SurfaceNodeViewMode is Auto, or when
		/// ShouldZoomToGroup returns false. Otherwise it returns the grid factory's surface node
		/// box, or null when there is no factory or surface node.
		/// </summary>
		private static IBoundingBox<Vector3> GetBoundingBoxForEstimations(DynamicProperties item)
		{
			ISceneNode<Vector3> sceneNode = item.Value<ISceneNode<Vector3>>(Helper.ReportSceneProperty);
			if (item.Value<SurfaceNodeViewModes>(Helper.SurfaceNodeViewModeProperty) == SurfaceNodeViewModes.Auto)
			{
				if (sceneNode == null)
				{
					return null;
				}
				return sceneNode.BoundingBox;
			}
			GridNodeOnSurfaceFactory gridNodeOnSurfaceFactory = item.Value<ISceneNode<Vector3>>(Helper.ReportSurfaceNodeProperty) as GridNodeOnSurfaceFactory;
			if (EvaluatedPointsGroupViewerContainer.ShouldZoomToGroup(gridNodeOnSurfaceFactory, sceneNode as global::BuildingDesign.Room.Room))
			{
				if (gridNodeOnSurfaceFactory == null)
				{
					return null;
				}
				IGeometryNode<Vector3> surfaceNode = gridNodeOnSurfaceFactory.SurfaceNode;
				return surfaceNode?.BoundingBox;
			}
			if (sceneNode == null)
			{
				return null;
			}
			return sceneNode.BoundingBox;
		}

		/// <summary>
		/// The rectangle is centred by translating to center before the given transformation.
		/// </summary>
		private static void AddDimensionsData(Size2 halfSize, Vector3 center, ITransformation<Vector3, double> transformation, List<IDimensionData<Vector3>> dimensions, object tag)
		{
			transformation = ((MatrixD3)MatrixD3.Translation(center)).AppendIfNotNull(transformation);
			dimensions.Add(LorsaRa.Modelling.Dimensions.D3.Helper.RectangleDimensionsData(halfSize, FormatDimensionText, transformation, tag));
		}

		/// <summary>
		/// Fills the property only when the item has no value, so per-item choices are kept. The
		/// application-settings list is copied and names unknown to the project's semantic names
		/// are removed. A null setting gives an empty list.
		/// </summary>
		private static void SetDimensionSemanticsFromApplicationSettings(global::BuildingDesign.Project.Project project, Item areaItem, DynamicProperty property)
		{
			if (areaItem.Contains(property))
			{
				return;
			}
			List<string> semantics = new List<string>(3);
			IList<string> value = ApplicationSettings.Instance.GetValue<IList<string>>(property);
			if (value != null)
			{
				semantics.AddRange(value);
			}
			for (int index = semantics.Count - 1; index >= 0; index--)
			{
				if (!project.SemanticNames.ContainsKey(semantics[index]))
				{
					semantics.RemoveAt(index);
				}
			}
			areaItem.SetValueFast(property, new NotifyChangeList<string>(semantics, false));
		}

		/// <summary>
		/// A value with a limit is written green when IsValid is true and red otherwise. Any other
		/// non-null value is written in gray, and null returns no paragraph.
		/// </summary>
		private static Paragraph CreateItemValueParagraph(object value)
		{
			if (value is global::BuildingDesign.Computations.Summary.ItemValueWithLimit)
			{
				global::BuildingDesign.Computations.Summary.ItemValueWithLimit itemValueWithLimit = value as global::BuildingDesign.Computations.Summary.ItemValueWithLimit;
				Paragraph paragraph = new Paragraph(new Run(itemValueWithLimit.ToString()));
				((TextElement)paragraph).Foreground = (itemValueWithLimit.IsValid ? global::BuildingDesign.Helper.BuildingDesignGreen : global::BuildingDesign.Helper.BuildingDesignRed);
				return paragraph;
			}
			if (value != null)
			{
				Run inline = new Run(value.ToString());
				((TextElement)inline).Foreground = global::BuildingDesign.Helper.BuildingDesignGray;
				return new Paragraph(inline);
			}
			return null;
		}

		/// <summary>
		/// Needs at least one property. The first column takes 0.3 of the star width and the rest
		/// share 0.7 equally: with five properties, each of the other four gets 0.175.
		/// </summary>
		private static void SetComputationOverviewPropertyWidths(IList<IProperty> properties)
		{
			double firstColumnWidth = 0.3;
			global::LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[properties[0].Metadata] = new GridLength(firstColumnWidth, GridUnitType.Star);
			double otherColumnWidth = (1.0 - firstColumnWidth) / (double)(properties.Count - 1);
			for (int i = 1; i < properties.Count; i++)
			{
				global::LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[properties[i].Metadata] = new GridLength(otherColumnWidth, GridUnitType.Star);
			}
		}
	}
}
