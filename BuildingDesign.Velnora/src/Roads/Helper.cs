using System;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.Roads.IlluminationClasses;

namespace BuildingDesign.Velnora.Roads
{
	/// <summary>
	/// Road surfaces, luminaire poles and the regeneration of a road.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// The road surface classes of CIE 144 (Q0, S1).
		/// </summary>
		public static readonly RTable[] RTables =
		{
			new RTable("R1", 0.10, 0.25),
			new RTable("R2", 0.07, 0.58),
			new RTable("R3", 0.07, 1.11),
			new RTable("R4", 0.08, 1.55),
			new RTable("C1", 0.10, 0.24),
			new RTable("C2", 0.07, 0.97)
		};

		private const double PoleDiameter = 0.15;
		private const double BeamDiameter = 0.08;

		/// <summary>
		/// The bones of a pole: it stands at the origin; its branch leaves the top of the pole at
		/// <paramref name="branchAngle"/> from the vertical and reaches the mounting point of a
		/// luminaire whose luminous centre is <paramref name="horizontalOffset"/> from the pole (along
		/// X3, to the road) at the height <paramref name="poleHeight"/>; <paramref name="mountPoint"/>
		/// is the mounting point in the luminaire. A second luminaire hangs on the other side. Null
		/// when the pole top would not stand above the road.
		/// </summary>
		public static LuminairePoleData CreateRoadLuminaireBonesData(double poleHeight, Vector3 mountPoint, double horizontalOffset, double branchAngle, int luminairesCount, double roadHeight)
		{
			var sides = luminairesCount > 1 ? new[] { 1.0, -1.0 } : new[] { 1.0 };
			var luminaires = sides.Select(s => new Vector3(0, poleHeight, s * horizontalOffset)).ToArray();
			var mountings = luminaires.Select((l, i) => l + new Vector3(mountPoint.X1, mountPoint.X2, sides[i] * mountPoint.X3)).ToArray();
			double reach = Math.Abs(mountings[0].X3);
			double rise = branchAngle <= 0 || reach <= 0 ? 0 : reach / Math.Tan(branchAngle);
			var top = new Vector3(0, mountings[0].X2 - rise, 0);
			if (top.X2 <= 0 || double.IsNaN(top.X2) || double.IsInfinity(rise))
				return null;
			return new LuminairePoleData(Vector3.Zero, top, luminaires, mountings);
		}

		/// <summary>
		/// The node of the pole: the pole from its bottom to its top and a branch to each mounting
		/// point.
		/// </summary>
		public static ISceneNode<Vector3> CreateLuminairePoleNode(this LuminairePoleData data)
		{
			var node = new GroupNode();
			node.SetSemanticFast(BuildingDesign.Velnora.Helper.LuminairePoleSemantic);
			node.Children.Add(Bone(data.PoleBottomPoint, data.PoleTopPoint, PoleDiameter));
			foreach (var mounting in data.LuminaireMountingPositions)
				node.Children.Add(Bone(data.PoleTopPoint, mounting, BeamDiameter));
			return node;
		}

		private static ISceneNode<Vector3> Bone(Vector3 from, Vector3 to, double diameter)
		{
			var direction = to - from;
			var cylinder = new Cylinder(diameter, Math.Max(direction.Norm, 1e-3), false);
			var transformation = MatrixD3.Rotation(Vector3.E2, direction.Norm > 0 ? direction.Normalized : Vector3.E2, Vector3.Zero);
			transformation.Append(MatrixD3.Translation(from));
			cylinder.Transform(transformation);
			var node = new GeometryNode<Cylinder>(cylinder, Project.Helper.CreateGeneralObjectIlluminationMaterial());
			node.SetSemanticFast(BuildingDesign.Velnora.Helper.LuminaireGeometrySemantic);
			return node;
		}

		/// <summary>
		/// Builds the road again: its luminaire groups and evaluated points groups are regenerated
		/// and the groups of each road way are given what the lighting class of the road way asks
		/// for.
		/// </summary>
		public static void RegenerateRoad(ProjectViewModel viewModel, ISceneNode<Vector3> road, bool applyClasses)
		{
			if (road == null)
				return;
			foreach (var factory in road.ThisAndAllChildren().OfType<SceneNodeFactory<Vector3>>().ToArray())
				factory.Regenerate();
			if (!applyClasses)
				return;
			foreach (var group in road.ThisAndAllChildren().OfType<IEvaluatedPointsGroup>())
			{
				var roadWay = ((ISceneNode<Vector3>)group).Value(BuildingDesign.Velnora.Helper.EvaluatedPointsGroupRoadOwnerProperty) ?? group.FindSemanticParent(BuildingDesign.Velnora.Helper.RoadWaySemantic);
				var illuminationClass = roadWay?.Value(BuildingDesign.Velnora.Helper.IlluminationClassProperty);
				illuminationClass?.ApplyTo(group);
			}
		}
	}
}
