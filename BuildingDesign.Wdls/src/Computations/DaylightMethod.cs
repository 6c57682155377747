namespace BuildingDesign.Wdls.Computations
{
  using System;
  using System.Collections.Generic;
  using LorsaRa.Common.Collections;
  using LorsaRa.Lighting.Radiosity;
  using LorsaRa.Modelling.Scene.Nodes;
  using LorsaRa.Math.LinearAlgebra;
  using BuildingDesign.Computations;
  using BuildingDesign.Project;
  using Resources = BuildingDesign.Wdls.Properties.Resources;

  /// <summary>
  /// Daylight calculation method (WDLS).
  /// </summary>
  public class DaylightMethod
    : BuildingDesign.Daylight.Computations.DaylightMethod
  {
    #region Properties

    /// <summary>
    /// The Id of this method.
    /// </summary>
    public override string Id
    {
      get
      {
        // The id is matched as a fixed string, so changing it breaks any lookup that refers to
        // this method by id.
        return "Wdls Daylight calculation";
      }
    }

    /// <summary>
    /// The localized name of this method.
    /// </summary>
    public override string Name
    {
      get
      {
        return Resources.Daylight_MethodName;
      }
    }

    #endregion

    #region Overrides

    /// <summary>
    /// Defines the value tags computed during this workflow.
    /// </summary>
    /// <returns>Value tags.</returns>
    protected override string[] CreateComputedObservedValues()
    {
      // These tags must match the values the method writes, in the order normal illuminance,
      // daylight ratio, supplemental illuminance.
      return new[]
             {
               "DaylightNormal",
               "DaylightRatioNormal",
               "SupplementalIlluminanceNormal"
             };
    }

    /// <summary>
    /// Defines the prepare workflow steps.
    /// </summary>
    /// <returns>The steps.</returns>
    protected override IEnumerable<ComputationStep> CreatePrepareSteps()
    {
      // The step is appended after the base prepare steps, so the area-based outer illuminance is
      // set after them and overrides any value they assigned.
      return base.CreatePrepareSteps()
             .Concat(new[]
                     {
                       // Set radiosity values that depend on WDLS data.
                       new ComputationStep("Wdls:SetRadiosityValues", 1, true, (Action<ISceneNode<Vector3>, Radiosity, LightCalculator>)SetRadiosityValues)
                     });
    }

    /// <summary>
    /// Set some radiosity values that depend on WDLS data.
    /// </summary>
    /// <param name="node">The computed node.</param>
    /// <param name="radiosity">The radiosity object.</param>
    /// <param name="lightCalculator">The light calculator used.</param>
    private static void SetRadiosityValues(ISceneNode<Vector3> node, Radiosity radiosity, LightCalculator lightCalculator)
    {
      var area = BuildingDesign.Project.Helper.Area(node);

      // Without an area the outer illuminance keeps whatever value the earlier prepare steps left
      // on the radiosity object.
      if (area != null)
      {
        // The area property is read as a double and narrowed to float for the radiosity run, so
        // precision beyond float is lost.
        radiosity.OuterIlluminance = (float)area.Value<double>(BuildingDesign.Wdls.Helper.OuterIlluminanceProperty);
      }
    }
    #endregion

  }
}
