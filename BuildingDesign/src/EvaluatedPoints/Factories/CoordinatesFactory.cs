/*
 * Non-interactive evaluated-point factory whose transformation is always the identity, so a node
 * is created without any user pick.
 */
using System;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign;
using BuildingDesign.Node.Factories;
using BuildingDesign.Project;

namespace BuildingDesign.EvaluatedPoints.Factories;
public class CoordinatesFactory : BuildingDesign.EvaluatedPoints.Factories.Factory
{
    #region Constructor

    public CoordinatesFactory()
        : base(Properties.Resources.CoordinatesEvaluatedPointFactoryName, LorsaRa.Common.Properties.Resources.Group_General) { }

    /// <inheritdoc />
    public override bool IsInteractive => false;
    #endregion

    #region Public

    /// <inheritdoc />
    public override string Id => "EvaluatedPoints_CoordinatesFactory";

    #endregion

    /// <inheritdoc />
    protected override LorsaRa.Math.LinearAlgebra.ITransformation<LorsaRa.Math.LinearAlgebra.Vector3, double> GetTransformation()
    {
        // Never null, so the base CreateNode always builds a point, placed with no translation.
        return MatrixD3.Identity;
    }
}
