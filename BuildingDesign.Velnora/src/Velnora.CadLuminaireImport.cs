/*
 * Collects luminaire placements from the active CAD document: it selects block references crossing
 * the given bounding box and reads the first attribute's text of each one. That text is split on
 * spaces and must give at least ten tokens, and each kept entry is paired with a transform built
 * from the block's insertion point and rotation. If the orthographic camera is rotated, a named
 * view is set inside an undo mark and undone afterwards. The result is a success flag and the
 * collected list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LorsaRa.Common;
using LorsaRa.Common.WPF;
using LorsaRa.Data;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.WPF;
using BuildingDesign.CAD;
using BuildingDesign.Plugin;
using Microsoft.VisualBasic;
using System.IO.Compression;

namespace BuildingDesign.Velnora
{
    public partial class Velnora : PluginBase
    {
        private static Tuple<bool, List<Tuple<ITransformation<Vector3, double>, string[]>>> GetLuminairesDataFromCAD(IBoundingBox<Vector3> boundingBox, CancellationTokenSource cancelationTokenSource)
        {
            List<Tuple<ITransformation<Vector3, double>, string[]>> luminairesData = [];

            // get cad interop
            var cad = CADProvider.Instance.ActiveInterop;
            // With no active interop, the result is false with an empty list.
            if (cad is null)
                return Tuple.Create(false, luminairesData);

            char[] luminairesSeparator = [' '];
            try
            {
                bool isOrthoCameraRotated = cad.IsOrthoCameraRotated();

                if (isOrthoCameraRotated)
                {
                    // Setting the view inside an undo mark lets a single undo call remove it once
                    // selection is done.
                    cad.Document.StartUndoMark();
                    var views = cad.Document.Views;
                    var topView = views.Add("BuildingDesignView");
                    topView.Center = cad.Document.ActiveViewport.Center;
                    topView.Width = cad.Document.ActiveViewport.Width;
                    topView.Height = cad.Document.ActiveViewport.Height;
                    cad.Document.ActiveViewport.SetView(topView);
                    cad.Document.EndUndoMark();
                }

                double[] p1 = BuildingDesign.CAD.Helper.CreateCADPoint(cad, boundingBox.MinCorner, true);
                double[] p2 = BuildingDesign.CAD.Helper.CreateCADPoint(cad, boundingBox.MaxCorner, true);
                // Giving both corners the same Z keeps the crossing window in one plane.
                p2[2] = p1[2];

                var ss = cad.Document.SelectionSets;
                // The set name adds the current millisecond (0 to 999) to the plugin id.
                var selectionSet = ss.Add(VelnoraId + DateTime.Now.Millisecond.ToString());
                selectionSet.Select(AcSelect.acSelectionSetCrossing, p1, p2);

                try
                {
                    foreach (var o in selectionSet)
                    {
                        // On cancellation, partial results are dropped, but the method still
                        // reports true with an empty list.
                        if (cancelationTokenSource.IsCancellationRequested)
                        {
                            luminairesData.Clear();
                            break;
                        }

                        if (o == null)
                            continue;

                        // Objects are matched by runtime type name, so block references from any
                        // of the three interop type names are accepted.
                        if (!(Microsoft.VisualBasic.Information.TypeName(o).Contains("IAcadBlockReference") || Microsoft.VisualBasic.Information.TypeName(o).Contains("IZcadBlockReference") || Microsoft.VisualBasic.Information.TypeName(o).Contains("IGcadBlockReference")))
                            continue;

                        if (!o.HasAttributes)
                            continue;

                        var attributes = o.GetAttributes();
                        if (attributes == null || attributes.Length == 0)
                            continue;

                        // Only the first attribute is read, and blocks with no attributes are
                        // skipped.
                        var attribute = attributes[0];
                        if (attribute == null)
                            continue;

                        var text = attribute.TextString;

                        var ip = o.InsertionPoint;
                        var rot = o.Rotation;

                        if (string.IsNullOrEmpty(text))
                            continue;

                        // Repeated spaces give no empty tokens, so "A  B C" yields three tokens
                        // and would be skipped by the check below.
                        var tokens = text.Split(luminairesSeparator, StringSplitOptions.RemoveEmptyEntries);
                        if (tokens.Length < 10)
                            continue;

                        // The insertion point, scaled by the document's dimension scale, becomes
                        // the translation part of the transform.
                        var rotation = BuildingDesign.CAD.Helper.GetVectorFromCadCoordinates(ip, cad.DimensionScale);

                        ITransformation<Vector3, double> transform;
                        if (rot != 0.0)
                        {
                            // The rotation about E2 by the block's rotation angle is multiplied
                            // with the translation. A zero angle takes the translation-only
                            // branch.
                            transform = MatrixD3.Rotation(Vector3.E2, rot) * MatrixD3.Translation(rotation);
                        }
                        else
                        {
                            transform = MatrixD3.Translation(rotation);
                        }

                        luminairesData.Add(Tuple.Create(transform, tokens));
                    }
                }
                finally
                {
                    // Running in finally removes the selection set from the document even when
                    // reading an object throws.
                    selectionSet.Clear();
                    selectionSet.Delete();
                }

                if(isOrthoCameraRotated)
                {
                    // This undo reverts the view change made inside the undo mark above.
                    cad.Undo();
                }
            }
            catch (Exception ex)
            {
                // On failure, false is returned together with any entries gathered before the
                // exception.
                ApplicationLog.Instance.AddException(ex);
                return Tuple.Create(false, luminairesData);
            }
            return Tuple.Create(true, luminairesData);
        }
    }
}
