using System.Diagnostics.CodeAnalysis;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Data;
using LorsaRa.Products.Electrical;
using BuildingDesign.Velnora.Properties;
using LorsaRa.UI.WPF;

namespace BuildingDesign.Velnora.DatabaseEditor
{
  /// <summary>
  /// Luminaire driver.
  /// </summary>
  public class LuminaireDriverViewModel : ListEditorViewModel
  {
    #region Private Fields ========================================================================

    private Luminaire _luminaire;
    private ObservableCollectionEx<IProperty> _driverProperties;

    #endregion

    #region Construtor & Init =====================================================================

    /// <summary>
    /// Create instance of the <see cref="LuminaireDriverViewModel"/> class.
    /// </summary>
    /// <param name="luminaire">Luminaire to be edited.</param>
    public LuminaireDriverViewModel(Luminaire luminaire)
    {
      ValidationHelper.ValidateNonNullArgument(luminaire, "luminaire");
      _luminaire = luminaire;
      // The model is a clone of the luminaire's driver list, so edits stay off the luminaire until
      // OK writes them back and Cancel leaves it unchanged.
      SetModelFromLuminaire();

      var driverProperties = new ObservableCollectionEx<IProperty>();
      // Each driver column is an editable copy of the item's property definition, so the
      // luminaire's own definitions are not changed by the grid.
      driverProperties.Add(ItemsEditorViewModelBase<Luminaire>.CloneAsEditable(LuminaireDriverItem.NameProperty, false, 0d));
      driverProperties.Add(ItemsEditorViewModelBase<Luminaire>.CloneAsEditable(LuminaireDriverItem.PowerProperty, false, 0d));
      driverProperties.Add(ItemsEditorViewModelBase<Luminaire>.CloneAsEditable(LuminaireDriverItem.LuminousFluxProperty, false, 0d));
      driverProperties.Add(ItemsEditorViewModelBase<Luminaire>.CloneAsEditable(LuminaireDriverItem.ColorTemperatureProperty, false, 0d));

      DriverProperties = driverProperties;

      NavigationConfiguration.NavigationType = NavigationType.Modal;
    }

    /// <summary>
    /// Driver properties.
    /// </summary>
    public ObservableCollectionEx<IProperty> DriverProperties
    {
      get
      {
        return _driverProperties;
      }

      set
      {
        SetValue(nameof(DriverProperties), _driverProperties != value, value, ref _driverProperties);
      }
    }

    /// <summary>
    /// Set new model from the <see cref="Luminaire"/>.
    /// </summary>
    private void SetModelFromLuminaire()
    {
      // A luminaire with no driver list still gets an empty list, so Add and OK stay enabled.
      if (_luminaire?.Driver == null)
      {
        Model = new NotifyChangeList<LuminaireDriverItem>();
        return;
      }
      // If the clone is not a NotifyChangeList of driver items, the cast gives null and Add and OK
      // are disabled.
      Model = _luminaire.Driver.Clone() as NotifyChangeList<LuminaireDriverItem>;
    }

    /// <inheritdoc/>
    protected override void InitCommands()
    {
      base.InitCommands();

      Commands.Add<object>(OnAdd, OnCanAdd, "AddDriverItem", Resources.AddDriverItem);
      LorsaRa.Common.MVVM.Helper.AddEditCommand<object>(Commands, OnEdit, OnCanEdit);
      LorsaRa.Common.MVVM.Helper.AddRemoveCommand<object>(Commands, OnRemove, OnCanRemove);
      LorsaRa.Common.MVVM.Helper.AddCancelCommand(Commands, OnCancel);
      LorsaRa.Common.MVVM.Helper.AddOKCommand(Commands, OnOK, OnCanOK);
    }

    /// <summary>
    /// Cancel the editor.
    /// </summary>
    private void OnCancel()
    {
      NavigateBack();
    }

    /// <summary>
    /// Evaluates if items can be edited.
    /// </summary>
    /// <param name="parameter">Selected item.</param>
    /// <returns>True if the selected item is a driver item.</returns>
    private bool OnCanEdit(object parameter)
    {
      // Only a driver item counts as editable; null or any other selected object disables Edit.
      if (!(parameter is LuminaireDriverItem))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Edits selected item: its name, power, flux and colour temperature in the editable driver
    /// properties, in a window of their own.
    /// </summary>
    /// <param name="parameter">Selected item.</param>
    private void OnEdit(object parameter)
    {
      NavigationService.Current.NavigateTo(new BuildingDesign.ObjectPropertiesViewModel { Model = parameter, Properties = DriverProperties }, false);
    }

    /// <inheritdoc/>
    protected override bool OnCanAdd(object parameter)
    {
      return Model != null;
    }
    /// <inheritdoc/>
    protected override void OnAdd(object parameter)
    {
      var list = Model;
      list?.Add(new LuminaireDriverItem());
    }

    /// <summary>
    /// Evaluates if the changes can be confirmed.
    /// </summary>
    private bool OnCanOK()
    {
      return Model != null;
    }

    /// <summary>
    /// Writes the edited drivers to the luminaire and closes the editor.
    /// </summary>
    private void OnOK()
    {
      if (Model == null)
      {
        return;
      }

      // A fresh list is assigned rather than the model itself, so the luminaire does not share the
      // list the editor keeps working on. Entries that are not driver items are dropped.
      var newGaps = new NotifyChangeList<LuminaireDriverItem>();
      foreach (var item in Model.OfType<LuminaireDriverItem>())
      {
        newGaps.Add(item);
      }

      _luminaire.Driver = newGaps;

      NavigateBack(true);
    }

    #endregion
  }
}
