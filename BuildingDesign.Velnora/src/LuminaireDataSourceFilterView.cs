/*
 * Imports a luminaire from a file the user picks, using the IES importer for an .ies extension in
 * any letter case and the Eulumdat importer for every other file. The new luminaire goes into the
 * user database, and the producer list is then switched to the user producer so that it shows
 * there.
 */
using System;
using System.IO;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Data;
using LorsaRa.Products.Electrical;
using Microsoft.Win32;

namespace BuildingDesign.Velnora
{
	public partial class LuminaireDataSourceFilterView
	{
		/// <summary>
		/// Imports a luminaire from an Eulumdat or IES file into the user database and lists the
		/// luminaires of the user producer with it selected.
		/// </summary>
		private void OnImportLuminaire()
		{
			var openFileDialog = new OpenFileDialog { Filter = Properties.Resources.ImportLuminaireFiles_Filter };
			if (openFileDialog.ShowDialog() != true)
			{
				return;
			}
			Luminaire luminaire;
			try
			{
				var uri = new Uri(openFileDialog.FileName);
				luminaire = string.Equals(Path.GetExtension(openFileDialog.FileName), ".ies", StringComparison.OrdinalIgnoreCase)
					? LorsaRa.Products.Electrical.Helper.ImportFromIESFile(uri)
					: LorsaRa.Products.Electrical.Helper.ImportFromEulumdatFile(uri);
			}
			catch (Exception e)
			{
				// A failed import is logged and then reported to the user in the same way as an
				// importer that returns null.
				ApplicationLog.Instance.AddException(e);
				luminaire = null;
			}
			if (luminaire == null)
			{
				MessageBox.Show(Properties.Resources.LuminaireImportFailed, ApplicationInfo.Instance.Name, MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			Helper.AddLuminaireToUserDatabase(luminaire);
			if (this.Model is LuminairesDataSourceFilter model)
			{
				// If no user producer is in the list, the luminaire is still stored, but the list
				// is left as it was.
				Subject userProducer = System.Linq.Enumerable.FirstOrDefault(model.Suppliers, Helper.IsUserProducer);
				if (userProducer != null)
				{
					model.Suppliers.Current = userProducer;
					model.SetDataSourceFromProducer();
				}
			}
		}
	}
}
