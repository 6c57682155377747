/*
 * Shows the luminaires used in the current project with their quantities, and offers commands to
 * act on that list. The static constructor runs once per process and builds shared column
 * definitions, viewer templates and report column widths; it also writes metadata onto the shared
 * product properties. Each instance binds its four commands and loads the list from the current
 * project editor. The clipboard and CAD exports both read UsedLuminaires in position, type, name,
 * lamps, quantity order. Replace rewrites matching luminaire groups in the scene, then rebuilds
 * the list and reselects the new luminaire, so bindings to UsedLuminaires see a fresh list rather
 * than an edited one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Data;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF;
using System.Windows.Data;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using Project = BuildingDesign.Project;
using BuildingDesign.Project;
using BuildingDesign.Velnora.LuminaireGroups;
using LorsaRa.UI.WPF.UserSettings;
using LorsaRa.Common;
using LorsaRa.DesignCenter;
using System.Collections.ObjectModel;
using LorsaRa.Common.Factories;
using Binding = System.Windows.Data.Binding;

namespace BuildingDesign.Velnora.UsedLuminairesWizard
{
	public class UsedLuminairesEditor : Control
	{
		/// <summary>
		/// Routed commands handled by this control; each is bound in the instance constructor
		/// together with a CanExecute handler.
		/// </summary>
		public static readonly RoutedUICommandEx ExportToCADCommand= new RoutedUICommandEx(Properties.Resources.ExportToCAD, null, "ExportToCAD", typeof(UsedLuminairesEditor));
		public static readonly RoutedUICommandEx SaveToUserDatabaseCommand = new RoutedUICommandEx(Properties.Resources.SaveToUserDatabase, null, "SaveToUserDatabase", typeof(UsedLuminairesEditor));
		public static readonly RoutedUICommandEx ReplaceLuminaireCommand = new RoutedUICommandEx(Properties.Resources.ReplaceLuminaire, null, "ReplaceLuminaire", typeof(UsedLuminairesEditor));

		/// <summary>
		/// Column properties that read through a row's Item to the luminaire, or read the row's own
		/// Quantity; they are assigned only in the static constructor and shared by every instance
		/// and report.
		/// </summary>
		public static readonly IProperty TypeProperty;
		public static readonly IProperty LuminaireNameProperty;
		public static readonly IProperty PositionProperty;
		public static readonly IProperty LampsProperty;
		public static readonly IProperty ProducerProperty;
		public static readonly IProperty LuminousCharacteristicProperty;
		public static readonly IProperty AppearancesProperty;
		public static readonly IProperty QuantityProperty;
		
		/// <summary>
		/// Static collections, so every editor instance and every report sees the same column lists
		/// and the same metadata edits.
		/// </summary>
		private static ObservableCollection<IProperty> _itemsProperties;
		private static ObservableCollection<IProperty> _lampProperties;
		private static ObservableCollection<IProperty> _reportLuminaireProperties;
		private static ObservableCollection<IProperty> _luminaireProperties;
		
		/// <summary>
		/// Registered without metadata, so both values stay null until something sets them; the
		/// instance constructor fills UsedLuminaires.
		/// </summary>
		public static readonly DependencyProperty SelectedItemProperty;
		public static readonly DependencyProperty UsedLuminairesProperty;

		static UsedLuminairesEditor()
		{
			SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(ItemQuantityWritable<Luminaire, int>), typeof(UsedLuminairesEditor));
			UsedLuminairesProperty = DependencyProperty.Register("UsedLuminaires", typeof(IList<ItemQuantityWritable<Luminaire, int>>), typeof(UsedLuminairesEditor));
			// Makes the control look up a default style keyed by its own type, which is where its
			// visual layout comes from.
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(UsedLuminairesEditor), new FrameworkPropertyMetadata(typeof(UsedLuminairesEditor)));
			
			_itemsProperties = new ObservableCollection<IProperty>();
			_reportLuminaireProperties = new ObservableCollection<IProperty>();
			
			// Plain luminaire columns (type, name, producer, position, lamps), bound directly to
			// Luminaire objects rather than to quantity rows.
			_luminaireProperties = new ObservableCollection<IProperty>();
			_luminaireProperties.Add(Product.TypeProperty);
			_luminaireProperties.Add(ItemWithNameDescription<Product>.NameProperty);
			_luminaireProperties.Add(Product.ProducerProperty);
			_luminaireProperties.Add(LorsaRa.Products.Helper.PositionProperty.Property);
			_luminaireProperties.Add(Luminaire.LampsProperty);

			// The last argument passes "UsedLuminairesEditor", as every other metadata write in
			// this constructor does. The metadata object belongs to the shared
			// Product.ProducerProperty and is not a copy.
			LorsaRa.Common.Metadata.IsEnabled.SetValue(Product.ProducerProperty.Metadata, true, null, "UsedLuminairesEditor");

			// FindResource throws if the key is missing, and the as-cast yields null if the
			// resource is not a DataTemplate; this lookup requires Application.Current when the
			// type is first used.
			var template = Application.Current.FindResource(
				new ComponentResourceKey(
					typeof (Velnora),
					"ItemQuantityLampTextTemplate")) as DataTemplate;

			// Lamps are shown as a vertical, transparent, top-aligned ListViewer, and each lamp
			// entry is rendered with the template looked up above.
			var lampsTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<ListViewer>(ListViewer.ItemsProperty, "");
			lampsTemplate.VisualTree.SetValue(ListViewer.ItemsOrientationProperty, Orientation.Vertical);
			lampsTemplate.VisualTree.SetValue(ListViewer.ItemTemplateProperty, template);
			lampsTemplate.VisualTree.SetValue(BackgroundProperty, Brushes.Transparent);
			lampsTemplate.VisualTree.SetValue(VerticalAlignmentProperty, VerticalAlignment.Top);

			// The lamps column becomes read-only and gets the ListViewer template above; both
			// writes go to Luminaire.LampsProperty's own metadata.
			LorsaRa.Common.Metadata.IsReadOnly.SetValue(Luminaire.LampsProperty.Metadata, true, null, "UsedLuminairesEditor");
			LorsaRa.Common.WPF.Metadata.ViewerTemplate.SetValue(Luminaire.LampsProperty.Metadata, lampsTemplate, null, "UsedLuminairesEditor");

			{
				// Base property mapping a quantity row to its Luminaire; every SubProperty below
				// reads through this Item.
				var property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ItemQuantityWritable<Luminaire, int>>("Item", true, false);
				LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("Luminaire"), null, null);

				TypeProperty = property.SubProperty(Product.TypeProperty);
				// This is set on the Item property's metadata after TypeProperty was derived from
				// it.
				LorsaRa.Common.Metadata.IsReadOnly[property.Metadata] = true;
				// Editor grid columns, in order: luminaire item, luminous characteristic,
				// appearances, quantity.
				_itemsProperties.Add(property);

				LuminaireNameProperty = property.SubProperty(ItemWithNameDescription<Product>.NameProperty);
				LorsaRa.Common.Metadata.IsReadOnly[LuminaireNameProperty.Metadata] = true;
				PositionProperty = property.SubProperty(LorsaRa.Products.Helper.PositionProperty.Property);
				ProducerProperty = property.SubProperty(Product.ProducerProperty);
				LampsProperty = property.SubProperty(Luminaire.LampsProperty);
				LuminousCharacteristicProperty = property.SubProperty(Luminaire.LuminousCharacteristicProperty);
				_itemsProperties.Add(LuminousCharacteristicProperty);
				
				AppearancesProperty =  property.SubProperty(Product.AppearancesProperty);
				// The appearances column opts out of passing its viewer template straight to a
				// data grid column; the custom template below is set as its viewer instead.
				LorsaRa.UI.WPF.PropertyDefinitions.Metadata.DirectViewerTemplateToDataGridColumn[AppearancesProperty.Metadata] = false;
				
				// One-way binding through the appearances converter feeds the image viewer's
				// ImageUri, so the grid shows a picture rather than raw appearance data.
				var binding = new Binding
				{
					Mode = BindingMode.OneWay,
					Converter = RemoteImageAppearanceViewer.AppearancesConverter.Instance
				};

				var appearancesTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<RemoteImageAppearanceViewer>(
					RemoteImageAppearanceViewer.ImageUriProperty, binding);

				// Images are capped at 150 units high and centred, with a 3-unit margin around the
				// image.
				appearancesTemplate.VisualTree.SetValue(MaxHeightProperty, 150.0);
				appearancesTemplate.VisualTree.SetValue(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
				appearancesTemplate.VisualTree.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
				appearancesTemplate.VisualTree.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
				appearancesTemplate.VisualTree.SetValue(RemoteImageAppearanceViewer.ImageMarginProperty, new Thickness(3));

				LorsaRa.Common.WPF.Metadata.ViewerTemplate.SetValue(AppearancesProperty.Metadata, appearancesTemplate, null, "UsedLuminairesEditor");
				_itemsProperties.Add(AppearancesProperty);

				// Quantity is read straight from the row, not through Item; it is read-only and
				// shown right-aligned in a padded TextBlock.
				QuantityProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ItemQuantityWritable<Luminaire, int>>("Quantity", true, false);

				var quantityTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, "");
				quantityTemplate.VisualTree.SetValue(MarginProperty, new Thickness(5));
				quantityTemplate.VisualTree.SetValue(VerticalAlignmentProperty, VerticalAlignment.Top);
				quantityTemplate.VisualTree.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);

				LorsaRa.Common.WPF.Metadata.ViewerTemplate[QuantityProperty.Metadata] = quantityTemplate;
				LorsaRa.UI.WPF.PropertyDefinitions.Metadata.DirectViewerTemplateToDataGridColumn[QuantityProperty.Metadata] = false;
				LorsaRa.Common.Metadata.Name[QuantityProperty.Metadata] = BuildingDesign.Properties.Resources.Quantity;
				LorsaRa.Common.Metadata.IsReadOnly[QuantityProperty.Metadata] = true;
				_itemsProperties.Add(QuantityProperty);
				
				// Report table columns; the star widths sum to 1.0, so type and name each take
				// 30%, producer 20%, and position and quantity 10% each.
				_reportLuminaireProperties.Add(TypeProperty);
				_reportLuminaireProperties.Add(LuminaireNameProperty);
				_reportLuminaireProperties.Add(ProducerProperty);
				_reportLuminaireProperties.Add(PositionProperty);
				_reportLuminaireProperties.Add(QuantityProperty);
				LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[TypeProperty.Metadata] = new GridLength(0.3, GridUnitType.Star);
				LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[LuminaireNameProperty.Metadata] = new GridLength(0.3, GridUnitType.Star);
				LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[ProducerProperty.Metadata] = new GridLength(0.2, GridUnitType.Star);
				LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[PositionProperty.Metadata] = new GridLength(0.1, GridUnitType.Star);
				LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[QuantityProperty.Metadata] = new GridLength(0.1, GridUnitType.Star);
			}
			// Seven columns for lamp rows (ItemQuantity<Lamp, int>): six lamp fields read through
			// Item, plus Quantity.
			_lampProperties = new ObservableCollection<IProperty>();
			{
				var property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ItemQuantity<Lamp, int>>("Item", true, false);
				_lampProperties.Add(property.SubProperty(Product.TypeProperty));
				_lampProperties.Add(property.SubProperty(ItemWithNameDescription<Product>.NameProperty));
				_lampProperties.Add(property.SubProperty(Product.ProducerProperty));
				_lampProperties.Add(property.SubProperty(Lamp.ColorRenderingIndexProperty));
				_lampProperties.Add(property.SubProperty(Lamp.ColorTemperatureProperty));
				_lampProperties.Add(property.SubProperty(Lamp.LuminousFluxProperty));

				var quantityProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ItemQuantity<Lamp, int>>("Quantity", true, false);
				LorsaRa.Common.Metadata.Name.SetValue(quantityProperty.Metadata, new ResourceValue<string>("Quantity"), null, null);
				_lampProperties.Add(quantityProperty);
			}
		}

		/// <summary>
		/// Needs a current project editor that is a ProjectEditor; the luminaire list is read from
		/// that editor's project when the control is created.
		/// </summary>
		public UsedLuminairesEditor()
		{
            this.SetControlPath("UsedLuminairesEditor");

            this.CommandBindings.Add(new CommandBinding(ExportToCADCommand, OnExportToCAD, OnCanExportToCAD));
			this.CommandBindings.Add(new CommandBinding(SaveToUserDatabaseCommand, OnSaveToUserDatabase, OnCanSaveToUserDatabase));
			this.CommandBindings.Add(new CommandBinding(CommandHelper.ClipboardCopyCommand, OnClipboardCopy, OnCanClipboardCopy));
			this.CommandBindings.Add(new CommandBinding(ReplaceLuminaireCommand, OnReplaceLuminaire, OnCanReplaceLuminaire));

			// The current project is reached through the application's main page singleton; this
			// is the same lookup that OnReplaceLuminaire uses.
			var page = ((AppInitialization<MainPage, BuildingDesignInitialization>) AppInitialization<MainPage, BuildingDesignInitialization>.Instance).Page;
			var editor = page.ProjectsEditor.GetCurrentProjectEditor() as ProjectEditor;

			// Each used-luminaire record becomes a writable row, with its quantity converted to
			// int, and the list is materialised with ToList so the property holds a fixed
			// snapshot.
			UsedLuminaires = LuminaireData.GetUsedLuminaires((Project.Project)editor.Project, false).Select(d => new ItemQuantityWritable<Luminaire, int>(d.Luminaire, (int)d.Quantity)).ToList();
		}

		/// <summary>
		/// Lamp columns for reports, built once in the static constructor.
		/// </summary>
		public static IEnumerable<IProperty> LuminaireLampsReportProperties
		{
			get { return _lampProperties; }
		}

		public static IEnumerable<IProperty> UsedLuminairesReportProperties
		{
			get { return _reportLuminaireProperties; }
		}

		/// <summary>
		/// An instance property that still returns the shared static collection, so changes made
		/// through one editor show in all of them.
		/// </summary>
		public ObservableCollection<IProperty> ItemsProperties
		{
			get { return _itemsProperties; }
		}
		
		public static ObservableCollection<IProperty> LuminaireProperties
		{
			get { return _luminaireProperties; }
		}

		public IList<ItemQuantityWritable<Luminaire, int>> UsedLuminaires
		{
			get { return (IList<ItemQuantityWritable<Luminaire, int>>)GetValue(UsedLuminairesProperty); }
			set { SetValue(UsedLuminairesProperty, value); }
		}

		public ItemQuantityWritable<Luminaire, int> SelectedItem
		{
			get { return (ItemQuantityWritable<Luminaire, int>)GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty, value); }
		}

		/// <summary>
		/// Copy is enabled only when the list has rows.
		/// </summary>
		private void OnCanClipboardCopy(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = !UsedLuminaires.IsNullOrEmpty();

		}

		/// <summary>
		/// Builds tab-separated text with a header line and then one line per row, each ending in
		/// \n; for example, a row with quantity 4 ends in "\t4\n". Column order is position, type,
		/// name, lamps, quantity, which differs from the report column order.
		/// </summary>
		private void OnClipboardCopy(object sender, ExecutedRoutedEventArgs e)
		{
			string data = string.Empty;
			data += Properties.Resources.LuminairePositionPropertyName + "\t";
			data += LorsaRa.Products.Properties.Resources.Type + "\t";
			data += LorsaRa.Common.Properties.Resources.Name + "\t";
			data += BuildingDesign.Velnora.Properties.Resources.Lamps + "\t";
			data += BuildingDesign.Properties.Resources.Quantity + "\n";

			IList<ItemQuantityWritable<Luminaire, int>> usedLuminaireses = UsedLuminaires;
			foreach (ItemQuantityWritable<Luminaire, int> used in usedLuminaireses)
			{
				data += used.Item.Position().CurrentOrDefault() + "\t";
				data += used.Item.Type.CurrentOrDefault() + "\t";
				data += used.Item.Name.CurrentOrDefault() + "\t";
				data += used.Item.GetLuminaireLampsString() + "\t";
				data += used.Quantity.ToString() + "\n";
			}
			// The text is placed on the clipboard as Unicode text.
			BuildingDesign.Project.Helper.SetClipboardData(DataFormats.UnicodeText, data);
		}

		private void OnCanExportToCAD(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = !UsedLuminaires.IsNullOrEmpty();
		}

		/// <summary>
		/// Draws the list as a ruled table in the attached CAD drawing, anchored at a point the
		/// user picks. Text is placed downward from that point, and row heights are measured from
		/// the text that was drawn.
		/// </summary>
		private void OnExportToCAD(object sender, ExecutedRoutedEventArgs e)
		{
			// If attaching fails, nothing is drawn. On success, the using declaration disposes the
			// attachment when the method exits.
			if (!BuildingDesign.CAD.CADProvider.Instance.TryAttach(out var connection, true))
			{
				return;
			}
			using var attachment = connection;

			var cadInterop = BuildingDesign.CAD.CADProvider.Instance.ActiveInterop;

			// Column widths in drawing units before DwgScale. The running sums give x offsets
			// position 0, type 20, name 50, lamps 100 and quantity 150, so tableWidth is 165.
			double position = 20.0;
			double type = 30.0;
			double name = 50.0;
			double lamps = 50.0;
			double quantity = 15.0;

			double positionX = 0;
			double typeX = positionX + position;
			double nameX = typeX + type;
			double lampsX = nameX + name;
			double quantityX = lampsX + lamps;
			double tableWidth = quantityX + quantity;

			// The current foreground window is saved before CAD is focused, so it can be restored
			// if the point pick is cancelled.
			int windowForegroundWindow = BuildingDesign.CAD.WindowOperations.GetHwndForegroundWindow();

			cadInterop.FocusCad();
			// A null point means no base point was given; the previous window is brought back and
			// nothing is drawn.
			double[] basePoint = cadInterop.GetPoint(BuildingDesign.CAD.Properties.Resources.FirstPoint);
			if (basePoint == null)
			{
				BuildingDesign.CAD.WindowOperations.SetHwndForegroundWindow(windowForegroundWindow);
				return;
			}

			IList<ItemQuantityWritable<Luminaire, int>> usedLuminaireses = UsedLuminaires;

			double[] min;
			double[] max;
			double size;
			// The vertical cursor starts 2 units below the top border. Each text block is inset 1
			// unit from its column's left edge and is 2 units narrower than the column, with
			// height and width multiplied by DwgScale.
			double yOffset = -2;

	        // Top border of the table.
	        cadInterop.AddLine(basePoint, cadInterop.AddCADPoint(basePoint, tableWidth, 0, 0));

            // Only the position header is kept as a dynamic object, because its bounding box alone
            // sets the header row height.
            dynamic positionText = cadInterop.AddMText(cadInterop.AddCADPoint(basePoint, positionX + 1, yOffset, 0),
	                       (position - 2)*cadInterop.DwgScale, 2*cadInterop.DwgScale,
			               BuildingDesign.Velnora.Properties.Resources.LuminairePositionPropertyName);
			cadInterop.AddMText(cadInterop.AddCADPoint(basePoint, typeX + 1, yOffset, 0),
			                       (type - 2) * cadInterop.DwgScale, 2 * cadInterop.DwgScale,
			                       LorsaRa.Products.Properties.Resources.Type);
			cadInterop.AddMText(cadInterop.AddCADPoint(basePoint, nameX + 1, yOffset, 0),
			                       (name-2) * cadInterop.DwgScale, 2 * cadInterop.DwgScale,
			                       LorsaRa.Common.Properties.Resources.Name);
			cadInterop.AddMText(cadInterop.AddCADPoint(basePoint, lampsX + 1, yOffset, 0),
			                       (lamps - 2) * cadInterop.DwgScale, 2 * cadInterop.DwgScale,
			                       BuildingDesign.Velnora.Properties.Resources.Lamps);
			cadInterop.AddMText(cadInterop.AddCADPoint(basePoint, quantityX + 1, yOffset, 0),
			                       (quantity - 2) * cadInterop.DwgScale, 2 * cadInterop.DwgScale,
			                       BuildingDesign.Properties.Resources.Quantity);
			// The measured height is divided by DwgScale to get back to unscaled units. For
			// example, a header 2 units tall moves yOffset from -2 to -8.
			positionText.GetBoundingBox(out min, out max);
			size = Math.Abs(max[1] - min[1])/cadInterop.DwgScale;

			yOffset -= size + 4;

			foreach (ItemQuantityWritable<Luminaire, int> usedLuminairese in usedLuminaireses)
			{
				// A separator line is drawn 2 units above each row's text. For the first row that
				// is -6 when yOffset is -8.
				cadInterop.AddLine(cadInterop.AddCADPoint(basePoint, 0, yOffset + 2, 0), cadInterop.AddCADPoint(basePoint, tableWidth, yOffset + 2, 0));
                
				cadInterop.AddMText(cadInterop.AddCADPoint(basePoint, positionX + 1, yOffset, 0),
				                (position - 2)*cadInterop.DwgScale, 2*cadInterop.DwgScale,
				                usedLuminairese.Item.Position().CurrentOrDefault());
				cadInterop.AddMText(cadInterop.AddCADPoint(basePoint, typeX + 1, yOffset, 0),
				                (type - 2) * cadInterop.DwgScale, 2 * cadInterop.DwgScale,
				                usedLuminairese.Item.Type.CurrentOrDefault());
				dynamic nameText = cadInterop.AddMText(cadInterop.AddCADPoint(basePoint, nameX + 1, yOffset, 0),
				                (name-2) * cadInterop.DwgScale, 2 * cadInterop.DwgScale,
				                usedLuminairese.Item.Name.CurrentOrDefault());
				dynamic lampsText = cadInterop.AddMText(cadInterop.AddCADPoint(basePoint, lampsX + 1, yOffset, 0),
				                (lamps - 2) * cadInterop.DwgScale, 2 * cadInterop.DwgScale,
				                usedLuminairese.Item.GetLuminaireLampsString());
				cadInterop.AddMText(cadInterop.AddCADPoint(basePoint, quantityX + 1, yOffset, 0),
				                (quantity - 2) * cadInterop.DwgScale, 2 * cadInterop.DwgScale,
				                usedLuminairese.Quantity.ToString());

			    // Only the name and lamps cells are measured, so text in the other columns does
			    // not change the row spacing.
			    min = null;
			    max = null;
				nameText.GetBoundingBox(out min, out max);
			    double size1 = Math.Abs(max[1] - min[1])/cadInterop.DwgScale;

                min = null;
			    max = null;
                lampsText.GetBoundingBox(out min, out max);
				size = Math.Abs(max[1] - min[1]) / cadInterop.DwgScale;

				// The row advances by the taller of the two measured cells plus 3 units. For
				// example, heights of 2 and 6 move the cursor down by 9.
				yOffset -= Math.Max(size1, size) + 3;

			}


			// The bottom border sits at the same yOffset + 2 level that a next row's separator
			// would use.
			cadInterop.AddLine(cadInterop.AddCADPoint(basePoint, 0, yOffset + 2, 0), cadInterop.AddCADPoint(basePoint, tableWidth, yOffset + 2, 0));
            
			// Only the left and right outer borders are drawn, from the top line to the bottom
			// line; no vertical lines are drawn between columns.
			cadInterop.AddLine(basePoint, cadInterop.AddCADPoint(basePoint, 0, yOffset + 2, 0));
			cadInterop.AddLine(cadInterop.AddCADPoint(basePoint, tableWidth, 0, 0), cadInterop.AddCADPoint(basePoint, tableWidth, yOffset + 2, 0));
		}

		/// <summary>
		/// Save and Replace are enabled only when a row is selected, which lets their handlers use
		/// SelectedItem without a null check.
		/// </summary>
		private void OnCanSaveToUserDatabase(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = !(SelectedItem == null);
		}

		/// <summary>
		/// Returns without a message when a luminaire with the same invariant type and name is
		/// already in the user database, or when import is disabled. The duplicate check runs
		/// first.
		/// </summary>
		private void OnSaveToUserDatabase(object sender, ExecutedRoutedEventArgs e)
		{
			if (Helper.IsLuminaireInUserDatabase(SelectedItem.Item.Type.Invariant, SelectedItem.Item.Name.Invariant))
			{
				return;
			}
			if (!Helper.IsImportToUserDatabaseEnabled())
			{
				return;
			}
			
			Helper.AddLuminaireToUserDatabase(SelectedItem.Item);
		}

		private void OnCanReplaceLuminaire(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = !(SelectedItem == null);
		}

		/// <summary>
		/// Asks the luminaire factory for a new luminaire, moves it to the selected luminaire's
		/// position, and assigns it to every matching luminaire group in the scene. It then reloads
		/// the list.
		/// </summary>
		private void OnReplaceLuminaire(object sender, ExecutedRoutedEventArgs e)
		{
			Luminaire luminaireToApply;

			// Any exception from the factory, or a null result, ends the command with no change
			// made.
			try
			{
				luminaireToApply = ((Factory<Luminaire>)LuminaireFactory.Instance).CreateObject();
			}
			catch
			{
				return;
			}

			if (luminaireToApply == null)
			{
				return;
			}
			

			Luminaire originLuminaire = SelectedItem.Item;
			
			var originLuminairePosition = originLuminaire.Position();

			// The new luminaire takes the old one's position value, so the position column stays
			// the same after the replacement.
			luminaireToApply.SetPosition(originLuminairePosition);

			var page = ((AppInitialization<MainPage, BuildingDesignInitialization>) AppInitialization<MainPage, BuildingDesignInitialization>.Instance).Page;
			var editor = page.ProjectsEditor.GetCurrentProjectEditor() as ProjectEditor;

			var scene = Project.Helper.Scene((Project.Project)editor.Project);

			if (scene == null)
			{
				return;
			}
		   
			// Searches the scene and all its descendants for luminaire groups whose luminaire
			// EqualsWithOther the original. Groups that are also IBindingNode are skipped. The
			// query is lazy and runs during the foreach.
			IEnumerable<ILuminaireGroup> groupsWithDeletedItem =
				from g in scene.ThisAndAllChildren().OfType<ILuminaireGroup>() 
				where !(g is IBindingNode) &&  g.Luminaire.EqualsWithOther(originLuminaire)
				select g;

			foreach (var groupWithDeletedItem in groupsWithDeletedItem)
			{
				// Every matching group is given the same new luminaire instance.
				groupWithDeletedItem.Luminaire = luminaireToApply;
			}


			// The list is rebuilt from the project, so the replaced luminaire drops out and the
			// new one appears with the combined count of the groups that were changed.
			UsedLuminaires = LuminaireData.GetUsedLuminaires((Project.Project)editor.Project, false).Select(d => new ItemQuantityWritable<Luminaire, int>(d.Luminaire, (int)d.Quantity)).ToList();

			// Selects the row for the new luminaire. First throws InvalidOperationException if no
			// row matches it, so this step needs at least one group to have been reassigned.
			SelectedItem = UsedLuminaires.First(i => luminaireToApply.EqualsWithOther( i.Item));
		}
	}
}
