/*
 * Registers the plugin's WPF data templates, editor allocators and value-to-text converters for
 * property editing, all from InitTemplates. Most blocks build a template with CreateTemplate or
 * CreateViewHostTemplate, adjust its root element through VisualTree.SetValue, and then either add
 * it to the application resources under a context and value type or store it on one property's
 * metadata. Resource entries are found by value type, while metadata entries apply only to their
 * property; allocators are functions of a DataTemplateInput that build a new template on every
 * call. Several blocks look up styles and data templates that must already be in the loaded
 * resources, and the room-type factory buttons are registered only when the running initialization
 * is a BuildingDesignInitialization.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Factories;
using LorsaRa.Common.IO;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.WPF;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Common.Conditions;
using LorsaRa.Data;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.Colors;
using LorsaRa.UI.WPF.Conditions;
using LorsaRa.UI.WPF.PropertyDefinitions;
using LorsaRa.UI.WPF.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using Newtonsoft.Json.Linq;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF.Reports;
using BuildingDesign.Velnora.Sport;
using BuildingDesign.Velnora.Roads.TrafficLightingSituation;
using BuildingDesign.Velnora.Roads;
using BuildingDesign.Velnora.Report;
using BuildingDesign.Velnora.Room;
using System.Windows.Media;
using BuildingDesign.Velnora.LuminaireGroups;
using BuildingDesign.Velnora.Roads.IlluminationClasses;

using LorsaRa.Math;
using LorsaRa.Modelling.Scene;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.Velnora.EvaluatedPoints;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using static LorsaRa.UI.WPF.Reports.Metadata;

namespace BuildingDesign.Velnora
{
   public partial class Velnora : BuildingDesign.Plugin.PluginBase
   {
      /// <summary>
      /// Each braced block is independent, except that they share the resources variable and the
      /// itemTemplate variable declared further down. itemTemplate is reassigned before each block
      /// that reads it, so a block can move only together with the assignment it reads.
      /// </summary>
      protected override void InitTemplates()
      {
         // The application-wide dictionary: templates added here are visible to every control in
         // the application. The Add overloads that take a context and types register a template
         // for those value types in that context.
         var resources = Application.Current.Resources;
         // RoomType Template
         {
            // Joins Id and Description with a dash; for example, Id 3 and Description Office give
            // "3 - Office". Each inner binding is OneTime, so it reads its value once.
            var binding = new MultiBinding
            {
               Bindings =
               {
                  new Binding(nameof(BuildingDesign.Room.RoomType.Id)) { Mode = BindingMode.OneTime },
                  new Binding(nameof(BuildingDesign.Room.RoomType.Description)) { Mode = BindingMode.OneTime }
               },
               StringFormat = "{0} - {1}",
               Mode = BindingMode.OneWay,
            };

            // The two type arguments give the data type, RoomType, and the root element, a
            // TextBlock whose Text receives the multibinding.
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<BuildingDesign.Room.RoomType, TextBlock>(TextBlock.TextProperty, binding);
            // Wrapping combined with the 250 maximum width set below sends long descriptions onto
            // further lines instead of widening the hosting column.
            template.VisualTree.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            template.VisualTree.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
            template.VisualTree.SetValue(FrameworkElement.MaxWidthProperty, 250D);
            // One template instance is registered twice: once for the viewer context of RoomType,
            // and again through the overload that takes only the template.
            resources.Add(template, ValueControl.ViewerContext, typeof(BuildingDesign.Room.RoomType));
            resources.Add(template);
         }
         
         // The three factory-button editors are registered only when the running application
         // initialization is a BuildingDesignInitialization, because their styles are looked up
         // against that type.
         if (AppInitialization.Instance is BuildingDesignInitialization)
         {
            // Both styles are fetched once and shared. The first two buttons use the detail-window
            // style and the third uses the evaluated-points style.
            var setButtonStyle = LorsaRa.UI.WPF.Helper.FindStyle(typeof(BuildingDesignInitialization), "DetailWindowSetButtonStyle");
            var setButtonEvaluatedPointsStyle = LorsaRa.UI.WPF.Helper.FindStyle(typeof(BuildingDesignInitialization), "EvaluatedPointsGroupSetButtonStyle");

            // AssigningEditor
            {
               // A RoomTypeFactoryButton whose Result is bound through the assigning-editor
               // binding, so a room type picked in the factory window is written back to the
               // edited value. It is registered for both room type classes.
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<RoomTypeFactoryButton>(FactoryDetailWindowButton.ResultProperty,
                  ValueControl.CreateAssigningEditorBinding());
               template.VisualTree.SetValue(DetailWindowButton.SetButtonStyleProperty, setButtonStyle);
               // The clear button gets the shared CollapsedClearButtonStyle. The third variant
               // below leaves this property unset.
               template.VisualTree.SetValue(DetailWindowButton.ClearButtonStyleProperty, BuildingDesignInitialization.CollapsedClearButtonStyle);
               // A value set on a FrameworkElementFactory is shared. Every button created from
               // this template therefore receives this same RoomTypeFactory instance.
               template.VisualTree.SetValue(FactoryDetailWindowButton.FactoryProperty, new RoomTypeFactory());
               resources.Add(template, ValueControl.AssigningEditorContext, typeof(BuildingDesign.Room.RoomType), typeof(RoomType));
            }
            
            {
               // Same button setup, registered on its own for AreaType values, so it is found when
               // the edited value's type is AreaType.
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<RoomTypeFactoryButton>(FactoryDetailWindowButton.ResultProperty,
                  ValueControl.CreateAssigningEditorBinding());
               template.VisualTree.SetValue(DetailWindowButton.SetButtonStyleProperty, setButtonStyle);
               template.VisualTree.SetValue(DetailWindowButton.ClearButtonStyleProperty, BuildingDesignInitialization.CollapsedClearButtonStyle);
               template.VisualTree.SetValue(FactoryDetailWindowButton.FactoryProperty, new RoomTypeFactory());
               resources.Add(template, ValueControl.AssigningEditorContext, typeof(AreaType));
            }
            
            {
               // The third variant uses the evaluated-points set-button style and sets no
               // clear-button style. It is stored on one property's metadata instead of in the
               // resources, so only EvaluatedPointsGroupRoomTypeProperty uses it.
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<RoomTypeFactoryButton>(FactoryDetailWindowButton.ResultProperty,
                  ValueControl.CreateAssigningEditorBinding());
               template.VisualTree.SetValue(DetailWindowButton.SetButtonStyleProperty, setButtonEvaluatedPointsStyle);
               template.VisualTree.SetValue(FactoryDetailWindowButton.FactoryProperty, new RoomTypeFactory());
               Helper.EvaluatedPointsGroupRoomTypeProperty.Metadata.AssigningEditorTemplate = template;
            }
         }

         {
            // EnumEditor for LampsChanging. The dictionary pairs each of its two members with a
            // localized resource string, which becomes the text of that member's item.
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<EnumEditor.Unitialized>(EnumEditor.ValueProperty,
               ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(EnumEditor.ValueToItemProperty, new Dictionary<Enum, object>
            {
               {LampsChanging.Individual, Properties.Resources.LampsChanging_Individual},
               {LampsChanging.Group,      Properties.Resources.LampsChanging_Group}
            });
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(LampsChanging));
         }

         // Symetries
         {
            // Assigning editor for the luminaire symmetry enum. The dictionary pairs each of the
            // five listed members with its label from the Electrical product resources.
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<EnumEditor.Unitialized>(EnumEditor.ValueProperty,
               ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(EnumEditor.ValueToItemProperty, new Dictionary<Enum, object>
            {
               {LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.Asymetry, LorsaRa.Products.Electrical.Properties.Resources.LuminaireSymetries_Asymetry},
               {LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.Rotationally, LorsaRa.Products.Electrical.Properties.Resources.LuminaireSymetries_Rotationally},
               {LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.C0Symetry, LorsaRa.Products.Electrical.Properties.Resources.LuminaireSymetries_C0Symetry},
               {LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.C90Symetry, LorsaRa.Products.Electrical.Properties.Resources.LuminaireSymetries_C90Symetry},
               {LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.C0andC90Symetry, LorsaRa.Products.Electrical.Properties.Resources.LuminaireSymetries_C0andC90Symetry}
            });

            resources.Add(template, ValueControl.AssigningEditorContext, typeof(LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries));
         }
         // Symetries
         {
            // Viewer counterpart of the editor above. It maps the same five members to the same
            // labels, through EnumViewer.ValueToDisplayValue instead of ValueToItem.
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<EnumViewer>(EnumViewer.ValueProperty, "");
            template.VisualTree.SetValue(EnumViewer.ValueToDisplayValueProperty, new Dictionary<Enum, object>
            {
               {LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.Asymetry, LorsaRa.Products.Electrical.Properties.Resources.LuminaireSymetries_Asymetry},
               {LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.Rotationally, LorsaRa.Products.Electrical.Properties.Resources.LuminaireSymetries_Rotationally},
               {LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.C0Symetry, LorsaRa.Products.Electrical.Properties.Resources.LuminaireSymetries_C0Symetry},
               {LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.C90Symetry, LorsaRa.Products.Electrical.Properties.Resources.LuminaireSymetries_C90Symetry},
               {LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries.C0andC90Symetry, LorsaRa.Products.Electrical.Properties.Resources.LuminaireSymetries_C0andC90Symetry}
            });

            // The editor is registered under the assigning-editor context and this template under
            // the viewer context, so the same enum type resolves to different controls for editing
            // and for display.
            resources.Add(template, ValueControl.ViewerContext, typeof(LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries));
            // Text conversion for the Symetry property builds each resource key as the class name
            // Luminaire followed by the name passed in. For example, the name C0Symetry gives the
            // key LuminaireC0Symetry, which differs from the LuminaireSymetries_ keys used in the
            // dictionaries above.
            LorsaRa.Products.Electrical.Luminaire.SymetryProperty.Metadata.ToTextConverter = EnumToTextConverter.Create<LorsaRa.Products.Electrical.LuminousCharacteristic.Symetries>(name => new ResourceValue<string>($"{nameof(LorsaRa.Products.Electrical.Luminaire)}{name}"));
         }

         // LuminousCharacteristic
         {
            // A LuminousCharacteristicViewer at least 200 by 200 in size, drawn with a luminosity
            // step of 20 and a 2-unit margin. Its content is stretched horizontally and centred
            // vertically.
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<LuminousCharacteristicViewer>(LuminousCharacteristicViewer.CharacteristicProperty, "");
            template.VisualTree.SetValue(FrameworkElement.MarginProperty, new Thickness(2D));
            template.VisualTree.SetValue(LuminousCharacteristicViewer.LuminosityStepProperty, 20D);
            template.VisualTree.SetValue(FrameworkElement.MinWidthProperty, 200D);
            template.VisualTree.SetValue(FrameworkElement.MinHeightProperty, 200D);
            template.VisualTree.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
            template.VisualTree.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            // CreateTemplate received only the element type here, so the data type is assigned to
            // the template afterwards.
            template.DataType = typeof(LorsaRa.Products.Electrical.LuminousCharacteristic);
            resources.Add(template, ValueControl.ViewerContext, typeof(LorsaRa.Products.Electrical.LuminousCharacteristic));
            // Registered both for the viewer context and through the overload that takes only the
            // value type.
            resources.Add(template, typeof(LorsaRa.Products.Electrical.LuminousCharacteristic));
            // For the context named DatabaseEditor, the viewer is not built here; it is looked up
            // in the application resources each time the allocator runs. FindResource throws when
            // the key is missing, and the as cast gives null when the resource is not a
            // DataTemplate.
            Luminaire.LuminousCharacteristicProperty.Metadata.ViewerTemplateAllocator.SetFor(null, "DatabaseEditor", new Func<DataTemplateInput, DataTemplate>(input =>
            {
               return Application.Current.FindResource(DatabaseEditor.Helper.LuminousCharacteristicTemplateKey) as DataTemplate;
            }));
         }

         // Luminaire editor
         {
            // The lambda builds the view model for the hosted Luminaire editor from the currently
            // open project.
            var template = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<Luminaire, ViewHost>(null, ValueControl.CreateAssigningEditorBinding(),
               m =>
               {
                  // The direct cast to ProjectsViewModel throws if the initialization holds
                  // another type. The as cast on CurrentProjectViewModel gives null when no
                  // project is open or the project is of another kind.
                  var project = ((LorsaRa.Data.Project.ProjectsViewModel)AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel).CurrentProjectViewModel as BuildingDesign.Project.ProjectViewModel;
                  // With no BuildingDesign project, the lambda returns null instead of a view
                  // model.
                  if (project == null)
                     return null;
                  // GetService returns null for a service the project's provider does not
                  // register, and such a null is passed into the constructor as it is. Room is
                  // taken from the project's current room when the view model is created.
                  return new LuminaireEditorViewModel(project.ServiceProvider.GetService<IFactory<Luminaire>>(), project.ServiceProvider.GetService<IPositionIndexProvider>(), project.ServiceProvider.GetService<BuildingDesign.Velnora.UGRTable.IUGRTableFactory>())
                  {
                     Room = project.CurrentRoom
                  };
               });
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(Luminaire));
         }
         
         // Item template for the publication-type combo box. The converter turns each enum value
         // into a ResourceValue keyed by the plain name it receives, so each member's text is
         // looked up under that name.
         var itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding
         {
            Mode = BindingMode.OneTime,
            Converter = EnumToTextConverter.Create<DatabaseEditor.LuminairesDatabasePublicationType>(name => new ResourceValue<string>(name))
         });
         {
            // LuminaireDataPublicationTypeProperty
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty,
               ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            // Enum.GetValues returns the members ordered by their underlying values, and that
            // order becomes the order of the drop-down.
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(DatabaseEditor.LuminairesDatabasePublicationType)));
            // Stored on this one property's metadata, not in the resources.
            DatabaseEditor.Helper.LuminairesDatabasePublicationTypeProperty.Metadata.AssigningEditorTemplate = template;
         }

         // Same item pattern for LuminaireEqualityOptions. Here the combo box goes into the
         // resources by type, so any assigning editor resolved for that enum type uses it.
         itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding
         {
            Mode = BindingMode.OneTime,
            Converter = EnumToTextConverter.Create<DatabaseEditor.LuminaireEqualityOptions>(name => new ResourceValue<string>(name))
         });
         {
            // LuminaireEqualityOptions
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty,
               ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(DatabaseEditor.LuminaireEqualityOptions)));
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(DatabaseEditor.LuminaireEqualityOptions));
         }

         // Maintenance Definition
         PropertyControl.PropertyEditorTemplateFactories[typeof(LuminaireMaintenanceType)] = _ =>
         {
            // A factory for LuminaireMaintenanceType editors: PropertyControl's table maps the
            // type to this lambda, which builds a new ComboBox template on each call. The seven
            // labels, A to G, carry no member names, so the converter can pair them with enum
            // members only by their position in this list.
            var itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding
            {
               Mode = BindingMode.OneTime,
               Converter = EnumToTextConverter.Create<LuminaireMaintenanceType>(Properties.Resources.LuminaireMaintenanceType_A_WithouthCover,
                                                                                Properties.Resources.LuminaireMaintenanceType_B_WithouthTopCover,
                                                                                Properties.Resources.LuminaireMaintenanceType_C_TopCover,
                                                                                Properties.Resources.LuminaireMaintenanceType_D_Closed,
                                                                                Properties.Resources.LuminaireMaintenanceType_E_DustProtected,
                                                                                Properties.Resources.LuminaireMaintenanceType_F_Uplight,
                                                                                Properties.Resources.LuminaireMaintenanceType_G_AirConditioned)
            });
            // When the input carries a binding path, the ComboBox binds two-way to that path and
            // updates the source on every change. With a null or empty path, it falls back to the
            // standard assigning-editor binding.
            var bindingPath = _.GetBindingPath();
            Binding binding = string.IsNullOrEmpty(bindingPath) ? ValueControl.CreateAssigningEditorBinding()
                                                          : ValueControl.SetupTwoWayBinding(null, bindingPath, UpdateSourceTrigger.PropertyChanged);
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, binding);
            // Text search is enabled and ignores case, so typing in the ComboBox selects items by
            // their text.
            template.VisualTree.SetValue(ItemsControl.IsTextSearchCaseSensitiveProperty, false);
            template.VisualTree.SetValue(ItemsControl.IsTextSearchEnabledProperty, true);
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(LuminaireMaintenanceType)));
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            return template;
         };

         // Memo
         {
            // Memo editor: a TextBoxWithDefaultValue that takes Enter as a new line and always
            // shows at least five lines.
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBoxWithDefaultValue>(TextBoxWithDefaultValue.TextValueProperty,
                                              ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(TextBoxBase.AcceptsReturnProperty, true);
            template.VisualTree.SetValue(TextBox.MinLinesProperty, 5);
            // Used only for the memo property. The block near the end also gives this property its
            // own resource dictionary for string editing.
            UsedLuminairesWizard.LuminaireData.MemoProperty.Metadata.AssigningEditorTemplate = template;
         }

         // Divison
         {
            // The division factor is chosen from the fixed values 10, 15, 20 and 25. These items
            // are doubles, so a bound value selects an item only when it equals one of these
            // doubles.
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty,
                                              ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, new double[] { 10, 15, 20, 25 });
            // Right-aligned content lines the numbers up on their right edge.
            template.VisualTree.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right);
            Computations.Helper.DivisionFactorProperty.Metadata.AssigningEditorTemplate = template;
         }

         // Plain item template with no path and no converter. Each enum member is shown through
         // WPF's default conversion of the value to text.
         itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty,
                                    new Binding
                                    {
                                       Mode = BindingMode.OneTime
                                    });
         {
            // LDT Luminaire Type
            {
               // A ComboBox over every LDTLuminaireType member, registered by type for assigning
               // editors.
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty,
                  ValueControl.CreateAssigningEditorBinding());
               template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
               template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(LDTLuminaireType)));
               resources.Add(template, ValueControl.AssigningEditorContext, typeof(LDTLuminaireType));
            }
         }

         // CIECode
         {
            // View
            {
               // The binding has no path, so Helper.CIECodeConverter receives the bound value
               // itself.
               var binding = new Binding
               {
                  Converter = Helper.CIECodeConverter,
               };

               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, binding);
               // The same converter is assigned as this property's ToTextConverter further down,
               // so the viewer and the text form show the same thing.
               Luminaire.CIECodeProperty.Metadata.ViewerTemplate = template;
            }
            // Select
            {
               // Block selector: an editable ComboBox over the list from
               // Helper.CreateELProCADBlockList. Each item is drawn by the ElProCADBlockViewer
               // data template from the plugin's resources.
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
               var item = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Velnora), "ElProCADBlockViewer");
               template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, item);
               template.VisualTree.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
               // A virtualizing items panel creates containers only for the rows in view. The 800
               // maximum drop-down height limits how tall the open list can grow.
               template.VisualTree.SetValue(VirtualizingStackPanel.IsVirtualizingProperty, true);
               template.VisualTree.SetValue(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel))));
               template.VisualTree.SetValue(ComboBox.MaxDropDownHeightProperty, 800D);
               // CreateELProCADBlockList is called once here, and the returned object is set on
               // the factory, so every ComboBox built from this fixed template shares that one
               // list.
               template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Helper.CreateELProCADBlockList());
               // An editable box lets the user type a value as well as pick one from the list.
               template.VisualTree.SetValue(ComboBox.IsEditableProperty, true);
               Helper.ElproCADBlockProperty.Metadata.AssigningEditorTemplate = template;
               // For editors that bring their own binding path, the allocator builds the same
               // ComboBox bound two-way to that path. It calls FindDataTemplate and
               // CreateELProCADBlockList again each time, so each such editor gets its own list.
               Helper.ElproCADBlockProperty.Metadata.EditorTemplateAllocator = input =>
               {
                  var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty,
                                          ValueControl.SetupTwoWayBinding(null, input.GetBindingPath(), UpdateSourceTrigger.PropertyChanged));
                  var item = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Velnora), "ElProCADBlockViewer");
                  template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, item);
                  template.VisualTree.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
                  template.VisualTree.SetValue(VirtualizingStackPanel.IsVirtualizingProperty, true);
                  template.VisualTree.SetValue(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel))));
                  template.VisualTree.SetValue(ComboBox.MaxDropDownHeightProperty, 800D);
                  template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Helper.CreateELProCADBlockList());
                  template.VisualTree.SetValue(ComboBox.IsEditableProperty, true);
                  return template;
               };
            }
         }

         {
            // TextCondition
            {
               // Text condition editor in its simple form. With IsTabStop false, the Tab key skips
               // the control itself.
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<TextCondition, TextConditionEditor>(TextConditionEditor.ConditionProperty, "");
               template.VisualTree.SetValue(TextConditionEditor.SimpleUIProperty, true);
               template.VisualTree.SetValue(Control.IsTabStopProperty, false);
               // Registered through the template-only overload and for the editor context of
               // TextCondition. The context here is EditorContext, not AssigningEditorContext.
               resources.Add(template);
               resources.Add(template, ValueControl.EditorContext, typeof(TextCondition));
            }

            // MultiCultureValueCondition<string>
            {
               // A ContentPresenter bound to the Condition member shows the wrapped condition.
               // WPF's normal template lookup, by the content's type, then picks how that inner
               // condition is drawn.
               resources.AddTemplate<MultiCultureValueCondition<string>, ContentPresenter>(ContentPresenter.ContentProperty, nameof(MultiCultureValueCondition<string>.Condition));
            }
         }
         // Image
         {
            // Image viewer: the bound URI goes one way through
            // UriToVelnoraRemoteImageViewModelConverter, and the resulting view model is hosted in
            // a ViewHost at most 150 high, centred both ways.
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ViewHost>(ViewHost.ViewModelProperty,
               new Binding
               {
                  Mode = BindingMode.OneWay,
                  Converter = UriToVelnoraRemoteImageViewModelConverter.Instance
               });
            template.VisualTree.SetValue(FrameworkElement.MaxHeightProperty, 150D);
            template.VisualTree.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
            template.VisualTree.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            template.VisualTree.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Applies only under the context named UsedLuminairesEditor on the used-luminaires
            // Image property.
            UsedLuminairesWizard.UsedLuminairesViewModel.ImageProperty.Metadata.ViewerTemplate.SetFor(null, "UsedLuminairesEditor", template);
         }

         // Vector 3
         {
            // Camera position editor: the Vector3Template data template draws a Vector3ViewModel
            // made from the bound position.
            var dataTemplate = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "Vector3Template");
            var binding = ValueControl.CreateAssigningEditorBinding();
            // Assigning Converter after CreateAssigningEditorBinding replaces any converter that
            // call put on the binding with the CAD position converter.
            binding.Converter = BuildingDesignInitialization.CadPositionConverter;
            var template = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<Vector3, Vector3ViewModel>(dataTemplate, binding);
            EvaluatedPoints.ObservedValues.IlluminationCamera.CameraPositionProperty.Metadata.AssigningEditorTemplate = template;
         }

         // IP Code
         {
            // IP codes use the same pattern as the CAD block editor: an editable ComboBox whose
            // fixed template shares one list from Helper.CreateIPCodeList, while the allocator
            // below builds a new list on each call.
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Helper.CreateIPCodeList());
            template.VisualTree.SetValue(ComboBox.IsEditableProperty, true);
            LorsaRa.Products.Helper.IPCodeProperty.Metadata.AssigningEditorTemplate = template;
            LorsaRa.Products.Helper.IPCodeProperty.Metadata.EditorTemplateAllocator = input =>
            {
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty,
                  ValueControl.SetupTwoWayBinding(null, input.GetBindingPath(), UpdateSourceTrigger.PropertyChanged));
               // A new list per allocation, like the allocator for CAD blocks.
               template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Helper.CreateIPCodeList());
               template.VisualTree.SetValue(ComboBox.IsEditableProperty, true);
               return template;
            };
         }
         // Default String Value Display in DataTemplate
         {
            // The default string editor is placed in a dictionary attached to the memo property's
            // metadata, not in the application resources.
            var editTemplate = ValueControl.CreateDefaultStringTemplate(true);

            var template = new ResourceDictionary();
            template.Add(editTemplate, ValueControl.AssigningEditorContext, typeof(string));

            // This replaces the memo property's metadata Resources with the new dictionary, which
            // holds only this string template.
            UsedLuminairesWizard.LuminaireData.MemoProperty.Metadata.Resources = template;
         }

         // Converters
         {
            // Text forms: booleans go through BoolToTextConverter, the CIE code through the same
            // converter as its viewer, and the lamps-changing type through the report helper's
            // converter.
            Luminaire.HasElectronicBallastProperty.Metadata.ToTextConverter = BoolToTextConverter.Instance;
            Luminaire.CIECodeProperty.Metadata.ToTextConverter = Helper.CIECodeConverter;
            Helper.LampsChangingTypeProperty.Metadata.ToTextConverter = Report.Helper.LampsChangingToTextConverter;
            // One converter instance serves both room-type properties. A RoomType becomes "Id -
            // Description", for example "3 - Office"; any other value, including null, becomes
            // null.
            var converter = new DelegateConverter(value => (value as RoomType is { } rt) ? $"{rt.Id} - {rt.Description}" : null);
            Helper.RoomTypeProperty.Metadata.ToTextConverter = converter;
            Helper.EvaluatedPointsGroupRoomTypeProperty.Metadata.ToTextConverter = converter;
         }

         // Luminaire group rotation
         {
            // The rotation template is fetched by a ComponentResourceKey owned by
            // BuildingDesignInitialization. FindResource throws when the key is missing, and the
            // as cast gives null for a resource that is not a DataTemplate.
            var template = Application.Current.FindResource(new ComponentResourceKey(typeof(BuildingDesignInitialization), "RotationViewerTemplate")) as DataTemplate;
            // One shared rotation template is attached as report template to the transformation
            // and item-rotation metadata of both grid luminaire group types, and to the polyline
            // item rotation of linear groups.
            LorsaRa.UI.WPF.Reports.Metadata.ReportTemplate.SetValue(SceneNode<Vector3>.TransformationProperty.Metadata, template, typeof(GridLuminaireGroupInRoom), null);
            LorsaRa.UI.WPF.Reports.Metadata.ReportTemplate.SetValue(SceneNode<Vector3>.TransformationProperty.Metadata, template, typeof(GridLuminaireGroupOnSurface), null);
            LorsaRa.UI.WPF.Reports.Metadata.ReportTemplate.SetValue(GridNodeFactory<Vector3>.ItemRotationProperty.Metadata, template, typeof(GridLuminaireGroupInRoom), null);
            LorsaRa.UI.WPF.Reports.Metadata.ReportTemplate.SetValue(GridNodeFactory<Vector3>.ItemRotationProperty.Metadata, template, typeof(GridLuminaireGroupOnSurface), null);
            LorsaRa.UI.WPF.Reports.Metadata.ReportTemplate.SetValue(PolylineNodeFactory<Vector3>.ItemRotationProperty.Metadata, template, typeof(LinearLuminaireGroup), null);
         }

         // Sport field
         {
            // Sport field texts: the line-geometry flag goes through BoolToTextConverter, and the
            // requirements show their Name, or null for a value that is not an ISportRequirements.
            BuildingDesign.Velnora.Sport.SportFieldSceneNode.ShowLinesGeometriesProperty.Metadata.ToTextConverter = BoolToTextConverter.Instance;
            SportFieldSceneNode.SportRequirementsProperty.Metadata.ToTextConverter = new DelegateConverter(v => (v as ISportRequirements)?.Name);
            // Required illuminance is edited by an IlluminanceEditor that receives the value
            // through its DataContext.
            Helper.RequiredIlluminanceProperty.Metadata.AssigningEditorTemplate  = LorsaRa.UI.WPF.Helper.CreateTemplate<IlluminanceEditor>(FrameworkElement.DataContextProperty, "");
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, ValueControl.CreateAssigningEditorBinding());
            // The note is shown as text at most 220 wide, wrapping onto further lines.
            template.VisualTree.SetValue(FrameworkElement.MaxWidthProperty, 220.0D);
            template.VisualTree.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            SportFieldSceneNode.SportRequirementsNoteProperty.Metadata.ViewerTemplate = template;
         }

         {
            // This and the fifteen blocks after it each build a ComboBox over all members of one
            // enum type. Items are shown through EnumToTextConverter.Create for that type, and the
            // box is registered by type for assigning editors; the blocks differ only in the enum
            // type.
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());

            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(AmbientLuminosity)));
            // The overload that takes only the enum Type gives the converter no label list and no
            // key function.
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(AmbientLuminosity)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(AmbientLuminosity));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(DesignOrLimitSpeed)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(DesignOrLimitSpeed)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(DesignOrLimitSpeed));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(FacialRecognition)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(FacialRecognition)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(FacialRecognition));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(JunctionDensityIntersections)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(JunctionDensityIntersections)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(JunctionDensityIntersections));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(JunctionDensityInterchanges)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(JunctionDensityInterchanges)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(JunctionDensityInterchanges));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(JunctionType)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(JunctionType)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(JunctionType));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(MC_TrafficComposition)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(MC_TrafficComposition)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(MC_TrafficComposition));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(NavigationalTask)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(NavigationalTask)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(NavigationalTask));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(P_TrafficComposition)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(P_TrafficComposition)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(P_TrafficComposition));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(ParkedVehicles)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(ParkedVehicles)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(ParkedVehicles));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(RoadType)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(RoadType)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(RoadType));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(TrafficVolume)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(TrafficVolume)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(TrafficVolume));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(TrafficVolumeMultiline)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(TrafficVolumeMultiline)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(TrafficVolumeMultiline));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(TrafficVolumeTwoLines)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(TrafficVolumeTwoLines)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(TrafficVolumeTwoLines));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(TravelSpeed)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(TravelSpeed)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(TravelSpeed));
         }

         {
            var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
            template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(UseIntensity)));
            itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(UseIntensity)) });
            template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(UseIntensity));
         }

         {
            // PlacementType
            {
               // The placement labels are passed in order: right, left, both, and both
               // alternately. The converter is kept in a variable because it serves both the
               // drop-down items and the Placement property's text form.
               var converter = EnumToTextConverter.Create<RoadLuminaireGroup.PlacementType>(Properties.Resources.RoadLuminaireGroupPlacement_Right,
                  Properties.Resources.RoadLuminaireGroupPlacement_Left,
                  Properties.Resources.RoadLuminaireGroupPlacement_Both,
                  Properties.Resources.RoadLuminaireGroupPlacement_BothAlternately);
               itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty,
                  new Binding
                  {
                     Mode = BindingMode.OneTime,
                     Converter = converter
                  }
               );
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty,
                  ValueControl.CreateAssigningEditorBinding());
               template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
               template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(RoadLuminaireGroup.PlacementType)));
               resources.Add(template, ValueControl.AssigningEditorContext, typeof(RoadLuminaireGroup.PlacementType));
               // Sharing one converter keeps the property's text form identical to the drop-down
               // labels.
               RoadLuminaireGroup.PlacementProperty.Metadata.ToTextConverter = converter;
            }

            // PlacementType
            {
               // Crosswalk placement reuses the first three road placement labels and adds its own
               // fourth label.
               var converter = EnumToTextConverter.Create<CrosswalkLuminaireGroup.PlacementType>(Properties.Resources.RoadLuminaireGroupPlacement_Right,
                  Properties.Resources.RoadLuminaireGroupPlacement_Left,
                  Properties.Resources.RoadLuminaireGroupPlacement_Both,
                  Properties.Resources.CrosswalkLuminaireGroupPlacement_BothSidesOfTheRoadBothSidesOfCrosswalk);
               itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty,
                  new Binding
                  {
                     Mode = BindingMode.OneTime,
                     Converter = converter
                  }
               );
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty,
                  ValueControl.CreateAssigningEditorBinding());
               template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
               template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(CrosswalkLuminaireGroup.PlacementType)));
               resources.Add(template, ValueControl.AssigningEditorContext, typeof(CrosswalkLuminaireGroup.PlacementType));
               // Same sharing of one converter as for road placement.
               CrosswalkLuminaireGroup.PlacementProperty.Metadata.ToTextConverter = converter;
            }

            // Lamp Group
            {
               // View Template
               itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty,
                  new Binding("Name.Current")
                  {
                     Mode = BindingMode.OneTime
                  }
               );

               // The list holds the root lamp group's direct children, copied into a new list.
               // string.Compare sorts by current name with culture rules, and a null name sorts
               // before any other name.
               var lampsGroup = new List<Group>(Helper.CreateRootLampGroupWithChildren().Children);
               lampsGroup.Sort((a, b) => string.Compare(a.Name.CurrentOrDefault(), b.Name.CurrentOrDefault()));

               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty,
                  ValueControl.CreateAssigningEditorBinding());
               // The sorted list is built once and shared by every ComboBox from this fixed
               // template.
               template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, lampsGroup);
               template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
               // The template serves the import wizard's lamp group field. Through SetFor with
               // typeof(Lamp), it also serves the database editor's Group property registered for
               // Lamp.
               ImportLuminaireWizard.FirstPageData.LampGroupIProperty.Metadata.AssigningEditorTemplate = template;
               BuildingDesign.Velnora.DatabaseEditor.Helper.GroupProperty.Metadata.AssigningEditorTemplate.SetFor(typeof(Lamp), null, template);
               // The allocator repeats the whole build on every call: it creates a new root, sorts
               // its children again, builds a new item template, and binds a ComboBox two-way to
               // the input's path.
               BuildingDesign.Velnora.DatabaseEditor.Helper.GroupProperty.Metadata.EditorTemplateAllocator.SetFor(typeof(Lamp), null, input =>
               {
                  var lampsGroup = new List<Group>(Helper.CreateRootLampGroupWithChildren().Children);
                  lampsGroup.Sort((a, b) => string.Compare(a.Name.CurrentOrDefault(), b.Name.CurrentOrDefault()));
                  var itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty,
                     new Binding("Name.Current")
                     {
                        Mode = BindingMode.OneTime
                     }
                  );

                  var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty,
                     ValueControl.SetupTwoWayBinding(null, input.GetBindingPath(), UpdateSourceTrigger.PropertyChanged));
                  template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, lampsGroup);
                  template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
                  return template;
               });
            }

            // LuminaireGroup
            {
               // Luminaire group selector for the import wizard. The candidates are the root's
               // children together with all their descendants.
               var template = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<Group>(null, ValueControl.CreateAssigningEditorBinding(),
                  (host, g) =>
                  {
                     // This root is created with true, while the database editor and new-group
                     // selectors below pass false.
                     var list = Helper.CreateRootLuminaireGroupWithChildren(true).Children.ToList().
                                       SelectMany(ch => ch.ThisAndAllChildren()).ToList();
                     // Drops every group that is neither general nor user-defined. A group with
                     // both flags false is removed, and a group with either flag true stays.
                     list.Remove(i => !i.Value(Helper.IsGeneralLuminaireGroupProperty) && !i.Value(Helper.IsUserDefinedGroupProperty));
                     var notifyList = new NotifyChangeList<Group>(list, false);
                     // The two boolean flags differ between selectors: true and true here, true
                     // and false for the database editor's Group, and false and false for the
                     // parent group.
                     return new LuminaireGroupSelectorViewModel(g, true, true, notifyList);
                  });

               ImportLuminaireWizard.FirstPageData.LuminaireGroupIProperty.Metadata.AssigningEditorTemplate = template;
            }

            // Model
         {
               // The model factory drop-down lists Helper.LuminaireModelFactories and shows each
               // item's Name, read once.
               itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding(nameof(ItemWithName.Name)) { Mode = BindingMode.OneTime });
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
               template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Helper.LuminaireModelFactories);
               template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
               ImportLuminaireWizard.DimensionsPageData.ModelFactoryIProperty.Metadata.AssigningEditorTemplate = template;
            }
         }

         // ItemState
         {
            // ViewerTemplate
            {
               // The item state viewer is looked up in the application resources on each allocator
               // call, under DatabaseEditor.Helper.ItemStateTemplateKey.
               DatabaseEditor.Helper.ItemStateProperty.Metadata.ViewerTemplateAllocator = _ => Application.Current.FindResource(DatabaseEditor.Helper.ItemStateTemplateKey) as DataTemplate;
            }

            // AssigningEditorTemplate
            {
               // Image URI editing uses LuminaireImageUriViewModel in both forms: this fixed
               // assigning-editor template, and the allocator below.
               var template = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<Uri, DatabaseEditor.LuminaireImageUriViewModel>(null, ValueControl.CreateAssigningEditorBinding());
               DatabaseEditor.Helper.ImageUriProperty.Metadata.AssigningEditorTemplate = template;
            }

            // EditorTemplate
            {
               // A new template on every call, bound two-way to the input's path and updating the
               // source on each change.
               DatabaseEditor.Helper.ImageUriProperty.Metadata.EditorTemplateAllocator = _ =>
                  LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<Uri, DatabaseEditor.LuminaireImageUriViewModel>(null, ValueControl.SetupTwoWayBinding(null, _.GetBindingPath(), UpdateSourceTrigger.PropertyChanged));
            }
         }

         // IMultiCulture<string>
         {
            var dataTemplate = MultiCultureStringViewModel.GetDefaultTextBoxView();
            // InvariantValueConverter sits on the binding between the stored value and the hosted
            // view model.
            var binding = ValueControl.CreateAssigningEditorBinding(converter: InvariantValueConverter.Instance);

            var template = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<IMultiCulture<string>>(dataTemplate, binding,
               (host, m) =>
               {
                  // The view model needs a MultiCulture<string>. A value of that type is used as
                  // it is, and an InvariantValue<string> is wrapped into a new MultiCulture built
                  // from its Current text. Any other value, including null, leaves null.
                  var mMulti = m as MultiCulture<string>;
                  if (mMulti == null && m is InvariantValue<string> invariant)
                     mMulti = new MultiCulture<string>(invariant.Current);
                  return new MultiCultureStringViewModel(null, mMulti, true);
               });
            // Registered by the interface type IMultiCulture<string> for assigning editors.
            resources.Add(template, ValueControl.AssigningEditorContext, typeof(IMultiCulture<string>));
         }

         // Luminaire Computed Efficiency
         {
            // Computed efficiency is shown with PropertyControl's standard double viewer, assigned
            // as a method group.
            LorsaRa.Products.Electrical.Luminaire.ComputedEfficiencyProperty.Metadata.ViewerTemplateAllocator = PropertyControl.CreateDoublePropertyViewerTemplate;
         }
         //Luminare Lamps
         {
           
            // The binding's Source is fixed to the input's Owner when the allocator runs, so each
            // allocated template belongs to one owner and every call builds a new one.
            var editorTemplate = new Func<DataTemplateInput, DataTemplate>(_ =>
           {
              // Each editor shows the luminaire that owns the lamps, which the click handler opens.
              var lampTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<Button>(ContentControl.ContentProperty, new Binding { Source = _.Owner, Mode = BindingMode.OneWay });
              // The allocator draws the lamps with the horizontal template, while the fixed
              // EditorTemplate below uses the vertical one.
              lampTemplate.VisualTree.SetValue(ContentControl.ContentTemplateProperty, LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Helper), "LampsHorizontalTemplate"));
              lampTemplate.VisualTree.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ShowLuminaireLamps));
              return lampTemplate;
           });
            
            // Lamps get both an allocator and a fixed EditorTemplate.
            Luminaire.LampsProperty.Metadata.ShowEditorDirectly = true;
            Luminaire.LampsProperty.Metadata.EditorTemplateAllocator = editorTemplate;
               // The fixed template has no input to read an owner from, so it binds Content to
               // SubPropertyParentValue of the nearest PropertyControl ancestor. It therefore
               // shows something only inside a PropertyControl.
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<Button>(ContentControl.ContentProperty, 
                  new Binding("SubPropertyParentValue") { Mode = BindingMode.OneWay, RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(PropertyControl), 1) });
               template.VisualTree.SetValue(ContentControl.ContentTemplateProperty, LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Helper), "LampsVerticalTemplate"));
               // Both forms open the same ShowLuminaireLamps handler.
               template.VisualTree.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ShowLuminaireLamps));
               Luminaire.LampsProperty.Metadata.EditorTemplate = template;

            // The driver follows the lamps pattern: an owner-bound button from the allocator and
            // an ancestor-bound button as fixed template. Both use DriverTemplate and the
            // ShowLuminaireDriver handler.
            var editorTemplateDriver = new Func<DataTemplateInput, DataTemplate>(_ =>
            {
               var lampTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<Button>(ContentControl.ContentProperty, new Binding { Source = _.Owner, Mode = BindingMode.OneWay });
               lampTemplate.VisualTree.SetValue(ContentControl.ContentTemplateProperty, LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Helper), "DriverTemplate"));
               lampTemplate.VisualTree.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ShowLuminaireDriver));
               return lampTemplate;
            });

            Luminaire.DriverProperty.Metadata.ShowEditorDirectly = true;
            Luminaire.DriverProperty.Metadata.EditorTemplateAllocator = editorTemplateDriver;
            var templatedDriver = LorsaRa.UI.WPF.Helper.CreateTemplate<Button>(ContentControl.ContentProperty, new Binding("SubPropertyParentValue") { Mode = BindingMode.OneWay, RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(PropertyControl), 1) });
            templatedDriver.VisualTree.SetValue(ContentControl.ContentTemplateProperty, LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Helper), "DriverTemplate"));
            templatedDriver.VisualTree.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ShowLuminaireDriver));
            Luminaire.DriverProperty.Metadata.EditorTemplate = templatedDriver;

            // Producer editor: a button bound to the input's Owner, showing Producer.Name.Current
            // through an inline TextBlock template, with SelectLuminaireProducer as click handler.
            // Unlike lamps and driver, it gets only an allocator and no fixed EditorTemplate.
            var productLamp = new Func<DataTemplateInput, DataTemplate>(_ =>
            {
               var lampTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<Button>(ContentControl.ContentProperty, new Binding { Source = _.Owner, Mode = BindingMode.OneWay });
               // If any step of Producer.Name.Current is null, the binding yields no value and the
               // text stays empty.
               lampTemplate.VisualTree.SetValue(ContentControl.ContentTemplateProperty,  LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding("Producer.Name.Current") { Mode = BindingMode.OneWay } ));
               lampTemplate.VisualTree.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(SelectLuminaireProducer));
               return lampTemplate;
            });
            LorsaRa.Products.Helper.ProducerProperty.Metadata.ShowEditorDirectly = true;
            LorsaRa.Products.Helper.ProducerProperty.Metadata.EditorTemplateAllocator = productLamp;

         }

         // Group
         {
            // Database-editor Group for luminaires: each call builds a view host bound two-way to
            // the fixed path Group.
            var editorTemplate = new Func<DataTemplateInput, DataTemplate>(
               (inputData) =>
               {
                  return LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<Group>(null,
                     ValueControl.SetupTwoWayBinding(null, "Group", UpdateSourceTrigger.PropertyChanged),
                  (host, g) =>
                  {
                     // The list comes from AllLuminaireGroups of the nearest parent
                     // LuminaireDatabaseEditorViewModel when that exists and is not null.
                     // Otherwise it flattens all groups under a new root created with false into a
                     // new NotifyChangeList.
                     var list = host.FindParentViewModel<DatabaseEditor.LuminaireDatabaseEditorViewModel>()?.AllLuminaireGroups
                                 ?? new NotifyChangeList<Group>(Helper.CreateRootLuminaireGroupWithChildren(false).Children.
                                 SelectMany(ch => ch.ThisAndAllChildren()), false);
                     return new LuminaireGroupSelectorViewModel(g, true, false, list);
                  });
               });
            // Registered for owner type Luminaire. The Lamp registration set earlier uses a
            // ComboBox instead.
            DatabaseEditor.Helper.GroupProperty.Metadata.EditorTemplateAllocator.SetFor(typeof(Luminaire), null, editorTemplate);
         }
         {
            // Parent Group
            var template = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<Group>(null, ValueControl.CreateAssigningEditorBinding(),
               (host, g) =>
               {
                  // The parent group selector prefers AvailableGroups from an enclosing
                  // NewLuminaireGroupViewModel, wrapped in a NotifyChangeList. Without one, it
                  // falls back to all groups under a new root.
                  var parent = host.FindParentViewModel<NewLuminaireGroupViewModel>();
                  var list = parent != null
                           ? new NotifyChangeList<Group>(parent.AvailableGroups, false)
                           : new NotifyChangeList<Group>(Helper.CreateRootLuminaireGroupWithChildren(false).Children.
                                       SelectMany(ch => ch.ThisAndAllChildren()), false);
                  return new LuminaireGroupSelectorViewModel(g, false, false, list);
               });
            // Registered with both selectors of SetFor left null.
            NewLuminaireGroupViewModel.ParentGroupIProperty.Metadata.AssigningEditorTemplate.SetFor(null, null, template);
         }

         // Lamps
         {
            // The lamp column data template from the plugin's resources becomes the direct editor
            // for the item of a lamp quantity.
            var lampTemplate = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Velnora), "LampsViewModelLampColumnTemplate");

            // Set Editor
            LorsaRa.Common.Metadata.IsReadOnly[ItemQuantity<Lamp, int>.ItemProperty.Metadata] = false;
            // Together with the IsReadOnly entry above, this and the next entry set all three
            // read-only flags on the lamp item's metadata to false.
            LorsaRa.Common.Metadata.IsReadOnlyValue[ItemQuantity<Lamp, int>.ItemProperty.Metadata] = false;
            LorsaRa.Common.Metadata.IsReadOnlyValueAccess[ItemQuantity<Lamp, int>.ItemProperty.Metadata] = false;

            ItemQuantity<Lamp, int>.ItemProperty.Metadata.AssigningEditorTemplate = lampTemplate;
            // With the editor shown directly, the lamp template appears in place of a viewer.
            ItemQuantity<Lamp, int>.ItemProperty.Metadata.ShowEditorDirectly = true;
         }

         // Uniformity
         {
            // UGR
            {
               // Each factor property gets its own template from a separate
               // CreateNumberViewerTemplate call, not one shared instance.
               UGR.UgrFactorProperty.Metadata.ViewerTemplate = ValueControl.CreateNumberViewerTemplate();
               UGR_NV361.UgrFactorProperty.Metadata.ViewerTemplate = ValueControl.CreateNumberViewerTemplate();
               GR.GrFactorProperty.Metadata.ViewerTemplate = ValueControl.CreateNumberViewerTemplate();
            }
         }

         // EvaluatedPointProperties
         {
            // Cylindric - Vector 3
            {
               // The cylindric axis direction reuses the Vector3EditorTemplate held by the
               // application's BuildingDesignInitialization.
               IlluminationCylindric.AxisDirectionProperty.Metadata.AssigningEditorTemplate = AppInitialization<BuildingDesignInitialization>.Instance.Vector3EditorTemplate;
            }
        }

         {
            // Current Luminaire Editor Template
            {
               Helper.LuminaireModelFactoryIdProperty.Metadata.ShowEditorDirectly = true;
               // The binding has no path and is one way, so the view host's lambda receives the
               // bound object itself, typed as Luminaire, not the id. A null object creates no
               // view model.
               Helper.LuminaireModelFactoryIdProperty.Metadata.EditorTemplateAllocator = input =>
               {
                  return LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<Luminaire>(null, new Binding { Mode = BindingMode.OneWay }, (host, l) => l == null ? null : new DatabaseEditor.LuminaireModelViewModel(l));
               };
            }

            // Body Color
            {
               Helper.LuminaireBodyColorProperty.Metadata.EditorTemplateAllocator =
                  input =>
                  {
                     // This local holds a binding, not a template: it is built on the input's
                     // path, with the color converter translating between the stored value and the
                     // picker's Color.
                     var editorTemplate = ValueControl.CreateAssigningEditorBinding(input.GetBindingPath(), LorsaRa.UI.WPF.Colors.ColorConverter.Instance);

                     var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ColorPicker>(LorsaRa.UI.WPF.Colors.ColorPicker.ColorProperty, editorTemplate);
                     // The picker opens as a drop-down and hides the alpha editor.
                     template.VisualTree.SetValue(ColorPicker.DropDownModeProperty, true);
                     template.VisualTree.SetValue(ColorPicker.ShowAlphaEditorProperty, false);

                     return template;
                  };
            }

            // Color temperature
            {
               // Color temperature: the step comes from StepChange metadata for this property,
               // owner and context. When that lookup returns NaN, the step is 1, so each up or
               // down click changes the value by 1.
               Lamp.ColorTemperatureProperty.Metadata.EditorTemplateAllocator = itemTemplate =>
               {
                  var valueTemplate = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Velnora), "ColorTemperatureEditorView");
                  var propertyStep = LorsaRa.Common.Metadata.StepChange.GetValue(itemTemplate.Property.Metadata, itemTemplate.Owner, itemTemplate.Context);
                  if (double.IsNaN(propertyStep))
                     propertyStep = 1;
                  // The step is read once per allocation and captured by the lambda, so every view
                  // model from this template uses it.
                  return LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<double>(valueTemplate, ValueControl.CreateAssigningEditorBinding(itemTemplate.GetBindingPath()),
                  (host, temperature) => new UpDownDoubleViewModel(temperature) { Step = propertyStep });
               };
            }

            // Illumination Class 
            {
               // Illumination class editor: the view model gets the class as its Model and, when
               // found, the roadway scene node.
               var template = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<IlluminationClassBase>(null,
                                        ValueControl.CreateAssigningEditorBinding(),
                                        (host, illuminationClass) =>
                                        {
                                           var viewmodel = new BuildingDesign.Velnora.Roads.IlluminationClasses.IlluminationClassViewModel();
                                           viewmodel.Model = illuminationClass;
                                           if (host?.FindParent<PropertyControl>() is { } cont)
                                           {
                                              // For a sub-property, the road way is the parent
                                              // property's value on the control's item; otherwise
                                              // it is the item itself. A value that is not an
                                              // ISceneNode<Vector3> gives null, and a host with no
                                              // PropertyControl parent leaves RoadWay unassigned.
                                              if (cont.Property is SubProperty subp)
                                                 viewmodel.RoadWay = subp.Parent[cont.Item] as LorsaRa.Modelling.Scene.Nodes.ISceneNode<Vector3>;
                                              else viewmodel.RoadWay = cont.Item as LorsaRa.Modelling.Scene.Nodes.ISceneNode<Vector3>;
                                           }
                                           return viewmodel;
                                        });
               Helper.IlluminationClassProperty.Metadata.AssigningEditorTemplate = template;
            }
            // Additonal PClasses
            {
               // The vertical P-class editor offers the six classes EV1 to EV6, with the view
               // model's ValueConverter on the binding.
               var template = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<IlluminationClassBase>(null, ValueControl.CreateAssigningEditorBinding(converter: AdditionalPClassIlluminationClassViewModel.ValueConverter),
                                               (host, m) => new AdditionalPClassIlluminationClassViewModel(EVClass.EV1, EVClass.EV2, EVClass.EV3, EVClass.EV4, EVClass.EV5, EVClass.EV6));
               Helper.ComputePClassVerticalIlluminationProperty.Metadata.AssigningEditorTemplate = template;
            }
            {
               // The semicylinder variant offers SC1 to SC9 from one array, created once and
               // captured by the lambda, so every view model it creates shares that array.
               var pClasses = new IlluminationClassBase[]
               { SCClass.SC1  , SCClass.SC2  , SCClass.SC3  , SCClass.SC4  , SCClass.SC5  , SCClass.SC6  , SCClass.SC7  , SCClass.SC8  , SCClass.SC9 };
               var template = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<IlluminationClassBase>(null,
                                              ValueControl.CreateAssigningEditorBinding(converter: BuildingDesign.Velnora.Roads.IlluminationClasses.AdditionalPClassIlluminationClassViewModel.ValueConverter),
                                              (host, m) => new AdditionalPClassIlluminationClassViewModel(pClasses));
               Helper.ComputePClassSemicylinderIlluminationProperty.Metadata.AssigningEditorTemplate = template;
            }

            // Traffic Lightning Situation
            {
               // A TrafficLightingSituationEditorViewModel per host. This CreateViewHostTemplate
               // overload is called without a binding.
               var template = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<IlluminationClassBase>(null,
                                              (host, m) => new Roads.TrafficLightingSituation.TrafficLightingSituationEditorViewModel());
               Roads.TrafficLightingSituation.TrafficLightingSituation.TrafficLightingSituationTypeProperty.Metadata.AssigningEditorTemplate = template;
            }

            // TraficDirections 
            {
               // The view model type is given as the second type argument instead of through a
               // factory lambda.
               var template = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<TraficDirection[], TraficDirectionsEditorViewModel>(null,
                                           ValueControl.CreateAssigningEditorBinding());
               Helper.TraficDirectionsProperty.Metadata.AssigningEditorTemplate = template;
            }
            // CrosswalkRequirement
            {
               // Crosswalk requirement items show main over additional area illumination; for
               // example, 10 and 5 give "10 / 5". Any other item passes through unchanged.
               itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty,
                  new Binding
                  {
                     Converter = new DelegateConverter(_ =>
                     {
                        if (_ is CrosswalkRequirement mo)
                           return $"{mo.MainAreaIllumination} / {mo.AdditionalAreaIllumination}";
                        return _;
                     }),
                     Mode = BindingMode.OneTime
                  }
               );
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty,
                  ValueControl.CreateAssigningEditorBinding());
               template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
               // CrosswalkRequirement.Options is read once, when this line runs.
               template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, CrosswalkRequirement.Options);
               resources.Add(template, ValueControl.AssigningEditorContext, typeof(CrosswalkRequirement));
            }

            // ISportRequirements
            {
               // Sport requirements and reference areas are both viewed as their Name in a
               // TextBlock.
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, nameof(ISportRequirements.Name));
               resources.Add(template, ValueControl.ViewerContext, typeof(ISportRequirements));
            }

            // ReferenceArea
            {
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, nameof(ReferenceArea.Name));
               resources.Add(template, ValueControl.ViewerContext, typeof(ReferenceArea));
            }
            {
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
               // ItemsSource is bound instead of set because the items depend on the edited value.
               // The binding finds the nearest PropertyControl ancestor, and being OneTime, it
               // computes the list once per ComboBox.
               template.VisualTree.SetBinding(ItemsControl.ItemsSourceProperty,
                  new Binding
                  {
                     Mode = BindingMode.OneTime,
                     RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(PropertyControl), 1),
                     Converter = new DelegateConverter(v =>
                     {
                        var pc = v as PropertyControl;
                        // No PropertyControl, a value that is not a ReferenceArea, or a null or
                        // empty ReferenceAreas on the parent each give null, which leaves the
                        // ComboBox without items.
                        if (TypeHelper.IsNull(pc)) return null;
                        var ra = pc.Value as ReferenceArea;
                        if (TypeHelper.IsNull(ra)) return null;
                        if (LorsaRa.Common.Collections.Helper.IsNullOrEmpty(ra.Parent!.ReferenceAreas)) return null;
                        // Keeps areas whose SportLocations contain every flag of the parent's
                        // SportLocation. For example, with parent location A, an area marked A and
                        // B stays and an area marked only B is dropped; a zero parent location
                        // keeps all areas.
                        return ra.Parent!.ReferenceAreas.Where(a => a.SportLocations.HasFlag(ra.Parent.SportLocation));
                     })
                  });
               // Items show the area name, with the vertical-illumination label added after a dash
               // for vertical areas.
               itemTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty,
                  new Binding
                  {
                     Converter = new DelegateConverter(v =>
                     {
                        var ra = v as ReferenceArea;
                        if (TypeHelper.IsNull(ra)) return null;
                        if (ra.IsAreaVertical)
                           return $"{ra.Name} - {Properties.Resources.IlluminationVertical}";
                        return ra.Name;
                     }),
                     Mode = BindingMode.OneTime
                  });
               template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
               Sport.Helper.ReferenceAreaProperty.Metadata.AssigningEditorTemplate = template;
            }
         }

         // Node tooltips
         BuildingDesign.Project.NodeTooltipTemplateSelector.Instance.Data[nameof(Luminaire)] = Helper.LuminaireNodeTooltipTemplateKey;
         {
            // Property editors
            {
               // One call covers all seventeen properties listed. Several are passed through their
               // Property member to obtain an IProperty.
               LorsaRa.UI.WPF.PropertyDefinitions.Helper.SetupDirectEditor(new IProperty[]
               {
                  LorsaRa.Products.Electrical.Luminaire.RatioProperty,
                  Helper.LuminaireMaintenanceTypeProperty,
                  LorsaRa.Products.Helper.EfficiencyProperty.Property,
                  LorsaRa.Products.Helper.WidthProperty.Property, 
                  LorsaRa.Products.Helper.DepthProperty.Property,
                  LorsaRa.Products.Helper.HeightProperty.Property,
                  LorsaRa.Products.Helper.InputPowerProperty.Property,
                  LorsaRa.Products.Helper.LifetimeProperty.Property,
                  LorsaRa.Products.Electrical.Helper.LuminousWidthProperty.Property,
                  LorsaRa.Products.Electrical.Helper.LuminousDepthProperty.Property,
                  LorsaRa.Products.Electrical.Helper.LuminousHeightProperty.Property,
                  LorsaRa.Products.Electrical.Helper.LuminousHeightC90Property.Property,
                  LorsaRa.Products.Electrical.Helper.LuminousHeightC180Property.Property,
                  LorsaRa.Products.Electrical.Helper.LuminousHeightC270Property.Property,
                  LorsaRa.Products.Helper.HangingHeightProperty.Property, 
                  LorsaRa.Products.Electrical.Lamp.LuminousFluxProperty, 
                  LorsaRa.Products.Electrical.Lamp.ColorRenderingIndexProperty
               });
            }

            // Replace Lamps
            {
               // Producer choice for lamp replacement: items come from the AvailableProducers
               // member of the same edited item.
               var template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
               template.VisualTree.SetBinding(ItemsControl.ItemsSourceProperty, PropertyControl.CreateOtherItemPropertyBinding("AvailableProducers", null));
               template.VisualTree.SetValue(ItemsControl.IsTextSearchEnabledProperty, true);
               template.VisualTree.SetValue(ItemsControl.IsTextSearchCaseSensitiveProperty, false);
               // Text search matches against Name.Current of each producer, ignoring case.
               template.VisualTree.SetValue(TextSearch.TextPathProperty, $"{nameof(Subject.Name)}.{nameof(ResourceValue<string>.Current)}");
               DatabaseEditor.ReplaceLampsViewModel.ProducerIProperty.Metadata.AssigningEditorTemplate = template;
            }

            // Road way class
            {
               // Roadway class is edited through a RoadwayClassSelectorViewModel over the RTable
               // value.
               var vdtemplate = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<RTable, RoadwayClassSelectorViewModel>(null,
                           ValueControl.CreateAssigningEditorBinding());
               Helper.RoadWayClassProperty.Metadata.AssigningEditorTemplate = vdtemplate;
            }

            // Image Editor
            {
               // The filter follows the description|patterns form of file dialogs and limits the
               // choice to bmp, jpg, jpeg, gif, png and tif files.
               var template = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<Uri>(null,
                  (host, m) => new UriEditorViewModel { Model = m, Filter = BuildingDesign.Properties.Resources.ImageFiles + "|*.bmp;*.jpg;*.jpeg;*.gif;*.png;*.tif" });
               Luminaire.ImageProperty.Metadata.AssigningEditorTemplate = template;
            }

            // SportLightingClass
            {
               {
                  // SportLightingClass gets a plain EnumEditor and EnumViewer without label
                  // dictionaries, unlike the symmetry templates above.
                  var template = LorsaRa.UI.WPF.Helper.CreateTemplate<EnumEditor.Unitialized>(EnumEditor.ValueProperty, ValueControl.CreateAssigningEditorBinding());
                  resources.Add(template, ValueControl.AssigningEditorContext, typeof(SportLightingClass));
               }
               {
                  // Viewer counterpart, registered under the viewer context.
                  var template = LorsaRa.UI.WPF.Helper.CreateTemplate<EnumViewer>(EnumViewer.ValueProperty, "");
                  resources.Add(template, ValueControl.ViewerContext, typeof(SportLightingClass));
               }
            }
         }
      }
   }
}
