/*
 * Computes the lighting values of one evaluation point on a surface, given by a position and a
 * normal, for a radiosity solution: direct and reflected artificial illumination, and direct,
 * transmitted and reflected daylight ratios. Direct values come from luminescent geometries, the
 * sky, openings to the exterior and solar tubes. Reflected and transmitted values weight each
 * illuminated geometry's per-element arrays with view factors computed from this point. Scratch
 * arrays and lists are rented from the Radiosity.IntersectionsContext and recycled before
 * returning. UpdateTransmitDaylight adds to DirectDaylightRatio, which UpdateDirectDaylight
 * assigns, so it must run after it.
 */
using System;
using System.Collections.Generic;

using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.Radiosity
{
    /// <summary>
    /// Planar evaluation point class.
    /// </summary>
    public class PlanarEvaluationPoint : EvaluationPoint, IPlanarEvaluationPoint
    {
        /// <summary>
        /// Single-precision copy of the surface normal, used for every view-factor and illuminance
        /// call made from this point.
        /// </summary>
        Vector3F _normal;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlanarEvaluationPoint"/> class.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="position">The position.</param>
        /// <param name="normal">The normal.</param>
        public PlanarEvaluationPoint(ISceneNode<Vector3> node, Vector3 position, Vector3 normal)
            : base(node, position) => _normal = (Vector3F)normal;

        /// <summary>
        /// Leaves _normal at its default value; only code inside this class can use this
        /// constructor.
        /// </summary>
        PlanarEvaluationPoint() : base() { }

        /// <summary>
        /// Gets the normal.
        /// </summary>
        public Vector3F Normal
        {
            get => _normal;
            // Subclasses may replace the normal; every later update then uses the new value.
            protected set => _normal = value;
        }

        /// <inheritdoc/>
        public override void UpdateReflectedIllumination(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsContext)
        {
            // With transparency, view factors differ per colour channel, so three arrays are
            // filled instead of the context's single shared buffer.
            if (radiosity.UseTransparency)
            {
                // Two sums are built: the clean one from the Clean* arrays without reduction, and
                // the reduced one from the plain arrays scaled per geometry by
                // ReflectanceReductionFactor.
                var cleanReflectedIllumination = Vector3F.Zero;
                var reducedIllumination = Vector3F.Zero;

                // When ComputeArtificial is false both sums stay zero, so both reflected values
                // are set to zero.
                if (radiosity.ComputeArtificial)
                {
                    // Each array is sized to the largest element count of any illuminated
                    // geometry, so one rental fits every geometry in the loop.
                    var viewFactorarr = intersectionsContext.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);
                    var greenviewFactorarr = intersectionsContext.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);
                    var blueviewFactorarr = intersectionsContext.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);

                    // Read once before the loop so that every geometry's view-factor computation
                    // gets the same position and normal.
                    var position = Position;
                    var normal = Normal;


                    foreach (var geometry in radiosity.IlluminatedGeometries)
                    {
                        // Fills the three arrays for this geometry, overwriting the previous
                        // geometry's values; they must be consumed before the next iteration.
                        radiosity.ComputeViewFactorRatiosWithTransparency(intersectionsContext, position, normal,
                            geometry, viewFactorarr, greenviewFactorarr, blueviewFactorarr);

                        // Each call combines the geometry's per-element direct and reflected
                        // arrays with one channel's view factors into one float, using that
                        // geometry's own array length as the element count.
                        var direct = Helper.AddAndMultiplySimd(geometry.CleanDirectIlluminationsX1, geometry.CleanReflectedIlluminationsX1, viewFactorarr, geometry.CleanDirectIlluminationsX1.Length);
                        var greenDirect = Helper.AddAndMultiplySimd(geometry.CleanDirectIlluminationsX2, geometry.CleanReflectedIlluminationsX2, greenviewFactorarr, geometry.CleanDirectIlluminationsX2.Length);
                        var blueDirect = Helper.AddAndMultiplySimd(geometry.CleanDirectIlluminationsX3, geometry.CleanReflectedIlluminationsX3, blueviewFactorarr, geometry.CleanDirectIlluminationsX3.Length);

                        var redirect = Helper.AddAndMultiplySimd(geometry.DirectIlluminationsX1, geometry.ReflectedIlluminationsX1, viewFactorarr, geometry.DirectIlluminationsX1.Length);
                        var greenReDirect = Helper.AddAndMultiplySimd(geometry.DirectIlluminationsX2, geometry.ReflectedIlluminationsX2, greenviewFactorarr, geometry.DirectIlluminationsX2.Length);
                        var blueReDirect = Helper.AddAndMultiplySimd(geometry.DirectIlluminationsX3, geometry.ReflectedIlluminationsX3, blueviewFactorarr, geometry.DirectIlluminationsX3.Length);


                        // The reduced sum applies the geometry's ReflectanceReductionFactor on top
                        // of its reflectance; for example redirect 4, reflectance 0.5 and factor
                        // 0.8 add 1.6 to X1.
                        reducedIllumination.X1 += redirect * geometry.ReflectanceSpectrum.X1 * geometry.ReflectanceReductionFactor;
                        reducedIllumination.X2 += (greenReDirect) * geometry.ReflectanceSpectrum.X2 * geometry.ReflectanceReductionFactor;
                        reducedIllumination.X3 += (blueReDirect) * geometry.ReflectanceSpectrum.X3 * geometry.ReflectanceReductionFactor;

                        // The clean sum uses only the reflectance, so with the same numbers it
                        // gains 2.
                        cleanReflectedIllumination.X1 += direct * geometry.ReflectanceSpectrum.X1;
                        cleanReflectedIllumination.X2 += greenDirect * geometry.ReflectanceSpectrum.X2;
                        cleanReflectedIllumination.X3 += (blueDirect) * geometry.ReflectanceSpectrum.X3;
                    }

                    // Returns the rented arrays to the context once all geometries have been
                    // processed.
                    intersectionsContext.Recycle(viewFactorarr);
                    intersectionsContext.Recycle(greenviewFactorarr);
                    intersectionsContext.Recycle(blueviewFactorarr);
                }

                // The clean value is always stored, whichever reflected value is chosen below.
                CleanReflectedIllumination = cleanReflectedIllumination;

                // A positive FinalReductionFactor overrides the per-geometry reductions: a clean
                // value of (10, 10, 10) with factor 0.8 gives (8, 8, 8); zero or a negative factor
                // keeps the reduced sum.
                if (radiosity.FinalReductionFactor > 0f)
                    ReflectedIllumination = cleanReflectedIllumination * radiosity.FinalReductionFactor;
                else
                    ReflectedIllumination = reducedIllumination;
            }
            else
            {
                // Same two sums as above, but with one view-factor array shared by all three
                // channels.
                var reducedIllumination = Vector3F.Zero;
                {
                    var cleanReflectedIllumination = Vector3F.Zero;
                    if (radiosity.ComputeArtificial)
                    {
                        var position = Position;
                        var normal = Normal;

                        foreach (var geometry in radiosity.IlluminatedGeometries)
                        {
                            // The clean direct array's length is used as the element count for all
                            // six combinations of this geometry.
                            var totalCount = geometry.CleanDirectIlluminationsX1.Length;
                            // Writes into the context's shared ViewFactors buffer, which the next
                            // geometry's call overwrites.
                            radiosity.ComputeViewFactorRatiosWithoutTransparency(intersectionsContext, position, normal, geometry);

                            // Taken from the context after the call, so it holds this geometry's
                            // view factors.
                            var viewFactors = intersectionsContext.ViewFactorRatioBuffers.ViewFactors;

                            var cleanRedirect = Helper.AddAndMultiplySimd(geometry.CleanDirectIlluminationsX1, geometry.CleanReflectedIlluminationsX1, viewFactors, totalCount);
                            var cleanGreenDirect = Helper.AddAndMultiplySimd(geometry.CleanDirectIlluminationsX2, geometry.CleanReflectedIlluminationsX2, viewFactors, totalCount);
                            var cleanBlueDirect = Helper.AddAndMultiplySimd(geometry.CleanDirectIlluminationsX3, geometry.CleanReflectedIlluminationsX3, viewFactors, totalCount);

                            var redirect = Helper.AddAndMultiplySimd(geometry.DirectIlluminationsX1, geometry.ReflectedIlluminationsX1, viewFactors, totalCount);
                            var greenReDirect = Helper.AddAndMultiplySimd(geometry.DirectIlluminationsX2, geometry.ReflectedIlluminationsX2, viewFactors, totalCount);
                            var blueReDirect = Helper.AddAndMultiplySimd(geometry.DirectIlluminationsX3, geometry.ReflectedIlluminationsX3, viewFactors, totalCount);

                            // Reduced sum scaled by reflectance and ReflectanceReductionFactor, as
                            // in the transparency branch.
                            reducedIllumination.X1 += redirect * geometry.ReflectanceSpectrum.X1 * geometry.ReflectanceReductionFactor;
                            reducedIllumination.X2 += (greenReDirect) * geometry.ReflectanceSpectrum.X2 * geometry.ReflectanceReductionFactor;
                            reducedIllumination.X3 += (blueReDirect) * geometry.ReflectanceSpectrum.X3 * geometry.ReflectanceReductionFactor;

                            // Clean sum scaled by reflectance only.
                            cleanReflectedIllumination.X1 += cleanRedirect * geometry.ReflectanceSpectrum.X1;
                            cleanReflectedIllumination.X2 += (cleanGreenDirect) * geometry.ReflectanceSpectrum.X2;
                            cleanReflectedIllumination.X3 += (cleanBlueDirect) * geometry.ReflectanceSpectrum.X3;
                        }
                    }
                    CleanReflectedIllumination = cleanReflectedIllumination;

                    // Same choice as the transparency branch: a positive FinalReductionFactor
                    // scales the clean value, otherwise the reduced sum is kept.
                    if (radiosity.FinalReductionFactor > 0f)
                        ReflectedIllumination = cleanReflectedIllumination * radiosity.FinalReductionFactor;
                    else
                        ReflectedIllumination = reducedIllumination;
                }
            }
        }

        /// <inheritdoc/>
        public override void UpdateDirectIllumination(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsContext)
        {
            // The clean sum adds every light's illuminance unscaled; the reduced sum scales each
            // light by its own ReductionFactor. For lights giving 100 and 50 with factors 0.5 and
            // 1, clean is 150 and reduced is 100.
            var cleanDirectIllumination = Vector3F.Zero;
            var reducedIllumination = Vector3F.Zero;

            foreach (var geometry in radiosity.LuminescentGeometries)
            {
                // The squared distance from the light to this point is passed on to pick the
                // element set used for that light.
                var distanceSquared = geometry.Position.DistanceSquared(Position);
                var surfaceElements = geometry.SurfaceElements(distanceSquared);
                // Reset for each light so that the reduction factor applies to this light's
                // contribution alone.
                var vector = Vector3F.Zero;
                radiosity.CleanLightIlluminance(geometry, surfaceElements, Position, Normal, intersectionsContext, ref vector);
                cleanDirectIllumination += vector;
                // Adds this light's illuminance scaled by its ReductionFactor to the reduced sum.
                Vector3F.AddProduct(ref reducedIllumination, vector, geometry.ReductionFactor);
            }
            CleanDirectIllumination = cleanDirectIllumination;

            // As for reflected illumination, a positive FinalReductionFactor replaces the reduced
            // sum with a scaled clean sum.
            if (radiosity.FinalReductionFactor > 0f)
                DirectIllumination = cleanDirectIllumination * radiosity.FinalReductionFactor;
            else
                DirectIllumination = reducedIllumination;
        }

        /// <summary>
        /// Adds to transmitDaylight the daylight that reaches the point from illuminated geometries
        /// of the radiosity on the far side of one opening side. Each view factor is kept only when
        /// the line to the element passes through the opening, and is then scaled by the opening's
        /// factors.
        /// </summary>
        static void AddTransmitDaylight(Radiosity radiosity, Vector3F position, Vector3F normal, OpeningSide openingSide, Radiosity.IntersectionsContext context, Frustum frustum, ref Vector3F transmitDaylight)
        {
            // Geometries, view factors and daylight ratios are taken from the outer radiosity, not
            // from the point's own radiosity.
            var radiosity2 = openingSide.OuterRadiosity;
            // The angle is measured against the reversed normal of the opening side.
            var openingNormal = openingSide.Normal.Negated;

            // Sized to the largest element count in the outer radiosity, so the arrays fit any of
            // its geometries.
            var viewFactorarr = context.RentFloatArray(openingSide.OuterRadiosity.MaxSurfaceElementsInOneIlluminatedGeometry);
            var greenviewFactorarr = context.RentFloatArray(openingSide.OuterRadiosity.MaxSurfaceElementsInOneIlluminatedGeometry);
            var blueviewFactorarr = context.RentFloatArray(openingSide.OuterRadiosity.MaxSurfaceElementsInOneIlluminatedGeometry);

            // Only the outer geometries that the BVH reports as intersecting the frustum through
            // the opening are examined.
            var intersectingGeometries = context.RentIlluminatedGeometryList();
            var pos = (Vector3)position;
            radiosity2.IlluminatedGeometryBVH.AddIntersectables(intersectingGeometries, frustum, 1e-6);

            foreach (var illuminatedGeometry in intersectingGeometries)
            {
                // The single shared buffer is used only when neither radiosity uses transparency;
                // otherwise the per-channel branch below runs.
                if (!radiosity.UseTransparency && !radiosity2.UseTransparency)
                {
                    radiosity2.ComputeViewFactorRatiosWithoutTransparency(
                        context, position, normal, illuminatedGeometry);

                    // The element count comes from the geometry's position array and is also the
                    // count for the daylight sums.
                    var totalCount = illuminatedGeometry.SurfaceElementPositionsX1.Length;
                    {

                        for (var i = 0; i < totalCount; i++)
                        {
                            // Elements with zero view factor are skipped, since scaling cannot
                            // change their contribution.
                            if (context.ViewFactorRatioBuffers.ViewFactors[i] > 0)
                            {
                                var direction = illuminatedGeometry.GetPosition(i) - position;
                                // The unnormalized vector is kept for the intersection test, so
                                // the segment ends at the element and only openings between the
                                // point and the element count.
                                var direction3 = (Vector3)direction;
                                direction.Normalize();

                                // Segment test from this point to the element against the opening
                                // side's own shape.
                                if (openingSide.Intersectable.Intersects(
                                       pos, direction3, LineTypes.Segment, 1e-6))
                                {
                                    // Scales the view factor by reduction, pollution and the
                                    // characteristic at the incidence angle. The normal or its
                                    // negation is chosen so that it and the direction have a
                                    // non-negative dot product, so the angle does not depend on
                                    // which way the side faces.
                                    context.ViewFactorRatioBuffers.ViewFactors[i] *=
                                    openingSide.ReductionFactor *
                                    openingSide.PolutionFactor *
                            openingSide.EvaluateCharacteristic((float)(direction.DotProduct(openingNormal) >= 0 ?
                                Math.LinearAlgebra.Helper.AngleNormalized(direction, openingNormal) :
                                Math.LinearAlgebra.Helper.AngleNormalized(direction, openingNormal.Negated)));
                                }
                                else
                                    context.ViewFactorRatioBuffers.ViewFactors[i] = 0;
                            }
                        }

                        // Adds the geometry's direct plus reflected daylight ratios, weighted by
                        // the adjusted view factors and its reflectance, into each channel.
                        transmitDaylight.X1 += Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX1,
                            illuminatedGeometry.ReflectedDaylightRatiosX1, context.ViewFactorRatioBuffers.ViewFactors, totalCount)
                            * illuminatedGeometry.ReflectanceSpectrum.X1;
                        transmitDaylight.X2 += Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX2,
                       illuminatedGeometry.ReflectedDaylightRatiosX2, context.ViewFactorRatioBuffers.ViewFactors, totalCount)
                            * illuminatedGeometry.ReflectanceSpectrum.X2;
                        transmitDaylight.X3 += Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX3,
                        illuminatedGeometry.ReflectedDaylightRatiosX3, context.ViewFactorRatioBuffers.ViewFactors,
                       totalCount) * illuminatedGeometry.ReflectanceSpectrum.X3;
                    }
                }
                else
                {
                    // Fills the three per-channel arrays for this outer geometry using the outer
                    // radiosity's settings.
                    radiosity2.ComputeViewFactorRatiosWithTransparency(
                                                context, position, normal, illuminatedGeometry,
                                                viewFactorarr, greenviewFactorarr, blueviewFactorarr);

                    var totalCount = illuminatedGeometry.SurfaceElementPositionsX1.Length;

                    for (var i = 0; i < totalCount; i++)
                    {
                        // An element is examined if any of its channels has a positive view
                        // factor.
                        if (viewFactorarr[i] > 0 || greenviewFactorarr[i] > 0 || blueviewFactorarr[i] > 0)
                        {
                            var direction = illuminatedGeometry.GetPosition(i) - position;
                            var direction3 = (Vector3)direction;
                            direction.Normalize();
                            {
                                // If the segment to the element misses the opening, all three
                                // channels are zeroed, so that element adds nothing.
                                if (openingSide.Intersectable.Intersects(
                                       pos, direction3, LineTypes.Segment, 1e-6))
                                {
                                    var angle = direction.DotProduct(openingNormal) >= 0 ?
                                        Math.LinearAlgebra.Helper.AngleNormalized(direction, openingNormal) :
                                        Math.LinearAlgebra.Helper.AngleNormalized(direction, openingNormal.Negated);

                                    // One scale value is shared by all three channels: the
                                    // characteristic at the angle, times reduction, times
                                    // pollution.
                                    var value = (float)openingSide.EvaluateCharacteristic(angle) * openingSide.ReductionFactor * openingSide.PolutionFactor;

                                    viewFactorarr[i] *= value;
                                    greenviewFactorarr[i] *= value;
                                    blueviewFactorarr[i] *= value;
                                }
                                else
                                {
                                    viewFactorarr[i] = 0;
                                    greenviewFactorarr[i] = 0;
                                    blueviewFactorarr[i] = 0;
                                }
                            }
                        }
                    }

                    // Each channel sums its own weighted daylight ratios over the same element
                    // count.
                    var redirect = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX1, illuminatedGeometry.ReflectedDaylightRatiosX1, viewFactorarr, totalCount);
                    var greenReDirect = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX2, illuminatedGeometry.ReflectedDaylightRatiosX2, greenviewFactorarr, totalCount);
                    var blueReDirect = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX3, illuminatedGeometry.ReflectedDaylightRatiosX3, blueviewFactorarr, totalCount);

                    transmitDaylight.X1 += redirect * illuminatedGeometry.ReflectanceSpectrum.X1;
                    transmitDaylight.X2 += (greenReDirect) * illuminatedGeometry.ReflectanceSpectrum.X2;
                    transmitDaylight.X3 += (blueReDirect) * illuminatedGeometry.ReflectanceSpectrum.X3;
                }
            }

            // All rented arrays and the geometry list go back to the context before returning.
            context.Recycle(viewFactorarr);
            context.Recycle(greenviewFactorarr);
            context.Recycle(blueviewFactorarr);
            context.Recycle(intersectingGeometries);
        }

        /// <summary>
        /// Checks the openings in other radiosities.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="normalizedDirection">The normalized direction.</param>
        /// <param name="openingSides">The opening sides.</param>
        /// <param name="transmitRatio">The transmit ratio.</param>
        public static void CheckOpeningsInOtherRadiosities(Vector3 position, Vector3 normalizedDirection, List<OpeningSide> openingSides, ref float transmitRatio)
        {
            // Single-precision direction used for the dot product and angle; the intersection test
            // uses the double-precision inputs.
            var directionF = (Vector3F)normalizedDirection;
            // Tracks the node of the last opening side that matched, so a side that belongs to the
            // same node as the one matched just before it is not applied again.
            ISceneNode<Vector3> node = null;
            foreach (var openingSide in openingSides)
            {
                // Ray test, unbounded in the direction, unlike the segment tests used for
                // transmitted daylight. Example: sides A1 and A2 of one node, both hit and next to
                // each other in the list, scale the ratio once.
                if ((!ReferenceEquals(openingSide.Node, node)) && openingSide.Intersectable.Intersects(position, normalizedDirection, LineTypes.Ray, 1e-6))
                {
                    node = openingSide.Node;
                    var normal = openingSide.Normal;
                    var angle = directionF.DotProduct(normal) >= 0 ?
                        Math.LinearAlgebra.Helper.AngleNormalized(directionF, normal) :
                    Math.LinearAlgebra.Helper.AngleNormalized(directionF, normal.Negated);

                    // transmitRatio is multiplied, not assigned, so the caller supplies the
                    // starting value and several openings combine as a product.
                    transmitRatio *= openingSide.EvaluateCharacteristic((float)angle);
                    transmitRatio *= openingSide.ReductionFactor * openingSide.PolutionFactor;
                }
            }
        }

        /// <summary>
        /// Gets the transmit daylight.
        /// </summary>
        /// <param name="radiosity">The radiosity.</param>
        /// <param name="position">The position.</param>
        /// <param name="normal">The normal.</param>
        /// <param name="frustum">The frustum.</param>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public static Vector3F GetTransmitDaylight(Radiosity radiosity, Vector3F position, Vector3F normal, ref Frustum frustum, Radiosity.IntersectionsContext context)
        {
            // Sum of the transmitted daylight over every opening of this radiosity that passes the
            // cone test.
            var result = Vector3F.Zero;

            var positionD = (Vector3)position;
            var normalD = (Vector3)normal;

            foreach (var openingSide in radiosity.Openings)
            {
                // Skips openings whose bounding box lies outside the cone around the normal set by
                // IlluminatedGeometry.TanAngleSqPlusOne.
                if (Math.LinearAlgebra.Geometry.D3.Helper.AABBConeIntersectWithSquaredAngle((Vector3)openingSide.Position, openingSide.BoundingBoxHalfSize,
                    positionD, normalD, IlluminatedGeometry.TanAngleSqPlusOne))
                {
                    // Sets the caller's frustum from this point through the opening's corner
                    // points; AddTransmitDaylight then uses it to collect the outer geometries.
                    Frustum.SetupFrustum(ref frustum, positionD, openingSide.OpeningCornerPoints);

                    AddTransmitDaylight(radiosity, position, normal, openingSide, context, frustum, ref result);
                }
            }

            return result;
        }

        /// <summary>
        /// Updates the direct daylight daylight.
        /// </summary>
        /// <param name="radiosity">The radiosity.</param>
        /// <param name="position">The position.</param>
        /// <param name="normal">The normal.</param>
        /// <param name="context">The context.</param>
        /// <param name="directDaylightRatio">The direct daylight ratio.</param>
        public static void UpdateDirectDaylightDaylight(Radiosity radiosity, Vector3F position, Vector3F normal, Radiosity.IntersectionsContext context, ref Vector3F directDaylightRatio)
        {
            // A radiosity with no list of radiosities leading to the exterior gets no daylight
            // from here, and directDaylightRatio is left as the caller passed it.
            if (radiosity.RadiosityLeadingToExterior == null)
                return;

            foreach (var radiosity2 in radiosity.RadiosityLeadingToExterior)
            {
                foreach (var openingSide in radiosity2.Openings)
                {
                    // Only openings whose outer side is an exterior radiosity give direct
                    // daylight.
                    if (openingSide.OuterRadiosity.IsExterior)
                    {
                        // Skips an opening when the point's X2 is above the top of the opening's
                        // bounding box along X2.
                        if (
                            position.X2 >
                            openingSide.Position.X2 + openingSide.BoundingBoxHalfSize.X2)
                        {
                            continue;
                        }

                        // Passes the point's own radiosity's openings BVH, not that of radiosity2,
                        // together with the opening from radiosity2.
                        GetDirectDaylightThroughOpening(radiosity2, position, normal, openingSide, context, radiosity.OpeningsBVH, ref directDaylightRatio);
                    }
                }
            }
        }

        /// <inheritdoc/>
        public override void UpdateDirectDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsContext)
        {
            // Exterior points take their direct daylight from the sky; interior points take it
            // through openings and solar tubes.
            if (radiosity.IsExterior)
                UpdateExteriorDirectDaylight(radiosity, intersectionsContext);
            else
                UpdateInteriorDirectDaylight(radiosity, intersectionsContext);
        }

        /// <inheritdoc/>
        public override void UpdateTransmitDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsContext)
        {
            // Adds to the value set by UpdateDirectDaylight; calling this first would let that
            // update overwrite the transmitted part.
            DirectDaylightRatio += GetTransmitDaylight(radiosity, Position, Normal, ref intersectionsContext.Frustum, intersectionsContext);
        }

        /// <inheritdoc/>
        public override void UpdateReflectedDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsContext)
        {
            // Same structure as the artificial reflected illumination, using daylight ratio arrays
            // and with no reduction factors.
            if (radiosity.UseTransparency)
            {
                var result = Vector3F.Zero;
                // Sized to the largest element count of any illuminated geometry, so the arrays
                // are reused for all geometries.
                var viewFactorarr = intersectionsContext.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);
                var greenviewFactorarr = intersectionsContext.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);
                var blueviewFactorarr = intersectionsContext.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);

                for (var i = 0; i < radiosity.IlluminatedGeometries.Count; i++)
                {
                    var illuminatedGeometry = radiosity.IlluminatedGeometries[i];

                    radiosity.ComputeViewFactorRatiosWithTransparency(
                        intersectionsContext, Position, Normal, illuminatedGeometry,
                        viewFactorarr, greenviewFactorarr, blueviewFactorarr);

                    // Each channel uses its own view-factor array and the geometry's own array
                    // length as the element count.
                    var redirect = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX1, illuminatedGeometry.ReflectedDaylightRatiosX1, viewFactorarr, illuminatedGeometry.DirectDaylightRatiosX1.Length);
                    var greenReDirect = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX2, illuminatedGeometry.ReflectedDaylightRatiosX2, greenviewFactorarr, illuminatedGeometry.DirectDaylightRatiosX2.Length);
                    var blueReDirect = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX3, illuminatedGeometry.ReflectedDaylightRatiosX3, blueviewFactorarr, illuminatedGeometry.DirectDaylightRatiosX3.Length);

                    result.X1 += redirect * illuminatedGeometry.ReflectanceSpectrum.X1;
                    result.X2 += (greenReDirect) * illuminatedGeometry.ReflectanceSpectrum.X2;
                    result.X3 += (blueReDirect) * illuminatedGeometry.ReflectanceSpectrum.X3;
                }

                // Assigned after all geometries are summed; the arrays are recycled afterwards.
                ReflectedDaylightRatio = result;
                intersectionsContext.Recycle(viewFactorarr);
                intersectionsContext.Recycle(greenviewFactorarr);
                intersectionsContext.Recycle(blueviewFactorarr);
            }
            else
            {

                var result = Vector3F.Zero;

                for (var i = 0; i < radiosity.IlluminatedGeometries.Count; i++)
                {
                    var illuminatedGeometry = radiosity.IlluminatedGeometries[i];

                    // Overwrites the context's shared buffer for this geometry before it is read.
                    radiosity.ComputeViewFactorRatiosWithoutTransparency(
                        intersectionsContext, Position, Normal, illuminatedGeometry);

                    var viewFactors = intersectionsContext.ViewFactorRatioBuffers.ViewFactors;

                    var redirect = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX1, illuminatedGeometry.ReflectedDaylightRatiosX1, viewFactors, illuminatedGeometry.DirectDaylightRatiosX1.Length);
                    var greenReDirect = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX2, illuminatedGeometry.ReflectedDaylightRatiosX2, viewFactors, illuminatedGeometry.DirectDaylightRatiosX2.Length);
                    var blueReDirect = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX3, illuminatedGeometry.ReflectedDaylightRatiosX3, viewFactors, illuminatedGeometry.DirectDaylightRatiosX3.Length);

                    result.X1 += redirect * illuminatedGeometry.ReflectanceSpectrum.X1;
                    result.X2 += (greenReDirect) * illuminatedGeometry.ReflectanceSpectrum.X2;
                    result.X3 += (blueReDirect) * illuminatedGeometry.ReflectanceSpectrum.X3;
                }

                // Assigned, not added, so any earlier reflected daylight value is replaced.
                ReflectedDaylightRatio = result;
            }
        }

        /// <summary>
        /// Gets the direct daylight through opening.
        /// </summary>
        /// <param name="radiosity">The radiosity.</param>
        /// <param name="position">The position.</param>
        /// <param name="normal">The normal.</param>
        /// <param name="openingSide">The opening side.</param>
        /// <param name="context">The context.</param>
        /// <param name="bvh">The BVH.</param>
        /// <param name="value">The value.</param>
        public static void GetDirectDaylightThroughOpening(Radiosity radiosity, Vector3F position, Vector3F normal, OpeningSide openingSide, Radiosity.IntersectionsContext context,
            BoundingVolumeHierarchy<OpeningSide> bvh, ref Vector3F value)
        {
            // Leaves value unchanged for openings outside the cone around the normal.
            if (!Math.LinearAlgebra.Geometry.D3.Helper.AABBConeIntersectWithSquaredAngle((Vector3)openingSide.Position, openingSide.BoundingBoxHalfSize,
                  (Vector3)position, (Vector3)normal, IlluminatedGeometry.TanAngleSqPlusOne))
                return;

            // Shared context buffer; GetOpeningsInView fills it for this point and it is then
            // passed to the illuminance computation.
            var openingsInView = context.ViewFactorRatioBuffers.OpeningsBuffer;

            // Also uses the context's frustum, so that frustum is overwritten here.
            openingSide.GetOpeningsInView(position, bvh, ref context.Frustum, openingsInView);

            var oSElements = openingSide.SurfaceElements(position);
            var vector = Vector3F.Zero;
            // Computes this opening's illuminance at the point into a fresh vector, so that the
            // opening factors scale only this opening's contribution.
            radiosity.CleanLightIlluminance(openingSide, oSElements, context, openingsInView, position, normal, ref vector);

            // Adds the result scaled by reduction times pollution; for example 200 with 0.9 and
            // 0.5 adds 90.
            Vector3F.AddProduct(ref value, vector, openingSide.ReductionFactor * openingSide.PolutionFactor);
        }

        /// <summary>
        /// Starts from zero and assigns the total at the end, so any earlier direct daylight value
        /// is replaced.
        /// </summary>
        void UpdateInteriorDirectDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsContext)
        {
            var directDaylightRatio = Vector3F.Zero;

            // First adds daylight through openings leading to the exterior.
            UpdateDirectDaylightDaylight(radiosity, Position, Normal, intersectionsContext, ref directDaylightRatio);

            for (var i = 0; i < radiosity.SolarTubeGeometries.Count; i++)
            {
                var geometry = radiosity.SolarTubeGeometries[i];
                var distanceSquared = geometry.Position.DistanceSquared(Position);
                var surfaceElements = geometry.SurfaceElements(distanceSquared);

                // Each solar tube's illuminance is added straight into the same running total by
                // reference.
                radiosity.CleanLightIlluminance(geometry, surfaceElements, Position, Normal, intersectionsContext, ref directDaylightRatio);
            }

            DirectDaylightRatio = directDaylightRatio;
        }

        void UpdateExteriorDirectDaylight(Radiosity radiosity, Radiosity.IntersectionsContext context)
        {
            // Scratch array of _cCount times _gammaCount floats for the sky computation, returned
            // right after the call.
            var arr = context.RentFloatArray(Radiosity._cCount * Radiosity._gammaCount);
            DirectDaylightRatio = radiosity.SkyIlluminanceRatio(Position, Normal, arr, context);
            context.Recycle(arr);
        }
    }
}
