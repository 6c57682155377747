/*
 * Specializes the inherited insolation calculation only in its displayed name, its fixed
 * identifier and the observed value key it reports as computed; the calculation itself is left to
 * the base class.
 */
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Insolation.EvaluatedPointsGroups;
using BuildingDesign.Project;
using BuildingDesign.Insolation.Computations;
using Resources = BuildingDesign.EN17037.Properties.Resources;

namespace BuildingDesign.EN17037.Computations
{
  /// <summary>
  /// Base insolation calculation whose computed observed value is reported as "Insolation_EN17037".
  /// </summary>
  public class InsolationMethod : Insolation.Computations.InsolationMethod
  {
    public override string Name => Resources.InsolationMethodDescription;

    public override string Id => "EN17037 Insolation calculation";

    protected override string[] CreateComputedObservedValues()
    {
      // A new single-entry array is returned on each call.
      return new[] {"Insolation_EN17037"};
    }
  }
}
