/*
 * Writes one evaluated-points group into a CAD drawing through ICADInterop in up to three passes,
 * each run only when the group's material enables it: isolines, value labels and crosses marking
 * the points. Every point goes through its own transformation and then through one group
 * transform. That transform is the group's global CAD export transformation with dxfTransformation
 * prepended. Output goes to layers named from the observed value's name: suffix 1 holds values
 * below the target, 2 those at it and 3 those above, while the unsuffixed layer takes the crosses.
 * A group whose observed value has no material exports nothing.
 */
using LorsaRa.Common.Colors;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.CAD;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using System.Linq;
using BuildingDesign.Viewers.D3D9;
using BuildingDesign.Views.D3D9;
using LorsaRa.Common.Collections;

namespace BuildingDesign.Services
{
    public class EvaluatedPointsGroupsExportService : IEvaluatedPointsGroupsExportService
    {

        /// <summary>
        /// Export evaluated points to CAD
        /// </summary>
        /// <param name="interop">Сontrols data exchange using .Net object</param>
        /// <param name="evaluatedPointsGroup">Evaluated points with different values</param>
        /// <param name="dxfTransformation">dxf transformation</param>
        public void ExportEvaluatedPointsToCAD(ICADInterop interop, IEvaluatedPointsGroup evaluatedPointsGroup, MatrixD3 dxfTransformation)
        {
            // Without a material none of the view flags can be read, so nothing is exported.
            EvaluatedPointValueMaterial material = null;
            if (evaluatedPointsGroup.ObservedValue.Material is not null)
            {
                material = evaluatedPointsGroup.ObservedValue.Material;
            }
            else
            {
                return;
            }

            // Built once and reused by all three passes.
            var evaluationTransform = Helper.GetGlobalTransformationForCADExport(evaluatedPointsGroup);
            evaluationTransform.Prepend(dxfTransformation);
            /* Isolines */
            if (Helper.ViewIsoLines(material))
            {
                // The unsuffixed layer stays active only until a band is exported; each band below
                // switches to its own suffixed layer first.
                interop.SetActiveLayer(BuildingDesign.CAD.Helper.GetBuildingDesignLayerName(evaluatedPointsGroup.ObservedValue.Name));
                // The group is passed through an as cast, which gives null when the group is not a
                // GridNodeOnSurfaceFactory.
                var triangleMesh = EvaluationPointsIsolinesView.CreateTriangleMesh(evaluatedPointsGroup as GridNodeOnSurfaceFactory, EvaluationPointsIsolinesViewer.GetValue);
                if (triangleMesh is not null)
                {
                    var parameters = new CurveMeshParameters<Vector3>(new UniformParametricCurveMesher(1),
                                                                      new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position, CommonChannelsD3.IsoValues),
                                                                      100d);

                    // Each band gets a fresh polyline mesh from the same parameters, so the
                    // isolines of one band are not exported again with the next.
                    var polylineMesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolylineMesh(parameters, 0, 0);

                    // A band with no iso values, or no mesh, is skipped; the order is Below on
                    // layer 1, Above on layer 3, then Good on layer 2.
                    var isoValues = EvaluationPointsIsolinesView.GetIsoValues(evaluatedPointsGroup, DisplayedValues.Below);
                    if (isoValues is not null && polylineMesh is not null)
                    {
                        // Isolines are traced on the triangle mesh's "Values" channel at this
                        // band's iso values and written into polylineMesh.
                        LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.FromDoubleChannelIsolines(polylineMesh, triangleMesh, parameters, "Values", isoValues);

                        interop.SetActiveLayer(BuildingDesign.CAD.Helper.GetBuildingDesignLayerName(evaluatedPointsGroup.ObservedValue.Name + "1"));
                        BuildingDesign.EvaluatedPoints.Helper.ExportPolylineMesh(polylineMesh, interop, evaluationTransform, evaluatedPointsGroup, DisplayedValues.Below);
                    }

                    polylineMesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolylineMesh(parameters, 0, 0);
                    isoValues = EvaluationPointsIsolinesView.GetIsoValues(evaluatedPointsGroup, DisplayedValues.Above);
                    if (isoValues is not null && polylineMesh is not null)
                    {
                        LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.FromDoubleChannelIsolines(polylineMesh, triangleMesh, parameters, "Values", isoValues);

                        interop.SetActiveLayer(BuildingDesign.CAD.Helper.GetBuildingDesignLayerName(evaluatedPointsGroup.ObservedValue.Name + "3"));
                        BuildingDesign.EvaluatedPoints.Helper.ExportPolylineMesh(polylineMesh, interop, evaluationTransform, evaluatedPointsGroup, DisplayedValues.Above);
                    }

                    polylineMesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolylineMesh(parameters, 0, 0);
                    isoValues = EvaluationPointsIsolinesView.GetIsoValues(evaluatedPointsGroup, DisplayedValues.Good);
                    if (isoValues is not null && polylineMesh is not null)
                    {
                        LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.FromDoubleChannelIsolines(polylineMesh, triangleMesh, parameters, "Values", isoValues);

                        interop.SetActiveLayer(BuildingDesign.CAD.Helper.GetBuildingDesignLayerName(evaluatedPointsGroup.ObservedValue.Name + "2"));
                        BuildingDesign.EvaluatedPoints.Helper.ExportPolylineMesh(polylineMesh, interop, evaluationTransform, evaluatedPointsGroup, DisplayedValues.Good);
                    }
                }
            }

