/*
 * Builds the geometry for a building shaped as an upright elliptical cylinder from two footprint
 * sizes and the height inherited from the base factory. The static constructor attaches display
 * metadata to the two property descriptors: label, group, meter unit, a greater-than-zero rule and
 * a one-decimal format. NodeProperties then offers these descriptors alongside the base ones. The
 * setters check each value before storing it. SetDefaultValues writes the fields directly, and
 * CreateBuildingGeometry reads the current values each time it is called.
 */
using System.Collections.Generic;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.WPF;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

using Metadata = LorsaRa.Common.Metadata;

namespace BuildingDesign.Building.Factories
{
	using Properties = LorsaRa.Math.Properties.Resources;

	/// <summary>
	/// Building shaped as an elliptical cylinder, where width and depth are the two diameters of
	/// the ellipse.
	/// </summary>
	public class EllipseBuildingGeometryNodeFactory : BuildingGeometryNodeFactory
	{
		#region BuildingWidth
		/// <summary>
		/// Static field initializers run before the static constructor body, so this descriptor
		/// already exists when its metadata is filled in.
		/// </summary>
		public static readonly IProperty BuildingWidthProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<EllipseBuildingGeometryNodeFactory>(nameof(BuildingWidth));
		#endregion
		#region BuildingDepth
		public static readonly IProperty BuildingDepthProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<EllipseBuildingGeometryNodeFactory>(nameof(BuildingDepth));
		#endregion
		#region BuildingWidth
		private double _buildingWidth;
		#endregion
		#region BuildingDepth
		private double _buildingDepth;
		#endregion

		static EllipseBuildingGeometryNodeFactory()
		{
			// The labels are swapped as in the cuboid factory: BuildingWidth is shown as "Length"
			// and BuildingDepth as "Width".
			var v = Metadata.Name[BuildingWidthProperty.Metadata] = LorsaRa.Common.Properties.Resources.Length;
			Metadata.Group[BuildingWidthProperty.Metadata] = Properties.Geometry;
			Metadata.Quality[BuildingWidthProperty.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
			LorsaRa.Common.WPF.Metadata.ValidationRule[BuildingWidthProperty.Metadata] = Helper.GreaterThanZeroValidationRule;
			Metadata.NumberFormat[BuildingWidthProperty.Metadata] = "F1";
			v = Metadata.Name[BuildingDepthProperty.Metadata] = LorsaRa.Common.Properties.Resources.Width;
			Metadata.Group[BuildingDepthProperty.Metadata] = Properties.Geometry;
			Metadata.Quality[BuildingDepthProperty.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
			LorsaRa.Common.WPF.Metadata.ValidationRule[BuildingDepthProperty.Metadata] = Helper.GreaterThanZeroValidationRule;
			Metadata.NumberFormat[BuildingDepthProperty.Metadata] = "F1";
			return;
		}
		public EllipseBuildingGeometryNodeFactory() : base(BuildingDesign.Properties.Resources.EllipticalBuildingGeometryNodeFactoryName, LorsaRa.Common.Properties.Resources.Group_General)
		{
		}

		/// <summary>
		/// Unlike the cuboid factory's protected constructor, this one takes only a name and always
		/// uses the General group.
		/// </summary>
		protected EllipseBuildingGeometryNodeFactory(string name) : base(name, LorsaRa.Common.Properties.Resources.Group_General)
		{
		}

		#region BuildingWidth
		public double BuildingWidth
		{
			get => _buildingWidth;
			set
			{
				// The check runs before the field is touched, so zero or a negative size never
				// reaches SetValue.
				ValidationHelper.ValidateArgument(value, 0, ComparisonOperators.GreaterThan);
				// False when the new value equals the stored one, for example setting 10 when the
				// width is already 10.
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

		public override string Id => "Building_EllipseBuildingGeometryNodeFactory";

		/// <summary>
		/// The two descriptors are appended after the base list, width first and then depth.
		/// </summary>
		public override IEnumerable<IProperty> NodeProperties => base.NodeProperties.Concat(BuildingWidthProperty, BuildingDepthProperty);

		public override bool IsInteractive => false;

		public override void SetDefaultValues()
		{
			// The base defaults are applied first. The two fields are then assigned directly
			// rather than through the setters, so neither the check nor SetValue runs for them.
			base.SetDefaultValues();
			// The default footprint of 10 x 10 m gives a circular base.
			_buildingWidth = 10;
			_buildingDepth = 10;
			return;
		}

		protected override IGeometry CreateBuildingGeometry(out ITransformation<Vector3, double> roomTransformation)
		{
			// No room transformation is supplied to the caller for this shape.
			roomTransformation = null;
			// The size passed in is the full extent of the ellipse, so 10 x 10 gives a circle 10 m
			// across.
			return new Cylinder(new Size2(BuildingWidth, BuildingDepth), BuildingHeight, false);
		}
	}
}
