/*
 * Int-backed configuration kinds: ByNorm, ByPadding and ByStep.
 */
namespace BuildingDesign.EvaluatedPointsGroups
{
    public enum ConfigurationType: int
    {
        ByNorm,
        ByPadding,
        ByStep
    }
}
