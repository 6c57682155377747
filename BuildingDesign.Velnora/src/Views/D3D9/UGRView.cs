/*
 * Draws the glare-rating results of one evaluated-points group for one DisplayedValues side, using
 * geometry from Helper.CreateGlareResultsGeometry. The material and the decimal places come from
 * UGRViewer at construction. Material and geometry are created lazily in DoUpdateViews. A change
 * to the UGR factor properties drops the geometry so that it is rebuilt.
 */
using System.ComponentModel;
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.Viewers;

namespace BuildingDesign.Velnora.Views.D3D9
{
    public class UGRView : GeometryNodeView<Vector3>
    {
        int _numberOfDecimalPlaces;
        UGRViewer.DisplayedValues _displayedValues;
        IMaterial<Vector3> _material;

        public UGRView(
            IEvaluatedPointsGroup group,
            UGRViewer.DisplayedValues displayedValues,
            IMaterial<Vector3> material,
            ISceneNodeViewer<Vector3> viewer,
            ISceneViewer<Vector3> sceneViewer,
            int numberOfDecimalPlaces)
            : base(group, null, null, viewer, sceneViewer)
        {
            _displayedValues = displayedValues;
            _material = material;
            _numberOfDecimalPlaces = numberOfDecimalPlaces;
        }

        protected override void DoUpdateViews()
        {
            // The viewer's material is installed once; later UpdateFromSettings calls on the
            // viewer do not reach this view.
            if (Material == null)
                InitMaterial(_material);
            if (Geometry == null)
                InitGeometry(CreateGeometry());
            base.DoUpdateViews();
        }

        protected override bool DoOnSceneNodePropertyChanged(object sender, PropertyChangedEventArgs e, string singlePropertyName)
        {
            if (base.DoOnSceneNodePropertyChanged(sender, e, singlePropertyName))
                return true;
            // Four names trigger a rebuild: one given as a literal string and three taken from
            // UGR's property descriptors.
            if (singlePropertyName == "UgrFactoryDesiredValue" ||
                singlePropertyName == UGR.UgrFactorMinProperty.Name ||
                singlePropertyName == UGR.UgrFactorMaxProperty.Name ||
                singlePropertyName == UGR.UgrFactorDesiredValueProperty.Name)
            {
                this.InvalidateGeometry();
                return true;
            }
            return false;
        }

        private void InvalidateGeometry()
        {
            Geometry = null;
            // A disabled view only drops its geometry; an enabled one queues an update and redraws
            // so the rebuilt geometry appears.
            if (IsEnabled)
            {
                SceneViewer.EnqueViewUpdate(this);
                SceneViewer.ForceRedraw();
            }
        }

        private IGeometry<Vector3> CreateGeometry()
        {
            IEvaluatedPointsGroup group = SceneNode as IEvaluatedPointsGroup;
            if (!(group.ObservedValue is GlareRatingBase) || group.ObservedValue.Material == null)
                return null;
            // Exactly one flag is true: Greater sets the first and Less the second, matching the
            // viewer's side.
            return Helper.CreateGlareResultsGeometry(
                group,
                _displayedValues == UGRViewer.DisplayedValues.Greater,
                _displayedValues == UGRViewer.DisplayedValues.Less,
                _numberOfDecimalPlaces);
        }
    }
}
