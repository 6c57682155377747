/*
 * Edits a single luminaire through commands that open other views: replacing the luminaire through
 * a factory, editing its lamps or driver, and showing its properties. A child driver selector
 * always gets the same luminaire, and its selection changes, like the lamp and properties
 * commands, cause LampsText to be rebuilt from the current lamps. The constructor subscribes to
 * the selector and Clear unsubscribes and clears it, so Clear is needed before dropping this view
 * model.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using LorsaRa.Products.Electrical;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using System;
using System.ComponentModel;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace BuildingDesign.Velnora
{
	public class LuminaireEditorViewModel : SimpleViewModelBase<Luminaire>
	{
		#region fields 

		private IFactory<Luminaire> _luminaireFactory;
		private UGRTable.IUGRTableFactory _ugrTableFactory;
		private IPositionIndexProvider _positionIndexProvider;
		private string _lampsText;
		private BuildingDesign.Room.Room _room;

		private LuminaireDriverSelectorViewModel _luminaireDriverSelectorViewModel;

		#endregion fields

		public LuminaireEditorViewModel(IFactory<Luminaire> luminaireFactory, IPositionIndexProvider positionIndexProvider, UGRTable.IUGRTableFactory uGRTableFactory)
		{
			_luminaireFactory = luminaireFactory;
			_ugrTableFactory = uGRTableFactory;
			_positionIndexProvider = positionIndexProvider;

			// Model is registered as a property whose change refreshes the commands, which the
			// can-execute checks below all rely on.
			RefreshCommandsOnPropertyChange(nameof(Model));
			NavigationConfiguration.NavigationType = NavigationType.Data;

			// The selector is owned by this view model; Clear detaches the handler and clears it.
			_luminaireDriverSelectorViewModel = new LuminaireDriverSelectorViewModel();
			_luminaireDriverSelectorViewModel.PropertyChanged += OnLuminaireDriverSelectorViewModelPropertyChanged;
		}

		public LuminaireDriverSelectorViewModel LuminaireDriverSelectorViewModel => _luminaireDriverSelectorViewModel;

		public string LampsText
		{
			get => _lampsText;
			set => SetValue(nameof(LampsText), _lampsText != value, value, ref _lampsText);
		}

		public BuildingDesign.Room.Room Room
		{
			get => _room;
			set => SetValue(nameof(Room), _room != value, value, ref _room);
		}

		protected override void InitCommands()
		{
			Commands.Add(OnReplaceLuminaire, null, "ReplaceLuminaire", Properties.Resources.Replace);
			Commands.Add(OnEditLamps, OnCanEditLamps, "EditLamps", Properties.Resources.EditLamps);
			Commands.Add(OnEditDriver, OnCanEditDriver, "EditDriver", Properties.Resources.EditDriver);
			Commands.Add(OnShowLuminaireProperties, OnCanShowLuminaireProperties, "ShowLuminaireProperties", LorsaRa.Common.Properties.Resources.Properties);
		}

		public override void Clear()
		{
			base.Clear();
			_luminaireDriverSelectorViewModel.PropertyChanged -= OnLuminaireDriverSelectorViewModelPropertyChanged;

			_luminaireDriverSelectorViewModel.Clear();
		}

		protected override void OnModelChanged(Luminaire newValue, Luminaire oldValue)
		{
			// The selector gets the luminaire first, so any lamp values it writes after matching a
			// driver are already in place when LampsText is built below.
			_luminaireDriverSelectorViewModel.Model = newValue;
			
			base.OnModelChanged(newValue, oldValue);

			// A null model passes null lamps to the text helper.
			LampsText = Helper.LampsToText(Model?.Lamps);
		}

		private bool OnCanShowLuminaireProperties()
		{
			return Model is not null;
		}

		private void OnShowLuminaireProperties()
		{
			var viewModel = new LuminairePropertiesViewModel(_positionIndexProvider, _ugrTableFactory)
			{
				Model = Model
			};
			NavigationService.Current.NavigateTo(viewModel);

			// Rebuilt once NavigateTo returns, so changes made in the properties view show up in
			// the lamps text.
			LampsText = Helper.LampsToText(Model?.Lamps);
		}

		private bool OnCanEditLamps()
		{
			return Model is not null;
		}

		private void OnEditLamps()
		{
			var viewModel = new BuildingDesign.Velnora.DatabaseEditor.LuminaireLampsViewModel(Model);

			// Lamp name and type are hidden from the lamp editor.
			viewModel.LampProperties.Remove(p => p.Name == "Item.Name" || p.Name == "Item.Type");

			NavigationService.Current.NavigateTo(viewModel);

			// Rebuilt once NavigateTo returns, so lamp edits show up in the text.
			LampsText = Helper.LampsToText(Model?.Lamps);
		}

		private bool OnCanEditDriver()
		{
			return Model is not null;
		}

		private void OnEditDriver()
		{
			var viewModel = new BuildingDesign.Velnora.DatabaseEditor.LuminaireDriverViewModel(Model);
			NavigationService.Current.NavigateTo(viewModel);
		}

		private void OnReplaceLuminaire()
		{
			var luminaireFactory = _luminaireFactory;

			// A LuminaireFactory is given the current luminaire as OldValue, which its data source
			// receives when it is initialised for the selection view.
			if (luminaireFactory is LuminaireFactory factory)
			{
				factory.OldValue = Model;
			}

			try
			{
				Model = luminaireFactory.CreateObject();
			}
			catch (UIFactoryCreateValueCanceledException)
			{ }
		}

		private void OnLuminaireDriverSelectorViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only the driver selection matters here, because it may have rewritten the lamp's
			// name, power, flux and colour temperature.
			if (e.PropertyName == nameof(LuminaireDriverSelectorViewModel.SelectedDriverItem))
				LampsText = Helper.LampsToText(Model?.Lamps);
		}
	}
}
