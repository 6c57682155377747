using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace BuildingDesign.CAD
{
    /// <summary>
    /// Classes, that implement this base class will translate DotNet-Code into software specific solutions
    /// </summary>
    public abstract partial class CADInteropBase: ICADInterop
    {
        /// <summary>
        /// Get the points of a polyline, a cursor based method to draw a polyline on a cad surface 
        /// </summary>
        /// <returns></returns>
        public async Task<Vector3[]> GetPointsAsync()
        {
            try
            {
                // The returned scope is disposed when the method returns or throws.
                using var _ = SetTmpLayer(TmpLayerName);

                var countBefore = Document.ModelSpace.Count;

                // Forces the drawing's polyline type so the picked vertices come back as a flat
                // run of coordinates that the grouping into points below can read.
                SetVariable("PLINETYPE", 0);
                    
                SendCommand("_pline ");

                // The command runs on its own; keep polling until it ends, whether the user
                // finished the polyline or cancelled it.
                while ((int)GetVariable("CMDACTIVE") > 0)
                {
                    await Task.Delay(100);
                }

                // Get the number of objects in model space
                var count = Document.ModelSpace.Count;

                // An unchanged model space count means the user drew nothing, so callers get null,
                // not an empty array.
                if (countBefore == count)
                    return null;

                // Get the last entity that were added to the ModelSpace
                var entity = Document.ModelSpace.Item(count - 1);

                // Get the coordinates from the Poly
                var points = new List<Vector3>(entity.Coordinates.Length / 3);

                // Each three values form one point, scaled by DimensionScale.
                Helper.AddPointsToList(points, entity.Coordinates, DimensionScale);

                // The polyline only carried the picks, so it is removed to leave the drawing as it
                // was.
                entity.Delete();

                return points.ToArray();
            }
            catch (Exception e)
            {
                // A failure is logged and reported as null, like a cancelled pick.
                ApplicationLog.Instance.AddException(e);
                return null;
            }
        }

        /// <summary>
        /// Get one point from the cad surface - uses the cursor to get the Point
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public Vector3 GetOnePoint(string message)
        {
            var points = new List<Vector3>(1);

            // Null here means no point was picked; callers receive Vector3.NaN for that case and
            // when no point could be built.
            double[]? point = GetPoint(message);

            if (point == null)
                return Vector3.NaN;

            Helper.AddPointsToList(points, point, DimensionScale);

            if (points.Count > 0)
                return points[0];

            return Vector3.NaN;
        }

        /// <summary>
        /// Gets a line from the cad surface - uses the cursor to get the points of a line
        /// </summary>
        /// <returns></returns>
        public Vector3[] GetTwoPoints() => GetTwoPoints(CADPointsGetTypes.TwoPointsLine);

        /// <summary>
        /// Get a rectangle from the cad surface - uses the cursor to get the two corners of a rectangle
        /// </summary>
        /// <returns></returns>
        public Vector3[] GetTwoCorners() => GetTwoPoints(CADPointsGetTypes.TwoPointsRectangle);

        /// <summary>
        /// Translates a given point by a vector that was supported in REAL coordinates (doesn't consider dimensions!)
        /// </summary>
        /// <param name="point">source point in dwg coordinates</param>
        /// <param name="xplus">translation along x</param>
        /// <param name="yplus">translation along y</param>
        /// <param name="zplus">translation along z</param>
        /// <returns>new point in dwgs coordinates</returns>
        public double[] AddCADPoint(double[] point, double xplus, double yplus, double zplus) => new[]{ point[0] + DwgScale * xplus , point[1] + DwgScale * yplus , point[2] + DwgScale * zplus };

        /// <summary>
        /// Add a Text Object
        /// </summary>
        /// <param name="point"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public object AddMText(double[] point, double width, double height, string value)
        {
            dynamic? text = null;

            try
            {
                text = Document.ModelSpace.AddMText(point, width, value);
                // A throw here leaves a text object already added, and the retry then adds a
                // second one.
                text.Height = height;
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);

                // Only one repair and retry is made; if the repair fails or the second attempt
                // throws, the caller gets null.
                if (TryToFixTheDocument())
                {
                    try
                    {
                        text = Document.ModelSpace.AddMText(point, width, value);
                        text.Height = height;
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.AddException(ex);
                        text = null;
                    }
                }
                else
                    text = null;
            }

            return text;
        }
    }
}
