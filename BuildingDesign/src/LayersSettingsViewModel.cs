/*
 * Lists scene node layers in a filterable view. Layers tagged with the exact string BuildingDesign
 * come first and the rest follow, each group ordered by name. The view keeps only names that
 * contain Filter, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Modelling.Scene;
using LorsaRa.UI.WPF;

namespace BuildingDesign
{
	public class LayersSettingsViewModel : SimpleViewModelBase<INotifyChangedList<ISceneNodeLayer>>
	{
		public class Comparer : IComparer<ISceneNodeLayer>
		{
			public int Compare(ISceneNodeLayer x, ISceneNodeLayer y)
			{
				// string.Compare uses the current culture, and a null name sorts before any
				// non-null name.
				int comparison = TagSortValue(x.Tag).CompareTo(TagSortValue(y.Tag));
				if (comparison != 0)
				{
					return comparison;
				}
				return string.Compare(x.Name, y.Name);
			}

			private static int TagSortValue(object tag)
			{
				if ("BuildingDesign".Equals(tag as string))
				{
					return -1;
				}
				return 1;
			}
		}

		private string _filter;

		public string Filter
		{
			get
			{
				return _filter;
			}
			set
			{
				SetValue("Filter", _filter != value, value, ref _filter);
			}
		}

		public ICollectionView Items { get; }

		public LayersSettingsViewModel(INotifyChangedList<ISceneNodeLayer> layers)
			: base(layers)
		{
			// The view wraps a sorted copy, so layers added to or removed from the model list
			// later don't appear in Items.
			List<ISceneNodeLayer> source = layers.ToList();
			source.Sort(new Comparer());
			ICollectionView defaultView = CollectionViewSource.GetDefaultView(source);
			defaultView.Filter = delegate(object item)
			{
				if (string.IsNullOrEmpty(Filter))
				{
					return true;
				}
				string text = (item as ISceneNodeLayer).Name ?? string.Empty;
				return text.IndexOf(Filter, StringComparison.CurrentCultureIgnoreCase) >= 0;
			};
			Items = defaultView;
		}

		protected override void InitCommands()
		{
			base.Commands.Add(OnClearFilter, null, "ClearFilter", LorsaRa.UI.WPF.Properties.Resources.Clear);
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			if (propertyName == "Filter")
			{
				// The filter delegate reads Filter on every call, so a refresh applies a new
				// value. ClearFilter sets Filter to null, which shows every layer.
				Items.Refresh();
			}
		}

		private void OnClearFilter()
		{
			Filter = null;
		}
	}
}
