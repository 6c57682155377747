/*
 * SpecificationData pairs a catalogue product with a quantity and serialises both; GroupName and
 * SortIndex are derived from the product's groups. SpecificationDataEditor loads every product
 * from the Evtatec plugin's database file. It wraps each product in a new SpecificationData,
 * copying the quantity from the project's entry with the same Evtatec id, or using zero when there
 * is none. The result is sorted by SortIndex. Its static column list shows product type and
 * product name, each with a contains-text filter, followed by the editable quantity.
 */
using LorsaRa.Common.XML;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Products;
using LorsaRa.UI.WPF.PropertyDefinitions;
using LorsaRa.Common.WPF;
using LorsaRa.Common.Collections;
using LorsaRa.Data;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LorsaRa.Common.Conditions;
using LorsaRa.Common.Text;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.Reports;
using LorsaRa.Common.Events;
using LorsaRa.Common;

namespace BuildingDesign.Evtatec
{
	///<summary> Specification properties </summary>
	public class SpecificationData : global::LorsaRa.Common.Events.NotifyPropertyChange, ISerializable
	{
		///<summary> Die Property des <see cref="Quantity"/> Feldes </summary>
		public static global::LorsaRa.Common.PropertyDefinitions.IProperty QuantityProperty;
		///<summary> Die Property des <see cref="Product"/> Feldes </summary>
		public static global::LorsaRa.Common.PropertyDefinitions.IProperty ProductProperty;
		
		private double _quantity;
		private Product _product;
		
		/// <summary>
		/// Product is marked read-only. Quantity shows its editor directly, steps by one, is
		/// validated against the range zero to positive infinity and takes a 0.2 star column.
		/// </summary>
		static SpecificationData() 
		{
			LorsaRa.Common.PropertyDefinitions.IProperty p1;
			p1 = (ProductProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<global::BuildingDesign.Evtatec.SpecificationData>("Product", 
				true, false, new LorsaRa.Common.Collections.ResourceValue<string>("Product"), null));
			LorsaRa.Common.Metadata.IsReadOnly[p1.Metadata] = true;
			LorsaRa.Common.PropertyDefinitions.IProperty p0;
			p0 = (QuantityProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<global::BuildingDesign.Evtatec.SpecificationData>("Quantity", 
				true, false, new LorsaRa.Common.Collections.ResourceValue<string>("Quantity"), null));
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[p0.Metadata] = true;
			LorsaRa.Common.WPF.Metadata.ValidationRule[p0.Metadata] = 
				new global::LorsaRa.Common.WPF.RangeValidationRule<double>(0, double.PositiveInfinity, true, false, null, null);
			LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[p0.Metadata] = 
				new System.Windows.GridLength(0.2, System.Windows.GridUnitType.Star);
			LorsaRa.Common.Metadata.StepChange[p0.Metadata] = 1;
		}
		
		///<summary> Erstellt eine neue Instanz von <see cref="global::BuildingDesign.Evtatec.SpecificationData"/> </summary>
		public SpecificationData(Product product, double quantity) 
		{
			// Only the product is checked here; the quantity is stored as given.
			ValidationHelper.ValidateNonNullArgument(product, "product");
			_product = product;
			_quantity = quantity;
		}
		
		public Product Product
		{
			get
			{
				return _product;
			}
		}
	
		///<summary> Anzahl </summary>
		public global::System.Double Quantity
		{
			get
			{
				return this._quantity;
			}
			set
			{
				SetValue("Quantity", (value != this._quantity), value, ref _quantity);
			}
		}

		public string GroupName
		{
			get
			{
				// Uses the first entry of Groups whatever its type, and returns null when Groups
				// is null or that first entry is null.
				if (Product.Groups == null)
				{
					return null;
				}
				var group = Product.Groups.FirstOrDefault();
				if (TypeHelper.IsNull(group))
				{
					return null;
				}
				return group.Name.CurrentOrDefault();
			}
		}

