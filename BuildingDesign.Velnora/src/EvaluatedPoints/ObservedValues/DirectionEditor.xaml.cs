/*
 * A WPF control that keeps one direction in three linked forms: the Vector3 Direction, a preset or
 * Custom DirectionType, and two rotation angles. Each dependency property has a change callback
 * that derives the other forms. The shared _skipChange flag is raised while a callback writes, so
 * the callbacks it triggers return early instead of feeding back. Preset names follow the
 * control's own axis naming, where Y presets use the E3 vector and Z presets use E2. Static
 * IProperty definitions describe the angles as radians for property editors, and
 * DirectionsConverter supplies the selector labels.
 */
namespace BuildingDesign.Velnora.EvaluatedPoints.ObservedValues
{
  using System.Collections.Generic;
  using System.Windows;
  using System.Windows.Data;
  using LorsaRa.Common;
  using LorsaRa.Common.PropertyDefinitions;
  using LorsaRa.Common.WPF.Converters;
  using LorsaRa.Common.XML;
  using LorsaRa.Math;
  using LorsaRa.Math.LinearAlgebra;
  using LorsaRa.UI.WPF;

  /// <summary>
  /// Enables editing a direction with predefined values and user defined values.
  /// </summary>
  public class DirectionEditor : NotifyPropertyChangeControl
  {
    #region Fields

    public static readonly DependencyProperty DirectionProperty;
    public static readonly DependencyProperty DirectionTypeProperty;
    public static readonly DependencyProperty Angle1Property;
    public static readonly DependencyProperty Angle2Property;

    public static readonly IProperty Angle1IProperty;
    public static readonly IProperty Angle2IProperty;

    public static readonly IValueConverter DirectionsConverter;

    /// <summary>
    /// True while a callback is writing linked properties; nested callbacks then return at once,
    /// so, for example, a Direction set from the angles is not converted back into new angles.
    /// </summary>
    private bool _skipChange;
    #endregion

    #region Constructors

    static DirectionEditor()
    {
      // The defaults agree with each other: E2 is the ZPlus vector, and zero angles rotate E2 onto
      // itself.
      DirectionProperty = DependencyProperty.Register("Direction", typeof(Vector3),
        typeof(DirectionEditor), new PropertyMetadata(Vector3.E2,
          new PropertyChangedCallback(OnDirectionChanged)));

      DirectionTypeProperty = DependencyProperty.Register("DirectionType", typeof(Directions),
        typeof(DirectionEditor), new PropertyMetadata(Directions.ZPlus,
          OnDirectionTypeChanged));

      Angle1Property = DependencyProperty.Register("Angle1", typeof(double),
        typeof(DirectionEditor), new PropertyMetadata((double)0,
          OnAngleChanged));

      Angle2Property = DependencyProperty.Register("Angle2", typeof(double),
        typeof(DirectionEditor), new PropertyMetadata((double)0,
          OnAngleChanged));

      // Maps each preset to a fixed axis label and Custom to a localized string; any other value
      // is passed through unchanged.
      DirectionsConverter = new DelegateConverter(v =>
      {
        Directions direction = (Directions)v;
        switch (direction)
        {
        case Directions.XPlus: return "X +";
        case Directions.XMinus: return "X -";
        case Directions.YPlus: return "Y +";
        case Directions.YMinus: return "Y -";
        case Directions.ZPlus: return "Z +";
        case Directions.ZMinus: return "Z -";
        case Directions.Custom: return Properties.Resources.NormalDirections_Custom;
        }

        return direction;
      });

      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(DirectionEditor),
        new FrameworkPropertyMetadata(typeof(DirectionEditor)));

      #region Angle1IProperty

      // Describes Angle1 for property editors, with a resource-keyed display name, radians as its
      // quantity and the shared number format; Angle2 below is set up the same way.
      IProperty angle1IProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<DirectionEditor>("Angle1", true, false, null);
      var angle1Metadata = angle1IProperty.Metadata;

      LorsaRa.Common.Metadata.Name.SetValue(angle1Metadata,
        new ResourceValue<string>("NormalEditorAngle1"), null, null);

      LorsaRa.Common.Metadata.Quality[angle1Metadata] = LorsaRa.Common.Qualities.SI.Derived.Radian;
      LorsaRa.Common.Metadata.NumberFormat[angle1Metadata] = BuildingDesign.Helper.NumberStringFormat;
      Angle1IProperty = angle1IProperty;
      #endregion Angle1IProperty

