/*
 * Decides whether a luminaire passes a product-line filter chosen from a list of product lines.
 * Init fills the set of choices with Resources.All plus the given lines and makes a first
 * selection. IsSatisfied then checks each item against SelectedProductLine. When Init gets no
 * lines, the set is cleared and the condition passes every non-null item.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Products.Electrical;
using BuildingDesign.Velnora.Properties;

namespace BuildingDesign.Velnora
{
   public class LuminaireProductLineCondition : LorsaRa.Common.Conditions.Condition<Luminaire>
   {
      private HashSet<string> _productLines;
      private string _selectedProductLine;

      public HashSet<string> ProductLines
      {
         get => _productLines;
         private set => SetValue(nameof(ProductLines), _productLines != value, value, ref _productLines, true);
      }

      public string SelectedProductLine
      {
         get => _selectedProductLine;
         set => SetValue(nameof(SelectedProductLine), _selectedProductLine != value, value, ref _selectedProductLine, true);
      }

      public void Init(IEnumerable<string> productLines)
      {
         // When there are no lines, both properties go to null, so IsAlwaysSatisfied reports true.
         if (!productLines.IsNullOrEmpty())
         {
            ProductLines = new HashSet<string>();
            // Resources.All is added before the real lines, so it is always one of the choices.
            ProductLines.Add(Resources.All);
            // The set drops any duplicate names, and also an input name equal to Resources.All.
            ProductLines.Add(productLines);
            // Selects whatever entry the set enumerates first.
            SelectedProductLine = ProductLines.First();
         }
         else
         {
            ProductLines = null;
            SelectedProductLine = null;
         }
      }

      public override bool IsAlwaysSatisfied() => _productLines.IsNullOrEmpty();

      public override bool IsSatisfied(Luminaire item)
      {
         if (item.IsNull())
            return false;

         if (ProductLines.IsNullOrEmpty())
            return true;

         if ( SelectedProductLine == Resources.All )
            return true;

         // The item's product line is a multi-culture text; only its Current value is compared.
         IMultiCulture<string> productLine = item.Value<IMultiCulture<string>>(Helper.ProductLineProperty);
         if (productLine.IsNull())
         {
            // An item with no product line fails whenever a non-empty line is selected.
            if (!string.IsNullOrEmpty(SelectedProductLine))
               return false;

            return true;
         }

         // The match is an exact string comparison, so a selected "X" passes an item whose Current
         // is "X" but not one whose Current is "x".
         if (SelectedProductLine == productLine.Current)
            return true;

         return false;
      }

      protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
      {
         base.DoOnPropertyChanged(propertyName, newValue, oldValue);
      }
   }
}
