/*
 * Event handlers for controls defined in the dictionary's templates. Most of them find the view
 * model or view host above the sender in the visual tree and run one of its commands by name,
 * passing the event arguments. The others act directly on the visual tree or on shared singletons.
 * They undo an action stack down to a chosen entry, size a grid column, and copy a point picked in
 * CAD into a scene node's offset. The handlers keep no state of their own and reach shared objects
 * through BuildingDesignInitialization.Instance and CADProvider.Instance.
 */
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Text;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.CAD;
using static BuildingDesign.Plugin.PurchaseWizard.PurchaseWizardData;
using BuildingDesign.Project;
using BuildingDesign.Project.Tree;
using BuildingDesign.Properties;
using BuildingDesign.Report;
using BuildingDesign.Tutorials;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using static BuildingDesign.TextMaterialViewModel;

namespace BuildingDesign
{
    public partial class GenericResourceDictionary
    {
        /// <summary>
        /// If a ContentPresenter with a non-null Name is found inside the expander, it is stretched
        /// horizontally so the header content can use the full width.
        /// </summary>
        private void OnExpanderLoadedStretchItsHeader(object sender, RoutedEventArgs e)
        {
            var expander = sender as Expander;
            if (LorsaRa.UI.WPF.Helper.FindChild(expander, child =>
            {
                return child is ContentPresenter && (child as ContentPresenter).Name != null;
            }) is ContentPresenter contentPresenter)
            {
                contentPresenter.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
        }


        private void OnHyperlinkRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // The link's original URI string goes to OpenDocumentHelper, and the event is marked
            // handled so no further handler acts on it.
            OpenDocumentHelper.Open(e.Uri.OriginalString);
            e.Handled = true;
        }

        #region PurchaseWizard

        /// <summary>
        /// Both purchase handlers require the button's DataContext to be a SendingEmailPageData; a
        /// resend passes true to CreateAndSendEmail.
        /// </summary>
        private void ReSendPurchaseEmailButtonClicked(object sender, RoutedEventArgs e)
        {
            ((sender as Button).DataContext as SendingEmailPageData).CreateAndSendEmail(true);
        }

        private void CopyPurchaseEmailToClipboardButtonClicked(object sender, RoutedEventArgs e)
        {
            ((sender as Button).DataContext as SendingEmailPageData).CopyEmailToClipBoard();
        }



        #endregion


        private void OnFactoryDoubleClicked(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // A double-click fires "GoNext" on the nearest view host above the sender.
            LorsaRa.UI.WPF.MVVM.Helper.FireCommandOnParentViewHost<object>(sender as DependencyObject, "GoNext");
        }

        /// <summary>
        /// Runs the command named <paramref name="commandName"/> of the view model shown around
        /// <paramref name="sender"/>, with the event's arguments as its parameter.
        /// </summary>
        private static void ExecuteViewModelCommand(object sender, string commandName, EventArgs e)
        {
            // If no IViewModel is found above the sender, the null-conditional call does nothing.
            LorsaRa.UI.WPF.MVVM.Helper.FindParentViewModel<IViewModel>(sender as DependencyObject)?.ExecuteCommand(commandName, e);
        }

        private void OnTreeViewLoaded(object sender, RoutedEventArgs e) => ExecuteViewModelCommand(sender, "TreeViewLoaded", e);

        /// <summary>
        /// The value returned by firing DragStart becomes Handled, so when it is true the move
        /// stops bubbling to the enclosing tree items.
        /// </summary>
        private void OnTreeViewItemMouseMove(object sender, MouseEventArgs e)
        {
            // Dragging with the left button starts the drag of the item under the mouse only, not
            // of the items around it.
            if (e.LeftButton == MouseButtonState.Pressed)
                e.Handled = LorsaRa.UI.WPF.MVVM.Helper.FireCommandOnParentViewHost<object>(sender as DependencyObject, "DragStart");
        }

        /// <summary>
        /// Entering and leaving a roof row run RowHighlighted and RemoveRowHighlight.
        /// </summary>
        private void OnRoofRowMouseEnter(object sender, MouseEventArgs e) => ExecuteViewModelCommand(sender, "RowHighlighted", e);

        private void OnRoofRowMouseLeave(object sender, MouseEventArgs e) => ExecuteViewModelCommand(sender, "RemoveRowHighlight", e);

        private void OnRowDoubleClicked(object sender, MouseButtonEventArgs e) => ExecuteViewModelCommand(sender, "RowDoubleClicked", e);

