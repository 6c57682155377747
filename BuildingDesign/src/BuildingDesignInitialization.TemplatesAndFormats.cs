/*
 * Registers, in global metadata tables keyed by property metadata, how building-design values are
 * shown, edited, validated and formatted in the WPF UI and in reports. It also sets up the render
 * window factory and adds condition and interval data templates to the application resources. The
 * templates are either looked up by component resource key under this type or built in code from
 * framework element factories. Length display and validation follow the length quality chosen in
 * application settings, and OnApplicationSettingsChanged re-applies that part whenever settings
 * change. Number formats come from the length format helper and from the angle decimal setting,
 * and they are also pushed into projects that are already open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Conditions;
using LorsaRa.Common.Documents;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.Reports;
using LorsaRa.Common.WPF;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Data;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.MVVM;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Products;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.Conditions;
using BuildingDesign.Area.Factories;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using BuildingDesign.PropertyProviders;
using BuildingDesign.Report;
using BuildingDesign.Roof;
using BuildingDesign.Room.Factories;

namespace BuildingDesign
{
  public partial class BuildingDesignInitialization : AppInitialization<BuildingDesignInitialization>, INotifyPropertyChanged
  {
    /// <summary>
    /// Fills the report-related registries: margin presets, text converters, viewer templates and
    /// editor templates. Each entry is keyed by a property's metadata, so it applies wherever that
    /// property is shown, not to one control.
    /// </summary>
    private void InitReportTemplates()
    {
      // Get special report templates.
      ResourceDictionary baseResources = Application.Current.Resources;
      // The template is found by a resource key tied to this type and kept in a field for later
      // use.
      _reportSettingsTemplate = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "ReportSettingsTemplate");

      // Prepare margin settings.
      Margin defaultMargin = Margin.Default;

      // Offers four margin presets in order from none to big: a zero margin from default(Margin),
      // the default scaled by 0.5, the default itself, and the default scaled by 1.25. Each is
      // paired with its localized label.
      LorsaRa.UI.WPF.Helper.InitReportSettingsTemplates(
        new Tuple<Margin, string>(default(Margin), Properties.Resources.PageMargin_NoMargin),
        new Tuple<Margin, string>(defaultMargin.Multiple(0.5), Properties.Resources.PageMargin_SmallMargin),
        new Tuple<Margin, string>(defaultMargin, LorsaRa.Common.Properties.Resources.Default),
        new Tuple<Margin, string>(defaultMargin.Multiple(1.25), Properties.Resources.PageMargin_BigMargin));

      // Prepare default reports.
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[LorsaRa.Products.Helper.ProducerProperty.Metadata] = new DelegateConverter(pv => (pv as Subject)?.Name, null);
      // A Person is shown as localized "first name: given, last name: family" labels. Any value
      // that is not a Person goes through unchanged.
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[LorsaRa.Data.Company.ContactPersonProperty.Metadata] = new DelegateConverter(pv => pv is Person p ? $"{LorsaRa.Data.Properties.Resources.FirstName}: {p.GivenName}, {LorsaRa.Data.Properties.Resources.LastName}: {p.FamilyName}" : pv, null);

      // FindResource throws if the key is missing, while "as DataTemplate" gives null if the
      // resource is of another type.
      DataTemplate viewerTemplate = Application.Current.FindResource(new ComponentResourceKey(typeof(BuildingDesignInitialization), "TransformationViewerTemplate")) as DataTemplate;
      // This is the general viewer for the transformation property. The two lines below override
      // it for specific node types.
      LorsaRa.UI.WPF.Reports.Metadata.ReportTemplate[SceneNode<Vector3>.TransformationProperty.Metadata] = viewerTemplate;
      viewerTemplate = Application.Current.FindResource(new ComponentResourceKey(typeof(BuildingDesignInitialization), "RotationViewerTemplate")) as DataTemplate;
      // For grid point groups in a room or on a surface, the transformation is shown with the
      // rotation viewer instead. The overload takes the owner type, so other node types keep the
      // general viewer.
      LorsaRa.UI.WPF.Reports.Metadata.ReportTemplate.SetValue(SceneNode<Vector3>.TransformationProperty.Metadata, viewerTemplate, typeof(GridEvaluatedPointsGroupInRoom), null);
      LorsaRa.UI.WPF.Reports.Metadata.ReportTemplate.SetValue(SceneNode<Vector3>.TransformationProperty.Metadata, viewerTemplate, typeof(GridEvaluatedPointsGroupOnSurface), null);
      LorsaRa.UI.WPF.Reports.Metadata.ReportTemplate[GridNodeOnSurfaceFactory.SurfaceOriginProperty.Metadata] = Application.Current.FindResource(new ComponentResourceKey(typeof(BuildingDesignInitialization), "Vector3ViewerTemplate")) as DataTemplate;
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[Room.Helper.IsMaintenanceCalculatedProperty.Metadata] = BoolToTextConverter.Instance;
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[Room.Helper.CleannessProperty.Metadata] = Report.Helper.RoomCleanessToTextConverter;
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[Room.Room.WallsReflectanceProperty.Metadata] = ReflectanceArrayConverter;
      // An observed value is shown by its IEvaluatedPointValue Name, or null for any other value.
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter.SetValue(EvaluatedPointsGroups.Helper.ObservedValueProperty.Metadata, new DelegateConverter(v => (v as IEvaluatedPointValue)?.Name, null), null, null);

      // Scale value format for this value.
      DataTemplate scaleTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<ScaleEditor>(ScaleEditor.ScaleProperty, ValueControl.CreateAssigningEditorBinding());

      // Zmeny vsetkych hodnot v combobox.
      scaleTemplate.VisualTree.SetValue(ScaleEditor.ScaleValuesProperty, new List<double> { 5, 10, 25, 50, 100, 150, 200, 250, 300, 500, 750, 1000 });
      // Registered as the assigning editor for the inverse-ratio property, so a scale chosen here
      // is written back through the assigning binding.
      LorsaRa.Common.WPF.Metadata.AssigningEditorTemplate[Report.Helper.InverseRatioProperty.Metadata] = scaleTemplate;

      // Editor for selecting position dimension semantics.
      DataTemplate semanticsEditorTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<ListView>();
      // The container style comes from application resources, so the key must resolve before this
      // runs or FindResource throws.
      semanticsEditorTemplate.VisualTree.SetValue(ItemsControl.ItemContainerStyleProperty, Application.Current.FindResource(Report.Helper.ListBoxItemContainerStyleKey));
      // With no path, the binding uses the data context itself through an identity converter. This
      // hands the property's collection to the synchronizer, which keeps it in step with the
      // list's selected items.
      semanticsEditorTemplate.VisualTree.SetBinding(SelectedItemsSynchronizer.SelectedItemsSynchronizedProperty, new Binding { Mode = BindingMode.OneWay, Converter = new DelegateConverter(o => o, null) });
      // Multiple selection lets several semantics be chosen at once, with no modifier key.
      semanticsEditorTemplate.VisualTree.SetValue(ListBox.SelectionModeProperty, SelectionMode.Multiple);
      semanticsEditorTemplate.VisualTree.SetValue(Control.BorderBrushProperty, null);
      semanticsEditorTemplate.VisualTree.SetValue(Control.BorderThicknessProperty, new Thickness(0));
      // The offered items are the position semantics, passed through DimensionSemanticsConverter
      // before they are listed.
      semanticsEditorTemplate.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, new Binding { Source = Report.Helper.PositionDimensionSemantics, Converter = DimensionSemanticsConverter.Instance });
      // Each item is shown as text by SemanticToNameConverter. The binding is one-time because an
      // item's name does not need to track changes.
      DataTemplate itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = SemanticToNameConverter.Instance });

      semanticsEditorTemplate.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);

      // One template instance serves both the room and the area property. A DataTemplate builds a
      // new visual tree for each use, so sharing it is fine.
      LorsaRa.Common.WPF.Metadata.EditorTemplate[Report.Helper.RoomDimensionSemanticsProperty.Metadata] = semanticsEditorTemplate;
      LorsaRa.Common.WPF.Metadata.EditorTemplate[Report.Helper.AreaDimensionSemanticsProperty.Metadata] = semanticsEditorTemplate;

      // Editor for selecting name dimension semantics.
      semanticsEditorTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<ListView>();
      semanticsEditorTemplate.VisualTree.SetValue(ItemsControl.ItemContainerStyleProperty, Application.Current.FindResource(Report.Helper.ListBoxItemContainerStyleKey));
      semanticsEditorTemplate.VisualTree.SetBinding(SelectedItemsSynchronizer.SelectedItemsSynchronizedProperty, new Binding { Mode = BindingMode.OneWay, Converter = new DelegateConverter(o => o, null) });
      semanticsEditorTemplate.VisualTree.SetValue(ListBox.SelectionModeProperty, SelectionMode.Multiple);
      semanticsEditorTemplate.VisualTree.SetValue(Control.BorderBrushProperty, null);
      semanticsEditorTemplate.VisualTree.SetValue(Control.BorderThicknessProperty, new Thickness(0));
      semanticsEditorTemplate.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, new Binding { Source = Report.Helper.NameDimensionSemantics, Converter = DimensionSemanticsConverter.Instance });
      itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = SemanticToNameConverter.Instance });

      semanticsEditorTemplate.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);

      LorsaRa.Common.WPF.Metadata.EditorTemplate[Report.Helper.RoomNameDimensionSemanticsProperty.Metadata] = semanticsEditorTemplate;
      LorsaRa.Common.WPF.Metadata.EditorTemplate[Report.Helper.AreaNameDimensionSemanticsProperty.Metadata] = semanticsEditorTemplate;

      // Vyber vrstiev, ktore sa vykreslia.
      DataTemplate dataTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<ItemsControl>(ItemsControl.ItemsSourceProperty, "");
      dataTemplate.VisualTree.SetValue(Control.BorderBrushProperty, null);
      dataTemplate.VisualTree.SetValue(Control.BorderThicknessProperty, new Thickness(0));
      // The height is capped at 200 so a long layer list does not stretch the editor.
      dataTemplate.VisualTree.SetValue(FrameworkElement.MaxHeightProperty, 200d);

      // Each layer is shown as a check box bound two-way to its IsVisible, so ticking or clearing
      // it changes whether that layer is drawn.
      DataTemplate layerItemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<CheckBox>(ToggleButton.IsCheckedProperty, new Binding("IsVisible") { Mode = BindingMode.TwoWay });
      // The layer name is bound once, because only the visibility is edited here.
      layerItemTemplate.VisualTree.SetBinding(ContentControl.ContentProperty, new Binding("Name") { Mode = BindingMode.OneTime });

      dataTemplate.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, layerItemTemplate);
      LorsaRa.Common.WPF.Metadata.EditorTemplate[Report.Helper.VisibleLayersProperty.Metadata] = dataTemplate;
    }

    /// <summary>
    /// Only the quality settings are re-applied on a settings change; number formats are not
    /// rebuilt by this handler.
    /// </summary>
    private void OnApplicationSettingsChanged(object sender, PropertyChangedEventArgs e)
    {
      InitQualitiesFromApplicationSettings();
    }

    /// <summary>
    /// Initializes qualities from the application setting.
    /// </summary>
    private void InitQualitiesFromApplicationSettings()
    {
      // The property name is spelled as it stands. The chosen quality becomes both the display
      // quality for lengths and the only offered quality.
      Quality<double> lengthQuality = ApplicationSettings.Instance.GetValue<Quality<double>>(Helper.LenghtQualityProperty);
      ContextToDisplayQuality[Quantities.Length] = lengthQuality;
      ContextToQualities[Quantities.Length] = new[] { lengthQuality };

      // The mesh step is limited to the range 0.05 to 50, with both bounds given in meters. The
      // user's length quality is passed along with the bounds, and the two true flags are handed
      // on unchanged.
      LorsaRa.Common.WPF.Metadata.ValidationRule[Computations.Helper.ComputationMeshStepProperty.Metadata] = new RangeValidationRule<double>(
        0.05,
        50,
        true,
        true,
        LorsaRa.Common.Qualities.SI.Base.Meter,
        lengthQuality);

      // The surrounding width and the surrounding point step, set here and below, are both
      // displayed in the chosen length quality.
      LorsaRa.Common.Metadata.DisplayQuality[
          Helper.SurroundingWidthProperty.Metadata] =
        lengthQuality;
      LorsaRa.Common.Metadata.DisplayQuality[
          Helper.SurroundingPointsStepProperty.Metadata] =
        lengthQuality;
    }

    /// <summary>
    /// Inits the number format from application settings.
    /// </summary>
    private void InitNumberFormatFromApplicationSettings()
    {
      // A single length format string is shared by every length-like property below, so changing
      // the length setting changes all of them together.
      var lengthNumberFormat = Helper.GetLengthNumberFormat();

      // Builds a fixed-point .NET format from the decimal count. For example, 2 gives "F2", which
      // shows 12.3456 as "12.35".
      var angleNumberFormat = "F" + ApplicationSettings.Instance.GetValue<int>(Helper.AngleDecimalNumbersProperty);


      // A short alias for the global number-format registry that all the assignments below write
      // into.
      var nf = LorsaRa.Common.Metadata.NumberFormat;

      nf[Size2ViewModel.WidthIProperty.Metadata] = lengthNumberFormat;
      nf[Size2ViewModel.HeightIProperty.Metadata] = lengthNumberFormat;
      nf[Size3ViewModel.WidthIProperty.Metadata] = lengthNumberFormat;
      nf[Size3ViewModel.HeightIProperty.Metadata] = lengthNumberFormat;
      nf[Size3ViewModel.DepthIProperty.Metadata] = lengthNumberFormat;

      nf[Vector3ViewModel.X1IProperty.Metadata] = lengthNumberFormat;
      nf[Vector3ViewModel.X2IProperty.Metadata] = lengthNumberFormat;
      nf[Vector3ViewModel.X3IProperty.Metadata] = lengthNumberFormat;

      // Offsets on the three transformation axes use the length format, while the rotation entries
      // below use the angle format.
      nf[TransformationOffsetProperty.InstanceX1_X.Metadata] = lengthNumberFormat;
      nf[TransformationOffsetProperty.InstanceX3_Y.Metadata] = lengthNumberFormat;
      nf[TransformationOffsetProperty.InstanceX2_Z.Metadata] = lengthNumberFormat;

      nf[TransformationRotationProperty.InstanceX1_X.Metadata] = angleNumberFormat;
      nf[TransformationRotationProperty.InstanceX2_Z.Metadata] = angleNumberFormat;
      nf[TransformationRotationProperty.InstanceX3_Y.Metadata] = angleNumberFormat;

      nf[Vector2ViewModel.X1IProperty.Metadata] = lengthNumberFormat;
      nf[Vector2ViewModel.X2IProperty.Metadata] = lengthNumberFormat;

      nf[Roof.Roof.MaxHeightProperty.Metadata] = lengthNumberFormat;

      nf[TransformationD3ViewModel.OffsetX1IProperty.Metadata] = lengthNumberFormat;
      nf[TransformationD3ViewModel.OffsetX2IProperty.Metadata] = lengthNumberFormat;
      nf[TransformationD3ViewModel.OffsetX3IProperty.Metadata] = lengthNumberFormat;

      nf[TransformationD3ViewModel.AngleX1IProperty.Metadata] = angleNumberFormat;
      nf[TransformationD3ViewModel.AngleX2IProperty.Metadata] = angleNumberFormat;
      nf[TransformationD3ViewModel.AngleX3IProperty.Metadata] = angleNumberFormat;

      nf[RotationEditorViewModel.AngleX1IProperty.Metadata] = angleNumberFormat;
      nf[RotationEditorViewModel.AngleX2IProperty.Metadata] = angleNumberFormat;
      nf[RotationEditorViewModel.AngleX3IProperty.Metadata] = angleNumberFormat;

      nf[LiningConfigurationEditorViewModel.AngleProperty.Metadata] = angleNumberFormat;

      nf[EditorData<Vector3>.WidthProperty.Metadata] = lengthNumberFormat;
      nf[EditorData<Vector3>.HeightProperty.Metadata] = lengthNumberFormat;
      nf[EditorData<Vector3>.DepthProperty.Metadata] = lengthNumberFormat;
      nf[EditorData<Vector3>.DistanceProperty.Metadata] = lengthNumberFormat;
      nf[EditorData<Vector3>.RadiusProperty.Metadata] = lengthNumberFormat;
      // The editor's angle uses the angle format, while its other dimensions use the length
      // format.
      nf[EditorData<Vector3>.AngleProperty.Metadata] = angleNumberFormat;

      nf[LorsaRa.Products.Helper.HangingHeightProperty.Metadata] = lengthNumberFormat;

      nf[LorsaRa.Products.Electrical.Helper.LuminousWidthProperty.Metadata] = lengthNumberFormat;
      nf[LorsaRa.Products.Electrical.Helper.LuminousHeightProperty.Metadata] = lengthNumberFormat;
      nf[LorsaRa.Products.Electrical.Helper.LuminousDepthProperty.Metadata] = lengthNumberFormat;

      nf[RectangleFactory.AreaDepthProperty.Metadata] = lengthNumberFormat;
      nf[RectangleFactory.AreaWidthProperty.Metadata] = lengthNumberFormat;

      nf[Room.Factories.Factory.RoomHeightProperty.Metadata] = lengthNumberFormat;
      nf[Room.Factories.Factory.RoomHeightProperty.Metadata] = lengthNumberFormat;
      nf[CuboidFactory.RoomWidthProperty.Metadata] = lengthNumberFormat;
      nf[CuboidFactory.RoomDepthProperty.Metadata] = lengthNumberFormat;
      nf[Room.Factories.Factory.RoomHeightProperty.Metadata] = lengthNumberFormat;

      nf[GridNodeFactory<Vector3>.WidthStepProperty.Metadata] = lengthNumberFormat;
      nf[GridNodeFactory<Vector3>.DepthStepProperty.Metadata] = lengthNumberFormat;

      nf[GridNodeOnSurfaceFactory.HeightProperty.Metadata] = lengthNumberFormat;
      nf[GridNodeOnSurfaceFactory.FrontPaddingProperty.Metadata] = lengthNumberFormat;
      nf[GridNodeOnSurfaceFactory.LeftPaddingProperty.Metadata] = lengthNumberFormat;

      nf[Helper.SurroundingPointsStepProperty.Metadata] = lengthNumberFormat;
      nf[Helper.SurroundingWidthProperty.Metadata] = lengthNumberFormat;


      nf[CircularNodeFactory<Vector3>.WidthStepProperty.Metadata] = lengthNumberFormat;
      nf[CircularNodeFactory<Vector3>.AngleStepProperty.Metadata] = angleNumberFormat;

      nf[PolylineNodeFactory<Vector3>.StepProperty.Metadata] = lengthNumberFormat;
      nf[PolylineNodeFactory<Vector3>.OffsetProperty.Metadata] = lengthNumberFormat;

      nf[CircularNodeFactory<Vector3>.WidthStepProperty.Metadata] = lengthNumberFormat;
      nf[CircularNodeFactory<Vector3>.AngleStepProperty.Metadata] = angleNumberFormat;
      nf[CircularNodeFactory<Vector3>.InnerPaddingProperty.Metadata] = lengthNumberFormat;

      nf[EllipseBorderNodeFactory<Vector3>.WidthProperty.Metadata] = lengthNumberFormat;
      nf[EllipseBorderNodeFactory<Vector3>.HeightProperty.Metadata] = lengthNumberFormat;
      nf[EllipseBorderNodeFactory<Vector3>.StartAngleProperty.Metadata] = angleNumberFormat;
      nf[EllipseBorderNodeFactory<Vector3>.EndAngleProperty.Metadata] = angleNumberFormat;
      // The ellipse border step is given the angle format, so it is shown as an angle like the
      // start and end angles.
      nf[EllipseBorderNodeFactory<Vector3>.StepProperty.Metadata] = angleNumberFormat;

      nf[LorsaRa.Math.LinearAlgebra.Geometry.D3.ExtrudedGeometryVector.HeightProperty.Metadata] = lengthNumberFormat;
      nf[PolygonRoof.EdgeData.HeightProperty.Metadata] = lengthNumberFormat;
      nf[Computations.Helper.AreaComputationMeshStepProperty.Metadata] = lengthNumberFormat;
      nf[Computations.Helper.ComputationMeshStepProperty.Metadata] = lengthNumberFormat;
      nf[Computations.Helper.ComputedComputationMeshStepProperty.Metadata] = lengthNumberFormat;

      // ProjectsViewModel may still be null, and then only the global metadata is updated.
      // Otherwise each open document is visited.
      Documents projects = ProjectsViewModel?.Model;
      if (projects != null)
      {
        foreach (IDocument doc in projects)
        {
          // If the document data is not a Project, or no view model exists for it, the pattern
          // fails and that document is skipped.
          if (ProjectsViewModel.GetProjectViewModel(doc.Data as Project.Project) is ProjectViewModel projectViewModel)
          {
            // The direct cast throws if BaseAndHostPropertiesProvider is not a
            // GroupPropertiesProvider. Only children that support number formats are updated.
            foreach (IProviderWithNumberFormatSupport provider in ((GroupPropertiesProvider)projectViewModel.BaseAndHostPropertiesProvider).Children.OfType<IProviderWithNumberFormatSupport>())
            {
              // Open providers receive only the length format; angle formats are not pushed to
              // them.
              provider.SetNumberFormat(lengthNumberFormat);
            }
          }
        }
      }
    }

    /// <summary>
    /// Sets up the 3D render window factory, with a default creator and named creators picked by
    /// string key.
    /// </summary>
    private void InitRenderWindowFactory()
    {
      // The 2D value is discarded; only the access to Instance matters here.
      RenderWindowFactory<Vector2> _ = RenderWindowFactory<Vector2>.Instance;
      RenderWindowFactory<Vector3> factory = RenderWindowFactory<Vector3>.Instance;

      // D3D9Helper is initialized before any of its creation methods are handed to the factory.
      D3D9Helper.Init();

      factory.DefaultImplementation = D3D9Helper.CreateProjectRenderWindow;
      // Callers ask for these creators by exact key, so a renamed key leaves those callers without
      // their creator.
      factory.Implementations["Report"] = D3D9Helper.CreateReportViewer;
      factory.Implementations["ReportRoomViewer"] = D3D9Helper.CreateReportRoomViewerRenderWindow;
      factory.Implementations["ReportUserSceneViewViewer"] = D3D9Helper.CreateReportUserSceneViewRenderWindow;
      factory.Implementations["RenderWindowWithWhiteBackground"] = D3D9Helper.CreateRenderWindowWithWhiteBackground;
      factory.Implementations["RenderWindow"] = D3D9Helper.CreateRenderWindow;
    }

    /// <summary>
    /// Adds condition templates to the application resources: a text condition editor in simple
    /// mode, and presenters for wrapped conditions.
    /// </summary>
    private void InitConditionTemplates()
    {
      ResourceDictionary resources = Application.Current.Resources;
      DataTemplate dataTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextCondition, TextConditionEditor>(TextConditionEditor.ConditionProperty, "");
      // SimpleUI is set on the template root, so every text condition editor built from it starts
      // in simple mode.
      dataTemplate.VisualTree.SetValue(TextConditionEditor.SimpleUIProperty, true);
      LorsaRa.UI.WPF.Helper.Add(resources, dataTemplate);
      // These wrapper types show only their inner "Condition" through a ContentPresenter, so the
      // inner condition is drawn by its own registered template.
      LorsaRa.UI.WPF.Helper.AddTemplate<ConditionWithCondition<IMultiCulture<string>, string>, ContentPresenter>(resources, ContentPresenter.ContentProperty, "Condition");
      LorsaRa.UI.WPF.Helper.AddTemplate<ConditionWithCondition<object, IMultiCulture<string>>, ContentPresenter>(resources, ContentPresenter.ContentProperty, "Condition");
      LorsaRa.UI.WPF.Helper.AddTemplate<ConditionWithCondition<object, string>, ContentPresenter>(resources, ContentPresenter.ContentProperty, "Condition");
      LorsaRa.UI.WPF.Helper.AddTemplate<ConditionWithCondition<object, string>, ContentPresenter>(resources, ContentPresenter.ContentProperty, "Condition");
      LorsaRa.UI.WPF.Helper.AddTemplate<ConditionWithCondition<IList<Group>, string>, ContentPresenter>(resources, ContentPresenter.ContentProperty, "Condition");
      LorsaRa.UI.WPF.Helper.AddTemplate<ConditionWithCondition<object, double>, ContentPresenter>(resources, ContentPresenter.ContentProperty, "Condition");
    }

    /// <summary>
    /// Both the double and the int intervals share the default interval view from ValueControl's
    /// resources and differ only in the converter they pass.
    /// </summary>
    private void AddIntervalTemplates()
    {
      ResourceDictionary resources = Application.Current.Resources;
      DataTemplate dataTemplate = Application.Current.FindResource(new ComponentResourceKey(typeof(ValueControl), "DefaultIntervalView")) as DataTemplate;
      AddIntervalTemplate<double>(resources, dataTemplate, LorsaRa.UI.WPF.Helper.DoubleIntervalConverter);
      AddIntervalTemplate<int>(resources, dataTemplate, LorsaRa.UI.WPF.Helper.IntIntervalConverter);
    }
  }
}
