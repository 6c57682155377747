/*
 * Keeps a driver choice in step with the single lamp of a luminaire. When a luminaire is assigned,
 * the driver list is searched for an entry whose power, luminous flux and colour temperature all
 * match the lamp within 0.001, and that entry becomes the selection, or null if none matches. When
 * a notice arrives that SelectedDriverItem changed to a non-null item, the item's name, power,
 * flux and colour temperature are written onto the lamp and the lamp list is reset so listeners
 * refresh. Both paths act only when the luminaire has exactly one lamp.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Conditions;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.UserSettings;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF;
using System;
using System.Linq;

namespace BuildingDesign.Velnora
{
	public class LuminaireDriverSelectorViewModel : SimpleViewModelBase<Luminaire>
	{
		#region fields 
    
		private LuminaireDriverItem _selectedDriverItem;

		#endregion fields

		public LuminaireDriverItem SelectedDriverItem
		{
			get => _selectedDriverItem;
			// Setting the same item again is ignored, so no change notice goes out and the lamp is
			// not rewritten.
			set => SetValue(nameof(SelectedDriverItem), _selectedDriverItem != value, value, ref _selectedDriverItem);
		}

		protected override void OnModelChanged(Luminaire newValue, Luminaire oldValue)
		{
			base.OnModelChanged(newValue, oldValue);

			// With a null luminaire the current selection is left as it is.
			if (!TypeHelper.IsNull(newValue))
			{
				if (LorsaRa.Common.Collections.Helper.IsNullOrEmpty(Model.Driver))
				{
					SelectedDriverItem = null;
					return;
				}

				// Matching needs exactly one lamp, since there is only one lamp's values to
				// compare drivers against.
				if (LorsaRa.Common.Collections.Helper.IsNullOrEmpty(Model.Lamps) || Model.Lamps.Count != 1)
				{
					SelectedDriverItem = null;
					return;
				}

				// Tolerance for comparing double values: power 40.0 against a lamp input power of
				// 40.0004 differs by 0.0004 and counts as equal.
				double epsilon = 0.001;

				var lamp = Model.Lamps.First().Item;
				// The first driver in list order that matches all three values wins, so with
				// duplicates the earlier entry is chosen.
				foreach (var driver in Model.Driver)
				{
					var powerOk = Math.Abs(driver.Power - lamp.InputPower()) < epsilon;
					var luminousFluxOk = Math.Abs(driver.LuminousFlux - lamp.LuminousFlux) < epsilon;
					var colorTemperatureOk = Math.Abs(driver.ColorTemperature - lamp.ColorTemperature) < epsilon;

					if (powerOk && luminousFluxOk && colorTemperatureOk)
					{
						SelectedDriverItem = driver;
						return;
					}
				}

				SelectedDriverItem = null;
			}
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);

			// A null selection is not written back, so clearing the choice leaves the lamp values
			// unchanged.
			if (nameof(SelectedDriverItem) == propertyName && !TypeHelper.IsNull(newValue))
			{
				var luminaire = Model;
				if (TypeHelper.IsNull(luminaire))
					return;

				if (LorsaRa.Common.Collections.Helper.IsNullOrEmpty(luminaire.Lamps))
					return;

				if (luminaire.Lamps.Count != 1)
					return;

				var selectedItem = newValue as LuminaireDriverItem;
				var lamp = luminaire.Lamps.First().Item;
				// The lamp is only rewritten when its invariant type text differs from the driver
				// name, so reselecting the driver already on the lamp does nothing.
				if (TypeHelper.IsNull(lamp.Type) || lamp.Type.Invariant != selectedItem.Name)
				{
					lamp.Type = new MultiCulture<string>(selectedItem.Name);
					lamp.SetInputPower(selectedItem.Power);
					lamp.LuminousFlux = selectedItem.LuminousFlux;
					lamp.ColorTemperature = selectedItem.ColorTemperature;

					// Resetting the lamp list tells anything bound to the lamps, such as the lamps
					// text in the editor, that the lamp values changed.
					luminaire.Lamps.OnItemsReset();
				}
			}
		}

		protected override void InitCommands()
		{

		}
	}
}
