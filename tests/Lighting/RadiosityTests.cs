using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Computations;
using LorsaRa.Common.Contexts;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products.Electrical;
using Xunit;
using LightingHelper = LorsaRa.Lighting.Radiosity.Helper;

namespace BuildingDesign.Tests.Lighting
{
	/// <summary>
	/// Scenes built as the light computation methods build them: illuminated meshes that also
	/// occlude, luminescent surfaces sampled in distance levels, openings to an exterior radiosity;
	/// then the passes in the order of RadiosityComputation and the evaluated points' actions.
	/// </summary>
	public class RadiosityTests
	{
		class Mode : IContext<string>
		{
			public string Id => "Mode";
			public string Name => Id;
		}

		static readonly double[] DistanceSteps = { 0.5, 1, 1.5, 2, 2.5, 3, 4, 5, 7.5 };

		/// <summary>The parallelogram origin, origin + u, origin + u + v, origin + v, facing u × v.</summary>
		static Polygon Face(Vector3 origin, Vector3 u, Vector3 v) => new Polygon(new[] { origin, origin + u, origin + u + v, origin + v });

		/// <summary>The inner faces of the box from the origin to (4, 3, 4), X2 up: floor, ceiling, the walls x = 0, x = 4, z = 0, z = 4.</summary>
		static Polygon[] Box() => new[]
		{
			Face(Vector3.Zero, 4 * Vector3.E3, 4 * Vector3.E1),
			Face(new Vector3(0, 3, 0), 4 * Vector3.E1, 4 * Vector3.E3),
			Face(Vector3.Zero, 3 * Vector3.E2, 4 * Vector3.E3),
			Face(new Vector3(4, 0, 0), 4 * Vector3.E3, 3 * Vector3.E2),
			Face(Vector3.Zero, 4 * Vector3.E1, 3 * Vector3.E2),
			Face(new Vector3(0, 0, 4), 3 * Vector3.E2, 4 * Vector3.E1),
		};

		static void AddSurfaces(Radiosity radiosity, IEnumerable<Polygon> faces, double reflectance, double step = 0.5)
		{
			foreach (Polygon face in faces)
			{
				PolygonMesh mesh = LightingHelper.CreateMesh(face, step);
				radiosity.IlluminatedGeometries.Add(new IlluminatedGeometry(mesh, radiosity.IlluminatedGeometries.Count, false,
					mesh.BoundingBox.MinCorner, mesh.BoundingBox.MaxCorner, MatrixD3.Identity, 1, new Vector3(reflectance), "Wall"));
				radiosity.OccludingGeometries.Add(new OccludingGeometry(face.ToTriangles(LightingHelper.MeshParameters(step)), Vector3.Zero));
			}
		}

		/// <summary>A square lamp facing down with a Lambertian distribution of 1000 cd straight down (a solar tube where a normal is given).</summary>
		static LuminescentGeometry Lamp(Vector3 centre, double size, Vector3? normal = null, MatrixD3? transformation = null)
		{
			var characteristic = new LuminousCharacteristic(LuminousCharacteristic.Symetries.Rotationally) { LuminousIntensities = new LuminousCharacteristic.CPlanesList() };
			characteristic.LuminousIntensities.Add(new LuminousCharacteristic.CPlane(0, Enumerable.Range(0, 181)
				.Select(a => new LuminousCharacteristic.CPlane.Item(a * System.Math.PI / 180, System.Math.Max(0, System.Math.Cos(a * System.Math.PI / 180)))).ToArray()));
			Polygon face = Face(centre - new Vector3(size / 2, 0, size / 2), size * Vector3.E1, size * Vector3.E3);
			LightingHelper.CreateSurfaceLevels(DistanceSteps, 8, face, MatrixD3.Identity, out float[] distances, out LuminescentSurface[] levels);
			return new LuminescentGeometry(centre, normal ?? Vector3.NaN, transformation, characteristic, 1000, 1, distances, levels);
		}

		static Radiosity Artificial(double reflectance, double lampSize, params OccludingGeometry[] occluders)
		{
			var radiosity = new Radiosity(false, new Mode(), Vector3.Zero, iterations: 3) { ComputationType = Radiosity.ComputationTypeEnum.Artificial };
			if (reflectance >= 0)
				AddSurfaces(radiosity, Box(), reflectance);
			radiosity.OccludingGeometries.AddRange(occluders);
			radiosity.LuminescentGeometries.Add(Lamp(new Vector3(2, 2.99, 2), lampSize));
			radiosity.Init();
			return radiosity;
		}

