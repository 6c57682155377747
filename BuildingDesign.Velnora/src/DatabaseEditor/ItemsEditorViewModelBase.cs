/*
 * Provides the shared WPF view model for editing a list of DynamicProperties items that belong to
 * one producer and come from an ILuminaireDataSource. Before loading, DoRefresh takes a database
 * lock through EnsureDatabaseIsLocked and then calls the subclass's DoLoadItems. AttachLoadedItems
 * validates each item, marks it Default and subscribes OnItemPropertyChanged, which moves edited
 * items to Changed, validates them again and records undo actions on the ActionStack. Save and
 * window closing sort items into new, changed and removed by state, confirm through a
 * ChangesViewModel, write the undo actions to the session log and start DoSave. When IsLoading
 * later turns false, OnIsLoadingChanged navigates back, refreshes or updates the title, depending
 * on flags set before saving; cut/paste and drag-and-drop reorder rows through MoveItems.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Conditions;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Properties;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WPF;

using LorsaRa.Data;

using LorsaRa.Products;
using LorsaRa.Products.Electrical;

using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using LorsaRa.UI.WPF.PropertyDefinitions;
using LorsaRa.UI.WPF.Properties;

using BuildingDesign.Velnora.Properties;

using Resources = BuildingDesign.Velnora.Properties.Resources;
using Metadata = LorsaRa.Common.Metadata;

namespace BuildingDesign.Velnora.DatabaseEditor
{
  /// <summary>
  /// Editor base whose Model is a NotifyChangeList of the edited items; it also acts as the drop
  /// target for rows dragged within its table and handles the window's closing event.
  /// </summary>
  public abstract class ItemsEditorViewModelBase<T> : WindowViewModelBase<NotifyChangeList<T>>,
                                                      IDragDropTarget,
                                                      IViewModelWithWindowClosingCommand
    where T : DynamicProperties
  {
    private IList<Tuple<string, GroupDescription>> _availableGroupDescriptions;
    private string                                 _loadingMessage;
    private int                                    _visibleItemsCount;
    private Tuple<string, GroupDescription>        _groupDescription;
    private Type                                   _itemsType;
    private DatabaseInfo                           _databaseInfo;
    private bool                                   _isLoading;
    private NotifyChangeList<T>                    _selectedItems;
    private ObservableCollectionEx<IProperty>      _properties;
    private ActionStack                            _actionStack;
    private ILuminaireDataSource                   _dataSource;
    private Company                                _producer;
    /// <summary>
    /// Set by OnSave just before DoSave(true) and consumed once by OnIsLoadingChanged, which then
    /// reloads the items through DoRefresh.
    /// </summary>
    private bool                                   _refreshOnIsLoadingChange;
    /// <summary>
    /// Becomes true only in EnsureDatabaseIsLocked once a lock succeeds; it gates Save and Remove,
    /// and Clear releases the lock only when it is set.
    /// </summary>
    private bool                                   _databaseIsLocked;
    /// <summary>
    /// Set when the user chooses to save on window closing; OnIsLoadingChanged checks it before the
    /// refresh flag, so closing takes precedence over reloading.
    /// </summary>
    private bool                                   _closeOnIsLoadingChange;
    private T                                      _scrollToItem;
    private bool                                   _allItemsAreFilteredOut;
    /// <summary>
    /// Snapshot taken by OnCut and consumed, then reset to null, by OnClipboardPaste; the cut items
    /// stay in place until the paste moves them.
    /// </summary>
    private T[]                                    _cuttedItems;

    /// <summary>
    /// DoRefresh passes this to EnsureDatabaseIsLocked; when true, a failed lock offers the user a
    /// forced unlock instead of only showing the error.
    /// </summary>
    public abstract bool CanBreakDatabaseLock { get; }

    /// <summary>
    /// Called by DoRefresh only after the lock is held; any exception is reported and IsLoading is
    /// reset to false.
    /// </summary>
    protected abstract void DoLoadItems();
    /// <summary>
    /// Started without awaiting: OnSave passes true and OnWindowClosing passes false, after setting
    /// the flag that OnIsLoadingChanged acts on.
    /// </summary>
    protected abstract Task DoSave(bool refreshWhenDone);
    /// <summary>
    /// Called for every item of a replaced model list (OnModelChanged) and for every item before a
    /// refresh empties the list.
    /// </summary>
    protected abstract void ClearItem(T item);

    /// <summary>
    /// Supplies the lock path that DoRefresh hands to EnsureDatabaseIsLocked.
    /// </summary>
    protected abstract string GetLockPath();

    protected ItemsEditorViewModelBase(string userName, Company producer, ILuminaireDataSource dataSource)
    {
      ValidationHelper.ValidateNonNullOrEmptyArgument(userName, nameof(userName));
      ValidationHelper.ValidateNonNullArgument(producer, nameof(producer));
      ValidationHelper.ValidateNonNullArgument(dataSource, nameof(dataSource));
      UserName = userName;
      _producer = producer;
      _dataSource = dataSource;

      // The largest int is passed as the stack's size argument.
      _actionStack = new ActionStack(int.MaxValue);
      // Any property name ending with the item-state property's name matches this predicate, so
      // the editor's own state marks such as Default→Changed are singled out from user edits.
      _actionStack.SkipPropertyChangePredicate = (propertyName) => (propertyName != null && propertyName.EndsWith(Helper.ItemStateProperty.Name));
      _selectedItems =new NotifyChangeList<T>(false);

      CanDoMultiSelectDataChange = true;

      // Close, Refresh, Save, Remove and drag start all test IsLoading, so their can-execute state
      // is re-evaluated whenever it changes.
      base.RefreshCommandsOnPropertyChange(nameof(IsLoading));
    }

    public ObservableCollectionEx<IProperty> Properties
    {
      get { return _properties; }
      // SetValue receives the "changed" flag already computed; here it is reference inequality, so
      // assigning a different collection with the same contents still raises a change.
      set { SetValue(nameof(Properties), !ReferenceEquals(_properties, value), value, ref _properties, true); }
    }

    public NotifyChangeList<T> SelectedItems
    {
      get { return _selectedItems; }
    }

    public Company Producer
    {
      get { return _producer; }
    }

    public bool IsLoading
    {
      get { return _isLoading; }
      set { SetValue(nameof(IsLoading), !Equals(_isLoading, value), value, ref _isLoading, true); }
    }

    public DatabaseInfo DatabaseInfo
    {
      get { return _databaseInfo; }
      set { SetValue(nameof(DatabaseInfo), !ReferenceEquals(_databaseInfo, value), value, ref _databaseInfo, true); }
    }

    public Tuple<string, GroupDescription> GroupDescription
    {
      get { return _groupDescription; }
      set { SetValue(nameof(GroupDescription), !ReferenceEquals(_groupDescription, value), value, ref _groupDescription, true); }
    }

    public IList<Tuple<string, GroupDescription>> AvailableGroupDescriptions
    {
      get { return _availableGroupDescriptions; }
      set { SetValue(nameof(AvailableGroupDescriptions), !ReferenceEquals(_availableGroupDescriptions, value), value, ref _availableGroupDescriptions, true); }
    }

    public Type ItemsType
    {
      get { return _itemsType; }
      // Type instances are compared with !=, so assigning the same Type again raises no change.
      set { SetValue(nameof(ItemsType), _itemsType != value, value, ref _itemsType, true); }
    }

    public int VisibleItemsCount
    {
      get { return _visibleItemsCount; }
      set { SetValue(nameof(VisibleItemsCount), !Equals(_visibleItemsCount, value), value, ref _visibleItemsCount, true); }
    }

    public string LoadingMessage
    {
      get { return _loadingMessage; }
      set { SetValue(nameof(LoadingMessage), _loadingMessage != value, value, ref _loadingMessage, true); }
    }

    /// <summary>
    /// Looks up the command registered in InitCommands under "WindowClosing"; the as cast gives
    /// null if that entry has another type.
    /// </summary>
    public RelayCommand<CancelEventArgs> WindowClosingCommand
    {
      get { return Commands.FirstOrDefault("WindowClosing") as RelayCommand<CancelEventArgs>; }
    }
    
    public T ScrollToItem
    {
      get { return _scrollToItem; }
      set { SetValue(nameof(ScrollToItem), !ReferenceEquals(_scrollToItem, value), value, ref _scrollToItem, true); }
    }

    public string UserName { get; }

    /// <summary>
    /// Computed by UpdateAllItemsAreFilteredOut whenever VisibleItemsCount changes or loading ends.
    /// </summary>
    public bool AllItemsAreFilteredOut
    {
      get { return _allItemsAreFilteredOut; }
      set { SetValue(nameof(AllItemsAreFilteredOut), !Equals(_allItemsAreFilteredOut, value), value, ref _allItemsAreFilteredOut, true); }
    }

    #region IDragDrop

    /// <summary>
    /// Each drag command getter reads back the entry InitCommands registered under the matching
    /// key.
    /// </summary>
    public RelayCommand<DragDropEventArgs> DragEnterCommand
    {
      get { return Commands.FirstOrDefault("DragEnter") as RelayCommand<DragDropEventArgs>; }
    }

    public RelayCommand<DragDropEventArgs> DragLeaveCommand
    {
      get { return Commands.FirstOrDefault("DragLeave") as RelayCommand<DragDropEventArgs>; }
    }

    public RelayCommand<DragDropData> DragDropCommand
    {
      get { return Commands.FirstOrDefault("DragDrop") as RelayCommand<DragDropData>; }
    }

    public RelayCommand<DragDropEventArgs> DragOverCommand
    {
      get { return Commands.FirstOrDefault("DragOver") as RelayCommand<DragDropEventArgs>; }
    }

    /// <summary>
    /// Builds drop data only when the event comes from a DependencyObject and carries an item of
    /// type T; over a DataGridRow the row's DataContext becomes the drop target with index -1,
    /// elsewhere no target is given. Handled is set only when data is returned; otherwise null is
    /// returned.
    /// </summary>
    public virtual DragDropData CreateDragDropData(EventArgs e)
    {
      var        args     = e as DragEventArgs;
      DependencyObject origin   = args.OriginalSource as DependencyObject;

      if (origin == null)
      {
        return null;
      }

      if (args.Data.GetDataPresent(typeof(T)))
      {
        var container = LorsaRa.UI.WPF.MVVM.Helper.Convert(args.Data);
        DataGridRow row = LorsaRa.UI.WPF.Helper.FindParent(origin, p => p is DataGridRow) as DataGridRow;

        if (row != null)
        {
          args.Handled = true;
          return new DragDropData(container, row.DataContext, -1);
        }

        args.Handled = true;

        return new DragDropData(container);
      }

      return null;
    }

    #endregion //IDragDrop

    /// <summary>
    /// Produces an editable table column from a property: existing entries for the read-only,
    /// value-access, show-editor, group and enabled keys are removed, then read-only flags are
    /// written false, the editor is shown directly and the column is sized to its header. Group and
    /// IsEnabled stay removed. A stepChange of 0 leaves StepChange as the clone carried it.
    /// </summary>
    public static IProperty CloneAsEditable(IProperty property, bool isReadOnlyValueAccess = false, double stepChange = 0)
    {
      IProperty clone = property.CloneWithForcedMetadata();
      clone.Metadata.RemoveItemsForKey(Metadata.IsReadOnly.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.IsReadOnlyValueAccess.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.IsReadOnlyValue.Key);
      clone.Metadata.RemoveItemsForKey(LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.Group.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.IsEnabled.Key);
      Metadata.IsReadOnly[clone.Metadata]         = false;
      Metadata.IsReadOnlyValueAccess[clone.Metadata] = isReadOnlyValueAccess;
      Metadata.IsReadOnlyValue[clone.Metadata]       = false;
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[clone.Metadata]     = true;
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.PropertyTableColumnWidth[clone.Metadata] = DataGridLength.SizeToHeader;
      if (stepChange != 0)
      {
        Metadata.StepChange[clone.Metadata] = stepChange;
      }

      return clone;
    }

    /// <summary>
    /// Same as the non-generic overload, but a non-null condition is wrapped in a PropertyCondition
    /// over the original property and stored as the clone's object condition, which GetVisibleItems
    /// uses as a filter and OnClearFilters clears.
    /// </summary>
    public static IProperty CloneAsEditable<V>(IProperty property, ICondition<V> condition, bool isReadOnlyValueAccess = false, double stepChange = 0)
    {
      IProperty clone = property.CloneWithForcedMetadata();
      clone.Metadata.RemoveItemsForKey(Metadata.IsReadOnly.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.IsReadOnlyValueAccess.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.IsReadOnlyValue.Key);
      clone.Metadata.RemoveItemsForKey(LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.Group.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.IsEnabled.Key);
      Metadata.IsReadOnly[clone.Metadata]         = false;
      Metadata.IsReadOnlyValueAccess[clone.Metadata] = isReadOnlyValueAccess;
      Metadata.IsReadOnlyValue[clone.Metadata]       = false;
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[clone.Metadata]     = true;
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.PropertyTableColumnWidth[clone.Metadata] = DataGridLength.SizeToHeader;
      if (condition != null)
      {
        Metadata<object>.Condition[clone.Metadata] = new PropertyCondition<object, V>(property, condition);
      }

      if (stepChange != 0)
      {
        Metadata.StepChange[clone.Metadata] = stepChange;
      }

      return clone;
    }

    /// <summary>
    /// Applies the same key removals as CloneAsEditable but writes back only the header-sized
    /// column width and IsReadOnly = true; value-access and show-editor entries are left unset.
    /// </summary>
    public static IProperty CloneAsReadOnly(IProperty property)
    {
      IProperty clone = property.CloneWithForcedMetadata();
      clone.Metadata.RemoveItemsForKey(Metadata.IsReadOnly.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.IsReadOnlyValueAccess.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.IsReadOnlyValue.Key);
      clone.Metadata.RemoveItemsForKey(LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.Group.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.IsEnabled.Key);
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.PropertyTableColumnWidth[clone.Metadata] = DataGridLength.SizeToHeader;
      Metadata.IsReadOnly[clone.Metadata]                                           = true;
      return clone;
    }

    /// <summary>
    /// Read-only counterpart of the conditional CloneAsEditable; the condition is attached before
    /// IsReadOnly is set.
    /// </summary>
    public static IProperty CloneAsReadOnly<V>(IProperty property, ICondition<V> condition)
    {
      IProperty clone = property.CloneWithForcedMetadata();
      clone.Metadata.RemoveItemsForKey(Metadata.IsReadOnly.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.IsReadOnlyValueAccess.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.IsReadOnlyValue.Key);
      clone.Metadata.RemoveItemsForKey(LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.Group.Key);
      clone.Metadata.RemoveItemsForKey(Metadata.IsEnabled.Key);
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.PropertyTableColumnWidth[clone.Metadata] = DataGridLength.SizeToHeader;
      if (condition != null)
      {
        Metadata<object>.Condition[clone.Metadata] = new PropertyCondition<object, V>(property, condition);
      }

      Metadata.IsReadOnly[clone.Metadata] = true;
      return clone;
    }

    /// <summary>
    /// async void, so callers cannot await the unlock. When this editor holds the lock, the action
    /// stack and producer are cleared only after UnlockDatabase completes; otherwise everything
    /// runs synchronously.
    /// </summary>
    public override async void Clear()
    {
      base.Clear();
      base.Model = null;
      if (_databaseIsLocked)
      {
        await _dataSource.UnlockDatabase();
        _dataSource = null;
      }
      _actionStack.Clear();
      _actionStack = null;
      _producer    = null;
    }

    /// <summary>
    /// Returns a copy of Model without the items rejected by any active column filter: null when
    /// Model is null, the full copy when Properties is null. With one filter that is always
    /// satisfied and one active filter, only items passing the active one remain.
    /// </summary>
    public List<T> GetVisibleItems()
    {
      List<T> items = Model?.ToList();

      if (items == null || Properties == null)
      {
        return items;
      }

      // Filters reporting IsAlwaysSatisfied are skipped, so they cost nothing per item and never
      // exclude anything.
      ICondition<object>[] conditions = Properties.Select(p => Metadata<object>.Condition[p.Metadata]).Where(c => c != null && !c.IsAlwaysSatisfied()).ToArray();
      items.Remove(i => !conditions.All(c => c.IsSatisfied(i)));

      return items;
    }

    /// <summary>
    /// Set true in the constructor; nothing in this class reads it.
    /// </summary>
    protected bool CanDoMultiSelectDataChange { get; set; }

    protected ILuminaireDataSource DataSource
    {
      get { return _dataSource; }
    }

    protected bool DatabaseIsLocked
    {
      get { return _databaseIsLocked; }
      set { _databaseIsLocked = value; }
    }

    protected ActionStack ActionStack
    {
      get { return _actionStack; }
    }

    /// <summary>
    /// After the base class handles the swap, every item of the previous list is passed to
    /// ClearItem.
    /// </summary>
    protected override void OnModelChanged(NotifyChangeList<T> newValue, NotifyChangeList<T> oldValue)
    {
      base.OnModelChanged(newValue, oldValue);

      if (oldValue != null)
      {
        foreach (T item in oldValue)
        {
          ClearItem(item);
        }
      }
    }

    protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
    {
      base.DoOnPropertyChanged(propertyName, newValue, oldValue);

      switch (propertyName)
      {
        case nameof(IsLoading):
          OnIsLoadingChanged();
          break;
        case nameof(DatabaseInfo):
          UpdateTitle();
          // Each non-null DatabaseInfo assignment, including the one by OnInitDatabase, adds a
          // session log entry for the current user.
          this.DatabaseInfo?.AddSessionLog(UserName);
          break;
        case nameof(VisibleItemsCount):
          UpdateTitle();
          UpdateAllItemsAreFilteredOut();
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// By default an item is checked against the rules of the displayed Properties; subclasses can
    /// add checks to the same builder.
    /// </summary>
    protected virtual void DoValidate(T item, StringBuilder stringBuilder)
    {
      Validate(item, Properties, stringBuilder);
    }

    /// <summary>
    /// Builds the window title from up to three parts. With producer "P", 10 items of which 7 are
    /// visible, and DatabaseInfo present, the result is "P  &lt;ItemCount&gt;: 7 / 10
    /// &lt;LastChanged&gt;: date time", followed by " (user)" when there are at least two session
    /// logs.
    /// </summary>
    protected void UpdateTitle()
    {
      StringBuilder stringBuilder = new StringBuilder();

      string producerName = Producer?.Name?.Current;

      // A null name is skipped, and the separator below is added only for a non-empty name.
      if (producerName != null)
      {
        stringBuilder.Append(producerName);
      }

      if (Model != null)
      {
        if (!string.IsNullOrEmpty(producerName))
        {
          stringBuilder.Append("  ");
        }
        stringBuilder.Append(LorsaRa.UI.WPF.Properties.Resources.ItemCount);
        stringBuilder.Append(": ");
        stringBuilder.Append(VisibleItemsCount);
        stringBuilder.Append(" / ");
        stringBuilder.Append(Model.Count);
      }

      DatabaseInfo databaseInfo = DatabaseInfo;

      if (databaseInfo != null)
      {
        if (stringBuilder.Length > 0)
        {
          stringBuilder.Append("  ");
        }
        stringBuilder.Append(LorsaRa.UI.WPF.Properties.Resources.LastChanged);
        stringBuilder.Append(": ");
        stringBuilder.Append(databaseInfo.LastEditDate.ToShortDateString());
        stringBuilder.Append(" ");
        stringBuilder.Append(databaseInfo.LastEditDate.ToShortTimeString());

        // The user name shown is the one at index 1; index 0 is the entry SaveActionsToSessionLog
        // writes actions into.
        if (databaseInfo.SessionLogs.Count > 1)
        {
          stringBuilder.Append(string.Format(" ({0})", databaseInfo.SessionLogs[1].UserName));
        }
      }

      base.WindowTitle = stringBuilder.ToString();
    }

    /// <summary>
    /// Validates the items just loaded, marks them unchanged and follows their changes.
    /// </summary>
    protected void AttachLoadedItems(IEnumerable<T> items)
    {
      // A single builder is reused for every item; ValidateItem clears it before and after each
      // use.
      var checkContext = new StringBuilder();
      foreach (T item in items)
      {
        ValidateItem(item, checkContext, true);
        // The state is set before the handler is subscribed, so the initial mark is not treated as
        // a user edit.
        item.SetValue(Helper.ItemStateProperty, State.Default);
        item.PropertyChanged += OnItemPropertyChanged;
      }
    }

    /// <summary>
    /// Marks an item changed by the user as changed, validates it again and records the change for
    /// undo; the editor's own state and validation properties are passed over.
    /// </summary>
    protected void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // The name is compared with the literals "ItemState" and "ValidationState"; the state and
      // validation writes below would otherwise re-enter this handler if they raise
      // PropertyChanged.
      string propertyName = LorsaRa.Common.Events.Helper.SinglePropertyName(e);
      if (propertyName == "ItemState" || propertyName == "ValidationState")
      {
        return;
      }

      var item = (T)sender;
      // Only Default moves to Changed; New, Removed and other states are kept so that
      // GetItemsForSave still sorts the item correctly.
      if (item.Value<State>(Helper.ItemStateProperty) == State.Default)
      {
        item.SetValue(Helper.ItemStateProperty, State.Changed);
      }
      ValidateItem(item, new StringBuilder(), true);
      ActionStack.AddActionFromEvent(sender, e);
    }

    /// <summary>
    /// notify chooses between the notifying SetValue/ClearValue and the Fast variants; an empty
    /// message clears the validation state. TrimEnd drops the trailing line break that Validate's
    /// AppendLine leaves.
    /// </summary>
    protected void ValidateItem(T item, StringBuilder stringBuilder, bool notify = true)
    {
      stringBuilder.Clear();
      DoValidate(item, stringBuilder);

      string message = stringBuilder.ToString();

      if (notify)
      {
        if (string.IsNullOrEmpty(message))
        {
          item.ClearValue(Helper.ValidationStateProperty);
        }
        else
        {
          item.SetValue(Helper.ValidationStateProperty, message.TrimEnd());
        }
      }
      else
      {
        if (string.IsNullOrEmpty(message))
        {
          item.ClearValueFast(Helper.ValidationStateProperty);
        }
        else
        {
          item.SetValueFast(Helper.ValidationStateProperty, message.TrimEnd());
        }
      }

      stringBuilder.Clear();
    }

    /// <summary>
    /// The keys registered here are the ones the command getters above look up, so renaming one
    /// here breaks the matching getter.
    /// </summary>
    protected override void InitCommands()
    {
      Commands.Add(OnRefresh, OnCanRefresh, "Refresh", LorsaRa.UI.WPF.Properties.Resources.Refresh);
      Commands.Add(OnSave, OnCanSave, "Save", LorsaRa.Common.Properties.Resources.UIDocuments_SaveCommand);
      Commands.AddRemoveCommand(OnRemove, OnCanRemove);
      Commands.AddCloseCommand(OnClose, OnCanClose);
      Commands.Add(OnShowHistory, OnCanShowHistory, "ShowHistory", Resources.ShowHistory);
      Commands.Add(OnClearFilters,
        OnCanClearFilters,
        PropertyTable.ClearFiltersCommand.Name,
        PropertyTable.ClearFiltersCommand.Text);
      // Commands registered with null for can-execute (KeyUp and the drag and closing events)
      // carry no condition.
      Commands.Add<KeyEventArgs>(OnKeyUp, null, "KeyUp", "KeyUp");
      Commands.Add(OnInitDatabase, OnCanInitDatabase, "InitDatabase", Resources.InitDatabase);
      Commands.Add(OnCut, OnCanCut, "ClipboardCut", LorsaRa.UI.WPF.Properties.Resources.Cut);
      Commands.Add(OnClipboardPaste, OnCanClipboardPaste, "ClipboardPaste", LorsaRa.UI.WPF.Properties.Resources.Paste);
      Commands.Add<object>(OnStartDrag, OnCanStartDrag, "DragStart", "DragStart");
      Commands.Add<DragDropEventArgs>(OnDragEnter, null, "DragEnter", "DragEnter");
      Commands.Add<DragDropEventArgs>(OnDragLeave, null, "DragLeave", "DragLeave");
      Commands.Add<DragDropData>(OnDragDrop, null, "DragDrop", "DragDrop");
      Commands.Add<DragDropEventArgs>(OnDragOver, null, "DragOver", "DragOver");
      Commands.Add<CancelEventArgs>(OnWindowClosing, null, "WindowClosing", "WindowClosing");
    }

    /// <summary>
    /// Sorting needs at least two selected items forming one contiguous block. Selected indices 4,
    /// 5, 6 give 6 == 4 + 3 - 1, so it is allowed; 4, 6, 7 give 7 ≠ 6, so it is refused. Selecting
    /// every item is always allowed.
    /// </summary>
    protected bool OnCanSort()
    {
      if ((SelectedItems == null) || (SelectedItems.Count < 2))
      {
        return false;
      }

      if (Model == null)
      {
        return false;
      }

      if (Model.Count == SelectedItems.Count)
      {
        return true;
      }

      int[] indices = new int[SelectedItems.Count];
      for (int i = 0; i < SelectedItems.Count; i++)
      {
        indices[i] = Model.IndexOf(SelectedItems[i]);
      }

      Array.Sort(indices);

      return indices.Last() == indices.First() + indices.Length - 1;
    }

    /// <summary>
    /// Enter moves focus into the ViewHost of the cell the key came from; PageUp and PageDown
    /// scroll the enclosing PropertyTable's ScrollViewer by one page.
    /// </summary>
    private void OnKeyUp(KeyEventArgs args)
    {
      if (args.Key == Key.Enter)
      {
        DependencyObject origin = args.OriginalSource as DependencyObject;

        if (origin == null)
        {
          return;
        }

        // The source may be the cell itself or an element inside it.
        DataGridCell cell = origin as DataGridCell ?? LorsaRa.UI.WPF.Helper.FindParent<DataGridCell>(origin);

        if (cell == null)
        {
          return;
        }

        cell.FindChild<ViewHost>(false)?.Focus();
      }
      else if (args.Key == Key.PageUp)
      {
        DependencyObject origin = args.OriginalSource as DependencyObject;
        PropertyTable table = origin == null ? null : LorsaRa.UI.WPF.Helper.FindParent<PropertyTable>(origin);
        if (table != null)
        {
          table.FindChild<ScrollViewer>()?.PageUp();
        }
      }
      else if (args.Key == Key.PageDown)
      {
        DependencyObject origin = args.OriginalSource as DependencyObject;
        PropertyTable table = origin == null ? null : LorsaRa.UI.WPF.Helper.FindParent<PropertyTable>(origin);
        if (table != null)
        {
          table.FindChild<ScrollViewer>()?.PageDown();
        }
      }
    }

    private bool OnCanClearFilters()
    {
      return true;
    }

    /// <summary>
    /// Clears the condition attached to each displayed property; properties without a condition are
    /// skipped.
    /// </summary>
    private void OnClearFilters()
    {
      foreach (IProperty property in Properties)
      {
        ICondition condition = Metadata<object>.Condition[property.Metadata];
        condition?.Clear();
      }
    }

    private bool OnCanCut()
    {
      return !TypeHelper.IsNull(SelectedItems);
    }

    /// <summary>
    /// Only records which items are to be moved; nothing changes in Model until a paste.
    /// </summary>
    private void OnCut()
    {
      _cuttedItems = SelectedItems.ToArray();
    }

    private bool OnCanClipboardPaste()
    {
      // A paste needs a target selection, a pending cut and a loaded model.
      return !SelectedItems.IsNullOrEmpty() && !TypeHelper.IsNull(_cuttedItems) && Model != null;
    }

    private void OnClipboardPaste()
    {
      if ((SelectedItems.Count > 0) && (Model != null) && (_cuttedItems != null))
      {
        // The cut items are moved next to the last selected item, with isDnD false so MoveItems
        // applies its paste adjustment.
        MoveItems(SelectedItems.Last(), Model, _cuttedItems, false);
        _cuttedItems = null;
      }
    }

    /// <summary>
    /// Called on drag enter: when the pointer is over a row other than the dragged item's, the
    /// operation is set to Copy and an adorner marks the drop side. Target index 2 with dragged
    /// index 5 gives Top, target 6 gives Bottom. Returns false otherwise.
    /// </summary>
    protected virtual bool TryStartDrag(DragDropEventArgs args, DependencyObject source)
    {
      T draggedItem = args.Data.GetData(typeof(T)) as T;

      if (TypeHelper.IsNull(draggedItem))
      {
        return false;
      }

      DataGridRow row          = source.FindParent(p => p is DataGridRow) as DataGridRow;

      if (row != null)
      {
        int index        = Model.IndexOf(row.DataContext as T);
        int draggedIndex = Model.IndexOf(draggedItem);
        if (index != draggedIndex)
        {
          args.Operation = DragDropOperation.Copy;
          DnDAdorner adorner = new DnDAdorner(row, index < draggedIndex ? DnDAdorner.Placement.Top : DnDAdorner.Placement.Bottom);
          adorner.Pen = BuildingDesign.Helper.DnDPen;
          AdornerManager.Instance.SetAdorner(adorner);
          
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// With more than one item selected, the whole selection moves regardless of which row was
    /// dragged; the adorner is removed before the move.
    /// </summary>
    protected virtual void OnDragDrop(DragDropData args)
    {
      NotifyChangeList<T> items = Model;

      if (items == null)
      { 
        return;
      }

      T dragged = args.Data.GetData(typeof(T)) as T;

      if (dragged != null)
      {
        T[] draggedItems;
        if (SelectedItems.Count > 1)
        {
          draggedItems = SelectedItems.ToArray();
        }
        else
        {
          draggedItems = new[] { dragged };
        }

        AdornerManager.Instance.RemoveAdorner();
        MoveItems((T)args.Item, items, draggedItems);
      }
    }

    /// <summary>
    /// Returns true at once if this editor already holds the lock. An empty error from LockDatabase
    /// means success. On failure, if breaking is allowed, the user is asked; Yes forces an unlock
    /// and retries once. The message is nulled so that answering No shows no error box, while a
    /// failed retry's message is shown. Every failure ends with IsLoading = false.
    /// </summary>
    protected async Task<bool> EnsureDatabaseIsLocked(string lockPath, bool canBreakLock)
    {
      if (!DatabaseIsLocked)
      {
        string errorMessage = await DataSource.LockDatabase(lockPath, UserName);

        if (!string.IsNullOrEmpty(errorMessage))
        {
          if (canBreakLock)
          {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(errorMessage);
            stringBuilder.Append(ResourceValue<string>.GetValue("AskForLockDatabase"));

            errorMessage = null;

            string caption = ResourceValue<string>.GetValue("DatabaseLocking");

            if (NavigationService.Current.ShowMessageBox(stringBuilder.ToString()
                                                       , caption
                                                       , BradazaMessageBoxButton.YesNo
                                                       , BradazaMessageBoxImage.Question
                                                       , BradazaMessageBoxResult.None) == BradazaMessageBoxResult.Yes)
            {
              await DataSource.UnlockDatabaseByForce(lockPath);
              errorMessage = await DataSource.LockDatabase(lockPath, UserName);
              if (string.IsNullOrEmpty(errorMessage))
              {
                DatabaseIsLocked = true;
                return true;
              }
            }
          }
          if (!string.IsNullOrEmpty(errorMessage))
          {
            NavigationService.Current.ShowErrorMessageBox(errorMessage);
          }
          IsLoading = false;
          return false;
        }
        DatabaseIsLocked = true;
      }
      return true;
    }

    /// <summary>
    /// Replaces a MultiCulture Type or Name with its invariant value when the conversion yields an
    /// InvariantValue; otherwise the value is left as it was. A null product is ignored.
    /// </summary>
    protected static void ConvertNameAndTypeToInvariantString(SimpleProduct product)
    {
      if (product == null)
      {
        return;
      }

      if (product.Type is MultiCulture<string>)
      {
        InvariantValue<string> value = (product.Type as MultiCulture<string>).ToInvariantIfInvariant() as InvariantValue<string>;
        if (value != null)
        {
          product.Type = value;
        }
      }

      if (product.Name is MultiCulture<string>)
      {
        InvariantValue<string> value = (product.Name as MultiCulture<string>).ToInvariantIfInvariant() as InvariantValue<string>;
        if (value != null)
        {
          product.Name = value;
        }
      }
    }

    /// <summary>
    /// For each property with a "DatabaseEditor" validation rule and a readable value, one line
    /// "Name: error" is appended, or "prefix.Name: error" when a prefix is given. Error content
    /// that is not a string is ignored, and a null item or property list appends nothing.
    /// </summary>
    protected static void Validate(object item, IEnumerable<IProperty> properties, StringBuilder stringBuilder, string prefix = null)
    {
      if ((properties == null) || (item == null))
      {
        return;
      }

      foreach (IProperty property in properties)
      {
        var validationRule = LorsaRa.Common.WPF.Metadata.ValidationRule.GetValue(property.Metadata, item, "DatabaseEditor");

        if (validationRule != null)
        {
          if (property.TryGetValue(item, out object value))
          {
            ValidationResult validationResult = validationRule.Validate(value, System.Globalization.CultureInfo.CurrentCulture);
            if (validationResult.ErrorContent is string)
            {
              if (string.IsNullOrEmpty(prefix))
              {
                stringBuilder.AppendLine($"{property.NameWithMetadata(item, "DatabaseEditor")}: {validationResult.ErrorContent as string}");
              }
              else
              {
                stringBuilder.AppendLine($"{prefix}.{property.NameWithMetadata(item, "DatabaseEditor")}: {validationResult.ErrorContent as string}");
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// When the property has Quality metadata, a resource dictionary holding a qualified interval
    /// template is attached to it. The returned condition spans double.MinValue to double.MaxValue,
    /// both bounds included.
    /// </summary>
    protected static IntervalCondition<double> CreateDoubleIntervalCondition(IProperty property)
    {
      IQuality quality = Metadata.Quality[property.Metadata];

      if (quality != null)
      {
        ResourceDictionary res          = new ResourceDictionary();
        IQuality           displayQuality = Metadata.DisplayQuality[property.Metadata];
        ValueControl.AddQualifiedIntervalTemplate<double>(res, LorsaRa.UI.WPF.Helper.DoubleIntervalConverter, quality, displayQuality);
        LorsaRa.Common.WPF.Metadata.Resources[property.Metadata] = res;
      }

      return new IntervalCondition<double>(new LorsaRa.Common.Containments.Interval<double>(double.MinValue, true, double.MaxValue, true));
    }

    /// <summary>
    /// Sorts items into three lists by state: New, Changed, and Removed or Replaced; other states
    /// go into none. An exception reading one item's state is logged and that item is skipped. A
    /// null or empty Model gives three empty lists.
    /// </summary>
    protected virtual void GetItemsForSave(out List<T> newItems, out List<T> changedItems, out List<T> removedItems)
    {
      newItems     = new List<T>();
      changedItems = new List<T>();
      removedItems = new List<T>();

      if (Model.IsNullOrEmpty())
      {
        return;
      }

      foreach (T dp in Model)
      {
        try
        {
          State state = dp.Value<State>(Helper.ItemStateProperty);

          if (state == State.New)
          {
            newItems.Add(dp);
          }
          else if (state == State.Changed)
          {
            changedItems.Add(dp);
          }
          else if (state == State.Removed || state == State.Replaced)
          {
            removedItems.Add(dp);
          }
        }
        catch (Exception ex)
        {
          ApplicationLog.Instance.AddException(ex);
        }
      }
    }

    /// <summary>
    /// Expects a contiguous selection, as checked by OnCanSort. The selected items are put in index
    /// order, sorted by key and written back starting at the lowest index; selected items c, a, b
    /// at 2, 3, 4 become a, b, c, and only slots whose item changed are marked Changed. A single
    /// EmptyAction records the sort.
    /// </summary>
    protected void SortSelectedItems<Key>(Func<T, Key> getKey)
    {
      int[] oldIndices = SelectedItems.Select(i => Model.IndexOf(i)).ToArray();
      T[]   items      = SelectedItems.ToArray();

      Array.Sort(oldIndices, items);
      T[] itemsToUse = items.OrderBy(getKey).ToArray();

      for (int i = 0; i < itemsToUse.Length; i++)
      {
        if (!ReferenceEquals(Model[oldIndices[0] + i], itemsToUse[i]))
        {
          Model[oldIndices[0] + i] = itemsToUse[i];
          itemsToUse[i].SetValue(Helper.ItemStateProperty, State.Changed);
        }
      }

      _actionStack.Add(new EmptyAction(Resources.Sort));
    }

    /// <summary>
    /// Offered only for an empty editor that has no DatabaseInfo yet.
    /// </summary>
    private bool OnCanInitDatabase()
    {
      return Model.IsNullOrEmpty() && DatabaseInfo == null;
    }

    private void OnInitDatabase()
    {
      // Assigning DatabaseInfo runs DoOnPropertyChanged, which updates the title and adds a
      // session log entry.
      DatabaseInfo = new DatabaseInfo(DateTime.Now);
    }

    private bool OnCanShowHistory()
    {
      return !(DatabaseInfo?.SessionLogs).IsNullOrEmpty();
    }

    private void OnShowHistory()
    {
      // The session logs are copied into an array for the history view.
      var vm = new SessionLogsViewModel(DataSource) { Model = DatabaseInfo.SessionLogs.ToArray() };
      NavigationService.Current.NavigateTo(vm, true);
    }

    private bool OnCanClose()
    {
      return !IsLoading;
    }

    private void OnClose()
    {
      NavigateBack();
    }

    private bool OnCanRemove()
    {
      // Removing needs the lock, no load in progress and a selection.
      return _databaseIsLocked && !IsLoading && !SelectedItems.IsNullOrEmpty();
    }

    private void OnRemove()
    {
      foreach (T item in SelectedItems)
      {
        // Removal only marks the state; the item stays in Model until GetItemsForSave reports it
        // on save, and each item gets its own undo entry.
        item.SetValue(Helper.ItemStateProperty, State.Removed);
        ActionStack.Add(new EmptyAction(LorsaRa.Common.Properties.Resources.Remove, item));
      }
    }

    /// <summary>
    /// Saving needs the lock, no load in progress and at least one item.
    /// </summary>
    protected virtual bool OnCanSave()
    {
      return _databaseIsLocked && !IsLoading && !Model.IsNullOrEmpty();
    }

    /// <summary>
    /// Invalid new or changed items produce a warning, but the save continues. Unless the changes
    /// dialog returns true, nothing is saved; otherwise the refresh flag, loading message and
    /// session log are set up before DoSave starts without being awaited.
    /// </summary>
    private void OnSave()
    {
      GetItemsForSave(out List<T> newItems, out List<T> changedItems, out List<T> removedItems);

      if (newItems.Any(l => !string.IsNullOrEmpty(l.Value<string>(Helper.ValidationStateProperty))) || changedItems.Any(l => !string.IsNullOrEmpty(l.Value<string>(Helper.ValidationStateProperty))))
      {
        NavigationService.Current.ShowMessageBox(Resources.SomeItemsAreNotInValidState,
                                                 null,
                                                 BradazaMessageBoxButton.OK,
                                                 BradazaMessageBoxImage.Warning,
                                                 BradazaMessageBoxResult.None);
      }
      
      ChangesViewModel vm = new ChangesViewModel(false)
      {
        NewLuminaires     = newItems
      , ChangedLuminaires = changedItems
      , RemovedLuminaires = removedItems
      };

      if (NavigationService.Current.NavigateTo(vm, false) != true)
      {
        return;
      }

      _refreshOnIsLoadingChange = true;
      LoadingMessage            = Resources.UploadingSessionChanges;
      SaveActionsToSessionLog();
      _ = DoSave(true);
    }

    private bool OnCanRefresh()
    {
      return !IsLoading;
    }

    /// <summary>
    /// Asks before discarding when any item's state differs from NoChanges; on No nothing happens.
    /// Otherwise every item is cleared, the list emptied and DoRefresh started.
    /// </summary>
    private async Task OnRefresh()
    {
      if (Model != null && Model.Any(l=> l.Value<State>(Helper.ItemStateProperty) != State.NoChanges))
      {
        if (NavigationService.Current.ShowMessageBox(Resources.RefreshWillDiscardChangesQuestion,
                                                     DeploymentManager.Instance.ApplicationName,
                                                     BradazaMessageBoxButton.YesNo,
                                                     BradazaMessageBoxImage.Question,
                                                     BradazaMessageBoxResult.None) == BradazaMessageBoxResult.No)
        {
          return;
        }
      }

      if (Model != null)
      {
        foreach (T item in Model)
        {
          ClearItem(item);
        }
        Model.Clear();
      }
      await DoRefresh();
    }

    /// <summary>
    /// IsLoading is set first so the dependent commands disable during the lock and load. It is
    /// reset here only on lock failure or a load exception; nothing here resets it when DoLoadItems
    /// returns normally.
    /// </summary>
    protected async Task DoRefresh()
    {
      IsLoading = true;
      SelectedItems.Clear();
      LoadingMessage = LorsaRa.UI.WPF.Properties.Resources.LoadingData;

      if (!await EnsureDatabaseIsLocked(GetLockPath(), CanBreakDatabaseLock))
      {
        IsLoading = false;
        return;
      }

      try
      {
        DoLoadItems();
      }
      catch (Exception ex)
      {
        AppInitialization.Instance.IssueReporter.AddToLogAndSendReportAsync(ex);
        IsLoading = false;
      }
    }

    /// <summary>
    /// A drag may start only with a non-null parameter and while no load is running.
    /// </summary>
    private bool OnCanStartDrag(object parameter)
    {
      if (parameter == null)
      {
        return false;
      }

      if (IsLoading)
      {
        return false;
      }

      return true;
    }

    private void OnStartDrag(object parameter)
    {
      if (TypeHelper.IsNull(parameter))
      {
        return;
      }

      NavigationService.Current.DragStart(new DataContainer(parameter));
    }

    /// <summary>
    /// Any previous adorner is removed first, so at most one drop marker shows while the pointer
    /// moves across rows.
    /// </summary>
    private void OnDragEnter(DragDropEventArgs args)
    {
      AdornerManager.Instance.RemoveAdorner();
      DependencyObject    source = args.OriginalSource as DependencyObject;

      if (TypeHelper.IsNull(source))
      {
        return;
      }

      TryStartDrag(args, source);
    }

    private void OnDragLeave(DragDropEventArgs args)
    {
      AdornerManager.Instance.RemoveAdorner();
    }

    private void OnDragOver(DragDropEventArgs parameter)
    {
    }

    /// <summary>
    /// Closing is refused during loading. With pending changes the user sees a warning if any item
    /// in Model is invalid, then the changes dialog: dismissing it cancels closing, a true result
    /// saves and defers closing, and a false result lets the window close without saving.
    /// </summary>
    private void OnWindowClosing(CancelEventArgs e)
    {
      if (IsLoading)
      {
        e.Cancel = true;

        return;
      }

      if (Model != null)
      {
        GetItemsForSave(out List<T> newLuminaires, out List<T> changedLuminaires, out List<T> removedLuminaires);

        if (!newLuminaires.IsNullOrEmpty() || !changedLuminaires.IsNullOrEmpty() || !removedLuminaires.IsNullOrEmpty())
        {
          if (Model.Where(l => !string.IsNullOrEmpty(l.Value<string>(Helper.ValidationStateProperty))).Any())
          {
            NavigationService.Current.ShowMessageBox(Resources.SomeItemsAreNotInValidState,
                                                     null,
                                                     BradazaMessageBoxButton.OK,
                                                     BradazaMessageBoxImage.Warning,
                                                     BradazaMessageBoxResult.None);
          }

          ChangesViewModel vm = new ChangesViewModel(true) { NewLuminaires = newLuminaires, ChangedLuminaires = changedLuminaires, RemovedLuminaires = removedLuminaires };
          if (NavigationService.Current.NavigateTo(vm, false) != true)
          {
            e.Cancel = true;
            return;
          }

          if (vm.Model)
          {
            // Closing is cancelled now; when the save sets IsLoading back to false,
            // OnIsLoadingChanged sees this flag and navigates back.
            _closeOnIsLoadingChange = true;
            SaveActionsToSessionLog();
            _ = DoSave(false);
            e.Cancel = true;
          }
        }
      }
    }

    /// <summary>
    /// Takes a snapshot of the undo actions and clears the stack, then stores the actions into the
    /// first session log, blocking on Wait until the store finishes. With no DatabaseInfo the stack
    /// is left untouched; with no session logs the actions are dropped.
    /// </summary>
    private void SaveActionsToSessionLog()
    {
      if (DatabaseInfo == null)
      {
        return;
      }

      IAction[] doneActions = ActionStack.UndoActions.ToArray();
      ActionStack.Clear();

      if (doneActions.Length != 0 && DatabaseInfo.SessionLogs.Count > 0)
      {
        DataSource.StoreSessionActions(DatabaseInfo.SessionLogs[0], doneActions).Wait();
      }
    }

    /// <summary>
    /// Acts only when IsLoading turns false. Each flag is reset before it is acted on, so a later
    /// transition does not repeat the navigation or refresh.
    /// </summary>
    private async void OnIsLoadingChanged()
    {
      if (IsLoading)
      {
        return;
      }

      if (_closeOnIsLoadingChange)
      {
        _closeOnIsLoadingChange = false;
        NavigateBack();
      }
      else if (_refreshOnIsLoadingChange)
      {
        _refreshOnIsLoadingChange = false;
        await DoRefresh();
      }
      else
      {
        UpdateTitle();
        UpdateAllItemsAreFilteredOut();
      }
    }

    /// <summary>
    /// 0 visible of 5 items gives true; 0 of 0 gives false, so an empty database is not reported as
    /// fully filtered.
    /// </summary>
    private void UpdateAllItemsAreFilteredOut()
    {
      AllItemsAreFilteredOut = (VisibleItemsCount == 0) && Model != null && Model.Count > 0;
    }

    /// <summary>
    /// PrepareIndices supplies the current indices and the insertion point; nothing moves if either
    /// is missing or negative. For a paste, an insertion point before the first moved index is
    /// raised by one, so 2 with a first index of 5 becomes 3. Every moved item is marked Changed.
    /// </summary>
    private static void MoveItems(T targetItem, NotifyChangeList<T> items, T[] draggedItems, bool isDnD = true)
    {
      DataContainer.PrepareIndices(items, targetItem, draggedItems, out int[] indices, out int insertIndex);

      if ((indices != null) && (insertIndex >= 0))
      {
        if (!isDnD && (insertIndex < indices[0]))
        {
          insertIndex++;
        }
        for (int i = 0; i < indices.Length; i++)
        {
          int oldIndex = indices[i];
          items.Move(oldIndex, insertIndex);
          draggedItems[i].SetValue(Helper.ItemStateProperty, State.Changed);
        }
      }
    }
  }
}
