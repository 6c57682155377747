/*
 * Runs the view calculation by reusing the insolation method unchanged. Only the identity, the
 * display name and the one observed value it reports ("View") differ.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Insolation.Computations;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Insolation.EvaluatedPointsGroups;
using Resources = BuildingDesign.EN17037.Properties.Resources;

namespace BuildingDesign.EN17037.Computations
{
  public class ViewMethod : Insolation.Computations.InsolationMethod
  {
    public override string Name => Resources.ViewMethodDescription;

    public override string Id => "View calculation";

    protected override string[] CreateComputedObservedValues()
    {
      // The only value this method reports.
      return new[] {"View"};
    }
  }
}