        private void OnRemoteImageMouseUp(object sender, MouseButtonEventArgs e) => ExecuteViewModelCommand(sender, "ButtonUp", e);

        private void OnLoginButtonMouseEnter(object sender, MouseEventArgs e) => ExecuteViewModelCommand(sender, "OnButtonMouseEnter", e);

        private void OnLoginButtonMouseLeave(object sender, MouseEventArgs e) => ExecuteViewModelCommand(sender, "OnButtonMouseLeave", e);

        /// <summary>
        /// Binds a toggle button of a switch of the evaluated points' view (its data context) to the material.
        /// </summary>
        private void OnEvaluatedPointValueMaterialToggleButtonLoaded(object sender, RoutedEventArgs e) =>
            LorsaRa.UI.WPF.MVVM.Helper.FindParentViewModel<EvaluatedPointValueMaterialEditorViewModel>(sender as DependencyObject)?.ExecuteCommand("ButtonInitialized", sender);

        private void OnRoofPropertyTableLoadingRow(object sender, System.Windows.Controls.DataGridRowEventArgs e)
        {
            // The header is the Wall resource text, a space, and the row index plus one, so the
            // row at index 2 ends with "3".
            e.Row.Header = Resources.Wall + " " + (e.Row.GetIndex() + 1); ;
        }

