/*
 * Runs the EN 17037 daylight calculation on top of the general daylight method. It reports two EN
 * 17037 observed values and appends one preparation step after the base steps. That step copies
 * the area's median external diffuse illuminance into the radiosity's outer illuminance.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using System.Collections.Generic;
using LorsaRa.Lighting;
using LorsaRa.Lighting.Radiosity;
using BuildingDesign.Computations;
using LorsaRa.Common;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.Opening;
using System.Linq;
using BuildingDesign.Daylight.Computations;
using BuildingDesign.EN17037.EvaluatedPoints.ObservedValues;
using Resources = BuildingDesign.EN17037.Properties.Resources;

namespace BuildingDesign.EN17037.Computations
{
  public class DaylightMethod : Daylight.Computations.DaylightMethod
  {
    public override string Id => "EN17037 Daylight calculation";

    public override string Name => Resources.DaylightMethodDescription;

    protected override string[] CreateComputedObservedValues()
    {
      return new[] {"DaylightNormal_EN17037", "DaylightRatioNormal_EN17037"};
    }

    protected override IEnumerable<ComputationStep> CreatePrepareSteps()
    {
      // Concat keeps the base steps first, so this step runs after all of them.
      return base.CreatePrepareSteps().Concat(new ComputationStep("EN17037:SetRadiosityValues", 1, true, SetRadiosityValues)
      );
    }
    
    private static void SetRadiosityValues(ISceneNode<Vector3> node, Radiosity radiosity, LightCalculator lightCalculator)
    {
      var areaNode = node.Area();
      // Nodes without an area keep their previous outer illuminance. The stored double is narrowed
      // to float.
      if (areaNode != null)
        radiosity.OuterIlluminance = (float)areaNode.Value<double>(Helper.MedianExternalDiffuseIlluminanceProperty);
    }
  }
}
