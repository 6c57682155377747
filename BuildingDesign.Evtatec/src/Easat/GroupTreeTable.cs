/*
 * Provides a picker for Easat products. DataSourceFilter reads products from a compressed XML
 * database found through the "Evtatec" plugin, keeps those that pass its condition, and tracks a
 * SelectedItem. DataSourceFilterViewModel wraps a filter with Select and Cancel commands that
 * navigate back with or without accepting. EasatFactory is a single shared factory that builds a
 * fresh filter and view model per request, presets the previous value, and returns the selected
 * product. When loading finishes, the filter selects the first loaded item, and Clear on the view
 * model closes the data source.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LorsaRa.Data;
using LorsaRa.Products;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Conditions;
using System.Threading.Tasks;
using LorsaRa.Common.MVVM;
using BuildingDesign.Evtatec.Properties;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;

namespace BuildingDesign.Evtatec.Easat
{
    public class DataSourceFilter : DataSourceFilter<Product>
    {
        /// <summary>
        /// Properties offered for the listed products, built once in the constructor by
        /// FillItemsProperties.
        /// </summary>
        private ObservableCollection<IProperty> _itemsProperties;
        private Product _selectedItem;

        /// <summary>
        /// The base filter receives the current task scheduler and the main-thread scheduler.
        /// </summary>
        public DataSourceFilter()
            : base(TaskScheduler.Current, AppInitialization.Instance.MainThreadTaskScheduler)
        {
            _itemsProperties = new ObservableCollection<IProperty>();
            FillItemsProperties(_itemsProperties);

            CompressedXmlDataSource dataSource = new CompressedXmlDataSource();
            DataSource = dataSource;
            // Reader initializers for groups and Easats are registered before any file name is set
            // or loading starts.
            dataSource.Reader.Initializators.Add(Helper.SetupGroupDataSourceReaders);
            dataSource.Reader.Initializators.Add(Helper.SetupEasatsDataSourceReaders);
            // Only products whose first group has EvtatecId 1 and that carry a non-empty type are
            // offered; a product with no groups is rejected before First() is reached.
            Condition = new PredicateCondition<Product>(p => !p.Groups.IsNullOrEmpty() && p.Groups.First().EvtatecId() == 1 && !p.Type.IsNullOrEmpty());

            // The database path comes from the enabled "Evtatec" plugin; when the plugin is
            // absent or has no data path, no file is set and nothing is loaded, so Items stays
            // empty.
            string dataPath = AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.EnabledPlugins.Where(p => p.Id == "Evtatec").Select(p => p.DataPath).FirstOrDefault();
            if (!string.IsNullOrEmpty(dataPath))
            {
                dataSource.FileName = System.IO.Path.Combine(dataPath, "Evtatec.db");
                LoadItems();
            }
        }

        public Product SelectedItem
        {
            get => _selectedItem;
            set => SetValue(nameof(SelectedItem), value != _selectedItem, value, ref _selectedItem);
        }

        public ObservableCollection<IProperty> ItemsProperties => _itemsProperties;

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            switch (propertyName)
            {
                case nameof(IsLoadingItems):
                    // Runs when IsLoadingItems turns false: the first loaded item, or null when
                    // there are none, becomes the selection and replaces any earlier value.
                    if (!IsLoadingItems)
                    {
                        if (Items != null)
                        {
                            SelectedItem = Items.FirstOrDefault();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Type and name are cloned, and a Contains text condition is attached to each clone's
        /// metadata; the advance time property is added with no condition.
        /// </summary>
        protected virtual void FillItemsProperties(IList<IProperty> itemsProperties)
        {
            IProperty typeProperty = Product.TypeProperty.CloneWithForcedMetadata();
            IProperty nameProperty = ItemWithNameDescription.NameProperty.CloneWithForcedMetadata();
            Metadata<object>.Condition[typeProperty.Metadata] = new PropertyCondition<object, IMultiCulture<string>>(typeProperty, new MultiCultureValueCondition<string>(new TextCondition() { TextType = LorsaRa.Common.Text.FindTextTypes.Contains }));
            Metadata<object>.Condition[nameProperty.Metadata] = new PropertyCondition<object, IMultiCulture<string>>(nameProperty, new MultiCultureValueCondition<string>(new TextCondition() { TextType = LorsaRa.Common.Text.FindTextTypes.Contains }));

            itemsProperties.Add(typeProperty);
            itemsProperties.Add(nameProperty);
            itemsProperties.Add(Helper.AdvanceTimeProperty.Property);
        }
    }

    public class DataSourceFilterViewModel : SimpleViewModelBase<DataSourceFilter>
    {
        public DataSourceFilterViewModel()
        {
        }

        public override void Clear()
        {
            base.Clear();
            DataSourceFilter dataSourceFilter = Model;
            // Only data sources that implement IDataSourceClosable are closed; any other source is
            // left as is.
            if (dataSourceFilter != null && dataSourceFilter.DataSource is IDataSourceClosable)
            {
                (dataSourceFilter.DataSource as IDataSourceClosable).Close();
            }
        }

        protected override void InitCommands()
        {
            LorsaRa.Common.MVVM.Helper.AddSelectCommand(Commands, OnSelect, OnCanSelect);
            LorsaRa.Common.MVVM.Helper.AddCancelCommand(Commands, OnCancel, OnCanCancel);
        }

        private void OnSelect()
        {
            NavigateBack(true);
        }

        /// <summary>
        /// Select is enabled only when a model exists and a product is selected.
        /// </summary>
        private bool OnCanSelect()
        {
            return Model != null && Model.SelectedItem != null;
        }

        private void OnCancel()
        {
            NavigateBack(false);
        }

        /// <summary>
        /// Cancel is always available, even before loading finishes.
        /// </summary>
        private bool OnCanCancel()
        {
            return true;
        }
    }

    public class EasatFactory : UIFactoryMVVM<DataSourceFilterViewModel, Product>
    {
        private static EasatFactory _instance;

        private EasatFactory()
            : base(nameof(EasatFactory))
        {
        }

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public static EasatFactory Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new EasatFactory();
                }
                return _instance;
            }
        }

        protected override DataSourceFilterViewModel CreateViewModel()
        {
            // Each request gets a new filter, which starts loading in its constructor; OldValue is
            // set as its SelectedItem after construction.
            return new DataSourceFilterViewModel() { Model = new DataSourceFilter() { SelectedItem = OldValue } };
        }

        protected override Product GetSelectedObject(DataSourceFilterViewModel viewModel)
        {
            // Yields null when the view model or its model is missing, as well as when nothing is
            // selected.
            return viewModel?.Model?.SelectedItem;
        }
    }

}
