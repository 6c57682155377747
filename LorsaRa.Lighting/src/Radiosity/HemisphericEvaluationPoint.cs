/*
 * Computes the illumination at one point by summing contributions from surface elements in the
 * radiosity scene. Each contribution is weighted by (1 + cosAlpha) / 4, where cosAlpha is the
 * cosine between the point's normal and the unit direction to the element; elements with a
 * negative cosine add nothing. Direct light comes from luminescent geometries, and reflected light
 * comes from the stored direct and reflected values of illuminated geometries. Each update builds
 * a clean sum and a reduced sum; when the radiosity's FinalReductionFactor is positive, the
 * published value is the clean sum times that factor. The three daylight updates leave every value
 * unchanged.
 */
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Lighting.Radiosity {
    public class HemisphericEvaluationPoint : PlanarEvaluationPoint {
        public HemisphericEvaluationPoint(Modelling.Scene.Nodes.ISceneNode<Vector3> node, Vector3 position, Vector3 normal)
            : base(node, position, normal) {
        }

        public override void UpdateReflectedIllumination(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsContext) {
            // The rented array is sized for the largest illuminated geometry, so it holds any
            // geometry's elements. It is refilled for each geometry and handed back through
            // Recycle at the end.
            Vector3F[] viewFactorRatios = intersectionsContext.RentVector3Array(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);
            Vector3F reflectedIlluminance = Vector3F.Zero;

            var cleanReducedIlluminance = Vector3F.Zero;
            var toAddReflected = Vector3F.Zero;
            var toAddDirectClean = Vector3F.Zero;
            var toAddDirectReduced = Vector3F.Zero;
            // calculate added illumination
            foreach (var illuminatedGeometry in radiosity.IlluminatedGeometries) {
                radiosity.ComputeViewFactorRatios(Position, illuminatedGeometry, viewFactorRatios);
                for (int i = 0; i < illuminatedGeometry.SurfaceElementPositionsX1.Length; i++) {
                    // Both accumulators are reset for each element because the lines below add
                    // into them with +=.
                    toAddReflected.Set(0);
                    toAddDirectReduced.Set(0);

                    // The clean contribution uses the clean direct and reflected values, scaled
                    // channel by channel by the element's view factor ratio.
                    toAddDirectReduced.X1 += (illuminatedGeometry.CleanDirectIlluminationsX1[i] + illuminatedGeometry.CleanReflectedIlluminationsX1[i]) * viewFactorRatios[i].X1;
                    toAddDirectReduced.X2 += (illuminatedGeometry.CleanDirectIlluminationsX2[i] + illuminatedGeometry.CleanReflectedIlluminationsX2[i]) * viewFactorRatios[i].X2;
                    toAddDirectReduced.X3 += (illuminatedGeometry.CleanDirectIlluminationsX3[i] + illuminatedGeometry.CleanReflectedIlluminationsX3[i]) * viewFactorRatios[i].X3;

                    toAddReflected.X1 += (illuminatedGeometry.DirectIlluminationsX1[i] + illuminatedGeometry.ReflectedIlluminationsX1[i]) * viewFactorRatios[i].X1;
                    toAddReflected.X2 += (illuminatedGeometry.DirectIlluminationsX2[i] + illuminatedGeometry.ReflectedIlluminationsX2[i]) * viewFactorRatios[i].X2;
                    toAddReflected.X3 += (illuminatedGeometry.DirectIlluminationsX3[i] + illuminatedGeometry.ReflectedIlluminationsX3[i]) * viewFactorRatios[i].X3;

                    // Normalizing the offset first makes the dot product a cosine, so cosAlpha
                    // stays within [-1, 1].
                    float cosAlpha = (Normal.DotProduct((illuminatedGeometry.GetPosition(i) - Position).Normalized));
                    if (cosAlpha >= 0) {
                        // The weight runs from 0.5 at cosAlpha = 1 down to 0.25 at cosAlpha = 0.
                        // For example, cosAlpha = 0.6 gives 1.6 / 4 = 0.4.
                        toAddReflected *= (1 + cosAlpha) / 4;
                        toAddDirectReduced *= (1 + cosAlpha) / 4;

                        // The reduced sum also applies the geometry's reflectance reduction
                        // factor, while the clean sum applies only the reflectance spectrum.
                        Vector3F.AddProduct(ref reflectedIlluminance, toAddReflected, illuminatedGeometry.ReflectanceSpectrum, illuminatedGeometry.ReflectanceReductionFactor);
                        Vector3F.AddProduct(ref cleanReducedIlluminance, toAddDirectReduced, illuminatedGeometry.ReflectanceSpectrum);
                    }
                }
            }

            CleanReflectedIllumination = cleanReducedIlluminance;

            // A positive final factor replaces the per-geometry reductions. For example, a clean
            // sum of 100 with a factor of 0.8 publishes 80.
            if (radiosity.FinalReductionFactor > 0) {
                ReflectedIllumination = CleanReflectedIllumination * radiosity.FinalReductionFactor;
            } else {
                ReflectedIllumination = reflectedIlluminance;
            }

            intersectionsContext.Recycle(viewFactorRatios);
        }

        public override void UpdateDirectIllumination(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer) {
            var directIlluminance = Vector3F.Zero;
            var cleanIlluminance = Vector3F.Zero;
            var iterationDirectIlluminance = Vector3F.Zero;
            foreach (LuminescentGeometry luminescentGeometry in radiosity.LuminescentGeometries) {
                float distanceSquared = luminescentGeometry.Position.DistanceSquared(Position);
                // The squared distance from the geometry's position to this point selects which
                // precomputed surface level's elements are summed.
                var surfaceLevel = luminescentGeometry.SurfaceElements(distanceSquared);
                for (int i = 0; i < surfaceLevel.PositionsX1.Length; i++) {
                    Vector3F position = surfaceLevel.GetPosition(i);
                    // The value is reset so each element's contribution starts from zero before
                    // CleanLightIlluminance fills it by reference.
                    iterationDirectIlluminance.Set(0);
                    radiosity.CleanLightIlluminance(luminescentGeometry, position, surfaceLevel.AreaFractions[i], Position, ref iterationDirectIlluminance);

                    float cosAlpha = (Normal.DotProduct((position - Position).Normalized));
                    if (cosAlpha >= 0) {
                        iterationDirectIlluminance *= (1 + cosAlpha) / 4;
                        cleanIlluminance += iterationDirectIlluminance;
                        // The direct sum also takes the geometry's ReductionFactor, while the
                        // clean sum does not.
                        Vector3F.AddProduct(ref directIlluminance, iterationDirectIlluminance, luminescentGeometry.ReductionFactor);
                    }
                }
            }
            CleanDirectIllumination = cleanIlluminance;
            if (radiosity.FinalReductionFactor > 0)
                DirectIllumination = CleanDirectIllumination * radiosity.FinalReductionFactor;
            else
                DirectIllumination = directIlluminance;
        }

        public override void UpdateDirectDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer) {
        }

        public override void UpdateReflectedDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer) {
        }

        public override void UpdateTransmitDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer) {
        }
    }
}
