/*
 * View model for picking plugins into a PluginList model, showing the enabled plugins of one group
 * at a time. Selecting a group refills ItemsSource with that group's plugins and removes other
 * groups' plugins from the model. Additions to the model reach ReceiveWeakEvent through a weak
 * collection-changed listener, whether they come from the Add command or from elsewhere.
 * ReceiveWeakEvent then selects the added plugin's group. With the disabling flag, group switching
 * is turned off once the model holds any plugin.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Properties;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace BuildingDesign.Project
{
  public class PluginsSelectorViewModel : SimpleViewModelBase<PluginList>, IWeakEventListener
  {
    private string _selectedGroup;
    private string[] _allGroups;
    private bool _allowGroupChange;
    private bool _disableGroupChangeAfterFirstPluginUsed;

    private ObservableCollection<IPlugin> _itemsSource;

    public PluginsSelectorViewModel()
      : this(false)
    { }

    public PluginsSelectorViewModel(bool disableGroupChangeAfterFirstPluginUsed)
      : base()
    {
      _itemsSource = new ObservableCollection<IPlugin>();

      // Group names come from enabled plugins with methods, without duplicates. They are read once
      // here and not refreshed.
      _allGroups = AppInitialization<BuildingDesignInitialization>.Instance
                   .PluginHost.EnabledPluginsWithMethods
                   .ToArray()
                   .Select(p => p.Group).Distinct().ToArray();

      _allowGroupChange = true;
      _disableGroupChangeAfterFirstPluginUsed = disableGroupChangeAfterFirstPluginUsed;

      base.NavigationConfiguration.NavigationType = NavigationType.NavigateToWindow;
    }

    public string SelectedGroup
    {
      get { return _selectedGroup; }
      set { SetValue(nameof(SelectedGroup), _selectedGroup != value, value, ref _selectedGroup, true); }
    }

    public string[] AllGroups
    {
      get { return _allGroups; }
    }

    public bool AllowGroupChange
    {
      get { return _allowGroupChange; }
      set { SetValue(nameof(AllowGroupChange), _allowGroupChange != value, value, ref _allowGroupChange, true); }
    }

    public IList<IPlugin> ItemsSource
    {
      get { return _itemsSource; }
    }

    public class IsEnabledConverter : IMultiValueConverter
    {
      public static readonly IsEnabledConverter Instance = new IsEnabledConverter();

      public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
      {
        if(values.Length != 2 || !(values[0] is bool) || !(values[1] is bool))
        {
          return Binding.DoNothing;
        }

        bool typeOK = (bool)values[0];
        bool isInSelection = (bool)values[1];

        // A plugin already in the selection gives true, otherwise the inverse of typeOK. For
        // example, typeOK true and not selected gives false. Anything other than two bools gives
        // Binding.DoNothing.
        return isInSelection ? true : !typeOK;
      }

      public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
      {
        throw new NotSupportedException();
      }
    }

    public override void Clear()
    {
      base.Clear();

      Model = null;
    }

    public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
    {
      if(sender == Model && e is System.Collections.Specialized.NotifyCollectionChangedEventArgs)
      {
        IList newItems = (e as System.Collections.Specialized.NotifyCollectionChangedEventArgs).NewItems;
        if (newItems != null)
        {
          foreach (var newPlugin in newItems.OfType<IPlugin>())
          {
            // When several plugins arrive at once, the last one's group stays selected. Each
            // assignment runs the filtering in DoOnPropertyChanged.
            SelectedGroup = newPlugin.Group;
          }

          EnsureAllowGroupChange();
        }
      }

      return true;
    }

    protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
    {
      base.DoOnPropertyChanged(propertyName, newValue, oldValue);

      if (propertyName == nameof(SelectedGroup))
      {
        if (newValue is string group)
        {
          if (!string.IsNullOrEmpty(group))
          {
            var plugins = AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.EnabledPluginsWithMethods.Where(p => string.Equals(p.Group, group)).ToArray();
            ItemsSource.SetFrom(plugins);

            // Removing every plugin outside the group keeps the model to a single group. A null or
            // empty group leaves both lists unchanged.
            Model?.Remove(p => p.Group != group);
          }
        }
      }
    }

    protected override void OnModelChanged(PluginList newValue, PluginList oldValue)
    {
      base.OnModelChanged(newValue, oldValue);

      if (oldValue is not null)
      {
        // Detaching from the previous list stops a replaced model from changing the selection.
        CollectionChangedEventManager.RemoveListener(oldValue, this);
      }

      IList<IPlugin> newModel = newValue;
      if (TypeHelper.IsNull(newModel))
      {
        return;
      }

      CollectionChangedEventManager.AddListener(newValue, this);

      var first = newModel.FirstOrDefault();

      if (first != null)
      {
        // Selecting the first plugin's group filters ItemsSource and removes model plugins of
        // other groups.
        SelectedGroup = first.Group;
      }

      EnsureAllowGroupChange();
    }

    protected override void InitCommands()
    {
      Commands.Add<IPlugin>(OnAdd, OnCanAdd, "Add", Resources.Add);
    }

    private bool OnCanAdd(IPlugin plugin)
    {
      return Model != null && !Model.Contains(plugin);
    }

    private void OnAdd(IPlugin plugin)
    {
      // Answering No leaves the model unchanged. Otherwise the Add raises a collection change that
      // ReceiveWeakEvent handles.
      if (LorsaRa.Common.MVVM.Helper.ShowMessageBox(NavigationService.Current, 
                                BuildingDesign.Properties.Resources.PluginAddQuestion, 
                                ApplicationInfo.Instance.Name, 
                                BradazaMessageBoxButton.YesNo, 
                                BradazaMessageBoxImage.Question) == BradazaMessageBoxResult.No)
      {
        return;
      }

      Model.Add(plugin);
    }

    private void EnsureAllowGroupChange()
    {
      // Nothing in this class sets AllowGroupChange back to true after this.
      if (this.AllowGroupChange && _disableGroupChangeAfterFirstPluginUsed && Model.Count > 0)
      {
        AllowGroupChange = false;
      }
    }
  }
}
