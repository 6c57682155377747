/*
 * Runs the summary settings page. Regeneration builds the list of item providers from the
 * project's factories and selects the first one when none is chosen. Choosing a provider loads
 * that provider's nodes, property columns and grouping on the background scheduler, then stores
 * them in Model, ItemsProperties and GroupDescription. Assigning Model moves the PropertyChanged
 * handlers onto the new nodes. When one selected node changes a listed property, the same value is
 * copied to every other selected node inside a single action-stack transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.UserSettings;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using System.Collections.ObjectModel;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Factories;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using System.ComponentModel;
using LorsaRa.Common.Properties;
using BuildingDesign.Project;

namespace BuildingDesign.Computations.Summary.Settings
{
    public class ViewModel : PageViewModelBase<IList<ISceneNode>>
    {
        public ViewModel()
        {
            _itemsProviders = new List<ItemsProviderBase>();       
            Header = Resources.Group_Settings;           
            _selectedItems = new NotifyChangeList<ISceneNode>();
        }

        private GroupDescription _groupDescription;
        private ItemsProviderBase _itemsProvider;
        public ItemsProviderBase ItemsProvider
        {
            get => _itemsProvider;
            set => SetValue(nameof(ItemsProvider), _itemsProvider != value, value, ref _itemsProvider, true);
        }
        private List<ItemsProviderBase> _itemsProviders;
        public List<ItemsProviderBase> ItemsProviders => _itemsProviders;
        public GroupDescription GroupDescription
        {
            get => _groupDescription;
            set => SetValue(nameof(GroupDescription), _groupDescription != value, value, ref _groupDescription);
        }     
        private IList<IProperty> _itemsProperties;
        public IList<IProperty> ItemsProperties
        {
            get => _itemsProperties;
            set => SetValue(nameof(ItemsProperties), _itemsProperties != value, value, ref _itemsProperties);
        }        
        private NotifyChangeList<ISceneNode> _selectedItems;
        public NotifyChangeList<ISceneNode> SelectedItems
        {
            get => _selectedItems;
            private set => SetValue(nameof(SelectedItems), _selectedItems != value, value, ref _selectedItems);
        }


        /// <summary>
        /// Setting Model to null goes through OnModelChanged, which detaches the handlers from the
        /// nodes shown before.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            Model = null;
        }

        /// <summary>
        /// No work happens in the regeneration step; the provider list is built in
        /// ProcessRegenerationResult.
        /// </summary>
        protected override object DoRegenerate(object inputData)
        {
            return null;
           
        }
        protected override object GetRegenerationData()
        {
            return null;
        }
        protected override void ProcessRegenerationResult(object result)
        {
            // The provider list is rebuilt from scratch on each regeneration, with one new
            // instance for each factory registered for ItemsProviderBase.
            _itemsProviders.Clear();
            foreach (IFactory factory in ProjectViewModel.Model.FactoryProvider.FactoriesFor(typeof(ItemsProviderBase), false))
            {
                  _itemsProviders.Add(factory.CreateObject() as ItemsProviderBase);
            }
           
            
            // An existing choice is kept; only an empty choice falls back to the first provider,
            // which stays null when no factories exist.
            if (ItemsProvider == null)
            {
                ItemsProvider = _itemsProviders.FirstOrDefault();
            }
        }
        protected override void InitCommands()
        {
            base.InitCommands();
        }
       
        /// <summary>
        /// Handlers follow Model: the old nodes are detached before the new ones are attached, so
        /// only the nodes shown can spread their edits.
        /// </summary>
        protected override void OnModelChanged(IList<ISceneNode> newValue, IList<ISceneNode> oldValue)
        {
            base.OnModelChanged(newValue, oldValue);

            if (oldValue != null)
            {
                foreach (ISceneNode node in oldValue) node.PropertyChanged -= OnNodePropertyChanged;
            }
            if (newValue != null)
            {
                foreach (ISceneNode node in newValue) node.PropertyChanged += OnNodePropertyChanged;
            }
        }
        /// <summary>
        /// A provider change starts a load, and the page fields change only once that load
        /// finishes.
        /// </summary>
        protected override async void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            if (propertyName == nameof(ItemsProvider))
            {                            
                await RegenerateItems();               
            }
        }
       
        /// <summary>
        /// For example, with A, B and C selected and B's Width changed, A and C receive B's new
        /// Width. Nothing is copied when the changed name is not one of the item columns, when the
        /// sender is not selected, or when the value cannot be read.
        /// </summary>
        private void OnNodePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;
            IProperty propertyDef = FindProperty(propertyName);
            if (propertyDef == null) return;
            if (SelectedItems == null || !SelectedItems.Contains(sender as ISceneNode)) return;

            ISceneNode[] nodesToAssign = LorsaRa.Common.Collections.Helper.Except(SelectedItems, sender as ISceneNode).ToArray();
            if (!LorsaRa.Common.PropertyDefinitions.Helper.TryGetValue(propertyDef, sender, out object value)) return;
            
            using (ProjectViewModel.Model.ActionStack.BeginTransactionFromLastAction())
            {
                foreach (var item in nodesToAssign)
                {
                    // Detaching the handler while writing keeps each target's own PropertyChanged
                    // from starting another round of copying; it is attached again afterwards.
                    item.PropertyChanged -= OnNodePropertyChanged;
                    try
                    {
                        // A node that rejects the value is logged and skipped, and the remaining
                        // nodes are still assigned.
                        propertyDef[item] = value;
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.AddException(ex);
                    }
                    item.PropertyChanged += OnNodePropertyChanged;
                }                
            }
        }       
      
        /// <summary>
        /// Matches the event's property name against each column's Path with ordinal comparison;
        /// null or no columns gives null.
        /// </summary>
        private IProperty FindProperty(string propertyPath)
        {
            if (!ItemsProperties.IsNullOrEmpty() && propertyPath != null)
            {
                for (int i = 0; i < ItemsProperties.Count; i++)
                {
                    if (string.Equals(ItemsProperties[i].Path, propertyPath)) return ItemsProperties[i];
                }
            }
            return null;
        }

        private async Task RegenerateItems()
        {
            // The provider is captured before the await so the result can be checked against the
            // provider chosen when the load ends.
            ItemsProviderBase provider = ItemsProvider;
            var result = await LorsaRa.Common.Helper.ProcessAsync(ProjectViewModel.Model, GetData, provider,
            BuildingDesignInitialization.Instance.BackgroundTaskScheduler);
            // A load for a provider that is no longer chosen is discarded.
            if (provider != ItemsProvider) return;
            // A null result means the project or the provider was missing, and the page is
            // emptied.
            if (result == null)
            {
                ItemsProperties = null;
                Model = null;
                GroupDescription = null;
                return;
            }
            // Model is assigned first, which rewires the node handlers before the columns and
            // grouping change.
            Model = result.Item1;
            ItemsProperties = result.Item2;
            GroupDescription = result.Item3;
        }
        //vraca node, ItemProps, GroupDescription
        private static Tuple<ISceneNode[], ObservableCollection<IProperty>, GroupDescription> GetData(BuildingDesign.Project.Project project, ItemsProviderBase itemsProvider)
        {                 
            // This runs on the background scheduler and receives the project and the provider
            // passed to ProcessAsync.
            if (project == null || itemsProvider == null)
            {
                return null;
            }
            // The nodes are read into an array once, so the property lookup and the returned Model
            // share the same set.
            var nodes = itemsProvider.GetItems(project.Scene()).ToArray();           
            List<IProperty> itemsProps = itemsProvider.GetProperties(nodes);
            GroupDescription groupDescription = itemsProvider.GroupDescription;

            return Tuple.Create((ISceneNode[])nodes, new ObservableCollection<IProperty>(itemsProps), groupDescription);          
        }
    }
}
