/*
 * Numbers three luminaire kinds from 1 to 3, with no member for 0.
 */
using LorsaRa.Common;
using LorsaRa.Common.XML;
using LorsaRa.Math;

namespace LorsaRa.Products.Electrical
{
	public enum LDTLuminaireType
    {
		PointSourceWithVerticalAxisSymetry = 1,
		LinearLuminaire = 2,
		PointSource = 3
    }
}
