using System.Collections.Concurrent;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.Functions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;

namespace LorsaRa.Lighting.Radiosity
{
    /// <summary>
    /// Represents an (X, Y) synthesis evaluation point with focus of characteristic axis contained in a <see cref="Node"/>.
    /// </summary>
    public class CylindricEvaluationPoint : EvaluationPoint
    {
        /// <summary>
        /// This is the axis the point is sampled around. The normal toward each source is derived
        /// from it, not fixed.
        /// </summary>
        private Vector3F _axisDirection ;

        /// <summary>
        /// Constructor of <see cref="CylindricEvaluationPoint"/> objects.
        /// </summary>
        /// <param name="node">The node where the evaluation point is contained.</param>
        /// <param name="position">The evaluation point location.</param>
        /// <param name="axisDirection">The direction of the axis that passes by the position indicating its characteristic direction.</param>
        public CylindricEvaluationPoint(ISceneNode<Vector3> node, Vector3 position, Vector3 axisDirection) : base(node, position)
        {
            // The axis is used as given, so GetNormal relies on it being unit length for the
            // projections to come out right.
            _axisDirection = (Vector3F) axisDirection;
        }

        /// <summary>
        /// Returns the direction of the axis.
        /// </summary>
        public Vector3F AxisDirection => _axisDirection;

        /// <summary>
        /// Updates the value of <see cref="EvaluationPoint.ReflectedIllumination" /> to the reflected illumination on the point.
        /// </summary>
        /// <param name="radiosity">The radiosity.</param>
        /// <param name="context">A initialization intersections buffer.</param>
        public override void UpdateReflectedIllumination(Radiosity radiosity, Radiosity.IntersectionsContext context)
        {
            // The clean total weights the clean illuminations, and sum weights the reduced ones.
            // They are kept apart so FinalReductionFactor can pick between them at the end.
            Vector3F sum = Vector3F.Zero;
            Vector3F cleanSum = Vector3F.Zero;
            Vector3F viewFactors = Vector3F.Zero;
            Vector3F rawInformation = Vector3F.Zero;
            Vector3F normal = Vector3F.Zero;
            Vector3F contributions = Vector3F.Zero;
            foreach (IlluminatedGeometry geometry in radiosity.IlluminatedGeometries)
            {
                // The per-geometry accumulators are cleared here because each geometry's total is
                // scaled by that geometry's own reflectance.
                contributions.Set(0);
                rawInformation.Set(0);
                for (var i = 0; i < geometry.SurfaceElementPositionsX1.Length; i++)
                {
                    Vector3F oppositePoints = geometry.GetPosition(i);
                    // Elements lying on the axis line have no defined normal and are skipped
                    // entirely.
                    if (GetNormal(oppositePoints, ref normal))
                    {
                        viewFactors.Set(0);
                        radiosity.ViewFactor(oppositePoints, geometry.GetNormal(i), geometry.SurfaceElementAreas[i], Position, normal, ref viewFactors);
                        rawInformation.X1 += (geometry.CleanDirectIlluminationsX1[i] + geometry.CleanReflectedIlluminationsX1[i]) * viewFactors.X1;
                        rawInformation.X2 += (geometry.CleanDirectIlluminationsX2[i] + geometry.CleanReflectedIlluminationsX2[i]) * viewFactors.X2;
                        rawInformation.X3 += (geometry.CleanDirectIlluminationsX3[i] + geometry.CleanReflectedIlluminationsX3[i]) * viewFactors.X3;
                        contributions.X1 += (geometry.DirectIlluminationsX1[i] + geometry.ReflectedIlluminationsX1[i]) * viewFactors.X1;
                        contributions.X2 += (geometry.DirectIlluminationsX2[i] + geometry.ReflectedIlluminationsX2[i]) * viewFactors.X2;
                        contributions.X3 += (geometry.DirectIlluminationsX3[i] + geometry.ReflectedIlluminationsX3[i]) * viewFactors.X3;
                    }
                }
                // The per-geometry reduction factor applies only to the reduced sum, never to the
                // clean sum.
                Vector3F.AddProduct(ref sum, contributions, geometry.ReflectanceSpectrum, geometry.ReflectanceReductionFactor);
                Vector3F.AddProduct(ref cleanSum, rawInformation, geometry.ReflectanceSpectrum);
            }
            // The division by π matches the dot-product over π r² convention used for the view
            // factors.
            CleanReflectedIllumination = cleanSum / (float)System.Math.PI;
            // A positive global factor overrides the per-geometry reductions, and the reduced
            // value becomes clean times that factor. A factor of 0 or below keeps the per-geometry
            // result.
            if (radiosity.FinalReductionFactor > 0)
                ReflectedIllumination = CleanReflectedIllumination * radiosity.FinalReductionFactor;
            else
                ReflectedIllumination = sum / (float)System.Math.PI;
        }

