/*
 * Shows a luminaire together with a fixed list of its properties and offers export and cancel
 * commands. Export writes the luminaire out through a helper and navigates back with true; cancel
 * navigates back with false.
 */
using System.Collections.Generic;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora
{
	public class LuminaireExportViewModel : SimpleViewModelBase<Luminaire>
	{
		/// <summary>
		/// Properties come in a fixed order: name and type, lamps, maximum luminosity, computed
		/// efficiency and luminous characteristic, then outer width, depth and height, then
		/// luminous width, depth and height.
		/// </summary>
		public IEnumerable<IProperty> LuminaireProperties
		{
			get
			{
				yield return LorsaRa.Products.SimpleProduct.NameProperty;
				yield return LorsaRa.Products.SimpleProduct.TypeProperty;
				yield return Luminaire.LampsProperty;
				yield return Luminaire.MaxLuminousityProperty;
				yield return Luminaire.ComputedEfficiencyProperty;
				yield return Luminaire.LuminousCharacteristicProperty;
				yield return LorsaRa.Products.Helper.WidthProperty.Property;
				yield return LorsaRa.Products.Helper.DepthProperty.Property;
				yield return LorsaRa.Products.Helper.HeightProperty.Property;
				yield return LorsaRa.Products.Electrical.Helper.LuminousWidthProperty.Property;
				yield return LorsaRa.Products.Electrical.Helper.LuminousDepthProperty.Property;
				yield return LorsaRa.Products.Electrical.Helper.LuminousHeightProperty.Property;
			}
		}

		protected override void InitCommands()
		{
			Commands.Add(OnExport, OnCanExport, "Export", LorsaRa.UI.WPF.Properties.Resources.ReportExportCommand);
			LorsaRa.Common.MVVM.Helper.AddCancelCommand(Commands, OnCancel);
		}

		private void OnCancel()
		{
			NavigateBack(false);
		}

		private bool OnCanExport()
		{
			// Export stays disabled until a luminaire is assigned.
			return Model != null;
		}

		private void OnExport()
		{
			Helper.ExportLuminaire(Model);

			// Export happens before navigating back, so the view closes only after the helper call
			// returns without throwing.
			NavigateBack(true);
		}
	}
}
