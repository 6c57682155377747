using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products.Electrical;
using BuildingDesign.Computations;
using BuildingDesign.Velnora.LuminaireGroups;
using ProjectHelper = BuildingDesign.Project.Helper;
using VelnoraHelper = BuildingDesign.Velnora.Helper;
using LuminescentElement = LorsaRa.Lighting.Radiosity.Helper.LuminescentElement;

namespace BuildingDesign.Velnora.Computations
{
	/// <summary>
	/// The artificial lighting computation of a room or an area: the luminous surfaces of its
	/// luminaires are the light sources of the radiosity.
	/// </summary>
	public class ArtificialLightingMethod : LightComputationMethod
	{
		public override ComputationType ComputationType => ComputationType.ArtificialLighting;

		/// <summary>
		/// The id is matched as a fixed string (the methods a computation uses are named by it).
		/// </summary>
		public override string Id => "Velnora Artificial lighting calculation";

		public override string Name => Properties.Resources.IlluminationValue_MethodName;

		public override bool CanCompute(ISceneNode<Vector3> node)
		{
			return base.CanCompute(node) && ProjectHelper.IsRoomOrArea(node);
		}

		public override bool IsRadiosityUsable(Radiosity radiosity)
		{
			return radiosity != null && (radiosity.ComputationType & Radiosity.ComputationTypeEnum.Artificial) != 0;
		}

		protected override string[] CreateComputedObservedValues()
		{
			// The ids of the observed values the plugin registers; their groups are recomputed
			// with this method.
			return new[]
			{
				"IlluminationNormal",
				"IlluminationCamera",
				"IlluminationSpheric",
				"IlluminationHemispheric",
				"IlluminationCylindric",
				"IlluminationSemicylindric",
				"IlluminationVertical",
				"CrosswalkIlluminationVertical",
				"AntiPanicIllumination",
				"EscapeRouteIllumination",
				"UGR",
				"UGR_NV361",
				"GR",
				"RoadBrightness",
			};
		}

		protected override IEnumerable<ComputationStep> CreatePrepareSteps()
		{
			return base.CreatePrepareSteps().Concat(new[]
			{
				new ComputationStep("Velnora:SetRadiosityValues", 1, false, SetRadiosityValues),
				new ComputationStep("Velnora:AddLuminescentGeometries", 11, true, AddLuminescentGeometries),
			});
		}

		private static void SetRadiosityValues(ISceneNode<Vector3> node, Radiosity radiosity, LightCalculator lightCalculator)
		{
			radiosity.ComputationType |= Radiosity.ComputationTypeEnum.Artificial;
		}

		/// <summary>
		/// Each enabled luminous surface of a luminaire in the room (in an area, those outside its
		/// rooms) becomes a light source: the photometry of its luminaire (cd/klm, scaled by the
		/// light output ratio), its flux in klm as much of it as the computation mode gives, reduced
		/// by the maintenance factor of the room.
		/// </summary>
		private static void AddLuminescentGeometries(ISceneNode<Vector3> root, Radiosity radiosity, LightCalculator lightCalculator)
		{
			List<ISceneNode<Vector3>> nodes = ProjectHelper.IsArea(root)
				? ProjectHelper.FindSemanticPath(root, ProjectHelper.LuminescentGeometrySemantic, ProjectHelper.RoomSemantic, true)
				: ProjectHelper.FindSemanticPath(root, ProjectHelper.LuminescentGeometrySemantic, true);
			double divisionFactor = root.DivisionFactor();
			float reductionFactor = (float)root.Value<double>((DynamicProperty)global::BuildingDesign.Velnora.Helper.MaintenanceFactorProperty);
			var meshes = new List<PolygonMesh>();
			var points = new List<Vector3>();
			var elements = new List<LuminescentElement>();
			var distances = new List<float>();
			var surfaces = new List<LuminescentSurface>();
			var cache = new MeshCache<PolygonMesh>();

			foreach (var node in nodes.OfType<IGeometryNode<Vector3>>())
			{
				if (!node.IsEnabledInStructure || !(node.Geometry is IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> geometry))
					continue;
				Luminaire luminaire = FindLuminaire(node);
				LuminousCharacteristic characteristic = luminaire?.LuminousCharacteristic;
				double flux = luminaire == null ? 0 : luminaire.TotalFlux * luminaire.Ratio / 1000.0 * ModeValue(node, radiosity.Context as Mode) / 100.0;
				if (characteristic == null || flux <= 0)
					continue;

				MatrixD3 matrix = LorsaRa.Math.LinearAlgebra.Helper.ToMatrixD3(node.GlobalTransformation);
				matrix.Append(MatrixD3.Translation(radiosity.Offset));
				var box = node.Geometry.BoundingBox.Clone() as IBoundingBox<Vector3>;
				box.Transform(matrix);

				FillLuminescentSurfaces(cache, divisionFactor, new[] { geometry }, meshes, points, elements, distances, surfaces, matrix);
				radiosity.LuminescentGeometries.Add(new LuminescentGeometry(box.Position, Vector3.NaN, matrix, characteristic,
					(float)flux, reductionFactor, distances.ToArray(), surfaces.ToArray()));
			}
		}

		/// <summary>
		/// The luminaire of the luminaire node the luminous surface is in (a crosswalk sets one per
		/// pole), else that of its group, else the one it was made for.
		/// </summary>
		private static Luminaire FindLuminaire(ISceneNode<Vector3> node)
		{
			if (ProjectHelper.FindSemanticParent(node, VelnoraHelper.LuminaireSemantic)?.Tag is Luminaire own)
				return own;
			for (var parent = node.Parent; parent != null; parent = parent.Parent)
			{
				if (parent is ILuminaireGroup group)
					return group.Luminaire;
			}
			return node.Tag as Luminaire;
		}

		/// <summary>
		/// How much of its flux the luminaire of the luminous surface gives in the computation mode,
		/// in %: the luminaire's own value, else its group's, else the mode's default; 0 is switched off.
		/// </summary>
		private static double ModeValue(ISceneNode<Vector3> node, Mode mode)
		{
			var luminaire = ProjectHelper.FindSemanticParent(node, VelnoraHelper.LuminaireSemantic);
			if (mode == null || luminaire == null)
				return 100.0;
			return mode.HasValue(luminaire) ? mode.GetValue(luminaire, true) : mode.GetValue(ProjectHelper.FindSemanticParent(luminaire, VelnoraHelper.LuminaireGroupSemantic), true);
		}
	}
}
