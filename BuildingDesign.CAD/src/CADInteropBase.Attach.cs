/*
 * Works against a host CAD document through dynamic calls. It writes block-insert attribute
 * values, resets cached drawing state on attach, applies a one-time document repair, picks two
 * points and turns them into a view-aligned rectangle, and maps the insertion-units setting to a
 * display abbreviation. OnAttached clears _fixWasApplied, so TryToFixTheDocument can run again
 * after each attach.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Modelling;
using WW.Cad.Drawing;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;
using MatrixD3 = LorsaRa.Math.LinearAlgebra.MatrixD3;

namespace BuildingDesign.CAD;

public abstract partial class CADInteropBase : ICADInterop
{
  /// <summary>
  /// Finds the attribute by position through dynamic indexing. A null entry is skipped without
  /// error, so nothing changes.
  /// </summary>
  public void SetInsertAttribute(object insert, int attributeIndex, string value,
    double height, double scaleFactor)
  {
    object attr = ((dynamic)insert).GetAttributes();
    dynamic attribute = ((dynamic)attr)[attributeIndex];
    if (attribute != null)
    {
      attribute.TextString = value;
      attribute.Height = height;
      attribute.ScaleFactor = scaleFactor;
    }
  }

  /// <summary>
  /// Hands this interop and the layer name to an ActiveLayerDisposable. The caller owns the
  /// returned object and must dispose it to end the scope.
  /// </summary>
  protected IDisposable SetTmpLayer(string layerName)
  {
    return new ActiveLayerDisposable(this, layerName);
  }

  private partial class ActiveLayerDisposable : IDisposable
  {
    private object _cachedLayer;
    private dynamic _tmpLayer;
    private CADInteropBase _interop;
  }

  private void OnAttached()
  {
    // INSUNITS is read as an object, cast to int and then to the enum. Values outside the enum
    // later map to "N/A" in GetUnitShortcut.
    InsUnits = (CADUnits)(int)GetVariable("INSUNITS");
    // Clearing the cached UCS transformation stops a value from a previously attached document
    // from being reused.
    _ucsTransformation = null;
    _fenretorCADScale = ApplicationSettings.Instance.GetValue<double>(
      Helper.CadExportRatioProperty);
    _activeLayer = Document.ActiveLayer;
    _ceColor = GetVariable("CECOLOR");
    _fixWasApplied = false;
  }

  protected CADUnits InsUnits
  {
    get { return _insUnits; }
    set { _insUnits = value; }
  }

  private bool TryToFixTheDocument()
  {
    if (_fixWasApplied)
      return false;

    // The flag is set before the try block, so a failed attempt is not retried either. The method
    // returns true only when no exception was thrown.
    _fixWasApplied = true;
    try
    {
      ((dynamic)Document).SendCommand("TEXT 0,0,0  1,0 ExportFixText1 \n");

      // delete it now
      dynamic msp = ((dynamic)Document).ModelSpace;

      // Assumes the text created by the command is now the last model-space item. Comparing its
      // string, trailing space included, keeps an unrelated entity from being erased.
      dynamic entity = msp.Item(msp.Count - 1);
      if (entity != null)
      {
        if ((entity.TextString as string) == "ExportFixText1 ")
        {
          entity.Erase();
        }
      }

      return true;
    }
    catch (Exception ex)
    {
      ApplicationLog.Instance.AddException(ex);
      return false;
    }
  }

  private Vector3[] GetTwoPoints(CADPointsGetTypes type)
  {
    // Returns null if either pick is cancelled. Otherwise both points are scaled by DimensionScale
    // before use.
    List<Vector3> pt = new List<Vector3>(4);
    double[] firstPoint = GetPoint(Properties.Resources.FirstPoint);
    if (firstPoint == null)
      return null;

    Helper.AddPointsToList(pt, firstPoint, DimensionScale);

    if (type == CADPointsGetTypes.TwoPointsRectangle)
    {
      double[] secPoint = GetCorner(firstPoint, Properties.Resources.SecondPoint);
      if (secPoint == null)
        return null;

      Helper.AddPointsToList(pt, secPoint, DimensionScale);
    }
    else
    {
      double[] secPoint = GetPoint(firstPoint, Properties.Resources.SecondPoint);
      if (secPoint == null)
        return null;

      Helper.AddPointsToList(pt, secPoint, DimensionScale);
    }

    double rotatedAngle = (double)GetVariable("VIEWTWIST");
    // Twist angle of the current view, displayed in radians.

    var rotationAboutE3 = MatrixD3.Rotation(Vector3.E3, rotatedAngle);
    // Points are rotated by the view twist, boxed by min/max, and the four corners are rotated
    // back. The result is a rectangle aligned with the screen rather than the world axes. With no
    // twist, picks (0,0,0) and (2,1,0) give (0,1,0), (2,1,0), (2,0,0), (0,0,0).
    rotationAboutE3.TransformPoints(pt);

    // find the two points of a 2D rectangle
    Vector3 min, max;
    LorsaRa.Math.LinearAlgebra.Helper.MinMaxCoordinates(pt, out min, out max);
    pt.Clear();
    // The corner order is top-left, top-right, bottom-right, bottom-left in the rotated frame. Z
    // is taken from max for the first two corners and from min for the last two.
    pt.Add(new Vector3(min.X1, max.X2, max.X3));
    pt.Add(max);
    pt.Add(new Vector3(max.X1, min.X2, min.X3));
    pt.Add(min);

    // transform back
    rotationAboutE3.Inverse.TransformPoints(pt);
    return pt.ToArray();
  }

  private string GetUnitShortcut()
  {
    // Some units use fixed English words and others build prefix plus base from resources. Any
    // unlisted value returns "N/A", the same as NotDefined.
    switch (_insUnits)
    {
      case CADUnits.NotDefined:
        return "N/A";

      case CADUnits.Inches:
        return LorsaRa.Common.Properties.Resources.Inch_Shortcut;

      case CADUnits.Feet:
        return "Feet";

      case CADUnits.Miles:
        return LorsaRa.Common.Properties.Resources.Mile_Shortcut;

      case CADUnits.Milimeters:
        return LorsaRa.Common.Properties.Resources.Milli_Shortcut + LorsaRa.Common.Properties.Resources.Meter_Shortcut;

      case CADUnits.Centimeters:
        return LorsaRa.Common.Properties.Resources.Centi_Shortcut + LorsaRa.Common.Properties.Resources.Meter_Shortcut;

      case CADUnits.Meters:
        return LorsaRa.Common.Properties.Resources.Meter_Shortcut;

      case CADUnits.Kilometers:
        return LorsaRa.Common.Properties.Resources.Kilo_Shortcut + LorsaRa.Common.Properties.Resources.Meter_Shortcut;

      case CADUnits.MicroInches:
        return LorsaRa.Common.Properties.Resources.Micro_Shortcut + LorsaRa.Common.Properties.Resources.Inch_Shortcut;

      case CADUnits.Mils:
        return "Mil";

      case CADUnits.Yards:
        return LorsaRa.Common.Properties.Resources.Yard_Shortcut;

      case CADUnits.Angstroms:
        return "Angstrom";

      case CADUnits.Nanometers:
        return LorsaRa.Common.Properties.Resources.Nano_Shortcut + LorsaRa.Common.Properties.Resources.Meter_Shortcut;

      case CADUnits.Microns:
        return "Micron";

      case CADUnits.Decimeters:
        return LorsaRa.Common.Properties.Resources.Deci_Shortcut + LorsaRa.Common.Properties.Resources.Meter_Shortcut;

      case CADUnits.Decameters:
        return "Deca";

      case CADUnits.Hectometers:
        return LorsaRa.Common.Properties.Resources.Hecto_Shortcut + LorsaRa.Common.Properties.Resources.Meter_Shortcut;

      case CADUnits.Gigameters:
        return LorsaRa.Common.Properties.Resources.Giga_Shortcut + LorsaRa.Common.Properties.Resources.Meter_Shortcut;

      case CADUnits.AstronomicalUnits:
        return "AstronomicalUnit";

      case CADUnits.LightYears:
        return "LightYear";

      case CADUnits.Parsecs:
        return "Parsec";

      default:
        return "N/A";
    }
  }
}
