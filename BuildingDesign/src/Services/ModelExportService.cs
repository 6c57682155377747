/*
 * Writes the given scene nodes to a model file at the given path by handing both straight to the
 * Assimp-based exporter; exceptions are not caught here.
 */
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.ModelImport;

using BuildingDesign.Properties;

using System;

namespace BuildingDesign.Services
{
    public class ModelExportService : IModelExportService
    {
        public void ExportModel(String path, ISceneNode<Vector3>[] exportedNodes)
        {
                AssimpModelImport.Export(exportedNodes, path);
        }
    }
}
