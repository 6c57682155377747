/*
 * Edits the list of luminaire producers stored in Subjects/Subjects.db, locked under the
 * "Subjects" folder. It loads the whole list into Model and saves every item except those marked
 * Removed or Replaced, with the same load, save and refresh steps as the luminaire editor.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Data;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace BuildingDesign.Velnora.DatabaseEditor
{
	/// <summary>
	/// Edits the producers of the shared luminaire database.
	/// </summary>
	public class ProducersEditorViewModel : ItemsEditorViewModelBase<Company>
	{
		public ProducersEditorViewModel(string userName, ILuminaireDataSource dataSource)
			: base(userName, new Company(), dataSource)
		{
			Properties = new ObservableCollectionEx<IProperty>(new IProperty[]
			{
				BuildingDesign.Velnora.Helper.VelnoraIdProperty,
				ItemWithNameDescription.NameProperty,
				Company.WebSiteProperty,
				Company.EmailProperty
			});
			ItemsType = typeof(Company);
			WindowTitle = BuildingDesign.Velnora.Properties.Resources.Producers;
		}

		public override bool CanBreakDatabaseLock => false;

		protected override string GetLockPath()
		{
			return "Subjects";
		}

		protected override void ClearItem(Company item)
		{
			item.PropertyChanged -= OnItemPropertyChanged;
		}

		protected override async void DoLoadItems()
		{
			// A failed download gives an empty list rather than an error.
			var producers = await DataSource.ReadProducers() ?? new List<Company>();
			AttachLoadedItems(producers);
			Model = new NotifyChangeList<Company>(producers, true);
			IsLoading = false;
		}

		protected override async Task DoSave(bool refreshWhenDone)
		{
			IsLoading = true;
			var storedItems = new List<Company>();
			foreach (Company item in Model)
			{
				ClearItem(item);
				var itemState = item.Value<State>(Helper.ItemStateProperty);
				// Removed and Replaced items are left out, so saving deletes them from the server
				// file.
				if (itemState != State.Removed && itemState != State.Replaced)
				{
					storedItems.Add(item);
				}
			}

			if (!await DataSource.StoreProducers(storedItems))
			{
				// Reported only; the refresh below still runs when requested.
				NavigationService.Current.ShowErrorMessageBox(LorsaRa.Common.Properties.Resources.Documents_SaveFailed);
			}

			if (refreshWhenDone)
			{
				await DoRefresh();
			}
			IsLoading = false;
		}
	}
}
