/*
 * Int-backed lining extent: whole, inner part or outer part.
 */
namespace BuildingDesign.Opening
{
    public enum OpeningLiningType : int
    {
        Whole,
        InnerPart,
        OuterPart
    }
}