            /* Values */
            if (Helper.ViewEvaluationPointsValues(material))
            {
                var evaluatedPointVaalue = evaluatedPointsGroup.ObservedValue;
                interop.SetActiveLayer(BuildingDesign.CAD.Helper.GetBuildingDesignLayerName(evaluatedPointVaalue.Name));

                var nameOfProperty = evaluatedPointVaalue.Property;

                var metadata = nameOfProperty.Metadata;
                // The target and minimal values are computed for the group as a whole; a minimal
                // value of 0 changes how points are classified below.
                var desiredValue = evaluatedPointVaalue.GetDesiredValue(evaluatedPointsGroup);
                var desiredMinimalValue = evaluatedPointVaalue.GetDesiredMinimalValue(evaluatedPointsGroup);

                // The colors come from application settings and are read once for all points.
                var insufficientValueColor = ApplicationSettings.Instance.GetValue<IColor>(Helper.InsufficientValueProperty);
                var sufficientValueColor = ApplicationSettings.Instance.GetValue<IColor>(Helper.SufficientValueColorProperty);
                var desiredValueColor = ApplicationSettings.Instance.GetValue<IColor>(Helper.DesiredValueColorProperty);

                // For UgrFactor the insufficient and sufficient colors swap, so low values are
                // drawn in the sufficient color and high values in the insufficient one, while the
                // layers stay as they are.
                if (nameOfProperty.Name == "UgrFactor")
                {
                    LorsaRa.Common.Helper.Swap(ref insufficientValueColor, ref sufficientValueColor);
                }

                // Looks up nodes with the EvaluatedPoint semantic under the group; the crosses
                // pass uses the same lookup.
                var evaluatedPoints = Project.Helper.FindSemanticPath(evaluatedPointsGroup, "EvaluatedPoint", true);
                foreach (var evaluatedPoint in evaluatedPoints)
                {
                    // Points without a value for the property get no label.
                    var propertyValue = evaluatedPoint.DP[nameOfProperty];
                    if (propertyValue is not null)
                    {
                        var displayedValue = 0d;
                        try
                        {
                            // The value is compared as displayed: it is formatted with the
                            // property's metadata and parsed back, first as a number, then as a
                            // time in hours and minutes. Text that parses as neither, or a NaN
                            // result, skips the point.
                            var stringValue = System.Convert.ToString(propertyValue.FormatValueWithToTextConverter(metadata));
                            if (!double.TryParse(stringValue, out displayedValue) && !BuildingDesign.EvaluatedPoints.Helper.TryParseTimeHourMin(stringValue, out displayedValue))
                            {
                                continue;
                            }

                            if (double.IsNaN(displayedValue))
                            {
                                continue;
                            }

                            // With no minimal value, the point is classed against the target
                            // alone. Example: with target 500, value 300 gives layer 1 and the
                            // insufficient color, 600 gives layer 3, and exactly 500 gives layer
                            // 2.
                            if (desiredMinimalValue == 0)
                            {
                                if (displayedValue < desiredValue)
                                {
                                    interop.SetActiveLayer(BuildingDesign.CAD.Helper.GetBuildingDesignLayerName(evaluatedPointsGroup.ObservedValue.Name + "1"));
                                    interop.SetColor(insufficientValueColor);
                                }
                                else if (displayedValue > desiredValue)
                                {

                                    interop.SetColor(sufficientValueColor);
                                    interop.SetActiveLayer(BuildingDesign.CAD.Helper.GetBuildingDesignLayerName(evaluatedPointsGroup.ObservedValue.Name + "3"));
                                }
                                else
                                {

                                    interop.SetColor(desiredValueColor);
                                    interop.SetActiveLayer(BuildingDesign.CAD.Helper.GetBuildingDesignLayerName(evaluatedPointsGroup.ObservedValue.Name + "2"));
                                }
                            }
                            else
                            {
                                // With a minimal value, the band from the minimal value to the
                                // target, both ends included, counts as desired. Example: with
                                // minimal 200 and target 500, value 150 goes to layer 1, 300 and
                                // 500 go to layer 2, and 600 goes to layer 3.
                                if (displayedValue < desiredMinimalValue)
                                {
                                    interop.SetActiveLayer(BuildingDesign.CAD.Helper.GetBuildingDesignLayerName(evaluatedPointsGroup.ObservedValue.Name + "1"));
                                    interop.SetColor(insufficientValueColor);
                                }
                                else if (displayedValue > desiredValue)
                                {

                                    interop.SetColor(sufficientValueColor);
                                    interop.SetActiveLayer(BuildingDesign.CAD.Helper.GetBuildingDesignLayerName(evaluatedPointsGroup.ObservedValue.Name + "3"));
                                }
                                else
                                {

                                    interop.SetColor(desiredValueColor);
                                    interop.SetActiveLayer(BuildingDesign.CAD.Helper.GetBuildingDesignLayerName(evaluatedPointsGroup.ObservedValue.Name + "2"));
                                }
                            }
                        }
                        catch (System.Exception exception)
                        {
                            ApplicationLog.Instance.AddException(exception);
                            continue;
                        }

                        // Formatted again for the label text; an empty result writes no label,
                        // although the layer and color were already set.
                        var formatedValue = System.Convert.ToString(propertyValue.FormatValueWithToTextConverter(metadata));

                        if (!string.IsNullOrEmpty(formatedValue))
                        {
                            // The label anchor starts 0.01 off the point along X and Z in the
                            // point's own space. It then passes through the point's
                            // transformation, when it has one, and through the group transform.
                            var valueTransformation = new Vector3(0.01, 0, 0.01);
                            evaluatedPoint.Transformation?.TransformPoint(ref valueTransformation);

                            evaluationTransform.TransformPoint(ref valueTransformation);

                            interop.AddMText(BuildingDesign.CAD.Helper.CreateCADPoint(interop, valueTransformation, false), 0, interop.DwgScale * 1.5, formatedValue);
                        }
                    }
                }

            }

