/*
 * Edits the rotation part of a 3D transformation as three Euler angles, held in radians and shown
 * in degrees. When the model changes, its matrix is decomposed and the quaternion is turned into
 * angles. When any angle changes, a new matrix is built from identity using the rotation of all
 * three angles and the old translation. The _skipChange flag guards both directions so neither
 * update feeds back into the other.
 */
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Math;
using LorsaRa.Math.GeometricAlgebra;
using LorsaRa.Math.LinearAlgebra;

using static LorsaRa.Common.Qualities.SI.Derived;
using static LorsaRa.Common.Qualities.Units;

namespace BuildingDesign
{
    public class RotationEditorViewModel : SimpleViewModelBase<ITransformation<Vector3, double>>
    {
        public static readonly IProperty AngleX1IProperty;
        public static readonly IProperty AngleX2IProperty;
        public static readonly IProperty AngleX3IProperty;

        /// <summary>
        /// True while one branch of DoOnPropertyChanged is writing properties, so the change
        /// notifications it raises are ignored.
        /// </summary>
        private bool _skipChange;
        private double _angleX1;
        private double _angleX2;
        private double _angleX3;

        static RotationEditorViewModel()
        {
            // The property metadata stores each angle in radians, displays it in degrees, and
            // labels the three angles X, Y and Z.
            AngleX1IProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<RotationEditorViewModel>(nameof(AngleX1));
            Metadata.Quality[AngleX1IProperty.Metadata] = Radian;
            Metadata.DisplayQuality[AngleX1IProperty.Metadata] = ArcDegree;
            Metadata.Name[AngleX1IProperty.Metadata] = "X";

            AngleX2IProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<RotationEditorViewModel>(nameof(AngleX2));
            Metadata.Name[AngleX2IProperty.Metadata] = "Y";
            Metadata.Quality[AngleX2IProperty.Metadata] = Radian;
            Metadata.DisplayQuality[AngleX2IProperty.Metadata] = ArcDegree;

            AngleX3IProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<RotationEditorViewModel>(nameof(AngleX3));
            Metadata.Name[AngleX3IProperty.Metadata] = "Z";
            Metadata.Quality[AngleX3IProperty.Metadata] = Radian;
            Metadata.DisplayQuality[AngleX3IProperty.Metadata] = ArcDegree;
        }

        public RotationEditorViewModel()
        {
            NavigationConfiguration.NavigationType = NavigationType.Modal;
        }

        public double AngleX1
        {
            get => _angleX1;
            set { SetValue(nameof(AngleX1), _angleX1 != value, value, ref _angleX1, true); }
        }

        public double AngleX2
        {
            get => _angleX2;
            set { SetValue(nameof(AngleX2), _angleX2 != value, value, ref _angleX2, true); }
        }

        public double AngleX3
        {
            get => _angleX3;
            set { SetValue(nameof(AngleX3), _angleX3 != value, value, ref _angleX3, true); }
        }

        protected override void InitCommands()
        {
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            // The base call comes first so notifications still go out, while _skipChange
            // suppresses only the synchronisation.
            if (_skipChange) return;

            if (propertyName == nameof(Model))
            {
                _skipChange = true;
                if (Model == null)
                {
                    AngleX1 = AngleX2 = AngleX3 = 0;
                }
                else
                {
                    var transformation = Model.ToMatrixD3();
                    transformation.Decompose(out var q, out var s, out var offset);
                    // The second and third Euler outputs are swapped into AngleX3 and AngleX2.
                    // FromEulers below takes them in the same swapped order, so a round trip
                    // returns the same rotation. The scale and offset from Decompose are not used
                    // here.
                    q.ToEulerAngels(out var a1, out var a2, out var a3);
                    AngleX1 = a1;
                    AngleX2 = a3;
                    AngleX3 = a2;
                }
                _skipChange = false;
            }

            if ((propertyName == nameof(AngleX1)) ||
                (propertyName == nameof(AngleX2)) ||
                (propertyName == nameof(AngleX3)))
            {
                _skipChange = true;
                var transform = MatrixD3.Identity;
                // Only the existing translation is carried over; any scale in the old model is
                // dropped because the matrix starts from identity.
                var offset = Model.ToMatrixD3().Offset;

                transform.Rotate(Quaternion.FromEulers(_angleX1, _angleX3, _angleX2));
                transform.Offset = offset;
                // Assigning Model raises its change while _skipChange is set, so the angles are
                // not recomputed from the new matrix.
                Model = transform;
                _skipChange = false;
            }
        }
    }
}
