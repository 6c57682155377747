/*
 * Hosts a project editor pane as a templated WPF control. It binds to a project view model, finds
 * its named template parts, and builds the main menu, the toolbars and one shared context menu
 * from the view model's command groups and from commands that active plugins add. Assigning
 * ProjectViewModel unhooks the old view model's events, stores user settings, hooks the new view
 * model, regenerates menus and toolbars, and sets the DataContext that the context menu handlers
 * read. OnApplyTemplate has to run before any regeneration can take effect, because the tray and
 * menu fields stay null until it finds them. A change to the plugin collection rebuilds menus and
 * toolbars, highlighted scene nodes are pushed into cached vector-list editor view models, and
 * grid sizes and toolbar band positions round-trip through the user settings interface.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.UserSettings;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using LorsaRa.UI.WPF.UserSettings;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.WPF.Scene;
using BuildingDesign.Plugin;
using BuildingDesign.Project.Tree;
using EventsHelper = LorsaRa.Common.Events.Helper;
using SettingsHelper = LorsaRa.Common.UserSettings.Helper;
using WpfHelper = LorsaRa.UI.WPF.Helper;
using MenuItem = System.Windows.Controls.MenuItem;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using UserControl = System.Windows.Controls.UserControl;
using Resources = BuildingDesign.Properties.Resources;

namespace BuildingDesign.Project
{
    using PropertyChangedEventArgs = LorsaRa.Common.Events.PropertyChangedEventArgs;

    /// <summary>
    /// Control that shows project properties
    /// </summary>
    public class ProjectViewModelControl : LorsaRa.DesignCenter.ProjectEditor, IHaveUserSettings
    {
        /// <summary>
        /// Gets the <see cref="DependencyProperty"/> for the <see cref="ProjectViewModel"/> property
        /// </summary>
        public static readonly DependencyProperty ProjectViewModelProperty;

        /// <summary>
        /// Cache of the vector-list editor view models found under the properties control. Null
        /// means the list is collected again on the next highlight change. It is reset to null
        /// whenever the properties control's selected item changes.
        /// </summary>
        private List<Vector3ListEditorViewModel> _vector3ListEditorViewModels;
        private ViewHost _projectPropertiesControl;
        /// <summary>
        /// Toolbar band layout loaded from user settings, or a default built in ProcessUserSettings
        /// when none was saved. AddNewToolBar reads it to place each toolbar it creates.
        /// </summary>
        private ToolBarTraySettings _toolBarTraySettings;
        /// <summary>
        /// One context menu instance is shared by the tree view host and the render window
        /// container. Each opening path clears its items and refills them for the current selection
        /// before the menu shows.
        /// </summary>
        private ContextMenu _contextMenu;
        private ViewHost _treeViewHost;
        private StatusBar _statusBar;
        private ToolBarTray _toolBarTray;
        private Menu _mainMenu;
        private Grid _projectTreeGrid;
        private Grid _projectGrid;
        /// <summary>
        /// Press position of the right button, in this control's coordinates. The scene editor's
        /// menu handler compares it with the current mouse position to tell a click from a drag.
        /// </summary>
        private Point _rightMouseButtonDownPosition;
        private SingleRenderWindowContainer3D _renderWindowContainer;
        private SceneNodeFactoryEditor _sceneNodeFactoryEditor;

        /// <summary>
        /// Initializes static information for the <see cref="ProjectViewModelControl"/>
        /// </summary>
        static ProjectViewModelControl()
        {
            // Registered with a change callback, so every assignment rewires the view model events
            // and regenerates menus and toolbars. The default value is null.
            ProjectViewModelProperty = DependencyProperty.Register("ProjectViewModel", 
                                                                   typeof(ProjectViewModel), 
                                                                   typeof(ProjectViewModelControl), 
                                                                   new PropertyMetadata(null, OnProjectViewModelChanged));
            // Points the default style key at this type, so the control takes its template from a
            // style keyed by ProjectViewModelControl.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ProjectViewModelControl),
                                                     new FrameworkPropertyMetadata(typeof(ProjectViewModelControl)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectViewModelControl"/> class
        /// </summary>
        public ProjectViewModelControl()
        {
            // Created in the constructor rather than in OnApplyTemplate, so the same instance
            // survives a reapplied template and both opening handlers can clear and refill it.
            _contextMenu = new ContextMenu();
        }

        /// <summary>
        /// Gets or sets the project view model
        /// </summary>
        public ProjectViewModel ProjectViewModel
        {
            get => (ProjectViewModel)GetValue(ProjectViewModelProperty);
            set => SetValue(ProjectViewModelProperty, value);
        }

        /// <summary>
        /// Gets the status bar of the project pane
        /// </summary>
        public override StatusBar StatusBar => _statusBar;

        /// <summary>
        /// Gets the project shown
        /// </summary>
        public override object Project => ProjectViewModel?.Model;

        /// <inheritdoc />
        public string Id => "ProjectEditor";

        /// <summary>
        /// Gets the toolbar tray settings
        /// </summary>
        private ToolBarTraySettings ToolBarTraySettings
        {
            get
            {
                // Copies the tray's current band positions into the stored settings before
                // returning them, so saving captures toolbars the user has dragged. Returns null
                // while no settings have been loaded or built.
                if (_toolBarTraySettings != null && _toolBarTray != null)
                {
                    _toolBarTraySettings.SetupFrom(_toolBarTray);
                }
                return _toolBarTraySettings;
            }
        }

        /// <summary>
        /// Gets the grid settings for <see cref="_projectTreeGrid"/>
        /// </summary>
        private GridSettings ProjectTreeGridSettings => _projectTreeGrid == null ? null : GridSettings.Create(_projectTreeGrid, "ProjectTreeGridSettings");

        /// <summary>
        /// Gets the grid settings for <see cref="_projectGrid"/>
        /// </summary>
        private GridSettings ProjectGridSettings => _projectGrid == null ? null : GridSettings.Create(_projectGrid, "ProjectGridSettings");

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call
        /// <see cref="M:System.Windows.Controls.Control.ApplyTemplate" />. In simplest terms, this means the method is called just before a UI element
        /// displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Finds the template parts by name; the render window container and the scene node
            // factory editor are found by type. Every part except the scene node factory editor is
            // validated below, so a template missing one of them fails here. The factory editor is
            // null-checked where it is used.
            _projectPropertiesControl = WpfHelper.FindChild(this, "_projectPropertiesControl") as ViewHost;
            _treeViewHost = WpfHelper.FindChild(this, "_treeViewHost", false) as ViewHost;
            _statusBar = WpfHelper.FindChild(this, "_statusBar", false) as StatusBar;
            _projectGrid = WpfHelper.FindChild(this, "_projectGrid", false) as Grid;
            _projectTreeGrid = WpfHelper.FindChild(this, "_projectTreeGrid", false) as Grid;
            _renderWindowContainer = WpfHelper.FindChild<SingleRenderWindowContainer3D>(this);
            _sceneNodeFactoryEditor = WpfHelper.FindChild<SceneNodeFactoryEditor>(this);
            
            ValidationHelper.ValidateNonNullArgument(_projectPropertiesControl, "_projectPropertiesControl");
            ValidationHelper.ValidateNonNullArgument(_projectGrid, "_projectGrid");
            ValidationHelper.ValidateNonNullArgument(_projectTreeGrid, "_projectTreeGrid");
            ValidationHelper.ValidateNonNullArgument(_treeViewHost, "_treeViewHost");
            ValidationHelper.ValidateNonNullArgument(_statusBar, "_statusBar");
            ValidationHelper.ValidateNonNullArgument(_renderWindowContainer, "_renderWindowContainer");

            // Both hosts share _contextMenu, and each hooks its own opening handler that rebuilds
            // the items for the area that was clicked.
            _treeViewHost.ContextMenu = _contextMenu;
            _treeViewHost.ContextMenuOpening += OnTreeViewContextMenuOpening;

            _renderWindowContainer.ContextMenu = _contextMenu;
            _renderWindowContainer.ContextMenuOpening += OnSceneEditorContextMenuOpening;

            // The tray and the main menu must be found before they are regenerated, otherwise
            // AddToolbar and RegenerateMainMenuItems return early.
            InitToolbarTray();
            RegenerateToolBars();
            InitMainMenu();
            RegenerateMainMenuItems();

            // Runs last, so any settings that are applied already have the grids and the tray
            // found above.
            SettingsHelper.LoadUserSettings(this);
        }

        /// <summary>
        /// Opens the context menu manually;
        /// </summary>
        public void OpenContextMenu()
        {
            // Reads the view model from DataContext, which OnProjectViewModelChanged sets to the
            // same value as ProjectViewModel.
            ProjectViewModel viewModel = DataContext as ProjectViewModel;
            if (viewModel?.Model == null)
            {
                return;
            }
            // Nothing opens without a render container. Otherwise the container is disabled and
            // made invisible to hit testing while the menu is open, so its mouse handling does not
            // react to menu clicks. OnContextMenuClosed restores both flags and removes its own
            // subscription.
            if (_renderWindowContainer != null)
            {
                _renderWindowContainer.IsEnabled = false;
                _renderWindowContainer.IsHitTestVisible = false;
                UpdateContextMenuItems(viewModel, viewModel.Model.SelectedItems);
                _contextMenu.Closed += OnContextMenuClosed;
                _contextMenu.IsOpen = true;
            }
        }

        #region IHaveUserSettings implementation

        /// <summary>
        /// Gets the object that are relevant to the settings
        /// </summary>
        /// <param name="userSettings">The user settings to process</param>
        public void ProcessUserSettings(IEnumerable<IUserSettings> userSettings)
        {
            // An entry missing from the settings comes back as null, and the matching grid then
            // keeps the sizes from its template.
            GridSettings projectGridSettings = SettingsHelper.GetSettings<GridSettings>(userSettings, "ProjectGridSettings", null);
            GridSettings projectTreeGridSettings = SettingsHelper.GetSettings<GridSettings>(userSettings, "ProjectTreeGridSettings", null);
            _toolBarTraySettings = SettingsHelper.GetSettings<ToolBarTraySettings>(userSettings, "ToolBarTraySettings", null);

            projectGridSettings?.SetupGrid(_projectGrid);
            projectTreeGridSettings?.SetupGrid(_projectTreeGrid);
            // After any saved sizes are restored, row 1 of the tree grid and column 1 of the
            // project grid are forced to Auto. This requires at least two rows and two columns in
            // those grids.
            _projectTreeGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Auto);
            _projectGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Auto);
            // With no saved tray layout, builds one from all menu groups sorted by SortIndex, five
            // toolbars to a band. The first five groups get band 0 at indices 0 to 4. After the
            // fifth is added bandIndex becomes 5, which is above 4, so the sixth group starts band
            // 1 at index 0.
            if (_toolBarTraySettings == null)
            {
                List<Tuple<string, int, int>> toolbarData = new List<Tuple<string, int, int>>();
                int band = 0;
                int bandIndex = 0;
                IEnumerable<MenuGroup> sortedGroups = MenuGroup.AllMenuGroups.OrderBy(g => g.SortIndex);
                foreach (MenuGroup group in sortedGroups)
                {
                    toolbarData.Add(Tuple.Create(group.Id, band, bandIndex++));
                    if (bandIndex > 4)
                    {
                        band++;
                        bandIndex = 0;
                    }
                }
                _toolBarTraySettings = new ToolBarTraySettings("ToolBarTraySettings", toolbarData.ToArray());
            }
            projectGridSettings?.SetupGrid(_projectGrid);
            projectTreeGridSettings?.SetupGrid(_projectTreeGrid);
            _projectTreeGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Auto);
            _projectGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Auto);
            // Moves the toolbars to the band positions in the loaded or default layout.
            _toolBarTraySettings?.SetupToolBarTray(_toolBarTray);
        }

        /// <summary>
        /// Gets the <see cref="IUserSettings"/> that are relevant to this object
        /// </summary>
        /// <param name="userSettings">The current user settings</param>
        public void GetUserSettings(List<IUserSettings> userSettings)
        {
            // ReSharper disable ConditionIsAlwaysTrueOrFalse
            IUserSettings setting = ProjectGridSettings;
            // Each of the three settings is added only when its control exists. The tray settings
            // getter also snapshots the current band positions before they are added.
            if (setting != null)
            {
                userSettings.Add(setting);
            }
            setting = ProjectTreeGridSettings;
            if (setting != null)
            {
                userSettings.Add(setting);
            }
            setting = ToolBarTraySettings;
            if (setting != null)
            {
                userSettings.Add(setting);
            }
            // ReSharper restore ConditionIsAlwaysTrueOrFalse
        }

        #endregion IHaveUserSettings implementation

        /// <inheritdoc />
        protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseRightButtonDown(e);
            // Recorded in the preview phase, so the position is stored even when a child handles
            // the press. OnSceneEditorContextMenuOpening compares it with the mouse position when
            // the menu opens.
            _rightMouseButtonDownPosition = e.GetPosition(this);
        }

        /// <summary>
        /// Initializes the toolbar tray
        /// </summary>
        private void InitToolbarTray()
        {
            // Throws when the template has no tray. SortToolBarTray then assigns band positions to
            // any toolbars the template already defines.
            _toolBarTray = WpfHelper.FindChild(this, "_toolBarTray", false) as ToolBarTray;
            if (_toolBarTray == null)
            {
                throw new InvalidOperationException("Control template has to contain ContentPresenter named \"_toolBarTray\"");
            }
            SortToolBarTray(_toolBarTray);
        }

        /// <summary>
        /// Adds the commands of a menu group to its toolbar
        /// </summary>
        /// <param name="group">The menu group to add</param>
        /// <param name="commands">The commands to add</param>
        private void AddToolbar(MenuGroup group, IEnumerable<ToolBarCommands> commands)
        { 
            // Before OnApplyTemplate has found the tray, nothing is added.
            if (_toolBarTray == null)
            {
                return;
            }
            // A toolbar is matched when its Name equals the group Id. A group without one gets a
            // fresh toolbar, positioned by AddNewToolBar.
            ToolBar toolBar = _toolBarTray.ToolBars.OfType<ToolBar>().FirstOrDefault(t => group.Id.Equals(t.Name));
            if (toolBar == null)
            {
                toolBar = AddNewToolBar(group);
            }
            foreach (ToolBarCommands binding in commands)
            {
                // search for the first item with an index less than the index of this item
                int menuItemIndex = toolBar.Items.IndexOf(b =>
                                                          {
                                                              if (!(b is FrameworkElement fe))
                                                              {
                                                                  return false;
                                                              }
                                                              if (!(fe.Tag is int tag))
                                                              {
                                                                  return false;
                                                              }
                                                              return tag > binding.Index;
                                                          }, true);
                // menuItemIndex is the position of the first existing item whose int Tag is
                // greater than this binding's Index; items without an int Tag are skipped. For
                // example, tags 1, 3 and 7 with Index 5 give position 2, so the new control goes
                // before the tag-7 item and the tags stay ascending. CreateControl also receives
                // the names excluded from menus, and a null control adds nothing.
                object control = binding.CreateControl(menuItemIndex, ProjectViewModel.CommandsNotAddedToMenus);
                if (control != null)
                {
                    // The duplicate check runs after CreateControl, so a control that was created
                    // for a command already present is dropped and not inserted.
                    if (!toolBar.Items.OfType<object>().Any(i => binding.AreControlEquals(i))) // check for a control that contains the same command
                    {
                        // A negative index means no item had a larger tag, so the control is
                        // appended.
                        if (menuItemIndex < 0)
                        {
                            menuItemIndex = toolBar.Items.Count; // at the end
                        }
                        toolBar.Items.Insert(menuItemIndex, control);
                    }
                }
            }
        }

        /// <summary>
        /// Removes commands from a toolbar
        /// </summary>
        /// <param name="group">The menu group to remove</param>
        /// <param name="commands">The commands to remove</param>
        private void RemoveToolbar(string group, IEnumerable<ICommand> commands)
        {
            if (_toolBarTray == null)
            {
                return;
            }
            // The toolbar is found by a Name equal to the group string. Only Button items whose
            // Command equals one of the given commands are removed. A missing toolbar or command
            // is ignored, and a toolbar left empty stays in the tray.
            ToolBar toolBar = _toolBarTray.ToolBars.FirstOrDefault(t => group.Equals(t.Name));
            if (toolBar == null)
            {
                return;
            }
            foreach (ICommand command in commands)
            {
                Button button = toolBar.Items.OfType<Button>().FirstOrDefault(b => command.Equals(b.Command));
                if (button != null)
                {
                    toolBar.Items.Remove(button);
                }
            }
        }

        /// <summary>
        /// Adds a tool bar
        /// </summary>
        /// <param name="group">The menu for specifying the settings added</param>
        private ToolBar AddNewToolBar(MenuGroup group)
        {
            // Named by the group Id, so AddToolbar, RemoveToolbar and RegenerateToolBars can find
            // it again. The tooltip shows the group's display name.
            ToolBar toolBar = new ToolBar { 
                                            Name = group.Id, 
                                            ToolTip = group.Name
                                         };
            // Continue mode lets Tab move on past the toolbar's last item instead of cycling
            // inside it.
            KeyboardNavigation.SetTabNavigation(toolBar, KeyboardNavigationMode.Continue);
            IconProviderImage.SetIconSize(toolBar, 22);
            Tuple<int, int> data = null;
            if (_toolBarTraySettings != null)
            {
                // Looks up the saved band and index for this toolbar name, if the settings hold an
                // entry for it.
                data = _toolBarTraySettings.GetToolbarData(toolBar.Name);
            }
            // Places the new toolbar after the highest BandIndex in the highest band, and starts a
            // new band when that index is above 3. For example, if the last band is 1 and its
            // highest index is 2, the toolbar gets band 1, index 3. If the highest index is 4, it
            // gets band 2, index 0. An empty tray gives band 0, index 0. This matches the
            // five-per-band default layout.
            if (data == null)
            {
                // find the next empty slot
                int band = 0;
                int bandIndex = 0;
                if (_toolBarTray.ToolBars.Count > 0)
                {
                    // get the last band
                    band = _toolBarTray.ToolBars.Max(t => t.Band);
                    // get the last one in the band
                    bandIndex = _toolBarTray.ToolBars.Where(t => t.Band == band).Max(t => t.BandIndex);
                    // last element in a band? If not all new toolbars will be added in a blank row
                    if (bandIndex > 3)
                    {
                        band++;
                        bandIndex = 0;
                    }
                    else
                    {
                        bandIndex++;
                    }
                }
                data = new Tuple<int, int>(band, bandIndex);
            }
            if (data != null)
            {
                toolBar.Band = data.Item1;
                toolBar.BandIndex = data.Item2;
            }
            // Added to the tray's collection right away, so the next call's Max takes this toolbar
            // into account.
            _toolBarTray.ToolBars.Add(toolBar);
            return toolBar;
        }

        /// <summary>
        /// Initializes the main menu
        /// </summary>
        private void InitMainMenu()
        {
            // Throws when the template has no menu; until this runs, AddMenu, RemoveMenu and
            // RegenerateMainMenuItems return without doing anything.
            _mainMenu = WpfHelper.FindChild(this, "_mainMenu", false) as Menu;
            if (_mainMenu == null)
            {
                throw new InvalidOperationException("Control template has to contain ContentPresenter named \"_mainMenu\"");
            }
        }

        /// <summary>
        /// Adds a menu item to the main menu
        /// </summary>
        /// <param name="menuItem">The menu item to add</param>
        /// <param name="bindings">The command-menuitem mappings</param>
        private void AddMenu(MenuGroup menuItem, IEnumerable<ToolBarCommands> bindings)
        {
            if (_mainMenu == null)
            {
                return;
            }
            // Top-level items are matched here by Header against the group's display Name.
            // RemoveMenu and RegenerateMainMenuItems find them by Tag, which holds the group Id.
            MenuItem mi = _mainMenu.Items.OfType<MenuItem>().FirstOrDefault(m => menuItem.Name.Equals(m.Header));
            if (mi == null)
            {
                mi = new MenuItem
                {
                    Header = menuItem.Name,
                    Tag = menuItem.Id
                };
                // A new top-level item goes before the first existing item whose group sort index
                // is greater than this group's, so the menu bar stays ordered by SortIndex. For
                // example, with groups of sort indices 0 and 20 present, a group with 10 is
                // inserted at position 1. Entries that are not MenuItems are skipped.
                int itemIndex = _mainMenu.Items.IndexOf(t =>
                                                        {
                                                            return t is not MenuItem menuItem1 ? false : MenuGroup.GetSortIndex(menuItem1.Tag as string) > menuItem.SortIndex;
                                                        }, true);
                if (itemIndex < 0)
                {
                    itemIndex = _mainMenu.Items.Count; // at the end
                }
                _mainMenu.Items.Insert(itemIndex, mi);
            }
            foreach (ToolBarCommands binding in bindings)
            {
                // iterate over the commands of the group
                foreach (ToolBarCommands.CommandParameterPair p in binding.Commands)
                {
                    // Each command and parameter pair becomes one entry: a Separator when the
                    // command is null, otherwise a MenuItem that carries the pair's parameter.
                    // Commands whose names are in CommandsNotAddedToMenus, or that already have a
                    // MenuItem, are skipped.
                    IRelayCommand command = p.Command;
                    // Separators don't store a command
                    object commandParameter = p.CommandParameter;
                    if (!ProjectViewModel.CommandsNotAddedToMenus.Contains(command?.Name) &&
                        !mi.Items.OfType<MenuItem>().Any(b => b.Command == command)) // check for an existing item with the command
                    {
                        // search for the first item with an index less than the index of this item
                        int menuItemIndex = mi.Items.IndexOf(b =>
                            {
                                if (!(b is Button button))
                                {
                                    return false;
                                }
                                if (!(button.Tag is int tag))
                                {
                                    return false;
                                }
                                return tag > binding.Index;
                            }, true);
                        // When no Button child has a larger int Tag, the index is negative and the
                        // entry is appended, so entries follow the order of the bindings and of
                        // their commands.
                        if (menuItemIndex < 0)
                        {
                            menuItemIndex = mi.Items.Count; // at the end
                        }
                        // add either a separator or a menu item using the command
                        if (command == null)
                        {
                            mi.Items.Insert(menuItemIndex, new Separator());
                        }
                        else
                        {
                            mi.Items.Insert(menuItemIndex, CreateMenuItem(command, commandParameter));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes commands from a menu item
        /// </summary>
        /// <param name="group">The menu group to remove</param>
        /// <param name="commands">The commands to remove</param>
        private void RemoveMenu(string group, IEnumerable<RelayCommandBase> commands)
        {
            if (_mainMenu == null)
            {
                return;
            }
            // The top-level item is found by Tag, which AddMenu sets to the group Id.
            MenuItem menuItem = _mainMenu.Items.OfType<MenuItem>().FirstOrDefault(m => group.Equals(m.Tag));
            if (menuItem == null)
            {
                return;
            }
            foreach (RelayCommandBase command in commands)
            {
                // Only MenuItem children whose Command equals a given command are removed;
                // separators remain and still count toward the emptiness check below.
                MenuItem cmi = menuItem.Items.OfType<MenuItem>().FirstOrDefault(b => command.Equals(b.Command));
                if (cmi != null)
                {
                    menuItem.Items.Remove(cmi);
                }
            }
            // remove empty menu items
            if (menuItem.Items.IsEmpty)
            {
                _mainMenu.Items.Remove(menuItem);
            }
        }

        /// <summary>
        /// Scene editor context menu opening
        /// </summary>
        private void OnSceneEditorContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            ProjectViewModel viewModel = DataContext as ProjectViewModel;
            // A right drag farther than 5 device-independent units from the press counts as a
            // drag. In that case the menu is suppressed and the render container's mouse events
            // are turned back on. For example, a press at (100,100) and an opening at (103,104)
            // give a length of exactly 5, which is not above 5, so the menu opens.
            if ((Mouse.GetPosition(this) - _rightMouseButtonDownPosition).Length > 5)
            {
                e.Handled = true; // don't show the menu. Only the auto scrolling is active
                _renderWindowContainer.EnableMouseEvents();
                return;
            }
            // Without a view model with a model there is nothing to offer, so no menu is shown.
            if (viewModel?.Model == null)
            {
                e.Handled = true;
                return;
            }
            // Works on the project's current selection as it stands. The tree handler, by
            // contrast, first selects the item that was clicked.
            UpdateContextMenuItems(viewModel, viewModel.Model.SelectedItems);
        }

        /// <summary>
        /// Project tree context menu opening
        /// </summary>
        private void OnTreeViewContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // When the source is not a ViewHost, the shared menu is emptied and the handler
            // returns without marking the event handled.
            if (!(e.Source is ViewHost viewHost))
            {
                _contextMenu.Items.Clear();
                return;
            }
            if (!(DataContext is ProjectViewModel viewModel) || viewModel.Model == null)
            {
                return;
            }
            // get the tree view item from the original source
            TreeViewItem treeViewItem = WpfHelper.FindParent<TreeViewItem>(e.OriginalSource as UIElement);
            // Walks up from the original source to the enclosing TreeViewItem; a click outside any
            // item returns and leaves the menu as it was.
            if (treeViewItem == null)
            {
                return;
            }
            Project project = viewModel.Model;
            // The tree item's DataContext is an Item whose Tag is the project object the item
            // represents.
            object o = (treeViewItem.DataContext as Item).Tag;
            // right click operates on selection
            if (!project.SelectedItems.Contains(o))
            {
                // Right-clicking an unselected object replaces the selection with that object
                // alone. Right-clicking an object that is already selected keeps the whole
                // multi-selection, so the commands apply to all of it.
                project.SelectedItems.SetFrom(o);
            }
            UpdateContextMenuItems(viewModel, project.SelectedItems);
        }

        /// <summary>
        /// Updates the context menu items before showing
        /// </summary>
        /// <param name="viewModel">The related <see cref="ProjectViewModel"/>
        /// </param>
        /// <param name="selectedItems">The items selected</param>
        private void UpdateContextMenuItems(ProjectViewModel viewModel, IList<object> selectedItems)
        {
            // Starts from the view model's own context commands, and plugins add theirs to the
            // same set, so entries that compare equal appear once.
            HashSet<ContextMenuCommandItemData> contextMenuCommands = new HashSet<ContextMenuCommandItemData>(viewModel.ContextMenuCommands.Count);
            contextMenuCommands.Add(viewModel.ContextMenuCommands);
            // get more context menu commands from the active plugins
            IEnumerable<IPlugin> plugins = viewModel.Model.ActivePlugins();
            // Each active plugin is used as a PluginBase and asked to contribute commands for the
            // current model.
            foreach (IPlugin plugin in plugins)
            {
                (plugin as PluginBase).AddContextMenuCommands(contextMenuCommands, viewModel.Model);
            }
            // Items are cleared before the empty check, so a call that finds no commands leaves
            // the menu empty.
            _contextMenu.Items.Clear();
            if (contextMenuCommands.Count == 0)
            {
                return;
            }
            string lastGroup = string.Empty;
            // Commands are ordered by Group name so that commands of the same group sit together.
            // Skipped commands never reach the separator logic below.
            foreach (ContextMenuCommandItemData commandItem in contextMenuCommands.OrderBy(cmc => cmc.Group) )
            {
                // commands that are restricted to single seletction
                if (!commandItem.UsableWithMultipleItems && selectedItems.Count > 1)
                {
                    continue;
                }
                // are all selected items applicable?
                if (commandItem.ItemPredicate != null)
                {
                    // The predicate must accept every selected item. With an empty selection All
                    // returns true, so the command is offered.
                    if (!selectedItems.All(item => commandItem.ItemPredicate(item)))
                    {
                        continue;
                    }
                }
                // A command set directly on the item wins. Otherwise the command is looked up by
                // CommandName in the view model's commands, and a name that resolves to nothing is
                // skipped. The selected-items list itself becomes the command parameter, so the
                // command receives the whole selection.
                ICommand command = commandItem.Command ?? viewModel.Commands.FirstOrDefault(commandItem.CommandName);
                if (command == null)
                {
                    continue;
                }
                // now add the commands
                MenuItem menuItem = CreateMenuItem(command, selectedItems);
                // A separator goes between consecutive groups but never before the first item,
                // because lastGroup starts as the empty string. For example, groups A, A, B give
                // item, item, separator, item.
                if (commandItem.Group != lastGroup && lastGroup != string.Empty)
                {
                    // add a separator
                    _contextMenu.Items.Add(new Separator());
                }
                lastGroup = commandItem.Group;
                _contextMenu.Items.Add(menuItem);
            }
            
        }

        /// <summary>
        /// Regenerates the main menu items
        /// </summary>
        private void RegenerateMainMenuItems()
        {
            if (_mainMenu == null)
            {
                return;
            }
            // Cleared first, so a missing view model leaves an empty menu bar. Every call rebuilds
            // all entries from CommandGroups.
            _mainMenu.Items.Clear();
            if (ProjectViewModel == null)
            {
                return;
            }
            foreach (KeyValuePair<MenuGroup, List<ToolBarCommands>> p in ProjectViewModel.CommandGroups)
            {
                AddMenu(p.Key, p.Value);
            }
            // now add recent documents for file group
            IEnumerable<MenuItem> items = _mainMenu.Items.OfType<MenuItem>();
            // items is a lazy query over the menu's items and is evaluated again at each
            // FirstOrDefault, so it sees every group added above.
            MenuItem fileMenuItem = items.FirstOrDefault(m => MenuGroup.FileGroupId.Equals(m.Tag));
            if (fileMenuItem != null)
            {
                // A recent-projects submenu bound to the application's list of recent projects. It
                // is inserted at position 2 of the File menu, so that menu must already have at
                // least two entries. A separator then goes before the File menu's last entry. For
                // example, Open, Save, Close becomes Open, Save, Recent, then Open, Save, Recent,
                // Separator, Close.
                MenuItem recent = new MenuItem
                {
                    Style = RoutedUICommandEx.MenuItemStyle,
                    Icon = new Image
                    {
                        Source = IconProvider.Instance.GetIcon("Open", 16),
                        Width = 16,
                        Height = 16
                    },
                    Header = LorsaRa.Common.Properties.Resources.UIDocumentsRecentMenuItem_Header,
                    ItemsSource = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.Model.Recent
                };
                // Application.Current is null when no WPF application is running; the container
                // style is then left unset.
                if (Application.Current != null)
                {
                    recent.ItemContainerStyle = Application.Current.FindResource(BuildingDesign.Helper.RecentProjectsMenuItemContainerStyleKey) as Style;
                }
                fileMenuItem.Items.Insert(2, recent);
                fileMenuItem.Items.Insert(fileMenuItem.Items.Count - 1, new Separator());
            }
            // now add the model generation commands into a submenu
            MenuItem specialMenuItem = items.FirstOrDefault(m => MenuGroup.GeneralObjectsGroupId.Equals(m.Tag));
            if (specialMenuItem != null)
            {
                // Resolves each factory command name through the view model's commands and groups
                // the results under one submenu appended to the general objects group. When there
                // are no names, no submenu is added.
                IRelayCommand[] sceneObjectGeneratorCommands = ProjectViewModel.ModelFactoryCommands.Select(name => ProjectViewModel.Commands.FirstOrDefault(name)).ToArray();
                if (sceneObjectGeneratorCommands.Length != 0)
                {
                    MenuItem newObjects = new MenuItem
                    {
                        Style = RoutedUICommandEx.MenuItemStyle,
                        Header = BuildingDesign.Properties.Resources.ModelFactories
                    };
                    foreach (IRelayCommand command in sceneObjectGeneratorCommands)
                    {
                        newObjects.Items.Add(CreateMenuItem(command, null));
                    }
                    specialMenuItem.Items.Add(newObjects);
                }                
            }
        }

        /// <summary>
        /// Regenerates the tool bar items
        /// </summary>
        private void RegenerateToolBars()
        {
            if (_toolBarTray == null)
            {
                return;
            }
            // The tray is emptied and refilled, so AddNewToolBar computes every position again,
            // using saved settings where an entry exists.
            _toolBarTray.ToolBars.Clear();
            if (ProjectViewModel == null)
            {
                return;
            }
            foreach (KeyValuePair<MenuGroup, List<ToolBarCommands>> p in ProjectViewModel.CommandGroups)
            {
                AddToolbar(p.Key, p.Value);
            }
            // remove the close button of the document
            ToolBar projectTabMenu = _toolBarTray.ToolBars.FirstOrDefault(t => MenuGroup.FileGroupId.Equals(t.Name));
            if (projectTabMenu != null)
            {
                // Only a Button whose RelayCommandBase is named "Close" is removed from the File
                // toolbar. The File menu keeps its Close entry.
                Button button = projectTabMenu.Items.OfType<Button>().FirstOrDefault(b => (b.Command is RelayCommandBase command) && (command.Name == "Close"));
                if (button != null)
                {
                    projectTabMenu.Items.Remove(button);
                }
            }
            // undo / redo tooltips
            ToolBar editToolBar = _toolBarTray.ToolBars.OfType<ToolBar>().FirstOrDefault(i => i.Name == MenuGroup.EditGroupId);
            if (editToolBar != null)
            {
                // Undo and redo buttons are found by comparing each button's Command with the
                // looked-up command. Their tooltips bind to the current undo and redo action names
                // through paths rooted at this control, so the tooltips follow the action stack
                // without any regeneration.
                IRelayCommand undoCommand = ProjectViewModel.Commands.FirstOrDefault("Undo");
                IRelayCommand redoCommand = ProjectViewModel.Commands.FirstOrDefault("Redo");
                Button undoButton = editToolBar.Items.OfType<Button>().FirstOrDefault(i => i.Command == undoCommand);
                if (undoButton != null)
                {
                    undoButton.SetValue(FrameworkElement.ToolTipProperty, CreateUndoRedoTooltip(LorsaRa.UI.WPF.Properties.Resources.Undo, "ProjectViewModel.Model.ActionStack.CurrentUndoActionName"));
                }
                Button redoButton = editToolBar.Items.OfType<Button>().FirstOrDefault(i => i.Command == redoCommand);
                if (redoButton != null)
                {
                    redoButton.SetValue(FrameworkElement.ToolTipProperty, CreateUndoRedoTooltip(LorsaRa.UI.WPF.Properties.Resources.Redo, "ProjectViewModel.Model.ActionStack.CurrentRedoActionName"));
                }
            }
            // now add the model generation commands into a drop-down button
            ToolBar specialMenuItem = _toolBarTray.ToolBars.OfType<ToolBar>().FirstOrDefault(i => i.Name == MenuGroup.GeneralObjectsGroupId);
            if (specialMenuItem != null)
            {
                // Each factory command becomes a MenuItem in the drop-down's popup.
                // OnMenuItemClicked is attached so that a click on an entry also closes the popup.
                IRelayCommand[] modelFactoryCommands = ProjectViewModel.ModelFactoryCommands.Select(name => ProjectViewModel.Commands.FirstOrDefault(name)).ToArray();
                if (modelFactoryCommands.Length != 0)
                {
                    DropDownButton dropDownToolBarButton = new DropDownButton
                    {
                        Style = Application.Current.FindResource(ToolBar.ToggleButtonStyleKey) as Style,
                        Content = BuildingDesign.Properties.Resources.ModelFactories,
                        ContentTemplate = WpfHelper.CreateTemplate<TextBlock>(TextBlock.TextProperty, "")
                    };
                    // Puts a right margin of 5 on the TextBlock at the root of the content
                    // template.
                    dropDownToolBarButton.ContentTemplate.VisualTree.SetValue(MarginProperty,new Thickness(0,0,5,0));
                    StackPanel stackpanel = new StackPanel();
                    foreach (IRelayCommand command in modelFactoryCommands)
                    {
                        MenuItem newObjects = CreateMenuItem(command, null);
                        newObjects.Click += OnMenuItemClicked;
                        stackpanel.Children.Add(newObjects);
                    }
                    // The popup shows the command items in a stack panel on a white border with 2
                    // units of padding.
                    dropDownToolBarButton.PopupContent = new Border { Background = Brushes.White, Child = stackpanel, Padding = new Thickness(2) };
                    specialMenuItem.Items.Add(dropDownToolBarButton);
                }
            }
        }

        /// <summary>
        /// Is called after the active plugins collection changed
        /// </summary>
        private void OnActivePluginsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // update the main menu
            RegenerateMainMenuItems();
            // Both are rebuilt from the view model's CommandGroups whenever the project's active
            // plugin collection changes.
            RegenerateToolBars();
        }

        /// <summary>
        /// Creates the tooltip for the undo/redo button
        /// </summary>
        /// <param name="name">The prefix</param>
        /// <param name="path">The path of the command name</param>
        private StackPanel CreateUndoRedoTooltip(string name, string path)
        {
            // Builds a horizontal pair: a semi-bold "name: " label and a TextBlock bound one-way
            // to the given path with this control as the source. For example, the name Undo shows
            // "Undo: " followed by the current undo action name.
            StackPanel stackPanel = new StackPanel { Orientation = Orientation.Horizontal };
            TextBlock textBlock = new TextBlock
            {
                Text = $"{name}: ",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 5, 0)
            };
            stackPanel.Children.Add(textBlock);
            textBlock = new TextBlock();
            var binding = new Binding(path) {Source = this, Mode = BindingMode.OneWay};
            textBlock.SetBinding(TextBlock.TextProperty, binding);
            stackPanel.Children.Add(textBlock);
            return stackPanel;
        }
        
        /// <summary>
        /// Pushes the scene's highlighted nodes into every vector-list editor view model under the
        /// properties control. After a reset, the editor list is collected on the first call by
        /// walking the ViewHost descendants of the properties control. It is then reused until the
        /// properties control's selected item changes.
        /// </summary>
        private void OnHighlightedNodesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // update the view models
            if (_vector3ListEditorViewModels == null)
            {
                _vector3ListEditorViewModels = new List<Vector3ListEditorViewModel>();
                foreach (ViewHost viewHost in WpfHelper.AllChildrenWithLeafFilter(_projectPropertiesControl, d => d is ViewHost, false).OfType<ViewHost>())
                {
                    if (viewHost.ViewModel is Vector3ListEditorViewModel listEditorViewModel)
                    {
                        _vector3ListEditorViewModels.Add(listEditorViewModel);
                    }
                }
            }
            // update the highlighted items by the scene
            foreach (Vector3ListEditorViewModel listEditorViewModel in _vector3ListEditorViewModels)
            {
                // Passes the full current set of highlighted nodes each time, not the change
                // described by e.
                listEditorViewModel.UpdateHighlightedItems(ProjectViewModel.SceneEditor.SceneManager.HighlightedNodes);
            }
        }

        /// <summary>
        /// When the view model changes
        /// </summary>
        private void OnProjectViewerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            string propertyName = EventsHelper.SinglePropertyName(e);
            if (propertyName == "Model")
            {
                // A Model change arrives as the library's PropertyChangedEventArgs, which carries
                // the old and new values. The plugin collection subscription moves from the old
                // project to the new one, so later plugin changes keep regenerating menus and
                // toolbars. The return keeps the later branches from running.
                PropertyChangedEventArgs de = e as PropertyChangedEventArgs;
                // remove active plugins
                if (de.OldValue is Project document)
                {
                    INotifyChangeList<IPlugin> oldPlugins = document.ActivePlugins();
                    if (oldPlugins != null)
                    {
                        oldPlugins.CollectionChanged -= OnActivePluginsCollectionChanged;
                    }
                }
                // assign the active plugins
                if (de.NewValue is Project newDocument)
                {
                    INotifyChangeList<IPlugin> newPlugins = newDocument.ActivePlugins();
                    if (newPlugins != null)
                    {
                        newPlugins.CollectionChanged += OnActivePluginsCollectionChanged;
                    }
                }
                return;
            }
            // auto select the explorer editor
            if (propertyName == nameof(ProjectViewModel.IsManipulatingOn))
            {
                // When manipulation switches on and the scene node factory editor is not visible,
                // focus moves to the render window container.
                if ((ProjectViewModel.IsManipulatingOn) && (_sceneNodeFactoryEditor != null) && (_sceneNodeFactoryEditor.Visibility != Visibility.Visible))
                {
                    _renderWindowContainer.Focus();
                }
            }
            if (propertyName == nameof(ProjectViewModel.PropertiesControlSelectedItem))
            {
                // Dropping the cache makes the next highlight change collect the editors again
                // from the newly shown properties.
                _vector3ListEditorViewModels = null;
                return;
            }
        }

        /// <summary>
        /// Is called when the context menu is closed automatically or manually
        /// </summary>
        private void OnContextMenuClosed(object sender, RoutedEventArgs e)
        {
            if (_contextMenu != null)
            {
                // The handler removes itself, so menus later opened by the hosts' own right click
                // do not run it. It then re-enables the render container that OpenContextMenu
                // disabled.
                _contextMenu.Closed -= OnContextMenuClosed;
            }
            if (_renderWindowContainer != null)
            {
                _renderWindowContainer.IsEnabled = true;
                _renderWindowContainer.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Sorts the <see cref="ToolBarTray"/> items
        /// </summary>
        private static void SortToolBarTray(ToolBarTray toolbarTray)
        {
            List<ToolBar> childList = toolbarTray.ToolBars.ToList();
            // Toolbars are ordered by their group's sort index and laid out five to a band, as in
            // the default layout. Toolbars 0 to 4 go to band 0, and the sixth starts band 1 at
            // index 0.
            childList.Sort((a,b) => MenuGroup.GetSortIndex(a.Name).CompareTo(MenuGroup.GetSortIndex(b.Name)));
            int band = 0;
            int bandIndex = 0;
            foreach (ToolBar toolbar in childList)
            {
                toolbar.Band = band;
                toolbar.BandIndex = bandIndex;
                if (++bandIndex > 4)
                {
                    band++;
                    bandIndex = 0;
                }
            }
        }

        /// <summary>
        /// Occurs after the value of the <see cref="ProjectViewModelProperty"/> changed
        /// </summary>
        private static void OnProjectViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ProjectViewModelControl projectViewModelControl = d as ProjectViewModelControl;
            WpfHelper.FindChild(projectViewModelControl, "_grid", false); // initializes the layout
            ProjectViewModel oldViewModel = e.OldValue as ProjectViewModel;
            if (oldViewModel != null)
            {
                oldViewModel.PropertyChanged -= projectViewModelControl.OnProjectViewerPropertyChanged;
                // User settings are stored whenever a view model is replaced or cleared, before
                // the new one is hooked. The old view model's highlight and plugin subscriptions
                // are removed; its Model may be null, hence the conditional call.
                SettingsHelper.StoreSettings(projectViewModelControl);
                if (oldViewModel.SceneEditor != null)
                {
                    oldViewModel.SceneEditor.SceneManager.HighlightedNodes.CollectionChanged -= projectViewModelControl.OnHighlightedNodesChanged;
                }
                INotifyChangeList<IPlugin> oldPlugins = oldViewModel.Model?.ActivePlugins();
                if (oldPlugins != null)
                {
                    oldPlugins.CollectionChanged -= projectViewModelControl.OnActivePluginsCollectionChanged;
                }
            }
            ProjectViewModel newViewModel = e.NewValue as ProjectViewModel;
            if (newViewModel != null)
            {
                newViewModel.PropertyChanged += projectViewModelControl.OnProjectViewerPropertyChanged;
                // The plugin subscription and the regeneration happen only when the new view model
                // has a scene editor, and in that case its Model must be non-null.
                if ((newViewModel.SceneEditor != null))
                {
                    newViewModel.SceneEditor.SceneManager.HighlightedNodes.CollectionChanged += projectViewModelControl.OnHighlightedNodesChanged;
                    newViewModel.Model.ActivePlugins().CollectionChanged += projectViewModelControl.OnActivePluginsCollectionChanged;
                    projectViewModelControl.RegenerateToolBars();
                    projectViewModelControl.RegenerateMainMenuItems();
                }
            }
            // Set last, so once this returns the handlers that read DataContext see the new view
            // model. A null value clears it.
            projectViewModelControl.DataContext = e.NewValue;
        }

        /// <summary>
        /// Creates a menu item
        /// </summary>
        /// <param name="command">The command to add</param>
        /// <param name="commandParameter">The command parameter</param>
        private static MenuItem CreateMenuItem(ICommand command, object commandParameter)
        {
            // Shared by the main menu, the context menu and the factory drop-down, so every entry
            // built here gets the same menu item style.
            MenuItem newObjects = new MenuItem { Command = command, CommandParameter = commandParameter};
            newObjects.Style = RoutedUICommandEx.MenuItemStyle;
            return newObjects;
        }

        /// <summary>
        /// Occurs when the menu item is clicked
        /// </summary>
        private static void OnMenuItemClicked(object sender, RoutedEventArgs e)
        {
            // Walks up from the clicked item to its hosting Popup and closes it. A sender that is
            // not inside a popup is ignored.
            Popup popup = WpfHelper.FindParent<Popup>(sender as MenuItem);
            if (popup != null)
            {
                popup.IsOpen = false;
            }
        }
    }
}
