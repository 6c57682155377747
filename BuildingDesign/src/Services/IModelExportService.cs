/*
 * Exports the given scene nodes as a model to a file path.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Services
{
    public interface IModelExportService
    {
        void ExportModel(string path, ISceneNode<Vector3>[] exportedNodes);
    }
}
