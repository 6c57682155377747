/*
 * Int-backed choice of invalidation mode: Immediate or Deffered.
 */
namespace BuildingDesign.Computations
{
    public enum InvalidationMode: int
    {
        Immediate,
        Deffered
    }
}
