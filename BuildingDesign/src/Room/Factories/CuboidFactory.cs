/*
 * Creates a box-shaped room from numeric width and depth, with no interactive picking. The static
 * constructor registers RoomWidth and RoomDepth as editable properties. NodeProperties exposes
 * them together with the base height property. CreateRoomGeometry builds the box that the base
 * class's CreateNode wraps into a Room.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.UserSettings;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign;
using BuildingDesign.Project;
using Enumerable = System.Linq.Enumerable;
using Helper = LorsaRa.Common.PropertyDefinitions.Helper;
using Metadata = LorsaRa.Common.Metadata;
using Resources = BuildingDesign.Properties.Resources;

namespace BuildingDesign.Room.Factories
{
	public class CuboidFactory : Factory
	{
		public static readonly IProperty RoomWidthProperty;
		public static readonly IProperty RoomDepthProperty;

		private double _roomWidth;
		private double _roomDepth;

		/// <summary>
		/// Both properties are labelled in meters, shown with one decimal via the F1 format, and
		/// validated as greater than zero in the editor.
		/// </summary>
		static CuboidFactory()
		{
			var prop = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CuboidFactory>(nameof(RoomWidth), true, false);
			RoomWidthProperty = prop;
			LorsaRa.Common.Metadata.Name[prop.Metadata] = LorsaRa.Common.Properties.Resources.Length;
			LorsaRa.Common.Metadata.Group[prop.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
			LorsaRa.Common.Metadata.Quality[prop.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
			LorsaRa.Common.WPF.Metadata.ValidationRule[prop.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;
            LorsaRa.Common.Metadata.NumberFormat[prop.Metadata] = "F1";

            prop = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CuboidFactory>(nameof(RoomDepth), true, false);
			RoomDepthProperty = prop;
			LorsaRa.Common.Metadata.Name[prop.Metadata] = LorsaRa.Common.Properties.Resources.Width;
			LorsaRa.Common.Metadata.Group[prop.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
			LorsaRa.Common.Metadata.Quality[prop.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
			LorsaRa.Common.WPF.Metadata.ValidationRule[prop.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;
            LorsaRa.Common.Metadata.NumberFormat[prop.Metadata] = "F1";
        }

        public CuboidFactory()
			: base(Resources.CuboidRoomFactoryName, LorsaRa.Common.Properties.Resources.Group_General)
		{
		}

		protected CuboidFactory(string name, string group)
			: base(name, group)
		{
		}

		public double RoomWidth
		{
			get { return _roomWidth; }
			set { SetValue(nameof(RoomWidth), value != _roomWidth, value, ref _roomWidth); }
		}

        public double RoomDepth
		{
			get { return _roomDepth; }
			set { SetValue(nameof(RoomDepth), value != _roomDepth, value, ref _roomDepth); }
		}

		public override bool IsInteractive => false;
		public override bool MoveByOthers => true;
		public override string Id => "Room_CuboidFactory";

		/// <summary>
		/// The order is depth, width, then the base properties, which currently yield only
		/// RoomHeight.
		/// </summary>
		public override IEnumerable<IProperty> NodeProperties
		{
			get
			{
				yield return RoomDepthProperty;
				yield return RoomWidthProperty;

				foreach (var prop in base.NodeProperties)
				{
					yield return prop;
				}
			}
		}

		/// <summary>
		/// The base call settles the height first. Width 8 and depth 5 are then written to the
		/// fields directly rather than through the SetValue setters.
		/// </summary>
		public override void SetDefaultValues()
		{
			base.SetDefaultValues();
			_roomWidth = 8.0;
			_roomDepth = 5.0;
		}

		/// <summary>
		/// A non-positive width or depth returns null, and the base CreateNode then creates no
		/// node. The box is built at the origin and given no node transformation. The rectangle is
		/// tilted a quarter turn about the x axis, extruded by RoomHeight and flipped.
		/// </summary>
		protected override ExtrudedGeometryVector CreateRoomGeometry(out ITransformation<Vector3, double> roomTransformation)
		{
			roomTransformation = null;
			if (RoomWidth <= 0 || RoomDepth <= 0)
			{
				return null;
			}

			var rect = new Rectangle(
				new Size2(RoomWidth, RoomDepth),
				OriginLocation.BottomLeft);
		    rect.Transform(MatrixD3.Rotation(Vector3.E1, -Math.PI / 2));			
            var room = new ExtrudedGeometryVector(rect, RoomHeight, false);
			room.Flip();
			return room;
		}
	}
}
