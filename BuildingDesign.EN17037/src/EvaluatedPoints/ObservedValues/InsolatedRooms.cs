/*
 * Defines an observed value that runs no computation of its own. It waits for a light calculation
 * to finish, then counts, per apartment, how many rooms have an insolation result reaching the
 * room limit. Update hooks OnComputationCompleted onto the calculator's completion event. The
 * handler detaches itself, walks the project scene and writes the count onto each apartment's
 * InsolatedRooms group, so Update must run again before the next calculation to refresh it.
 * InsolationAreaValuesProvider turns a stored count into a summary entry that passes with at least
 * one insolated room.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Materials;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.Geometry;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.EN17037.EvaluatedPoints.ObservedValues
{
  public class InsolatedRooms : EvaluatedPointValue
  {
    /// <summary>
    /// Per-group count of insolated rooms. IsComputed tests whether it is set, and Clear removes
    /// it.
    /// </summary>
    public static readonly DynamicProperty NumberOfInsolatedRoomsProperty;
    /// <summary>
    /// Summary column, labelled with the same resource name as the count.
    /// </summary>
    public static DynamicProperty SumaryItemInsolatedRoomsItemProperty;

    static InsolatedRooms()
    {
      SumaryItemInsolatedRoomsItemProperty = DynamicProperty.Register<ItemValueWithLimit>("SumaryItemInsolatedRoomsItem", typeof(Item), null, true);

      ResourceValue<string> NumberOfSunLightAreaRoomsName = new ResourceValue<string>("NumberOfInsolatedRooms");
      NumberOfInsolatedRoomsProperty = DynamicProperty.Register("NumberOfInsolatedRooms", 0);
      Metadata.Group[NumberOfInsolatedRoomsProperty.Metadata] = global::BuildingDesign.Properties.Resources.Computation;
      Metadata.Name.SetValue(NumberOfInsolatedRoomsProperty.Metadata, NumberOfSunLightAreaRoomsName);
      Metadata.IsReadOnly[NumberOfInsolatedRoomsProperty.Metadata] = true;
      Metadata.Name.SetValue(SumaryItemInsolatedRoomsItemProperty.Metadata, NumberOfSunLightAreaRoomsName);
      Metadata.NumberFormat[SumaryItemInsolatedRoomsItemProperty.Metadata] = "F1";
      global::BuildingDesign.Report.Helper.InitParagraphAllocator(SumaryItemInsolatedRoomsItemProperty.Property);
    }

    /// <summary>
    /// Instances come from CreateInitialized, which attaches the summary provider, or from the
    /// activator.
    /// </summary>
    protected InsolatedRooms() : base("InsolationArea") { }

    public override string Name => Properties.Resources.InsolatedRooms;
    public override double[] DefaultIsoValues => new double[] { };
    public override DynamicProperty Property => InsolatedRooms.NumberOfInsolatedRoomsProperty;

    public static InsolatedRooms CreateInitialized()
    {
      var result = new InsolatedRooms();
      result.ValuesProvider = new InsolationAreaValuesProvider();

      return result;
    }

    /// <summary>
    /// The count is produced in OnComputationCompleted, so this only reports success.
    /// </summary>
    public override ComputationResult Compute(Computation computation) => new ComputationResult(true, null);

    public override IComputation[] Update(IEvaluatedPointsGroup group, LightCalculator calculator)
    {
      // Removing before adding keeps at most one subscription from this instance, however often
      // Update runs. Null is returned because this value needs no computation of its own.
      calculator.ComuptationCompleted -= OnComputationCompleted;
      calculator.ComuptationCompleted += OnComputationCompleted;
      return null;
    }

    public override IComputation CreateComputation(IEvaluatedPointsGroup group, Radiosity radiosity) => null;

    public override bool IsComputed(IEvaluatedPointsGroup group) => ((IHaveDynamicProperties)group).DP.Contains(InsolatedRooms.NumberOfInsolatedRoomsProperty);

    public override void Clear(IEvaluatedPointsGroup group, bool clearDesiredValue)
    {
      base.Clear(group, clearDesiredValue);
      ((IHaveDynamicProperties)group).DP.ClearValue(InsolatedRooms.NumberOfInsolatedRoomsProperty);
    }

    /// <summary>
    /// Accepts iso, daylight and insolation calculation types; any other type is rejected.
    /// </summary>
    public override bool IsCompatible(Radiosity.ComputationTypeEnum computationType)
    {
      switch (computationType)
      {
        case Radiosity.ComputationTypeEnum.Iso:
        case Radiosity.ComputationTypeEnum.Daylight:
        case Radiosity.ComputationTypeEnum.Insolation: return true;
        default: return false;
      }
    }

    /// <summary>
    /// There is no desired value. Min, mid and max all map to the single count below.
    /// </summary>
    protected override DynamicProperty DesiredValueProperty => null;
    protected override DynamicProperty DesiredSurroundingsValueProperty => null;
    protected override DynamicProperty MinValueProperty => NumberOfInsolatedRoomsProperty;
    protected override DynamicProperty MidValueProperty => NumberOfInsolatedRoomsProperty;
    protected override DynamicProperty MaxValueProperty => NumberOfInsolatedRoomsProperty;
    protected override EvaluatedPointValueMaterial CreateDefaultMaterial() => new EvaluatedPointValueMaterial();

    /// <summary>
    /// The handler detaches first, so it runs once per Update call. Only the first InsolatedRooms
    /// group in each apartment receives the count, and apartments without one are skipped. Example:
    /// three rooms whose insolation lengths are at, above and below the limit give 2.
    /// </summary>
    private void OnComputationCompleted(object sender, EventArgs e)
    {
      (sender as LightCalculator).ComuptationCompleted -= OnComputationCompleted;
      var apartmentNodes = ((sender as LightCalculator).Project).Scene().FindSemanticPath("Apartment", false);
      foreach (var apartmentNode in apartmentNodes)
      {
        var group = apartmentNode.FindSemanticPath("EvaluatedPointsGroup", false).OfType<IEvaluatedPointsGroup>().FirstOrDefault(g => g.ObservedValue is InsolatedRooms);
        if (!group.IsNull())
        {
          var rooms = apartmentNode.FindSemanticPath("Room", false);
          var insolatedRoomsCount = 0;
          foreach (var room in rooms)
          {
            var groups = room.FindSemanticPath("EvaluatedPointsGroup", false).OfType<IEvaluatedPointsGroup>();
            ProcessInsolationGroups(ref insolatedRoomsCount, groups);
          }
          ((IHaveDynamicProperties)group).DP.SetValueFast(NumberOfInsolatedRoomsProperty, insolatedRoomsCount);
        }
      }
    }

    /// <summary>
    /// Only the first group observing Insolation in the room is checked, so a room adds at most 1.
    /// A room without such a group, or without an interval value, adds nothing. The length must be
    /// at least Helper.RoomInsolationLimit.
    /// </summary>
    private static void ProcessInsolationGroups(ref int insolatedArea, IEnumerable<IEvaluatedPointsGroup> groups)
    {
      var insolationGroup = groups.FirstOrDefault(g => g.ObservedValue is Insolation);
      if (insolationGroup != null)
      {
        var insolationInterval = insolationGroup.Value<BuildingDesign.Insolation.EvaluatedPoints.ObservedValues.InsolationInterval>(BuildingDesign.Insolation.EvaluatedPoints.ObservedValues.InsolationBase.InsolationProperty);
        if (insolationInterval != null)
        {
          if (insolationInterval.InsolationLength >= BuildingDesign.Insolation.Helper.RoomInsolationLimit)
            insolatedArea += 1;
        }
      }
    }

    public new class Activator : EvaluatedPointValue.Activator
    {
      public override object CreateObject(IDeserializationData data) => new InsolatedRooms();

      public override void FillProperties(IDeserializationData data, object item)
      {
        base.FillProperties(data, item);

        var instance = item as InsolatedRooms;
        // Older data may lack a values provider, so one is attached when missing. Newer data is
        // left as read.
        if (data.Reader.Version < 25)
        {
          if (instance.ValuesProvider == null)
            instance.ValuesProvider = new InsolationAreaValuesProvider();
        }
      }
    }

    public class InsolationAreaValuesProvider : IValuesProvider, ISerializable
    {
      public void AddValues(Item item, IList<IProperty> properties, IEvaluatedPointsGroup group)
      {
        // The entry is set only when a count exists, with a limit of 1 and a >= test, so 0 fails
        // and 1 or more passes. The column is listed even when no value is set.
        if (group.ObservedValue.IsComputed(group))
        {
          var value = group.Value<int>(InsolatedRooms.NumberOfInsolatedRoomsProperty);
          var metaData = InsolatedRooms.NumberOfInsolatedRoomsProperty.Metadata;
          var itemValueWithLimit = ItemValueWithLimit.Create(value, 1, null, metaData, metaData, group, (a, b) => a >= b);

          item.SetValue(SumaryItemInsolatedRoomsItemProperty, itemValueWithLimit);
        }
        properties.AddNotContained(SumaryItemInsolatedRoomsItemProperty.Property);
      }

      /// <summary>
      /// There is no state to write; the nested activator creates a fresh provider.
      /// </summary>
      public void Serialize(ISerializationData data)
      {
      }

      public class Activator : IObjectActivator
      {
        public bool CanFillProperties => false;

        public object CreateObject(IDeserializationData data) => new InsolationAreaValuesProvider();

        public void FillProperties(IDeserializationData data, object item) { }
      }
    }
  }
}
