/*
 * A point-picking tool that aligns the selected scene nodes with a CAD drawing. While the tool is
 * in its begin state, cursor movement sets the editor position, and that position is offered as
 * the only editable property. Confirming a point collects the nodes the selection would translate
 * and attaches to CAD. It then asks the user for the matching CAD point and moves every collected
 * node by the difference. The move runs inside one action-stack transaction named after the tool.
 */
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.CAD;
using BuildingDesign.Project;
using System.Collections.Generic;
using System;

namespace BuildingDesign
{
    /// <summary>
    /// Use class <c>CadDrawingSynchronizer</c> in order to sinchronize cad model with bradaza model
    /// according two selected opposite points.
    /// </summary>
    public class CadDrawingSynchronizer : LorsaRa.Modelling.Scene.ObservableWithStateMachine<LorsaRa.Math.LinearAlgebra.Vector3>
    {
        private BuildingDesign.Project.ProjectViewModel _projectViewModel;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="projectViewModel">Project view model.</param>
        public CadDrawingSynchronizer(BuildingDesign.Project.ProjectViewModel projectViewModel) : base(false, true)
        {
            // A null view model is rejected here because PointConfirmed reads the scene selection
            // and the action stack from it.
            ValidationHelper.ValidateNonNullArgument(projectViewModel, nameof(projectViewModel));
            _projectViewModel = projectViewModel;
        }

        /// <summary>
        /// Get name for this tool.
        /// </summary>
        public override string Name
        { get { return Properties.Resources.CadDrawingSynchronizer; } }

        /// <summary>
        /// Determine properties that will be edited with this tool.
        /// </summary>
        public override IEnumerable<LorsaRa.Common.PropertyDefinitions.IProperty> AvailableProperties
        {
            get
            {
                // In the end state nothing is yielded, so no property is editable.
                if (this.StateMachine.State == BeginState)
                    yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, LorsaRa.Modelling.Scene.EditorData<LorsaRa.Math.LinearAlgebra.Vector3>.PositionProperty, null);
            }
        }

        protected override string[] CreateStates()
        {
            // The array order gives the state sequence: begin first, then end.
            return new string[] { BeginState, EndState };
        }

        protected override string GetMessage(string state)
        {
            // Every state shows the same prompt.
            return Properties.Resources.CadDrawingSynchronized_SelectPoint;
        }

        protected override void PointMoved()
        {
            if (this.StateMachine.State == BeginState)
                this.EditorData.SetPosition(this.Observable.CursorPositionInWorld);
        }

        protected override void PointConfirmed(LorsaRa.Math.LinearAlgebra.Vector3 point)
        {
            base.PointConfirmed(point);

            var nodes = new List<ISceneNode<Vector3>>();
            // Fills the list with the nodes the current selection would translate; with none, CAD
            // is never attached.
            this._projectViewModel.SceneEditor.SceneManager.SelectedNodes.NodesToTranslate(nodes);

            if (nodes.Count == 0)
                return;

            using (var tr = this._projectViewModel.Model.ActionStack.BeginTransaction(this.Name))
            {
                // If attaching fails, the method returns with no node changed, and the using block
                // still disposes the transaction.
                if (!CADProvider.Instance.TryAttach(out IDisposable attach, true, null))
                    return;

                using (attach)
                {
                    var cad = CADProvider.Instance.ActiveInterop;
                    using (cad.FocusCad())
                    {
                        var pointToMove = cad.GetOnePoint(Properties.Resources.CadDrawingSynchronized_SelectPoint);
                        // A NaN point means no CAD point was obtained, so nothing moves.
                        if (pointToMove.IsNaN())
                            return;

                        // The offset runs from the confirmed model point to the CAD point, with X2
                        // zeroed so only X0 and X1 shift, e.g. (1,2,3) to (4,6,9) gives (3,4,0).
                        var translationVector = pointToMove - point;
                        translationVector.X2 = 0;

                        foreach(var n in nodes)
                            n.Transform(MatrixD3.Translation(translationVector));
                    }
                }
            }
        }
    }
}
