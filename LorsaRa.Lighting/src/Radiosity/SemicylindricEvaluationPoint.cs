/*
 * Computes illumination at a point that measures light on a half cylinder. GetNormal accepts a
 * light or surface element only when it lies on the front side, and gives it a normal
 * perpendicular to the axis that faces the element. Each accepted contribution is weighted by one
 * plus the dot product of that normal and the front direction, so for unit vectors it falls
 * between 1 and 2. Both update methods store a clean total divided by π. If the radiosity's final
 * reduction factor is positive, they derive the plain total from it; otherwise they use a sum
 * reduced per geometry.
 */
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene.Nodes;
using System;

namespace LorsaRa.Lighting.Radiosity
{
	public class SemicylindricEvaluationPoint : EvaluationPoint
	{
		/// <summary>
		/// The axis serves as the up direction in GetNormal, so normals lie perpendicular to it;
		/// the front direction picks the accepted half and weights each contribution.
		/// </summary>
		private Vector3F _axisDirection;
		private Vector3F _frontDirection;

		public SemicylindricEvaluationPoint(ISceneNode<Vector3> node, Vector3 position, Vector3 axisDirection, Vector3 frontDirection)
			: base(node, position)
		{
			this._axisDirection = (Vector3F)axisDirection;
			this._frontDirection = (Vector3F)frontDirection;
		}

		public Vector3F AxisDirection
		{ get { return this._axisDirection; } }

		public Vector3F FrontDirection
		{ get { return this._frontDirection; } }

		/// <summary>
		/// Sums light that reaches this point from every illuminated geometry's surface elements,
		/// using each element's direct plus reflected illumination per colour channel, times its
		/// view factor.
		/// </summary>
		public override void UpdateReflectedIllumination(Radiosity radiosity, Radiosity.IntersectionsContext context)
		{
			Vector3F emptyReflected = Vector3F.Zero;
			Vector3F normalVector = Vector3F.Zero;
			Vector3F viewFactor = Vector3F.Zero;
			Vector3F cleanReflected = Vector3F.Zero;
			Vector3F incidentRadiation = Vector3F.Zero;
			Vector3F cleanIncidentRadiation = Vector3F.Zero;
			foreach (var geom in radiosity.IlluminatedGeometries)
			{
				// Both per-geometry totals are reset here, because each geometry's total is scaled
				// by that geometry's own reflectance spectrum.
				incidentRadiation.Set(0);
				cleanIncidentRadiation.Set(0);
				for (int i = 0; i < geom.SurfaceElementPositionsX1.Length; ++i)
				{
					Vector3F surfacePosition = geom.GetPosition(i);
					// Elements behind the front half, or lying along the axis, are skipped.
					if (SemicylindricEvaluationPoint.GetNormal(this.Position, _frontDirection, this.AxisDirection, surfacePosition, ref normalVector))
					{
						viewFactor.Set(0);
						radiosity.ViewFactor(surfacePosition, geom.GetNormal(i), geom.SurfaceElementAreas[i], this.Position, normalVector, ref viewFactor);
						Vector3F geometryCleanIncidentRadiation = Vector3F.Zero;
						Vector3F geometryIncidentRadiation = Vector3F.Zero;
						geometryCleanIncidentRadiation.X1 += (geom.CleanDirectIlluminationsX1[i] + geom.CleanReflectedIlluminationsX1[i]) * viewFactor.X1;
						geometryCleanIncidentRadiation.X2 += (geom.CleanDirectIlluminationsX2[i] + geom.CleanReflectedIlluminationsX2[i]) * viewFactor.X2;
						geometryCleanIncidentRadiation.X3 += (geom.CleanDirectIlluminationsX3[i] + geom.CleanReflectedIlluminationsX3[i]) * viewFactor.X3;
						geometryIncidentRadiation.X1 += (geom.DirectIlluminationsX1[i] + geom.ReflectedIlluminationsX1[i]) * viewFactor.X1;
						geometryIncidentRadiation.X2 += (geom.DirectIlluminationsX2[i] + geom.ReflectedIlluminationsX2[i]) * viewFactor.X2;
						geometryIncidentRadiation.X3 += (geom.DirectIlluminationsX3[i] + geom.ReflectedIlluminationsX3[i]) * viewFactor.X3;
						// For example, with front (1,0,0) and a normal of (1,0,0) the factor is 2;
						// with a normal perpendicular to front it is 1.
						float geomFactor = (1 + this.FrontDirection.DotProduct(normalVector));
						geometryIncidentRadiation *= geomFactor;
						geometryCleanIncidentRadiation *= geomFactor;
						// The names are crossed here: cleanIncidentRadiation collects the plain
						// sums and incidentRadiation the clean ones. As a result, emptyReflected
						// gets the plain total times the reflectance reduction factor, and
						// cleanReflected gets the clean total.
						cleanIncidentRadiation += geometryIncidentRadiation;
						incidentRadiation += geometryCleanIncidentRadiation;
					}
				}

				Vector3F.AddProduct(ref emptyReflected, cleanIncidentRadiation, geom.ReflectanceSpectrum, geom.ReflectanceReductionFactor);
				Vector3F.AddProduct(ref cleanReflected, incidentRadiation, geom.ReflectanceSpectrum);
			}

			this.CleanReflectedIllumination = cleanReflected / MathConstants.Pi;
			// A positive final reduction factor overrides the per-geometry reductions with one
			// uniform scale of the clean value.
			if (radiosity.FinalReductionFactor > 0)
			{
				this.ReflectedIllumination = this.CleanReflectedIllumination * radiosity.FinalReductionFactor;
			}
			else
			{
				this.ReflectedIllumination = emptyReflected / MathConstants.Pi;
			}
		}


