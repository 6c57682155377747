/*
 * Finds the scene nodes under a root that need validation, and validates a node within a project,
 * returning Item results.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;

namespace BuildingDesign.Computations.Summary.Validation
{
    public interface INodeValidationService
    {
        ISceneNode<Vector3>[] FindNodesForValidation(LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> root);
        Item[] Validate(ProjectViewModel projectViewModel, ISceneNode<Vector3> node);
    }
}
