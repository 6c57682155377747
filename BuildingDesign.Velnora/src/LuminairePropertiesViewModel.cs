/*
 * Backs a luminaire properties view that holds four child view models: an image, lamp aging, a
 * property list and a UGR table. The constructor sets up each child once. After that,
 * OnModelChanged passes each new luminaire, or parts of it, down to the children, and Clear resets
 * all of them along with this view model. The close command navigates back.
 */
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF.MVVM;
using BuildingDesign.Plugin;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.UGRTable;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace BuildingDesign.Velnora
{
   public class LuminairePropertiesViewModel : SimpleViewModelBase<Luminaire>
   {
      public LuminairePropertiesViewModel(IPositionIndexProvider positionIndexProvider, IUGRTableFactory ugrTableFactory)
      {
         // The image view model looks for local images under the plugin's data path and uses
         // Velnora's remote prefix for the others.
         LuminaireImageViewModel = new RemoteImageAppearanceViewModel();
         LuminaireImageViewModel.PluginName = "Velnora";
         LuminaireImageViewModel.LocalImagesPathPrefix = PluginBase.GetDataPath("Velnora");
         LuminaireImageViewModel.RemoteImagesPathPrefix = Velnora.RemoteImagePathPrefix;
         LampAgingViewModel = new LampAgingViewModel();

         // FilteredProperties is set to a new List and then read back through a cast, so the Add
         // calls below go into that same list object.
         var propertiesProvider = new LuminairesDataSourceFilter.LuminairePropertiesProvider();
         propertiesProvider.FilteredProperties = new List<IProperty>();
         IList<IProperty> filteredProperties = propertiesProvider.FilteredProperties as IList<IProperty>;
         // Power, luminous characteristic, outer dimensions and luminous dimensions are placed in
         // the filtered list.
         filteredProperties.Add(LorsaRa.Products.Helper.InputPowerProperty.Property);
         filteredProperties.Add( Luminaire.LuminousCharacteristicProperty );
         filteredProperties.Add(LorsaRa.Products.Helper.WidthProperty.Property);
         filteredProperties.Add(LorsaRa.Products.Helper.HeightProperty.Property);
         filteredProperties.Add(LorsaRa.Products.Helper.DepthProperty.Property);
         filteredProperties.Add(LorsaRa.Products.Electrical.Helper.LuminousWidthProperty.Property);
         filteredProperties.Add(LorsaRa.Products.Electrical.Helper.LuminousHeightProperty.Property);
         filteredProperties.Add(LorsaRa.Products.Electrical.Helper.LuminousDepthProperty.Property);
         // These entries go into AdditionalProperties instead: the combined dimension properties
         // and the CAD block.
         propertiesProvider.AdditionalProperties.Add(Helper.LuminaireDimensionsProperty);
         propertiesProvider.AdditionalProperties.Add(Helper.LuminaireLuminousAreaDimensionsProperty);
         propertiesProvider.AdditionalProperties.Add(Helper.ElproCADBlockProperty.Property);
         PropertiesProvider = propertiesProvider;

         // The UGR table gets the position-index provider, the table factory and a fixed 0.25.
         UGRTableViewModel = new UGRTableViewModel(positionIndexProvider, ugrTableFactory, 0.25);
         UGRTableViewModel.HideStatementText = true;
         // The table is set to show corrected data and to hide its statement text.
         UGRTableViewModel.TableDataType = TableDataType.Corrected;
      }

      public PropertyProvider PropertiesProvider { get; }

      public RemoteImageAppearanceViewModel LuminaireImageViewModel { get; }

      public LampAgingViewModel LampAgingViewModel { get; }

      public UGRTableViewModel UGRTableViewModel { get; }

      public override void Clear()
      {
         base.Clear();

         ((ViewModelBase<BitmapImage>)LuminaireImageViewModel).Clear();
         LampAgingViewModel.Clear();
         UGRTableViewModel.Clear();
      }

      protected override void OnModelChanged(Luminaire newValue, Luminaire oldValue)
      {
         // The base call comes first, because the lines below read Model rather than newValue.
         base.OnModelChanged(newValue, oldValue);

         // With a null model, the null-conditional passes null to both children, which empties
         // them.
         LampAgingViewModel.Model = Model?.GetLampAging();
         LuminaireImageViewModel.ImageUri = Model?.Image;
         UGRTableViewModel.Luminaire = newValue;
      }

      protected override void InitCommands()
      {
         // Registers the close command with OnClose as its handler.
         LorsaRa.Common.MVVM.Helper.AddCloseCommand(Commands, OnClose, null);
      }

      private void OnClose()
      {
         NavigateBack(true);
      }
   }
}