		/// <summary>Pass 1 and pass 2 of RadiosityComputation, for the kinds of light the radiosity computes.</summary>
		static void RunPasses(Radiosity radiosity)
		{
			var state = new ComputationState();
			radiosity.InitCache();
			if (radiosity.ComputeArtificial)
				Assert.True(radiosity.ComputeDirectIllumination(radiosity.IlluminatedGeometries, state));
			if (radiosity.ComputeDaylight)
				Assert.True(radiosity.ComputeDirectDaylight(radiosity.IlluminatedGeometries, state));
			if (radiosity.ComputeDaylight && !radiosity.IsExterior)
				Assert.True(radiosity.ComputeTransmitDaylight(radiosity.IlluminatedGeometries, state));
			for (int i = 0; i < radiosity.Iterations; i++)
			{
				if (radiosity.ComputeArtificial)
					Assert.True(radiosity.ComputeReflectedIllumination(radiosity.IlluminatedGeometries, state));
				if (radiosity.ComputeDaylight)
					Assert.True(radiosity.ComputeReflectedDaylight(radiosity.IlluminatedGeometries, state));
			}
			radiosity.ClearCache();
		}

		/// <summary>The evaluated points' actions: direct and reflected light, direct, transmitted and reflected daylight.</summary>
		static void Evaluate(Radiosity radiosity, params IEvaluationPoint[] points)
		{
			var state = new ComputationState();
			if (radiosity.ComputeArtificial)
			{
				Assert.True(radiosity.ComputeDirectIllumination(points, state));
				Assert.True(radiosity.ComputeReflectedIllumination(points, state));
			}
			if (radiosity.ComputeDaylight)
			{
				Assert.True(radiosity.ComputeDirectDaylight(points, state));
				Assert.True(radiosity.ComputeTransmitDaylight(points, state));
				Assert.True(radiosity.ComputeReflectedDaylight(points, state));
			}
		}

		static void Compute(Radiosity radiosity, params IEvaluationPoint[] points)
		{
			RunPasses(radiosity);
			Evaluate(radiosity, points);
		}

		[Fact]
		public void DirectLightInClosedBoxFollowsInverseSquareAndCosineLaws()
		{
			var near = new PlanarEvaluationPoint(null, new Vector3(2, 1.99, 2), Vector3.E2);
			var far = new PlanarEvaluationPoint(null, new Vector3(2, 0.99, 2), Vector3.E2);
			var tilted = new PlanarEvaluationPoint(null, new Vector3(2, 0.99, 2), new Vector3(0, 0.5, System.Math.Sqrt(0.75)));
			Compute(Artificial(0.5, 0.2), near, far, tilted);

			Assert.Equal(1000, near.DirectIllumination.X1, tolerance: 15);
			Assert.Equal(4, near.DirectIllumination.X1 / far.DirectIllumination.X1, tolerance: 0.06);
			Assert.Equal(0.5, tilted.DirectIllumination.X1 / far.DirectIllumination.X1, tolerance: 0.01);
			Assert.Equal(near.CleanDirectIllumination, near.DirectIllumination);
		}

		[Fact]
		public void InterreflectedLightInClosedBoxRisesWithReflectance()
		{
			float[] reflected = new[] { 0, 0.2, 0.6 }.Select(reflectance =>
			{
				var point = new PlanarEvaluationPoint(null, new Vector3(1, 0.8, 3), Vector3.E2);
				Compute(Artificial(reflectance, 0.2), point);
				return point.ReflectedIllumination.X1;
			}).ToArray();

			Assert.Equal(0, reflected[0]);
			Assert.True(reflected[1] > 3, $"reflected {reflected[1]}");
			// Light bounces again and again in a closed box: more than three times as much.
			Assert.True(reflected[2] > 3 * reflected[1], $"reflected {reflected[1]} and {reflected[2]}");
		}

		[Fact]
		public void OccluderCastsShadowAndPanePassesItsTransmittance()
		{
			Polygon plate = Face(new Vector3(1.5, 2, 1.5), Vector3.E1, Vector3.E3);
			OccludingGeometry Plate(double transmittance) => new OccludingGeometry(plate.ToTriangles(LightingHelper.MeshParameters(0.5)), new Vector3(transmittance));
			IEvaluationPoint[] Points() => new IEvaluationPoint[]
			{
				new PlanarEvaluationPoint(null, new Vector3(2, 1, 2), Vector3.E2),
				new PlanarEvaluationPoint(null, new Vector3(3.5, 1, 3.5), Vector3.E2),
			};
			IEvaluationPoint[] free = Points(), opaque = Points(), pane = Points();
			Compute(Artificial(-1, 0.4), free);
			Compute(Artificial(-1, 0.4, Plate(0)), opaque);
			Compute(Artificial(-1, 0.4, Plate(0.5)), pane);

			Assert.True(free[0].DirectIllumination.X1 > 200);
			Assert.Equal(0, opaque[0].DirectIllumination.X1);
			Assert.Equal(free[1].DirectIllumination, opaque[1].DirectIllumination);
			Assert.Equal(free[0].DirectIllumination.X1 / 2, pane[0].DirectIllumination.X1, tolerance: free[0].DirectIllumination.X1 * 0.001);
			Assert.Equal(free[1].DirectIllumination, pane[1].DirectIllumination);
		}

