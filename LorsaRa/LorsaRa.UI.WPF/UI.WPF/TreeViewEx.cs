using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorsaRa.Common.Collections;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// A tree view whose selection is a list: a click selects an item, a click with Ctrl adds it to
	/// the selection or takes it out. Items put into <see cref="SelectedItems"/> by the program are
	/// shown, their parents, given by <see cref="FindParents"/>, expanded.
	/// </summary>
	public class TreeViewEx : TreeView
	{
		bool _synchronizing;

		public TreeViewEx()
		{
			SelectedItems.CollectionChanged += OnSelectedItemsChanged;
		}

		public NotifyChangeList<object> SelectedItems { get; } = new NotifyChangeList<object>();

		/// <summary>
		/// The parents of an item, from the root down, so that it can be shown.
		/// </summary>
		public Func<object, List<object>> FindParents { get; set; }

		protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
		{
			base.OnSelectedItemChanged(e);
			if (_synchronizing || e.NewValue == null)
			{
				return;
			}
			_synchronizing = true;
			try
			{
				if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
				{
					if (!SelectedItems.Remove(e.NewValue))
					{
						SelectedItems.Add(e.NewValue);
					}
				}
				else
				{
					SelectedItems.SetFrom(e.NewValue);
				}
			}
			finally
			{
				_synchronizing = false;
			}
		}

		void OnSelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (_synchronizing)
			{
				return;
			}
			object item = SelectedItems.LastOrDefault();
			if (item == null)
			{
				return;
			}
			_synchronizing = true;
			try
			{
				ShowItem(item);
			}
			finally
			{
				_synchronizing = false;
			}
		}

		/// <summary>
		/// Expands the parents of <paramref name="item"/> and selects its tree view item.
		/// </summary>
		void ShowItem(object item)
		{
			ItemsControl container = this;
			foreach (object parent in FindParents?.Invoke(item) ?? new List<object>())
			{
				if (container.ItemContainerGenerator.ContainerFromItem(parent) is TreeViewItem parentItem)
				{
					parentItem.IsExpanded = true;
					parentItem.UpdateLayout();
					container = parentItem;
				}
			}
			if (container.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem treeViewItem)
			{
				treeViewItem.IsSelected = true;
				treeViewItem.BringIntoView();
			}
		}
	}
}
