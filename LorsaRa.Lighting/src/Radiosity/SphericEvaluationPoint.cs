/*
 * Computes illumination at a point that takes in light from all directions. There is no
 * orientation test or front weighting here. Both updates divide their totals by 4 and use the same
 * rule as the half-cylinder point for final versus per-geometry reduction. The reflected update
 * rents view-factor buffers from the intersections context and returns them when it finishes.
 */
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.Radiosity
{
	public class SphericEvaluationPoint : EvaluationPoint
	{
		public SphericEvaluationPoint(ISceneNode<Vector3> node, Vector3 position)
			: base(node, position)
		{
		}


		public override void UpdateReflectedIllumination(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsContext)
		{

			// The buffers are sized to the largest illuminated geometry, so one set serves every
			// geometry. Each combination below passes that geometry's own array length.
			float[] viewFactorX1Buffer = intersectionsContext.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);
			float[] viewFactorX2Buffer = intersectionsContext.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);
			float[] viewFactorX3Buffer = intersectionsContext.RentFloatArray(radiosity.MaxSurfaceElementsInOneIlluminatedGeometry);

			Vector3F emptyReflected = Vector3F.Zero;
			Vector3F cleanReflected = Vector3F.Zero;
			Vector3F incidentRadiation = Vector3F.Zero;
			Vector3F cleanIncidentRadiation = Vector3F.Zero;
			foreach (var geom in radiosity.IlluminatedGeometries)
			{
				incidentRadiation.Set(0);
				cleanReflected.Set(0);
				// Fills the three buffers with per-channel view factors between this position and
				// each surface element of the geometry.
				radiosity.ComputeViewFactorRatios(this.Position, geom, viewFactorX1Buffer, viewFactorX2Buffer, viewFactorX3Buffer);

				// The names are crossed here: cleanReflected holds this geometry's clean incident
				// sums, and incidentRadiation holds its plain ones. Each sum combines the direct
				// and reflected arrays of one channel with that channel's view factors.
				cleanReflected.X1 = Helper.AddAndMultiplySimd(geom.CleanDirectIlluminationsX1, geom.CleanReflectedIlluminationsX1, viewFactorX1Buffer, geom.CleanDirectIlluminationsX1.Length);
				cleanReflected.X2 = Helper.AddAndMultiplySimd(geom.CleanDirectIlluminationsX2, geom.CleanReflectedIlluminationsX2, viewFactorX2Buffer, geom.CleanDirectIlluminationsX2.Length);
				cleanReflected.X3 = Helper.AddAndMultiplySimd(geom.CleanDirectIlluminationsX3, geom.CleanReflectedIlluminationsX3, viewFactorX3Buffer, geom.CleanDirectIlluminationsX3.Length);

				incidentRadiation.X1 = Helper.AddAndMultiplySimd(geom.DirectIlluminationsX1, geom.ReflectedIlluminationsX1, viewFactorX1Buffer, geom.DirectIlluminationsX1.Length);
				incidentRadiation.X2 = Helper.AddAndMultiplySimd(geom.DirectIlluminationsX2, geom.ReflectedIlluminationsX2, viewFactorX2Buffer, geom.DirectIlluminationsX2.Length);
				incidentRadiation.X3 = Helper.AddAndMultiplySimd(geom.DirectIlluminationsX3, geom.ReflectedIlluminationsX3, viewFactorX3Buffer, geom.DirectIlluminationsX3.Length);

				// emptyReflected gathers the plain values scaled by reflectance and the geometry's
				// reduction factor. cleanIncidentRadiation gathers the clean values scaled by
				// reflectance alone.
				Vector3F.AddProduct(ref emptyReflected, incidentRadiation, geom.ReflectanceSpectrum, geom.ReflectanceReductionFactor);
				Vector3F.AddProduct(ref cleanIncidentRadiation, cleanReflected, geom.ReflectanceSpectrum);
			}
			
			this.CleanReflectedIllumination = cleanIncidentRadiation / 4;
			if (radiosity.FinalReductionFactor > 0)
			{
				this.ReflectedIllumination = this.CleanReflectedIllumination * radiosity.FinalReductionFactor;
			}
			else
			{
				this.ReflectedIllumination = emptyReflected / 4;
			}

			// These buffers go back to the context so that later calls can reuse them.
			intersectionsContext.Recycle(viewFactorX1Buffer);
			intersectionsContext.Recycle(viewFactorX2Buffer);
			intersectionsContext.Recycle(viewFactorX3Buffer);
		}


		public override void UpdateDirectIllumination(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer)
		{
			Vector3F directIllumination2 = Vector3F.Zero;
			Vector3F cleanDirectIllumination2 = Vector3F.Zero;

			Vector3F direction = Vector3F.Zero;
			foreach (var geom in radiosity.LuminescentGeometries)
			{
				float distance = geom.Position.DistanceSquared(this.Position);
				LuminescentSurface surface = geom.SurfaceElements(distance);
				// The direction is reset once per geometry, so CleanLightIlluminance adds every
				// element of that geometry into one sum. That sum then receives the geometry's
				// reduction factor as a whole.
				direction.Set(0);
				
				for (int i = 0; i < surface.PositionsX1.Length; ++i)
				{
					// This overload takes no normal, which fits a point without orientation.
					radiosity.CleanLightIlluminance(geom, surface.GetPosition(i), surface.AreaFractions[i], this.Position, ref direction);
				}
				cleanDirectIllumination2 += direction;
				directIllumination2 += direction * geom.ReductionFactor;
			}

			this.CleanDirectIllumination = cleanDirectIllumination2 / 4;
			if (radiosity.FinalReductionFactor > 0)
			{
				this.DirectIllumination = this.CleanDirectIllumination * radiosity.FinalReductionFactor;
			}
			else
			{
				this.DirectIllumination = directIllumination2 / 4;
			}
		}

		public override void UpdateDirectDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer)
		{

		}

		public override void UpdateReflectedDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer)
		{
			
		}

		public override void UpdateTransmitDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer)
		{

		}
	}
}
