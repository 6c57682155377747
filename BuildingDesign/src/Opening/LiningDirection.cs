/*
 * Int-backed lining directions: from inside out or from outside in.
 */
namespace BuildingDesign.Opening
{
    public enum LiningDirection : int
    {
		FromInsideOut,
		FromOutsideIn
    }
}