            /* Evaluation points */
            if (Helper.ViewEvaluationPoints(material))
            {
                // Crosses go on the unsuffixed layer in white.
                interop.SetActiveLayer(BuildingDesign.CAD.Helper.GetBuildingDesignLayerName(evaluatedPointsGroup.ObservedValue.Name));
                interop.SetColor(Colors.White);
                var evaluatedPoints = Project.Helper.FindSemanticPath(evaluatedPointsGroup, "EvaluatedPoint", true);
                foreach (var evaluatedPoint in evaluatedPoints)
                {
                    // Two crossing segments, each 0.08 long, centred on the point's origin along
                    // local X and Z.
                    var linePoints = new Vector3[4] {
                         new Vector3(0.04, 0, 0),
                         new Vector3(-0.04, 0, 0),
                         new Vector3(0, 0, 0.04),
                         new Vector3(0, 0, -0.04)
                         };

                    // The ends go through the point's transformation and then the group transform,
                    // in the same order as the label anchor.
                    evaluatedPoint.Transformation.ToMatrixD3().TransformPoints(linePoints);

                    evaluationTransform.TransformPoints(linePoints);

                    // Each cross is written as two separate lines, first the X segment, then the Z
                    // segment.
                    interop.AddLine(BuildingDesign.CAD.Helper.CreateCADPoint(interop, linePoints[0], false), BuildingDesign.CAD.Helper.CreateCADPoint(interop, linePoints[1], false));
                    interop.AddLine(BuildingDesign.CAD.Helper.CreateCADPoint(interop, linePoints[2], false), BuildingDesign.CAD.Helper.CreateCADPoint(interop, linePoints[3], false));
                }
            }
        }
    }
}
