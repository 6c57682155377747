/*
 * Exports an evaluated-points group through an ICADInterop, taking a MatrixD3 DXF transformation.
 */
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.CAD;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.Services
{
    public interface IEvaluatedPointsGroupsExportService
    {
        void ExportEvaluatedPointsToCAD(ICADInterop interop, IEvaluatedPointsGroup evaluatedPointsGroup, MatrixD3 dxfTransformation);
    }
}
