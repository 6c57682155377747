/*
 * Turns a rectangle picked in a CAD drawing into a room. SelectGeometryFactory hands the picking
 * to a CADRectangleFactory. CreateRoomGeometry then extrudes the rectangle by RoomHeight and
 * returns the transformation that places the room. ProcessCorners is a standalone helper that fits
 * a rectangle through four corner points.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.CAD;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.UserSettings;
using System.Linq;
using LorsaRa.Common;
using BuildingDesign.Project;
using WWCad = WW.Cad;

namespace BuildingDesign.Room.Factories
{
	public class CADCuboidFactory : InteractiveFactory
		{
			public CADCuboidFactory()
				: base(Properties.Resources.TwoPointsCuboidRoomFactoryName, Properties.Resources.CADFactories)
			{
			}

			public override string Id => "Room_CADCuboidFactory";
			

			/// <summary>
			/// On failure, width and depth stay 0 and transformation stays null. That happens when
			/// there are not exactly four corners, or when the fitted rectangle is missing or has
			/// no area. The plane normal is taken from the first three corners only.
			/// </summary>
			public static void ProcessCorners(Vector3[] corners, out double width, out double depth, out ITransformation<Vector3, double> transformation)
			{
				width = 0;
				depth = 0;
				transformation = null;

				if (corners == null || corners.Length != 4)
				{
					return;
				}

				var normal = Plane.NormalFromPoints(corners[0], corners[1], corners[2]);
				var rect = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.PolygonPointsToRectangle(corners, normal, GeometryWithBorderModes.Nothing, 1E-6);

				if (rect == null || !rect.HasArea)
				{
					return;
				}

                // HalfSize holds half extents, so a half size of 2 by 1.5 gives a width of 4 and a
                // depth of 3.
                width = rect.HalfSize.Width * 2;
                depth = rect.HalfSize.Height * 2;
                transformation = BuildingDesignInitialization.FromCadRotation.AppendIfNotNull(rect.Transformation);                
			}

			protected override bool ApplyCADDrawingOffset => true;

			protected override ExtrudedGeometryVector CreateRoomGeometry(
				IGeometry<Vector3> geometry,
				ITransformation<Vector3, double> transformation,
				out ITransformation<Vector3, double> roomTransformation)
			{
				var rect = geometry as Rectangle;

				rect.OriginLocation = OriginLocation.BottomLeft;
				// The quarter turn about the x axis is baked into the geometry. roomTransformation
				// chains three steps: the inverse of that turn, a shift by the negated
				// NonTransformMiddle, and the incoming transformation when one is given.
				var rot = MatrixD3.Rotation(Vector3.E1, -Math.PI / 2);
			    rect.Transform(rot);

				roomTransformation = rot.Inverse.Append(MatrixD3.Translation(-rect.NonTransformMiddle).AppendIfNotNull(transformation));

				var room = new ExtrudedGeometryVector(rect, RoomHeight, false);
				room.Flip();
				return room;
			}

			/// <summary>
			/// The supplied factory list is ignored, and a new CADRectangleFactory is created for
			/// each call.
			/// </summary>
			protected override ISceneNodeFactory<Vector3> SelectGeometryFactory(ISceneManager<Vector3> sceneManager, IEnumerable<SceneNodeFactory<Vector3>> sceneNodeFactories) => new CADRectangleFactory(sceneManager);
		}
	}
