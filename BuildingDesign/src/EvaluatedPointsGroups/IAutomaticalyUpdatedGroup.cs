/*
 * Single-method contract whose implementers rebuild themselves through Regenerate.
 */
namespace BuildingDesign.EvaluatedPointsGroups
{
    public interface IAutomaticalyUpdatedGroup
    {
        void Regenerate();
    }
}
