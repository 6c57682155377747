/*
 * Places one evaluated point in front of each enabled opening of the surrounding building, except
 * room-to-room openings, so that a daylight ratio can be observed at those points. The Activator
 * rebuilds the group from serialized data, and Serialize writes the same two values back.
 * Regeneration is blocked while AutoRegenerate is false. Otherwise DoRegenerate collects opening
 * positions, pushes each one clear of building geometry above it and keeps it about 2.0 above
 * terrain, then clones the template once per position. Changes inside the observed value are
 * re-raised as a change of its material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Properties;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using BuildingDesign.Daylight;
using BuildingDesign.Daylight.Properties;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using BuildingDesign.Wdls.EvaluatedPoints;
using BuildingDesign.Wdls.EvaluatedPoints.ObservedValues;

namespace BuildingDesign.Wdls.EvaluatedPointsGroups
{
	public class DaylightRatioOnOpeningsGroup : SceneNodeFactory<Vector3>, IEvaluatedPointsGroup, IAutomaticalyUpdatedGroup
	{
		public class Activator : SceneNodeFactory<Vector3>.Activator
		{
			#region Methods

			public override object CreateObject(IDeserializationData data)
			{
				return new DaylightRatioOnOpeningsGroup();
			}

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);

				var daylightRatioOnOpeningsGroup = item as DaylightRatioOnOpeningsGroup;
				// A missing AutoRegenerate value falls back to true, the same default the
				// constructors use.
				daylightRatioOnOpeningsGroup._autoRegenerate = data.GetPropertyValue("AutoRegenerate", true);

				// The field is assigned directly, so the setter's null and DaylightRatioNormal
				// checks do not run here; RegisterSubChange lets OnSubChanged react to this value.
				daylightRatioOnOpeningsGroup._observedValue = data.GetPropertyValue("ObservedValue") as IEvaluatedPointValue;
				daylightRatioOnOpeningsGroup.RegisterSubChange(true, daylightRatioOnOpeningsGroup._observedValue, "ObservedValue");
			}

			#endregion
		}

		#region Fields

		public new static readonly IProperty AutoRegenerateProperty;
		private IEvaluatedPointValue _observedValue;
		private bool _autoRegenerate;

		#endregion
		#region Construction

		/// <summary>
		/// Sets static metadata for the template and transformation properties, then registers
		/// AutoRegenerate with default true and resource keys for its display name and group.
		/// </summary>
		static DaylightRatioOnOpeningsGroup()
		{
			LorsaRa.Common.Metadata.IsEnabled.SetValue(TemplateProperty.Metadata, false, typeof(GridEvaluatedPointsGroupInRoom));
			LorsaRa.Common.Metadata.Name.SetValue(TransformationProperty.Metadata, BuildingDesign.Properties.Resources.NodeFactoryRotation, typeof(GridEvaluatedPointsGroupInRoom));
			((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(TransformationProperty.Metadata,
				LorsaRa.Modelling.Properties.Resources.Group_GridNodeFactoryProperties, typeof(GridEvaluatedPointsGroupInRoom), null);

			AutoRegenerateProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<DaylightRatioOnOpeningsGroup>("AutoRegenerate", true);
			LorsaRa.Common.Metadata.Name[AutoRegenerateProperty.Metadata] = new ResourceValue<string>(nameof(AutoRegenerate));
			LorsaRa.Common.Metadata.Group[AutoRegenerateProperty.Metadata] = new ResourceValue<string>("Group_Design");
		}

		/// <summary>
		/// Used by the Activator, which fills the observed value after construction.
		/// </summary>
		private DaylightRatioOnOpeningsGroup()
		{
			_autoRegenerate = true;
		}

		/// <summary>
		/// Goes through the ObservedValue setter, so a value that is not a DaylightRatioNormal
		/// leaves the field null.
		/// </summary>
		private DaylightRatioOnOpeningsGroup(IEvaluatedPointValue observedValue)
		{
			ObservedValue = observedValue;
			_autoRegenerate = true;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Yields the group's own properties, then each report property of the observed value
		/// wrapped under ObservedValueProperty; this needs ObservedValue to be non-null.
		/// </summary>
		public IEnumerable<IProperty> ReportProperties =>
			AvailableProperties.Concat(ObservedValue.ReportProperties.Select(p =>
				LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty, p)));

		/// <summary>
		/// Counts every EvaluatedPoint child, not only the ones created by DoRegenerate.
		/// </summary>
		public IEnumerable<EvaluatedPoint> EvaluatedPoints => Children.OfType<EvaluatedPoint>();
		#endregion

		#region Public

		public IEvaluatedPointValue ObservedValue
		{
			get { return _observedValue; }
			set
			{
				// Values of any other type are silently ignored and keep the current value.
				value.ValidateNonNullArgument(nameof(ObservedValue));
				if (value is not DaylightRatioNormal)
				{
					return;
				}
				// Only a different instance counts as a change; assigning the same instance raises
				// nothing.
				SetValue(nameof(ObservedValue), !ReferenceEquals(value, _observedValue), value, ref _observedValue, true);
			}
		}

		public override IEnumerable<IProperty> AvailableProperties =>
			base.AvailableProperties.Concat(BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty,
				BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueMaterialProperty, AutoRegenerateProperty);

		public bool AutoRegenerate
		{
			get { return _autoRegenerate; }
			// Only a real flip counts as a change; DoOnPropertyChanged then updates the children's
			// generated flag.
			set { SetValue(nameof(AutoRegenerate), _autoRegenerate != value, value, ref _autoRegenerate, true); }
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);

			data.Add(ObservedValue, "ObservedValue", SerializationType.Child);
			data.AddValueType(AutoRegenerate, "AutoRegenerate");
		}

		public static DaylightRatioOnOpeningsGroup CreateInitialized(ISceneNodeLayer sceneNodeLayer)
		{
			// The material shows point values and points but hides normals.
			var material = new EvaluatedPointValueMaterial();
			material.SetViewEvaluationPointsValues(true);
			material.SetViewEvaluationPoints(true);
			material.SetViewEvaluationPointNormal(false);

			var daylightRatio = new DaylightRatioNormal(BuildingDesign.Daylight.Properties.Resources.DaylightRatio)
			{
				Material = material,
				ValuesProvider = DaylightRatioNormal.CreateDaylightRatioNormalValuesProvider()
			};
			var group = new DaylightRatioOnOpeningsGroup(daylightRatio);
			group.SetSemantic("EvaluatedPointsGroup");
			// The template point shares the group's layer, and every generated point is cloned
			// from it.
			group.Template = new EvaluatedPoint(sceneNodeLayer);
			group.Layer = sceneNodeLayer;

			return group;
		}

		#endregion

		#region IAutomaticalyUpdatedGroup Members

		void IAutomaticalyUpdatedGroup.Regenerate()
		{
			base.Regenerate();
		}

		#endregion

		#region Protected

		protected override bool PrepareRegeneration()
		{
			// With AutoRegenerate off, existing children stay as they are.
			if (!AutoRegenerate)
			{
				return false;
			}

			return base.PrepareRegeneration();
		}

		/// <summary>
		/// Distance along the opening's y axis at which terrain is sampled below the point.
		/// </summary>
		private const double TerrainCheckDistance = 0.5;

		protected override void DoRegenerate()
		{
			var building = this.Building();
			// Without a building or its area nothing is generated.
			if (building.IsNull())
			{
				return;
			}

			var area = building.Area();
			if (area is null)
			{
				return;
			}

			var positions = new List<Vector3>();
			var normals = new List<Vector3>();
			var yAxisPlanes = new List<Vector3>();
			var names = new List<string>();

			var openingGeometryNodes = new List<IGeometryNode>();
			BuildingDesign.Opening.Helper.FindEnabledOpeningGeometryNodes(building, openingGeometryNodes);
			BuildingDesign.Opening.Helper.RemoveRoomToRoomOpenings(openingGeometryNodes, null);

			// Enabled geometry under the area's "Object" nodes acts as terrain for the downward
			// distance check.
			var neighborGeometryNodes = area.FindSemanticPath("Object", false).SelectMany(n => n.ThisAndAllChildren()).OfType<IGeometryNode<Vector3>>()
				.Where(n => n.IsEnabledInStructure).Select(n => n.Intersectable).NonNull().ToArray();

			// Enabled geometry under this group's "Building" parent is what points are pushed
			// clear of.
			var otherBuildingsObjects = this.FindSemanticParent("Building").FindSemanticPath("BuildingGeometry", false)
				.SelectMany(n => n.ThisAndAllChildren()).OfType<IGeometryNode<Vector3>>().Where(n => n.IsEnabledInStructure)
				.Select(n => n.Intersectable).NonNull().ToArray();

			foreach (var openingGeometryNode in openingGeometryNodes)
			{
				// Openings whose geometry is not extruded get no point.
				if (openingGeometryNode.Geometry is not ExtrudedGeometryVector extrudedGeometry)
				{
					continue;
				}

				// The point starts at the middle of the top face; yAxis faces away from that
				// face's normal; normal starts as the up vector.
				var normal = Vector3.E2;
				var position = extrudedGeometry.Top.Middle;
				var yAxis = extrudedGeometry.Top.PlaneNormal.Negated;

				var transformation = openingGeometryNode.Transformation(building);
				if (transformation != null)
				{
					transformation.TransformLine(ref position, ref yAxis);
					transformation.TransformVector(ref normal);
				}

				var globalTransformation = building.GlobalTransformation;

				// Keeps the direction from before the move; this is the axis later used to orient
				// the point.
				var yAxisInWorld = yAxis;

				MovePointUntilItDoesNotHitAnythingAboveIt(ref position, yAxis, otherBuildingsObjects, globalTransformation);

				var terrainDistance = 0d;
				// Example: the terrain hit lies 1.2 below the sample point, so X2 rises by 0.8;
				// with no hit, X2 is clamped to at least 2.0.
				var positionInWorld = position + yAxis * TerrainCheckDistance;
				globalTransformation?.TransformPoint(ref positionInWorld);
				if (GetTerrainDistance(neighborGeometryNodes, positionInWorld, out terrainDistance))
				{
					if (terrainDistance < 2.0)
					{
						position.X2 += 2.0 - terrainDistance;
					}
				}
				else
				{
					if (position.X2 < 2.0)
					{
						position.X2 = 2.0;
					}
				}

				// Names follow the pattern level - room - opening.
				var room     = openingGeometryNode.FindSemanticParent("Room");
				var level    = room.FindSemanticParent("Level");

				positions.Add(position);
				yAxisPlanes.Add(yAxisInWorld);
				normals.Add(normal);
				names.Add(
					$"{level.GetNameWithPosition()} - {room.GetNameWithPosition()} - {openingGeometryNode.GetNameWithPosition()}");

			}

			// Second pass: the four lists share one index per opening.
			var cloneContext = new SceneNodeCloningContext(false);
			for (var index = 0; index < positions.Count; index++)
			{
				var evaluatedPoint = CloneTemplate(cloneContext);
				var yAxisPlane = yAxisPlanes[index];
				var normal = normals[index];
				var transformationMatrix = MatrixD3.Identity;
				// Rows are normal × yAxis, yAxis, then the negated normal; for normal (0,1,0) and
				// yAxis (0,0,1) the first row is (1,0,0).
				transformationMatrix.R1 = new Vector4(normal.CrossProduct(yAxisPlane).Normalized);
				transformationMatrix.R2 = new Vector4(yAxisPlane);
				transformationMatrix.R3 = new Vector4(normal.Negated);
				transformationMatrix.Translate(positions[index]);
				evaluatedPoint.Transform(transformationMatrix);
				evaluatedPoint.Name = names[index];
				Children.Add(evaluatedPoint);
			}
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);

			// Moving the group under a new parent rebuilds its points.
			if (propertyName == "Parent")
			{
				Regenerate();
				return;
			}

			if (propertyName == nameof(AutoRegenerate))
			{
				// Toggling AutoRegenerate marks each child as generated or not.
				foreach (var child in Children)
				{
					child.SetIsGenerated(AutoRegenerate);
				}
			}
		}

		protected override void DoOnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
		{
			base.DoOnPropertyChanged(e);

			BuildingDesign.EvaluatedPoints.Helper.DoOnPropertyChanged(this, e);
		}

		protected override object DoClone(object context)
		{
			var clone = base.DoClone(context) as DaylightRatioOnOpeningsGroup;
			// The clone gets its own copy of the observed value and subscribes to it, so its
			// changes do not reach the original.
			clone._observedValue = ObservedValue.CloneOrDefault();
			clone.RegisterSubChange(true, clone._observedValue, nameof(ObservedValue));

			return clone;
		}

		protected override void OnSubChanged(object sender, EventArgs e, object data)
		{
			base.OnSubChanged(sender, e, data);

			// Only changes from the observed value are re-raised, under the name
			// "ObservedValue.Material".
			if (ReferenceEquals(sender, _observedValue))
			{
				OnPropertyChanged($"{nameof(ObservedValue)}.Material");
			}
		}

		#endregion

		#region Privates and internals

		/// <summary>
		/// Casts a ray straight down from point into every object and collects the hits. With no
		/// hit it returns false and a distance of 0; otherwise it reports the distance to the
		/// nearest hit, e.g. 1.5 for a hit at X2 0.5 below a point at X2 2.0.
		/// </summary>
		private static bool GetTerrainDistance(IIntersectable<Vector3>[] generalObjects, Vector3 point, out double terrainDistance)
		{
			terrainDistance = 0;

			var intersections = new List<PointIntersection<Vector3>>();
			foreach (var generalObject in generalObjects)
			{
				generalObject.IntersectionPoints(intersections, point, Vector3.E2Negated);
			}

			if (intersections.Count == 0)
			{
				return false;
			}
			var closestPoint = intersections.Select(p => p.Point).ToArray().ClosestTo(point);
			terrainDistance = closestPoint.Distance(point);

			return true;
		}

		/// <summary>
		/// Point and its world counterpart advance together in 0.05 steps along normal until an
		/// upward ray, started 0.001 in front, hits none of the intersectables.
		/// </summary>
		public static void MovePointUntilItDoesNotHitAnythingAboveIt(ref Vector3 point, Vector3 normal, ILineIntersectable<Vector3>[] intersectables,
			ITransformation<Vector3, double> transformation)
		{
			if (intersectables.IsNullOrEmpty())
			{
				return;
			}

			// Kept so the move can be undone below.
			var originalPointPosition = point;

			var normalInWorld = normal;
			var positionInWorld = point;
			transformation?.TransformLine(ref positionInWorld, ref normalInWorld);
			var originalPositionInTheWorld = positionInWorld + normalInWorld * 0.001;

			while (intersectables.Any(gn => gn.Intersects(positionInWorld + normalInWorld * 0.001, Vector3.E2)))
			{
				point = point + normal * 0.05;
				positionInWorld += normalInWorld * 0.05;
			}

			// If the straight segment from the start to the final position crosses any
			// intersectable, the point goes back to where it started.
			if (intersectables.Any(gn =>
				    gn.Intersects(originalPositionInTheWorld, (positionInWorld + normalInWorld * 0.001) - originalPositionInTheWorld, LineTypes.Segment)))
			{
				point = originalPointPosition;
			}
		}

		#endregion
	}
}
