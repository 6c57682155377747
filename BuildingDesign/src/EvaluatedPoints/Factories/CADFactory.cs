/*
 * Creates an evaluated point at a location picked in an attached CAD application.
 * GetTransformation attaches through the CAD provider, focuses the CAD window, asks the user for
 * one point and returns a translation to that point, which the base factory uses to place the new
 * node. If the attach fails it returns null, so no node is created.
 */
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.CAD;
using BuildingDesign.Project;

// ReSharper disable once CheckNamespace

namespace BuildingDesign.EvaluatedPoints.Factories;

public class CADFactory : Factory
{
    #region Constructor

    public CADFactory()
        : base(Properties.Resources.OnePointFactoryName, LorsaRa.Common.Properties.Resources.Group_General) { }

    /// <inheritdoc />
    public override bool IsInteractive => true;
    #endregion

    #region Public

    /// <inheritdoc />
    public override string Id => "EvaluatedPoints_CADFactory";

    #endregion

    protected override bool ApplyCADDrawingOffset => true;

    /// <inheritdoc />
    protected override ITransformation<Vector3, double> GetTransformation()
    {
        if (!CADProvider.Instance.TryAttach(out var connection))
            return null;

        using (connection)
        {
            var cadInterop = CADProvider.Instance.ActiveInterop;
            // Focus stays on the CAD window only while the single point is being picked.
            using (cadInterop.FocusCad())
            {
                var point = cadInterop.GetOnePoint(LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmPoint);
                return MatrixD3.Translation(point);
            }
        }
    }
}