		[Fact]
		public void EvaluationPointsReadTheLampEachByItsOwnMeasure()
		{
			// The point is 1 below and 1 beside the lamp: 45° from the vertical axis and from the lamp's axis.
			var position = new Vector3(3, 1.99, 2);
			var toLamp = new Vector3(-1, 1, 0).Normalized;
			var planar = new PlanarEvaluationPoint(null, position, toLamp);
			var hemispheric = new HemisphericEvaluationPoint(null, position, toLamp);
			var spheric = new SphericEvaluationPoint(null, position);
			var cylindric = new CylindricEvaluationPoint(null, position, Vector3.E2);
			var semicylindric = new SemicylindricEvaluationPoint(null, position, Vector3.E2, -Vector3.E1);
			var behind = new SemicylindricEvaluationPoint(null, position, Vector3.E2, Vector3.E1);
			Compute(Artificial(-1, 0.4), planar, hemispheric, spheric, cylindric, semicylindric, behind);

			float normal = planar.DirectIllumination.X1;
			Assert.Equal(1000 * System.Math.Cos(System.Math.PI / 4) / 2, normal, tolerance: 5);
			Assert.Equal(normal / 2, hemispheric.DirectIllumination.X1, tolerance: normal * 0.01);
			Assert.Equal(normal / 4, spheric.DirectIllumination.X1, tolerance: normal * 0.01);
			Assert.Equal(normal * System.Math.Sin(System.Math.PI / 4) / System.Math.PI, cylindric.DirectIllumination.X1, tolerance: normal * 0.01);
			Assert.Equal(2 * cylindric.DirectIllumination.X1, semicylindric.DirectIllumination.X1, tolerance: normal * 0.01);
			Assert.Equal(0, behind.DirectIllumination.X1);
		}

		/// <summary>
		/// The room of the box with a window of 1 × 1 in the wall x = 4 (facing in), under an
		/// exterior radiosity of a ground of reflectance 0.3 outside the window; the lamp of the box lights it
		/// when the computation type says so.
		/// </summary>
		static Radiosity WindowRoom(double transmittance, Radiosity.ComputationTypeEnum computationType = Radiosity.ComputationTypeEnum.Daylight)
		{
			var state = new ComputationState();
			var outside = new Radiosity(true, new Mode(), Vector3.Zero) { ComputationType = Radiosity.ComputationTypeEnum.Daylight };
			AddSurfaces(outside, new[] { Face(new Vector3(4, 0, -8), 20 * Vector3.E3, 20 * Vector3.E1) }, 0.3, 1);
			outside.Init();
			Assert.True(outside.ComputeDirectDaylight(outside.IlluminatedGeometries, state));

			var room = new Radiosity(false, new Mode(), Vector3.Zero, iterations: 2) { ComputationType = computationType };
			room.LuminescentGeometries.Add(Lamp(new Vector3(2, 2.99, 2), 0.2));
			AddSurfaces(room, Box().Where((f, i) => i != 3).Concat(new[]
			{
				Face(new Vector3(4, 0, 0), 4 * Vector3.E3, Vector3.E2),
				Face(new Vector3(4, 2, 0), 4 * Vector3.E3, Vector3.E2),
				Face(new Vector3(4, 1, 0), 1.5 * Vector3.E3, Vector3.E2),
				Face(new Vector3(4, 1, 2.5), 1.5 * Vector3.E3, Vector3.E2),
			}), 0.5);
			Polygon window = Face(new Vector3(4, 1, 1.5), Vector3.E3, Vector3.E2);
			room.Openings.Add(new OpeningSide(outside, -Vector3F.E1, window, window.Node3D(), DistanceSteps, 30, (float)transmittance, WindowCharacteristic.SimpleWindow, Vector3.Zero, 1));
			room.Init();
			RunPasses(room);
			return room;
		}