        #region ODrawingReportItemTreeViewTemplate
        /// <summary>
        /// Each failed check returns without setting Handled, so the event keeps routing. The zoom
        /// command runs only when the node's Tag is among the current project's selected items.
        /// </summary>
        private void OnItemMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is TreeViewItem treeViewItem))
                return;
            if (!(treeViewItem.DataContext is NodeItem nodeItem))
                return;
            if (!(BuildingDesignInitialization.Instance.ProjectsViewModel.CurrentProjectViewModel is ProjectViewModel projectViewModel))
                return;
            if (!(projectViewModel.Model is Project.Project project))
                return;
            if (!project.SelectedItems.Contains(nodeItem.Tag))
                return;
            projectViewModel.ExecuteCommand(nameof(ProjectViewModel.ZoomSelectedNodes));
            e.Handled = true;
        }

        #endregion

        /// <summary>
        /// Picking an entry in the undo popup undoes actions until the chosen one has also been
        /// undone. Before each Undo, the first entry of UndoActions is compared with the chosen
        /// action, and the loop breaks after the undo that matches. For example, with the chosen
        /// action second in UndoActions, and each Undo removing the first entry, two undos run.
        /// CanUndo is checked once, before the loop.
        /// </summary>
        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ListView listView))
                return;
            if (!(listView.FindParent<Popup>() is Popup popup))
                return;
            if (!(listView.SelectedItem is IAction action))
                return;
            // The list's Tag must hold the ActionStack.
            var actionStack = listView.Tag as ActionStack;

            if (actionStack.CanUndo)
            {
                while (true)
                {
                    if (actionStack.UndoActions.First() == action)
                    {
                        actionStack.Undo();
                        break;
                    }
                    actionStack.Undo();
                }
            }
            // Clearing the selection lets the same entry be picked again and raise
            // SelectionChanged; the popup is then closed.
            listView.UnselectAll();
            popup.IsOpen = false;
        }

        private void OnMessageBorderMouseEnter(object sender, MouseEventArgs e)
        {
            if (!(sender is Border border))
                return;
            // Unsubscribing makes this a one-time action per border, so SetMessagesDateTime runs
            // on the first mouse entry only.
            border.MouseEnter -= OnMessageBorderMouseEnter;

            BuildingDesignInitialization.Instance.WelcomePage.ExecuteCommand(nameof(WelcomePage.SetMessagesDateTime));
        }

        private void OnTutorialBorderMouseEnter(object sender, MouseEventArgs e)
        {
            // Only a recent tutorial unsubscribes and records today as TutorialsDateTime; other
            // tutorials keep the handler.
            if (!(sender is Border border) || !(border.DataContext is Tutorial tutorial) || !tutorial.IsRecent)
                return;
            border.MouseEnter -= OnTutorialBorderMouseEnter;

            BuildingDesignInitialization.Instance.WelcomePage.TutorialsDateTime = DateTime.Today;
        }

        /// <summary>
        /// A double-click sets the first column to the properties scroll viewer's extent width plus
        /// 25 pixels, so an extent of 300 gives 325. This happens only when a PropertiesControl
        /// with a value is found and the grid has more than one column.
        /// </summary>
        private void OnProjectGridSpliterDoubleClicked(object sender, MouseButtonEventArgs e)
        {
            if ((sender as GridSplitter).FindParent<Grid>() is not Grid grid)
                return;
            if ((grid.FindChild("_selectedItemScrollViewer", null, true) as ScrollViewer) is not ScrollViewer scrollViewer)
                return;
            if (scrollViewer.FindChild<PropertiesControl>() is not PropertiesControl propertiesControl)
                return;
            if (propertiesControl.Value == null)
                return;

            if (grid.ColumnDefinitions.Count > 1)
                grid.ColumnDefinitions[0].Width = new GridLength(scrollViewer.ExtentWidth + 25);
        }

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            (sender as ToggleButton).IsChecked = false;
        }

        private void CoordinateSelector_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (sender as ListView).Visibility = Visibility.Collapsed;
        }

        private void OnReportItemsTreeViewInitialized(object sender, EventArgs e)
        {
            // The report tree gets its parent lookup from Report.Item.GetParents.
            if (sender is TreeViewEx)
                (sender as TreeViewEx).FindParents = (item) => Report.Item.GetParents(item);
        }

        /// <summary>
        /// This handler lets the user pick a point in CAD for the node of the enclosing
        /// PropertyControl. The handler then rotates the point with FromCadRotation and writes it
        /// into the node's offset properties.
        /// </summary>
        private void OnCADPositionButtonClicked(object sender, RoutedEventArgs e)
        {
            if (!((sender as Button)?.FindParent<PropertyControl>()?.Item is ISceneNode<Vector3> node))
                return;
            // If attaching fails or no point is picked, the node is left unchanged; the attach
            // handle and CAD focus are released when their using blocks end.
            if (!CADProvider.Instance.TryAttach(out var b))
                return;
            var offset = Vector3.Zero;
            using (b)
            {
                using (CADProvider.Instance.ActiveInterop.FocusCad())
                {
                    var pt = CADProvider.Instance.ActiveInterop.GetOnePoint(LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmPoint);
                    // A NaN point means no point was picked; returning inside the using blocks
                    // still disposes both.
                    if (pt.IsNaN())
                        return;
                    offset = pt;
                }
            }
            BuildingDesignInitialization.FromCadRotation.TransformPoint(ref offset);
            // After rotation, offset.X2 is written to the property named X3_Y and offset.X3 to the
            // one named X2_Z.
            BuildingDesign.PropertyProviders.TransformationOffsetProperty.InstanceX1_X[node] = offset.X1;
            BuildingDesign.PropertyProviders.TransformationOffsetProperty.InstanceX3_Y[node] = offset.X2;
            BuildingDesign.PropertyProviders.TransformationOffsetProperty.InstanceX2_Z[node] = offset.X3;
        }

        /// <summary>
        /// This handler uses the same point picking as the position handler but stores the raw CAD
        /// point, without FromCadRotation, in CADDrawingOffsetProperty.
        /// </summary>
        private void OnCADDrawingOffsetButtonClicked(object sender, RoutedEventArgs e)
        {
            if (!((sender as Button)?.FindParent<PropertyControl>()?.Item is ISceneNode<Vector3> node))
                return;
            if (!CADProvider.Instance.TryAttach(out var b))
                return;
            var offset = Vector3.Zero;
            using (b)
            {
                using (CADProvider.Instance.ActiveInterop.FocusCad())
                {
                    var pt = CADProvider.Instance.ActiveInterop.GetOnePoint(LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmPoint);
                    if (pt.IsNaN())
                        return;
                    offset = pt;
                }
            }
            node.SetValue(Helper.CADDrawingOffsetProperty, offset);
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // On focus, the first match is selected in the text. The DataContext must be an
            // IMatchingItem with at least one match.
            var textBox = sender as TextBox;
            var isMatching = (sender as TextBox).DataContext as IMatchingItem;
            textBox.SelectionStart = isMatching.Matches[0].Index;
            textBox.SelectionLength = isMatching.Matches[0].Length;
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A SelectedIndex of -1 means nothing is selected, so the handler returns.
            if (sender is not DataGrid dataGrid || dataGrid.SelectedIndex < 0)
                return;

            // ContainerFromIndex gives null when no row container exists for the index, and then
            // nothing is focused.
            if (dataGrid?.ItemContainerGenerator?.ContainerFromIndex(dataGrid.SelectedIndex) is not DependencyObject dataGridRow)
                return;

            // Focus moves to the child named ResultText inside the selected row.
            dataGridRow.FocusChild("ResultText");
        }
    }
}
