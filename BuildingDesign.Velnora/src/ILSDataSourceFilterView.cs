/*
 * A generic view-model holds three header texts for a data-source filter, and a luminaire variant
 * adds relay commands that act on the model's selected luminaire. The export and remove commands
 * decide whether they can run by reading Model.SelectedItem, and removal also checks the producer.
 * Removing deletes the luminaire from the user database, then closes and rebuilds the filter's
 * data source so the list reloads. Exporting asks for a file name and writes the luminaire with
 * ExportToEulumdatFile, showing a message box when the export fails.
 */
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Data;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF.MVVM;
using System.Windows;
using System.Windows.Input;
using LorsaRa.Common.Collections;
using Microsoft.Win32;

namespace BuildingDesign.Velnora
{
  /// <summary>
  /// Base view-model giving the header texts for a data-source filter; the headers are fixed at
  /// construction.
  /// </summary>
  public class ILSDataSourceFilterView<T> : ViewModelBase<ILSDataSourceFilter<T>> where T : LorsaRa.Products.Product
  {
    /// <summary>
    /// These are assigned only in the constructor and exposed through getters alone, so a view
    /// built from this model shows headers that stay the same for its lifetime.
    /// </summary>
    private string _filterHeader;
    private string _itemsHeader;
    private string _selectedItemHeader;

    public string FilterHeader
    {
      get
      {
        return this._filterHeader;
      }
    }

    public string ItemsHeader
    {
      get
      {
        return this._itemsHeader;
      }
    }

    public string SelectedItemHeader
    {
      get
      {
        return this._selectedItemHeader;
      }
    }

    public ILSDataSourceFilterView(string filterHeader, string itemsHeader, string selectedItemHeader)
    {
      this._filterHeader = filterHeader;
      this._itemsHeader = itemsHeader;
      this._selectedItemHeader = selectedItemHeader;
    }

    /// <summary>
    /// The base creates no commands here; the luminaire view builds its commands in its own
    /// constructor.
    /// </summary>
    protected override void InitCommands()
    {
    }
  }

  public partial class LuminaireDataSourceFilterView : ILSDataSourceFilterView<Luminaire>
  {
    /// <summary>
    /// Each command is created once in the constructor, and its getter always returns that same
    /// instance.
    /// </summary>
    private RelayCommand _importLuminaireCommand;
    private RelayCommand _exportLuminaireCommand;
    private RelayCommand _removeLuminaireCommand;

    /// <summary>
    /// The three resource strings fill, in order, the filter header, the items header and the
    /// selected-item header.
    /// </summary>
    public LuminaireDataSourceFilterView()
      : base(Properties.Resources.LuminaireSelector_FiltersHeader, Properties.Resources.Luminaires, LorsaRa.Common.Properties.Resources.Properties)
    {
      // Import gets null in place of a can-execute function, unlike export and remove, which check
      // the selection.
      this._importLuminaireCommand = new RelayCommand((System.Action) (() => this.OnImportLuminaire()), null, Properties.Resources.ImportLuminaire, "ImportLuminaire", Properties.Resources.ImportLuminaire_Description);
      this._exportLuminaireCommand = new RelayCommand((System.Action) (() => this.OnExportLuminaire()), (System.Func<bool>) (() => this.OnCanExportLuminaire()), Properties.Resources.ExportLuminaire, "ExportLuminaireToEulumdat", Properties.Resources.ExportLuminaire_Description);
      this._removeLuminaireCommand = new RelayCommand((System.Action) (() => this.OnRemoveLuminaire()), (System.Func<bool>) (() => this.OnCanRemoveLuminaire()), Properties.Resources.RemoveLuminaire, "RemoveLuminaire", Properties.Resources.RemoveLuminaire_Description);
    }

    public RelayCommand ImportLuminaireCommand
    {
      get
      {
        return this._importLuminaireCommand;
      }
    }

    public RelayCommand ExportLuminaireCommand
    {
      get
      {
        return this._exportLuminaireCommand;
      }
    }

    public RelayCommand RemoveLuminaireCommand
    {
      get
      {
        return this._removeLuminaireCommand;
      }
    }

    /// <summary>
    /// Removing is allowed only for a selected luminaire whose producer is the user's own producer.
    /// </summary>
    private bool OnCanRemoveLuminaire()
    {
      Luminaire selectedItem = this.Model.SelectedItem;
      if (selectedItem == (Luminaire) null)
        return false;
      Subject producer = selectedItem.Producer;
      if (producer == (Subject) null || !Helper.IsUserProducer(producer))
        return false;
      return true;
    }

    /// <summary>
    /// After removal the data source is closed and rebuilt from the same producer, so the list
    /// reloads without the removed item.
    /// </summary>
    private void OnRemoveLuminaire()
    {
      // The luminaire is kept in a local because its Producer is needed after removal, to select
      // the supplier again once the data source has been cleared.
      Luminaire luminaire = this.Model.SelectedItem;
      Helper.RemoveLuminaireFromUserDatabase(luminaire);
      LuminairesDataSourceFilter model = this.Model as LuminairesDataSourceFilter;
      if (model.DataSource is IDataSourceClosable)
        (model.DataSource as IDataSourceClosable).Close();
      model.DataSource = (IDataSource) null;
      // Current must be set before SetDataSourceFromProducer, so the rebuilt source comes from the
      // removed luminaire's producer.
      model.Suppliers.Current = luminaire.Producer;
      model.SetDataSourceFromProducer();
    }

    private bool OnCanExportLuminaire()
    {
      // Export needs only a selected item; unlike removal it does not check the producer.
      return this.Model.SelectedItem != (Luminaire) null;
    }

    private void OnExportLuminaire()
    {
      Luminaire luminaire = this.Model.SelectedItem;
      if (luminaire == (Luminaire) null)
        return;
      // The filter and the proposed file name are set before ShowDialog; e.g. a type "A/B,C"
      // proposes the name "A_B_C".
      SaveFileDialog saveFileDialog = new SaveFileDialog();
      saveFileDialog.Filter = Properties.Resources.ExportLuminaireFiles_Filter;
      // The file name comes from the type, otherwise the name, otherwise a default text; "/" and
      // "," become "_".
      if (!System.String.IsNullOrEmpty(luminaire.Type.CurrentOrDefault<string>()))
        saveFileDialog.FileName = luminaire.Type.Current.Replace("/", "_").Replace(",", "_");
      else if (!System.String.IsNullOrEmpty(luminaire.Name.CurrentOrDefault<string>()))
        saveFileDialog.FileName = luminaire.Name.Current.Replace("/", "_").Replace(",", "_");
      else
        saveFileDialog.FileName = LorsaRa.Products.Electrical.Properties.Resources.Luminaire;
      bool? nullable = saveFileDialog.ShowDialog();
      // A null or false dialog result means the user cancelled.
      if (!nullable.HasValue || !nullable.Value)
        return;
      // Any exception from the export is caught here and shown in a message box captioned with the
      // application name, so the command does not fail outward.
      try
      {
        LorsaRa.Products.Electrical.Helper.ExportToEulumdatFile(luminaire, saveFileDialog.FileName);
      }
      catch
      {
        MessageBox.Show(Properties.Resources.LuminaireExportFailed, ApplicationInfo.Instance.Name, MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }
  }
}
