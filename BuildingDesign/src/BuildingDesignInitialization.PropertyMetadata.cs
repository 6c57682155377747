/*
 * Configures how properties look and behave in the property editors, the wizards, the report and
 * the table editor by writing per-property metadata at startup. Each step takes a property's
 * metadata object and attaches a value such as a group, a display name, an enabled or read-only
 * flag, a number format, a validation rule, a converter or a step size. Some writes apply to the
 * property everywhere. Others pass an owning type or a context string such as "Report" or
 * "LoginDialog" as extra arguments. Later parts depend on earlier ones: the provider properties
 * copy Company and User metadata only after those have been adjusted.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Properties;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WPF;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Data;
using LorsaRa.Data.Project;
using LorsaRa.Lighting.Materials;
using LorsaRa.Lighting.Scene.Nodes;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using LorsaRa.Products.Electrical;
using BuildingDesign.CAD;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using BuildingDesign.PropertyProviders;
using BuildingDesign.Report;
using BuildingDesign.Room;
using Microsoft.Extensions.DependencyInjection;
using LorsaRa.Common.Factories;
using static LorsaRa.UI.WPF.PropertyDefinitions.Metadata;
using Metadata = LorsaRa.Common.Metadata;
using WpfMetadata = LorsaRa.Common.WPF.Metadata;
using Products = LorsaRa.Products;
using Electrical = LorsaRa.Products.Electrical;
using MV = LorsaRa.Math.MVVM;
using PD = LorsaRa.Common.PropertyDefinitions;

namespace BuildingDesign;

public partial class BuildingDesignInitialization : AppInitialization<BuildingDesignInitialization>, INotifyPropertyChanged
{
    /// <summary>
    /// Runs as one straight sequence of metadata writes with no branching. Where two writes target
    /// the same key, the later one is what remains, so moving a block can change the outcome.
    /// </summary>
    private void InitProperties()
    {
        #region Property Groups

        // Resource keys for the three editor groups that properties are assigned to further down;
        // "settings" is used only for the grid height.
        var generals = new ResourceValue<string>("Group_General");
        var technical = new ResourceValue<string>("Group_Technical");
        var settings = new ResourceValue<string>("Group_Settings");

        #endregion // Property Groups

        #region Property Overrides

        // The registration numbers stay visible but cannot be edited in the project properties
        // control and, below, in the new-project wizard. The null type argument means the write is
        // narrowed by context name only.
        Metadata.IsEnabled.SetValue(Company.VATRegistrationNumberProperty.Metadata, false, null, "ProjectPropertiesControl");
        Metadata.IsEnabled.SetValue(Company.CompanyRegistrationNumberProperty.Metadata, false, null, "ProjectPropertiesControl");

        Metadata.IsEnabled.SetValue(Company.VATRegistrationNumberProperty.Metadata, false, null, "NewProjectWizardPropertiesControl");
        Metadata.IsEnabled.SetValue(Company.CompanyRegistrationNumberProperty.Metadata, false, null, "NewProjectWizardPropertiesControl");

        // The logo is turned off only in the login dialog and the invoice properties; other
        // editors keep the default.
        Metadata.IsEnabled.SetValue(Helper.LogoProperty.Metadata, false, null, "LoginDialog");
        Metadata.IsEnabled.SetValue(Helper.LogoProperty.Metadata, false, null, "InvoicePropertiesControl");

        // Relabels the generic supplier and customer fields with the "Maker" and "Investor"
        // resource strings. The next two lines disable both fields with no type or context, so the
        // setting applies wherever these properties appear.
        Metadata.Name.SetValue(LorsaRa.Data.Project.Project.SupplierProperty.Metadata, new ResourceValue<string>("Maker"));
        Metadata.Name.SetValue(LorsaRa.Data.Project.Project.CustomerProperty.Metadata, new ResourceValue<string>("Investor"));

        Metadata.IsEnabled[LorsaRa.Data.Project.Project.CustomerProperty.Metadata] = false;
        Metadata.IsEnabled[LorsaRa.Data.Project.Project.SupplierProperty.Metadata] = false;

        #endregion

        #region Report

        // Unwraps multi-culture strings for the report. For example, a project name held as an
        // IMultiCulture<string> yields its Invariant text, while a plain string or any other value
        // passes through unchanged.
        var invariantConverter = new DelegateConverter(v => v is IMultiCulture<string> multiCulture ? multiCulture.Invariant : v);


        // Dates print with the standard short-date pattern "d", and only in the report context.
        Metadata.NumberFormat.SetValue(LorsaRa.Data.Project.Project.DateProperty.Metadata, "d", null, "Report");

        ToTextConverter.SetValue(LorsaRa.Data.Project.Project.NameProperty.Metadata, invariantConverter, null, "Report");
        ToTextConverter.SetValue(LorsaRa.Data.Project.Project.DescriptionProperty.Metadata, invariantConverter, null, "Report");

        // The address gets the report helper's converter only under "Report"; editors keep their
        // own presentation.
        WpfMetadata.ValueConverter.SetValue(Company.AddressProperty.Metadata, Report.Helper.AddressConverter, null, "Report");

        // Removes raw point lists, material and mesh-step settings, the logo and plugin lists from
        // report output. These values either do not read well as text or are internal.
        DisablePropertyInReport(PolylineBase<Vector3>.PointsProperty.Metadata);
        DisablePropertyInReport(EvaluatedPointsGroups.Helper.PointsProperty.Metadata);
        DisablePropertyInReport(EvaluatedPointsGroups.Helper.ObservedValueMaterialProperty.Metadata);
        DisablePropertyInReport(Computations.Helper.ComputeComputationMeshStepProperty.Metadata);
        DisablePropertyInReport(Helper.LogoProperty.Metadata);
        DisablePropertyInReport(Project.Helper.ActivePluginsProperty.Metadata);

        // Delivery address and registration numbers are hidden here before the Property Providers
        // block copies User and Company metadata, so the copies are made after this setting
        // exists.
        DisablePropertyInReport(User.UseDeliveryAddressProperty.Metadata);
        DisablePropertyInReport(User.DeliveryAddressProperty.Metadata);
        DisablePropertyInReport(Company.VATRegistrationNumberProperty.Metadata);
        DisablePropertyInReport(Company.CompanyRegistrationNumberProperty.Metadata);

        DisablePropertyInReport(SceneItem.NameProperty.Metadata);
        DisablePropertyInReport(SceneItem.DescriptionProperty.Metadata);
        DisablePropertyInReport(ExtrudedGeometry.BaseProperty.Metadata);
        DisablePropertyInReport(SceneNodeFactory.TemplateProperty.Metadata);

        // The generic form passes an item type, so the surface-grid settings are excluded only for
        // the listed evaluated-points group types and not for every owner of these properties.
        DisablePropertyInReport<GridEvaluatedPointsGroupInRoom>(GridNodeOnSurfaceFactory.SurfaceNodeNameProperty.Metadata);
        DisablePropertyInReport<GridEvaluatedPointsGroupInRoom>(GridNodeOnSurfaceFactory.SurfaceOriginProperty.Metadata);
        DisablePropertyInReport<GridEvaluatedPointsGroupInRoom>(GridNodeOnSurfaceFactory.ChildrenCountProperty.Metadata);
        DisablePropertyInReport<GridEvaluatedPointsGroupOnSurface>(GridNodeOnSurfaceFactory.ChildrenCountProperty.Metadata);

        DisablePropertyInReport(EvaluatedPointsGroups.Helper.ObservedValueProperty.Metadata);
        // A room's transformation is left out of the report. Other scene nodes are not affected by
        // this call.
        DisablePropertyInReport<Room.Room>(SceneNode.TransformationProperty.Metadata);

        DisablePropertyInReport(Computations.Helper.ComputationModeProperty.Property.Metadata);
        // Memo fields and the list of CAD files used are kept out of the project's report section.
        // That includes the private memo.
        DisablePropertyInReport<Project.Project>(Project.Project.UsedCADFilesProperty.Metadata);
        DisablePropertyInReport<Project.Project>(LorsaRa.Data.Project.Project.MemoProperty.Metadata);
        DisablePropertyInReport<Project.Project>(Project.Project.PrivateMemoProperty.Metadata);

        DisablePropertyInReport(Helper.CADPositionProperty.Metadata);
        DisablePropertyInReport(Helper.CADRotationProperty.Metadata);

        // Clears the group for these two properties under "Report", so the report does not show
        // them under a group heading.
        Metadata.Group.SetValue(GridNodeOnSurfaceFactory.SurfaceOriginProperty.Metadata, null, null, "Report");
        Metadata.Group.SetValue(GridNodeOnSurfaceFactory.SurfaceNodeNameProperty.Metadata, null, null, "Report");


        #endregion // Report

        #region String Validation

        // A name cannot be committed as an empty string in WPF editors bound to this metadata.
        WpfMetadata.ValidationRule[NameDescription.NameProperty.Metadata] = StringValidationRule.NonEmptyStringValidation;

        #endregion

        #region Proxy

        // Each property below is switched off for the multi-item proxy, the object used when
        // several items are edited together. Transformations, grid counts, steps and surface
        // paddings are set per item.
        MultiItemProxy.IsEnabledForMultiItemProxy[SceneNode.TransformationProperty.Metadata] = false;
        MultiItemProxy.IsEnabledForMultiItemProxy[GridNodeFactory.DepthCountProperty.Metadata] = false;
        MultiItemProxy.IsEnabledForMultiItemProxy[GridNodeFactory.WidthCountProperty.Metadata] = false;
        MultiItemProxy.IsEnabledForMultiItemProxy[GridNodeFactory.DepthStepProperty.Metadata] = false;
        MultiItemProxy.IsEnabledForMultiItemProxy[GridNodeFactory.WidthStepProperty.Metadata] = false;
        MultiItemProxy.IsEnabledForMultiItemProxy[GridNodeOnSurfaceFactory.LeftPaddingProperty.Metadata] = false;
        MultiItemProxy.IsEnabledForMultiItemProxy[GridNodeOnSurfaceFactory.FrontPaddingProperty.Metadata] = false;
        MultiItemProxy.IsEnabledForMultiItemProxy[GridNodeOnSurfaceFactory.SurfaceNodeNameProperty.Metadata] = false;
        MultiItemProxy.IsEnabledForMultiItemProxy[GridNodeOnSurfaceFactory.SurfaceNodeProperty.Metadata] = false;
        MultiItemProxy.IsEnabledForMultiItemProxy[GridNodeOnSurfaceFactory.SurfaceOriginProperty.Metadata] = false;
        MultiItemProxy.IsEnabledForMultiItemProxy[GridNodeOnSurfaceFactory.ChildrenCountProperty.Metadata] = false;
        MultiItemProxy.IsEnabledForMultiItemProxy[GridNodeFactory.WidthStepProperty.Metadata] = false;




        #endregion // Proxy

        #region General Properties

        // One direction doubles a size and the other halves it, so the pair round-trips. A stored
        // 1.5 × 0.5 appears as 3 × 1, and entering 3 × 1 stores 1.5 × 0.5 again. The
        // three-dimensional converter does the same for each axis.
        var size2Converter = new DelegateConverter(v => (Size2)v * 2, v => (Size2)v / 2);
        var size3Converter = new DelegateConverter(v => (Size3)v * 2, v => (Size3)v / 2);


        WpfMetadata.ValueConverter[Rectangle<Vector2>.SizeProperty.Metadata] = size2Converter;
        // The 3D rectangle and ellipse also use the two-dimensional converter, because their size
        // is cast to Size2.
        WpfMetadata.ValueConverter[Rectangle<Vector3>.SizeProperty.Metadata] = size2Converter;

        WpfMetadata.ValueConverter[Ellipse<Vector2>.SizeProperty.Metadata] = size2Converter;
        WpfMetadata.ValueConverter[Ellipse<Vector3>.SizeProperty.Metadata] = size2Converter;

        WpfMetadata.ValueConverter[Cuboid.SizeProperty.Metadata] = size3Converter;
        WpfMetadata.ValueConverter[Ellipsoid.SizeProperty.Metadata] = size3Converter;

        // Producer goes to the General group, and power and IP code to Technical. The group
        // objects are the resource values created at the top of the method.
        Metadata.Group.SetValue(Products.Helper.ProducerProperty.Metadata, generals);
        Metadata.Group.SetValue(Products.Helper.InputPowerProperty.Metadata, technical);
        Metadata.Group.SetValue(Products.Helper.IPCodeProperty.Metadata, technical);

        // Clears the power format here; the Overrides block later writes "F1" to the same key, and
        // that later write is the one left in place.
        Metadata.NumberFormat[Products.Helper.InputPowerProperty.Metadata] = null;

        // Catalog data such as producer, groups and memo is disabled, and the next block marks
        // groups and producer read-only as well.
        Metadata.IsEnabled[Products.Helper.ProducerProperty.Metadata] = false;
        Metadata.IsEnabled[Products.Helper.GroupsProperty.Metadata] = false;
        Metadata.IsEnabled[Products.Helper.MemoProperty.Metadata] = false;

        Metadata.IsEnabled[ItemWithNameDescription.DescriptionProperty.Metadata] = false;
        Metadata.IsEnabled[LorsaRa.Data.Item.IdProperty.Metadata] = false;

        Metadata.IsEnabled[LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty.Metadata] = false;
        // Set through SetValue without a type or context, which matches the indexer writes around
        // it in scope.
        Metadata.IsEnabled.SetValue(Project.Helper.SceneProperty.Metadata, false);

        Metadata.IsReadOnly[Products.Helper.GroupsProperty.Metadata] = true;
        Metadata.IsReadOnly[Products.Helper.ProducerProperty.Metadata] = true;

        Metadata.Name.SetValue(ExtrudedGeometry.BaseProperty.Metadata, new ResourceValue<string>("ExtrudedGeometryVector_BaseProperty_Name"));

        // Name and type are read-only only when the owner is a Luminaire or a Lamp. Other items
        // that share these properties stay editable.
        Metadata.IsReadOnly.SetValue(ItemWithNameDescription.NameProperty.Metadata, true, typeof(Luminaire));
        Metadata.IsReadOnly.SetValue(Products.Product.TypeProperty.Metadata, true, typeof(Luminaire));

        Metadata.IsReadOnly.SetValue(ItemWithNameDescription.NameProperty.Metadata, true, typeof(Lamp));
        Metadata.IsReadOnly.SetValue(Products.Product.TypeProperty.Metadata, true, typeof(Lamp));

        // Written without a type, so the luminous characteristic is read-only for every owner.
        Metadata.IsReadOnly.SetValue(Luminaire.LuminousCharacteristicProperty.Metadata, true);

        Metadata.IsEnabled[SceneNode.IsEnabledProperty.Metadata] = false;
        Metadata.IsEnabled[SceneNode.LayerProperty.Metadata] = false;
        Metadata.IsEnabled[Project.Helper.SemanticProperty.Metadata] = false;
        Metadata.IsEnabled[Line.TypeProperty.Metadata] = false;
        Metadata.IsEnabled[SceneNode.IsGeneratedProperty.Metadata] = false;

        // Only stairs evaluated-points groups lose their editable transformation. Rooms and other
        // nodes keep it, apart from the contexts set further down.
        Metadata.IsEnabled.SetValue(SceneNode.TransformationProperty.Metadata, false, typeof(StairsEvaluatedPointsGroup)); 

        Metadata.Group.SetValue(SceneItem.NameProperty.Metadata, generals);
        Metadata.Group.SetValue(SceneItem.DescriptionProperty.Metadata, generals);
        Metadata.Group.SetValue(SceneNode.TransformationProperty.Metadata, generals);

        #region Suggestion

        // Name suggestions are capped at three entries. The factory comes from the service
        // provider, and GetService returns null when no factory is registered.
        Metadata.SuggestionsLimit[SceneItem.NameProperty.Metadata] = 3;
        Metadata.SuggestionsServiceFactory[SceneItem.NameProperty.Metadata] = base.ServiceProvider.GetService<IPropertyValueSuggestionsServiceFactory>();
        EnableSuggestions[SceneItem.NameProperty.Metadata] = true;

        #endregion

        Metadata.IsEnabled[GeometryWithTransformation.TransformationProperty.Metadata] = false;
        #region GeometryAndMaterialProperties disables

        // Applies the same disabling helper to each geometry type the editors can show. The
        // interface IGeometry<Vector3> covers geometries not listed by concrete type.
        DisableGeometryAndMaterialProperties<Rectangle>();
        DisableGeometryAndMaterialProperties<Ellipse>();
        DisableGeometryAndMaterialProperties<Line>();
        DisableGeometryAndMaterialProperties<Cuboid>();
        DisableGeometryAndMaterialProperties<Ellipsoid>();
        DisableGeometryAndMaterialProperties<ExtrudedGeometryVector>();
        DisableGeometryAndMaterialProperties<ExtrudedGeometryPoint>();
        DisableGeometryAndMaterialProperties<Triangle>();
        DisableGeometryAndMaterialProperties<Polygon>();
        DisableGeometryAndMaterialProperties<Polyline>();
        DisableGeometryAndMaterialProperties<Cylinder>();
        DisableGeometryAndMaterialProperties<Rectangle>();
        DisableGeometryAndMaterialProperties<PolylineMesh>();
        DisableGeometryAndMaterialProperties<PolygonMesh>();
        DisableGeometryAndMaterialProperties<TriangleMesh>();
        DisableGeometryAndMaterialProperties<IGeometry<Vector3>>();
        DisableGeometryAndMaterialProperties<HeightMap>();
        DisableGeometryAndMaterialProperties<IGeometry<Vector3>>();

        #endregion


        Metadata.IsEnabled[SceneNodeFactory.TemplateProperty.Metadata] = false;

        // Paddings are tagged as lengths in meters, so they display with that quality's unit
        // handling.
        Metadata.Quality[GridNodeOnSurfaceFactory.FrontPaddingProperty.Metadata] = SI.Base.Meter;
        Metadata.Quality[GridNodeOnSurfaceFactory.LeftPaddingProperty.Metadata] = SI.Base.Meter;

        // Optical and render-mode details of materials are not editable; reflectance stays enabled
        // and gets its own step and validation further down.
        Metadata.IsEnabled[IlluminationMaterial.RefractiveIndexProperty.Metadata] = false;
        Metadata.IsEnabled[IlluminationMaterial.ShininessProperty.Metadata] = false;
        Metadata.IsEnabled[SurfaceMaterial.ModeProperty.Metadata] = false;
        Metadata.IsEnabled[SurfaceMaterial.WireProperty.Metadata] = false;

        // A node's transformation is fixed while the room, area and evaluated-points wizards run,
        // but stays editable outside these contexts.
        Metadata.IsEnabled.SetValue(SceneNode.TransformationProperty.Metadata, false, null, "NewRoomWizard");
        Metadata.IsEnabled.SetValue(SceneNode.TransformationProperty.Metadata, false, null, "NewAreaWizard");
        Metadata.IsEnabled.SetValue(SceneNode.TransformationProperty.Metadata, false, null, "EvaluatedPointsGroupsWizard");

        #region Size, VectorRepresentation

        // "F1" gives one decimal place, so 2.47 shows as "2.5" and 3 shows as "3.0". It is applied
        // to each vector and size component.
        Metadata.NumberFormat[MV.Vector3ViewModel.X1IProperty.Metadata] = "F1";
        Metadata.NumberFormat[MV.Vector3ViewModel.X2IProperty.Metadata] = "F1";
        Metadata.NumberFormat[MV.Vector3ViewModel.X3IProperty.Metadata] = "F1";

        Metadata.NumberFormat[MV.Size3ViewModel.WidthIProperty.Metadata] = "F1";
        Metadata.NumberFormat[MV.Size3ViewModel.HeightIProperty.Metadata] = "F1";
        Metadata.NumberFormat[MV.Size3ViewModel.DepthIProperty.Metadata] = "F1";

        Metadata.NumberFormat[MV.Size2ViewModel.WidthIProperty.Metadata] = "F1";
        Metadata.NumberFormat[MV.Size2ViewModel.HeightIProperty.Metadata] = "F1";

        // Renames size axes to match building terms. Width reads as Length, a 2D height reads as
        // Width, and the 3D depth reads as Width. Product dimensions below use the same
        // convention.
        Metadata.Name[MV.Size2ViewModel.WidthIProperty.Metadata] = Resources.Length;
        Metadata.Name[MV.Size2ViewModel.HeightIProperty.Metadata] = Resources.Width;
        Metadata.Name[MV.Size3ViewModel.WidthIProperty.Metadata] = Resources.Length;
        Metadata.Name[MV.Size3ViewModel.HeightIProperty.Metadata] = Resources.Height;
        Metadata.Name[MV.Size3ViewModel.DepthIProperty.Metadata] = Resources.Width;

        Metadata.Name.SetValue(Products.Helper.WidthProperty.Metadata, new ResourceValue<string>("Length"), null);
        Metadata.Name.SetValue(Products.Helper.DepthProperty.Metadata, new ResourceValue<string>("Width"), null);

        Metadata.Name.SetValue(Electrical.Helper.LuminousWidthProperty.Metadata, new ResourceValue<string>("LuminousLength"), null);
        Metadata.Name.SetValue(Electrical.Helper.LuminousDepthProperty.Metadata, new ResourceValue<string>("LuminousWidth"), null);

        #endregion

        #region ExtrudedGeometry.BaseProperty.Metadata

        // The extrusion height is a length in meters. It is validated as greater than zero in the
        // Validation Rules block.
        Metadata.Quality[ExtrudedGeometryVector.HeightProperty.Metadata] = SI.Base.Meter;

        #endregion

        // Both the 2D and the 3D surface material show their fill as "Color".
        Metadata.Name.SetValue(SurfaceMaterial<Vector2>.FillProperty.Metadata, new ResourceValue<string>("Color"), null);
        Metadata.Name.SetValue(SurfaceMaterial.FillProperty.Metadata, new ResourceValue<string>("Color"), null);

        #region Number, Quality
        // Grid steps and paddings display with one decimal; the two steps are also tagged as
        // meters just below.
        Metadata.NumberFormat[GridNodeFactory.DepthStepProperty.Metadata] = "F1";
        Metadata.NumberFormat[GridNodeFactory.WidthStepProperty.Metadata] = "F1";
        Metadata.NumberFormat[GridNodeOnSurfaceFactory.FrontPaddingProperty.Metadata] = "F1";
        Metadata.NumberFormat[GridNodeOnSurfaceFactory.LeftPaddingProperty.Metadata] = "F1";
        Metadata.NumberFormat[GridNodeOnSurfaceFactory.HeightProperty.Metadata] = "F1";

        Metadata.Quality[GridNodeFactory.DepthStepProperty.Metadata] = SI.Base.Meter;
        Metadata.Quality[GridNodeFactory.WidthStepProperty.Metadata] = SI.Base.Meter;

        #endregion Number, Quality

        // Polyline and ellipse-border factory settings are gathered under the Design group in the
        // editor.
        Metadata.Group[PolylineNodeFactory.StepProperty.Metadata] = Properties.Resources.Group_Design;
        Metadata.Group[PolylineNodeFactory.OffsetProperty.Metadata] = Properties.Resources.Group_Design;
        Metadata.Group[PolylineNodeFactory.PointsProperty.Metadata] = Properties.Resources.Group_Design;
        Metadata.Group[PolylineNodeFactory.ItemRotationProperty.Metadata] = Properties.Resources.Group_Design;

        // Each spinner click moves the polyline step by a quarter unit.
        Metadata.StepChange[PolylineNodeFactory.StepProperty.Metadata] = 0.25;

        Metadata.Group[EllipseBorderNodeFactory.StepProperty.Metadata] = Properties.Resources.Group_Design;
        Metadata.Group[EllipseBorderNodeFactory.StartAngleProperty.Metadata] = Properties.Resources.Group_Design;
        Metadata.Group[EllipseBorderNodeFactory.EndAngleProperty.Metadata] = Properties.Resources.Group_Design;
        Metadata.Group[EllipseBorderNodeFactory.WidthProperty.Metadata] = Properties.Resources.Group_Design;
        Metadata.Group[EllipseBorderNodeFactory.HeightProperty.Metadata] = Properties.Resources.Group_Design;
        Metadata.Group[EllipseBorderNodeFactory.ItemRotationProperty.Metadata] = Properties.Resources.Group_Design;

        // Angle properties are stored in radians, so a 5° step becomes about 0.0873 rad. Width and
        // height move by 0.1 per click.
        Metadata.StepChange[EllipseBorderNodeFactory.StepProperty.Metadata] = AngleHelper.DegreeToRadian(5);
        Metadata.StepChange[EllipseBorderNodeFactory.StartAngleProperty.Metadata] = AngleHelper.DegreeToRadian(5);
        Metadata.StepChange[EllipseBorderNodeFactory.EndAngleProperty.Metadata] = AngleHelper.DegreeToRadian(5);
        Metadata.StepChange[EllipseBorderNodeFactory.WidthProperty.Metadata] = 0.1;
        Metadata.StepChange[EllipseBorderNodeFactory.HeightProperty.Metadata] = 0.1;

        #region SceneNode,Shapes,Materials


        Metadata.Name[SceneNode.IsEnabledProperty.Metadata] = Properties.Resources.EnableDisable;
        Metadata.Name[SceneNode.IsVisibleProperty.Metadata] = Properties.Resources.ShowHide;

        // Reflectance moves in steps of 0.05 and must stay within zero to one. With the "0.##"
        // format set later, 0.4 shows as "0.4" and 0.456 as "0.46".
        Metadata.StepChange[IlluminationMaterial.ReflectanceProperty.Metadata] = 0.05;
        WpfMetadata.ValidationRule[IlluminationMaterial.ReflectanceProperty.Metadata] = Helper.ZeroToOneValidationRule;
        #endregion SceneNode,Shapes,Materials

        #region WorkingPlane

        // Polar snapping and the angle snapping step of the 3D working plane are not editable.
        Metadata.IsEnabled[LorsaRa.Modelling.WorkingPlane.D3.Plane.UsePolarSnapPointsProperty.Metadata] = false;
        Metadata.IsEnabled[LorsaRa.Modelling.WorkingPlane.D3.Plane.AngleSnappingStepProperty.Metadata] = false;

        #endregion

        #region Property Providers

        // Gives each provider property the same metadata as its Company counterpart. This runs
        // after the Company overrides above, so whatever CopyTo carries over includes the disabled
        // registration numbers, the report address converter and the report exclusions.
        Company.NameProperty.Metadata.CopyTo(Helper.NameProperty.Metadata);
        Company.ContactPersonProperty.Metadata.CopyTo(Helper.ContactPersonProperty.Metadata);
        Company.AddressProperty.Metadata.CopyTo(Helper.AddressProperty.Metadata);
        Company.EmailProperty.Metadata.CopyTo(Helper.EmailProperty.Metadata);
        Company.PhoneNumberProperty.Metadata.CopyTo(Helper.PhoneNumberProperty.Metadata);
        Company.WebSiteProperty.Metadata.CopyTo(Helper.WebSiteProperty.Metadata);
        Company.VATRegistrationNumberProperty.Metadata.CopyTo(Helper.VATRegistrationNumberProperty.Metadata);
        Company.CompanyRegistrationNumberProperty.Metadata.CopyTo(Helper.CompanyRegistrationNumberProperty.Metadata);

        // Delivery address settings are copied from User in the same way, after the report
        // exclusions set above.
        User.DeliveryAddressProperty.Metadata.CopyTo(Helper.DeliveryAddressProperty.Metadata);
        User.UseDeliveryAddressProperty.Metadata.CopyTo(Helper.UseDeliveryAddressProperty.Metadata);
        #endregion Property Providers

        #endregion General Properties

        #region Text

        // Text layout and styling options of text materials are not editable.
        Metadata.IsEnabled[TextMaterial.BoxProperty.Metadata] = false;
        Metadata.IsEnabled[TextMaterial.AnchorProperty.Metadata] = false;
        Metadata.IsEnabled[TextMaterial.DecorationProperty.Metadata] = false;
        Metadata.IsEnabled[TextMaterial.StretchProperty.Metadata] = false;
        Metadata.IsEnabled[TextMaterial.WeightProperty.Metadata] = false;
        Metadata.IsEnabled[TextMaterial.StyleProperty.Metadata] = false;
        Metadata.IsEnabled[TextMaterial.StretchProperty.Metadata] = false;
        #endregion Text

        #region Overrides

        #region GridNodeFactory

        // Item rotation is disabled only for these evaluated-points group types, while the
        // factories themselves keep it for other owners.
        DisableProperty<GridEvaluatedPointsGroupInRoom>(GridNodeFactory.ItemRotationProperty.Metadata);
        DisableProperty<GridEvaluatedPointsGroupOnSurface>(GridNodeFactory.ItemRotationProperty.Metadata);
        DisableProperty<CircularEvaluatedPointsGroup>(CircularNodeFactory.ItemRotationProperty.Metadata);

        DisableGridNodeFactoryProperties<GridEvaluatedPointsGroupInRoom>();
        DisableGridNodeFactoryProperties<GridEvaluatedPointsGroupOnSurface>();

        #endregion GridNodeFactory

        // Grid height goes into the Settings group, with both type and context arguments null.
        Metadata.Group.SetValue(GridNodeOnSurfaceFactory.HeightProperty.Metadata, settings, null, null);
        Metadata.NumberFormat[Products.Helper.InputPowerProperty.Metadata] = "F1";

        // A CAD export ratio of zero or less is rejected by the validation rule.
        WpfMetadata.ValidationRule[CAD.Helper.CadExportRatioProperty.Metadata] = Helper.GreaterThanZeroValidationRule;

        Metadata.NumberFormat[IlluminationMaterial.ReflectanceProperty.Metadata] = "0.##";

        // Counts move by whole units, so a spinner never produces a fractional count. The circular
        // width step also moves by 1, and its angle step by 5° in radians.
        Metadata.StepChange[GridNodeFactory.DepthCountProperty.Metadata] = 1;
        Metadata.StepChange[GridNodeFactory.WidthCountProperty.Metadata] = 1;

        Metadata.StepChange[CircularNodeFactory.WidthCountProperty.Metadata] = 1;
        Metadata.StepChange[CircularNodeFactory.WidthStepProperty.Metadata] = 1;
        Metadata.StepChange[CircularNodeFactory.AngleStepProperty.Metadata] = AngleHelper.DegreeToRadian(5);

        // The grid item rotation gets its own label, separate from the circular factory's
        // rotation.
        Metadata.Name.SetValue(GridNodeFactory.ItemRotationProperty.Metadata, new ResourceValue<string>("GridNodeItemsRotation"), null);

#region Validation Rules

        // Counts must be positive integers. The extrusion height must be greater than zero, while
        // a height-map height may also be zero.
        WpfMetadata.ValidationRule[GridNodeFactory.DepthCountProperty.Metadata] = Helper.GreaterThanZeroIntValidationRule;
        WpfMetadata.ValidationRule[GridNodeFactory.WidthCountProperty.Metadata] = Helper.GreaterThanZeroIntValidationRule;
        WpfMetadata.ValidationRule[ExtrudedGeometryVector.HeightProperty.Metadata] = Helper.GreaterThanZeroValidationRule;
        WpfMetadata.ValidationRule[HeightMap.HeightProperty.Metadata] = Helper.GreaterThanOrZeroValidationRule;

        // The email check applies only to Email contact values and only inside the login dialog,
        // which combines a type and a context on one key.
        WpfMetadata.ValidationRule.SetValue(StringContact.ValueProperty.Metadata, EmailValidationRule.Instance, typeof(Email), "LoginDialog");


        #endregion Validation Rules

        #endregion Overrides

        // Called after all literal number formats in this method, so it is the last number-format
        // step here.
        InitNumberFormatFromApplicationSettings();

        #region Table Editor Setups

        // Marks the columns offered by the table editor, including names, positions, grid layout,
        // computation settings, room cleanness and heights.
        BDMetadata.ShowInTableEditor[SceneItem.NameProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[Project.Helper.PositionProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[Computations.Helper.ComputationModeProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[GridNodeFactory.WidthCountProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[GridNodeFactory.DepthCountProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[GridNodeFactory.WidthStepProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[GridNodeFactory.DepthStepProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[GridNodeOnSurfaceFactory.LeftPaddingProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[GridNodeOnSurfaceFactory.FrontPaddingProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[GridNodeOnSurfaceFactory.HeightProperty.Metadata] = true;

        BDMetadata.ShowInTableEditor[Computations.Helper.IterationsCountProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[Computations.Helper.ComputationMeshStepProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[Computations.Helper.ComputeComputationMeshStepProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[Room.Helper.CleannessProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[ExtrudedGeometryVector.HeightProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[HeightMap.HeightProperty.Metadata] = true;

        // Offset and rotation are listed per component instance, so each axis gets its own column.
        BDMetadata.ShowInTableEditor[TransformationOffsetProperty.InstanceX1_X.Metadata] = true;
        BDMetadata.ShowInTableEditor[TransformationOffsetProperty.InstanceX2_Z.Metadata] = true;
        BDMetadata.ShowInTableEditor[TransformationOffsetProperty.InstanceX3_Y.Metadata] = true;
        BDMetadata.ShowInTableEditor[TransformationRotationProperty.InstanceX1_X.Metadata] = true;
        BDMetadata.ShowInTableEditor[TransformationRotationProperty.InstanceX2_Z.Metadata] = true;
        BDMetadata.ShowInTableEditor[TransformationRotationProperty.InstanceX3_Y.Metadata] = true;

        // Opening frame and lining-angle configuration are editable in the table as well.
        BDMetadata.ShowInTableEditor[Opening.Helper.OpeningFrameProperty.Metadata] = true;
        BDMetadata.ShowInTableEditor[Opening.Helper.LiningAnglesConfigurationProperty.Metadata] = true;
        #endregion

        #region Group Setups
        // Properties with the same row-group string are placed together. Width and depth counts
        // share "Counts", and the two steps share "Steps".
        Metadata.RowGroup[GridNodeFactory.WidthCountProperty.Metadata] = "Counts";
        Metadata.RowGroup[GridNodeFactory.DepthCountProperty.Metadata] = "Counts";

        Metadata.RowGroup[GridNodeFactory.DepthStepProperty.Metadata] = "Steps";
        Metadata.RowGroup[GridNodeFactory.WidthStepProperty.Metadata] = "Steps";

        // Only the front padding is written under "Paddings", and it is written twice; the left
        // padding has no row group set here.
        Metadata.RowGroup[GridNodeOnSurfaceFactory.FrontPaddingProperty.Metadata] = "Paddings";
        Metadata.RowGroup[GridNodeOnSurfaceFactory.FrontPaddingProperty.Metadata] = "Paddings";

        #endregion Group Setups


    }
}
