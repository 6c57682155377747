/*
 * Backs the luminaire picker by wrapping a LuminairesDataSourceFilter: it listens to the filter's
 * SelectedItem and to the current entry of its supplier list, and passes the selected luminaire to
 * a nested properties view model. SelectedProducer and the current supplier are kept in step both
 * ways. Each side changes the other only when its own value really changes, which ends the round
 * trip. The selected producer id and the pinned ids are saved and restored as user settings. Clear
 * detaches the handlers and closes the data source when it can be closed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.UserSettings;
using LorsaRa.UI.WPF.MVVM;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.UGRTable;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// Chooses a luminaire from the database of a producer: the producers (the pinned ones kept
	/// between runs with the selected one), the luminaires of the selected producer and the
	/// properties of the selected luminaire.
	/// </summary>
	public class LuminaireDataSourceFilterViewModel : SimpleViewModelBase<LuminairesDataSourceFilter>, IHaveUserSettings
	{
		private string _recomendedColorRenderingIndex;
		private int _selectedProducer;
		private int[] _pinnedSupplierIds = new int[0];

		public LuminaireDataSourceFilterViewModel(IPositionIndexProvider positionIndexProvider, IUGRTableFactory ugrTableFactory)
		{
			PropertiesViewModel = new LuminairePropertiesViewModel(positionIndexProvider, ugrTableFactory);
		}

		public string Id => nameof(LuminaireDataSourceFilterViewModel);

		public LuminairePropertiesViewModel PropertiesViewModel { get; }

		/// <summary>
		/// The colour rendering index that the current room type asks for, as text.
		/// </summary>
		public string RecomendedColorRenderingIndex
		{
			get => _recomendedColorRenderingIndex;
			set => SetValue(nameof(RecomendedColorRenderingIndex), _recomendedColorRenderingIndex != value, value, ref _recomendedColorRenderingIndex);
		}

		/// <summary>
		/// The Velnora id of the producer whose luminaires are listed.
		/// </summary>
		public int SelectedProducer
		{
			get => _selectedProducer;
			set
			{
				// The supplier is looked up only when the id really changed and a model exists. An
				// id with no matching supplier is still stored but leaves the current supplier
				// untouched.
				if (SetValue(nameof(SelectedProducer), _selectedProducer != value, value, ref _selectedProducer) && Model != null)
				{
					var producer = Model.Suppliers.FirstOrDefault(s => s.VelnoraId() == value);
					if (producer != null)
					{
						Model.Suppliers.Current = producer;
					}
				}
			}
		}

		/// <summary>
		/// The Velnora ids of the producers listed first.
		/// </summary>
		public int[] PinnedSupplierIds
		{
			get => _pinnedSupplierIds;
			// Null is stored as an empty array. The change test compares array references, so
			// assigning a new array holding the same ids still raises a change.
			set => SetValue(nameof(PinnedSupplierIds), _pinnedSupplierIds != value, value ?? new int[0], ref _pinnedSupplierIds);
		}

		public void GetUserSettings(List<IUserSettings> userSettings)
		{
			userSettings.Add(LorsaRa.Common.UserSettings.Helper.ToValueUserSettings(SelectedProducer, nameof(SelectedProducer)));
			userSettings.Add(LorsaRa.Common.UserSettings.Helper.ToValueUserSettings(PinnedSupplierIds, nameof(PinnedSupplierIds)));
		}

		public void ProcessUserSettings(IEnumerable<IUserSettings> userSettings)
		{
			PinnedSupplierIds = userSettings.GetSettingsValue(nameof(PinnedSupplierIds), PinnedSupplierIds);
			// Pinned ids are restored first. Without a model, setting SelectedProducer only stores
			// the id; with one, it also moves the supplier list. Each missing setting keeps the
			// current value.
			SelectedProducer = userSettings.GetSettingsValue(nameof(SelectedProducer), SelectedProducer);
		}

		public override void Clear()
		{
			// The model is read before base.Clear so that its handlers can be removed from it
			// afterwards.
			LuminairesDataSourceFilter model = Model;
			base.Clear();
			if (model != null)
			{
				model.PropertyChanged -= OnModelPropertyChanged;
				model.Suppliers.PropertyChanged -= OnSuppliersPropertyChanged;
				(model.DataSource as LorsaRa.Data.IDataSourceClosable)?.Close();
			}
			PropertiesViewModel.Clear();
		}

		protected override void OnModelChanged(LuminairesDataSourceFilter newValue, LuminairesDataSourceFilter oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			if (oldValue != null)
			{
				oldValue.PropertyChanged -= OnModelPropertyChanged;
				oldValue.Suppliers.PropertyChanged -= OnSuppliersPropertyChanged;
			}
			if (newValue != null)
			{
				newValue.PropertyChanged += OnModelPropertyChanged;
				newValue.Suppliers.PropertyChanged += OnSuppliersPropertyChanged;
			}
			PropertiesViewModel.Model = newValue?.SelectedItem;
		}

		protected override void InitCommands()
		{
			// Select is enabled only while a luminaire is selected.
			Commands.AddSelectCommand(() => NavigateBack(true), () => Model?.SelectedItem != null);
			Commands.AddCancelCommand(() => NavigateBack(false));
		}

		private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(LuminairesDataSourceFilter.SelectedItem))
			{
				PropertiesViewModel.Model = Model?.SelectedItem;
			}
		}

		private void OnSuppliersPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(LorsaRa.Common.Collections.NotifyChangeListWithCurrent<LorsaRa.Data.Subject>.Current) && Model?.Suppliers.Current != null)
			{
				SelectedProducer = Model.Suppliers.Current.VelnoraId();
			}
		}
	}
}
