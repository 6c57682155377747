/*
 * Edits a list of T, using a default factory for new items and its own add and remove commands in
 * place of the base ones.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Factories;
using LorsaRa.UI.WPF;

namespace BuildingDesign
{
	public class ListEditorViewModel<T> : ListEditorViewModel where T : new()
	{
		public ListEditorViewModel()
		{
			base.ItemFactory = new DefaultFactory<T>("DefaultFactory_" + typeof(T).Name);
		}

		protected override void InitCommands()
		{
			base.InitCommands();
			base.Commands.Remove(CommandHelper.AddCommand.Name);
			base.Commands.Remove(CommandHelper.RemoveCommand.Name);
			LorsaRa.Common.MVVM.Helper.AddAddCommand<object>(base.Commands, OnAdd, null);
			LorsaRa.Common.MVVM.Helper.AddRemoveCommand<object>(base.Commands, OnRemove, null);
		}

		protected override void OnAdd(object parameter)
		{
			if (!(Model is IList<T> list))
			{
				return;
			}

			// An empty list gets a new item from the base add. Otherwise the last item is added
			// again, as the same instance when T is a reference type.
			if (list.Count == 0)
			{
				base.OnAdd(parameter);
			}
			else
			{
				base.Model.Add(list.Last());
			}
		}

		protected override void OnRemove(object parameter)
		{
			if (!(parameter is Item))
			{
				base.OnRemove(parameter);
				return;
			}
			int list = (parameter as Item).Index;
			base.Model.RemoveAt(list);
			// When items don't notify, the view is refreshed by hand and the selection moves to
			// the previous position, or to 0 after removing the first item.
			if (!base.ItemsNotifyChange)
			{
				base.ItemsView.Refresh();
				list--;
				if (list < 0)
				{
					list = 0;
				}

				base.ItemsView.MoveCurrentToPosition(list);
			}
		}
	}
}
