/*
 * Builds a cuboid room from a rectangle drawn interactively. The drawing is delegated to the first
 * RectangleNodeFactory offered. During activation, the shared editor height field is relabelled as
 * depth and is restored on disable. The drawn rectangle is tilted a quarter turn about the x axis,
 * extruded by RoomHeight, and its node transformation undoes that turn.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign;
using BuildingDesign.Project;
using WW;
using WWCad = WW.Cad;

namespace BuildingDesign.Room.Factories
{
	public class InteractiveCuboidFactory : InteractiveFactory
	{
		public InteractiveCuboidFactory() :
			base(Properties.Resources.TwoPointsCuboidRoomFactoryName, Properties.Resources.InteractiveFactories)
		{
		}

		public override string Id => "Room_InteractiveCuboidFactory";

		/// <summary>
		/// The relabel changes shared metadata, so OnDisabled must restore the Height label.
		/// </summary>
		protected override void DoActivate()
		{
			base.DoActivate();
			LorsaRa.Common.Metadata.Name[EditorData<Vector3>.HeightProperty.Metadata] = LorsaRa.Common.Properties.Resources.Depth;
		}
		
		protected override void OnDisabled(ISceneNodeFactory<Vector3> factory)
		{
			base.OnDisabled(factory);
			LorsaRa.Common.Metadata.Name[EditorData<Vector3>.HeightProperty.Metadata] = LorsaRa.Common.Properties.Resources.Height;
		}
		/// <summary>
		/// This returns null when no RectangleNodeFactory is among the supplied factories.
		/// </summary>
		protected override ISceneNodeFactory<Vector3> SelectGeometryFactory(ISceneManager<Vector3> sceneManager, IEnumerable<SceneNodeFactory<Vector3>> sceneNodeFactories) =>
			sceneNodeFactories.FirstOrDefault(f => f is RectangleNodeFactory);

		/// <summary>
		/// Unlike the CAD cuboid variant, this keeps the rectangle's origin and applies no
		/// translation to its middle. The incoming transformation is appended directly after the
		/// inverse turn.
		/// </summary>
		protected override ExtrudedGeometryVector CreateRoomGeometry(IGeometry<Vector3> geometry, ITransformation<Vector3, double> transformation, out ITransformation<Vector3, double> roomTransformation)
		{
  			var rect = geometry as Rectangle;
  			var rot = MatrixD3.Rotation(Vector3.E1, -Math.PI / 2);

			rect.Transform(rot);
			roomTransformation = rot.Inverse.Append(transformation);
			var room = new ExtrudedGeometryVector(rect, RoomHeight, false);
			room.Flip();
			return room;
		}
	}
}
