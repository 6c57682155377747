/*
 * Contract for one computation method of a ComputationType. It exposes an id, a name, arrays of
 * prepare and process steps, and the observed-value ids it computes. It also decides which nodes
 * it can compute and whose changes to register, clears computed values, handles completion and
 * checks whether a Radiosity can be used.
 */
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.Project;
using LorsaRa.Lighting.Radiosity;

namespace BuildingDesign.Computations
{
    public interface IComputationMethod
    {
        ComputationType ComputationType { get; }
        string Id { get; }
        string Name { get; }
        ComputationStep[] PrepareSteps { get; }
        ComputationStep[] ProcessSteps { get; }

        string[] ComputedObservedValues { get; }

        bool CanCompute(ISceneNode<Vector3> node);
        bool ShouldRegisterNodeChanges(ISceneNode<Vector3> node);
        void ClearComputedValues(BuildingDesign.Project.ProjectViewModel projectViewModel, ISceneNode<Vector3> node, ISceneNode<Vector3> oldParent);
        void OnComputationCompleted(ProjectViewModel projectViewModel);
        bool IsRadiosityUsable(Radiosity radiosity);
    }
}
