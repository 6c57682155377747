/*
 * Base for evaluated-point factories. Subclasses supply a placement transformation, and CreateNode
 * wraps it in a new EvaluatedPoint on the project's evaluated-points layer.
 */
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Node.Factories;
using BuildingDesign.Project;

namespace BuildingDesign.EvaluatedPoints.Factories;

public abstract class Factory : BuildingDesign.Node.Factories.Factory
{
    protected abstract ITransformation<Vector3, double> GetTransformation();
    /// <inheritdoc />
    public override string UserSettingsId => "EvaluatedPointsFactory";

    /// <inheritdoc />
    protected override ISceneNode<Vector3> CreateNode()
    {
        var transformation = GetTransformation();
        // A null transformation, as from a failed or cancelled pick, means no node is created.
        if (transformation == null)
            return null;

        return new EvaluatedPoint(ProjectViewModel.Model.GetLayer(Project.Project.EvaluatedPointsLayerId)) { Transformation = transformation };
    }

        public Factory(string name, string description = null)
        : base("EvaluatedPoint", name, description) { }


}
