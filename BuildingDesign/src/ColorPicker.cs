/*
 * Fills the picker with two color selectors in this order: a RAL list with the fixed header "RAL",
 * then a general color list whose header comes from the "Colors" resource.
 */
using LorsaRa.Common.Collections;
using LorsaRa.UI.WPF.Colors;

namespace BuildingDesign
{
    /// <inheritdoc />
    public class ColorPicker : LorsaRa.UI.WPF.Colors.ColorPicker
    {
        ///<inheritdoc />
        protected override void InitColorSelectors()
        {
            IColorPickerSelectorFactory colorPickerSelectorFactory = new RALColorListSelectorFactory();
            colorPickerSelectorFactory.Header = "RAL";
            this.ColorSelectorsList.Add(colorPickerSelectorFactory);

            // The variable is reused, so the RAL factory must be added before it is replaced.
            colorPickerSelectorFactory = new ColorListSelectorFactory();
            colorPickerSelectorFactory.Header = ResourceValue<string>.GetValue("Colors");
            this.ColorSelectorsList.Add(colorPickerSelectorFactory);
        }
    }
}
