/*
 * Computes an insolation balance for a group of evaluated points and registers the dynamic
 * properties that hold it. Update reads the site settings from the project and queues an
 * InsolationBalanceComputation, which runs Compute in the background. Compute evaluates 40 day
 * intervals for each enabled point against the occluding geometry of the group's area. When the
 * computation finishes, UpdateCompleted writes each point's summed insolation length and the
 * group's per-day merged total, then clears NeedsUpdate, which Clear sets. DefaultValuesProvider
 * turns the stored group value into a summary item, and Activator rebuilds instances from the
 * serialized Material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using static LorsaRa.Common.Qualities.SI.Base;
using static LorsaRa.Common.Qualities.SI.Derived;
using static LorsaRa.Common.Qualities.Units;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Geolocation;
using BuildingDesign.Insolation.EvaluatedPoints.ObservedValues;
using BuildingDesign.Project;
using BuildingDesign.Report;
using BuildingDesign.Mimetra.EvaluatedPointsGroups;
using BuildingDesignInitialization=BuildingDesign.BuildingDesignInitialization;
using Metadata=LorsaRa.Common.Metadata;
using InsolationHelper=BuildingDesign.Insolation.Helper;
using ReportHelper=BuildingDesign.Report.Helper;
using Item=BuildingDesign.Computations.Summary.Item;

namespace BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues
{
  /// <summary>
  /// Инсоляционный баланс
  /// </summary>
  public class InsolationBalance : NotifyPropertyChange, IEvaluatedPointValue, IEvaluatedPointValueAsync, IHaveAvailableProperties, ISerializable
  {
    /// <summary>
    /// Инсоляционный баланс
    /// </summary>
    public static readonly DynamicProperty InsolationBalanceProperty;

    /// <summary>
    /// Нужный инсоляционный баланс
    /// </summary>
    public static readonly DynamicProperty DesiredInsolationBalanceProperty;

    /// <summary>
    /// Инсоляция в процентах
    /// </summary>
    public static readonly DynamicProperty InsolationBalancePercentageProperty;

    /// <summary>
    /// Инсоляционный баланс минимальное значение
    /// </summary>
    public static readonly DynamicProperty InsolationBalanceMinProperty;

    /// <summary>
    /// Инсоляционный баланс значение середина
    /// </summary>
    public static readonly DynamicProperty InsolationBalanceMidProperty;

    /// <summary>
    /// Инсоляционный баланс максимальное значение
    /// </summary>
    public static readonly DynamicProperty InsolationBalanceMaxProperty;

    #region Свойства элементов сводки значений

    /// <summary>
    /// Инсоляционный баланс при сводке значений
    /// </summary>
    public static DynamicProperty SumaryItemInsolationBalanceItemProperty = DynamicProperty.Register<object>(
      "InsolationBalanceItem",
      typeof(Item),
      null,
      true);
    #endregion Свойства элементов сводки значений

    /// <summary>
    /// Inits the <see cref="InsolationBalance"/> class.
    /// </summary>
    static InsolationBalance()
    {
      #region СВОЙСТВА ТОЧЕК ОЦЕНИВАЕМОЙ ГРУППЫ

      // The stored value is in seconds (Quality Second) but is shown in hours. The text converter
      // below sends doubles through InsolationHelper.FormatTime.
      InsolationBalanceProperty = DynamicProperty.Register(
        "InsolationBalance",
        0.0,
        true);

      Metadata.Name[InsolationBalanceProperty.Metadata] = Properties.Resources.InsolationBalance;
      Metadata.Group[InsolationBalanceProperty.Metadata] = BuildingDesign.Properties.Resources.Computation;
      Metadata.Quality[InsolationBalanceProperty.Metadata] = Second;
      Metadata.DisplayQuality[InsolationBalanceProperty.Metadata] = Hour;
      Metadata.NumberFormat[InsolationBalanceProperty.Metadata] = "F1";
      Metadata.IsReadOnly[InsolationBalanceProperty.Metadata] = true;
      LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[InsolationBalanceProperty.Metadata] = new DelegateConverter(
        v =>
        {
          // Only doubles are formatted as time. Any other value, including null, is returned
          // unchanged, so the converter never fails on unexpected input.
          if (v is double)
          {
            return InsolationHelper.FormatTime((double)v);
          }

          return v;
        });

      #endregion

      #region СВОЙСТВА ОЦЕНИВАЕМОЙ ГРУППЫ

      // The desired value is also stored in seconds but is edited and shown in minutes, with a
      // step change of 600. Its name and group come from ResourceValue keys rather than direct
      // resource strings.
      DesiredInsolationBalanceProperty = DynamicProperty.Register(
        "DesiredInsolationBalance",
        0.0,
        true);

      Metadata.Name.SetValue(
        DesiredInsolationBalanceProperty.Metadata, new ResourceValue<string>("DesiredValue"), null, null);
      Metadata.Group.SetValue(
        DesiredInsolationBalanceProperty.Metadata, new ResourceValue<string>("Computation"), null, null);
      Metadata.Quality.SetValue(
        DesiredInsolationBalanceProperty.Metadata, 
        Second, 
        null, 
        null);
      Metadata.DisplayQuality.SetValue(
        DesiredInsolationBalanceProperty.Metadata, 
        Minute, 
        null, 
        null);
      Metadata.StepChange.SetValue(
        DesiredInsolationBalanceProperty.Metadata, 
        600, 
        null, 
        null);

      // The percentage uses the Effectivity quality rather than a time quality. Like the result
      // properties, it is read-only in the UI.
      InsolationBalancePercentageProperty = DynamicProperty.Register(
        "InsolationBalancePercentage",
        0.0,
        true);

      Metadata.Name[InsolationBalancePercentageProperty.Metadata] = BuildingDesign.Insolation.Properties.Resources.Insolation;
      Metadata.Group[InsolationBalancePercentageProperty.Metadata] = BuildingDesign.Properties.Resources.Computation;
      Metadata.Quality[InsolationBalancePercentageProperty.Metadata] = Effectivity;
      Metadata.NumberFormat[InsolationBalancePercentageProperty.Metadata] = "F1";
      Metadata.IsReadOnly[InsolationBalancePercentageProperty.Metadata] = true;

      // Min, Mid and Max share the same seconds/hours metadata as the balance. GetMinValue,
      // GetMidValue and GetMaxValue read them back; nothing in this class writes them.
      InsolationBalanceMinProperty = DynamicProperty.Register(
        "InsolationBalanceMin",
        0.0,
        true);

      Metadata.Name.SetValue(
        InsolationBalanceMinProperty.Metadata, new ResourceValue<string>("MinValue"), null, null);
      Metadata.Group[InsolationBalanceMinProperty.Metadata] = BuildingDesign.Properties.Resources.Computation;
      Metadata.Quality[InsolationBalanceMinProperty.Metadata] = Second;
      Metadata.DisplayQuality[InsolationBalanceMinProperty.Metadata] = Hour;
      Metadata.IsReadOnly[InsolationBalanceMinProperty.Metadata] = true;
      Metadata.NumberFormat[InsolationBalanceMinProperty.Metadata] = "F1";

      InsolationBalanceMidProperty = DynamicProperty.Register(
        "InsolationBalanceMid",
        0.0,
        true);

      Metadata.Group[InsolationBalanceMidProperty.Metadata] = BuildingDesign.Properties.Resources.Computation;
      Metadata.Quality[InsolationBalanceMidProperty.Metadata] = Second;
      Metadata.DisplayQuality[InsolationBalanceMidProperty.Metadata] = Hour;
      Metadata.Name.SetValue(
        InsolationBalanceMidProperty.Metadata, new ResourceValue<string>("MedValue"), null, null);
      Metadata.IsReadOnly[InsolationBalanceMidProperty.Metadata] = true;
      Metadata.NumberFormat[InsolationBalanceMidProperty.Metadata] = "F1";

      InsolationBalanceMaxProperty = DynamicProperty.Register(
        "InsolationBalanceMax",
        0.0,
        true);

      Metadata.Group[InsolationBalanceMaxProperty.Metadata] = BuildingDesign.Properties.Resources.Computation;
      Metadata.Quality[InsolationBalanceMaxProperty.Metadata] = Second;
      Metadata.DisplayQuality[InsolationBalanceMaxProperty.Metadata] = Hour;
      Metadata.Name.SetValue(
        InsolationBalanceMaxProperty.Metadata, new ResourceValue<string>("MaxValue"), null, null);
      Metadata.IsReadOnly[InsolationBalanceMaxProperty.Metadata] = true;
      Metadata.NumberFormat[InsolationBalanceMaxProperty.Metadata] = "F1";

      #endregion СВОЙСТВА ОЦЕНИВАЕМОЙ ГРУППЫ

      #region СВОЙСТВА ПРИ СВОДКЕ ЗНАЧЕНИЙ

      // InsolationBalance.
      Metadata.Name[SumaryItemInsolationBalanceItemProperty.Metadata] = BuildingDesign.Mimetra.Properties.Resources.InsolationBalance;

      // Prepares report paragraph allocation for the summary item property that
      // DefaultValuesProvider.AddValues fills in.
      ReportHelper.InitParagraphAllocator(SumaryItemInsolationBalanceItemProperty.Property);

      #endregion СВОЙСТВА ПРИ СВОДКЕ ЗНАЧЕНИЙ
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InsolationBalance"/> class.
    /// </summary>
    /// <param name="material">The material.</param>
    protected InsolationBalance(EvaluatedPointValueMaterial material)
    {
      // The constructor is protected, so instances come from CreateInitialized or
      // Activator.CreateObject. A null material is rejected here, and that includes a missing
      // "Material" during deserialization.
      ValidationHelper.ValidateNonNullArgument(material, "material");

      _material = material;

      // Subscribes to the material's changes under the name "Material". DoClone repeats this for
      // the clone's own copy.
      RegisterSubChanged(true, Material, "Material");
    }

    /// <summary>
    /// Создает и возвращает новый инициализированный экземпляр.
    /// </summary>
    public static InsolationBalance CreateInitialized()
    {
      // A new material is created with both view flags for evaluation points and their values
      // switched on before it is wrapped.
      EvaluatedPointValueMaterial material = new EvaluatedPointValueMaterial();
      BuildingDesign.Helper.SetViewEvaluationPointsValues(material, true);
      BuildingDesign.Helper.SetViewEvaluationPoints(material, true);

      return new InsolationBalance(material);
    }

    #region IEvaluatedPointValue

    /// <summary>
    /// Gets the name.
    /// </summary>
    public string Name
    {
      // Name is a display string taken from resources. Id is the fixed key "InsolationBalance".
      get { return Properties.Resources.InsolationBalance; }
    }

    /// <summary>
    /// Свойство с результатом
    /// </summary>
    public DynamicProperty Property
    {
      get { return InsolationBalanceProperty; }
    }

    /// <summary>
    /// Gets the id.
    /// </summary>
    public string Id
    {
      get { return "InsolationBalance"; }
    }

    /// <summary>
    /// Clear sets this flag to true. ProcessComputationResult sets it back to false only after
    /// results have been written, so a cancelled or empty run leaves it true.
    /// </summary>
    private bool _needsUpdate;

    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="InsolationBalance"/> needs update.
    /// </summary>
    public bool NeedsUpdate
    {
      get { return _needsUpdate; }
      set { SetValue("NeedsUpdate", _needsUpdate != value, value, ref _needsUpdate); }
    }

    private EvaluatedPointValueMaterial _material;

    /// <summary>
    /// Gets the material.
    /// </summary>
    public EvaluatedPointValueMaterial Material
    {
      get { return _material; }
    }

    /// <summary>
    /// Gets the copy of dynamic property value - report properties.
    /// </summary>
    /// <value>The copy of dynamic property value - report properties.</value>
    public IEnumerable<IProperty> ReportProperties
    {
      // Both ReportProperties and AvailableProperties are empty sequences. Summary output goes
      // through ValuesProvider instead.
      get { yield break; }
    }

    /// <summary>
    /// Gets the available properties.
    /// </summary>
    /// <value>The available properties.</value>
    public IEnumerable<IProperty> AvailableProperties
    {
      get { yield break; }
    }

    /// <summary>
    /// Gets the values provider.
    /// </summary>
    public IValuesProvider ValuesProvider
    {
      get { return DefaultValuesProvider.Instance; }
    }

    /// <summary>
    /// Computes a result
    /// </summary>
    public ComputationResult Compute(Computation computation)
    {
      // Precondition: the computation must be an InsolationBalanceComputation. Any other type
      // gives null here and fails on the next line. Update guarantees this, because the
      // computation it creates calls back with itself.
      InsolationBalanceComputation insolationComp = computation as InsolationBalanceComputation;
      IEvaluatedPointsGroup group = insolationComp.EvaluatedPointsGroup;

      // Disabled points are dropped here. Their index positions in the result arrays follow this
      // filtered array, not the group's full point list.
      EvaluatedPoint[] points =
        group.EvaluatedPoints
          .Where(p => p.IsEnabled)
          .ToArray();

      // если группа не принадлежит области, то никакие вычисления не производятся
      ISceneNode<Vector3> starting = group.Area();
      // With no owning area there is no geometry to test. The result reports failure with a null
      // payload, and UpdateCompleted then writes nothing.
      if (starting.IsNull())
      {
        return new ComputationResult(false, null);
      }

      // Для новой 3D-сетки при размещении в помещении значение не вычисляем
      if ((!group.Room().IsNull()) && (group is GridNodeFactory))
      {
        // A GridNodeFactory group placed in a room reports success but carries a null payload.
        // UpdateCompleted therefore leaves the point and group values as they were.
        return new ComputationResult(true, null);
      }

      GPSCoordinates gpsCoordinates = insolationComp.GPSCoordinates;
      double angleToNorth = insolationComp.AngleToNorth;
      double minimalSunHeightAngle = insolationComp.MinimalSunHeightAngle;

      // This list stays empty in Compute. It is only carried through the result tuple to
      // ProcessComputationResult.
      List<List<double>> intersectionDistances = new List<List<double>>();

      List<InsolationInterval> insolationIntervalData = new List<InsolationInterval>();
      Radiosity.IntersectionsContext context = new Radiosity.IntersectionsContext(1);

      // Получение областей пересечений
      BoundingVolumeHierarchy<IIntersectable<Vector3>> bvhSolids = InsolationBase.GetOcclusionIntersectables(starting);
      // Occluders and openings are both gathered from the area node into bounding volume
      // hierarchies. They are built once and reused for every point and every day.
      BoundingVolumeHierarchy<IIntersectable<Vector3>> openings = InsolationBase.GetOpeningIntersectables(starting);
      List<IIntersectable<Vector3>> porches = new List<IIntersectable<Vector3>>();

      double[] times = InsolationHelper.TimeValues;

      // The horizontal limit angle defaults to 0. Room insolation groups use a fixed 25 degrees
      // converted to radians (about 0.436). Other groups take their own
      // HorizontalAngleLimitProperty value as stored, and OnObservedValueChanged seeds that value
      // to 0.0.
      double horLimitAngle = 0;
      if (group is RoomInsolationGroup)
      {
        horLimitAngle = AngleHelper.DegreeToRadian(25);
      }
      else
      {
        if (group.DP.Contains(Helper.HorizontalAngleLimitProperty))
        {
          horLimitAngle = group.Value<double>(Helper.HorizontalAngleLimitProperty);
        }
      }

      // Вычисляем нормали для точек
      GridNodeOnSurfaceFactory factory = group as GridNodeOnSurfaceFactory;
      {
        // factory is null whenever the group is not a GridNodeOnSurfaceFactory, and it is passed
        // on unchanged in that case.
        InsolationHelper.SetWallNormalToPoints(factory, points);
      }

      // Вычисление инсоляции для каждой точки
      for (int i = 0; i < points.Length; i++)
      {
        EvaluatedPoint point = points[i];

        // The first loop makes 19 calls, for day values 10 through 28 with the following argument
        // 2. The second loop makes 21 calls, for days 1 through 21 with argument 3. That gives
        // exactly 40 intervals per point, appended in point order. SetPointsValues and
        // SetGroupInsolationBalance both assume that stride of 40, so changing either range breaks
        // their indexing.
        for (int day = 10; day <= 28; day++)
        {
          InsolationInterval insolationData = new InsolationInterval();

          // Each call fills a fresh InsolationInterval for one point and one day. The null
          // argument is passed in place of a porch list.
          Insolation.ComputePoint(point, times, gpsCoordinates, angleToNorth, horLimitAngle,
            minimalSunHeightAngle, day, 2, bvhSolids, openings, null, insolationData);

          insolationIntervalData.Add(insolationData);
        }

        for (int day = 1; day <= 21; day++)
        {
          InsolationInterval insolationData = new InsolationInterval();

          Insolation.ComputePoint(point, times, gpsCoordinates, angleToNorth, horLimitAngle,
            minimalSunHeightAngle, day, 3, bvhSolids, openings, null, insolationData);

          insolationIntervalData.Add(insolationData);
        }

        // Отчет о ходе выполнения
        insolationComp.ReportProgress((double)i / points.Length, BuildingDesign.Insolation.Properties.Resources.Insolation);
      }

      // UpdateCompleted unpacks this exact tuple type. Changing its shape makes the cast there
      // yield null, and the results are then silently skipped.
      return new ComputationResult(true, new Tuple<
        IEvaluatedPointsGroup, EvaluatedPoint[], InsolationInterval[], List<List<double>>>(
        group, points, insolationIntervalData.ToArray(), intersectionDistances));
    }

    /// <summary>
    /// Updates the specified group.
    /// </summary>
    public IComputation[] Update(IEvaluatedPointsGroup group, LightCalculator calculator)
    {
      // GPS coordinates, angle to north and minimal sun height are read from the project now. They
      // are frozen into the computation, so later project edits do not affect a run that is
      // already queued.
      Project.Project project = calculator.Project;

      GPSCoordinates gpsCoordinates = project.Value<GPSCoordinates>(InsolationHelper.GPSCoordinatesProperty);

      double angleToNorth = project.Value<double>(InsolationHelper.AngleToNorthProperty);

      double minimalSunHeightAngle = project.Value<double>(InsolationHelper.MinimalSunHeightAngleProperty);

      // Создаем вычислительный процесс
      InsolationBalanceComputation insolationComp = new InsolationBalanceComputation(
        this, group, gpsCoordinates, angleToNorth, minimalSunHeightAngle);
      // Subscribing before returning makes sure the results are written back through
      // UpdateCompleted when the scheduler finishes the run.
      insolationComp.ComputationCompleted += UpdateCompleted;

      // Создадим группу с инсоляцией в квартире.
      ISceneNode<Vector3> apartment = group.Apartment();

      // When the group lies inside an apartment, an ApartmentInsolationGroup child is found or
      // created, and its InsolationArea value is updated as well.
      if (apartment != null)
      {
        ApartmentInsolationGroup apartmentInsolationGroup =
        apartment.Children.OfType<ApartmentInsolationGroup>().FirstOrDefault();
        if (apartmentInsolationGroup == null)
        {
          apartmentInsolationGroup = ApartmentInsolationGroup.CreateInitialized(group.Layer);
          apartment.Children.Add(apartmentInsolationGroup);
        }

        ((apartmentInsolationGroup.ObservedValue as InsolationArea)).
          Update(apartmentInsolationGroup, calculator);
      }

      // Only this group's balance computation is returned to the caller.
      return new IComputation[] { insolationComp };
    }

    /// <summary>
    /// Возвращает признак того, что по указанной группе было произведено вычисление.
    /// </summary>
    public bool IsComputed(IEvaluatedPointsGroup group)
    {
      // A group counts as computed if any enabled child has the result property set. Disabled
      // children are ignored.
      return group.Children.Any(
        ch => ch.IsEnabled && ch.DP.Contains(Property));
    }

    /// <summary>
    /// Clears the specified group before computation.
    /// </summary>
    public void Clear(IEvaluatedPointsGroup group, bool clearDesiredValue)
    {
      // Marks the value as stale before clearing. Only a completed computation resets this flag.
      NeedsUpdate = true;

      DynamicProperty property = Property;

      // Значения свойств групп
      group.ClearValue(property);

      // Значения свойств вложенных групп
      foreach (ISceneNode<Vector3> ch in group.Children)
      {
        // Only direct children are cleared; deeper descendants keep their values.
        ch.ClearValue(property);
      }

      if (clearDesiredValue)
      {
        // The desired value is cleared only when requested, so a normal recompute keeps the user's
        // target.
        group.DP.ClearValueFast(DesiredInsolationBalanceProperty);
      }
    }

    /// <summary>
    /// Возвращает максимальное полученное вычислением значение
    /// </summary>
    public double GetMaxValue(IEvaluatedPointsGroup group)
    {
      if (group != null)
      {
        // These getters return 0 for a null group instead of throwing.
        return group.Value<double>(InsolationBalanceMaxProperty);
      }
      return 0;
    }

    /// <summary>
    /// Возвращает значение середины полученное усреднением
    /// </summary>
    public double GetMidValue(IEvaluatedPointsGroup group)
    {
      if (group != null)
      {
        return group.Value<double>(InsolationBalanceMidProperty);
      }
      return 0;
    }

    /// <summary>
    /// Возвращает минимальное полученное вычислением значение
    /// </summary>
    public double GetMinValue(IEvaluatedPointsGroup group)
    {
      if (group != null)
      {
        return group.Value<double>(InsolationBalanceMinProperty);
      }
      return 0;
    }

    /// <summary>
    /// Возвращает минимальное желаемое значение
    /// </summary>
    public double GetDesiredMinimalValue(IEvaluatedPointsGroup group)
    {
      // The desired minimum is fixed at 0, and the surroundings value is NaN; neither depends on
      // the group.
      return 0;
    }

    /// <summary>
    /// Возвращает желаемое значение значение окружающей группы
    /// </summary>
    public double GetSurroundingsDesiredValue(IEvaluatedPointsGroup group)
    {
      return double.NaN;
    }

    /// <summary>
    /// Вызывается при изменении наблюдаемого значения.
    /// </summary>
    public void OnObservedValueChanged(IEvaluatedPointsGroup group)
    {
      // Defaults are written only when they are missing, so values the user has already set
      // survive. The desired default is 60*60*60 = 216000 seconds, which is 60 hours.
      if (!group.DP.Contains(DesiredInsolationBalanceProperty))
      {
        group.DP.SetValueFast(DesiredInsolationBalanceProperty, 60.0 * 60 * 60);
      }

      if (!group.DP.Contains(Helper.HorizontalAngleLimitProperty))
      {
        group.DP.SetValueFast(Helper.HorizontalAngleLimitProperty, 0.0);
      }
    }

    /// <summary>
    /// Combines the playback registrator and values of properties to xml structure
    /// in order to be playback registrator be able restore from stored structure completely
    /// </summary>
    public void Serialize(ISerializationData data)
    {
      // Only the material is serialized. Activator.CreateObject reads it back under the same
      // "Material" key.
      data.Add(Material, "Material", SerializationType.Observable);
    }

    /// <summary>
    /// Gets the desired value.
    /// </summary>
    public double GetDesiredValue(IEvaluatedPointsGroup group)
    {
      double inBalance = group.Value<double>(DesiredInsolationBalanceProperty);
      // A stored value of 0 is treated as unset and falls back to 216000 seconds (60 hours). The
      // same rule is used in DefaultValuesProvider.AddValues.
      if (inBalance == 0)
      {
        inBalance = 60 * 60 * 60;
      }

      return inBalance;
    }

    #endregion IEvaluatedPointValue

    /// <summary>
    /// Вызывается по завершении вычисления.
    /// </summary>
    protected void UpdateCompleted(object sender, ComputationCompletedEventArgs eventArgs)
    {
      // The result is null when Compute returned no payload, for example when there was no area or
      // for a room grid. A cancelled run is skipped as well.
      Tuple<IEvaluatedPointsGroup, EvaluatedPoint[], InsolationInterval[], List<List<double>>> result =
        eventArgs.Result as Tuple<IEvaluatedPointsGroup, EvaluatedPoint[], InsolationInterval[], List<List<double>>>;

      if (!eventArgs.Canceled && result != null)
      {
        ProcessComputationResult(result.Item1, result.Item2, result.Item3, result.Item4);
      }
    }

    /// <summary>
    /// Updates the specified group by the radiosity.
    /// </summary>
    protected IComputation Update(IEvaluatedPointsGroup group, Radiosity radiosity)
    {
      // Always returns null, so no radiosity-based computation is produced.
      return null;
    }

    /// <summary>
    /// Создает копию объекта.
    /// </summary>
    protected override object DoClone(object context)
    {
      InsolationBalance clone = base.DoClone(context) as InsolationBalance;
      // The material is cloned and then re-registered on the clone. Change notifications from the
      // clone's material therefore reach the clone rather than the source object.
      clone._material = LorsaRa.Common.Helper.CloneOrDefault<EvaluatedPointValueMaterial>(_material, null);
      clone.RegisterSubChanged(true, clone._material, "Material");

      return clone;
    }

    /// <summary>
    /// Записывает результаты вычисления в точки и группу.
    /// </summary>
    private void ProcessComputationResult(IEvaluatedPointsGroup group, EvaluatedPoint[] points,
      InsolationInterval[] values, List<List<double>> intersectionDistances)
    {
      DynamicProperty property = Property;

      // Point values are written first, then the group total. Both read the same 40-per-point
      // array.
      SetPointsValues(points, values, property);
      SetGroupInsolationBalance(group, points, values);

      NeedsUpdate = false;
    }

    /// <summary>
    /// Вычисляет инсоляционный баланс группы по объединенным интервалам точек за каждый день.
    /// </summary>
    private static void SetGroupInsolationBalance(IEvaluatedPointsGroup group, EvaluatedPoint[] points,
      InsolationInterval[] values)
    {
      // For each of the 40 day slots, the intervals of all points for that slot are merged into
      // one InsolationInterval, and its InsolationLength is added to the total. The group value is
      // therefore built from per-day merged intervals, not by summing the point values. For
      // example, day slot 5 of point 2 is values[2*40+5] = values[85].
      double balance = 0;

      for (int day = 0; day < 40; day++)
      {
        InsolationInterval dayInterval = new InsolationInterval();
        for (int i = 0; i < points.Length; i++)
        {
          dayInterval.Merge(values[i * 40 + day]);
        }

        balance += dayInterval.InsolationLength;
      }

      group.DP.SetValueFast(InsolationBalanceProperty, balance);
    }

    /// <summary>
    /// Записывает в каждую точку суммарную продолжительность инсоляции.
    /// </summary>
    private static void SetPointsValues(EvaluatedPoint[] points, InsolationInterval[] values, DynamicProperty property)
    {
      // index runs sequentially through the array. Point 0 reads values[0..39] and point 1 reads
      // values[40..79], matching the append order in Compute.
      int index = 0;

      for (int i = 0; i < points.Length; i++)
      {
        double length = 0;
        for (int day = 0; day < 40; day++)
        {
          length += values[index++].InsolationLength;
        }

        // Each point stores the plain sum of its 40 interval lengths, written under the result
        // property, which is InsolationBalanceProperty.
        points[i].SetValueFast(property, length);
      }
    }

    /// <summary>
    /// Runs InsolationBalance.Compute on the background scheduler, with the main-thread scheduler
    /// passed as the second scheduler. It also carries the site settings captured by Update.
    /// </summary>
    private class InsolationBalanceComputation : Computation, IComparable
    {
      private InsolationBalance _insolation;

      /// <summary>
      /// A WPF DispatcherTimer ticks on the dispatcher of the thread that created it. Constructing
      /// this object on the main thread therefore keeps progress reports on that thread.
      /// </summary>
      private System.Windows.Threading.DispatcherTimer _progressTimer;

      public InsolationBalanceComputation(InsolationBalance insolation, IEvaluatedPointsGroup group,
        GPSCoordinates gpsCoordinates, double angleToNorth, double minimalSunHeightAngle) :

        base(BuildingDesignInitialization.Instance.BackgroundTaskScheduler,
        BuildingDesignInitialization.Instance.MainThreadTaskScheduler)
      {
        ValidationHelper.ValidateNonNullArgument(insolation, "insolation");
        ValidationHelper.ValidateNonNullArgument(group, "group");

        _insolation = insolation;
        EvaluatedPointsGroup = group;
        State.StateMessage = Properties.Resources.InsolationBalance;
        _progressTimer = new System.Windows.Threading.DispatcherTimer();
        _progressTimer.Tick += OnProgressTimerTick;
        // Re-reports the current progress every 100 milliseconds while Compute is running.
        _progressTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
        // The scheduler invokes RunFunction, which wraps the outer Compute with the timer start
        // and stop.
        RunFunction = Compute;

        GPSCoordinates = gpsCoordinates;
        AngleToNorth = angleToNorth;
        MinimalSunHeightAngle = minimalSunHeightAngle;
      }

      public GPSCoordinates GPSCoordinates { get; }

      public IEvaluatedPointsGroup EvaluatedPointsGroup { get; }

      public double AngleToNorth { get; }

      public double MinimalSunHeightAngle { get; }

      #region IComparable

      /// <summary>
      /// Compares the current instance with another object of the same type and returns an integer that indicates
      /// whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.
      /// </summary>
      /// <param name="obj">An object to compare with this instance.</param>
      /// <returns>A value that indicates the relative order of the objects being compared.</returns>
      public int CompareTo(object obj)
      {
        // Ranks after any RadiosityComputation under ascending ordering and equal to everything
        // else.
        if (obj is RadiosityComputation)
        {
          return 1;
        }

        return 0;
      }

      #endregion

      /// <summary>
      /// use Dispose for cleanup code
      /// </summary>
      public override void Dispose()
      {
        base.Dispose();

        // Stopping the timer here also covers the case where Compute threw and the timer was never
        // stopped.
        _progressTimer.Stop();
        _progressTimer.Tick -= OnProgressTimerTick;
      }

      private ComputationResult Compute(object parameter)
      {
        // If _insolation.Compute throws, the following Stop is skipped; only Dispose stops the
        // timer then.
        _progressTimer.Start();

        ComputationResult result = _insolation.Compute(this);

        _progressTimer.Stop();

        return result;
      }

      #region Реализация отчета о прогрессе

      private void OnProgressTimerTick(object sender, EventArgs e)
      {
        // Re-sends the stored progress and message. The values themselves are set by the
        // ReportProgress calls made inside Compute.
        ReportProgress(State.Progress, State.StateMessage);
      }

      #endregion Реализация отчета о прогрессе
    }

    /// <summary>
    /// Default values provider
    /// </summary>
    public class DefaultValuesProvider : IValuesProvider
    {
      /// <summary>
      /// Default instance
      /// </summary>
      public static readonly DefaultValuesProvider Instance = new DefaultValuesProvider();

      /// <summary>
      /// Adds the result to summary item.
      /// </summary>
      public void AddValues(Item item, IList<IProperty> properties, IEvaluatedPointsGroup group)
      {
        // Nothing is added to the item unless the group's observed value reports it as computed.
        // The property itself is still registered at the end in every case.
        if ((group.ObservedValue.IsComputed(group)))
        {
          if (group is RoomInsolationGroup)
          {
            double value = group.Value<double>(InsolationBalanceProperty);
            double limit = group.Value<double>(DesiredInsolationBalanceProperty);
            // A zero limit falls back to 216000 seconds. For example, a value of 234000 seconds
            // (65 hours) against that limit gives fit = true.
            if (limit == 0)
            {
              limit = 60*60*60;
            }

            bool fit = value >= limit;
            item.SetValue(
              SumaryItemInsolationBalanceItemProperty,
              new ItemValueWithLimit(InsolationHelper.FormatTime(value), InsolationHelper.FormatTime(limit), null, fit));
          }
          else
          {
            // Groups other than room insolation groups show the value alone, with no limit and
            // with the flag always true.
            double value = group.Value<double>(InsolationBalanceProperty);
            item.SetValue(
              SumaryItemInsolationBalanceItemProperty,
              new ItemValue(InsolationHelper.FormatTime(value), null, true));
          }
        }

        // SumaryItemInsolationBalanceItemProperty
        LorsaRa.Common.Collections.Helper.AddNotContained(
          properties,
          SumaryItemInsolationBalanceItemProperty.Property);
      }
    }

    /// <summary>
    /// Activator for this class
    /// </summary>
    public class Activator : IObjectActivator
    {
      /// <summary>
      /// Возвращаемый признак должен быть true, если можно заполнить свойства содержимым элемента данных.
      /// </summary>
      public bool CanFillProperties
      {
        // Returning false means everything is built in CreateObject. FillProperties is then not
        // expected to be called, and it throws if it is.
        get { return false; }
      }

      /// <summary>
      /// Создает и возвращает новый экземпляр.
      /// </summary>
      public object CreateObject(IDeserializationData data)
      {
        // A missing "Material" yields null, which the constructor rejects.
        return new InsolationBalance(data.GetPropertyValue(
          "Material", (EvaluatedPointValueMaterial)null));

      }

      /// <summary>
      /// Fills the specified item.
      /// </summary>
      /// <exception cref="System.NotSupportedException"></exception>
      public void FillProperties(IDeserializationData data, object item)
      {
        throw new NotSupportedException();
      }
    }
  }
}
