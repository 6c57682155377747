using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views.D3;
using BuildingDesign.Project;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Views.D3D9;
using System;
using System.Collections.Generic;
using LorsaRa.Modelling.Scene.Materials;

namespace BuildingDesign.Viewers.D3D9
{
    public class EvaluationPointsIsolinesViewer : NodesToIsolinesViewer
    {
        /// <summary>
        /// The above material
        /// </summary>
        CurveMaterial<Vector3> _aboveMaterial;

        /// <summary>
        /// The below material
        /// </summary>
        CurveMaterial<Vector3> _belowMaterial;

        /// <summary>
        /// The desired material
        /// </summary>
        CurveMaterial<Vector3> _desiredMaterial;

        /// <summary>
        /// Create an EvaluationPointsIsolinesViewer for the given displayed values.
        /// </summary>
        public EvaluationPointsIsolinesViewer(DisplayedValues dispValues) : base(null, string.Empty, GetValue, null)
        {
            this.DisplayedValue = dispValues;
            // Materials are read once at construction; later changes to the colour settings apply
            // only after UpdateFromSettings is called again.
            UpdateFromSettings();
        }

        #region Public Methods

        public DisplayedValues DisplayedValue { get; }

        /// <summary>
        /// Is this viewer compatible to this scene node? Attention, implementation
        /// must test for compatibility two reasons: 1) because views are created clone
        /// based and 2) because views are part of project file format.
        /// </summary>
        public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
        {
            if (!base.IsCompatible(sceneNode))
            {
                return false;
            }

            EvaluatedPointValueMaterial g = (sceneNode as IEvaluatedPointsGroup)?.ObservedValue?.Material;
            if (g == null)
            {
                return false;
            }

            //We check if the values should be shown
            return Helper.ViewIsoLines(g);
        }

        /// <summary>
        /// Get value of Evaluated points
        /// </summary>
        /// <param name="evaluatedPoints">List of evaluated points</param>
        /// <returns></returns>
        public static double[] GetValue(IList<ISceneNode<Vector3>> evaluatedPoints)
        {
            if(evaluatedPoints.IsNullOrEmpty())
            {
                return null;
            }

            // All points are assumed to share the first point's group, and every value is read
            // with that group's property.
            IEvaluatedPointsGroup group = evaluatedPoints[0].FindSemanticParent("EvaluatedPointsGroup")
                as IEvaluatedPointsGroup;

            // Null signals "no values"; an empty or null list gives the same.
            if(group == null || group.ObservedValue == null) 
            {
                return null;
            }
            double[] results = new double[evaluatedPoints.Count];
            for (int i = 0; i < evaluatedPoints.Count; i++)
            {
                try
                {
                    // Points whose value cannot be converted become NaN, so the array keeps one
                    // entry per point in input order.
                    results[i] = Convert.ToDouble(evaluatedPoints[i].DP[group.ObservedValue.Property]);
                }
                catch
                {
                    //Add NaN value we know this tries to convert some of the non valid nodes 
                    results[i] = Double.NaN;
                }
            }

            return results;
        }

        /// <summary>
        /// Create a new view instance that is bound to the current viewer. Viewers
        /// must return a view for a particular scene node with a particular viewer
        /// only once.
        /// </summary>
        public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node,
            ISceneViewer<Vector3> sceneViewer)
        {
            // A non-group node makes this cast null and the next line throw; the caller is
            // expected to have checked IsCompatible first.
            IEvaluatedPointsGroup evaluationPointsGroup = node as IEvaluatedPointsGroup;

            if (evaluationPointsGroup.ObservedValue == null || evaluationPointsGroup.ObservedValue.Material == null)
            {
                return null;
            }

            //Choose the correct curve material from our evaluated points. Assigment is done in properties by default to the proper group type i.e. above to above
            //but if that group has a change in directionality (i.e. UGR, Direct Glare) we may need to invert the material used.
            CurveMaterial<Vector3> curveMaterial;
            // Glare-type values swap Above and Below, so the colour matches the meaning: failing
            // lines use the insufficient colour either way.
            DisplayedValues lineType = EvaluationPointsGroupValuesViewer.GetDisplayedValue(DisplayedValue, evaluationPointsGroup.ObservedValue.Id);
            switch (lineType)
            {
                case DisplayedValues.Below:
                    curveMaterial = _belowMaterial;
                    break;

                case DisplayedValues.Above:
                    curveMaterial = _aboveMaterial;
                    break;
                    
                // Good and any other value use the desired-value colour.
                default:
                    curveMaterial = _desiredMaterial;
                    break;
            }

            if (curveMaterial == null)
            {
                return null;
            }
            // The view gets the requested DisplayedValue, not the swapped lineType; only the
            // material choice uses the swap.
            return new EvaluationPointsIsolinesView(evaluationPointsGroup, curveMaterial, base.ValueGetter, DisplayedValue, this, sceneViewer);
        }

        /// <summary>
        /// Update the isoline materials from the application settings (sufficient, insufficient and desired value colors)
        /// </summary>
        public void UpdateFromSettings()
        {
            _aboveMaterial = Project.Helper.CreateIsolineMaterial(ApplicationSettings.Instance.GetValue<IColor>(Helper.SufficientValueColorProperty));

            _belowMaterial = Project.Helper.CreateIsolineMaterial(ApplicationSettings.Instance.GetValue<IColor>(Helper.InsufficientValueProperty));

             _desiredMaterial = Project.Helper.CreateIsolineMaterial(ApplicationSettings.Instance.GetValue<IColor>(Helper.DesiredValueColorProperty));
        }
        #endregion
    }
}
