/*
 * Static helpers for evaluated-point groups: they clear stale computed results when a group
 * property changes, turn point values into text, pick iso-line levels, export iso-line polylines
 * with value labels to CAD, and supply numeric rules for rounding, grid spacing and time parsing.
 * GetIsoValues chooses a rounding base and a seed level, and hands a single seed to
 * GenerateIsolineValues, which adds neighbouring multiples of the base toward a cap of three
 * levels. ExportPolylineMesh draws the polylines and places labels built by CreateTextIsoValues.
 * RoundValue drives both the shared ValueToTextConverter and those labels, and SetNumberFormat can
 * install that converter per metadata for NodeTextValue to use.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.CAD;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Viewers.D3D9;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using ExcelUI = LorsaRa.Common.WPF.Converters;

namespace BuildingDesign.EvaluatedPoints
{
    public static class Helper
    {
        /// <summary>
        /// Keeps a group's computed results in step with its properties. An illumination observed
        /// value is told about every named change first. After any swap of the observed value, a
        /// raised NeedsUpdate flag clears the results; any other change clears them only while they
        /// are still current and InvalidateComputedValues says the change matters.
        /// </summary>
        public static void DoOnPropertyChanged(this IEvaluatedPointsGroup group, PropertyChangedEventArgs e)
        {
            // InvalidateComputedValues receives this name and also inspects the raw e.PropertyName
            // itself.
            string propertyName = LorsaRa.Common.Events.Helper.PropertyName(e);
            if (string.IsNullOrEmpty(propertyName))
            {
                return;
            }

            IIlluminationPointValue illuminationValue = group.ObservedValue as IIlluminationPointValue;
            if (illuminationValue != null)
            {
                illuminationValue.OnEvaluatedPointsGroupPropertyChanged(group, e);
            }

            if (propertyName.Equals("ObservedValue"))
            {
                // This branch needs e to be the library's own event args type, which carries
                // OldValue and NewValue; the old value is cleared with true as its second
                // argument, unlike the later clears, which pass false.
                LorsaRa.Common.Events.PropertyChangedEventArgs propertyChangedEventArgsLM = e as LorsaRa.Common.Events.PropertyChangedEventArgs;
                IEvaluatedPointValue oldObservedValue = propertyChangedEventArgsLM.OldValue as IEvaluatedPointValue;
                if (oldObservedValue != null)
                {
                    oldObservedValue.Clear(group, true);
                }
                // Available properties are announced once after the old value is cleared and again
                // after the new value has reacted to the swap.
                group.DP.NotifyAvailablePropertiesChanged();

                IEvaluatedPointValue newObservedValue = propertyChangedEventArgsLM.NewValue as IEvaluatedPointValue;
                newObservedValue?.OnObservedValueChanged(group);

                group.DP.NotifyAvailablePropertiesChanged();
            }

            if ((group.ObservedValue != null))
            {
                if (propertyName == "ObservedValue.NeedsUpdate")
                {
                    if (group.ObservedValue.NeedsUpdate)
                    {
                        // The scope returned by SuppressCurrentActionStack covers only the clear
                        // and ends when the using block exits, even on an exception.
                        using (BuildingDesignInitialization.SuppressCurrentActionStack())
                        {
                            group.ObservedValue.Clear(group, false);
                        }
                    }
                }
                else
                {
                    // Only results that do not already need an update are tested, so a group that
                    // is already marked stale is not cleared again here.
                    if (!group.ObservedValue.NeedsUpdate)
                    {
                        if (InvalidateComputedValues(group, e, propertyName))
                        {
                            using (BuildingDesignInitialization.SuppressCurrentActionStack())
                            {
                                group.ObservedValue.Clear(group, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a change to the group makes computed values stale. Returns false for the
        /// Evtatec value, for naming, position and visibility changes, for any "Desired" property,
        /// and for observed-value changes other than a raised NeedsUpdate flag.
        /// </summary>
        private static bool InvalidateComputedValues(IEvaluatedPointsGroup group, PropertyChangedEventArgs e, string singlePropertyName)
        {
            // DoOnPropertyChanged only calls this with a non-null ObservedValue, which the Id read
            // relies on.
            if (group == null || group.ObservedValue.Id == "EvtatecObservedValue")
            {
                return false;
            }

            if (singlePropertyName == "Position" || 
                singlePropertyName == "Name" ||
                singlePropertyName == "Description" || 
                singlePropertyName == "AvailableProperties")
            {
                return false;
            }

            // Substring match: a name containing Desired anywhere is ignored.
            if (singlePropertyName != null && singlePropertyName.Contains("Desired"))
            {
                return false;
            }

            string propertyName = e.PropertyName;
            if (string.IsNullOrEmpty(propertyName))
            {
                return false;
            }

            // When called from DoOnPropertyChanged, NeedsUpdate is already false at this point, so
            // every name starting with ObservedValue returns false.
            if (propertyName.StartsWith("ObservedValue"))
            {
                if (propertyName != "ObservedValue.NeedsUpdate")
                {
                    return false;
                }
                else if (!group.ObservedValue.NeedsUpdate)
                {
                    return false;
                }
            }

            // Suffix matches also catch nested names such as "Room.IsVisible";
            // IsVisibleInStructure needs its own test because it does not end with IsVisible.
            if (propertyName.EndsWith("IsVisible") || 
                propertyName.EndsWith("IsVisibleInStructure") ||
                propertyName.EndsWith("Position"))
            {
                return false;
            }

            return true;
        }

        public static IValueConverter ValueToTextConverter = new ExcelUI.DelegateConverter(v =>
        {
            try
            {
                double value = RoundValue(Convert.ToDouble(v));
                return value.ToString();
            }
            catch
            {
                return null;
            }
        }, null);

        /// <summary>
        /// The point's parent must be an evaluated-points group with an observed value, and the
        /// point's own property bag is read with that value's Property. A converter registered for
        /// the property's metadata (for example by SetNumberFormat) wins; otherwise
        /// ValueToTextConverter is used, which can yield null. Exceptions are logged and turn into
        /// an empty string.
        /// </summary>
        public static string NodeTextValue(this ISceneNode<Vector3> point)
        {
            IEvaluatedPointsGroup group = point.Parent as IEvaluatedPointsGroup;
            if (group == null || group.ObservedValue == null)
            {
                return string.Empty;
            }

            object value = point.DP[group.ObservedValue.Property];
            if (value == null)
            {
                return string.Empty;
            }

            try
            {
                IValueConverter toTextConverter = LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[group.ObservedValue.Property.Metadata];
                if (toTextConverter != null)
                {
                    return toTextConverter.Convert(value, typeof(string), null, CultureInfo.CurrentCulture) as string;
                }

                return ValueToTextConverter.Convert(value, typeof(string), null, CultureInfo.CurrentCulture) as string;
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.AddException(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns null when min exceeds max; sceneNode must be an evaluated-points group with an
        /// observed value. The rounding base comes from the property's metadata when that is
        /// positive, otherwise from GetRoundingBaseValue. Explicit illumination iso values are
        /// returned deduplicated, sorted and clipped to the range, possibly empty; otherwise
        /// clipped defaults or a single computed seed are used.
        /// </summary>
        public static double[] GetIsoValues(ISceneNode<Vector3> sceneNode, double min, double max, double midValue)
        {
            if (min > max)
            {
                return null;
            }

            IEvaluatedPointsGroup evaluatedPointsGroup = sceneNode as IEvaluatedPointsGroup;
            double[] isoValues = null;

            double roundingBase = -1;
            var property = evaluatedPointsGroup.ObservedValue.Property;
            if (property?.Metadata != null)
            {
                roundingBase = BDMetadata.IsoLinesRoundingBase.GetValue(property.Metadata);
            }

            if (roundingBase <= 0)
            {
                roundingBase = GetRoundingBaseValue(midValue, max - min);
            }

            IIlluminationPointValue illuminationValue = evaluatedPointsGroup.ObservedValue as IIlluminationPointValue;
            if (illuminationValue != null)
            {
                if (illuminationValue.IsoValues.Count > 0)
                {
                    return illuminationValue.IsoValues.
                        Distinct().
                        OrderBy(v => v).
                        Where(v => v >= min && v <= max).
                        ToArray();
                }

                if (!illuminationValue.DefaultIsoValues.IsNullOrEmpty())
                {
                    isoValues = illuminationValue.DefaultIsoValues.Where(v => v >= min && v <= max).ToArray();
                }
            }

            // Seed: midValue truncated to a multiple of the base, moved up one step if it falls
            // below min; with midValue outside the range, the truncated centre of the range is
            // used, or nothing if even that lies outside. Example: min 100, max 500, midValue 320
            // gives base 50 (320 is below 1000, span 400 is at least 50) and seed (int)6.4 * 50 =
            // 300.
            if (isoValues.IsNullOrEmpty())
            {
                double value;
                if (midValue >= min && midValue <= max)
                {
                    // The (int) cast truncates toward zero, so negative quotients move up rather
                    // than down.
                    value = ((int)(midValue / roundingBase)) * roundingBase;
                    if (value < min)
                    {
                        value += roundingBase;
                    }
                }
                else
                {
                    value = ((int)((min + max) / 2 / roundingBase)) * roundingBase;
                    if (value < min || value > max)
                    {
                        return new double[0];
                    }
                }

                isoValues = new[] { value };
            }

            // A single value, whether seeded or the only default left after clipping, is widened;
            // two or more defaults are returned in their stored order.
            if (isoValues.Length == 1)
            {
                return GenerateIsolineValues(min, max, midValue, isoValues[0], roundingBase);
            }

            return isoValues;
        }

        /// <summary>
        /// Starts from startingValue, adds midValue (or startingValue) truncated to a step multiple
        /// when that is new and in range, then spends what is left of a budget of three levels on
        /// multiples below and above. Example: min 100, max 500, midValue 320, start 300, step 50
        /// gives 4 steps down and 4 up, trimmed to 1 and 1, so the result is 250, 300, 350.
        /// </summary>
        public static double[] GenerateIsolineValues(double min, double max, double midValue, double startingValue, double stepValue)
        {
            int maxIsoLines = 3;
            double rounded = startingValue;
            List<double> values = new List<double>();

            values.Add(rounded);

            if (midValue >= min && midValue <= max)
            {
                rounded = ((int)(midValue / stepValue)) * stepValue;
            }
            else
            {
                rounded = ((int)(rounded / stepValue)) * stepValue;
            }


            int stepsDown = (int)((rounded - min) / stepValue);
            int stepsUp = (int)((max - rounded) / stepValue);

            if (!values.Contains(rounded) && rounded >= min && rounded <= max)
            {
                values.Add(rounded);
            }


            // Each pass trims one step from each side, the side with fewer steps first and the
            // upper side on a tie, and stops as soon as the remaining steps fit the budget; a side
            // already at zero is not trimmed.
            while (stepsDown + stepsUp > maxIsoLines - values.Count)
            {
                // Ends trimming when no steps are left on either side.
                if (stepsDown + stepsUp <= 0)
                {
                    break;
                }

                if (stepsDown < stepsUp)
                {
                    if (stepsDown > 0)
                    {
                        stepsDown--;
                    }

                    if (stepsDown + stepsUp <= maxIsoLines - values.Count)
                    {
                        break;
                    }

                    if (stepsUp > 0)
                    {
                        stepsUp--;
                    }
                }
                else
                {
                    if (stepsUp > 0)
                    {
                        stepsUp--;
                    }

                    if (stepsDown + stepsUp <= maxIsoLines - values.Count)
                    {
                        break;
                    }

                    if (stepsDown > 0)
                    {
                        stepsDown--;
                    }
                }
            }

            // A candidate equal to a value already in the list lengthens the walk by one step, so
            // a new multiple is still added; passing min ends the walk.
            for (int i = 1; i < stepsDown + 1; ++i)
            {
                double value = rounded - stepValue * i;
                if (value < min)
                {
                    break;
                }

                if (!values.Contains(value))
                {
                    values.Add(value);
                }
                else
                {
                    stepsDown++;
                }
            }

            // Example: min 310, max 500, midValue 320, start 350, step 50: rounded 300 is below
            // min and skipped, steps trim to 0 down and 2 up, 350 is a duplicate and extends the
            // loop, so 400 and 450 are added, giving 350, 400, 450.
            for (int i = 1; i < stepsUp + 1; ++i)
            {
                double value = rounded + stepValue * i;
                if (value > max)
                {
                    break;
                }

                if (!values.Contains(value))
                {
                    values.Add(value);
                }
                else
                {
                    stepsUp++;
                }
            }

            values.Sort();
            return values.ToArray();
        }

        /// <summary>
        /// Draws each child polyline of the mesh in CAD in one colour taken from application
        /// settings by displayedValues (Below, Above, anything else), then writes the iso value
        /// labels. Points and label anchors are moved into global coordinates with
        /// globalTransformation before becoming CAD points; globalTransformation is not validated.
        /// </summary>
        public static void ExportPolylineMesh(PolylineMesh polylineMesh, ICADInterop interop, MatrixD3 globalTransformation, IEvaluatedPointsGroup evaluatedPointsGroup, DisplayedValues displayedValues)
        {
            ValidationHelper.ValidateNonNullArgument(polylineMesh, "polylineMesh");
            ValidationHelper.ValidateNonNullArgument(interop, "interop");
            ValidationHelper.ValidateNonNullArgument(evaluatedPointsGroup, "evaluatedPointsGroup");

            switch (displayedValues)
            {
                case DisplayedValues.Below:
                    {
                        interop.SetColor(ApplicationSettings.Instance.GetValue<IColor>(BuildingDesign.Helper.InsufficientValueProperty));
                    }
                    break;
                case DisplayedValues.Above:
                    {
                        interop.SetColor(ApplicationSettings.Instance.GetValue<IColor>(BuildingDesign.Helper.SufficientValueColorProperty));
                    }
                    break;
                default:
                    {
                        interop.SetColor(ApplicationSettings.Instance.GetValue<IColor>(BuildingDesign.Helper.DesiredValueColorProperty));
                    }
                    break;
            }

            List<Vector3> polyline = new List<Vector3>();
            // One buffer is reused: it is cleared, filled with the points that child i indexes,
            // then transformed in place before being handed to CAD.
            for (int i = 0; i < polylineMesh.ChildrenIndexes.Count; ++i)
            {
                polyline.Clear();
                polylineMesh.ChildrenIndexes[i].GetValues(polylineMesh.Points, polyline);

                globalTransformation.TransformPoints(polyline);

                interop.AddPolyline(interop.CreateCADPoints(polyline));
            }

            // Null when the mesh has no IsoValues channel, in which case only the lines are
            // exported; label height is 1.5 times the drawing scale.
            var textIsoLines = CreateTextIsoValues(polylineMesh, evaluatedPointsGroup);
            if (!textIsoLines.IsNullOrEmpty())
            {
                foreach (var text in textIsoLines)
                {
                    Vector3 position = text.Item2;
                    globalTransformation.TransformPoint(ref position);
                    double[] transformedPoint = interop.CreateCADPoint(position, false);
                    interop.AddMText(transformedPoint, 0, interop.DwgScale * 1.5, text.Item1);
                }
            }
        }

        /// <summary>
        /// Tiers on the value itself, and above 10 also on the spread between min and max. Tiers up
        /// to 5 include their bound (5 gives 1), while 10, 45 and 1000 each start a new tier.
        /// Examples: value 30 with spread 8 gives 5 and with spread 20 gives 10; value 2000 with
        /// spread 20000 gives 2500. Zero and negative values get 0.1.
        /// </summary>
        public static double GetRoundingBaseValue(double value, double minToMaxDifference)
        {
            double roundingBase = 5;
            if (value <= 0.75)
            {
                roundingBase = 0.1;
            }
            else if (value <= 1)
            {
                roundingBase = 0.2;
            }
            else if (value <= 2.5)
            {
                roundingBase = 0.25;
            }
            else if (value <= 5)
            {
                roundingBase = 1;
            }
            else if (value < 10)
            {
                roundingBase = 2;
            }
            else if (value < 45)
            {
                if (minToMaxDifference < 10)
                {
                    roundingBase = 5;
                }
                else
                {
                    roundingBase = 10;
                }
            }
            else if (value < 1000)
            {
                if (minToMaxDifference < 50)
                {
                    roundingBase = 25;
                }
                else
                {
                    roundingBase = 50;
                }
            }
            else
            {
                if (minToMaxDifference < 100)
                {
                    roundingBase = 50;
                }
                else if (minToMaxDifference < 1000)
                {
                    roundingBase = 100;
                }
                else if (minToMaxDifference < 10000)
                {
                    roundingBase = 1000;
                }
                else
                {
                    roundingBase = minToMaxDifference/8;
                }
            }

            return roundingBase;
        }

        /// <summary>
        /// Point spacing for an area of x by y. The longer side decides unless it exceeds twice the
        /// shorter (ratio rounded to three decimals), then the shorter side does. Bounds carry a
        /// 0.001 margin, so 1.0005 still gives 0.2. Examples: 6 by 4 uses 6 and gives 1; 12 by 4
        /// uses 4 and gives 0.6. A zero side, or both zero, ends at 0.15.
        /// </summary>
        public static double GetStandardMaxPointsDistance(double x, double y)
        {
            double maxRoomPointsDistance = x;
            double minRoomPointsDistance = y;
            if (y > x)
            {
                maxRoomPointsDistance = y;
                minRoomPointsDistance = x;
            }

            double roomPointsDistance = maxRoomPointsDistance;
            if (Math.Round(maxRoomPointsDistance / minRoomPointsDistance, 3) > 2)
            {
                roomPointsDistance = minRoomPointsDistance;
            }

            if (roomPointsDistance <= 0.4)
            {
                return 0.15;
            }
            else if (roomPointsDistance <= 1.001)
            {
                return 0.2;
            }
            else if (roomPointsDistance <= 2.001)
            {
                return 0.3;
            }
            else if (roomPointsDistance <= 5.001)
            {
                return 0.6;
            }
            else if (roomPointsDistance <= 10.001)
            {
                return 1;
            }
            else if (roomPointsDistance <= 25.001)
            {
                return 2;
            }
            else if (roomPointsDistance <= 50.001)
            {
                return 3;
            }
            else
            {
                return 5;
            }
        }

        /// <summary>
        /// ValueToTextConverter and the CAD labels both go through here, so they show the same
        /// precision.
        /// </summary>
        public static double RoundValue(double value)
        {
            return Math.Round(value, GetNumberOfDecimalPlaces(value));
        }

        /// <summary>
        /// Above 50 gives whole numbers, 10 to 50 one decimal, 0.1 up to 10 two, 0.01 up to 0.1
        /// three, anything smaller four; zero and all negative values take four because the tests
        /// use the signed value. So 50 keeps one decimal and 75.3 becomes 75; Math.Round rounds
        /// midpoints to even, so 52.5 becomes 52.
        /// </summary>
        public static int GetNumberOfDecimalPlaces(double value)
        {
            if (value > 50)
            {
                return 0;
            }
            else if (value >= 10)
            {
                return 1;
            }
            else if (value >= 0.1)
            {
                return 2;
            }
            else if (value >= 0.01)
            {
                return 3;
            }
            else
            {
                return 4;
            }
        }

        /// <summary>
        /// Parses "hours:minutes" into seconds. It needs exactly one colon, and both parts are
        /// parsed as doubles in the current culture, so "7:30" gives 7 * 3600 + 30 * 60 = 27000.
        /// Minutes are not range-checked, so "1:90" gives 9000; time stays 0 on any failure.
        /// </summary>
        public static bool TryParseTimeHourMin(string value, out double time)
        {
            time = 0;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            string[] vals = value.Split(':');

            if (vals.IsNullOrEmpty())
            {
                return false;
            }

            if (vals.Length != 2)
            {
                return false;
            }

            double valHours = 0;
            double valMinutes = 0;

            if (!Double.TryParse(vals[0], out valHours))
            {
                return false;
            }

            if (!Double.TryParse(vals[1], out valMinutes))
            {
                return false;
            }

            time = valHours * 3600 + valMinutes * 60;

            return true;
        }

        /// <summary>
        /// A negative setting installs ValueToTextConverter for each metadata, giving size-based
        /// rounding; zero or more sets a fixed-point format instead, for example 2 gives "F2".
        /// </summary>
        public static void SetNumberFormat(DynamicProperty applicationSettingsProperty, params MetadataCollection[] metadata)
        {
            int settingsValue = ApplicationSettings.Instance.GetValue<int>(applicationSettingsProperty);
            if (settingsValue < 0)
            {
                foreach (var md in metadata)
                {
                    LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[md] = ValueToTextConverter;
                }
            }
            else
            {
                string numberFormat = "F" + settingsValue.ToString();
                foreach (var md in metadata)
                {
                    LorsaRa.Common.Metadata.NumberFormat[md] = numberFormat;
                }
            }
        }

        /// <summary>
        /// Label text and anchors for each child polyline, read from the per-child IsoValues
        /// channel; null when that channel is absent. Spacing is 2, or for a grid group in a room a
        /// quarter of width plus depth (10 steps of 0.5 and 8 of 0.5 give 9 / 4 = 2.25). Doubles
        /// are rounded with RoundValue, other formattable values use F2, and empty text is skipped.
        /// </summary>
        private static List<Tuple<string, Vector3>> CreateTextIsoValues(PolylineMesh polylineMesh, IEvaluatedPointsGroup group)
        {
            string format = "F2";
            List<Tuple<string, Vector3>> textValues = new List<Tuple<string, Vector3>>();
            var isoChannel = polylineMesh.ChildrenChannel<double>("IsoValues");
            if (isoChannel == null)
            {
                return null;
            }

            double distance = 2;
            GridEvaluatedPointsGroupInRoom resultGroup = group as GridEvaluatedPointsGroupInRoom;
            if (resultGroup != null)
            {
                distance = (resultGroup.WidthCount * resultGroup.WidthStep + resultGroup.DepthCount * resultGroup.DepthStep) / 4;
            }

            for (int i = 0; i < polylineMesh.ChildrenIndexes.Count; i++)
            {
                Polyline polyline = polylineMesh.CreateGeometry(i);

                object value = isoChannel[i];
                string text;
                if (value is double)
                {
                    text = RoundValue((double)value).ToString();
                }
                else if (value is IFormattable)
                {
                    text = (value as IFormattable).ToString(format, null);
                }
                else
                {
                    text = value.ToString();
                }

                if (text == string.Empty)
                {
                    continue;
                }

                double length = polyline.Length;
                // Longer polylines get a label at half the spacing and then one every full
                // spacing, measured along their corner points; a 10-long line with spacing 4 gets
                // labels at 2 and 6. Shorter ones get a single label at their midpoint.
                if (polyline.Length > distance)
                {
                    double d = distance / 2;
                    double currentLength = 0;
                    var cornerPoints = polyline.BorderCorners;
                    for (int pointIndex = 0; pointIndex < cornerPoints.Length - 1; pointIndex++)
                    {
                        Vector3 currentPoint = cornerPoints[pointIndex];
                        Vector3 pointDirection = cornerPoints[pointIndex + 1] - currentPoint;
                        Vector3 direction = pointDirection.Normalized;
                        double length1 = currentLength;
                        currentLength += pointDirection.Norm;
                        while (currentLength > d)
                        {
                            // length1 is the arc length at the start of this segment, so d -
                            // length1 is the offset inside it.
                            Vector3 point = currentPoint + direction * (d - length1);
                            textValues.Add(new Tuple<string, Vector3>(text, point));
                            d += distance;
                        }
                    }
                }
                else
                {
                    double halfLength = length / 2;
                    double currentLength = 0;
                    var cornerPoints = polyline.BorderCorners;
                    for (int pointIndex = 0; pointIndex < cornerPoints.Length - 1; pointIndex++)
                    {
                        Vector3 currentPoint = cornerPoints[pointIndex];
                        Vector3 pointDirection = cornerPoints[pointIndex + 1] - currentPoint;
                        double length1 = currentLength;
                        currentLength += pointDirection.Norm;
                        if (currentLength > halfLength)
                        {
                            Vector3 point = currentPoint + pointDirection.Normalized * (halfLength - length1);
                            textValues.Add(new Tuple<string, Vector3>(text, point));
                            break;
                        }
                    }
                }
            }

            return textValues;
        }

        private static ChannelDeclaration<double, Vector3> _channelDeclaration = new ChannelDeclaration<double, Vector3>("IsoValuesCAD", ChannelBind.PerIndex, new DefaultValueFiller<Vector3, double>());
    }
}
