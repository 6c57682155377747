/*
 * Update returns IComputation items for a group and a LightCalculator; Compute turns one
 * Computation into a ComputationResult.
 */
using LorsaRa.Common.Computations;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.EvaluatedPoints.ObservedValues
{
    public interface IEvaluatedPointValueAsync
    {
        IComputation[] Update(IEvaluatedPointsGroup group, BuildingDesign.Computations.LightCalculator calculator);
        ComputationResult Compute(LorsaRa.Common.Computations.Computation computation);
    }
}
