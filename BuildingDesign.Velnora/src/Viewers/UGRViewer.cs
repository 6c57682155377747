/*
 * Decides which glare-rating point groups get arrow views and builds those views, each instance
 * serving one DisplayedValues side. UpdateFromSettings runs from the constructor and can be called
 * again later; it reads the isoline colour and two decimal-place settings from
 * ApplicationSettings. IsCompatible filters nodes by observed value, material and a per-side
 * Helper flag. CreateView hands the cached material and the matching precision to a new UGRView.
 */
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.Views.D3D9;

namespace BuildingDesign.Velnora.Viewers
{
    public class UGRViewer : SceneNodeViewer<Vector3>
    {
        /// <summary>
        /// Decimal places for views whose observed value is UGR; any other result uses
        /// _GRNumberOfDecimalPlaces.
        /// </summary>
        int _UGRNumberOfDecimalPlaces;
        int _GRNumberOfDecimalPlaces;
        public enum DisplayedValues { Less, Greater }
        DisplayedValues _displayedValues;
        /// <summary>
        /// Passed to every view this viewer creates; UpdateFromSettings swaps the reference, so
        /// views built earlier keep the old material.
        /// </summary>
        IMaterial<Vector3> _material;

        public UGRViewer(DisplayedValues displayedValues)
            : base()
        {
            _displayedValues = displayedValues;

            UpdateFromSettings();
        }

        public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
        {
            if (!base.IsCompatible(sceneNode))
                return false;
            IEvaluatedPointValue observedValue = (sceneNode as IEvaluatedPointsGroup)?.ObservedValue;
            // Only glare-rating results qualify; a node that is not an evaluated-points group
            // yields null here and is rejected.
            if (observedValue is not GlareRatingBase)
                return false;
            if (observedValue.Material is not { } evaluationPointObservedValueMaterial)
                return false;
            // Check preferences
            // Only visible when a material is defined
            if (_displayedValues is DisplayedValues.Less && Helper.ViewLessUGRArrows(evaluationPointObservedValueMaterial))
                return true;
            if (_displayedValues == DisplayedValues.Greater && Helper.ViewGreaterUGRArrows(evaluationPointObservedValueMaterial))
                return true;
            return false;
        }

        public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
        {
            // A UGR result gets the UGR precision; any other observed value, including other
            // GlareRatingBase types, gets the GR precision.
            if ((node as IEvaluatedPointsGroup)?.ObservedValue is UGR)
                return new UGRView(node as IEvaluatedPointsGroup, _displayedValues, _material, this, sceneViewer, _UGRNumberOfDecimalPlaces);
            return new UGRView(node as IEvaluatedPointsGroup, _displayedValues, _material, this, sceneViewer, _GRNumberOfDecimalPlaces);
        }

        public void UpdateFromSettings()
        {
            // The Less side draws with the sufficient-value colour and the Greater side with the
            // insufficient-value colour.
            if(_displayedValues == DisplayedValues.Less)
                _material = Project.Helper.CreateIsolineMaterial(ApplicationSettings.Instance.GetValue<IColor>(BuildingDesign.Helper.SufficientValueColorProperty));
            else
                _material = Project.Helper.CreateIsolineMaterial(ApplicationSettings.Instance.GetValue<IColor>(BuildingDesign.Helper.InsufficientValueProperty));
            _UGRNumberOfDecimalPlaces = ApplicationSettings.Instance.GetValue<int>((LorsaRa.Common.Collections.DynamicProperty)Helper.UGRNumberOfDecimalPlacesProperty);
            _GRNumberOfDecimalPlaces = ApplicationSettings.Instance.GetValue<int>((LorsaRa.Common.Collections.DynamicProperty)Helper.GRNumberOfDecimalPlacesProperty);
        }
    }
}