		[Fact]
		public void DaylightThroughWindowGrowsWithTransmittance()
		{
			var results = new[] { 0.4, 0.8 }.Select(transmittance =>
			{
				Radiosity room = WindowRoom(transmittance);
				var state = new ComputationState();
				var floor = new PlanarEvaluationPoint(null, new Vector3(2, 0.01, 2), Vector3.E2);
				// Faces the window at a height from which it sees the ground outside through it.
				var facing = new PlanarEvaluationPoint(null, new Vector3(2, 1.8, 2), Vector3.E1);
				var points = new IEvaluationPoint[] { floor, facing };
				Assert.True(room.ComputeDirectDaylight(points, state));
				float sky = facing.DirectDaylightRatio.X1;
				Assert.True(room.ComputeTransmitDaylight(points, state));
				Assert.True(room.ComputeReflectedDaylight(points, state));
				return (floor: floor.DaylightRatio.X1, direct: floor.DirectDaylightRatio.X1, fromGround: facing.DirectDaylightRatio.X1 - sky);
			}).ToArray();

			Assert.True(results[0].direct > 0.003, $"direct {results[0].direct}");
			Assert.True(results[0].floor > results[0].direct);
			Assert.True(results[0].fromGround > 0.002, $"from the ground {results[0].fromGround}");
			Assert.Equal(2, results[1].floor / results[0].floor, tolerance: 0.02);
			Assert.Equal(2, results[1].fromGround / results[0].fromGround, tolerance: 0.01);
		}

		[Fact]
		public void CompoundLightIsArtificialLightAndDaylightTogether()
		{
			IEvaluationPoint[] points = Enumerable.Range(0, 3).Select(i => new PlanarEvaluationPoint(null, new Vector3(1, 0.8, 2), Vector3.E2)).ToArray();
			Evaluate(WindowRoom(0.8, Radiosity.ComputationTypeEnum.Artificial), points[0]);
			Evaluate(WindowRoom(0.8), points[1]);
			Radiosity compound = WindowRoom(0.8, Radiosity.ComputationTypeEnum.Compound);
			Assert.True(compound.ComputeArtificial && compound.ComputeDaylight);
			// The passes run in parallel, each geometry reading its neighbours as they are updated: the sums differ a little from run to run.
			Evaluate(compound, points[2]);

			Assert.True(points[0].ReflectedIllumination.X1 > 1 && points[1].ReflectedDaylightRatio.X1 > 0.001);
			Assert.Equal(Vector3F.Zero, points[0].DaylightRatio);
			Assert.Equal(Vector3F.Zero, points[1].Illumination);
			Assert.Equal(points[0].Illumination.X1, points[2].Illumination.X1, tolerance: points[0].Illumination.X1 * 0.01);
			Assert.Equal(points[1].DaylightRatio.X1, points[2].DaylightRatio.X1, tolerance: points[1].DaylightRatio.X1 * 0.01);
			Assert.Equal(points[2].Illumination.X1 + points[2].DaylightRatio.X1 * 10000, points[2].CompoundIllumination(10000).X1, tolerance: 0.01);
		}

		/// <summary>A solar tube's axis is its transformed normal made unit length, so a scaled tube keeps the angles of its light.</summary>
		[Fact]
		public void AScaledSolarTubeGivesTheIntensityOfTheAngleToItsAxis()
		{
			LuminescentGeometry tube = Lamp(new Vector3(2, 2.99, 2), 0.5, Vector3.E2Negated, MatrixD3.Scaling(2));

			Assert.Equal(500, tube.CleanLuminousIntensity(new Vector3(System.Math.Sqrt(3) / 2, -0.5, 0)), 1);
		}

		/// <summary>A material made of a colour reflects as much as the colour is light: a mid grey reflects half.</summary>
		[Fact]
		public void AMaterialOfAColourReflectsItsLuminance()
		{
			var material = new LorsaRa.Lighting.Materials.IlluminationMaterial(new LorsaRa.Common.Colors.ColorScRGB(0.5f, 0.5f, 0.5f), null);

			Assert.Equal(0.5, material.Reflectance, 3);
			Assert.Equal(0.5, material.ReflectanceSpectrum.X1, 3);
		}

		/// <summary>
		/// The kind of a radiosity kept in a project file: the daylight kind, which EN 17037's
		/// floor, window and ratio kinds also name, is written and read back as Daylight.
		/// </summary>
		[Fact]
		public void ComputationTypeIsSavedUnderItsOwnName()
		{
			var writer = new LorsaRa.Common.XML.Writer();
			LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(writer);
			LorsaRa.Lighting.Helper.AddXMLSerializators(writer);
			var reader = new LorsaRa.Common.XML.Reader();
			LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(0, reader.Activators, reader.XmlParsers);
			LorsaRa.Lighting.Helper.AddXMLActivators(32, reader.Activators, reader.XmlParsers);
			var document = writer.Serialize(new Radiosity(false, new Mode(), Vector3.Zero) { ComputationType = Radiosity.ComputationTypeEnum.Daylight });

			Assert.Contains(">Daylight<", document.ToString());
			reader.Read(document);
			Assert.Equal(Radiosity.ComputationTypeEnum.Daylight, ((Radiosity)reader.Deserialize()).ComputationType);
			Assert.Empty(reader.Exceptions);
		}
	}
}
