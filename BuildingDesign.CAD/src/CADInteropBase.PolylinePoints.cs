/*
 * Waits for the CAD application to finish any running command, lets the user pick an object on
 * screen through a temporary selection set, and returns the picked polyline's vertices as points
 * scaled by DimensionScale. A timeout, an empty selection, another object type or any exception
 * yields null.
 */
using System;
using System.Threading.Tasks;
using LorsaRa.Math.LinearAlgebra;
using Microsoft.VisualBasic;
using LorsaRa.Common;
using System.Collections.Generic;
using LorsaRa.Modelling;

namespace BuildingDesign.CAD;

public abstract partial class CADInteropBase : ICADInterop
{
    public async Task<Vector3[]> GetPointsFromPolylineAsync()
    {
        try
        {
            /*
            * ********************
            * Launch selection
            */

            int res = int.MaxValue;
            // Polls up to 101 times, 100 ms apart (about ten seconds), until CMDACTIVE reads zero.
            for (int i = 0; i <= 100; i++)
            {
                res = (int)GetVariable("CMDACTIVE");

                if (res == 0)
                    break;
                await Task.Delay(100);
            }

            // A command is still active after polling, so no selection is started.
            if (res > 0)
                return null;

            dynamic ssets = Document.SelectionSets;
            dynamic sset = ssets.Add("BD" + DateTime.Now.Millisecond);
            try
            {
            sset.SelectOnScreen();

            if (sset.Count > 0)
            {
                // Only the first selected object is examined.
                dynamic type = Information.TypeName(sset[0]);

                if (type == "IAcadPolyline")
                {
                    List<Vector3> points =
                        new List<Vector3>(sset[0].Coordinates.Length / 3);

                    Helper.AddPointsToList(
                        points,
                        sset[0].Coordinates,
                        DimensionScale);

                    return points.ToArray();
                }

                if (type == "IAcadLWPolyline")
                {
                    List<Vector3> points =
                        new List<Vector3>(sset[0].Coordinates.Length / 2);

                    Helper.AddLWPolyPointsToList(
                        points,
                        sset[0].Coordinates,
                        sset[0].elevation,
                        DimensionScale);

                    return points.ToArray();
                }
            }

            }
            finally
            {
                // Runs on every exit path, including the returns above.
                sset.delete();
            }
        }
        catch (Exception e)
        {
            // The exception is logged, not rethrown.
            ApplicationLog.Instance.AddException(e);
        }

        return null;
    }
}
