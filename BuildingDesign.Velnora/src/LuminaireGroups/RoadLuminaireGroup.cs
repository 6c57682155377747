/*
 * Generates pole nodes with luminaires along the road this node lies under. DoRegenerate finds the
 * road ways of the semantic road parent, joins their bounding boxes and steps along X1 by
 * DistanceBetweenPoles, adding a pole on the low-X3 side, the high-X3 side or both, as Placement
 * says. All poles of one run share a single bone data set, and each gets copies of the template
 * luminaire through GeneratePoleLuminaires. Changing any of the six layout properties regenerates.
 * Serialize writes the layout fields, and the Activator reads them back with the same defaults as
 * the field initialisers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Products.Electrical;
using BuildingDesign.Project;
using BuildingDesign.Velnora.LuminaireModelFactories;
using BuildingDesign.Velnora.Roads;

namespace BuildingDesign.Velnora.LuminaireGroups
{
	/// <summary>
	/// Poles with luminaires along a road: every <see cref="DistanceBetweenPoles"/> on the right,
	/// the left or both sides of its road ways.
	/// </summary>
	public class RoadLuminaireGroup : SceneNodeFactory<Vector3>, ILuminaireGroup
	{
		public static readonly IProperty PlacementProperty = Property(nameof(Placement), "RoadLuminairesPlacement");
		public static readonly IProperty DistanceBetweenPolesProperty = Property(nameof(DistanceBetweenPoles), "DistanceBetweenPoles");
		public static readonly IProperty LuminaireHeightProperty = Property(nameof(LuminaireHeight), "LuminaireHeight");
		public static readonly IProperty PoleToRoadDistanceProperty = Property(nameof(PoleToRoadDistance), "PoleToRoadDistance");
		public static readonly IProperty LuminaireToRoadOffsetProperty = Property(nameof(LuminaireToRoadOffset), "LuminaireToRoadOffset");
		public static readonly IProperty PoleBranchAngleProperty = Property(nameof(PoleBranchAngle), "PoleBranchAngle");

		/// <summary>
		/// The side of the road the poles stand on.
		/// </summary>
		public enum PlacementType
		{
			Right = 0,
			Left = 1,
			Both = 2,
			BothAlternately = 3,
		}

		/// <summary>
		/// Defaults: Right, 30 between poles, height 8, 1 and 1 for the two road distances, and a
		/// branch at π/2 from the vertical. FillProperties must fall back to the same values.
		/// </summary>
		private PlacementType _placement;
		private double _distanceBetweenPoles = 30;
		private double _luminaireHeight = 8;
		private double _poleToRoadDistance = 1;
		private double _luminaireToRoadOffset = 1;
		private double _poleBranchAngle = Math.PI / 2;

		private static IProperty Property(string name, string resource)
		{
			var property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<RoadLuminaireGroup>(name, true, false, new ResourceValue<string>(resource));
			// All six properties share the design group, so they are listed together.
			Metadata.Group[property.Metadata] = BuildingDesign.Properties.Resources.Group_Design;
			return property;
		}

		public Luminaire Luminaire
		{
			get => Template?.Tag as Luminaire;
			// As in the linear group, setting null drops the template, and any other luminaire is
			// turned into a new template node.
			set => SetValue(nameof(Luminaire), !ReferenceEquals(Luminaire, value), value, Luminaire, v =>
			{
				if (v is null)
					Template = null;
				else
					GridLuminaireGroupInRoom.SetLuminaireNodeAsTemplateValue(this, v);
			});
		}

		public PlacementType Placement
		{
			get => _placement;
			set => SetValue(nameof(Placement), _placement != value, value, ref _placement);
		}

		public double DistanceBetweenPoles
		{
			get => _distanceBetweenPoles;
			set => SetValue(nameof(DistanceBetweenPoles), _distanceBetweenPoles != value, value, ref _distanceBetweenPoles);
		}

		public double LuminaireHeight
		{
			get => _luminaireHeight;
			set => SetValue(nameof(LuminaireHeight), _luminaireHeight != value, value, ref _luminaireHeight);
		}

		public double PoleToRoadDistance
		{
			get => _poleToRoadDistance;
			set => SetValue(nameof(PoleToRoadDistance), _poleToRoadDistance != value, value, ref _poleToRoadDistance);
		}

		public double LuminaireToRoadOffset
		{
			get => _luminaireToRoadOffset;
			set => SetValue(nameof(LuminaireToRoadOffset), _luminaireToRoadOffset != value, value, ref _luminaireToRoadOffset);
		}

		public double PoleBranchAngle
		{
			get => _poleBranchAngle;
			set => SetValue(nameof(PoleBranchAngle), _poleBranchAngle != value, value, ref _poleBranchAngle);
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new IProperty[]
		{
			PlacementProperty, DistanceBetweenPolesProperty, LuminaireHeightProperty, PoleToRoadDistanceProperty, LuminaireToRoadOffsetProperty, PoleBranchAngleProperty, BuildingDesign.Velnora.Helper.LuminaireProperty
		});

		/// <summary>
		/// The length of the branch that reaches <paramref name="horizontalDistance"/> from the
		/// pole at <paramref name="branchAngle"/> from the vertical.
		/// </summary>
		public static double ComputePoleBeamLength(double branchAngle, double horizontalDistance)
		{
			// The branch is the hypotenuse over the horizontal reach. At π/2 its length equals
			// |horizontalDistance|, and at π/6 (sine 0.5) a reach of 1 needs a branch of 2. A
			// non-positive sine (an angle of 0, or past π) gives 0, not a division by zero or a
			// negative length.
			double sin = Math.Sin(branchAngle);
			return sin <= 0 ? 0 : Math.Abs(horizontalDistance) / sin;
		}

		/// <summary>
		/// The point of the luminaire model where the branch holds it: on its top,
		/// <paramref name="poleBeamToLuminousCenterDistance"/> behind its luminous centre.
		/// </summary>
		public static Vector3 GetMountPoint(ISceneNode<Vector3> template, double poleBeamToLuminousCenterDistance)
		{
			var box = template?.BoundingBox;
			// The height of the mount is the top of the template's bounding box, and it sits the
			// given distance back along negative X3. Without a template or a box the height is 0.
			return new Vector3(0, box == null ? 0 : box.MaxCorner.X2, -poleBeamToLuminousCenterDistance);
		}

		/// <summary>
		/// Puts a copy of the luminaire at each luminaire position of the pole, turned by the tilt,
		/// the rotation and the yaw; with <paramref name="isNegative"/> the luminaires face back over
		/// the pole.
		/// </summary>
		public static void GeneratePoleLuminaires(ISceneNode<Vector3> template, LuminairePoleData poleData, ISceneNode<Vector3> poleNode, bool isNegative, double branchAngle, double tilt, double rotation, double yaw)
		{
			if (template == null)
				return;
			// One clone per luminaire position of the pole data. Without a template nothing is
			// added.
			for (int i = 0; i < poleData.LuminairePositions.Length; i++)
			{
				var luminaire = (ISceneNode<Vector3>)template.Clone(SceneNodeCloningContext.with(false));
				// The luminaires on the far side of the pole are turned to face away from it.
				bool back = isNegative ^ poleData.LuminairePositions[i].X3 < 0;
				// In back, < binds before ^, so back is true when exactly one of isNegative and a
				// negative X3 position holds. The turns are appended in order (tilt about E3,
				// rotation about E1, yaw about E2 plus π when back) before the move to the
				// position, so they turn the luminaire about its own origin.
				var matrix = MatrixD3.Rotation(Vector3.E3, tilt);
				matrix.Append(MatrixD3.Rotation(Vector3.E1, rotation));
				matrix.Append(MatrixD3.Rotation(Vector3.E2, yaw + (back ? Math.PI : 0)));
				matrix.Append(MatrixD3.Translation(poleData.LuminairePositions[i]));
				luminaire.Transform(matrix);
				luminaire.SetIsGeneratedFast(true);
				poleNode.Children.Add(luminaire);
			}
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			// Only these six layout names call Regenerate; every other name goes to the base
			// handling alone.
			if (propertyName is nameof(Placement) or nameof(DistanceBetweenPoles) or nameof(LuminaireHeight) or nameof(PoleToRoadDistance) or nameof(LuminaireToRoadOffset) or nameof(PoleBranchAngle))
				Regenerate();
		}

		protected override void DoRegenerate()
		{
			// Without a road parent, without road ways, or with a non-positive spacing, nothing is
			// generated. A zero step would also never end the loop below.
			var road = this.FindSemanticParent(BuildingDesign.Velnora.Helper.RoadSemantic);
			var roadWays = road?.FindSemanticPath(BuildingDesign.Velnora.Helper.RoadWaySemantic);
			if (roadWays == null || roadWays.Count == 0 || DistanceBetweenPoles <= 0)
				return;
			// The union box of all road ways: the loop runs along its X1 extent, poles stand
			// outside its X3 extent, at its top X2.
			var min = roadWays[0].BoundingBox.MinCorner;
			var max = roadWays[0].BoundingBox.MaxCorner;
			foreach (var roadWay in roadWays.Skip(1))
			{
				Vector3.Min(ref min, roadWay.BoundingBox.MinCorner);
				Vector3.Max(ref max, roadWay.BoundingBox.MaxCorner);
			}

			// The horizontal reach from pole to luminaire is the sum of the two distances, 2 with
			// the defaults. A negative sum sets isNegative, which turns luminaires to face back
			// over the pole.
			double offset = LuminaireToRoadOffset + PoleToRoadDistance;
			// One bone data set serves every pole. The mount point is set back by half the
			// luminaire width, and the top of the road ways (max.X2) is passed along. Null data
			// ends the run.
			var data = Roads.Helper.CreateRoadLuminaireBonesData(LuminaireHeight, GetMountPoint(Template, StreetLuminaireFactory.GetPoleBeamToLuminousCenterDistance(Luminaire)), offset, PoleBranchAngle, 1, max.X2);
			if (data == null)
				return;

			int index = 0;
			// The small tolerance keeps the last station when the length is an exact multiple of
			// the step despite rounding. From 0 to 60 with step 30 it gives stations 0, 30 and 60.
			// index counts stations, not poles.
			for (double x = min.X1; x <= max.X1 + 1e-9; x += DistanceBetweenPoles, index++)
			{
				// Right puts only right poles and Left only left ones. Both puts both at every
				// station. BothAlternately puts right poles at even and left poles at odd
				// stations, so stations 0, 1, 2 give right, left, right.
				bool right = Placement != PlacementType.Left && (Placement != PlacementType.BothAlternately || index % 2 == 0);
				bool left = Placement is PlacementType.Left or PlacementType.Both || Placement == PlacementType.BothAlternately && index % 2 == 1;
				// Right poles stand PoleToRoadDistance beyond the low X3 side, unturned. Left
				// poles stand beyond the high X3 side, turned by π about E2 to mirror them.
				if (right)
					AddPole(data, new Vector3(x, max.X2, min.X3 - PoleToRoadDistance), 0, offset < 0);
				if (left)
					AddPole(data, new Vector3(x, max.X2, max.X3 + PoleToRoadDistance), Math.PI, offset < 0);
			}
		}

		private void AddPole(LuminairePoleData data, Vector3 position, double turn, bool isNegative)
		{
			var pole = data.CreateLuminairePoleNode();
			// The number is the child count plus one, taken before the pole is added.
			pole.Name = $"{Properties.Resources.LuminairePole} {Children.Count + 1}";
			pole.SetIsGeneratedFast(true);
			// The pole is turned about its own origin first and only then moved to its station. In
			// the other order the turn would swing it about the group's origin.
			var matrix = MatrixD3.Rotation(Vector3.E2, turn);
			matrix.Append(MatrixD3.Translation(position));
			pole.Transform(matrix);
			// No extra tilt, rotation or yaw: only the pole's own turn and isNegative orient the
			// luminaires.
			GeneratePoleLuminaires(Template, data, pole, isNegative, PoleBranchAngle, 0, 0, 0);
			Children.Add(pole);
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			// Written under the property names that FillProperties reads back.
			data.AddValueType(_placement, nameof(Placement));
			data.AddValueType(_distanceBetweenPoles, nameof(DistanceBetweenPoles));
			data.AddValueType(_luminaireHeight, nameof(LuminaireHeight));
			data.AddValueType(_poleToRoadDistance, nameof(PoleToRoadDistance));
			data.AddValueType(_luminaireToRoadOffset, nameof(LuminaireToRoadOffset));
			data.AddValueType(_poleBranchAngle, nameof(PoleBranchAngle));
		}

		public override void OnActivated(IReader reader)
		{
			base.OnActivated(reader);
			RegisterSubChange(true, Luminaire, nameof(Luminaire));
		}

		public new class Activator : SceneNodeFactory<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new RoadLuminaireGroup();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var group = (RoadLuminaireGroup)item;
				// The fields are set directly, not through the properties, so no change handling
				// or regeneration runs for them while loading. The fallbacks match the field
				// initialisers.
				group._placement = data.GetPropertyValue(nameof(Placement), PlacementType.Right);
				group._distanceBetweenPoles = data.GetPropertyValue(nameof(DistanceBetweenPoles), 30.0);
				group._luminaireHeight = data.GetPropertyValue(nameof(LuminaireHeight), 8.0);
				group._poleToRoadDistance = data.GetPropertyValue(nameof(PoleToRoadDistance), 1.0);
				group._luminaireToRoadOffset = data.GetPropertyValue(nameof(LuminaireToRoadOffset), 1.0);
				group._poleBranchAngle = data.GetPropertyValue(nameof(PoleBranchAngle), Math.PI / 2);
			}
		}
	}
}
