/*
 * Holds one mesh's surface elements for a radiosity solver and keeps, for each element,
 * artificial-light and daylight values in separate float arrays per colour channel.
 * CreateSurfaceElements must run first: it transforms the mesh points, derives a centre, normal
 * and area for each mesh child, and allocates the value arrays for the requested computation
 * types. The Update methods then fill those arrays from a Radiosity instance and an
 * IntersectionsContext that lends scratch buffers. The reflected passes read the current arrays of
 * nearby geometries that pass CanReflect. ClearIlluminationValues zeroes the values between runs,
 * and the Get methods combine them per element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using GeometryHelper = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper;

namespace LorsaRa.Lighting.Radiosity
{
  /// <summary>
  /// Arrays named Clean hold values before any reduction factor is applied, the others hold them
  /// after; the reflected passes of neighbouring geometries read both kinds.
  /// </summary>
  public class IlluminatedGeometry
  {
    /// <summary>
    /// Equals tan² + 1 of 89.5 degrees, half of (180 − 1) degrees: tan(89.5°) ≈ 114.59, squared ≈
    /// 13130.6, plus one ≈ 13131.6. CanReflect passes it to the cone test against a neighbour's
    /// bounding box.
    /// </summary>
    public static double TanAngleSqPlusOne = System.Math.Pow(System.Math.Tan((System.Math.PI - AngleHelper.DegreeToRadian(1)) * 0.5), 2) + 1;

    /// <summary>
    /// Narrowed from the double vector passed to the constructor; the reflected passes multiply
    /// each channel's light sum by one of its components.
    /// </summary>
    private Vector3F _reflectanceSpectrum;

    public IlluminatedGeometry(
      PolygonMesh mesh,
      int nodeId,
      bool selfIntersect,
      Vector3 minCorner,
      Vector3 maxCorner,
      MatrixD3 globalTranslation,
      float reflectanceReductionFactor,
      Vector3 reflectanceSpectrum,
      string semantic
    )
    {
      // Only the mesh is checked; every other argument is stored exactly as given.
      ValidationHelper.ValidateNonNullArgument(mesh, nameof(mesh));

      SelfIntersect = selfIntersect;
      Mesh = mesh;
      Semantic = semantic;
      ReflectanceReductionFactor = reflectanceReductionFactor;
      _reflectanceSpectrum = (Vector3F)reflectanceSpectrum;
      BoundingBoxMinCorner = minCorner;
      BoundingBoxMaxCorner = maxCorner;
      GlobalTransformation = globalTranslation;
      NodeId = nodeId;
    }

    /// <summary>
    /// Lets CanReflect accept a geometry with the same NodeId, so a mesh can reflect onto itself.
    /// </summary>
    public bool SelfIntersect { get; }

    public string Semantic { get; private set; }

    public float ReflectanceReductionFactor { get; }

    public Vector3F ReflectanceSpectrum => _reflectanceSpectrum;

    public PolygonMesh Mesh { get; }

    /// <summary>
    /// CanReflect compares this against a candidate's NodeId to reject reflection within the same
    /// node.
    /// </summary>
    public int NodeId { get; }

    /// <summary>
    /// Element centres are split into three parallel arrays, one per coordinate, all indexed by
    /// surface element and sized by CreateSurfaceElements.
    /// </summary>
    public float[] SurfaceElementPositionsX1 { get; private set; }

    public float[] SurfaceElementPositionsX2 { get; private set; }

    public float[] SurfaceElementPositionsX3 { get; private set; }

    /// <summary>
    /// Per-element normals from Newell's method, split per coordinate like the positions.
    /// </summary>
    public float[] SurfaceElementNormalsX1 { get; private set; }

    public float[] SurfaceElementNormalsX2 { get; private set; }

    public float[] SurfaceElementNormalsX3 { get; private set; }

    /// <summary>
    /// Rebuilds a vector from the three parallel arrays; index must be below the element count set
    /// by CreateSurfaceElements.
    /// </summary>
    public Vector3F GetPosition(int index) => new Vector3F(
      SurfaceElementPositionsX1[index],
      SurfaceElementPositionsX2[index],
      SurfaceElementPositionsX3[index]
    );

    public Vector3F GetNormal(int index) => new Vector3F(
      SurfaceElementNormalsX1[index],
      SurfaceElementNormalsX2[index],
      SurfaceElementNormalsX3[index]
    );

    /// <summary>
    /// Area of each element polygon, measured with the element's own normal.
    /// </summary>
    public float[] SurfaceElementAreas { get; private set; }

    #region For O caes

    /// <summary>
    /// Artificial direct light after reduction; allocated only when the Artificial flag is passed
    /// to CreateSurfaceElements.
    /// </summary>
    public float[] DirectIlluminationsX1 { get; private set; }

    public float[] DirectIlluminationsX2 { get; private set; }

    public float[] DirectIlluminationsX3 { get; private set; }

    /// <summary>
    /// Artificial reflected light after reduction; UpdateReflectedIllumination overwrites each
    /// entry.
    /// </summary>
    public float[] ReflectedIlluminationsX1 { get; private set; }

    public float[] ReflectedIlluminationsX2 { get; private set; }

    public float[] ReflectedIlluminationsX3 { get; private set; }

    /// <summary>
    /// Direct light summed over all lights with no reduction factor; neighbours read it when
    /// computing their clean reflected light.
    /// </summary>
    public float[] CleanDirectIlluminationsX1 { get; private set; }

    public float[] CleanDirectIlluminationsX2 { get; private set; }

    public float[] CleanDirectIlluminationsX3 { get; private set; }

    /// <summary>
    /// Reflected light without ReflectanceReductionFactor or FinalReductionFactor applied.
    /// </summary>
    public float[] CleanReflectedIlluminationsX1 { get; private set; }

    public float[] CleanReflectedIlluminationsX2 { get; private set; }

    public float[] CleanReflectedIlluminationsX3 { get; private set; }

    #endregion

    #region For Daylight

    /// <summary>
    /// Daylight values stored as ratios; GetDaylight turns them into illuminance by multiplying by
    /// the outer illumination. Allocated only with the Daylight flag.
    /// </summary>
    public float[] DirectDaylightRatiosX1 { get; private set; }

    public float[] DirectDaylightRatiosX2 { get; private set; }

    public float[] DirectDaylightRatiosX3 { get; private set; }

    /// <summary>
    /// Reflected daylight ratios, written by UpdateReflectedDaylight and read back by neighbours in
    /// the same kind of pass.
    /// </summary>
    public float[] ReflectedDaylightRatiosX1 { get; private set; }

    public float[] ReflectedDaylightRatiosX2 { get; private set; }

    public float[] ReflectedDaylightRatiosX3 { get; private set; }

    #endregion

    /// <summary>
    /// Per channel, direct plus reflected artificial light for one element.
    /// </summary>
    private Vector3 GetIllumination(int elementIndex) => new Vector3(
      DirectIlluminationsX1[elementIndex] + ReflectedIlluminationsX1[elementIndex],
      DirectIlluminationsX2[elementIndex] + ReflectedIlluminationsX2[elementIndex],
      DirectIlluminationsX3[elementIndex] + ReflectedIlluminationsX3[elementIndex]
    );

    /// <summary>
    /// Needs both the artificial and daylight arrays, so CreateSurfaceElements must have been
    /// called with both flags.
    /// </summary>
    public Vector3 GetCompoundIllumination(int elementIndex, float outerIllumination) => GetIllumination(elementIndex) + GetDaylight(elementIndex, outerIllumination);

    /// <summary>
    /// Example: direct ratio 0.02 plus reflected ratio 0.01 with outerIllumination 10000 gives 300
    /// in that channel.
    /// </summary>
    public Vector3 GetDaylight(int elementIndex, float outerIllumination) => new Vector3(
      (DirectDaylightRatiosX1[elementIndex] + ReflectedDaylightRatiosX1[elementIndex]) * outerIllumination,
      (DirectDaylightRatiosX2[elementIndex] + ReflectedDaylightRatiosX2[elementIndex]) * outerIllumination,
      (DirectDaylightRatiosX3[elementIndex] + ReflectedDaylightRatiosX3[elementIndex]) * outerIllumination
    );

    public MatrixD3 GlobalTransformation { get; }

    /// <summary>
    /// Corners of the axis-aligned box CanReflect tests against a cone above a receiving element.
    /// </summary>
    public Vector3 BoundingBoxMinCorner { get; }

    public Vector3 BoundingBoxMaxCorner { get; }

    #region For O caes

    /// <summary>
    /// For each element, sums every luminescent geometry's contribution computed by
    /// CanLightIlluminance's clean variant, keeping both an unweighted total and one weighted by
    /// each light's ReductionFactor. Needs the Artificial arrays from CreateSurfaceElements.
    /// </summary>
    public void UpdateDirectIllumination(Radiosity radiosity, Radiosity.IntersectionsContext context)
    {
      Vector3F direct = Vector3F.Zero;
      Vector3F directWithReduction = Vector3F.Zero;

      for (int elementIndex = 0; elementIndex < SurfaceElementPositionsX1.Length; elementIndex++)
      {
        Vector3F position = GetPosition(elementIndex);
        Vector3F normal = GetNormal(elementIndex);
        // Both totals are reused across elements and must restart at zero for each one.
        direct.Set(0);
        directWithReduction.Set(0);

        foreach (LuminescentGeometry luminousGeometry in radiosity.LuminescentGeometries)
        {
          // Squared distance from the light to this element; SurfaceElements uses it to pick the
          // light surface used for this element.
          float rayLength = luminousGeometry.Position.DistanceSquared(position);
          LuminescentSurface surface = luminousGeometry.SurfaceElements(rayLength);

          // Zeroed for each light so that light's share can be weighted by its own ReductionFactor
          // below.
          Vector3F thisDirect = Vector3F.Zero;
          radiosity.CleanLightIlluminance(luminousGeometry, surface, position, normal, context, ref thisDirect);

          direct.Plus(thisDirect);
          // Example: a light giving (100, 100, 100) with ReductionFactor 0.5 adds (50, 50, 50) to
          // the weighted total.
          Vector3F.AddProduct(ref directWithReduction, thisDirect, luminousGeometry.ReductionFactor);
        }

        // The unweighted total is stored for neighbours' clean reflection passes.
        CleanDirectIlluminationsX1[elementIndex] = direct.X1;
        CleanDirectIlluminationsX2[elementIndex] = direct.X2;
        CleanDirectIlluminationsX3[elementIndex] = direct.X3;

        // A positive FinalReductionFactor replaces the per-light factors with one factor over the
        // unweighted total.
        if (radiosity.FinalReductionFactor > 0)
        {
          // This branch adds to the stored value instead of assigning it, so repeated calls
          // accumulate until ClearIlluminationValues zeroes the arrays; e.g. total 10 with factor
          // 0.8 adds 8 per call.
          DirectIlluminationsX1[elementIndex] += direct.X1 * radiosity.FinalReductionFactor;
          DirectIlluminationsX2[elementIndex] += direct.X2 * radiosity.FinalReductionFactor;
          DirectIlluminationsX3[elementIndex] += direct.X3 * radiosity.FinalReductionFactor;
        }
        else
        {
          // Without a final factor the per-light weighted total replaces the stored value.
          DirectIlluminationsX1[elementIndex] = directWithReduction.X1;
          DirectIlluminationsX2[elementIndex] = directWithReduction.X2;
          DirectIlluminationsX3[elementIndex] = directWithReduction.X3;
        }
      }
    }

    /// <summary>
    /// For each element, gathers light reflected from nearby geometries, weighting each neighbour's
    /// element values by view factors from this element. If this geometry is in the list and
    /// SelfIntersect is set, its own arrays are read while being written, so later elements see
    /// values updated earlier in the same pass.
    /// </summary>
    public void UpdateReflectedIllumination(Radiosity radiosity, Radiosity.IntersectionsContext context)
    {
      List<IlluminatedGeometry> radiuseGeometry = context.RentIlluminatedGeometryList();
      // The rented list is filled by the Radiosity instance with candidate neighbours and returned
      // to the context at the end.
      radiosity.AddCloseGeometries(this, radiuseGeometry);

      if (radiosity.UseTransparency)
      {
        // One view-factor buffer per channel, sized to the largest element count of any geometry
        // so it fits whichever neighbour is processed.
        float[] thisGeometryViewFactorsX1 = context.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);
        float[] thisGeometryViewFactorsX2 = context.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);
        float[] thisGeometryViewFactorsX3 = context.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);

        Vector3F reflection = Vector3F.Zero;
        Vector3F reflectionWithoutReduction = Vector3F.Zero;

        for (int elementIndex = 0; elementIndex < SurfaceElementPositionsX1.Length; elementIndex++)
        {
          Vector3F position = GetPosition(elementIndex);
          Vector3F normal = GetNormal(elementIndex);
          Vector3 normalDouble = normal;
          Vector3 positionDouble = position;

          reflection.Set(0);
          reflectionWithoutReduction.Set(0);

          foreach (var illuminatedGeometry in radiuseGeometry)
          {
            // Skips neighbours rejected by node identity or by the bounding-box cone test.
            if (!CanReflect(NodeId, positionDouble, normalDouble, illuminatedGeometry)) continue;

            // Fills the three per-channel buffers with view factors from this element to each of
            // the neighbour's elements.
            radiosity.ComputeViewFactorRatiosWithTransparency(
              context,
              position,
              normal,
              illuminatedGeometry,
              thisGeometryViewFactorsX1,
              thisGeometryViewFactorsX2,
              thisGeometryViewFactorsX3
            );

            // Reduces the neighbour's clean direct and clean reflected arrays with the view
            // factors into one scalar per channel, over the neighbour's element count.
            float directLightRaysSumForGeometryX1 = Helper.AddAndMultiplySimd(illuminatedGeometry.CleanDirectIlluminationsX1, illuminatedGeometry.CleanReflectedIlluminationsX1, thisGeometryViewFactorsX1, illuminatedGeometry.CleanDirectIlluminationsX1.Length);
            float directLightRaysSumForGeometryX2 = Helper.AddAndMultiplySimd(illuminatedGeometry.CleanDirectIlluminationsX2, illuminatedGeometry.CleanReflectedIlluminationsX2, thisGeometryViewFactorsX2, illuminatedGeometry.CleanDirectIlluminationsX2.Length);
            float directLightRaysSumForGeometryX3 = Helper.AddAndMultiplySimd(illuminatedGeometry.CleanDirectIlluminationsX3, illuminatedGeometry.CleanReflectedIlluminationsX3, thisGeometryViewFactorsX3, illuminatedGeometry.CleanDirectIlluminationsX3.Length);

            // The same reduction over the neighbour's reduced direct and reflected arrays.
            float reflectedLightRaysSumForGeometryX1 = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectIlluminationsX1, illuminatedGeometry.ReflectedIlluminationsX1, thisGeometryViewFactorsX1, illuminatedGeometry.DirectIlluminationsX1.Length);
            float reflectedLightRaysSumForGeometryX2 = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectIlluminationsX2, illuminatedGeometry.ReflectedIlluminationsX2, thisGeometryViewFactorsX2, illuminatedGeometry.DirectIlluminationsX2.Length);
            float reflectedLightRaysSumForGeometryX3 = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectIlluminationsX3, illuminatedGeometry.ReflectedIlluminationsX3, thisGeometryViewFactorsX3, illuminatedGeometry.DirectIlluminationsX3.Length);

            // The reduced sums are scaled by the neighbour's reflectance and its
            // ReflectanceReductionFactor.
            reflection.X1 += reflectedLightRaysSumForGeometryX1 * illuminatedGeometry.ReflectanceSpectrum.X1 * illuminatedGeometry.ReflectanceReductionFactor;
            reflection.X2 += reflectedLightRaysSumForGeometryX2 * illuminatedGeometry.ReflectanceSpectrum.X2 * illuminatedGeometry.ReflectanceReductionFactor;
            reflection.X3 += reflectedLightRaysSumForGeometryX3 * illuminatedGeometry.ReflectanceSpectrum.X3 * illuminatedGeometry.ReflectanceReductionFactor;

            // The clean sums get reflectance only, with no reduction factor.
            reflectionWithoutReduction.X1 += directLightRaysSumForGeometryX1 * illuminatedGeometry.ReflectanceSpectrum.X1;
            reflectionWithoutReduction.X2 += directLightRaysSumForGeometryX2 * illuminatedGeometry.ReflectanceSpectrum.X2;
            reflectionWithoutReduction.X3 += directLightRaysSumForGeometryX3 * illuminatedGeometry.ReflectanceSpectrum.X3;
          }

          // Clean reflection is always stored so later passes of neighbours read an unreduced
          // value.
          CleanReflectedIlluminationsX1[elementIndex] = reflectionWithoutReduction.X1;
          CleanReflectedIlluminationsX2[elementIndex] = reflectionWithoutReduction.X2;
          CleanReflectedIlluminationsX3[elementIndex] = reflectionWithoutReduction.X3;

          // Unlike the direct pass, both branches assign, so this array does not accumulate; e.g.
          // clean 20 with FinalReductionFactor 0.5 stores 10.
          if (radiosity.FinalReductionFactor > 0)
          {
            ReflectedIlluminationsX1[elementIndex] = reflectionWithoutReduction[0] * radiosity.FinalReductionFactor;
            ReflectedIlluminationsX2[elementIndex] = reflectionWithoutReduction[1] * radiosity.FinalReductionFactor;
            ReflectedIlluminationsX3[elementIndex] = reflectionWithoutReduction[2] * radiosity.FinalReductionFactor;
          }
          else
          {
            ReflectedIlluminationsX1[elementIndex] = reflection.X1;
            ReflectedIlluminationsX2[elementIndex] = reflection.X2;
            ReflectedIlluminationsX3[elementIndex] = reflection.X3;
          }
        }

        // The three buffers go back to the context only in this branch, where they were rented.
        context.Recycle(thisGeometryViewFactorsX1);
        context.Recycle(thisGeometryViewFactorsX2);
        context.Recycle(thisGeometryViewFactorsX3);
      }
      else
      {
        Vector3F reflection = Vector3F.Zero;
        Vector3F reflectionWithoutReduction = Vector3F.Zero;

        for (int elementIndex = 0; elementIndex < SurfaceElementPositionsX1.Length; elementIndex++)
        {
          Vector3F position = GetPosition(elementIndex);
          Vector3F normal = GetNormal(elementIndex);
          Vector3 normalDouble = normal;
          Vector3 positionDouble = position;

          reflection.Set(0);
          reflectionWithoutReduction.Set(0);

          foreach (var illuminatedGeometry in radiuseGeometry)
          {
            if (!CanReflect(NodeId, positionDouble, normalDouble, illuminatedGeometry)) continue;

            // The neighbour's element count bounds how much of the shared view-factor buffer is
            // read.
            int elementCount = illuminatedGeometry.CleanDirectIlluminationsX1.Length;

            // Without transparency one view-factor buffer in the context serves all three channels
            // and is overwritten for each neighbour.
            radiosity.ComputeViewFactorRatiosWithoutTransparency(context, position, normal, illuminatedGeometry);

            float directLightRaysSumForGeometryX1 = Helper.AddAndMultiplySimd(illuminatedGeometry.CleanDirectIlluminationsX1, illuminatedGeometry.CleanReflectedIlluminationsX1, context.ViewFactorRatioBuffers.ViewFactors, elementCount);
            float directLightRaysSumForGeometryX2 = Helper.AddAndMultiplySimd(illuminatedGeometry.CleanDirectIlluminationsX2, illuminatedGeometry.CleanReflectedIlluminationsX2, context.ViewFactorRatioBuffers.ViewFactors, elementCount);
            float directLightRaysSumForGeometryX3 = Helper.AddAndMultiplySimd(illuminatedGeometry.CleanDirectIlluminationsX3, illuminatedGeometry.CleanReflectedIlluminationsX3, context.ViewFactorRatioBuffers.ViewFactors, elementCount);

            float reflectedLightRaysSumForGeometryX1 = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectIlluminationsX1, illuminatedGeometry.ReflectedIlluminationsX1, context.ViewFactorRatioBuffers.ViewFactors, elementCount);
            float reflectedLightRaysSumForGeometryX2 = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectIlluminationsX2, illuminatedGeometry.ReflectedIlluminationsX2, context.ViewFactorRatioBuffers.ViewFactors, elementCount);
            float reflectedLightRaysSumForGeometryX3 = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectIlluminationsX3, illuminatedGeometry.ReflectedIlluminationsX3, context.ViewFactorRatioBuffers.ViewFactors, elementCount);

            reflection.X1 += reflectedLightRaysSumForGeometryX1 * illuminatedGeometry.ReflectanceSpectrum.X1 * illuminatedGeometry.ReflectanceReductionFactor;
            reflection.X2 += reflectedLightRaysSumForGeometryX2 * illuminatedGeometry.ReflectanceSpectrum.X2 * illuminatedGeometry.ReflectanceReductionFactor;
            reflection.X3 += reflectedLightRaysSumForGeometryX3 * illuminatedGeometry.ReflectanceSpectrum.X3 * illuminatedGeometry.ReflectanceReductionFactor;

            reflectionWithoutReduction.X1 += directLightRaysSumForGeometryX1 * illuminatedGeometry.ReflectanceSpectrum.X1;
            reflectionWithoutReduction.X2 += directLightRaysSumForGeometryX2 * illuminatedGeometry.ReflectanceSpectrum.X2;
            reflectionWithoutReduction.X3 += directLightRaysSumForGeometryX3 * illuminatedGeometry.ReflectanceSpectrum.X3;
          }

          CleanReflectedIlluminationsX1[elementIndex] = reflectionWithoutReduction.X1;
          CleanReflectedIlluminationsX2[elementIndex] = reflectionWithoutReduction.X2;
          CleanReflectedIlluminationsX3[elementIndex] = reflectionWithoutReduction.X3;

          if (radiosity.FinalReductionFactor > 0)
          {
            ReflectedIlluminationsX1[elementIndex] = reflectionWithoutReduction[0] * radiosity.FinalReductionFactor;
            ReflectedIlluminationsX2[elementIndex] = reflectionWithoutReduction[1] * radiosity.FinalReductionFactor;
            ReflectedIlluminationsX3[elementIndex] = reflectionWithoutReduction[2] * radiosity.FinalReductionFactor;
          }
          else
          {
            ReflectedIlluminationsX1[elementIndex] = reflection.X1;
            ReflectedIlluminationsX2[elementIndex] = reflection.X2;
            ReflectedIlluminationsX3[elementIndex] = reflection.X3;
          }
        }
      }

      // The neighbour list is returned after either branch.
      context.Recycle(radiuseGeometry);
    }

    #endregion

    #region For Daylight

    /// <summary>
    /// Adds transmitted daylight to the direct daylight ratios. The exterior and interior direct
    /// passes assign rather than add, so running one of them after this discards its contribution.
    /// </summary>
    public void UpdateTransmitDaylight(Radiosity radiosity, Radiosity.IntersectionsContext context)
    {
      // Passed by ref so the callee can keep one frustum across all elements of this geometry.
      Frustum frustum = null;

      for (int elementIndex = 0; elementIndex < SurfaceElementPositionsX1.Length; elementIndex++)
      {
        var position = GetPosition(elementIndex);
        var normal = GetNormal(elementIndex);

        var daylight = PlanarEvaluationPoint.GetTransmitDaylight(radiosity, position, normal, ref frustum, context);

        DirectDaylightRatiosX1[elementIndex] += daylight.X1;
        DirectDaylightRatiosX2[elementIndex] += daylight.X2;
        DirectDaylightRatiosX3[elementIndex] += daylight.X3;
      }
    }


    /// <summary>
    /// Sets each element's direct daylight ratios from the sky, using one scratch array for all
    /// elements.
    /// </summary>
    public void UpdateExteriorDirectDaylight(Radiosity radiosity, Radiosity.IntersectionsContext context)
    {
      // Scratch space sized as the product of the two sky counts, lent to SkyIlluminanceRatio for
      // each element and returned afterwards.
      float[] psisarray = context.RentFloatArray(Radiosity._gammaCount * Radiosity._cCount);

      for (int elementIndex = 0; elementIndex < SurfaceElementPositionsX1.Length; elementIndex++)
      {
        var position = GetPosition(elementIndex);
        var normal = GetNormal(elementIndex);

        var ratios = radiosity.SkyIlluminanceRatio(position, normal, psisarray, context);

        // Assigns, so any earlier direct daylight values of this geometry are replaced.
        DirectDaylightRatiosX1[elementIndex] = ratios.X1;
        DirectDaylightRatiosX2[elementIndex] = ratios.X2;
        DirectDaylightRatiosX3[elementIndex] = ratios.X3;
      }

      context.Recycle(psisarray);
    }

    /// <summary>
    /// Sets each element's direct daylight from openings and from solar tubes treated as
    /// luminescent geometries.
    /// </summary>
    public void UpdateInteriorDirectDaylight(Radiosity radiosity, Radiosity.IntersectionsContext context)
    {
      // With no openings and no solar tubes the arrays keep whatever they held before.
      if (radiosity.Openings.Count == 0 && radiosity.SolarTubeGeometries.Count == 0) return;

      for (int elementIndex = 0; elementIndex < SurfaceElementPositionsX1.Length; elementIndex++)
      {
        var position = GetPosition(elementIndex);
        var normal = GetNormal(elementIndex);

        // One accumulator per element, passed by ref first to the openings step and then to every
        // solar tube.
        Vector3F cleanDaylight = Vector3F.Zero;

        PlanarEvaluationPoint.UpdateDirectDaylightDaylight(radiosity, position, normal, context, ref cleanDaylight);

        for (int solarTubeIndex = 0; solarTubeIndex < radiosity.SolarTubeGeometries.Count; solarTubeIndex++)
        {
          var luminousGeometry = radiosity.SolarTubeGeometries[solarTubeIndex];

          // Squared distance selects the tube surface, as in the artificial direct pass.
          float rayLength = luminousGeometry.Position.DistanceSquared(position);
          LuminescentSurface surface = luminousGeometry.SurfaceElements(rayLength);

          radiosity.CleanLightIlluminance(
            luminousGeometry,
            surface,
            position,
            normal,
            context,
            ref cleanDaylight
          );
        }

        // Assigns the combined result, replacing earlier direct daylight values.
        DirectDaylightRatiosX1[elementIndex] = cleanDaylight.X1;
        DirectDaylightRatiosX2[elementIndex] = cleanDaylight.X2;
        DirectDaylightRatiosX3[elementIndex] = cleanDaylight.X3;
      }
    }

    /// <summary>
    /// Computes reflected daylight ratios from nearby geometries and, from a per-neighbour score,
    /// reports pairs that never exchanged light to the Radiosity instance.
    /// </summary>
    public void UpdateReflectedDaylight(Radiosity radiosity, Radiosity.IntersectionsContext context)
    {
      var radiuseGeometry = context.RentIlluminatedGeometryList();
      radiosity.AddCloseGeometries(this, radiuseGeometry);

      // One score per neighbour, accumulated with += below, so it is zeroed first.
      var geometriesToRemove = context.RentFloatArray(radiuseGeometry.Count);
      ClearArray(geometriesToRemove);

      if (radiosity.UseTransparency)
      {
        float[] thisGeometryViewFactorsX1 = context.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);
        float[] thisGeometryViewFactorsX2 = context.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);
        float[] thisGeometryViewFactorsX3 = context.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);

        Vector3F reflection = Vector3F.Zero;

        for (int surfaceIndex = 0; surfaceIndex < SurfaceElementPositionsX1.Length; surfaceIndex++)
        {
          reflection.Set(0);

          Vector3F position = GetPosition(surfaceIndex);
          Vector3F normal = GetNormal(surfaceIndex);
          Vector3 normalDouble = normal;
          Vector3 positionDouble = position;

          for (int geometryIndex = 0; geometryIndex < radiuseGeometry.Count; geometryIndex++)
          {
            IlluminatedGeometry illuminatedGeometry = radiuseGeometry[geometryIndex];
            if (!CanReflect(NodeId, positionDouble, normalDouble, illuminatedGeometry)) continue;

            radiosity.ComputeViewFactorRatiosWithTransparency(
              context,
              position,
              normal,
              illuminatedGeometry,
              thisGeometryViewFactorsX1,
              thisGeometryViewFactorsX2,
              thisGeometryViewFactorsX3
            );

            // Reduces the neighbour's direct and reflected daylight ratios with the per-channel
            // view factors.
            float lightRaysSumForGeometryD4X1 = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX1, illuminatedGeometry.ReflectedDaylightRatiosX1, thisGeometryViewFactorsX1, illuminatedGeometry.DirectDaylightRatiosX1.Length);
            float lightRaysSumForGeometryD4X2 = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX2, illuminatedGeometry.ReflectedDaylightRatiosX2, thisGeometryViewFactorsX2, illuminatedGeometry.DirectDaylightRatiosX2.Length);
            float lightRaysSumForGeometryD4X3 = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX3, illuminatedGeometry.ReflectedDaylightRatiosX3, thisGeometryViewFactorsX3, illuminatedGeometry.DirectDaylightRatiosX3.Length);

            // While a neighbour's score is at most 1e-14 and all three sums are below 1e-14, the
            // summed view factors are added; otherwise the score becomes 1. Example: score 0, no
            // light, view factors summing to 0.3 give 0.3; the next element then falls to the else
            // branch and sets 1.
            if (geometriesToRemove[geometryIndex] <= 1e-14f && (lightRaysSumForGeometryD4X1 < 1e-14f && lightRaysSumForGeometryD4X2 < 1e-14f && lightRaysSumForGeometryD4X3 < 1e-14f))
            {
              float sum = Helper.SumSimd(thisGeometryViewFactorsX1, illuminatedGeometry.DirectDaylightRatiosX1.Length);
              sum += Helper.SumSimd(thisGeometryViewFactorsX2, illuminatedGeometry.DirectDaylightRatiosX2.Length);
              sum += Helper.SumSimd(thisGeometryViewFactorsX3, illuminatedGeometry.DirectDaylightRatiosX3.Length);
              geometriesToRemove[geometryIndex] += sum;
            }
            else
            {
              // Once set to 1 the score stays at or above 1, so the neighbour is never reported.
              geometriesToRemove[geometryIndex] = 1;
            }

            // Daylight reflection uses reflectance only; ReflectanceReductionFactor is not applied
            // here.
            reflection.X1 += lightRaysSumForGeometryD4X1 * illuminatedGeometry.ReflectanceSpectrum.X1;
            reflection.X2 += lightRaysSumForGeometryD4X2 * illuminatedGeometry.ReflectanceSpectrum.X2;
            reflection.X3 += lightRaysSumForGeometryD4X3 * illuminatedGeometry.ReflectanceSpectrum.X3;
          }

          // Assigns, so the previous reflected daylight of this element is replaced.
          ReflectedDaylightRatiosX1[surfaceIndex] = reflection.X1;
          ReflectedDaylightRatiosX2[surfaceIndex] = reflection.X2;
          ReflectedDaylightRatiosX3[surfaceIndex] = reflection.X3;
        }

        context.Recycle(thisGeometryViewFactorsX1);
        context.Recycle(thisGeometryViewFactorsX2);
        context.Recycle(thisGeometryViewFactorsX3);
      }
      else
      {
        Vector3F reflection = Vector3F.Zero;

        for (int surfaceIndex = 0; surfaceIndex < SurfaceElementPositionsX1.Length; surfaceIndex++)
        {
          reflection.Set(0);
          Vector3F position = GetPosition(surfaceIndex);
          Vector3F normal = GetNormal(surfaceIndex);
          Vector3 normalDouble = normal;
          Vector3 positionDouble = position;

          for (int geometryIndex = 0; geometryIndex < radiuseGeometry.Count; geometryIndex++)
          {
            IlluminatedGeometry illuminatedGeometry = radiuseGeometry[geometryIndex];
            if (!CanReflect(NodeId, positionDouble, normalDouble, illuminatedGeometry)) continue;

            radiosity.ComputeViewFactorRatiosWithoutTransparency(context, position, normal, illuminatedGeometry);

            float lightRaysSumForGeometryD4X1 = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX1, illuminatedGeometry.ReflectedDaylightRatiosX1, context.ViewFactorRatioBuffers.ViewFactors, illuminatedGeometry.DirectDaylightRatiosX1.Length);
            float lightRaysSumForGeometryD4X2 = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX2, illuminatedGeometry.ReflectedDaylightRatiosX2, context.ViewFactorRatioBuffers.ViewFactors, illuminatedGeometry.DirectDaylightRatiosX2.Length);
            float lightRaysSumForGeometryD4X3 = Helper.AddAndMultiplySimd(illuminatedGeometry.DirectDaylightRatiosX3, illuminatedGeometry.ReflectedDaylightRatiosX3, context.ViewFactorRatioBuffers.ViewFactors, illuminatedGeometry.DirectDaylightRatiosX3.Length);

            if (geometriesToRemove[geometryIndex] <= 1e-14f && (lightRaysSumForGeometryD4X1 < 1e-14f && lightRaysSumForGeometryD4X2 < 1e-14f && lightRaysSumForGeometryD4X3 < 1e-14f))
            {
              // A single buffer serves all channels, so its sum times three matches the three
              // per-channel sums of the transparency branch.
              float sum = Helper.SumSimd(context.ViewFactorRatioBuffers.ViewFactors, illuminatedGeometry.DirectDaylightRatiosX1.Length);
              geometriesToRemove[geometryIndex] += sum * 3;
            }
            else
            {
              geometriesToRemove[geometryIndex] = 1;
            }

            reflection.X1 += lightRaysSumForGeometryD4X1 * illuminatedGeometry.ReflectanceSpectrum.X1;
            reflection.X2 += lightRaysSumForGeometryD4X2 * illuminatedGeometry.ReflectanceSpectrum.X2;
            reflection.X3 += lightRaysSumForGeometryD4X3 * illuminatedGeometry.ReflectanceSpectrum.X3;
          }

          ReflectedDaylightRatiosX1[surfaceIndex] = reflection.X1;
          ReflectedDaylightRatiosX2[surfaceIndex] = reflection.X2;
          ReflectedDaylightRatiosX3[surfaceIndex] = reflection.X3;
        }
      }

      // Neighbours whose score stays below 1e-6 are reported, including any rejected by CanReflect
      // for every element, whose score stays 0.
      for (int geometryIndex = 0; geometryIndex < radiuseGeometry.Count; geometryIndex++)
      {
        if (geometriesToRemove[geometryIndex] < 1e-6f)
        {
          radiosity.AddIlluminatedGeometriesThatDoNotReflectToEachOther(this, radiuseGeometry[geometryIndex]);
        }
      }

      // Both rented objects are returned after the scoring is used.
      context.Recycle(geometriesToRemove);
      context.Recycle(radiuseGeometry);
    }

    #endregion

    /// <summary>
    /// Zeroes every value array; ClearArray skips arrays that were never allocated, so this works
    /// whichever flags were used.
    /// </summary>
    public void ClearIlluminationValues()
    {
      ClearArray(DirectIlluminationsX1);
      ClearArray(DirectIlluminationsX2);
      ClearArray(DirectIlluminationsX3);

      ClearArray(ReflectedIlluminationsX1);
      ClearArray(ReflectedIlluminationsX2);
      ClearArray(ReflectedIlluminationsX3);

      ClearArray(CleanDirectIlluminationsX1);
      ClearArray(CleanDirectIlluminationsX2);
      ClearArray(CleanDirectIlluminationsX3);

      ClearArray(CleanReflectedIlluminationsX1);
      ClearArray(CleanReflectedIlluminationsX2);
      ClearArray(CleanReflectedIlluminationsX3);

      ClearArray(DirectDaylightRatiosX1);
      ClearArray(DirectDaylightRatiosX2);
      ClearArray(DirectDaylightRatiosX3);

      ClearArray(ReflectedDaylightRatiosX1);
      ClearArray(ReflectedDaylightRatiosX2);
      ClearArray(ReflectedDaylightRatiosX3);
    }

    /// <summary>
    /// Builds one surface element per mesh child and allocates the value arrays for the computation
    /// types set in the flags; calling it again replaces all arrays with zeroed ones.
    /// </summary>
    public void CreateSurfaceElements(Radiosity.ComputationTypeEnum computationType)
    {
      // The mesh's own transformation has the global one appended; if the mesh has none, the
      // global one is used alone.
      ITransformation<Vector3, double> transformation = Mesh.Transformation;
      if (transformation != null)
      {
        transformation = transformation.Append(GlobalTransformation);
      }
      else
      {
        transformation = GlobalTransformation;
      }

      // Points are transformed in this array, which all children index into below.
      Vector3[] points = Mesh.Points.ToArray();
      transformation?.TransformPoints(points);

      // Geometry arrays are always allocated, one entry per mesh child.
      SurfaceElementPositionsX1 = new float[Mesh.ChildrenIndexes.Count];
      SurfaceElementPositionsX2 = new float[Mesh.ChildrenIndexes.Count];
      SurfaceElementPositionsX3 = new float[Mesh.ChildrenIndexes.Count];
      SurfaceElementNormalsX1 = new float[Mesh.ChildrenIndexes.Count];
      SurfaceElementNormalsX2 = new float[Mesh.ChildrenIndexes.Count];
      SurfaceElementNormalsX3 = new float[Mesh.ChildrenIndexes.Count];
      SurfaceElementAreas = new float[Mesh.ChildrenIndexes.Count];

      // Arrays for a computation type left out of the flags stay null, and the matching Update and
      // Get methods cannot be used.
      if (computationType.HasFlag(Radiosity.ComputationTypeEnum.Artificial))
      {
        DirectIlluminationsX1 = new float[Mesh.ChildrenIndexes.Count];
        DirectIlluminationsX2 = new float[Mesh.ChildrenIndexes.Count];
        DirectIlluminationsX3 = new float[Mesh.ChildrenIndexes.Count];

        ReflectedIlluminationsX1 = new float[Mesh.ChildrenIndexes.Count];
        ReflectedIlluminationsX2 = new float[Mesh.ChildrenIndexes.Count];
        ReflectedIlluminationsX3 = new float[Mesh.ChildrenIndexes.Count];

        CleanDirectIlluminationsX1 = new float[Mesh.ChildrenIndexes.Count];
        CleanDirectIlluminationsX2 = new float[Mesh.ChildrenIndexes.Count];
        CleanDirectIlluminationsX3 = new float[Mesh.ChildrenIndexes.Count];

        CleanReflectedIlluminationsX1 = new float[Mesh.ChildrenIndexes.Count];
        CleanReflectedIlluminationsX2 = new float[Mesh.ChildrenIndexes.Count];
        CleanReflectedIlluminationsX3 = new float[Mesh.ChildrenIndexes.Count];
      }

      if (computationType.HasFlag(Radiosity.ComputationTypeEnum.Daylight))
      {
        DirectDaylightRatiosX1 = new float[Mesh.ChildrenIndexes.Count];
        DirectDaylightRatiosX2 = new float[Mesh.ChildrenIndexes.Count];
        DirectDaylightRatiosX3 = new float[Mesh.ChildrenIndexes.Count];

        ReflectedDaylightRatiosX1 = new float[Mesh.ChildrenIndexes.Count];
        ReflectedDaylightRatiosX2 = new float[Mesh.ChildrenIndexes.Count];
        ReflectedDaylightRatiosX3 = new float[Mesh.ChildrenIndexes.Count];
      }

      var pointsOfThisChild = new List<Vector3>();
      // Each child's vertices are collected into one reused list, cleared before each child.
      for (int childIndex = 0; childIndex < Mesh.ChildrenIndexes.Count; childIndex++)
      {
        var quad = Mesh.ChildrenIndexes[childIndex];

        pointsOfThisChild.Clear();
        // Uses the child's indexes to copy its vertices from the transformed points.
        quad.GetValues(points, pointsOfThisChild);

        var normal = GeometryHelper.NewellsNormal(pointsOfThisChild);
        // Example: a child with corners (0,0,0), (1,0,0), (1,1,0), (0,1,0) gets position (0.5,
        // 0.5, 0).
        var position = pointsOfThisChild.Average();

        SurfaceElementPositionsX1[childIndex] = (float)position.X1;
        SurfaceElementPositionsX2[childIndex] = (float)position.X2;
        SurfaceElementPositionsX3[childIndex] = (float)position.X3;

        SurfaceElementNormalsX1[childIndex] = (float)normal.X1;
        SurfaceElementNormalsX2[childIndex] = (float)normal.X2;
        SurfaceElementNormalsX3[childIndex] = (float)normal.X3;

        // Computed from the same vertices and the Newell normal, then narrowed to float like the
        // position and normal.
        SurfaceElementAreas[childIndex] = (float)GeometryHelper.PolygonArea(pointsOfThisChild, normal);
      }
    }

    /// <summary>
    /// Decides whether a candidate geometry is considered as a reflector for one receiving element,
    /// by node identity and by a cone test on its bounding box.
    /// </summary>
    public static bool CanReflect(int nodeId, Vector3 position, Vector3 normal, IlluminatedGeometry geometry)
    {
      // A geometry of the same node is rejected unless the candidate allows self-intersection.
      if (geometry.NodeId == nodeId && !geometry.SelfIntersect)
      {
        return false;
      }

      // Centre and half-extents of the box; e.g. min (0,0,0) and max (2,4,6) give centre (1,2,3)
      // and half-extents (1,2,3).
      var center = (geometry.BoundingBoxMinCorner + geometry.BoundingBoxMaxCorner) / 2.0;
      var extends = (geometry.BoundingBoxMaxCorner - geometry.BoundingBoxMinCorner) / 2.0;

      // The box must meet the cone around the element normal described by TanAngleSqPlusOne.
      if (GeometryHelper.AABBConeIntersectWithSquaredAngle(center, extends, position, normal, TanAngleSqPlusOne) == false)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Null arrays are skipped, which covers arrays left unallocated by the computation flags.
    /// </summary>
    private static void ClearArray(float[] array)
    {
      if (array == null)
        return;

      for (int i = 0; i < array.Length; i++)
      {
        array[i] = 0;
      }
    }
  }
}