      #region Angle2IProperty

      IProperty angle2IProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<DirectionEditor>("Angle2", true, false, null);
      var angle2Metadata = angle2IProperty.Metadata;

      LorsaRa.Common.Metadata.Name.SetValue(angle2Metadata,
        new ResourceValue<string>("NormalEditorAngle2"), null, null);

      LorsaRa.Common.Metadata.Quality[angle2Metadata] = LorsaRa.Common.Qualities.SI.Derived.Radian;
      LorsaRa.Common.Metadata.NumberFormat[angle2Metadata] = BuildingDesign.Helper.NumberStringFormat;
      Angle2IProperty = angle2IProperty;
      #endregion Angle2IProperty
    }
    #endregion

    #region Properties

    public Vector3 Direction
    {
      get { return (Vector3)GetValue(DirectionProperty); }
      set { SetValue(DirectionProperty, value); }
    }

    /// <summary>
    /// List of all types of normal editing.
    /// </summary>
    public System.Array AllDirectionTypes
    {
      // Enum.GetValues returns the members in value order, so the presets come first and Custom
      // last.
      get { return System.Enum.GetValues(typeof(Directions)); }
    }

    /// <summary>
    /// Determines the normal type - if it is custom or of a preset values - X+, X-...
    /// </summary>
    public Directions DirectionType
    {
      get { return (Directions)GetValue(DirectionTypeProperty); }
      set { SetValue(DirectionTypeProperty, value); }
    }

    /// <summary>
    /// First custom angle for direction - performs rotaion around the Y axis.
    /// </summary>
    public double Angle1
    {
      get { return (double)GetValue(Angle1Property); }
      set { SetValue(Angle1Property, value); }
    }

    /// <summary>
    /// Second custom angle for direction - rotates the E2-Vector around the negated E3-Vector
    /// before the rotation of the Angle1 is applied.
    /// </summary>
    public double Angle2
    {
      get { return (double)GetValue(Angle2Property); }
      set { SetValue(Angle2Property, value); }
    }

    /// <summary>
    /// Controls visibility of angle adjustment controls.
    /// </summary>
    public Visibility AnglesEditorVisibility
    {
      get
      {
        // Computed from DirectionType rather than stored, so OnDirectionTypeChanged raises its
        // change notice by hand.
        return DirectionType == Directions.Custom ?
          Visibility.Visible : Visibility.Collapsed;
      }
    }

    public IEnumerable<IProperty> AngleProperties
    {
      get
      {
        // Yields the shared static definitions, Angle1 first.
        yield return Angle1IProperty;
        yield return Angle2IProperty;
      }
    }
    #endregion Properties

    #region Callbacks

    /// <summary>
    /// Called when the direction is changed. Converts direction to the direction type and angles.
    /// </summary>
    private static void OnDirectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // Convert classifies the vector and, for a non-preset one, also writes the angles; because
      // the flag is set, neither the angle callbacks nor the DirectionType callback that follow
      // rewrite Direction.
      var editor = d as DirectionEditor;
      if (editor._skipChange)
        return;
      editor._skipChange = true;