        /// <summary>
        /// Updates the value of <see cref="EvaluationPoint.DirectIllumination"/> to the direct illumination on the point.
        /// </summary>
        /// <param name="radiosity">The radiosity.</param>
        /// <param name="intersectionsBuffer">A initialization intersections buffer.</param>
        public override void UpdateDirectIllumination(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer)
        {
            // Both totals are reset first because the loop below accumulates into them.
            DirectIllumination = Vector3F.Zero;
            CleanDirectIllumination = Vector3F.Zero;
            Vector3F normal = Vector3F.Zero;
            Vector3F cleanContribution = Vector3F.Zero;
            foreach (LuminescentGeometry geometry in radiosity.LuminescentGeometries)
            {
                float squaredDistance = geometry.Position.DistanceSquared(Position);
                // The geometry's surface elements are chosen based on its squared distance from
                // this point.
                LuminescentSurface surface = geometry.SurfaceElements(squaredDistance);
                cleanContribution.Set(0);
                for (var i = 0; i < surface.PositionsX1.Length; i++)
                {
                    Vector3F emittingPosition = surface.GetPosition(i);
                    if (GetNormal(emittingPosition, ref normal))
                    {
                        // CleanLightIlluminance adds into cleanContribution through ref, so it is
                        // cleared once per geometry above.
                        radiosity.CleanLightIlluminance(geometry, emittingPosition, surface.AreaFractions[i], Position, normal, ref cleanContribution);
                    }
                }
                CleanDirectIllumination += cleanContribution;
                DirectIllumination += cleanContribution * geometry.ReductionFactor;
            }
            CleanDirectIllumination /= (float)System.Math.PI;
            // Same rule as the reflected case: a positive global factor replaces the per-geometry
            // reductions.
            if (radiosity.FinalReductionFactor > 0)
                DirectIllumination = CleanDirectIllumination * radiosity.FinalReductionFactor;
            else
                DirectIllumination /= (float)System.Math.PI;
        }

        /// <summary>
        /// Updates the <see cref="EvaluationPoint.DirectDaylightRatio"/> with the factor of direct daylight on the point.
        /// </summary>
        /// <param name="radiosity">The radiosity.</param>
        /// <param name="intersectionsBuffer">A initialization intersections buffer.</param>
        public override void UpdateDirectDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer)
        {
        }

        /// <summary>
        /// Updates the <see cref="EvaluationPoint.ReflectedDaylightRatio"/> with the factor of reflected daylight on the point.
        /// </summary>
        /// <param name="radiosity">The radiosity.</param>
        /// <param name="intersectionsBuffer">A initialization intersections buffer.</param>
        public override void UpdateReflectedDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer)
        {
        }

        /// <summary>
        /// Updates the <see cref="EvaluationPoint.DirectDaylightRatio"/> with the factor of transmitted daylight on the point.
        /// </summary>
        /// <param name="radiosity">The radiosity.</param>
        /// <param name="intersectionsBuffer">A initialization intersections buffer.</param>
        public override void UpdateTransmitDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer)
        {
        }

        /// <summary>
        /// Builds a unit normal perpendicular to the axis that points toward the source. It returns
        /// false when the source direction is parallel to the axis.
        /// </summary>
        private bool GetNormal(Vector3F sourcePosition, ref Vector3F normal)
        {
            // If the source equals Position, this normalizes a zero vector.
            Vector3F direction = (Position - sourcePosition).Normalized;
            normal = direction.CrossProduct(AxisDirection);
            if (normal.NormSquared < 1e-15) return false;  // Arbitrary small number.
            // Crossing twice removes the axial part, leaving the component of the direction that
            // is perpendicular to the axis.
            normal = normal.CrossProduct(AxisDirection);
            if (normal.NormSquared < 1e-15) return false;  // Arbitrary small number.
            normal.Normalize();
            // The double cross product points away from the source, so it is flipped to face it.
            if (normal.DotProduct(-direction) < 0)
                normal = -normal;
            return true;
        }
    }
}
