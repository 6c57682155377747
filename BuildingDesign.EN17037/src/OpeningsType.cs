/*
 * Orientation choices for openings: vertical or slanted, horizontal, automatic.
 */
namespace BuildingDesign.EN17037
{
    public enum OpeningsType
    {
        VerticalOrSlant,
        Horizontal,
        Auto
    }
}
