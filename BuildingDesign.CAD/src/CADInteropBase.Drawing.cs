/*
 * Wraps drawing calls on the document's model space (text, lines, polylines, block inserts), layer
 * and colour settings and zooming. Exceptions from the add, insert and layer calls are written to
 * the application log, and the add and insert calls return null instead of throwing.
 * CreateCADPoints turns vectors into the flat coordinate arrays that these calls take.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;

namespace BuildingDesign.CAD;

public abstract partial class CADInteropBase : ICADInterop
{
    /// <summary>
    /// If the first call fails and TryToFixTheDocument returns true, the same call is tried once
    /// more. A second failure, or a repair that does not succeed, gives null.
    /// </summary>
    public dynamic AddText(double[] point, double height, string value)
    {
        try
        {
            return Document.ModelSpace.AddText(value, point, height);
        }
        catch (Exception ex)
        {
            ApplicationLog.Instance.AddException(ex);
            if (TryToFixTheDocument())
            {
                try
                {
                    return Document.ModelSpace.AddText(value, point, height);
                }
                catch (Exception e)
                {
                    ApplicationLog.Instance.AddException(e);
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
    }

    public dynamic AddLine(double[] p1, double[] p2)
    {
        try
        {
            return Document.ModelSpace.AddLine(p1, p2);
        }
        catch (Exception ex)
        {
            ApplicationLog.Instance.AddException(ex);
            return null;
        }
    }

    public dynamic AddPolyline(double[] points)
    {
        try
        {
            return Document.ModelSpace.AddPolyline(points);
        }
        catch (Exception ex)
        {
            ApplicationLog.Instance.AddException(ex);
            return null;
        }
    }

    public dynamic InsertBlock(double[] point, string name, double xScale, double yScale, double zScale, double rotation)
    {
        try
        {
            return Document.ModelSpace.InsertBlock(point, name, xScale, yScale, zScale, rotation);
        }
        catch (Exception ex)
        {
            ApplicationLog.Instance.AddException(ex);
            return null;
        }
    }

    public void SetActiveLayer(string layerName)
    {
        try
        {
            dynamic layer;
            try
            {
                // A failed lookup is taken to mean the layer does not exist, so the layer is
                // created. Errors from Add or from setting ActiveLayer are only logged by the
                // outer catch.
                layer = Document.Layers[layerName];
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.AddException(ex);
                layer = Document.Layers.Add(layerName);
            }
            Document.ActiveLayer = layer;
        }
        catch (Exception ex)
        {
            ApplicationLog.Instance.AddException(ex);
        }
    }

    public void SetColor(LorsaRa.Common.Colors.IColor color) {
        var c = LorsaRa.Common.Colors.ColorHelper.ToScRGB(color).ColorSRGB;
        // Builds the string form that CECOLOR receives. For example, a colour of 255, 0, 0 becomes
        // "RGB:255,0,0".
        var s = $"RGB:{c.R},{c.G},{c.B}";
        SetVariable("CECOLOR", s);
    }

    public double[] CreateCADPoints(IList<Vector3> points)
    {
        // Three doubles per point, in list order; an empty list gives an empty array.
        double[] doublePoints = new double[points.Count * 3];
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            // Reorders the axes from (x, y, z) to (x, -z, y), then divides each value by
            // DimensionScale. For example, (10, 20, 30) with a scale of 10 gives 1, -3, 2.
            var p1 = new Vector3(p.X1, -p.X3, p.X2);
            int index = i * 3;
            doublePoints[index] = p1.X1 / DimensionScale;
            doublePoints[index + 1] = p1.X2 / DimensionScale;
            doublePoints[index + 2] = p1.X3 / DimensionScale;
        }
        return doublePoints;
    }

    public void ZoomWindow(double[] p1, double[] p2)
    {
        App.ZoomWindow(p1, p2);
    }

    public void ZoomScaled(double x, double y)
    {
        App.ZoomScaled(x, y);
    }
}