      Vector3 direction = (Vector3)e.NewValue;
      editor.DirectionType = editor.Convert(direction);
      editor._skipChange = false;
    }

    /// <summary>
    /// Called when the directions selector has chenged.
    /// </summary>
    private static void OnDirectionTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var editor = d as DirectionEditor;

      // Here the change came from OnDirectionChanged, so only the visibility needs refreshing.
      if (editor._skipChange)
      {
        editor.OnPropertyChanged("AnglesEditorVisibility");
        return;
      }
      editor._skipChange = true;

      Directions newDirection = (Directions)e.NewValue;
      switch (newDirection)
      {
      // Setting Direction re-enters OnDirectionChanged, which returns because the flag is set, so
      // the type stays as chosen.
      case Directions.XPlus:
        editor.Direction = Vector3.E1;
        break;
      case Directions.XMinus:
        editor.Direction = Vector3.E1.Negated;
        break;
      case Directions.YPlus:
        // Y presets use the E3 axis with the opposite sign and Z presets use E2, matching the
        // tests in Convert so a vector maps back to its preset.
        editor.Direction = Vector3.E3.Negated;
        break;
      case Directions.YMinus:
        editor.Direction = Vector3.E3;
        break;
      case Directions.ZPlus:
        editor.Direction = Vector3.E2;
        break;
      case Directions.ZMinus:
        editor.Direction = Vector3.E2.Negated;
        break;
      case Directions.Custom:
        // On switching to Custom the angles are seeded from the preset just left; Direction is not
        // recomputed, since OnAngleChanged returns while the flag is set.
        switch ((Directions)e.OldValue)
        {
        case Directions.XPlus:
          editor.Angle1 = 0;
          editor.Angle2 = AngleHelper.PIHalf;
          break;
        case Directions.XMinus:
          editor.Angle1 = 0;
          editor.Angle2 = -AngleHelper.PIHalf;
          break;
        case Directions.YPlus:
          editor.Angle1 = AngleHelper.PIHalf;
          editor.Angle2 = AngleHelper.PIHalf;
          break;
        case Directions.YMinus:
          editor.Angle1 = -AngleHelper.PIHalf;
          editor.Angle2 = AngleHelper.PIHalf;
          break;
        case Directions.ZPlus:
          editor.Angle1 = 0;
          editor.Angle2 = 0;
          break;
        case Directions.ZMinus:
          editor.Angle1 = 0;
          editor.Angle2 = AngleHelper.PI;
          break;
        }
        break;
      }

      // Raised on every path, so the angle controls appear or hide with the new type.
      editor.OnPropertyChanged("AnglesEditorVisibility");
      editor._skipChange = false;
    }

    /// <summary>
    /// Called when the Angle1 or the Angle2 property has been changed.
    /// Sets the direction by combining rotations around Y and Z axis.
    /// </summary>
    private static void OnAngleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var editor = d as DirectionEditor;
      if (editor._skipChange)
        return;
      editor._skipChange = true;

      // Angle2 first tilts E2 about the negated E3 axis, then Angle1 turns the result about E2;
      // with both at zero the result is E2, the ZPlus vector.
      var rot = MatrixD3.Rotation(Vector3.E3.Negated, editor.Angle2);
      var vector2 = rot.TransformVector(Vector3.E2);

      var rot2 = MatrixD3.Rotation(Vector3.E2, editor.Angle1);
      // The resulting Direction callback returns early, so DirectionType keeps its current value.
      editor.Direction = rot2.TransformVector(vector2);

      editor._skipChange = false;
    }
    #endregion Callbacks

    #region Private methods

    /// <summary>
    /// Converts the direction to a predefined variable (XPlus, XMinus, ...)
    /// </summary>
    private Directions Convert(Vector3 normal)
    {
      // Presets are matched with Equals against the exact axis vectors, so any other vector falls
      // through to the Custom branch.
      if (normal.Equals(Vector3.E1))
        return Directions.XPlus;
      if (normal.Equals(Vector3.E1.Negated))
        return Directions.XMinus;
      if (normal.Equals(Vector3.E2))
        return Directions.ZPlus;
      if (normal.Equals(Vector3.E2.Negated))
        return Directions.ZMinus;
      if (normal.Equals(Vector3.E3))
        return Directions.YMinus;
      if (normal.Equals(Vector3.E3.Negated))
        return Directions.YPlus;

      // Angle1 is measured between the projection onto the X1-X3 plane and E1, negated when X3 is
      // positive; Angle2 is the angle between the vector and E2. When called from
      // OnDirectionChanged, these writes run with the flag set and do not move Direction.
      var vectorInXZPlane = new Vector3(normal.X1, 0, normal.X3);
      this.Angle1 = (normal.X3 > 0 ? -1 : 1) * LorsaRa.Math.LinearAlgebra.Helper.Angle<Vector3>(vectorInXZPlane, Vector3.E1);
      this.Angle2 = LorsaRa.Math.LinearAlgebra.Helper.Angle<Vector3>(normal, Vector3.E2);

      return Directions.Custom;
    }
    #endregion Private methods

    #region Directions

    /// <summary>
    /// Byte-backed; the member order is the order the selector lists.
    /// </summary>
    public enum Directions : byte
    {
      XPlus,
      XMinus,
      YPlus,
      YMinus,
      ZPlus,
      ZMinus,
      Custom
    }
    #endregion Directions
  }
}
