/*
 * Converts CAD colors to ColorSRGB through the default factory, but replaces any result whose red,
 * green and blue channels are all 254 or higher with the default ColorSRGB value; both conversion
 * methods apply the same rule.
 */
using LorsaRa.Common.Colors;

using WW.Cad.Model.Entities;

namespace BuildingDesign.Services
{
    public class ColorFactory : LorsaRa.Modelling.IO.WWCAD.IColorFactory
    {
        private LorsaRa.Modelling.IO.WWCAD.DefaultColorFactory _factory;
        
        public ColorFactory()
        {
            _factory = new LorsaRa.Modelling.IO.WWCAD.DefaultColorFactory();
        }

        public ColorSRGB ConvertColor(WW.Cad.Model.Color color)
        {
            ColorSRGB c = _factory.ConvertColor(color);
            if (c.R >= 254 && c.G >= 254 && c.B >= 254)
                c = default(ColorSRGB);
            return c;
        }

        public ColorSRGB ConvertEntityColor(EntityColor color)
        {
            ColorSRGB c = _factory.ConvertEntityColor(color);
            if (c.R >= 254 && c.G >= 254 && c.B >= 254)
                c = default(ColorSRGB);
            return c;
        }
    }
}
