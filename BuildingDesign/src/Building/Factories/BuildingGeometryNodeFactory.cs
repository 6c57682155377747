/*
 * Defines the common base for factories that turn a building shape into a scene node. A subclass
 * supplies the shape and an optional placement through CreateBuildingGeometry, and CreateNode
 * wraps them into a 3D node on the building-geometries layer. SetDefaultValues seeds
 * BuildingHeight from the stored user setting, and GetUserSettings writes it back under the same
 * key. AddNodeToParent chooses between the move-by-others placement helper and plain insertion; by
 * default it uses the helper for non-interactive factories.
 */
using System.Collections.Generic;

using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.UserSettings;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;

using BuildingDesign.Node.Factories;
using BuildingDesign.Project;

using Metadata = LorsaRa.Common.Metadata;

namespace BuildingDesign.Building.Factories
{
	public abstract class BuildingGeometryNodeFactory : Factory
	{
		#region BuildingHeight
		public static readonly IProperty BuildingHeightProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<BuildingGeometryNodeFactory>(nameof(BuildingHeight));
		#endregion
		#region BuildingHeight
		private double _buildingHeight;
		#endregion

		/// <summary>
		/// Registers property-grid metadata once per type. The height's display name also serves as
		/// its group label. Values are in meters, must be greater than zero and show one decimal,
		/// so 10 displays as 10.0.
		/// </summary>
		static BuildingGeometryNodeFactory()
		{
			var v = Metadata.Name[BuildingHeightProperty.Metadata] = LorsaRa.Common.Properties.Resources.Height;
			Metadata.Group[BuildingHeightProperty.Metadata] = v;
			Metadata.Quality[BuildingHeightProperty.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
			LorsaRa.Common.WPF.Metadata.ValidationRule[BuildingHeightProperty.Metadata] = Helper.GreaterThanZeroValidationRule;
			Metadata.NumberFormat[BuildingHeightProperty.Metadata] = "F1";
			return;
		}
		public BuildingGeometryNodeFactory(string name, string description = null)
			: base("BuildingGeometry", name, description)
		{
		}

		public override IEnumerable<IProperty> NodeProperties
		{
			get
			{ yield return BuildingHeightProperty; }
		}

		public override string UserSettingsId => "BuildingFactory";

		public double BuildingHeight
		{
			get => _buildingHeight;
			set
			{
				// Values of zero or below are rejected before the dirty check, and SetValue is
				// told whether the height actually changed.
				ValidationHelper.ValidateArgument(value, 0, ComparisonOperators.GreaterThan);
				var isDirty = value != _buildingHeight;
				SetValue(nameof(BuildingHeight), isDirty, value, ref _buildingHeight);
				return;
			}
		}

		public virtual bool MoveByOthers => !IsInteractive;

		public override void SetDefaultValues()
		{
			// An existing nonzero height is kept, otherwise 10 is used. A stored user setting
			// overrides both, so a saved 12 wins even if the field held 7. The field is written
			// directly, skipping validation and SetValue.
			var height = _buildingHeight is not 0 ? _buildingHeight : 10;
			var buildingSettings = AppInitialization<BuildingDesignInitialization>.Instance.TryGetUserSettings(UserSettingsId);
			if (buildingSettings is not null)
			{
				var heightSetting = buildingSettings.GetSettings<ValueUserSettings<double>>(nameof(BuildingHeight));
				if (heightSetting is not null)
				{
					height = heightSetting.Value;
				}
			}

			_buildingHeight = height;
			return;
		}

		public override void CopyNodeProperties(ISceneNode<Vector3> oldNode, ISceneNode<Vector3> newNode)
		{
			// Only the name and description carry over; the new node's transformation and layer
			// stay as created.
			newNode.Name = oldNode.Name;
			newNode.Description = oldNode.Description;
			return;
		}

		public override void AddNodeToParent(ISceneNode<Vector3> nodeParent, ISceneNode<Vector3> sceneNode, int index = -1)
		{
			if (MoveByOthers)
			{
				BuildingDesign.Project.Helper.AddAndMoveByOthers(sceneNode, nodeParent, nodeParent, Helper.InitialWallThickness, Vector3.E1, index, "Area");
				return;
			}

			base.AddNodeToParent(nodeParent, sceneNode, index);
			return;
		}

		public override void GetUserSettings(List<IUserSettings> userSettings)
		{
			base.GetUserSettings(userSettings);
			userSettings.Add(nameof(BuildingHeight), _buildingHeight);
			return;
		}

		protected override ISceneNode<Vector3> CreateNode()
		{
			var geometry = CreateBuildingGeometry(out var buildingTransformation);
			// Null geometry means the subclass had too little input, so no node is made.
			if (geometry is null)
			{
				return null;
			}
			var node = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(geometry, BuildingDesign.Project.Helper.CreateGeneralObjectIlluminationMaterial());
			node.Layer = ProjectViewModel?.Model?.GetLayer(Project.Project.BuildingGeometriesLayerId);
			node.Name = BuildingDesign.Properties.Resources.BuildingGeometry;
			node.Transformation = buildingTransformation;
			return node;
		}

		protected abstract IGeometry CreateBuildingGeometry(out ITransformation<Vector3, double> buildingTransformation);
	}
}
