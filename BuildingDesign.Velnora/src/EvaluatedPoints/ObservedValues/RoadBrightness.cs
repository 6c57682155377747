/*
 * Computes a per-point value for each evaluated point of a group from the radiosity lighting model
 * of the nearest Room or Area ancestor. It then stores each point's value and the group's minimum,
 * mean and maximum. DoUpdate finds that ancestor and the radiosity, then either runs Compute
 * directly or runs it as a background Computation with a progress window, finishing in
 * UpdateCompleted. Compute calls ComputeBrightness for each point, which sums luminaire
 * surface-element contributions weighted by an R-table factor, then derives a threshold increment
 * from the unreduced sums. ProcessComputationResult writes the reduced values back and sets the
 * statistics. The _progressReporter field links DoUpdate, Compute and UpdateCompleted, and is
 * non-null only while a background run is active.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Common.XML;
using LorsaRa.Lighting;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Common.Qualities.SI;
using LorsaRa.UI.WPF;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BuildingDesign.Velnora.EvaluatedPoints.ObservedValues
{
  public class RoadBrightness : EvaluatedPointValue
  {
    public static LorsaRa.Common.PropertyDefinitions.IProperty ObserverPositionProperty;
    public static DynamicProperty RoadBrightnessValueProperty;
    public static DynamicProperty RoadBrightnessDesiredValueProperty;
    public static DynamicProperty RoadBrightnessMinValueProperty;
    public static DynamicProperty RoadBrightnessMidValueProperty;
    public static DynamicProperty RoadBrightnessMaxValueProperty;

    /// <summary>
    /// Registers four dynamic properties, all in lux with the shared number format. The per-point
    /// value lives on EvaluatedPoint. The desired, minimum, mean and maximum values live on
    /// IEvaluatedPointsGroup.
    /// </summary>
    static RoadBrightness()
    {
      DynamicProperty property;
      // The NaN default makes a point that has never been computed read as NaN rather than as a
      // real zero.
      RoadBrightnessValueProperty = property = DynamicProperty.Register<double>("RoadBrightnessValue", typeof (EvaluatedPoint), double.NaN, false, true, (DynamicProperty.CoerceReadValueDelegate) null, (DynamicProperty.CoerceWriteValueDelegate) null);
      LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("IlluminationToCamera"), (Type) null, (string) null);
      LorsaRa.Common.Metadata.Quality[property.Metadata] = (LorsaRa.Common.Qualities.IQuality) Derived.Lux;
      LorsaRa.Common.Metadata.NumberFormat[property.Metadata] = BuildingDesign.Helper.NumberStringFormat;
      RoadBrightnessDesiredValueProperty = property = DynamicProperty.Register<double>("RoadBrightnessDesiredValue", typeof (IEvaluatedPointsGroup), 0.0, false, true, (DynamicProperty.CoerceReadValueDelegate) null, (DynamicProperty.CoerceWriteValueDelegate) null);
      // Only the desired value is user-editable; the three statistics below are read-only because
      // ProcessComputationResult writes them.
      LorsaRa.Common.Metadata.IsReadOnly[property.Metadata] = false;
      LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("DesiredValue"), (Type) null, (string) null);
      ((IMetadataKey<string, object>) LorsaRa.Common.Metadata.Group)[property.Metadata] = (object) BuildingDesign.Properties.Resources.Group_Design;
      LorsaRa.Common.Metadata.Quality[property.Metadata] = (LorsaRa.Common.Qualities.IQuality) Derived.Lux;
      LorsaRa.Common.Metadata.NumberFormat[property.Metadata] = BuildingDesign.Helper.NumberStringFormat;
      RoadBrightnessMinValueProperty = property = DynamicProperty.Register<double>("RoadBrightnessMinValue", typeof (IEvaluatedPointsGroup), 0.0, false, true, (DynamicProperty.CoerceReadValueDelegate) null, (DynamicProperty.CoerceWriteValueDelegate) null);
      LorsaRa.Common.Metadata.IsReadOnly[property.Metadata] = true;
      LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("MinValue"), (Type) null, (string) null);
      ((IMetadataKey<string, object>) LorsaRa.Common.Metadata.Group)[property.Metadata] = (object) BuildingDesign.Properties.Resources.Group_Design;
      LorsaRa.Common.Metadata.Quality[property.Metadata] = (LorsaRa.Common.Qualities.IQuality) Derived.Lux;
      LorsaRa.Common.Metadata.NumberFormat[property.Metadata] = BuildingDesign.Helper.NumberStringFormat;
      RoadBrightnessMidValueProperty = property = DynamicProperty.Register<double>("RoadBrightnessMidValue", typeof (IEvaluatedPointsGroup), 0.0, false, true, (DynamicProperty.CoerceReadValueDelegate) null, (DynamicProperty.CoerceWriteValueDelegate) null);
      LorsaRa.Common.Metadata.IsReadOnly[property.Metadata] = true;
      LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("MainteinedIlluminance"), (Type) null, (string) null);
      ((IMetadataKey<string, object>) LorsaRa.Common.Metadata.Group)[property.Metadata] = (object) BuildingDesign.Properties.Resources.Group_Design;
      LorsaRa.Common.Metadata.Quality[property.Metadata] = (LorsaRa.Common.Qualities.IQuality) Derived.Lux;
      LorsaRa.Common.Metadata.NumberFormat[property.Metadata] = BuildingDesign.Helper.NumberStringFormat;
      RoadBrightnessMaxValueProperty = property = DynamicProperty.Register<double>("RoadBrightnessMaxValue", typeof (IEvaluatedPointsGroup), 0.0, false, true, (DynamicProperty.CoerceReadValueDelegate) null, (DynamicProperty.CoerceWriteValueDelegate) null);
      LorsaRa.Common.Metadata.IsReadOnly[property.Metadata] = true;
      LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("MaxValue"), (Type) null, (string) null);
      ((IMetadataKey<string, object>) LorsaRa.Common.Metadata.Group)[property.Metadata] = (object) BuildingDesign.Properties.Resources.Group_Design;
      LorsaRa.Common.Metadata.Quality[property.Metadata] = (LorsaRa.Common.Qualities.IQuality) Derived.Lux;
      LorsaRa.Common.Metadata.NumberFormat[property.Metadata] = BuildingDesign.Helper.NumberStringFormat;
    }

    /// <summary>
    /// Used only by ComputeThresholdIncrement, as the viewing axis for the clean-light call and for
    /// the angle to each surface element.
    /// </summary>
    public Vector3 ObserverDirection;
    /// <summary>
    /// Surface normal for the reflection geometry; Beta rotates directions into a frame where this
    /// normal becomes E2, and skips the rotation when it already is E2.
    /// </summary>
    public Vector3 Normal = Vector3.E2;
    /// <summary>
    /// Assigned only on the background path; when it is null, Compute skips progress reporting
    /// entirely.
    /// </summary>
    private Func<double, string, bool> _progressReporter;
    private Vector3 _observerPosition;

    public override string Name
    {
      get
      {
        return BuildingDesign.Velnora.Properties.Resources.UgrFactor;
      }
    }

    public override DynamicProperty Property
    {
      get
      {
        return RoadBrightness.RoadBrightnessValueProperty;
      }
    }

    public Vector3 ObserverPosition
    {
      get
      {
        return this._observerPosition;
      }
      set
      {
        this.SetValue("ObserverPosition", this._observerPosition != value, (object) value, (object) this._observerPosition, (System.Action) (() => this._observerPosition = value), false);
      }
    }

    public override double[] DefaultIsoValues
    {
      get
      {
        // No default iso values are offered for this quantity.
        return (double[]) null;
      }
    }

    public override double GetDefaultDesiredValue(IEvaluatedPointsGroup group)
    {
      // The default desired value is 0 for every group.
      return 0.0;
    }

    protected override DynamicProperty DesiredValueProperty
    {
      get
      {
        return RoadBrightness.RoadBrightnessDesiredValueProperty;
      }
    }

    protected override DynamicProperty MinValueProperty
    {
      get
      {
        return RoadBrightness.RoadBrightnessMinValueProperty;
      }
    }

    protected override DynamicProperty MidValueProperty
    {
      get
      {
        return RoadBrightness.RoadBrightnessMidValueProperty;
      }
    }

    protected override DynamicProperty MaxValueProperty
    {
      get
      {
        return RoadBrightness.RoadBrightnessMaxValueProperty;
      }
    }

    public RoadBrightness()
      : base("RoadBrightness")
    {
    }

    /// <summary>
    /// Returns without computing, and without touching NeedsUpdate, when the group has no Room or
    /// Area ancestor or when no radiosity can be produced for it.
    /// </summary>
    protected override void DoUpdate(IEvaluatedPointsGroup group, bool async)
    {
      ISceneNode<Vector3> parent = Project.Helper.FindSemanticParent((ISceneNode<Vector3>) group, "Room", "Area");
      if (parent == null)
        return;
      Radiosity radiosity = Helper.ArtificialLightingCalculation(parent);
      if (radiosity == null)
        return;
      if (async)
      {
        Computation computation = new Computation(new Computation.RunFunctionDelegate(this.Compute));
        Func<double, string, bool> func = new Func<double, string, bool>(computation.ReportProgress);
        // The reporter must be stored before ComputeAsync starts, so that Compute on the worker
        // finds it and drives the progress window.
        this._progressReporter = func;
        ComputationProgressWindow progressWindow = new ComputationProgressWindow();
        progressWindow.Header = (object) group.Name;
        progressWindow.ContentTemplate = Application.Current.FindResource((object) new ComponentResourceKey(typeof (Velnora), (object) "ComputationProgressPopupContentTemplate")) as DataTemplate;
        progressWindow.Computation = (IComputation) computation;
        progressWindow.Show();
        // The completion handler is attached before the run starts, so a fast completion is not
        // missed; it re-enables the editor disabled on the next line.
        computation.ComputationCompleted += new Action<object, ComputationCompletedEventArgs>(this.UpdateCompleted);
        AppInitialization<LorsaRa.DesignCenter.MainPage, BuildingDesignInitialization>.Instance.Page.ProjectsEditor.IsEnabled = false;
        // Radiosity and group are packed into one tuple because the computation delegate takes a
        // single object argument.
        computation.ComputeAsync((object) Tuple.Create<Radiosity, IEvaluatedPointsGroup>(radiosity, group));
      }
      else
      {
        // Synchronous path: Compute runs on the calling thread and its Item2 is unpacked and
        // applied immediately, without a progress window.
        Tuple<IEvaluatedPointsGroup, double[], double> tuple = this.Compute((object) Tuple.Create<Radiosity, IEvaluatedPointsGroup>(radiosity, group)).Item2 as Tuple<IEvaluatedPointsGroup, double[], double>;
        this.ProcessComputationResult(tuple.Item1, tuple.Item2, tuple.Item3);
      }
    }

    private Tuple<bool, object> Compute(object argument)
    {
      Radiosity radiosity = (argument as Tuple<Radiosity, IEvaluatedPointsGroup>).Item1;
      IEvaluatedPointsGroup item2 = (argument as Tuple<Radiosity, IEvaluatedPointsGroup>).Item2;
      List<EvaluatedPoint> list = item2.EvaluatedPoints.ToList<EvaluatedPoint>();
      // Kept as a double so the progress percentage is a floating division; with 4 points the
      // reports are 25, 50, 75 and 100.
      double pointCount = list.Count;
      double processedCount = 0.0;
      double[] numArray1 = new double[list.Count];
      double[] numArray2 = new double[list.Count];
      int pointIndex = 0;
      Vector3 globalObserverPosition = this.ObserverPosition;
      // The observer position is converted from group space to global space once, before the loop.
      if (item2.GlobalTransformation != null)
        item2.GlobalTransformation.TransformPoint(ref globalObserverPosition);
      foreach (EvaluatedPoint evaluatedPoint in list)
      {
        // A point's global position is the origin pushed through its own global transformation;
        // without one, the point sits at the world origin.
        Vector3 position = Vector3.Zero;
        if (evaluatedPoint.GlobalTransformation != null)
          evaluatedPoint.GlobalTransformation.TransformPoint(ref position);
        // numArray2 receives the unreduced sum used for the threshold increment, and numArray1
        // receives the reduced value that is later stored on the point.
        this.ComputeBrightness(radiosity, position, globalObserverPosition, out numArray2[pointIndex], out numArray1[pointIndex]);
        ++pointIndex;
        if (this._progressReporter != null)
          this._progressReporter((processedCount += 1.0) / pointCount * 100.0, string.Empty);
      }
      double itemIncrement = this.ComputeThresholdIncrement(radiosity, numArray2);
      return new Tuple<bool, object>(true, (object) Tuple.Create<IEvaluatedPointsGroup, double[], double>(item2, numArray1, itemIncrement));
    }

    /// <summary>
    /// For each luminaire, surface elements are requested at a level chosen by the squared distance
    /// to the observer. Each element's illuminance at the observer is averaged over its three
    /// components and divided by the squared angle in degrees between the viewing axis and the
    /// element. The result is 650 × sum / (mean clean value)^0.8; for example, sum 0.02 and mean 4
    /// give 650 × 0.02 / 3.03 ≈ 4.29. An empty cleanValues array makes Average throw.
    /// </summary>
    private double ComputeThresholdIncrement(Radiosity radiosity, double[] cleanValues)
    {
      double weightedIlluminanceSum = 0.0;
      foreach (LuminescentGeometry luminescentGeometry in radiosity.LuminescentGeometries)
      {
        LuminescentSurface surfaceLevel = luminescentGeometry.SurfaceElements(((Vector3)luminescentGeometry.Position).DistanceSquared(this.ObserverPosition));
        for (int i = 0; i < surfaceLevel.Areas.Length; i++)
        {
          Vector3F illuminance = Vector3F.Zero;
          radiosity.CleanLightIlluminance(luminescentGeometry, surfaceLevel.GetPosition(i), surfaceLevel.AreaFractions[i], (Vector3F)this.ObserverPosition, (Vector3F)this.ObserverDirection, ref illuminance);
          double meanIlluminance = ((Vector3)illuminance).SumComponent() / 3;
          // Angle returns radians, so the conversion makes the squared divisor degrees squared; an
          // element exactly on the viewing axis gives a zero divisor.
          double radian = AngleHelper.RadianToDegree(LorsaRa.Math.LinearAlgebra.Helper.Angle<Vector3>(this.ObserverDirection, (Vector3)surfaceLevel.GetPosition(i) - this.ObserverPosition));
          weightedIlluminanceSum += meanIlluminance / (radian * radian);
        }
      }
      return 650.0 * weightedIlluminanceSum / Math.Pow(cleanValues.Average(), 0.8);
    }

    /// <summary>
    /// Both outputs start at zero, so a point with no luminous geometry yields 0. Each surface
    /// element contributes intensity toward the point × area fraction × R factor / the element's
    /// own X2 squared. For example, 1000 × 0.25 × 0.05 / 10² = 0.125.
    /// </summary>
    private void ComputeBrightness(Radiosity radiosity, Vector3 position, Vector3 globalObserverPosition, out double cleanValue, out double value)
    {
      cleanValue = 0.0;
      value = 0.0;
      foreach (LuminescentGeometry luminescentGeometry in radiosity.LuminescentGeometries)
      {
        LuminescentSurface surfaceLevel = luminescentGeometry.SurfaceElements(((Vector3)luminescentGeometry.Position).DistanceSquared(position));
        for (int i = 0; i < surfaceLevel.Areas.Length; i++)
        {
          Vector3 elementPosition = (Vector3)surfaceLevel.GetPosition(i);
          Vector3 lightDirection = elementPosition - position;
          Vector3 observerDirection = globalObserverPosition - position;
          // The R factor comes from the tangent of the angle between the light direction and
          // Normal, and from the horizontal angle Beta between light and observer.
          double rFactor = this.RFactor(Math.Tan(this.Eps(lightDirection)), this.Beta(lightDirection, observerDirection));
          // This uses the element's absolute second coordinate, not its height difference from the
          // point.
          double x2Squared = elementPosition.X2 * elementPosition.X2;
          // Intensity is sampled in the direction from the element toward the point, hence the
          // negated direction.
          double contribution = luminescentGeometry.CleanLuminousIntensity(-lightDirection.Normalized) * surfaceLevel.AreaFractions[i] * rFactor / x2Squared;
          cleanValue += contribution;
          // The reduced value scales each contribution by the luminaire's ReductionFactor; the
          // clean value does not.
          value += contribution * luminescentGeometry.ReductionFactor;
        }
      }
    }

    private double RFactor(double tanEps, double beta)
    {
      // Only the first available R table is used; with none, every contribution becomes 0.
      RTable rtable = Roads.Helper.RTables.FirstOrDefault<RTable>();
      if (rtable == null)
        return 0.0;
      return rtable.GetValue(tanEps, beta);
    }

    private double Eps(Vector3 lightDirection)
    {
      // The result is in radians, as ComputeBrightness passes it straight to Math.Tan.
      return LorsaRa.Math.LinearAlgebra.Helper.Angle<Vector3>(lightDirection, this.Normal);
    }

    private double Beta(Vector3 lightDirection, Vector3 observerDirection)
    {
      if (this.Normal != Vector3.E2)
      {
        MatrixD3 fromVectorToVector = MatrixD3.Rotation(this.Normal, Vector3.E2, Vector3.Zero);
        fromVectorToVector.TransformVector(ref lightDirection);
        fromVectorToVector.TransformVector(ref observerDirection);
      }
      // Both directions are projected onto the X1–X3 plane, and the angle is measured between the
      // light's projection and the reversed observer projection.
      return LorsaRa.Math.LinearAlgebra.Helper.Angle<Vector2>(new Vector2(lightDirection.X1, lightDirection.X3), new Vector2(-observerDirection.X1, -observerDirection.X3));
    }

    private void UpdateCompleted(object sender, ComputationCompletedEventArgs eventArgs)
    {
      // The editor is re-enabled and the reporter cleared before the cancel check, so both happen
      // even for a cancelled run.
      AppInitialization<LorsaRa.DesignCenter.MainPage, BuildingDesignInitialization>.Instance.Page.ProjectsEditor.IsEnabled = true;
      this._progressReporter = (Func<double, string, bool>) null;
      Computation computation = sender as Computation;
      computation.ComputationCompleted -= new Action<object, ComputationCompletedEventArgs>(this.UpdateCompleted);
      computation.Dispose();
      // Results are applied only when the run was not cancelled and the result has the expected
      // tuple shape.
      Tuple<IEvaluatedPointsGroup, double[], double> result = eventArgs.Result as Tuple<IEvaluatedPointsGroup, double[], double>;
      if (eventArgs.Canceled || result == null)
        return;
      this.ProcessComputationResult(result.Item1, result.Item2, result.Item3);
    }

    /// <summary>
    /// Writes values by position, relying on group.EvaluatedPoints enumerating in the same order as
    /// in Compute.
    /// </summary>
    private void ProcessComputationResult(IEvaluatedPointsGroup group, double[] values, double thresholdIncrement)
    {
      List<EvaluatedPoint> list = group.EvaluatedPoints.ToList<EvaluatedPoint>();
      int index = 0;
      foreach (EvaluatedPoint evaluatedPoint in list)
      {
        evaluatedPoint.DP[group.ObservedValue.Property] = (object) values[index];
        ++index;
      }
      // Starting at the extreme doubles lets the first readable value replace both the minimum and
      // the maximum.
      double minValue = double.MaxValue;
      double maxValue = double.MinValue;
      double sum = 0.0;
      foreach (EvaluatedPoint evaluatedPoint in list)
      {
        object obj = evaluatedPoint.DP[group.ObservedValue.Property];
        double pointValue;
        try
        {
          pointValue = Convert.ToDouble(obj);
        }
        catch
        {
          continue;
        }
        sum += pointValue;
        if (pointValue > maxValue)
          maxValue = pointValue;
        if (pointValue < minValue)
          minValue = pointValue;
      }
      // An empty group leaves its statistics unchanged, though NeedsUpdate is still cleared.
      if (list.Count > 0)
      {
        this.SetMinValue(group, minValue);
        this.SetMidValue(group, sum / list.Count);
        this.SetMaxValue(group, maxValue);
        DynamicProperties dynamicProperties = group as DynamicProperties;
        if (dynamicProperties != null)
          dynamicProperties.NotifyAvailablePropertiesChanged();
      }
      this.NeedsUpdate = false;
    }

    public class Activator : EvaluatedPointValue.Activator
    {
      public override object CreateObject(IDeserializationData data)
      {
        // Returns a fresh instance with Normal set to E2 and the observer position and direction
        // at their defaults.
        return (object) new RoadBrightness();
      }
    }
  }
}