		public int SortIndex
		{
			get
			{
				var product = Product;
				if (TypeHelper.IsNull(product.Groups))
				{
					return int.MaxValue;
				}

				// Unlike GroupName, only entries of type Group are considered here.
				var group = product.Groups.OfType<Group>().FirstOrDefault();
				if (group == null)
				{
					return int.MaxValue;
				}

				// Any missing piece (groups, a Group entry, or an Evtatec id on the group or on
				// the product) returns int.MaxValue, which places the entry after all numbered
				// ones.
				if (DynamicProperty.IsUnsetValue(group.GetValue(Helper.EvtatecIdProperty)))
				{
					return int.MaxValue;
				}

				if (DynamicProperty.IsUnsetValue(product.GetValue(Helper.EvtatecIdProperty)))
				{
					return int.MaxValue;
				}

				// The group id dominates: group 3 with product 12 gives 3012, which sorts before
				// group 4 with product 1 (4001).
				return Helper.EvtatecId(group) * 1000 + Helper.EvtatecId(Product);
			}
		}

		/// <summary>
		/// Keys must match Activator.CreateObject; the product is written as a reference.
		/// </summary>
		public void Serialize(ISerializationData data)
		{
			data.AddReferenceType<Product>(_product, "Product");
			data.AddValueType<double>(_quantity, "Quantity");
		}

		/// <summary>
		/// Builds the object entirely in CreateObject from the two saved values; CanFillProperties
		/// reports false and FillProperties throws, so there is no second fill step.
		/// </summary>
		public class Activator : IObjectActivator
		{
			public bool CanFillProperties
			{
				get
				{
					return false;
				}
			}
			public object CreateObject(IDeserializationData data)
			{
				return new SpecificationData(data.GetPropertyValue<global::LorsaRa.Products.Product>("Product", null), data.GetPropertyValue<double>("Quantity", 0));
			}

			public void FillProperties(IDeserializationData data, object item)
			{
				throw new System.NotSupportedException();
			}
		}
	}
	
	///<summary> Eine listenansicht um die Sepcififations-Eigenschaften einzustellen </summary>
	public class SpecificationDataEditor : global::System.Windows.Controls.Control
	{
		///<summary> Die Property des <see cref="SelectedData"/> Felds </summary>
		public static readonly global::System.Windows.DependencyProperty SelectedDataProperty;
		
		/// <summary>
		/// The editor's own list, rebuilt from the product database; it holds new SpecificationData
		/// objects, not the project's.
		/// </summary>
		private NotifyChangeList<SpecificationData> _specificationsData;
		/// <summary>
		/// The project's saved entries, used only to look up quantities; may be null or empty.
		/// </summary>
		private NotifyChangeList<SpecificationData> _projectSpecificationsData;
		private static ObservableCollection<IProperty> _specificationDataProperties;
		
		static SpecificationDataEditor() 
		{
			SelectedDataProperty = DependencyProperty.Register("SelectedData", typeof(SpecificationData), typeof(SpecificationDataEditor));
			DefaultStyleKeyProperty.OverrideMetadata(typeof(SpecificationDataEditor), new FrameworkPropertyMetadata(typeof(SpecificationDataEditor)));
			_specificationDataProperties = new ObservableCollection<IProperty>();

			// Column for the product's type, taken as a sub-property of Product and cloned with
			// forced metadata before a filter is attached that matches rows whose multi-culture
			// text contains the typed text, partial matches allowed.
			var p1 = LorsaRa.Common.PropertyDefinitions.Helper.CloneWithForcedMetadata(LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(SpecificationData.ProductProperty, Product.TypeProperty));
			LorsaRa.Common.Metadata<object>.Condition[p1.Metadata] = new PropertyCondition<object, IMultiCulture<string>>(p1,
			  new MultiCultureValueCondition<string>(new TextCondition() { TextType = FindTextTypes.Contains, MatchPart = true }));
			_specificationDataProperties.Add(p1);

			var p0 = LorsaRa.Common.PropertyDefinitions.Helper.CloneWithForcedMetadata(LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(SpecificationData.ProductProperty, global::LorsaRa.Data.ItemWithNameDescription.NameProperty));
			LorsaRa.Common.Metadata<object>.Condition[p0.Metadata] = new PropertyCondition<object, IMultiCulture<string>>(p0,
				 new MultiCultureValueCondition<string>(new TextCondition() { TextType = FindTextTypes.Contains, MatchPart = true }));
			_specificationDataProperties.Add(p0);

			_specificationDataProperties.Add(SpecificationData.QuantityProperty);

			// Widths are assigned by index, so they depend on the Add order above: type 0.2, name
			// 0.6 and quantity 0.2 star.
			LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[_specificationDataProperties[0].Metadata] = new GridLength(0.2, GridUnitType.Star);
			LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[_specificationDataProperties[1].Metadata] = new GridLength(0.6, GridUnitType.Star);
			LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[_specificationDataProperties[2].Metadata] = new GridLength(0.2, GridUnitType.Star);
		}

