/*
 * Generates evaluated points above a stairs node: one row per stair, each row holding Count points
 * spread over Width and lifted Height above the stair, placed through the stairs' own
 * transformation. The points are template clones added as children. A change of Width, Height or
 * Count, or of the stairs node other than its children collection, triggers regeneration. The
 * stairs dimensions are read afresh on each regeneration. Construction, cloning and
 * deserialization each subscribe to the stairs node and register the observed value for change
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.Factories;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.ModelFactories;
using BuildingDesign.Project;

namespace BuildingDesign.EvaluatedPointsGroups;

/// <summary>
/// Defines the evaluated points procedurally symmetric above stairs.
/// </summary>
public class StairsEvaluatedPointsGroup : SceneNodeFactory<Vector3>, IEvaluatedPointsGroup
{
   /// <summary>
   /// Property descriptors for the editor, built once in the static constructor with group, unit,
   /// validation and step metadata.
   /// </summary>
   public static IProperty WidthProperty;
   public static IProperty CountProperty;
   public static IProperty HeightProperty;

   private IEvaluatedPointValue _observedValue;
   private Double _width;
   private Double _height;
   private Int32 _count;

   /// <summary>
   /// The stairs node whose dimensions and transformation place every generated point.
   /// </summary>
   private ISceneNode<Vector3> _stairs;

   /// <summary>
   /// Width is in meters and must be greater than zero. Height has its own or-zero rule, so it may
   /// be 0. Count must be a positive integer. Steps are 0.1 for the lengths and 1 for Count.
   /// </summary>
   static StairsEvaluatedPointsGroup()
   {
      WidthProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<StairsEvaluatedPointsGroup>(nameof(Width), resource: new ResourceValue<String>(nameof(Width)));
      Metadata.Group[WidthProperty.Metadata] = Properties.Resources.Group_Design;
      Metadata.Quality[WidthProperty.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
      LorsaRa.Common.WPF.Metadata.ValidationRule[WidthProperty.Metadata] = global::BuildingDesign.Helper.GreaterThanZeroValidationRule;
      Metadata.StepChange[WidthProperty.Metadata] = .1;

      HeightProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<StairsEvaluatedPointsGroup>(nameof(Height), resource: new ResourceValue<String>(nameof(Height)));
      Metadata.Group[HeightProperty.Metadata] = Properties.Resources.Group_Design;
      Metadata.Quality[HeightProperty.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
      LorsaRa.Common.WPF.Metadata.ValidationRule[HeightProperty.Metadata] = global::BuildingDesign.Helper.GreaterThanOrZeroValidationRule;
      Metadata.StepChange[HeightProperty.Metadata] = .1;

      CountProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<StairsEvaluatedPointsGroup>(nameof(Count), resource: new ResourceValue<String>(nameof(Count)));
      Metadata.Group[CountProperty.Metadata] = Properties.Resources.Group_Design;
      Metadata.StepChange[CountProperty.Metadata] = 1;
      LorsaRa.Common.WPF.Metadata.ValidationRule[CountProperty.Metadata] = global::BuildingDesign.Helper.GreaterThanZeroIntValidationRule;
   }

   /// <summary>
   /// Used by the Activator below, which fills the fields in FillProperties.
   /// </summary>
   private StairsEvaluatedPointsGroup()
   {
   }

   /// <summary>
   /// Constructor.
   /// </summary>
   /// <param name="stairs"> The stairs node above which the evaluated points are generated. </param>
   /// <param name="observedValue"> The type of evaluation. </param>
   /// <param name="template"> The template evaluated point defining the style. </param>
   public StairsEvaluatedPointsGroup(ISceneNode<Vector3> stairs, IEvaluatedPointValue observedValue, EvaluatedPoint template)
   {
      ValidationHelper.ValidateNonNullArgument(stairs, nameof(stairs));
      ValidationHelper.ValidateNonNullArgument(template, nameof(template));
      ValidationHelper.ValidateNonNullArgument(observedValue, nameof(observedValue));

      _stairs = stairs;
      _stairs.PropertyChanged += OnStairsPropertyChanged;

      _observedValue = observedValue;
      RegisterSubChanged(true, _observedValue, nameof(ObservedValue));

      // By default each row has three points over three quarters of the stairs width, so 1.2 m
      // wide stairs give a Width of 0.9. Height stays 0.
      _count = 3;
      _width = _stairs.Value(StairsFactory.StairsWidthProperty) * .75;

      // Lets the observed value react to this group before the template is assigned.
      _observedValue.OnObservedValueChanged(this);
      global::BuildingDesign.Project.Helper.SetSemanticFast(this, "EvaluatedPointsGroup");

      Template = template;
   }

   /// <inheritdoc />
   public IEnumerable<EvaluatedPoint> EvaluatedPoints => Children.OfType<EvaluatedPoint>();

   /// <inheritdoc />
   public IEvaluatedPointValue ObservedValue
   {
      get => _observedValue;
      set
      {
         ValidationHelper.ValidateNonNullArgument(value, nameof(ObservedValue));
         // Null is rejected, and assigning the same instance again counts as no change.
         SetValue(nameof(ObservedValue), !ReferenceEquals(value, _observedValue), value, ref _observedValue);
      }
   }

   /// <inheritdoc />
   public IEnumerable<IProperty> ReportProperties => AvailableProperties.Concat(ObservedValue.ReportProperties.Select(p => LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(Helper.ObservedValueProperty, p)));

   /// <inheritdoc />
   public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(Helper.ObservedValueProperty, Helper.ObservedValueMaterialProperty, WidthProperty, HeightProperty, CountProperty);

   /// <summary>
   /// The width.
   /// </summary>
   public Double Width
   {
      get => _width;
      set => SetValue(nameof(Width), _width != value, value, ref _width);
   }

   /// <summary>
   /// The count.
   /// </summary>
   public Int32 Count
   {
      get => _count;
      set => SetValue(nameof(Count), _count != value, value, ref _count);
   }

   /// <summary>
   /// The height.
   /// </summary>
   public Double Height
   {
      get => _height;
      set => SetValue(nameof(Height), _height != value, value, ref _height);
   }

   /// <inheritdoc />
   public override void Serialize(ISerializationData data)
   {
      base.Serialize(data);
      // The stairs node is written as a child named Stairs, which FillProperties reads back.
      data.Add(_stairs, "Stairs", SerializationType.Child);
      data.Add(ObservedValue, nameof(ObservedValue), SerializationType.Child);
      data.AddValueType(Width, nameof(Width));
      data.AddValueType(Height, nameof(Height));
      data.AddValueType(Count, nameof(Count));
   }

   /// <inheritdoc />
   protected override Object DoClone(Object context)
   {
      StairsEvaluatedPointsGroup clone = base.DoClone(context) as StairsEvaluatedPointsGroup;
      // The observed value is cloned separately. The clone then registers it and subscribes to its
      // stairs node, so it regenerates and reports changes like the original.
      clone._observedValue = _observedValue.CloneOrDefault();
      clone.RegisterSubChanged(true, clone._observedValue, nameof(ObservedValue));
      clone._stairs.PropertyChanged += clone.OnStairsPropertyChanged;
      return clone;
   }

   protected override void DoOnPropertyChanged(String propertyName, Object newValue = null, Object oldValue = null)
   {
      base.DoOnPropertyChanged(propertyName, newValue, oldValue);

      // Design changes rebuild the points. Any Transformation assigned to the group is reset to
      // null, so placement comes from the stairs transformation used in DoRegenerate.
      if (propertyName == nameof(Height) || propertyName == nameof(Width) || propertyName == nameof(Count))
      {
         Regenerate();
      }
      else if (propertyName == nameof(Transformation))
      {
         Transformation = null;
      }
   }

   /// <inheritdoc />
   protected override void DoOnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
   {
      base.DoOnPropertyChanged(e);

      global::BuildingDesign.EvaluatedPoints.Helper.DoOnPropertyChanged(this, e);
   }

   /// <inheritdoc />
   protected override void DoRegenerate()
   {
      SceneNodeCloningContext context = new(false, false, 0);

      // N is the number of stairs, and width, height and depth describe the whole flight. So
      // height / N is one riser and depth / N one tread: 10 stairs 2 m high give 0.2 m risers.
      Int32 N = _stairs.Value(StairsFactory.NumberOfStairsProperty);
      Double width = _stairs.Value(StairsFactory.StairsWidthProperty);
      Double height = _stairs.Value(StairsFactory.StairsHeightProperty);
      Double depth = _stairs.Value(StairsFactory.StairsDepthProperty);

      MatrixD3 t = _stairs.Transformation.ToMatrixD3();

      // Starts half the stairs width across, and one riser plus Height up, in the stairs' local
      // frame.
      Vector3 offset = new(width / 2, Height + height / N, 0);

      // An odd Count puts one point on the centre line and pairs at ±step·(j+1). An even Count
      // puts pairs at ±step·(j+0.5). With step s, Count 3 gives 0, ±s and Count 4 gives ±0.5s,
      // ±1.5s, so neighbours in a row are s apart.
      Boolean hasMiddle = (_count % 2) > 0;
      Double step = 0; // the space between two evaluated points.
      Double middle = hasMiddle ? 1 : .5; // the pos of evaluated point [Count/2] relative to center.
      GridNodeOnSurfaceFactory.RecomputeStep(_count, Width, ref step, 0); // don't use the margin since it is the center line of the stairs.
      for (Int32 i = 0; i < N; i++)
      {
         if (hasMiddle)
         {
            ISceneNode<Vector3> middleEvaluatedPoint = Template.Clone(context) as ISceneNode<Vector3>;
            MatrixD3 t2 = t;
            // The offset is prepended to a copy of the stairs transformation, so it is measured
            // along the stairs' own axes.
            t2.TranslatePrepend(offset);
            middleEvaluatedPoint.Transform(t2);
            Children.Add(middleEvaluatedPoint);
         }

         for (Int32 j = 0; j < (_count / 2); j++)
         {
            // Left and right points mirror each other about the centre line at distance x.
            Double x = step * (j + middle);
            ISceneNode<Vector3> left = Template.Clone(context) as ISceneNode<Vector3>;
            MatrixD3 t2 = t;
            t2.TranslatePrepend(offset + new Vector3(x, 0, 0));
            left.Transform(t2);
            Children.Add(left);

            ISceneNode<Vector3> right = Template.Clone(context) as ISceneNode<Vector3>;
            t2 = t;
            t2.TranslatePrepend(offset + new Vector3(-x, 0, 0));
            right.Transform(t2);
            Children.Add(right);
         }

         // The next row is one riser higher and one tread further along negative X3.
         offset.X2 += height / N;
         offset.X3 -= depth / N;
      }
   }

   private void OnStairsPropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
   {
      // Changes raised by the stairs' children collection are ignored. Any other stairs change
      // rebuilds the points.
      if (e is SubPropertyChangedEventArgs sr && ReferenceEquals(sr.Sender, _stairs.Children))
      {
         return;
      }

      Regenerate();
   }

   /// <inheritdoc />
   public new class Activator : SceneNodeFactory<Vector3>.Activator
   {
      /// <inheritdoc />
      public override Object CreateObject(IDeserializationData data)
      {
         return new StairsEvaluatedPointsGroup();
      }

      /// <inheritdoc />
      public override void FillProperties(IDeserializationData data, Object item)
      {
         base.FillProperties(data, item);
         StairsEvaluatedPointsGroup epg = item as StairsEvaluatedPointsGroup;
         // The fields are written directly, not through the setters and their change handling.
         // Missing values fall back to 0 or null.
         epg._width = data.GetPropertyValue<double>(nameof(Width), 0);
         epg._height = data.GetPropertyValue<double>(nameof(Height), 0);
         epg._count = data.GetPropertyValue<int>(nameof(Count), 0);
         epg._stairs = data.GetPropertyValue<ISceneNode<Vector3>>("Stairs", null);
         epg._observedValue = data.GetPropertyValue<IEvaluatedPointValue>(nameof(ObservedValue), null);
         // As in the constructor, the observed value is registered for sub-changes and the stairs
         // node is subscribed to.
         epg.RegisterSubChanged(true, epg._observedValue, nameof(ObservedValue));
         epg._stairs.PropertyChanged += epg.OnStairsPropertyChanged;
      }
   }
}
