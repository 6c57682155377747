/*
 * Shared sRGB colours for the rotator, manipulation points, selection, highlighting and cursor.
 * The fields are public static and not readonly, so any code can replace one for every later
 * reader. The arc and cursor colours hold equal values.
 */
using LorsaRa.Common.Colors;

namespace BuildingDesign
{
    public static class DefaultMaterials
    {
        public static ColorSRGB RotatorBackgroundColor = new ColorSRGB(141, 147, 171);
        public static ColorSRGB RotatorArcColor = new ColorSRGB(57, 59, 68);
        public static ColorSRGB RotatorArcBorderColor = new ColorSRGB(214, 224, 240);
        public static ColorSRGB ManipulationPointsColor = new ColorSRGB(145, 209, 139);
        public static ColorSRGB SelectingColor = new ColorSRGB(223, 149, 12);
        public static ColorSRGB HighlightingColor = new ColorSRGB(255, 75, 92);
        public static ColorSRGB CursorColor = new ColorSRGB(57, 59, 68);
    }
}