		/// <summary>
		/// Sums light from every luminescent geometry's surface elements. Each element's clean
		/// illuminance is weighted by the front factor, and it is also added times that geometry's
		/// reduction factor.
		/// </summary>
		public override void UpdateDirectIllumination(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer)
		{
			this.DirectIllumination = Vector3F.Zero;
			this.CleanDirectIllumination = Vector3F.Zero;

			Vector3F normalVector = Vector3F.Zero;
			Vector3F direction = Vector3F.Zero;
			foreach (var geom in radiosity.LuminescentGeometries)
			{
				// Despite its name, this value is the squared distance, and it is what
				// SurfaceElements receives.
				float distance = geom.Position.DistanceSquared(this.Position);
				LuminescentSurface surface = geom.SurfaceElements(distance);


				for (int i = 0; i < surface.PositionsX1.Length; ++i)
				{
					Vector3F surfacePosition = surface.GetPosition(i);
					if (SemicylindricEvaluationPoint.GetNormal(this.Position, _frontDirection, this.AxisDirection, surfacePosition, ref normalVector))
					{
						// The direction is reset for each element because CleanLightIlluminance
						// writes into it, and each element gets its own weighting by the front
						// factor.
						direction.Set(0);
						radiosity.CleanLightIlluminance(geom, surfacePosition, surface.AreaFractions[i], this.Position, normalVector, ref direction);
						float normalFactor = (1 + this.FrontDirection.DotProduct(normalVector));
						direction *= normalFactor;
						this.CleanDirectIllumination += direction;
						this.DirectIllumination += direction * geom.ReductionFactor;
					}
				}
			}

			this.CleanDirectIllumination /= MathConstants.Pi;
			if (radiosity.FinalReductionFactor > 0)
			{
				this.DirectIllumination = this.CleanDirectIllumination * radiosity.FinalReductionFactor;
			}
			else
			{
				// Without a final factor, the plain value keeps its per-geometry reductions and is
				// divided by π like the clean value.
				this.DirectIllumination /= (MathConstants.Pi);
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

		/// <summary>
		/// Builds the normal as (lightRay × up) × up, which is the part of lightRay perpendicular
		/// to up with its sign reversed. It then flips the normal if needed so it faces the light.
		/// Example: point at origin, light at (2,0,2), front (1,0,0), up (0,0,1). lightRay is
		/// (−0.707,0,−0.707), and its dot product with front is negative, so the light is accepted.
		/// The first cross product gives (0,0.707,0), the second gives (0.707,0,0), and normalizing
		/// gives (1,0,0). That already faces the light, so it is returned.
		/// </summary>
		public static bool GetNormal(Vector3F evaluatedPointPosition, Vector3F frontDirection, Vector3F upDirection, Vector3F lightPosition, ref Vector3F normal)
		{
			Vector3F lightRay = (evaluatedPointPosition - lightPosition).Normalized;

			float value = lightRay.DotProduct(frontDirection);
			// A positive dot product means the ray travels along front, so the light lies behind
			// the point's front half.
			if (value > 0)
			{
				return false;
			}

			normal = lightRay.CrossProduct(upDirection);
			// A ray parallel to the axis gives a zero cross product and no direction to use for a
			// normal, so the element is rejected.
			if(normal.NormSquared < 1e-15)
			{
				return false;
			}
			normal = normal.CrossProduct(upDirection);

			if (normal.NormSquared < 1e-15)
			{
				return false;
			}

			normal.Normalize();

			if (normal.DotProduct(-lightRay) < 0)
			{
				normal = -normal;
			}

			return true;
		}
	}
}
