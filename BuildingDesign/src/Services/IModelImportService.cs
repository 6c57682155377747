/*
 * Imports models from one or more paths into one scene node.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Services
{
    public interface IModelImportService
    {
        ISceneNode<Vector3> ImportModel(string[] paths);
    }
}
