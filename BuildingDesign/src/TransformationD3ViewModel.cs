/*
 * This view model edits a 3D transformation and adds a CAD command that sets the offset from a
 * point picked in CAD.
 */
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using BuildingDesign.CAD;
using BuildingDesign.Project.Tree;
using BuildingDesign.Properties;
using System;
using System.Linq;
using System.Windows;


namespace BuildingDesign
{
    public class TransformationD3ViewModel : LorsaRa.Math.MVVM.TransformationD3ViewModel
    {
        public TransformationD3ViewModel()
        {
            NavigationConfiguration.NavigationType = LorsaRa.Common.MVVM.NavigationType.FullPage;
        }

        public ITransformation<Vector3, double> GlobalTransformation
        {
            get { return _globalTransformation; }
            set { this.SetValue(nameof(GlobalTransformation), _globalTransformation != value, value, ref _globalTransformation); }
        }

        protected override void InitCommands()
        {
            base.InitCommands();
            // The picking method is registered as a command under its own name, with "CAD" and
            // Resources.CADFactories as further arguments.
            Commands.Add(new Action(() =>
            {
                GetPositionFromCad();
            }), null, nameof(GetPositionFromCad), "CAD", Resources.CADFactories);
        }

        /// <summary>
        /// If attaching or picking fails, the offsets stay unchanged.
        /// </summary>
        private void GetPositionFromCad()
        {
            if (!CADProvider.Instance.TryAttach(out var b))
                return;
            var offset = Vector3.Zero;
            using (b)
            {
                using (CADProvider.Instance.ActiveInterop.FocusCad())
                {
                    var pt = CADProvider.Instance.ActiveInterop.GetOnePoint(LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmPoint);
                    if (pt.IsNaN())
                        return;
                    offset = pt;
                }
            }
            // When the view host's Tag holds a global transformation, the point is first brought
            // into the local frame.
            var global = (LorsaRa.UI.WPF.Helper.FindViewHost(this, true)?.Tag) as ITransformation<Vector3, double>;
            if (global != null)
            {
                TransformationD3 transformation = Model;
                // The current offset is converted with ConvertPositionFromCAD before the matrix is
                // read.
                transformation.Offset = Helper.ConvertPositionFromCAD(transformation.Offset);
                // The global transformation followed by the inverse of this matrix is inverted and
                // applied to the picked point.
                var localTransformation = global.Append((ITransformation<Vector3, double>)transformation.Matrix.Inverse).Inverse;
                localTransformation.TransformPoint(ref offset);
            }

            // The FromCadRotation step runs whether or not a global transformation was found, and
            // then the three coordinates are written to the offsets.
            BuildingDesignInitialization.FromCadRotation.TransformPoint(ref offset);

            OffsetX1 = offset.X1;
            OffsetX2 = offset.X2;
            OffsetX3 = offset.X3;
        }

        private ITransformation<Vector3, double> _globalTransformation;
    }
}
