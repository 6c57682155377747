/*
 * Builds a box-shaped building from an editable width and depth plus the inherited height, all in
 * meters and required to be positive. SetDefaultValues first lets the base settle the height, then
 * sets a 20 by 10 footprint. CreateBuildingGeometry turns the three values into a cuboid resting
 * on its bottom face, with no extra transformation. Because the factory is not interactive,
 * MoveByOthers is true and nodes are placed through the move-by-others helper.
 */
using System.Collections.Generic;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.WPF;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;

using Metadata = LorsaRa.Common.Metadata;
using MathResources = LorsaRa.Math.Properties.Resources;

namespace BuildingDesign.Building.Factories
{
	public class CuboidBuildingGeometryNodeFactory : BuildingGeometryNodeFactory
	{
		#region BuildingWidth
		public static readonly IProperty BuildingWidthProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CuboidBuildingGeometryNodeFactory>(nameof(BuildingWidth));
		#endregion
		#region BuildingDepth
		public static readonly IProperty BuildingDepthProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CuboidBuildingGeometryNodeFactory>(nameof(BuildingDepth));
		#endregion
		#region BuildingWidth
		private double _buildingWidth;
		#endregion
		#region BuildingDepth
		private double _buildingDepth;
		#endregion

		static CuboidBuildingGeometryNodeFactory()
		{
			// The grid labels BuildingWidth as Length and BuildingDepth as Width. Both get meters,
			// a greater-than-zero rule and one-decimal formatting.
			var v = Metadata.Name[BuildingWidthProperty.Metadata] = LorsaRa.Common.Properties.Resources.Length;
			Metadata.Group[BuildingWidthProperty.Metadata] = MathResources.Geometry;
			Metadata.Quality[BuildingWidthProperty.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
			LorsaRa.Common.WPF.Metadata.ValidationRule[BuildingWidthProperty.Metadata] = Helper.GreaterThanZeroValidationRule;
			Metadata.NumberFormat[BuildingWidthProperty.Metadata] = "F1";
			v = Metadata.Name[BuildingDepthProperty.Metadata] = LorsaRa.Common.Properties.Resources.Width;
			Metadata.Group[BuildingDepthProperty.Metadata] = MathResources.Geometry;
			Metadata.Quality[BuildingDepthProperty.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
			LorsaRa.Common.WPF.Metadata.ValidationRule[BuildingDepthProperty.Metadata] = Helper.GreaterThanZeroValidationRule;
			Metadata.NumberFormat[BuildingDepthProperty.Metadata] = "F1";
			return;
		}
		public CuboidBuildingGeometryNodeFactory()
			: base(BuildingDesign.Properties.Resources.CuboidBuildingGeometryNodeFactoryName, LorsaRa.Common.Properties.Resources.Group_General)
		{
		}

		/// <summary>
		/// Lets subclasses such as the CAD cuboid factory supply their own name and group.
		/// </summary>
		protected CuboidBuildingGeometryNodeFactory(string name, string group)
			: base(name, group)
		{
		}

		#region BuildingWidth
		public double BuildingWidth
		{
			get => _buildingWidth;
			set
			{
				// Rejects values of zero or below before SetValue is told whether the width
				// changed.
				ValidationHelper.ValidateArgument(value, 0, ComparisonOperators.GreaterThan);
				var isDirty = value != _buildingWidth;
				SetValue(nameof(BuildingWidth), isDirty, value, ref _buildingWidth);
				return;
			}
		}
		#endregion
		#region BuildingDepth
		public double BuildingDepth
		{
			get => _buildingDepth;
			set
			{
				ValidationHelper.ValidateArgument(value, 0, ComparisonOperators.GreaterThan);
				var isDirty = value != _buildingDepth;
				SetValue(nameof(BuildingDepth), isDirty, value, ref _buildingDepth);
				return;
			}
		}
		#endregion

		public override string Id => "Building_CuboidBuildingGeometryNodeFactory";

		public override IEnumerable<IProperty> NodeProperties => base.NodeProperties.Concat(BuildingWidthProperty, BuildingDepthProperty);

		public override bool IsInteractive => false;

		public override void SetDefaultValues()
		{
			base.SetDefaultValues();
			// The fields are set directly, so no change notification or validation runs. The base
			// runs first so the height is already settled.
			_buildingWidth = 20;
			_buildingDepth = 10;
			return;
		}

		protected override IGeometry CreateBuildingGeometry(out ITransformation<Vector3, double> roomTransformation)
		{
			roomTransformation = null;
			// Size3 takes width, height and depth in that order, so the defaults with a height of
			// 10 give a 20 by 10 by 10 box. The bottom origin places its base at the node's
			// origin.
			return new Cuboid(new Size3(BuildingWidth, BuildingHeight, BuildingDepth)) { OriginLocation = OriginLocation3D.Bottom };
		}
	}
}
