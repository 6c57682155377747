using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Data;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using BuildingDesign.Plugin;
using BuildingDesign.Velnora.DatabaseEditor;

namespace BuildingDesign.Velnora
{
    /// <summary>
    /// Interaction logic for themes/generic.xaml
    /// </summary>
    public partial class GenericResourceDictionary : System.Windows.ResourceDictionary
    {
        /// <summary>
        /// Fires for every tree item as it loads; only items with no TreeViewItem ancestor are top
        /// level, so nested items keep their own expansion state.
        /// </summary>
        private void OnTreeViewItemLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            var treeViewItem = sender as System.Windows.Controls.TreeViewItem;

            // Expand all topmost items.

            if (TypeHelper.IsNull(treeViewItem.FindParent<System.Windows.Controls.TreeViewItem>()))
            {
                treeViewItem.IsExpanded = true;
            }
        }

        private void OnGroupItemSelected(object sender, System.Windows.RoutedEventArgs e)
        {
            // Expand groups when group item is selected.

            var treeViewItem = sender as System.Windows.Controls.TreeViewItem;

            treeViewItem.IsExpanded = true;
        }

        private void OnGroupItemUnselected(object sender, System.Windows.RoutedEventArgs e)
        {
            // Collapse groups when group item is unselected.

            var treeViewItem = sender as System.Windows.Controls.TreeViewItem;

            treeViewItem.IsExpanded = false;
        }

        private void OnLuminaireSelectorSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var listBox = sender as System.Windows.Controls.ListView;

            // Selection changes raised while the list is still loading must not close the editor
            // popup; only a user pick after load should.
            if (!listBox.IsLoaded) return;

            // Close parent popup (luminaire database editor) on selection changed.

            var popup = listBox.FindParent<System.Windows.Controls.Primitives.Popup>();