		public SpecificationDataEditor(BuildingDesign.Project.Project project)
		{
			global::LorsaRa.Common.ValidationHelper.ValidateNonNullArgument(project, "project");
			LorsaRa.UI.WPF.UserSettings.Helper.SetControlPath(this, "SpecificationDataEditor");

			CommandBindings.Add(new CommandBinding(LorsaRa.UI.WPF.CommandHelper.CloseCommand, OnClose));

			// May be null when the project has no saved specifications; CreateSpecificationsData
			// then leaves every quantity at zero.
			_projectSpecificationsData = project.Value<NotifyChangeList<SpecificationData>>(Helper.ProjectSpecificationsDataProperty);
			CreateSpecificationsData();
		}

		public SpecificationData SelectedData
		{
			get
			{
				return (SpecificationData)GetValue(global::BuildingDesign.Evtatec.SpecificationDataEditor.SelectedDataProperty);
			}
			private set
			{
				SetValue(global::BuildingDesign.Evtatec.SpecificationDataEditor.SelectedDataProperty, value);
			}
		}

		public NotifyChangeList<SpecificationData> SpecificationsData
		{
			get
			{
				return _specificationsData;
			}
		}

		public static ObservableCollection<IProperty> SpecificationDataProperties
		{
			get
			{
				return _specificationDataProperties;
			}
		}

		private void CreateSpecificationsData()
		{
			var list = new List<SpecificationData>();
			// The reader initializers are added before FileName is set and Query runs, so both
			// readers are in place when the file is read.
			var source = new CompressedXmlDataSource(CompressedXmlDataSource.WriteFormat.Optimal, null);
			source.Reader.Initializators.Add(Helper.SetupGroupDataSourceReaders);
			source.Reader.Initializators.Add(Helper.SetupEasatsDataSourceReaders);
			// Data path of the enabled plugin with id Evtatec. If no such plugin is enabled, the
			// path is empty or the file is missing, and the editor ends up with an empty list.
			var path = AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.EnabledPlugins.Where(p => p.Id == "Evtatec").Select(p => p.DataPath).FirstOrDefault();
			if (!path.IsNullOrEmpty())
			{
				var datafile = System.IO.Path.Combine(path, "Evtatec.db");
				if (System.IO.File.Exists(datafile))
				{
					source.FileName = datafile;
					var products = source.Query<Product>();
					if (!products.IsNullOrEmpty())
					{
						foreach (var p in products)
						{
							var quantity = 0.0;
							if (!_projectSpecificationsData.IsNullOrEmpty())
							{
								// Matched by Evtatec id rather than by object identity, because
								// the catalogue products come from a new query.
								var data = _projectSpecificationsData.FirstOrDefault(d => Helper.EvtatecId(d.Product) == Helper.EvtatecId(p));
								if (!TypeHelper.IsNull(data))
								{
									quantity = data.Quantity;
								}
							}
							list.Add(new SpecificationData(p, quantity));
						}
					}
				}
			}
			// List.Sort is not stable, so products with equal SortIndex, such as several without
			// ids, may appear in any order.
			list.Sort((a, b) =>
			{
				return a.SortIndex.CompareTo(b.SortIndex);
			});
			_specificationsData = new NotifyChangeList<SpecificationData>(list, true);
		}

		private void OnClose(object sender, ExecutedRoutedEventArgs e)
		{
			// Closes with null, unlike the distances editor, which passes true.
			this.CloseParentWindow(null);
		}
	}
}