            if (!TypeHelper.IsNull(popup))
            {
                if (popup.IsOpen)
                {
                    popup.IsOpen = false;
                }
            }
        }

        private void OnLuminaireDatabaseEditorViewModelItemsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // VisibleItemsCount follows the filtered view's Count, not the source list, so it
            // shows how many rows remain after filtering. Tables not hosted under this view model
            // are ignored.
            var viewModel = (sender as LorsaRa.UI.WPF.PropertyDefinitions.PropertyTable).FindParent<LorsaRa.UI.WPF.MVVM.ViewHost>()?.ViewModel as LuminaireDatabaseEditorViewModel;

            if (viewModel != null)
            {
                viewModel.VisibleItemsCount = ((sender as LorsaRa.UI.WPF.PropertyDefinitions.PropertyTable).Items as System.Windows.Data.CollectionView).Count;
            }
        }

        private void OnProducerDatabaseEditorViewModelItemsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            var viewModel = (sender as LorsaRa.UI.WPF.PropertyDefinitions.PropertyTable).FindParent<LorsaRa.UI.WPF.MVVM.ViewHost>()?.ViewModel as ProducersEditorViewModel;

            if (viewModel != null)
            {
                viewModel.VisibleItemsCount = ((sender as LorsaRa.UI.WPF.PropertyDefinitions.PropertyTable).Items as System.Windows.Data.CollectionView).Count;
            }
        }

        /// <summary>
        /// Clicking an editable cell selects it (or its row in full-row mode) before the grid
        /// starts editing, so one click is enough to reach the cell's control.
        /// </summary>
        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var cell = sender as System.Windows.Controls.DataGridCell;

            if (cell != null && !cell.IsEditing && !cell.IsReadOnly)
            {
                if (!cell.IsFocused)
                {
                    cell.Focus();
                }

                var dataGrid = cell.FindParent<System.Windows.Controls.DataGrid>();

                if (dataGrid != null)
                {
                    // Select cell or row
                    
                    if (dataGrid.SelectionUnit != System.Windows.Controls.DataGridSelectionUnit.FullRow)
                    {
                        if (!cell.IsSelected)
                        {
                            cell.IsSelected = true;
                            cell.Focus();
                        }
                    }
                    else
                    {
                        var row = cell.FindParent<System.Windows.Controls.DataGridRow>();

                        if (row != null && !row.IsSelected)
                        {
                            row.IsSelected = true;
                        }
                    }
                }

                // Deferred so the focus moves after the grid has handled the click and its own
                // cell focus changes; done synchronously, the grid would take focus back.
                cell.Dispatcher.BeginInvoke((System.Action)(() =>
                    {
                        // This is necessary to avoid getting a 'lost focus' event from a combobox.
                        // Thereto click into a combobox cell, click into text cell, again click into same combobox cell. Now the combobox will
                        // not react on the first click, but on the second.
                        // Solution: Set focus on property control in the grid ourself.
                        cell.FindChild<ViewHost>()?.Focus();
                    })
                );
            }
        }

        /// <summary>
        /// Returns the ancestors of a group, nearest first, without the item itself; a non-group
        /// item or a top-level group gives an empty list.
        /// </summary>
        private List<object> FindGroupParents(object item)
        {
            var parents = new List<object>();

            var group = item as Group;

            while (group != null)
            {
                group = group.Parent;

                if (group != null)
                {
                    parents.Add(group);
                }
            }
		
            return parents;
        }

        /// <summary>
        /// The group selected in the tree of the luminaire groups editor is the one its commands
        /// work on.
        /// </summary>
        private void OnLuminaireGroupsTreeSelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if ((sender as System.Windows.FrameworkElement)?.DataContext is LuminaireGroupsEditorViewModel viewModel)
            {
                viewModel.SelectedItems.SetFrom(e.NewValue is Group group ? new[] { group } : new Group[0]);
            }
        }

        private void OnLuminaireSupplierSelectorSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!LorsaRa.Common.Collections.Helper.IsNullOrEmpty(e.AddedItems))
            {
                // Put focus to listbox to force the list to update

                var listBox = sender as System.Windows.Controls.ListView;

                if (listBox != null)
                {
                    // Focus is queued on the dispatcher so it runs after the selection change has
                    // finished.
                    listBox.Dispatcher.BeginInvoke((System.Action)(() =>
                        {
                            listBox.Focus();
                        })
                    );
                }
            }
        }

        /// <summary>
        /// Shows the import, export and removal of luminaires under the catalogue: a view of the
        /// catalogue's data source, made once the host has the catalogue as its data context.
        /// </summary>
        private void OnLuminaireDataSourceFilterViewHostLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            var viewHost = sender as LorsaRa.UI.WPF.MVVM.ViewHost;

            if (viewHost.ViewModel == null && viewHost.DataContext is LuminaireDataSourceFilterViewModel catalogue)
            {
                viewHost.ViewModel = new LuminaireDataSourceFilterView { Model = catalogue.Model };
            }
        }

        /// <summary>
        /// Turns the traffic direction of the lane whose button was clicked.
        /// </summary>
        private void OnTraficDirectionClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var button = sender as System.Windows.FrameworkElement;
            var itemsControl = button.FindParent<System.Windows.Controls.ItemsControl>();
            int index = itemsControl.ItemContainerGenerator.IndexFromContainer(itemsControl.ContainerFromElement(button));

            (itemsControl.DataContext as Roads.TraficDirectionsEditorViewModel)?.Toggle(index);
        }

        private void OnImageViewHostInitialized(object sender, System.EventArgs e)
        {
            var viewHost = sender as LorsaRa.UI.WPF.MVVM.ViewHost;

            // A view model set elsewhere is kept; this only supplies a default when none exists.
            if (!TypeHelper.IsNull(viewHost.ViewModel)) return;

            var viewModel = new RemoteImageAppearanceViewModel();

            viewModel.PluginName = "Velnora";
            viewModel.LocalImagesPathPrefix = PluginBase.GetDataPath("Velnora");
            viewModel.RemoteImagesPathPrefix = Velnora.RemoteImagePathPrefix;

            // One-way binding through Tag makes the image follow the selected item without the
            // view model writing back into the selection.
            System.Windows.Data.BindingOperations.SetBinding(
                viewModel,
                RemoteImageAppearanceViewModel.ImageUriProperty,
                new System.Windows.Data.Binding("Tag.SelectedUIItem.Image")
                {
                    Source = viewHost,
                    Mode = System.Windows.Data.BindingMode.OneWay
                });

            viewHost.ViewModel = viewModel;
        }
    }
}
